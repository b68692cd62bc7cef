/*
 * Stores named request parameters as JSON tokens and lets callers read them raw, converted to a
 * type, or as plain objects. The constructor copies each property of the given JObject through
 * Set, so each name appears once and a later value replaces an earlier one. A null JObject gives
 * an empty collection. Reading a missing name yields null or the type's default rather than
 * throwing.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace RalbeTor.DataSource
{
    [Serializable()]
    public class DataSourceParameterCollection
    {
        Dictionary<string, JToken> _Parameters;
        public Dictionary<string, object> GetParameters()
        {
            var parameters = new Dictionary<string, object>();
            foreach (var prop in _Parameters)
            {
                // Json.NET converts each token to a plain object; a null reference stays null
                // instead of being converted.
                parameters.Add(prop.Key, prop.Value == null ? null : prop.Value.ToObject(typeof(object)));
            }
            return parameters;
        }

        public DataSourceRequest Request { get; internal set; }
        public DataRequest DataRequest { get; internal set; }
        public bool IsFilterRequest { get; internal set; }
        public DataSourceParameterCollection(JObject parameters)
        {
            _Parameters = new Dictionary<string, JToken>();
            if (parameters != null)
            {
                foreach (var property in parameters.Properties())
                {
                    Set(property.Name, property.Value);
                }
            }
        }
        /// <summary>
        /// Adds the name or overwrites its value, so a repeated name keeps its last value.
        /// </summary>
        void Set(string parameterName, JToken value)
        {
            if (!_Parameters.ContainsKey(parameterName))
            {
                _Parameters.Add(parameterName, value);
            }
            else
            {
                _Parameters[parameterName] = value;
            }
        }
        public JToken this[string parameterName]
        {
            get
            {
                if (!_Parameters.ContainsKey(parameterName))
                {
                    return null;
                }
                else
                {
                    return this._Parameters[parameterName];
                }
            }

            set
            {
                Set(parameterName, value);
            }
        }
        /// <summary>
        /// Returns default(T), such as 0 for int, when the name is absent or maps to a null
        /// reference; otherwise Json.NET converts the token, which can throw if it does not fit T.
        /// </summary>
        public T Get<T>(string parameterName)
        {
            var value = this[parameterName];
            if (value == null)
            {
                return default;
            }
            else
            {
                return value.ToObject<T>();
            }
        }
        public bool Contains(string parameterName)
        {
            return this._Parameters.ContainsKey(parameterName);
        }
    }
}
