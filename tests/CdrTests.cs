using Lantelin.Cloud.Lib.Job.CDR;
using Lantelin.Cloud.Lib.Job.CDR.EntityClass;

namespace Lantelin.Cloud.Tests
{
    public class CdrTests
    {
        public static string GgsnLine(string callId, string imsi = "240071234567890", string msisdn = "46701234567") => string.Join('|',
            "GGSN", "GPRS", "ERIC", "GGSN01", "R8", "1001", callId, "F", "0", imsi, imsi, msisdn, "3520990000000", "240", "07",
            "240", "07", "0001", "1234", "0000", "5678", "T2SE", "T2", DateTime.Now.ToString("yyyyMMdd"), DateTime.Now.ToString("HHmmss"),
            "2048000", "1024000", "3072000", "600", "10.0.0.1", "GGSN-A", "SGSN-B", "internet", "0800",
            $"{DateTime.Now:yyyyMMddHHmmss};42;1024000;2048000;600;7", "12.50", "10.00", "2.50", "SEK", "25");

        [Fact]
        public void GgsnLineWithServiceContainer()
        {
            var ggsn = GgsnLine("777").ConvertToEntity<GgsnEntity>();

            Assert.Equal("GGSN", ggsn.RECORD_TYPE);
            Assert.Equal("777", ggsn.CDR_CALL_ID);
            Assert.Equal("3072000", ggsn.CALL_TOTAL_VOLUME);
            Assert.Equal("42", ggsn.GPRS_SERVICE_CONTAINER.PACKAGE_CLASSIFICATION_ID);
            Assert.Equal("2048000", ggsn.GPRS_SERVICE_CONTAINER.PACKAGE_VOLUME_DOWNLINK);
            Assert.Equal("7", ggsn.GPRS_SERVICE_CONTAINER.PACKAGE_SERVICE_ID);
            Assert.Equal("25", ggsn.CHARGE_VAT_RATE);
        }
    }
}
