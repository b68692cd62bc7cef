/*
 * Describes an uploaded file by its key, URL, file name and identifier.
 */
using System;

namespace RalbeTor.DataSource
{
    [Serializable()]
    public class DataSourceFileUploadResponse
    {
        public string Key { get; set; }
        public string Url { get; set; }
        public string FileName { get; set; }
        public Guid FileId { get; set; }

    }
}
