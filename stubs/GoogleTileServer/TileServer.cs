// Stand-in for Google's tile server, out of reach here: answers GET /vt/lyrs=L&x=X&y=Y&z=Z on
// 127.0.0.1 with a 256 x 256 PNG of the map type's colour and a longitude/latitude graticule.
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
        private static readonly Color[] Backgrounds = { Color.FromArgb(242, 239, 233), Color.FromArgb(40, 80, 40), Color.FromArgb(210, 225, 190), Color.FromArgb(60, 60, 90) };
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
            return Backgrounds["mspy".IndexOf(mapType)];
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
                // Each tile is one flat colour per map type with black longitude and latitude
                // lines, not Google's imagery, so the tests can tell map types apart by colour.
                graphics.Clear(GetBackground(match.Groups[1].Value[0]));
                for (Int32 k = 0; k * spacing <= 360; k++)
                {
                    Single column = (Single)((k * spacing / 360 * count - x) * 256);
                    if (column >= 0 && column < 256)
                    {
                        graphics.DrawLine(Pens.Black, column, 0, column, 256);
                    }
                }
                for (Int32 k = (Int32)(-85 / spacing); k * spacing <= 85; k++)
                {
                    Double latitude = k * spacing * Math.PI / 180;
                    Double mercatorY = (1 - Math.Log(Math.Tan(latitude) + 1 / Math.Cos(latitude)) / Math.PI) / 2;
                    Single row = (Single)((mercatorY * count - y) * 256);
                    if (row >= 0 && row < 256)
                    {
                        graphics.DrawLine(Pens.Black, 0, row, 256, row);
                    }
                }
                MemoryStream memoryStream = new MemoryStream();
                bitmap.Save(memoryStream, ImageFormat.Png);
                return memoryStream.ToArray();
            }
        }
    }
}
