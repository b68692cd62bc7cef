/*
 * Adds typed data access to the controller contract: lookup by key, listing by parameters, and
 * insert, update, delete and named custom actions, each in single-item and collection forms. T
 * must be a reference type with a parameterless constructor.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RalbeTor.DataSource
{
    public interface IDataSourceController<T> : IDataSourceController where T : class, new()
    {
        Task<T> GetByKey(object key);
        Task<IEnumerable<T>> GetDataItems(DataSourceParameterCollection parameters);
        Task<IEnumerable<T>> CustomAction(string actionName, IEnumerable<T> dataItems);
        Task<T> CustomAction(string actionName, T dataItem);
        Task Delete(IEnumerable<T> dataItems);
        Task Delete(T dataItem);
        Task<IEnumerable<T>> Insert(IEnumerable<T> dataItems);
        Task<T> Insert(T dataItem);
        Task<IEnumerable<T>> Update(IEnumerable<T> dataItems);
        Task<T> Update(T dataItem);

    }
}
