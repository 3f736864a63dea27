/*
 * Translates this domain's enums into their Hangfire counterparts: retry-exhaustion actions,
 * target job states and throttling actions. Each mapping is a switch whose unmapped values throw
 * ArgumentOutOfRangeException, so any new enum member needs its own arm here.
 */
using System;
using Weltetor.Wildcat.Domain.Abstractions.Exceptions;
using Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers;
using Hangfire;
using Hangfire.States;
using Hangfire.Throttling;

namespace Weltetor.Wildcat.BackgroundWorker.Hangfire.Extensions;

public static class HangfireEnumExtensions
{
    public static AttemptsExceededAction ToAttemptsExceededAction(this RetryAttemptsExceededAction action)
    {
        return action switch
        {
            RetryAttemptsExceededAction.Delete => AttemptsExceededAction.Delete,
            RetryAttemptsExceededAction.Fail => AttemptsExceededAction.Fail,
            _ => throw new ArgumentOutOfRangeException(nameof(action), action, null)
        };
    }

    /// <summary>
    /// Failed keeps the exception in a FailedState; Expired becomes a DeletedState whose
    /// ExceptionInfo records the exception's short type name and message, with the full exception
    /// info nested inside, and SetJobExpiration later reads that type name.
    /// </summary>
    public static IState ToHangfireState(this BackgroundJobState state, Exception ex)
    {
        return state switch
        {
            BackgroundJobState.Failed => new FailedState(ex),
            BackgroundJobState.Expired =>
                new DeletedState(new ExceptionInfo(ex.GetType().Name, ex.Message, new ExceptionInfo(ex))),
            _ => throw new ArgumentOutOfRangeException(nameof(state), state, null)
        };
    }

    public static ThrottlingAction ToThrottlingAction(this ThrottlingLimitExceededAction action)
    {
        return action switch
        {
            ThrottlingLimitExceededAction.RequeueToTheBackOfQueue => ThrottlingAction.RetryJob,
            ThrottlingLimitExceededAction.Delete => ThrottlingAction.Delete,
            ThrottlingLimitExceededAction.Fail => ThrottlingAction.Fail,
            _ => throw new ArgumentOutOfRangeException(nameof(action), action, null)
        };
    }
}
