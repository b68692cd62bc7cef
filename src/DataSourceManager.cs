/*
 * Turns client data-source requests into DataRequest objects and runs them against the items an
 * IDataSourceController<T> supplies. Each read path builds a DataSourceParameterCollection, asks
 * the controller for items, wraps them as an IQueryable, lets
 * GenericWebApiManagerResponseMessageForGet apply filtering, sorting and paging, and copies count,
 * skip, take and rows into a DataSourceResponse. The controller is then notified through its
 * OnResponse hooks. Separate builders produce the DataRequest for normal lists, select lists and
 * distinct-value filter lists, while InvokeAction routes writes straight to the controller.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using RalbeTor.Core.Extensions;
using Newtonsoft.Json.Linq;
using Microsoft.AspNetCore.Http;
using System;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Reflection;

namespace RalbeTor.DataSource
{
    /// <summary>
    /// Non-generic base that holds the constant shared by every DataSourceManager&lt;T&gt;.
    /// </summary>
    public class DataSourceManager
    {

        /// <summary>
        /// Threshold for selected values in select lists: below it each value becomes an OR'd
        /// equality filter run by the query, at or above it getSelectGenericRequest adds no filter
        /// and GetSelectDataItems filters the loaded rows in memory instead.
        /// </summary>
        protected const int WhereCriteriaLimit = 100;
    }

    public class DataSourceManager<T> : DataSourceManager where T : class, new()
    {
        /// <summary>
        /// Controller that supplies items and performs writes; every public method here routes its
        /// data access through it.
        /// </summary>
        protected IDataSourceController<T> DataSource { get; set; }

        public DataSourceManager(IHttpContextAccessor httpContextAccessor, IDataSourceController<T> dataSourceControllerBase)
        {
            DataSource = dataSourceControllerBase;
        }

        /// <summary>
        /// Full list read with paging, sorting, filtering, grouping and summary, all done by
        /// getResponse.
        /// </summary>
        public async Task<DataSourceResponse> GetDataItems(DataSourceRequest request)
        {
            return await getResponse(request);

        }

        /// <summary>
        /// Fetches one item by key. The controller's own GetByKey is used when its type declares
        /// that method or KeyField is blank; otherwise the key becomes a string eq filter run
        /// through getResponse with paging and sorting off, and the first row is kept. For KeyField
        /// "Id" and Key 5 the filter is Id eq "5". Response.Item stays unset when nothing matches.
        /// </summary>
        public async Task<DataSourceDetailResponse> GetByKey(DataSourceDetailRequest request)
        {
            DataSourceDetailResponse response = new DataSourceDetailResponse();

            bool isOverridden = isMethodOverridden("GetByKey");
            if (isOverridden || string.IsNullOrWhiteSpace(request.KeyField))
            {
                // Parameters go on the controller itself because its GetByKey receives only the
                // key.
                DataSource.Parameters = new DataSourceParameterCollection(request.Parameters);
                response.Item = await DataSource.GetByKey(request.Key);
            }
            else
            {
                // Key must be non-null on this path, since ToString is called on it; the filter
                // value is stored as a string.
                var filter = new DataSourceFilter() { Field = request.KeyField, Operator = "eq", Value = request.Key.ToString() };
                DataSourceResponse itemsResponse = await getResponse(new DataSourceRequest { AllowFiltering = true, AllowPaging = false, AllowSorting = false, DataSourceName = request.DataSourceName, Parameters = request.Parameters, Filters = new List<DataSourceFilter>() { filter } });
                // Only the first row is kept; any further matches are ignored.
                foreach (var item in itemsResponse.DataItems)
                {
                    response.Item = item;
                    break;
                }
            }

            return response;
        }

        /// <summary>
        /// Looks up the public method by name on the controller's runtime type; any declaring type
        /// other than DataSourceControllerBase&lt;T&gt;, such as a subclass that overrides it,
        /// counts as overridden.
        /// </summary>
        private bool isMethodOverridden(string method)
        {
            return DataSource.GetType().GetMethod(method).DeclaringType != typeof(DataSourceControllerBase<T>);
        }

        /// <summary>
        /// Shared list pipeline for GetDataItems and the GetByKey fallback: translate the request,
        /// fetch items, apply the request to them, compute the summary, then notify the controller.
        /// </summary>
        private async Task<DataSourceResponse> getResponse(DataSourceRequest request)
        {
            DataSourceParameterCollection parameters = new DataSourceParameterCollection(request.Parameters);

            DataRequest genericRequest = getGenericRequest(request);

            // Request and DataRequest are attached before GetDataItems so the controller can read
            // the paging, filters and sort the client asked for.
            parameters.Request = request;
            parameters.DataRequest = genericRequest;

            IEnumerable<T> dataItemList = await DataSource.GetDataItems(parameters);
            IQueryable<T> dataItems;

            // Queryable sources stay queryable so ManageRequest can compose the query; for Entity
            // Framework Core queries AsNoTracking keeps loaded rows out of the change tracker.
            // Plain lists are wrapped in memory with AsQueryable.
            if (dataItemList is IQueryable<T>)
            {
                dataItems = (dataItemList as IQueryable<T>).AsNoTracking();
            }
            else
            {
                dataItems = dataItemList.AsQueryable();
            }

            DataSourceResponse response = new DataSourceResponse();
            var genericResponse = new GenericWebApiManagerResponseMessageForGet();
            // ManageRequest applies the DataRequest; its count, paging values and rows are copied
            // into the response below.
            genericResponse.ManageRequest<T>(dataItems, genericRequest);

            response.Count = genericResponse.Count;
            response.Skip = genericResponse.Skip;
            response.Take = genericResponse.Take;
            response.DataItems = genericResponse.DataList;
            response.Parameters = parameters;

            object summary;

            // The IQueryable<T> test must come first: every IQueryable<T> is also an
            // IEnumerable<T>, so reversing the checks would always pick the enumerable GetSummary
            // overload. The last branch covers a summary source of neither type.
            if (genericResponse.DataItemsForSummary is IQueryable<T>)
            {
                summary = DataSource.GetSummary(genericResponse.DataItemsForSummary as IQueryable<T>, genericResponse.DataList as IEnumerable<T>);
            }
            else if (genericResponse.DataItemsForSummary is IEnumerable<T>)
            {
                summary = DataSource.GetSummary(genericResponse.DataItemsForSummary as IEnumerable<T>, genericResponse.DataList as IEnumerable<T>);
            }
            else
            {
                summary = DataSource.GetSummary(genericResponse.DataItemsForSummary, genericResponse.DataList);
            }

            // A null summary leaves Summary unset; any other object is converted to a JToken.
            if (summary != null)
            {
                response.Summary = JToken.FromObject(summary);
            }
            // Both hooks run: first with the whole response, then with the rows, typed as
            // IEnumerable<T> when the list is one and untyped otherwise.
            DataSource.OnResponse(response);
            if (response.DataItems is IEnumerable<T>)
            {
                DataSource.OnResponse(response.DataItems as IEnumerable<T>);
            }
            else
            {
                DataSource.OnResponse(response.DataItems);
            }
            return response;
        }

        /// <summary>
        /// Translates a DataSourceRequest into a DataRequest whose root filter is an AND group.
        /// With no Pager, Skip is 0 and Take and PageSize are int.MaxValue, so every row is
        /// returned. Client filters, sort fields and grouping are then appended in the order given.
        /// </summary>
        protected DataRequest getGenericRequest(DataSourceRequest request)
        {
            DataRequest genericRequest = new DataRequest
            {
                Skip = request.Pager == null ? 0 : request.Pager.Skip,
                Take = request.Pager == null ? int.MaxValue : request.Pager.Take,
                PageSize = request.Pager == null ? int.MaxValue : request.Pager.Take,
                IsServerSorting = request.AllowSorting,
                IsServerPaging = request.AllowPaging,
                IsServerFiltering = request.AllowFiltering,
                Filter = new DataFilter { Logic = "and" }
            };

            // Alias of the root AND group's list, so adds below go straight into
            // genericRequest.Filter.
            var filters = genericRequest.Filter.Filters;

            // A nestable request always gets a parent equality filter, and server filtering is
            // forced on even when AllowFiltering is false, so only children of the given parent
            // come back.
            if (request is DataSourceNestableRequest)
            {
                var nestableRequest = request as DataSourceNestableRequest;

                genericRequest.IsServerFiltering = true;
                genericRequest.Filter.Filters.Add(new DataFilter
                {
                    Field = nestableRequest.ParentField,
                    Operator = "equal",
                    Value = new JValue(nestableRequest.ParentValue)
                });
            }

            if (request.Filters != null)
            {
                foreach (var filter in request.Filters)
                {
                    // Array values: exactly two values with a between or btw operator, in any
                    // case, become a range; any other non-empty array becomes an OR of equalities.
                    // An empty array adds no filter.
                    if (filter.IsEnumerable())
                    {
                        var values = filter.GetValues();
                        // Operator is read only when there are exactly two values, so for other
                        // arrays it is ignored.
                        if (values.Count() == 2 && (filter.Operator.ToLower() == "between" || filter.Operator.ToLower() == "btw"))
                        {
                            var first = values.First();
                            var last = values.Last();

                            // Each bound is skipped when blank, giving an open range: ["", "10"]
                            // adds only Field <= 10, and ["5", ""] only Field >= 5.
                            if (!string.IsNullOrWhiteSpace(first.ToString()))
                            {
                                filters.Add(new DataFilter
                                {
                                    Field = filter.Field,
                                    Format = filter.Format,
                                    Operator = "greaterthanorequal",
                                    Value = first
                                });
                            }

                            if (!string.IsNullOrWhiteSpace(last.ToString()))
                            {
                                filters.Add(new DataFilter
                                {
                                    Field = filter.Field,
                                    Format = filter.Format,
                                    Operator = "lessthanorequal",
                                    Value = last
                                });
                            }
                        }
                        else if (values.Count() > 0)
                        {
                            // For ["a", "b"] this gives (Field equal a OR Field equal b), nested
                            // under the root AND.
                            var orFilter = new DataFilter
                            {
                                Logic = "or"
                            };

                            foreach (var val in values)
                            {
                                orFilter.Filters.Add(new DataFilter
                                {
                                    Field = filter.Field,
                                    Format = filter.Format,
                                    Operator = "equal",
                                    Value = val
                                });
                            }
                            filters.Add(orFilter);
                        }
                    }
                    else
                    {
                        // Single values keep the client's operator as given; the value is
                        // converted to a string and a null Value stays null.
                        filters.Add(new DataFilter
                        {
                            Field = filter.Field,
                            Format = filter.Format,
                            Operator = filter.Operator,
                            Value = filter.Value == null ? null : filter.Value.ToObject<string>()
                        });
                    }
                }
            }

            // Sort keys are added in list order, so the first one is the primary sort.
            if (request.SortFields != null)
            {
                foreach (var order in request.SortFields)
                {
                    if (order.IsDescending)
                    {
                        genericRequest.AddSortDesc(order.Field);
                    }
                    else
                    {
                        genericRequest.AddSort(order.Field);
                    }
                }
            }

            if (request.Group != null)
            {
                // Grouping copies the group field, current key and collapsed keys unchanged.
                genericRequest.Grouping = new DataRequest.Group
                {
                    Field = request.Group.GroupBy,
                    CurrentKey = request.Group.CurrentKey,
                    CollapsedKeys = request.Group.CollapsedKeys
                };

                if (request.Group.Aggregates != null)
                {
                    foreach (var aggregate in request.Group.Aggregates)
                    {
                        // Enum.Parse is case-sensitive and throws ArgumentException when
                        // FunctionName is not a GroupAggregateFunctions member name, failing the
                        // whole request.
                        genericRequest.Grouping.Aggregates.Add(new DataRequest.GroupAggregate
                        {
                            Field = aggregate.Field,
                            Expression = aggregate.Expression,
                            Title = aggregate.Title,
                            Function = (DataRequest.GroupAggregateFunctions)System.Enum.Parse(typeof(DataRequest.GroupAggregateFunctions), aggregate.FunctionName)
                        });
                    }
                }
            }

            return genericRequest;
        }

        /// <summary>
        /// Reads rows for a select list. Unlike getResponse it applies Distinct to queryable
        /// sources, computes no summary, and handles a large set of selected values by filtering
        /// the loaded rows in memory after ManageRequest rather than in the query.
        /// </summary>
        public async Task<DataSourceResponse> GetSelectDataItems(DataSourceSelectRequest request)
        {
            DataSourceParameterCollection parameters = new DataSourceParameterCollection(request.Parameters);
            DataRequest genericRequest = getSelectGenericRequest(request);
            DataSourceResponse response = new DataSourceResponse();
            parameters.Request = request;
            parameters.DataRequest = genericRequest;

            IEnumerable<T> dataItemList = await DataSource.GetDataItems(parameters);
            IQueryable dataItems;

            if (dataItemList is IQueryable<T>)
            {
                var items = (dataItemList as IQueryable<T>).AsNoTracking();
                // Distinct is applied only on the queryable branch; in-memory lists keep
                // duplicates.
                dataItems = items.Distinct();
            }
            else
            {
                dataItems = dataItemList.AsQueryable();
            }

            var genericResponse = new GenericWebApiManagerResponseMessageForGet();
            genericResponse.ManageRequest<T>(dataItems, genericRequest);

            response.Count = genericResponse.Count;
            response.Skip = genericResponse.Skip;
            response.Take = genericResponse.Take;

            response.Parameters = parameters;

            //Server datada calistiginda Skip Take request ile gelecegi icin burda tekrar yapmiyoruz.

            if (request.ShowSelected)
            {
                // Only the large case is handled here; fewer than WhereCriteriaLimit values were
                // already turned into a query filter by getSelectGenericRequest.
                if (request.Values != null)
                {
                    if (request.Values.Count() >= WhereCriteriaLimit)
                    {
                        // ValueField must name a public property of T, otherwise an exception
                        // naming the model and field is thrown.
                        var itemProperty = typeof(T).GetProperty(request.ValueField);
                        if (itemProperty == null)
                        {
                            throw new Exception("RalbeTor: " + typeof(T).Name + " modelinde " + request.ValueField + " property bulunmuyor");
                        }
                        var list = genericResponse.DataList as IEnumerable<T>;
                        // Matches by comparing string forms, so a selected value 5 matches a
                        // property value "5". Count is taken after this filter, so it reflects
                        // only the selected rows.
                        list = list.Where(i => request.Values.Any(j => j.ToString() == itemProperty.GetValue(i).ToString()));
                        response.Count = list.Count();

                        // When getSelectGenericRequest switched paging off to load every row,
                        // paging is applied here instead: with Skip 20 and Take 10 the matched
                        // rows 21 to 30 are returned.
                        if (genericRequest.ServerPagingDisabledTemporarily)
                        {
                            list = list.Skip(response.Skip).Take(response.Take);
                        }

                        genericResponse.DataList = list;
                    }
                }
            }

            response.DataItems = genericResponse.DataList;

            DataSource.OnResponse(response);
            if (response.DataItems is IEnumerable<T>)
            {
                DataSource.OnResponse(response.DataItems as IEnumerable<T>);
            }
            else
            {
                DataSource.OnResponse(response.DataItems);
            }
            return response;

        }

        /// <summary>
        /// Builds the DataRequest for a select list; Pager must be non-null. Search text and
        /// selected values each produce an OR group; one group becomes the root filter and two are
        /// wrapped in an AND. With no groups server filtering is off, otherwise it follows
        /// AllowFiltering.
        /// </summary>
        protected DataRequest getSelectGenericRequest(DataSourceSelectRequest request)
        {
            DataRequest dataRequest = new DataRequest
            {
                Skip = request.Pager.Skip,
                Take = request.Pager.Take,
                IsServerSorting = request.AllowSorting,
                IsServerPaging = request.AllowPaging
            };

            if (request.SortFields != null)
            {
                foreach (var order in request.SortFields)
                {
                    if (order.IsDescending)
                    {
                        dataRequest.AddSortDesc(order.Field);
                    }
                    else
                    {
                        dataRequest.AddSort(order.Field);
                    }
                }
            }
            List<DataFilter> filters = new List<DataFilter>();

            // Search uses contains on every field whose search flag is not explicitly false;
            // Fields must be non-null whenever SearchText is set.
            if (!string.IsNullOrEmpty(request.SearchText))
            {
                var filterOr = new DataFilter
                {
                    Logic = "or",
                };

                foreach (var field in request.Fields)
                {
                    if (field.search.HasValue && field.search.Value == false) { }
                    else
                        filterOr.Filters.Add(new DataFilter
                        {
                            Field = field.field,
                            Operator = "contains",
                            Value = request.SearchText
                        });
                }
                filters.Add(filterOr);
            }

            if (request.ShowSelected)
            {
                if (request.Values != null)
                {
                    // Each selected value is converted with AsJToken and compared with equal on
                    // ValueField, so 3 values give three OR'd filters.
                    if (request.Values.Count() < WhereCriteriaLimit)
                    {
                        //WHERE [Value] IN ("1", "2") sql query generated
                        var filterIn = new DataFilter
                        {
                            Logic = "or",
                        };

                        foreach (var value in request.Values)
                        {
                            filterIn.Filters.Add(new DataFilter
                            {
                                Field = request.ValueField,
                                Operator = "equal",
                                Value = value.AsJToken()
                            });
                        }
                        filters.Add(filterIn);

                    }
                    else
                    {
                        // At or above the limit no filter is added; server paging is switched off
                        // and flagged so GetSelectDataItems can load every row, keep the selected
                        // ones and page them afterwards.
                        if (dataRequest.IsServerPaging)
                        {
                            dataRequest.IsServerPaging = false;
                            dataRequest.ServerPagingDisabledTemporarily = true;
                        }
                    }
                }
            }
            // With no filter groups there is nothing to filter on, so server filtering is off.
            if (filters.Count == 0)
            {
                
                dataRequest.IsServerFiltering = false;
            }
            else
            {
                //196721 select rest api tarafından filtrelenmediği için burada acıyoruz
                dataRequest.IsServerFiltering = request.AllowFiltering;
                // One group is used directly as the root; search and selected-value groups
                // together are combined with AND, so rows must match the search and be selected.
                if (filters.Count == 1)
                {
                    dataRequest.Filter = filters.Single();
                }
                else
                {
                    dataRequest.Filter = new DataFilter
                    {
                        Logic = "and",
                        Filters = filters
                    };
                }
            }

            return dataRequest;
        }

        /// <summary>
        /// Builds the DataRequest for a distinct-values list: it projects the requested fields,
        /// sets IsDistinct and always uses server paging, so a page holds unique value
        /// combinations. Without UseFiltered only the search text narrows the values; with it the
        /// request's other filters apply too.
        /// </summary>
        protected DataRequest getFilterGenericRequest(DataSourceFilterRequest request)
        {
            var dataRequest = new DataRequest
            {
                Skip = request.Pager.Skip,
                Take = request.Pager.Take,
                IsServerSorting = request.AllowSorting,
                IsServerPaging = true,
                IsDistinct = true,
                SelectFields = request.Fields.Select(i => i.@field)
            };

            // UseFiltered rebuilds the request with an empty AND root filter; every other setting
            // matches the first build.
            if (request.UseFiltered)
            {
                dataRequest = new DataRequest
                {
                    Skip = request.Pager.Skip,
                    Take = request.Pager.Take,
                    IsServerSorting = request.AllowSorting,
                    IsServerPaging = true,
                    IsDistinct = true,
                    SelectFields = request.Fields.Select(i => i.@field),
                    Filter = new DataFilter { Logic = "and" }
                };
            }
            if (request.SortFields != null)
            {
                foreach (var order in request.SortFields)
                {
                    if (order.IsDescending)
                    {
                        dataRequest.AddSortDesc(order.Field);
                    }
                    else
                    {
                        dataRequest.AddSort(order.Field);
                    }
                }
            }
            if (request.UseFiltered)
            {

                DataFilter filtersFiltered = null, filtersSearch = null;

                // Client filters are translated as in getGenericRequest, but into their own AND
                // group rather than the root.
                if (request.Filters != null && request.Filters.Count() > 0)
                {
                    filtersFiltered = new DataFilter
                    {
                        Logic = "and"
                    };

                    foreach (var filter in request.Filters)
                    {
                        if (filter.IsEnumerable())
                        {
                            var values = filter.GetValues();
                            if (values.Count() == 2 && (filter.Operator.ToLower() == "between" || filter.Operator.ToLower() == "btw"))
                            {
                                var first = values.First();
                                var last = values.Last();

                                if (!string.IsNullOrWhiteSpace(first.ToString()))
                                {
                                    filtersFiltered.Filters.Add(new DataFilter
                                    {
                                        Field = filter.Field,
                                        Format = filter.Format,
                                        Operator = "greaterthanorequal",
                                        Value = first
                                    });
                                }

                                if (!string.IsNullOrWhiteSpace(last.ToString()))
                                {
                                    filtersFiltered.Filters.Add(new DataFilter
                                    {
                                        Field = filter.Field,
                                        Format = filter.Format,
                                        Operator = "lessthanorequal",
                                        Value = last
                                    });
                                }
                            }
                            else if (values.Count() > 0)
                            {
                                var orFilter = new DataFilter
                                {
                                    Logic = "or"
                                };

                                foreach (var value in values)
                                {
                                    orFilter.Filters.Add(new DataFilter
                                    {
                                        Field = filter.Field,
                                        Format = filter.Format,
                                        Operator = "equal",
                                        Value = value
                                    });
                                }
                                filtersFiltered.Filters.Add(orFilter);
                            }
                        }
                        else
                        {
                            filtersFiltered.Filters.Add(new DataFilter
                            {
                                Field = filter.Field,
                                Format = filter.Format,
                                Operator = filter.Operator,
                                Value = filter.Value == null ? null : filter.Value.ToObject<string>()
                            });
                        }
                    }
                }

                // Search text becomes an OR of contains filters over the searchable fields.
                if (!string.IsNullOrEmpty(request.SearchText))
                {
                    filtersSearch = new DataFilter
                    {
                        Logic = "or",
                    };

                    foreach (var field in request.Fields)
                    {

                        if (field.search.HasValue && field.search.Value == false) { }
                        else
                            filtersSearch.Filters.Add(new DataFilter
                            {
                                Field = field.field,
                                Operator = "contains",
                                Value = request.SearchText
                            });
                    }
                }
                // The groups that exist decide the root: both are ANDed, so a value must satisfy
                // the filters and the search; one group becomes the root alone; none turns server
                // filtering off.
                if (filtersFiltered != null && filtersSearch != null)
                {
                    dataRequest.IsServerFiltering = true;
                    dataRequest.Filter = new DataFilter { Logic = "and" };
                    dataRequest.Filter.Filters.Add(filtersFiltered);
                    dataRequest.Filter.Filters.Add(filtersSearch);
                }
                else if (filtersFiltered != null)
                {
                    dataRequest.IsServerFiltering = true;
                    dataRequest.Filter = filtersFiltered;
                }
                else if (filtersSearch != null)
                {
                    dataRequest.IsServerFiltering = true;
                    dataRequest.Filter = filtersSearch;
                }
                else
                    dataRequest.IsServerFiltering = false;
            }
            else
            {
                // Without UseFiltered only the search text applies, as an OR root; the request's
                // Filters are not used.
                if (!string.IsNullOrEmpty(request.SearchText))
                {
                    dataRequest.IsServerFiltering = true;
                    dataRequest.Filter = new DataFilter
                    {
                        Logic = "or"
                    };

                    foreach (var field in request.Fields)
                    {

                        if (field.search.HasValue && field.search.Value == false) { }
                        else
                            dataRequest.Filter.Filters.Add(new DataFilter
                            {
                                Field = field.field,
                                Operator = "contains",
                                Value = request.SearchText
                            });
                    }
                }
                else
                    dataRequest.IsServerFiltering = false;
            }

            return dataRequest;
        }

        /// <summary>
        /// Runs the distinct-values pipeline: builds the filter request, marks the parameter
        /// collection with IsFilterRequest so the controller can tell this read apart, fetches and
        /// applies it, then notifies the controller. No summary is computed.
        /// </summary>
        public async Task<DataSourceResponse> GetFilterDataItems(DataSourceFilterRequest request)
        {
            DataRequest genericRequest = getFilterGenericRequest(request);
            DataSourceParameterCollection parameters = new DataSourceParameterCollection(request.Parameters);
            parameters.IsFilterRequest = true;
            IEnumerable<T> dataItemList = await DataSource.GetDataItems(parameters);
            IQueryable dataItems;

            if (dataItemList is IQueryable<T>)
            {
                dataItems = (dataItemList as IQueryable<T>).AsNoTracking();
            }
            else
            {
                dataItems = dataItemList.AsQueryable();
            }

            var genericResponse = new GenericWebApiManagerResponseMessageForGet();
            genericResponse.ManageRequest<T>(dataItems, genericRequest);

            DataSourceResponse response = new DataSourceResponse();

            response.Count = genericResponse.Count;
            response.Skip = genericResponse.Skip;
            response.Take = genericResponse.Take;

            response.DataItems = genericResponse.DataList;
            response.Parameters = parameters;

            DataSource.OnResponse(response);
            if (response.DataItems is IEnumerable<T>)
            {
                DataSource.OnResponse(response.DataItems as IEnumerable<T>);
            }
            else
            {
                DataSource.OnResponse(response.DataItems);
            }
            return response;
        }

        /// <summary>
        /// Dispatches a write by ActionName, compared case-insensitively, so ActionName must be
        /// non-null. insert, update and delete go to the matching controller method and any other
        /// name goes to CustomAction with its original casing. Each call uses DataItems when it is
        /// non-null, else DataItem, and the result fills the matching response field.
        /// </summary>
        public async Task<DataSourceActionResponse<T>> InvokeAction(DataSourceActionRequest<T> request)
        {
            DataSourceActionResponse<T> response = new DataSourceActionResponse<T>();
            // Parameters are set on the controller before the call, since the write methods
            // receive only the items.
            DataSource.Parameters = new DataSourceParameterCollection(request.Parameters);

            switch (request.ActionName.ToLower())
            {
                case "insert":
                    if (request.DataItems != null)
                        response.DataItems = await DataSource.Insert(request.DataItems);
                    else
                        response.DataItem = await DataSource.Insert(request.DataItem);

                    break;
                case "update":

                    if (request.DataItems != null)
                        response.DataItems = await DataSource.Update(request.DataItems);
                    else
                        response.DataItem = await DataSource.Update(request.DataItem);

                    break;
                // Delete results are not returned, so both response fields stay unset.
                case "delete":

                    if (request.DataItems != null)
                        await DataSource.Delete(request.DataItems);
                    else
                        await DataSource.Delete(request.DataItem);

                    break;
                default:
                    if (request.DataItems != null)
                        response.DataItems = await DataSource.CustomAction(request.ActionName, request.DataItems);
                    else
                        response.DataItem = await DataSource.CustomAction(request.ActionName, request.DataItem);

                    break;
            }

            return response;
        }

    }
}
