/*
 * Wraps one untyped item returned for a detail lookup.
 */
using System;

namespace RalbeTor.DataSource
{
    [Serializable()]
    public class DataSourceDetailResponse
    {
        public object Item { get; set; }
    }
}
