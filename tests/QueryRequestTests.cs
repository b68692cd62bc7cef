using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json.Linq;
using Microsoft.EntityFrameworkCore;
using RalbeTor.DataAccess.Extensions;
using RalbeTor.SqlServerStandIn;
using Xunit;

namespace RalbeTor.DataSource.Tests
{
    /// <summary>
    /// The SQL path (a page, a stored query, the server version) on the SQL Server stand-in over
    /// SQLite in memory, then the SQL rules.
    /// </summary>
    public class QueryRequestTests
    {
        private const string Version2016 = "13.0.4001.0";
        private const string Version2008 = "10.50.1600.1";

        /// <summary>
        /// Every call seeds a new in-memory database, so tests never share rows or parameters.
        /// </summary>
        private static SelectQueryRequest Query(string version, string sql)
        {
            var query = new SelectQueryRequest { SelectQuery = sql };
            query.SetDb(PeopleContext.Create(new SqlServerStandInConnection("Data Source=:memory:", version)));
            return query;
        }

        private static GenericWebApiManagerResponseMessageForGet Run(SelectQueryRequest query, DataRequest request)
        {
            var response = new GenericWebApiManagerResponseMessageForGet();
            response.ManageRequest(query, request);
            return response;
        }

        /// <summary>
        /// Reads one field from each JSON row; it works only when DataList is a JArray.
        /// </summary>
        private static string[] Column(GenericWebApiManagerResponseMessageForGet response, string field = "Name")
        {
            return ((JArray)response.DataList).Select(i => (string)i[field]).ToArray();
        }

        private static DataFilter Leaf(string field, string op, JToken value)
        {
            return new DataFilter { Field = field, Operator = op, Value = value };
        }

        private static DataFilter Node(string logic, params DataFilter[] filters)
        {
            return new DataFilter { Logic = logic, Filters = filters.ToList() };
        }

        [Fact]
        public void SqlGridPageFiltersSortsAndPages()
        {
            var query = Query(Version2016, "SELECT Id, Name, City, Age FROM People");
            var request = new DataRequest { IsServerFiltering = true, IsServerSorting = true, IsServerPaging = true, Skip = 1, Take = 2 };
            // Paris or London gives Ann 30, Bob 25, Cem 41, Eve 28 and Fay 22. Age over 24 drops
            // Fay, leaving 4. Sorted by age descending this is Cem, Ann, Eve, Bob, and skipping 1
            // and taking 2 leaves Ann and Eve.
            request.Filter = Node("and", Node("or", Leaf("City", "eq", "Paris"), Leaf("City", "eq", "London")), Leaf("Age", "gt", 24));
            request.AddSortDesc("Age");

            var response = Run(query, request);

            Assert.Equal(new[] { "Ann", "Eve" }, Column(response));
            Assert.Equal(new[] { "Ann", "Eve" }, response.Table.Rows.Cast<DataRow>().Select(i => (string)i["Name"]));
            // Count is the 4 filtered rows before paging; Skip and Take echo the request.
            Assert.Equal((4, 1, 2), (response.Count, response.Skip, response.Take));
        }

        [Fact]
        public void StoredQueryReturnsItsRowsAsJsonAndTable()
        {
            var query = Query(Version2016, "SELECT Name FROM People WHERE Age > @age ORDER BY Name");
            query.IsStoredQuery = true;
            query.Parameters.Add(new SelectQueryParameter { Name = "@age", Value = 30 });

            var response = Run(query, new DataRequest());

            // Only Cem (41) and Dan (35) are over 30, because Ann is exactly 30.
            Assert.Equal(new[] { "Cem", "Dan" }, Column(response));
            Assert.Equal(2, response.Table.Rows.Count);
        }

        [Theory, InlineData(Version2016, 2016), InlineData(Version2008, 2008), InlineData("15.0.2000.5", 0)]
        public void ServerVersionIsTheReleaseYear(string version, int year)
        {
            var connection = new SqlServerStandInConnection("Data Source=:memory:", version);
            var query = new SelectQueryRequest();
            query.SetDb(new PeopleContext(new DbContextOptionsBuilder<PeopleContext>().UseSqlite(connection).Options));

            Assert.Equal(year, query.GetServerVersion());
            // Reading the version leaves the connection closed, the same state it was in before
            // the call.
            Assert.Equal(ConnectionState.Closed, connection.State);
        }

