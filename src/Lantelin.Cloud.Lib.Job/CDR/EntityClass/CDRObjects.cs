/*
 * Describes four record layouts, GGSN, MSC, OFFL and SIP, as classes deriving from EntityBase,
 * where each property carries a RecordDetails field index and maximum length. In every class the
 * indexes run from 1 without gaps. The index, not the name, fixes where a value sits, and the same
 * name sits at different indexes in different classes. Every property is a string except
 * GgsnEntity field 35, which holds a GPRS_SERVICE_CONTAINER whose attribute carries a ';'
 * separator. Description attributes appear only on that nested field and its members.
 */
using System.ComponentModel;

namespace Lantelin.Cloud.Lib.Job.CDR.EntityClass
{
    /// <summary>
    /// Empty common base for the four record classes, so they can be handled through one type;
    /// GPRS_SERVICE_CONTAINER does not derive from it.
    /// </summary>
    public class EntityBase
    {
        /// <summary>
        /// Matches the implicit default constructor; each derived class has no constructor of its
        /// own and is filled through its property setters.
        /// </summary>
        public EntityBase() { }
    }

    /// <summary>
    /// Forty fields at indexes 1 to 40. Its first seven fields match MscEntity and OfflEntity in
    /// name, index and length, then the layouts diverge.
    /// </summary>
    public class GgsnEntity : EntityBase
    {
        //GGSN

    [RecordDetails(1, 8)]
    public string RECORD_TYPE { get; set; }

    [RecordDetails(2, 8)]
    public string SUB_RECORD_TYPE { get; set; }
    
    [RecordDetails(3, 8)]
    public string NODE_BRAND_ID { get; set; }
    
    [RecordDetails(4, 8)]
    public string NODE_ID { get; set; }
    
    [RecordDetails(5, 5)]
    public string SPEC_VERSION { get; set; }
    
    /// <summary>
    /// CDR_SEQ_NUMBER and CDR_CALL_ID take 15 characters at indexes 6 and 7 in every layout that
    /// has them.
    /// </summary>
    [RecordDetails(6, 15)]
    public string CDR_SEQ_NUMBER { get; set; }
    
    [RecordDetails(7, 15)]
    public string CDR_CALL_ID { get; set; }
    
    [RecordDetails(8, 1)]
    public string CDR_PARTIAL_TYPE { get; set; }
    
    /// <summary>
    /// GgsnEntity allows 15 characters here, while MscEntity and OfflEntity allow 3, so lengths
    /// must be read per class and not copied across.
    /// </summary>
    [RecordDetails(9, 15)]
    public string CDR_PARTIAL_SEQ_NO { get; set; }
    
    [RecordDetails(10, 15)]
    public string A_PARTY_IMSI { get; set; }
    
    [RecordDetails(11, 15)]
    public string A_PARTY_IMSI_NORM { get; set; }
    
    [RecordDetails(12, 30)]
    public string A_PARTY_NUMBER_NORM { get; set; }
    
    [RecordDetails(13, 16)]
    public string A_PARTY_IMEI { get; set; }

    [RecordDetails(14, 3)]
    public string A_PARTY_SGSN_MCC { get; set; }

    [RecordDetails(15, 2)]
    public string A_PARTY_SGSN_MNC { get; set; }
    /// <summary>
    /// This first-location group differs from MscEntity's: it adds RAC and SAC, has no NETWORK
    /// field and spans 16 to 21, with lengths 3, 2, 4, 4, 4 and 4.
    /// </summary>
    [RecordDetails(16, 3)]
    public string A_PARTY_FIRST_MCC { get; set; }

    [RecordDetails(17, 2)]
    public string A_PARTY_FIRST_MNC { get; set; }

    [RecordDetails(18, 4)]
    public string A_PARTY_FIRST_RAC { get; set; }

    [RecordDetails(19, 4)]
    public string A_PARTY_FIRST_LAC { get; set; }

    [RecordDetails(20, 4)]
    public string A_PARTY_FIRST_SAC { get; set; }

    [RecordDetails(21, 4)]
    public string A_PARTY_FIRST_CID { get; set; }

