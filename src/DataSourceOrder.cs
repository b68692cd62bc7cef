/*
 * One sort key; the request builders apply keys in list order.
 */
using System;

namespace RalbeTor.DataSource
{
    [Serializable]
    public class DataSourceOrder
    {
        public string Field { get; set; }
        public bool IsDescending { get; set; }
    }
}
