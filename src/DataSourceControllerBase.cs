/*
 * Batch methods build a new list in input order, awaiting each single call before starting the
 * next, so writes happen one at a time. If one item throws, the batch stops there, and earlier
 * items stay done. Summaries default to null and OnResponse does nothing, so a controller
 * overrides only what it needs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RalbeTor.DataSource
{
    /// <summary>
    /// The base of a controller: it must give its items; lookup by key and the single actions
    /// throw NotSupportedException until it overrides them, and each batch action calls the
    /// single one for every item.
    /// </summary>
    public abstract class DataSourceControllerBase<T> : IDataSourceController<T> where T : class, new()
    {
        public DataSourceParameterCollection Parameters { get; set; }

        public abstract Task<IEnumerable<T>> GetDataItems(DataSourceParameterCollection parameters);

        public virtual Task<T> GetByKey(object key)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Null means no summary; PersonController overrides this overload to give a count and an
        /// average age.
        /// </summary>
        public virtual object GetSummary(IEnumerable dataItems, IEnumerable pageItems)
        {
            return null;
        }

        public virtual object GetSummary(DataSourceParameterCollection parameters)
        {
            return null;
        }

        public virtual void OnResponse(IEnumerable dataItems)
        {
        }

        public virtual void OnResponse(DataSourceResponse response)
        {
        }

        public virtual Task<T> Insert(T dataItem)
        {
            throw new NotSupportedException();
        }

        public virtual Task<T> Update(T dataItem)
        {
            throw new NotSupportedException();
        }

        public virtual Task Delete(T dataItem)
        {
            throw new NotSupportedException();
        }

        public virtual Task<T> CustomAction(string actionName, T dataItem)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The list holds what each single Insert returned, which may differ from the input item,
        /// for example by carrying a generated key.
        /// </summary>
        public virtual async Task<IEnumerable<T>> Insert(IEnumerable<T> dataItems)
        {
            var items = new List<T>();
            foreach (var item in dataItems)
            {
                items.Add(await Insert(item));
            }
            return items;
        }

        public virtual async Task<IEnumerable<T>> Update(IEnumerable<T> dataItems)
        {
            var items = new List<T>();
            foreach (var item in dataItems)
            {
                items.Add(await Update(item));
            }
            return items;
        }

        /// <summary>
        /// Deletes stop at the first item that throws.
        /// </summary>
        public virtual async Task Delete(IEnumerable<T> dataItems)
        {
            foreach (var item in dataItems)
            {
                await Delete(item);
            }
        }

        /// <summary>
        /// Every item gets the same action name; with PersonController, a batch "birthday" ages and
        /// saves each person separately.
        /// </summary>
        public virtual async Task<IEnumerable<T>> CustomAction(string actionName, IEnumerable<T> dataItems)
        {
            var items = new List<T>();
            foreach (var item in dataItems)
            {
                items.Add(await CustomAction(actionName, item));
            }
            return items;
        }
    }
}
