/*
 * Stores a correlation Guid as a Hangfire job parameter and reads it back, using one shared key
 * for every context type so a value set at job creation is visible when the job is activated or
 * performed.
 */
using Hangfire;
using Hangfire.Client;
using Hangfire.Server;

namespace Weltetor.Wildcat.BackgroundWorker.Extensions;

public static class HangfireContextExtensions {
    public static Guid? GetCorrelationId(this PerformContext context) =>
        context.GetJobParameter<Guid?>("XCorrelationId");

    public static Guid? GetCorrelationId(this JobActivatorContext context) =>
        context.GetJobParameter<Guid?>("XCorrelationId");

    public static void SetCorrelationId(this PerformContext context, Guid xCorrelationId) =>
        context.SetJobParameter("XCorrelationId", xCorrelationId);

    /// <summary>
    /// The CreatingContext overload attaches the id while the job is still being created.
    /// </summary>
    public static void SetCorrelationId(this CreatingContext context, Guid xCorrelationId) =>
        context.SetJobParameter("XCorrelationId", xCorrelationId);
}
