/*
 * Unit tests for the rules under the game: the high score table, the scheduler, the grid's search
 * for lines and swaps, its points, the level table and sprite movement. Some tests build a
 * Match3Grid, Scheduler or Match3Sprite on their own and call private methods through
 * GameHost.Call. Others start a real game with Play.StartGame and work on the live grid inside
 * GameHost.Do. Every grid is laid from Play.Board, which has no line, with a few cells changed, so
 * each test knows exactly which line or swap exists.
 */
using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Linq;
using Microsoft.Xna.Framework;
using Xunit;

namespace Match3.Tests
{
    /// <summary>
    /// the rules that the jobs rest on
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void Highscore_SeedsDefaults_AddsInOrder_RefusesBelowLast_SavesAndLoads()
        {
            GameHost.Start();
            GameHost.Do(() =>
            {
                // a stored table that can't be read: the defaults, which take new entries
                using (IsolatedStorageFileStream file = IsolatedStorageFile.GetUserStoreForApplication().CreateFile("highscores.dat"))
                {
                    file.WriteByte((byte)'<');
                }
                Highscore unreadable = new Highscore();
                GameHost.Call(unreadable, "Initialize");
                Assert.True(unreadable.Add(new Highscore.HighScoreData("Ann", 450000, new DateTime(2020, 1, 2))));
                Assert.Equal("Sam", unreadable.GetHighscore(0).PlayerName);

                // Deleting the file makes the next Initialize start from the defaults again,
                // whatever the Add above may have stored.
                IsolatedStorageFile.GetUserStoreForApplication().DeleteFile("highscores.dat");
                Highscore scores = new Highscore();
                GameHost.Call(scores, "Initialize");
                Assert.Equal("Sam", scores.GetHighscore(0).PlayerName);
                // Index 7 is the last of the eight places, and the default table ends at 100000.
                Assert.Equal(100000UL, scores.GetHighscore(7).Score);

                Assert.True(scores.Add(new Highscore.HighScoreData("Ann", 450000, new DateTime(2020, 1, 2))));
                // Ann's 450000 goes third, so every default from third on moves down one place and
                // the 100000 entry at index 7 drops out.
                Assert.Equal(new[] { "Sam", "Penny", "Ann", "Marc", "Chris", "Andrea", "Martin", "Sandra" },
                    Enumerable.Range(0, 8).Select(i => scores.GetHighscore(i).PlayerName));

                // a tie goes above the entry it ties; below the last there is no room
                Assert.True(scores.Add(new Highscore.HighScoreData("Tie", 150000, DateTime.Today)));
                // Tie's 150000 matches Sandra, who is now last, and takes index 7, pushing her
                // out; the last score is then 150000, so 149999 finds no room.
                Assert.Equal("Tie", scores.GetHighscore(7).PlayerName);
                Assert.False(scores.Add(new Highscore.HighScoreData("Low", 149999, DateTime.Today)));

                // A fresh Highscore reads from storage, and matching scores in every name, score
                // and date shows that the Adds were stored.
                Highscore loaded = new Highscore();
                GameHost.Call(loaded, "Initialize");
                for (int i = 0; i < 8; i++)
                {
                    Assert.Equal(scores.GetHighscore(i).PlayerName, loaded.GetHighscore(i).PlayerName);
                    Assert.Equal(scores.GetHighscore(i).Score, loaded.GetHighscore(i).Score);
                    Assert.Equal(scores.GetHighscore(i).Date, loaded.GetHighscore(i).Date);
                }
                Highscore.Instance.SaveHighScores();
            });
        }

        [Fact]
        public void Scheduler_FiresOnceWhenDue_RemoveCancels()
        {
            // Scheduler's constructor isn't public, so Activator.CreateInstance with nonPublic set
            // to true builds one.
            Scheduler scheduler = (Scheduler)Activator.CreateInstance(typeof(Scheduler), true);
            List<object> fired = new List<object>();
            // at(ms) updates the scheduler with that total game time and a 10 ms step.
            Action<int> at = ms => scheduler.Update(new GameTime(TimeSpan.FromMilliseconds(ms), TimeSpan.FromMilliseconds(10)));

            at(1000);
            // Both entries are scheduled at total time 1000, so they are due at 1100: at 1050
            // neither has fired, at 1101 "due" fires, and at 1200 nothing fires again.
            scheduler.Schedule(100, data => fired.Add(data), "due");
            int removed = scheduler.Schedule(100, data => fired.Add(data), "removed");
            at(1050);
            Assert.Empty(fired);
            Assert.True(scheduler.Remove(removed));
            // A second Remove of the same id returns false.
            Assert.False(scheduler.Remove(removed));
            at(1101);
            at(1200);
            Assert.Equal(new object[] { "due" }, fired);
        }