    [RecordDetails(22, 8)]
    public string A_PARTY_LEGAL_ENTITY { get; set; }

    [RecordDetails(23, 8)]
    public string A_PARTY_NETWORK_USED { get; set; }
    
    /// <summary>
    /// CALL_DATE is field 24 here, 89 in MscEntity, 16 in OfflEntity and 5 in SipEntity, so any
    /// lookup by name must go through the owning class's attribute.
    /// </summary>
    [RecordDetails(24, 8)]
    public string CALL_DATE { get; set; }
    
    [RecordDetails(25, 6)]
    public string CALL_TIME { get; set; } 


    [RecordDetails(26, 16)]
    public string CALL_DOWNLINK_CDR { get; set; }

    [RecordDetails(27, 16)]
    public string CALL_UPLINK_CDR { get; set; }

    /// <summary>
    /// At 17 characters it is one longer than the 16 allowed for each direction above. Two full
    /// 16-digit values can sum to 17 digits, for example 9999999999999999 + 1 = 10000000000000000.
    /// </summary>
    [RecordDetails(28, 17)]
    public string CALL_TOTAL_VOLUME { get; set; }

    [RecordDetails(29, 10)]
    public string CALL_DURATION_SEC { get; set; }

    [RecordDetails(30, 15)]
    public string GPRS_ADDR_SERV_PDP { get; set; }

    [RecordDetails(31, 20)]
    public string GPRS_GGSN_USED { get; set; }

    [RecordDetails(32, 15)]
    public string GPRS_SGSN_USED { get; set; }

    /// <summary>
    /// At 100 characters this is the longest field in GgsnEntity.
    /// </summary>
    [RecordDetails(33, 100)]
    public string GPRS_APN_NI_USED { get; set; }

    [RecordDetails(34, 6)]
    public string GPRS_CHARGING_CHAR { get; set; }

    /// <summary>
    /// The 70-character limit covers the whole joined container. Its six subfield maximums add to
    /// 14+10+10+10+10+10 = 64, and five ';' separators bring that to 69. separatedChar is an array,
    /// so more than one separator string could be given here.
    /// </summary>
    [RecordDetails(35, 70, new string[]{";"})]
    [Description("A semi-col separated field that contains information reagarding packaged classifiacation when an extended-cdr has been split based on type of usage. ")]
    public GPRS_SERVICE_CONTAINER GPRS_SERVICE_CONTAINER { get; set; }

    /// <summary>
    /// The charge block at 36 to 40 has the same five names and lengths (14, 14, 14, 3, 14) as
    /// MscEntity 120 to 124 and OfflEntity 42 to 46. The values stay strings, so no numeric format
    /// or rounding is applied here.
    /// </summary>
    [RecordDetails(36, 14)]
    public string CHARGE_TOTAL { get; set; }

    [RecordDetails(37, 14)]
    public string CHARGE_EXCL_VAT { get; set; }

    [RecordDetails(38, 14)]
    public string CHARGE_VAT { get; set; }

    [RecordDetails(39, 3)]
    public string CHARGE_CURRENCY { get; set; }

    [RecordDetails(40, 14)]
    public string CHARGE_VAT_RATE { get; set; }
    }

    /// <summary>
    /// Holds the subfields of GgsnEntity field 35, indexed 1 to 6 within that field and not within
    /// the outer record. It does not derive from EntityBase and is reached through the GgsnEntity
    /// property.
    /// </summary>
    public class GPRS_SERVICE_CONTAINER
    {
    /// <summary>
    /// Length 14 matches the YYYYMMDDHHMMSS format in the Description: 4+2+2+2+2+2 = 14 characters.
    /// </summary>
    [RecordDetails(1, 14)]
    [Description("Package_First_Usage: a timestamp for first occurances of classified data for this container Format: YYYYMMDDHHMMSS")]
    public string PACKAGE_FIRST_USAGE { get; set; }

    [RecordDetails(2, 10)]
    [Description("Package_Classification_ID: Id of type of data that has been used for this container. (Corresponding to Ericsson GGSN RateGroup)")]
    public string PACKAGE_CLASSIFICATION_ID { get; set; }

