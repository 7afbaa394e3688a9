/*
 * Exercises the Google map layer and overlay against a local TileServer. The server is started
 * once by a static field initializer, and its address reaches the tile factory through
 * GOOGLE_MAPS_TILE_URL, which each test's constructor sets. Layers are drawn into 256 x 256
 * bitmaps through GeoCanvas, while overlays are shown in real forms whose screen pixels are
 * copied. Map types are told apart by the server's background colour, and missing tiles by
 * transparent black. Threaded drawing is awaited by pumping the message loop, and each test gets a
 * fresh repository folder.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using GoogleTileServer;
using LANNOLOR.Projections;
using LANNOLOR.UI.GoogleMap.MapSuite;
using ThinkGeo.MapSuite.Core;
using ThinkGeo.MapSuite.DesktopEdition;
using Xunit;
using ExampleProgram = LANNOLOR.UI.GoogleMap.Example.Program;

namespace LANNOLOR.UI.GoogleMap.Tests
{
    public class RectifiedGoogleMapsTests
    {
        private const Int32 Size = 256;
        private static readonly String Google = MapProjection.GoogleMapProjectionString;
        // Each view lies just inside one tile of level 8.
        private static readonly RectangleShape GoogleView = new RectangleShape(939259, 7827151, 1095800, 7670609);
        /// <summary>
        /// Both views are about 156541 m on a side, so the 256-pixel bitmaps draw them at about 611
        /// m a pixel.
        /// </summary>
        private static readonly RectangleShape UtmView = new RectangleShape(469630, 6261721, 626171, 6105179);
        private static readonly String TileUrl = "http://127.0.0.1:" + StartTileServer() + "/vt/lyrs={0}&x={1}&y={2}&z={3}";

        public RectifiedGoogleMapsTests()
        {
            // The variable is process-wide, and the timeout test points it at a silent port, so
            // each test sets it back.
            Environment.SetEnvironmentVariable("GOOGLE_MAPS_TILE_URL", TileUrl);
        }

        [Fact]
        public void LayerDrawsAtOnceAndCachesTiles()
        {
            String repository = NewRepository();
            Bitmap bitmap = Draw(new RectifiedGoogleMapsLayer(repository, Google, "Test"), GoogleView);
            Assert.True(Share(bitmap, TileServer.GetBackground('m')) > 0.9);
            Assert.Equal(0, Share(bitmap, Color.FromArgb(0)));
            // Tile files sit at repository/product/map type/level, and there is one file because
            // the view lies inside one level-8 tile.
            Assert.Single(Directory.GetFiles(Path.Combine(repository, "Test", "RoadMap", "8")));
        }

        [Fact]
        public void LayerReprojectsTilesAndFollowsProjectionString()
        {
            RectifiedGoogleMapsLayer layer = new RectifiedGoogleMapsLayer(NewRepository(), ExampleProgram.Utm32Projection, "Test");
            // The vertical line at easting 500000 appears only when tiles are reprojected. In Web
            // Mercator, 9 degrees east lies at x 1001875, outside UtmView's x range.
            Assert.True(MeridianOnEasting500000(Draw(layer, UtmView)));
            layer.ProjectionString = Google;
            Assert.Equal("WGS 84 / Pseudo-Mercator", layer.ShortProjectionNameString);
            Assert.False(MeridianOnEasting500000(Draw(layer, UtmView)));
            layer.ProjectionString = ExampleProgram.Utm32Projection;
            Assert.Equal("ETRS89 / UTM zone 32N", layer.ShortProjectionNameString);
            Assert.True(MeridianOnEasting500000(Draw(layer, UtmView)));
            layer.UseTheadForDrawing = true;
            // With threaded drawing the picture is only expected once tiles have arrived, so the
            // draw is repeated while the message loop pumps.
            Assert.True(PumpUntil(() => MeridianOnEasting500000(Draw(layer, UtmView))));
            layer.ProjectionString = Google;
            Assert.True(PumpUntil(() => !MeridianOnEasting500000(Draw(layer, UtmView))));
        }

        [Fact]
        public void OverlayRefreshesShownMapUntilViewShowsAndFollowsNewExtent()
        {
            // A cached tile can arrive before the first threaded draw has recorded its session.
            String repository = NewRepository();
            Int32 ready = 0;
            for (Int32 i = 1; i <= 100; i++)
            {
                RectifiedGoogleMapsLayer first = new RectifiedGoogleMapsLayer(repository, Google, "Test") { UseTheadForDrawing = true };
                first.OnOverlayTileReady += () => Interlocked.Increment(ref ready);
                Draw(first, GoogleView);
                // Each round expects two more events: one for the view's single tile and one at
                // the end, matching TiledTerrace's per-tile and completion signals. From the
                // second round on, the tile comes from the cache.
                Assert.True(PumpUntil(() => ready == 2 * i));
            }
            List<Int32> paintThreads = new List<Int32>();
            using (Form form = ShowMap(paintThreads))
            {
                WinformsMap map = (WinformsMap)form.Controls[0];
                RectifiedGoogleMapsLayer layer = (RectifiedGoogleMapsLayer)map.Overlays[0].Layers[0];
                Assert.True(PumpUntil(() => Shows(map, 'm')));
                // The tile list is read directly, to record the columns on screen before panning.
                Int32 eastmostColumn = layer._currentTileInfoList.Max(tile => tile.Column);
                // Pans east by 313086 m, exactly two level-8 tiles, so every tile shown afterwards
                // must lie in a column east of the old eastmost one.
                map.CurrentExtent = new RectangleShape(1252345, 7827151, 1408886, 7670609);
                map.Refresh();
                Assert.True(PumpUntil(() => Shows(map, 'm')));
                Assert.All(layer._currentTileInfoList, tile => Assert.True(tile.Column > eastmostColumn));
                Assert.True(paintThreads.Count > 3);
                // There must be more than three repaints, all on the test's own thread, which
                // pumps the messages.
                Assert.All(paintThreads, id => Assert.Equal(Thread.CurrentThread.ManagedThreadId, id));
            }
        }

        [Fact]
        public void MapTypeChangeFetchesAgainAndShowsIt()
        {
            using (Form form = ShowMap(new List<Int32>()))
            {
                WinformsMap map = (WinformsMap)form.Controls[0];
                Assert.True(PumpUntil(() => Shows(map, 'm')));
                ((RectifiedGoogleMapsOverlay)map.Overlays[0]).GoogleMapsMapType = RectifiedGoogleMapsOverlay.GoogleMapsMapTypeEnum.Satellite;
                map.Refresh();
                Assert.True(PumpUntil(() => Shows(map, 's')));
            }
        }

        [Fact]
        public void TimeoutLeavesOutTilesThatDoNotArrive()
        {
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            // The listener accepts connections but never answers, so every tile request waits for
            // the timeout. The URL needs no separators, since nothing replies.
            Environment.SetEnvironmentVariable("GOOGLE_MAPS_TILE_URL", "http://" + silent.LocalEndpoint + "/{0}{1}{2}{3}");
            foreach (String projection in new[] { Google, ExampleProgram.Utm32Projection })
            {
                RectifiedGoogleMapsLayer layer = new RectifiedGoogleMapsLayer(NewRepository(), projection, "Test");
                layer.TimeoutInSeconds = 1;
                Stopwatch stopwatch = Stopwatch.StartNew();
                Bitmap bitmap = Draw(layer, projection == Google ? GoogleView : UtmView);
                // Both projections must give up within 1 to 5 seconds, so neither may wait for a
                // tile much longer than the 1-second timeout.
                Assert.InRange(stopwatch.Elapsed.TotalSeconds, 1, 5);
                // A share of 1 means every pixel stayed transparent black: nothing was drawn, and
                // the draw did not throw.
                Assert.Equal(1, Share(bitmap, Color.FromArgb(0)));
            }
            silent.Stop();
        }

        [Fact]
        public void RemoveRepositoryFilesKeepsTilesJustServedFromCache()
        {
            String repository = NewRepository();
            RectifiedGoogleMapsLayer layer = new RectifiedGoogleMapsLayer(repository, Google, "Test");
            Draw(layer, GoogleView);
            String stale = Path.Combine(repository, "stale.png");
            // The sweep covers all files under the repository, so this empty file is pruned along
            // with the tiles.
            File.WriteAllText(stale, "");
            foreach (String file in Directory.GetFiles(repository, "*", SearchOption.AllDirectories))
            {
                // After all files are aged by 60 days, the next draw refreshes only the tile it
                // reads back from the cache.
                File.SetLastAccessTime(file, DateTime.Now.AddDays(-60));
            }
            Draw(layer, GoogleView);
            layer.RemoveRepositoryFilesNotAccessedRecently(TimeSpan.FromDays(30));
            Assert.False(File.Exists(stale));
            // Only that freshly read tile survives the 30-day prune.
            Assert.Single(Directory.GetFiles(repository, "*.png", SearchOption.AllDirectories));
        }

        [Fact]
        public void AreIdenticalComparesSystemsNotSpelling()
        {
            // Adds spaces after commas and renames the coordinate system; the parameters are
            // unchanged, so the two strings must still count as identical.
            String respelt = ExampleProgram.Utm32Projection.Replace(",", ", ").Replace("ETRS89 / UTM zone 32N", "UTM 32");
            Assert.True(MapProjection.AreIdentical(ExampleProgram.Utm32Projection, respelt));
            Assert.False(MapProjection.AreIdentical(ExampleProgram.Utm32Projection, Google));
        }

        private static Int32 StartTileServer()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Port 0 lets the system pick a free port, which is released at once so that
            // HttpListener can bind it.
            Int32 port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            new TileServer(port);
            return port;
        }

        private static String NewRepository()
        {
            // A new GUID-named folder that does not exist yet, so every test starts with an empty
            // cache.
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        }

        private static Bitmap Draw(Layer layer, RectangleShape extent)
        {
            Bitmap bitmap = new Bitmap(Size, Size);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                layer.Draw(new GeoCanvas(graphics, extent, Size, Size), new Collection<SimpleCandidate>());
            }
            return bitmap;
        }

        private static Double Share(Bitmap bitmap, Color color)
        {
            Int32 count = 0;
            for (Int32 x = 0; x < Size; x++)
            {
                for (Int32 y = 0; y < Size; y++)
                {
                    // GetPixel and TileServer's colours are both built from ARGB values, so
                    // equality matches them by value.
                    count += bitmap.GetPixel(x, y) == color ? 1 : 0;
                }
            }
            return count / (Double)(Size * Size);
        }

        /// <summary>
        /// True when every row has a dark pixel within 2 of easting 500000, UTM zone 32's 9 degrees east.
        /// </summary>
        private static Boolean MeridianOnEasting500000(Bitmap bitmap)
        {
            // Example: (500000 - 469630) / 156541 * 256 = 49.67, truncated to column 49, so
            // columns 47 to 51 are checked.
            Int32 column = (Int32)((500000 - UtmView.UpperLeftPoint.X) / (UtmView.LowerRightPoint.X - UtmView.UpperLeftPoint.X) * Size);
            // A red component below 100 counts as dark, as the black graticule lines are. The
            // road-map background's red of 242 never does.
            return Enumerable.Range(0, Size).All(y => Enumerable.Range(column - 2, 5).Any(x => bitmap.GetPixel(x, y).R < 100));
        }

        private static Form ShowMap(List<Int32> paintThreads)
        {
            Form form = new Form { ClientSize = new System.Drawing.Size(Size, Size) };
            WinformsMap map = new WinformsMap { Dock = DockStyle.Fill, CurrentExtent = GoogleView };
            map.Overlays.Add(new RectifiedGoogleMapsOverlay(map, NewRepository(), Google, "Test"));
            // Records the thread of every paint for the overlay test.
            map.Paint += (sender, e) => paintThreads.Add(Thread.CurrentThread.ManagedThreadId);
            form.Controls.Add(map);
            form.Show();
            return form;
        }

        private static Boolean PumpUntil(Func<Boolean> condition)
        {
            // Waits up to 400 rounds of 50 ms, about 20 seconds, pumping Windows messages so that
            // queued paints run on this thread.
            for (Int32 i = 0; i < 400 && !condition(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            // The condition is checked once more after the last wait, so success on the final
            // round still counts.
            return condition();
        }

        /// <summary>
        /// True when the map on screen is mostly the map type's colour.
        /// </summary>
        private static Boolean Shows(Control map, Char mapType)
        {
            Bitmap bitmap = new Bitmap(Size, Size);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                // Copies real screen pixels, so the form must be shown and not covered.
                graphics.CopyFromScreen(map.PointToScreen(Point.Empty), Point.Empty, map.Size);
            }
            return Share(bitmap, TileServer.GetBackground(mapType)) > 0.9;
        }
    }
}
