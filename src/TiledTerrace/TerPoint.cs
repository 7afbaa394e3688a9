using System;

namespace LANNOLOR.UI.GoogleMap.TiledTerrace
{
    /// <summary>
    /// A point in a terrace's projection.
    /// </summary>
    public class TerPoint
    {
        public Double X;
        public Double Y;

        public TerPoint(Double x, Double y)
        {
            X = x;
            Y = y;
        }
    }
}
