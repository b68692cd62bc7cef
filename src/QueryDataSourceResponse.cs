/*
 * Adds a DataTable holding the query result to a data source response.
 */
using System;
using System.Data;

namespace RalbeTor.DataSource
{
    [Serializable()]
    public class QueryDataSourceResponse: DataSourceResponse
    {
        public DataTable Table { get; set; }
    }
}