    /// <summary>
    /// Uplink and downlink volumes are each capped at 10 characters here, against 16 for the
    /// record-level CALL_UPLINK_CDR and CALL_DOWNLINK_CDR.
    /// </summary>
    [RecordDetails(3, 10)]
    [Description("Package_Volume_Uplink: Contains the consumed uplink data for this Service_Container. Format: Bytes")]
    public string PACKAGE_VOLUME_UPLINK { get; set; }

    [RecordDetails(4, 10)]
    [Description("Package_Volume_Downlink: Contains the consumed downlink data for this Service_Container. Format: Bytes")]
    public string PACKAGE_VOLUME_DOWNLINK { get; set; }

    [RecordDetails(5, 10)]
    [Description("Package_Duration: Duration for this container Format: Seconds")]
    public string PACKAGE_DURATION { get; set; }

    [RecordDetails(6, 10)]
    [Description("Package_Service_ID: an ID that in combination with ChargingID creates a  nique ID for container")]
    public string PACKAGE_SERVICE_ID { get; set; }
    }

    /// <summary>
    /// The widest layout at 124 fields. The A, B and C parties fill 20 to 88 in consecutive blocks,
    /// followed by call timing, switch and CAMEL details, and the charge block.
    /// </summary>
    public class MscEntity : EntityBase
    {
        //MSC

        [RecordDetails(1, 8)]
        public string RECORD_TYPE { get; set; }

        [RecordDetails(2, 8)]
        public string SUB_RECORD_TYPE { get; set; }

        [RecordDetails(3, 8)]
        public string NODE_BRAND_ID { get; set; }

        [RecordDetails(4, 8)]
        public string NODE_ID { get; set; }

        [RecordDetails(5, 5)]
        public string SPEC_VERSION { get; set; }

        [RecordDetails(6, 15)]
        public string CDR_SEQ_NUMBER { get; set; }

        [RecordDetails(7, 15)]
        public string CDR_CALL_ID { get; set; }

        /// <summary>
        /// Only this layout has a correlation id, which pushes CDR_PARTIAL_TYPE to 9 here, against
        /// 8 in GgsnEntity and OfflEntity.
        /// </summary>
        [RecordDetails(8, 15)]
        public string CDR_CORRELATION_CALL_ID { get; set; }

        [RecordDetails(9, 1)]
        public string CDR_PARTIAL_TYPE { get; set; }

        [RecordDetails(10, 3)]
        public string CDR_PARTIAL_SEQ_NO { get; set; }

        [RecordDetails(11, 10)]
        public string CDR_PARTIAL_REASON { get; set; }

        /// <summary>
        /// The incoming and outgoing trunks each have a main value plus DETL1, DETL2 and ORIG, all
        /// 10 characters, together filling indexes 12 to 19.
        /// </summary>
        [RecordDetails(12, 10)]
        public string CDR_INCOMING_TRUNK { get; set; }

        [RecordDetails(13, 10)]
        public string CDR_INCOMING_TRUNK_DETL1 { get; set; }

        [RecordDetails(14, 10)]
        public string CDR_INCOMING_TRUNK_DETL2 { get; set; }

        [RecordDetails(15, 10)]
        public string CDR_INCOMING_TRUNK_ORIG { get; set; }

        [RecordDetails(16, 10)]
        public string CDR_OUTGOING_TRUNK { get; set; }

        [RecordDetails(17, 10)]
        public string CDR_OUTGOING_TRUNK_DETL1 { get; set; }

        [RecordDetails(18, 10)]
        public string CDR_OUTGOING_TRUNK_DETL2 { get; set; }

        [RecordDetails(19, 10)]
        public string CDR_OUTGOING_TRUNK_ORIG { get; set; }

        /// <summary>
        /// The A party block runs from 20 to 38, 19 fields. That is six fewer than the B and C
        /// blocks because it has no T_ number group, so adding one here would shift every later
        /// index by six.
        /// </summary>
        [RecordDetails(20, 15)]
        public string A_PARTY_IMSI { get; set; }

