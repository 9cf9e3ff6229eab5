using System;
using System.Windows.Forms;

namespace WhereAreMyAircraft
{
    static class Program
    {
        /// <summary>
        /// The main window is a singleton; closing it through ShutDown ends the message loop.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(MainDialog.Instance);
        }
    }
}
