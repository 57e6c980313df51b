/*
 * A window that runs the local HTTP server over the executable's folder and opens its start page
 * in the browser. The constructor starts a server on a free port and then performs the open action
 * at once. End stops the server and re-enables Open, which starts a new server on the port shown
 * in the read-only text box before opening the page again.
 */
using CartoVistaPublisher.Core.HTTPServer;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace CartoVistaViewer
{
    public partial class MainForm : Form
    {
        private TelveRoHttpServer HTTPMapServer { get; set; }

        public MainForm()
        {
            this.InitializeComponent();

            this.StartServer(0);
            openButton_Click(null, null);
        }

        private void endButton_Click(object sender, EventArgs e)
        {
            this.HTTPMapServer.End();
            this.HTTPMapServer = null;

            this.openButton.Enabled = true;
            this.endButton.Enabled = false;
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (this.HTTPMapServer != null)
            {
                this.HTTPMapServer.End();
            }
        }

        /// <summary>
        /// Opens the first of index.html, default.html, index-en.html or index-fr.html found beside
        /// the executable. If none exists, the URL ends at the root, which the server maps to
        /// index.html. The port comes from the text box, so reopening reuses the previous server's
        /// port.
        /// </summary>
        private void openButton_Click(object sender, EventArgs e)
        {
            int newPort = 0;

            if (!int.TryParse(this.portTextBox.Text, out newPort))
            {
                return;
            }

            if (this.HTTPMapServer == null)
            {
                this.StartServer(newPort);
            }

            string openPage = string.Empty;
            if (File.Exists(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "index.html")))
            {
                openPage = "index.html";
            }
            else if (File.Exists(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "default.html")))
            {
                openPage = "default.html";
            }
            else if (File.Exists(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "index-en.html")))
            {
                openPage = "index-en.html";
            }
            else if (File.Exists(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "index-fr.html")))
            {
                openPage = "index-fr.html";
            }

            this.txtBoxURL.Text = "http://localhost:" + this.HTTPMapServer.Port.ToString() + "/" + openPage;

            // On Unix, xdg-open receives the URL; elsewhere, Process.Start hands the URL itself to
            // the shell.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                System.Diagnostics.Process.Start("xdg-open", this.txtBoxURL.Text);
            }
            else
            {
                System.Diagnostics.Process.Start(this.txtBoxURL.Text);
            }

            this.openButton.Enabled = false;
            this.endButton.Enabled = true;
        }

        private void StartServer(int port = 0)
        {
            this.HTTPMapServer = new TelveRoHttpServer(port);
            this.HTTPMapServer.Start();
            // Each processor copies ServerRoot when its connection is accepted, so setting it just
            // after Start still reaches requests that arrive afterwards.
            this.HTTPMapServer.ServerRoot = Path.GetDirectoryName(Application.ExecutablePath);
            this.portTextBox.Text = this.HTTPMapServer.Port.ToString();
        }
    }
}
