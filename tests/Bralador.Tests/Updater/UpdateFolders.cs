/*
 * Builds a throwaway update site and install folder under the temp directory, then drives the
 * updater against them. SiteFile and SiteUpdater write files into Site and return the XML elements
 * that Manifest or ManifestWithUpdater put into manifest.xml, so every size and hash in the
 * manifest matches the bytes actually written. Engine reads the site straight from its folder.
 * Serve can also publish the same folder over loopback HTTP, and RunForm then points the updater
 * window at that address or at the folder, pumping Windows Forms messages until a test's condition
 * holds. InstallFile and InstallState seed and snapshot the install folder, and Dispose stops the
 * listener and deletes Root.
 */
namespace Bralador.Tests.Updater
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;
    using AutoUpdate;
    using AutoUpdate.Engine;
    using Xunit;

    /// <summary>
    /// A temporary update site and Bralador folder. The site's files are described by a manifest
    /// with their real sizes and SHA-256s.
    /// </summary>
    internal sealed class UpdateFolders : IDisposable
    {
        /// <summary>
        /// A new GUID for each instance keeps parallel or leftover runs from sharing a folder; "N"
        /// writes it without dashes.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "bralador-updater-" + Guid.NewGuid().ToString("N"));
        public readonly string Site;
        public readonly string Install;
        private readonly List<string> m_Elements = new List<string>();
        private HttpListener m_Listener;
        /// <summary>
        /// Stays null until Serve runs, and RunForm uses that to choose between the HTTP address
        /// and the plain folder path.
        /// </summary>
        private string m_Location;

        public UpdateFolders()
        {
            // Site and Install both sit under Root, so deleting Root in Dispose removes both.
            Site = Path.Combine(Root, "site");
            Install = Path.Combine(Root, "install");
            Directory.CreateDirectory(Site);
            Directory.CreateDirectory(Install);
        }

        /// <summary>
        /// A file with a file version (xunit.assert.dll), so ReleaseVersion.OfFile reads a version.
        /// </summary>
        public static string VersionedFile
        {
            // The assert assembly is loaded by the test run itself, so its path can always be
            // taken here.
            get { return typeof(Assert).Assembly.Location; }
        }

        public static int VersionOfVersionedFile
        {
            // Tests build manifests at this number or one below it, so they can compare against
            // the installed copy's version.
            get { return ReleaseVersion.OfFile(VersionedFile).Number; }
        }

        public string SiteFile(string name, string content)
        {
            // File.WriteAllText writes UTF-8 without a BOM, so the recorded size for "program" is
            // 7 bytes.
            File.WriteAllText(Path.Combine(Site, name), content);
            return FileElement(name);
        }

        public string SiteFile(string name, byte[] content)
        {
            File.WriteAllBytes(Path.Combine(Site, name), content);
            return FileElement(name);
        }

        private string FileElement(string name)
        {
            // Size and hash are read back from the file just written, so a test that overwrites
            // the file later makes the site disagree with its manifest.
            var path = Path.Combine(Site, name);
            return string.Format("<File Path=\"{0}\" Size=\"{1}\" Sha256=\"{2}\"/>",
                name, new FileInfo(path).Length, UpdateEngine.Sha256Of(path));
        }

        /// <summary>
        /// The AutoUpdate entry: content zipped as AutoUpdate.zip.
        /// </summary>
        public string SiteUpdater(int version, string content)
        {
            // The inner StreamWriter is disposed before the archive, so the entry is flushed
            // before the zip is finalized; the entry name matches the Path attribute, and
            // ArchivedPath names the zip.
            using (var zip = ZipFile.Open(Path.Combine(Site, "AutoUpdate.zip"), ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("AutoUpdate.exe").Open()))
                writer.Write(content);
            // Size and hash describe the unzipped content, not the zip; they equal what the
            // StreamWriter wrote because it also encodes UTF-8 without a BOM.
            return string.Format("<AutoUpdate Version=\"{0}\" Path=\"AutoUpdate.exe\" ArchivedPath=\"AutoUpdate.zip\" " +
                "Size=\"{1}\" Sha256=\"{2}\"/>", version, Encoding.UTF8.GetByteCount(content), Sha256(content));
        }

        /// <summary>
        /// The elements are joined in the given order into a single Update element, with no
        /// AutoUpdate element.
        /// </summary>
        public void Manifest(int version, params string[] files)
        {
            ManifestWithUpdater(version, string.Join("", files), string.Empty);
        }

        public void ManifestWithUpdater(int version, string files, string updater)
        {
            // The updater element goes after </Update> as a sibling inside Updates, and the
            // version is written as a bare integer such as 36012.
            File.WriteAllText(Path.Combine(Site, "manifest.xml"),
                "<Updates><Update Version=\"" + version + "\" ReleaseDate=\"2026-12-01\">" + files + "</Update>" + updater + "</Updates>");
        }

        public UpdateEngine Engine()
        {
            // RetryPauseMs = 0 removes any wait between retries, so failing fetches end quickly.
            return new UpdateEngine(Install, new FolderUpdateSource(Site)) { RetryPauseMs = 0 };
        }

        /// <summary>
        /// Serves the site's files on a loopback port, as the stand-in update site does; the updater's
        /// window then reads them from that address.
        /// </summary>
        public void Serve()
        {
            // Port 0 lets the OS pick a free loopback port; the probe is stopped so HttpListener
            // can bind that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            m_Location = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            m_Listener = new HttpListener();
            // HttpListener needs prefixes that end in "/", which the address above does.
            m_Listener.Prefixes.Add(m_Location);
            m_Listener.Start();
            // A background thread does not keep the test process alive after the run.
            new Thread(() =>
            {
                try
                {
                    while (m_Listener.IsListening)
                    {
                        // GetContext blocks until a request arrives; closing the listener in
                        // Dispose makes it throw, and the two catches below end the thread
                        // quietly.
                        HttpListenerContext context = m_Listener.GetContext();
                        // The URL path without its leading slash is resolved under Site, so
                        // "/manifest.xml" maps to Site/manifest.xml.
                        string path = Path.Combine(Site, context.Request.Url.AbsolutePath.TrimStart('/'));
                        if (File.Exists(path))
                        {
                            byte[] bytes = File.ReadAllBytes(path);
                            // The length is set before the body is written, so the response is
                            // sent with a fixed length.
                            context.Response.ContentLength64 = bytes.Length;
                            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        }
                        else
                            context.Response.StatusCode = 404;
                        // Both branches reach Close, so a missing file is answered with a 404 and
                        // an empty body.
                        context.Response.Close();
                    }
                }
                catch (HttpListenerException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
        }

        public string InstallFile(string localPath, string content)
        {
            var path = Path.Combine(Install, localPath);
            // localPath may name subfolders, such as files inside the backup folder, so the
            // directory is created first.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// Every file under Install, as "local path: SHA-256".
        /// </summary>
        public string[] InstallState()
        {
            // Substring(Install.Length + 1) strips the folder and its separator, and the ordinal
            // sort makes the order independent of file system enumeration, so whole arrays can be
            // compared with Assert.Equal.
            return Directory.GetFiles(Install, "*", SearchOption.AllDirectories)
                .Select(f => f.Substring(Install.Length + 1) + ": " + UpdateEngine.Sha256Of(f))
                .OrderBy(f => f, StringComparer.Ordinal)
                .ToArray();
        }

        public static string Sha256(string content)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(content))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Shows the updater's window for Install, with the site (or its address) as the update location, and
        /// pumps messages until done says so (or 30 s pass). A message box is closed, so a failing
        /// job can't hang the run. Returns the status line.
        /// </summary>
        public string RunForm(Func<frmBraladorUpdate, bool> done, Action<frmBraladorUpdate> then = null)
        {
            // The setting is global, so its old value is kept and restored in finally to stop one
            // test's location leaking into the next.
            var location = AutoUpdate.Properties.Settings.Default["UpdateLocation"];
            AutoUpdate.Properties.Settings.Default["UpdateLocation"] = m_Location ?? Site;
            // A Forms timer ticks on the UI thread, so it only fires while Pump calls DoEvents.
            var timer = new System.Windows.Forms.Timer() { Interval = 100 };
            try
            {
                using (var form = new frmBraladorUpdate(new UpdaterOptions(new[] { Install }, Root)))
                {
                    timer.Tick += (sender, e) =>
                    {
                        // Closes every open form except the updater window; ToList takes a copy
                        // first because closing changes OpenForms during enumeration.
                        foreach (var other in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList())
                            other.Close();
                    };
                    timer.Start();
                    form.Show();
                    Pump(() => done(form));
                    if (then != null)
                    {
                        then(form);
                        // done is checked before any message is pumped, so this second wait only
                        // lasts if then's action makes it false at once.
                        Pump(() => done(form));
                    }
                    // The status is read before the using block disposes the form.
                    return Text(form, "lblStatus");
                }
            }
            finally
            {
                timer.Dispose();
                AutoUpdate.Properties.Settings.Default["UpdateLocation"] = location;
            }
        }

        private static void Pump(Func<bool> done)
        {
            // Pump does not report a timeout, so a run that hits the 30 s limit shows up as a
            // wrong status in the asserts.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!done() && DateTime.UtcNow < deadline)
            {
                Application.DoEvents();
                // The short sleep stops the loop from spinning a core between message batches.
                Thread.Sleep(10);
            }
        }

        public static string Text(Form form, string control)
        {
            // Searches nested controls too; [0] throws when no control has that name.
            return form.Controls.Find(control, true)[0].Text;
        }

        /// <summary>
        /// The check is over once the status no longer tells of a step ("..."), or an error
        /// was shown.
        /// </summary>
        public static bool Checked(frmBraladorUpdate form)
        {
            var status = Text(form, "lblStatus");
            // An empty status means not done yet, and "Downloaded" and "Installed" also count as
            // unfinished although they don't end in "..."; for example, "Checking..." gives false
            // and "Bralador is up to date." gives true.
            return status.Length > 0 && !status.EndsWith("...") && status != "Downloaded" && status != "Installed";
        }

        public void Dispose()
        {
            // Closing the listener ends the Serve thread's loop.
            if (m_Listener != null)
                m_Listener.Close();
            // An IOException, for example from a file still held open, is swallowed so cleanup
            // doesn't fail a test that passed.
            try { Directory.Delete(Root, true); }
            catch (IOException) { }
        }
    }
}
