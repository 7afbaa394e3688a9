// Stand-in for ThinkGeo Map Suite: only the members this project calls.
using System.Drawing;
using System.IO;

namespace ThinkGeo.MapSuite.Core
{
    public class GeoImage
    {
        internal readonly Image Image;

        public GeoImage(Stream stream)
        {
            Image = Image.FromStream(stream);
        }
    }
}
