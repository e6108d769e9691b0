/*
 * Extension helpers: unit conversions at 1024 per step, the products of a licence type, string
 * truncation and checks, and enum description lookup.
 */
using Lantelin.Cloud.Core.Class;
using Lantelin.Cloud.Core.Types;

namespace Lantelin.Cloud.Core.Extensions
{
    public static class ConvertExtensions
    {
        /// <summary>
        /// Multiplying int by a decimal literal yields decimal, so 5 becomes 5120 with no int
        /// overflow.
        /// </summary>
        public static decimal ConvertGigabytesToMegabytes(this int gigabytes) => gigabytes * 1024m;

        /// <summary>
        /// A null gigabyte count lifts to null.
        /// </summary>
        public static decimal? ConvertGigabytesToMegabytes(this int? gigabytes) => gigabytes * 1024m;

        public static decimal ConvertMegabytesToGigabytes(this decimal megabytes) => megabytes / 1024m;

        /// <summary>
        /// Divides as double, so 1,572,864 bytes gives 1.5.
        /// </summary>
        public static double ConvertBytesToMegabytes(this long bytes) => bytes / 1024d / 1024d;

        // Rounds a byte count up to whole kilobytes.
        public static long Round1024(this long bytes) => (bytes + 1023) / 1024 * 1024;
    }

    public static class LicenseExtensions
    {
        // The products a licence type includes (Adapter 19: the data adapter).
        public static IEnumerable<LicenseProductItem> GetProducts(this LicenseType licenseType) => licenseType switch
        {
            LicenseType.SharedData => [new LicenseProductItem { Name = LicenseProduct.Data, Adapter = 19, Count = 10 }],
            _ => []
        };
    }

    public static class StringExtensions
    {
        /// <summary>
        /// Null or short enough values come back unchanged. With ellipsis the result is exactly
        /// maxLength long including the three dots, so "abcdefgh" with 6 gives "abc...". With
        /// ellipsis, maxLength must be at least 3.
        /// </summary>
        public static string Truncate(this string value, int maxLength, bool ellipsis = false) =>
            value == null || value.Length <= maxLength ? value : ellipsis ? value[..(maxLength - 3)] + "..." : value[..maxLength];

        /// <summary>
        /// An empty string counts as digits only, because All over no characters is true;
        /// char.IsDigit also accepts non-ASCII decimal digits.
        /// </summary>
        public static bool IsDigitsOnly(this string value) => value.All(char.IsDigit);

        /// <summary>
        /// Both null and empty fall back to defaultValue.
        /// </summary>
        public static string OrDefault(this string value, string defaultValue) => string.IsNullOrEmpty(value) ? defaultValue : value;
    }

    public static class EnumExtensions
    {
        // The [Description] text of an enum value, else its name.
        public static string GetEnumDescription(this Enum value) =>
            value.GetType().GetField(value.ToString())?.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false) is [System.ComponentModel.DescriptionAttribute d] ? d.Description : value.ToString();
    }
}
