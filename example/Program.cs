/*
 * Opens an 800 x 600 window showing Denmark over Google map tiles, either as served in Web
 * Mercator or reprojected to UTM zone 32N when an argument reads utm32. The first other argument
 * names the map type. Enum.Parse matches it case-sensitively, so an unknown name throws before the
 * window opens. The overlay is built with the map and a Repository folder beside the executable,
 * and old cache files are pruned. Then the extent and title are set and the form runs.
 */
using System;
using System.IO;
using System.Windows.Forms;
using LANNOLOR.Projections;
using LANNOLOR.UI.GoogleMap.MapSuite;
using ThinkGeo.MapSuite.Core;
using ThinkGeo.MapSuite.DesktopEdition;

namespace LANNOLOR.UI.GoogleMap.Example
{
    /// <summary>
    /// Example.exe [utm32] [RoadMap|Satellite|Terrain|Hybrid]: Denmark on a background map.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// ETRS89 / UTM zone 32N, EPSG:25832.
        /// </summary>
        public const String Utm32Projection = "PROJCS[\"ETRS89 / UTM zone 32N\",GEOGCS[\"ETRS89\",DATUM[\"European_Terrestrial_Reference_System_1989\",SPHEROID[\"GRS 1980\",6378137,298.257222101],TOWGS84[0,0,0,0,0,0,0]],PRIMEM[\"Greenwich\",0],UNIT[\"degree\",0.0174532925199433]],PROJECTION[\"Transverse_Mercator\"],PARAMETER[\"latitude_of_origin\",0],PARAMETER[\"central_meridian\",9],PARAMETER[\"scale_factor\",0.9996],PARAMETER[\"false_easting\",500000],PARAMETER[\"false_northing\",0],UNIT[\"metre\",1]]";

        [STAThread]
        public static void Main(String[] args)
        {
            Boolean utm32 = Array.IndexOf(args, "utm32") >= 0;
            // Any argument other than utm32 counts as the map type. With several, the first wins;
            // with none, RoadMap is used.
            String mapType = Array.Find(args, arg => arg != "utm32") ?? "RoadMap";
            Form form = new Form { ClientSize = new System.Drawing.Size(800, 600) };
            WinformsMap map = new WinformsMap { Dock = DockStyle.Fill };
            String repository = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Repository");
            RectifiedGoogleMapsOverlay overlay = new RectifiedGoogleMapsOverlay(map, repository, utm32 ? Utm32Projection : MapProjection.GoogleMapProjectionString, "Example");
            overlay.GoogleMapsMapType = (RectifiedGoogleMapsOverlay.GoogleMapsMapTypeEnum)Enum.Parse(typeof(RectifiedGoogleMapsOverlay.GoogleMapsMapTypeEnum), mapType);
            // Pruning runs once, at startup, with a 30-day span. The tests show that a tile read
            // back from the cache before pruning keeps its file, because reading it refreshes its
            // access time.
            overlay.RemoveRepositoryFilesNotAccessedRecently(TimeSpan.FromDays(30));
            map.Overlays.Add(overlay);
            // Denmark's centre and height in the projection; the width follows the window's shape.
            Double x = utm32 ? 590000 : 1157000;
            Double y = utm32 ? 6225000 : 7590000;
            Double height = utm32 ? 400000 : 720000;
            // The width follows from the window's shape. For example, 720000 m high in an 800 x
            // 600 window gives 720000 * 800 / 600 = 960000 m wide, so the map is not stretched.
            Double width = height * form.ClientSize.Width / form.ClientSize.Height;
            // RectangleShape takes the upper left corner and then the lower right one. So y +
            // height / 2 is the top edge and y - height / 2 the bottom edge.
            map.CurrentExtent = new RectangleShape(x - width / 2, y + height / 2, x + width / 2, y - height / 2);
            form.Text = overlay.ShortProjectionNameString + " - " + RectifiedGoogleMapsOverlay.GetMapTypeAsText(overlay.GoogleMapsMapType);
            form.Controls.Add(map);
            Application.Run(form);
        }
    }
}
