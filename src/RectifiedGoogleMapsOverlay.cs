/*
 * Wraps a single RectifiedGoogleMapsLayer in a layer overlay for a WinForms map, switching on its
 * threaded drawing. Whenever the layer reports tiles ready, the overlay is refreshed on the UI
 * thread. The projection, timeout and map type properties pass through to the layer.
 */
using ThinkGeo.MapSuite.DesktopEdition;
using System;
using LANNOLOR.UI.GoogleMap.TiledTerrace;

namespace LANNOLOR.UI.GoogleMap.MapSuite
{
    public class RectifiedGoogleMapsOverlay : LayerOverlay
    {
        #region Fields

        private WinformsMap _map;
        private RectifiedGoogleMapsLayer _rectifiedGoogleMapsLayer;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="repositoryRoot">Folder for caching images</param>
        /// <param name="projection">Map projection</param>
        /// <param name="productId">Identifies the caching product</param>
        public RectifiedGoogleMapsOverlay(WinformsMap map, String repositoryRoot, String projection, String productId)
        {
            _map = map;
            _rectifiedGoogleMapsLayer = new RectifiedGoogleMapsLayer(repositoryRoot, projection, productId);
            // Threaded drawing lets DrawCore return with the tiles it already has while the rest
            // are fetched in the background.
            _rectifiedGoogleMapsLayer.UseTheadForDrawing = true;
            this.Layers.Add(_rectifiedGoogleMapsLayer);
            // The layer raises this event from its terrace's tile-ready handler, which drives the
            // repaints of this overlay.
            _rectifiedGoogleMapsLayer.OnOverlayTileReady += OnOverlayTileReady;
        }

        #endregion

        private delegate void OnTileReadyCallback();

        private void OnOverlayTileReady()
        {
            // The event can arrive off the UI thread. BeginInvoke queues this same method on the
            // map's thread without waiting. When it runs again there, Refresh redraws this
            // overlay, which calls the layer's DrawCore again.
            if (_map.InvokeRequired)
            {
                OnTileReadyCallback callback = new OnTileReadyCallback(OnOverlayTileReady);
                _map.BeginInvoke(callback);
                return;
            }
            _map.Refresh(this);
        }

        public void RemoveRepositoryFilesNotAccessedRecently(TimeSpan maxSpanNotAccessed)
        {
            _rectifiedGoogleMapsLayer.RemoveRepositoryFilesNotAccessedRecently(maxSpanNotAccessed);
        }

        /// <summary>
        /// ProjectionString for air photos
        /// </summary>
        public String ProjectionString
        {
            get
            {
                return _rectifiedGoogleMapsLayer.ProjectionString;
            }
            set
            {
                _rectifiedGoogleMapsLayer.ProjectionString = value;
            }
        }

        /// <summary>
        /// Short name of the map projection
        /// </summary>
        public String ShortProjectionNameString
        {
            get
            {
                return _rectifiedGoogleMapsLayer.ShortProjectionNameString;
            }
        }

        /// <summary>
        /// Timeout (in seconds) for internet reply
        /// </summary>
        public Int32 TimeoutInSeconds
        {
            get
            {
                return _rectifiedGoogleMapsLayer.TimeoutInSeconds;
            }
            set
            {
                _rectifiedGoogleMapsLayer.TimeoutInSeconds = value;
            }
        }

        public enum GoogleMapsMapTypeEnum
        {
            RoadMap = 0,
            Satellite = 1,
            Terrain = 2,
            Hybrid = 3,
        }

        /// <summary>
        /// Map types for background map
        /// </summary>
        public RectifiedGoogleMapsOverlay.GoogleMapsMapTypeEnum GoogleMapsMapType
        {
            get
            {
                return _rectifiedGoogleMapsLayer.GoogleMapsMapType;
            }
            set
            {
                _rectifiedGoogleMapsLayer.GoogleMapsMapType = value;
            }
        }

        /// <summary>
        /// Delegates to GoogleMapTileFactory for the text form of a map type.
        /// </summary>
        public static String GetMapTypeAsText(GoogleMapsMapTypeEnum mapType)
        {
            return GoogleMapTileFactory.GetMapTypeAsText(mapType);
        }
    }
}
