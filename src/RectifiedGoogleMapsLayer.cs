/*
 * Draws background map tiles supplied by a TiledTerrace, either synchronously inside DrawCore or,
 * when UseTheadForDrawing is set, by starting a background fetch that fills _currentTileInfoList
 * while the tiles from the previous view, kept in _oldTileInfoList, are drawn as a placeholder.
 * The terrace's tile-ready event drives repaints through OnOverlayTileReady, throttled by the
 * DrawingSession's MinTimeSpan until the fetch reports completion. On each threaded draw a
 * DrawingSession snapshot of the canvas decides whether the running fetch still fits the view.
 * Changing projection or map type forces a mismatch, so the next draw cancels and restarts. Both
 * tile lists are locked on the list objects when read or rebuilt here.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using ThinkGeo.MapSuite.Core;
using MapProjection = LANNOLOR.Projections.MapProjection;
using LANNOLOR.UI.GoogleMap.TiledTerrace;

namespace LANNOLOR.UI.GoogleMap.MapSuite
{
    public class RectifiedGoogleMapsLayer : Layer
    {
        #region Fields

        /// <summary>
        /// Replaced as a whole by CreateTerrace whenever the projection changes.
        /// </summary>
        private TiledTerrace.TiledTerrace _rectifiedTerrace;
        /// <summary>
        /// Null until the first threaded draw, then holds the canvas snapshot for the fetch
        /// currently running.
        /// </summary>
        private DrawingSession _drawingSession;
        /// <summary>
        /// The list object passed to GetTiles_UsingTask, filled by the current fetch; it is copied
        /// under its lock before drawing.
        /// </summary>
        public List<Tile> _currentTileInfoList;
        /// <summary>
        /// Tiles from the previous view, drawn beneath the current ones until a completed fetch
        /// clears this list.
        /// </summary>
        public List<Tile> _oldTileInfoList;
        private readonly String _productId;
        private readonly String _repositoryRoot;

        /// <summary>
        /// Use a thread for in background caching air photo tiles
        /// </summary>
        public Boolean UseTheadForDrawing;

        #endregion

        #region Constructor

        public RectifiedGoogleMapsLayer(String repositoryRoot, String projection, String productId)
        {
            _currentTileInfoList = new List<Tile>();
            _oldTileInfoList = new List<Tile>();
            _repositoryRoot = repositoryRoot;
            _productId = productId;
            // CreateTerrace reads _repositoryRoot and _productId, so they must be assigned before
            // this call.
            CreateTerrace(projection);
            UseTheadForDrawing = false;
        }

        #endregion

        protected void CreateTerrace(String projection)
        {
            // Unhooks the old terrace so that a replaced terrace no longer calls into this layer.
            if (_rectifiedTerrace != null)
            {
                _rectifiedTerrace.OnTerraceTileReady -= _rectifiedTerrace_OnTerraceTileReady;
            }
            TileFactoryBase tileFactory; 
            // When the requested projection matches Google's, tiles come straight from a
            // GoogleMapTileFactory. Otherwise a RectifiedGoogleMapTileFactory is used; its
            // GoogleTerrace holds a GoogleMapTileFactory, which the property accessors below
            // depend on.
            if (MapProjection.AreIdentical(projection, MapProjection.GoogleMapProjectionString))
            {
                tileFactory = new GoogleMapTileFactory(_productId);
            }
            else
            {
                tileFactory = new RectifiedGoogleMapTileFactory(projection, _repositoryRoot, _productId);
            }       
            _rectifiedTerrace = new TiledTerrace.TiledTerrace(_repositoryRoot, tileFactory);
            _rectifiedTerrace.OnTerraceTileReady += _rectifiedTerrace_OnTerraceTileReady;
        }

        #region Events
        public event TiledTerrace.TiledTerrace.OnTerraceTileReadyHandler OnTerraceTileReady;

        public event OnOverlayTileReadyHandler OnOverlayTileReady;
        public delegate void OnOverlayTileReadyHandler();

        #endregion

        /// <summary>
        /// When complete is true, the current tiles cover the view, so the placeholder tiles are
        /// dropped and a repaint is requested. On partial progress a repaint happens at most once
        /// per MinTimeSpan. For example, with LastRefresh at 10:00:00.0, a tile at 10:00:01.5 gives
        /// a span of 1.5 s, which is under 2 s, so no repaint; a tile at 10:00:02.1 repaints and
        /// resets LastRefresh.
        /// </summary>
        private void _rectifiedTerrace_OnTerraceTileReady(Boolean complete)
        {
            if (complete)
            {
                lock (_oldTileInfoList)
                {
                    _oldTileInfoList.Clear();   
                }
                if (OnOverlayTileReady != null)
                {
                    OnOverlayTileReady();
                }
            }
            else
            {
                DateTime now = DateTime.Now;
                TimeSpan span = now - _drawingSession.LastRefresh;
                if (span >= _drawingSession.MinTimeSpan)
                {
                    if (OnOverlayTileReady != null)
                    {
                        OnOverlayTileReady();
                    }
                    _drawingSession.LastRefresh = DateTime.Now;
                }
            }            
        }

        /// <summary>
        /// ProjectionRefSys for all maps
        /// </summary>
        public String ProjectionString
        {
            get
            {
                return _rectifiedTerrace.TileFactory.ProjectionString;
            }
            set
            {
                // The new factory is built only from the projection, the repository root and the
                // product id.
                CreateTerrace(value);
                // Force complete re-drawing of map
                if (_drawingSession != null)
                {
                    _drawingSession.ForceDifferentCanvas();
                }
            }
        }

        /// <summary>
        /// Short name of the map projection
        /// </summary>
        public String ShortProjectionNameString
        {
            get
            {
                return _rectifiedTerrace.TileFactory.GetShortProjName();
            }
        }

        /// <summary>
        /// Timeout (in seconds) for internet reply
        /// </summary>
        public Int32 TimeoutInSeconds
        {
            get
            {
                // The timeout lives on a GoogleMapTileFactory: either the terrace's own factory or
                // the one inside the rectified factory's GoogleTerrace. The setter resolves the
                // factory the same way.
                if (_rectifiedTerrace.TileFactory is GoogleMapTileFactory)
                {
                    return (_rectifiedTerrace.TileFactory as GoogleMapTileFactory).TimeoutInSeconds;
                }
                else
                {
                    RectifiedGoogleMapTileFactory factory = _rectifiedTerrace.TileFactory as RectifiedGoogleMapTileFactory;
                    TiledTerrace.TiledTerrace cachedGoogleTerrace = factory.GoogleTerrace;
                    GoogleMapTileFactory googleFactory = cachedGoogleTerrace.TileFactory as GoogleMapTileFactory;
                    return googleFactory.TimeoutInSeconds;
                }
            }
            set
            {
                if (_rectifiedTerrace.TileFactory is GoogleMapTileFactory)
                {
                    (_rectifiedTerrace.TileFactory as GoogleMapTileFactory).TimeoutInSeconds = value;
                }
                else
                {
                    RectifiedGoogleMapTileFactory factory = _rectifiedTerrace.TileFactory as RectifiedGoogleMapTileFactory;
                    TiledTerrace.TiledTerrace cachedGoogleTerrace = factory.GoogleTerrace;
                    GoogleMapTileFactory googleFactory = cachedGoogleTerrace.TileFactory as GoogleMapTileFactory;
                    googleFactory.TimeoutInSeconds = value;
                }
            }
        }

        public void RemoveRepositoryFilesNotAccessedRecently(TimeSpan maxSpanNotAccessed)
        {
            _rectifiedTerrace.RemoveRepositoryFilesNotAccessedRecently(maxSpanNotAccessed);
        }

        /// <summary>
        /// Turns the canvas extent into a TerRect from its lower-left and upper-right corners, and
        /// the canvas pixel size into a Display, then draws either through the threaded session
        /// logic or synchronously.
        /// </summary>
        protected override void DrawCore(GeoCanvas canvas, Collection<SimpleCandidate> labelsInAllLayers)
        {
            RectangleShape rect = canvas.CurrentWorldExtent;

            Double left = rect.LowerLeftPoint.X;
            Double right = rect.LowerRightPoint.X;
            Double lower = rect.LowerRightPoint.Y;
            Double upper = rect.UpperLeftPoint.Y;
            TerRect terRect = new TerRect(new TerPoint(left, lower), new TerPoint(right, upper));
            // Convert.ToInt32 rounds to the nearest integer, so a width of 800.4 becomes 800.
            Int32 width = Convert.ToInt32(canvas.Width);
            Int32 height = Convert.ToInt32(canvas.Height);
            Display display = new Display(width, height);

            if (UseTheadForDrawing)
            {
                // On the first threaded draw a fetch is started and a session is created for this
                // canvas. Because that session matches the canvas, the identical branch below also
                // runs in the same call.
                if (_drawingSession == null)
                {
                    CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
                    CancellationToken token = cancellationTokenSource.Token;
                    _drawingSession = new DrawingSession(canvas, cancellationTokenSource);
                    TiledTerrace.TiledTerrace.GetTiles_UsingTask(token, _rectifiedTerrace, terRect, display, _currentTileInfoList);
                    lock (_oldTileInfoList)
                    {
                        DrawTiles(canvas, _oldTileInfoList);                        
                    }
                }

                // The view is unchanged, so the placeholder tiles are drawn first and the current
                // tiles on top. The current tiles are copied under the lock so that tiles the
                // fetch adds later do not change the list being drawn.
                if (_drawingSession.IsCanvasIdentical(canvas))
                {
                    lock (_oldTileInfoList)
                    {
                        DrawTiles(canvas, _oldTileInfoList);
                    }

                    List<Tile> drawList = new List<Tile>(_currentTileInfoList.Count);                    
                    lock(_currentTileInfoList)
                    {
                        foreach (Tile tile in _currentTileInfoList)
                        {
                            drawList.Add(tile);
                        }
                    }
                    DrawTiles(canvas, drawList);
                }
                else
                {
                    // Cancel previously initiated retrieving of tiles
                    _drawingSession.CancellationTokenSource.Cancel();

                    // The view has changed. Tiles fetched so far become the placeholder set and
                    // are drawn at once, and the current list is emptied for the new fetch. The
                    // locks are nested with _oldTileInfoList first.
                    lock (_oldTileInfoList)
                    {
                        lock(_currentTileInfoList)
                        {
                            // Swap tile lists
                            _oldTileInfoList.Clear();
                            foreach (Tile tile in _currentTileInfoList)
                            {
                                _oldTileInfoList.Add(tile);
                            }
                            _currentTileInfoList.Clear();
                            DrawTiles(canvas, _oldTileInfoList);
                        }
                    }

                    // Initiate new retrieving of tiles
                    CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
                    CancellationToken token = cancellationTokenSource.Token;
                    // The new fetch fills the same list object that was just emptied.
                    TiledTerrace.TiledTerrace.GetTiles_UsingTask(token, _rectifiedTerrace, terRect, display, _currentTileInfoList);
                    _drawingSession = new DrawingSession(canvas, cancellationTokenSource);
                    // Starting the throttle clock now means the new fetch's first partial repaint
                    // comes at least MinTimeSpan after the placeholder tiles were drawn above.
                    _drawingSession.LastRefresh = DateTime.Now;
                }
            }
            else
            {
                // Synchronous path: no session or tile lists are involved, and the terrace returns
                // the tiles for the view directly.
                List<Tile> tiles = _rectifiedTerrace.GetTiles(terRect, display);
                DrawTiles(canvas, tiles);
            }
        }

        protected void DrawTiles(GeoCanvas canvas, List<Tile> tiles)
        {
            foreach (Tile tile in tiles)
            {
                DrawTile(canvas, tile);                
            }
        }

        protected void DrawTile(GeoCanvas canvas, Tile tile)
        {
            // The tile bitmap is re-encoded as PNG into memory, and the position is reset to 0 so
            // GeoImage reads from the start of the stream.
            MemoryStream memoryStream = new MemoryStream();
            tile.Image.Save(memoryStream, ImageFormat.Png);
            memoryStream.Position = 0;

            GeoImage geoImage = new GeoImage(memoryStream);

            // The tile's centre and bounds come from the terrace in world coordinates and are
            // projected to screen pixels below.
            TerPoint center = _rectifiedTerrace.GetTileCenter(tile);
            TerRect rect = _rectifiedTerrace.GetTileRect(tile);

            // Compute the extent of the rectangle enclosing the tile in ground coordinates
            // LL => Lower Left
            PointShape lowerLeftPoint = new PointShape(rect.LL.X, rect.LL.Y);
            ScreenPointF lowerLeftScreen = ExtentHelper.ToScreenCoordinate(canvas.CurrentWorldExtent, lowerLeftPoint, canvas.Width, canvas.Height);
            // UR => Upper Right
            PointShape upperRightPoint = new PointShape(rect.UR.X, rect.UR.Y);
            ScreenPointF upperRightScreen = ExtentHelper.ToScreenCoordinate(canvas.CurrentWorldExtent, upperRightPoint, canvas.Width, canvas.Height);
            // Screen Y grows downward, so the height takes the absolute difference; one pixel is
            // added to each side. For example, a lower-left corner at screen (100, 356) and an
            // upper-right corner at (356, 100) give a width and height of 257.
            Single width = upperRightScreen.X - lowerLeftScreen.X + 1;
            Single height = Math.Abs(upperRightScreen.Y - lowerLeftScreen.Y) + 1;

            PointShape centerPoint = new PointShape(center.X, center.Y);
            ScreenPointF centerScreen = ExtentHelper.ToScreenCoordinate(canvas.CurrentWorldExtent, centerPoint, canvas.Width, canvas.Height);
            // The image is placed by the tile centre's screen position and scaled to the computed
            // width and height.
            canvas.DrawScreenImage(geoImage, centerScreen.X, centerScreen.Y, width, height, DrawingLevel.LevelThree, 0.0f, 0.0f, 0.0f);
        }

        public enum GoogleMapsMapTypeEnum
        {
            RoadMap = 0,
            Satellite = 1,
            Terrain = 2,
            Hybrid = 3,
        }

        /// <summary>
        /// Map type for background map
        /// </summary>
        public RectifiedGoogleMapsOverlay.GoogleMapsMapTypeEnum GoogleMapsMapType
        {
            get
            {
                // The map type is resolved on the same GoogleMapTileFactory as TimeoutInSeconds,
                // either directly or through the rectified factory's GoogleTerrace.
                if (_rectifiedTerrace.TileFactory is GoogleMapTileFactory)
                {
                    GoogleMapTileFactory factory = _rectifiedTerrace.TileFactory as GoogleMapTileFactory;
                    return factory.GoogleMapsMapType;
                }
                else
                {
                    RectifiedGoogleMapTileFactory factory = _rectifiedTerrace.TileFactory as RectifiedGoogleMapTileFactory;
                    TiledTerrace.TiledTerrace cachedGoogleTerrace = factory.GoogleTerrace;
                    GoogleMapTileFactory googleFactory = cachedGoogleTerrace.TileFactory as GoogleMapTileFactory;
                    return googleFactory.GoogleMapsMapType;
                }
            }
            set
            {
                if (_rectifiedTerrace.TileFactory is GoogleMapTileFactory)
                {
                    GoogleMapTileFactory factory = _rectifiedTerrace.TileFactory as GoogleMapTileFactory;
                    factory.GoogleMapsMapType = value;
                }
                else
                {
                    RectifiedGoogleMapTileFactory factory = _rectifiedTerrace.TileFactory as RectifiedGoogleMapTileFactory;
                    TiledTerrace.TiledTerrace cachedGoogleTerrace = factory.GoogleTerrace;
                    GoogleMapTileFactory googleFactory = cachedGoogleTerrace.TileFactory as GoogleMapTileFactory;
                    googleFactory.GoogleMapsMapType = value;
                }
                // Force complete re-drawing of map
                if (_drawingSession != null)
                {
                    // Forces the next draw to restart the fetch, so tiles of the new map type
                    // replace the shown ones.
                    _drawingSession.ForceDifferentCanvas();
                }
            }
        }
    }
}
