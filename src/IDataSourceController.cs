/*
 * Declares the untyped part of a data source controller: shared parameters, summaries computed
 * from items or from parameters, and response callbacks taking either items or a whole response.
 */
using Microsoft.AspNetCore.Http;
using System.Collections;
using System.Collections.Generic;

namespace RalbeTor.DataSource
{
    public interface IDataSourceController
    {
        DataSourceParameterCollection Parameters { get; set; }
        object GetSummary(IEnumerable dataItems, IEnumerable pageItems);
        object GetSummary(DataSourceParameterCollection parameters);
        void OnResponse(IEnumerable dataItems);
        void OnResponse(DataSourceResponse response);
    }
}
