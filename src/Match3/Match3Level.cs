/*
 * Runs one timed level. It owns a Match3Grid, a background texture and a countdown, and it lays
 * out the HUD text inside the title-safe area. Each frame it advances the grid, then decides the
 * level state. The call order is construction, then OnScreenSizeChanged and LoadContent, then
 * Update and Draw, because Draw uses the positions and the texture those two set. Once the grid
 * reports done, the remaining time is turned into bonus points before IsCleared becomes true.
 * Running out of time, or having no possible match, sets the matching flag and disables grid
 * input.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;


namespace Match3
{
    class Match3Level
    {
        private Color _TintColorBlackRect = new Color(255, 255, 255, 0);

        private Vector2 _FontPointsPos;
        private Vector2 _FontTimeLeftPos;
        private Vector2 _FontLevelPos;
        private Vector2 _FontIsDemoPos;

        Match3Grid _Match3Grid;

        Texture2D _BackgroundTexture;

        private ContentManager _Content;

        private string _sBackgroundTexture;
        private Point _GridSize;

        private string _sTimeLeft = "Time left ";
        private string _sTrialMode = "Trial mode ";

        /// <summary>
        /// Seconds left, kept as a double so that fractional frame times add up. Draw shows the
        /// value cut to a whole number.
        /// </summary>
        private double _TimeInSeconds;
        private string _sLevel;
        private int _CurrentLevel;

        private bool _bCleared;
        private bool _bTimeIsUp;
        private bool _bNoMatch3Possible;

        public Match3Level(int CurrentLevel, int TimeInSeconds, string sBackgroundTexture, Point GridSize, List<int> SpritesToUse)
        {
            _CurrentLevel = CurrentLevel;
            _TimeInSeconds = TimeInSeconds;
            _GridSize = GridSize;
            _sBackgroundTexture = sBackgroundTexture;

            _Match3Grid = new Match3Grid(GridSize, SpritesToUse);

            _sLevel = "Level ";

            _bNoMatch3Possible = false;
        }

        public void OnScreenSizeChanged()
        {
            Rectangle titleSafeArea = GameClass.Instance.TitleSafeRect;
            // Text starts 2% of the safe-area width in from its left edge. For an area 1000 pixels
            // wide starting at X 50, that gives 50 + 20 = 70.
            float fTempPosOffsetX = titleSafeArea.X + ((titleSafeArea.Width/100f) * 2f);

            _FontPointsPos.X = fTempPosOffsetX;
            _FontPointsPos.Y = titleSafeArea.Y;

            _FontTimeLeftPos.X = titleSafeArea.Right;
            _FontTimeLeftPos.Y = titleSafeArea.Top;
            // The time text is placed by measuring the label plus four wide digits, so values of
            // up to four digits end inside the safe area.
            float fTempOffset = TextManager.Instance.GetFont(false).MeasureString(_sTimeLeft + "8888").X;
            _FontTimeLeftPos.X -= fTempOffset;
            _FontTimeLeftPos.Y = titleSafeArea.Top;

            float fFontHeight =  TextManager.Instance.GetFont(false).MeasureString(_sLevel).Y;
            _FontLevelPos.X = fTempPosOffsetX;
            // The level text sits on the bottom line of the safe area, one font height above its
            // bottom edge.
            _FontLevelPos.Y = titleSafeArea.Y + titleSafeArea.Height - fFontHeight;

            // Two extra spaces of measured width keep the trial label away from the right edge.
            _FontIsDemoPos.X = titleSafeArea.Right - TextManager.Instance.GetFont(false).MeasureString(_sTrialMode + "  ").X;
            _FontIsDemoPos.Y = titleSafeArea.Y + titleSafeArea.Height - fFontHeight;

            _Match3Grid.OnScreenSizeChanged();
        }

        public void LoadContent(ContentManager content)
        {
            _Content = content;
            _BackgroundTexture = content.Load<Texture2D>(_sBackgroundTexture);

            _Match3Grid.LoadContent(content);
        }

        public void Update(GameTime gameTime)
        {
            _Match3Grid.Update(gameTime);

            // grid cleared ?
            if (_Match3Grid.Done)
            {
                // Bonus countdown: each frame after the grid is done adds 200 points and takes off
                // 2 seconds. With 10 seconds left that is 5 frames and 1000 points. The time can
                // drop below zero here and is clamped on the next frame, which also sets the
                // cleared flag.
                if (_TimeInSeconds > 0)
                {
                    GameClass.Instance.GetGameManager().Points+=200;
                    _TimeInSeconds-=2;
                }
                else
                {
                    _TimeInSeconds = 0;
                    _bCleared = true;
                }
            }
            else
            {
                // Time running out is only checked while the grid is not done, so a grid finished
                // at the last moment still takes the bonus path.
                if (_TimeInSeconds <= 0)
                {
                    _TimeInSeconds = 0;
                    _bTimeIsUp = true;
                    _Match3Grid.InputEnabled = false;
                }
                else
                {
                    if (_Match3Grid.NoMatch3Possible)
                    {
                        _bNoMatch3Possible = true;
                        _Match3Grid.InputEnabled = false;
                    }
                    else
                    {
                        // The clock pauses while the grid reports Cleared.
                        if (!_Match3Grid.Cleared)
                        {
                            _TimeInSeconds -= gameTime.ElapsedGameTime.TotalSeconds;
                        }
                    }
                }
            }
        }

        public bool IsCleared()
        {
            return _bCleared;
        }

        public bool IsTimeUp()
        {
            return _bTimeIsUp;
        }

        /// <summary>
        /// The stored flag is inverted: this returns false once the grid has reported that no match
        /// is possible.
        /// </summary>
        public bool IsMatch3Possible()
        {
            return !_bNoMatch3Possible;
        }

        public void Draw(SpriteBatch spriteBatch)
        {
            // draw background texture
            spriteBatch.Draw(_BackgroundTexture, GameClass.Instance.ViewportRect, Color.White);

            // draw the Match3 grid
            _Match3Grid.Draw(spriteBatch);

            string sTempText = "Points " + GameClass.Instance.GetGameManager().PointsToDraw;
            TextManager.Instance.DrawString(spriteBatch, sTempText, false, _FontPointsPos, Color.DarkGray, Color.FloralWhite, TextManager.TextAlignment.Left);

            string sTempText2 = _sTimeLeft + (int)_TimeInSeconds;
            TextManager.Instance.DrawString(spriteBatch, sTempText2, false, _FontTimeLeftPos, Color.DarkGray, Color.FloralWhite, TextManager.TextAlignment.Left);

            string sTempText3 = _sLevel + _CurrentLevel;
            TextManager.Instance.DrawString(spriteBatch, sTempText3, false, _FontLevelPos, Color.DarkGray, Color.FloralWhite, TextManager.TextAlignment.Left);

            // The trial label appears only while the platform reports trial mode.
            if (Guide.IsTrialMode)
            {
                TextManager.Instance.DrawString(spriteBatch, _sTrialMode, false, _FontIsDemoPos, Color.DarkGray, Color.FloralWhite, TextManager.TextAlignment.Left);
            }
        }
    }
}
