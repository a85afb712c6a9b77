/*
 * Sets the UI language from saved settings and runs the main window. Its static fields hold the
 * resource strings, update package, current device identity and device link that the forms share.
 */
using System;
using System.Globalization;
using System.Resources;
using System.Threading;
using System.Windows.Forms;
using ValvaNia;

namespace Update_II
{
    /// <summary>
    /// Starts the program and holds the objects that the forms and CUpdate share.
    /// </summary>
    static class Program
    {
        public static ResourceManager g_resMan = new ResourceManager("Update_II.Strings", typeof(Program).Assembly);
        public static CUpdate g_curUpdate = new CUpdate();
        public static CDeviceIdentity g_curDevice = new CDeviceIdentity();
        public static CCom2Device g_com2Dev = new CCom2Device();

        [STAThread]
        static void Main()
        {
            // Set before any form exists, so every g_resMan.GetString call in the form
            // constructors uses the saved language, which is stored as a numeric culture
            // identifier.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo((int)Properties.Settings.Default.uiLangCode);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FormMain());
        }
    }
}
