namespace AutoUpdate
{
    using System;
    using System.Diagnostics;
    using System.IO;

    /// <summary>
    /// What the updater was started for. The only argument is the Bralador folder; without it the
    /// updater's own folder is used. The hand-off copy is started with the folder as its argument.
    /// </summary>
    public class UpdaterOptions
    {
        /// <summary>
        /// Hand-off copies are named BraladorUpdate.&lt;id&gt;.exe, in Folder. The backup folder
        /// BraladorUpdate.backup is a folder, so CleanUp, which removes files only, never touches it.
        /// </summary>
        private const string COPY_PREFIX = "BraladorUpdate.";

        private string m_ExePath;

        public UpdaterOptions(string[] args, string baseDirectory)
        {
            if (args.Length > 1)
                throw new ArgumentException("Start it as: AutoUpdate.exe [Bralador folder]");

            var folder = args.Length == 1 ? args[0] : baseDirectory;
            Folder = Path.GetFullPath(folder).TrimEnd('\\', '/');

            if (!Directory.Exists(Folder))
                throw new DirectoryNotFoundException("The folder " + Folder + " doesn't exist.");
        }

        /// <summary>
        /// The Bralador folder, a full path without a trailing separator.
        /// </summary>
        public string Folder { get; private set; }

        /// <summary>
        /// The installed updater copies itself to BraladorUpdate.&lt;id&gt;.exe in Folder, starts the
        /// copy with Folder and returns true. The copy returns false and goes on, so the installed
        /// updater's file is free to be replaced.
        /// </summary>
        public bool BecomeBraladorUpdate(string exePath)
        {
            m_ExePath = Path.GetFullPath(exePath);
            if (Path.GetFileName(m_ExePath).StartsWith(COPY_PREFIX, StringComparison.OrdinalIgnoreCase))
                return false;

            var copy = Path.Combine(Folder, COPY_PREFIX + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
            File.Copy(m_ExePath, copy);
            // The copy reads its settings from its own .config.
            if (File.Exists(m_ExePath + ".config"))
                File.Copy(m_ExePath + ".config", copy + ".config");

            Process.Start(new ProcessStartInfo(copy, "\"" + Folder + "\"")
            {
                UseShellExecute = false,
                WorkingDirectory = Folder
            });
            return true;
        }

        /// <summary>
        /// Removes the copies left by earlier hand-offs, but not the running one. A copy that is
        /// still running can't be removed and is left for a later run.
        /// </summary>
        public void CleanUp()
        {
            foreach (var file in Directory.GetFiles(Folder, COPY_PREFIX + "*"))
            {
                if (m_ExePath != null && file.StartsWith(m_ExePath, StringComparison.OrdinalIgnoreCase))
                    continue;
                try
                {
                    File.Delete(file);
                }
                catch (Exception error)
                {
                    Trace.WriteLine(error);
                }
            }
        }
    }
}
