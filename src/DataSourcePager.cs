/*
 * Paging window: Skip rows are passed over, then at most Take returned.
 */
using System;

namespace RalbeTor.DataSource
{
    [Serializable]
    public class DataSourcePager
    {
        public int Skip { get; set; }
        public int Take { get; set; }
    }
}