        static Match3Grid Grid(int[,] icons)
        {
            // The grid's size is a Point of columns then rows, the reverse of the [y, x] order of
            // icons; the list is level 1's icon set.
            Match3Grid grid = new Match3Grid(new Point(icons.GetLength(1), icons.GetLength(0)), new List<int> { 0, 1, 2, 3, 5 });
            Match3GridElement[,] cells = Play.Cells(grid);
            for (int y = 0; y < icons.GetLength(0); y++)
            {
                for (int x = 0; x < icons.GetLength(1); x++)
                {
                    // Every cell of the new grid gets an element before SetBoard writes through
                    // each cell's Sprite.
                    cells[y, x] = new Match3GridElement();
                }
            }
            Play.SetBoard(grid, icons);
            return grid;
        }

        static List<List<Match3GridElement>> Lines(Match3Grid grid)
        {
            // CheckForMatch3 must report a line before its lists are read.
            Assert.Equal(true, GameHost.Call(grid, "CheckForMatch3"));
            return (List<List<Match3GridElement>>)GameHost.Get(grid, "_Match3Lists");
        }

        [Fact]
        public void Grid_FindsLinesInRowsAndColumns_UpToTheEdges()
        {
            Assert.Equal(false, GameHost.Call(Grid(Play.Board()), "CheckForMatch3"));

            // a row of three ending at the right edge
            int[,] board = Play.Board();
            // Row 0 reads 0 1 2 3 5 0, and cells 3 to 5 become 1; cell 2 holds 2, so the line is
            // exactly three long.
            board[0, 3] = board[0, 4] = board[0, 5] = 1;
            Match3Grid grid = Grid(board);
            Match3GridElement[,] cells = Play.Cells(grid);
            List<List<Match3GridElement>> lines = Lines(grid);
            Assert.Single(lines);
            // A line lists its cells from its far end back toward its start.
            Assert.Equal(new[] { cells[0, 5], cells[0, 4], cells[0, 3] }, lines[0]);

            // a column of four ending at the bottom edge
            board = Play.Board();
            // Column 0 reads 0 2 5 1 3 0 from the top; rows 2 to 5 become 3 and row 1 holds 2, so
            // the line is exactly four long.
            board[2, 0] = board[3, 0] = board[4, 0] = board[5, 0] = 3;
            grid = Grid(board);
            cells = Play.Cells(grid);
            lines = Lines(grid);
            Assert.Single(lines);
            Assert.Equal(new[] { cells[5, 0], cells[4, 0], cells[3, 0], cells[2, 0] }, lines[0]);
        }

        [Fact]
        public void Grid_PointsTable_AndIceBonusOnlyTheFirstTime()
        {
            Play.StartGame();
            GameHost.Do(() =>
            {
                Match3Grid grid = Play.Grid;
                // cells set to icon 0 (1 for five) in row 0, and to 1 in column 5: matched cells -> points
                int[][] rows = { new[] { 3, 0, 300 }, new[] { 4, 0, 4000 }, new[] { 5, 0, 15000 }, new[] { 6, 0, 15000 }, new[] { 4, 3, 25000 } };
                foreach (int[] row in rows)
                {
                    int[,] board = Play.Board();
                    for (int x = 0; x < row[0]; x++)
                    {
                        // Five cells use icon 1 because cell (5, 0) already holds 0, and five
                        // zeros would join it to make six; for six, zeros fill the whole row.
                        board[0, x] = row[0] == 5 ? 1 : 0;
                    }
                    for (int y = 2; y < 2 + row[1]; y++)
                    {
                        // Column 5 reads 5 1 3 0 from row 2 down; setting rows 2 to 4 to 1 gives a
                        // three, bounded by row 1's 2 and row 5's 0.
                        board[y, 5] = 1;
                    }
                    Play.SetBoard(grid, board);
                    GameHost.Manager.Points = 0;
                    // HandleMatch3 returns true when it finds lines and adds their points; the
                    // table expects a four and a three together to give 25000, not 4000 plus 300.
                    Assert.Equal(true, GameHost.Call(grid, "HandleMatch3"));
                    Assert.Equal((ulong)row[2], GameHost.Manager.Points);
                }

                Play.SetBoard(grid, Play.Board());
                Assert.Equal(false, GameHost.Call(grid, "HandleMatch3"));

                int[,] three = Play.Board();
                three[0, 0] = three[0, 1] = three[0, 2] = 0;
                Play.SetBoard(grid, three);
                // The middle cell of the three is marked cleared before the match, so only cells 0
                // and 2 are new to clearing.
                Play.Cells(grid)[0, 1].IsCleared = true;
                GameHost.Call(grid, "HandleMatch3");
                // Points are reset after HandleMatch3, so the 2000 comes only from ClearElements,
                // and the second call on the same line adds nothing.
                GameHost.Manager.Points = 0;
                GameHost.Call(grid, "ClearElements");
                Assert.Equal(2000UL, GameHost.Manager.Points);
                GameHost.Call(grid, "ClearElements");
                Assert.Equal(2000UL, GameHost.Manager.Points);
                Assert.True(Play.Cells(grid)[0, 0].IsCleared && Play.Cells(grid)[0, 2].IsCleared);
            });
        }

