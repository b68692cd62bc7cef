/*
 * Field entry for select and filter lists; search set to false drops the field from text search,
 * while null or true keeps it.
 */
using System;

namespace RalbeTor.DataSource
{
    [Serializable]
    public class DataSourceField
    {
        public string format { get; set; }
        public string field { get; set; }
        public string title { get; set; }
        public bool? search { get; set; }
    }
}
