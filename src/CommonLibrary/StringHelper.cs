using System;
using System.Text.RegularExpressions;

namespace TELVEVIO.CFPlus.CommonLibrary
{
    public static class StringHelper
    {
        /// <summary>
        /// Takes the first two digit runs of the text as major and minor, e.g. "V33.011" gives 33
        /// and 11; a missing number is 0.
        /// </summary>
        public static void GetDigitalVersion(string version, out int major, out int minor)
        {
            var numbers = Regex.Matches(version ?? string.Empty, @"\d+");
            major = numbers.Count > 0 ? ParseNumber(numbers[0].Value) : 0;
            minor = numbers.Count > 1 ? ParseNumber(numbers[1].Value) : 0;
        }

        /// <summary>
        /// Compares dotted numeric versions part by part ("1.10" is above "1.4"). Missing or
        /// non-numeric parts count as 0, so null and "" equal "0". Returns -1, 0 or 1.
        /// </summary>
        public static int CompareVersion(string version1, string version2)
        {
            var parts1 = (version1 ?? string.Empty).Split('.');
            var parts2 = (version2 ?? string.Empty).Split('.');
            for (int i = 0; i < Math.Max(parts1.Length, parts2.Length); i++)
            {
                var part1 = i < parts1.Length ? ParseNumber(parts1[i]) : 0;
                var part2 = i < parts2.Length ? ParseNumber(parts2[i]) : 0;
                if (part1 != part2)
                {
                    return part1 < part2 ? -1 : 1;
                }
            }

            return 0;
        }

        /// <summary>
        /// A catalog number with a series is written "product/series" (e.g. "FX-C500/B"); this
        /// returns the part before the first '/'. Null and numbers without a series are returned
        /// unchanged.
        /// </summary>
        public static string GetCatalogNumberWithoutSeries(string catalogNumber)
        {
            var index = catalogNumber?.IndexOf('/') ?? -1;
            return index < 0 ? catalogNumber : catalogNumber.Substring(0, index);
        }

        private static int ParseNumber(string text)
        {
            return int.TryParse(text.Trim(), out var number) ? number : 0;
        }
    }
}
