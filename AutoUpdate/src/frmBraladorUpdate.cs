namespace AutoUpdate
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;
    using System.Windows.Forms;
    using AutoUpdate.Engine;
    using AutoUpdate.Properties;

    /// <summary>
    /// The updater's only screen. When shown it checks: puts back an interrupted install, reads
    /// the manifest, updates the updater itself, makes the plan and shows the installed version
    /// against the manifest's. Update downloads and installs the plan. The engine runs off the UI
    /// thread.
    /// </summary>
    public partial class frmBraladorUpdate : Form
    {
        private readonly UpdaterOptions m_Options;
        private readonly UpdateEngine m_Engine;
        private UpdateManifest m_Manifest;
        private UpdatePlan m_Plan;
        private bool m_UpdaterUpdated;

        public frmBraladorUpdate(UpdaterOptions options)
        {
            InitializeComponent();

            m_Options = options;
            m_Engine = new UpdateEngine(options.Folder, CreateSource(Settings.Default.UpdateLocation));
            // Progress is reported on the worker thread.
            m_Engine.Progress = (text, done) => Post(() => ShowProgress(text, done));

            lblFolder.Text = "Folder: " + options.Folder;
        }

        /// <summary>
        /// A URL gives an HttpUpdateSource, anything else a FolderUpdateSource.
        /// </summary>
        private static IUpdateSource CreateSource(string location)
        {
            if (location.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
             || location.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return new HttpUpdateSource(location);
            return new FolderUpdateSource(location);
        }

        /// <summary>
        /// Replaces the installed updater when the manifest's is newer than the running one and
        /// the installed file isn't the manifest's already. The running updater is the hand-off
        /// copy, so the installed file is free. A running updater without a file version counts
        /// as 0.
        /// </summary>
        internal static bool UpdateUpdater(UpdateEngine engine, UpdateManifest manifest, string folder, string runningExe)
        {
            if (manifest.Updater == null)
                return false;

            var running = ReleaseVersion.OfFile(runningExe);
            var installed = Path.Combine(folder, manifest.Updater.LocalPath);
            if ((running != null && running.Number >= manifest.UpdaterVersion)
             || UpdateEngine.IsFile(installed, manifest.Updater))
                return false;

            engine.Progress("Updating the updater ...", 0);
            engine.Fetch(manifest.Updater, installed);
            return true;
        }

        private void frmBraladorUpdate_Shown(object sender, EventArgs e)
        {
            RunInBackground("Checking for updates ...",
                () =>
                {
                    // An install left half done is put back before the folder is compared.
                    if (!m_Engine.RecoverInterrupted())
                        throw new UpdateException("An earlier update was left half done, and not every file " +
                            "could be put back. Please close all programs, or restart the computer, " +
                            "and run the updater again.");

                    m_Manifest = m_Engine.ReadManifest(Settings.Default.ManifestName);
                    m_UpdaterUpdated = UpdateUpdater(m_Engine, m_Manifest, m_Options.Folder, Application.ExecutablePath);
                    m_Plan = m_Engine.MakePlan(m_Manifest);
                },
                () =>
                {
                    ShowPlan();
                    // The user agreed to install in a folder without Bralador.
                    if (m_Plan.Any && !File.Exists(m_Engine.BraladorPath))
                        btnUpdate_Click(this, EventArgs.Empty);
                });
        }

        private void ShowPlan()
        {
            lblInstalled.Text = "Installed: " + (m_Plan.Installed != null ? m_Plan.Installed.ToString() : "none");
            lblAvailable.Text = "Available: " + m_Manifest.Main.Version + " of " + m_Manifest.Main.ReleaseDate;
            pbProgress.Value = 0;

            if (m_Plan.InstalledIsNewer)
                lblStatus.Text = "The installed version is newer than the available one. Nothing to do.";
            else if (!m_Plan.Any)
                lblStatus.Text = "Bralador is up to date.";
            else
            {
                lblStatus.Text = string.Format("An update is available: {0} file(s) to install, {1} to remove.",
                    m_Plan.ToInstall.Count, m_Plan.ToDelete.Count);
                btnUpdate.Text = m_Plan.Installed == null ? "Install" : "Update";
                btnUpdate.Enabled = true;
            }

            lblStatus.Text += UpdaterNote;
        }

        private string UpdaterNote
        {
            get { return m_UpdaterUpdated ? "\r\nThe updater itself was updated." : string.Empty; }
        }

        private void btnUpdate_Click(object sender, EventArgs e)
        {
            // Bralador's files can't be replaced while it runs from this folder.
            while (m_Engine.RunningBralador().Count > 0)
                if (MessageBox.Show(
                        "Please close Bralador first, then click Retry.",
                        "Bralador Updater",
                        MessageBoxButtons.RetryCancel,
                        MessageBoxIcon.Warning) != DialogResult.Retry)
                    return;

            btnUpdate.Enabled = false;
            RunInBackground("Downloading ...",
                () =>
                {
                    m_Engine.Download(m_Plan);
                    m_Engine.Install(m_Plan);
                    m_Plan = m_Engine.MakePlan(m_Manifest);
                },
                () =>
                {
                    ShowPlan();
                    lblStatus.Text = "Bralador " + m_Manifest.Main.Version + " was installed." + UpdaterNote;
                });
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void ShowProgress(string text, double done)
        {
            lblStatus.Text = text;
            pbProgress.Value = (int)Math.Round(100 * Math.Max(0, Math.Min(1, done)));
        }

        /// <summary>
        /// Runs work on a worker thread, then done on the UI thread. An error's message is shown
        /// instead; an UpdateException's message is meant for the user.
        /// </summary>
        private void RunInBackground(string status, Action work, Action done)
        {
            lblStatus.Text = status;
            var worker = new Thread(() =>
                {
                    Exception failure = null;
                    try
                    {
                        work();
                    }
                    catch (Exception error)
                    {
                        Trace.WriteLine(error);
                        failure = error;
                    }
                    Post(() =>
                        {
                            if (failure == null)
                                done();
                            else
                                ShowError(failure);
                        });
                })
            {
                IsBackground = true
            };
            worker.Start();
        }

        private void ShowError(Exception error)
        {
            pbProgress.Value = 0;
            lblStatus.Text = error.Message;
            MessageBox.Show(error.Message, "Bralador Updater", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private void Post(Action action)
        {
            // BeginInvoke throws once the window is gone; there is nothing left to show then.
            try
            {
                BeginInvoke(action);
            }
            catch (InvalidOperationException)
            {
            }
        }
    }
}