        [RecordDetails(21, 3)]
        public string A_PARTY_NUMBER_TON { get; set; }

        [RecordDetails(22, 30)]
        public string A_PARTY_NUMBER { get; set; }

        [RecordDetails(23, 30)]
        public string A_PARTY_NUMBER_NORM { get; set; }

        [RecordDetails(24, 15)]
        public string A_PARTY_NUMBER_NP { get; set; }

        [RecordDetails(25, 15)]
        public string A_PARTY_NUMBER_PREFIX { get; set; }

        [RecordDetails(26, 15)]
        public string A_PARTY_NUMBER_SUFFIX { get; set; }

        [RecordDetails(27, 16)]
        public string A_PARTY_IMEI { get; set; }

        [RecordDetails(28, 30)]
        public string A_PARTY_MS_CLASSMARK { get; set; }

        /// <summary>
        /// Each party has a FIRST and a LAST location group of MCC, MNC, LAC, CID and NETWORK, with
        /// lengths 3, 2, 4, 4 and 2.
        /// </summary>
        [RecordDetails(29, 3)]
        public string A_PARTY_FIRST_MCC { get; set; }

        [RecordDetails(30, 2)]
        public string A_PARTY_FIRST_MNC { get; set; }

        [RecordDetails(31, 4)]
        public string A_PARTY_FIRST_LAC { get; set; }

        [RecordDetails(32, 4)]
        public string A_PARTY_FIRST_CID { get; set; }

        [RecordDetails(33, 2)]
        public string A_PARTY_FIRST_NETWORK { get; set; }

        [RecordDetails(34, 3)]
        public string A_PARTY_LAST_MCC { get; set; }

        [RecordDetails(35, 2)]
        public string A_PARTY_LAST_MNC { get; set; }

        [RecordDetails(36, 4)]
        public string A_PARTY_LAST_LAC { get; set; }

        [RecordDetails(37, 4)]
        public string A_PARTY_LAST_CID { get; set; }

        [RecordDetails(38, 2)]
        public string A_PARTY_LAST_NETWORK { get; set; }

        /// <summary>
        /// The B party block runs from 39 to 63, 25 fields. The C block at 64 to 88 repeats it
        /// field for field, so a C index is the B index plus 25, for example B_PARTY_IMEI 52
        /// becomes C_PARTY_IMEI 77.
        /// </summary>
        [RecordDetails(39, 15)]
        public string B_PARTY_IMSI { get; set; }

        [RecordDetails(40, 3)]
        public string B_PARTY_NUMBER_TON { get; set; }

        [RecordDetails(41, 30)]
        public string B_PARTY_NUMBER { get; set; }

        [RecordDetails(42, 30)]
        public string B_PARTY_NUMBER_NORM { get; set; }

        [RecordDetails(43, 15)]
        public string B_PARTY_NUMBER_NP { get; set; }

        [RecordDetails(44, 15)]
        public string B_PARTY_NUMBER_PREFIX { get; set; }

        [RecordDetails(45, 15)]
        public string B_PARTY_NUMBER_SUFFIX { get; set; }

        /// <summary>
        /// The T_ group repeats TON, NUMBER, NORM, NP, PREFIX and SUFFIX with the same
        /// 3/30/30/15/15/15 lengths as the plain number group above it.
        /// </summary>
        [RecordDetails(46, 3)]
        public string B_PARTY_T_NUMBER_TON { get; set; }

        [RecordDetails(47, 30)]
        public string B_PARTY_T_NUMBER { get; set; }

        [RecordDetails(48, 30)]
        public string B_PARTY_T_NUMBER_NORM { get; set; }

        [RecordDetails(49, 15)]
        public string B_PARTY_T_NUMBER_NP { get; set; }

        [RecordDetails(50, 15)]
        public string B_PARTY_T_NUMBER_PREFIX { get; set; }

        [RecordDetails(51, 15)]
        public string B_PARTY_T_NUMBER_SUFFIX { get; set; }

        [RecordDetails(52, 16)]
        public string B_PARTY_IMEI { get; set; }

        [RecordDetails(53, 30)]
        public string B_PARTY_MS_CLASSMARK { get; set; }

