using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using Bralador.Model.Helpers;

namespace Bralador.Addins.OccultationFitting.Reporting
{
    // What an event produces for reporting: its Fit Log, and its snapshot of the screen.
    internal class ReportBundleEvent
    {
        public string FitLog;
        public Image Screenshot;
    }

    // The files of one report, gathered in a folder of their own and zipped for sending.
    internal static class ReportBundle
    {
        public const string REPORT_EXTENSION = ".json";

        public const string TOTA_SCREENSHOT_EXTENSION = ".tota.png";

        // An image of the whole analysed light curve.
        public const string LIGHT_CURVE_IMAGE_EXTENSION = ".lc.png";

        // The light curve's data file, created under the report's own name like every
        // file in the bundle.
        public static string LightCurveFileName(string prefix)
        {
            return prefix + ".lc";
        }

        // The same curve as plain text.
        public static string LightCurveCsvFileName(string prefix)
        {
            return prefix + ".csv";
        }

        // Builds the report's folder under the temporary directory, zips it, and returns
        // the zip's path.
        public static string Create(string prefix, string reportJson, string lcPath, string sidecarPath,
            IList<ReportBundleEvent> events, IList<string> attachments,
            Func<string, bool> saveLightCurveImage = null, Func<string, bool> saveLightCurve = null,
            Action<string> log = null, bool includeLightCurve = true, Func<string, bool> saveLightCurveCsv = null)
        {
            // A missing log becomes a no-op, so the steps below call it without checking for null.
            if (log == null) log = delegate { };
            string build = Path.Combine(Path.GetTempPath(), nameof(Bralador), "Reports");
            string folder = Path.Combine(build, prefix);
            string zip = Path.Combine(build, prefix + ".zip");
            // A folder left by an earlier build under the same prefix is removed first, or its
            // stale files would be zipped with this report.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);
            log("Folder: " + folder);

            // Written as UTF-8 without a byte-order mark. A null report still gives an empty file,
            // so the report file is always present.
            File.WriteAllText(Path.Combine(folder, prefix + REPORT_EXTENSION), reportJson ?? string.Empty, new System.Text.UTF8Encoding(false));
            log("Report file: " + prefix + REPORT_EXTENSION);

            // The diagnostic picture first, then the curve itself - which is the slow part.
            if (saveLightCurveImage != null)
            {
                string path = Path.Combine(folder, prefix + LIGHT_CURVE_IMAGE_EXTENSION);
                if (saveLightCurveImage(path))
                    log(string.Format("Light curve image (the whole light curve): {0} ({1})", Path.GetFileName(path), SizeOf(path)));
                else
                {
                    log("Light curve image: could not be made - left out");
                    // A half-written image would otherwise be zipped.
                    if (File.Exists(path)) File.Delete(path);
                }
            }
            // The curve itself, under the report's own name: cut to the reported events when
            // that can be done, otherwise the whole file, and left out when not wanted.
            string lcDestination = Path.Combine(folder, LightCurveFileName(prefix));
            // One stopwatch times the light curve, then is restarted for the CSV and again for the
            // zip.
            Stopwatch timed = Stopwatch.StartNew();
            if (!includeLightCurve)
                log("Light curve: not sent with a negative report (the reviewer asks for one when it is needed)");
            else if (saveLightCurve != null && saveLightCurve.Invoke(lcDestination))
                log(string.Format("Light curve: cut to the reported events and saved as {0} ({1}) in {2:0.0} s", Path.GetFileName(lcDestination), SizeOf(lcDestination), timed.Elapsed.TotalSeconds));
            else
            {
                // Reached when no cutter is given or it returned false. An existing file at the
                // destination is overwritten.
                File.Copy(lcPath, lcDestination, true);
                log(string.Format("Light curve: the whole file copied as {0} ({1})", Path.GetFileName(lcDestination), SizeOf(lcDestination)));
            }

            // The curve as a CSV file, when one is asked for: the report is not sent
            // without it.
            if (includeLightCurve && saveLightCurveCsv != null)
            {
                string csvDestination = Path.Combine(folder, LightCurveCsvFileName(prefix));
                timed.Restart();
                bool made = saveLightCurveCsv(csvDestination);
                // The callback's true is not taken alone: an absent or empty file also counts as a
                // failure.
                if (made && File.Exists(csvDestination) && new FileInfo(csvDestination).Length > 0)
                    log(string.Format("Light curve CSV: {0} ({1}) in {2:0.0} s", Path.GetFileName(csvDestination), SizeOf(csvDestination), timed.Elapsed.TotalSeconds));
                else
                {
                    log("Light curve CSV: could not be made - the report is not sent");
                    if (File.Exists(csvDestination)) File.Delete(csvDestination);
                    // Throwing here stops before any zip is made, and the folder is left as built
                    // so far.
                    throw new IOException("The light curve could not be exported as a CSV file, which IOTA Hub requires for a positive report. " +
                        "Check that the light curve is still open in Bralador's Light Curve window and try again.");
                }
            }

            // The sidecar only travels with the light curve, so a negative report never carries
            // one.
            if (includeLightCurve && !string.IsNullOrEmpty(sidecarPath) && File.Exists(sidecarPath))
            {
                File.Copy(sidecarPath, Path.Combine(folder, prefix + ".tota.xml"), true);
                log("Light curve sidecar: " + prefix + ".tota.xml");
            }
            else
                log("Light curve sidecar: none");

            // Each event's Fit Log, and its screenshot when there is one.
            for (int i = 0; i < events.Count; i++)
            {
                ReportBundleEvent fit = events[i];
                // This is a file-name stem, not a folder: the event's log and screenshot are named
                // from it, as prefix + suffix + ".tota.txt".
                string eventFolder = Path.Combine(folder, prefix + Bralador.Model.Helpers.ReportFileNames.EventSuffix(i));
                // A null Fit Log still writes an empty file, so each event always has its log.
                File.WriteAllText(eventFolder + ".tota.txt", fit.FitLog ?? string.Empty, System.Text.Encoding.UTF8);
                if (fit.Screenshot != null) fit.Screenshot.Save(eventFolder + TOTA_SCREENSHOT_EXTENSION, ImageFormat.Png);
                log(string.Format("Event {0}: Fit Log {1}.tota.txt{2}", i + 1, Path.GetFileName(eventFolder),
                    fit.Screenshot != null ? ", screenshot " + Path.GetFileName(eventFolder) + TOTA_SCREENSHOT_EXTENSION : ", no screenshot"));
            }

            if (attachments != null)
                for (int i = 0; i < attachments.Count; i++)
                {
                    var uploadName = Bralador.Model.Helpers.ReportFileNames.AttachmentFileName(prefix, i, attachments[i]);
                    File.Copy(attachments[i], Path.Combine(folder, uploadName), true);
                    log(string.Format("Attached file: {0} as {1}", attachments[i], uploadName));
                }

            // ZipFile.CreateFromDirectory throws when the zip already exists, so an earlier one is
            // deleted first.
            if (File.Exists(zip)) File.Delete(zip);
            timed.Restart();
            // False puts the files at the zip's root rather than under a folder named after the
            // prefix.
            ZipFile.CreateFromDirectory(folder, zip, CompressionLevel.Optimal, false);
            log(string.Format("Zipped as {0} ({1}) in {2:0.0} s", Path.GetFileName(zip), SizeOf(zip), timed.Elapsed.TotalSeconds));
            return zip;
        }

        static string SizeOf(string path)
        {
            long bytes = new FileInfo(path).Length;
            // Below 1 MiB the size is given in whole kilobytes, from there in megabytes with two
            // decimals, always with a dot. For example, 512000 bytes gives "500 KB" and 3145728
            // gives "3.00 MB".
            return bytes < 1024 * 1024
                ? string.Format(CultureInfo.InvariantCulture, "{0:0} KB", bytes / 1024.0)
                : string.Format(CultureInfo.InvariantCulture, "{0:0.00} MB", bytes / (1024.0 * 1024));
        }
    }

}
