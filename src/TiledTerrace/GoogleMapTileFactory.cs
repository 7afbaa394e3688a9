using System;
using System.Drawing;
using System.IO;
using System.Net;
using LANNOLOR.Projections;
using LANNOLOR.UI.GoogleMap.MapSuite;

namespace LANNOLOR.UI.GoogleMap.TiledTerrace
{
    /// <summary>
    /// Fetches Google's map tiles, in Web Mercator, from the address in GOOGLE_MAPS_TILE_URL, a
    /// format string with {0} the map type's letter, {1} x, {2} y and {3} zoom; Google's own when
    /// unset.
    /// </summary>
    public class GoogleMapTileFactory : TileFactoryBase
    {
        private const String GoogleTileUrl = "https://mt1.google.com/vt/lyrs={0}&x={1}&y={2}&z={3}";
        /// <summary>
        /// The letters of the map types, in the order of GoogleMapsMapTypeEnum.
        /// </summary>
        private const String MapTypeLetters = "mspy";
        private readonly String _productId;
        public Int32 TimeoutInSeconds;
        public RectifiedGoogleMapsOverlay.GoogleMapsMapTypeEnum GoogleMapsMapType;

        public GoogleMapTileFactory(String productId) : base(MapProjection.GoogleMapProjectionString)
        {
            _productId = productId;
            TimeoutInSeconds = 10;
            GoogleMapsMapType = RectifiedGoogleMapsOverlay.GoogleMapsMapTypeEnum.RoadMap;
        }

        public override String CacheFolder
        {
            get
            {
                return Path.Combine(_productId, GetMapTypeAsText(GoogleMapsMapType));
            }
        }

        public override Image MakeTileImage(Tile tile)
        {
            String url = Environment.GetEnvironmentVariable("GOOGLE_MAPS_TILE_URL") ?? GoogleTileUrl;
            WebRequest request = WebRequest.Create(String.Format(url, MapTypeLetters[(Int32)GoogleMapsMapType], tile.Column, tile.Row, tile.Level));
            request.Timeout = TimeoutInSeconds * 1000;
            using (WebResponse response = request.GetResponse())
            {
                MemoryStream memoryStream = new MemoryStream();
                response.GetResponseStream().CopyTo(memoryStream);
                return Image.FromStream(memoryStream);
            }
        }

        public static String GetMapTypeAsText(RectifiedGoogleMapsOverlay.GoogleMapsMapTypeEnum mapType)
        {
            return mapType.ToString();
        }
    }
}