        [RecordDetails(54, 3)]
        public string B_PARTY_FIRST_MCC { get; set; }

        [RecordDetails(55, 2)]
        public string B_PARTY_FIRST_MNC { get; set; }

        [RecordDetails(56, 4)]
        public string B_PARTY_FIRST_LAC { get; set; }

        [RecordDetails(57, 4)]
        public string B_PARTY_FIRST_CID { get; set; }

        [RecordDetails(58, 2)]
        public string B_PARTY_FIRST_NETWORK { get; set; }

        [RecordDetails(59, 3)]
        public string B_PARTY_LAST_MCC { get; set; }

        [RecordDetails(60, 2)]
        public string B_PARTY_LAST_MNC { get; set; }

        [RecordDetails(61, 4)]
        public string B_PARTY_LAST_LAC { get; set; }

        [RecordDetails(62, 4)]
        public string B_PARTY_LAST_CID { get; set; }

        [RecordDetails(63, 2)]
        public string B_PARTY_LAST_NETWORK { get; set; }

        [RecordDetails(64, 15)]
        public string C_PARTY_IMSI { get; set; }

        [RecordDetails(65, 3)]
        public string C_PARTY_NUMBER_TON { get; set; }

        [RecordDetails(66, 30)]
        public string C_PARTY_NUMBER { get; set; }

        [RecordDetails(67, 30)]
        public string C_PARTY_NUMBER_NORM { get; set; }

        [RecordDetails(68, 15)]
        public string C_PARTY_NUMBER_NP { get; set; }

        [RecordDetails(69, 15)]
        public string C_PARTY_NUMBER_PREFIX { get; set; }

        [RecordDetails(70, 15)]
        public string C_PARTY_NUMBER_SUFFIX { get; set; }

        [RecordDetails(71, 3)]
        public string C_PARTY_T_NUMBER_TON { get; set; }

        [RecordDetails(72, 30)]
        public string C_PARTY_T_NUMBER { get; set; }

        [RecordDetails(73, 30)]
        public string C_PARTY_T_NUMBER_NORM { get; set; }

        [RecordDetails(74, 15)]
        public string C_PARTY_T_NUMBER_NP { get; set; }

        [RecordDetails(75, 15)]
        public string C_PARTY_T_NUMBER_PREFIX { get; set; }

        [RecordDetails(76, 15)]
        public string C_PARTY_T_NUMBER_SUFFIX { get; set; }

        [RecordDetails(77, 16)]
        public string C_PARTY_IMEI { get; set; }

        [RecordDetails(78, 30)]
        public string C_PARTY_MS_CLASSMARK { get; set; }

        [RecordDetails(79, 3)]
        public string C_PARTY_FIRST_MCC { get; set; }

        [RecordDetails(80, 2)]
        public string C_PARTY_FIRST_MNC { get; set; }

        [RecordDetails(81, 4)]
        public string C_PARTY_FIRST_LAC { get; set; }

        [RecordDetails(82, 4)]
        public string C_PARTY_FIRST_CID { get; set; }

        [RecordDetails(83, 2)]
        public string C_PARTY_FIRST_NETWORK { get; set; }

        [RecordDetails(84, 3)]
        public string C_PARTY_LAST_MCC { get; set; }

        [RecordDetails(85, 2)]
        public string C_PARTY_LAST_MNC { get; set; }

        [RecordDetails(86, 4)]
        public string C_PARTY_LAST_LAC { get; set; }

        [RecordDetails(87, 4)]
        public string C_PARTY_LAST_CID { get; set; }

        [RecordDetails(88, 2)]
        public string C_PARTY_LAST_NETWORK { get; set; }

        /// <summary>
        /// Call timing sits at 89 to 93, after all three party blocks, so changing a party block
        /// moves these indexes too.
        /// </summary>
        [RecordDetails(89, 8)]
        public string CALL_DATE { get; set; }

        [RecordDetails(90, 6)]
        public string CALL_TIME { get; set; }

