// Stand-in for ThinkGeo Map Suite: only the members this project calls.
using System;

namespace ThinkGeo.MapSuite.Core
{
    public class PointShape
    {
        public readonly Double X;
        public readonly Double Y;

        public PointShape(Double x, Double y)
        {
            X = x;
            Y = y;
        }
    }
}
