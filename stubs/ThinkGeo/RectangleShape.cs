// Stand-in for ThinkGeo Map Suite: only the members this project calls.
using System;

namespace ThinkGeo.MapSuite.Core
{
    public class RectangleShape
    {
        public readonly PointShape UpperLeftPoint;
        public readonly PointShape LowerRightPoint;

        public RectangleShape(Double upperLeftX, Double upperLeftY, Double lowerRightX, Double lowerRightY)
        {
            UpperLeftPoint = new PointShape(upperLeftX, upperLeftY);
            LowerRightPoint = new PointShape(lowerRightX, lowerRightY);
        }

        public PointShape LowerLeftPoint
        {
            get
            {
                return new PointShape(UpperLeftPoint.X, LowerRightPoint.Y);
            }
        }

        public RectangleShape CloneDeep()
        {
            return new RectangleShape(UpperLeftPoint.X, UpperLeftPoint.Y, LowerRightPoint.X, LowerRightPoint.Y);
        }

        public Boolean IsTopologicallyEqual(RectangleShape other)
        {
            return UpperLeftPoint.X == other.UpperLeftPoint.X && UpperLeftPoint.Y == other.UpperLeftPoint.Y && LowerRightPoint.X == other.LowerRightPoint.X && LowerRightPoint.Y == other.LowerRightPoint.Y;
        }
    }
}
