/*
 * Starts the Windows Forms app: it turns on visual styles, sets the default text rendering, and
 * runs the message loop on a new MainWindow until that window closes.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace IxteLor
{
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        private static void Main()
        {            
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);            
            Application.Run(new MainWindow());
        }
    }
}
