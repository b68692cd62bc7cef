/*
 * Extends a data source request with search text and selected values matched through a named value
 * field.
 */
using System;
using System.Collections.Generic;

namespace RalbeTor.DataSource
{
    [Serializable]
	public class DataSourceSelectRequest : DataSourceRequest
	{
		
		public string SearchText { get; set; }
		public IEnumerable<object> Values { get; set; }
		public string ValueField { get; set; }
		public bool ShowSelected { get; set; }

	}
}
