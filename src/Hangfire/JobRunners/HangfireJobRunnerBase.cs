/*
 * Serves as the shared base for the two job runners. It lets each runner act as Hangfire's job
 * factory, state changer and performer, with creation and state changes handed to Hangfire's
 * defaults. Execution and the metric getters are left to the subclasses, and HangfireJobRunners
 * uses them when dispatching.
 */
using Weltetor.Wildcat.Domain.Abstractions;
using Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers;
using Weltetor.Wildcat.Domain.Abstractions.Metrics.Counters;
using Weltetor.Wildcat.Domain.Abstractions.Metrics.Gauges;
using Weltetor.Wildcat.BackgroundWorker.Models;
using Hangfire;
using Hangfire.Annotations;
using Hangfire.Client;
using Hangfire.Common;
using Hangfire.Server;
using Hangfire.States;
using ILogger = Serilog.ILogger;
using HangfireContextExtensions = Weltetor.Wildcat.BackgroundWorker.Hangfire.Extensions.HangfireContextExtensions;

namespace Weltetor.Wildcat.BackgroundWorker.Hangfire.JobRunners;

public abstract class HangfireJobRunnerBase : BackgroundJobRunnerBase
    , IBackgroundJobFactory
    , IBackgroundJobStateChanger
    , IBackgroundJobPerformer
{
    private readonly IBackgroundJobFactory _innerJobFactory;
    private readonly IBackgroundJobStateChanger _innerStateChanger;

    public abstract object Perform(PerformContext context);

    public abstract IGauge GetJobGauge();

    public abstract ICounter GetJobSuccessCounter();

    public abstract ICounter GetJobFailureCounter();

    protected HangfireJobRunnerBase(ILogger logger, [NotNull] IJobFilterProvider filterProvider, BackgroundJobSettings backgroundJobSettings) : base(logger, backgroundJobSettings)
    {
        // The factory and state changer are built with the same filter provider as the performer,
        // so the same filters apply at creation, at state changes and during execution.
        _innerJobFactory = new BackgroundJobFactory(filterProvider);
        _innerStateChanger = new BackgroundJobStateChanger(filterProvider);
    }
    public BackgroundJob Create(CreateContext context)
        => _innerJobFactory.Create(context);

    public IStateMachine StateMachine => _innerJobFactory.StateMachine;

    public IState ChangeState(StateChangeContext context)
        => _innerStateChanger.ChangeState(context);
}
