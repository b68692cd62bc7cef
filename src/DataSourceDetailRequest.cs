/*
 * Input to DataSourceManager.GetByKey; a blank KeyField sends Key straight to the controller,
 * otherwise Key becomes an eq filter on KeyField.
 */
using System;
using Newtonsoft.Json.Linq;

namespace RalbeTor.DataSource
{
    [Serializable]
    public class DataSourceDetailRequest
    {
        public string DataSourceName { get; set; }
        public object Key { get; set; }
        public string KeyField { get; set; }
        public JObject Parameters { get; set; }
    }
}