        /// <summary>
        /// Duration appears three ways: whole seconds (10), milliseconds (13) and
        /// CALL_DURATION_SEC_UP (10). They are independent strings, and nothing in this class ties
        /// them together.
        /// </summary>
        [RecordDetails(91, 10)]
        public string CALL_DURATION_SEC { get; set; }

        [RecordDetails(92, 13)]
        public string CALL_DURATION_MSEC { get; set; }

        [RecordDetails(93, 10)]
        public string CALL_DURATION_SEC_UP { get; set; }

        [RecordDetails(94, 30)]
        public string MSC_EXCHANGE_ADDRESS { get; set; }

        [RecordDetails(95, 3)]
        public string MSC_TELESERVICE { get; set; }

        [RecordDetails(96, 3)]
        public string MSC_BEARERSERVICE { get; set; }

        [RecordDetails(97, 3)]
        public string MSC_BEARERSERVICE_NORM { get; set; }

        /// <summary>
        /// At 255 characters this is the longest field in any of these layouts.
        /// </summary>
        [RecordDetails(98, 255)]
        public string MSC_SS_CODE { get; set; }

        [RecordDetails(99, 2)]
        public string MSC_SS_ACTION { get; set; }

        [RecordDetails(100, 2)]
        public string MSC_SS_PRESENCE { get; set; }

        /// <summary>
        /// Like the party numbers, each address or number here and in the CAMEL group follows its
        /// own 3-character TON field: SMSC at 101 and 102, SCF address at 109 and 110, destination
        /// number at 111 and 112.
        /// </summary>
        [RecordDetails(101, 3)]
        public string MSC_SMSC_USED_TON { get; set; }

        [RecordDetails(102, 30)]
        public string MSC_SMSC_USED { get; set; }

        [RecordDetails(103, 1)]
        public string MSC_SMS_MULTI_TRANSFER { get; set; }

        [RecordDetails(104, 1)]
        public string MSC_SMS_RESULT { get; set; }

        [RecordDetails(105, 1)]
        public string MSC_CAMEL_IN_FLAG { get; set; }

        [RecordDetails(106, 20)]
        public string MSC_CAMEL_CALL_REF { get; set; }

        [RecordDetails(107, 10)]
        public string MSC_CAMEL_SERVICE_KEY { get; set; }

        [RecordDetails(108, 2)]
        public string MSC_CAMEL_SERVICE_LEVEL { get; set; }

        [RecordDetails(109, 3)]
        public string MSC_CAMEL_SCF_ADDR_TON { get; set; }

        [RecordDetails(110, 30)]
        public string MSC_CAMEL_SCF_ADDR { get; set; }

        [RecordDetails(111, 3)]
        public string MSC_CAMEL_DEST_NUMBER_TON { get; set; }

        [RecordDetails(112, 30)]
        public string MSC_CAMEL_DEST_NUMBER { get; set; }

        [RecordDetails(113, 1)]
        public string MSC_CAMEL_DEST_CHANGE { get; set; }

        [RecordDetails(114, 1)]
        public string MSC_CHANNEL_RATE_REQ { get; set; }

        [RecordDetails(115, 1)]
        public string MSC_CHANNEL_RATE_USED { get; set; }

        [RecordDetails(116, 50)]
        public string MSC_TRAFFIC_CLASS { get; set; }

        [RecordDetails(117, 2)]
        public string MSC_TRANSPARENCY_IND { get; set; }

        [RecordDetails(118, 8)]
        public string MSC_TERM_CAUSE { get; set; }

        [RecordDetails(119, 8)]
        public string MSC_TERM_REASON { get; set; }

        /// <summary>
        /// The charge block sits at 120 to 124, the last five indexes, with the same lengths as in
        /// GgsnEntity.
        /// </summary>
        [RecordDetails(120, 14)]
        public string CHARGE_TOTAL { get; set; }

        [RecordDetails(121, 14)]
        public string CHARGE_EXCL_VAT { get; set; }

        [RecordDetails(122, 14)]
        public string CHARGE_VAT { get; set; }

        [RecordDetails(123, 3)]
        public string CHARGE_CURRENCY { get; set; }

