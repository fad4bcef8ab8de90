using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using ProjectMercury;
using ProjectMercury.Emitters;
using Xunit;
using static Match3.GameManager;

namespace Match3.Tests
{
    /// <summary>
    /// one test a job of ../shared/JOBS.md, on the game running in MonoGame's loop
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so this runs before each one and brings the
        /// shared game back to the menu first.
        /// </summary>
        public JobTests()
        {
            Play.ToMenu();
        }

        [Fact]
        public void Start_OpensWindowWithFallingSnowAndMusic()
        {
            GameHost.Do(() =>
            {
                // The window's client area must be exactly 1280 by 720; it is read inside Do, on
                // MonoGame's own thread.
                Assert.Equal(new Point(1280, 720), GameClass.Instance.Window.ClientBounds.Size);

                // The snow line emitter must span the full 1280-pixel width, and its trigger point
                // must sit above the top edge (Y below zero). A non-zero active count shows flakes
                // have already been released.
                ParticleEffect snow = (ParticleEffect)GameHost.Get(GameHost.Manager, "_MercuryParticleEffect");
                Assert.Equal(1280, ((LineEmitter)snow[0]).Length);
                Assert.True(((Vector2)GameHost.Get(GameHost.Manager, "_ParticlePos")).Y < 0);
                Assert.True(snow[0].ActiveParticlesCount > 0);

                // Music must already be playing, and the current song must be one of the three
                // named tracks.
                Assert.Equal(MediaState.Playing, MediaPlayer.State);
                Assert.Contains(MediaPlayer.Queue.ActiveSong.Name, new[] { "Music_01", "Music_02", "Music_03" });
            });

            // the next song when one ends
            TimeSpan last = TimeSpan.Zero;
            // A new song is seen as the play position going backwards while the player still
            // plays, say 2:59 on one poll and 0:01 on the next. Each poll runs one frame through
            // Do, and last keeps the position from the poll before.
            GameHost.WaitFor(() =>
            {
                TimeSpan now = MediaPlayer.PlayPosition;
                bool restarted = now < last && MediaPlayer.State == MediaState.Playing;
                last = now;
                return restarted;
            });
        }

        [Fact]
        public void ControllerScreens_ChooseThePadAndComeBackWhenItReturns()
        {
            // Unplugging must bring up ConnectController, and plugging back in must lead to
            // ChooseController rather than straight back to a game screen.
            StartupHook.SetPluggedIn(false);
            GameHost.WaitFor(() => GameHost.Manager.CurrentState == StateType.ConnectController);
            StartupHook.SetPluggedIn(true);
            GameHost.WaitFor(() => GameHost.Manager.CurrentState == StateType.ChooseController);

            // keys do nothing before a pad is chosen
            GameHost.KeyEvent(Keys.Space, 32, true);
            // KeyEvent returns only once MonoGame's Keyboard reports Space down, so the key is
            // surely held here, yet the input manager must still report no input.
            Assert.Equal(InputManager.Input.NoInput, GameHost.Do(() => InputManager.Instance.CurrentInput));
            GameHost.KeyEvent(Keys.Space, 32, false);
            // Releasing Space must not move the game off the choose screen either.
            Assert.Equal(StateType.ChooseController, Play.State);

            GameHost.Press(StartupHook.ButtonStart);
            GameHost.WaitFor(() => GameHost.Manager.CurrentState == StateType.Menu);
            Assert.Equal("anonymous", InputManager.Instance.GamerTag);
            Assert.False(GameHost.Do(() => InputManager.Instance.ControllerDisconnected));

            // the pulsing text stands where it stands, whatever text was drawn before it
            Action<SpriteBatch> pressStart = spriteBatch => TextManager.Instance.DrawString(spriteBatch, "Press Start to continue", true,
                new Vector2(20, 20), Color.DarkGray, Color.FloralWhite, TextManager.TextAlignment.Left, 0.8f);
            // The same draw call is measured through Play.Drawn with true and with false as its
            // first argument, and both results must be equal.
            Assert.Equal(Play.Drawn(true, pressStart), Play.Drawn(false, pressStart));

            // the pad goes away during a level: the choose screen, then the level again
            Play.Choose(0);
            GameHost.WaitFor(() => GameHost.Manager.CurrentState == StateType.Level);
            StartupHook.SetPluggedIn(false);
            GameHost.WaitFor(() => GameHost.Manager.CurrentState == StateType.ConnectController);
            StartupHook.SetPluggedIn(true);
            GameHost.WaitFor(() => GameHost.Manager.CurrentState == StateType.ChooseController);
            GameHost.Press(StartupHook.ButtonStart);
            GameHost.WaitFor(() => GameHost.Manager.CurrentState == StateType.Level);
        }

