/*
 * Keeps per-level high score tables in memory: a local set capped at 15 entries per level and a
 * global set capped at 1000. Both sets are saved to and loaded from one binary file. Every
 * insertion goes through _addScore, which load also uses when rebuilding from disk, so the caps
 * and the one-entry-per-name rule of the global tables hold for loaded data too. sortAll keeps
 * lists in ascending score order, which puts the lowest score at index 0, the slot that eviction
 * and IsHighScore both read. The most recently constructed instance is exposed through the static
 * Instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using System.IO;

namespace Snowboarder
{
    public class HighScores : GameComponent
    {
        public class HighScoreTables
        {
            /// <summary>
            /// Maps a level name to its entries, held lowest score first after sorting.
            /// </summary>
            public Dictionary<string, List<Entry>> Tables = new Dictionary<string,List<Entry>>();
            public struct Entry
            {
                public string Name;
                public int Score;
                public Entry(string name, int score) { Name = name; Score = score; }
            }

            public class EntryComparer : IComparer<Entry>
            {
                #region IComparer<Entry> Members

                int IComparer<Entry>.Compare(Entry x, Entry y)
                {
                    // Sorts ascending by score; List.Sort is not stable, so entries with equal
                    // scores may change places.
                    return x.Score.CompareTo(y.Score);
                }

                #endregion
            }
        }

        private const int _MaxLocalEntries = 15;
        private const int _MaxGlobalScores = 1000;

        /// <summary>
        /// Overwritten by each constructor call, so Instance returns the component created last.
        /// </summary>
        private static HighScores _Instance;

        private HighScoreTables _LocalScores;
        private HighScoreTables _GlobalScores;

        public HighScores(Game game)
            : base(game)
        {
            _Instance = this;
            _LocalScores = new HighScoreTables();
            _GlobalScores = new HighScoreTables();
        }

        #region GameComponent Stuff
        public override void Initialize()
        {
            base.Initialize();
        }

        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);
        }
		#endregion

		#region Score Access Interface

		/// <summary>
		/// Checks only the local tables. Example: a level with 15 entries whose lowest is 200
		/// accepts 201 but rejects 200, since a tie does not count; a level with no table or fewer
		/// than 15 entries accepts any score.
		/// </summary>
		public bool IsHighScore(string level, int score)
		{
			if (_LocalScores.Tables.ContainsKey(level))
			{
				if (_LocalScores.Tables[level].Count < _MaxLocalEntries)
				{
					return (true);
				}

				// Sorting first makes index 0 the lowest score before the comparison.
				sortAll(_LocalScores);

				if (score > _LocalScores.Tables[level][0].Score)
					return (true);

				return (false);
			}

			else
				return (true);
		}

        public bool AddScoreLocal(string level, int score, string name)
        {
            return _addScore(_LocalScores, level, score, name, _MaxLocalEntries, false);
        }

        public bool AddScoreGlobal(string level, int score, string name)
        {
            return _addScore(_GlobalScores, level, score, name, _MaxGlobalScores, true);
        }

        private bool _addScore(HighScoreTables scores, string level, int score, string name, int maxEntries, bool requireUnique)
        {
            if (scores.Tables.ContainsKey(level))
            {
                int found = -1;
                int foundScore = 0;
                // Global tables keep one entry per name, while local tables may hold the same name
                // several times.
                if (requireUnique)
                {
                    found = _findScoreForName(scores, level, name, out foundScore);
                }
                if (found != -1)
                {
                    // The stored score is replaced whether the new one is higher or lower, and the
                    // list is not re-sorted at this point.
                    scores.Tables[level][found] = new HighScoreTables.Entry(name, score);
                    return true;
                }

				if (scores.Tables[level].Count < maxEntries)
				{
					scores.Tables[level].Add(new HighScoreTables.Entry(name, score));
					sortAll(scores);
					return (true);
				}

				sortAll(scores);

				// Only a strictly greater score evicts the current lowest at index 0; after the
				// add and re-sort the list again holds maxEntries entries.
				if (score > scores.Tables[level][0].Score)
				{
					scores.Tables[level].RemoveAt(0);
					scores.Tables[level].Add(new HighScoreTables.Entry(name, score));
					sortAll(scores);
					return true;
				}

                return false;
            }
            else
            {
                // Sorting runs before the new list exists, and a one-entry list needs no ordering.
                sortAll(scores);
                scores.Tables[level] = new List<HighScoreTables.Entry>();
                scores.Tables[level].Add(new HighScoreTables.Entry(name, score));
				return (true);
            }
        }

        private int _findScoreForName(HighScoreTables scores, string level, string name, out int score)
        {
            int index = -1;

            // Stays 0, and -1 is returned, when the level or name is absent; otherwise the first
            // matching entry wins.
            score = 0;

            if (scores.Tables.ContainsKey(level))
            {
                int n = 0;
                foreach (HighScoreTables.Entry entry in scores.Tables[level])
                {
                    if (entry.Name == name)
                    {
                        score = entry.Score;
                        index = n;
                        break;
                    }
                    n++;
                }
            }

            return index;
        }

        public void sortAll(HighScoreTables scores)
        {
            foreach (KeyValuePair<string, List<HighScoreTables.Entry>> listPair in scores.Tables)
            {
                listPair.Value.Sort(new HighScoreTables.EntryComparer());
            }
        }

        /// <summary>
        /// File layout: an Int32 level count, then for each level its name, an Int32 entry count,
        /// and each entry's name and Int32 score. The local tables are written first, then the
        /// global ones, with strings length-prefixed by BinaryWriter.
        /// </summary>
        public void save(string filename)
        {
            BinaryWriter writer = null;

            try
            {
                writer = new BinaryWriter(File.Open(filename, FileMode.Create));
            }
            catch (Exception)
            {
                // If the file cannot be opened, save returns silently; later errors from writing
                // and closing are also swallowed.
                return;
            }

            try
            {
                _writeScores(_LocalScores, writer);
                _writeScores(_GlobalScores, writer);
            }
            catch (Exception)
            {
            }

            try
            {
                writer.Close();

            }
            catch (Exception)
            {
            }

        }

        private void _writeScores(HighScoreTables scores, BinaryWriter writer)
        {
            writer.Write(scores.Tables.Count);

            foreach (KeyValuePair<string, List<HighScoreTables.Entry>> table in scores.Tables)
            {
                writer.Write(table.Key);

                writer.Write(table.Value.Count);

                foreach (HighScoreTables.Entry entry in table.Value)
                {
                    writer.Write(entry.Name);
                    writer.Write(entry.Score);
                }
            }
        }

        public void load(string filename)
        {
            // A missing file keeps the current tables; otherwise both are cleared before reading.
            if (!File.Exists(filename))
            {
                return;
            }

            clearLocal();
            clearGlobal();

            using BinaryReader reader = new BinaryReader(File.Open(filename, FileMode.Open));

            // Reads in the order save wrote, local before global; read errors are not caught and
            // reach the caller.
            _readScores(_LocalScores, reader, _MaxLocalEntries, false);
            _readScores(_GlobalScores, reader, _MaxGlobalScores, true);

            reader.Close();

            sortAll(_LocalScores);
            sortAll(_GlobalScores);
        }

        private void _readScores(HighScoreTables scores, BinaryReader reader, int maxEntries, bool requireUnique)
        {
            int numScenes = reader.ReadInt32();

            for (int si = 0; si < numScenes; ++si)
            {
                string scene = reader.ReadString();

                int numScores = reader.ReadInt32();

                for (int i = 0; i < numScores; ++i)
                {
                    string name = reader.ReadString();
                    int score = reader.ReadInt32();

                    // Example: 20 local entries for one level load as the first 15, and each of
                    // the other 5 then replaces the current lowest only if strictly higher; in
                    // global tables a repeated name keeps the score read last.
                    _addScore(scores, scene, score, name, maxEntries, requireUnique);
                }
            }
        }

        public void clearLocal()
        {
            _LocalScores.Tables.Clear();
        }

        public void clearGlobal()
        {
            _GlobalScores.Tables.Clear();
        }

        /// <summary>
        /// Returns a new list of copied struct entries, empty for an unknown scene, so editing it
        /// leaves the table unchanged.
        /// </summary>
        public List<HighScoreTables.Entry> scoresForSceneLocal(string sceneName)
        {
            List<HighScoreTables.Entry> retVal = new List<HighScoreTables.Entry>();
            if (_LocalScores.Tables.ContainsKey(sceneName))
            {
                foreach (HighScoreTables.Entry entry in _LocalScores.Tables[sceneName])
                {
                    retVal.Add(entry);
                }
            }
            return retVal;
        }

        public List<HighScoreTables.Entry> scoresForSceneGlobal(string sceneName, List<string> filter)
        {
            List<HighScoreTables.Entry> retVal = new List<HighScoreTables.Entry>();
            if (_GlobalScores.Tables.ContainsKey(sceneName))
            {
                foreach (HighScoreTables.Entry entry in _GlobalScores.Tables[sceneName])
                {
                    // A null filter keeps every entry; otherwise only names listed in the filter
                    // are kept, in stored order.
                    if (filter != null)
                    {
                        if (filter.Contains(entry.Name))
                        {
                            retVal.Add(entry);
                        }
                    }
                    else
                    {
                        retVal.Add(entry);
                    }
                }
            }
            return retVal;
        }
        #endregion

        #region Debug Methods

        public void debugPrint()
        {
            foreach (KeyValuePair<string, List<HighScoreTables.Entry>> kvp in _LocalScores.Tables)
            {
                Console.WriteLine("-- LOCAL SCORES FOR: " + kvp.Key + " -- ");
                foreach (HighScoreTables.Entry entry in kvp.Value)
                {
                    Console.WriteLine(entry.Score.ToString() + "\t\t" + entry.Name);
                }
                Console.WriteLine("-------------------------------------");
            }

            foreach (KeyValuePair<string, List<HighScoreTables.Entry>> kvp in _GlobalScores.Tables)
            {
                Console.WriteLine("-- GLOBAL SCORES FOR: " + kvp.Key + " -- ");
                foreach (HighScoreTables.Entry entry in kvp.Value)
                {
                    Console.WriteLine(entry.Score.ToString() + "\t\t" + entry.Name);
                }
                Console.WriteLine("-------------------------------------");
            }
        }
        #endregion


        #region Accessors
        public static HighScores Instance { get { return _Instance; } }

        /// <summary>
        /// These return the live tables, so changes made through them bypass the caps and ordering
        /// that _addScore applies.
        /// </summary>
        public HighScoreTables LocalScores { get { return _LocalScores; } }
        public HighScoreTables GlobalScores { get { return _GlobalScores; } }
        #endregion
    }
}
