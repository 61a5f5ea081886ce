/*
 * Models release versions as one integer plus an optional letter suffix, and orders them by the
 * number first and the suffix second. Parse maps "a.b.c" and "a.b.c.d" strings onto that integer,
 * and OfFile reads them from an executable's version resource. ToString turns the number back into
 * three parts.
 */
namespace AutoUpdate.Engine
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Text.RegularExpressions;

    public class ReleaseVersion : IComparable<ReleaseVersion>
    {
        /// <summary>
        /// Two to four dot-separated numbers, then optional letters. IgnoreCase admits upper-case
        /// letters, which the constructor lowercases.
        /// </summary>
        private static readonly Regex s_Version = new Regex(@"^\s*(\d+)\.(\d+)(?:\.(\d+))?(?:\.(\d+))?([a-z]*)\s*$",
            RegexOptions.IgnoreCase);

        public readonly int Number;
        public readonly string Beta;

        public ReleaseVersion(int number, string beta)
        {
            Number = number;
            Beta = (beta ?? string.Empty).Trim().ToLowerInvariant();
        }

        /// <summary>
        /// other must not be null. Equal numbers are decided by BetaRank, so "" (rank 0) sorts
        /// below "a" (rank 1).
        /// </summary>
        public int CompareTo(ReleaseVersion other)
        {
            if (Number != other.Number)
                return Number.CompareTo(other.Number);
            return BetaRank.CompareTo(other.BetaRank);
        }

        /// <summary>
        /// Reads the letters as a base-26 number with a=1: "b" gives 2 and "ab" gives 26*1+2 = 28.
        /// A character outside a–z, or a rank already above 1000000, makes the whole rank 0.
        /// </summary>
        private int BetaRank
        {
            get
            {
                int rank = 0;
                foreach (var letter in Beta)
                {
                    if (letter < 'a' || letter > 'z' || rank > 1000000)
                        return 0;
                    rank = 26 * rank + (letter - 'a' + 1);
                }
                return rank;
            }
        }

        public override string ToString()
        {
            // Splits the number back into parts: 12003 gives 1, 2 and 3, i.e. "1.2.3".
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0}.{1}.{2}{3}", Number / 10000, Number % 10000 / 1000, Number % 1000, Beta);
        }

        public static ReleaseVersion Parse(string text)
        {
            var m = s_Version.Match(text ?? string.Empty);
            if (!m.Success)
                return null;

            int Group(int i)
            {
                return m.Groups[i].Success
                    ? int.Parse(m.Groups[i].Value, System.Globalization.CultureInfo.InvariantCulture)
                    : 0;
            }

            bool fileVersion = m.Groups[4].Success;
            int number = 10000 * Group(1) + 1000 * Group(2) + (fileVersion ? 100 : 1) * Group(3) + Group(4);

            return new ReleaseVersion(number, m.Groups[5].Value);
        }

        public static ReleaseVersion OfFile(string path)
        {
            if (!File.Exists(path))
                return null;

            var info = FileVersionInfo.GetVersionInfo(path);

            var file = Parse(info.FileVersion);
            var product = Parse(info.ProductVersion);

            // The product version is used when it parses and has the same number, since it may
            // carry suffix letters. Otherwise the file version is used. If neither parses, the
            // result is null.
            if (file == null)
                return product;
            if (product == null || product.Number != file.Number)
                return file;
            return product;
        }
    }
}
