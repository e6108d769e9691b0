/*
 * Links raw core CDR rows to a billing customer and user, and the class is marked for Hangfire's
 * "billing" queue. The entry points load CoreCdrEntity rows, either in pages of 20 or one by id.
 * Each row is dispatched on RecordType, and for TAPIN on SubRecordType, to a matcher for calls,
 * SMS, data or offline records. A matcher loads the billing row for the CDR, or builds it from the
 * CDR's JSON and saves it, fills in roaming and missing numbers, then asks GetIds for the ids. The
 * CDR ends as Matched with empty error text, or as NA with an "A-party not found" text. The batch
 * run stores service, ANR and number tables in instance properties that GetIds searches in memory;
 * when they are null, GetIds queries the database step by step.
 */
using Hangfire;
using System.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Lantelin.Cloud.Lib.MsSql;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Text.Json;
using Lantelin.Cloud.Lib.Job.CDR.EntityClass;
using Microsoft.Extensions.Logging.Abstractions;
using Hangfire.Console;
using Hangfire.Console.Extensions;
using Hangfire.Console.Progress;

namespace Lantelin.Cloud.Lib.Job.Billing
{
    /// <summary>
    /// Hangfire puts jobs for this class's methods on the "billing" queue, so only servers that
    /// listen to that queue run them.
    /// </summary>
    [Queue("billing")]
    public class MatchAnr
    {
        /// <summary>
        /// Public flag that is true while a CDR is being dispatched. The batch ReMatch sets it
        /// around each record, and the single-record entry points set it around the whole call.
        /// They clear it only when the work returns without throwing.
        /// </summary>
        public bool _processing = false;
        /// <summary>
        /// Data access for every Get, GetAll and Save in this class. Results are read through
        /// ?.Data, and a null Data is treated as "no row".
        /// </summary>
        UnitiService _unitiService;
        private readonly ILogger _logger;
        /// <summary>
        /// Hangfire.Console factory, used only by the batch ReMatch to create one progress bar per
        /// run.
        /// </summary>
        private readonly IProgressBarFactory progressBarFactory;
        /// <summary>
        /// Recomputes a user's data usage. MatchData calls it after a data billing row gets a user.
        /// </summary>
        private readonly DataUsage _dataUsage;

        /// <summary>
        /// All four dependencies are injected. The logger parameter is typed
        /// ILogger&lt;DataUsage&gt;, so entries from this class are written under that category.
        /// </summary>
        public MatchAnr(UnitiService unitiService, ILogger<DataUsage> logger, IProgressBarFactory progressBarFactory, DataUsage dataUsage)
        {
            _unitiService = unitiService;
            _logger = logger;
            this.progressBarFactory = progressBarFactory;
            _dataUsage = dataUsage;
        }

        /// <summary>
        /// Finds CustomerId and UserId for a number or IMSI at a given moment, searching the
        /// preloaded collections and querying only for inbound rules and user mobile numbers. The
        /// steps run in a fixed order, and each later step runs only while CustomerId is still
        /// null: active service by MSISDN or IMSI, ANR range, number assignment, inbound rule with
        /// a leading 0, inbound rule with a leading +, then user mobile number with a leading 0. A
        /// UserId set by an early step that found no customer can survive to the result.
        /// </summary>
        private async Task<CUIds> GetIds(string SrcNumber, string Imsi, DateTime StartCall, List<CloudDAL.Adapter54.EntityClasses.ServiceEntity> services = null, List<CloudDAL.Adapter54.EntityClasses.AnrEntity> anrCollection = null, List<CloudDAL.Adapter54.EntityClasses.NumberEntity> numberCollection = null)
        {
            try
            {
                // Without the service collection the query overload takes over. It ignores Imsi
                // and matches on SrcNumber alone.
                if (services == null)
                {
                    return await GetIds(SrcNumber, StartCall);
                }

                // Both ids start null, and a null CustomerId is what lets each later step run.
                CUIds ids = new CUIds();

                // With neither a number nor an IMSI there is nothing to search, so both ids come
                // back null.
                if (string.IsNullOrEmpty(SrcNumber) && string.IsNullOrEmpty(Imsi))
                {
                    return ids;
                }

                // A service counts only if it was active at StartCall: FromDate strictly before it
                // and ToDate open or after it. The null guards stop a null SrcNumber or Imsi from
                // matching services whose field is also null. CustomerId comes from the prefetched
                // User, so a service without a user customer leaves CustomerId null and lets the
                // ANR step run.
                var foundInService = services.FirstOrDefault(a => ((a.Msisdn == SrcNumber && SrcNumber != null) || (a.Imsi == Imsi && Imsi != null)) && a.FromDate < StartCall && (a.ToDate == null || a.ToDate > StartCall));
                if (foundInService != null)
                {
                    ids.UserId = foundInService.UserId;
                    ids.CustomerId = foundInService.User?.CustomerId;
                }

                if (ids.CustomerId == null)
                {
                    // ANR ranges test FromDate <= StartCall, which is inclusive, unlike the strict
                    // service test above. The ANR's service, when it is in the collection,
                    // supplies the user. The customer falls back to the ANR's own CustomerId when
                    // that service has no user customer.
                    var foundInAnr = anrCollection.FirstOrDefault(a => a.Anr == SrcNumber && a.FromDate <= StartCall && (a.ToDate == null || a.ToDate > StartCall));
                    if (foundInAnr != null)
                    {
                        // The ANR's service is looked up by id with no date test; only the ANR row
                        // itself was checked against StartCall.
                        var foundInService2 = services.FirstOrDefault(a => a.ServiceId == foundInAnr.ServiceId);
                        if (foundInService2 != null)
                        {
                            ids.UserId = foundInService2.UserId;
                            ids.CustomerId = foundInService2.User?.CustomerId ?? foundInAnr.CustomerId;
                        }
                        else
                        {
                            ids.CustomerId = foundInAnr.CustomerId;
                        }
                    }
                }

                if (ids.CustomerId == null)
                {
                    // Number assignments are matched on the number alone, with no date range. This
                    // step sets only the customer and leaves UserId as it was.
                    var foundInNumbers = numberCollection.FirstOrDefault(a => a.Anr == SrcNumber);
                    if (foundInNumbers != null)
                    {
                        ids.CustomerId = foundInNumbers.AssignedToCustomerId;
                    }
                }

                // This step searches inbound rules for a rewritten number: the first two
                // characters are replaced by a 0, so "12345678" is searched as "0345678". The
                // length check keeps Substring(2) in range.
                if (ids.CustomerId == null && !string.IsNullOrEmpty(SrcNumber) && SrcNumber.Length > 2)
                {
                    string NSrcNumber = "0" + SrcNumber.Substring(2);
                    // Inbound rules are not part of the preloaded collections, so this step and
                    // the two after it query the database for each CDR that reaches them.
                    var foundInInbound = (await _unitiService.Get<CloudDAL.Adapter54.EntityClasses.InboundRuleEntity>(_ => _.IncomingNumber == NSrcNumber))?.Data;
                    if (foundInInbound != null)
                    {
                        ids.CustomerId = foundInInbound.CustomerId;
                    }
                }

                if (ids.CustomerId == null)
                {
                    // Second inbound form: the number as given with a + in front, so "12345678" is
                    // searched as "+12345678".
                    string NSrcNumber = "+" + SrcNumber;
                    var foundInInbound = (await _unitiService.Get<CloudDAL.Adapter54.EntityClasses.InboundRuleEntity>(_ => _.IncomingNumber == NSrcNumber))?.Data;
                    if (foundInInbound != null)
                    {
                        ids.CustomerId = foundInInbound.CustomerId;
                    }
                }

                // Last step: a user whose MobileNumber equals the same 0-prefixed form. When
                // found, it replaces any UserId set by an earlier step, along with setting the
                // customer.
                if (ids.CustomerId == null && !string.IsNullOrEmpty(SrcNumber) && SrcNumber.Length > 2)
                {
                    string NSrcNumber = "0" + SrcNumber.Substring(2);
                    var foundInUsers = (await _unitiService.Get<CloudDAL.Adapter54.EntityClasses.UserEntity>(_ => _.MobileNumber == NSrcNumber))?.Data;
                    if (foundInUsers != null)
                    {
                        ids.UserId = foundInUsers.UserId;
                        ids.CustomerId = foundInUsers.CustomerId;
                    }
                }

                // Trace-level entry giving the number and both ids, including nulls when nothing
                // matched.
                _logger.LogTrace($"Match {SrcNumber} to CustumerId:{ids.CustomerId} UserId:{ids.UserId}");

                return ids;
            }
            catch (Exception ex)
            {
                // Logged here and rethrown, so the calling matcher's catch logs it again and the
                // entry point rethrows it.
                _logger.LogError(ex, "GetIds");
                throw;
            }
        }

