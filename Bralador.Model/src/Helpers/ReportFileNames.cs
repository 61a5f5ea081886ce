/*
 * Builds file names for an occultation report and its attachments. FormatPrefix joins the event
 * date, asteroid number, asteroid name, star, a '+' or '-' outcome sign and the observer's
 * surname. Every part first passes through Clean, which drops characters not allowed in file
 * names. The star also goes through OccultationObjectNames so its designation takes one written
 * form. EventSuffix and AttachmentFileName append numbered endings to that shared prefix.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Bralador.Model.Helpers
{
    public static class ReportFileNames
    {
        private static readonly Regex s_Separators = new Regex(@"[\s_]+", RegexOptions.Compiled);
        private static readonly Regex s_Spaces = new Regex(@"\s+", RegexOptions.Compiled);

        // The part a report and its supporting files share:
        //   yyyyMMdd [number] [name] star (+|-) surname
        public static string FormatPrefix(DateTime reportDateUtc, string asteroidNumber, string asteroidName, string starName, bool positive, string observer)
        {
            string number = Clean(asteroidNumber);
            string name = Clean(asteroidName);
            string star = FormatStar(starName);
            // Empty parts are dropped before joining, so no double underscores appear. Example:
            // number "433", name "Eros", star "HIP 12345", positive, gives
            // "<yyyyMMdd>_433_Eros_HIP_12345+" followed by the surname.
            string[] parts = new[] { reportDateUtc.ToString("yyyyMMdd", CultureInfo.InvariantCulture), number, name, star }.Where(x => !string.IsNullOrEmpty(x)).ToArray();
            return string.Join("_", parts) + (positive ? "+" : "-") + SurnameOf(observer);
        }

        public static string FormatStar(string starName)
        {
            string name = Clean(starName);
            if (name.Length == 0)
                return name;
            OccultationObjectNames names = OccultationObjectNames.Parse(name);
            if (names.StarName.Length > 0)
                name = names.StarName;
            // Runs of spaces or underscores become one '_', and any at the ends are removed: "HIP
            // 12345" becomes "HIP_12345".
            return s_Separators.Replace(name, "_").Trim('_');
        }

        public static string SurnameOf(string observer)
        {
            string name = Clean(observer);
            int comma = name.IndexOf(',');
            // For "surname, initials" the text before the comma is used with its spaces removed,
            // so "Van Berg, K" gives "VanBerg". Without a comma, or with one in first position,
            // the last word is used.
            if (comma > 0)
                return s_Spaces.Replace(name.Substring(0, comma), string.Empty);
            string[] words = name.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return words.Length == 0 ? string.Empty : words[words.Length - 1];
        }

        // The first event keeps the bare name; later events get a numbered suffix.
        public static string EventSuffix(int eventIndex)
        {
            // Index 0 gives "", index 1 gives "_evt2"; the shown number is one more than the
            // index.
            return eventIndex > 0 ? "_evt" + (eventIndex + 1).ToString(CultureInfo.InvariantCulture) : string.Empty;
        }

        public static string AttachmentFileName(string prefix, int attachmentIndex, string originalPath)
        {
            string extension = Path.GetExtension(originalPath ?? string.Empty);
            // Index 0 gives "_attch1". The original extension is kept with its dot, or left off
            // when there is none.
            return prefix + "_attch" + (attachmentIndex + 1).ToString(CultureInfo.InvariantCulture) + extension;
        }

        private static string Clean(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;
            // Removes characters not allowed in file names, then collapses whitespace to single
            // spaces and trims. Blank or null input gives "".
            char[] invalid = Path.GetInvalidFileNameChars();
            string result = new string(text.Where(c => Array.IndexOf(invalid, c) < 0).ToArray());
            return s_Spaces.Replace(result, " ").Trim();
        }
    }
}
