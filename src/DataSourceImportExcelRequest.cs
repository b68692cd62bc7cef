/*
 * Names a data source, the path of an Excel file and the column descriptions used with that
 * import.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace RalbeTor.DataSource
{
    [Serializable]
    public class DataSourceImportExcelRequest
    {
        public string DataSourceName { get; set; }
        public string ExcelPath { get; set; }
        public IEnumerable<DataSourceColumn> Columns { get; set; }
    }
}
