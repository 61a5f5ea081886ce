/*
 * Checks the rules under the updater's jobs by calling UpdateEngine, UpdateManifest and
 * UpdaterOptions directly, without the window. Each test seeds folders through UpdateFolders and
 * asserts one outcome: a plan's contents, a thrown UpdateException's message, or the files left in
 * the install folder. Manifests are either read from the site by an engine or parsed from strings.
 */
namespace Bralador.Tests.Updater
{
    using System;
    using System.IO;
    using System.Linq;
    using AutoUpdate;
    using AutoUpdate.Engine;
    using Xunit;

    /// <summary>
    /// The rules the updater's jobs rest on: the plan, the size and hash check, the journal, the
    /// hand-off and the manifest's errors.
    /// </summary>
    public class UpdaterRuleTests
    {
        [Fact]
        public void MakePlan_NeverDowngradesANewerInstall_ButComparesFilesOfAnEqualOne()
        {
            using (var folders = new UpdateFolders())
            {
                int version = UpdateFolders.VersionOfVersionedFile;
                // The installed exe carries the versioned assembly's version, and its hash differs
                // from the "other build" file on the site.
                File.Copy(UpdateFolders.VersionedFile, Path.Combine(folders.Install, "Bralador.exe"));
                var file = folders.SiteFile("Bralador.exe", "other build");

                // The same site file goes under two manifests, one version lower than the install
                // and one equal, each read by a fresh engine.
                folders.Manifest(version - 1, file);
                var older = folders.Engine().MakePlan(folders.Engine().ReadManifest("manifest.xml"));
                folders.Manifest(version, file);
                var equal = folders.Engine().MakePlan(folders.Engine().ReadManifest("manifest.xml"));

                Assert.True(older.InstalledIsNewer);
                // Even though the hashes differ, the older manifest plans nothing.
                Assert.False(older.Any);
                Assert.False(equal.InstalledIsNewer);
                // At an equal version the differing hash is enough to plan the file.
                Assert.Equal(new[] { "Bralador.exe" }, equal.ToInstall.Select(f => f.LocalPath));
            }
        }

        [Fact]
        public void MakePlan_MustExistModulesOnlyWhereInstalled_DeletesOnlyPresentFiles()
        {
            using (var folders = new UpdateFolders())
            {
                folders.InstallFile("Bralador.exe", "program");
                folders.InstallFile("Here.dll", "old");
                folders.InstallFile("Old.dll", "old");
                var manifest = UpdateManifest.Parse("<Updates><Update Version=\"36012\">" +
                    folders.SiteFile("Bralador.exe", "program") +
                    "<File Action=\"DeleteIfExists\" LocalPath=\"Old.dll\"/><File Action=\"DeleteIfExists\" LocalPath=\"Gone.dll\"/></Update>" +
                    "<ModuleUpdate ModuleName=\"A\" Version=\"2\" File=\"Here.dll\" MustExist=\"true\">" + folders.SiteFile("Here.dll", "new") + "</ModuleUpdate>" +
                    "<ModuleUpdate ModuleName=\"B\" Version=\"2\" File=\"Absent.dll\" MustExist=\"true\">" + folders.SiteFile("Absent.dll", "new") + "</ModuleUpdate>" +
                    "</Updates>");

                var plan = folders.Engine().MakePlan(manifest);

                // Here.dll is installed because it exists; Absent.dll is skipped, and Bralador.exe
                // matches the site, so it is left out.
                Assert.Equal(new[] { "Here.dll" }, plan.ToInstall.Select(f => f.LocalPath));
                // Gone.dll is not present, so only Old.dll is planned for deletion.
                Assert.Equal(new[] { "Old.dll" }, plan.ToDelete.Select(f => f.LocalPath));
            }
        }

        [Fact]
        public void Fetch_RejectsAFileWhoseSizeOrHashDiffers_AndLeavesNoTarget()
        {
            using (var folders = new UpdateFolders())
            {
                folders.Manifest(36012, folders.SiteFile("Bralador.exe", "program"));
                // The manifest is read before the file is rewritten; "program" and "PROGRAM" are
                // both 7 bytes, so only the hash differs.
                var manifest = folders.Engine().ReadManifest("manifest.xml");
                File.WriteAllText(Path.Combine(folders.Site, "Bralador.exe"), "PROGRAM");
                var target = Path.Combine(folders.Install, "Bralador.exe");

                var error = Assert.Throws<UpdateException>(() => folders.Engine().Fetch(manifest.Main.Files[0], target));

                Assert.StartsWith("Downloading Bralador.exe failed. Nothing was changed.", error.Message);
                // The failed fetch leaves no file at the target.
                Assert.False(File.Exists(target));
            }
        }

