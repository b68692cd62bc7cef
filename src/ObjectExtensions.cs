using System;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace RalbeTor.Core.Extensions
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// Converts a database value, a string or a JValue to T. Null, a JSON null and DBNull give
        /// default(T).
        /// </summary>
        public static T As<T>(this object value)
        {
            if (value is JValue jValue)
            {
                value = jValue.Value;
            }
            if (value == null || value is DBNull)
            {
                return default;
            }
            if (value is T typed)
            {
                return typed;
            }
            if (typeof(T) == typeof(string))
            {
                return (T)(object)value.ToString();
            }
            return (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A JToken stays as it is, null becomes a JSON null, any other value is wrapped.
        /// </summary>
        public static JToken AsJToken(this object value)
        {
            if (value == null)
            {
                return JValue.CreateNull();
            }
            return value as JToken ?? JToken.FromObject(value);
        }
    }
}
