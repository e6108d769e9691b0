/*
 * Turns call-detail text lines into stored records and removes duplicates among them. LineToDB
 * parses one line, either by its leading tag or as a ';'-separated SIP line, and builds a
 * composite CdrCallId. It skips ids already stored under the same record type; otherwise it
 * inserts a CoreCdrEntity holding the record as JSON, writes a matching billing row, marks the
 * record Parsed, mirrors both into the Raven store and schedules a MatchAnr job. DB reads a stored
 * record's JSON back, reports exact copies and, with its check flag, creates a missing billing
 * row. ReProcess finds CdrCallIds stored more than once in a date window, runs DB on each copy and
 * deletes exact copies and non-JSON rows together with their billing rows.
 */
using CloudDAL.Adapter54.EntityClasses;
using Lantelin.Cloud.Core.Extensions;
using Lantelin.Cloud.Core.Results;
using Lantelin.Cloud.Core.Types;
using Lantelin.Cloud.Lib.Database.Model;
using Lantelin.Cloud.Lib.Database.Model.CDR;
using Lantelin.Cloud.Lib.Job.Billing;
using Lantelin.Cloud.Lib.Job.CDR.EntityClass;
using Lantelin.Cloud.Lib.MsSql;
using Hangfire;
using Hangfire.Console.Extensions;
using Hangfire.Console.Progress;
using holonsoft.FluentDateTime.DateTime;
using Microsoft.Extensions.Logging;
using SD.LLBLGen.Pro.LinqSupportClasses;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Lantelin.Cloud.Lib.Job.CDR
{
    /// <summary>
    /// Hangfire places jobs that call this class's methods on the "billing" queue, so a server must
    /// listen on that queue for them to run.
    /// </summary>
    [Queue("billing")]
    public class Function
    {
        /// <summary>
        /// Selects how LineToDB reads a line. Mobile lines use the default separator and are routed
        /// by their leading tag. SIP lines are split on ';' and are always stored with record type
        /// "SIP".
        /// </summary>
        public enum LineSource
        {
            Mobile,
            SIP
        }

        public bool _processing;
        /// <summary>
        /// SQL access for every duplicate lookup, insert, update and delete in this class. The
        /// CoreCdr row written through it is the row that billing rows refer to through CoreCdrId.
        /// </summary>
        private Lantelin.Cloud.Lib.MsSql.UnitiService _unitiService;
        private readonly ILogger _logger;
        /// <summary>
        /// Used only by ReProcess, to show progress over the duplicated ids it checks.
        /// </summary>
        private readonly IProgressBarFactory progressBarFactory;

        public Function(UnitiService unitiService, ILogger<Function> logger, IProgressBarFactory progressBarFactory)
        {
            _unitiService = unitiService;
            _logger = logger;
            this.progressBarFactory = progressBarFactory;
        }

        /// <summary>
        /// Parses one line and stores it. Returns SuccessResult(true) when a new record was written
        /// and SuccessResult(false) when the same id and record type already exist. Returns
        /// UnexpectedResult for an unknown tag or any exception. lineNum matters only for TAPIN
        /// lines, where it becomes part of the id.
        /// </summary>
        public async Task<Result<bool>> LineToDB(string line, int lineNum, LineSource lineSource = LineSource.Mobile)
        {
            // Each branch below replaces this value, so it is returned only for a lineSource
            // outside the two enum members.
            Result<bool> result = new NotFoundCommand<bool>();
            // Declared outside the branches so the scheduling step after them knows whether a
            // CoreCdr row was inserted. It stays null on every early return and on an unrecognized
            // tag.
            int? CoreCdrId = null;
            try
            {
                if (lineSource == LineSource.Mobile)
                {
                    // Each Mobile branch keeps one order: parse, build the id, dedupe, insert the
                    // CoreCdr row with a null Status, store a Raven copy, save the billing row,
                    // set Status to Parsed, then link the Raven copies. A row left with a null
                    // Status shows the sequence stopped between the insert and the status update.
                    if (line.StartsWith("GGSN"))
                    {
                        GgsnEntity ggsn = line.ConvertToEntity<GgsnEntity>();
                        // Joins call id, sequence number and partial sequence number with '-'. For
                        // example, call id "A12", sequence 7 and partial 0 give "A12-7-0". A null
                        // field becomes an empty segment, so a missing partial number gives
                        // "A12-7-".
                        string UnicId = String.Join('-', ggsn.CDR_CALL_ID, ggsn.CDR_SEQ_NUMBER, ggsn.CDR_PARTIAL_SEQ_NO);
                        // The SQL row keeps the whole parsed record as this JSON text, and DB
                        // later deserializes it back into a GgsnEntity.
                        string _serCdr = JsonSerializer.Serialize(ggsn);

                        if (String.IsNullOrEmpty(UnicId)) return new NotFoundCommand<bool>();

                        // The test matches both CdrCallId and RecordType, so the same id under
                        // another record type is stored again. A match returns before CoreCdrId is
                        // set, so no match job is scheduled; a null result from Any counts as no
                        // match.
                        if ((await _unitiService.Any<CloudDAL.Adapter54.EntityClasses.CoreCdrEntity>(_ => _.CdrCallId == UnicId && _.RecordType == ggsn.RECORD_TYPE))?.Data ?? false) return new SuccessResult<bool>(false);

                        // This first save passes true as its second flag, unlike the later
                        // updates. Its returned Data must carry the row's CoreCdrId, because the
                        // billing mapping and the scheduled job both read it.
                        Result<CloudDAL.Adapter54.EntityClasses.CoreCdrEntity> coreCdr = await _unitiService.Save<CloudDAL.Adapter54.EntityClasses.CoreCdrEntity>(new CloudDAL.Adapter54.EntityClasses.CoreCdrEntity()
                        {
                            Cdr = _serCdr,
                            CdrCallId = UnicId,
                            Status = null,
                            RecordType = ggsn.RECORD_TYPE,
                            SubRecordType = ggsn.SUB_RECORD_TYPE,
                            Created = DateTime.Now
                        }, false, true, true, "System");
                        CoreCdrId = coreCdr.Data.CoreCdrId;

                        // Stays null when the Raven store throws, which makes the Raven linking
                        // step further down skip itself while the SQL path continues.
                        string RavenCodeId = null;
                        try
                        {
                            // Stores the parsed object itself rather than the JSON text. GGSN
                            // records pass a time 60 days ahead as the second argument; the other
                            // record types pass 14 days.
                            RavenCodeId = Lantelin.Cloud.Lib.Database.RavenDb.RavenService.StoreEntity<CoreCdr>(new CoreCdr()
                            {
                                Cdr = ggsn,
                                CdrCallId = UnicId,
                                Status = null,
                                RecordType = ggsn.RECORD_TYPE,
                                SubRecordType = ggsn.SUB_RECORD_TYPE,
                                Created = DateTime.Now
                            }, DateTime.Now.AddDays(60));
                        }
                        catch (Exception ex)
                        {
                            // A Raven failure is only logged; the SQL path carries on and the
                            // record still counts as stored.
                            _logger.LogError(ex, "Store to Raven");
                        }

                        // The mapping receives the saved CoreCdr entity, which ties the billing
                        // row to its CoreCdrId.
                        BillingDataEntity billingData = EntityToBilling.ToBilling(ggsn, coreCdr.Data);
                        await _unitiService.Save<CloudDAL.Adapter54.EntityClasses.BillingDataEntity>(billingData, false, false, true, "System");

                        // Set only after the billing row is saved, so Parsed marks a record whose
                        // billing row exists. An exception before this point leaves Status null.
                        coreCdr.Data.Status = CdrStatus.Parsed.ToString();
                        await _unitiService.Save<CloudDAL.Adapter54.EntityClasses.CoreCdrEntity>(coreCdr.Data, false, false, true, "System");

                        try
                        {
                            // Runs only if the Raven copy was stored. Failures in here are logged
                            // and do not change the result, so the SQL writes alone decide
                            // success.
                            if (!String.IsNullOrEmpty(RavenCodeId))
                            {
                                var billing = EntityToRavenBilling.ToBilling(ggsn, RavenCodeId);
                                // The Raven billing document is stored first so that its returned
                                // id can be written into the Raven CoreCdr as BillingId.
                                var idBilling = await Database.RavenDb.RavenService.StoreEntityAsync<Lantelin.Cloud.Lib.Database.Model.CDR.BillingData>(billing);
                                // Two separate patches set BillingId and Status. If the second
                                // throws, the first has already been applied.
                                Database.RavenDb.RavenService.Patch<CoreCdr, string>(RavenCodeId, _ => _.BillingId, idBilling);
                                Database.RavenDb.RavenService.Patch<CoreCdr, string>(RavenCodeId, _ => _.Status, CdrStatus.Parsed.ToString());
                            }

                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Patch to Raven");
                        }

                        // Reached only after both SQL saves; this success is what lets the match
                        // job below be scheduled.
                        result = new SuccessResult<bool>(true);
                    }
                    else if (line.StartsWith("SMSC"))
                    {
                        SmscEntity smsc = line.ConvertToEntity<SmscEntity>();
                        // SMSC ids join call id, call date and A-party number. Two records sharing
                        // all three get the same id, and the later one is skipped as a duplicate.
                        string UnicId = String.Join('-', smsc.CDR_CALL_ID, smsc.CALL_DATE, smsc.A_PARTY_NUMBER);
                        string _serCdr = JsonSerializer.Serialize(smsc);

                        if (String.IsNullOrEmpty(UnicId)) return new NotFoundCommand<bool>();

                        if ((await _unitiService.Any<CloudDAL.Adapter54.EntityClasses.CoreCdrEntity>(_ => _.CdrCallId == UnicId && _.RecordType == smsc.RECORD_TYPE))?.Data ?? false) return new SuccessResult<bool>(false);

                        Result<CloudDAL.Adapter54.EntityClasses.CoreCdrEntity> coreCdr = await _unitiService.Save<CloudDAL.Adapter54.EntityClasses.CoreCdrEntity>(new CloudDAL.Adapter54.EntityClasses.CoreCdrEntity()
                        {
                            Cdr = _serCdr,
                            CdrCallId = UnicId,
                            Status = null,
                            RecordType = smsc.RECORD_TYPE,
                            SubRecordType = smsc.SUB_RECORD_TYPE,
                            Created = DateTime.Now
                        }, false, true, true, "System");
                        CoreCdrId = coreCdr.Data.CoreCdrId;

                        string RavenCodeId = null;
                        try
                        {
                            RavenCodeId = Lantelin.Cloud.Lib.Database.RavenDb.RavenService.StoreEntity<CoreCdr>(new CoreCdr()
                            {
                                Cdr = smsc,
                                CdrCallId = UnicId,
                                Status = null,
                                RecordType = smsc.RECORD_TYPE,
                                SubRecordType = smsc.SUB_RECORD_TYPE,
                                Created = DateTime.Now
                            }, DateTime.Now.AddDays(14));

                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Store to Raven");
                        }

                        // The mapping's declared type is BillingSmsEntity, so the single billing
                        // row is saved without a type test.
                        BillingSmsEntity billingSms = EntityToBilling.ToBilling(smsc, coreCdr.Data);
                        await _unitiService.Save<CloudDAL.Adapter54.EntityClasses.BillingSmsEntity>(billingSms, false, false, true, "System");

                        coreCdr.Data.Status = CdrStatus.Parsed.ToString();
                        await _unitiService.Save<CloudDAL.Adapter54.EntityClasses.CoreCdrEntity>(coreCdr.Data, false, false, true, "System");

                        try
                        {
                            if (!String.IsNullOrEmpty(RavenCodeId))
                            {
                                var billing = EntityToRavenBilling.ToBilling(smsc, RavenCodeId);
                                var idBilling = await Database.RavenDb.RavenService.StoreEntityAsync<Lantelin.Cloud.Lib.Database.Model.CDR.BillingSMS>(billing);
                                Database.RavenDb.RavenService.Patch<CoreCdr, string>(RavenCodeId, _ => _.BillingId, idBilling);
                                Database.RavenDb.RavenService.Patch<CoreCdr, string>(RavenCodeId, _ => _.Status, CdrStatus.Parsed.ToString());
                            }

                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Patch to Raven");
                        }

                        result = new SuccessResult<bool>(true);
                    }
                    else if (line.StartsWith("MSC"))
                    {
                        MscEntity msc = line.ConvertToEntity<MscEntity>();
                        // MSC ids add the call time to call id, sequence number and date. For
                        // example, "C1", 3, date D and time T give "C1-3-D-T".
                        string UnicId = String.Join('-', msc.CDR_CALL_ID, msc.CDR_SEQ_NUMBER, msc.CALL_DATE, msc.CALL_TIME);
                        string _serCdr = JsonSerializer.Serialize(msc);

                        if (String.IsNullOrEmpty(UnicId)) return new NotFoundCommand<bool>();

                        if ((await _unitiService.Any<CloudDAL.Adapter54.EntityClasses.CoreCdrEntity>(_ => _.CdrCallId == UnicId && _.RecordType == msc.RECORD_TYPE))?.Data ?? false) return new SuccessResult<bool>(false);

                        Result<CloudDAL.Adapter54.EntityClasses.CoreCdrEntity> coreCdr = await _unitiService.Save<CloudDAL.Adapter54.EntityClasses.CoreCdrEntity>(new CloudDAL.Adapter54.EntityClasses.CoreCdrEntity()
                        {
                            Cdr = _serCdr,
                            CdrCallId = UnicId,
                            Status = null,
                            RecordType = msc.RECORD_TYPE,
                            SubRecordType = msc.SUB_RECORD_TYPE,
                            Created = DateTime.Now
                        }, false, true, true, "System");
                        CoreCdrId = coreCdr.Data.CoreCdrId;

                        string RavenCodeId = null;
                        try
                        {
                            RavenCodeId = Lantelin.Cloud.Lib.Database.RavenDb.RavenService.StoreEntity<CoreCdr>(new CoreCdr()
                            {
                                Cdr = msc,
                                CdrCallId = UnicId,
                                Status = null,
                                RecordType = msc.RECORD_TYPE,
                                SubRecordType = msc.SUB_RECORD_TYPE,
                                Created = DateTime.Now
                            }, DateTime.Now.AddDays(14));
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Store to Raven");
                        }

                        // The mapping's declared type is BillingCallEntity, so no type test is
                        // needed before the save.
                        BillingCallEntity billingCall = EntityToBilling.ToBilling(msc, coreCdr.Data);
                        await _unitiService.Save<CloudDAL.Adapter54.EntityClasses.BillingCallEntity>(billingCall, false, false, true, "System");

                        coreCdr.Data.Status = CdrStatus.Parsed.ToString();
                        await _unitiService.Save<CloudDAL.Adapter54.EntityClasses.CoreCdrEntity>(coreCdr.Data, false, false, true, "System");
                        try
                        {
                            if (!String.IsNullOrEmpty(RavenCodeId))
                            {
                                var billing = EntityToRavenBilling.ToBilling(msc, RavenCodeId);
                                var idBilling = await Lantelin.Cloud.Lib.Database.RavenDb.RavenService.StoreEntityAsync<Lantelin.Cloud.Lib.Database.Model.CDR.BillingCall>(billing);
                                Database.RavenDb.RavenService.Patch<CoreCdr, string>(RavenCodeId, _ => _.BillingId, idBilling);
                                Database.RavenDb.RavenService.Patch<CoreCdr, string>(RavenCodeId, _ => _.Status, CdrStatus.Parsed.ToString());
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Patch to Raven");
                        }

                        result = new SuccessResult<bool>(true);
                    }
                    else if (line.StartsWith("OFFL"))
                    {
                        OfflEntity offl = line.ConvertToEntity<OfflEntity>();
                        // OFFL ids have five parts, adding the provider transaction id between the
                        // sequence number and the date.
                        string UnicId = String.Join('-', offl.CDR_CALL_ID, offl.CDR_SEQ_NUMBER, offl.OFFL_PROVIDER_TRANS_ID, offl.CALL_DATE, offl.CALL_TIME);

                        string _serCdr = JsonSerializer.Serialize(offl);

                        if (String.IsNullOrEmpty(UnicId)) return new NotFoundCommand<bool>();

                        if ((await _unitiService.Any<CloudDAL.Adapter54.EntityClasses.CoreCdrEntity>(_ => _.CdrCallId == UnicId && _.RecordType == offl.RECORD_TYPE))?.Data ?? false) return new SuccessResult<bool>(false);

                        Result<CloudDAL.Adapter54.EntityClasses.CoreCdrEntity> coreCdr = await _unitiService.Save<CloudDAL.Adapter54.EntityClasses.CoreCdrEntity>(new CloudDAL.Adapter54.EntityClasses.CoreCdrEntity()
                        {
                            Cdr = _serCdr,
                            CdrCallId = UnicId,
                            Status = null,
                            RecordType = offl.RECORD_TYPE,
                            SubRecordType = offl.SUB_RECORD_TYPE,
                            Created = DateTime.Now
                        }, false, true, true, "System");
                        CoreCdrId = coreCdr.Data.CoreCdrId;

                        string RavenCodeId = null;
                        try
                        {
                            RavenCodeId = Lantelin.Cloud.Lib.Database.RavenDb.RavenService.StoreEntity<CoreCdr>(new CoreCdr()
                            {
                                Cdr = offl,
                                CdrCallId = UnicId,
                                Status = null,
                                RecordType = offl.RECORD_TYPE,
                                SubRecordType = offl.SUB_RECORD_TYPE,
                                Created = DateTime.Now
                            }, DateTime.Now.AddDays(14));
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Store to Raven");
                        }

                        // The mapping can yield either an SMS or an OFFL billing entity, so the
                        // runtime type picks the Save call. If it is neither, no billing row is
                        // saved, yet the record is still marked Parsed below.
                        var billing = EntityToBilling.ToBilling(offl, coreCdr.Data);
                        if (billing is CloudDAL.Adapter54.EntityClasses.BillingSmsEntity)
                            await _unitiService.Save<CloudDAL.Adapter54.EntityClasses.BillingSmsEntity>((billing as CloudDAL.Adapter54.EntityClasses.BillingSmsEntity), false, false, true, "System");
                        else if (billing is CloudDAL.Adapter54.EntityClasses.BillingOfflEntity)
                            await _unitiService.Save<CloudDAL.Adapter54.EntityClasses.BillingOfflEntity>((billing as CloudDAL.Adapter54.EntityClasses.BillingOfflEntity), false, false, true, "System");

                        coreCdr.Data.Status = CdrStatus.Parsed.ToString();
                        await _unitiService.Save<CloudDAL.Adapter54.EntityClasses.CoreCdrEntity>(coreCdr.Data, false, false, true, "System");
                        try
                        {
                            if (!String.IsNullOrEmpty(RavenCodeId))
                            {
                                var billingRaven = EntityToRavenBilling.ToBilling(offl, RavenCodeId);
                                // Starts empty, so when the Raven billing object is neither type,
                                // BillingId is patched to an empty string.
                                string idBilling = string.Empty;
                                if (billingRaven is Lantelin.Cloud.Lib.Database.Model.CDR.BillingSMS)
                                    idBilling = await Database.RavenDb.RavenService.StoreEntityAsync<Lantelin.Cloud.Lib.Database.Model.CDR.BillingSMS>(billingRaven as Lantelin.Cloud.Lib.Database.Model.CDR.BillingSMS);
                                else if (billingRaven is Lantelin.Cloud.Lib.Database.Model.CDR.BillingOffl)
                                    idBilling = await Database.RavenDb.RavenService.StoreEntityAsync<Lantelin.Cloud.Lib.Database.Model.CDR.BillingOffl>(billingRaven as Lantelin.Cloud.Lib.Database.Model.CDR.BillingOffl);

                                Database.RavenDb.RavenService.Patch<CoreCdr, string>(RavenCodeId, _ => _.BillingId, idBilling);
                                Database.RavenDb.RavenService.Patch<CoreCdr, string>(RavenCodeId, _ => _.Status, CdrStatus.Parsed.ToString());
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Patch to Raven");
                        }

                        result = new SuccessResult<bool>(true);
                    }
                    else if (line.StartsWith("TAPIN"))
                    {
                        TapinEntity tapin = line.ConvertToEntity<TapinEntity>();
                        // TAPIN ids include lineNum, so the same record read at a different
                        // position in its input gets a different id and is not seen as a
                        // duplicate. Each other field passes through OrDefault("") before joining.
                        // For example, sequence "5", position 12, sub-type "X", date D and time T
                        // give "5-12-X-D-T".
                        string UniqId = String.Join('-', tapin.FILE_SEQUENCE_NUMBER.OrDefault(""), lineNum, tapin.SUB_RECORD_TYPE.OrDefault(""), tapin.CALL_DATE.OrDefault(""), tapin.CALL_TIME.OrDefault(""));

                        string _serCdr = JsonSerializer.Serialize(tapin);

                        if (String.IsNullOrEmpty(UniqId)) return new NotFoundCommand<bool>();

                        if ((await _unitiService.Any<CloudDAL.Adapter54.EntityClasses.CoreCdrEntity>(_ => _.CdrCallId == UniqId && _.RecordType == tapin.RECORD_TYPE))?.Data ?? false) return new SuccessResult<bool>(false);

                        Result<CloudDAL.Adapter54.EntityClasses.CoreCdrEntity> coreCdr = await _unitiService.Save<CloudDAL.Adapter54.EntityClasses.CoreCdrEntity>(new CloudDAL.Adapter54.EntityClasses.CoreCdrEntity()
                        {
                            Cdr = _serCdr,
                            CdrCallId = UniqId,
                            Status = null,
                            RecordType = tapin.RECORD_TYPE,
                            SubRecordType = tapin.SUB_RECORD_TYPE,
                            Created = DateTime.Now
                        }, false, true, true, "System");
                        CoreCdrId = coreCdr.Data.CoreCdrId;

                        string RavenCodeId = null;
                        try
                        {
                            RavenCodeId = Lantelin.Cloud.Lib.Database.RavenDb.RavenService.StoreEntity<CoreCdr>(new CoreCdr()
                            {
                                Cdr = tapin,
                                CdrCallId = UniqId,
                                Status = null,
                                RecordType = tapin.RECORD_TYPE,
                                SubRecordType = tapin.SUB_RECORD_TYPE,
                                Created = DateTime.Now
                            }, DateTime.Now.AddDays(14));
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Store to Raven");
                        }

                        // TAPIN records can map to a call, data or SMS billing entity, and the
                        // type test chooses the table that receives it. Any other result saves
                        // nothing.
                        var billing = EntityToBilling.ToBilling(tapin, coreCdr.Data);

                        if (billing is CloudDAL.Adapter54.EntityClasses.BillingCallEntity)
                            await _unitiService.Save<CloudDAL.Adapter54.EntityClasses.BillingCallEntity>((billing as CloudDAL.Adapter54.EntityClasses.BillingCallEntity), false, false, true, "System");
                        else if (billing is CloudDAL.Adapter54.EntityClasses.BillingDataEntity)
                            await _unitiService.Save<CloudDAL.Adapter54.EntityClasses.BillingDataEntity>((billing as CloudDAL.Adapter54.EntityClasses.BillingDataEntity), false, false, true, "System");
                        else if (billing is CloudDAL.Adapter54.EntityClasses.BillingSmsEntity)
                            await _unitiService.Save<CloudDAL.Adapter54.EntityClasses.BillingSmsEntity>((billing as CloudDAL.Adapter54.EntityClasses.BillingSmsEntity), false, false, true, "System");


                        coreCdr.Data.Status = CdrStatus.Parsed.ToString();
                        await _unitiService.Save<CloudDAL.Adapter54.EntityClasses.CoreCdrEntity>(coreCdr.Data, false, false, true, "System");

                        try
                        {
                            if (!String.IsNullOrEmpty(RavenCodeId))
                            {
                                // The Raven mapping is type-tested separately from the SQL one, so
                                // each store gets whichever type its own mapper returned.
                                var billingRaven = EntityToRavenBilling.ToBilling(tapin, RavenCodeId);
                                string idBilling = string.Empty;
                                if (billingRaven is Lantelin.Cloud.Lib.Database.Model.CDR.BillingSMS)
                                    idBilling = await Database.RavenDb.RavenService.StoreEntityAsync<Lantelin.Cloud.Lib.Database.Model.CDR.BillingSMS>(billingRaven as Lantelin.Cloud.Lib.Database.Model.CDR.BillingSMS);
                                else if (billingRaven is Lantelin.Cloud.Lib.Database.Model.CDR.BillingCall)
                                    idBilling = await Lantelin.Cloud.Lib.Database.RavenDb.RavenService.StoreEntityAsync<Lantelin.Cloud.Lib.Database.Model.CDR.BillingCall>(billingRaven as Lantelin.Cloud.Lib.Database.Model.CDR.BillingCall);
                                else if (billingRaven is Lantelin.Cloud.Lib.Database.Model.CDR.BillingData)
                                    idBilling = await Lantelin.Cloud.Lib.Database.RavenDb.RavenService.StoreEntityAsync<Lantelin.Cloud.Lib.Database.Model.CDR.BillingData>(billingRaven as Lantelin.Cloud.Lib.Database.Model.CDR.BillingData);
                                // When the Raven mapping gives none of the three types, idBilling
                                // stays empty and that empty value is patched in as BillingId.
                                Database.RavenDb.RavenService.Patch<CoreCdr, string>(RavenCodeId, _ => _.BillingId, idBilling);
                                Database.RavenDb.RavenService.Patch<CoreCdr, string>(RavenCodeId, _ => _.Status, CdrStatus.Parsed.ToString());
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Patch to Raven");
                        }

                        result = new SuccessResult<bool>(true);
                    }
                    else
                        result = new UnexpectedResult<bool>($"Unrecognized StartsWith in file [{line.Truncate(50)}]");
                }
                else if (lineSource == LineSource.SIP)
                {
                    // SIP lines are split on ';' rather than the default separator. Their record
                    // type is the constant "SIP" instead of a field from the line.
                    SipEntity sip = line.ConvertToEntity<SipEntity>(';');

                    string _serCdr = JsonSerializer.Serialize(sip);

                    // The SIP id joins Entry_No, call date and A-party number. For example, entry
                    // 42, date D and number N give "42-D-N".
                    string UnicId = String.Join('-', sip.Entry_No, sip.CALL_DATE, sip.A_PARTY_NUMBER);

                    if (String.IsNullOrEmpty(UnicId)) return new NotFoundCommand<bool>();

                    // Uses the literal "SIP" as record type, matching what the insert below
                    // stores.
                    if ((await _unitiService.Any<CloudDAL.Adapter54.EntityClasses.CoreCdrEntity>(_ => _.CdrCallId == UnicId && _.RecordType == "SIP"))?.Data ?? false) return new SuccessResult<bool>(false);

                    Result<CloudDAL.Adapter54.EntityClasses.CoreCdrEntity> coreCdr = await _unitiService.Save<CloudDAL.Adapter54.EntityClasses.CoreCdrEntity>(new CloudDAL.Adapter54.EntityClasses.CoreCdrEntity()
                    {
                        Cdr = _serCdr,
                        CdrCallId = UnicId,
                        Status = null,
                        RecordType = "SIP",
                        SubRecordType = sip.SUB_RECORD_TYPE,
                        Created = DateTime.Now
                    }, false, true, true, "System");
                    CoreCdrId = coreCdr.Data.CoreCdrId;

                    string RavenCodeId = null;
                    try
                    {
                        RavenCodeId = Lantelin.Cloud.Lib.Database.RavenDb.RavenService.StoreEntity<CoreCdr>(new CoreCdr()
                        {
                            Cdr = sip,
                            CdrCallId = UnicId,
                            Status = null,
                            RecordType = "SIP",
                            SubRecordType = sip.SUB_RECORD_TYPE,
                            Created = DateTime.Now
                        }, DateTime.Now.AddDays(14));
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Store to Raven");
                    }

                    // SIP records can map to a call or an OFFL billing entity; any other mapping
                    // result saves no billing row.
                    var billing = EntityToBilling.ToBilling(sip, coreCdr.Data);
                    if (billing is CloudDAL.Adapter54.EntityClasses.BillingCallEntity)
                        await _unitiService.Save<CloudDAL.Adapter54.EntityClasses.BillingCallEntity>((billing as CloudDAL.Adapter54.EntityClasses.BillingCallEntity), false, false, true, "System");
                    else if (billing is CloudDAL.Adapter54.EntityClasses.BillingOfflEntity)
                        await _unitiService.Save<CloudDAL.Adapter54.EntityClasses.BillingOfflEntity>((billing as CloudDAL.Adapter54.EntityClasses.BillingOfflEntity), false, false, true, "System");

                    coreCdr.Data.Status = CdrStatus.Parsed.ToString();
                    await _unitiService.Save<CloudDAL.Adapter54.EntityClasses.CoreCdrEntity>(coreCdr.Data, false, false, true, "System");
                    try
                    {
                        if (!String.IsNullOrEmpty(RavenCodeId))
                        {
                            var billingRaven = EntityToRavenBilling.ToBilling(sip, RavenCodeId);
                            string idBilling = string.Empty;
                            if (billingRaven is Lantelin.Cloud.Lib.Database.Model.CDR.BillingCall)
                                idBilling = await Database.RavenDb.RavenService.StoreEntityAsync<Lantelin.Cloud.Lib.Database.Model.CDR.BillingCall>(billingRaven as Lantelin.Cloud.Lib.Database.Model.CDR.BillingCall);
                            else if (billingRaven is Lantelin.Cloud.Lib.Database.Model.CDR.BillingOffl)
                                idBilling = await Database.RavenDb.RavenService.StoreEntityAsync<Lantelin.Cloud.Lib.Database.Model.CDR.BillingOffl>(billingRaven as Lantelin.Cloud.Lib.Database.Model.CDR.BillingOffl);
                            Database.RavenDb.RavenService.Patch<CoreCdr, string>(RavenCodeId, _ => _.BillingId, idBilling);
                            Database.RavenDb.RavenService.Patch<CoreCdr, string>(RavenCodeId, _ => _.Status, CdrStatus.Parsed.ToString());
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Patch to Raven");
                    }

                    result = new SuccessResult<bool>(true);
                }

                // Scheduling needs both an inserted row and a success result. Duplicates return
                // earlier and exceptions jump to the catch, so neither schedules a job.
                if (CoreCdrId.HasValue)
                {
                    if (result.ResultType == ResultType.Suceess)
                        BackgroundJob.Schedule<MatchAnr>(_ => _.Match(CoreCdrId.Value), TimeSpan.FromMinutes(1));
                }


                return result;
            }
            catch (Exception ex)
            {
                // Any exception from parsing, SQL saves or scheduling ends here. A CoreCdr row
                // inserted before the failure stays with Status null, and no match job is
                // scheduled.
                _logger.LogError(ex, "LineToDB");
                return new UnexpectedResult<bool>(ex.Message);
            }

        }

        /// <summary>
        /// Tells whether another CoreCdr row with the same CdrCallId holds exactly the same JSON
        /// text; the given row is excluded by its CoreCdrId. Rows that share an id but differ in
        /// content do not count. The == comparison is ordinal, so any difference in field order or
        /// spacing counts as different.
        /// </summary>
        private async Task<bool> Any(string Cdr, int CoreCdrId, string CdrCallId)
        {
            // The two trailing arguments are passed to GetAll as they stand. The loop returns true
            // on the first row whose Cdr text is equal.
            foreach (var old in (await _unitiService.GetAll<CloudDAL.Adapter54.EntityClasses.CoreCdrEntity>(_ => _.CdrCallId == CdrCallId && _.CoreCdrId != CoreCdrId, null, 2)).Data)
            {
                if (old.Cdr == Cdr)
                    return true;

            }
            return false;
        }

        /// <summary>
        /// Rechecks a stored CoreCdr row from its JSON and returns SuccessResult(false) when an
        /// exact copy exists under another CoreCdrId. Otherwise it fills an empty CdrCallId; with
        /// check set, it also creates the billing row if none exists and marks the record Parsed.
        /// Any exception, including one from JSON that does not parse, becomes an UnexpectedResult.
        /// A RecordType outside the six handled values returns the initial NotFoundCommand.
        /// </summary>
        public async Task<Result<bool>> DB(CloudDAL.Adapter54.EntityClasses.CoreCdrEntity coreCdr, bool check = false)
        {
            try
            {
                Result<bool> result = new NotFoundCommand<bool>();

                if (coreCdr.RecordType == "GGSN")
                {
                    // Deserialize can return null, for example for the JSON text "null". The field
                    // access below would then throw, and the outer catch turns that into an
                    // UnexpectedResult.
                    GgsnEntity? ggsn = JsonSerializer.Deserialize<GgsnEntity>(coreCdr.Cdr);
                    // Rebuilt from the same parts LineToDB uses for GGSN, so for rows LineToDB
                    // wrote this equals the stored CdrCallId.
                    string UnicId = String.Join('-', ggsn.CDR_CALL_ID, ggsn.CDR_SEQ_NUMBER, ggsn.CDR_PARTIAL_SEQ_NO);

                    if (String.IsNullOrEmpty(UnicId)) return new NotFoundCommand<bool>();

                    // Both tests must hold. The first is an existence check on id and record type,
                    // which also matches this row itself when its CdrCallId is already set. Only
                    // then does Any compare the JSON of the other rows with that id.
                    if ((await _unitiService.Any<CloudDAL.Adapter54.EntityClasses.CoreCdrEntity>(_ => _.CdrCallId == UnicId && _.RecordType == coreCdr.RecordType))?.Data ?? false)
                        if (await Any(coreCdr.Cdr, coreCdr.CoreCdrId, UnicId))
                            return new SuccessResult<bool>(false);

                    // Only an empty CdrCallId is filled; a non-empty stored id is kept even if it
                    // differs from the rebuilt one. The assignment marks the entity dirty, which
                    // triggers the save below.
                    if (String.IsNullOrEmpty(coreCdr.CdrCallId)) coreCdr.CdrCallId = UnicId;

                    // ReProcess calls DB without check, so there only the id fill and duplicate
                    // detection happen. With check set, the billing row and Parsed status are
                    // repaired.
                    if (check)
                    {
                        BillingDataEntity billing = EntityToBilling.ToBilling(ggsn, coreCdr);

                        // Only a definite false from Any leads to the insert. A null result skips
                        // it, so an unclear lookup never adds a second billing row for this
                        // CoreCdrId.
                        if ((await _unitiService.Any<CloudDAL.Adapter54.EntityClasses.BillingDataEntity>(_ => _.CoreCdrId == coreCdr.CoreCdrId))?.Data == false)
                            await _unitiService.Save<CloudDAL.Adapter54.EntityClasses.BillingDataEntity>(billing, false, false, true, "System");

                        // Set whether the billing row was inserted just now or was already
                        // present.
                        coreCdr.Status = CdrStatus.Parsed.ToString();
                    }


                    // Skips the write when nothing changed. A row that already has its CdrCallId
                    // and is not being checked causes no update.
                    if (coreCdr.IsDirty || coreCdr.IsNew)
                        await _unitiService.Save<CloudDAL.Adapter54.EntityClasses.CoreCdrEntity>(coreCdr, false, false, true, "System");

                    result = new SuccessResult<bool>(true);
                }
                else if (coreCdr.RecordType == "SMSC")
                {
                    SmscEntity? smsc = JsonSerializer.Deserialize<SmscEntity>(coreCdr.Cdr);
                    string UnicId = String.Join('-', smsc.CDR_CALL_ID, smsc.CALL_DATE, smsc.A_PARTY_NUMBER);

                    if (String.IsNullOrEmpty(UnicId)) return new NotFoundCommand<bool>();

                    // Same two-step duplicate test as the GGSN branch, here with the SMSC id
                    // parts.
                    if ((await _unitiService.Any<CloudDAL.Adapter54.EntityClasses.CoreCdrEntity>(_ => _.CdrCallId == UnicId && _.RecordType == coreCdr.RecordType))?.Data ?? false)
                        if (await Any(coreCdr.Cdr, coreCdr.CoreCdrId, UnicId))
                            return new SuccessResult<bool>(false);

                    if (String.IsNullOrEmpty(coreCdr.CdrCallId)) coreCdr.CdrCallId = UnicId;

                    if (check)
                    {
                        BillingSmsEntity billing = EntityToBilling.ToBilling(smsc, coreCdr);

                        if ((await _unitiService.Any<CloudDAL.Adapter54.EntityClasses.BillingSmsEntity>(_ => _.CoreCdrId == coreCdr.CoreCdrId))?.Data == false)
                            await _unitiService.Save<CloudDAL.Adapter54.EntityClasses.BillingSmsEntity>(billing, false, false, true, "System");

                        coreCdr.Status = CdrStatus.Parsed.ToString();
                    }

                    if (coreCdr.IsDirty || coreCdr.IsNew)
                        await _unitiService.Save<CloudDAL.Adapter54.EntityClasses.CoreCdrEntity>(coreCdr, false, false, true, "System");

                    result = new SuccessResult<bool>(true);
                }
                else if (coreCdr.RecordType == "MSC")
                {
                    MscEntity? msc = JsonSerializer.Deserialize<MscEntity>(coreCdr.Cdr);
                    string UnicId = String.Join('-', msc.CDR_CALL_ID, msc.CDR_SEQ_NUMBER, msc.CALL_DATE, msc.CALL_TIME);

                    if (String.IsNullOrEmpty(UnicId)) return new NotFoundCommand<bool>();

                    if ((await _unitiService.Any<CloudDAL.Adapter54.EntityClasses.CoreCdrEntity>(_ => _.CdrCallId == UnicId && _.RecordType == coreCdr.RecordType))?.Data ?? false)
                        if (await Any(coreCdr.Cdr, coreCdr.CoreCdrId, UnicId))
                            return new SuccessResult<bool>(false);

                    if (String.IsNullOrEmpty(coreCdr.CdrCallId)) coreCdr.CdrCallId = UnicId;

                    if (check)
                    {
                        BillingCallEntity billing = EntityToBilling.ToBilling(msc, coreCdr);

                        if ((await _unitiService.Any<CloudDAL.Adapter54.EntityClasses.BillingCallEntity>(_ => _.CoreCdrId == coreCdr.CoreCdrId))?.Data == false)
                            await _unitiService.Save<CloudDAL.Adapter54.EntityClasses.BillingCallEntity>(billing, false, false, true, "System");

                        coreCdr.Status = CdrStatus.Parsed.ToString();
                    }


                    if (coreCdr.IsDirty || coreCdr.IsNew)
                        await _unitiService.Save<CloudDAL.Adapter54.EntityClasses.CoreCdrEntity>(coreCdr, false, false, true, "System");

                    result = new SuccessResult<bool>(true);

                }
                else if (coreCdr.RecordType == "OFFL")
                {
                    OfflEntity? offl = JsonSerializer.Deserialize<OfflEntity>(coreCdr.Cdr);
                    string UnicId = String.Join('-', offl.CDR_CALL_ID, offl.CDR_SEQ_NUMBER, offl.OFFL_PROVIDER_TRANS_ID, offl.CALL_DATE, offl.CALL_TIME);

                    if (String.IsNullOrEmpty(UnicId)) return new NotFoundCommand<bool>();

                    if ((await _unitiService.Any<CloudDAL.Adapter54.EntityClasses.CoreCdrEntity>(_ => _.CdrCallId == UnicId && _.RecordType == coreCdr.RecordType))?.Data ?? false)
                        if (await Any(coreCdr.Cdr, coreCdr.CoreCdrId, UnicId))
                            return new SuccessResult<bool>(false);

                    if (String.IsNullOrEmpty(coreCdr.CdrCallId)) coreCdr.CdrCallId = UnicId;

                    if (check)
                    {
                        var billing = EntityToBilling.ToBilling(offl, coreCdr);
                        // The existing-row test is made in the table of the mapped type. An OFFL
                        // record mapped to SMS is looked up in the SMS billing table, and one
                        // mapped to OFFL in the OFFL table.
                        if (billing is CloudDAL.Adapter54.EntityClasses.BillingSmsEntity)
                        {
                            if ((await _unitiService.Any<CloudDAL.Adapter54.EntityClasses.BillingSmsEntity>(_ => _.CoreCdrId == coreCdr.CoreCdrId))?.Data == false)
                                await _unitiService.Save<CloudDAL.Adapter54.EntityClasses.BillingSmsEntity>((billing as CloudDAL.Adapter54.EntityClasses.BillingSmsEntity), false, false, true, "System");
                        }
                        else if (billing is CloudDAL.Adapter54.EntityClasses.BillingOfflEntity)
                        {
                            if ((await _unitiService.Any<CloudDAL.Adapter54.EntityClasses.BillingOfflEntity>(_ => _.CoreCdrId == coreCdr.CoreCdrId))?.Data == false)
                                await _unitiService.Save<CloudDAL.Adapter54.EntityClasses.BillingOfflEntity>((billing as CloudDAL.Adapter54.EntityClasses.BillingOfflEntity), false, false, true, "System");
                        }

                        coreCdr.Status = CdrStatus.Parsed.ToString();
                    }


                    if (coreCdr.IsDirty || coreCdr.IsNew)
                        await _unitiService.Save<CloudDAL.Adapter54.EntityClasses.CoreCdrEntity>(coreCdr, false, false, true, "System");

                    result = new SuccessResult<bool>(true);
                }
                else if (coreCdr.RecordType == "TAPIN")
                {
                    TapinEntity? tapin = JsonSerializer.Deserialize<TapinEntity>(coreCdr.Cdr);
                    // The stored CdrCallId goes through OrDefault first, and the rebuilt key is
                    // only its fallback. That key joins file sequence number, sub-type and the
                    // A-party first CID and LAC by hand, since String.Join over one argument adds
                    // no separator; "5", "X", "C", "L" give "5-X-C-L". It does not include the
                    // lineNum or date parts LineToDB uses.
                    string UniqId = coreCdr.CdrCallId.OrDefault(String.Join('-', tapin.FILE_SEQUENCE_NUMBER.OrDefault("") + "-" + tapin.SUB_RECORD_TYPE.OrDefault("") + "-" + tapin.A_PARTY_FIRST_CID.OrDefault("") + "-" + tapin.A_PARTY_FIRST_LAC.OrDefault("")));
                    
                    if (String.IsNullOrEmpty(UniqId)) return new NotFoundCommand<bool>();

                    if ((await _unitiService.Any<CloudDAL.Adapter54.EntityClasses.CoreCdrEntity>(_ => _.CdrCallId == UniqId && _.RecordType == coreCdr.RecordType))?.Data ?? false)
                        if (await Any(coreCdr.Cdr, coreCdr.CoreCdrId, UniqId))
                            return new SuccessResult<bool>(false);

                    if (String.IsNullOrEmpty(coreCdr.CdrCallId)) coreCdr.CdrCallId = UniqId;

                    if (check)
                    {
                        var billing = EntityToBilling.ToBilling(tapin, coreCdr);

                        // Each billing type is checked for an existing row in its own table before
                        // saving. Re-running DB with check therefore adds at most one row per
                        // CoreCdrId in that table.
                        if (billing is CloudDAL.Adapter54.EntityClasses.BillingCallEntity)
                        {
                            if ((await _unitiService.Any<CloudDAL.Adapter54.EntityClasses.BillingCallEntity>(_ => _.CoreCdrId == coreCdr.CoreCdrId))?.Data == false)
                                await _unitiService.Save<CloudDAL.Adapter54.EntityClasses.BillingCallEntity>((billing as CloudDAL.Adapter54.EntityClasses.BillingCallEntity), false, false, true, "System");
                        }
                        else if (billing is CloudDAL.Adapter54.EntityClasses.BillingDataEntity)
                        {
                            if ((await _unitiService.Any<CloudDAL.Adapter54.EntityClasses.BillingDataEntity>(_ => _.CoreCdrId == coreCdr.CoreCdrId))?.Data == false)
                                await _unitiService.Save<CloudDAL.Adapter54.EntityClasses.BillingDataEntity>((billing as CloudDAL.Adapter54.EntityClasses.BillingDataEntity), false, false, true, "System");
                        }
                        else if (billing is CloudDAL.Adapter54.EntityClasses.BillingSmsEntity)
                        {
                            if ((await _unitiService.Any<CloudDAL.Adapter54.EntityClasses.BillingSmsEntity>(_ => _.CoreCdrId == coreCdr.CoreCdrId))?.Data == false)
                                await _unitiService.Save<CloudDAL.Adapter54.EntityClasses.BillingSmsEntity>((billing as CloudDAL.Adapter54.EntityClasses.BillingSmsEntity), false, false, true, "System");
                        }

                        coreCdr.Status = CdrStatus.Parsed.ToString();
                    }


                    if (coreCdr.IsDirty || coreCdr.IsNew)
                        await _unitiService.Save<CloudDAL.Adapter54.EntityClasses.CoreCdrEntity>(coreCdr, false, false, true, "System");

                    result = new SuccessResult<bool>(true);
                }
                else if (coreCdr.RecordType == "SIP")
                {
                    SipEntity? sip = JsonSerializer.Deserialize<SipEntity>(coreCdr.Cdr);
                    string UnicId = String.Join('-', sip.Entry_No, sip.CALL_DATE, sip.A_PARTY_NUMBER);

                    if (String.IsNullOrEmpty(UnicId)) return new NotFoundCommand<bool>();

                    // Looked up by the stored RecordType, which LineToDB always sets to "SIP" for
                    // these rows.
                    if ((await _unitiService.Any<CloudDAL.Adapter54.EntityClasses.CoreCdrEntity>(_ => _.CdrCallId == UnicId && _.RecordType == coreCdr.RecordType))?.Data ?? false)
                        if (await Any(coreCdr.Cdr, coreCdr.CoreCdrId, UnicId))
                            return new SuccessResult<bool>(false);

                    if (String.IsNullOrEmpty(coreCdr.CdrCallId)) coreCdr.CdrCallId = UnicId;

                    if (check)
                    {
                        var billing = EntityToBilling.ToBilling(sip, coreCdr);
                        if (billing is CloudDAL.Adapter54.EntityClasses.BillingCallEntity)
                        {
                            if ((await _unitiService.Any<CloudDAL.Adapter54.EntityClasses.BillingCallEntity>(_ => _.CoreCdrId == coreCdr.CoreCdrId))?.Data == false)
                                await _unitiService.Save<CloudDAL.Adapter54.EntityClasses.BillingCallEntity>((billing as CloudDAL.Adapter54.EntityClasses.BillingCallEntity), false, false, true, "System");
                        }
                        else if (billing is CloudDAL.Adapter54.EntityClasses.BillingOfflEntity)
                        {
                            if ((await _unitiService.Any<CloudDAL.Adapter54.EntityClasses.BillingOfflEntity>(_ => _.CoreCdrId == coreCdr.CoreCdrId))?.Data == false)
                                await _unitiService.Save<CloudDAL.Adapter54.EntityClasses.BillingOfflEntity>((billing as CloudDAL.Adapter54.EntityClasses.BillingOfflEntity), false, false, true, "System");
                        }

                        coreCdr.Status = CdrStatus.Parsed.ToString();
                    }


                    if (coreCdr.IsDirty || coreCdr.IsNew)
                        await _unitiService.Save<CloudDAL.Adapter54.EntityClasses.CoreCdrEntity>(coreCdr, false, false, true, "System");

                    result = new SuccessResult<bool>(true);
                }

                // Reached after any handled record type. An unknown RecordType returns the
                // NotFoundCommand created at the start.
                return result;
            }
            catch (Exception err)
            {
                // The exception is not logged here; only its message travels back. ReProcess
                // treats such a result as a reason to keep the row.
                return new UnexpectedResult<bool>(err.Message);
            }
        }

        /// <summary>
        /// Receives one result row of the grouping query in ReProcess. The column names CdrCallId
        /// and CountOf must match these property names for the values to be filled.
        /// </summary>
        class Duplicate
        {
            public string CdrCallId { get; set; }
            public int CountOf { get; set; }
        }

        /// <summary>
        /// Finds CdrCallIds stored more than once among rows created in the window, then reloads
        /// every row with each such id. It deletes non-JSON rows and rows DB reports as exact
        /// copies, with their billing rows. Each deletion takes effect before the next copy is
        /// checked, so of two identical rows the first processed is deleted and the second keeps
        /// its place. Cancellation is checked after each row and each id, and work already done is
        /// kept.
        /// </summary>
        public async Task ReProcess(CancellationToken token, DateTime? Start = null, DateTime? End = null)
        {
            // Without a Start, the window opens at the beginning of the previous month's first
            // day. Without an End, it closes at the end of the current month's last day. A run in
            // March thus covers 1 February through 31 March.
            if (!Start.HasValue) Start = DateTime.Now.PreviousMonth().FirstDayOfMonth().BeginningOfDay();
            if (!End.HasValue) End = DateTime.Now.LastDayOfMonth().EndOfDay();

            // The bar titled "Cdrs" advances once per duplicated id, not once per row.
            var progress = progressBarFactory.Create("Cdrs");
            int rows = 0;
            List<Duplicate>? _rows = null;
            // The adapter is disposed as soon as the grouping query returns; the per-id work below
            // goes through the UnitiService.
            using (var adapter = new CloudDAL.Adapter54.DatabaseSpecific.DataAccessAdapter())
            {
                // The GROUP BY over the whole window runs as a single command, which is given 240
                // as its timeout.
                adapter.CommandTimeOut = 240;
                var metaData = new CloudDAL.Adapter54.Linq.LinqMetaData(adapter);

                // Start and End are bound to @Start and @End from the anonymous object. BETWEEN
                // includes both ends, and HAVING keeps only ids with more than one row in the
                // window.
                _rows = (await adapter.FetchQueryAsync<Duplicate>(@"SELECT CdrCallId, COUNT(*) as CountOf FROM CoreCdr WHERE Created BETWEEN @Start AND @End GROUP BY CdrCallId HAVING COUNT(*) > 1", new { Start, End })).ToList();
            }

            // p is the running percentage. With 400 ids, step is 0.25, and p reaches 100 after the
            // last id. With zero ids, step becomes positive infinity in double arithmetic, but the
            // loop then never runs.
            double p = 0;
            double step = 100d / _rows.Count();
            _logger.LogInformation($"Cheking {_rows.Count()} rows");

            foreach (var dup in _rows)
            {
                // Not filtered by Created, so rows outside the window that share the id are
                // checked too and may be deleted.
                var Rows = (await _unitiService.GetAll<CloudDAL.Adapter54.EntityClasses.CoreCdrEntity>(_ => _.CdrCallId == dup.CdrCallId)).Data;

                p = p + step;
                // Clamped because repeated fractional steps can overshoot by rounding; 3 ids give
                // steps of 33.333…, whose sum may land just above 100.
                if (p > 100) p = 100;
                progress.SetValue(p);

                // Counts every row fetched across all ids.
                rows = rows + Rows.Count();

                foreach (CloudDAL.Adapter54.EntityClasses.CoreCdrEntity coreCdr in Rows)
                {
                    try
                    {
                        // Only text starting with '{' is passed to DB as JSON. Anything else is
                        // deleted outright with its billing rows, without any further test.
                        if (coreCdr.Cdr.StartsWith("{"))
                        {
                            // Called without check, so DB only fills a missing CdrCallId and
                            // reports copies; it creates no billing rows here.
                            var result = await DB(coreCdr);
                            // A success carrying false means DB found another row with this id and
                            // identical JSON. An UnexpectedResult or a true result keeps the row.
                            if (result.ResultType == ResultType.Suceess && !result.Data)
                            {
                                _logger.LogInformation($"DELETED CDR: {coreCdr.CoreCdrId}");
                                // Billing rows in all four tables are deleted before the CoreCdr
                                // row, so none is left referring to a removed CoreCdrId. A table
                                // holding no match deletes nothing.
                                await _unitiService.Delete<CloudDAL.Adapter54.EntityClasses.BillingCallEntity>(_ => _.CoreCdrId == coreCdr.CoreCdrId, false, true, "System");
                                await _unitiService.Delete<CloudDAL.Adapter54.EntityClasses.BillingSmsEntity>(_ => _.CoreCdrId == coreCdr.CoreCdrId, false, true, "System");
                                await _unitiService.Delete<CloudDAL.Adapter54.EntityClasses.BillingDataEntity>(_ => _.CoreCdrId == coreCdr.CoreCdrId, false, true, "System");
                                await _unitiService.Delete<CloudDAL.Adapter54.EntityClasses.BillingOfflEntity>(_ => _.CoreCdrId == coreCdr.CoreCdrId, false, true, "System");
                                await _unitiService.Delete<CloudDAL.Adapter54.EntityClasses.CoreCdrEntity>(coreCdr, false, true, "System");
                            }
                        }
                        else {
                            await _unitiService.Delete<CloudDAL.Adapter54.EntityClasses.BillingCallEntity>(_ => _.CoreCdrId == coreCdr.CoreCdrId, false, true, "System");
                            await _unitiService.Delete<CloudDAL.Adapter54.EntityClasses.BillingSmsEntity>(_ => _.CoreCdrId == coreCdr.CoreCdrId, false, true, "System");
                            await _unitiService.Delete<CloudDAL.Adapter54.EntityClasses.BillingDataEntity>(_ => _.CoreCdrId == coreCdr.CoreCdrId, false, true, "System");
                            await _unitiService.Delete<CloudDAL.Adapter54.EntityClasses.BillingOfflEntity>(_ => _.CoreCdrId == coreCdr.CoreCdrId, false, true, "System");
                            await _unitiService.Delete<CloudDAL.Adapter54.EntityClasses.CoreCdrEntity>(coreCdr, false, true, "System");
                            _logger.LogInformation($"DELETED CDR: {coreCdr.CoreCdrId}");
                        }
                        // This check sits inside the try, so a row that throws skips it and the
                        // next row starts. The break leaves only the inner loop; the check after
                        // that loop ends the outer one.
                        if (token.IsCancellationRequested)
                            break;
                    }
                    catch (Exception ex)
                    {
                        // Only the message is logged, without the stack trace, and the loop moves
                        // on to the next row.
                        _logger.LogError(ex.Message);
                    }
                }

                // Stops before the next id, so after a cancellation the progress bar stays below
                // 100.
                if (token.IsCancellationRequested)
                    break;
            }

            // Also logged when the run stops early through cancellation.
            _logger.LogInformation("Cheked all rows");
        }

    }

}
