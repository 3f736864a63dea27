/*
 * Turns exceptions from background jobs and integration event handlers into one log entry each, at
 * a level chosen by exception type and by per-type overrides in BackgroundJobSettings. Both
 * handlers unwrap Hangfire's JobPerformanceException first, then choose between Error and Warning,
 * but they apply the override and the Warning rule in opposite order. Nothing is rethrown, so
 * callers decide what happens to the failure after logging.
 */
using Weltetor.Wildcat.Domain.Abstractions.Exceptions;
using Weltetor.Wildcat.BackgroundWorker.Models;
using System;
using System.Linq;
using Serilog;
using Hangfire.Server;
using Serilog.Events;
using Weltetor.Wildcat.Domain.Abstractions.Events.IntegrationEvents;
using System.Threading.Tasks;

namespace Weltetor.Wildcat.BackgroundWorker
{
    public abstract class BackgroundJobRunnerBase
    {
        private readonly ILogger _logger;
        private readonly BackgroundJobSettings _backgroundJobSettings;

        /// <summary>
        /// Base class for background job runner services, containing common error handling functionality from the job settings
        /// </summary>
        /// <param name="logger">The logger</param>
        /// <param name="backgroundJobSettings">Background job settings with possible exception overrides</param>
        protected BackgroundJobRunnerBase(
            ILogger logger,
            BackgroundJobSettings backgroundJobSettings)
        {
            _logger = logger;
            _backgroundJobSettings = backgroundJobSettings;
        }

        /// <summary>
        /// Each early branch logs one Warning and returns, so the first matching type wins and
        /// skips the override lookup. TaskCanceledException is itself an
        /// OperationCanceledException, so the first pattern covers both kinds of cancellation.
        /// </summary>
        protected void HandleError(string jobName, Exception ex)
        {
            // A job's exception arrives wrapped in JobPerformanceException; these checks test the
            // job's own exception.
            ex = GetRelevantException(ex);
            if (ex is TaskCanceledException or OperationCanceledException)
            {
                _logger.Warning(ex, "{HangfireJob} was cancelled", jobName);
                return;
            }

            if (ex is LockedException lockedException)
            {
                _logger.Warning(ex, "{HangfireJob} got locked exception: {@LockedException}", jobName, new
                {
                    lockedException.ObjectId,
                    lockedException.ObjectType,
                    lockedException.Timeout
                });

                return;
            }

            if (ex is BadRequestException badRequestException)
            {
                _logger.Warning(ex, "{HangfireJob} got bad request exception: {@BadRequestException}", jobName, new
                {
                    badRequestException.ErrorCode,
                    badRequestException.AdditionalData
                });

                return;
            }

            // Logs the ResponseCode and the exception's Data dictionary rather than a shaped
            // object.
            if (ex is RequestException requestException)
            {
                _logger.Warning(ex, "{HangfireJob} got request ({ResponseCode}) exception: {@RequestException}",
                    jobName,
                    requestException.ResponseCode,
                    requestException.Data);

                return;
            }

            if (ex is PrintException)
            {
                _logger.Warning(ex, "{HangfireJob} got print exception", jobName);

                return;
            }

            // ex was unwrapped at the top; unwrapping again changes it only when the job's own
            // exception is itself a JobPerformanceException.
            var relevantException = GetRelevantException(ex);
            var exceptionType = GetExceptionType(ex);
            var logLevel = LogEventLevel.Error;
            var jobOverride = _backgroundJobSettings?.Overrides?.FirstOrDefault(i => i.TypeName == jobName);

            if (jobOverride is not null)
            {
                // The override entry is matched on exact job name, and within it on the
                // exception's short type name. For example, the generic form is looked up as
                // "NotFoundException`1". A null settings object or a null override list leaves the
                // level at Error.
                if (jobOverride.Exceptions.TryGetValue(exceptionType.Name, out var exceptionOverride))
                {
                    if (exceptionOverride.LogLevel is not null)
                        logLevel = exceptionOverride.LogLevel.Value;
                }
            }

            // This rule runs after the override, so these types end at Warning whatever level an
            // override named. Locked, cancelled, bad-request and print exceptions reach this line
            // only when doubly wrapped, so here it mainly covers IntegrationRetryException and
            // both forms of NotFoundException.
            if (relevantException is LockedException or OperationCanceledException or BadRequestException or IntegrationRetryException or NotFoundException or PrintException || (exceptionType.IsGenericType && exceptionType.GetGenericTypeDefinition() == typeof(NotFoundException<>)))
                logLevel = LogEventLevel.Warning;

            // CustomException and any subclass get the "Error while processing" text. Every other
            // exception is called unexpected, whatever level was chosen.
            _logger.Write(logLevel, relevantException, relevantException is CustomException
                ? "Error while processing {HangfireJob}."
                : "Unexpected error while processing {HangfireJob}.",
                jobName);
        }

        /// <summary>
        /// Unlike HandleError, there are no early returns: every exception goes through the same
        /// level rules. The override is looked up by the event's runtime class name.
        /// </summary>
        protected void HandleIntegrationEventException(IIntegrationEvent integrationEvent, Exception ex)
        {
            var relevantException = GetRelevantException(ex);
            var exceptionType = GetExceptionType(ex);
            var logLevel = LogEventLevel.Error;

            if (relevantException is LockedException or OperationCanceledException or BadRequestException or IntegrationRetryException or NotFoundException or PrintException || (exceptionType.IsGenericType && exceptionType.GetGenericTypeDefinition() == typeof(NotFoundException<>)))
                logLevel = LogEventLevel.Warning;

            var jobName = integrationEvent.GetType().Name;
            var jobOverride = _backgroundJobSettings?.Overrides?.FirstOrDefault(i => i.TypeName == jobName);

            // Here the override runs after the Warning rule and has the last word. For example, an
            // override of Information for NotFoundException on an event type turns the Warning
            // into Information, while the same override in HandleError would be replaced by
            // Warning.
            if (jobOverride is not null)
            {
                if (jobOverride.Exceptions.TryGetValue(exceptionType.Name, out var exceptionOverride))
                {
                    if (exceptionOverride.LogLevel is not null)
                        logLevel = exceptionOverride.LogLevel.Value;
                }
            }

            _logger.Write(logLevel, relevantException, relevantException is CustomException
                ? "Error while processing integration event with type {Type} threw an exception."
                : "Unexpected error while processing integration event with type {Type} threw an exception.",
                integrationEvent.GetType().Name);
        }

        /// <summary>
        /// Some exceptions are wrapped in another exception, this method returns the inner exception if it is a Hangfire JobPerformanceException
        /// </summary>
        private Exception GetRelevantException(Exception ex)
        {
            // Unwraps only one level; any other wrapper, such as AggregateException, is returned
            // unchanged.
            if (ex is JobPerformanceException hangfireException)
            {
                return hangfireException.InnerException;
            }

            return ex;
        }

        /// <summary>
        /// Some exceptions are wrapped in another exception, this method returns the inner exception type if it is a Hangfire JobPerformanceException
        /// </summary>
        private Type GetExceptionType(Exception ex)
        {
            return GetRelevantException(ex).GetType();
        }
    }
}
