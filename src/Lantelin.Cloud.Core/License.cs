using Lantelin.Cloud.Core.Types;

namespace Lantelin.Cloud.Core.Class
{
    // One row of a customer's licence list (CustomerLicense.LicenseRows, JSON).
    public class License
    {
        public LicenseType? LicenseType { get; set; }
        public int Count { get; set; }
    }

    // A product a licence type includes; Count in GB.
    public class LicenseProductItem
    {
        public LicenseProduct Name { get; set; }
        public int Adapter { get; set; }
        public int Count { get; set; }
    }

    public enum LicenseProduct
    {
        Data,
        DataPackageBasic,
        DataPackageDiscount,
        RenewAfterMonth,
        ReservedGb
    }
}
