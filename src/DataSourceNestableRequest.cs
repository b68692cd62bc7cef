/*
 * Adds a parent field and value; getGenericRequest turns them into an always-applied equality
 * filter with server filtering forced on.
 */
using System;

namespace RalbeTor.DataSource
{
    [Serializable]
    public class DataSourceNestableRequest : DataSourceRequest
    {
        public bool IsOnPromise { get; set; }
        public string ParentField { get; set; }
        public object ParentValue { get; set; }
    }
}