        /// <summary>
        /// Query-per-step version of the lookup, used when no collections are loaded; IMSI plays no
        /// part. The service, ANR, number and mobile steps follow the same rules as the collection
        /// version. The inbound rule step comes last here and runs while UserId is null rather than
        /// CustomerId, so it can add a user to a customer found earlier.
        /// </summary>
        private async Task<CUIds> GetIds(string SrcNumber, DateTime StartCall)
        {
            CUIds ids = new CUIds();

            // An empty number returns both ids null before any query is made.
            if (string.IsNullOrEmpty(SrcNumber))
            {
                return ids;
            }

            // Prefetching User lets the next lines read the user's CustomerId without another
            // query. The date test matches the collection version: FromDate strictly before
            // StartCall, and ToDate open or after it.
            var foundInService = (await _unitiService.Get<CloudDAL.Adapter54.EntityClasses.ServiceEntity>(_ => _.Msisdn == SrcNumber && _.FromDate < StartCall && (_.ToDate == null || _.ToDate > StartCall), a => a.Prefetch(c => c.User)))?.Data;
            if (foundInService != null)
            {
                ids.UserId = foundInService.UserId;
                ids.CustomerId = foundInService.User?.CustomerId;
            }

            if (ids.CustomerId == null)
            {
                // Same inclusive FromDate test as the collection version. The ANR's service is
                // then fetched by id with its User prefetched.
                var foundInAnr = (await _unitiService.Get<CloudDAL.Adapter54.EntityClasses.AnrEntity>(_ => _.Anr == SrcNumber && _.FromDate <= StartCall && (_.ToDate == null || _.ToDate > StartCall)))?.Data;
                if (foundInAnr != null)
                {
                    var foundInService2 = (await _unitiService.Get<CloudDAL.Adapter54.EntityClasses.ServiceEntity>(_ => _.ServiceId == foundInAnr.ServiceId, a => a.Prefetch(c => c.User)))?.Data;
                    if (foundInService2 != null)
                    {
                        ids.UserId = foundInService2.UserId;
                        ids.CustomerId = foundInService2.User?.CustomerId ?? foundInAnr.CustomerId;
                    }
                    else
                    {
                        ids.CustomerId = foundInAnr.CustomerId;
                    }
                }
            }

            if (ids.CustomerId == null)
            {
                // Number assignment is matched on the number alone with no date range, and it
                // yields only a customer.
                var foundInNumbers = (await _unitiService.Get<CloudDAL.Adapter54.EntityClasses.NumberEntity>(_ => _.Anr == SrcNumber))?.Data;
                if (foundInNumbers != null)
                {
                    ids.CustomerId = foundInNumbers.AssignedToCustomerId;
                }
            }

            // Unlike the collection version, the leading-0 mobile lookup runs before any inbound
            // rule lookup here; "12345678" is searched as "0345678".
            if (ids.CustomerId == null && SrcNumber.Length > 2)
            {
                string NSrcNumber = "0" + SrcNumber.Substring(2);
                var foundInUsers = (await _unitiService.Get<CloudDAL.Adapter54.EntityClasses.UserEntity>(_ => _.MobileNumber == NSrcNumber))?.Data;
                if (foundInUsers != null)
                {
                    ids.UserId = foundInUsers.UserId;
                    ids.CustomerId = foundInUsers.CustomerId;
                }
            }

            // Runs whenever no user has been found, even if a customer has been. Only rules with
            // Transfertype "extension" count. The number is compared in both the national form and
            // the E.164 form that ConvertToNational and ConvertToE164 produce with the "46"
            // argument.
            if (ids.UserId == null)
            {
                var foundInbound = (await _unitiService.Get<CloudDAL.Adapter54.EntityClasses.InboundRuleEntity>(
                    _ => (_.IncomingNumber == Core.Tools.PhoneNumber.ConvertToNational(SrcNumber, "46", true) || _.IncomingNumber == Core.Tools.PhoneNumber.ConvertToE164(SrcNumber, "46", true)) && _.Transfertype == "extension"))?.Data;
                if (foundInbound != null)
                {
                    // The rule's Number is parsed as JSON only when it contains the text
                    // "Transfertype". It is read as a DialplanItem, and the user who has that
                    // Number as their extension under the rule's customer becomes the UserId.
                    if (foundInbound.Number.Contains("Transfertype"))
                    {
                        var dialplan = JsonConvert.DeserializeObject<DialplanItem>(foundInbound.Number);
                        // A null DialplanItem or a missing extension user leaves UserId unset, but
                        // the customer assignment below still runs.
                        if (dialplan != null)
                        {
                            var extensionUser = (await _unitiService.Get<CloudDAL.Adapter54.EntityClasses.UserEntity>(_ => _.Extension == dialplan.Number && _.CustomerId == foundInbound.CustomerId))?.Data;
                            if (extensionUser != null)
                            {
                                ids.UserId = extensionUser.UserId;
                            }
                        }
                    }

                    // The rule's customer fills CustomerId only if no earlier step did. A customer
                    // found by service, ANR, number or mobile is kept even when the rule names a
                    // different one.
                    if (ids.CustomerId == null)
                    {
                        ids.CustomerId = foundInbound.CustomerId;
                    }
                }
            }

            _logger.LogTrace($"Match {SrcNumber} to CustumerId:{ids.CustomerId} UserId:{ids.UserId}");

            return ids;
        }

