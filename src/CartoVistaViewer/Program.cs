/*
 * Starts the Windows Forms application on the main thread with visual styles and the installed UI
 * culture, then runs MainForm.
 */
using System;
using System.Windows.Forms;

namespace CartoVistaViewer
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Both the formatting culture and the resource culture follow the installed UI
            // language, so the form's localized resources are loaded to match it.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(System.Globalization.CultureInfo.InstalledUICulture.Name);
            System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(System.Globalization.CultureInfo.InstalledUICulture.Name);

            Application.Run(new MainForm());
        }
    }
}
