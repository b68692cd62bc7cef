using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace RalbeTor.DataSource
{
    /// <summary>
    /// A node of the filter tree: with child Filters it joins them by Logic ("and"/"or"),
    /// otherwise it compares Field with Value by Operator.
    /// </summary>
    public class DataFilter
    {
        public DataFilter()
        {
            Filters = new List<DataFilter>();
        }

        public string Logic { get; set; }
        public string Field { get; set; }
        public string Operator { get; set; }
        public string Format { get; set; }
        public JToken Value { get; set; }
        public List<DataFilter> Filters { get; set; }

        /// <summary>
        /// The value as plain text; null for no value or a JSON null.
        /// </summary>
        public string ValueString
        {
            get
            {
                if (Value == null || Value.Type == JTokenType.Null)
                {
                    return null;
                }
                return Value.ToObject<string>();
            }
        }
    }
}
