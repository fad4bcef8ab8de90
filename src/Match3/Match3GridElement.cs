/*
 * Holds one grid cell's state: a background sprite, a foreground sprite (both created with this
 * cell as their parent) and flags for matching, cleared and visibility. Draw paints nothing while
 * the cell is hidden, skips the background once the cell is cleared, and otherwise paints the
 * foreground sprite over the background. Update does nothing.
 */
using Microsoft.Xna.Framework;

namespace Match3
{
    class Match3GridElement
    {
        private Match3Sprite _Sprite;
        private Match3Sprite _Background;

        private bool _IsMatching;
        private bool _IsCleared;
        /// <summary>
        /// Cells start visible, while the cleared and matching flags start false.
        /// </summary>
        private bool _IsVisible = true;

        public Match3GridElement()
        {
            _Background = new Match3Sprite(this);
            _Sprite = new Match3Sprite(this);
        }

        public void Update(GameTime gameTime)
        {
         
        }

        public void Draw(Microsoft.Xna.Framework.Graphics.SpriteBatch spriteBatch)
        {
            if (_IsVisible)
            {
                if (!_IsCleared)
                {
                    _Background.Draw(spriteBatch);
                }

                _Sprite.Draw(spriteBatch);
            }
        }

        public Match3Sprite Sprite
        {
            get { return _Sprite; }
            set { _Sprite = value; }
        }

        public Match3Sprite Background
        {
            get { return _Background; }
            set { _Background = value; }
        }
      
        public bool IsVisible
        {
            get { return _IsVisible; }
            set { _IsVisible = value; }
        }

        public bool IsCleared
        {
            get { return _IsCleared; }
            set { _IsCleared = value; }
        }

        public bool IsMatching
        {
            get { return _IsMatching; }
            set { _IsMatching = value; }
        }
    }
}
