/*
 * Serves as Hangfire's job factory, state changer and performer in one object. Creation and state
 * changes go straight to Hangfire's own BackgroundJobFactory and BackgroundJobStateChanger.
 * Perform sends each job to one of two runners, chosen by whether the job's stored parameters
 * contain a ClientId key.
 */
using System.Collections.Generic;
using Hangfire;
using Hangfire.Annotations;
using Hangfire.Client;
using Hangfire.Common;
using Hangfire.Server;
using Hangfire.States;
using Newtonsoft.Json;

namespace Weltetor.Wildcat.BackgroundWorker.Hangfire.JobRunners;

public class HangfireJobRunners<
    TBaseResponse, TBadRequestResponse, TRequestErrorResponse, TLockedResponse, TNotFoundResponse> : IBackgroundJobFactory, IBackgroundJobStateChanger, IBackgroundJobPerformer
    where TBaseResponse : class 
    where TBadRequestResponse : TBaseResponse 
    where TRequestErrorResponse : TBaseResponse 
    where TLockedResponse : TBaseResponse
    where TNotFoundResponse : TBaseResponse
{
    private readonly HangfireBackgroundJobRunner _backgroundJobRunner;
    private readonly HangfireApiBackgroundJobRunner<
        TBaseResponse, TBadRequestResponse, TRequestErrorResponse, TLockedResponse, TNotFoundResponse> _apiBackgroundJobRunner;
    private readonly BackgroundJobFactory _innerJobFactory;
    private readonly BackgroundJobStateChanger _innerStateChanger;
    
    public HangfireJobRunners(
        [NotNull]IJobFilterProvider filterProvider,
        HangfireBackgroundJobRunner backgroundJobRunner,
        HangfireApiBackgroundJobRunner<
            TBaseResponse, TBadRequestResponse, TRequestErrorResponse, TLockedResponse, TNotFoundResponse> apiBackgroundJobRunner)
    {
        // Both inner objects take the same filter provider, so client and state filters run as
        // they would without this wrapper.
        _innerJobFactory = new BackgroundJobFactory(filterProvider);
        _innerStateChanger = new BackgroundJobStateChanger(filterProvider);
        _backgroundJobRunner = backgroundJobRunner;
        _apiBackgroundJobRunner = apiBackgroundJobRunner;
    }

    public IStateMachine StateMachine => _innerJobFactory.StateMachine;
    public BackgroundJob Create(CreateContext context) => _innerJobFactory.Create(context);
    
    public IState ChangeState(StateChangeContext context) => _innerStateChanger.ChangeState(context);

    /// <summary>
    /// Jobs with ClientId go to the API runner, which can return typed error responses; all others
    /// go to the plain runner.
    /// </summary>
    public object Perform(PerformContext context)
    {
        return IsApiJob(context.BackgroundJob.ParametersSnapshot)
            ? _apiBackgroundJobRunner.Perform(context) 
            : _backgroundJobRunner.Perform(context);
    }

    /// <summary>
    /// Only the key's presence counts; a ClientId stored as null still routes here, and the API
    /// runner then skips status updates.
    /// </summary>
    private bool IsApiJob(IReadOnlyDictionary<string, string> jobParams) 
        => jobParams.ContainsKey("ClientId");
}
