using System;
using System.Windows.Forms;

namespace Cinema
{
    static class Program
    {
        /// <summary>
        /// Loads config.ini, shows the Wizard and Test sections when started with "debug", and
        /// runs the main window.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            AppConfig.Load();
            Interface.Debug = Array.IndexOf(args, "debug") >= 0;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
}
