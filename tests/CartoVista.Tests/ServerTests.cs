using System;
using System.IO;
using CartoVistaPublisher.Core.HTTPServer;
using Xunit;

namespace CartoVista.Tests
{
    public class ServerTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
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
        }
    }
}
