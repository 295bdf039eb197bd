/*
 * Checks that a ManagedThread runs queued ThreadTasks one at a time in the order added, each
 * task's finished delegate getting its id and a count that falls from 3 to 1. A gate task blocks
 * the worker while the rest queue, and a last task signals when all have run.
 */
using System.Collections.Generic;
using System.Threading;
using Elnevo.Threading;
using Xunit;

namespace Snowboarder.Tests
{
    public class ThreadingTests
    {
        [Fact]
        public void ManagedThreadRunsTasksInOrderAndReportsTheTasksLeft()
        {
            ManagedThread thread = new ManagedThread(3);
            List<string> log = new List<string>();
            ManualResetEventSlim gate = new ManualResetEventSlim();
            ManualResetEventSlim done = new ManualResetEventSlim();
            TaskFinishedDelegate finished = (id, left) => { lock (log) log.Add("finished " + id + " " + left); };

            // The first task holds the worker until the other three are queued behind it.
            thread.AddTaskImmediate(new ThreadTask(() => gate.Wait()));
            for (int i = 1; i <= 3; i++)
            {
                // Copying i gives each lambda its own value; capturing the loop variable would log
                // 4 three times.
                int n = i;
                thread.AddTaskImmediate(new ThreadTask(() => { lock (log) log.Add("ran " + n); }, finished, n));
            }
            thread.AddTaskImmediate(new ThreadTask(() => done.Set()));
            gate.Set();

            // The bounded wait fails the test instead of hanging it if the worker stalls.
            Assert.True(done.Wait(5000));
            thread.KillImmediately();
            Assert.Equal(new[] { "ran 1", "finished 1 3", "ran 2", "finished 2 2", "ran 3", "finished 3 1" }, log);
        }
    }
}
