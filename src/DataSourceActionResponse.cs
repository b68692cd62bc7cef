/*
 * Holds an action's result, either one item in DataItem or several in DataItems.
 */
using System;
using System.Collections.Generic;

namespace RalbeTor.DataSource
{
    [Serializable()]
    public class DataSourceActionResponse<T>
    {
        public T DataItem { get; set; }
        public IEnumerable<T> DataItems { get; set; }
    }
}
