/*
 * Describes a query against a named data source: the fields to return, filters, sort order,
 * paging, grouping, free-form JSON parameters and a token. Three flags state whether paging,
 * filtering and sorting are allowed for the request.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace RalbeTor.DataSource
{
    [Serializable()]
    public class DataSourceRequest
    {
        public string DataSourceName { get; set; }
        public IEnumerable<DataSourceFilter> Filters { get; set; }
        public JObject Parameters { get; set; }
        public IEnumerable<DataSourceOrder> SortFields { get; set; }
        public DataSourcePager Pager { get; set; }
        public IEnumerable<DataSourceField> Fields { get; set; }
        public bool AllowPaging { get; set; }
        public bool AllowFiltering { get; set; }
        public bool AllowSorting { get; set; }
        public DataSourceGroup Group { get; set; }
        public string Token { get; set; }
    }
}
