/*
 * Extends the export request with recipient, copy and blind-copy lists, subject and body text,
 * plus a code, name and file name, all plain strings.
 */
namespace RalbeTor.DataSource
{
    public class DataSourceEmailRequest : DataSourceExportRequest
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string FileName { get; set; }
        public string To { get; set; }
        public string Bcc { get; set; }
        public string Cc { get; set; }
        public string Body { get; set; }
        public string Subject { get; set; }
    }
}
