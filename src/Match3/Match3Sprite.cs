/*
 * Draws one textured tile of a grid element and moves it toward a target position at a speed tied
 * to its on-screen width. Callers supply the texture, the source rectangle and the on-screen size.
 * Setting CurrentPosition also sets the target, so the sprite stays where it is put. Each Update
 * steps the position toward the target, and TargetReachedEvent is raised once on the frame the
 * target is reached. Draw rounds the floating-point position to whole pixels and can paint a dark,
 * semi-transparent shadow beneath the sprite, offset by one twentieth of its size.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Match3
{
    class Match3Sprite
    {
        private Match3GridElement _Parent;
        private int _Type;

        /// <summary>
        /// On-screen rectangle. Size sets its width and height, and Draw sets its position from
        /// CurrentPosition.
        /// </summary>
        public Rectangle _RectPosOnScreen = new Rectangle();
        private Rectangle _RectPosOnTexture = new Rectangle();
        private Texture2D _TextureSprite;

        private Vector2 _CurrentPosition = new Vector2();
        private Vector2 _OldPosition = new Vector2();
        private Vector2 _TargetPosition = new Vector2();

        private Rectangle _ShadowRect;
        private Point _ShadowOffset;
        private bool _bDrawShadow;

        private Color _TintColor = Color.White;

        public event EventHandler TargetReachedEvent;

        /// <summary>
        /// Speed in sprite widths per second. At 8, a 60-pixel sprite moves 480 pixels per second.
        /// </summary>
        public float _MoveSpeed = 8f;

        public Match3Sprite(Match3GridElement parent)
        {
            _Parent = parent;
        }

        public Texture2D SpriteTexture
        {
            get { return _TextureSprite; }
            set { _TextureSprite = value; }
        }

        public Point TextureRectPosition
        {
            get
            {
                return new Point(_RectPosOnTexture.X, _RectPosOnTexture.Y);
            }

            set
            {
                _RectPosOnTexture.X = value.X;
                _RectPosOnTexture.Y = value.Y;
            }
        }

        public Point TextureRectSize
        {
            get
            {
                return new Point(_RectPosOnTexture.Width, _RectPosOnTexture.Height);
            }

            set
            {
                _RectPosOnTexture.Width = value.X;
                _RectPosOnTexture.Height = value.Y;
            }
        }

        public Point Size
        {
            get
            {
                return new Point(_RectPosOnScreen.Width, _RectPosOnScreen.Height);
            }

            set
            {
                _RectPosOnScreen.Width = value.X;
                _RectPosOnScreen.Height = value.Y;

                _ShadowRect.Width = _RectPosOnScreen.Width;
                _ShadowRect.Height = _RectPosOnScreen.Height;
                // The shadow offset is one twentieth of the size, rounded to the nearest pixel. A
                // 60-pixel sprite gets 60/20 + 0.5 = 3.5, cut to 3. A 70-pixel sprite gets 4.0, so
                // 4.
                _ShadowOffset.X = (int)(_RectPosOnScreen.Width / 20f + 0.5f);
                _ShadowOffset.Y = (int)(_RectPosOnScreen.Height / 20f + 0.5f);
            }
        }

        public Vector2 CurrentPosition
        {
            get 
            { 
                return _CurrentPosition; 
            }

            set 
            { 
                // Setting both values moves the sprite instantly and leaves no distance to cover,
                // so no TargetReachedEvent follows.
                _CurrentPosition = value; 
                _TargetPosition = value;
            }
        }

        public Vector2 OldPosition
        {
            get
            {
                return _OldPosition;
            }
        }

        public Vector2 TargetPosition
        {
            get
            {
                return _TargetPosition;
            }
            set
            {
                _TargetPosition = value;
            }
        }

        private void FireTargetReachedEvent()
        {
            if (TargetReachedEvent != null)
            {
                TargetReachedEvent(this, EventArgs.Empty);
            }
        }

        public void Update(GameTime gameTime)
        {
            MoveSprite(gameTime);
        }

        /// <summary>
        /// Both axes move by the same step, so a diagonal move covers more distance per frame than
        /// a straight one, and the two axes can arrive on different frames.
        /// </summary>
        public void MoveSprite(GameTime gameTime)
        {
            if (!TargetReached())
            {
                // OldPosition records where this frame's step began.
                _OldPosition = _CurrentPosition;

                float speed = _RectPosOnScreen.Width * _MoveSpeed;

                // This is the distance for one frame. A 60-pixel sprite at speed 8 over 16.67 ms
                // moves 480 × 0.01667, about 8 pixels.
                float frameSpeed = speed * (float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000.0f;
               
                // Snapping to the target once within one step stops the sprite from overshooting
                // and swinging back and forth, and it makes the exact comparison in TargetReached
                // succeed.
                if (ApproxEqual(_CurrentPosition.X, _TargetPosition.X, frameSpeed))
                {
                    _CurrentPosition.X = _TargetPosition.X;
                }
                else if (_CurrentPosition.X > _TargetPosition.X)
                {
                    _CurrentPosition.X -= frameSpeed;
                }
                else
                {
                    _CurrentPosition.X += frameSpeed;
                }

                if (ApproxEqual(_CurrentPosition.Y, _TargetPosition.Y, frameSpeed))
                {
                    _CurrentPosition.Y = _TargetPosition.Y;
                }
                else if (_CurrentPosition.Y > _TargetPosition.Y)
                {
                    _CurrentPosition.Y -= frameSpeed;
                }
                else
                {
                    _CurrentPosition.Y += frameSpeed;
                }

                if (TargetReached())
                {
                    FireTargetReachedEvent();
                }
            }
        }

        public Color TintColor
        {
            get { return _TintColor; }
            set
            {
                _TintColor = value;
            }
        }

        public bool TargetReached()
        {
            // Exact float comparison. It succeeds because MoveSprite copies the target values once
            // each axis is within a step.
            return _CurrentPosition == _TargetPosition;
        }

        public bool ApproxEqual(float value1, float value2, float epsilon)
        {
            if (Math.Abs(value1 - value2) <= epsilon)
                return true;
            else
                return false;
        }

        public int Type
        {
            get { return _Type; }
            set { _Type = value; }
        }

        public bool DrawShadow
        {
            get
            {
                return _bDrawShadow;
            }

            set
            {
                _bDrawShadow = value;
            }
        }

        public Match3GridElement GetParent()
        {
            return _Parent;
        }

        public void Draw(SpriteBatch spriteBatch)
        {
            // Adding 0.5 before cutting off the fraction rounds positive coordinates to the
            // nearest pixel: 12.6 becomes 13 and 12.4 becomes 12.
            _RectPosOnScreen.X = (int)(_CurrentPosition.X + 0.5f);
            _RectPosOnScreen.Y = (int)(_CurrentPosition.Y + 0.5f);

            // only for gridElement.sprite needed
            if (_bDrawShadow)
            {
                // position shadow rect
                _ShadowRect.X = _RectPosOnScreen.X + _ShadowOffset.X;
                _ShadowRect.Y = _RectPosOnScreen.Y + _ShadowOffset.Y;

                // The shadow is drawn only when the tint is fully opaque, so a sprite with any
                // transparency has no shadow. It is drawn before the sprite, so the sprite covers
                // it.
                if (_TintColor.A == 255)
                {
                    spriteBatch.Draw(_TextureSprite, _ShadowRect, _RectPosOnTexture, new Color(10, 10, 10, 100));
                }
            }

            spriteBatch.Draw(_TextureSprite, _RectPosOnScreen, _RectPosOnTexture, _TintColor);
        }
    }
}
