/*
 * Builds tiles of the shared pyramid in any projection by resampling Google's Web Mercator tiles,
 * which it fetches and caches through its own TiledTerrace over a GoogleMapTileFactory.
 * MakeTileImage transforms each output pixel's centre into Web Mercator and takes the bounding box
 * of those points to pick and load the Google tiles. It then copies, for each pixel, the colour of
 * the Google pixel its centre falls in. Its cache folder nests under the Google factory's product
 * and map-type folder.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using LANNOLOR.Projections;
using ProjNet.CoordinateSystems.Transformations;

namespace LANNOLOR.UI.GoogleMap.TiledTerrace
{
    /// <summary>
    /// Makes tiles in another projection by reprojecting Google's map tiles.
    /// </summary>
    public class RectifiedGoogleMapTileFactory : TileFactoryBase
    {
        /// <summary>
        /// The cached Google tiles this factory draws from.
        /// </summary>
        public readonly TiledTerrace GoogleTerrace;

        public RectifiedGoogleMapTileFactory(String projection, String repositoryRoot, String productId) : base(projection)
        {
            GoogleTerrace = new TiledTerrace(repositoryRoot, new GoogleMapTileFactory(productId));
        }

        public override String CacheFolder
        {
            get
            {
                // Runs of non-alphanumeric characters in the projection name become one
                // underscore, so "ETRS89 / UTM zone 32N" gives the folder ETRS89_UTM_zone_32N.
                return Path.Combine(GoogleTerrace.TileFactory.CacheFolder, Regex.Replace(GetShortProjName(), "[^A-Za-z0-9]+", "_"));
            }
        }

        /// <summary>
        /// Gives each pixel of the tile the colour of the Google tile pixel where its centre falls.
        /// </summary>
        public override Image MakeTileImage(Tile tile)
        {
            // The transform goes from this factory's projection into Google's, because pixels are
            // sampled backwards from the output tile.
            MathTransform toGoogle = MapProjection.GetTransformation(ProjectionString, GoogleTerrace.TileFactory.ProjectionString);
            TerRect rect = GetTileRect(tile);
            // Tiles are square, so one pixel size serves both axes. At level 0 it is WorldSize /
            // 256, about 156543 m.
            Double pixelSize = (rect.UR.X - rect.LL.X) / TileSize;
            TerPoint[,] centres = new TerPoint[TileSize, TileSize];
            // The box starts inverted, so the first centre sets every side. After the loops it is
            // the smallest box around all the centres.
            TerRect bounds = new TerRect(new TerPoint(Double.MaxValue, Double.MaxValue), new TerPoint(Double.MinValue, Double.MinValue));
            for (Int32 x = 0; x < TileSize; x++)
            {
                for (Int32 y = 0; y < TileSize; y++)
                {
                    (Double x, Double y) centre = toGoogle.Transform(rect.LL.X + (x + 0.5) * pixelSize, rect.UR.Y - (y + 0.5) * pixelSize);
                    centres[x, y] = new TerPoint(centre.x, centre.y);
                    bounds.LL.X = Math.Min(bounds.LL.X, centre.x);
                    bounds.LL.Y = Math.Min(bounds.LL.Y, centre.y);
                    bounds.UR.X = Math.Max(bounds.UR.X, centre.x);
                    bounds.UR.Y = Math.Max(bounds.UR.Y, centre.y);
                }
            }

            Bitmap bitmap = new Bitmap(TileSize, TileSize);
            // A 256-pixel display makes ListTiles choose the Google level whose resolution is
            // nearest the spread of the centres, so the source detail roughly matches the
            // output's.
            foreach (Tile googleTile in GoogleTerrace.ListTiles(bounds, new Display(TileSize, TileSize)))
            {
                // A WebException from LoadTile escapes this method, so one missing Google tile
                // fails the whole tile.
                GoogleTerrace.LoadTile(googleTile);
                Bitmap googleImage = (Bitmap)googleTile.Image;
                TerRect googleRect = GoogleTerrace.GetTileRect(googleTile);
                Double googlePixelSize = (googleRect.UR.X - googleRect.LL.X) / TileSize;
                for (Int32 x = 0; x < TileSize; x++)
                {
                    for (Int32 y = 0; y < TileSize; y++)
                    {
                        // Floor gives the Google pixel that contains the centre. Centres outside
                        // this Google tile give indexes outside 0..255 and are skipped here, to be
                        // filled by the tile that holds them.
                        Double sourceX = Math.Floor((centres[x, y].X - googleRect.LL.X) / googlePixelSize);
                        Double sourceY = Math.Floor((googleRect.UR.Y - centres[x, y].Y) / googlePixelSize);
                        if (sourceX >= 0 && sourceX < TileSize && sourceY >= 0 && sourceY < TileSize)
                        {
                            // Pixels that no listed Google tile covers keep the new bitmap's
                            // initial transparent black (ARGB 0), which the tests count as
                            // undrawn.
                            bitmap.SetPixel(x, y, googleImage.GetPixel((Int32)sourceX, (Int32)sourceY));
                        }
                    }
                }
            }
            return bitmap;
        }
    }
}
