/*
 * Calls the provisioning service's LTE, MEX, IMSILink and MobileService operations and checks each
 * answer's status code and per-service reasons. Joining the "worker" collection makes xUnit build
 * the shared WorkerFixture before any of these tests run.
 */
using Lantelin.Cloud.Lib.Job.T2Prov;
using Lantelin.Cloud.Lib.Job.T2Prov.Services;
using static Lantelin.Cloud.Lib.Job.T2Prov.T2ProvService;
using static Lantelin.Cloud.Tests.DataProcessTests;

namespace Lantelin.Cloud.Tests
{
    [Collection("worker")]
    public class T2ProvTests
    {
        [Fact]
        public void ActivationWithTemplateThenCancellation()
        {
            var service = new T2ProvService(Msisdn(), "240071234567890", null);

            var activated = service.LTE(ServiceTypes.Activate, LTEService.TemplateType.BlockedTo64K);
            Assert.Equal("SUCCESS", activated.StatusCode);
            // Assert.Single also requires exactly one status entry.
            Assert.Equal("LTE", Assert.Single(activated.ServiceInstanceOrderStatus).ServiceSpecificationName);

            Assert.Equal("SUCCESS", service.LTE(ServiceTypes.Cancel).StatusCode);

            // A second cancel must be refused with a "not active" reason, so the first cancel's
            // effect must persist between calls.
            var again = service.LTE(ServiceTypes.Cancel);
            Assert.Equal("FAILED", again.StatusCode);
            Assert.Contains("not active", again.ServiceInstanceOrderStatus[0].StatusReason);
        }

        [Fact]
        public void JoinedOrderAnswersEachService()
        {
            // One MEX order must return two status entries.
            var status = new T2ProvService(Msisdn(), null, "8946070000000000001").MEX(ServiceTypes.Activate);

            Assert.Equal("SUCCESS", status.StatusCode);
            Assert.Equal(2, status.ServiceInstanceOrderStatus.Count);
        }

        [Fact]
        public void RefusalsFromTheCodeAndFromTheEndpoint()
        {
            // Without SlaveICCID the call fails with this exact reason; adding SlaveICCID must
            // turn it into SUCCESS.
            var own = new T2ProvService(Msisdn(), "240071234567890", null).IMSILink(ServiceTypes.Activate);
            Assert.Equal("FAILED", own.StatusCode);
            Assert.Equal("Missing IMSI or SLAVEIMSI", own.ServiceInstanceOrderStatus[0].StatusReason);
            Assert.Equal("SUCCESS", new T2ProvService(Msisdn(), "240071234567890", null).IMSILink(ServiceTypes.Activate, SlaveICCID: "8946070000000000002").StatusCode);

            // With both identifiers null, a FAILED status comes back rather than an exception.
            var remote = new T2ProvService(Msisdn(), null, null).MobileService(ServiceTypes.Activate);
            Assert.Equal("FAILED", remote.StatusCode);
            Assert.Equal("Missing IMSI or ICCID", remote.ServiceInstanceOrderStatus[0].StatusReason);
        }
    }
}
