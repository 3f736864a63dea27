/*
 * Registers the project's shared serializer settings on Hangfire's global configuration and
 * returns it for chaining; a null configuration throws ArgumentNullException.
 */
using System;
using Hangfire;
using Hangfire.Annotations;

namespace Weltetor.Wildcat.BackgroundWorker.Hangfire.Extensions;

public static class HangfireSettingsExtensions
{
    public static IGlobalConfiguration UseHangfireSerializerSettings([NotNull] this IGlobalConfiguration configuration)
    {
        if (configuration == null) throw new ArgumentNullException(nameof(configuration));

        configuration.UseSerializerSettings(HangfireSettings.HangfireSerializerSettings);

        return configuration;
    }
}
