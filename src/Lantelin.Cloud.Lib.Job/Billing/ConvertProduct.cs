/*
 * Maps a parsed phone number to a Swedish-language billing label by combining its libphonenumber
 * number type with whether it is valid for region SE. The shared utility instance is created once,
 * on first use.
 */
using System;
using PhoneNumberUtil = PhoneNumbers.PhoneNumberUtil;
using PhoneNumber = PhoneNumbers.PhoneNumber;

namespace Lantelin.Cloud.Lib.Job.Billing
{
    public static class ConvertProduct
    {
        private static Lazy<PhoneNumberUtil> util = new Lazy<PhoneNumberUtil>(() => PhoneNumberUtil.GetInstance());

        public static String ToProduct(this PhoneNumber phoneNumbers)
        {
            // True only for numbers valid in SE, so a valid foreign mobile number gives
            // "Internationellt Mobilsamtal" and a Swedish one gives "Nationellt Mobilsamtal".
            var isNationalCall = util.Value.IsValidNumberForRegion(phoneNumbers, "SE");
            switch (util.Value.GetNumberType(phoneNumbers))
            {
                case PhoneNumbers.PhoneNumberType.MOBILE:
                    return isNationalCall ? "Nationellt Mobilsamtal" : "Internationellt Mobilsamtal";
                case PhoneNumbers.PhoneNumberType.PREMIUM_RATE:
                    return isNationalCall ? "Nationellt Betalsamtal" : "Internationellt Betalsamtal";
                case PhoneNumbers.PhoneNumberType.SHARED_COST:
                    return isNationalCall ? "Nationellt Delad kostnad" : "Internationellt Delad kostnad";
                case PhoneNumbers.PhoneNumberType.FIXED_LINE: 
                case PhoneNumbers.PhoneNumberType.UAN:
                    return isNationalCall ? "Nationellt" : "Internationellt";
                    // Other types, such as TOLL_FREE or UNKNOWN, return the enum name itself with
                    // no national or international wording.
                    default:
                return util.Value.GetNumberType(phoneNumbers).ToString();
            }
        }
    }
}
