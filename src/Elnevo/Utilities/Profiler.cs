using System;
using System.Diagnostics;
using System.Collections.Generic;

namespace Elnevo.Utilities
{
    /// <summary>
    /// Times numbered code sections. Each index needs start before stop, and calls are counted on
    /// stop.
    /// </summary>
    public static class Profiler
    {
        private static List<CodeSection> CodeSections = new List<CodeSection>();

        public static void startCodeSection(int index)
        {
            // Starting an index grows the list to reach it, so index 5 on an empty list creates
            // sections 0 to 5. Unused ones print with 0 calls.
            while (CodeSections.Count <= index)
                CodeSections.Add(new CodeSection());
            CodeSections[index].start();
        }
        public static void stopCodeSection(int index)
        {
            // An index never started lies past the list, and the indexer throws.
            CodeSections[index].stop();
        }
        /// <summary>
        /// prints the code profiling results for all registered code sections
        /// </summary>
        /// <returns></returns>
        public static string printResults()
        {
            string ret = "=== ////Profiler RESULTS ==="+"\n";
            for (int i = 0; i < CodeSections.Count; ++i)
                ret += printCodeSection(i);
            ret += "================================\n";
            return ret;
        }
        /// <summary>
        /// resets the hits and time for all code sections
        /// </summary>
        public static void reset()
        {
            // Sections are zeroed, not removed, so CodeSectionCount is unchanged.
            for (int i = 0; i < CodeSections.Count; ++i)
                CodeSections[i].reset();
        }
        public static int CodeSectionCount { get { return CodeSections.Count; } }

        public static string printCodeSection(int index)
        {
            return "CodeSection " + index + "  AverageMS " + CodeSections[index].AverageMS + "  TotalMS " + CodeSections[index].TotalElapsedMS + "  Called " + CodeSections[index].CallCount + " times\n";
        }
        public class CodeSection
        {
            /// <summary>
            /// One stopwatch accumulates across all start/stop pairs until reset. AverageMS divides
            /// whole elapsed milliseconds by calls: 250 ms over 100 calls gives 2.5, and 0 calls
            /// gives NaN.
            /// </summary>
            private Stopwatch mStopwatch = new Stopwatch();
            private long mCallCount = 0;

            public void start()
            {
                // Starting an already running section does nothing, but each stop still adds a
                // call.
                mStopwatch.Start();
            }
            public void stop()
            {
                mStopwatch.Stop();
                mCallCount++;
            }
            public void reset()
            {
                mStopwatch.Reset();
                mCallCount = 0;
            }

            /// <summary>
            /// the number of times this section has been called since the last call to reset()
            /// </summary>
            public long CallCount { get { return mCallCount; } }
            /// <summary>
            /// the number of milliseconds that have elapsed since the last call to reset
            /// </summary>
            public long TotalElapsedMS { get { return mStopwatch.ElapsedMilliseconds; } }
            /// <summary>
            /// the number of milliseconds this code profiler spent to run before stopping, on average
            /// </summary>
            /// <returns></returns>
            public float AverageMS { get { return (float)mStopwatch.ElapsedMilliseconds / (float)mCallCount; } }
        }
    }
}
