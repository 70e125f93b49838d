/*
 * Entry point: takes the backup file path from the command line or an open-file dialog and runs
 * MainForm on it until the window closes.
 */
using System;
using System.Windows.Forms;

namespace MFC400_Sensor_Parameters_Restorer
{
    static class Program
    {
        /// <summary>
        /// Restores the parameter backup file named on the command line, or asks for one.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Only the first argument is used; any further ones are ignored.
            string backupFilePath = args.Length > 0 ? args[0] : null;

            if (backupFilePath == null)
            {
                using (OpenFileDialog dialog = new OpenFileDialog())
                {
                    dialog.Title = "Open parameter backup file";
                    // Cancelling the dialog ends the program without opening the window.
                    if (dialog.ShowDialog() != DialogResult.OK)
                        return;
                    backupFilePath = dialog.FileName;
                }
            }
            Application.Run(new MainForm(backupFilePath));
        }
    }
}
