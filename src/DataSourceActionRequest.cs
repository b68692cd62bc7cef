/*
 * Payload for DataSourceManager.InvokeAction: ActionName picks insert, update, delete or a custom
 * action, applied to DataItems when it is non-null, else to DataItem.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace RalbeTor.DataSource
{
    [Serializable]
    public class DataSourceActionRequest<T> where T : class, new()
    {
        public string ActionName { get; set; }
        public T DataItem { get; set; }
        public IEnumerable<T> DataItems { get; set; }
        public JObject Parameters { get; set; }
    }
}
