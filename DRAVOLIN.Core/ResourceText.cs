using System.Globalization;

namespace DRAVOLIN.Core
{
    /// <summary>Short resource amounts for the one-line resource panel.</summary>
    public static class ResourceText
    {
        // From 10,000 up amounts are shortened to "k"/"M" with one digit after
        // the decimal mark. Texts of five or more characters count as long.
        public const int CompactFrom = 10000;
        public const int LongFrom = 5;

        public static string Compact(int amount, char decimalMark = '.')
        {
            if (amount < 0)
                return "−" + Compact(amount == int.MinValue ? int.MaxValue : -amount, decimalMark);
            if (amount < CompactFrom)
                return amount.ToString(CultureInfo.InvariantCulture);
            if (amount < 100000)
            {
                // Tenths are truncated, never rounded: 12,345 becomes 123 tenths, "12.3k", and
                // 99,999 becomes "99.9k".
                int tenths = amount / 100;
                return (tenths / 10).ToString(CultureInfo.InvariantCulture) + decimalMark
                    + (tenths % 10).ToString(CultureInfo.InvariantCulture) + "k";
            }
            if (amount < 1000000)
                return (amount / 1000).ToString(CultureInfo.InvariantCulture) + "k";
            // 1,234,567 becomes 12 tenths, "1.2M", and int.MaxValue becomes "2147.4M".
            int tenthsOfMillion = amount / 100000;
            return (tenthsOfMillion / 10).ToString(CultureInfo.InvariantCulture) + decimalMark
                + (tenthsOfMillion % 10).ToString(CultureInfo.InvariantCulture) + "M";
        }

        /// <summary>
        /// Null counts as short. "999k" is short, while "12.3k" and "1.2M" with a minus sign count
        /// as long.
        /// </summary>
        public static bool IsLong(string text) => text != null && text.Length >= LongFrom;
    }
}
