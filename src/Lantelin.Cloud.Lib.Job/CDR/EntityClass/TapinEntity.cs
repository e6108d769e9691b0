/*
 * Describes one Tapin record as 55 string properties in the same style as SmscEntity. Each carries
 * a RecordDetails attribute whose first argument runs 1 to 55 in declaration order and whose
 * second argument differs by field. Alongside the header, party and charge fields shared with
 * SmscEntity, it adds fields named for roaming, GPRS and MSC CAMEL data. No parsing, conversion or
 * validation happens in the class itself.
 */
using System;

namespace Lantelin.Cloud.Lib.Job.CDR.EntityClass
{
    /// <summary>
    /// All properties are auto-properties, so any string, null or over-long value can be assigned
    /// without complaint.
    /// </summary>
    public class TapinEntity : EntityBase
    {
        /// <summary>
        /// The first five properties match SmscEntity's first five in name and in both attribute
        /// arguments. CDR_CALL_ID keeps width 20 here but sits at 8 instead of 6, because the two
        /// sequence-number fields come before it.
        /// </summary>
        [RecordDetails(1, 8)]
        public String RECORD_TYPE
        {
            get; set;
        }
        [RecordDetails(2, 8)]
        public String SUB_RECORD_TYPE
        {
            get; set;
        }
        [RecordDetails(3, 8)]
        public String NODE_BRAND_ID
        {
            get; set;
        }
        [RecordDetails(4, 8)]
        public String NODE_ID
        {
            get; set;
        }
        [RecordDetails(5, 5)]
        public String SPEC_VERSION
        {
            get; set;
        }
        /// <summary>
        /// Both sequence numbers are text with second argument 5, so leading zeros or blanks
        /// survive exactly as assigned.
        /// </summary>
        [RecordDetails(6, 5)]
        public String FILE_SEQUENCE_NUMBER
        {
            get; set;
        }
        [RecordDetails(7, 5)]
        public String RAP_FILE_SEQUENCE_NUMBER
        {
            get; set;
        }
        [RecordDetails(8, 20)]
        public String CDR_CALL_ID
        {
            get; set;
        }

        /// <summary>
        /// The A and B party blocks share one layout: IMSI 15, number 30, normalised number 30,
        /// IMEI 16, then LAC and CID at 5 each. A change to one block leaves the other untouched.
        /// </summary>
        [RecordDetails(9, 15)]
        public String A_PARTY_IMSI
        {
            get; set;
        }
        [RecordDetails(10, 30)]
        public String A_PARTY_NUMBER
        {
            get; set;
        }
        [RecordDetails(11, 30)]
        public String A_PARTY_NUMBER_NORM
        {
            get; set;
        }
        [RecordDetails(12, 16)]
        public String A_PARTY_IMEI
        {
            get; set;
        }
        [RecordDetails(13, 5)]
        public String A_PARTY_FIRST_LAC
        {
            get; set;
        }
        [RecordDetails(14, 5)]
        public String A_PARTY_FIRST_CID
        {
            get; set;
        }
        [RecordDetails(15, 15)]
        public String B_PARTY_IMSI
        {
            get; set;
        }
        [RecordDetails(16, 30)]
        public String B_PARTY_NUMBER
        {
            get; set;
        }
        [RecordDetails(17, 30)]
        public String B_PARTY_NUMBER_NORM
        {
            get; set;
        }
        [RecordDetails(18, 16)]
        public String B_PARTY_IMEI
        {
            get; set;
        }
        [RecordDetails(19, 5)]
        public String B_PARTY_FIRST_LAC
        {
            get; set;
        }
        [RecordDetails(20, 5)]
        public String B_PARTY_FIRST_CID
        {
            get; set;
        }

        /// <summary>
        /// The C party has only the number and normalised number, both 30, with no IMSI, IMEI, LAC
        /// or CID fields.
        /// </summary>
        [RecordDetails(21, 30)]
        public String C_PARTY_NUMBER
        {
            get; set;
        }
        [RecordDetails(22, 30)]
        public String C_PARTY_NUMBER_NORM
        {
            get; set;
        }
        [RecordDetails(23, 8)]
        public String CALL_DATE
        {
            get; set;
        }
        [RecordDetails(24, 6)]
        public String CALL_TIME
        {
            get; set;
        }
        /// <summary>
        /// Duration, uplink, downlink and total volume are separate strings. The total uses 17
        /// while uplink and downlink use 16, and nothing here checks that the total equals their
        /// sum.
        /// </summary>
        [RecordDetails(25, 10)]
        public String CALL_DURATION_SEC
        {
            get; set;
        }
        [RecordDetails(26, 16)]
        public String CALL_DOWNLINK_CDR
        {
            get; set;
        }
        [RecordDetails(27, 16)]
        public String CALL_UPLINK_CDR
        {
            get; set;
        }
        [RecordDetails(28, 17)]
        public String CALL_TOTAL_VOLUME
        {
            get; set;
        }

