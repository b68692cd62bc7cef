/*
 * Grouping settings copied into DataRequest.Group by getGenericRequest; GroupBy, CurrentKey and
 * CollapsedKeys pass through unchanged and each Aggregate becomes a group aggregate.
 */
using System;
using System.Collections.Generic;

namespace RalbeTor.DataSource
{
    [Serializable]
    public class DataSourceGroup
    {
        public string GroupBy { get; set; }
        public object CurrentKey { get; set; }

        public bool ServerSide { get; set; }
        public IEnumerable<object> CollapsedKeys { get; set; }
        public IEnumerable<DataSourceAggregate> Aggregates { get; set; }
    }
}
