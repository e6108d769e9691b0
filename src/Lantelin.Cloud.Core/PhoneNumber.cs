/*
 * Both converters reduce the number to its subscriber part through Subscriber, then prepend either
 * a trunk zero or the country code.
 */
namespace Lantelin.Cloud.Core.Tools
{
    // A number given with or without its country code (4670..., +4670..., 070...) in national or E.164 form.
    public static class PhoneNumber
    {
        public static string ConvertToNational(string number, string countryCode, bool leadingZero) => (leadingZero ? "0" : "") + Subscriber(number, countryCode);

        public static string ConvertToE164(string number, string countryCode, bool plus) => (plus ? "+" : "") + countryCode + Subscriber(number, countryCode);

        /// <summary>
        /// Drops a leading '+', then a "00"+country or bare country prefix, else leading zeros.
        /// With "46", the inputs "+46701234567", "0046701234567" and "0701234567" all give
        /// "701234567".
        /// </summary>
        static string Subscriber(string number, string countryCode)
        {
            number = number.TrimStart('+');
            return number.StartsWith("00" + countryCode) ? number[(countryCode.Length + 2)..] : number.StartsWith(countryCode) ? number[countryCode.Length..] : number.TrimStart('0');
        }
    }
}
