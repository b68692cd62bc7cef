/*
 * Serializable request payload that names a data source and carries its JSON parameters.
 */
using Newtonsoft.Json.Linq;
using System;

namespace RalbeTor.DataSource
{
    [Serializable]
    public class ChartDataSourceRequest
    {
        public string DataSourceName { get; set; }
        public JObject Parameters { get; set; }
    }
}
