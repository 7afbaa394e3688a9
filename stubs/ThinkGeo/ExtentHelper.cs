// Stand-in for ThinkGeo Map Suite: only the members this project calls.
using System;

namespace ThinkGeo.MapSuite.Core
{
    public static class ExtentHelper
    {
        public static ScreenPointF ToScreenCoordinate(RectangleShape worldExtent, PointShape worldPoint, Single screenWidth, Single screenHeight)
        {
            PointShape upperLeft = worldExtent.UpperLeftPoint;
            PointShape lowerRight = worldExtent.LowerRightPoint;
            Double x = (worldPoint.X - upperLeft.X) / (lowerRight.X - upperLeft.X) * screenWidth;
            Double y = (upperLeft.Y - worldPoint.Y) / (upperLeft.Y - lowerRight.Y) * screenHeight;
            return new ScreenPointF((Single)x, (Single)y);
        }
    }
}
