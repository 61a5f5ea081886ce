namespace AutoUpdate
{
    using System;
    using System.Threading;
    using System.Windows.Forms;
    using System.IO;
    using System.Diagnostics;
    using AutoUpdate.Engine;

    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            try
            {
                Run(new UpdaterOptions(args, AppDomain.CurrentDomain.BaseDirectory));
            }
            catch (Exception error)
            {
                Trace.WriteLine(error);
                MessageBox.Show(
                    "The updater couldn't be started.\r\n\r\n" + error.Message,
                    "Bralador Updater",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        private static void Run(UpdaterOptions options)
        {
            // When this returns true, this process does nothing more. The question below is left
            // to the copy, so it is asked once.
            if (options.BecomeBraladorUpdate(Application.ExecutablePath))
                return;

            // Asks only when both Bralador.exe and the backup folder are missing. A backup folder
            // left by an interrupted update still needs recovery, even if Bralador.exe is absent.
            if (!File.Exists(Path.Combine(options.Folder, "Bralador.exe"))
             && !Directory.Exists(Path.Combine(options.Folder, UpdateEngine.BACKUP_FOLDER))
             && MessageBox.Show(
                    "Bralador isn't in this folder:\r\n\r\n" + options.Folder +
                        "\r\n\r\nInstall it here?",
                    "Bralador Updater",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            options.CleanUp();

            // The name is derived from the folder, so updaters for different folders don't block
            // each other. Trimming and lowercasing make "C:\Bralador\" and "c:\bralador" give the same
            // name.
            var mutexName = "BraladorUpdate_" + options.Folder.TrimEnd('\\').ToLowerInvariant().GetHashCode().ToString("X8");
            bool ownership;

            // The mutex stays held until the form closes, so a second start for the same folder
            // gets ownership false.
            using (new Mutex(true, mutexName, out ownership))
            {
                if (ownership)
                    Application.Run(new frmBraladorUpdate(options));
                else
                    MessageBox.Show(
                        "The updater is running already.",
                        "Bralador Updater",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
            }
        }
    }
}
