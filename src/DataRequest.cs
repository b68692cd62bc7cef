using System.Collections.Generic;

namespace RalbeTor.DataSource
{
    /// <summary>
    /// The engine-side form of a grid request: paging, the Is-flags that switch each step on, a
    /// filter tree, the selected fields, the sort order and the grouping.
    /// </summary>
    public class DataRequest
    {
        public DataRequest()
        {
            SortColumns = new List<SortColumn>();
        }

        public int Skip { get; set; }
        public int Take { get; set; }
        public int PageSize { get; set; }
        public bool IsServerSorting { get; set; }
        public bool IsServerPaging { get; set; }
        public bool IsServerFiltering { get; set; }
        public bool IsDistinct { get; set; }
        /// <summary>
        /// Set when paging was switched off only so that a list can be filtered in memory first.
        /// </summary>
        public bool ServerPagingDisabledTemporarily { get; set; }
        public DataFilter Filter { get; set; }
        public IEnumerable<string> SelectFields { get; set; }
        public List<SortColumn> SortColumns { get; set; }
        public Group Grouping { get; set; }

        public void AddSort(string field)
        {
            SortColumns.Add(new SortColumn { ColumnName = field });
        }

        public void AddSortDesc(string field)
        {
            SortColumns.Add(new SortColumn { ColumnName = field, IsDescending = true });
        }

        /// <summary>
        /// Puts an ascending sort on the field before all others, dropping any later sort on it, so
        /// rows come out in the same key order as the groups.
        /// </summary>
        public void MakeFirstSort(string field)
        {
            SortColumns.RemoveAll(i => i.ColumnName == field);
            SortColumns.Insert(0, new SortColumn { ColumnName = field });
        }

        public class SortColumn
        {
            public string ColumnName { get; set; }
            public bool IsDescending { get; set; }
        }

        public class Group
        {
            public Group()
            {
                Aggregates = new List<GroupAggregate>();
            }

            public string Field { get; set; }
            public object CurrentKey { get; set; }
            public IEnumerable<object> CollapsedKeys { get; set; }
            public List<GroupAggregate> Aggregates { get; set; }
        }

        public class GroupAggregate
        {
            public string Field { get; set; }
            public string Title { get; set; }
            public string Expression { get; set; }
            public GroupAggregateFunctions Function { get; set; }
        }

        public enum GroupAggregateFunctions
        {
            Sum,
            Average,
            Min,
            Max,
            DistinctCount,
            Count
        }
    }
}
