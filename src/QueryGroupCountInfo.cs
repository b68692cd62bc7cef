/*
 * Plain data holder for one group: its key, an item count and the group's aggregate entries.
 */
namespace RalbeTor.DataSource
{
    public class QueryGroupCountInfo
    {
        /// <summary>
        /// Aggregates starts as an empty list, so entries can be added at once without creating it
        /// first.
        /// </summary>
        public QueryGroupCountInfo() => Aggregates = new System.Collections.Generic.List<QueryGroupAggregateInfo>();

        public object Key { get; set; }
        public int Count { get; set; }

        public System.Collections.Generic.List<QueryGroupAggregateInfo> Aggregates { get; set; }
    }
}
