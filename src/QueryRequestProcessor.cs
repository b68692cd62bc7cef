/*
 * Turns a data request into SQL by wrapping the request's SelectQuery text, again and again, in an
 * outer SELECT that reads it as derived table A. The layers are a parameterized WHERE from a
 * nested filter tree, an ORDER BY, a column projection and paging. The finished query is then run
 * for plain rows, rows per group, group counts with aggregates, or a total count. Each
 * Process/SkipTake call reads query.SelectQuery and writes back a larger query, so the order of
 * the calls sets the nesting, and a blank SelectQuery is left unwrapped. The sorts field carries
 * state across calls: ProcessSorts sets it, ProcessSelect narrows it and SkipTake reads it on
 * 2008-or-older servers. Result rows come back both as the DataTable and as JObjects keyed by
 * column name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RalbeTor.Core.Extensions;
using RalbeTor.DataAccess.Extensions;
namespace RalbeTor.DataSource
{
    public class QueryRequestProcessor
    {
        /// <summary>
        /// Only the test sqlVersion &gt; 2008 reads this value: any larger number selects
        /// OFFSET/FETCH paging, and any other number selects ROW_NUMBER paging.
        /// </summary>
        public QueryRequestProcessor(int sqlVersion)
        {
            this.sqlVersion = sqlVersion;
        }
        private int sqlVersion { get; set; }

        /// <summary>
        /// The last sort, on the fields still selected; paging on 2008 and older numbers the rows
        /// by it.
        /// </summary>
        private List<DataRequest.SortColumn> sorts = new List<DataRequest.SortColumn>();

        /// <summary>
        /// Doubles each ] so the name stays one identifier inside [ ] brackets, e.g. a]b becomes
        /// [a]]b]. A null name stays null, and callers then emit an empty [].
        /// </summary>
        private static string EscapeName(string name)
        {
            return name?.Replace("]", "]]");
        }

        #region Filter
        /// <summary>
        /// The WHERE text and its parameters are built in one pass. Parameters are attached
        /// whenever a predicate came out, even when SelectQuery is blank and nothing gets wrapped.
        /// </summary>
        internal void ProcessFilters(DataFilter filter, SelectQueryRequest query)
        {
            var parameters = new List<SelectQueryParameter>();
            string where = CreateWhere(filter, parameters, query);
            if (!string.IsNullOrWhiteSpace(where))
            {
                if (!string.IsNullOrWhiteSpace(query.SelectQuery))
                {
                    query.SelectQuery = @"
                    SELECT *
                    FROM (" + query.SelectQuery + @") A
                    WHERE " + where + @"
                ";
                }
                query.AddParameters(parameters);
            }
        }

        private string CreateWhere(DataFilter rootFilter, List<SelectQueryParameter> parameters, SelectQueryOptions query)
        {
            string where = string.Empty;
            for (var i = 0; i < rootFilter.Filters.Count; i++)
            {
                var filter = rootFilter.Filters[i];
                if (filter.Filters.Count == 0)
                {
                    // Siblings are joined by the parent's Logic. ToSQLOperator maps only "and" and
                    // "or" here, and any other Logic value throws.
                    if (i > 0)
                    {
                        where = where + ToSQLOperator(rootFilter.Logic);
                    }
                    where = $"{where}{BuildWherePredicate(filter, parameters.Count, parameters, query)} ";
                }
                else
                {
                    if (i > 0)
                    {
                        where = where + ToSQLOperator(rootFilter.Logic);
                    }
                    where = $"{where}{CreateWhere(filter, parameters, query)}";
                }
            }
            // A node that produced no text returns null rather than "()", so ProcessFilters adds
            // no WHERE for it.
            if (string.IsNullOrWhiteSpace(where))
            {
                return null;
            }
            return "(" + where + ")";
        }

        private string BuildWherePredicate(DataFilter filter, int count, List<SelectQueryParameter> parameters, SelectQueryOptions query)
        {
            // Numbering continues after the query's own parameters and the ones this build already
            // added. With 2 parameters on the query and 1 added so far, this predicate gets
            // @____p3.
            var paramCount = parameters.Count + query.Parameters.Count();
            string parameterName = "@____p" + paramCount;
            // The operator is matched case-insensitively. Any name not listed reaches the default
            // branch and throws.
            switch (filter.Operator.ToLower())
            {
                case "eq":
                case "equal":
                case "notequal":
                case "neq":
                case "greaterthan":
                case "greaterthanorequal":
                case "gte":
                case "gt":
                case "lessthan":
                case "lessthanorequal":
                case "lte":
                case "lt":
                    {
                        object value = null;

                        // The JSON token type picks the CLR type of the parameter value: integers
                        // go through long, floats through double, and Guid and TimeSpan keep their
                        // own types.
                        switch (filter.Value.Type)
                        {
                            case JTokenType.Integer:
                                value = filter.Value.ToObject<long>();
                                break;
                            case JTokenType.Float:
                                value = filter.Value.ToObject<double>();
                                break;
                            case JTokenType.Boolean:
                                value = filter.Value.ToObject<bool>();
                                break;
                            // A JSON date is a day, unless the "datetime" format asks for its time
                            // too: then it is read below as the format says.
                            case JTokenType.Date when filter.Format != "datetime":
                                {
                                    // An offset date is first moved to the local time zone and
                                    // then cut to its day, so the local day is the one compared.
                                    bool isDateOffset = ((JValue)filter.Value).Value is DateTimeOffset;
                                    DateTime date = isDateOffset ? filter.Value.ToObject<DateTimeOffset>().LocalDateTime.Date : filter.Value.ToObject<DateTime>().Date;
                                    // lte on day D becomes lt D+1, so a row at any time during D
                                    // still matches. This rewrites filter.Operator on the caller's
                                    // object, and the return line below then emits " < ".
                                    if (filter.Operator.ToLower() == "lessthanorequal" || filter.Operator.ToLower() == "lte")
                                    {
                                        filter.Operator = "lessthan";
                                        date = date.AddDays(1);
                                    }
                                    value = date;
                                    break;
                                }
                            case JTokenType.Guid:
                                value = filter.Value.ToObject<Guid>();
                                break;
                            case JTokenType.TimeSpan:
                                value = filter.Value.ToObject<TimeSpan>();
                                break;
                            default:
                                // String tokens and anything else not typed above arrive here. A
                                // "date" or "datetime" format parses the value into a DateTime.
                                if (filter.Format == "date" || filter.Format == "datetime")
                                {
                                    DateTime dtValue = filter.Value.ToObject<DateTime>();
                                    if (filter.Format == "date")
                                    {
                                        dtValue = dtValue.Date;
                                    }
                                    // With the "date" format, the same in-place rewrite to
                                    // "lessthan" plus one day as for JSON dates. The "datetime"
                                    // format keeps the time part, so its bound stays as given.
                                    if (filter.Format == "date" && (filter.Operator.ToLower() == "lessthanorequal" || filter.Operator.ToLower() == "lte"))
                                    {
                                        filter.Operator = "lessthan";
                                        dtValue = dtValue.AddDays(1);
                                    }
                                    value = dtValue;
                                }
                                else
                                {
                                    // With no date format, the text form of the value is sent
                                    // unchanged.
                                    value = filter.ValueString;
                                }
                                break;
                        }
                        parameters.Add(new SelectQueryParameter() { Name = parameterName, Value = value });
                        // Example: Field Price with operator gte gives [Price] >= @____p0, and the
                        // value travels only as a parameter.
                        return "[" + EscapeName(filter.Field) + "]" + ToSQLOperator(filter.Operator) + parameterName;
                    }
                // In all four LIKE forms the % wildcards are added in SQL around the parameter, so
                // any % or _ inside the value keeps its LIKE meaning.
                case "startswith":
                    {
                        parameters.Add(new SelectQueryParameter() { Name = parameterName, Value = filter.ValueString });
                        return "[" + EscapeName(filter.Field) + "] LIKE " + parameterName + " + '%'";
                    }
                case "endswith":
                    {
                        parameters.Add(new SelectQueryParameter() { Name = parameterName, Value = filter.ValueString });
                        return "[" + EscapeName(filter.Field) + "] LIKE '%' + " + parameterName;
                    }
                case "contains":
                    {
                        parameters.Add(new SelectQueryParameter() { Name = parameterName, Value = filter.ValueString });
                        return "[" + EscapeName(filter.Field) + "] LIKE '%' + " + parameterName + " + '%'";
                    }
                case "doesnotcontain":
                    {
                        parameters.Add(new SelectQueryParameter() { Name = parameterName, Value = filter.ValueString });
                        return "[" + EscapeName(filter.Field) + "] NOT LIKE '%' + " + parameterName + " + '%'";
                    }
                default:
                    {
                        throw new ArgumentException("This operator is not supported", filter.Operator);
                    }
            }
        }

        /// <summary>
        /// Maps comparison names and the "and"/"or" logic names case-insensitively to SQL, padded
        /// with spaces so the results can be concatenated directly. A null name throws from
        /// ToLower, and an unknown name throws ArgumentException.
        /// </summary>
        internal static string ToSQLOperator(string logic)
        {
            switch (logic.ToLower())
            {
                case "eq":
                case "equal":
                    {
                        return " = ";
                    }
                case "neq":
                case "notequal":
                    {
                        return " <> ";
                    }
                case "gte":
                case "greaterthanorequal":
                    {
                        return " >= ";
                    }
                case "gt":
                case "greaterthan":
                    {
                        return " > ";
                    }
                case "lte":
                case "lessthanorequal":
                    {
                        return " <= ";
                    }
                case "lt":
                case "lessthan":
                    {
                        return " < ";
                    }
                case "or":
                    {
                        return " OR ";
                    }
                case "and":
                    {
                        return " AND ";
                    }
                default:
                    {
                        throw new ArgumentException("This operator is not supported", logic);
                    }
            }
        }

        #endregion Filter

        #region Group
        /// <summary>
        /// Runs PreQuery plus SelectQuery once and splits the rows by the value in group.Field.
        /// Each distinct key gets both a JArray of row objects and a DataTable holding copies of
        /// its rows.
        /// </summary>
        internal IEnumerable<QueryGroupInfo> ProcessGroup(DataRequest.Group group, SelectQueryRequest query)
        {
            string finalQuery = string.Empty;
            finalQuery += query.PreQuery;
            finalQuery = finalQuery + " " + query.SelectQuery;
            var gInfo = new List<QueryGroupInfo>();
            var table = query.Db.SelectQuery(finalQuery, query);
            var dict = new Dictionary<object, System.Tuple<JArray, DataTable>>();
            using var jt = new JTokenWriter();
            var serializer = new JsonSerializer();
            foreach (System.Data.DataRow dr in table.Rows)
            {
                var jRow = new JObject();
                // Keys are compared with object equality on the boxed cell values. All DBNull
                // cells share DBNull.Value, so rows with a null group field form one group.
                var key = dr[group.Field];
                if (!dict.ContainsKey(key))
                {
                    dict.Add(key, new System.Tuple<JArray, DataTable>(new JArray(), new DataTable()));
                }
                foreach (DataColumn dc in table.Columns)
                {
                    serializer.Serialize(jt, dr[dc.ColumnName]);
                    jRow.Add(dc.ColumnName, jt.Token);
                }
                dict[key].Item1.Add(jRow);
                var dtGroup = dict[key].Item2;
                // Each group table copies the source column names and types once, on its first
                // row, so ItemArray lines up with the columns.
                if (dtGroup.Columns.Count == 0)
                {
                    foreach (DataColumn dc in table.Columns)
                    {
                        dtGroup.Columns.Add(dc.ColumnName, dc.DataType);
                    }
                }
                dtGroup.Rows.Add(dr.ItemArray);
            }
            foreach (var item in dict)
            {
                gInfo.Add(new QueryGroupInfo() { Key = item.Key, Values = item.Value.Item1, Table = item.Value.Item2 });
            }
            return gInfo;
        }
        /// <summary>
        /// Lets the server group the current query by group.Field and return per-key counts and
        /// aggregates instead of rows. With a blank SelectQuery only PreQuery runs.
        /// </summary>
        internal IEnumerable<QueryGroupCountInfo> ProcessGroupCount(DataRequest.Group group, SelectQueryRequest query)
        {

            string finalQuery = $@"              
               {query.PreQuery}  
            ";
            if (!string.IsNullOrWhiteSpace(query.SelectQuery))
            {
                string select = string.Empty;
                foreach (var item in group.Aggregates)
                {
                    string aggExp = null;
                    switch (item.Function)
                    {
                        case DataRequest.GroupAggregateFunctions.Sum:
                            aggExp = "SUM([" + EscapeName(item.Field) + "])";
                            break;
                        case DataRequest.GroupAggregateFunctions.Average:
                            aggExp = "AVG([" + EscapeName(item.Field) + "])";
                            break;
                        case DataRequest.GroupAggregateFunctions.Min:
                            aggExp = "MIN([" + EscapeName(item.Field) + "])";
                            break;
                        case DataRequest.GroupAggregateFunctions.Max:
                            aggExp = "MAX([" + EscapeName(item.Field) + "])";
                            break;
                        case DataRequest.GroupAggregateFunctions.DistinctCount:
                            aggExp = "COUNT(DISTINCT [" + EscapeName(item.Field) + "])";
                            break;
                        case DataRequest.GroupAggregateFunctions.Count:
                            aggExp = "COUNT([" + EscapeName(item.Field) + "])";
                            break;
                        default:
                            break;
                    }
                    // Each aggregate becomes one aliased column. Example: Sum of Amount titled
                    // Total gives ", SUM([Amount]) [Total]" after COUNT(*) As Count.
                    select = $"{select}, {aggExp} [{EscapeName(item.Title)}]";
                }
                finalQuery = $@"{finalQuery}
                    SELECT [{EscapeName(group.Field)}] [Key], COUNT(*) As Count {select}
                    FROM ({query.SelectQuery}) A
                    GROUP BY [{EscapeName(group.Field)}]
                ";
            }
            // Maps each result column name back to its request Expression. A Title used twice
            // makes Dictionary.Add throw.
            var aggregateExpressions = new Dictionary<string, string>();
            foreach (var item in group.Aggregates)
            {
                aggregateExpressions.Add(item.Title, item.Expression);
            }

            var list = new List<QueryGroupCountInfo>();
            var countData = query.Db.SelectQuery(finalQuery, query);
            foreach (System.Data.DataRow row in countData.Rows)
            {
                var colCount = countData.Columns.Count;
                var info = new QueryGroupCountInfo() { Count = row["Count"].As<int>(), Key = row["Key"].As<string>() };
                // Column 0 is Key and column 1 is Count, so aggregate columns start at index 2 in
                // the order they were added to the SELECT.
                for (var i = 2; i < colCount; i++)
                {
                    info.Aggregates.Add(new QueryGroupAggregateInfo()
                    {
                        Title = countData.Columns[i].ColumnName,
                        Expression = aggregateExpressions[countData.Columns[i].ColumnName],
                        Value = row[i]
                    });
                }
                list.Add(info);
            }
            return list;
        }
        #endregion Group

        #region Execute
        /// <summary>
        /// Runs PreQuery, SelectQuery and PostQuery as one batch, with null parts treated as empty.
        /// Each row is converted to a JObject with one property per column, built from the
        /// serialized cell value.
        /// </summary>
        public System.Tuple<JArray, DataTable> Execute(SelectQueryRequest query)
        {
            string finalQuery = $@"
              
                {query.PreQuery ?? ""}                    
                {query.SelectQuery ?? ""}               
                {query.PostQuery ?? ""}
            ";

            var table = query.Db.SelectQuery(finalQuery, query);
            // A null table from the database layer yields a tuple of two nulls rather than an
            // empty array.
            if (table != null)
            {
                JArray jArray = new JArray();
                using var jt = new JTokenWriter();
                var serializer = new JsonSerializer();
                foreach (System.Data.DataRow dr in table.Rows)
                {
                    JObject jRow = new JObject();
                    foreach (DataColumn dc in table.Columns)
                    {
                        serializer.Serialize(jt, dr[dc.ColumnName]);
                        jRow.Add(dc.ColumnName, jt.Token);
                    }
                    jArray.Add(jRow);
                }
                return new System.Tuple<JArray, DataTable>(jArray, table);
            }
            return new System.Tuple<JArray, DataTable>(null, null);
        }
        #endregion Execute

        #region GetCount
        internal int GetCount(SelectQueryRequest query)
        {
            // A stored query is never counted and reports 0 without running anything.
            if (query.IsStoredQuery)
            {
                return 0;
            }
            string finalQuery = @"
                    
                " + query.PreQuery + @"                   
            
            ";

            if (!string.IsNullOrWhiteSpace(query.SelectQuery))
            {
                finalQuery = $@"{finalQuery}
                    SELECT COUNT(*) As Count
                    FROM (" + query.SelectQuery + @") A
                ";
            }

            var data = query.Db.SelectQuery(finalQuery, query);
            if (data == null)
            {
                return 0;
            }
            // Reads the first cell of the first row. When SelectQuery is blank, that cell is
            // whatever PreQuery returns first.
            return data.Rows[0][0].As<int>();
        }
        #endregion GetCount

        #region Sort
        /// <summary>
        /// Keeps the list for later paging and wraps the query in an ORDER BY, or on older servers
        /// in a ROW_NUMBER over that order.
        /// </summary>
        internal void ProcessSorts(List<DataRequest.SortColumn> sortColumns, SelectQueryRequest query)
        {
            sorts = sortColumns;
            string columns = string.Empty;
            foreach (var item in sortColumns)
            {
                // Every column gets a leading comma, and Substring(1) later drops the first one.
                // Example: Name descending then Id gives [Name] DESC,[Id].
                columns = columns + ",[" + EscapeName(item.ColumnName) + "]";
                if (item.IsDescending) columns += " DESC";
            }
            if (!string.IsNullOrWhiteSpace(columns))
            {
                if (!string.IsNullOrWhiteSpace(query.SelectQuery))
                {
                    // SQL Server rejects ORDER BY in a derived table unless TOP, OFFSET or FOR XML
                    // is present. OFFSET 0 ROWS keeps every row and lets later calls wrap this
                    // query again.
                    if (sqlVersion > 2008)
                    {
                        query.SelectQuery = $@"
                            SELECT * 
                            FROM ({query.SelectQuery}) A
                            ORDER BY {columns.Substring(1)}
                            OFFSET 0 ROWS 
                        ";
                    }
                    else
                    {
                        // The row-number column is named with a GUID without dashes, i.e. 32 hex
                        // characters, so it is unlikely to clash with an existing column. It stays
                        // in the output as an extra column.
                        string rowNumber = Guid.NewGuid().ToString().Replace("-", string.Empty);
                        query.SelectQuery = $@"                    
                            SELECT A.*,
                              ROW_NUMBER() OVER (ORDER BY {columns.Substring(1)}) AS [{rowNumber}]
                            FROM ({query.SelectQuery}) A
                        ";
                    }
                }
            }
        }

        /// <summary>
        /// Cuts the current query down to one page. skip is the count of rows to pass over and take
        /// the page size.
        /// </summary>
        internal void SkipTake(SelectQueryRequest query, int skip, int take)
        {
            if (!string.IsNullOrWhiteSpace(query.SelectQuery))
            {
                if (sqlVersion > 2008)
                {
                    // OFFSET/FETCH needs an ORDER BY. CURRENT_TIMESTAMP has the same value on
                    // every row, so it adds no order of its own. With skip 20 and take 10 this
                    // returns rows 21 to 30.
                    query.SelectQuery = $@"
                        SELECT *
                        FROM ({query.SelectQuery}) A
                        ORDER BY CURRENT_TIMESTAMP
                        OFFSET     {skip} ROWS       
                        FETCH NEXT {take} ROWS ONLY
                    ";
                }
                else
                {
                    // The rows are numbered in the sort's order (with no sort, CURRENT_TIMESTAMP
                    // gives none), and the page comes back in that order.
                    string order = string.Join(",", sorts.Select(i => "[" + EscapeName(i.ColumnName) + "]" + (i.IsDescending ? " DESC" : string.Empty)));
                    string rowNumber = Guid.NewGuid().ToString().Replace("-", string.Empty);
                    // ROW_NUMBER starts at 1, so skip 20 and take 10 give BETWEEN 21 AND 30, both
                    // ends inclusive.
                    query.SelectQuery = $@"                    
                      SELECT *
                        FROM
                        (
                            SELECT A.*,
                                   ROW_NUMBER() OVER (ORDER BY {(order.Length > 0 ? order : "CURRENT_TIMESTAMP")}) AS [{rowNumber}]
                            FROM ({query.SelectQuery}) A
                        ) A
                        WHERE [{rowNumber}] BETWEEN {skip + 1} AND {take + skip}
                        ORDER BY [{rowNumber}]
                        ";
                }
            }
        }

        /// <summary>
        /// Orders by one named column ascending. The value "1" is passed through unbracketed as an
        /// ordinal, meaning the first select column. The sorts list is not changed here.
        /// </summary>
        internal void OrderByColumnName(SelectQueryRequest query, string columnName)
        {
            if (columnName != "1")
            {
                columnName = "[" + EscapeName(columnName) + "]";
            }
            if (!string.IsNullOrWhiteSpace(query.SelectQuery))
            {
                if (sqlVersion > 2008)
                {
                    query.SelectQuery = $@"
                        SELECT * 
                        FROM ({query.SelectQuery}) A
                        ORDER BY {columnName} ASC
                        OFFSET 0 ROWS 
                    ";
                }
                else
                {
                    // A window's ORDER BY does not accept an integer ordinal, so "1" becomes the
                    // constant CURRENT_TIMESTAMP and the rows get no particular numbering.
                    if (columnName == "1")
                    {
                        columnName = "CURRENT_TIMESTAMP";
                    }
                    string rowNumber = Guid.NewGuid().ToString().Replace("-", string.Empty);
                    query.SelectQuery = $@"                    
                            SELECT A.*,
                                   ROW_NUMBER() OVER (ORDER BY {columnName}) AS [{rowNumber}]
                            FROM ({query.SelectQuery}) A                      
                        ";
                }
            }
        }
        #endregion Sort

        #region Select
        /// <summary>
        /// Projects the current query onto the given fields, bracketed and escaped, optionally with
        /// DISTINCT.
        /// </summary>
        internal void ProcessSelect(IEnumerable<string> selectFields, SelectQueryRequest query, bool isDistinct)
        {
            // Once the query is wrapped, only the selected columns exist, so SkipTake's outer
            // ROW_NUMBER could not refer to any other column. Sorts not in selectFields are
            // dropped, matched case-insensitively. Example: sorts Name and Id with fields Name and
            // Price leave only Name. This runs even when SelectQuery is blank.
            sorts = sorts.Where(i => selectFields.Contains(i.ColumnName, StringComparer.OrdinalIgnoreCase)).ToList();
            if (!string.IsNullOrWhiteSpace(query.SelectQuery))
            {
                query.SelectQuery = $@"
                SELECT {(isDistinct ? "DISTINCT" : string.Empty)} [{string.Join("],[", selectFields.Select(EscapeName))}] 
                FROM ({query.SelectQuery}) A
            ";
            }
        }
        #endregion Select
    }
}
