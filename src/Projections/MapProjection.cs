using System;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;

namespace LANNOLOR.Projections
{
    /// <summary>
    /// Map projections given as OGC WKT strings.
    /// </summary>
    public static class MapProjection
    {
        /// <summary>
        /// Web Mercator (EPSG:3857), the projection of Google's map tiles.
        /// </summary>
        public static readonly String GoogleMapProjectionString = ProjectedCoordinateSystem.WebMercator.WKT;

        /// <summary>
        /// True when both strings describe the same coordinate system, however spelt.
        /// </summary>
        public static Boolean AreIdentical(String projection1, String projection2)
        {
            return Parse(projection1).EqualParams(Parse(projection2));
        }

        public static String GetShortName(String projection)
        {
            return Parse(projection).Name;
        }

        public static MathTransform GetTransformation(String fromProjection, String toProjection)
        {
            return new CoordinateTransformationFactory().CreateFromCoordinateSystems(Parse(fromProjection), Parse(toProjection)).MathTransform;
        }

        private static CoordinateSystem Parse(String projection)
        {
            return new CoordinateSystemFactory().CreateFromWkt(projection);
        }
    }
}
