/*
 * Builds the response for a filtered, sorted, paged and optionally grouped read, either from a
 * query request or from an IQueryable, and leaves the rows, total count and paging values in its
 * properties. Both ManageRequest overloads follow the same order: filters, group counts, exclusion
 * of collapsed groups, sorting, field selection, counting, then paging and the assembly of group
 * header rows between data rows. For grouped paging, FindPageStart and MarkShownGroups walk the
 * groups in key order and adjust Skip, Take and CollapsedHeadersBeforePage before skip/take is
 * applied to the query. The rows of a collapsed group are filtered out of the query; in paged
 * output each visible collapsed group appears as one header row, and it counts as one row in Count
 * and in the page arithmetic.
 */
using RalbeTor.Core.Extensions;
using RalbeTor.DataAccess.Extensions;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;

namespace RalbeTor.DataSource
{
    public class GenericWebApiManagerResponseMessageForGet
    {
        /// <summary>
        /// Number of collapsed groups that end before the page starts, set by MarkShownGroups. They
        /// have one header row each in the page arithmetic but no rows in the filtered query, so
        /// the query skip is reduced by this number.
        /// </summary>
        private int CollapsedHeadersBeforePage = 0;

        /// <summary>
        /// Filtered and sorted rows of the queryable overload, taken before field selection and
        /// paging.
        /// </summary>
        internal IEnumerable DataItemsForSummary { get; set; }

        public IEnumerable DataList { get; set; }

        /// <summary>
        /// Total row count: rows left after the filters plus one row for each collapsed group.
        /// </summary>
        public int Count { get; set; }

        public int Skip { get; set; }

        public int Take { get; set; }

        public DataTable Table { get; set; }

