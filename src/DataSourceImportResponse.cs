/*
 * Adds the imported JSON item to the file upload details.
 */
using Newtonsoft.Json.Linq;
using System;

namespace RalbeTor.DataSource
{
    [Serializable()]
    public class DataSourceImportResponse : DataSourceFileUploadResponse
    {
        public JToken Item { get; set; }

    }
}
