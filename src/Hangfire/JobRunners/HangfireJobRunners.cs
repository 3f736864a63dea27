/*
 * Acts as the single Hangfire factory, state changer and performer for the application. For each
 * job it picks the API runner or the plain runner and wraps the run in metrics. A gauge counts
 * jobs in flight by job name, and counters record successes and failures, each under the chosen
 * runner's metric names. Creation and state changes go to Hangfire's default implementations,
 * which use the shared filter provider.
 */
using Weltetor.Wildcat.Domain.Abstractions;
using Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers;
using Weltetor.Wildcat.Domain.Abstractions.Metrics.Counters;
using Weltetor.Wildcat.Domain.Abstractions.Metrics.Gauges;
using Hangfire;
using Hangfire.Annotations;
using Hangfire.Client;
using Hangfire.Common;
using Hangfire.Server;
using Hangfire.States;
using HangfireContextExtensions = Weltetor.Wildcat.BackgroundWorker.Hangfire.Extensions.HangfireContextExtensions;

namespace Weltetor.Wildcat.BackgroundWorker.Hangfire.JobRunners;

public class HangfireJobRunners<
        TBaseResponse,
        TBadRequestResponse,
        TRequestErrorResponse,
        TLockedResponse,
        TNotFoundResponse,
        TGenericNotFoundResponse>
    : IBackgroundJobFactory, IBackgroundJobStateChanger, IBackgroundJobPerformer
    where TBaseResponse : class
    where TBadRequestResponse : TBaseResponse
    where TRequestErrorResponse : TBaseResponse
    where TLockedResponse : TBaseResponse
    where TNotFoundResponse : TBaseResponse
    where TGenericNotFoundResponse : TBaseResponse
{
    private readonly HangfireBackgroundJobRunner _backgroundJobRunner;
    private readonly HangfireApiBackgroundJobRunner<TBaseResponse, TBadRequestResponse, TRequestErrorResponse, TLockedResponse, TNotFoundResponse, TGenericNotFoundResponse> _apiBackgroundJobRunner;
    private readonly BackgroundJobFactory _innerJobFactory;
    private readonly BackgroundJobStateChanger _innerStateChanger;

    public HangfireJobRunners([NotNull] IJobFilterProvider filterProvider,
        HangfireBackgroundJobRunner backgroundJobRunner,
        HangfireApiBackgroundJobRunner<TBaseResponse, TBadRequestResponse, TRequestErrorResponse,
            TLockedResponse, TNotFoundResponse, TGenericNotFoundResponse> apiBackgroundJobRunner)
    {
        _innerJobFactory = new BackgroundJobFactory(filterProvider);
        _innerStateChanger = new BackgroundJobStateChanger(filterProvider);
        _backgroundJobRunner = backgroundJobRunner;
        _apiBackgroundJobRunner = apiBackgroundJobRunner;
    }

    public IStateMachine StateMachine => _innerJobFactory.StateMachine;

    public BackgroundJob Create(CreateContext context)
        => _innerJobFactory.Create(context);

    public IState ChangeState(StateChangeContext context)
        => _innerStateChanger.ChangeState(context);

    public object Perform(PerformContext context)
    {
        // The choice is made per run, and the API runner wins whenever any argument implements
        // IApiBackgroundJobInfo.
        HangfireJobRunnerBase hangfireRunner = IsApiJob(context) ? _apiBackgroundJobRunner : _backgroundJobRunner;
        var gauge = hangfireRunner.GetJobGauge();
        var successCounter = hangfireRunner.GetJobSuccessCounter();
        var failureCounter = hangfireRunner.GetJobFailureCounter();
        // The job name becomes the metric label, with the same fallback the runners use for
        // logging.
        var hangfireJobName = string.IsNullOrEmpty(HangfireContextExtensions.GetTypeName(context)) ? context.BackgroundJob.Job.Type.Name : HangfireContextExtensions.GetTypeName(context);
        try
        {
            if (gauge is not null)
            {
                // The gauge goes up before the run and back down in the finally block, so it
                // returns to its earlier value whether the job succeeds or throws.
                gauge.Increase(1, hangfireJobName);
            }
            var result = hangfireRunner.Perform(context);
            if (successCounter is not null)
            {
                // An API job whose CustomException was turned into a response returns normally, so
                // it counts as a success here.
                successCounter.Increase(1, hangfireJobName);
            }
            return result;
        }
        catch (Exception)
        {
            if (failureCounter is not null)
            {
                failureCounter.Increase(1, hangfireJobName);
            }
            // The rethrow keeps the original stack trace, so Hangfire's retry handling sees the
            // same exception the runner threw.
            throw;
        }
        finally
        {
            if (gauge is not null)
            {
                gauge.Decrease(1, hangfireJobName);
            }
        }
    }

    private bool IsApiJob(PerformContext context)
        => context.BackgroundJob.Job.Args.Any(a => a is IApiBackgroundJobInfo);
}
