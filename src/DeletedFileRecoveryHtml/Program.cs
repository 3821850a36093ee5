/*
 * Starts TEA-disk: a Windows Forms program whose one window is RecoveryShell.
 */
using System;
using System.Windows.Forms;

namespace DeletedFileRecoveryHtml
{
    internal static class Program
    {
        /// <summary>
        /// The WebBrowser control and the folder dialogs need a single-threaded apartment.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new RecoveryShell());
        }
    }
}