        /// <summary>
        /// Matches an MSC, TAPIN or SIP CDR to a billing call row and returns true only when a
        /// customer was found. It loads the existing row by CoreCdrId, or builds one from the CDR
        /// JSON, saves it and sets the CDR to Ok. It then fills roaming and missing numbers, calls
        /// GetIds on the party chosen by SubRecordType, and records Matched or NA on the CDR. For
        /// SIP, a false result lets the dispatcher try MatchOfflSip next.
        /// </summary>
        private async Task<bool> MatchCall(CloudDAL.Adapter54.EntityClasses.CoreCdrEntity coreCdr)
        {
            try
            {
                CloudDAL.Adapter54.EntityClasses.BillingCallEntity call = null;

                // callList is only read in this class. While it is null, each CDR costs one query
                // for its billing row.
                if (callList == null)
                {
                    call = (await _unitiService.Get<CloudDAL.Adapter54.EntityClasses.BillingCallEntity>(_ => _.CoreCdrId == coreCdr.CoreCdrId))?.Data;
                }
                else
                {
                    // The cache lookup takes the first row with this CoreCdrId.
                    call = callList.FirstOrDefault(a => a.CoreCdrId == coreCdr.CoreCdrId);
                }

                if (call == null)
                {
                    // Only MSC and TAPIN bodies are built here as call rows. The TAPIN result
                    // needs an explicit cast to the call type.
                    if (coreCdr.RecordType == "MSC" || coreCdr.RecordType == "TAPIN")
                    {
                        call = coreCdr.RecordType == "MSC"
                            ? CDR.EntityToBilling.ToBilling(System.Text.Json.JsonSerializer.Deserialize<MscEntity>(coreCdr.Cdr), coreCdr)
                            : (CloudDAL.Adapter54.EntityClasses.BillingCallEntity)CDR.EntityToBilling.ToBilling(System.Text.Json.JsonSerializer.Deserialize<TapinEntity>(coreCdr.Cdr), coreCdr);

                        // The new row is saved before matching, so it exists even if no customer
                        // is found. The CDR then moves to Ok, and it is saved only if that changed
                        // it.
                        await _unitiService.Save(call);
                        coreCdr.Status = Core.Types.CdrStatus.Ok.ToString();
                        if (coreCdr.IsDirty)
                        {
                            await _unitiService.Save(coreCdr, false, true, false);
                        }
                    }
                    else if (coreCdr.RecordType == "SIP")
                    {
                        // A SIP CDR may convert to something other than a call row. In that case
                        // nothing is saved and call stays null, so the method ends with NA and
                        // false, which sends the dispatcher on to MatchOfflSip.
                        var transformed = CDR.EntityToBilling.ToBilling(System.Text.Json.JsonSerializer.Deserialize<SipEntity>(coreCdr.Cdr), coreCdr);
                        if (transformed is CloudDAL.Adapter54.EntityClasses.BillingCallEntity)
                        {
                            call = (CloudDAL.Adapter54.EntityClasses.BillingCallEntity)transformed;
                            await _unitiService.Save(transformed as CloudDAL.Adapter54.EntityClasses.BillingCallEntity);
                            coreCdr.Status = Core.Types.CdrStatus.Ok.ToString();
                            if (coreCdr.IsDirty)
                            {
                                await _unitiService.Save(coreCdr, false, true, false);
                            }
                        }
                    }
                }

                if (call != null)
                {
                    // A roaming row without a country is resolved in two lookups: the PLMN id in
                    // FromCarrier gives the country, and the roaming cost table gives that
                    // country's region. If the country is found but the region is not, the country
                    // is still set.
                    if (call.Roaming && call.RoamingCountry == null)
                    {
                        var RoamingPlmnid = (await _unitiService.Get<CloudDAL.Adapter54.EntityClasses.RoamingPlmnidEntity>(_ => _.Plmnid == call.FromCarrier))?.Data;
                        if (RoamingPlmnid != null)
                        {
                            call.RoamingCountry = RoamingPlmnid.Country;
                            var RoamingCountry = (await _unitiService.Get<CloudDAL.Adapter54.EntityClasses.BillingCostRoamingEntity>(_ => _.Country == RoamingPlmnid.Country))?.Data;
                            if (RoamingCountry != null)
                            {
                                call.RoamingRegion = RoamingCountry.Region;
                            }
                        }
                    }

                    // A missing A number is filled from the service that held the A-party IMSI at
                    // StartCall, so GetIds below has a number to search.
                    if (string.IsNullOrEmpty(call.A_Party_Number) && !string.IsNullOrEmpty(call.A_Party_Imsi))
                    {
                        var service = (await _unitiService.Get<CloudDAL.Adapter54.EntityClasses.ServiceEntity>(_ => _.Imsi == call.A_Party_Imsi && _.FromDate < call.StartCall && (_.ToDate == null || _.ToDate > call.StartCall)))?.Data;
                        if (service != null)
                        {
                            call.A_Party_Number = service.Msisdn;
                        }
                    }

                    // Same backfill for the B party, using the B-party IMSI and the same
                    // active-at-StartCall test.
                    if (string.IsNullOrEmpty(call.B_Party_Number) && !string.IsNullOrEmpty(call.B_Party_Imsi))
                    {
                        var service = (await _unitiService.Get<CloudDAL.Adapter54.EntityClasses.ServiceEntity>(_ => _.Imsi == call.B_Party_Imsi && _.FromDate < call.StartCall && (_.ToDate == null || _.ToDate > call.StartCall)))?.Data;
                        if (service != null)
                        {
                            call.B_Party_Number = service.Msisdn;
                        }
                    }

                    // MTC records are matched on the B party and every other sub-type on the A
                    // party; the IMSI follows the same choice.
                    string Party_Number = call.SubRecordType == "MTC" ? call.B_Party_Number : call.A_Party_Number;
                    string Imsi = call.SubRecordType == "MTC" ? call.B_Party_Imsi : call.A_Party_Imsi;

                    // Passing the loaded collections makes GetIds search memory. When
                    // ServiceCollection is null, GetIds falls back to per-step queries.
                    using (var cuid = await GetIds(Party_Number, Imsi, call.StartCall, ServiceCollection, anrCollection, numberCollection))
                    {
                        if (cuid.CustomerId != null)
                        {
                            // Each field is assigned only when it differs, and the row is saved
                            // only when IsDirty shows a change, so a repeat run with the same
                            // result writes nothing. UserId is copied even when it is null, so a
                            // match by customer only clears a user set earlier.
                            if (call.CustomerId != cuid.CustomerId)
                            {
                                call.CustomerId = cuid.CustomerId;
                            }

                            if (call.UserId != cuid.UserId)
                            {
                                call.UserId = cuid.UserId;
                            }

                            // The billing row is saved before the CDR. If that save throws, the
                            // CDR keeps its earlier status.
                            if (call.IsDirty)
                            {
                                await _unitiService.Save(call);
                            }

                            // Matched status with an empty ErrText is the success mark. The batch
                            // ReMatch and Match(int) both skip Matched CDRs; only ReMatch(int)
                            // picks them up again.
                            if (coreCdr.Status != Lantelin.Cloud.Core.Types.CdrStatus.Matched.ToString())
                            {
                                coreCdr.Status = Lantelin.Cloud.Core.Types.CdrStatus.Matched.ToString();
                            }

                            if (coreCdr.ErrText != "")
                            {
                                coreCdr.ErrText = "";
                            }

                            if (coreCdr.IsDirty)
                            {
                                await _unitiService.Save(coreCdr, false, true, false);
                            }

                            return true;
                        }
                        else
                        {
                            // No customer was found, so the CDR is set to NA, which keeps it
                            // eligible for the next batch run.
                            if (coreCdr.Status != Lantelin.Cloud.Core.Types.CdrStatus.NA.ToString())
                            {
                                coreCdr.Status = Lantelin.Cloud.Core.Types.CdrStatus.NA.ToString();
                            }

                            // The error text carries the searched number, for example "A-party not
                            // found (0345678)". It is rewritten only when it changed, so an
                            // identical repeat result does not trigger a save.
                            if (coreCdr.ErrText != "A-party not found (" + Party_Number + ")")
                            {
                                coreCdr.ErrText = "A-party not found (" + Party_Number + ")";
                            }

                            if (coreCdr.IsDirty)
                            {
                                await _unitiService.Save(coreCdr);
                            }

                            return false;
                        }
                    }
                }

                // Reached when no billing row exists or could be built. The text has no number
                // because there was no row to take one from.
                if (coreCdr.Status != Lantelin.Cloud.Core.Types.CdrStatus.NA.ToString())
                {
                    coreCdr.Status = Lantelin.Cloud.Core.Types.CdrStatus.NA.ToString();
                }

                if (coreCdr.ErrText != "A-party not found")
                {
                    coreCdr.ErrText = "A-party not found";
                }

                if (coreCdr.IsDirty)
                {
                    await _unitiService.Save(coreCdr, false, true, false);
                }

                return false;
            }
            catch (Exception ex)
            {
                // Logged with the method name and rethrown to the entry point.
                _logger.LogError(ex, "MatchCall");
                throw;
            }
        }

