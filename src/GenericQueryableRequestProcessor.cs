using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace RalbeTor.DataSource
{
    /// <summary>
    /// The in-memory twin of QueryRequestProcessor: the same steps as dynamic LINQ over an
    /// IQueryable, which may be a list or an EF Core query.
    /// </summary>
    public class GenericQueryableRequestProcessor
    {
        private const BindingFlags PropertyFlags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;
        /// <summary>
        /// Lets a text test call ToString on a field that is not a string, and keeps the values
        /// as parameters when EF Core turns the expression into SQL.
        /// </summary>
        private static readonly ParsingConfig FilterConfig = new ParsingConfig { AllowEqualsAndToStringMethodsOnObject = true, UseParameterizedNamesInDynamicQuery = true };

        #region Filter
        /// <summary>
        /// Values go into the expression as @0, @1, ..., converted to the type of T's property.
        /// </summary>
        public void ProcessFilters<T>(DataFilter filter, ref IQueryable list)
        {
            var values = new List<object>();
            string where = CreateWhere(typeof(T), filter, values);
            if (!string.IsNullOrWhiteSpace(where))
            {
                list = list.Where(FilterConfig, where, values.ToArray());
            }
        }

        /// <summary>
        /// Joins the children with the node's Logic, leaving out groups that build nothing; null
        /// when nothing was built.
        /// </summary>
        private string CreateWhere(Type type, DataFilter rootFilter, List<object> values)
        {
            var parts = new List<string>();
            foreach (var filter in rootFilter.Filters)
            {
                var part = filter.Filters.Count == 0 ? BuildWherePredicate(type, filter, values) : CreateWhere(type, filter, values);
                if (part != null)
                {
                    parts.Add(part);
                }
            }
            if (parts.Count == 0)
            {
                return null;
            }
            return "(" + (parts.Count == 1 ? parts[0] : string.Join(QueryRequestProcessor.ToSQLOperator(rootFilter.Logic), parts)) + ")";
        }

        private string BuildWherePredicate(Type type, DataFilter filter, List<object> values)
        {
            var property = type.GetProperty(filter.Field, PropertyFlags);
            var propertyType = property?.PropertyType ?? typeof(string);
            string field = property?.Name ?? filter.Field;
            string parameter = "@" + values.Count;
            string op = filter.Operator.ToLower();
            switch (op)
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
                        object value;
                        bool isDate = filter.Value != null && filter.Value.Type == JTokenType.Date && filter.Format != "datetime";
                        if (isDate || filter.Format == "date" || filter.Format == "datetime")
                        {
                            // As in QueryRequestProcessor: a JSON date or a "date" format keeps the
                            // day only, and then "<=" becomes "<" the next day; the "datetime"
                            // format keeps the time and the bound as given.
                            var date = filter.Value.ToObject<DateTime>();
                            if (isDate && ((JValue)filter.Value).Value is DateTimeOffset)
                            {
                                date = filter.Value.ToObject<DateTimeOffset>().LocalDateTime;
                            }
                            if (isDate || filter.Format == "date")
                            {
                                date = date.Date;
                            }
                            if ((isDate || filter.Format == "date") && (op == "lessthanorequal" || op == "lte"))
                            {
                                op = "lessthan";
                                date = date.AddDays(1);
                            }
                            value = date;
                        }
                        else if (filter.Value == null || filter.Value.Type == JTokenType.Null)
                        {
                            value = null;
                        }
                        else
                        {
                            value = filter.Value.ToObject(propertyType);
                        }
                        values.Add(value);
                        return field + QueryRequestProcessor.ToSQLOperator(op) + parameter;
                    }
                case "startswith":
                    return AsText(field, propertyType, "StartsWith", filter, values);
                case "endswith":
                    return AsText(field, propertyType, "EndsWith", filter, values);
                case "contains":
                    return AsText(field, propertyType, "Contains", filter, values);
                case "doesnotcontain":
                    return AsText(field, propertyType, "Contains", filter, values, "!");
                default:
                    throw new ArgumentException("This operator is not supported", filter.Operator);
            }
        }

        /// <summary>
        /// A text test on a field that ignores case, as LIKE does on SQL Server: the value comes
        /// lower-cased, a string field that is null never matches, and any other field is tested
        /// on its text.
        /// </summary>
        private static string AsText(string field, Type propertyType, string method, DataFilter filter, List<object> values, string not = "")
        {
            string call = method + "(@" + values.Count + ")";
            values.Add(filter.ValueString?.ToLower());
            if (propertyType == typeof(string))
            {
                return "(" + field + " != null && " + not + field + ".ToLower()." + call + ")";
            }
            return not + field + ".ToString().ToLower()." + call;
        }

        #endregion Filter

        #region Group
        /// <summary>
        /// The Key and Count of each group of the whole list.
        /// </summary>
        public IEnumerable ProcessGroupCount(DataRequest.Group group, IQueryable list)
        {
            return list.GroupBy(group.Field).Select("new (Key, Count() as Count)").ToDynamicList();
        }

        /// <summary>
        /// The Key and Values of each group of the rows, in the order the rows come. The rows are
        /// read first, since EF cannot translate a GroupBy that ends a query.
        /// </summary>
        public IEnumerable<object> ProcessGroup(DataRequest.Group group, IQueryable list)
        {
            return ((IEnumerable)list).Cast<object>().ToList()
                .GroupBy(i => i.GetType().GetProperty(group.Field, PropertyFlags).GetValue(i))
                .Select(i => new { i.Key, Values = i.ToList() })
                .ToList();
        }
        #endregion Group

        public int GetCount(IQueryable list)
        {
            return list.Count();
        }

        #region Sort
        /// <summary>
        /// The last sort, made again after a distinct select.
        /// </summary>
        private List<DataRequest.SortColumn> sorts = new List<DataRequest.SortColumn>();

        public void ProcessSorts<T>(List<DataRequest.SortColumn> sortColumns, ref IQueryable list)
        {
            sorts = sortColumns;
            if (sortColumns.Count > 0)
            {
                list = list.OrderBy(string.Join(", ", sortColumns.Select(i => i.ColumnName + (i.IsDescending ? " desc" : string.Empty))));
            }
        }

        public void OrderByColumnName<T>(ref IQueryable list, string columnName)
        {
            list = list.OrderBy(columnName);
        }

        public void SkipTake(ref IQueryable list, int skip, int take)
        {
            list = list.Skip(skip).Take(take);
        }
        #endregion Sort

        /// <summary>
        /// Projects the rows to the listed fields, distinct when asked. EF Core drops an order
        /// that stands before Distinct, so the sort on the selected fields is made again after it.
        /// </summary>
        public void ProcessSelect(IEnumerable<string> selectFields, ref IQueryable list, bool isDistinct)
        {
            list = list.Select("new (" + string.Join(", ", selectFields) + ")");
            if (isDistinct)
            {
                list = list.Distinct();
                ProcessSorts<object>(sorts.Where(i => selectFields.Contains(i.ColumnName, StringComparer.OrdinalIgnoreCase)).ToList(), ref list);
            }
        }
    }
}
