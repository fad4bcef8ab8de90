/*
 * Runs the title menu as three tabs: a main list of four items, a high-score table and a credits
 * page. LoadContent must run before OnScreenSizeChanged, because the layout reads the background
 * texture's size; OnScreenSizeChanged must run before the first Update or Draw, or every position
 * stays at zero. Update slides an icon selector between item rows at a fixed speed and reads input
 * only once the icon has settled. Confirming an item publishes a MenuSelection through
 * CurrentSelection, and for High Scores or Credits it also switches tab. Draw renders whichever
 * tab is current, each over the stretched background.
 */
using System;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;

namespace Match3
{
    class Match3Menu
    {
        public enum MenuSelection
        {
            Nothing,
            Play,
            Highscores,
            Credits,
            Exit
        }

        enum MenuTab
        {
            Main,
            Highscores,
            Credits
        }

        /// <summary>
        /// Starts as Main, the enum's zero value; both Update and Draw branch on it.
        /// </summary>
        MenuTab _CurrentMenuTab;

        Texture2D _BackgroundTexture;
        /// <summary>
        /// Holds the background texture's own pixel size, not the screen's; the credits text is
        /// placed by its height.
        /// </summary>
        Rectangle _RectTexture;

        Texture2D _IconsChristmasTexture;
    
        /// <summary>
        /// Written only when an item is confirmed, then read by the caller through
        /// CurrentSelection.
        /// </summary>
        MenuSelection _CurrentMenuSelection;

        String _sPlayGame;
        String _sHighscore;
        String _sCredits;
        String _sExit;

        String _sSyveto;
        String _sMusic;
        String _sRAB;

        Vector2 _PosTextSyveto;
        Vector2 _PosTextMusic;
        Vector2 _PosTextRAB;

        Vector2 _PosTextPlayGame;
        Vector2 _PosTextHighscores;
        Vector2 _PosTextCredits;
        Vector2 _PosTextExit;

        /// <summary>
        /// Bounds the selector index to 0..3, one row per main-menu item.
        /// </summary>
        int _NumMenuItems = 4;
        /// <summary>
        /// Zero-based row; adding one gives the matching MenuSelection, because Nothing takes value
        /// 0.
        /// </summary>
        int _CurrentSelectorIndex;

        /// <summary>
        /// Screen Y of the selector icon in pixels; the icon is at rest exactly when this equals
        /// _TargetSelectorPos.
        /// </summary>
        int _CurrentSelectorPos;
        int _TargetSelectorPos;
        /// <summary>
        /// Direction of the current slide, set together with each new target so Update knows
        /// whether to add or subtract the step.
        /// </summary>
        Boolean _SelectorMovingDown = true;
        float _StepSize; // step size in pixels / second
        float _FontScale = 1.0f;

        /// <summary>
        /// Destination of the selector icon: a square one text height wide, drawn to the left of
        /// the item text.
        /// </summary>
        Rectangle _SelectorRectPositionScreen;
        /// <summary>
        /// Source area of the icon texture: the 128 by 128 square in its top-left corner.
        /// </summary>
        Rectangle _SelectorRectPositionTexture;

        /// <summary>
        /// Height of the large font's line, used as the spacing between rows and as the selector's
        /// size.
        /// </summary>
        int _TextHeight;
        int _ShadowOffset;

        SoundEffect _MenuSelectionSound;
        SoundEffect _SoundEffectBell;

        /// <summary>
        /// Sets only the icon's source square and the starting state; every screen position stays
        /// zero until OnScreenSizeChanged.
        /// </summary>
        public Match3Menu()
        {
            _SelectorRectPositionTexture.X = 0;
            _SelectorRectPositionTexture.Y = 0;
            _SelectorRectPositionTexture.Width = 128;
            _SelectorRectPositionTexture.Height = 128;

            _CurrentSelectorIndex = 0;
            _CurrentSelectorPos = 0;
            _TargetSelectorPos = 0;
            _SelectorMovingDown = true;

            _CurrentMenuSelection = MenuSelection.Nothing;

            _sPlayGame = "Start Game";
            _sHighscore = "High Scores";
            _sCredits = "Credits";
            _sExit = "Exit";

            _sSyveto = "Jonas Whitfield";
            _sMusic = "Music";
            _sRAB = "Milo Hartmann";
        }

