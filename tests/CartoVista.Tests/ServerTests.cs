/*
 * Runs a fresh server on a temporary root for each test, because xUnit builds a new instance per
 * test and calls Dispose after it. Every answer is checked through raw requests sent with Http.
 * The checks cover static files, 404s for missing or outside paths, and refused non-loopback
 * connections. Tile requests are answered from a SQLite file built by MakeTileSet, with cases for
 * stored bytes, a blank image for empty data and 500 messages for a missing set or tile. A POST
 * with a body must get 501.
 */
using System;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using CartoVistaPublisher.Core.HTTPServer;
using Xunit;

namespace CartoVista.Tests
{
    public class ServerTests : IDisposable
    {
        /// <summary>
        /// These bytes are stored as one tile's data, and the tile test expects exactly these bytes
        /// back.
        /// </summary>
        static readonly byte[] StoredTile = { 137, 80, 78, 71, 13, 10, 26, 10, 1, 2, 3 };

        readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// The tests always read the port back from server.Port instead of using the 0 given here.
        /// </summary>
        readonly TelveRoHttpServer server = new TelveRoHttpServer(0);

        public ServerTests()
        {
            Directory.CreateDirectory(root);
            server.ServerRoot = root;
            server.Start();
        }

        public void Dispose()
        {
            server.End();
            Directory.Delete(root, true);
            // File.Delete does nothing when the file is absent, so tests that never write root.txt
            // still clean up.
            File.Delete(root + ".txt");
        }

        [Fact]
        public void GetAnswersFilesOfTheServerRootAnd404()
        {
            File.WriteAllText(Path.Combine(root, "index.html"), "<html>map</html>");

            Http page = Http.Get(server.Port, "/");
            Assert.StartsWith("HTTP/1.0 200", page.Head);
            Assert.Contains("Content-Type: text/html", page.Head);
            Assert.Equal("<html>map</html>", page.Text);

            Assert.StartsWith("HTTP/1.0 404", Http.Get(server.Port, "/missing.js").Head);

            // A file beside the server root is not served.
            File.WriteAllText(root + ".txt", "outside");
            Assert.StartsWith("HTTP/1.0 404", Http.Get(server.Port, "/../" + Path.GetFileName(root) + ".txt").Head);

            // Other hosts, which come in through this machine's network addresses, are not answered.
            foreach (IPAddress address in NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address).Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a)))
            {
                using (TcpClient client = new TcpClient())
                {
                    // On a machine with no non-loopback IPv4 address the loop runs zero times, and
                    // this check passes without connecting.
                    Assert.Throws<SocketException>(() => client.Connect(address, server.Port));
                }
            }
        }

        [Theory]
        [InlineData("/GetTile.aspx?t=Roads&z=1&x=2&y=3")]
        [InlineData("/TileSets/Roads/gettile.aspx?z=1&c=2&r=3")]
        public void GetTileAnswersTheStoredBytes(string url)
        {
            MakeTileSet();

            Http tile = Http.Get(server.Port, url);
            Assert.StartsWith("HTTP/1.0 200", tile.Head);
            Assert.Contains("Content-Type: image/png", tile.Head);
            // Both URL forms must reach the same row, zoom 1, column 2, row 3: the t, z, x, y form
            // and the tile set folder form with z, c, r.
            Assert.Equal(StoredTile, tile.Body);
        }

        [Fact]
        public void GetTileAnswersABlankTileForEmptyTileData()
        {
            MakeTileSet();

            Http tile = Http.Get(server.Port, "/GetTile.aspx?t=Roads&z=1&x=2&y=4");
            Assert.StartsWith("HTTP/1.0 200", tile.Head);
            using (Bitmap blank = new Bitmap(new MemoryStream(tile.Body)))
            {
                // Row (1, 2, 4) holds NULL, and the answer must still decode as a 256 by 256
                // image.
                Assert.Equal(new Size(256, 256), blank.Size);
            }
        }

        [Theory]
        [InlineData("/GetTile.aspx?t=Rivers&z=1&x=2&y=3", "Path to tile sets not valid")]
        [InlineData("/GetTile.aspx?t=Roads&z=9&x=2&y=3", "Unable to find tile")]
        [InlineData("/GetTile.aspx?t=../TileSets&z=1&x=2&y=3", "Path to tile sets not valid")]
        public void GetTileAnswers500ForAMissingTileSetOrTile(string url, string message)
        {
            MakeTileSet();
            // The name ../TileSets leads to this copy, outside the TileSets folder.
            File.Copy(Path.Combine(root, "TileSets", "Roads", "Roads.db3"), Path.Combine(root, "TileSets.db3"));

            Http answer = Http.Get(server.Port, url);
            Assert.StartsWith("HTTP/1.0 500", answer.Head);
            Assert.StartsWith(message, answer.Text);
        }

        [Fact]
        public void PostWithABodyAnswers501()
        {
            Http answer = Http.Send(server.Port, "POST /data HTTP/1.0\r\nContent-Length: 5\r\n\r\nhello");
            // Http.Send reads until the stream ends, so this also needs the server to close the
            // connection after answering.
            Assert.StartsWith("HTTP/1.0 501 Not Supported", answer.Head);
        }

        /// <summary>
        /// Builds TileSets/Roads/Roads.db3 with one row holding StoredTile and one holding NULL.
        /// Here z=1, x=2, y=3 hits the first row, y=4 hits the second, and z=9 matches neither.
        /// </summary>
        void MakeTileSet()
        {
            string folder = Directory.CreateDirectory(Path.Combine(root, "TileSets", "Roads")).FullName;
            using (SQLiteConnection db = new SQLiteConnection("Data Source=" + Path.Combine(folder, "Roads.db3")))
            {
                db.Open();
                using (SQLiteCommand command = db.CreateCommand())
                {
                    command.CommandText = "CREATE TABLE tiles (zoom_level INTEGER, tile_column INTEGER, tile_row INTEGER, tile_data BLOB)";
                    command.ExecuteNonQuery();
                    command.CommandText = "INSERT INTO tiles VALUES (1, 2, 3, @data), (1, 2, 4, NULL)";
                    command.Parameters.AddWithValue("@data", StoredTile);
                    command.ExecuteNonQuery();
                }
            }
        }
    }
}