        /// <summary>
        /// Fills DataList, Table, Count, Skip and Take from a query request; a stored query is
        /// executed as it is, and every other request goes through filtering, grouping, sorting,
        /// selection and paging.
        /// </summary>
        public void ManageRequest(SelectQueryRequest query, DataRequest request)
        {
            var requestProcessor = new QueryRequestProcessor(query.GetServerVersion());

            if (query.IsStoredQuery)
            {
                var result = requestProcessor.Execute(query);
                DataList = result.Item1;
                Table = result.Item2;
            }

            else
            {
                // Skip and Take are normalised here: a negative skip becomes 0 and a take of zero
                // or less becomes 10.
                if (request.Skip < 0)
                    request.Skip = 0;

                var collapsedCount = 0;

                if (request.Take <= 0)
                    request.Take = 10;

                Skip = request.Skip;
                Take = request.Take;

                if (request.IsServerFiltering)
                {
                    requestProcessor.ProcessFilters(request.Filter, query);
                }

                var groups = new Dictionary<object, GroupInfo>();

                if (request.Grouping != null)
                {
                    // Grouping needs the group field as the first sort so that each group's rows
                    // are adjacent, which the per-group offsets used for paging depend on.
                    var firstSort = request.SortColumns.FirstOrDefault();

                    if (firstSort == null || firstSort.ColumnName != request.Grouping.Field)
                    {
                        request.MakeFirstSort(request.Grouping.Field);
                    }

                    // Counts are taken before the collapsed-group filter is added, so a collapsed
                    // group keeps its full row count.
                    IEnumerable<QueryGroupCountInfo> counts = requestProcessor.ProcessGroupCount(request.Grouping, query);

                    foreach (var g in counts)
                    {
                        // A null key becomes "", the text that ProcessGroup's DBNull key gives.
                        string key = Convert.ToString(g.Key);

                        string currentGroupKey = null;

                        if (request.Grouping.CurrentKey != null)
                        {
                            currentGroupKey = request.Grouping.CurrentKey.ToString();
                        }

                        // Groups are keyed by the text form of their key; Add throws if two group
                        // keys give the same text.
                        groups.Add(key, new GroupInfo
                        {
                            Key = key,
                            Count = g.Count,
                            IsCurrent = key == currentGroupKey,
                            Aggregates = g.Aggregates
                        });
                    }

                    if (request.Grouping.CollapsedKeys != null)
                    {
                        // Collapsed keys sent by the caller are matched to group keys by text, so
                        // 5 and "5" are the same key. Duplicates are removed, unknown keys are
                        // dropped, and each kept key is replaced by the group's own string key.
                        var collapsedKeys = request.Grouping.CollapsedKeys.Distinct();
                        var distinctKeys = groups.Keys.Distinct();
                        var validCollapsedKeys = new List<object>();

                        foreach (var collapsed in collapsedKeys)
                        {
                            foreach (var key in distinctKeys)
                            {
                                if (key.ToString() == collapsed.ToString())
                                {
                                    validCollapsedKeys.Add(key);
                                    break;
                                }
                            }
                        }

                        request.Grouping.CollapsedKeys = validCollapsedKeys;

                        // Each valid collapsed group adds one row to Count, standing for its
                        // header.
                        collapsedCount = request.Grouping.CollapsedKeys.Count();

                        // One "neq" condition per collapsed key, joined with "and", removes the
                        // rows of every collapsed group from the query.
                        var filter = new DataFilter { Logic = "and" };

                        // The string cast holds because the valid keys were taken from the string
                        // keys of groups, and so the lookup below always finds a group.
                        foreach (string item in request.Grouping.CollapsedKeys)
                        {
                            var group = groups[item];

                            group.IsCollapsed = true;

                            filter.Filters.Add(new DataFilter
                            {
                                Field = request.Grouping.Field,
                                Operator = "neq",
                                Value = item
                            });
                        }

                        requestProcessor.ProcessFilters(filter, query);
                    }
                }

                if (request.IsServerSorting)
                {
                    requestProcessor.ProcessSorts(request.SortColumns, query);
                }

                if (request.SelectFields != null && request.SelectFields.Count() > 0)
                {
                    request.SelectFields = request.SelectFields.Distinct();
                    requestProcessor.ProcessSelect(request.SelectFields, query, request.IsDistinct);
                }

                // Example: 40 rows remain after the filters and 2 groups are collapsed, so Count
                // is 42.
                Count = requestProcessor.GetCount(query) + collapsedCount;

                var list = new JArray();
                DataTable joinedTable = null;

                if (request.IsServerPaging)
                {
                    // Both steps must run before SkipTake: they can change Skip and Take and they
                    // set CollapsedHeadersBeforePage, all of which are read in the call below.
                    if (request.Grouping != null)
                    {
                        FindPageStart(groups);
                        MarkShownGroups(groups);
                    }

                    // Paging gets a fixed order even when the request applies no sort.
                    if (!request.IsServerSorting || request.SortColumns.Count == 0)
                    {
                        requestProcessor.OrderByColumnName(query, "1");
                    }

                    // Collapsed headers before the page are not rows in the filtered query.
                    // Example: A is collapsed (1 header row) and B has 10 rows; a skip of 5 lands
                    // on B's fifth row, and the query skip is 5 - 1 = 4.
                    requestProcessor.SkipTake(query, Skip - CollapsedHeadersBeforePage, Take);

                    using (var writer = new JTokenWriter())
                    {
                        var serializer = new Newtonsoft.Json.JsonSerializer();

                        if (request.Grouping != null)
                        {
                            var positions = new Dictionary<object, int>();

                            // Grouped after paging, so only groups that have rows on this page
                            // come back.
                            IEnumerable<QueryGroupInfo> results = requestProcessor.ProcessGroup(request.Grouping, query);

                            foreach (var result in results)
                            {
                                var groupCount = result.Values.Count;

                                string key = result.Key.ToString();
                                var group = groups[key];

                                // Start is the 1-based position in the group of the first row on
                                // this page, and FinishIndex the position of the last one.
                                // Example: Start 3 and 5 rows on the page give FinishIndex 7.
                                serializer.Serialize(writer, new { isGroup = true, group.IsCollapsed, Key = group.Key, group.Aggregates, group.Count, Start = group.Start, FinishIndex = group.Start + (groupCount - 1) });
                                list.Add(writer.Token);
                                // Records the 1-based list position of the header just added;
                                // collapsed headers are placed by comparing against these
                                // positions.
                                positions.Add(key, list.Count);

                                foreach (var item in result.Values)
                                {
                                    list.Add(item);
                                }

                                // The first group's table takes in the rows of every later group
                                // by their values, so all group tables must share one column
                                // layout.
                                if (joinedTable == null)
                                {
                                    joinedTable = result.Table;
                                }
                                else
                                {
                                    foreach (DataRow row in result.Table.Rows)
                                    {
                                        joinedTable.Rows.Add(row.ItemArray);
                                    }
                                }
                            }

                            // Collapsed groups that fall on the page have no rows in the query, so
                            // their headers are inserted here at their place in key order.
                            var items = groups.Values.OrderBy(i => i.Key);

                            foreach (var group in items)
                            {
                                string key = group.Key.ToString();

                                if (group.IsCollapsed && group.IsShown)
                                {
                                    // If no placed header has a key that sorts after this one, the
                                    // header is appended at the end.
                                    var index = list.Count + 1;

                                    var keys = positions.OrderBy(i => i.Key);

                                    foreach (var position in keys)
                                    {
                                        // The header goes before the first placed group whose key
                                        // sorts after it, and every group whose key sorts after it
                                        // moves down by one for the inserted row.
                                        if (string.Compare(position.Key.ToString(), key) > 0)
                                        {
                                            // Example: positions are {A:1, C:5} and the list holds
                                            // 8 items; for collapsed B, index goes from 9 to 5 and
                                            // C moves to 6, so B's header is inserted at
                                            // zero-based 4, just before C's header.
                                            index = Math.Min(index, position.Value);
                                            positions[position.Key] = position.Value + 1;
                                        }
                                    }

                                    positions.Add(key, index);

                                    // A collapsed header spans its whole group, from 1 to its
                                    // Count.
                                    serializer.Serialize(writer, new { isGroup = true, group.IsCollapsed, group.Aggregates, Key = key, group.Count, Start = 1, FinishIndex = group.Count });
                                    list.Insert(index - 1, writer.Token);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Without paging, all group headers span their whole group. Collapsed groups
                    // have no rows in the query, so ProcessGroup returns no entry and no header
                    // for them.
                    if (request.Grouping != null)
                    {
                        using (var writer = new JTokenWriter())
                        {
                            var serializer = new Newtonsoft.Json.JsonSerializer();

                            IEnumerable<QueryGroupInfo> results = requestProcessor.ProcessGroup(request.Grouping, query);

                            foreach (var result in results)
                            {
                                string key = result.Key.ToString();
                                var group = groups[key];

                                serializer.Serialize(writer, new { isGroup = true, group.IsCollapsed, Key = group.Key, group.Count, group.Aggregates, Start = 1, FinishIndex = group.Count });
                                list.Add(writer.Token);

                                foreach (var item in result.Values)
                                {
                                    list.Add(item);
                                }

                                if (joinedTable == null)
                                {
                                    joinedTable = result.Table;
                                }
                                else
                                {
                                    foreach (DataRow row in result.Table.Rows)
                                    {
                                        joinedTable.Rows.Add(row.ItemArray);
                                    }
                                }
                            }
                        }
                    }
                }

                if (request.Grouping != null)
                {
                    DataList = list;
                    Table = joinedTable;
                }

                else
                {
                    // Without grouping, the query built so far is executed as it is.
                    var response = requestProcessor.Execute(query);
                    DataList = response.Item1;
                    Table = response.Item2;
                }

                // If no table came with the data, one is built from the JSON. The column types
                // come from the first object's token types, so a null in the first row gives an
                // object column.
                if (DataList != null && Table == null)
                {
                    Table = new DataTable();

                    // DataList is cast to JArray here; if the list is empty, no columns or rows
                    // are added.
                    var first = ((JArray)DataList).FirstOrDefault() as JObject;

                    if (first != null)
                    {
                        foreach (var item in first.Properties())
                        {
                            Table.Columns.Add(item.Name, getDataTableType(item.Value.Type));
                        }

                        foreach (JObject item in DataList)
                        { 
                            // Group header rows are left out of the table.
                            if (item["isGroup"].As<bool>()) continue;

                            DataRow row = Table.NewRow();
                            
                            foreach (DataColumn column in Table.Columns)
                            {
                                // An array or object goes in as its token; a plain value as its value.
                                object value = item[column.ColumnName] is JValue jValue ? jValue.Value : item[column.ColumnName];

                                // A DataRow stores missing values as DBNull, not null.
                                if (value == null)
                                    row[column.ColumnName] = DBNull.Value;

                                else
                                    row[column.ColumnName] = value;
                            }

                            Table.Rows.Add(row);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps a JSON token type to a column type: arrays to IEnumerable, integers to long, floats
        /// to double, raw text to string, and any type not listed, such as Null or Object, to
        /// object.
        /// </summary>
        private Type getDataTableType(JTokenType type)
        {
            switch (type)
            {
                case JTokenType.Array:
                    return typeof(IEnumerable);

                case JTokenType.Integer:
                    return typeof(long);

                case JTokenType.Float:
                    return typeof(double);

                case JTokenType.String:
                case JTokenType.Raw:
                    return typeof(string);

                case JTokenType.Boolean:
                    return typeof(bool);

                case JTokenType.Date:
                    return typeof(DateTime);

                case JTokenType.Guid:
                    return typeof(Guid);

                case JTokenType.TimeSpan:
                    return typeof(TimeSpan);

                default:
                    return typeof(object);
            }
        }

        /// <summary>
        /// Same process as the query overload, run on an IQueryable of T. Skip and Take are used as
        /// the request gives them, and group keys keep their own types instead of text.
        /// </summary>
        public void ManageRequest<T>(IQueryable list, DataRequest request)
        {
            int collapsedCount = 0;

            Skip = request.Skip;
            Take = request.Take;

            var requestProcessor = new GenericQueryableRequestProcessor();

            if (request.IsServerFiltering)
            {
                // The processor methods take the queryable by ref and replace it with the narrowed
                // query.
                requestProcessor.ProcessFilters<T>(request.Filter, ref list);
            }

            var groups = new Dictionary<object, GroupInfo>();

            if (request.Grouping != null)
            {
                var firstSort = request.SortColumns.FirstOrDefault();

                if (firstSort == null || firstSort.ColumnName != request.Grouping.Field)
                {
                    request.MakeFirstSort(request.Grouping.Field);
                }

                var counts = requestProcessor.ProcessGroupCount(request.Grouping, list);

                foreach (dynamic g in counts)
                {
                    // A dictionary takes no null key, so a null key stands in it as DBNull.
                    groups.Add(g.Key ?? DBNull.Value, new GroupInfo
                    {
                        Key = g.Key,
                        Count = g.Count,
                        // Compared as objects: a dynamic == finds no operator for a value-type
                        // key and an object.
                        IsCurrent = (object)g.Key == request.Grouping.CurrentKey,
                    });
                }

                if (request.Grouping.CollapsedKeys != null)
                {
                    // Intersect removes duplicates and unknown keys but uses default equality, so
                    // a key has to match the group key's runtime type; an int 5 does not match a
                    // long 5.
                    request.Grouping.CollapsedKeys = request.Grouping.CollapsedKeys.Intersect(groups.Keys);

                    collapsedCount = request.Grouping.CollapsedKeys.Count();

                    var filter = new DataFilter { Logic = "and" };

                    foreach (dynamic item in request.Grouping.CollapsedKeys)
                    {
                        // A key kept by Intersect is always in groups, so this lookup finds it.
                        GroupInfo group = groups[item];

                        group.IsCollapsed = true;

                        filter.Filters.Add(new DataFilter
                        {
                            Field = request.Grouping.Field,
                            Operator = "neq",
                            Value = item
                        });
                    }

                    requestProcessor.ProcessFilters<T>(filter, ref list);
                }
            }

            if (request.IsServerSorting)
            {
                requestProcessor.ProcessSorts<T>(request.SortColumns, ref list);
            }

            // Taken before selection, so summaries are computed over rows of T rather than over
            // the projected fields.
            DataItemsForSummary = list.Where("1==1");
            bool isReturnDynamic = false;

            if (request.SelectFields != null && request.SelectFields.Count() > 0)
            {
                request.SelectFields = request.SelectFields.Distinct();
                isReturnDynamic = true;
                requestProcessor.ProcessSelect(request.SelectFields, ref list, request.IsDistinct);
            }

            Count = requestProcessor.GetCount(list) + collapsedCount;

            var data = new List<object>();

            if (request.IsServerPaging)
            {
                if (request.Grouping != null)
                {
                    FindPageStart(groups);
                    MarkShownGroups(groups);
                }

                if (!request.IsServerSorting || request.SortColumns.Count == 0)
                {
                    // The fallback order column is the first selected field, or else the first
                    // public property of T; First throws if T has none.
                    string column = "1";

                    if (request.SelectFields != null && request.SelectFields.Count() > 0)
                    {
                        column = request.SelectFields.First();
                    }
                    else
                    {
                        column = typeof(T).GetProperties().First().Name;
                    }

                    requestProcessor.OrderByColumnName<T>(ref list, column);
                }

                // Skip and Take may have been changed above by FindPageStart and MarkShownGroups.
                requestProcessor.SkipTake(ref list, Skip - CollapsedHeadersBeforePage, Take);

                if (request.Grouping != null)
                {
                    var positions = new Dictionary<object, int>();

                    var results = requestProcessor.ProcessGroup(request.Grouping, list);

                    foreach (dynamic result in results)
                    {
                        var groupCount = Enumerable.Count(result.Values);

                        // A null key is looked up as DBNull, matching how it was stored.
                        GroupInfo group = groups[result.Key ?? DBNull.Value];

                        data.Add(new { isGroup = true, group.IsCollapsed, Key = group.Key, group.Count, group.Aggregates, Start = group.Start, FinishIndex = group.Start + (groupCount - 1) });
                        // A null key sorts before every other, so no collapsed header goes before
                        // it and it needs no position.
                        if (result.Key != null)
                            positions.Add(result.Key, data.Count);

                        data.AddRange(result.Values);
                    }

                    // Same placement of collapsed headers as in the query overload, but keys are
                    // compared with the default object comparer, which throws if the keys do not
                    // implement IComparable.
                    var items = groups.Values.OrderBy(i => i.Key);

                    foreach (var group in items)
                    {
                        if (group.IsCollapsed && group.IsShown)
                        {
                            var index = data.Count + 1;

                            var keys = positions.OrderBy(i => i.Key);

                            foreach (var position in keys)
                            {
                                if (Comparer<object>.Default.Compare(position.Key, group.Key) > 0)
                                {
                                    index = Math.Min(index, position.Value);
                                    positions[position.Key] = position.Value + 1;
                                }
                            }

                            positions.Add(group.Key, index);

                            data.Insert(index - 1, new { isGroup = true, group.IsCollapsed, Key = group.Key, group.Aggregates, group.Count, Start = 1, FinishIndex = group.Count });
                        }
                    }
                }
            }
            else
            {
                if (request.Grouping != null)
                {
                    var results = requestProcessor.ProcessGroup(request.Grouping, list);

                    foreach (dynamic result in results)
                    {
                        GroupInfo group = groups[result.Key ?? DBNull.Value];

                        data.Add(new { isGroup = true, group.IsCollapsed, Key = group.Key, group.Aggregates, group.Count, Start = 1, FinishIndex = group.Count });

                        data.AddRange(result.Values);
                    }
                }
            }

            if (request.Grouping != null)
            {
                DataList = data;
            }
            else if (isReturnDynamic)
            {
                // With selected fields the rows are projected objects, not T, so they are listed
                // as plain objects.
                DataList = ((IEnumerable)list).Cast<object>().ToList();
            }
            else
            {
                DataList = ((IEnumerable<T>)list).ToList();
            }
        }

        /// <summary>
        /// Walks the groups in key order, adding up the rows each one takes, to find the group the
        /// page starts in. In that group it sets Start to the 1-based row the page begins at and
        /// IsHead to false; groups the page starts at or after the beginning of keep IsHead true.
        /// </summary>
        private void FindPageStart(Dictionary<object, GroupInfo> groups)
        {
            var count = 0;
            var items = groups.Values.OrderBy(i => i.Key);
            var shown = false;
            foreach (var group in items)
            {
                // The group that is current and collapsed counts its full Count here rather than
                // one header row.
                var rowCount = group.RowCount;

                if (group.IsCurrent && group.IsCollapsed)
                {
                    rowCount = group.Count;
                }

                count += rowCount;

                if (Skip < count)
                {
                    group.IsHead = shown;

                    if (!shown)
                    {
                        if (!group.IsCurrent || !group.IsCollapsed)
                        {
                            // Start is Skip minus the offset at which the group begins, plus one.
                            // Example: groups A with 5 rows and B with 8, Skip 7: B begins at
                            // offset 5 and count reaches 13, so Start = 7 - 13 + 8 + 1 = 3, B's
                            // third row.
                            group.Start = Skip - count + rowCount + 1;
                        }
                        else
                        {
                            // For the current collapsed group, Skip moves back by as many whole
                            // pages as it has gone into the group, plus one. Example: Take 10, the
                            // group begins at 20, Skip 35: offset 15 gives 15 / 10 + 1 = 2 pages,
                            // so Skip becomes 15; it never goes below 0.
                            Skip = Math.Max(0, Skip - Take * ((Skip - count + rowCount) / Take + 1));
                        }

                        break;
                    }

                    shown = true;
                }

                else if (Skip == count)
                {
                    group.IsHead = true;
                    shown = true;
                }

                else
                {
                    group.IsHead = true;
                }
            }
        }

        /// <summary>
        /// Marks the groups whose rows fall on the current page. Each visible collapsed group takes
        /// one header row, so Take is reduced to leave room for it. Collapsed groups that end
        /// before the page are counted in CollapsedHeadersBeforePage, which is used later to shift
        /// the query skip.
        /// </summary>
        private void MarkShownGroups(Dictionary<object, GroupInfo> groups)
        {
            // Copies are taken because Take is decremented inside the loop, while the tests must
            // use the original page range.
            var take = Take;
            var skip = Skip;

            var count = 0;
            var items = groups.Values.OrderBy(i => i.Key);

            foreach (var group in items)
            {
                count += group.RowCount;

                // groupSkip is the offset at which the group begins; the group is on the page if
                // it ends after skip and begins before skip + take.
                var groupSkip = count - group.RowCount;

                if (skip < count)
                {
                    if (count >= skip && groupSkip < (skip + take))
                    {
                        group.IsShown = true;

                        if (group.IsCollapsed)
                        {
                            // Each collapsed group on the page takes one header slot, so the query
                            // is asked for one row fewer.
                            Take--;
                        }
                    }
                }

                else
                {
                    if (group.IsCollapsed)
                    {
                        CollapsedHeadersBeforePage++;
                    }
                }
            }
        }

        /// <summary>
        /// Per-group state for one request: its key, full row count, aggregates and the flags and
        /// start position set during paging.
        /// </summary>
        public class GroupInfo
        {
            public dynamic Key { get; set; }
            public int Count { get; set; }
            public bool IsHead { get; set; }
            public bool IsCollapsed { get; set; }
            public bool IsShown { get; set; }
            public bool IsCurrent { get; set; }
            public int Start { get; set; }
            /// <summary>
            /// Rows the group takes in the page arithmetic: one header row when collapsed, else its
            /// full Count.
            /// </summary>
            public int RowCount
            {
                get
                {
                    if (IsCollapsed)
                        return 1;

                    return Count;
                }
            }

            public List<QueryGroupAggregateInfo> Aggregates { get; set; }

            /// <summary>
            /// By default a group starts at its first row and is marked as a head; FindPageStart
            /// changes these only for the group the page begins inside.
            /// </summary>
            public GroupInfo()
            {
                Start = 1;
                IsHead = true;
            }
        }
    }
}
