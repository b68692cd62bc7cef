/*
 * Column description carried by export and Excel import requests; the internal Property holds
 * reflection metadata usable only inside this assembly.
 */
using System;
using System.Reflection;

namespace RalbeTor.DataSource
{
    [Serializable]
    public class DataSourceColumn
    {
        public string Field { get; set; }
        internal PropertyInfo Property { get; set; }

        public string Title { get; set; }
        public int Width { get; set; }
        public string Format { get; set; }
        public string Function { get; set; }
    }
}
