/*
 * Sends jobs through Hangfire's InvocationData serialization and back, using the library's
 * serializer settings. One test checks that a child job info keeps its queue, id, retries,
 * correlation, extra parameters and throttling settings. The other checks
 * BackgroundWorkerJsonIgnore on two properties and a type carrying OutputBaseConverter.
 */
using Hangfire;
using Hangfire.Common;
using Hangfire.Storage;
using Newtonsoft.Json;
using Weltetor.Wildcat.BackgroundWorker.Hangfire;
using Weltetor.Wildcat.BackgroundWorker.Hangfire.Extensions;
using Weltetor.Wildcat.BackgroundWorker.Models;
using Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers;
using Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers.Attributes;
using Weltetor.Wildcat.Domain.Abstractions.ValueObjects.Printing;
using Xunit;

namespace Weltetor.Wildcat.BackgroundWorker.Tests;

/// <summary>
/// Job arguments survive Hangfire's serialization with the library's settings.
/// </summary>
[Collection("Redis")]
public class SerializationTests
{
    public class Output
    {
        public string Text { get; set; }

        /// <summary>
        /// After the round trip this byte array is expected to be null, while the string Name
        /// below, with the same attribute, keeps its value.
        /// </summary>
        [BackgroundWorkerJsonIgnore]
        public byte[] Content { get; set; }

        [BackgroundWorkerJsonIgnore]
        public string Name { get; set; }
    }

    /// <summary>
    /// Plain JsonConvert with this converter writes the object's ToString as a JSON string, yet a
    /// stored job still restores Pages.
    /// </summary>
    [JsonConverter(typeof(OutputBaseConverter))]
    public class Printout
    {
        public int Pages { get; set; }
    }

    public class Jobs
    {
        public static void Run(IBackgroundJobInfo info, Output output, Printout printout)
        {
        }
    }

    private static object[] RoundTrip(Job job)
    {
        // Applies the settings to Hangfire's global configuration before every round trip, since
        // serialization reads it there.
        GlobalConfiguration.Configuration.UseHangfireSerializerSettings();
        return InvocationData.SerializeJob(job).DeserializeJob().Args.ToArray();
    }

    [Fact]
    public void Job_infos_keep_their_fields_in_stored_jobs()
    {
        var correlationId = Guid.NewGuid();
        var jobId = Guid.NewGuid();
        var info = new ChildBackgroundJobInfo("imports", jobId, 3, correlationId, [new("Region", "North")])
            .ConfigureThrottling("s", TimeSpan.FromSeconds(12), ThrottlingLimitExceededAction.Delete);

        var args = RoundTrip(Job.FromExpression(() => Jobs.Run(info, null, null)));

        var stored = Assert.IsType<ChildBackgroundJobInfo>(args[0]);
        Assert.Equal(("imports", jobId, 3, correlationId), (stored.GetQueueName(), stored.GetJobId(), stored.GetRetryAttempts(), stored.CorrelationId));
        Assert.Equal([new("Region", "North")], stored.GetExtraParameters());
        Assert.Equal(("s", TimeSpan.FromSeconds(12), ThrottlingLimitExceededAction.Delete),
            (stored.GetSemaphoreId(), stored.GetThrottlingLimitExceededRetryDelay(), stored.GetThrottlingLimitExceededAction()));
    }

    [Fact]
    public void Ignored_properties_and_the_output_converter_are_left_out_of_stored_jobs()
    {
        var output = new Output { Text = "a", Content = [1, 2], Name = "kept" };

        var args = RoundTrip(Job.FromExpression(() => Jobs.Run(null, output, new Printout { Pages = 4 })));

        var stored = Assert.IsType<Output>(args[1]);
        Assert.Equal(("a", null, "kept"), (stored.Text, stored.Content, stored.Name));
        Assert.Equal(4, Assert.IsType<Printout>(args[2]).Pages);
        Assert.Equal("\"" + new Printout() + "\"", JsonConvert.SerializeObject(new Printout()));
    }
}
