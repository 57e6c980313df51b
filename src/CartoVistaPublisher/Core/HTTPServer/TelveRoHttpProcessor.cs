/*
 * Handles one accepted TCP connection as a minimal HTTP/1.0 exchange. Process reads the request
 * line and headers byte by byte from a buffered socket stream, then dispatches on the method. A
 * GET either serves a file from ServerRoot, with its content type taken from the server's shared
 * mtypes table, or, when the path ends in GETTILE.ASPX, looks up one tile image in a SQLite
 * database under ServerRoot/TileSets. A POST body is read into memory and answered with 501, as is
 * any other method. Responses go to a StreamWriter over the same socket: headers as text lines,
 * and bodies through its BaseStream after a flush.
 */
using System;
using System.IO;
using System.Collections;
using System.Text;
using System.Net.Sockets;
using System.Diagnostics;
using System.Data.SQLite;
using System.Drawing;
using System.Drawing.Imaging;
using System.Web;

namespace CartoVistaPublisher.Core.HTTPServer
{
    /// <summary>
    /// Serves exactly one request per instance: parseRequest and readHeaders fill the request
    /// fields below, and the handlers then read them.
    /// </summary>
    public class TelveRoHttpProcessor
    {
        public TcpClient Socket;
        public string ServerRoot { get; set; }
        public int Port { get; set; }
        /// <summary>
        /// Header names are kept exactly as sent, so lookups such as Content-Length in
        /// handlePOSTRequest must match the client's casing. A repeated header keeps only its last
        /// value.
        /// </summary>
        public Hashtable httpHeaders = new Hashtable();

        /// <summary>
        /// Chunk size for reading POST bodies; each Read asks for this many bytes or for what
        /// remains, whichever is smaller.
        /// </summary>
        const int BUF_SIZE = 4096;
        string http_method;
        string http_url;
        string http_protocol_versionstring;
        /// <summary>
        /// 10 * 1024 * 1024 = 10485760 bytes. A larger declared Content-Length throws before any
        /// body byte is read.
        /// </summary>
        static int MAX_POST_SIZE = 10 * 1024 * 1024; // 10MB
        private TelveRoHttpServer srv;

        public TelveRoHttpProcessor(TcpClient s, TelveRoHttpServer srv)
        {
            this.Socket = s;
            this.srv = srv;
        }

        /// <summary>
        /// Reads one byte at a time so that no byte past the line end is consumed. CR is dropped,
        /// LF ends the line, and end of stream returns what was gathered, which is empty if nothing
        /// was. Each byte becomes the char with the same code, so multi-byte UTF-8 sequences are
        /// not decoded.
        /// </summary>
        string streamReadLine(Stream inputStream)
        {
            int next_char;
            string data = "";
            while (true)
            {
                next_char = inputStream.ReadByte();
                if (next_char == '\n') { break; }
                if (next_char == '\r') { continue; }
                if (next_char == -1) { break; };
                data += System.Convert.ToChar(next_char);
            }
            return data;
        }