        [Fact]
        public void MainMenu_SelectorMovesWithinItsFourItems()
        {
            // Index 3 is the last of the four items (0 to 3). One more DPad down must leave
            // _CurrentSelectorIndex at 3. SelectorStands is awaited first, so the index is not
            // read mid-move.
            Play.MoveTo(3);
            GameHost.Press(StartupHook.ButtonDPadDown);
            GameHost.WaitFor(() => Play.SelectorStands(Play.Menu));
            Assert.Equal(3, GameHost.Do(() => (int)GameHost.Get(Play.Menu, "_CurrentSelectorIndex")));

            // Index 2 is Credits; the shown tab and CurrentSelection must agree.
            Play.Choose(2);
            GameHost.WaitFor(() => Play.MenuTab == "Credits");
            Assert.Equal(Match3Menu.MenuSelection.Credits, Play.Menu.CurrentSelection);
        }

        [Fact]
        public void HighScores_EightRowsKeptInStorage_AndEachWayBack()
        {
            // Highscore.Instance is the table in use. A fresh Highscore filled by LoadHighScores
            // holds what is in storage, so matching them row by row shows all eight rows were
            // stored.
            Highscore scores = Highscore.Instance;
            Highscore stored = new Highscore();
            stored.LoadHighScores();
            Assert.Equal(8, scores.TotalCount);
            for (int i = 0; i < 8; i++)
            {
                Assert.NotEmpty(scores.GetHighscore(i).PlayerName);
                Assert.Equal(scores.GetHighscore(i).Score, stored.GetHighscore(i).Score);
                Assert.Equal(scores.GetHighscore(i).Date, stored.GetHighscore(i).Date);
                // Scores must run from highest to lowest: each row is no greater than the one
                // above it.
                Assert.True(i == 0 || scores.GetHighscore(i).Score <= scores.GetHighscore(i - 1).Score);
            }

            // The four ways back from the high-score tab: pad A, B and Back, and the Escape key,
            // SDL keycode 27.
            Action[] ways =
            {
                () => GameHost.Press(StartupHook.ButtonA),
                () => GameHost.Press(StartupHook.ButtonB),
                () => GameHost.Press(StartupHook.ButtonBack),
                () => GameHost.Key(Keys.Escape, 27),
            };
            // a score ends where the column ends, whatever text was drawn before it
            Action<SpriteBatch> score = spriteBatch => TextManager.Instance.DrawString(spriteBatch, "1000000", false,
                new Vector2(600, 20), Color.DarkGray, Color.FloralWhite, TextManager.TextAlignment.Right);
            Assert.Equal(Play.Drawn(false, score), Play.Drawn(true, score));

            // Each way is tried from a fresh visit. Item 1 opens the Highscores tab, the way back
            // must reach Main, and the game must still be in Menu, not some other state.
            foreach (Action back in ways)
            {
                Play.Choose(1);
                GameHost.WaitFor(() => Play.MenuTab == "Highscores");
                back();
                GameHost.WaitFor(() => Play.MenuTab == "Main");
                Assert.Equal(StateType.Menu, Play.State);
            }
        }

        [Fact]
        public void Credits_ShownAndLeft()
        {
            // Pressing A on the credits tab must return to the main tab.
            Play.Choose(2);
            GameHost.WaitFor(() => Play.MenuTab == "Credits");
            GameHost.Press(StartupHook.ButtonA);
            GameHost.WaitFor(() => Play.MenuTab == "Main");
        }

