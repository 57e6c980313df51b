/*
 * Drives the viewer form end to end: showing it starts a server and hands its address to the
 * program named in BROWSER. The test then clicks end and open in turn and closes the form,
 * checking each time whether the port still takes connections and how many pages the script has
 * noted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using CartoVistaViewer;
using Xunit;

namespace CartoVista.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void ViewerServesItsFolderOpensThePageAndEndAndOpenStopAndRestartIt()
        {
            // xdg-open hands the page to the program in BROWSER: here, a script that notes it.
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            string browser = Path.Combine(folder, "browser.sh");
            string opened = Path.Combine(folder, "opened");
            // Each run appends its argument as one line, so the line count of opened is the number
            // of pages opened so far.
            File.WriteAllText(browser, "#!/bin/sh\necho \"$1\" >> '" + opened + "'\n");
            // WriteAllText leaves the script without execute permission, and without it the script
            // cannot be run.
            Process.Start("chmod", "+x " + browser).WaitForExit();
            Environment.SetEnvironmentVariable("BROWSER", browser);

            using (MainForm form = new MainForm())
            {
                form.Show();
                int port = int.Parse(form.Controls["portTextBox"].Text);
                string url = form.Controls["txtBoxURL"].Text;
                // The 200 answer for the executable's own file name shows that the executable's
                // folder is served.
                string served = "/" + Path.GetFileName(Application.ExecutablePath);

                Assert.StartsWith("http://localhost:" + port + "/", url);
                Assert.StartsWith("HTTP/1.0 200", Http.Get(port, served).Head);
                WaitForPages(opened, 1);
                Assert.Equal(url, File.ReadAllLines(opened)[0]);

                ((Button)form.Controls["endButton"]).PerformClick();
                Assert.Throws<SocketException>(() => new TcpClient("localhost", port).Dispose());
                Assert.True(form.Controls["openButton"].Enabled);
                Assert.False(form.Controls["endButton"].Enabled);

                ((Button)form.Controls["openButton"]).PerformClick();
                Assert.StartsWith("HTTP/1.0 200", Http.Get(port, served).Head);
                WaitForPages(opened, 2);

                form.Close();
                Assert.Throws<SocketException>(() => new TcpClient("localhost", port).Dispose());
            }
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Polls every 100 ms for at most 100 tries, about ten seconds, because the script runs
        /// apart from the test. The final assert needs exactly count lines, so an extra opening
        /// also fails, e.g. count 2 with three lines.
        /// </summary>
        static void WaitForPages(string opened, int count)
        {
            for (int tries = 0; tries < 100 && (!File.Exists(opened) || File.ReadAllLines(opened).Length < count); tries++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal(count, File.ReadAllLines(opened).Length);
        }
    }
}
