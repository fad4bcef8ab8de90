/*
 * Keeps a fixed-size, score-ordered table of eight highscore entries in a lazily created singleton
 * and saves it as XML in the application's isolated storage. The first read of Instance fills the
 * table with built-in defaults. It then either writes those defaults out when no file exists yet
 * or replaces them with the stored table. Add inserts an entry at its ranked slot, shifts lower
 * entries down, drops the last one and then saves. Load and save exceptions are caught and
 * discarded, so the in-memory table stays as it was.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using System.IO.IsolatedStorage;

namespace Match3
{
    public class Highscore
    {
        /// <summary>
        /// Number of ranked slots. Add walks every slot from 0 up to this count and reads each
        /// slot's Score.
        /// </summary>
        const int _TotalCount = 8;
        string _HighScoresFilename = "highscores.dat";

        HighScoreData[] _Highscores = new HighScoreData[_TotalCount];

        private static Highscore _Instance;

        /// <summary>
        /// Creation and Initialize happen together on the first read, so every caller gets a table
        /// that holds either the defaults or the loaded data.
        /// </summary>
        public static Highscore Instance
        {
            get
            {
                if (_Instance == null)
                {
                    _Instance = new Highscore();
                    _Instance.Initialize();
                }

                return _Instance;
            }
        }

        /// <summary>
        /// Index 0 is the best score. An index at or past the array length throws.
        /// </summary>
        public HighScoreData GetHighscore(int i)
        {
            return _Highscores[i];
        }

        public int TotalCount { get { return _TotalCount; } }

        /// <summary>
        /// the highscore data for one scoreboard entry
        /// </summary>
        public class HighScoreData
        {
            string _PlayerName;
            ulong _Score;
            DateTime _Date;

            /// <summary>
            /// XmlSerializer needs this parameterless constructor to rebuild entries in
            /// LoadHighScores. It gives an empty name, a score of zero and today's date.
            /// </summary>
            public HighScoreData()
            {
                _PlayerName = "";
                _Score = 0;
                _Date = DateTime.Today;
            }

            public HighScoreData(string Player, ulong Score, DateTime Date)
            {
                _PlayerName = Player;
                _Score = Score;
                _Date = Date;
            }

            /// <summary>
            /// score value in points
            /// </summary>
            public ulong Score
            {
                get { return _Score; }
                set { _Score = value; }
            }

            /// <summary>
            /// date of highscore
            /// </summary>
            public DateTime Date
            {
                get { return _Date; }
                set { _Date = value; }
            }

            /// <summary>
            /// name of the player
            /// </summary>
            public string PlayerName
            {
                get { return _PlayerName; }
                set { _PlayerName = value; }
            }
        }

        /// <summary>
        /// init highscore to defaults
        /// </summary>
        private void Initialize()
        {
            // init with default values, kept where no stored highscores can be read
            HighScoreData newHSD = new HighScoreData("Sam", 1000000, new DateTime(2011, 11, 22));
            // The defaults are placed in descending score order, which Add's top-down scan depends
            // on to find the right rank.
            _Highscores[0] = newHSD;
            newHSD = new HighScoreData("Penny", 800000, new DateTime(2011, 11, 30));
            _Highscores[1] = newHSD;
            newHSD = new HighScoreData("Marc", 400000, new DateTime(2011, 11, 11));
            _Highscores[2] = newHSD;
            newHSD = new HighScoreData("Chris", 200000, new DateTime(2011, 11, 8));
            _Highscores[3] = newHSD;
            newHSD = new HighScoreData("Andrea", 190000, new DateTime(2011, 11, 20));
            _Highscores[4] = newHSD;
            newHSD = new HighScoreData("Martin", 180000, new DateTime(2011, 11, 5));
            _Highscores[5] = newHSD;
            newHSD = new HighScoreData("Sandra", 150000, new DateTime(2011, 11, 6));
            _Highscores[6] = newHSD;
            newHSD = new HighScoreData("Michael", 100000, new DateTime(2011, 11, 28));
            _Highscores[7] = newHSD;

            try
            {
                using IsolatedStorageFile storageDev = IsolatedStorageFile.GetUserStoreForApplication();

                // A missing file means this is the first run, so the defaults are written out and
                // later loads find a file.
                if (!storageDev.FileExists(_HighScoresFilename))
                {
                    SaveHighScores();
                }
                else
                {
                    // load highscores from storage
                    LoadHighScores();
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Scans from the top for the first slot whose score is less than or equal to the new
        /// score, so a tie ranks the new entry above the existing one. Example: with 1000000 and
        /// 800000 in slots 0 and 1, a new 800000 lands at index 1, the old 800000 moves to index 2,
        /// and the previous last entry is dropped. A score below every slot returns false without
        /// saving.
        /// </summary>
        public bool Add(HighScoreData data)
        {
            int i = -1;
            for (int j = 0; j < _TotalCount; ++j)
            {
                if (data.Score >= _Highscores[j].Score)
                {
                    i = j;
                    break;
                }
            }

            if (i != -1)
            {
                // Shifts from the bottom up so that each entry is copied before its slot is
                // overwritten. The former last entry falls off the table.
                for (int j = _TotalCount - 1; j > i; --j)
                {
                    _Highscores[j] = _Highscores[j - 1];
                }

                _Highscores[i] = data;

                SaveHighScores();

                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// loads all highscore data from storage
        /// </summary>
        public void LoadHighScores()
        {
            try
            {
                using (IsolatedStorageFile storageDev = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    using (IsolatedStorageFileStream stream = new IsolatedStorageFileStream(_HighScoresFilename, FileMode.Open, storageDev))
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(HighScoreData[]));
                        // Replaces the whole array with what the file holds. An exception before
                        // this assignment leaves the current table in place.
                        _Highscores = (HighScoreData[])serializer.Deserialize(stream);
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// saves all highscore data to storage
        /// </summary>
        public void SaveHighScores()
        {
            try
            {
                using (IsolatedStorageFile storageDev = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // FileMode.Create truncates any existing file, so the full table is rewritten
                    // on each save.
                    using (IsolatedStorageFileStream stream = new IsolatedStorageFileStream(_HighScoresFilename, FileMode.Create, storageDev))
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(HighScoreData[]));
                        serializer.Serialize(stream, _Highscores);
                    }
                }
            }
            catch (Exception)
            {

            }
        }
    }
}
