using System;

namespace LANNOLOR.UI.GoogleMap.TiledTerrace
{
    /// <summary>
    /// Size in pixels of the area the tiles are drawn on.
    /// </summary>
    public class Display
    {
        public Int32 Width;
        public Int32 Height;

        public Display(Int32 width, Int32 height)
        {
            Width = width;
            Height = height;
        }
    }
}
