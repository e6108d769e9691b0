// Stand-in for JamaaTech.Smpp.Net.Lib: SMPP 3.4 constants, errors and text encoding.
using System.Text;

namespace JamaaTech.Smpp.Net.Lib
{
    public enum TypeOfNumber : byte { Unknown = 0, International = 1, Aphanumeric = 5 }

    public enum NumberingPlanIndicator : byte { ISDN = 1 }

    public enum SmppErrorCode : uint { ESME_RINVCMDID = 0x03, ESME_RINVBNDSTS = 0x04, ESME_RINVDSTADR = 0x0B }

    public class SmppException(SmppErrorCode errorCode) : Exception($"SMPP error {errorCode}")
    {
        public SmppErrorCode ErrorCode { get; } = errorCode;
    }

    public class SmppEncodingService
    {
        // data_coding 3 = ISO-8859-1 (Latin 1), 8 = UCS2
        public byte[] GetBytes(string text, out byte dataCoding)
        {
            dataCoding = (byte)(text.All(c => c < 256) ? 3 : 8);
            return dataCoding == 3 ? Encoding.Latin1.GetBytes(text) : Encoding.BigEndianUnicode.GetBytes(text);
        }

        public string GetString(byte[] bytes, byte dataCoding) =>
            dataCoding == 8 ? Encoding.BigEndianUnicode.GetString(bytes) : Encoding.Latin1.GetString(bytes);
    }
}
