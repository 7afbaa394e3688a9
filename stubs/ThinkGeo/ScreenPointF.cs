// Stand-in for ThinkGeo Map Suite: only the members this project calls.
using System;

namespace ThinkGeo.MapSuite.Core
{
    public class ScreenPointF
    {
        public readonly Single X;
        public readonly Single Y;

        public ScreenPointF(Single x, Single y)
        {
            X = x;
            Y = y;
        }
    }
}
