/*
 * Adjusts Newtonsoft.Json contracts for job serialization by skipping properties marked
 * BackgroundWorkerJsonIgnore and dropping OutputBaseConverter where a type declares it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers.Attributes;
using Weltetor.Wildcat.Domain.Abstractions.ValueObjects.Printing;
using System;
using System.Linq;
using System.Reflection;

namespace Weltetor.Wildcat.BackgroundWorker.Hangfire.Resolvers
{
    public class HangfireContractResolver : DefaultContractResolver
    {
        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var property = base.CreateProperty(member, memberSerialization);
            // String properties are still written even when they carry the attribute; only
            // readable non-string ones are suppressed.
            if (property.PropertyType != typeof(string) &&
                property.Readable &&
                member.GetCustomAttributes(typeof(BackgroundWorkerJsonIgnoreAttribute)).Any())
            {
                property.ShouldSerialize = _ => false;
            }

            return property;
        }

        protected override JsonConverter ResolveContractConverter(Type objectType)
        {
            var converter = base.ResolveContractConverter(objectType);
            // An exact type match is required, so converters derived from OutputBaseConverter stay
            // in place, as do all other converters.
            if (converter is not null && converter.GetType() == typeof(OutputBaseConverter))
            {
                converter = null;
            }

            return converter;
        }
    }
}