        [RecordDetails(29, 5)]
        public String UTC_TIME_OFFSET
        {
            get; set;
        }
        /// <summary>
        /// ROAM_CALL_CHARGE is a separate 10-wide field, apart from the 14-wide CHARGE_* block at
        /// 51 to 55.
        /// </summary>
        [RecordDetails(30, 10)]
        public String ROAM_CALL_CHARGE
        {
            get; set;
        }
        /// <summary>
        /// ROAM_CHARGED_ITEM, CDR_PARTIAL_TYPE and MSC_CAMEL_IN_FLAG are the only fields whose
        /// second argument is 1.
        /// </summary>
        [RecordDetails(31, 1)]
        public String ROAM_CHARGED_ITEM
        {
            get; set;
        }
        [RecordDetails(32, 17)]
        public String ROAM_CHARGED_UNITS
        {
            get; set;
        }
        [RecordDetails(33, 17)]
        public String ROAM_CHARGEABLE_UNITS
        {
            get; set;
        }
        [RecordDetails(34, 6)]
        public String TAP_DECIMAL_PLACES
        {
            get; set;
        }
        [RecordDetails(35, 1)]
        public String CDR_PARTIAL_TYPE
        {
            get; set;
        }
        [RecordDetails(36, 15)]
        public String GPRS_ADDR_SERV_PDP
        {
            get; set;
        }

        /// <summary>
        /// The two APN fields are the widest in either entity, with second argument 100.
        /// </summary>
        [RecordDetails(37, 100)]
        public String GPRS_APN_NI_USED
        {
            get; set;
        }
        [RecordDetails(38, 100)]
        public String GPRS_APN_OI_USED
        {
            get; set;
        }
        [RecordDetails(39, 30)]
        public String MSC_CAMEL_DEST_NUMBER
        {
            get; set;
        }
        [RecordDetails(40, 1)]
        public String MSC_CAMEL_IN_FLAG
        {
            get; set;
        }
        [RecordDetails(41, 10)]
        public String MSC_CAMEL_SERVICE_KEY
        {
            get; set;
        }
        [RecordDetails(42, 2)]
        public String MSC_CAMEL_SERVICE_LEVEL
        {
            get; set;
        }
        /// <summary>
        /// ROAM_CALLTYPE uses 17, the same as the charged and chargeable unit fields.
        /// </summary>
        [RecordDetails(43, 17)]
        public String ROAM_CALLTYPE
        {
            get; set;
        }
        [RecordDetails(44, 3)]
        public String MSC_TELESERVICE
        {
            get; set;
        }
        [RecordDetails(45, 3)]
        public String MSC_BEARERSERVICE
        {
            get; set;
        }
        [RecordDetails(46, 2)]
        public String MSC_SS_CODE
        {
            get; set;
        }
        [RecordDetails(47, 30)]
        public String MSC_SMSC_USED
        {
            get; set;
        }
        [RecordDetails(48, 8)]
        public String MSC_TERM_CAUSE
        {
            get; set;
        }
        [RecordDetails(49, 5)]
        public String PLMN_SENDER
        {
            get; set;
        }
        [RecordDetails(50, 5)]
        public String PLMN_RECIPIENT
        {
            get; set;
        }
        /// <summary>
        /// The charge block repeats SmscEntity's last five fields with identical names and second
        /// arguments, but numbered 51 to 55 instead of 31 to 35.
        /// </summary>
        [RecordDetails(51, 14)]
        public String CHARGE_TOTAL
        {
            get; set;
        }
        [RecordDetails(52, 14)]
        public String CHARGE_EXCL_VAT
        {
            get; set;
        }
        [RecordDetails(53, 14)]
        public String CHARGE_VAT
        {
            get; set;
        }
        [RecordDetails(54, 3)]
        public String CHARGE_CURRENCY
        {
            get; set;
        }
        [RecordDetails(55, 14)]
        public String CHARGE_VAT_RATE
        {
            get; set;
        }
    }
}