        [Fact]
        public void Install_RechecksDownloads_AndRollsBackAFailedInstall()
        {
            using (var folders = new UpdateFolders())
            {
                folders.InstallFile("Bralador.exe", "old program");
                folders.Manifest(36013, folders.SiteFile("Bralador.exe", "new program"), folders.SiteFile("Notes.txt", "notes"));
                var engine = folders.Engine();
                var plan = engine.MakePlan(engine.ReadManifest("manifest.xml"));
                var before = folders.InstallState();

                engine.Download(plan);
                // Appending "!" to the downloaded Notes.txt changes its size and hash, so
                // Install's recheck rejects it.
                File.AppendAllText(Path.Combine(folders.Install, UpdateEngine.DOWNLOAD_FOLDER, "Notes.txt"), "!");
                var changed = Assert.Throws<UpdateException>(() => engine.Install(plan));

                // Downloading again restores a matching copy before the second attempt.
                engine.Download(plan);
                // Notes.txt can't be moved in: a folder stands at its place.
                Directory.CreateDirectory(Path.Combine(folders.Install, "Notes.txt"));
                var failed = Assert.Throws<UpdateException>(() => engine.Install(plan));
                Directory.Delete(Path.Combine(folders.Install, "Notes.txt"));

                Assert.StartsWith("The downloaded Notes.txt was changed or removed. Nothing was changed.", changed.Message);
                Assert.StartsWith("The update couldn't be installed, and the previous version was put back.", failed.Message);
                // The download folder is left out; every other file must equal the snapshot taken
                // before both attempts.
                Assert.Equal(before, folders.InstallState().Where(f => !f.StartsWith(UpdateEngine.DOWNLOAD_FOLDER)).ToArray());
                Assert.False(Directory.Exists(Path.Combine(folders.Install, UpdateEngine.BACKUP_FOLDER)));

                // An earlier update whose original can't be put back (a folder stands at its
                // place): the install stops and the original stays in the backup.
                var original = Path.Combine(UpdateEngine.BACKUP_FOLDER, "files", "Notes.txt");
                folders.InstallFile(original, "original notes");
                // The journal says Notes.txt was replaced and ends with "*", so Install must first
                // put that file back.
                folders.InstallFile(Path.Combine(UpdateEngine.BACKUP_FOLDER, "journal.txt"), "=Notes.txt\r\n*\r\n");
                Directory.CreateDirectory(Path.Combine(folders.Install, "Notes.txt"));
                var unrecovered = Assert.Throws<UpdateException>(() => engine.Install(plan));
                Assert.StartsWith("An earlier update couldn't be completed", unrecovered.Message);
                // The original stays in the backup when it can't be restored.
                Assert.Equal("original notes", File.ReadAllText(Path.Combine(folders.Install, original)));
            }
        }

        [Fact]
        public void RecoverInterrupted_DiscardsAJournalWithoutItsEnd()
        {
            using (var folders = new UpdateFolders())
            {
                folders.InstallFile("Bralador.exe", "program");
                folders.InstallFile(Path.Combine(UpdateEngine.BACKUP_FOLDER, "files", "Bralador.exe"), "stale");
                // This journal has no closing "*" line.
                folders.InstallFile(Path.Combine(UpdateEngine.BACKUP_FOLDER, "journal.txt"), "=Bralador.exe\r\n");

                // It returns true, yet the stale backup is not restored: Bralador.exe keeps
                // "program" and no backup file remains.
                Assert.True(folders.Engine().RecoverInterrupted());
                Assert.Equal(new[] { "Bralador.exe: " + UpdateFolders.Sha256("program") }, folders.InstallState());
            }
        }

        [Fact]
        public void BecomeBraladorUpdate_CopiesTheUpdaterBesideTheFolder_AndStartsIt()
        {
            using (var folders = new UpdateFolders())
            {
                // Any program serves here; this one ends at once (the tests run under Mono on Linux).
                var exe = "/bin/true";
                var options = new UpdaterOptions(new[] { folders.Install }, folders.Root);

                Assert.True(options.BecomeBraladorUpdate(exe));
                // The copy is placed in Install under the name pattern BraladorUpdate.*.exe.
                var copies = Directory.GetFiles(folders.Install, "BraladorUpdate.*.exe");
                Assert.Single(copies);
                // The copy matches the started program byte for byte.
                Assert.Equal(File.ReadAllBytes(exe), File.ReadAllBytes(copies[0]));
            }
        }

        [Theory]
        [InlineData("not xml", "The update information couldn't be read.")]
        [InlineData("<Updates><ModuleUpdate Version=\"1\"/></Updates>", "The update information couldn't be read.")]
        [InlineData("<Updates><Update Version=\"3.6\"/></Updates>", "The update information has a wrong version: 3.6")]
        [InlineData("<Updates><Update Version=\"1\"><File Path=\"a/../b.dll\" LocalPath=\"..\\b.dll\"/></Update></Updates>", "The update information has a wrong path: ..\\b.dll")]
        [InlineData("<Updates><Update Version=\"1\"><File Path=\"b.dll\" Size=\"3\"/></Update></Updates>", "The update information is incomplete (no size or hash for b.dll).")]
        public void ManifestErrors_AreUpdateExceptions(string xml, string message)
        {
            Assert.StartsWith(message, Assert.Throws<UpdateException>(() => UpdateManifest.Parse(xml)).Message);
        }
    }
}