        /// <summary>
        /// Public re-match of an existing SMS billing row by CoreCdrId. It does not build a row and
        /// does not touch the CDR's status or error text. It returns true only when a customer was
        /// found. CallDate must have a value, and the search uses SrcNumber with A_Party_Imsi
        /// whatever the direction.
        /// </summary>
        public async Task<bool> MatchSMS(int CoreCdrId)
        {
            CloudDAL.Adapter54.EntityClasses.BillingSmsEntity sms = null;

            // While smsList is null, this reads the row with a single query.
            if (smsList == null)
            {
                sms = (await _unitiService.Get<CloudDAL.Adapter54.EntityClasses.BillingSmsEntity>(_ => _.CoreCdrId == CoreCdrId))?.Data;
            }
            else
            {
                sms = smsList.FirstOrDefault(a => a.CoreCdrId == CoreCdrId);
            }

            if (sms != null)
            {
                // Same two-step roaming resolution as for calls: the PLMN id gives the country,
                // and the country gives the region. The country is set even when no region is
                // found.
                if (sms.Roaming && sms.RoamingCountry == null)
                {
                    var RoamingPlmnid = (await _unitiService.Get<CloudDAL.Adapter54.EntityClasses.RoamingPlmnidEntity>(_ => _.Plmnid == sms.FromCarrier))?.Data;
                    if (RoamingPlmnid != null)
                    {
                        var RoamingCountry = (await _unitiService.Get<CloudDAL.Adapter54.EntityClasses.BillingCostRoamingEntity>(_ => _.Country == RoamingPlmnid.Country))?.Data;
                        sms.RoamingCountry = RoamingPlmnid.Country;
                        if (RoamingCountry != null)
                        {
                            sms.RoamingRegion = RoamingCountry.Region;
                        }
                    }
                }

                // GetIds searches the collections if a batch left them on this instance, and
                // queries otherwise.
                using (var cuid = await GetIds(sms.SrcNumber, sms.A_Party_Imsi, sms.CallDate.Value, ServiceCollection, anrCollection, numberCollection))
                {
                    if (cuid.CustomerId != null)
                    {
                        if (sms.CustomerId != cuid.CustomerId)
                        {
                            sms.CustomerId = cuid.CustomerId;
                        }

                        if (sms.UserId != cuid.UserId)
                        {
                            sms.UserId = cuid.UserId;
                        }

                        // Only dirty rows are saved, so re-running on an already matched SMS
                        // writes nothing.
                        if (sms.IsDirty)
                        {
                            await _unitiService.Save(sms);
                        }

                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Matches an SMSC or TAPIN SMS CDR to a billing SMS row. Any RecordType other than SMSC is
        /// read as TAPIN JSON. The flow and status handling follow MatchCall. The search always
        /// uses SrcNumber and A_Party_Imsi, with CallDate as the moment, and CallDate must have a
        /// value.
        /// </summary>
        private async Task<bool> MatchSMS(CloudDAL.Adapter54.EntityClasses.CoreCdrEntity coreCdr)
        {
            try
            {
                CloudDAL.Adapter54.EntityClasses.BillingSmsEntity sms = null;

                if (smsList == null)
                {
                    sms = (await _unitiService.Get<CloudDAL.Adapter54.EntityClasses.BillingSmsEntity>(_ => _.CoreCdrId == coreCdr.CoreCdrId))?.Data;
                }
                else
                {
                    sms = smsList.FirstOrDefault(a => a.CoreCdrId == coreCdr.CoreCdrId);
                }

                if (sms == null)
                {
                    // SMSC bodies convert directly; the TAPIN branch casts ToBilling's result to
                    // the SMS type.
                    if (coreCdr.RecordType == "SMSC")
                    {
                        SmscEntity cdr = System.Text.Json.JsonSerializer.Deserialize<SmscEntity>(coreCdr.Cdr);
                        sms = CDR.EntityToBilling.ToBilling(cdr, coreCdr);
                    }
                    else
                    {
                        TapinEntity cdr = System.Text.Json.JsonSerializer.Deserialize<TapinEntity>(coreCdr.Cdr);
                        sms = (CloudDAL.Adapter54.EntityClasses.BillingSmsEntity)CDR.EntityToBilling.ToBilling(cdr, coreCdr);
                    }

                    // Saved at once so the row exists before matching. The CDR moves to Ok and is
                    // saved only if that changed it.
                    await _unitiService.Save(sms);
                    coreCdr.Status = Core.Types.CdrStatus.Ok.ToString();
                    if (coreCdr.IsDirty)
                    {
                        await _unitiService.Save(coreCdr, false, true, false);
                    }
                }

                if (sms != null)
                {
                    // The roaming country and region are resolved from FromCarrier, as for calls.
                    if (sms.Roaming && sms.RoamingCountry == null)
                    {
                        var RoamingPlmnid = (await _unitiService.Get<CloudDAL.Adapter54.EntityClasses.RoamingPlmnidEntity>(_ => _.Plmnid == sms.FromCarrier))?.Data;
                        if (RoamingPlmnid != null)
                        {
                            sms.RoamingCountry = RoamingPlmnid.Country;
                            var RoamingCountry = (await _unitiService.Get<CloudDAL.Adapter54.EntityClasses.BillingCostRoamingEntity>(_ => _.Country == RoamingPlmnid.Country))?.Data;
                            if (RoamingCountry != null)
                            {
                                sms.RoamingRegion = RoamingCountry.Region;
                            }
                        }
                    }

                    // The same party is used for both SMO and SMT TAPIN records, because no
                    // direction test is made here.
                    using (var cuid = await GetIds(sms.SrcNumber, sms.A_Party_Imsi, sms.CallDate.Value, ServiceCollection, anrCollection, numberCollection))
                    {
                        if (cuid.CustomerId != null)
                        {
                            if (sms.CustomerId != cuid.CustomerId)
                            {
                                sms.CustomerId = cuid.CustomerId;
                            }

                            if (sms.UserId != cuid.UserId)
                            {
                                sms.UserId = cuid.UserId;
                            }

                            if (sms.IsDirty)
                            {
                                await _unitiService.Save(sms);
                            }

                            // The SMS row is saved before the CDR is marked Matched, so a failed
                            // row save leaves the CDR's old status.
                            if (coreCdr.Status != Lantelin.Cloud.Core.Types.CdrStatus.Matched.ToString())
                            {
                                coreCdr.Status = Lantelin.Cloud.Core.Types.CdrStatus.Matched.ToString();
                            }

                            if (coreCdr.ErrText != "")
                            {
                                coreCdr.ErrText = "";
                            }

                            if (coreCdr.IsDirty)
                            {
                                await _unitiService.Save(coreCdr);
                            }

                            return true;
                        }
                        else
                        {
                            if (coreCdr.Status != Lantelin.Cloud.Core.Types.CdrStatus.NA.ToString())
                            {
                                coreCdr.Status = Lantelin.Cloud.Core.Types.CdrStatus.NA.ToString();
                            }

                            // The error text includes SrcNumber, for example "A-party not found
                            // (0345678)", and is rewritten only when it differs.
                            if (coreCdr.ErrText != "A-party not found (" + sms.SrcNumber + ")")
                            {
                                coreCdr.ErrText = "A-party not found (" + sms.SrcNumber + ")";
                            }

                            if (coreCdr.IsDirty)
                            {
                                await _unitiService.Save(coreCdr);
                            }

                            return false;
                        }
                    }
                }

                // Reached only when no SMS row could be loaded or built.
                if (coreCdr.Status != Lantelin.Cloud.Core.Types.CdrStatus.NA.ToString())
                {
                    coreCdr.Status = Lantelin.Cloud.Core.Types.CdrStatus.NA.ToString();
                }

                if (coreCdr.ErrText != "A-party not found")
                {
                    coreCdr.ErrText = "A-party not found";
                }

                if (coreCdr.IsDirty)
                {
                    await _unitiService.Save(coreCdr);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "MatchSMS");
                throw;
            }

            return false;
        }

        /// <summary>
        /// Matches a GGSN or TAPIN GPRS CDR to a billing data row, with the same load-or-build,
        /// enrich, GetIds and status steps as MatchCall. Roaming uses RoamingCarrier and the
        /// reference time is Created. A newly assigned user triggers a data usage recalculation.
        /// </summary>
        private async Task<bool> MatchData(CloudDAL.Adapter54.EntityClasses.CoreCdrEntity coreCdr)
        {
            try
            {
                CloudDAL.Adapter54.EntityClasses.BillingDataEntity data = null;

                // While dataList is null, the existing row is read with one query by CoreCdrId.
                if (dataList == null)
                {
                    data = (await _unitiService.Get<CloudDAL.Adapter54.EntityClasses.BillingDataEntity>(_ => _.CoreCdrId == coreCdr.CoreCdrId))?.Data;
                }
                else
                {
                    data = dataList.FirstOrDefault(a => a.CoreCdrId == coreCdr.CoreCdrId);
                }

                if (data == null)
                {
                    // Only TAPIN is special-cased; every other RecordType is read as GGSN JSON.
                    if (coreCdr.RecordType == "TAPIN")
                    {
                        TapinEntity cdr = System.Text.Json.JsonSerializer.Deserialize<TapinEntity>(coreCdr.Cdr);
                        data = (CloudDAL.Adapter54.EntityClasses.BillingDataEntity)CDR.EntityToBilling.ToBilling(cdr, coreCdr);
                    }
                    else
                    {
                        GgsnEntity cdr = System.Text.Json.JsonSerializer.Deserialize<GgsnEntity>(coreCdr.Cdr);
                        data = CDR.EntityToBilling.ToBilling(cdr, coreCdr);
                    }

                    // The new row is saved and the CDR moved to Ok before any matching is tried.
                    await _unitiService.Save(data);
                    coreCdr.Status = Core.Types.CdrStatus.Ok.ToString();

                    if (coreCdr.IsDirty)
                    {
                        await _unitiService.Save(coreCdr, false, true, false);
                    }
                }

                if (data != null)
                {
                    if (data.Roaming && data.RoamingCountry == null)
                    {
                        // Data rows carry the roaming PLMN id in RoamingCarrier rather than
                        // FromCarrier. The country is set even if no region is found.
                        var RoamingPlmnid = (await _unitiService.Get<CloudDAL.Adapter54.EntityClasses.RoamingPlmnidEntity>(_ => _.Plmnid == data.RoamingCarrier))?.Data;
                        if (RoamingPlmnid != null)
                        {
                            data.RoamingCountry = RoamingPlmnid.Country;
                            var RoamingCountry = (await _unitiService.Get<CloudDAL.Adapter54.EntityClasses.BillingCostRoamingEntity>(_ => _.Country == RoamingPlmnid.Country))?.Data;
                            if (RoamingCountry != null)
                            {
                                data.RoamingRegion = RoamingCountry.Region;
                            }
                        }
                    }

                    // SrcNumber is backfilled from the service that held the IMSI at Created.
                    if (string.IsNullOrEmpty(data.SrcNumber) && !string.IsNullOrEmpty(data.A_Party_Imsi))
                    {
                        var service = (await _unitiService.Get<CloudDAL.Adapter54.EntityClasses.ServiceEntity>(_ => _.Imsi == data.A_Party_Imsi && _.FromDate < data.Created && (_.ToDate == null || _.ToDate > data.Created)))?.Data;
                        if (service != null)
                        {
                            data.SrcNumber = service.Msisdn;
                        }
                    }

                    // Saving here keeps a backfilled number or roaming country even if GetIds
                    // finds no customer below.
                    if (data.IsDirty)
                    {
                        await _unitiService.Save(data);
                    }

                    // The lookup uses SrcNumber and A_Party_Imsi at Created.
                    using (var cuid = await GetIds(data.SrcNumber, data.A_Party_Imsi, data.Created, ServiceCollection, anrCollection, numberCollection))
                    {
                        if (cuid.CustomerId != null)
                        {
                            if (data.CustomerId != cuid.CustomerId)
                            {
                                data.CustomerId = cuid.CustomerId;
                            }

                            if (data.UserId != cuid.UserId)
                            {
                                data.UserId = cuid.UserId;
                            }

                            if (data.IsDirty)
                            {
                                await _unitiService.Save(data);

                                // Usage is recomputed only when this pass changed the row and a
                                // user is set, so a re-run with unchanged ids does not
                                // recalculate. A failure is logged and swallowed, so the CDR is
                                // still marked Matched.
                                if (data.UserId != null) // recalc data usage
                                {
                                    try
                                    {
                                        await _dataUsage.CalculateUsage((int)data.UserId);
                                    }
                                    catch (Exception ex) { _logger.LogError(ex, "CalculateUsage UserId:" + data.UserId); }
                                }
                            }

                            if (coreCdr.Status != Lantelin.Cloud.Core.Types.CdrStatus.Matched.ToString())
                            {
                                coreCdr.Status = Lantelin.Cloud.Core.Types.CdrStatus.Matched.ToString();
                            }

                            if (coreCdr.ErrText != "")
                            {
                                coreCdr.ErrText = "";
                            }

                            if (coreCdr.IsDirty)
                            {
                                await _unitiService.Save(coreCdr);
                            }

                            return true;
                        }
                        else
                        {
                            // No customer was found: the CDR is set to NA with the searched
                            // SrcNumber in its error text.
                            if (coreCdr.Status != Lantelin.Cloud.Core.Types.CdrStatus.NA.ToString())
                            {
                                coreCdr.Status = Lantelin.Cloud.Core.Types.CdrStatus.NA.ToString();
                            }

                            if (coreCdr.ErrText != "A-party not found (" + data.SrcNumber + ")")
                            {
                                coreCdr.ErrText = "A-party not found (" + data.SrcNumber + ")";
                            }

                            if (coreCdr.IsDirty)
                            {
                                await _unitiService.Save(coreCdr);
                            }

                            return false;
                        }
                    }
                }

                // Reached only when no data row could be loaded or built.
                if (coreCdr.Status != Lantelin.Cloud.Core.Types.CdrStatus.NA.ToString())
                {
                    coreCdr.Status = Lantelin.Cloud.Core.Types.CdrStatus.NA.ToString();
                }

                if (coreCdr.ErrText != "A-party not found")
                {
                    coreCdr.ErrText = "A-party not found";
                }

                if (coreCdr.IsDirty)
                {
                    await _unitiService.Save(coreCdr);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "MatchData CdrCallId:" + (coreCdr?.CdrCallId));
                throw;
            }

            return false;
        }

        /// <summary>
        /// Matches an OFFL CDR. Content records whose partner description starts with "MMS" become
        /// billing SMS rows, and all others become billing offline rows. Either way the row is
        /// loaded or built and saved, then GetIds runs on its number with no IMSI, and the CDR is
        /// set to Matched or NA as in MatchCall. No roaming or number backfill runs here.
        /// </summary>
        private async Task<bool> MatchOffl(CloudDAL.Adapter54.EntityClasses.CoreCdrEntity coreCdr)
        {
            try
            {
                // The JSON is read once up front, and both branches build their billing row from
                // this same OfflEntity.
                OfflEntity cdr = System.Text.Json.JsonSerializer.Deserialize<OfflEntity>(coreCdr.Cdr);
                CUIds cuid;

                // Because && stops early, OFFL_PARTNER_DESC is read only when SUB_RECORD_TYPE is
                // "CONTENT".
                if (cdr.SUB_RECORD_TYPE == "CONTENT" && (cdr.OFFL_PARTNER_DESC.StartsWith("MMS")))
                {
                    CloudDAL.Adapter54.EntityClasses.BillingSmsEntity sms = null;

                    if (smsList == null)
                    {
                        sms = (await _unitiService.Get<CloudDAL.Adapter54.EntityClasses.BillingSmsEntity>(_ => _.CoreCdrId == coreCdr.CoreCdrId))?.Data;
                    }
                    else
                    {
                        sms = smsList.FirstOrDefault(a => a.CoreCdrId == coreCdr.CoreCdrId);
                    }

                    if (sms == null)
                    {
                        // ToBilling's result for OFFL is cast to the SMS type in this branch and
                        // to the offline type in the other.
                        sms = (CloudDAL.Adapter54.EntityClasses.BillingSmsEntity)CDR.EntityToBilling.ToBilling(cdr, coreCdr);
                        await _unitiService.Save(sms);
                        coreCdr.Status = Core.Types.CdrStatus.Ok.ToString();
                        if (coreCdr.IsDirty)
                        {
                            await _unitiService.Save(coreCdr, false, true, false);
                        }
                    }

                    if (sms != null)
                    {
                        // The try/finally with Dispose does what a using block does in the other
                        // matchers; CUIds.Dispose is empty. The cast requires CallDate to have a
                        // value.
                        cuid = await GetIds(sms.SrcNumber, null, (DateTime)sms.CallDate, ServiceCollection, anrCollection, numberCollection);
                        try
                        {
                            if (cuid.CustomerId != null)
                            {
                                if (sms.CustomerId != cuid.CustomerId)
                                {
                                    sms.CustomerId = cuid.CustomerId;
                                }

                                if (sms.UserId != cuid.UserId)
                                {
                                    sms.UserId = cuid.UserId;
                                }

                                if (sms.IsDirty)
                                {
                                    await _unitiService.Save(sms, false, false, true);
                                }

                                if (coreCdr.Status != Lantelin.Cloud.Core.Types.CdrStatus.Matched.ToString())
                                {
                                    coreCdr.Status = Lantelin.Cloud.Core.Types.CdrStatus.Matched.ToString();
                                }

                                if (coreCdr.ErrText != "")
                                {
                                    coreCdr.ErrText = "";
                                }

                                if (coreCdr.IsDirty)
                                {
                                    await _unitiService.Save(coreCdr);
                                }

                                return true;
                            }
                            else
                            {
                                // No customer was found: the CDR is set to NA with the SMS's
                                // SrcNumber in the error text.
                                if (coreCdr.Status != Lantelin.Cloud.Core.Types.CdrStatus.NA.ToString())
                                {
                                    coreCdr.Status = Lantelin.Cloud.Core.Types.CdrStatus.NA.ToString();
                                }

                                if (coreCdr.ErrText != "A-party not found (" + sms.SrcNumber + ")")
                                {
                                    coreCdr.ErrText = "A-party not found (" + sms.SrcNumber + ")";
                                }

                                if (coreCdr.IsDirty)
                                {
                                    await _unitiService.Save(coreCdr);
                                }

                                return false;
                            }
                        }
                        finally
                        {
                            cuid.Dispose();
                        }
                    }
                }
                else
                {
                    // Non-MMS offline records become billing offline rows, loaded from offlList or
                    // by query.
                    CloudDAL.Adapter54.EntityClasses.BillingOfflEntity offl = null;

                    if (offlList == null)
                    {
                        offl = (await _unitiService.Get<CloudDAL.Adapter54.EntityClasses.BillingOfflEntity>(_ => _.CoreCdrId == coreCdr.CoreCdrId))?.Data;
                    }
                    else
                    {
                        offl = offlList.FirstOrDefault(a => a.CoreCdrId == coreCdr.CoreCdrId);
                    }

                    if (offl == null)
                    {
                        offl = (CloudDAL.Adapter54.EntityClasses.BillingOfflEntity)CDR.EntityToBilling.ToBilling(cdr, coreCdr);
                        await _unitiService.Save(offl);
                        coreCdr.Status = Core.Types.CdrStatus.Ok.ToString();
                        if (coreCdr.IsDirty)
                        {
                            await _unitiService.Save(coreCdr, false, true, false);
                        }
                    }

                    if (offl != null)
                    {
                        // Offline rows search on A_Party_Number at StartCall without an IMSI.
                        cuid = await GetIds(offl.A_Party_Number, null, offl.StartCall, ServiceCollection, anrCollection, numberCollection);
                        try
                        {
                            if (cuid.CustomerId != null)
                            {
                                if (offl.CustomerId != cuid.CustomerId)
                                {
                                    offl.CustomerId = cuid.CustomerId;
                                }

                                if (offl.UserId != cuid.UserId)
                                {
                                    offl.UserId = cuid.UserId;
                                }

                                if (offl.IsDirty)
                                {
                                    await _unitiService.Save(offl, false, false, true);
                                }

                                if (coreCdr.Status != Lantelin.Cloud.Core.Types.CdrStatus.Matched.ToString())
                                {
                                    coreCdr.Status = Lantelin.Cloud.Core.Types.CdrStatus.Matched.ToString();
                                }

                                if (coreCdr.ErrText != "")
                                {
                                    coreCdr.ErrText = "";
                                }

                                if (coreCdr.IsDirty)
                                {
                                    await _unitiService.Save(coreCdr);
                                }

                                return true;
                            }
                            else
                            {
                                // No customer was found: the CDR is set to NA with the offline
                                // row's A_Party_Number in the error text.
                                if (coreCdr.Status != Lantelin.Cloud.Core.Types.CdrStatus.NA.ToString())
                                {
                                    coreCdr.Status = Lantelin.Cloud.Core.Types.CdrStatus.NA.ToString();
                                }

                                if (coreCdr.ErrText != "A-party not found (" + offl.A_Party_Number + ")")
                                {
                                    coreCdr.ErrText = "A-party not found (" + offl.A_Party_Number + ")";
                                }

                                if (coreCdr.IsDirty)
                                {
                                    await _unitiService.Save(coreCdr);
                                }

                                return false;
                            }
                        }
                        finally
                        {
                            cuid.Dispose();
                        }
                    }
                }

                // Reached only when neither an SMS row nor an offline row could be loaded or
                // built.
                if (coreCdr.Status != Lantelin.Cloud.Core.Types.CdrStatus.NA.ToString())
                {
                    coreCdr.Status = Lantelin.Cloud.Core.Types.CdrStatus.NA.ToString();
                }

                if (coreCdr.ErrText != "A-party not found")
                {
                    coreCdr.ErrText = "A-party not found";
                }

                if (coreCdr.IsDirty)
                {
                    await _unitiService.Save(coreCdr);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "MatchOffl");
                throw;
            }

            return false;
        }

        /// <summary>
        /// Second chance for a SIP CDR that MatchCall could not match. Only a SIP CDR with an
        /// Organization_number becomes a billing offline row, matched on A_Party_Number at
        /// StartCall. For any other, the CDR is set to NA and false is returned.
        /// </summary>
        private async Task<bool> MatchOfflSip(CloudDAL.Adapter54.EntityClasses.CoreCdrEntity coreCdr)
        {
            try
            {
                // Non-SIP records return false without touching the CDR.
                if (coreCdr.RecordType != "SIP")
                {
                    return false;
                }

                SipEntity cdr = System.Text.Json.JsonSerializer.Deserialize<SipEntity>(coreCdr.Cdr);

                // Without an organization number there is no offline row to match, and control
                // goes straight to the NA step below.
                if (!string.IsNullOrEmpty(cdr.Organization_number))
                {
                    CloudDAL.Adapter54.EntityClasses.BillingOfflEntity offl = null;

                    if (offlList == null)
                    {
                        offl = (await _unitiService.Get<CloudDAL.Adapter54.EntityClasses.BillingOfflEntity>(_ => _.CoreCdrId == coreCdr.CoreCdrId))?.Data;
                    }
                    else
                    {
                        offl = offlList.FirstOrDefault(a => a.CoreCdrId == coreCdr.CoreCdrId);
                    }

                    // The SIP body is converted and cast to the offline type, saved, and the CDR
                    // is moved to Ok.
                    if (offl == null)
                    {
                        offl = (CloudDAL.Adapter54.EntityClasses.BillingOfflEntity)CDR.EntityToBilling.ToBilling(cdr, coreCdr);
                        await _unitiService.Save(offl);
                        coreCdr.Status = Core.Types.CdrStatus.Ok.ToString();

                        if (coreCdr.IsDirty)
                        {
                            await _unitiService.Save(coreCdr, false, true, false);
                        }
                    }

                    if (offl != null)
                    {
                        // GetIds uses the loaded collections when present; a found customer marks
                        // the CDR Matched and clears ErrText.
                        using (var cuid = await GetIds(offl.A_Party_Number, null, offl.StartCall, ServiceCollection, anrCollection, numberCollection))
                        {
                            if (cuid.CustomerId != null)
                            {
                                if (offl.CustomerId != cuid.CustomerId)
                                {
                                    offl.CustomerId = cuid.CustomerId;
                                }

                                if (offl.UserId != cuid.UserId)
                                {
                                    offl.UserId = cuid.UserId;
                                }

                                if (offl.IsDirty)
                                {
                                    await _unitiService.Save(offl, false, false, true);
                                }

                                if (coreCdr.Status != Lantelin.Cloud.Core.Types.CdrStatus.Matched.ToString())
                                {
                                    coreCdr.Status = Lantelin.Cloud.Core.Types.CdrStatus.Matched.ToString();
                                }

                                if (coreCdr.ErrText != "")
                                {
                                    coreCdr.ErrText = "";
                                }

                                if (coreCdr.IsDirty)
                                {
                                    await _unitiService.Save(coreCdr);
                                }

                                return true;
                            }
                            else
                            {
                                if (coreCdr.Status != Lantelin.Cloud.Core.Types.CdrStatus.NA.ToString())
                                {
                                    coreCdr.Status = Lantelin.Cloud.Core.Types.CdrStatus.NA.ToString();
                                }

                                if (coreCdr.ErrText != "A-party not found (" + offl.A_Party_Number + ")")
                                {
                                    coreCdr.ErrText = "A-party not found (" + offl.A_Party_Number + ")";
                                }

                                if (coreCdr.IsDirty)
                                {
                                    await _unitiService.Save(coreCdr);
                                }

                                return false;
                            }
                        }
                    }
                }

                // ErrText is left alone here, so the text MatchCall wrote just before this call
                // remains on the CDR.
                if (coreCdr.Status != Lantelin.Cloud.Core.Types.CdrStatus.NA.ToString())
                {
                    coreCdr.Status = Lantelin.Cloud.Core.Types.CdrStatus.NA.ToString();
                }

                if (coreCdr.IsDirty)
                {
                    await _unitiService.Save(coreCdr);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "MatchOfflSip");
                throw;
            }

            return false;
        }

        /// <summary>
        /// Billing-row caches read by the matchers. While they are null, each matcher queries for
        /// its single row instead.
        /// </summary>
        private List<CloudDAL.Adapter54.EntityClasses.BillingCallEntity> callList { get; set; }
        private List<CloudDAL.Adapter54.EntityClasses.BillingSmsEntity> smsList { get; set; }
        private List<CloudDAL.Adapter54.EntityClasses.BillingDataEntity> dataList { get; set; }
        private List<CloudDAL.Adapter54.EntityClasses.BillingOfflEntity> offlList { get; set; }
        /// <summary>
        /// Lookup tables for GetIds, replaced by the batch ReMatch on every page of 20 CDRs, so
        /// changes between pages are seen. The single-record entry points reuse whatever a previous
        /// batch on the same instance left, or fall back to queries when these are null.
        /// </summary>
        private List<CloudDAL.Adapter54.EntityClasses.ServiceEntity> ServiceCollection { get; set; }
        private List<CloudDAL.Adapter54.EntityClasses.AnrEntity> anrCollection { get; set; }
        private List<CloudDAL.Adapter54.EntityClasses.NumberEntity> numberCollection { get; set; }

        /// <summary>
        /// Walks every CDR whose status is null, Ok or NA in pages of 20 by ascending id,
        /// dispatching each record. It stops when a page comes back empty or cancellation is
        /// requested. Matched CDRs drop out of the filter, while NA ones stay eligible for the next
        /// run.
        /// </summary>
        public async Task ReMatch(CancellationToken token)
        {
            // A token that is already cancelled throws OperationCanceledException before any query
            // runs.
            token.ThrowIfCancellationRequested();

            try
            {
                // Keyset cursor: each page asks for ids above the largest id seen so far, so rows
                // whose status changes during the run do not shift the paging.
                int StartCoreCdrId = 0;

                // The bar starts at 0 and moves to 100 only once an empty page is reached; no
                // value in between is ever set.
                var progress = progressBarFactory.Create("Rematching CDR", 0);

                double progressPos = 0;
                do
                {
                    _logger.LogInformation($"Load rows from id:{StartCoreCdrId} + 20 rows");
                    // The last argument caps the page at 20 rows. No order is requested, so the
                    // next start comes from Max rather than from the last row.
                    List<CloudDAL.Adapter54.EntityClasses.CoreCdrEntity> coreCdrs = ((await _unitiService.GetAll<CloudDAL.Adapter54.EntityClasses.CoreCdrEntity>(_ => _.CoreCdrId > StartCoreCdrId && (_.Status == null || _.Status == Core.Types.CdrStatus.Ok.ToString() || _.Status == Core.Types.CdrStatus.NA.ToString()), null, 20))?.Data)?.ToList();
                    // A null result ends the run quietly and leaves the progress bar where it was.
                    if (coreCdrs == null)
                    {
                        _logger.LogInformation("Can't get CoreCdr records, quit running");
                        return;
                    }

                    // An empty page is the only way progress reaches 100, which is how the loop
                    // ends without cancellation.
                    if (coreCdrs.Count == 0)
                    {
                        progressPos = 100;
                    }
                    else
                    {
                        // For example, a page with ids 41, 57 and 60 sets the next start to 60,
                        // and the next query asks for ids above 60.
                        StartCoreCdrId = coreCdrs.Max(a => a.CoreCdrId);
                    }

                    // Services with their users, ANRs and numbers are reloaded in full for each
                    // page, including the final empty one. They stay on the instance after the run
                    // ends.
                    var sResult = await _unitiService.GetAll<CloudDAL.Adapter54.EntityClasses.ServiceEntity>(null, a => a.Prefetch(c => c.User));
                    ServiceCollection = sResult?.Data?.ToList();

                    var anrResult = await _unitiService.GetAll<CloudDAL.Adapter54.EntityClasses.AnrEntity>();
                    anrCollection = anrResult?.Data?.ToList();

                    var numberResult = await _unitiService.GetAll<CloudDAL.Adapter54.EntityClasses.NumberEntity>();
                    numberCollection = numberResult?.Data?.ToList();

                    // Unknown RecordType or TAPIN SubRecordType values fall through the switch and
                    // leave the CDR untouched. An exception from any matcher is logged and stops
                    // the whole run.
                    foreach (var coreCdr in coreCdrs)
                    {
                        _processing = true;
                        switch (coreCdr.RecordType)
                        {
                            case "MSC": await MatchCall(coreCdr); break;
                            case "SMSC": await MatchSMS(coreCdr); break;
                            case "GGSN": await MatchData(coreCdr); break;
                            // SIP is tried as a call first; MatchOfflSip gets the record only when
                            // MatchCall returns false.
                            case "SIP":
                                if (!await MatchCall(coreCdr))
                                {
                                    await MatchOfflSip(coreCdr);
                                }
                                break;

                            case "OFFL": await MatchOffl(coreCdr); break;
                            // TAPIN records are routed by sub-type: MTC and MOC go to calls, SMO
                            // and SMT to SMS, and GPRS to data.
                            case "TAPIN":
                                switch (coreCdr.SubRecordType)
                                {
                                    case "MTC":
                                    case "MOC":
                                        await MatchCall(coreCdr);
                                        break;

                                    case "SMO":
                                    case "SMT":
                                        await MatchSMS(coreCdr);
                                        break;

                                    case "GPRS":
                                        await MatchData(coreCdr);
                                        break;
                                }
                                break;
                        }
                        _processing = false;
                        // Cancellation is checked after each record, so the current record always
                        // finishes. The break leaves the page, and the loop condition then ends
                        // the run.
                        if (token.IsCancellationRequested)
                        {
                            break;
                        }
                    }

                    // The value is 0 on every page except the last, where it becomes 100.
                    progress.SetValue(progressPos);

                } while (progressPos < 100 && !token.IsCancellationRequested);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "ReMatch");
                throw;
            }
        }

        /// <summary>
        /// Re-dispatches one CDR regardless of its status, so Matched and Parsed records are
        /// processed again too. An unknown id does nothing.
        /// </summary>
        public async Task ReMatch(int CoreCdrId)
        {
            _processing = true;
            try
            {
                var result = await _unitiService.Get<CloudDAL.Adapter54.EntityClasses.CoreCdrEntity>(_ => _.CoreCdrId == CoreCdrId);
                CloudDAL.Adapter54.EntityClasses.CoreCdrEntity coreCdr = result?.Data;
                if (coreCdr != null)
                {
                    // Same routing as the batch: SIP falls back to MatchOfflSip, and TAPIN is
                    // split by SubRecordType.
                    switch (coreCdr.RecordType)
                    {
                        case "MSC": await MatchCall(coreCdr); break;
                        case "SMSC": await MatchSMS(coreCdr); break;
                        case "GGSN": await MatchData(coreCdr); break;
                        case "SIP":
                            if (!await MatchCall(coreCdr))
                            {
                                await MatchOfflSip(coreCdr);
                            }
                            break;

                        case "OFFL": await MatchOffl(coreCdr); break;
                        case "TAPIN":
                            switch (coreCdr.SubRecordType)
                            {
                                case "MTC":
                                case "MOC":
                                    await MatchCall(coreCdr);
                                    break;

                                case "SMO":
                                case "SMT":
                                    await MatchSMS(coreCdr);
                                    break;

                                case "GPRS":
                                    await MatchData(coreCdr);
                                    break;
                            }
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Match CdrCallId:{CoreCdrId}");
                throw;
            }
            _processing = false;
        }

        /// <summary>
        /// Dispatches one CDR only if its status is null, Parsed, Ok or NA. A Matched or other
        /// status, or an unknown id, leaves the CDR untouched. Unlike the batch filter, Parsed
        /// records are accepted here.
        /// </summary>
        public async Task Match(int CoreCdrId)
        {
            _processing = true;
            try
            {
                // This status filter is what keeps a Matched CDR from being reprocessed through
                // this entry point.
                var result = await _unitiService.Get<CloudDAL.Adapter54.EntityClasses.CoreCdrEntity>(_ => _.CoreCdrId == CoreCdrId && (_.Status == null || _.Status == Core.Types.CdrStatus.Parsed.ToString() || _.Status == Core.Types.CdrStatus.Ok.ToString() || _.Status == Core.Types.CdrStatus.NA.ToString()));
                CloudDAL.Adapter54.EntityClasses.CoreCdrEntity coreCdr = result?.Data;
                if (coreCdr != null)
                {
                    switch (coreCdr.RecordType)
                    {
                        case "MSC": await MatchCall(coreCdr); break;
                        case "SMSC": await MatchSMS(coreCdr); break;
                        case "GGSN": await MatchData(coreCdr); break;
                        case "SIP":
                            if (!await MatchCall(coreCdr))
                            {
                                await MatchOfflSip(coreCdr);
                            }
                            break;

                        case "OFFL": await MatchOffl(coreCdr); break;
                        case "TAPIN":
                            switch (coreCdr.SubRecordType)
                            {
                                case "MTC":
                                case "MOC":
                                    await MatchCall(coreCdr);
                                    break;

                                case "SMO":
                                case "SMT":
                                    await MatchSMS(coreCdr);
                                    break;

                                case "GPRS":
                                    await MatchData(coreCdr);
                                    break;
                            }
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Match CdrCallId:{CoreCdrId}");
                throw;
            }
            _processing = false;
        }

        /// <summary>
        /// Result holder for GetIds. Both ids null means no match, and a set CustomerId means
        /// success; UserId may still be null then. Dispose is empty, so the using blocks around it
        /// release nothing.
        /// </summary>
        private class CUIds : IDisposable
        {
            public int? CustomerId { get; set; }
            public int? UserId { get; set; }

            public void Dispose()
            {
            }
        }
    }
}
