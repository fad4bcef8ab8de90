/*
 * Test helpers that reach into the running game through GameHost and drive it with button and key
 * presses until a given screen or board state is reached. The properties go from the manager down
 * to the level manager, the current level, its grid and the grid's cells. StartGame chains the
 * steps: ToMenu starts the host and works back to the main menu, Choose picks the first item, and
 * WaitForIdleBoard holds until the new level's board stands still. A test can then lay its own
 * icons over that board with Board and SetBoard. Drawn renders text off screen and returns the
 * pixels.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Xunit;
using static Match3.GameManager;

namespace Match3.Tests
{
    /// <summary>
    /// the game's parts as GameManager joins them, and the ways a player moves between its screens
    /// </summary>
    static class Play
    {
        /// <summary>
        /// Read through GameHost.Do, as are MenuTab, Icon, SecondsLeft and Flag; Levels, Level,
        /// Grid, Menu and Cells read their members directly.
        /// </summary>
        public static StateType State
        {
            get { return GameHost.Do(() => GameHost.Manager.CurrentState); }
        }

        public static LevelManager Levels
        {
            get { return (LevelManager)GameHost.Get(GameHost.Manager, "_LevelManager"); }
        }

        public static Match3Level Level
        {
            // Each of Level and Grid reads the one above it on every access, so Grid always goes
            // manager, level manager, level, grid and follows a change of level.
            get { return (Match3Level)GameHost.Get(Levels, "_Match3Level"); }
        }

        public static Match3Grid Grid
        {
            get { return (Match3Grid)GameHost.Get(Level, "_Match3Grid"); }
        }

        public static Match3Menu Menu
        {
            get { return (Match3Menu)GameHost.Get(GameHost.Manager, "_Match3Menu"); }
        }

        public static Match3GridElement[,] Cells(Match3Grid grid)
        {
            return (Match3GridElement[,])GameHost.Get(grid, "_Match3GridElements");
        }

        public static string MenuTab
        {
            get { return GameHost.Do(() => GameHost.Get(Menu, "_CurrentMenuTab").ToString()); }
        }

        /// <summary>
        /// from wherever the last test left the game, to the main menu with the controller chosen
        /// </summary>
        public static void ToMenu()
        {
            GameHost.Start();
            StartupHook.SetPluggedIn(true);

            // Each pass makes one move toward the main menu from the state it finds, and a state
            // with no move just waits a frame; if 200 passes go by without the Main tab, the test
            // fails.
            for (int i = 0; i < 200; i++)
            {
                switch (State)
                {
                    case StateType.ChooseController:
                        GameHost.Press(StartupHook.ButtonStart);
                        break;
                    case StateType.Level:
                        GameHost.Key(Microsoft.Xna.Framework.Input.Keys.Escape, 27);
                        break;
                    case StateType.PausedMenu:
                        PauseAndExitToMenu();
                        break;
                    case StateType.Menu:
                        if (MenuTab == "Main")
                        {
                            return;
                        }
                        // A menu tab other than Main is backed out of with B, one press per pass.
                        GameHost.Press(StartupHook.ButtonB);
                        break;
                    default:
                        GameHost.Frames(1);
                        break;
                }
            }
            Assert.Fail("the main menu was not reached");
        }

        /// <summary>
        /// Back opens the pause menu (or sets its selector on the first item), then "Exit to menu"
        /// </summary>
        public static void PauseAndExitToMenu()
        {
            GameHost.Press(StartupHook.ButtonBack);
            GameHost.Press(StartupHook.ButtonDPadDown);
            // A is pressed only once the pause menu's selector has settled, so the press picks the
            // item that the DPadDown moved to.
            GameHost.WaitFor(() => SelectorStands(GameHost.Get(GameHost.Manager, "_Match3MenuPaused")));
            GameHost.Press(StartupHook.ButtonA);
        }

        public static bool SelectorStands(object menu)
        {
            // True when the current and target positions are equal, which the menu helpers take as
            // a selector at rest.
            return (int)GameHost.Get(menu, "_CurrentSelectorPos") == (int)GameHost.Get(menu, "_TargetSelectorPos");
        }

        /// <summary>
        /// moves the selector of the main menu to the item and picks it
        /// </summary>
        public static void Choose(int item)
        {
            MoveTo(item);
            GameHost.Press(StartupHook.ButtonA);
        }

        public static void MoveTo(int item)
        {
            // Waits for the selector to settle, re-reads the index, then presses Down while it is
            // below the item and Up while it is above, until the two match.
            while (true)
            {
                GameHost.WaitFor(() => SelectorStands(Menu));
                int index = GameHost.Do(() => (int)GameHost.Get(Menu, "_CurrentSelectorIndex"));
                if (index == item)
                {
                    break;
                }
                GameHost.Press(index < item ? StartupHook.ButtonDPadDown : StartupHook.ButtonDPadUp);
            }
        }

        public static void StartGame()
        {
            ToMenu();
            // Item 0 of the main menu leads into a level; the waits then hold until the state
            // reads Level and the board is idle.
            Choose(0);
            GameHost.WaitFor(() => GameHost.Manager.CurrentState == StateType.Level);
            WaitForIdleBoard();
        }

        /// <summary>
        /// waits until nothing on the board moves, fades or waits
        /// </summary>
        public static void WaitForIdleBoard()
        {
            // All four must hold at once: every sprite at its target, no wait time left, no
            // repositioning of matched sprites pending, and the last match handled.
            GameHost.WaitFor(() => Grid.AllTargetsReached() && (int)GameHost.Get(Grid, "_waitTimeMillis") == 0
                && !(bool)GameHost.Get(Grid, "_RepositionMatchingSprites") && (bool)GameHost.Get(Grid, "_Match3Handled"));
        }

        /// <summary>
        /// a 6x6 board of level 1's icons 0, 1, 2, 3, 5 on which no line stands and no swap makes one
        /// </summary>
        public static int[,] Board()
        {
            int[] icons = { 0, 1, 2, 3, 5 };
            int[,] board = new int[6, 6];
            for (int y = 0; y < 6; y++)
            {
                for (int x = 0; x < 6; x++)
                {
                    // A step right moves one place through icons and a step down moves two, so
                    // touching cells in a row differ by one place and in a column by two, and no
                    // two touching cells match. Row 0 reads 0 1 2 3 5 0, and row 1 reads 2 3 5 0 1
                    // 2.
                    board[y, x] = icons[(x + 2 * y) % 5];
                }
            }
            return board;
        }

        public static void SetBoard(Match3Grid grid, int[,] icons)
        {
            Match3GridElement[,] cells = Cells(grid);
            for (int y = 0; y < icons.GetLength(0); y++)
            {
                for (int x = 0; x < icons.GetLength(1); x++)
                {
                    // Only the sprite's Type changes. Rows come from dimension 0, so icons[y, x]
                    // is row y, column x; if icons is smaller than the grid, cells outside it keep
                    // their icons.
                    cells[y, x].Sprite.Type = icons[y, x];
                }
            }
        }

        public static int Icon(int x, int y)
        {
            // x is the column and y the row, swapped into the [y, x] order of the cell array.
            return GameHost.Do(() => Cells(Grid)[y, x].Sprite.Type);
        }

        public static double SecondsLeft
        {
            get { return GameHost.Do(() => (double)GameHost.Get(Level, "_TimeInSeconds")); }
        }

        public static bool Flag(object target, string name)
        {
            return GameHost.Do(() => (bool)GameHost.Get(target, name));
        }

        /// <summary>
        /// the pixels that the text manager draws, after a text of the big or the small font
        /// </summary>
        public static Color[] Drawn(bool bigFontBefore, Action<SpriteBatch> draw)
        {
            return GameHost.Do(() =>
            {
                GraphicsDevice device = GameClass.Instance.GraphicsDevice;
                using (RenderTarget2D target = new RenderTarget2D(device, 640, 160))
                using (SpriteBatch spriteBatch = new SpriteBatch(device))
                {
                    // The 640 by 160 target is cleared to black before anything is drawn on it.
                    device.SetRenderTarget(target);
                    device.Clear(Color.Black);
                    spriteBatch.Begin();
                    // An empty string in black in the big or small font goes first, so draw runs
                    // after the text manager has last used that font.
                    TextManager.Instance.DrawString(spriteBatch, "", bigFontBefore, Vector2.Zero, Color.Black, Color.Black, TextManager.TextAlignment.Left);
                    draw(spriteBatch);
                    spriteBatch.End();
                    // The target is unbound before GetData copies its pixels out, row by row from
                    // the top left; the using blocks then dispose the target and the batch.
                    device.SetRenderTarget(null);
                    Color[] pixels = new Color[640 * 160];
                    target.GetData(pixels);
                    return pixels;
                }
            });
        }
    }
}
