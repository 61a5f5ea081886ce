/*
 * Drives whole updater runs through the window. Each test seeds an install folder and a site
 * manifest with UpdateFolders, and may serve the site over HTTP. It then opens the window with
 * RunForm and waits until the status shows a finished check or an error. The asserts cover the
 * final status line and the install folder's files by hash, which show what was written, deleted,
 * recovered or left alone.
 */
namespace Bralador.Tests.Updater
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Windows.Forms;
    using AutoUpdate;
    using AutoUpdate.Engine;
    using Xunit;

    /// <summary>
    /// One test a job of the updater, through UpdaterOptions, frmBraladorUpdate and UpdateEngine
    /// as Program joins them, with the site's folder as the update location (the check and the fresh install:
    /// its address, over HTTP).
    /// </summary>
    public class UpdaterJobTests
    {
        [Fact]
        public void Check_ShowsInstalledAgainstManifest_AndUpToDate()
        {
            using (var folders = new UpdateFolders())
            {
                // The installed exe is a copy of the versioned assembly, so its version and hash
                // both equal the site's file and nothing needs updating.
                int version = UpdateFolders.VersionOfVersionedFile;
                folders.Manifest(version, folders.SiteFile("Bralador.exe", File.ReadAllBytes(UpdateFolders.VersionedFile)));
                File.Copy(UpdateFolders.VersionedFile, Path.Combine(folders.Install, "Bralador.exe"));
                folders.Serve();

                string installed = null;
                var status = folders.RunForm(form =>
                {
                    // lblInstalled is read on every pump, so the value kept is the one seen when
                    // the check first counts as done.
                    installed = UpdateFolders.Text(form, "lblInstalled");
                    return UpdateFolders.Checked(form);
                });

                Assert.Equal("Bralador is up to date.", status);
                Assert.Equal("Installed: " + new ReleaseVersion(version, null), installed);
            }
        }

        [Fact]
        public void Update_InstallsAndDeletes_SoTheFolderHoldsWhatTheManifestWants()
        {
            using (var folders = new UpdateFolders())
            {
                folders.InstallFile("Bralador.exe", "old program");
                folders.InstallFile("Old.dll", "removed by the update");
                // Settings.xml is not named in the manifest, so it must come through the update
                // unchanged.
                folders.InstallFile("Settings.xml", "not in the manifest");
                folders.Manifest(36013,
                    folders.SiteFile("Bralador.exe", "new program"),
                    folders.SiteFile("Notes.txt", "new notes"),
                    "<File Action=\"DeleteIfExists\" LocalPath=\"Old.dll\"/>");

                // The first wait ends when the check finishes; the click then starts the update,
                // and the same condition waits for its final line.
                var status = folders.RunForm(UpdateFolders.Checked,
                    form => ((Button)form.Controls.Find("btnUpdate", true)[0]).PerformClick());

                Assert.Equal("Bralador 3.6.13 was installed.", status);
                // In ordinal order: Old.dll is gone, Notes.txt was added, and Settings.xml is
                // kept.
                Assert.Equal(new[]
                    {
                        "Bralador.exe: " + UpdateFolders.Sha256("new program"),
                        "Notes.txt: " + UpdateFolders.Sha256("new notes"),
                        "Settings.xml: " + UpdateFolders.Sha256("not in the manifest")
                    }, folders.InstallState());
                // After a successful install the engine's backup and download folders must both be
                // gone.
                Assert.False(Directory.Exists(Path.Combine(folders.Install, UpdateEngine.BACKUP_FOLDER)));
                Assert.False(Directory.Exists(Path.Combine(folders.Install, UpdateEngine.DOWNLOAD_FOLDER)));
            }
        }

        [Fact]
        public void FreshInstall_InstallsEveryFile_WithoutAClick()
        {
            using (var folders = new UpdateFolders())
            {
                // Nothing is installed beforehand, so the install folder starts empty.
                folders.Manifest(36012,
                    folders.SiteFile("Bralador.exe", "program"),
                    folders.SiteFile("Notes.txt", "notes"));
                folders.Serve();

                // No action is passed, so no button is clicked during the run.
                var status = folders.RunForm(UpdateFolders.Checked);

                Assert.Equal("Bralador 3.6.12 was installed.", status);
                Assert.Equal(new[] { "Bralador.exe: " + UpdateFolders.Sha256("program"), "Notes.txt: " + UpdateFolders.Sha256("notes") },
                    folders.InstallState());
            }
        }

        [Fact]
        public void Recovery_PutsBackAnInterruptedInstall_BeforeChecking()
        {
            using (var folders = new UpdateFolders())
            {
                // The site's program equals the backed-up copy, so once recovery has run nothing
                // needs updating.
                folders.Manifest(36012, folders.SiteFile("Bralador.exe", "program"));
                // Left by an install that stopped after Bralador.exe was replaced and New.dll added.
                folders.InstallFile("Bralador.exe", "half installed");
                folders.InstallFile("New.dll", "added");
                folders.InstallFile(Path.Combine(UpdateEngine.BACKUP_FOLDER, "files", "Bralador.exe"), "program");
                // Read against the asserts: "=" names a replaced file whose backup is restored,
                // "+" names an added file that is removed, and "*" ends the journal.
                folders.InstallFile(Path.Combine(UpdateEngine.BACKUP_FOLDER, "journal.txt"), "=Bralador.exe\r\n+New.dll\r\n*\r\n");

                var status = folders.RunForm(UpdateFolders.Checked);

                Assert.Equal("Bralador is up to date.", status);
                // InstallState lists every file, so this also shows that New.dll and the whole
                // backup folder are gone.
                Assert.Equal(new[] { "Bralador.exe: " + UpdateFolders.Sha256("program") }, folders.InstallState());
            }
        }

        [Fact]
        public void SelfUpdate_TheCopyCleansUpEarlierCopies_AndReplacesTheInstalledUpdater()
        {
            using (var folders = new UpdateFolders())
            {
                folders.ManifestWithUpdater(36012, folders.SiteFile("Bralador.exe", "program"), folders.SiteUpdater(99999, "new updater"));
                folders.InstallFile("Bralador.exe", "program");
                folders.InstallFile("AutoUpdate.exe", "old updater");
                folders.InstallFile("BraladorUpdate.0ld0c0py.exe", "left by an earlier hand-off");
                folders.InstallFile("BraladorUpdate.0ld0c0py.exe.config", "left by an earlier hand-off");
                // The journal inside the backup folder must survive CleanUp.
                folders.InstallFile(Path.Combine(UpdateEngine.BACKUP_FOLDER, "journal.txt"), "kept for recovery");

                // The hand-off copy goes on (false) and cleans up before the window opens.
                var options = new UpdaterOptions(new[] { folders.Install }, folders.Root);
                // The path given already has the hand-off copy's name, so BecomeBraladorUpdate
                // returns false and this process goes on as the copy.
                Assert.False(options.BecomeBraladorUpdate(Path.Combine(folders.Install, "BraladorUpdate.1234abcd.exe")));
                options.CleanUp();
                // CleanUp removed both leftover copies but kept the installed updater, the program
                // and the journal.
                Assert.Equal(new[]
                    {
                        "AutoUpdate.exe: " + UpdateFolders.Sha256("old updater"),
                        "Bralador.exe: " + UpdateFolders.Sha256("program"),
                        UpdateEngine.BACKUP_FOLDER + Path.DirectorySeparatorChar + "journal.txt: " + UpdateFolders.Sha256("kept for recovery")
                    }, folders.InstallState());
                // Removed so the window's run finds no journal at all.
                File.Delete(Path.Combine(folders.Install, UpdateEngine.BACKUP_FOLDER, "journal.txt"));

                var status = folders.RunForm(UpdateFolders.Checked);

                // Two lines joined by "\r\n": the check's result and the updater's own
                // replacement.
                Assert.Equal("Bralador is up to date.\r\nThe updater itself was updated.", status);
                // The installed updater now holds the content of the zip's entry.
                Assert.Equal("new updater", File.ReadAllText(Path.Combine(folders.Install, "AutoUpdate.exe")));
            }
        }

        [Fact]
        public void Errors_ShowTheMessage_AndChangeNothing()
        {
            using (var folders = new UpdateFolders())
            {
                folders.InstallFile("Bralador.exe", "program");
                // The manifest is replaced with HTML, so reading it fails.
                File.WriteAllText(Path.Combine(folders.Site, "manifest.xml"), "<html>Not found</html>");

                var status = folders.RunForm(UpdateFolders.Checked);

                Assert.StartsWith("The update information couldn't be read.", status);
                Assert.Equal(new[] { "Bralador.exe: " + UpdateFolders.Sha256("program") }, folders.InstallState());
            }
        }
    }
}
