using System;
using System.Drawing;
using LANNOLOR.Projections;

namespace LANNOLOR.UI.GoogleMap.TiledTerrace
{
    /// <summary>
    /// The tile pyramid all factories share, in the factory's projection: level 0 is Google's
    /// world tile, with its origin at the upper left corner, and each level halves a tile's ground
    /// size.
    /// </summary>
    public abstract class TileFactoryBase
    {
        public const Int32 TileSize = 256;
        /// <summary>
        /// Ground size of the level 0 tile in metres.
        /// </summary>
        public const Double WorldSize = 2 * 20037508.342789244;
        public readonly String ProjectionString;

        protected TileFactoryBase(String projectionString)
        {
            ProjectionString = projectionString;
        }

        /// <summary>
        /// Folder, under the repository root, that this factory's tiles are cached in.
        /// </summary>
        public abstract String CacheFolder { get; }

        /// <summary>
        /// Makes the tile's image; throws a WebException when it cannot be had.
        /// </summary>
        public abstract Image MakeTileImage(Tile tile);

        public String GetShortProjName()
        {
            return MapProjection.GetShortName(ProjectionString);
        }

        public TerRect GetTileRect(Tile tile)
        {
            Double size = WorldSize / (1 << tile.Level);
            Double left = tile.Column * size - WorldSize / 2;
            Double top = WorldSize / 2 - tile.Row * size;
            return new TerRect(new TerPoint(left, top - size), new TerPoint(left + size, top));
        }
    }
}
