/*
 * Returns data items with an optional JSON summary, the count, skip and take values, and the
 * parameters used.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;

namespace RalbeTor.DataSource
{
    [Serializable()]
    public class DataSourceResponse
    {
        public IEnumerable DataItems { get; set; }
        public JToken Summary { get; set; }
        public int Count { get; set; }
        public int Skip { get; set; }
        public int Take { get; set; }
        public DataSourceParameterCollection Parameters { get; set; }

    }
}
