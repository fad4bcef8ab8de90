/*
 * Runs the pause menu: three items (continue, exit to menu, exit game), chosen with the same
 * sliding icon selector as the title menu but with a single page and no Escape handling.
 * LoadContent must run before OnScreenSizeChanged, which reads the background texture's size to
 * fit it to the viewport and lays out the rows. Update either slides the icon toward its target
 * row or, once it is at rest, reads Up, Down or Select. A confirmed choice is published through
 * CurrentSelection, and CurrentSelectionIndex lets the caller read or set the highlighted row.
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
    class Match3MenuPaused
    {
        /// <summary>
        /// After Nothing, the values follow the selector index plus one: 0 gives Continue, 1
        /// ExitToMenu and 2 Exit.
        /// </summary>
        public enum MenuSelection
        {
            Nothing,
            Continue,
            ExitToMenu,
            Exit
        }

        enum MenuTab
        {
            Main,
        }

        Texture2D _BackgroundTexture;
        /// <summary>
        /// The background's size and position when fitted inside the viewport with its aspect ratio
        /// kept; it is computed in OnScreenSizeChanged.
        /// </summary>
        Rectangle _RectTextureOnScreen = new Rectangle();
        Rectangle _RectTexture = new Rectangle();

        Texture2D _IconsChristmasTexture;

        MenuSelection _CurrentMenuSelection;

        String _sContinueGame;
        String _sGoToMenu;
        String _sExit;

        Vector2 _PosTextContinueGame;
        Vector2 _PosTextExitToMenu;
        Vector2 _PosTextExit;

        /// <summary>
        /// Bounds the selector index to 0..2.
        /// </summary>
        int _NumMenuItems = 3;
        int _CurrentSelectorIndex;

        int _CurrentSelectorPos;
        int _TargetSelectorPos;
        Boolean _SelectorMovingDown = true;
        float _StepSize; // step size in pixels / second
        float _FontScale = 1.0f;

        Rectangle _SelectorRectPositionScreen;
        Rectangle _SelectorRectPositionTexture;

        int _TextHeight;
        int _ShadowOffset;

        SoundEffect _MenuSelectionSound;
        SoundEffect _SoundEffectBell;

        /// <summary>
        /// Sets the icon's 128 by 128 source square and the starting state; screen positions wait
        /// for OnScreenSizeChanged.
        /// </summary>
        public Match3MenuPaused()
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

            _sContinueGame = "Continue game";
            _sGoToMenu = "Exit to menu";
            _sExit = "Exit game";
        }

        /// <summary>
        /// Fits the background, scales the shadow, and lays out the three rows; it also sets the
        /// selector back on its current row.
        /// </summary>
        public void OnScreenSizeChanged()
        {
            Viewport Viewport = GameClass.Instance.GraphicsDevice.Viewport;

            _RectTexture.X = 0;
            _RectTexture.Y = 0;
            _RectTexture.Height = _BackgroundTexture.Height;
            _RectTexture.Width = _BackgroundTexture.Width;

            // fTex is the texture's width over its height; fScreen is above 1 when the viewport is
            // relatively wider than the texture.
            float fTex = (float)_BackgroundTexture.Width / _BackgroundTexture.Height;
            float fScreen = Viewport.AspectRatio / fTex;

            // With a 1024x768 texture on a 1280x720 viewport, fScreen is about 1.33, so the height
            // is 720, the width is 960, and X is (1280 - 960) / 2 = 160.
            if (fScreen > 1)
            {
                // screen has same height but is wider
                _RectTextureOnScreen.Y = 0;
                _RectTextureOnScreen.Height = Viewport.Height;
                _RectTextureOnScreen.Width = (int)(_RectTextureOnScreen.Height * fTex);
                _RectTextureOnScreen.X = (Viewport.Width - _RectTextureOnScreen.Width) / 2;
            }
            else
            {
                // screen has same width, but is higher
                _RectTextureOnScreen.X = 0;
                // With the same texture on an 800x800 viewport, fScreen is 0.75, so the width is
                // 800, the height is 600, and Y is 100.
                _RectTextureOnScreen.Width = Viewport.Width;
                _RectTextureOnScreen.Height = (int)(_RectTextureOnScreen.Width / fTex);
                _RectTextureOnScreen.Y = (Viewport.Height - _RectTextureOnScreen.Height) / 2;
            }

            // The smaller viewport side over 1500 gives the scale; the shadow offset is 7 times
            // that, rounded.
            _FontScale = Math.Min(Viewport.Height, Viewport.Width) / 1500f;
            _ShadowOffset = (int)(7.0f * _FontScale + 0.5f);

            // Row spacing and selector size both come from the large font's line height.
            _TextHeight = (int)TextManager.Instance.GetFont(true).MeasureString(_sContinueGame).Y;

            _SelectorRectPositionScreen.Width = _TextHeight;
            _SelectorRectPositionScreen.Height = _TextHeight;

            // The first item sits at 20 percent across and 15 percent down, and each later row one
            // text height below.
            _PosTextContinueGame.X = GameClass.Instance.ViewportRect.Width / 100.0f * 20.0f;
            _PosTextContinueGame.Y = GameClass.Instance.ViewportRect.Height / 100.0f * 15.0f;

            _PosTextExitToMenu.X = _PosTextContinueGame.X;
            _PosTextExitToMenu.Y = _PosTextContinueGame.Y + _TextHeight;

            _PosTextExit.X = _PosTextExitToMenu.X;
            _PosTextExit.Y = _PosTextExitToMenu.Y + _TextHeight;

            // Setting both values to the index's row stops any slide and places the icon on the
            // current row.
            _CurrentSelectorPos = _CurrentSelectorIndex * _TextHeight + (int)_PosTextContinueGame.Y;
            _TargetSelectorPos = _CurrentSelectorIndex * _TextHeight + (int)_PosTextContinueGame.Y;

            _SelectorRectPositionScreen.X = (int)_PosTextContinueGame.X - _TextHeight;
            _SelectorRectPositionScreen.Y = _CurrentSelectorPos;

            // The icon slides six rows per second.
            _StepSize = _TextHeight * 6;
        }

        public void LoadContent(ContentManager Content)
        {
            _BackgroundTexture = Content.Load<Texture2D>("Bg_Menu");
            _IconsChristmasTexture = Content.Load<Texture2D>("Icons_Christmas");

            _MenuSelectionSound = Content.Load<SoundEffect>("Sounds/KnockWood");
            _SoundEffectBell = Content.Load<SoundEffect>("Sounds/Bell");
        }

        /// <summary>
        /// Unlike the title menu, there is no tab check and no Escape branch; Up and Down repeat
        /// while held, and Select fires only when WasSet is false.
        /// </summary>
        public void Update(GameTime GameTime)
        {
            if (_CurrentSelectorPos == _TargetSelectorPos)
            {
                // target reached, check input
                if (InputManager.Instance.IsSet(Match3.InputManager.Input.Down))
                {
                    if (_CurrentSelectorIndex < _NumMenuItems - 1)
                    {
                        _CurrentSelectorIndex++;
                        _SelectorMovingDown = true;
                        _TargetSelectorPos = _CurrentSelectorIndex * _TextHeight + (int)_PosTextContinueGame.Y;
                        _MenuSelectionSound.Play();
                    }
                }
                else if (InputManager.Instance.IsSet(Match3.InputManager.Input.Up))
                {
                    if (_CurrentSelectorIndex > 0)
                    {
                        _CurrentSelectorIndex--;
                        _SelectorMovingDown = false;
                        _TargetSelectorPos = _CurrentSelectorIndex * _TextHeight + (int)_PosTextContinueGame.Y;
                        _MenuSelectionSound.Play();
                    }
                }
                else if (InputManager.Instance.IsSet(Match3.InputManager.Input.Select))
                {
                    if (!InputManager.Instance.WasSet(Match3.InputManager.Input.Select))
                    {
                        // Adding one skips Nothing, so the row maps straight onto the enum.
                        _CurrentMenuSelection = (MenuSelection)(_CurrentSelectorIndex + 1);

                        _SoundEffectBell.Play();
                    }
                }
            }
            else
            {
                // Pixels this frame, rounded; 240 pixels per second over 16 ms gives 4.
                int s = (int)(_StepSize / 1000.0 * GameTime.ElapsedGameTime.TotalMilliseconds + 0.5);

                // target not reached, keep going
                if (_SelectorMovingDown)
                    _CurrentSelectorPos += s;
                else
                    _CurrentSelectorPos -= s;

                // Snaps to the target within one step, so the icon never overshoots and input
                // resumes on the next frame.
                if (Math.Abs(_CurrentSelectorPos - _TargetSelectorPos) <= s)
                {
                    _CurrentSelectorPos = _TargetSelectorPos;
                }
            }

            _SelectorRectPositionScreen.Y = _CurrentSelectorPos;
        }

        /// <summary>
        /// Setting this changes only the index; the icon's pixel positions stay put until
        /// OnScreenSizeChanged recomputes them or an Up or Down press sets a new target.
        /// </summary>
        public int CurrentSelectionIndex
        { 
            get { return _CurrentSelectorIndex; }
            set { _CurrentSelectorIndex = value; }
        }

        public MenuSelection CurrentSelection
        {
            get { return _CurrentMenuSelection; }
            set { _CurrentMenuSelection = value; }
        }

        /// <summary>
        /// Draws the background stretched over the viewport rectangle, then the shadow before the
        /// icon, then the three rows with the large font.
        /// </summary>
        public void Draw(SpriteBatch spriteBatch)
        {
            spriteBatch.Draw(_BackgroundTexture, GameClass.Instance.ViewportRect, Color.White);

            Rectangle ShadowRect = _SelectorRectPositionScreen;
            ShadowRect.X -= _ShadowOffset;
            ShadowRect.Y -= _ShadowOffset;
            spriteBatch.Draw(_IconsChristmasTexture, ShadowRect, _SelectorRectPositionTexture, new Color(0, 0, 0, 96));
            spriteBatch.Draw(_IconsChristmasTexture, _SelectorRectPositionScreen, _SelectorRectPositionTexture, Color.White);

            TextManager.Instance.DrawString(spriteBatch, _sContinueGame, true, _PosTextContinueGame, Color.DarkGray, Color.FloralWhite, TextManager.TextAlignment.Left);
            TextManager.Instance.DrawString(spriteBatch, _sGoToMenu, true, _PosTextExitToMenu, Color.DarkGray, Color.FloralWhite, TextManager.TextAlignment.Left);
            TextManager.Instance.DrawString(spriteBatch, _sExit, true, _PosTextExit, Color.DarkGray, Color.FloralWhite, TextManager.TextAlignment.Left);
        }
    }
}
