/*
 * Small helpers for job and error handling: a whitespace check, unwrapping the exception that
 * Hangfire wraps around a job's failure, a write-only JSON converter that writes an object as its
 * ToString text, and a reflection-based builder of JSON error bodies.
 */
using System.Reflection;
using Hangfire.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Weltetor.Wildcat.Domain.Abstractions.Extensions
{
    public static class StringExtensions
    {
        public static bool IsNullEmptyOrWhiteSpace(this string? value) => string.IsNullOrWhiteSpace(value);
    }

    public static class ExceptionExtensions
    {
        /// <summary>
        /// The inner exception of a Hangfire JobPerformanceException, else the exception itself.
        /// </summary>
        public static Exception GetRelevantException(this Exception ex) =>
            ex is JobPerformanceException hangfireException ? hangfireException.InnerException : ex;
    }
}

namespace Weltetor.Wildcat.Domain.Abstractions.ValueObjects.Printing
{
    /// <summary>
    /// Writes a printable output as its text.
    /// </summary>
    public class OutputBaseConverter : JsonConverter
    {
        public override bool CanRead => false;

        /// <summary>
        /// Claims every type, so it applies to whatever it is attached to. Because CanRead is
        /// false, Json.NET reads such values with its normal logic and never calls ReadJson.
        /// </summary>
        public override bool CanConvert(Type objectType) => true;

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer) =>
            writer.WriteValue(value?.ToString());

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer) =>
            throw new NotSupportedException();
    }
}

namespace Weltetor.Wildcat.Middlewares.Helpers
{
    public static class ExceptionHandlerHelper
    {
        /// <summary>
        /// The JSON error body of an exception: its message and the fields of its own type.
        /// </summary>
        public static string GetResult(Exception exception)
        {
            var body = new JObject { ["Message"] = exception.Message };
            // Properties declared on Exception itself, such as StackTrace, Data and
            // InnerException, are skipped, and so are indexers. A subclass that overrides Message
            // has the subclass as declaring type, so that override replaces the Message entry.
            foreach (var property in exception.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                         .Where(p => p.DeclaringType != typeof(Exception) && p.GetIndexParameters().Length == 0))
            {
                var value = property.GetValue(exception);
                // Values go through Json.NET's defaults, so a RequestException with
                // HttpStatusCode.NotFound gives "ResponseCode":404.
                body[property.Name] = value is null ? JValue.CreateNull() : JToken.FromObject(value);
            }

            return body.ToString(Formatting.None);
        }
    }
}
