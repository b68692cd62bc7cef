/*
 * Plain data holder for one aggregate: a title, its expression text and a value of any type.
 */
namespace RalbeTor.DataSource
{
    public class QueryGroupAggregateInfo
    {
        public string Title { get; set; }
        public string Expression { get; set; }
        public object Value { get; set; }
    }
}
