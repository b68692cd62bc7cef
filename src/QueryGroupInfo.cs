/*
 * Plain data holder that pairs a group key with a JSON array and a data table.
 */
namespace RalbeTor.DataSource;

public class QueryGroupInfo
{
    public object Key { get; set; }
    public Newtonsoft.Json.Linq.JArray Values { get; set; }
    public System.Data.DataTable Table { get; set; }
}
