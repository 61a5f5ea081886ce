/*
 * Updates one installation folder from an IUpdateSource in stages. ReadManifest fetches and parses
 * the manifest, and MakePlan compares the folder against it without network access. Download
 * fetches each needed file into a download subfolder, verified by size and SHA-256, and Install
 * moves those files into place. Install first writes a journal and saves every replaced or removed
 * file into a backup subfolder, so RecoverInterrupted can roll back a run that failed or was cut
 * off; Install also runs that recovery before it starts. Network steps go through Retry, file
 * moves through RetryLocked, and Progress reports a text with a fraction from 0 to 1.
 */
namespace AutoUpdate.Engine
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Threading;

    public class UpdateEngine
    {
        /// <summary>
        /// Both folders live inside the installation folder, so moves between them and the
        /// installed files stay on one volume.
        /// </summary>
        public const string DOWNLOAD_FOLDER = "BraladorUpdate.download";
        public const string BACKUP_FOLDER = "BraladorUpdate.backup";
        private const string JOURNAL = "journal.txt";
        /// <summary>
        /// Written as the journal's last line. A journal without it was cut off before any file was
        /// moved.
        /// </summary>
        private const string JOURNAL_END = "*";
        private const int ATTEMPTS = 3;

        private readonly string m_Folder;
        private readonly IUpdateSource m_Source;

        /// <summary>
        /// Pause between attempts in both Retry and RetryLocked.
        /// </summary>
        public int RetryPauseMs = 2000;
        /// <summary>
        /// Defaults to doing nothing, so callers need not set it. The second argument runs from 0
        /// to 1.
        /// </summary>
        public Action<string, double> Progress = (text, done) => { };

        public UpdateEngine(string folder, IUpdateSource source)
        {
            // A full path without a trailing '\' keeps Path.Combine results and the comparison in
            // RunningBralador consistent.
            m_Folder = Path.GetFullPath(folder).TrimEnd('\\');
            m_Source = source;
        }

        public string BraladorPath
        {
            get { return Path.Combine(m_Folder, "Bralador.exe"); }
        }

        private string JournalPath
        {
            get { return Path.Combine(m_Folder, BACKUP_FOLDER, JOURNAL); }
        }

        public UpdateManifest ReadManifest(string fileName)
        {
            string text = null;
            // Only the download is retried, up to three times. Parse errors from
            // UpdateManifest.Parse come straight out and are not retried.
            Retry("The update information couldn't be downloaded. " +
                    "Please check the internet connection and try again later.",
                () => { text = m_Source.ReadText(fileName); });
            return UpdateManifest.Parse(text);
        }

        /// <summary>
        /// What would have to be added and removed so that the folder contains
        /// everything the manifest wants. Works without network access.
        /// </summary>
        public UpdatePlan MakePlan(UpdateManifest manifest)
        {
            // A missing Bralador.exe gives null here, and then every file is compared.
            var plan = new UpdatePlan() { Installed = ReleaseVersion.OfFile(BraladorPath) };

            // An installed version above the manifest's main version returns an empty plan with
            // the flag set. An equal version still has its files compared.
            if (plan.Installed != null && plan.Installed.CompareTo(manifest.Main.Version) > 0)
            {
                plan.InstalledIsNewer = true;
                return plan;
            }

            foreach (var module in manifest.Modules)
            {
                var path = Path.Combine(m_Folder, module.File);

                // A module marked MustExist is only updated in folders where its file is already
                // present.
                if (!File.Exists(path) && module.MustExist)
                    continue;

                // A non-main module is skipped only if its installed file is strictly newer. An
                // equal or older version still has its files compared by hash.
                if (!module.IsMain)
                {
                    var installed = ReleaseVersion.OfFile(path);
                    if (installed != null && installed.Number > module.Version.Number)
                        continue;
                }

                foreach (var file in module.Files)
                {
                    var installed = Path.Combine(m_Folder, file.LocalPath);
                    // A delete entry is listed only if the file is present. Other files are listed
                    // only when size or hash differ, so files that already match are not
                    // downloaded again.
                    if (file.Delete)
                    {
                        if (File.Exists(installed))
                            plan.ToDelete.Add(file);
                    }
                    else if (!IsFile(installed, file))
                        plan.ToInstall.Add(file);
                }
            }

            return plan;
        }

        public void Download(UpdatePlan plan)
        {
            // Leftovers from an earlier run are cleared so they can't be taken for this run's
            // files.
            DeleteFolder(DOWNLOAD_FOLDER);

            for (int i = 0; i < plan.ToInstall.Count; i++)
            {
                var file = plan.ToInstall[i];
                // The fraction counts files already fetched: before the third of four files it is
                // 2/4 = 0.5.
                Progress("Downloading " + Path.GetFileName(file.LocalPath) + " ...",
                    (double)i / plan.ToInstall.Count);
                Fetch(file, DownloadedPath(file));
            }

            Progress("Downloaded", 1);
        }

        /// <summary>
        /// Downloads (and unpacks, when needed) a single file from the manifest.
        /// </summary>
        public void Fetch(ManifestFile file, string target)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target));

            Retry("Downloading " + Path.GetFileName(file.LocalPath) + " failed. " +
                    "Nothing was changed. Please try again later.",
                () =>
                {
                    // The raw download goes to a ".part" file, and the target is checked after
                    // copying or unpacking. A target that fails the check is deleted before the
                    // throw, so the next attempt starts clean.
                    var part = target + ".part";
                    m_Source.Download(file.ServerPath, part);

                    if (file.Archived)
                        Unpack(part, file, target);
                    else
                        File.Copy(part, target, true);

                    File.Delete(part);

                    if (!IsFile(target, file))
                    {
                        File.Delete(target);
                        throw new IOException(file.ServerPath + " isn't the file the update information describes");
                    }
                });
        }

        /// <summary>
        /// Unpacks into a sibling ".unpacked" folder that the finally block removes even on
        /// failure. Among the folder's top-level files it takes the one named like LocalPath,
        /// ignoring case, and otherwise the first file found.
        /// </summary>
        private static void Unpack(string zip, ManifestFile file, string target)
        {
            var folder = target + ".unpacked";
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);

            try
            {
                ZipUnzip.UnZip(zip, folder, true);

                var files = Directory.GetFiles(folder);
                var name = Path.GetFileName(file.LocalPath);
                var entry = files.FirstOrDefault(f => string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase))
                         ?? files.FirstOrDefault();
                if (entry == null)
                    throw new IOException(file.ServerPath + " is empty");

                File.Copy(entry, target, true);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        public void Install(UpdatePlan plan)
        {
            // Recovery runs first because the next line deletes the backup folder, which an
            // unfinished earlier update may still need.
            if (!RecoverInterrupted())
                throw new UpdateException("An earlier update couldn't be completed, and not every file " +
                    "could be put back. Please close all programs, or restart the computer, " +
                    "and run the updater again.", null);
            DeleteFolder(BACKUP_FOLDER);

            // The downloads are checked again because they may have changed since Download.
            // Nothing has been moved yet, so failing here leaves the folder as it was.
            foreach (var file in plan.ToInstall)
                if (!IsFile(DownloadedPath(file), file))
                    throw new UpdateException("The downloaded " + Path.GetFileName(file.LocalPath) +
                                                " was changed or removed. Nothing was changed. " +
                                                "Please check the antivirus program and try again.");

            Directory.CreateDirectory(Path.Combine(m_Folder, BACKUP_FOLDER));

            // The journal and the moves both follow this order: installs first, then deletions.
            var files = plan.ToInstall.Concat(plan.ToDelete).ToList();

            // "=" marks a file that exists now and will be backed up, "+" one that will be new.
            // For example, a new a.dll and a replaced b.exe give "+a.dll", "=b.exe", "*". The file
            // is fully written before any move.
            File.WriteAllLines(JournalPath,
                files.Select(f => (File.Exists(Installed(f)) ? "=" : "+") + f.LocalPath)
                    .Concat(new[] { JOURNAL_END }));

            try
            {
                for (int i = 0; i < files.Count; i++)
                {
                    Progress("Installing " + Path.GetFileName(files[i].LocalPath) + " ...",
                        (double)i / files.Count);

                    var file = files[i];

                    RetryLocked(() =>
                        {
                            // An existing backup is never overwritten, so the saved copy stays the
                            // original the journal refers to.
                            if (File.Exists(Installed(file)) && !File.Exists(Backup(file.LocalPath)))
                                Move(Installed(file), Backup(file.LocalPath));

                            // Delete entries are only moved into the backup.
                            if (!file.Delete)
                                Move(DownloadedPath(file), Installed(file));
                        });
                }
            }
            catch (Exception error)
            {
                Trace.WriteLine(error);
                // The journal still ends with the marker here, so RecoverInterrupted puts back
                // every file that was moved.
                if (!RecoverInterrupted())
                    throw new UpdateException("The update couldn't be completed, and not every file " +
                        "could be put back. Please close all programs, or restart the computer, " +
                        "and run the updater again.", error);
                throw new UpdateException("The update couldn't be installed, and the previous version was put back. " +
                        "Please close all programs that may be using Bralador's files and try again.\r\n\r\n" + error.Message, error);
            }

            // The journal is deleted first: once it is gone, a later run no longer treats this
            // update as unfinished. The folders are then removed best effort.
            File.Delete(JournalPath);
            TryDeleteFolder(BACKUP_FOLDER);
            TryDeleteFolder(DOWNLOAD_FOLDER);
            Progress("Installed", 1);
        }

        /// <summary>
        /// Puts back the files of an update that was left half done. false if a file
        /// couldn't be put back.
        /// </summary>
        public bool RecoverInterrupted()
        {
            if (!File.Exists(JournalPath))
                return true;

            var lines = File.ReadAllLines(JournalPath);

            // Moves start only after WriteAllLines returns, so a journal without the end marker
            // means nothing was moved. It is simply discarded.
            if (lines.Length == 0 || lines[lines.Length - 1] != JOURNAL_END)
            {
                File.Delete(JournalPath);
                TryDeleteFolder(BACKUP_FOLDER);
                return true;
            }

            bool restored = true;

            foreach (var line in lines.Take(lines.Length - 1))
            {
                var localPath = line.Substring(1);
                var installed = Path.Combine(m_Folder, localPath);
                var backup = Backup(localPath);

                try
                {
                    RetryLocked(() =>
                        {
                            // For "=" lines, a backup exists only if the original was moved. Then
                            // whatever sits at the installed path is moved aside and the backup is
                            // restored; with no backup, the original never moved. For "+" lines,
                            // the file did not exist before, so a file at the installed path came
                            // from the update and is moved aside.
                            var wasThere = line[0] == '=' ? File.Exists(backup) : File.Exists(installed);
                            if (!wasThere)
                                return;

                            if (File.Exists(installed))
                                MoveAside(installed);
                            if (line[0] == '=')
                                Move(backup, installed);
                        });
                }
                catch (Exception error)
                {
                    Trace.WriteLine(error);
                    // One file failing doesn't stop the others. The journal is kept, so a later
                    // run tries again.
                    restored = false;
                }
            }

            if (!restored)
                return false;

            // The journal and backups are removed only when every file was put back.
            File.Delete(JournalPath);
            TryDeleteFolder(BACKUP_FOLDER);
            return true;
        }

        public System.Collections.Generic.List<Process> RunningBralador()
        {
            // Only Bralador processes started from this folder count.
            return Process.GetProcessesByName("Bralador")
                .Where(p =>
                {
                    try
                    {
                        return string.Equals(Path.GetFullPath(p.MainModule.FileName), BraladorPath,
                            StringComparison.OrdinalIgnoreCase);
                    }
                    catch (Exception)
                    {
                        return false; // no rights to ask
                    }
                })
                .ToList();
        }

        public static string Sha256Of(string path)
        {
            // Produces 64 lowercase hex digits, the same form ReadSizeAndHash requires of the
            // manifest's hashes.
            using (var sha = new SHA256Managed())
            using (var stream = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
        }

        public static bool IsFile(string path, ManifestFile file)
        {
            // The size is compared first, so the file is only read and hashed when the lengths
            // already match.
            return File.Exists(path)
                && new FileInfo(path).Length == file.Size
                && Sha256Of(path) == file.Sha256;
        }

        private string Installed(ManifestFile file)
        {
            return Path.Combine(m_Folder, file.LocalPath);
        }

        private string Backup(string localPath)
        {
            // Backups mirror LocalPath under the "files" subfolder. Files moved aside go to
            // "aside" in the same backup folder and are removed with it.
            return Path.Combine(m_Folder, BACKUP_FOLDER, "files", localPath);
        }

        private string DownloadedPath(ManifestFile file)
        {
            return Path.Combine(m_Folder, DOWNLOAD_FOLDER, file.LocalPath);
        }

        private static void Move(string from, string to)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            if (File.Exists(from))
                File.SetAttributes(from, FileAttributes.Normal);   // a read-only copy must not fail an update
            // File.Move throws when the destination exists, which is why the callers check before
            // moving.
            File.Move(from, to);
        }

        private void MoveAside(string path)
        {
            // A fresh GUID name lets any number of files be moved aside without name clashes.
            var target = Path.Combine(m_Folder, BACKUP_FOLDER, "aside", Guid.NewGuid().ToString("N"));
            Move(path, target);
        }

        /// <summary>
        /// Runs action up to ATTEMPTS (3) times and pauses after every failure but the last. Three
        /// failures give two pauses, then an UpdateException joining failed with the last error's
        /// message. Any exception type is retried.
        /// </summary>
        private void Retry(string failed, Action action)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (Exception error)
                {
                    Trace.WriteLine(error);
                    if (attempt == ATTEMPTS)
                        throw new UpdateException(failed + "\r\n\r\n" + error.Message, error);
                }
                Thread.Sleep(RetryPauseMs);
            }
        }

        /// <summary>
        /// For moving files when Bralador may still hold them.
        /// </summary>
        private void RetryLocked(Action action)
        {
            // Only IOException and UnauthorizedAccessException on attempts 1 and 2 are retried.
            // Other errors, or any error on attempt 3, reach the caller unwrapped.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (Exception error) when (attempt < ATTEMPTS && (error is IOException || error is UnauthorizedAccessException))
                {
                    Thread.Sleep(RetryPauseMs);
                }
            }
        }

        private void DeleteFolder(string name)
        {
            var folder = Path.Combine(m_Folder, name);
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }

        private void TryDeleteFolder(string name)
        {
            // Failures are only traced: leftover folders are cleared again at the next start of
            // Download or Install.
            try { DeleteFolder(name); }
            catch (Exception error)
            {
                Trace.WriteLine(error);
            }
        }
    }
}