        [Fact]
        public void PlayLevel_SwapWithoutLineSwapsBack_SwapWithLineScores()
        {
            // Points are first set to 777, so the zero checked below proves that StartGame resets
            // them.
            GameHost.Do(() => GameHost.Manager.Points = 777);
            Play.StartGame();
            GameHost.Do(() =>
            {
                Assert.Equal(0UL, GameHost.Manager.Points);
                // Level 1 must use a 6 by 6 grid and the icon set 0, 1, 2, 3, 5. SetBoard then
                // replaces the board with the layout Play.Board returns, in the same frame.
                Assert.Equal(1, (int)GameHost.Get(Play.Level, "_CurrentLevel"));
                Assert.Equal(new Point(6, 6), Play.Grid.GridSize);
                Assert.Equal(new List<int> { 0, 1, 2, 3, 5 }, (List<int>)GameHost.Get(Play.Grid, "_SpritesToUse"));
                Assert.True(Guide.IsTrialMode);
                Play.SetBoard(Play.Grid, Play.Board());
            });
            // The level clock starts close to 200 seconds. The 190 to 200 range allows for frames
            // that ran since the start.
            Assert.InRange(Play.SecondsLeft, 190, 200);

            // the cursor stands on (0, 0); no line: the two icons swap back
            GameHost.Press(StartupHook.ButtonA);
            GameHost.Press(StartupHook.ButtonDPadRight);
            Play.WaitForIdleBoard();
            // Waiting first for an idle board and then for the selection flag to clear means the
            // swap-back has finished before the icons are read.
            GameHost.WaitFor(() => !(bool)GameHost.Get(Play.Grid, "_bIsASpriteCurrentlySelected"));
            Assert.Equal(0, Play.Icon(0, 0));
            Assert.Equal(1, Play.Icon(1, 0));
            Assert.Equal(0UL, GameHost.Do(() => GameHost.Manager.Points));

            // the cursor stands on (1, 0); row 0 is 0 1 0 0: swapped left, 1 0 0 0 makes a line of three
            int[,] board = Play.Board();
            // The board is indexed row first, so these two lines set columns 2 and 3 of row 0 to
            // icon 0.
            board[0, 2] = 0;
            board[0, 3] = 0;
            GameHost.Do(() => Play.SetBoard(Play.Grid, board));
            GameHost.Press(StartupHook.ButtonA);
            GameHost.Press(StartupHook.ButtonDPadLeft);
            // Rising points are the first sign the line was found. The board is then left to
            // settle before the cells are read.
            GameHost.WaitFor(() => GameHost.Manager.Points > 0);
            Play.WaitForIdleBoard();

            // The bound is 300 + 3 × 1000 = 3300, and the test asks for at least that much, not
            // exactly that.
            Assert.True(GameHost.Do(() => GameHost.Manager.Points) >= 300 + 3 * 1000);
            GameHost.Do(() =>
            {
                // Cells use the same row-first indexing: the line's three cells in row 0 are
                // cleared, while a far cell, [5, 5], is not.
                Match3GridElement[,] cells = Play.Cells(Play.Grid);
                Assert.True(cells[0, 1].IsCleared && cells[0, 2].IsCleared && cells[0, 3].IsCleared);
                Assert.False(cells[5, 5].IsCleared);
            });
            // PointsToDraw counts up towards Points; the test ends only once the shown score has
            // caught up.
            GameHost.WaitFor(() => GameHost.Manager.PointsToDraw >= GameHost.Manager.Points);
        }

        [Fact]
        public void LevelCleared_TimeTurnsToPoints_SelectStartsNextLevel()
        {
            Play.StartGame();
            int[,] board = Play.Board();
            board[0, 2] = 0;
            board[0, 3] = 0;
            GameHost.Do(() =>
            {
                Play.SetBoard(Play.Grid, board);
                foreach (Match3GridElement cell in Play.Cells(Play.Grid))
                {
                    cell.IsCleared = true;
                }
                // Every cell is marked cleared except [0, 2], which lies in the line the swap
                // below makes. That one match therefore leaves the whole board cleared, with 20
                // seconds still on the clock.
                Play.Cells(Play.Grid)[0, 2].IsCleared = false;
                GameHost.Set(Play.Level, "_TimeInSeconds", 20.0);
            });

            // DPad right moves the cursor to the 1 at (1, 0). A, then DPad left, swaps it with (0,
            // 0), which makes row 0 read 1 0 0 0.
            GameHost.Press(StartupHook.ButtonDPadRight);
            Play.WaitForIdleBoard();
            GameHost.Press(StartupHook.ButtonA);
            GameHost.Press(StartupHook.ButtonDPadLeft);
            GameHost.WaitFor(() => (bool)GameHost.Get(Play.Levels, "_bWaitForKeyToStartNextLevel"));

            // Once the game waits for a key, the level-cleared text must be shown. The clock must
            // be drained to zero, with points of at least 300 + 1000 + 5 × 200 = 2300.
            Assert.True(Play.Flag(Play.Levels, "_bDrawLevelClearedText"));
            Assert.Equal(0, Play.SecondsLeft);
            Assert.True(GameHost.Do(() => GameHost.Manager.Points) >= 300 + 1000 + 5 * 200);

            // A must start level 2, which uses the icon set 15, 3, 4, 5, 12.
            GameHost.Press(StartupHook.ButtonA);
            GameHost.WaitFor(() => (int)GameHost.Get(Play.Level, "_CurrentLevel") == 2);
            Assert.Equal(new List<int> { 15, 3, 4, 5, 12 }, GameHost.Do(() => (List<int>)GameHost.Get(Play.Grid, "_SpritesToUse")));
            // Each icon's 128 by 128 tile is read back with GetData at the position
            // CalculateSpritePosOnTexture gives. FindAll keeps icons with any pixel whose alpha is
            // below 255, and the list must be empty, so every tile is fully opaque.
            Assert.Empty(GameHost.Do(() =>
            {
                Texture2D icons = Play.Cells(Play.Grid)[0, 0].Sprite.SpriteTexture;
                Color[] tile = new Color[128 * 128];
                return ((List<int>)GameHost.Get(Play.Grid, "_SpritesToUse")).FindAll(icon =>
                {
                    Point position = (Point)GameHost.Call(Play.Grid, "CalculateSpritePosOnTexture", icon);
                    icons.GetData(0, new Rectangle(position.X, position.Y, 128, 128), tile, 0, tile.Length);
                    return Array.Exists(tile, pixel => pixel.A < 255);
                });
            }));
            // The level-cleared text must be gone once the next level runs.
            Assert.False(Play.Flag(Play.Levels, "_bDrawLevelClearedText"));
        }

