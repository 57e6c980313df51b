/*
 * Listens on a loopback TCP port and hands each accepted connection to a new TelveRoHttpProcessor
 * running on its own background thread. Each processor gets ServerRoot and Port as they stand at
 * the moment of acceptance. Start runs the accept loop on a background thread, and End clears the
 * active flag and stops the listener, which ends that loop. The static mtypes table maps
 * upper-cased file extensions to content types for the processor.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Diagnostics;

namespace CartoVistaPublisher.Core.HTTPServer
{
    public class TelveRoHttpServer
    {
        private TcpListener listener;
        public int Port { get; protected set; }
        private bool is_active = true;
        private TelveRoHttpProcessor Processor;

        /// <summary>
        /// Binding port 0 lets the OS pick a free port, which is read back and then released. It is
        /// known to be free only at that moment, and listen binds it again later.
        /// </summary>
        public static int GetRandomUnusedPort()
        {
            var listener = new TcpListener(IPAddress.Any, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private Thread thread { get; set; }
        public string ServerRoot { get; set; }

        /// <summary>
        /// Port 0 means a free port is picked now, so Port is known before Start is called.
        /// </summary>
        public TelveRoHttpServer(int thePort = 0)
        {
            if (thePort == 0)
            {
                Port = GetRandomUnusedPort();
            }
            else
            {
                Port = thePort;
            }
        }

        public void Start()
        {
            this.thread = new Thread(this.listen)
            {
                IsBackground = true
            };
            this.thread.Start();
        }

        private void listen()
        {
            // Bound to the loopback address only, so the server accepts only local connections.
            this.listener = new TcpListener(IPAddress.Loopback, Port);

            try
            {
                this.listener.Start();
                while (is_active)
                {
                    try
                    {
                        TcpClient s = this.listener.AcceptTcpClient();
                        this.Processor = new TelveRoHttpProcessor(s, this)
                        {
                            ServerRoot = this.ServerRoot,
                            Port = Port
                        };
                        
                        Thread thread = new Thread(new ThreadStart(Processor.Process))
                        {
                            IsBackground = true
                        };
                        thread.Start();
                    }
                    catch (System.InvalidOperationException)
                    {
                        is_active = false;
                    }
                    catch (System.Net.Sockets.SocketException)
                    {
                        is_active = false;
                    }
                }
            }
            catch (Exception)
            { }
        }

        public void End()
        {
            this.is_active = false;
            // Stopping the listener makes a blocked AcceptTcpClient throw SocketException, which
            // clears is_active and ends the loop.
            this.listener.Stop();
            this.thread = null;
        }

        /// <summary>
        /// Keys include the dot and are upper case to match the lookup in MimeType.
        /// </summary>
        public static Dictionary<string, string> mtypes = new Dictionary<string, string>() {
            {".PDF", "application/pdf"},
            {".JPG", "image/jpeg"},
            {".PNG", "image/png"},
            {".GIF", "image/gif"},
            {".TIFF", "image/tiff"},
            {".TIF", "image/tiff"},
            {".CSS", "text/css"},
            {".JS", "application/javascript"},
            {".HTML", "text/html"},
            {".XML", "application/xml"},
            {".WOFF", "application/x-font-woff"},
            {".TTF", "application/octet-stream"},
            {".SVG", "image/svg+xml"}
        };
    }
}
