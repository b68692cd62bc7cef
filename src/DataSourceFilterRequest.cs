/*
 * Request for distinct column values; UseFiltered makes getFilterGenericRequest apply the other
 * Filters alongside SearchText.
 */
using System;

namespace RalbeTor.DataSource
{
    [Serializable]
    public class DataSourceFilterRequest : DataSourceRequest
    {
        public string SearchText { get; set; }
        public bool UseFiltered { get; set; }
    }
}
