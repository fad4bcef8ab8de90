/*
 * Runs one match-3 level at a time. It builds the level from a fixed table of per-level settings,
 * passes update and draw calls to it, and watches for three end conditions: cleared, time up, or
 * no move left. A cleared level plays a fanfare and waits for Select before building the next
 * level. A lost level plays a sound, fades in a black overlay through repeated scheduler
 * callbacks, records the score, and waits for Select to switch the game to the menu. The boolean
 * flags are the state that Update, the fade callbacks and Draw share, and LoadContent must run
 * before SetCurrentLevel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;

namespace Match3
{
    class LevelManager
    {
        /// <summary>
        /// Delay passed to the scheduler between two fade steps; each step raises the alpha by 5,
        /// so fading from 0 to 220 takes 44 steps.
        /// </summary>
        const int _FadeTimeStep = 30;
        readonly Random _rnd = new Random();
        /// <summary>
        /// Kept from LoadContent so that every later SetCurrentLevel can load the new level's
        /// content; it is null until LoadContent runs.
        /// </summary>
        ContentManager _ContentManager;

        /// <summary>
        /// The level being played; it is null until the first SetCurrentLevel, and
        /// OnScreenSizeChanged, Update and Draw all dereference it.
        /// </summary>
        private Match3Level _Match3Level;
        private SoundEffect _SoundEffectFanfare;
        private SoundEffect _SoundEffectLost;
        private Texture2D _BlackTexture;

        /// <summary>
        /// Tint for the full-screen black overlay; its alpha is the fade progress, and 0 means the
        /// overlay is not drawn at all.
        /// </summary>
        Color _BlackRectTintColor;

        /// <summary>
        /// Set when Escape is seen and cleared only by Reset; callers read it through
        /// EscapePressed.
        /// </summary>
        bool _EscapePressed = false;

        int _CurrentLevel;

        string _sGameOver;
        string _sPressAToContinue;
        string _sTimeIsUp;
        string _sNoMovePossible;
        string _sLevelCleared;
        string _sNewHighScore;

        Vector2 _FontGameOverPos;
        Vector2 _FontLevelClearedPos;
        Vector2 _FontPressAToContinuePos;
        Vector2 _FontPressAToContinueGameOverPos;
        Vector2 _FontTimeIsUpPos;
        Vector2 _FontNoMovePossiblePos;
        Vector2 _FontNewHighScorePos;

        /// <summary>
        /// Each of these flags makes one end condition react only once: Update sees IsCleared,
        /// IsTimeUp or a missing move again on every frame, and without the flag the sound would
        /// replay and a new fade chain would start each frame.
        /// </summary>
        bool _bLevelClearedHandled = false;
        bool _bLevelLostHandledTimeIsUp = false;
        bool _bLevelLostHandledNoMatch3Possible = false;
        
        /// <summary>
        /// While this is set, Update only polls for Select and no longer updates the level.
        /// </summary>
        bool _bWaitForKeyToStartNextLevel = false;
        bool _bDrawLevelClearedText = false;

        bool _bDrawTextLevelLostTimeIsUp = false;

        bool _bDrawLevelLostNoMatch3PossibleText = false;

        /// <summary>
        /// Set by a fade callback once the overlay is complete; from then on Update only polls for
        /// Select to go to the menu.
        /// </summary>
        bool _bWaitForKeyToStartMenu = false;

        /// <summary>
        /// Set only by HandleHighScore, which runs only at the end of the two losing fades.
        /// </summary>
        bool _bNewHighscore;

        public LevelManager()
        {
            // Reset runs before the strings are assigned; their draw positions stay at zero until
            // OnScreenSizeChanged measures them.
            Reset();

            // some texts
            _sGameOver = "Game over";
            _sPressAToContinue = "Press A to continue";
            _sTimeIsUp = "Time is up";
            _sNoMovePossible = "No move possible";
            _sLevelCleared = "Level cleared";
            _sNewHighScore = "New high score";
        }

        public void Reset()
        {
            // Returns every flow flag to its start value and makes the overlay fully transparent;
            // the current level number and the loaded content are kept.
            _bLevelClearedHandled = false;
            _bLevelLostHandledTimeIsUp = false;
            _bLevelLostHandledNoMatch3Possible = false;
            _bWaitForKeyToStartNextLevel = false;
            _bDrawLevelClearedText = false;
            _bDrawTextLevelLostTimeIsUp = false;
            _bDrawLevelLostNoMatch3PossibleText = false;
            _bWaitForKeyToStartMenu = false;
            _EscapePressed = false;
            _bNewHighscore = false;

            _BlackRectTintColor = new Color(255, 255, 255, 0);
        }

        public void OnScreenSizeChanged()
        {
            Rectangle rectTSA = GameClass.Instance.TitleSafeRect;
            Rectangle rectVP = GameClass.Instance.ViewportRect;

            // Centres each message horizontally in the viewport, stacks the messages vertically
            // around the "Game over" line, and then lets the level recompute its own layout, so a
            // level must already be set. Example: a viewport 1280 wide and a text 200 wide give X
            // = 640 - 100 = 540.
            SpriteFont font = TextManager.Instance.GetFont(false);

            // calculate text offsets
            var stringSizeLevelCleared = font.MeasureString(_sLevelCleared);
            _FontLevelClearedPos.X = (rectVP.Width / 2) - (stringSizeLevelCleared.X / 2);
            _FontLevelClearedPos.Y = rectTSA.Y;

            var stringSizePressAToContinue = font.MeasureString(_sPressAToContinue);
            var stringSizeGameOver = font.MeasureString(_sGameOver);
            _FontGameOverPos.X = (rectVP.Width / 2) - (stringSizeGameOver.X / 2);
            // "Game over" sits one text height above the vertical middle of the title-safe area;
            // "Time is up" and "No move possible" sit directly above it, "New high score" sits
            // above those, and the losing "Press A" line sits directly below it.
            _FontGameOverPos.Y = rectTSA.Top + (rectTSA.Height / 2) - (stringSizeGameOver.Y);

            // set font pos for keypress
            _FontPressAToContinueGameOverPos.X = (rectVP.Width / 2) - (stringSizePressAToContinue.X / 2);
            _FontPressAToContinueGameOverPos.Y = _FontGameOverPos.Y + stringSizeGameOver.Y;

            _FontPressAToContinuePos.X = (rectVP.Width / 2) - (stringSizePressAToContinue.X / 2);
            // In the cleared-level layout, the title touches the top edge of the title-safe area
            // and this prompt sits flush with its bottom edge.
            _FontPressAToContinuePos.Y = rectTSA.Y + rectTSA.Height - stringSizePressAToContinue.Y;

            // set font pos for time is up
            var stringSizeLostTime = font.MeasureString(_sTimeIsUp);
            _FontTimeIsUpPos.X = (rectVP.Width / 2) - (stringSizeLostTime.X / 2);
            _FontTimeIsUpPos.Y = _FontGameOverPos.Y - stringSizeLostTime.Y;

            // set font pos for no match3 possible
            var stringSizeLostNoMove = font.MeasureString(_sNoMovePossible);
            _FontNoMovePossiblePos.X = (rectVP.Width / 2) - (stringSizeLostNoMove.X / 2);
            _FontNoMovePossiblePos.Y = _FontGameOverPos.Y - stringSizeLostNoMove.Y;

            // set font pos for highscore text
            var stringSizeNewHighscore = font.MeasureString(_sNewHighScore);
            _FontNewHighScorePos.X = (rectVP.Width / 2) - (stringSizeNewHighscore.X / 2);
            _FontNewHighScorePos.Y = _FontNoMovePossiblePos.Y - stringSizeNewHighscore.Y;

            // need to recalc its stuff, too
            _Match3Level.OnScreenSizeChanged();
        }

        public void LoadContent(ContentManager contentManager)
        {
            // Stored for SetCurrentLevel, so this must run before any level is set.
            _ContentManager = contentManager;
            _SoundEffectFanfare = _ContentManager.Load<SoundEffect>("Sounds/Fanfare");
            _SoundEffectLost = _ContentManager.Load<SoundEffect>("Sounds/Lost");
            _BlackTexture = _ContentManager.Load<Texture2D>("BlackRect");
        }

        public void SetCurrentLevel(int Level)
        {
            // Only the cleared-level flags and the highscore flag are cleared here; the lost-level
            // flags, the overlay alpha and the menu wait keep their values until Reset.
            _bLevelClearedHandled = false;
            _bDrawLevelClearedText = false;
            _bNewHighscore = false;

            _CurrentLevel = Level;

            // internal use
            int BgNext = _rnd.Next(1, 6);
            string StrBgNext = "Bg_0" + BgNext;

            // setup of levels, create stage
            switch (_CurrentLevel)
            {
                case 1:
                    _Match3Level = new Match3Level(_CurrentLevel, 200, "Bg_01", new Point(6, 6), new List<int> { 0, 1, 2, 3, 5 });
                    break;

                case 2:
                    _Match3Level = new Match3Level(_CurrentLevel, 200, "Bg_03", new Point(6, 6), new List<int> { 15, 3, 4, 5, 12 });
                    break;

                case 3:
                    _Match3Level = new Match3Level(_CurrentLevel, 200, "Bg_02", new Point(6, 6), new List<int> { 0, 5, 7, 8, 10 });
                    break;

                case 4:
                    _Match3Level = new Match3Level(_CurrentLevel, 200, StrBgNext, new Point(6, 6), new List<int> { 3, 4, 5, 6, 7 });
                    break;

                case 5:
                    _Match3Level = new Match3Level(_CurrentLevel, 300, StrBgNext, new Point(7, 7), new List<int> { 4, 5, 6, 7, 8 });
                    break;

                case 6:
                    _Match3Level = new Match3Level(_CurrentLevel, 300, StrBgNext, new Point(7, 7), new List<int> { 5, 6, 7, 8, 9 });
                    break;

                case 7:
                    _Match3Level = new Match3Level(_CurrentLevel, 300, StrBgNext, new Point(7, 7), new List<int> { 6, 7, 8, 9, 10 });
                    break;

                case 8:
                    _Match3Level = new Match3Level(_CurrentLevel, 250, StrBgNext, new Point(7, 7), new List<int> { 7, 8, 9, 10, 11 });
                    break;

                case 9:
                    _Match3Level = new Match3Level(_CurrentLevel, 250, StrBgNext, new Point(7, 7), new List<int> { 8, 9, 10, 11, 12 });
                    break;

                case 10:
                    _Match3Level = new Match3Level(_CurrentLevel, 400, StrBgNext, new Point(8, 8), new List<int> { 0, 1, 2, 11, 12, 13 });
                    break;

                case 11:
                    _Match3Level = new Match3Level(_CurrentLevel, 400, StrBgNext, new Point(8, 8), new List<int> { 3, 4, 5, 8, 9, 10 });
                    break;

                case 12:
                    _Match3Level = new Match3Level(_CurrentLevel, 400, StrBgNext, new Point(8, 8), new List<int> { 3, 4, 5, 6, 7, 8 });
                    break;

                case 13:
                    _Match3Level = new Match3Level(_CurrentLevel, 350, StrBgNext, new Point(8, 8), new List<int> { 3, 4, 5, 9, 10, 11 });
                    break;

                case 14:
                    _Match3Level = new Match3Level(_CurrentLevel, 350, StrBgNext, new Point(8, 8), new List<int> { 0, 1, 2, 3, 4, 5 });
                    break;

                case 15:
                    _Match3Level = new Match3Level(_CurrentLevel, 500, StrBgNext, new Point(9, 9), new List<int> { 0, 1, 2, 3, 4, 5, 6 });
                    break;

                case 16:
                    _Match3Level = new Match3Level(_CurrentLevel, 500, StrBgNext, new Point(9, 9), new List<int> { 0, 1, 2, 3, 4, 5, 6 });
                    break;

                case 17:
                    _Match3Level = new Match3Level(_CurrentLevel, 500, StrBgNext, new Point(9, 9), new List<int> { 0, 1, 2, 3, 4, 5, 6 });
                    break;

                case 18:
                    _Match3Level = new Match3Level(_CurrentLevel, 500, StrBgNext, new Point(9, 9), new List<int> { 0, 1, 2, 3, 4, 5, 6 });
                    break;

                case 19:
                    _Match3Level = new Match3Level(_CurrentLevel, 500, StrBgNext, new Point(9, 9), new List<int> { 0, 1, 2, 3, 4, 5, 6 });
                    break;

                case 20:
                    _Match3Level = new Match3Level(_CurrentLevel, 500, StrBgNext, new Point(10, 10), new List<int> { 1, 3, 6, 7, 9, 10, 14, 15 });
                    break;

                // if in the case of an error load default level
                default:
                    // Any number outside 1 to 20 gets a level numbered 1 with the level 1 Point
                    // and ids, a different second argument and a random background.
                    _Match3Level = new Match3Level(1, 2, StrBgNext, new Point(6, 6), new List<int> { 0, 1, 2, 3, 5 });
                    break;
            }

            // The new level gets its content and layout right after it is created, before anything
            // updates or draws it.
            _Match3Level.LoadContent(_ContentManager);
            OnScreenSizeChanged();
        }

        void HandleHighScore()
        {
            _bNewHighscore = false;
            // Submits the current points under the gamer tag with today's date; the flag becomes
            // true only if Highscore.Add accepts the entry.
            ulong points = GameClass.Instance.GetGameManager().Points;

            Highscore.HighScoreData data = new Highscore.HighScoreData(InputManager.Instance.GamerTag, points, DateTime.Today);
            if (Highscore.Instance.Add(data))
            {
                // high score added!!!
                _bNewHighscore = true;
            }
        }

        /// <summary>
        /// fade in the rect by timer
        /// </summary>
        /// <param name="o"></param>
        void FadeInRectTimeIsUp(object o)
        {
            // The scheduler calls this; each call raises the alpha by 5 and schedules itself again
            // until the alpha reaches 220. Starting from 0, the 44th call reaches exactly 220 and
            // switches to the time-up text and the wait for Select.
            _BlackRectTintColor.A += 5;

            if (_BlackRectTintColor.A < 220)
            {
                Scheduler.Instance.Schedule(_FadeTimeStep, FadeInRectTimeIsUp, null);
            }
            else
            {
                _BlackRectTintColor.A = 220;

                // show infotext
                _bDrawTextLevelLostTimeIsUp = true;

                // endetext is done, wait for keypress
                _bWaitForKeyToStartMenu = true;

                // The score is recorded only after the fade, so the highscore line appears
                // together with the game-over text.
                HandleHighScore();
            }
        }

        /// <summary>
        /// fade in the rect by timer
        /// </summary>
        /// <param name="o"></param>
        void FadeInRectNoMatch3Possible(object o)
        {
            // Same fade steps as FadeInRectTimeIsUp, sharing the same alpha field, but it ends by
            // showing the no-move text.
            _BlackRectTintColor.A += 5;

            if (_BlackRectTintColor.A < 220)
            {
                Scheduler.Instance.Schedule(_FadeTimeStep, FadeInRectNoMatch3Possible, null);
            }
            else
            {
                _BlackRectTintColor.A = 220;

                // show infotext
                _bDrawLevelLostNoMatch3PossibleText = true;

                // endetext is done, wait for keypress
                _bWaitForKeyToStartMenu = true;

                HandleHighScore();
            }
        }

        /// <summary>
        /// Per-frame logic in strict priority order: Escape ends the frame, then a pending Select
        /// wait, then the end conditions in the order cleared, time up, no move. The level itself
        /// updates only when none of these apply, so the board freezes as soon as an end condition
        /// is seen.
        /// </summary>
        public void Update(GameTime gameTime)
        {
            if (InputManager.Instance.IsSet(InputManager.Input.Escape))
            {
                _EscapePressed = true;
                return;
            }

            // did player pressed key to start next level
            if (_bWaitForKeyToStartNextLevel)
            {
                if (InputManager.Instance.IsSet(InputManager.Input.Select))
                {
                    // After level 20 the number drops to 0, so the increment below restarts at
                    // level 1.
                    if (_CurrentLevel == 20)
                    {
                        // restart with first level
                        _CurrentLevel = 0;
                    }

                    SetCurrentLevel(_CurrentLevel + 1);

                    _bWaitForKeyToStartNextLevel = false;
                }
            }
            // did player pressed key to quit and jump into the menu?
            else if (_bWaitForKeyToStartMenu)
            {
                if (InputManager.Instance.IsSet(InputManager.Input.Select))
                {
                    // Hands control back to the game manager by changing its state.
                    GameClass.Instance.GetGameManager().CurrentState = GameManager.StateType.Menu;

                    // reset keypress
                    _bWaitForKeyToStartNextLevel = false;
                }
            }
            else
            {
                // has player cleared the level?
                if (_Match3Level.IsCleared())
                {
                    // The fanfare, the text and the wait for Select start together on the first
                    // frame that sees the level cleared.
                    if (!_bLevelClearedHandled)
                    {
                        // avoid further fanfare from same level
                        _bLevelClearedHandled = true;

                        // play sound
                        _SoundEffectFanfare.Play();

                        // show text
                        _bDrawLevelClearedText = true;

                        // wait for button press to start next level
                        _bWaitForKeyToStartNextLevel = true;
                    }
                }
                // has player lost the level because of the expired timer?
                else if (_Match3Level.IsTimeUp())
                {
                    // Checked only when the level is not cleared, so a level that is both cleared
                    // and out of time counts as cleared.
                    if (!_bLevelLostHandledTimeIsUp)
                    {
                        // avoid further use of sound
                        _bLevelLostHandledTimeIsUp = true;

                        // play fitting sound sfx
                        _SoundEffectLost.Play();

                        // need to fade in rect with timer because a sound effect cant last forever
                        Scheduler.Instance.Schedule(_FadeTimeStep, FadeInRectTimeIsUp, null);
                    }
                }
                    // has player lost the level because he has no match3 possible
                    else if (!_Match3Level.IsMatch3Possible())
                    {
                        // During the fade, Update comes back here every frame; this flag keeps
                        // another sound and another fade chain from starting.
                        if (!_bLevelLostHandledNoMatch3Possible)
                        {
                            _bLevelLostHandledNoMatch3Possible = true;
                            _SoundEffectLost.Play();

                            // need to fade in rect with timer because a sound effect cant last forever
                            Scheduler.Instance.Schedule(_FadeTimeStep, FadeInRectNoMatch3Possible, null);
                        }
                    }
                    // so, go on
                    else
                    {
                        // The level advances only while none of the end conditions hold.
                        _Match3Level.Update(gameTime);
                    }
            }
        }

        public void Draw(SpriteBatch spriteBatch)
        {
            // Drawing order is the level, then the overlay across the whole viewport, then at most
            // one message group, chosen in the order cleared, time up, no move.
            _Match3Level.Draw(spriteBatch);

            // An alpha of 0 means no fade has started, so the overlay draw is skipped.
            if (_BlackRectTintColor.A != 0)
            {
                spriteBatch.Draw(_BlackTexture, GameClass.Instance.ViewportRect, _BlackRectTintColor);
            }

            // did player finish current level?
            if (_bDrawLevelClearedText)
            {
                TextManager.Instance.DrawString(spriteBatch, _sLevelCleared, false, _FontLevelClearedPos, Color.DarkRed, Color.Red, TextManager.TextAlignment.Left);
                TextManager.Instance.DrawString(spriteBatch, _sPressAToContinue, false, _FontPressAToContinuePos, Color.DarkRed, Color.Red, TextManager.TextAlignment.Left);
            }
            // did player run out of time?
            else if (_bDrawTextLevelLostTimeIsUp)
            {
                TextManager.Instance.DrawString(spriteBatch, _sGameOver, false, _FontGameOverPos, Color.DarkRed, Color.Red, TextManager.TextAlignment.Left);
                TextManager.Instance.DrawString(spriteBatch, _sTimeIsUp, false, _FontTimeIsUpPos, Color.DarkRed, Color.Red, TextManager.TextAlignment.Left);
                TextManager.Instance.DrawString(spriteBatch, _sPressAToContinue, false, _FontPressAToContinueGameOverPos, Color.DarkRed, Color.Red, TextManager.TextAlignment.Left);
            }
            // did player lost because he has no match3 enough?
            else if (_bDrawLevelLostNoMatch3PossibleText)
            {
                TextManager.Instance.DrawString(spriteBatch, _sGameOver, false, _FontGameOverPos, Color.DarkRed, Color.Red, TextManager.TextAlignment.Left);
                TextManager.Instance.DrawString(spriteBatch, _sNoMovePossible, false, _FontNoMovePossiblePos, Color.DarkRed, Color.Red, TextManager.TextAlignment.Left);
                TextManager.Instance.DrawString(spriteBatch, _sPressAToContinue, false, _FontPressAToContinueGameOverPos, Color.DarkRed, Color.Red, TextManager.TextAlignment.Left);
            }

            // was a new higscore reached?
            if (_bDrawLevelClearedText || _bDrawTextLevelLostTimeIsUp || _bDrawLevelLostNoMatch3PossibleText)
            {
                // The highscore line is drawn only alongside one of the message groups.
                if (_bNewHighscore)
                {
                    TextManager.Instance.DrawString(spriteBatch, _sNewHighScore, false, _FontNewHighScorePos, Color.DarkRed, Color.Red, TextManager.TextAlignment.Left);
                }
            }
        }

        public bool EscapePressed
        {
            // The caller reads this to leave the level; it stays true until Reset.
            get { return _EscapePressed; }
        }
    }
}