        [Fact]
        public void AndOrFiltersWithContainsAndStartsWithSendValuesAsParameters()
        {
            var query = Query(Version2016, "SELECT Name, City FROM People");
            var request = new DataRequest { IsServerFiltering = true, IsServerSorting = true };
            request.Filter = Node("and", Node("or", Leaf("Name", "startswith", "A"), Leaf("Name", "contains", "v")), Leaf("City", "neq", "Rome"));
            request.AddSort("Name");

            var response = Run(query, request);

            Assert.Equal(new[] { "Ann", "Eve" }, Column(response));
            // Values become parameters in the order their leaves appear in the filter tree. Only
            // Ann starts with "A", only Eve contains a lowercase "v", and neither lives in Rome.
            Assert.Equal(new object[] { "A", "v", "Rome" }, query.Parameters.Select(i => i.Value));
            Assert.DoesNotContain("Rome", query.SelectQuery);
        }

        [Fact]
        public void DateBoundsFollowTheirFormatAndIntegersMayExceed32Bits()
        {
            // Runs the filters on a fresh database, sorted by name.
            string[] Names(params DataFilter[] filters)
            {
                var request = new DataRequest { IsServerFiltering = true, IsServerSorting = true, Filter = Node("and", filters) };
                request.AddSort("Name");
                return Column(Run(Query(Version2016, "SELECT Id, Name, Born FROM People"), request));
            }
            var datetime = new DataFilter { Field = "Born", Operator = "lte", Format = "datetime", Value = "1999-02-10T08:00:00" };

            // A day bound takes in the whole day, whatever the case of the operator; a "datetime"
            // bound keeps its time. Bob was born at half past eight.
            Assert.Equal(new[] { "Ann", "Bob", "Cem", "Dan", "Eve" }, Names(Leaf("Born", "LTE", new DateTime(1999, 2, 10)), Leaf("Id", "lt", 10000000000)));
            Assert.Equal(new[] { "Ann", "Cem", "Dan", "Eve" }, Names(datetime));
            // The same bound as a DateTime value instead of a string keeps its time as well and
            // still leaves out Bob.
            datetime.Value = new DateTime(1999, 2, 10, 8, 0, 0);
            Assert.Equal(new[] { "Ann", "Cem", "Dan", "Eve" }, Names(datetime));
        }

        [Theory, InlineData(Version2016), InlineData(Version2008)]
        public void SortAndPagingOnEitherVersion(string version)
        {
            var request = new DataRequest { IsServerSorting = true, IsServerPaging = true, Skip = 1, Take = 2 };
            request.AddSortDesc("Name");

            var response = Run(Query(version, "SELECT Name FROM People"), request);

            // Names in descending order are Fay, Eve, Dan, Cem, Bob, Ann; skipping 1 and taking 2
            // gives Eve and Dan on both versions, and Count is all 6.
            Assert.Equal(new[] { "Eve", "Dan" }, Column(response));
            Assert.Equal(6, response.Count);
        }

        [Fact]
        public void DistinctSelectIsCounted()
        {
            var request = new DataRequest { IsServerPaging = true, IsDistinct = true, SelectFields = new[] { "City", "City" }, Take = 10 };

            var response = Run(Query(Version2016, "SELECT * FROM People"), request);

            // The repeated City field still yields one column, and Count is the 3 distinct cities,
            // not the 6 people.
            Assert.Equal(new[] { "London", "Paris", "Rome" }, Column(response, "City"));
            Assert.Equal(3, response.Count);
        }