        [RecordDetails(124, 14)]
        public string CHARGE_VAT_RATE { get; set; }
    }

    //OFFL

    public class OfflEntity : EntityBase
    {
        /// <summary>
        /// OfflEntity has 46 fields. It shares the header up to CDR_PARTIAL_SEQ_NO at 9, then has
        /// two trunk fields and only plain and NORM numbers for the A and B parties, before the
        /// OFFL_ block from 19 to 41.
        /// </summary>
        [RecordDetails(1, 8)]
        public string RECORD_TYPE { get; set; }

        [RecordDetails(2, 8)]
        public string SUB_RECORD_TYPE { get; set; }

        [RecordDetails(3, 8)]
        public string NODE_BRAND_ID { get; set; }

        [RecordDetails(4, 8)]
        public string NODE_ID { get; set; }

        [RecordDetails(5, 5)]
        public string SPEC_VERSION { get; set; }

        [RecordDetails(6, 15)]
        public string CDR_SEQ_NUMBER { get; set; }

        [RecordDetails(7, 15)]
        public string CDR_CALL_ID { get; set; }

        [RecordDetails(8, 1)]
        public string CDR_PARTIAL_TYPE { get; set; }

        [RecordDetails(9, 3)]
        public string CDR_PARTIAL_SEQ_NO { get; set; }

        [RecordDetails(10, 10)]
        public string CDR_INCOMING_TRUNK { get; set; }

        [RecordDetails(11, 10)]
        public string CDR_OUTGOING_TRUNK { get; set; }

        [RecordDetails(12, 30)]
        public string A_PARTY_NUMBER { get; set; }

        [RecordDetails(13, 30)]
        public string A_PARTY_NUMBER_NORM { get; set; }

        [RecordDetails(14, 30)]
        public string B_PARTY_NUMBER { get; set; }

        [RecordDetails(15, 30)]
        public string B_PARTY_NUMBER_NORM { get; set; }

        [RecordDetails(16, 8)]
        public string CALL_DATE { get; set; }

        [RecordDetails(17, 6)]
        public string CALL_TIME { get; set; }

        [RecordDetails(18, 10)]
        public string CALL_DURATION_SEC { get; set; }

        /// <summary>
        /// OFFL_CHARGE_STATUS at 19 leads a charge group at 20 to 24 whose lengths 14, 14, 14, 3
        /// and 14 match the general charge block.
        /// </summary>
        [RecordDetails(19, 1)]
        public string OFFL_CHARGE_STATUS { get; set; }

        [RecordDetails(20, 14)]
        public string OFFL_CHARGE_TOTAL { get; set; }

        [RecordDetails(21, 14)]
        public string OFFL_CHARGE_EXCL_VAT { get; set; }

        [RecordDetails(22, 14)]
        public string OFFL_CHARGE_VAT { get; set; }

        [RecordDetails(23, 3)]
        public string OFFL_CHARGE_CURRENCY { get; set; }

        [RecordDetails(24, 14)]
        public string OFFL_CHARGE_VAT_RATE { get; set; }

        [RecordDetails(25, 100)]
        public string OFFL_PARTNER_DESC { get; set; }

        [RecordDetails(26, 8)]
        public string OFFL_PARTNER_CONTACT_DTL { get; set; }

        [RecordDetails(27, 100)]
        public string OFFL_PROVIDER_ID { get; set; }

        [RecordDetails(28, 100)]
        public string OFFL_PROVIDER_NAME { get; set; }

        [RecordDetails(29, 20)]
        public string OFFL_PROVIDER_TRANS_ID { get; set; }

        [RecordDetails(30, 8)]
        public string OFFL_PROVIDER_CLASS { get; set; }

        [RecordDetails(31, 3)]
        public string OFFL_PROVIDER_CTRY { get; set; }

        [RecordDetails(32, 1)]
        public string OFFL_PROVIDER_EVENT_TYPE { get; set; }

        [RecordDetails(33, 15)]
        public string OFFL_CREDIT_ID { get; set; }

        [RecordDetails(34, 1)]
        public string OFFL_DUPLICATE_IND { get; set; }

