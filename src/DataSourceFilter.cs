/*
 * Client-side filter whose Value may be one JSON token or a JSON array; the two internal helpers
 * let request builders treat both shapes as a list of values.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace RalbeTor.DataSource
{
    [Serializable]
    public class DataSourceFilter
    {
        public string Format { get; set; }
        public string Field { get; set; }
        public string Operator { get; set; }
        public JToken Value { get; set; }

        internal bool IsEnumerable()
        {
            if (Value is JArray)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Copies an array's elements into a new list; any other Value, null included, comes back
        /// as a one-element array, so callers always get at least one entry.
        /// </summary>
        internal IEnumerable<JToken> GetValues()
        {
            if (IsEnumerable())
            {
                List<JToken> jTokens = new List<JToken>();
                foreach (var item in Value as JArray)
                {
                    jTokens.Add(item);
                }

                return jTokens;

            }
            else
            {
                return new JToken[] { Value };
            }
        }
    }
}
