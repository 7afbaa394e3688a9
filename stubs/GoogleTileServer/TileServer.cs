// Stand-in for Google's map tile server, which is out of reach here: answers GET
// /vt/lyrs=L&x=X&y=Y&z=Z on 127.0.0.1 with a 256 x 256 PNG that has a background colour for the
// map type and the lines of a longitude/latitude graticule, placed by the Web Mercator formulas.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;

namespace GoogleTileServer
{
    public class TileServer
    {
        private readonly HttpListener _listener = new HttpListener();

        public TileServer(Int32 port)
        {
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The background colour of a map type: m road map, s satellite, p terrain, y hybrid.
        /// </summary>
        public static Color GetBackground(Char mapType)
        {
            switch (mapType)
            {
                case 'm':
                    return Color.FromArgb(242, 239, 233);
                case 's':
                    return Color.FromArgb(40, 80, 40);
                case 'p':
                    return Color.FromArgb(210, 225, 190);
                default:
                    return Color.FromArgb(60, 60, 90);
            }
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context = _listener.GetContext();
                Byte[] png = MakeTile(context.Request.RawUrl);
                if (png == null)
                {
                    context.Response.StatusCode = 400;
                }
                else
                {
                    context.Response.ContentType = "image/png";
                    context.Response.OutputStream.Write(png, 0, png.Length);
                }
                context.Response.Close();
            }
        }

        /// <summary>
        /// The tile's PNG, or null for a bad request.
        /// </summary>
        private static Byte[] MakeTile(String rawUrl)
        {
            Match match = Regex.Match(rawUrl, "^/vt/lyrs=([mspy])&x=([0-9]{1,8})&y=([0-9]{1,8})&z=([0-9]{1,2})$");
            if (!match.Success)
            {
                return null;
            }
            Int32 x = Int32.Parse(match.Groups[2].Value);
            Int32 y = Int32.Parse(match.Groups[3].Value);
            Int32 z = Int32.Parse(match.Groups[4].Value);
            Int32 count = z <= 24 ? 1 << z : 0;
            if (x >= count || y >= count)
            {
                return null;
            }
            // Degrees between graticule lines: coarser at low zoom, finer at high zoom.
            Double spacing = z < 5 ? 10 : z < 9 ? 1 : 0.1;
            using (Bitmap bitmap = new Bitmap(256, 256))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(GetBackground(match.Groups[1].Value[0]));
                for (Int64 k = (Int64)Math.Ceiling(Longitude(x, count) / spacing); k * spacing <= Longitude(x + 1, count); k++)
                {
                    Single pixel = (Single)(((k * spacing + 180) / 360 * count - x) * 256);
                    graphics.DrawLine(Pens.Black, pixel, 0, pixel, 256);
                }
                for (Int64 k = (Int64)Math.Ceiling(Latitude(y + 1, count) / spacing); k * spacing <= Latitude(y, count); k++)
                {
                    Double latitude = k * spacing * Math.PI / 180;
                    Double mercatorY = (1 - Math.Log(Math.Tan(latitude) + 1 / Math.Cos(latitude)) / Math.PI) / 2;
                    Single pixel = (Single)((mercatorY * count - y) * 256);
                    graphics.DrawLine(Pens.Black, 0, pixel, 256, pixel);
                }
                MemoryStream memoryStream = new MemoryStream();
                bitmap.Save(memoryStream, ImageFormat.Png);
                return memoryStream.ToArray();
            }
        }

        /// <summary>
        /// Longitude in degrees of the left edge of tile column x.
        /// </summary>
        private static Double Longitude(Int32 x, Int32 count)
        {
            return x * 360.0 / count - 180;
        }

        /// <summary>
        /// Latitude in degrees of the top edge of tile row y.
        /// </summary>
        private static Double Latitude(Int32 y, Int32 count)
        {
            return Math.Atan(Math.Sinh(Math.PI * (1 - 2.0 * y / count))) * 180 / Math.PI;
        }
    }
}
