/*
 * Slides a square cursor sprite between grid cells. SetPosition and SetTargetPosition turn grid
 * coordinates into pixels using the cursor's side length and a top-left offset, so
 * OnScreenSizeChanged must run first. Update moves each axis toward the target by a step scaled to
 * the frame time and snaps once within one step; Draw renders at the rounded position.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace Match3
{
    class Match3Cursor
    {
        private Texture2D _TextureCursor;
        float CurrentStepSize;
        private Rectangle _OldRect = new Rectangle();

        // pos where the first grid train will be placed on a screen
        Vector2 _TopLeftSpritePos = new Vector2();

        Rectangle _RectCursorPosOnScreen = new Rectangle();
        Vector2 _CurrentCursorPos = new Vector2();
        Vector2 _TargetCursorPos = new Vector2();

        public Match3Cursor()
        {

        }

        public void SetPosition(Vector2 Pos)
        {
            // Example: a side of 64, a top-left of (100, 50) and cell (2, 3) give (228, 242);
            // setting the target too makes the cursor jump with no slide.
            _CurrentCursorPos = (Pos * _RectCursorPosOnScreen.Width) + _TopLeftSpritePos;
            _TargetCursorPos = _CurrentCursorPos;
        }

        public void SetTargetPosition(Vector2 Pos)
        {
            // Only the target moves here; Update then slides the cursor toward it over several
            // frames.
            _TargetCursorPos = (Pos * _RectCursorPosOnScreen.Width) + _TopLeftSpritePos;
        }

        public void OnScreenSizeChanged(Rectangle TitleSafeRect, Vector2 TopLeftSpritePos)
        {
            // The square's side is the smaller of the rectangle's width and height.
            int Min = Math.Min(TitleSafeRect.Width, TitleSafeRect.Height);
            _RectCursorPosOnScreen.Width = Min;
            _RectCursorPosOnScreen.Height = Min;
            _TopLeftSpritePos = TopLeftSpritePos;
        }

        public void Update(GameTime gameTime)
        {
            // The speed is four cursor sides per second scaled by the frame time, so a slide takes
            // the same time at any frame rate; for example, a side of 64 at 16 ms per frame moves
            // about 4.1 pixels.
            float Step = _RectCursorPosOnScreen.Width * 4;
            CurrentStepSize = Step * ((float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000.0f);

            bool bJumping = false;

            // Snapping once within one step stops the cursor from overshooting and oscillating
            // around the target; the two axes move independently, so a move along both axes slides
            // diagonally.
            if (ApproxEqual(_CurrentCursorPos.X, _TargetCursorPos.X, CurrentStepSize))
            {
                _CurrentCursorPos.X = _TargetCursorPos.X;
            }
            else
            {
                if (_CurrentCursorPos.X > _TargetCursorPos.X)
                {
                    _CurrentCursorPos.X -= CurrentStepSize;
                    bJumping = true;
                }
                else
                {
                    _CurrentCursorPos.X += CurrentStepSize;
                    bJumping = true;
                }
            }

            if (ApproxEqual(_CurrentCursorPos.Y , _TargetCursorPos.Y, CurrentStepSize))
            {
                _CurrentCursorPos.Y = _TargetCursorPos.Y;
            }
            else
            {
                if (_CurrentCursorPos.Y > _TargetCursorPos.Y)
                {
                    _CurrentCursorPos.Y -= CurrentStepSize;
                    bJumping = true;
                }
                else
                {
                    _CurrentCursorPos.Y += CurrentStepSize;
                    bJumping = true;
                }
            }
        }
        
        public bool TargetReached()
        {
            // Exact equality holds only after Update has snapped both axes, or right after
            // SetPosition.
            return _CurrentCursorPos == _TargetCursorPos;
        }
        
        public bool ApproxEqual(float value1, float value2, float epsilon)
        {
            // The bound is inclusive, so a distance exactly equal to epsilon counts as equal.
            if (Math.Abs(value1 - value2) <= epsilon)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        
        public void Draw(SpriteBatch spriteBatch, Color TintColor)
        {
            // Rounding to whole pixels happens only here, so the float position keeps its
            // sub-pixel progress between frames.
            _RectCursorPosOnScreen.X = (int)Math.Round(_CurrentCursorPos.X);
            _RectCursorPosOnScreen.Y = (int)Math.Round(_CurrentCursorPos.Y);

            spriteBatch.Draw(_TextureCursor, _RectCursorPosOnScreen, TintColor);

            _OldRect = _RectCursorPosOnScreen;
        }

        public void SetCursorTexture(Texture2D tex)
        {
            _TextureCursor = tex;
        }
    }
}
