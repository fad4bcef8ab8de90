/*
 * Drives the game's top-level screens as a state machine. Each active frame, Update polls
 * InputManager and forces a controller screen when no pad is connected or none is selected.
 * Otherwise it hands the frame to the main menu, the pause menu or LevelManager and switches state
 * from their choices. Draw renders the screen that matches the current state and then the snow
 * particles. Initialize must run before LoadContent, and OnScreenSizeChanged needs the fonts and
 * particle effect that LoadContent loads. The class also holds the score, plays randomly chosen
 * background tracks and pulses the size of the prompt text.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using System.Xml.Serialization;
using ProjectMercury;
using ProjectMercury.Emitters;
using ProjectMercury.Renderers;

namespace Match3
{
    public class GameManager
    {
        #region Fields

        /// <summary>
        /// One LevelManager is kept for the whole run, and choosing Play resets it and reloads its
        /// content rather than creating a new one.
        /// </summary>
        private LevelManager _LevelManager = new LevelManager();

        private Texture2D _BlackRectTexture;

        private ContentManager _ContentManager;

        private Match3Menu _Match3Menu;
        private Match3MenuPaused _Match3MenuPaused;

        // mercury stuff

        private Renderer _MercuryRenderer = null;
        private ParticleEffect _MercuryParticleEffect = null;


        // music stuff
        Song[] _BackgroundMusic = new Song[3];
        /// <summary>
        /// Index of the track last started. SetNextSong draws it with _rnd.Next(3), so it is 0 to
        /// 2, which matches the three slots of _BackgroundMusic.
        /// </summary>
        int _CurrentBackgroundSong;
        Random _rnd = new Random();

        // mercury stuff

        private int _ParticleEffectTime = 0;
        /// <summary>
        /// Emission point for the snow, 25 pixels above the top edge. The millisecond counter above
        /// it decides how often a burst is triggered here.
        /// </summary>
        private Vector2 _ParticlePos;

        private StateType _CurrentState = StateType.None;

        /// <summary>
        /// Remembers the state to resume once a controller is selected again. Level and PausedMenu
        /// are resumed, and anything else leads to the main menu.
        /// </summary>
        private StateType _LastState = StateType.None;

        private Rectangle _TitleSafeRect ;

        /// <summary>
        /// Top-left positions for the prompts, recomputed in OnScreenSizeChanged from the
        /// title-safe area and the big font.
        /// </summary>
        private Vector2 _TextPosStartGame ;
        private Vector2 _TextPosConnectController ;
        private Vector2 _TextPosTrialMode ;

        private string _sPressStart;
        private string _sConnectController;
        private string _sTrialMode = "Trial mode";

        private Color _PressStartTextColor = Color.White;
        private Color _PressStartTextShadowColor = Color.DarkGray;
        /// <summary>
        /// Scale of the prompt text. UpdateScale moves it back and forth between about 0.8 and 1.0,
        /// and _bScaleUp below holds the current direction.
        /// </summary>
        private float _PressStartScale = 1f;

        /// <summary>
        /// _Points is the real score, and _PointsToDraw is the displayed value that Update counts
        /// up toward it while a level runs.
        /// </summary>
        private UInt64 _Points = 0;
        private UInt64 _PointsToDraw = 0;
        private Texture2D _TextureFadeRect;
        private Texture2D _BackgroundTexture;

        private bool _bScaleUp = false;

        #endregion
        #region init and load

        /// <summary>
        /// Must run before LoadContent, because LoadContent calls into the renderer and both menus
        /// created here.
        /// </summary>
        public void Initialize()
        {
            _sPressStart = "Press Start to continue";
            _sConnectController = "Please connect a controller";

            _Match3Menu = new Match3Menu();
            _Match3MenuPaused = new Match3MenuPaused();

            _MercuryRenderer = new SpriteBatchRenderer
            {
                GraphicsDeviceService = GameClass.Instance.Graphics
            };

            // Temporary horizontal emitter position; OnScreenSizeChanged replaces it with half the
            // viewport width.
            _ParticlePos.X = GameClass.Instance.TitleSafeRect.X / 2;
            _ParticlePos.Y = -25;

            _LastState = StateType.None;
            // The game opens on the "Press Start" screen, and _LastState is None, so the first pad
            // selection leads to the main menu.
            _CurrentState = StateType.ChooseController;

            MediaPlayer.Volume = 0.2f;

            // Each change of the active song calls SetNextSong, which acts only once the media
            // player has stopped.
            MediaPlayer.ActiveSongChanged += (c, d) =>
            {
                SetNextSong();
            };
        }
        void SetNextSong()
        {
            // A track is started only while nothing is playing. The index is random in 0..2, so
            // the same track can be picked twice in a row.
            if (MediaPlayer.State == MediaState.Stopped)
            {
                // the next song
                _CurrentBackgroundSong = _rnd.Next(3);

                MediaPlayer.Play(_BackgroundMusic[_CurrentBackgroundSong]);
            }
        }
        /// <summary>
        /// Loads fonts first, then the snow effect (Initialise before LoadContent), the menus, a
        /// black rectangle and the tracks Sounds/Music_01 to Sounds/Music_03, and then starts the
        /// first song.
        /// </summary>
        public void LoadContent(ContentManager cm)
        {
            _ContentManager = cm;

            TextManager.Instance.LoadContent(_ContentManager);

            _MercuryParticleEffect = _ContentManager.Load<ParticleEffect>("SnowFlakesParticleEffect");
            _MercuryParticleEffect.Initialise();
            _MercuryParticleEffect.LoadContent(_ContentManager);

            _MercuryRenderer.LoadContent(_ContentManager);

            // load needed stuff
            _Match3Menu.LoadContent(_ContentManager);
            _Match3MenuPaused.LoadContent(_ContentManager);

            _BlackRectTexture = _ContentManager.Load<Texture2D>("BlackRect");

            // music

            for (int i = 0; i < _BackgroundMusic.Length; i++)
                _BackgroundMusic[i] = _ContentManager.Load<Song>("Sounds/Music_0" + (i+1).ToString());

            // Start playing music
            SetNextSong();

            _TextureFadeRect    = _ContentManager.Load<Texture2D>("BlackRect");
            _BackgroundTexture  = _ContentManager.Load<Texture2D>("Bg_Menu");
        }
        #endregion

        #region on screen size changed

        /// <summary>
        /// Fonts are re-chosen first because every measurement below uses them. Only the screen
        /// that is currently active is told about the new size; the other screens get
        /// OnScreenSizeChanged when they are entered.
        /// </summary>
        public void OnScreenSizeChanged()
        {
            TextManager.Instance.OnScreenSizeChanged();

            if(_CurrentState == StateType.Menu)
                _Match3Menu.OnScreenSizeChanged();
            else if (_CurrentState == StateType.Level)
                _LevelManager.OnScreenSizeChanged();
            else if(_CurrentState == StateType.PausedMenu)
                _Match3MenuPaused.OnScreenSizeChanged();

            _TitleSafeRect = GameClass.Instance.TitleSafeRect;

            // snow

            int width = GameClass.Instance.Graphics.GraphicsDevice.Viewport.Width;



            // Centres the emitter on the viewport and stretches the line emitter to the safe
            // width. Effect slot 0 must be a LineEmitter, or the cast throws InvalidCastException.
            _ParticlePos.X = width / 2;
            ((LineEmitter)_MercuryParticleEffect[0]).Length = _TitleSafeRect.Width;

            // text

            _TextPosStartGame.X      = (_TitleSafeRect.Width / 100 * 35) - TextManager.Instance.GetFont(true).MeasureString(_sPressStart).X / 2;
            // Both prompts are centred on the point at 35% of the title-safe width and height. The
            // integer division runs first, so a width of 1280 gives 1280/100 = 12, times 35 = 420,
            // before half the text width is subtracted.
            _TextPosStartGame.Y      = (_TitleSafeRect.Height / 100 * 35) - TextManager.Instance.GetFont(true).MeasureString(_sPressStart).Y / 2;
            _TextPosConnectController.X = (_TitleSafeRect.Width / 100 * 35) - TextManager.Instance.GetFont(true).MeasureString(_sConnectController).X / 2;
            _TextPosConnectController.Y = (_TitleSafeRect.Height / 100 * 35) - TextManager.Instance.GetFont(true).MeasureString(_sConnectController).Y / 2;

            // trial mode

            float witdhTrialMsg        = TextManager.Instance.GetFont(false).MeasureString(_sTrialMode).X;
            // Places the small-font trial text so its right end meets the right edge of the safe
            // area, at a Y equal to the safe height.
            _TextPosTrialMode.Y         = _TitleSafeRect.Height;
            _TextPosTrialMode.X         = _TitleSafeRect.Right - witdhTrialMsg;

        }
        #endregion
        #region update

        /// <summary>
        /// Input, the scheduler and the state changes run only while the window is active. The snow
        /// keeps updating either way.
        /// </summary>
        public void Update(GameTime gameTime)
        {
            // input
            if (GameClass.Instance.IsActive)
            {
                InputManager input = InputManager.Instance;
                input.Update();

                Scheduler.Instance.Update(gameTime);

                // With no pad connected, this screen overrides every other state each frame, and
                // _LastState is left untouched.
                if (input.NumberOfConnectedControllers == 0)
                {
                    _CurrentState = StateType.ConnectController;
                }
                // select controller

                else if (input.SelectedController == -1)
                {
                    // Records where the player was, unless already on a controller screen, so that
                    // selecting a pad again resumes the level or the pause menu.
                    if (_CurrentState != StateType.ChooseController && _CurrentState != StateType.ConnectController)
                        _LastState = _CurrentState;
                    _CurrentState = StateType.ChooseController;
                }
                else
                {
                
                    // Back enters the pause menu from any state except the main menu. _LastState
                    // becomes PausedMenu, the selection goes back to the first item, and the
                    // layout is refreshed. This repeats on every frame Back is held.
                    if( input.IsSet( InputManager.Input.Back) && (_CurrentState != StateType.Menu) )
                    {
                        _CurrentState = StateType.PausedMenu;
                        
                        _LastState = _CurrentState;
                        _Match3MenuPaused.CurrentSelection = Match3MenuPaused.MenuSelection.Nothing;
                        _Match3MenuPaused.CurrentSelectionIndex = 0;
                        _Match3MenuPaused.OnScreenSizeChanged();
                    
                    }
                }

                // Runs in the same frame as the override above, so a pad selected this frame
                // leaves the screen immediately.
                if(_CurrentState == StateType.ChooseController)
                {
                    if(input.SelectedController != -1)
                    {
                        if (_LastState == StateType.Level)
                            _CurrentState = StateType.Level;
                        else if (_LastState == StateType.PausedMenu)
                            _CurrentState = StateType.PausedMenu;
                        else
                        {
                            // Coming from None or Menu leads to the main menu, and both menus are
                            // laid out for the current screen size.
                            _CurrentState = StateType.Menu;
                            _Match3Menu.OnScreenSizeChanged();
                            _Match3MenuPaused.OnScreenSizeChanged();
                        }
                    }
                        
                }
                else if (_CurrentState == StateType.Menu)
                {
                    _Match3Menu.Update(gameTime);

                    switch (_Match3Menu.CurrentSelection)
                    {
                        // Starts a new game: the level is reset and reloaded, the score is zeroed
                        // through GameClass's GameManager, and level 1 is set. _LastState = Level
                        // lets a later pad reselection resume the level.
                        case Match3Menu.MenuSelection.Play:

                            _Match3Menu.CurrentSelection = Match3Menu.MenuSelection.Nothing;
                            _CurrentState = StateType.Level;

                            _LastState = _CurrentState;

                            _LevelManager.Reset();
                            _LevelManager.LoadContent(_ContentManager);

                            GameClass.Instance.GetGameManager().Points = 0;
                            GameClass.Instance.GetGameManager().PointsToDraw = 0;

                            _LevelManager.SetCurrentLevel(1);
                            break;
                        
                        case Match3Menu.MenuSelection.Exit:

                            _Match3Menu.CurrentSelection = Match3Menu.MenuSelection.Nothing;
                            GameClass.Instance.Exit();

                            break;
                    }
                }
                else if (_CurrentState == StateType.PausedMenu)
                {
                    _Match3MenuPaused.Update(gameTime);

                    switch (_Match3MenuPaused.CurrentSelection)
                    {
                        // Returns to the level. _LastState is still PausedMenu from entering the
                        // pause.
                        case Match3MenuPaused.MenuSelection.Continue:

                            _Match3MenuPaused.CurrentSelection = Match3MenuPaused.MenuSelection.Nothing;
                            _CurrentState = StateType.Level;

                            break;

                        // Goes to the main menu without resetting the level; only Play resets it.
                        case Match3MenuPaused.MenuSelection.ExitToMenu:

                            _Match3MenuPaused.CurrentSelection = Match3MenuPaused.MenuSelection.Nothing;
                            _CurrentState = StateType.Menu;

                            break;

                        case Match3MenuPaused.MenuSelection.Exit:

                            _Match3MenuPaused.CurrentSelection = Match3MenuPaused.MenuSelection.Nothing;
                            GameClass.Instance.Exit();

                            break;
                    }
                }
                else if (_CurrentState == StateType.Level)
                {
                    _LevelManager.Update(gameTime);
                    // The displayed score rises by 100 per update and can end above _Points: for a
                    // score of 250 it shows 100, 200, then 300.
                    if ( _PointsToDraw < _Points)
                        _PointsToDraw += 100;

                    // The main menu is reloaded and laid out because it got no resize notices
                    // while the level was running.
                    if (_LevelManager.EscapePressed)
                    {
                        _CurrentState = StateType.Menu;

                        _Match3Menu.LoadContent(_ContentManager);
                        _Match3Menu.OnScreenSizeChanged();
                    }
                }

            }


            // mercury

            float timeScale = (float)gameTime.ElapsedGameTime.TotalSeconds;
            // The effect advances by real elapsed seconds.
            _MercuryParticleEffect.Update(timeScale);
            // constantly update the particles at the particle origin point
            _ParticleEffectTime += (int)gameTime.ElapsedGameTime.TotalMilliseconds;
            // Milliseconds are truncated to int before adding. At 60 fps each frame adds 16, so
            // the 13th frame reaches 208 and fires a burst.
            if (_ParticleEffectTime > 200)
            {
                _MercuryParticleEffect.Trigger(_ParticlePos);
                _ParticleEffectTime = 0;
            }
        }

        /// <summary>
        /// Uses the draw-time clock because it is called only from Draw, and it does nothing on a
        /// zero-length frame.
        /// </summary>
        public void UpdateScale()
        {
            GameTime gameTime = GameClass.Instance.DrawGameTime;

            if(gameTime.ElapsedGameTime.TotalMilliseconds > 0)
            {
                // Scale changes 0.18 per second, so going from 1.0 down to 0.8 takes about 1.1
                // seconds.
                float scaleFactor = 0.18f * (float)gameTime.ElapsedGameTime.TotalSeconds;

                if(_bScaleUp)
                    _PressStartScale+=scaleFactor;
                else
                    _PressStartScale-=scaleFactor;

                // The direction flips only after a bound has been passed, so the scale can
                // overshoot 0.8 or 1.0 by one frame's step.
                if (_PressStartScale < 0.8f)
                    _bScaleUp = true;
                else if (_PressStartScale > 1.0f)
                    _bScaleUp = false;

            }

        }
        #endregion
        #region draw

        /// <summary>
        /// Draws the screen for the current state and then the snow.
        /// </summary>
        public void Draw(SpriteBatch spriteBatch)
        {
            if (GameClass.Instance.IsActive == true)
            {
                // Begin and End wrap only the screen drawing. Nothing but snow is drawn while the
                // window is inactive.
                spriteBatch.Begin();

                if(_CurrentState == StateType.ChooseController)
                {
                    // The pulse advances only on the two prompt screens and pauses in every other
                    // state.
                    UpdateScale();
                    spriteBatch.Draw(_BackgroundTexture, new Vector2(0, 0), Color.White);
                    TextManager.Instance.DrawString(spriteBatch, _sPressStart, true, _TextPosStartGame, Color.DarkGray, Color.FloralWhite, TextManager.TextAlignment.Left, _PressStartScale);
                }
                else if (_CurrentState == StateType.ConnectController)
                {   
                    UpdateScale();
                    spriteBatch.Draw(_BackgroundTexture, new Vector2(0, 0), Color.White);
                    TextManager.Instance.DrawString(spriteBatch, _sConnectController, true, _TextPosConnectController, Color.DarkGray, Color.FloralWhite, TextManager.TextAlignment.Left, _PressStartScale);
                }
                else if (_CurrentState == StateType.PausedMenu)
                {
                    _Match3MenuPaused.Draw(spriteBatch);
                }
                else if (_CurrentState == StateType.Menu)
                {
                    _Match3Menu.Draw(spriteBatch);
                }
                else if (_CurrentState == StateType.Level)
                {
                    _LevelManager.Draw(spriteBatch);
                }

                spriteBatch.End();
            }

            // The snow is rendered after the sprite batch ends, on top of the screen, and even
            // while the window is inactive.
            _MercuryRenderer.RenderEffect(_MercuryParticleEffect);
        }

        
        #endregion

        #region properties

        /// <summary>
        /// Setting this from outside skips the extra work Update does on its own transitions, such
        /// as menu layout and level reset.
        /// </summary>
        public StateType CurrentState
        {
            get { return _CurrentState; }
            set { _CurrentState = value; }
        }

        /// <summary>
        /// Returns the renderer created in Initialize; it is null before then.
        /// </summary>
        public Renderer GetParticleRenderer()
        {
            return _MercuryRenderer;
        }

        /// <summary>
        /// Score; Play sets it and PointsToDraw to zero.
        /// </summary>
        public UInt64 Points
        {
            get { return _Points; }
            set { _Points = value; }
        }
        public UInt64 PointsToDraw
        {
            get { return _PointsToDraw; }
            set { _PointsToDraw = value; }
        }
        #endregion
        /// <summary>
        /// ControllerDisconnected is not assigned anywhere in this class.
        /// </summary>
        public enum StateType { None, Menu, Level, ConnectController, ControllerDisconnected, ChooseController, PausedMenu };
        
    }
}
