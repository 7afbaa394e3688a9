using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace LANNOLOR.UI.GoogleMap.TiledTerrace
{
    /// <summary>
    /// The tile pyramid of a tile factory, cached on disk under repositoryRoot/factory folder/level/column_row.png.
    /// </summary>
    public class TiledTerrace
    {
        private const Int32 MaxLevel = 21;
        /// <summary>
        /// Guards cache files, which the tasks of an old and a new view may read and write at once.
        /// </summary>
        private static readonly Object _fileLock = new Object();
        private readonly String _repositoryRoot;
        public readonly TileFactoryBase TileFactory;

        public delegate void OnTerraceTileReadyHandler(Boolean complete);
        public event OnTerraceTileReadyHandler OnTerraceTileReady;

        public TiledTerrace(String repositoryRoot, TileFactoryBase tileFactory)
        {
            _repositoryRoot = repositoryRoot;
            TileFactory = tileFactory;
        }

        /// <summary>
        /// The tiles, without images, that cover rect at the level whose ground resolution is nearest
        /// to that of the display.
        /// </summary>
        public List<Tile> ListTiles(TerRect rect, Display display)
        {
            Double resolution = (rect.UR.X - rect.LL.X) / display.Width;
            Double nearestLevel = Math.Round(Math.Log(TileFactoryBase.WorldSize / TileFactoryBase.TileSize / resolution, 2));
            Int32 level = (Int32)Math.Max(0, Math.Min(MaxLevel, nearestLevel));
            Int32 count = 1 << level;
            Double size = TileFactoryBase.WorldSize / count;
            Double half = TileFactoryBase.WorldSize / 2;
            List<Tile> tiles = new List<Tile>();
            for (Int32 row = Math.Max(0, (Int32)Math.Floor((half - rect.UR.Y) / size)); row < Math.Min(count, Math.Ceiling((half - rect.LL.Y) / size)); row++)
            {
                for (Int32 column = Math.Max(0, (Int32)Math.Floor((rect.LL.X + half) / size)); column < Math.Min(count, Math.Ceiling((rect.UR.X + half) / size)); column++)
                {
                    tiles.Add(new Tile(level, column, row));
                }
            }
            return tiles;
        }

        /// <summary>
        /// Tiles that cannot be had are left out.
        /// </summary>
        public List<Tile> GetTiles(TerRect rect, Display display)
        {
            List<Tile> tiles = ListTiles(rect, display);
            tiles.RemoveAll(tile => !TryLoadTile(tile));
            return tiles;
        }

        /// <summary>
        /// Fetches the tiles on a background task, adding each to tiles under its lock, and raises
        /// OnTerraceTileReady after each tile and, unless cancelled, at the end.
        /// </summary>
        public static void GetTiles_UsingTask(CancellationToken token, TiledTerrace terrace, TerRect rect, Display display, List<Tile> tiles)
        {
            Task.Run(() =>
            {
                foreach (Tile tile in terrace.ListTiles(rect, display))
                {
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }
                    if (!terrace.TryLoadTile(tile))
                    {
                        continue;
                    }
                    lock (tiles)
                    {
                        // Checked under the lock, so nothing is added once the layer has cleared the list.
                        if (token.IsCancellationRequested)
                        {
                            return;
                        }
                        tiles.Add(tile);
                    }
                    terrace.RaiseTerraceTileReady(false);
                }
                if (!token.IsCancellationRequested)
                {
                    terrace.RaiseTerraceTileReady(true);
                }
            });
        }

        /// <summary>
        /// Sets the tile's image from the cache, or from the factory, caching it; throws a
        /// WebException when it cannot be had.
        /// </summary>
        public void LoadTile(Tile tile)
        {
            String path = Path.Combine(_repositoryRoot, TileFactory.CacheFolder, tile.Level.ToString(), tile.Column + "_" + tile.Row + ".png");
            Byte[] png = null;
            lock (_fileLock)
            {
                if (File.Exists(path))
                {
                    png = File.ReadAllBytes(path);
                    // The file systems here do not update the access time on reading.
                    File.SetLastAccessTime(path, DateTime.Now);
                }
            }
            if (png == null)
            {
                MemoryStream memoryStream = new MemoryStream();
                TileFactory.MakeTileImage(tile).Save(memoryStream, ImageFormat.Png);
                png = memoryStream.ToArray();
                lock (_fileLock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllBytes(path, png);
                }
            }
            tile.Image = new Bitmap(new MemoryStream(png));
        }

        public TerRect GetTileRect(Tile tile)
        {
            return TileFactory.GetTileRect(tile);
        }

        public TerPoint GetTileCenter(Tile tile)
        {
            TerRect rect = GetTileRect(tile);
            return new TerPoint((rect.LL.X + rect.UR.X) / 2, (rect.LL.Y + rect.UR.Y) / 2);
        }

        public void RemoveRepositoryFilesNotAccessedRecently(TimeSpan maxSpanNotAccessed)
        {
            if (!Directory.Exists(_repositoryRoot))
            {
                return;
            }
            foreach (String file in Directory.GetFiles(_repositoryRoot, "*", SearchOption.AllDirectories))
            {
                if (DateTime.Now - File.GetLastAccessTime(file) > maxSpanNotAccessed)
                {
                    File.Delete(file);
                }
            }
        }

        private Boolean TryLoadTile(Tile tile)
        {
            try
            {
                LoadTile(tile);
                return true;
            }
            catch (WebException)
            {
                return false;
            }
        }

        private void RaiseTerraceTileReady(Boolean complete)
        {
            OnTerraceTileReadyHandler handler = OnTerraceTileReady;
            if (handler != null)
            {
                handler(complete);
            }
        }
    }
}
