/*
 * Describes one group aggregate; getGenericRequest parses FunctionName as a
 * DataRequest.GroupAggregateFunctions member name, so it must match exactly.
 */
using System;
using Newtonsoft.Json.Linq;

namespace RalbeTor.DataSource
{
    [Serializable]
    public class DataSourceAggregate
    {
        public string Field { get; set; }
        public string Title { get; set; }
        public string FunctionName { get; set; }
        public string Expression { get; set; }
    }
}