        /// <summary>
        /// At 150 characters this is the longest field in OfflEntity.
        /// </summary>
        [RecordDetails(35, 150)]
        public string OFFL_TRANSACTION_DTL { get; set; }

        [RecordDetails(36, 100)]
        public string OFFL_PROVIDER_HELPDESKNBR { get; set; }

        [RecordDetails(37, 100)]
        public string OFFL_PROVIDER_EMAIL { get; set; }

        [RecordDetails(38, 100)]
        public string OFFL_SERVICEPROVIDERID { get; set; }

        [RecordDetails(39, 100)]
        public string OFFL_GENERICDESC_1 { get; set; }

        [RecordDetails(40, 100)]
        public string OFFL_GENERICDESC_2 { get; set; }

        [RecordDetails(41, 100)]
        public string OFFL_GENERICDESC_3 { get; set; }

        /// <summary>
        /// The same five names as OFFL_CHARGE_* at 20 to 24, without the prefix. Both sets are
        /// kept, so one record carries two independent charge groups.
        /// </summary>
        [RecordDetails(42, 14)]
        public string CHARGE_TOTAL { get; set; }

        [RecordDetails(43, 14)]
        public string CHARGE_EXCL_VAT { get; set; }

        [RecordDetails(44, 14)]
        public string CHARGE_VAT { get; set; }

        [RecordDetails(45, 3)]
        public string CHARGE_CURRENCY { get; set; }

        [RecordDetails(46, 14)]
        public string CHARGE_VAT_RATE { get; set; }
    }

    /// <summary>
    /// SipEntity has its own 20-field layout with no shared header. It starts with Entry_No and
    /// Customer_No, mixes naming styles, and keeps only CHARGE_EXCL_VAT from the charge block, at
    /// field 9 with 10 characters against 14 elsewhere.
    /// </summary>
    public class SipEntity : EntityBase
    {
        [RecordDetails(1, 12)]
        public string Entry_No { get; set; }


        [RecordDetails(2, 20)]
        public string Customer_No { get; set; }

        [RecordDetails(3, 30)]
        public string A_PARTY_NUMBER { get; set; }

        [RecordDetails(4, 30)]
        public string B_PARTY_NUMBER { get; set; }

        [RecordDetails(5, 8)]
        public string CALL_DATE { get; set; }

        [RecordDetails(6, 6)]
        public string CALL_TIME { get; set; }

        /// <summary>
        /// Six characters here, against 10 for CALL_DURATION_SEC in the other layouts.
        /// </summary>
        [RecordDetails(7, 6)]
        public string Charged_Duration { get; set; }

        [RecordDetails(8, 10)]
        public string Charged_Volume { get; set; }

        [RecordDetails(9, 10)]
        public string CHARGE_EXCL_VAT { get; set; }

        /// <summary>
        /// Field 10 with length 20 here, against field 2 with length 8 in the other three layouts.
        /// </summary>
        [RecordDetails(10, 20)]
        public string SUB_RECORD_TYPE { get; set; }

        [RecordDetails(11, 20)]
        public string Resource_No { get; set; }

        [RecordDetails(12, 50)]
        public string Resource_Name { get; set; }

        [RecordDetails(13, 50)]
        public string Resource_Group_Name { get; set; }

        /// <summary>
        /// Named without a party prefix and allowed 30 characters, twice the 15 used for
        /// A_PARTY_IMSI in GgsnEntity and MscEntity.
        /// </summary>
        [RecordDetails(14, 30)]
        public string IMSI { get; set; }

        [RecordDetails(15, 2)]
        public string Roaming_Indicator { get; set; }

        [RecordDetails(16, 6)]
        public string Provider_ID { get; set; }

        [RecordDetails(17, 6)]
        public string Premium_VAT { get; set; }

        [RecordDetails(18, 24)]
        public string Organization_number { get; set; }

        [RecordDetails(19, 50)]
        public string Payable_content { get; set; }

        /// <summary>
        /// The last field at index 20, so a field appended to this layout would take index 21.
        /// </summary>
        [RecordDetails(20, 50)]
        public string Seller { get; set; }

    }
}
