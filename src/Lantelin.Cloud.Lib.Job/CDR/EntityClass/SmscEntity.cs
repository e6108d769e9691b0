/*
 * Describes one Smsc record as 35 string properties, each tagged with a RecordDetails attribute
 * that holds two numbers. The first numbers run 1 to 35 in declaration order, and the second
 * number differs from field to field. The class adds no logic of its own beyond what it inherits
 * from EntityBase.
 */
using System;

namespace Lantelin.Cloud.Lib.Job.CDR.EntityClass
{
    /// <summary>
    /// Every property is a plain auto-property, so a setter accepts any string, including null or
    /// one longer than the attribute's second number, and nothing here checks it.
    /// </summary>
    public class SmscEntity : EntityBase
    {
        /// <summary>
        /// A property inserted between two others has to take the next first argument, and every
        /// later property has to be raised by one so the sequence stays gapless and matches
        /// declaration order.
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
        [RecordDetails(6, 20)]
        public String CDR_CALL_ID
        {
            get; set;
        }
        [RecordDetails(7, 20)]
        public String CDR_INCOMING_TRUNK
        {
            get; set;
        }
        [RecordDetails(8, 20)]
        public String CDR_OUTGOING_TRUNK
        {
            get; set;
        }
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
        [RecordDetails(12, 15)]
        public String B_PARTY_IMSI
        {
            get; set;
        }
        [RecordDetails(13, 30)]
        public String B_PARTY_NUMBER
        {
            get; set;
        }
        [RecordDetails(14, 30)]
        public String B_PARTY_NUMBER_NORM
        {
            get; set;
        }
        /// <summary>
        /// Date and time are kept as two separate text fields with second arguments 8 and 6, and no
        /// DateTime is built from them in this class.
        /// </summary>
        [RecordDetails(15, 8)]
        public String CALL_DATE
        {
            get; set;
        }
        [RecordDetails(16, 6)]
        public String CALL_TIME
        {
            get; set;
        }
        /// <summary>
        /// The _FINAL pair repeats the layout of CALL_DATE and CALL_TIME, with the same second
        /// arguments, 8 and 6.
        /// </summary>
        [RecordDetails(17, 8)]
        public String CALL_DATE_FINAL
        {
            get; set;
        }
        [RecordDetails(18, 6)]
        public String CALL_TIME_FINAL
        {
            get; set;
        }
        /// <summary>
        /// This is the only field in the class whose second argument is 1.
        /// </summary>
        [RecordDetails(19, 1)]
        public String SMSC_STATE
        {
            get; set;
        }
        [RecordDetails(20, 5)]
        public String SMSC_SMS_MESSAGE_LENGTH
        {
            get; set;
        }
        [RecordDetails(21, 30)]
        public String SMSC_MSC_ADDR_ORIG
        {
            get; set;
        }
        [RecordDetails(22, 30)]
        public String SMSC_MSC_ADDR_TERM
        {
            get; set;
        }
        [RecordDetails(23, 30)]
        public String SMSC_SMSC_RELAY_ADDR_ORIG
        {
            get; set;
        }
        /// <summary>
        /// Both IW code fields take second argument 3, the same width as CHARGE_CURRENCY.
        /// </summary>
        [RecordDetails(24, 3)]
        public String SMSC_IW_ORIG_CODE
        {
            get; set;
        }
        [RecordDetails(25, 3)]
        public String SMSC_IW_TERM_CODE
        {
            get; set;
        }
        [RecordDetails(26, 20)]
        public String SMSC_HLRI_USERNAME
        {
            get; set;
        }
        [RecordDetails(27, 15)]
        public String SMSC_HLRI_IMSI_RESPONSE
        {
            get; set;
        }
        [RecordDetails(28, 30)]
        public String SMSC_HLRI_HLR_RESPONSE
        {
            get; set;
        }
        [RecordDetails(29, 30)]
        public String SMSC_HLRI_VLR_RESPONSE
        {
            get; set;
        }
        [RecordDetails(30, 30)]
        public String SMSC_HLRI_RESPONSE_CODE
        {
            get; set;
        }
        /// <summary>
        /// Money values stay as text: the three amounts and the VAT rate each use 14 and the
        /// currency uses 3. No arithmetic in this class ties CHARGE_TOTAL to CHARGE_EXCL_VAT plus
        /// CHARGE_VAT.
        /// </summary>
        [RecordDetails(31, 14)]
        public String CHARGE_TOTAL
        {
            get; set;
        }
        [RecordDetails(32, 14)]
        public String CHARGE_EXCL_VAT
        {
            get; set;
        }
        [RecordDetails(33, 14)]
        public String CHARGE_VAT
        {
            get; set;
        }
        [RecordDetails(34, 3)]
        public String CHARGE_CURRENCY
        {
            get; set;
        }
        [RecordDetails(35, 14)]
        public String CHARGE_VAT_RATE
        {
            get; set;
        }
    }
}