        /// <summary>
        /// Recomputes every screen position from the current viewport and font. It also puts the
        /// selector back on its current row, so a slide in progress ends at once.
        /// </summary>
        public void OnScreenSizeChanged()
        {
            Viewport Viewport = GameClass.Instance.GraphicsDevice.Viewport;

            _RectTexture.X = 0;
            _RectTexture.Y = 0;
            _RectTexture.Height = _BackgroundTexture.Height;
            _RectTexture.Width = _BackgroundTexture.Width;

            // Scales with the smaller side of the viewport; for 1280x720 this is 720 / 1500 =
            // 0.48, giving a shadow offset of (int)(0.48 * 7 + 0.5) = 3 pixels.
            _FontScale = Math.Min(Viewport.Height, Viewport.Width) / 1500f;
            _ShadowOffset = (int)(7.0f * _FontScale + 0.5f);

            // Measured on the Start Game string with the large font; the measured height does not
            // depend on which item's text is used.
            _TextHeight = (int)TextManager.Instance.GetFont(true).MeasureString(_sPlayGame).Y;

            // Centres each credits line: half the viewport width minus half the string's width.
            _PosTextSyveto.X = Viewport.Width / 2 - TextManager.Instance.GetFont(true).MeasureString(_sSyveto).X / 2;
            // Takes 17 percent of the texture height, not the viewport height; a 1000-pixel-high
            // texture puts the first line at Y 170.
            _PosTextSyveto.Y = (int)(_RectTexture.Height / 100.0f * 17.0f);

            _PosTextMusic.X = Viewport.Width / 2 - TextManager.Instance.GetFont(true).MeasureString(_sMusic).X / 2;
            // Leaves one empty line of space after the first credits line; the third line follows
            // directly below the second.
            _PosTextMusic.Y = _PosTextSyveto.Y + _TextHeight * 2;

            _PosTextRAB.X = Viewport.Width / 2 - TextManager.Instance.GetFont(true).MeasureString(_sRAB).X / 2;
            _PosTextRAB.Y = _PosTextMusic.Y + _TextHeight;

            _SelectorRectPositionScreen.Width = _TextHeight;
            _SelectorRectPositionScreen.Height = _TextHeight;

            // Places the first item at 20 percent across and 15 percent down the viewport;
            // 1280x720 gives (256, 108).
            _PosTextPlayGame.X = GameClass.Instance.ViewportRect.Width / 100.0f * 20.0f;
            _PosTextPlayGame.Y = GameClass.Instance.ViewportRect.Height / 100.0f * 15.0f;

            // Each later item sits exactly one text height below the one before, matching the row
            // formula used for the selector.
            _PosTextHighscores.X = _PosTextPlayGame.X;
            _PosTextHighscores.Y = _PosTextPlayGame.Y + _TextHeight;

            _PosTextCredits.X = _PosTextHighscores.X;
            _PosTextCredits.Y = _PosTextHighscores.Y + _TextHeight;

            _PosTextExit.X = _PosTextCredits.X;
            _PosTextExit.Y = _PosTextCredits.Y + _TextHeight;

            // Setting both values to the same row stops any slide, so the next Update reads input
            // again.
            _CurrentSelectorPos = _CurrentSelectorIndex * _TextHeight + (int)_PosTextPlayGame.Y;
            _TargetSelectorPos = _CurrentSelectorIndex * _TextHeight + (int)_PosTextPlayGame.Y;

            // Shifting left by the icon's own width puts its right edge at the start of the item
            // text.
            _SelectorRectPositionScreen.X = (int)_PosTextPlayGame.X - _TextHeight;
            _SelectorRectPositionScreen.Y = _CurrentSelectorPos;

            // Six rows per second; a 40-pixel line gives 240 pixels per second.
            _StepSize = _TextHeight * 6;
        }

