using System.Collections.Generic;

namespace RalbeTor.DataSource
{
    /// <summary>
    /// Where a query runs and the parameters it takes; with no ConnectionString it runs on the
    /// DataContext's own connection.
    /// </summary>
    public class SelectQueryOptions
    {
        public SelectQueryOptions()
        {
            Parameters = new List<SelectQueryParameter>();
        }

        public string ConnectionString { get; set; }
        public List<SelectQueryParameter> Parameters { get; set; }

        public void AddParameters(IEnumerable<SelectQueryParameter> parameters)
        {
            Parameters.AddRange(parameters);
        }
    }

    public class SelectQueryParameter
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }
}
