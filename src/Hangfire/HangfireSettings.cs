/*
 * Shared Json.NET settings for Hangfire: every object carries its .NET type name so that values
 * typed as interfaces deserialize to concrete types. Nulls are written and dates are normalized to
 * UTC.
 */
using Weltetor.Wildcat.BackgroundWorker.Hangfire.Resolvers;
using Newtonsoft.Json;

namespace Weltetor.Wildcat.BackgroundWorker.Hangfire
{
    public static class HangfireSettings
    {
        public static JsonSerializerSettings HangfireSerializerSettings = new JsonSerializerSettings()
        {
            TypeNameHandling = TypeNameHandling.All,
            NullValueHandling = NullValueHandling.Include,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
            ContractResolver = new HangfireContractResolver()
        };
    }
}
