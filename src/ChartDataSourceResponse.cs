/*
 * Wraps chart data as a single JSON object for the response.
 */
using Newtonsoft.Json.Linq;
using System;

namespace RalbeTor.DataSource
{
    [Serializable()]
    public class ChartDataSourceResponse
    {
        public JObject Data { get; set; }
        
    }
}
