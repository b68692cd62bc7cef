/*
 * Reports an Excel import's workbook path, collected messages and row count.
 */
using System;
using System.Collections.Generic;

namespace RalbeTor.DataSource
{
    [Serializable()]
    public class DataSourceImportExcelResponse
    {
        public DataSourceImportExcelResponse()
        {
            // Starting with an empty list keeps Messages non-null until a caller assigns it.
            this.Messages = new List<string>();
        }
        public string ExcelPath { get; set; }
        public IEnumerable<string> Messages { get; set; }
        public int RowCount { get; set; }

    }
}