        /// <summary>
        /// Any exception, such as a malformed request line or header, is swallowed by the outer
        /// catch, so the connection ends with whatever had been written, possibly nothing.
        /// </summary>
        public void Process()
        {
            // we can't use a StreamReader for input, because it buffers up extra data on us inside it's
            // "processed" view of the world, and we want the data raw after the headers
            try
            {
                // Reads go through rawIn and responses through outputStream, but both wrap the
                // same network stream.
                Stream rawIn = new BufferedStream(Socket.GetStream());
                try
                {
                    // Disposing the writer at the end of this block flushes it and closes the
                    // streams it wraps.
                    using (StreamWriter outputStream = new StreamWriter(new BufferedStream(Socket.GetStream())))
                    {
                        // process the request
                        parseRequest(rawIn);
                        // Headers must be consumed before dispatch so that, for POST, rawIn sits
                        // at the first body byte.
                        readHeaders(rawIn);
                        // parseRequest upper-cased the method, so "get" or "Get" also match here.
                        if (http_method.Equals("GET"))
                        {
                            handleGETRequest(outputStream);
                        }
                        else if (http_method.Equals("POST"))
                        {
                            handlePOSTRequest(outputStream, rawIn);
                        }
                        else
                        {
                            outputStream.WriteLine("HTTP/1.0 501 Not Supported");
                            outputStream.WriteLine("Content-Type: text/plain");
                            outputStream.WriteLine("Connection: close");
                            outputStream.WriteLine("");
                        }
                        outputStream.Flush();
                    }
                }
                finally
                {
                    rawIn.Dispose();
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Expects exactly three space-separated parts. For example, "GET /a.png HTTP/1.1" gives
        /// method GET, url /a.png and version HTTP/1.1. An empty line, or a URL containing a raw
        /// space, gives another count and throws.
        /// </summary>
        private void parseRequest(Stream inputStream)
        {
            string request = streamReadLine(inputStream);
            string[] tokens = request.Split(' ');
            if (tokens.Length != 3)
            {
                throw new Exception("invalid http request line");
            }
            http_method = tokens[0].ToUpper();
            http_url = tokens[1];
            http_protocol_versionstring = tokens[2];
            Console.WriteLine("starting: " + request);
        }

        /// <summary>
        /// Stores headers until the blank line that ends them. Because streamReadLine returns an
        /// empty string at end of stream, a connection closed mid-headers also ends the loop
        /// through the empty-line branch.
        /// </summary>
        private void readHeaders(Stream inputStream)
        {
            Console.WriteLine("readHeaders()");
            String line;
            for (;;)
            {
                line = streamReadLine(inputStream);
                if (line == null)
                {
                    break;
                }
                if (line.Equals(""))
                {
                    Console.WriteLine("got headers");
                    return;
                }

                // Only the first colon splits, so "Host: localhost:8080" keeps its port in the
                // value.
                int separator = line.IndexOf(':');
                if (separator == -1)
                {
                    throw new Exception("invalid http header line: " + line);
                }
                String name = line.Substring(0, separator);
                int pos = separator + 1;
                // Only spaces directly after the colon are removed; tabs and trailing spaces stay
                // in the value.
                while ((pos < line.Length) && (line[pos] == ' '))
                {
                    pos++; // strip any spaces
                }

                string value = line.Substring(pos, line.Length - pos);
                Console.WriteLine("header: {0}:{1}", name, value);
                httpHeaders[name] = value;
            }
        }

        /// <summary>
        /// When ServerRoot is unset or is not an existing folder, nothing is written, and the
        /// client sees the connection close with no status line.
        /// </summary>
        void handleGETRequest(StreamWriter outputStream)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(ServerRoot) && Directory.Exists(ServerRoot))
                {
                    // The whole URL, query included, is percent-decoded before the query is split
                    // off, so an encoded %3F also acts as the query separator.
                    string rootPath = System.Web.HttpUtility.UrlDecode(http_url);

                    // The bare root URL maps to index.html under ServerRoot.
                    if (rootPath == "/")
                    {
                        rootPath = "/index.html";
                    }

                    // Plain concatenation relies on the decoded URL starting with a slash; for
                    // example, root /srv/site and /img/a.png give /srv/site/img/a.png.
                    string filePath = ServerRoot + rootPath;
                    string relPath = rootPath;

                    if (rootPath.Contains("?"))
                    {
                        filePath = ServerRoot + rootPath.Substring(0, rootPath.IndexOf('?'));
                        relPath = rootPath.Substring(0, rootPath.IndexOf('?'));
                    }

                    // A case-insensitive suffix test on the path without its query; for example,
                    // /TileSets/roads/GetTile.aspx matches. The tile handler receives rootPath
                    // with its query so it can read the parameters.
                    if (relPath.Length >= "GETTILE.ASPX".Length && relPath.Substring(relPath.Length - "GETTILE.ASPX".Length).ToUpper() == "GETTILE.ASPX")
                    {
                        SimpleProcessASPX(rootPath, outputStream);
                    }
                    else if (File.Exists(filePath) && IsInFolder(filePath, ServerRoot))
                    {
                        // Reached only when the file exists and its resolved path stays under
                        // ServerRoot, so a URL like /../other.txt falls through to 404.
                        outputStream.WriteLine("HTTP/1.0 200 OK");
                        outputStream.WriteLine("Content-Type: " + MimeType(filePath));
                        outputStream.WriteLine("Connection: close");
                        outputStream.WriteLine("Cache-Control: no-cache");
                        outputStream.WriteLine("Access-Control-Allow-Methods: {0}", "GET,POST,PUT");
                        outputStream.WriteLine("Access-Control-Allow-Origin: *");
                        outputStream.WriteLine("Cache-Control: max-age=0");
                        outputStream.WriteLine("Expires: -1");
                        outputStream.WriteLine("Expires: 0");
                        outputStream.WriteLine("Expires: Tue, 01 Jan 1980 1:00:00 GMT");
                        outputStream.WriteLine("Pragma: no-cache");
                        outputStream.WriteLine("");
                        // The header text must be flushed out of the writer before the raw bytes
                        // go to BaseStream; otherwise it would stay buffered and be sent after the
                        // body.
                        outputStream.Flush();

                        using (Stream source = File.Open(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                        {
                            // Copied as raw bytes, so binary files such as images pass through
                            // without any text encoding.
                            source.CopyTo(outputStream.BaseStream);
                        }

                        outputStream.BaseStream.Flush();
                    }
                    else
                    {
                        outputStream.WriteLine("HTTP/1.0 404 File Not Found");
                        outputStream.WriteLine("Content-Type: text/plain");
                        outputStream.WriteLine("Connection: close");
                        outputStream.WriteLine("");
                        outputStream.Flush();
                    }
                }
            }
            catch (Exception e)
            {
                // The body is the exception text, stack trace included, as plain text.
                outputStream.WriteLine("HTTP/1.0 500 Server Error");
                outputStream.WriteLine("Content-Type: text/plain");
                outputStream.WriteLine("Connection: close");
                outputStream.WriteLine("");
                outputStream.WriteLine(e.ToString());
                outputStream.Flush();
            }
        }

        /// <summary>
        /// Buffers up to Content-Length bytes in a MemoryStream, then replies 501 whatever the body
        /// held; with no Content-Length header, nothing is read. A non-numeric length makes
        /// Convert.ToInt32 throw, and that exception, like the size check, reaches Process's catch
        /// with no response written.
        /// </summary>
        void handlePOSTRequest(StreamWriter outputStream, Stream inputStream)
        {
            System.Console.WriteLine("get post data start");

            int content_len = 0;
            MemoryStream ms = new MemoryStream();
            if (this.httpHeaders.ContainsKey("Content-Length"))
            {
                content_len = Convert.ToInt32(this.httpHeaders["Content-Length"]);
                if (content_len > MAX_POST_SIZE)
                {
                    throw new Exception(
                        String.Format("POST Content-Length({0}) too big for this simple server", content_len));
                }

                byte[] buf = new byte[BUF_SIZE];
                int to_read = content_len;

                // Loops because Read may return fewer bytes than asked. For example,
                // Content-Length 10000 reads 4096, then 4096, then 1808.
                while (to_read > 0)
                {
                    Console.WriteLine("starting Read, to_read={0}", to_read);

                    int numread = inputStream.Read(buf, 0, Math.Min(BUF_SIZE, to_read));

                    Console.WriteLine("read finished, numread={0}", numread);
                    // A read of zero bytes while bytes remain means the client closed the
                    // connection early.
                    if (numread == 0)
                    {
                        if (to_read == 0)
                        {
                            break;
                        }

                        throw new Exception("client disconnected during post");
                    }
                    to_read -= numread;

                    ms.Write(buf, 0, numread);
                }

                ms.Seek(0, SeekOrigin.Begin);
            }
            Console.WriteLine("get post data end");

            outputStream.WriteLine("HTTP/1.0 501 Not Supported");
            outputStream.WriteLine("Content-Type: text/plain");
            outputStream.WriteLine("Connection: close");
            outputStream.WriteLine("");
            outputStream.Flush();
        }

        /// <summary>
        /// Looks up the upper-cased extension with its dot; for example, map.PNG gives .PNG and
        /// then image/png. An unknown or missing extension falls back to text/plain.
        /// </summary>
        private static string MimeType(string filePath)
        {
            FileInfo fi = new FileInfo(filePath);
            string extn = fi.Extension.ToUpper();

            if (TelveRoHttpServer.mtypes.ContainsKey(extn))
            {
                return TelveRoHttpServer.mtypes[extn];
            }
            return "text/plain";
        }

        // True where the path, with its ".." segments resolved, lies inside the folder.
        private static bool IsInFolder(string path, string folder)
        {
            // Adding one trailing separator makes the prefix test match whole folder names, so
            // folder /srv/site does not accept /srv/site2/a.txt. The ordinal test is
            // case-sensitive.
            string fullFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(fullFolder, StringComparison.Ordinal);
        }

        public string GetQueryStringValueFromRawUrl(string url, string queryStringKey)
        {
            try
            {
                var uriQuery = new Uri(HttpUtility.UrlDecode($"http://localhost/{url}", System.Text.Encoding.GetEncoding("ISO-8859-1")));
                return HttpUtility.ParseQueryString(uriQuery.Query).Get(queryStringKey);
            }
            catch
            {
                // failed to return
            }
            return null;
        }

        /// <summary>
        /// Serves one map tile. It reads zoom z, row r (or y), column c (or x) and tile set t from
        /// the query, opens ServerRoot/TileSets/&lt;t&gt;/&lt;t&gt;.db3, and sends the tile_data of
        /// the matching row as image/png. Each failure is answered with a 500 whose text says which
        /// step failed.
        /// </summary>
        public void SimpleProcessASPX(string url, StreamWriter outputStream)
        {
            try
            {
                string zoomLevel = GetQueryStringValueFromRawUrl(url, "z");
                string tileRow = GetQueryStringValueFromRawUrl(url, "r");
                if (string.IsNullOrWhiteSpace(tileRow))
                {
                    tileRow = GetQueryStringValueFromRawUrl(url, "y");
                }

                string tileColumn = GetQueryStringValueFromRawUrl(url, "c");
                if (string.IsNullOrWhiteSpace(tileColumn))
                {
                    tileColumn = GetQueryStringValueFromRawUrl(url, "x");
                }

                string tileSetName = GetQueryStringValueFromRawUrl(url, "t");

                if (string.IsNullOrWhiteSpace(tileSetName))
                {
                    // With no t parameter, the segment before the last names the tile set if the
                    // one before that is TileSets. For example, /TileSets/roads/GetTile.aspx?z=1
                    // splits into "", "TileSets", "roads", "GetTile.aspx?z=1" and gives roads.
                    string[] urlTokens = url.Replace("//", "/").Split("/".ToCharArray());
                    if (urlTokens.Length > 2 && urlTokens[urlTokens.Length - 3].ToUpper() == "TILESETS")
                    {
                        tileSetName = urlTokens[urlTokens.Length - 2];
                    }
                }

                // For example, roads gives TileSets/roads/roads.db3, which stays relative until it
                // is joined with ServerRoot below; a null name gives TileSets/.db3.
                string dbPath = Path.Combine("TileSets", tileSetName ?? string.Empty, tileSetName + ".db3");

                byte[] result = null;

                if (!string.IsNullOrEmpty(zoomLevel) && !string.IsNullOrEmpty(tileRow) && !string.IsNullOrEmpty(tileColumn) && !string.IsNullOrEmpty(dbPath))
                {
                    // A non-numeric value throws here, and the outer catch reports it as a 500.
                    int lev = Convert.ToInt32(zoomLevel);
                    int lat = Convert.ToInt32(tileRow);
                    int lon = Convert.ToInt32(tileColumn);

                    dbPath = Path.Combine(ServerRoot, dbPath);

                    // The resolved file must exist and stay under ServerRoot/TileSets, so a tile
                    // set name containing .. is refused.
                    if (!File.Exists(dbPath) || !IsInFolder(dbPath, Path.Combine(ServerRoot, "TileSets")))
                    {
                        outputStream.WriteLine("HTTP/1.0 500");
                        outputStream.WriteLine("Content-Type: text/html");
                        outputStream.WriteLine("Connection: close");
                        outputStream.WriteLine("Cache-Control: no-cache");
                        outputStream.WriteLine("Access-Control-Allow-Methods: {0}", "GET,POST,PUT");
                        outputStream.WriteLine("Access-Control-Allow-Origin: *");
                        outputStream.WriteLine("Cache-Control: max-age=0");
                        outputStream.WriteLine("Expires: -1");
                        outputStream.WriteLine("Expires: 0");
                        outputStream.WriteLine("Expires: Tue, 01 Jan 1980 1:00:00 GMT");
                        outputStream.WriteLine("Pragma: no-cache");
                        outputStream.WriteLine("");
                        outputStream.WriteLine("Path to tile sets not valid : " + dbPath);
                        outputStream.Flush();
                        return;
                    }

                    using (SQLiteConnection dbMap = new SQLiteConnection("Data Source=" + dbPath + ";Journal Mode=Off;Pooling=True;Max Pool Size=100;Version=3;New=False;Compress=True;"))
                    {
                        dbMap.Open();

                        using (SQLiteCommand command = dbMap.CreateCommand())
                        {
                            // The three numbers are bound as parameters, so query values reach
                            // SQLite only as integers.
                            command.CommandText = "Select tile_data from tiles WHERE zoom_level = @zoom_level AND tile_column = @tile_column AND tile_row = @tile_row";
                            command.Parameters.AddWithValue("@zoom_level", lev);
                            command.Parameters.AddWithValue("@tile_column", lon);
                            command.Parameters.AddWithValue("@tile_row", lat);

                            using (SQLiteDataReader rdr = command.ExecuteReader())
                            {
                                // Only the first matching row is used; when no row matches, the
                                // 500 body includes the query text.
                                if (rdr.Read())
                                {
                                    // A value that is not a byte array leaves result null, and the
                                    // blank image below replaces it.
                                    result = rdr[0] as byte[];
                                }
                                else
                                {
                                    outputStream.WriteLine("HTTP/1.0 500");
                                    outputStream.WriteLine("Content-Type: text/html");
                                    outputStream.WriteLine("Connection: close");
                                    outputStream.WriteLine("Cache-Control: no-cache");
                                    outputStream.WriteLine("Access-Control-Allow-Methods: {0}", "GET,POST,PUT");
                                    outputStream.WriteLine("Access-Control-Allow-Origin: *");
                                    outputStream.WriteLine("Cache-Control: max-age=0");
                                    outputStream.WriteLine("Expires: -1");
                                    outputStream.WriteLine("Expires: 0");
                                    outputStream.WriteLine("Expires: Tue, 01 Jan 1980 1:00:00 GMT");
                                    outputStream.WriteLine("Pragma: no-cache");
                                    outputStream.WriteLine("");
                                    outputStream.WriteLine("Unable to find tile in tile set : " + command.CommandText);
                                    outputStream.Flush();
                                    return;
                                }

                                rdr.Close();
                            }
                        }

                        dbMap.Close();
                    }

                    // Builds a 256 by 256 PNG filled with one solid color, so the client still
                    // receives an image.
                    if (result == null)
                    {
                        using (MemoryStream ms = new MemoryStream())
                        {
                            using (Bitmap bmpEmpty = new Bitmap(256, 256))
                            {
                                using (Graphics g = Graphics.FromImage(bmpEmpty))
                                {
                                    g.Clear(Color.FromArgb(212, 222, 248));
                                }

                                bmpEmpty.Save(ms, ImageFormat.Png);
                            }

                            result = ms.ToArray();
                        }
                    }

                    if (result != null)
                    {
                        outputStream.WriteLine("HTTP/1.0 200 OK");
                        outputStream.WriteLine("Content-Type: image/png");
                        outputStream.WriteLine("Connection: close");
                        outputStream.WriteLine("Cache-Control: no-cache");
                        outputStream.WriteLine("Access-Control-Allow-Methods: {0}", "GET,POST,PUT");
                        outputStream.WriteLine("Access-Control-Allow-Origin: *");
                        outputStream.WriteLine("Cache-Control: max-age=0");
                        outputStream.WriteLine("Expires: -1");
                        outputStream.WriteLine("Expires: 0");
                        outputStream.WriteLine("Expires: Tue, 01 Jan 1980 1:00:00 GMT");
                        outputStream.WriteLine("Pragma: no-cache");
                        outputStream.WriteLine("");
                        // The same order as in file serving: flush the header text, then write the
                        // image bytes to BaseStream.
                        outputStream.Flush();

                        outputStream.BaseStream.Write(result, 0, result.Length);
                        outputStream.BaseStream.Flush();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception in this method lands here, such as a failed number conversion or a
                // database error, and its full text becomes the body.
                outputStream.WriteLine("HTTP/1.0 500");
                outputStream.WriteLine("Content-Type: text/html");
                outputStream.WriteLine("Connection: close");
                outputStream.WriteLine("Cache-Control: no-cache");
                outputStream.WriteLine("Access-Control-Allow-Methods: {0}", "GET,POST,PUT");
                outputStream.WriteLine("Access-Control-Allow-Origin: *");
                outputStream.WriteLine("Cache-Control: max-age=0");
                outputStream.WriteLine("Expires: -1");
                outputStream.WriteLine("Expires: 0");
                outputStream.WriteLine("Expires: Tue, 01 Jan 1980 1:00:00 GMT");
                outputStream.WriteLine("Pragma: no-cache");
                outputStream.WriteLine("");
                outputStream.WriteLine("General exception in tile retrieval : " + ex.ToString());
                outputStream.Flush();
            }
        }
    }
}