        [Fact]
        public void Grid_MovesStopAtEachEdge_AndSwapsAtTheEdgesAreFound()
        {
            Match3Grid grid = Grid(Play.Board());
            // Each row holds the input, a start point as (x, y), whether the move stays on the 6x6
            // board, and the point expected back.
            object[][] moves =
            {
                new object[] { InputManager.Input.Left, new Point(0, 3), false, new Point(0, 3) },
                new object[] { InputManager.Input.Up, new Point(3, 0), false, new Point(3, 0) },
                new object[] { InputManager.Input.Right, new Point(5, 3), false, new Point(5, 3) },
                new object[] { InputManager.Input.Down, new Point(3, 5), false, new Point(3, 5) },
                new object[] { InputManager.Input.Right, new Point(4, 3), true, new Point(5, 3) },
                new object[] { InputManager.Input.Down, new Point(3, 4), true, new Point(3, 5) },
            };
            foreach (object[] move in moves)
            {
                // The third argument is the out point; after the call it holds where the move
                // lands, which is the start point when the move would leave the board.
                object[] arguments = { move[0], move[1], Point.Zero };
                Assert.Equal(move[2], GameHost.Call(grid, "IsMovePossible", arguments));
                Assert.Equal(move[3], arguments[2]);
            }

            // the only swap that makes a line is at the right edge, then at the bottom edge
            Assert.Equal(false, GameHost.Call(grid, "IsMatch3Possible", true));
            int[,] board = Play.Board();
            // Once (4, 4) is set, column 4 holds 0 at rows 3 and 4, and (5, 5) holds 0; swapping
            // (4, 5) with (5, 5) completes the column, and the rectangle carries those two cells
            // as X, Y and Width, Height.
            board[0, 0] = board[0, 1] = board[4, 4] = 0;
            Play.SetBoard(grid, board);
            Assert.Equal(true, GameHost.Call(grid, "IsMatch3Possible", false));
            Assert.Equal(new[] { new Rectangle(4, 5, 5, 5) }, grid.GetPossibleMoves());
            board = Play.Board();
            // Setting (1, 4) to 0 joins it to the 0 at (2, 4), and (0, 5) holds 0; swapping (0, 4)
            // with (0, 5) makes row 4 start 0 0 0.
            board[0, 0] = board[0, 1] = board[4, 1] = 0;
            Play.SetBoard(grid, board);
            Assert.Equal(true, GameHost.Call(grid, "IsMatch3Possible", false));
            Assert.Equal(new[] { new Rectangle(0, 4, 0, 5) }, grid.GetPossibleMoves());
        }

        [Fact]
        public void LevelTable_AfterLevelTwentyComesLevelOne()
        {
            Play.StartGame();
            GameHost.Do(() =>
            {
                // Level 20 sets a 10x10 grid, 500 seconds and eight icons.
                Play.Levels.SetCurrentLevel(20);
                Assert.Equal(new Point(10, 10), Play.Grid.GridSize);
                Assert.Equal(500.0, (double)GameHost.Get(Play.Level, "_TimeInSeconds"));
                Assert.Equal(new List<int> { 1, 3, 6, 7, 9, 10, 14, 15 }, (List<int>)GameHost.Get(Play.Grid, "_SpritesToUse"));
                // With this flag set, the A press below moves on from level 20, and the checks
                // after it expect level 1 again.
                GameHost.Set(Play.Levels, "_bWaitForKeyToStartNextLevel", true);
            });
            GameHost.Press(StartupHook.ButtonA);
            GameHost.Do(() =>
            {
                Assert.Equal(1, (int)GameHost.Get(Play.Level, "_CurrentLevel"));
                // A range rather than a single value leaves room for the clock to run between the
                // press and this read.
                Assert.InRange((double)GameHost.Get(Play.Level, "_TimeInSeconds"), 190, 200);
                Assert.Equal(new Point(6, 6), Play.Grid.GridSize);
                Assert.Equal(new List<int> { 0, 1, 2, 3, 5 }, (List<int>)GameHost.Get(Play.Grid, "_SpritesToUse"));
            });
        }

        [Fact]
        public void Sprite_ReachesItsTarget_AndSaysSoOnce()
        {
            Match3Sprite sprite = new Match3Sprite(null);
            sprite.Size = new Point(64, 64);
            sprite.CurrentPosition = new Vector2(0, 0);
            sprite.TargetPosition = new Vector2(100, -50);
            int reached = 0;
            sprite.TargetReachedEvent += (sender, args) => reached++;

            // 100 updates of 16 ms each; the sprite must end exactly on its target, and the
            // reached event must fire once, not on every later frame it spends there.
            for (int i = 0; i < 100; i++)
            {
                sprite.Update(new GameTime(TimeSpan.Zero, TimeSpan.FromMilliseconds(16)));
            }
            Assert.Equal(new Vector2(100, -50), sprite.CurrentPosition);
            Assert.Equal(1, reached);
        }
    }
}
