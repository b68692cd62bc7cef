/*
 * Carries a phone number, a code and a message text for an SMS.
 */
using System;

namespace RalbeTor.DataSource
{
    [Serializable()]
    public class DataSourcePostSmsRequest
    {
        public string PhoneNumber { get; set; }
        public string Code { get; set; }
        public string Message { get; set; }
    }
}