        [Fact]
        public void GroupingSumsEachGroupAndCollapsesOne()
        {
            var request = new DataRequest { IsServerSorting = true, IsServerPaging = true, Take = 10 };
            request.AddSort("Name");
            // London is collapsed, so its header shows, with Bob 25 + Eve 28 = 53, but its people
            // are not listed.
            request.Grouping = new DataRequest.Group { Field = "City", CollapsedKeys = new object[] { "London" } };
            request.Grouping.Aggregates.Add(new DataRequest.GroupAggregate { Field = "Age", Title = "Total", Function = DataRequest.GroupAggregateFunctions.Sum });

            var byAge = new DataRequest { IsServerSorting = true, IsServerPaging = true, Take = 10 };
            // Collapsed keys are given as strings although Age is an integer, yet they still
            // collapse the groups for ages 22 and 30, so Fay and Ann are not listed.
            byAge.Grouping = new DataRequest.Group { Field = "Age", CollapsedKeys = new object[] { "22", "30" } };
            var db = PeopleContext.Create(new SqlServerStandInConnection("Data Source=:memory:", Version2016));
            // Gus has no City, so the last check sees a group whose key is null.
            db.People.Add(new Person { Id = 7, Name = "Gus", Age = 9 });
            db.SaveChanges();
            var withNull = new SelectQueryRequest { SelectQuery = "SELECT Name, City FROM People" };
            withNull.SetDb(db);
            // Turns person rows into their name and group headers into "[Key Count aggregate
            // values]", adding " c" when the group is collapsed.
            IEnumerable<string> Rows(GenericWebApiManagerResponseMessageForGet response) => ((JArray)response.DataList).Select(i => i["isGroup"] == null ? (string)i["Name"]
                : $"[{i["Key"]} {i["Count"]}{string.Concat(i["Aggregates"].Select(a => " " + a["Value"]))}{((bool)i["IsCollapsed"] ? " c" : "")}]");

            var response = Run(Query(Version2016, "SELECT Name, City, Age FROM People"), request);

            // Paris totals 30+41+22 = 93 and Rome is Dan's 35; members follow their header in name
            // order.
            Assert.Equal(new[] { "[London 2 53 c]", "[Paris 3 93]", "Ann", "Cem", "Fay", "[Rome 1 35]", "Dan" }, Rows(response));
            Assert.Equal(5, response.Count);
            // The table has 4 rows, as many as the people listed under expanded groups.
            Assert.Equal(4, response.Table.Rows.Count);
            Assert.Equal(new[] { "[22 1 c]", "[25 1]", "Bob", "[28 1]", "Eve", "[30 1 c]", "[35 1]", "Dan", "[41 1]", "Cem" }, Rows(Run(Query(Version2016, "SELECT Name, Age FROM People"), byAge)));
            // Take 2 counts people, not headers: the page holds Gus and Bob with their headers,
            // the null-key group comes first with an empty key, and London still reports 2
            // although only Bob fits.
            Assert.Equal(new[] { "[ 1]", "Gus", "[London 2]", "Bob" }, Rows(Run(withNull, new DataRequest { IsServerSorting = true, IsServerPaging = true, Take = 2, Grouping = new DataRequest.Group { Field = "City" } })));
        }

        [Fact]
        public void StoredQueryRunsPreSelectAndPostQueryAsOneBatch()
        {
            var db = PeopleContext.Create(new SqlServerStandInConnection("Data Source=:memory:", Version2016));
            var query = new SelectQueryRequest
            {
                PreQuery = "CREATE TEMP TABLE Picked (Name TEXT); INSERT INTO Picked SELECT Name FROM People WHERE City = 'Rome';",
                SelectQuery = "SELECT Name FROM Picked;",
                PostQuery = "DROP TABLE Picked;"
            };
            query.SetDb(db);

            // A SQLite temporary table exists only on the connection that created it, so the
            // select can read Picked only if the three parts share one connection.
            var result = new QueryRequestProcessor(2016).Execute(query);

            Assert.Equal("Dan", (string)result.Item1.Single()["Name"]);
            // No temporary tables remain, which shows PostQuery ran; SQLite returns COUNT as a
            // 64-bit integer, hence 0L.
            Assert.Equal(0L, db.SelectQuery("SELECT COUNT(*) FROM sqlite_temp_master", new SelectQueryOptions()).Rows[0][0]);
        }
    }
}
