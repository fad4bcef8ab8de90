using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace Match3
{
    /// <summary>
    /// This is the main type for your game
    /// </summary>
    public class GameClass : Microsoft.Xna.Framework.Game
    {
        GraphicsDeviceManager graphics;
        SpriteBatch spriteBatch;

        private static GameClass _Instance;

        public static GameClass Instance
        {
            get
            {
                return _Instance;
            }
        }

        Rectangle _TitleSafeRect = new Rectangle();
        Vector2 _ParticlePos = new Vector2();
        private GameManager _GameManager;
        private Rectangle _ViewPortRect;
        private Texture2D _GamerPicture;
        private string _GamerName;
        GameTime _DrawGameTime;

        /// <summary>
        /// Uses a 1280x720 back buffer. With a variable time step, Update and Draw get varying
        /// deltas, so all motion is scaled by elapsed time.
        /// </summary>
        public GameClass()
        {
            graphics = new GraphicsDeviceManager(this);

            IsFixedTimeStep = false;
            graphics.SynchronizeWithVerticalRetrace = true;

            // work with 720p as standard size. If you need more just change window size from the beginning
            graphics.PreferredBackBufferWidth = 1280; // 720p
            graphics.PreferredBackBufferHeight = 720; // 720p

            graphics.ApplyChanges();

            // add compmsents
            Window.ClientSizeChanged += OnScreenSizeChanged;
            Components.Add(new GamerServicesComponent(this));

            Content.RootDirectory = "Content";

            // Set here, so Instance is null until the game object is constructed.
            _Instance = this;
        }

        /// <summary>
        /// The GameManager is created before base.Initialize, which calls LoadContent, so its
        /// objects already exist there. The title-safe area is read first for
        /// GameManager.Initialize.
        /// </summary>
        protected override void Initialize()
        {
            // add initial stage
            Viewport viewport = graphics.GraphicsDevice.Viewport;
            _TitleSafeRect = viewport.TitleSafeArea;
            
            _GameManager = new GameManager();
            _GameManager.Initialize();

            base.Initialize();
        }

        protected override void OnExiting(Object sender, ExitingEventArgs args)
        {
       }

        //-----------------------------------------------------------------------------
        //! Returns the title safe area
        //! @return the title safe area
        //-----------------------------------------------------------------------------
        protected Rectangle GetTitleSafeArea(float percent)
        {
            Viewport viewport = graphics.GraphicsDevice.Viewport;
            return viewport.TitleSafeArea;
        }

        /// <summary>
        /// The rectangles are updated before forwarding, because GameManager and the menus read
        /// TitleSafeRect and ViewportRect.
        /// </summary>
        public void OnScreenSizeChanged(object sender, EventArgs e)
        {
            Viewport viewport = graphics.GraphicsDevice.Viewport;
            _TitleSafeRect = viewport.TitleSafeArea;

            _ParticlePos.X = viewport.Width / 2;
            _ParticlePos.Y = -(viewport.Height / 10);

            _ViewPortRect = viewport.Bounds;

            _GameManager.OnScreenSizeChanged();
        }
        
        /// <summary>
        /// LoadContent will be called once per game and is the place to load
        /// all of your content.
        /// </summary>
        protected override void LoadContent()
        {
            // Create a new SpriteBatch, which can be used to draw textures.
            spriteBatch = new SpriteBatch(GraphicsDevice);

            // pass to gamemanager
            _GameManager.LoadContent(Content);

            // Runs the first layout by hand. Until now ViewportRect is empty and text positions
            // are unset. It must follow content loading, since the layout measures textures and
            // fonts.
            OnScreenSizeChanged(null, null);
        }

        /// <summary>
        /// UnloadContent will be called once per game and is the place to unload
        /// all content.
        /// </summary>
        protected override void UnloadContent()
        {
        }

        /// <summary>
        /// Allows the game to run logic such as updating the world,
        /// checking for collisions, gathering input, and playing audio.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Update(GameTime gameTime)
        {
            _GameManager.Update(gameTime);

            base.Update(gameTime);
        }

        /// <summary>
        /// This is called when the game should draw itself.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Draw(GameTime gameTime)
        {
            // Saved for GameManager.UpdateScale, which runs inside Draw without a GameTime
            // argument.
            _DrawGameTime = gameTime;
            GraphicsDevice.Clear(Color.Black);

            _GameManager.Draw(spriteBatch);

            base.Draw(gameTime);
        }

        public GraphicsDeviceManager Graphics
        {
            get { return graphics; }
        }

        public Rectangle ViewportRect
        {
            get { return _ViewPortRect; }
        }

        public Rectangle TitleSafeRect
        {
            get { return _TitleSafeRect; }
        }

        public GameManager GetGameManager()
        {
            return _GameManager;
        }

        public Texture2D GamerPicture
        {
            get { return _GamerPicture; }
        }

        public string GamerName
        {
            get { return _GamerName; }
        }

        public GameTime DrawGameTime
        {
            get { return _DrawGameTime; }
        }
    }
}
