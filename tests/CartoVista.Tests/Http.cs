using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CartoVista.Tests
{
    // Sends one raw request to the server on localhost and splits its answer into head and body.
    class Http
    {
        public string Head;
        public byte[] Body;

        public string Text => Encoding.ASCII.GetString(Body);

        public static Http Send(int port, string request)
        {
            using (TcpClient client = Connect(port))
            using (MemoryStream answer = new MemoryStream())
            {
                NetworkStream stream = client.GetStream();
                byte[] bytes = Encoding.ASCII.GetBytes(request);
                stream.Write(bytes, 0, bytes.Length);
                stream.CopyTo(answer);
                byte[] all = answer.ToArray();
                // The server ends its header lines with the platform's new line.
                string blankLine = Environment.NewLine + Environment.NewLine;
                int end = Encoding.ASCII.GetString(all).IndexOf(blankLine) + blankLine.Length;
                return new Http { Head = Encoding.ASCII.GetString(all, 0, end), Body = all.Skip(end).ToArray() };
            }
        }

        public static Http Get(int port, string url) => Send(port, "GET " + url + " HTTP/1.0\r\n\r\n");

        // The server listens on its own thread, so the first connection may come before it does.
        static TcpClient Connect(int port)
        {
            for (int tries = 0; ; tries++)
            {
                try
                {
                    return new TcpClient("localhost", port);
                }
                catch (SocketException) when (tries < 50)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}
