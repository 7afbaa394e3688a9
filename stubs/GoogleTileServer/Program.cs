// Stand-in for Google's map tile server: GoogleTileServer.exe PORT serves tiles until stopped.
using System;
using System.Threading;

namespace GoogleTileServer
{
    public static class Program
    {
        public static void Main(String[] args)
        {
            new TileServer(Int32.Parse(args[0]));
            Console.WriteLine("Serving map tiles at http://127.0.0.1:" + args[0] + "/vt/lyrs={0}&x={1}&y={2}&z={3}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
