/*
 * Checks DataSourceManager end to end. Each Theory runs once on an in-memory list and once on an
 * EF Core query, chosen by useEf, so both query paths must give the same rows. Helpers build the
 * shared request shapes, and Rows flattens a response into names and bracketed group headers so
 * whole pages compare as string arrays. Later tests pin the edge rules: between and date bounds,
 * collapsed groups across pages, text search on non-text fields, the hundred-value switch for
 * selected values, and fallbacks for keys and unknown actions. Tests that insert reuse the
 * controller, so their next call sees the new person.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RalbeTor.DataSource.Tests
{
    /// <summary>
    /// Each call of DataSourceManager, on a list and on an EF Core query, then the rules they
    /// rest on.
    /// </summary>
    public class DataSourceManagerTests
    {
        /// <summary>
        /// Items by name, group headers as "[Key Count Start-FinishIndex]" with "c" when collapsed.
        /// </summary>
        private static List<string> Rows(DataSourceResponse response, string field = "Name")
        {
            // A row is a data item when its JSON has no "isGroup" property. A null group key
            // prints as nothing, giving "[ 1 1-1]".
            return response.DataItems.Cast<object>().Select(i => JToken.FromObject(i)).Select(i => i["isGroup"] == null
                ? (string)i[field]
                : $"[{i["Key"]} {i["Count"]} {i["Start"]}-{i["FinishIndex"]}{((bool)i["IsCollapsed"] ? " c" : "")}]").ToList();
        }

        private static DataSourceManager<Person> Manager(PeopleController controller)
        {
            return new DataSourceManager<Person>(null, controller);
        }

        /// <summary>
        /// Groups by City and sorts rows by Name within each group. The params keys are the groups
        /// sent collapsed.
        /// </summary>
        private static DataSourceRequest Grouped(int skip, int take, params object[] collapsed)
        {
            return new DataSourceRequest
            {
                AllowPaging = true,
                AllowSorting = true,
                SortFields = new[] { new DataSourceOrder { Field = "Name" } },
                Pager = new DataSourcePager { Skip = skip, Take = take },
                Group = new DataSourceGroup { GroupBy = "City", CollapsedKeys = collapsed }
            };
        }

        /// <summary>
        /// Pages hold two rows. City is marked not searchable, so search text is tested only on
        /// Name and Age. Values are Id values, matched through ValueField.
        /// </summary>
        private static DataSourceSelectRequest Select(string search, bool showSelected, IEnumerable<object> values, int skip = 0)
        {
            return new DataSourceSelectRequest
            {
                AllowFiltering = true,
                AllowPaging = true,
                AllowSorting = true,
                SortFields = new[] { new DataSourceOrder { Field = "Name" } },
                Pager = new DataSourcePager { Skip = skip, Take = 2 },
                Fields = new[] { new DataSourceField { field = "Name" }, new DataSourceField { field = "City", search = false }, new DataSourceField { field = "Age" } },
                SearchText = search,
                ShowSelected = showSelected,
                ValueField = "Id",
                Values = values
            };
        }

        /// <summary>
        /// Always carries an Age &gt; 30 filter, which matters only when UseFiltered is set; a Take
        /// of 10 covers every city.
        /// </summary>
        private static DataSourceFilterRequest Dropdown(string search, bool useFiltered)
        {
            return new DataSourceFilterRequest
            {
                Pager = new DataSourcePager { Skip = 0, Take = 10 },
                Fields = new[] { new DataSourceField { field = "City" } },
                Filters = new[] { new DataSourceFilter { Field = "Age", Operator = "gt", Value = "30" } },
                SearchText = search,
                UseFiltered = useFiltered
            };
        }

        [Theory, InlineData(false), InlineData(true)]
        public async Task GridPageFiltersSortsPagesAndSummarises(bool useEf)
        {
            var controller = PeopleController.Create(useEf);
            var request = new DataSourceRequest
            {
                AllowFiltering = true,
                AllowSorting = true,
                AllowPaging = true,
                Filters = new[] { new DataSourceFilter { Field = "Age", Operator = "gt", Value = "24" } },
                SortFields = new[] { new DataSourceOrder { Field = "Age", IsDescending = true } },
                Pager = new DataSourcePager { Skip = 1, Take = 2 },
                Parameters = JObject.Parse("{\"tenant\": 7}")
            };

            var response = await Manager(controller).GetDataItems(request);

            // The five people over 24, by age descending, are Cem 41, Dan 35, Ann 30, Eve 28 and
            // Bob 25; skipping one and taking two leaves Dan and Ann.
            Assert.Equal(new[] { "Dan", "Ann" }, Rows(response));
            // Count is the filtered total of 5, not the page size.
            Assert.Equal((5, 1, 2), (response.Count, response.Skip, response.Take));
            // The summary covers all five filtered people, not just the page: 41 + 35 + 30 + 28 +
            // 25 = 159.
            Assert.Equal("{\"Count\":5,\"Age\":159}", response.Summary.ToString(Newtonsoft.Json.Formatting.None));
            // The controller must record exactly these two calls, in this order.
            Assert.Equal(new[] { "response", "items" }, controller.Calls);
            // The parameters the controller saw carry the original request, the JSON Parameters
            // read back by type, and a DataRequest with the page's Take.
            Assert.Same(request, controller.Seen.Request);
            Assert.Equal(7, controller.Seen.Get<int>("tenant"));
            Assert.Equal(2, controller.Seen.DataRequest.Take);
        }

        [Theory, InlineData(false), InlineData(true)]
        public async Task GroupedPagePutsHeadersBeforeTheirRows(bool useEf)
        {
            var controller = PeopleController.Create(useEf);
            var response = await Manager(controller).GetDataItems(Grouped(0, 10));
            await controller.Insert(new Person { Id = 7, Name = "Gus", Age = 9 });
            var withNull = await Manager(controller).GetDataItems(Grouped(0, 2));

            // Each header comes before its rows, groups run in key order, and Start-FinishIndex
            // spans the whole group when it fits on the page.
            Assert.Equal(new[] { "[London 2 1-2]", "Bob", "Eve", "[Paris 3 1-3]", "Ann", "Cem", "Fay", "[Rome 1 1-1]", "Dan" }, Rows(response));
            // Count counts people, not headers.
            Assert.Equal(6, response.Count);
            // Gus has no City, so his null-key group comes first. With a Take of 2, only Bob fits
            // from London, so that header reads 1-1 while its count stays 2.
            Assert.Equal(new[] { "[ 1 1-1]", "Gus", "[London 2 1-1]", "Bob" }, Rows(withNull));
        }

        [Theory, InlineData(false), InlineData(true)]
        public async Task ItemByKeyIsTheFirstMatchOrNull(bool useEf)
        {
            var manager = Manager(PeopleController.Create(useEf));

            var found = await manager.GetByKey(new DataSourceDetailRequest { KeyField = "Id", Key = 3 });
            var missing = await manager.GetByKey(new DataSourceDetailRequest { KeyField = "Id", Key = 99 });

            Assert.Equal("Cem", ((Person)found.Item).Name);
            // An unknown key gives a null item instead of throwing.
            Assert.Null(missing.Item);
        }

        [Theory, InlineData(false), InlineData(true)]
        public async Task LookupListSearchesTheSearchableFields(bool useEf)
        {
            var response = await Manager(PeopleController.Create(useEf)).GetSelectDataItems(Select("AN", false, null));

            // The search ignores case: "AN" matches Ann and Dan by Name.
            Assert.Equal(new[] { "Ann", "Dan" }, Rows(response));
            Assert.Equal(2, response.Count);
        }

        [Theory, InlineData(false), InlineData(true)]
        public async Task FilterDropdownGivesDistinctValuesNarrowedBySearch(bool useEf)
        {
            var all = await Manager(PeopleController.Create(useEf)).GetFilterDataItems(Dropdown(null, false));
            var searched = await Manager(PeopleController.Create(useEf)).GetFilterDataItems(Dropdown("o", false));
            var descending = Dropdown(null, false);
            descending.AllowSorting = true;
            descending.SortFields = new[] { new DataSourceOrder { Field = "City", IsDescending = true } };
            descending.Pager.Skip = 1;
            var sorted = await Manager(PeopleController.Create(useEf)).GetFilterDataItems(descending);

            // UseFiltered is off, so the Age filter is ignored and every distinct city appears.
            Assert.Equal(new[] { "London", "Paris", "Rome" }, Rows(all, "City"));
            // Only London and Rome contain "o"; Count is 2, the number of matching values.
            Assert.Equal(new[] { "London", "Rome" }, Rows(searched, "City"));
            // Descending order gives Rome, Paris, London, and skipping one leaves Paris and
            // London.
            Assert.Equal(new[] { "Paris", "London" }, Rows(sorted, "City"));
            Assert.Equal(2, searched.Count);
        }

        [Theory, InlineData(false), InlineData(true)]
        public async Task ActionsStoreThroughTheController(bool useEf)
        {
            var controller = PeopleController.Create(useEf);
            var manager = Manager(controller);
            var ann = controller.Stored.First(i => i.Name == "Ann");
            var bob = controller.Stored.First(i => i.Name == "Bob");
            ann.Age = 31;

            // Action names match in any case: "Insert", "update" and "delete" all reach the
            // controller's writes.
            var inserted = await manager.InvokeAction(new DataSourceActionRequest<Person> { ActionName = "Insert", DataItem = new Person { Id = 7, Name = "Gus", City = "Oslo", Age = 50 } });
            // DataItems sends a batch, so the update goes through the batch path and comes back as
            // a one-item list.
            var updated = await manager.InvokeAction(new DataSourceActionRequest<Person> { ActionName = "update", DataItems = new[] { ann } });
            await manager.InvokeAction(new DataSourceActionRequest<Person> { ActionName = "delete", DataItem = bob });

            Assert.Equal("Gus", inserted.DataItem.Name);
            Assert.Equal(31, updated.DataItems.Single().Age);
            var stored = controller.Stored.OrderBy(i => i.Id).ToList();
            // After the writes, Bob is gone and Gus, Id 7, sorts last.
            Assert.Equal(new[] { "Ann", "Cem", "Dan", "Eve", "Fay", "Gus" }, stored.Select(i => i.Name));
            Assert.Equal(31, stored[0].Age);
        }

        [Theory, InlineData(false), InlineData(true)]
        public async Task BetweenPairsValueListsAndTheParentFilter(bool useEf)
        {
            var manager = Manager(PeopleController.Create(useEf));
            Task<DataSourceResponse> Get(DataSourceRequest request, params DataSourceFilter[] filters)
            {
                request.AllowFiltering = true;
                request.AllowSorting = true;
                request.SortFields = new[] { new DataSourceOrder { Field = "Name" } };
                request.Filters = filters;
                return manager.GetDataItems(request);
            }
            // A value list on "eq" matches any of its values, so both cities pass.
            var cities = new DataSourceFilter { Field = "City", Operator = "eq", Value = new JArray("Paris", "London") };
            // With the "date" format, the upper bound covers the whole day of 10 February 1999.
            var born = new DataSourceFilter { Field = "Born", Operator = "between", Format = "date", Value = new JArray("1995-01-01", "1999-02-10") };
            // An empty upper bound leaves the range open, so this means age at least 26.
            var fromAge26 = new DataSourceFilter { Field = "Age", Operator = "btw", Value = new JArray(26, "") };
            var beforeEight = new DataSourceFilter { Field = "Born", Operator = "lte", Format = "datetime", Value = "1999-02-10T08:00:00" };
            var bornByTime = new DataSourceFilter { Field = "Born", Operator = "between", Format = "datetime", Value = new JArray(new DateTime(1995, 1, 1), new DateTime(1999, 2, 10, 8, 0, 0)) };

            var listed = await Get(new DataSourceRequest(), cities, born);
            var openEnded = await Get(new DataSourceRequest(), cities, fromAge26);
            var children = await Get(new DataSourceNestableRequest { ParentField = "City", ParentValue = "Paris" }, fromAge26);
            var onlyParent = await manager.GetDataItems(new DataSourceNestableRequest { ParentField = "City", ParentValue = "Rome" });

            // Bob, born in the morning of the last day, is inside the date range.
            Assert.Equal(new[] { "Bob", "Eve" }, Rows(listed));
            // Among people in Paris or London, only Ann 30, Cem 41 and Eve 28 are 26 or older.
            Assert.Equal(new[] { "Ann", "Cem", "Eve" }, Rows(openEnded));
            // ParentField and ParentValue act as one more filter, City = Paris, joined with the
            // age range.
            Assert.Equal(new[] { "Ann", "Cem" }, Rows(children));
            Assert.Equal(new[] { "Dan" }, Rows(onlyParent));
            // A "datetime" bound keeps its time, so Bob, born at half past eight, is outside.
            Assert.Equal(new[] { "Ann", "Cem", "Dan", "Eve" }, Rows(await Get(new DataSourceRequest(), beforeEight)));
            // Both bounds keep their time here, so Bob, born after eight that day, falls outside.
            Assert.Equal(new[] { "Eve" }, Rows(await Get(new DataSourceRequest(), bornByTime)));
        }

        [Theory, InlineData(false), InlineData(true)]
        public async Task UnknownFilterOperatorThrows(bool useEf)
        {
            var request = new DataSourceRequest { AllowFiltering = true, Filters = new[] { new DataSourceFilter { Field = "Name", Operator = "like", Value = "A" } } };

            // "like" is not a known operator, and both paths throw ArgumentException for it.
            await Assert.ThrowsAsync<ArgumentException>(() => Manager(PeopleController.Create(useEf)).GetDataItems(request));
        }

        [Theory, InlineData(false), InlineData(true)]
        public async Task CollapsedGroupIsAHeaderOnlyAndPagesCrossGroups(bool useEf)
        {
            var controller = PeopleController.Create(useEf);
            var first = await Manager(controller).GetDataItems(Grouped(0, 3, "London"));
            var second = await Manager(controller).GetDataItems(Grouped(3, 3, "London"));
            await controller.Insert(new Person { Id = 7, Name = "Gus", City = "Oslo", Age = 9 });
            var byAge = Grouped(0, 20, 22, 30);
            byAge.Group.GroupBy = "Age";
            // Collapsed keys are numbers here, so headers sort by value, and 9 comes before 22.
            var ages = await Manager(controller).GetDataItems(byAge);

            // A collapsed group is its header alone, counted as one item. Page one holds the
            // London header plus Ann and Cem; the Paris header is not counted. Its 1-2 still spans
            // all of London.
            Assert.Equal(new[] { "[London 2 1-2 c]", "[Paris 3 1-2]", "Ann", "Cem" }, Rows(first));
            // Page two continues inside Paris. The repeated header reads 3-3 because Fay is
            // Paris's third row.
            Assert.Equal(new[] { "[Paris 3 3-3]", "Fay", "[Rome 1 1-1]", "Dan" }, Rows(second));
            // Two London people collapse into one header: 1 + 3 + 1 = 5.
            Assert.Equal(5, first.Count);
            // Two collapsed headers, each before the next key in number order.
            Assert.Equal(new[] { "[9 1 1-1]", "Gus", "[22 1 1-1 c]", "[25 1 1-1]", "Bob", "[28 1 1-1]", "Eve", "[30 1 1-1 c]", "[35 1 1-1]", "Dan", "[41 1 1-1]", "Cem" }, Rows(ages));
        }

        [Theory, InlineData(false), InlineData(true)]
        public async Task LookupSearchesOtherFieldsByTheirText(bool useEf)
        {
            var response = await Manager(PeopleController.Create(useEf)).GetSelectDataItems(Select("2", false, null));

            // Names have no digits, so "2" is tested on the text of Age: Bob 25, Eve 28 and Fay 22
            // match. Sorted by Name, a page of two holds Bob and Eve.
            Assert.Equal(new[] { "Bob", "Eve" }, Rows(response));
            // Count includes Fay, who is on the next page.
            Assert.Equal(3, response.Count);
        }

        [Theory, InlineData(false), InlineData(true)]
        public async Task ShowSelectedFiltersOnTheServerBelowAHundredValuesAndInMemoryFromAHundred(bool useEf)
        {
            var few = await Manager(PeopleController.Create(useEf)).GetSelectDataItems(Select(null, true, new object[] { 2, 4 }));
            var many = await Manager(PeopleController.Create(useEf)).GetSelectDataItems(Select(null, true, Enumerable.Range(3, 100).Cast<object>().ToList(), 1));

            // Ids 2 and 4 select Bob and Dan.
            Assert.Equal(new[] { "Bob", "Dan" }, Rows(few));
            // Ids 3 to 102 match Cem, Dan, Eve and Fay, so Count is 4; skipping one and taking two
            // leaves Dan and Eve.
            Assert.Equal(new[] { "Dan", "Eve" }, Rows(many));
            Assert.Equal(4, many.Count);
        }

        [Theory, InlineData(false), InlineData(true)]
        public async Task UseFilteredNarrowsTheDropdownByTheCurrentFilters(bool useEf)
        {
            var filtered = await Manager(PeopleController.Create(useEf)).GetFilterDataItems(Dropdown(null, true));
            var searched = await Manager(PeopleController.Create(useEf)).GetFilterDataItems(Dropdown("o", true));

            // Age > 30 leaves Cem in Paris and Dan in Rome, so only those two cities are offered.
            Assert.Equal(new[] { "Paris", "Rome" }, Rows(filtered, "City"));
            // Of those, only Rome contains "o".
            Assert.Equal(new[] { "Rome" }, Rows(searched, "City"));
        }

        [Fact]
        public async Task UnknownActionGoesToCustomActionForEachItem()
        {
            var controller = PeopleController.Create(false);

            var response = await Manager(controller).InvokeAction(new DataSourceActionRequest<Person> { ActionName = "Promote", DataItems = controller.Items.Take(2).ToList() });

            // "Promote" is not insert, update or delete, so each item goes to CustomAction with
            // that name, in order.
            Assert.Equal(new[] { "Promote:Ann", "Promote:Bob" }, controller.Calls);
            Assert.Equal(2, response.DataItems.Count());
        }

        [Fact]
        public async Task GetByKeyUsesTheControllersLookupWhenOverriddenOrWithoutKeyField()
        {
            var keyed = new KeyedPeopleController();

            var item = await Manager(keyed).GetByKey(new DataSourceDetailRequest { KeyField = "Id", Key = 4 });

            // A controller that overrides GetByKey is called once with the key.
            Assert.Equal("Dan", ((Person)item.Item).Name);
            Assert.Equal(new[] { "key:4" }, keyed.Calls);
            // With no KeyField and no override, the base GetByKey's NotSupportedException reaches
            // the caller.
            await Assert.ThrowsAsync<NotSupportedException>(() => Manager(PeopleController.Create(false)).GetByKey(new DataSourceDetailRequest { Key = 4 }));
        }
    }
}
