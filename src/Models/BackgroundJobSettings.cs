/*
 * Holds retention settings for background jobs: global delete ages, plus per-type overrides that
 * can also set log levels and, per exception short name, a log level, delete age or state to move
 * to.
 */
using System;
using System.Collections.Generic;
using Weltetor.Wildcat.Domain.Abstractions.Extensions;
using Serilog.Events;
using Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers;

namespace Weltetor.Wildcat.BackgroundWorker.Models;

public class BackgroundJobSettings
{
    public TimeSpan? DeleteOlderThan { get; set; }

    public TimeSpan? DeleteSuccessfulOlderThan { get; set; }

    public List<Override> Overrides { get; set; }

    /// <summary>
    /// Only DeleteOlderThan is required here; DeleteSuccessfulOlderThan and Overrides may stay
    /// unset.
    /// </summary>
    public bool IsValid() =>
        DeleteOlderThan.HasValue;

    public class Override
    {
        public string TypeName { get; set; }

        public TimeSpan? DeleteOlderThan { get; set; }

        public TimeSpan? DeleteSuccessfulOlderThan { get; set; }

        public Dictionary<string, LogEventLevel> LogLevels { get; set; }

        /// <summary>
        /// Keyed by the short name of the exception type.
        /// </summary>
        public Dictionary<string, ExceptionOverride> Exceptions { get; set; } = new();

        /// <summary>
        /// An override is valid only with a TypeName and its own DeleteOlderThan; this check does
        /// not fall back on the outer DeleteOlderThan.
        /// </summary>
        public bool IsValid()
        {
            if (TypeName.IsNullEmptyOrWhiteSpace())
            {
                return false;
            }

            return DeleteOlderThan.HasValue;
        }
    }

    /// <summary>
    /// Every member is nullable, so each one can be left unset.
    /// </summary>
    public class ExceptionOverride
    {
        public LogEventLevel? LogLevel { get; set; }

        public TimeSpan? DeleteOlderThan { get; set; }

        public BackgroundJobState? TransitionState { get; set; }
    }
}