        /// <summary>
        /// Must be called before OnScreenSizeChanged, which reads the background texture's size.
        /// </summary>
        public void LoadContent(ContentManager Content)
        {
            _BackgroundTexture = Content.Load<Texture2D>("Bg_Menu");
            _IconsChristmasTexture = Content.Load<Texture2D>("Icons_Christmas");

            _MenuSelectionSound = Content.Load<SoundEffect>("Sounds/KnockWood");
            _SoundEffectBell = Content.Load<SoundEffect>("Sounds/Bell");
        }

        /// <summary>
        /// In the Main tab, the selector either slides toward its target or, once it is at rest,
        /// takes one input per frame in the order Down, Up, Select, Escape. The other two tabs only
        /// listen for a way back to Main.
        /// </summary>
        public void Update(GameTime GameTime)
        {
            if (_CurrentMenuTab == MenuTab.Main)
            {
                // Input arriving while the icon is still sliding is ignored, so a row change
                // cannot begin in the middle of a slide.
                if (_CurrentSelectorPos == _TargetSelectorPos)
                {
                    // target reached, check input
                    if (InputManager.Instance.IsSet(Match3.InputManager.Input.Down))
                    {
                        // Down and Up have no WasSet check, unlike Select and Escape, so while
                        // IsSet stays true the selector steps again each time it settles. At the
                        // first or last row, the press does nothing and plays no sound.
                        if (_CurrentSelectorIndex < _NumMenuItems - 1)
                        {
                            _CurrentSelectorIndex++;
                            _SelectorMovingDown = true;
                            // Target row Y is the index times the text height plus the top row;
                            // index 2, height 40 and top 108 give 188.
                            _TargetSelectorPos = _CurrentSelectorIndex * _TextHeight + (int)_PosTextPlayGame.Y;
                            _MenuSelectionSound.Play();
                        }
                    }
                    else if (InputManager.Instance.IsSet(Match3.InputManager.Input.Up))
                    {
                        if (_CurrentSelectorIndex > 0)
                        {
                            _CurrentSelectorIndex--;
                            _SelectorMovingDown = false;
                            _TargetSelectorPos = _CurrentSelectorIndex * _TextHeight + (int)_PosTextPlayGame.Y;
                            _MenuSelectionSound.Play();
                        }
                    }
                    else if (InputManager.Instance.IsSet(Match3.InputManager.Input.Select))
                    {
                        // Acts only when WasSet is false, so a Select that was also set before
                        // does not confirm again.
                        if (!InputManager.Instance.WasSet(Match3.InputManager.Input.Select))
                        {
                            // Indices 0 to 3 become Play, Highscores, Credits and Exit.
                            _CurrentMenuSelection = (MenuSelection)(_CurrentSelectorIndex + 1);

                            // Play and Exit only publish the selection; only these two items also
                            // change the tab.
                            if(_CurrentMenuSelection == MenuSelection.Highscores)
                                _CurrentMenuTab = MenuTab.Highscores;
                            if(_CurrentMenuSelection == MenuSelection.Credits)
                                _CurrentMenuTab = MenuTab.Credits;

                            _SoundEffectBell.Play();
                        }
                    }
                    else if (InputManager.Instance.IsSet(Match3.InputManager.Input.Escape))
                    {
                        // Requests Exit without playing a sound and without moving the selector.
                        if (!InputManager.Instance.WasSet(Match3.InputManager.Input.Escape))
                        {
                            _CurrentMenuSelection = MenuSelection.Exit;
                        }
                    }
                }
                else
                {
                    // Pixels to move this frame, rounded to the nearest whole pixel; at 240 pixels
                    // per second and 16 ms, 3.84 + 0.5 truncates to 4.
                    int s = (int)(_StepSize / 1000.0 * GameTime.ElapsedGameTime.TotalMilliseconds + 0.5);

                    // target not reached, keep going
                    if (_SelectorMovingDown)
                        _CurrentSelectorPos += s;
                    else
                        _CurrentSelectorPos -= s;

                    // Snapping when within one step stops the icon from overshooting and lets the
                    // equality test at the top pass on the next frame.
                    if (Math.Abs(_CurrentSelectorPos - _TargetSelectorPos) <= s)
                    {
                        _CurrentSelectorPos = _TargetSelectorPos;
                    }
                }

                // Copies the animated position into the rectangle that Draw uses, on every
                // Main-tab frame.
                _SelectorRectPositionScreen.Y = _CurrentSelectorPos;
            }

            else if (_CurrentMenuTab == MenuTab.Credits || _CurrentMenuTab == MenuTab.Highscores)
            {
                // Select, B, Back and Escape each return to Main with the bell, each gated by its
                // own WasSet. CurrentSelection keeps Highscores or Credits after the return.
                if (InputManager.Instance.IsSet(Match3.InputManager.Input.Select))
                {
                    if (!InputManager.Instance.WasSet(Match3.InputManager.Input.Select))
                    {
                        _CurrentMenuTab = MenuTab.Main;

                        _SoundEffectBell.Play();
                    }
                }
                else if (InputManager.Instance.IsSet(Match3.InputManager.Input.B))
                {
                    if (!InputManager.Instance.WasSet(Match3.InputManager.Input.B))
                    {
                        _CurrentMenuTab = MenuTab.Main;

                        _SoundEffectBell.Play();
                    }
                }
                else if (InputManager.Instance.IsSet(Match3.InputManager.Input.Back))
                {
                    if (!InputManager.Instance.WasSet(Match3.InputManager.Input.Back))
                    {
                        _CurrentMenuTab = MenuTab.Main;

                        _SoundEffectBell.Play();
                    }
                }
                else if (InputManager.Instance.IsSet(Match3.InputManager.Input.Escape))
                {
                    if (!InputManager.Instance.WasSet(Match3.InputManager.Input.Escape))
                    {
                        _CurrentMenuTab = MenuTab.Main;

                        _SoundEffectBell.Play();
                    }
                }
            }

        }

