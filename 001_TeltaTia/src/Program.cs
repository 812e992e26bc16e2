using System;
using System.Windows.Forms;

namespace TeltaTia
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the admin console.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
