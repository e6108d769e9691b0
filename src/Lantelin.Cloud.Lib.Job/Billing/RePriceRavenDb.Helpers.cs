using CloudDAL.Adapter54.EntityClasses;
using Lantelin.Cloud.Core.Results;
using Lantelin.Cloud.Core.Types;
using Lantelin.Cloud.Lib.Database.Model.CDR;
using Lantelin.Cloud.Lib.MsSql;

namespace Lantelin.Cloud.Lib.Job.Billing
{
    public partial class RePriceRavenDb
    {
        /// <summary>
        /// Counter advanced by GetProgress. It keeps counting across calls on the same instance.
        /// </summary>
        private int _progressed;

        // Numbers dialled with the international prefix 00 are written with + instead.
        private void ClearNumberPrefix(UserCallRecord record) =>
            (record.PhoneNumberStripped, record.OtherPartyNumberStripped) = (ClearPrefix(record.PhoneNumberStripped), ClearPrefix(record.OtherPartyNumberStripped));

        /// <summary>
        /// "0046…" becomes "+46…". Null and all other numbers pass through unchanged.
        /// </summary>
        private static string ClearPrefix(string number) => number != null && number.StartsWith("00") ? "+" + number[2..] : number;

        // The account's SMS service, or its voice or data service; account ids are "UserAccounts/{UserId}".
        private ServiceEntity GetSmsService(Result<List<ServiceEntity>> services, string networkProviderId, string userAccountId) =>
            services.Value.FirstOrDefault(s => s.Type == ServiceType.SMS && $"UserAccounts/{s.UserId}" == userAccountId);

        private ServiceEntity GetTrafficService(Result<List<ServiceEntity>> services, string networkProviderId, string userAccountId) =>
            services.Value.FirstOrDefault(s => s.Type is ServiceType.Voice or ServiceType.Data && $"UserAccounts/{s.UserId}" == userAccountId);

        // The share of the records priced so far, in percent.
        private double GetProgress(int totalResults, string id) => 100d * ++_progressed / Math.Max(totalResults, 1);
    }
}
