/*
 * Round-trips objects through session strings with System.Text.Json; a missing key returns
 * default(T), such as null for classes or 0 for int, instead of throwing.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace SubdomainPlatform.Services.Utilities
{
    /// <summary>
    /// Stores objects in the session as JSON
    /// </summary>
    public static class SessionExtensions
    {
        public static void SetObjectAsJson(this ISession session, string key, object value)
        {
            session.SetString(key, JsonSerializer.Serialize(value));
        }

        public static T? GetObjectFromJson<T>(this ISession session, string key)
        {
            var json = session.GetString(key);
            return json == null ? default : JsonSerializer.Deserialize<T>(json);
        }
    }
}
