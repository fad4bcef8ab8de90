/*
 * Runs a match-three board: a grid of cells, each holding a tile sprite over an ice background,
 * plus a cursor the player moves to pick up a tile and swap it with a neighbour. Update drives a
 * cycle: sprites and cursor animate toward their targets, and once all have stopped a pending swap
 * is scored by HandleMatch3, the matched tiles fade for one second, then RepositionMatchingSprites
 * drops the tiles above into the gaps and refills them from above, and ClearElements marks the
 * matched cells as cleared. _Match3Handled is cleared after a swap that forms a run and after
 * every drop, so the board is rescored and cascades are found. Sounds are requested through
 * boolean flags and played at most once per frame at the end of Update. LoadContent must run
 * before OnScreenSizeChanged, Update or Draw, since it creates the cells.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Audio;
using ProjectMercury;
using System;

namespace Match3
{
    /// <summary>
    /// Cells are indexed [row, column], that is [y, x], while grid points use X for column and Y
    /// for row. Sprite objects move between cells when tiles swap or drop, but the cell objects and
    /// their IsCleared and IsMatching flags stay in place.
    /// </summary>
    class Match3Grid
    {
        /// <summary>
        /// Created without a texture; LoadContent assigns its texture and 32x32 source rectangle,
        /// and OnScreenSizeChanged sizes it to one cell.
        /// </summary>
        Match3Sprite _Match3Cursor = new Match3Sprite(null);

        Match3GridElement[,] _Match3GridElements;
        /// <summary>
        /// Runs of three or more equal tiles found by the latest CheckForMatch3, one list per run;
        /// a cell lying in both a horizontal and a vertical run appears in two lists.
        /// </summary>
        List<List<Match3GridElement>> _Match3Lists = new List<List<Match3GridElement>>();

        Microsoft.Xna.Framework.Point _GridSize;
        /// <summary>
        /// Size of one tile in the source textures, used to locate tiles on the sprite sheet;
        /// _CurrentSpriteSize is the on-screen cell size computed by OnScreenSizeChanged.
        /// </summary>
        Microsoft.Xna.Framework.Point _SpriteSize = new Microsoft.Xna.Framework.Point(128, 128);
        Microsoft.Xna.Framework.Point _CurrentSpriteSize = new Microsoft.Xna.Framework.Point();

        /// <summary>
        /// Screen position of the top-left cell; cell, cursor and icicle positions are offsets from
        /// it in whole cells.
        /// </summary>
        Vector2 _TopLeftSpritePos = new Vector2();

        Color _NormalCursorColor = Color.AntiqueWhite;

        Point _CurrentCursorPosOnGrid;
        /// <summary>
        /// Cell the cursor left when it carried a selected tile, so ToggleCursorSelectionEvent can
        /// swap the tiles back if no run formed.
        /// </summary>
        Point _OldCursorPosOnGrid;
        Random _rnd = new Random();

        Texture2D _TextureIcicle_01;
        Texture2D _TextureIcicle_02;

        List<Rectangle> _ListPossibleMoves = new List<Rectangle>();

        int _SpritesPerRow;
        int _MinSpriteRandomVal;
        /// <summary>
        /// Exclusive upper bound for the random index into _SpritesToUse, so every listed type can
        /// be picked.
        /// </summary>
        int _MaxSpriteRandomVal;

        bool _bIsASpriteCurrentlySelected;
        /// <summary>
        /// True when no swap or drop is waiting to be scored; it starts true, so the freshly filled
        /// board, which FillRandomly built without runs, is not scored.
        /// </summary>
        bool _Match3Handled = true;
        Color _MatchColor = Color.BlueViolet;
     
        /// <summary>
        /// Set when a match has been scored; after the one-second wait Update performs the drop,
        /// refill and clearing once, and RepositionMatchingSprites resets it.
        /// </summary>
        bool _RepositionMatchingSprites;

        Microsoft.Xna.Framework.Audio.SoundEffect _SoundEffectSwitch;
        Microsoft.Xna.Framework.Audio.SoundEffect _SoundEffectWrongSwitch;
        Microsoft.Xna.Framework.Audio.SoundEffect _SoundEffectMove;
        SoundEffect _SoundEffectSelect;
        SoundEffect _SoundEffectExplosionSmall;
        SoundEffect _SoundEffectBell;

        ParticleEffect _ParticleEffectExplosion;

        /// <summary>
        /// These request flags let several code paths ask for a sound during a frame; Update plays
        /// each requested sound once at its end and resets the flag.
        /// </summary>
        bool _bPlaySwitchSound = false;
        bool _bPlayWrongSwitchSound = false;
        bool _bPlayMoveSound = false;
        bool _bPlayBellSound = false;
        bool _bPlayExplosionSound = false;
        bool _bPlayCursorSelectedSound = false;

        List<int> _SpritesToUse;

        /// <summary>
        /// Set when no adjacent swap would form a run; cursor input then stops and NoMatch3Possible
        /// reports it.
        /// </summary>
        bool _bNoMatch3Possible = false;

        bool _bInputEnabled = true;
        bool _bCleared = false;

        /// <summary>
        /// Remaining milliseconds of the pause after a match, during which matched tiles fade and
        /// nothing moves.
        /// </summary>
        int _waitTimeMillis = 0;

        /// <summary>
        /// One random icicle variant per index, used by column for the top and bottom edges and by
        /// row for the left and right edges, hence sized to the larger grid dimension.
        /// </summary>
        IceicleTypes[] _IceicleSequence;
        /// <summary>
        /// Tint forced onto every tile and the cursor once its alpha drops below 255;
        /// FadeOutSprites darkens it step by step after the board is cleared.
        /// </summary>
        Microsoft.Xna.Framework.Color _FadeColorSprites = Color.White;
        int _FadeTimeStep = 30;

       


        /// <summary>
        /// Becomes true when the end-of-board fade has finished.
        /// </summary>
        bool _bDone = false;



       

        /// <summary>
        /// GridSize is in cells, X columns by Y rows. SpritesToUse lists the sprite-sheet indices
        /// of the tile types on this board, and its count sets how many distinct types appear. No
        /// textures are loaded here, so LoadContent must follow before the board is used.
        /// </summary>
        public Match3Grid(Microsoft.Xna.Framework.Point GridSize, List<int> SpritesToUse)
        {
            _GridSize = GridSize;
            _SpritesToUse = SpritesToUse;
            _MinSpriteRandomVal = 0;
            _MaxSpriteRandomVal = _SpritesToUse.Count;
          
            // Rows come first in the array; every cell stays null until FillRandomly creates it.
            _Match3GridElements = new Match3GridElement[_GridSize.Y, _GridSize.X];

            int maxDim = Math.Max(_GridSize.X, _GridSize.Y);
            
            _IceicleSequence = new IceicleTypes[maxDim];
            for (int i = 0; i < _IceicleSequence.Length; i++)
            {
                // Next(3) yields 0, 1 or 2, so only the IceicleTypes members with those underlying
                // values can come out here.
                _IceicleSequence[i] = (IceicleTypes) _rnd.Next(3);
            }
        }


        /// <summary>
        /// Loads the cursor, background, tile sheet and icicle textures, the sounds and the
        /// particle effect, then fills the board with random tiles. The move and select sounds
        /// share one asset.
        /// </summary>
        public void LoadContent(ContentManager Content)
        {
            Texture2D TextureCursor = Content.Load<Texture2D>("Cursor");
            _Match3Cursor.SpriteTexture = TextureCursor;
            _Match3Cursor.TextureRectPosition = new Point(0, 0);
            _Match3Cursor.TextureRectSize = new Point(32, 32);
            _Match3Cursor.TintColor = _NormalCursorColor;

            Texture2D TextureBackground = Content.Load<Texture2D>("Ice");
            Texture2D TextureSprite = Content.Load<Texture2D>("Icons_Christmas");
            _TextureIcicle_01 = Content.Load<Texture2D>("Icicle_01");
            _TextureIcicle_02 = Content.Load<Texture2D>("Icicle_02");
            // Number of 128-pixel tiles across one row of the sheet, needed by
            // CalculateSpritePosOnTexture; a sheet 512 pixels wide gives 4.
            _SpritesPerRow = TextureSprite.Width / _SpriteSize.X;

            _SoundEffectSwitch = Content.Load<Microsoft.Xna.Framework.Audio.SoundEffect>("Sounds/Switch");
            _SoundEffectMove = Content.Load<Microsoft.Xna.Framework.Audio.SoundEffect>("Sounds/FingerPop");
            _SoundEffectSelect = Content.Load<Microsoft.Xna.Framework.Audio.SoundEffect>("Sounds/FingerPop");
            _SoundEffectExplosionSmall = Content.Load<SoundEffect>("Sounds/ExplosionPip");
            _SoundEffectBell = Content.Load<SoundEffect>("Sounds/Bell");
            _SoundEffectWrongSwitch = Content.Load<Microsoft.Xna.Framework.Audio.SoundEffect>("Sounds/Appear");

            _ParticleEffectExplosion = Content.Load<ParticleEffect>("IceDebrisParticleEffect");
            _ParticleEffectExplosion.Initialise();
            _ParticleEffectExplosion.LoadContent(Content);

            // Must come after _SpritesPerRow is set, since choosing random tiles converts their
            // sheet indices to source positions.
            FillRandomly(TextureSprite, TextureBackground, _SpriteSize);
        }


       
        /// <summary>
        /// Fits the board into 85% of the title-safe area with square cells and re-lays every tile,
        /// background and the cursor. Example: a 1000x600 area at (0,0) gives an 850x510 board at
        /// (75,45); for an 8x8 grid each cell is 510/8 = 63 pixels, the grid spans 504 pixels, and
        /// the top-left cell sits at (75+173, 45+3) = (248,48). Needs the cells created by
        /// LoadContent.
        /// </summary>
        public void OnScreenSizeChanged()
        {
            //we allow 85% of screen's rect to be used
            Rectangle titleSafeRect = GameClass.Instance.TitleSafeRect;
            float factor = 0.85f;
            Rectangle boardRect = new Rectangle();
            boardRect.Width = (int)(factor * titleSafeRect.Width);
            boardRect.Height = (int)(factor * titleSafeRect.Height);

            boardRect.X = titleSafeRect.X + (titleSafeRect.Width - boardRect.Width) / 2;
            boardRect.Y = titleSafeRect.Y + (titleSafeRect.Height - boardRect.Height) / 2;

            int size = Math.Min(boardRect.Width, boardRect.Height);
            
            int max = Math.Max(_GridSize.X, _GridSize.Y);

            // Integer division, so a few pixels may be left over; the centring below splits them
            // evenly on both sides.
            int multiplier = size / max;
            _CurrentSpriteSize = new Point(multiplier, multiplier);
            
            Point GridSize = new Point(multiplier * _GridSize.X, multiplier * _GridSize.Y);

            _TopLeftSpritePos.X = boardRect.Left + (boardRect.Width - GridSize.X) / 2;
            _TopLeftSpritePos.Y = boardRect.Top + (boardRect.Height - GridSize.Y) / 2;
            
            //adjust cursor position
            _Match3Cursor.Size = _CurrentSpriteSize;

            // The cursor keeps its grid cell; only its pixel position is recomputed from the new
            // cell size and origin.
            Vector2 Pos = new Vector2(_CurrentCursorPosOnGrid.X * _Match3Cursor.Size.X + _TopLeftSpritePos.X,
                _CurrentCursorPosOnGrid.Y * _Match3Cursor.Size.Y + _TopLeftSpritePos.Y);
            
            _Match3Cursor.CurrentPosition = Pos;
            
            for (int y = 0; y < _GridSize.Y; y++)
            {
                for (int x = 0; x < _GridSize.X; x++)
                {
                    _Match3GridElements[y, x].Sprite.Size = _CurrentSpriteSize;
                    // Tile and background share the cell rectangle; only CurrentPosition is set
                    // here, and TargetPosition is left as it was.
                    _Match3GridElements[y, x].Sprite.CurrentPosition = new Vector2(x * multiplier + _TopLeftSpritePos.X, y * multiplier + _TopLeftSpritePos.Y);
                
                    _Match3GridElements[y, x].Background.Size = _CurrentSpriteSize;
                    _Match3GridElements[y, x].Background.CurrentPosition = new Vector2(x * multiplier + _TopLeftSpritePos.X, y * multiplier + _TopLeftSpritePos.Y);
                }
            }


        }


        /// <summary>
        /// Creates every cell in row-major order and gives it a random tile, re-rolling until the
        /// board has no run of three. CheckForMatch3 copes with the cells not yet created because
        /// its scans stop at the first null cell, so only the filled part is checked; as the
        /// earlier cells were already free of runs, any run found must involve the new cell. The
        /// background uses the tile at (128,128) of the ice texture.
        /// </summary>
        void FillRandomly(Texture2D TextureSprite, Texture2D TextureBackground, Microsoft.Xna.Framework.Point SpriteSize)
        {
            for (int y = 0; y < _GridSize.Y; y++)
            {
                for (int x = 0; x < _GridSize.X; x++)
                {
                    _Match3GridElements[y, x] = new Match3GridElement();

                    _Match3GridElements[y, x].Sprite.TextureRectSize = SpriteSize;
                    _Match3GridElements[y, x].Sprite.SpriteTexture = TextureSprite;
                    _Match3GridElements[y, x].Sprite.DrawShadow = true;

                    _Match3GridElements[y, x].Background.SpriteTexture = TextureBackground;
                    _Match3GridElements[y, x].Background.TextureRectSize = SpriteSize;
                    _Match3GridElements[y, x].Background.TextureRectPosition = SpriteSize;
                    
                    // The loop ends only when the new tile forms no run with the tiles to its left
                    // and above it, the only neighbours filled so far.
                    do 
                    {
                        SetRandomSprite(_Match3GridElements[y, x].Sprite);
                    }
                    while (CheckForMatch3());
                }
            }
        }


        /// <summary>
        /// Picks a uniformly random entry of _SpritesToUse, stores it as the tile's type and points
        /// the sprite's source rectangle at that tile on the sheet; tint and position are left
        /// unchanged.
        /// </summary>
        void SetRandomSprite(Match3Sprite Sprite)
        {
            int rnd = _rnd.Next(_MinSpriteRandomVal, _MaxSpriteRandomVal);
            
            Sprite.Type = _SpritesToUse[rnd];
            Microsoft.Xna.Framework.Point posOnTexture = CalculateSpritePosOnTexture(_SpritesToUse[rnd]);
            Sprite.TextureRectPosition = posOnTexture;
        }


        /// <summary>
        /// Converts a sheet index to the pixel origin of its tile, reading the sheet left to right
        /// and top to bottom. With 4 tiles per row, index 6 gives row 6/4 = 1 and column 6-4 = 2,
        /// so (256,128).
        /// </summary>
        Microsoft.Xna.Framework.Point CalculateSpritePosOnTexture(int index)
        {
            int y = index / _SpritesPerRow;
            int x = index - _SpritesPerRow * y;
            
            return new Microsoft.Xna.Framework.Point(x * _SpriteSize.X, y * _SpriteSize.Y);
        }    



        /// <summary>
        /// Swaps the tile sprites of two cells while the cells and their flags stay. Without
        /// AdjustSpritePositions only the logical board changes, which IsMatch3Possible uses to
        /// test swaps unseen. With it, each sprite is aimed at the position the other currently
        /// occupies, so the two slide past each other into their new cells.
        /// </summary>
        void SwitchSprites(Microsoft.Xna.Framework.Point P1, Microsoft.Xna.Framework.Point P2, bool AdjustSpritePositions)
        {
            Match3Sprite tempSprite = _Match3GridElements[P1.Y, P1.X].Sprite;
            _Match3GridElements[P1.Y, P1.X].Sprite = _Match3GridElements[P2.Y, P2.X].Sprite;
            _Match3GridElements[P2.Y, P2.X].Sprite = tempSprite;

            if (AdjustSpritePositions)
            {
                // Read after the swap: the sprite now in P1 came from P2 and is aimed at the
                // current position of the sprite now in P2, which is P1's place on screen.
                _Match3GridElements[P1.Y, P1.X].Sprite.TargetPosition = _Match3GridElements[P2.Y, P2.X].Sprite.CurrentPosition;
                _Match3GridElements[P2.Y, P2.X].Sprite.TargetPosition = _Match3GridElements[P1.Y, P1.X].Sprite.CurrentPosition;
            }
        } 



        /// <summary>
        /// Scores the board if any run exists: every listed cell is tinted and flagged IsMatching,
        /// and the points depend on totalMatch3, the number of list entries. A cell shared by a
        /// horizontal and a vertical run counts twice, so an L of two three-runs totals 6 and
        /// scores 15000. Without a run it returns false, having only reset IsMatching through
        /// CheckForMatch3.
        /// </summary>
        bool HandleMatch3()
        {
            if (CheckForMatch3())
            {
                int totalMatch3 = 0;
                for (int i = 0; i < _Match3Lists.Count; i++)
                {
                    List<Match3GridElement> list = _Match3Lists[i];
                    for (int j = 0; j < list.Count; j++)
                    {
                        list[j].Sprite.TintColor = _MatchColor;
                        list[j].IsMatching = true;
                        _bPlayBellSound = true;
                        totalMatch3++;
                    }
                }

                ulong addPoints = 0;

                // Only totals of 3 or more reach here; two separate runs of three total 6 and,
                // like one run of five or six, score 15000, and any total above 6 scores 25000.
                switch (totalMatch3)
                {
                    case 3: 
                        addPoints = 300;
                        break;
                    case 4: 
                        addPoints = 4000;
                        break;
                    case 5:
                        addPoints = 15000;
                        break;
                    case 6:
                        addPoints = 15000;
                        break;
                    default:
                        addPoints = 25000;
                        break;
                }


                ulong points = GameClass.Instance.GetGameManager().Points;
                points += addPoints;
                GameClass.Instance.GetGameManager().Points = points;
                
                return true;
            }
            
            return false;
        }


        /// <summary>
        /// True only when every cell has been cleared by a match at least once.
        /// </summary>
        bool IsCleared()
        {
            for (int y = 0; y < _GridSize.Y; y++)
            {
                for (int x = 0; x < _GridSize.X; x++)
                {
                    if (_Match3GridElements[y, x].IsCleared == false)
                    {
                        return false;
                    }
                }
            }

            return true; //true if none is false
        }

        
        
        

        /// <summary>
        /// Tests every adjacent swap, horizontal pairs row by row and then vertical pairs column by
        /// column, by swapping the sprites logically, running CheckForMatch3 and swapping back, so
        /// the board ends unchanged. With bJustCheck it returns true at the first swap that forms a
        /// run; otherwise it records each such swap as a Rectangle whose X,Y is the first cell and
        /// whose Width,Height fields hold the second cell's column and row, not a size. Running
        /// CheckForMatch3 resets IsMatching flags and leaves _Match3Lists from the last test.
        /// </summary>
        bool IsMatch3Possible(bool bJustCheck)
        {
            _ListPossibleMoves.Clear();
            
            Point P1 = new Point();
            Point P2 = new Point();

            //horizontal
            for (int y = 0; y < _GridSize.Y; y++)
            {
              P1.Y = P2.Y = y;

                for (int x = 0; x < _GridSize.X - 1; x++)
                {
                    P1.X = x;
                    P2.X = x + 1;

                    SwitchSprites(P1, P2, false);

                    if (CheckForMatch3())
                    {
                        if (bJustCheck)
                        {
                            // The trial swap is undone before returning, or the board would keep
                            // it.
                            SwitchSprites(P1, P2, false);
                            return true;
                        }
                        else
                        {
                            _ListPossibleMoves.Add(new Microsoft.Xna.Framework.Rectangle(P1.X, P1.Y, P2.X, P2.Y));
                        }
                    }

                    SwitchSprites(P1, P2, false);
                }
            }

            //vertical
            for (int x = 0; x < _GridSize.X; x++)
            {
                P1.X = P2.X = x;

                for (int y = 0; y < _GridSize.Y - 1; y++)
                {
                    P1.Y = y;
                    P2.Y = y + 1;

                    SwitchSprites(P1, P2, false);

                    if (CheckForMatch3())
                    {
                        if (bJustCheck)
                        {
                            SwitchSprites(P1, P2, false);
                            return true;
                        }
                        else
                        {
                            _ListPossibleMoves.Add(new Microsoft.Xna.Framework.Rectangle(P1.X, P1.Y, P2.X, P2.Y));
                        }
                    }

                    SwitchSprites(P1, P2, false);
                }
            }
            

            // In check-only mode, reaching here means no swap formed a run, and the list is empty
            // because it was cleared at the start.
            return _ListPossibleMoves.Count > 0;
        }



        /// <summary>
        /// Resets every cell's IsMatching, then rebuilds _Match3Lists by scanning each row and then
        /// each column for runs of three or more equal tile types. Null cells, present only while
        /// FillRandomly is still filling the grid, end the scan of their row or column. Returns
        /// whether any run was found.
        /// </summary>
        bool CheckForMatch3()
        {
            _Match3Lists.Clear();

            for (int y = 0; y < _GridSize.Y; y++)
            {
                for (int x = 0; x < _GridSize.X; x++)
                {
                    // Only the inner loop is left, so the remaining rows are still reset.
                    if (_Match3GridElements[y, x] == null)
                    {
                        //we cant continue from here because the sprite has been moved and is somewhat is smoothly moved to its 
                        // target-position. While this movement its pos is lower (or above) than target-pos.
                        // so we wait for new elements until sprite has reached posobile target-pos.
                        break;
                    }
                    else
                    {
                        _Match3GridElements[y, x].IsMatching = false;
                    }
                }
            }
            

            for (int y = 0; y < _GridSize.Y; y++)
            {
                CheckMatch3RowOrColumn(RowColumn.Row, y, _GridSize.X);
            }

            for (int x = 0; x < _GridSize.X; x++)
            {
                CheckMatch3RowOrColumn(RowColumn.Column, x, _GridSize.Y);
            }


            return _Match3Lists.Count > 0;
        } 

        


        /// <summary>
        /// Run-length scan of one row or one column, with Num naming which, over GridSize cells.
        /// counter is the length of the current run of equal types; when a different type appears
        /// at index i, the finished run occupied indices i-counter to i-1 and goes to
        /// CheckForMatch3Helper, which keeps it only if it has at least 3 cells. Example: types A A
        /// A B give a run of 3 flushed at i = 3, covering indices 2, 1 and 0; B is flushed at the
        /// end with a count of 1 and dropped.
        /// </summary>
        void CheckMatch3RowOrColumn(RowColumn RowOrColumn, int Num, int GridSize)
        {
            int counter = 1; //at least 1
            Match3GridElement last;
            var Row = 0;
            var Column = 0;

            if (RowOrColumn == RowColumn.Row)
                Row = Num;
            else
                Column = Num;
            
            last = _Match3GridElements[Row, Column];
     
            if (last == null)
            {
                //we cant continue from here because the sprite has been moved and is somewhat is smoothly moved to its 
                // target-position. While this movement its pos is lower (or above) than target-pos.
                // so we wait for new elements until sprite has reached posobile target-pos.
                return;
            }

            int type = last.Sprite.Type;
            int i = 1;
            
            for (; i < GridSize; i++)
            {
                if (RowOrColumn == RowColumn.Row)
                {
                    Row = Num;
                    Column = i;
                }
                else
                {
                    Column = Num;
                    Row = i;
                }

                Match3GridElement current = _Match3GridElements[Row, Column];
                
                if (current == null)
                {
                    break;
                }

                if (type == current.Sprite.Type)
                {
                    counter++;
                }
                else
                {
                    CheckForMatch3Helper(counter, RowOrColumn, Row, Column, i);
                    type = current.Sprite.Type;
                    counter = 1;
                }
            }
            // Flushes the final run; i is GridSize here, or the index of the first null cell if
            // the scan stopped early, so the run still ends at i-1.
            CheckForMatch3Helper(counter, RowOrColumn, Row, Column, i);
        }


        /// <summary>
        /// Keeps a run of Count cells ending just before CurrentElement as a new list in
        /// _Match3Lists. Row is the fixed row for a row scan and Column the fixed column for a
        /// column scan, and the other coordinate is ignored. Cells are added from the run's last
        /// cell back to its first.
        /// </summary>
        void CheckForMatch3Helper(int Count, RowColumn RowOrColumn, int Row, int Column, int CurrentElement)
        {
            if (Count >= 3)
            {
                List<Match3GridElement> matchingElements = new List<Match3GridElement>();
                for (int j = 0; j < Count; j++)
                {
                    Match3GridElement element;
                    if (RowOrColumn == RowColumn.Row)
                    {
                        element = _Match3GridElements[Row, CurrentElement - 1 - j];
                    }
                    else
                    {
                        element = _Match3GridElements[CurrentElement - 1 - j, Column];
                    }
                    matchingElements.Add(element);
                }

                _Match3Lists.Add(matchingElements);
            }
        }


        /// <summary>
        /// Marks each cell of the stored runs as cleared, triggering the debris effect at the
        /// cell's background position, requesting the explosion sound and adding 1000 points. The
        /// IsCleared test means a cell found in two runs, or cleared by an earlier match, gives no
        /// further points or effect.
        /// </summary>
        void ClearElements()
        {
             for (int i = 0; i < _Match3Lists.Count; i++)            
            {
                for (int j = 0; j < _Match3Lists[i].Count; j++)            
                {
                    if(_Match3Lists[i][j].IsCleared == false)
                    {
                        _ParticleEffectExplosion.Trigger(_Match3Lists[i][j].Background.CurrentPosition);
                        _Match3Lists[i][j].IsCleared = true;
                        _bPlayExplosionSound = true;
                        GameClass.Instance.GetGameManager().Points += 1000;
                    }
                }
            }
        }



        /// <summary>
        /// For each column, takes the sprites out of matching cells, lets the sprites above them
        /// fall into the gaps and reuses the taken sprites as new tiles entering from above the
        /// window, then gives them random types. Only start and target positions are set here, and
        /// the sprites animate in later Updates. Update reaches this only after every sprite had
        /// come to rest, so CurrentPosition is each sprite's cell position. The cells' IsMatching
        /// flags stay set until the next CheckForMatch3.
        /// </summary>
        void RepositionMatchingSprites()
        {
            // Height of one on-screen cell in pixels, read from a tile that OnScreenSizeChanged
            // has sized.
            var currentPosY = _Match3GridElements[0, 0].Sprite.Size.Y;
            List<Match3Sprite> willBeRandom = new List<Match3Sprite>();

            for (int x = 0; x < _GridSize.X; x++)
            {
                int matchCountColumn = 0;

                int y = 0;

                for (y = 0; y < _GridSize.Y; y++)
                {
                    if (_Match3GridElements[y, x].IsMatching == true)
                    {
                        willBeRandom.Add(_Match3GridElements[y, x].Sprite);
                        matchCountColumn++;
                    }
                }

                // aboveTop counts the matches handled so far from the bottom and sets how far
                // above the window each taken sprite restarts; remainingMatchCount hands out the
                // top rows 0 to matchCount-1 as landing places, bottom-most taken sprite first.
                // lowestMatchingRow stays 0 when the column has no match or its lowest match is
                // row 0, and either way nothing above needs to fall.
                var aboveTop = 0;
                var lowestMatchingRow = 0;
                var remainingMatchCount = matchCountColumn;

                for (y = _GridSize.Y-1; y >= 0; y--)
                {
                    if (_Match3GridElements[y, x].IsMatching == true)
                    {
                        var sprite = _Match3GridElements[y, x].Sprite;
                        aboveTop++;
                        
                        if (lowestMatchingRow == 0)
                        {
                            lowestMatchingRow = y;
                        }

                        // The start y is absolute, not offset by the board's top, so new tiles
                        // begin above the window edge, stacked in the order they will land.
                        // Example for a 5-row column matching at rows 2 and 3: row 3's sprite
                        // starts at -h and lands in row 1, and row 2's starts at -2h and lands in
                        // row 0.
                        sprite.CurrentPosition = new Vector2(sprite.CurrentPosition.X, (-aboveTop * currentPosY));
                        var newTargetPosition = new Vector2(sprite.CurrentPosition.X, (--remainingMatchCount * currentPosY) + _TopLeftSpritePos.Y);
                        sprite.TargetPosition = newTargetPosition;
                    }
                }
               
                // Each remaining sprite above the lowest match drops by the number of matched
                // cells between it and that row. In the example, rows 0 and 1 both have two
                // matches below and land in rows 2 and 3, while row 4, below every match, keeps
                // its place.
                for (var i = 0; i < lowestMatchingRow; i++)
                {
                    if (_Match3GridElements[i, x].IsMatching == false)
                    {
                        var count = 0;
                        for (var j = i; j <= lowestMatchingRow; j++)
                        {
                            if (_Match3GridElements[j, x].IsMatching == true)
                            {
                                count++;
                            }
                        }

                        var sprite = _Match3GridElements[i, x].Sprite;
                        var newTargetPosition = new Vector2(sprite.CurrentPosition.X, (sprite.CurrentPosition.Y + count*currentPosY));
                        sprite.TargetPosition = newTargetPosition;
                    }
                }

                // The column is copied first because cells are overwritten while placing. Each
                // sprite goes into the cell of its target row; sprites that did not move must
                // still have a TargetPosition equal to their cell's position. The targets cover
                // each row exactly once, so the column ends with one sprite per cell.
                Match3Sprite[] sprites = new Match3Sprite[_GridSize.Y];
                for (int i = 0; i < _GridSize.Y; i++)
                {
                    sprites[i] = _Match3GridElements[i, x].Sprite;
                }

                for (int i = 0; i < _GridSize.Y; i++)
                {
                    var place = (int)((sprites[i].TargetPosition.Y - _TopLeftSpritePos.Y) / currentPosY);
                    _Match3GridElements[place, x].Sprite = sprites[i];
                }
            }


            for (var i = 0; i < willBeRandom.Count; i++)
            {
                // White tint removes the match colour and the alpha faded during the wait before
                // the sprite returns as a new random tile.
                willBeRandom[i].TintColor = Microsoft.Xna.Framework.Color.White;
                SetRandomSprite(willBeRandom[i]);
            }


            _RepositionMatchingSprites = false;
        }



        /// <summary>
        /// Works out the neighbouring cell for a direction input, leaving NewPos equal to
        /// CurrentPos and returning false at the board edge. Only one direction is considered, in
        /// the order Right, Down, Left, Up, so with Right set at the right edge the result is false
        /// even when Down is also set.
        /// </summary>
        bool IsMovePossible(InputManager.Input input, Microsoft.Xna.Framework.Point CurrentPos, ref Microsoft.Xna.Framework.Point NewPos)
        {
            NewPos = CurrentPos;
            
            if ((input & InputManager.Input.Right) == InputManager.Input.Right)
            {
                if (CurrentPos.X < _GridSize.X - 1)
                {
                    NewPos.X += 1;
                    return true;
                }
            }
            else
            {
                if ((input & InputManager.Input.Down) == InputManager.Input.Down)
                {
                    if (CurrentPos.Y < _GridSize.Y - 1)
                    {
                        NewPos.Y += 1;
                        return true;
                    }
                }
                else
                {
                    if ((input & InputManager.Input.Left) == InputManager.Input.Left)
                    {
                        if (CurrentPos.X > 0)
                        {
                            NewPos.X -= 1;
                            return true;
                        }
                    }
                    else
                    {
                        if ((input & InputManager.Input.Up) == InputManager.Input.Up)
                        {
                            if (CurrentPos.Y > 0)
                            {
                                NewPos.Y -= 1;
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }


        /// <summary>
        /// Handler that UpdateCursor subscribes to the cursor's TargetReachedEvent after it carried
        /// a selected tile. It deselects, unsubscribes so it runs once per swap, and checks the
        /// board: without a run the two tiles slide back and the wrong-swap sound plays, leaving
        /// the cursor on the new cell; with a run, clearing _Match3Handled lets Update score it
        /// once every sprite has landed.
        /// </summary>
        public void ToggleCursorSelectionEvent(object Sender, EventArgs args)
        {
            ToggleCursorSelection();
            _Match3Cursor.TargetReachedEvent -= new EventHandler(ToggleCursorSelectionEvent);
            
            if (CheckForMatch3() == false)
            {
                SwitchSprites(_CurrentCursorPosOnGrid, _OldCursorPosOnGrid, true);
                _bPlayWrongSwitchSound = true;
            }
            else
            {
                _Match3Handled = false;
            }
        }

        
        /// <summary>
        /// Selection is held both in the cursor tint and in _bIsASpriteCurrentlySelected; the tint
        /// comparison decides the direction of the toggle, so any tint other than the normal one
        /// counts as selected and is turned back to normal.
        /// </summary>
        public void ToggleCursorSelection()
        {
            if (_Match3Cursor.TintColor == _NormalCursorColor)
            {
                _Match3Cursor.TintColor = Color.OrangeRed;
                _bIsASpriteCurrentlySelected = true;
                _bPlayCursorSelectedSound = true;
            }
            else
            {
                _Match3Cursor.TintColor = _NormalCursorColor;
                _bIsASpriteCurrentlySelected = false;
                _bPlayCursorSelectedSound = true;
            }
           
        }


        /// <summary>
        /// Scheduler callback that darkens the shared fade colour by 5 per channel every
        /// _FadeTimeStep milliseconds until alpha is no longer above 5, then sets Done. From opaque
        /// white that is 50 steps, 255 down to 5, about 1.5 seconds at 30 ms, and since 255 is a
        /// multiple of 5 the bytes never wrap.
        /// </summary>
        public void FadeOutSprites(object o)
        {
            _FadeColorSprites.A -= 5;
            _FadeColorSprites.R -= 5;
            _FadeColorSprites.G -= 5;
            _FadeColorSprites.B -= 5;
            if (_FadeColorSprites.A > 5)
            {
                Scheduler.Instance.Schedule(_FadeTimeStep, FadeOutSprites, null);    
            }
            else
            {
                _bDone = true;
            }
        }



     


        /// <summary>
        /// Per-frame driver. During the post-match wait only the matched tiles fade. Otherwise a
        /// pending drop is performed, or sprites and cursor are animated and, once all have
        /// stopped, a pending swap or drop is scored, or input is read if nothing is pending.
        /// </summary>
        public void Update(GameTime gameTime)
        {
            if (_waitTimeMillis > 0)
            {
                _waitTimeMillis -= (int)gameTime.ElapsedGameTime.TotalMilliseconds;
                if (_waitTimeMillis <= 0)
                {
                    _waitTimeMillis = 0;
                }
                
                for (int y = 0; y < _GridSize.Y; y++)
                { 
                  for (int x = 0; x < _GridSize.X; x++)
                  {
                      // fade sprites
                      if (_Match3GridElements[y, x].IsMatching == true)
                      {
                          Color color = _Match3GridElements[y, x].Sprite.TintColor;
                          // Alpha step is proportional to frame time and rounded: about 3 at 16.7
                          // ms per frame, so over the 1000 ms wait alpha drops by roughly 180 from
                          // 255.
                          byte step = (byte)((float)gameTime.ElapsedGameTime.TotalMilliseconds / 5f + 0.5f);
                          // Compared as int, so a step larger than the remaining alpha clamps to 0
                          // instead of wrapping the byte.
                          if (color.A - step < 0)
                          {
                              color.A = 0;
                          }
                          else
                          {
                              color.A -= step;
                          }
                          _Match3GridElements[y, x].Sprite.TintColor = color;
                      }
                  }
                }

            }
            else
            {
               
                // Runs once, on the first frame after the wait ends. Clearing _Match3Handled makes
                // the board be rescored after the new tiles land, so cascading runs are found.
                // ClearElements still sees the runs stored by the HandleMatch3 call that started
                // the wait, because nothing rebuilds _Match3Lists in between.
                if (_RepositionMatchingSprites == true)
                {
                    RepositionMatchingSprites();
                    _Match3Handled = false;
                    ClearElements();
                    // check if all blocs are cleared
                    if (IsCleared())
                        _bCleared = true;
                }
                else
                {
                    for (int y = 0; y < _GridSize.Y; y++)
                    {
                        for (int x = 0; x < _GridSize.X; x++)
                        {
                            _Match3GridElements[y, x].Sprite.Update(gameTime);
                        }
                    }

                    _Match3Cursor.Update(gameTime);

                    // Scoring and input wait until every sprite and the cursor stand still, so a
                    // swap cannot start while tiles are moving.
                    if (AllTargetsReached())
                    {
                        if (_Match3Handled == false)
                        {
                            if (HandleMatch3())
                            {
                                _RepositionMatchingSprites = true;
                                _waitTimeMillis = 1000;
                            }
                            else
                            {
                                // Reached only when the last scoring found no run; _Match3Handled
                                // is set just below, so the fade is scheduled once, and input is
                                // already off because the ClearElements call that cleared the last
                                // cell also set _bCleared.
                                if (IsCleared())
                                {
                                    Scheduler.Instance.Schedule(20, FadeOutSprites, null);
                                }
                                else
                                // no further possible moves on grid
                                if (!IsMatch3Possible(true))
                                {
                                    _bNoMatch3Possible = true;
                                }
                            }
                            _Match3Handled = true;
                        }
                        else
                        {
                            // Input is read only when the last swap or drop has been scored and
                            // the board is still playable.
                            if (_bNoMatch3Possible == false && !_bCleared && _bInputEnabled)
                            {
                                UpdateCursor();
                            }
                        }
                    }
                }
            }

            // Particles update in every state, including the wait.
            float seconds = (float)gameTime.ElapsedGameTime.TotalSeconds;
            _ParticleEffectExplosion.Update(seconds);

            // Each requested sound plays at most once per frame, however often it was requested,
            // and its flag is then reset.
            if (_bPlayMoveSound)
            {
                _SoundEffectMove.Play();
                _bPlayMoveSound = false;
            }

            if (_bPlaySwitchSound)
            {
                _SoundEffectSwitch.Play();
                _bPlaySwitchSound = false;
            }

            if (_bPlayWrongSwitchSound)
            {
                _SoundEffectWrongSwitch.Play();
                _bPlayWrongSwitchSound = false;
            }

            if (_bPlayCursorSelectedSound)
            {
                _SoundEffectSelect.Play();
                _bPlayCursorSelectedSound = false;
            }

            if (_bPlayBellSound)
            {
                _SoundEffectBell.Play();
                _bPlayBellSound = false;
            }

            if (_bPlayExplosionSound)
            {
                _SoundEffectExplosionSmall.Play();
                _bPlayExplosionSound = false;
            }

        }

        /// <summary>
        /// Select toggles selection only on the frame it is first pressed, not while held, and
        /// while it is held directions are ignored. Otherwise a direction moves the cursor one
        /// cell; if a tile is selected it is swapped with that neighbour and the run check waits
        /// for ToggleCursorSelectionEvent, raised when the cursor arrives. As this runs only while
        /// everything is at rest, a held direction repeats one cell per arrival.
        /// </summary>
        void UpdateCursor()
        {
            InputManager input = InputManager.Instance;
            
            //if input is set, handle it:
            if (input.IsSet(InputManager.Input.Select))
            {
                if (input.WasSet(InputManager.Input.Select) == false)
                {
                    ToggleCursorSelection();
                }
            }
            else
            {
                Microsoft.Xna.Framework.Point NewPos = new Microsoft.Xna.Framework.Point();
                if (IsMovePossible(input.CurrentInput, _CurrentCursorPosOnGrid, ref NewPos))
                {
                    //1) Move selected sprite to new pos
                    if (_bIsASpriteCurrentlySelected)
                    {
                        // Remembered so the swap can be undone if it forms no run.
                        _OldCursorPosOnGrid = _CurrentCursorPosOnGrid;
                        SwitchSprites(_CurrentCursorPosOnGrid, NewPos, true);
                        //when sprite has reached new Pos, see _Match3Cursor.TargetReachedEvent, event handler
                        _Match3Cursor.TargetReachedEvent += new EventHandler(ToggleCursorSelectionEvent);
                        _bPlaySwitchSound = true;
                    }
                    else
                    {
                        _bPlayMoveSound = true;
                    }

                    //2) move cursor
                    _CurrentCursorPosOnGrid = NewPos;
                    // The cursor steps by its own size, which OnScreenSizeChanged set to the cell
                    // size.
                    _Match3Cursor.TargetPosition = new Microsoft.Xna.Framework.Vector2(NewPos.X * _Match3Cursor.Size.X + _TopLeftSpritePos.X, NewPos.Y * _Match3Cursor.Size.Y + _TopLeftSpritePos.Y);
                }
            }
        }


        /// <summary>
        /// True only when the cursor and every tile sprite report their targets reached; Update
        /// uses it to hold back scoring and input.
        /// </summary>
        public bool AllTargetsReached()
        {
            if (_Match3Cursor.TargetReached() == false)
                return false;

            for (int y = 0; y < _GridSize.Y; y++)
            {
                for (int x = 0; x < _GridSize.X; x++)
                {
                    if (_Match3GridElements[y, x].Sprite.TargetReached() == false)
                        return false;
                }
            }

            return true;
        }


        /// <summary>
        /// Draws the icicles first so tiles and cursor cover them. Once a fade has begun, every
        /// tile and the cursor take the fade colour in place of their own tints. The batch must be
        /// open on entry; it is ended so the shared particle renderer can draw the debris, then
        /// reopened with Begin's default settings for the caller.
        /// </summary>
        public void Draw(SpriteBatch spriteBatch)
        {
            DrawIceicles(spriteBatch);
            
            for (int y = 0; y < _GridSize.Y; y++)
            {
                for (int x = 0; x < _GridSize.X; x++)
                {
                    if (_FadeColorSprites.A != 255)
                    {
                        _Match3GridElements[y, x].Sprite.TintColor = _FadeColorSprites;
                    }
                    _Match3GridElements[y, x].Draw(spriteBatch);
                }
            }

            if (_FadeColorSprites.A != 255)
            {
                _Match3Cursor.TintColor = _FadeColorSprites;
            }
            _Match3Cursor.Draw(spriteBatch);


            spriteBatch.End();

            ProjectMercury.Renderers.Renderer renderer = GameClass.Instance.GetGameManager().GetParticleRenderer();
            renderer.RenderEffect(_ParticleEffectExplosion);
            spriteBatch.Begin();
        }


        /// <summary>
        /// Draws a half-cell-deep strip of icicles along each edge of the board, one per edge cell,
        /// skipping any whose adjacent edge cell has been cleared. _IceicleSequence picks the
        /// texture per position, and each edge applies its own flips to that choice.
        /// </summary>
        void DrawIceicles(SpriteBatch spriteBatch)
        {
            // icicles down
            Rectangle destRect = new Rectangle();
            destRect.Width = _CurrentSpriteSize.X;
            destRect.Height = _CurrentSpriteSize.Y / 2;
            destRect.X = (int)_TopLeftSpritePos.X;
            destRect.Y = (int)_TopLeftSpritePos.Y + _CurrentSpriteSize.Y * _GridSize.Y;
            Texture2D texture = null;
            SpriteEffects effects = SpriteEffects.None;
            Vector2 origin = new Vector2(0, 0);
            float rotation = 0;
            
            for (int i = 0; i < _GridSize.X; i++)
            {
                if (_Match3GridElements[_GridSize.Y - 1, i].IsCleared == false)
                {
                    IceicleTypes type = _IceicleSequence[i];
                    switch (type)
                    {
                        case IceicleTypes.One:
                            texture = _TextureIcicle_01;
                            effects = SpriteEffects.None;
                            break;

                        case IceicleTypes.Two:
                            texture = _TextureIcicle_02;
                            effects = SpriteEffects.FlipHorizontally;
                            break;

                        case IceicleTypes.OneMirrowed:
                            texture = _TextureIcicle_01;
                            effects = SpriteEffects.FlipHorizontally;
                            break;

                        case IceicleTypes.TwoMirrowed:
                            texture = _TextureIcicle_02;
                            effects = SpriteEffects.None;
                            break;
                    }


                    spriteBatch.Draw(texture, destRect, null, Color.White, rotation, origin, effects, 0);
                }

                destRect.X += _CurrentSpriteSize.X;
            }

            // icicles up
            destRect.X = (int)_TopLeftSpritePos.X;
            // Half a cell above the first row, so the strip ends at the board's top edge.
            destRect.Y = (int)_TopLeftSpritePos.Y - _CurrentSpriteSize.Y / 2;

            for (int i = 0; i < _GridSize.X; i++)
            {
                if (_Match3GridElements[0, i].IsCleared == false)
                {
                    IceicleTypes type = _IceicleSequence[i];
                    switch (type)
                    {
                        case IceicleTypes.One:
                            texture = _TextureIcicle_01;
                            effects = SpriteEffects.FlipVertically;
                            break;

                        case IceicleTypes.Two:
                            texture = _TextureIcicle_02;
                            effects = SpriteEffects.FlipVertically | SpriteEffects.FlipHorizontally;
                            break;

                        case IceicleTypes.OneMirrowed:
                            texture = _TextureIcicle_01;
                            effects = SpriteEffects.FlipVertically | SpriteEffects.FlipHorizontally;
                            break;

                        case IceicleTypes.TwoMirrowed:
                            texture = _TextureIcicle_02;
                            effects = SpriteEffects.FlipVertically;
                            break;
                    }
                    spriteBatch.Draw(texture, destRect, null, Color.White, rotation, origin, effects, 0);
                }

                destRect.X += _CurrentSpriteSize.X;
            }

            // icicle left
            destRect.X = (int)_TopLeftSpritePos.X;
            destRect.Y = (int)_TopLeftSpritePos.Y;
            // A quarter turn about the rectangle's top-left corner turns the cell-wide,
            // half-cell-tall rectangle into a half-cell-wide strip running down one cell to the
            // left of X. With 64-pixel cells, X at the board's left edge covers the 32 pixels just
            // left of the board.
            rotation = (float)Math.PI / 2;

            for (int i = 0; i < _GridSize.Y; i++)
            {
                if (_Match3GridElements[i, 0].IsCleared == false)
                {
                    IceicleTypes type = _IceicleSequence[i];
                    switch (type)
                    {
                        case IceicleTypes.One:
                            texture = _TextureIcicle_01;
                            effects = SpriteEffects.None;
                            break;

                        case IceicleTypes.Two:
                            texture = _TextureIcicle_02;
                            effects = SpriteEffects.FlipHorizontally;
                            break;

                        case IceicleTypes.OneMirrowed:
                            texture = _TextureIcicle_01;
                            effects = SpriteEffects.FlipHorizontally;
                            break;

                        case IceicleTypes.TwoMirrowed:
                            texture = _TextureIcicle_02;
                            effects = SpriteEffects.None;
                            break;
                    }
                    spriteBatch.Draw(texture, destRect, null, Color.White, rotation, origin, effects, 0);
                }
                destRect.Y += _CurrentSpriteSize.Y;
            }

            // icicle right
            destRect.X = (int)_TopLeftSpritePos.X + _GridSize.X * _CurrentSpriteSize.X  + _CurrentSpriteSize.X / 2;
            // The X set just above adds an extra half cell because the rotated strip extends to
            // the left of X, so it covers the half cell just right of the board.
            destRect.Y = (int)_TopLeftSpritePos.Y;
            rotation = (float)Math.PI / 2;

            for (int i = 0; i < _GridSize.Y; i++)
            {
                if (_Match3GridElements[i, _GridSize.X - 1].IsCleared == false)
                {
                    IceicleTypes type = _IceicleSequence[i];
                    switch (type)
                    {
                        case IceicleTypes.One:
                            texture = _TextureIcicle_01;
                            effects = SpriteEffects.FlipVertically;
                            break;

                        case IceicleTypes.Two:
                            texture = _TextureIcicle_02;
                            effects = SpriteEffects.FlipVertically | SpriteEffects.FlipHorizontally;
                            break;

                        case IceicleTypes.OneMirrowed:
                            texture = _TextureIcicle_01;
                            effects = SpriteEffects.FlipVertically | SpriteEffects.FlipHorizontally;
                            break;

                        case IceicleTypes.TwoMirrowed:
                            texture = _TextureIcicle_02;
                            effects = SpriteEffects.FlipVertically;
                            break;
                    }
                    spriteBatch.Draw(texture, destRect, null, Color.White, rotation, origin, effects, 0);
                }
                destRect.Y += _CurrentSpriteSize.Y;
            }
        }


        /// <summary>
        /// Gates only cursor input; animation, scoring and drops continue while it is false.
        /// </summary>
        public bool InputEnabled
        {
            get { return _bInputEnabled; }
            set { _bInputEnabled = value; }
        }


        public Vector2 TopLeftSpritePos
        {
            get { return _TopLeftSpritePos; }
        }


        public Point CurrentSpriteSize
        {
            get { return _CurrentSpriteSize; }
        }


        public Microsoft.Xna.Framework.Point GridSize
        {
            get { return _GridSize; }
        }


        /// <summary>
        /// Returns the live list rather than a copy; it holds the swaps recorded by the last
        /// IsMatch3Possible call in recording mode and is emptied by every call to it.
        /// </summary>
        public List<Microsoft.Xna.Framework.Rectangle> GetPossibleMoves()
        {
            return _ListPossibleMoves;
        }


        public bool NoMatch3Possible
        {
            get { return _bNoMatch3Possible; }
        }
        public bool Cleared
        {
            get { return _bCleared; }
        }


        public bool Done
        {
            get { return _bDone; }
        }
    }
}
