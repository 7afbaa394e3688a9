// Stand-in for ThinkGeo Map Suite: only the members this project calls.
using System;
using System.Drawing;

namespace ThinkGeo.MapSuite.Core
{
    /// <summary>
    /// Draws on a System.Drawing Graphics that shows CurrentWorldExtent at Width x Height pixels.
    /// </summary>
    public class GeoCanvas
    {
        private readonly Graphics _graphics;
        public readonly RectangleShape CurrentWorldExtent;
        public readonly Single Width;
        public readonly Single Height;

        public GeoCanvas(Graphics graphics, RectangleShape currentWorldExtent, Single width, Single height)
        {
            _graphics = graphics;
            CurrentWorldExtent = currentWorldExtent;
            Width = width;
            Height = height;
        }

        /// <summary>
        /// Draws the image centred on the screen point, moved by the offsets; the stand-in has one
        /// drawing level and does not rotate.
        /// </summary>
        public void DrawScreenImage(GeoImage image, Single centerXInScreen, Single centerYInScreen, Single widthInScreen, Single heightInScreen, DrawingLevel drawingLevel, Single xOffset, Single yOffset, Single rotateAngle)
        {
            _graphics.DrawImage(image.Image, centerXInScreen - widthInScreen / 2 + xOffset, centerYInScreen - heightInScreen / 2 + yOffset, widthInScreen, heightInScreen);
        }
    }
}
