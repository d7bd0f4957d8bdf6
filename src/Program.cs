using System;
using System.Windows.Forms;

namespace TorlaRa.CRM.BRIDEVIK.DocumentUploader
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application. The arguments are files to queue; Form1_Shown
        /// reads them from the command line.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
}
