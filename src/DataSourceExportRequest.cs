/*
 * Extends DataSourceRequest, so it keeps the same paging, sorting and filtering settings, and adds
 * an output type, title, chosen columns, a single item or key with its key field, and a file
 * extension.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace RalbeTor.DataSource
{
    public class DataSourceExportRequest : DataSourceRequest
    {
        public string Type { get; set; }
        public string Title { get; set; }
        public JObject Item { get; set; }
        public object Key { get; set; }
        public IEnumerable<DataSourceColumn> Columns { get; set; }
        public string KeyField { get; set; }
        public string FileExtension { get; set; }
    }
}