        [Fact]
        public void GameOver_TimeIsUp_NewHighScore_SelectReturnsToMenu()
        {
            Play.StartGame();
            // One more than the top row's score, so the new score must take row 0.
            ulong points = GameHost.Do(() => Highscore.Instance.GetHighscore(0).Score) + 1;
            GameHost.Do(() =>
            {
                GameHost.Manager.Points = points;
                GameHost.Set(Play.Level, "_TimeInSeconds", 0.0);
            });

            // The time-up text must appear with a new high score flagged. The dimming rectangle's
            // alpha must be 220.
            GameHost.WaitFor(() => (bool)GameHost.Get(Play.Levels, "_bDrawTextLevelLostTimeIsUp"));
            Assert.True(Play.Flag(Play.Levels, "_bNewHighscore"));
            Assert.Equal(220, GameHost.Do(() => ((Color)GameHost.Get(Play.Levels, "_BlackRectTintColor")).A));
            // The new top row holds exactly these points under the name anonymous.
            Assert.Equal(points, Highscore.Instance.GetHighscore(0).Score);
            Assert.Equal("anonymous", Highscore.Instance.GetHighscore(0).PlayerName);

            GameHost.Press(StartupHook.ButtonA);
            GameHost.WaitFor(() => GameHost.Manager.CurrentState == StateType.Menu);
        }

        [Fact]
        public void GameOver_NoMovePossible_NoHighScoreBelowTheTable()
        {
            Play.StartGame();
            GameHost.Do(() =>
            {
                // The test expects the game to judge that this layout allows no move that makes a
                // line, once _Match3Handled is false.
                Play.SetBoard(Play.Grid, Play.Board());
                GameHost.Set(Play.Grid, "_Match3Handled", false);
            });

            GameHost.WaitFor(() => (bool)GameHost.Get(Play.Levels, "_bDrawLevelLostNoMatch3PossibleText"));
            Assert.False(Play.Flag(Play.Levels, "_bDrawTextLevelLostTimeIsUp"));
            // A fresh start leaves points at zero, so no new high score may be flagged.
            Assert.False(Play.Flag(Play.Levels, "_bNewHighscore"));

            GameHost.Press(StartupHook.ButtonA);
            GameHost.WaitFor(() => GameHost.Manager.CurrentState == StateType.Menu);
        }

        [Fact]
        public void Pause_ClockStandsStill_ContinueAndExitToMenu()
        {
            Play.StartGame();
            Match3Level level = Play.Level;

            GameHost.Press(StartupHook.ButtonBack);
            // Press returns only once the pad reports Back released, and by then the state must
            // already be PausedMenu.
            Assert.Equal(StateType.PausedMenu, Play.State);
            double seconds = Play.SecondsLeft;
            GameHost.Frames(30);
            // Thirty frames in the pause menu must leave SecondsLeft unchanged.
            Assert.Equal(seconds, Play.SecondsLeft);

            GameHost.Press(StartupHook.ButtonA);
            GameHost.WaitFor(() => GameHost.Manager.CurrentState == StateType.Level);
            // Continuing must resume the same Match3Level object, not a new one. Its clock must
            // then run again, dropping below the value frozen during the pause.
            Assert.Same(level, Play.Level);
            GameHost.WaitFor(() => (double)GameHost.Get(Play.Level, "_TimeInSeconds") < seconds);

            Play.PauseAndExitToMenu();
            GameHost.WaitFor(() => GameHost.Manager.CurrentState == StateType.Menu);
        }

        [Fact]
        public void Escape_DuringLevel_ReturnsToMenu()
        {
            Play.StartGame();
            // Escape (SDL keycode 27) during a level must go straight to the menu and land on its
            // Main tab.
            GameHost.Key(Keys.Escape, 27);
            GameHost.WaitFor(() => GameHost.Manager.CurrentState == StateType.Menu);
            Assert.Equal("Main", Play.MenuTab);
        }
    }
}