        /// <summary>
        /// Update never sets this back to Nothing; only the constructor or this setter does.
        /// </summary>
        public MenuSelection CurrentSelection
        {
            get { return _CurrentMenuSelection; }
            set { _CurrentMenuSelection = value; }
        }

        /// <summary>
        /// Stretches the background over the whole viewport rectangle, whatever its aspect ratio,
        /// then draws the current tab on top.
        /// </summary>
        public void Draw(SpriteBatch spriteBatch)
        {
            spriteBatch.Draw(_BackgroundTexture, GameClass.Instance.ViewportRect, Color.White);
            
            if (_CurrentMenuTab == MenuTab.Main)
            {
                // The shadow is a copy of the icon shifted up and left by the shadow offset, drawn
                // first in translucent black (alpha 96) so the icon covers part of it.
                Rectangle ShadowRect = _SelectorRectPositionScreen;
                ShadowRect.X -= _ShadowOffset;
                ShadowRect.Y -= _ShadowOffset;
                spriteBatch.Draw(_IconsChristmasTexture, ShadowRect, _SelectorRectPositionTexture, new Color(0, 0, 0, 96));
                spriteBatch.Draw(_IconsChristmasTexture, _SelectorRectPositionScreen, _SelectorRectPositionTexture, Color.White);

                TextManager.Instance.DrawString(spriteBatch, _sPlayGame, true, _PosTextPlayGame, Color.DarkGray, Color.FloralWhite, TextManager.TextAlignment.Left);
                TextManager.Instance.DrawString(spriteBatch, _sHighscore, true, _PosTextHighscores, Color.DarkGray, Color.FloralWhite, TextManager.TextAlignment.Left);
                TextManager.Instance.DrawString(spriteBatch, _sCredits, true, _PosTextCredits, Color.DarkGray, Color.FloralWhite, TextManager.TextAlignment.Left);
                TextManager.Instance.DrawString(spriteBatch, _sExit, true, _PosTextExit, Color.DarkGray, Color.FloralWhite, TextManager.TextAlignment.Left);
            }
            else if (_CurrentMenuTab == MenuTab.Credits)
            {
                TextManager.Instance.DrawString(spriteBatch, _sSyveto, true, _PosTextSyveto, Color.DarkGray, Color.FloralWhite, TextManager.TextAlignment.Left);
                TextManager.Instance.DrawString(spriteBatch, _sMusic, true, _PosTextMusic, Color.DarkGray, Color.FloralWhite, TextManager.TextAlignment.Left);
                TextManager.Instance.DrawString(spriteBatch, _sRAB, true, _PosTextRAB, Color.DarkGray, Color.FloralWhite, TextManager.TextAlignment.Left);
            }
            else if (_CurrentMenuTab == MenuTab.Highscores)
            {
                // The table starts 10 percent into the title-safe area on each axis.
                Vector2 RectPosHS = new Vector2(0, 0);
                RectPosHS.X = GameClass.Instance.TitleSafeRect.X + (GameClass.Instance.TitleSafeRect.Width / 100.0f * 10);
                RectPosHS.Y = GameClass.Instance.TitleSafeRect.Y + (GameClass.Instance.TitleSafeRect.Height / 100.0f * 10);
                
                // The first three loops find the widest rank-and-name, score and date strings, so
                // the later columns line up across rows; with no entries, only the background is
                // drawn.
                float MaxNameLength = 0.0f;

                SpriteFont font = TextManager.Instance.GetFont(false);

                for (int i = 0; i < Highscore.Instance.TotalCount; i++)
                {
                    Highscore.HighScoreData Entry = Highscore.Instance.GetHighscore(i);

                    // Ranks are shown starting at 1, while the table index starts at 0.
                    String sTemp = string.Format("{0}. {1}", i + 1, Entry.PlayerName);

                    float Wid = font.MeasureString(sTemp).X;

                    if (Wid > MaxNameLength)
                        MaxNameLength = Wid;
                }

                float MaxScoreLength = 0.0f;

                for (int i = 0; i < Highscore.Instance.TotalCount; i++)
                {
                    Highscore.HighScoreData Entry = Highscore.Instance.GetHighscore(i);

                    String ScoreString = Entry.Score.ToString();

                    float Wid = font.MeasureString(ScoreString).X;

                    if (Wid > MaxScoreLength)
                        MaxScoreLength = Wid;
                }

                float MaxDateLength = 0.0f;

                for (int i = 0; i < Highscore.Instance.TotalCount; i++)
                {
                    Highscore.HighScoreData Entry = Highscore.Instance.GetHighscore(i);

                    String sDateString = Entry.Date.ToShortDateString();

                    float Wid = font.MeasureString(sDateString).X;

                    if (Wid > MaxDateLength)
                        MaxDateLength = Wid;
                }

                // Draws each row as a left-aligned rank and name, then a right-aligned score and a
                // right-aligned date.
                for (int i = 0; i < Highscore.Instance.TotalCount; i++)
                {
                    Highscore.HighScoreData Entry = Highscore.Instance.GetHighscore(i);

                    String sTemp = string.Format("{0}. {1}", i + 1, Entry.PlayerName);

                    TextManager.Instance.DrawString(spriteBatch, sTemp, false, RectPosHS, Color.DarkGray, Color.FloralWhite, TextManager.TextAlignment.Left);

                    Vector2 p = RectPosHS;
                    // The score's right edge lies past the widest name plus the widest score plus
                    // two spaces; widths of 200, 80 and 20 put it at X + 300.
                    p.X += MaxNameLength + MaxScoreLength + font.MeasureString("  ").X;

                    TextManager.Instance.DrawString(spriteBatch, Entry.Score.ToString(), false, p, Color.DarkGray, Color.FloralWhite, TextManager.TextAlignment.Right);

                    // The date's right edge lies a further widest date plus three spaces past the
                    // score's edge.
                    p.X += MaxDateLength + font.MeasureString("   ").X;

                    TextManager.Instance.DrawString(spriteBatch, Entry.Date.ToShortDateString(), false, p, Color.DarkGray, Color.FloralWhite, TextManager.TextAlignment.Right);

                    // Advances by the measured height of this row's name string.
                    RectPosHS.Y += font.MeasureString(sTemp).Y;
                }
            }
        }
    }
}
