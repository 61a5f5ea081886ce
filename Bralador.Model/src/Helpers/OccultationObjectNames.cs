/*
 * Splits free text describing an occultation into an asteroid number, asteroid name and star
 * designation, and joins those parts back into one line. Parse finds the star anywhere in the
 * text, the number only as a leading "(n)", and takes the name from the text before the first
 * "occult(s)" word or star. Star comparison goes through StarKey, which runs Parse again and then
 * removes case, whitespace and leading zeros. The same star written in different ways therefore
 * compares equal.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Bralador.Model.Helpers
{
    // Splits an occultation's object text into the asteroid number, the asteroid name
    // and the star name:
    //   UCAC2/3/4, TYC, HIP or 2MASS J designation                   -> star
    //   leading (number)                                             -> number
    //   text after the number, up to "occults" or the star           -> name
    public class OccultationObjectNames
    {
        /// <summary>
        /// The lookbehind and lookahead stop a designation that is only part of a longer token from
        /// matching, such as one directly followed by a letter, digit, '+', '-' or ".digit".
        /// </summary>
        private static readonly Regex s_StarRegex = new Regex(
            @"(?<![A-Za-z0-9])((UCAC2[ -]?|2UC ?)\d{1,8}|(UCAC[34][ -]?|[34]UC ?)\d{1,3}-\d{1,6}|TYC ?\d{1,4}-\d{1,5}-\d|HIP ?\d{1,6}|J(\d{6}(\.\d{1,2})?[+-]\d{6}(\.\d{1,2})?|\d{8}[+-]\d{7}))(?![\w+-]|\.\d)",
            RegexOptions.Compiled);
        /// <summary>
        /// Accepts both "UCAC4 ..." and "4UC ..." spellings so NormaliseStarName can rewrite them
        /// to one form.
        /// </summary>
        private static readonly Regex s_UcacRegex = new Regex(@"^(?:UCAC(?<n>[234])[ -]?|(?<n>[234])UC ?)(?<id>.+)$", RegexOptions.Compiled);
        private static readonly Regex s_PrefixedRegex = new Regex(@"^(?<cat>TYC|HIP) ?(?<id>.+)$", RegexOptions.Compiled);
        private static readonly Regex s_NumberedAsteroidRegex = new Regex(@"^\s*\(\s*(?<number>\d+)\s*\)\s*(?<rest>.*)$", RegexOptions.Compiled);
        private static readonly Regex s_OccultsRegex = new Regex(@"\boccults?\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly char[] s_NameTrimChars = new[] { ' ', '\t', ',', ';', ':', '-', '\'', '"' };

        public string AsteroidNumber = string.Empty;
        public string AsteroidName = string.Empty;
        public string StarName = string.Empty;

        public bool IsEmpty { get { return AsteroidNumber.Length == 0 && AsteroidName.Length == 0 && StarName.Length == 0; } }

        /// <summary>
        /// Never returns null. Blank input gives an instance whose IsEmpty is true. Example: "(433)
        /// Eros occults HIP 12345" gives number "433", name "Eros" and star "HIP 12345".
        /// </summary>
        public static OccultationObjectNames Parse(string objectHeader)
        {
            var result = new OccultationObjectNames();
            if (string.IsNullOrWhiteSpace(objectHeader))
                return result;

            // Removes surrounding whitespace, then quotes, then any whitespace the quotes
            // enclosed.
            string workingText = objectHeader.Trim().Trim(new[] { '\'', '"' }).Trim();

            Match starMatch = s_StarRegex.Match(workingText);
            if (starMatch.Success)
                result.StarName = NormaliseStarName(starMatch.Value);

            string nameText;
            Match numberedMatch = s_NumberedAsteroidRegex.Match(workingText);
            if (numberedMatch.Success)
            {
                result.AsteroidNumber = numberedMatch.Groups["number"].Value;
                nameText = numberedMatch.Groups["rest"].Value;
            }
            else
                nameText = workingText;

            // The name ends at whichever comes first, the "occult(s)" word or the star. Example:
            // "Eros TYC 1234-5678-1" has no number and no "occults", but the star at index 5 cuts
            // the name to "Eros".
            int cutAt = nameText.Length;
            bool cut = false;
            Match occultsMatch = s_OccultsRegex.Match(nameText);
            if (occultsMatch.Success)
            {
                cutAt = occultsMatch.Index;
                cut = true;
            }
            Match starInText = s_StarRegex.Match(nameText);
            if (starInText.Success && starInText.Index < cutAt)
            {
                cutAt = starInText.Index;
                cut = true;
            }
            // Text with neither a leading number nor a cut point is not treated as a name, so
            // plain text leaves AsteroidName empty.
            if (numberedMatch.Success || cut)
                result.AsteroidName = nameText.Substring(0, cutAt).Trim(s_NameTrimChars);

            return result;
        }

        // Joins the parts back into "(number) name occults star".
        public static string FormatEvent(string asteroidNumber, string asteroidName, string starName)
        {
            asteroidNumber = (asteroidNumber ?? string.Empty).Trim();
            asteroidName = (asteroidName ?? string.Empty).Trim();
            starName = (starName ?? string.Empty).Trim();

            // Examples: ("433", "Eros", "HIP 12345") gives "(433) Eros occults HIP 12345"; a
            // number alone gives "(433)"; no number and no name gives only the star; all blank
            // gives "".
            string body = asteroidNumber.Length > 0 && asteroidName.Length > 0 ?
                          string.Format("({0}) {1}", asteroidNumber, asteroidName) :
                          asteroidNumber.Length > 0 ?
                          string.Format("({0})", asteroidNumber) :
                          asteroidName;

            if (body.Length > 0 && starName.Length > 0)
                return body + " occults " + starName;

            return body.Length > 0 ? body : starName;
        }

        public override string ToString()
        {
            return FormatEvent(AsteroidNumber, AsteroidName, StarName);
        }

        /// <summary>
        /// Two blank or unrecognised inputs give empty keys, and empty keys never count as the same
        /// star.
        /// </summary>
        public static bool IsSameStar(string star1, string star2)
        {
            string key1 = StarKey(star1);
            string key2 = StarKey(star2);
            return key1.Length > 0 && key1 == key2;
        }

        /// <summary>
        /// Underscores become spaces so file-name forms parse too. Example: "UCAC4 012-034567" and
        /// "4UC 12-34567" both end as "UCAC412-34567" once leading zeros and whitespace are
        /// removed. Zeros after a digit or '.' are kept.
        /// </summary>
        private static string StarKey(string star)
        {
            if (string.IsNullOrWhiteSpace(star))
                return string.Empty;

            string key = star.Replace('_', ' ').Trim();
            var parsed = Parse(key);
            if (parsed.StarName.Length > 0)
                key = parsed.StarName;
            key = Regex.Replace(key.ToUpperInvariant(), @"(?<![\d.])0+(?=\d)", string.Empty);
            return Regex.Replace(key, @"\s+", string.Empty);
        }

        /// <summary>
        /// Example: "4UC 12-34567" becomes "UCAC4 12-34567", and "TYC1234-5678-1" becomes "TYC
        /// 1234-5678-1".
        /// </summary>
        private static string NormaliseStarName(string star)
        {
            var ucacMatch = s_UcacRegex.Match(star);
            if (ucacMatch.Success)
                return "UCAC" + ucacMatch.Groups["n"].Value + " " + ucacMatch.Groups["id"].Value;
            var prefixedMatch = s_PrefixedRegex.Match(star);
            if (prefixedMatch.Success)
                return prefixedMatch.Groups["cat"].Value + " " + prefixedMatch.Groups["id"].Value;
            return star;
        }
    }
}
