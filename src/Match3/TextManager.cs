/*
 * Loads four sizes of one sprite font, picks a small and a big size from the title-safe height,
 * and draws text with a one-pixel drop shadow. LoadContent must run before OnScreenSizeChanged,
 * and GetFont returns null until OnScreenSizeChanged has run once. The two public DrawString
 * overloads read Position differently for left alignment. The scaled one scales about the text's
 * centre, and the unscaled one treats Position as the top-left corner.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using GraphicsDeviceManager = Microsoft.Xna.Framework.GraphicsDeviceManager;

namespace Match3
{
    /// <summary>
    /// This class is a singleton. Call it using TextManager.Instance.XXX
    /// </summary>
    class TextManager
    {
        #region members
        /// <summary>
        /// Created on first access to Instance.
        /// </summary>
        private static TextManager _Instance;
        private SpriteFont _FontSmall;
        private SpriteFont _FontMedium;
        private SpriteFont _FontLarge;
        private SpriteFont _FontExtraLarge;
        #endregion

        /// <summary>
        /// _CurrentSmallFont and _CurrentBigFont are set by OnScreenSizeChanged. _CurrentFont is
        /// overwritten on every draw.
        /// </summary>
        SpriteFont _CurrentSmallFont;
        SpriteFont _CurrentBigFont;
        SpriteFont _CurrentFont;
        public enum TextAlignment { Left = 0, Right = 1 } ;

        // constructor

        private TextManager()
        { 
        }

        // singleton stuf

        public static TextManager Instance
        {
            get
            {
                if (_Instance == null)
                    _Instance = new TextManager();

                return _Instance;
            }
        }


        // business as usual

        public void LoadContent(ContentManager Content)
        {
            _FontSmall = Content.Load<SpriteFont>("ComicSansSmall");
            _FontMedium = Content.Load<SpriteFont>("ComicSansMedium");
            _FontLarge = Content.Load<SpriteFont>("ComicSansLarge");
            _FontExtraLarge = Content.Load<SpriteFont>("ComicSansExtraLarge");
        }

        /// <summary>
        /// A safe height of 500 or less uses small and medium, 501 to 719 uses medium and large,
        /// and 720 or more uses large and extra large.
        /// </summary>
        public void OnScreenSizeChanged()
        {
            int height = GameClass.Instance.TitleSafeRect.Height;

            if (height <= 500)
            {
                _CurrentSmallFont   = _FontSmall;
                _CurrentBigFont     = _FontMedium;
            }
            else if(height < 720)
            {
                _CurrentSmallFont   = _FontMedium;
                _CurrentBigFont     = _FontLarge;
            }
            else
            {
                _CurrentSmallFont   = _FontLarge;
                _CurrentBigFont     = _FontExtraLarge;
            }
            _CurrentFont            = _CurrentSmallFont;
        }

        /// <summary>
        /// Returns the pair chosen by the last OnScreenSizeChanged, so text measured elsewhere
        /// matches what is drawn.
        /// </summary>
        public SpriteFont GetFont(bool bBigFont)
        {
            if (bBigFont)
                return _CurrentBigFont;
            else
                return _CurrentSmallFont;
        }

        /// <summary>
        /// Scaled drawing. Left (any value other than Right) sets the origin to the text's centre
        /// and moves the position by the same amount, so scaling happens about the centre.
        /// </summary>
        public void DrawString(SpriteBatch spriteBatch, string str, bool BigFont, Vector2 Position, Color ShadowColor, Color TextColor, TextAlignment Alignment, float Scale)
        {
            Vector2 offSet      = new Vector2(0, 0);
            Vector2 realPosition = Position;

            if (TextAlignment.Right == Alignment)
            {
                offSet.X = GetFont(BigFont).MeasureString(str).X;
            }
            else
            {
                // For text measuring 200 by 40 at (100, 50), the origin is (100, 20) and the draw
                // point is (200, 70). At scale 1 the top-left corner stays at (100, 50).
                offSet = GetFont(BigFont).MeasureString(str) / 2;
                realPosition += offSet;
            }

            if(BigFont)
                _CurrentFont = _CurrentBigFont;
            else
                _CurrentFont = _CurrentSmallFont;

            // The shadow is drawn first, then the text one pixel up and to the left, both at layer
            // depth 0.5.
            spriteBatch.DrawString(_CurrentFont, str, realPosition, ShadowColor, 0.0f, offSet, Scale, SpriteEffects.None, 0.5f);
            realPosition.X -= 1;
            realPosition.Y -= 1;
            spriteBatch.DrawString(_CurrentFont, str, realPosition, TextColor, 0.0f, offSet, Scale, SpriteEffects.None, 0.5f);
        }

        /// <summary>
        /// Draws at scale 1 through the path that adds no centring offset.
        /// </summary>
        public void DrawString(SpriteBatch spriteBatch, string str, bool BigFont, Vector2 Position, Color ShadowColor, Color TextColor, TextAlignment Alignment)
        {
            DrawStringInternal(spriteBatch, str, BigFont, Position, ShadowColor, TextColor, Alignment, 1.0f);
        }

        private void DrawStringInternal(SpriteBatch spriteBatch, string str, bool BigFont, Vector2 Position, Color ShadowColor, Color TextColor, TextAlignment Alignment, float Scale)
        {
            Vector2 offSet = new Vector2(0, 0);
            Vector2 realPosition = Position;

            // Right alignment puts the origin at the text's right end, so Position marks where the
            // text ends. Left keeps a zero origin, so Position is the top-left corner.
            if (TextAlignment.Right == Alignment)
            {
                offSet.X = GetFont(BigFont).MeasureString(str).X;
            }
            if (BigFont)
                _CurrentFont = _CurrentBigFont;
            else
                _CurrentFont = _CurrentSmallFont;

            spriteBatch.DrawString(_CurrentFont, str, realPosition, ShadowColor, 0.0f, offSet, Scale, SpriteEffects.None, 0.5f);
            realPosition.X -= 1;
            realPosition.Y -= 1;
            spriteBatch.DrawString(_CurrentFont, str, realPosition, TextColor, 0.0f, offSet, Scale, SpriteEffects.None, 0.5f);
        }
    }
}
