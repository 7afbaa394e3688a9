using System;
using System.Drawing;

namespace LANNOLOR.UI.GoogleMap.TiledTerrace
{
    /// <summary>
    /// One tile of the pyramid; row 0 is the top row of its level.
    /// </summary>
    public class Tile
    {
        public Int32 Level;
        public Int32 Column;
        public Int32 Row;
        public Image Image;

        public Tile(Int32 level, Int32 column, Int32 row)
        {
            Level = level;
            Column = column;
            Row = row;
        }
    }
}
