/*
 * Checks through the worker host's Hangfire storage that a server serves the expected queues and
 * that exactly six named recurring jobs exist.
 */
using Hangfire;
using Hangfire.Storage;
using Microsoft.Extensions.DependencyInjection;

namespace Lantelin.Cloud.Tests
{
    [Collection("worker")]
    public class WorkerTests(WorkerFixture fixture)
    {
        [Fact]
        public void ServerListensOnTheQueuesWithTheRecurringJobs()
        {
            var storage = fixture.Host.Services.GetRequiredService<JobStorage>();
            // Queue names are sorted before comparison, so registration order is irrelevant.
            Assert.Contains(storage.GetMonitoringApi().Servers(), s => s.Queues.Order().SequenceEqual(["billing", "dataprocess", "default"]));

            using var connection = storage.GetConnection();
            var recurring = connection.GetRecurringJobs().Select(j => $"{j.Job.Type.Name}.{j.Job.Method.Name}").ToList();
            // Ordinal order puts '.' before 'R' and 'P' before 'c', so "RePrice.RePriced" comes
            // before "RePriceRavenDb.RePriced", which comes before "RecordClean.Clean".
            Assert.Equal(["DataUsage.CalculateUsage", "Function.ReProcess", "MatchAnr.ReMatch", "RePrice.RePriced", "RePriceRavenDb.RePriced", "RecordClean.Clean"], recurring.Order(StringComparer.Ordinal));
        }
    }
}
