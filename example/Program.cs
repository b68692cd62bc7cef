/*
 * Runs one data-source job from the command line against a people table kept in an in-memory
 * SQLite database. Main opens the database through SqlServerStandInConnection, seeds it from a
 * JSON file and clears the change tracker before any job runs. Every job but "query" deserializes
 * the request file into the type that job names, then awaits the matching DataSourceManager call,
 * which works through PersonController on the same context. The "query" job hands a
 * SelectQueryRequest the context and lets GenericWebApiManagerResponseMessageForGet process it.
 * The response goes to standard output; usage errors and unknown jobs return 2, success returns 0.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using RalbeTor.SqlServerStandIn;

namespace RalbeTor.DataSource.Example
{
    public class Person
    {
        /// <summary>
        /// EF Core makes a property named Id the primary key by convention, so Update and Remove
        /// find the row by this value.
        /// </summary>
        public int Id { get; set; }
        public string Name { get; set; }
        public string City { get; set; }
        public int Age { get; set; }
        public DateTime Born { get; set; }
    }

    /// <summary>
    /// Deriving from DataContext lets the query job hand this context to SetDb.
    /// </summary>
    public class ExampleContext : DataContext
    {
        public ExampleContext(DbContextOptions options) : base(options)
        {
        }

        /// <summary>
        /// EnsureCreated builds the People table from this set's Person shape.
        /// </summary>
        public DbSet<Person> People { get; set; }
    }

    /// <summary>
    /// Serves the people as an EF query; it has no GetByKey of its own, so a lookup by key goes
    /// through the manager's filter.
    /// </summary>
    public class PersonController : DataSourceControllerBase<Person>
    {
        /// <summary>
        /// One context serves every call, and each write saves at once, so a later read in the same
        /// run sees it.
        /// </summary>
        private readonly ExampleContext db;

        public PersonController(ExampleContext db)
        {
            this.db = db;
        }

        public override Task<IEnumerable<Person>> GetDataItems(DataSourceParameterCollection parameters)
        {
            // Hands back the DbSet without reading it; rows are read only when the caller
            // enumerates the result.
            return Task.FromResult<IEnumerable<Person>>(db.People);
        }

        public override object GetSummary(IEnumerable dataItems, IEnumerable pageItems)
        {
            // DefaultIfEmpty gives a single 0 when there are no items, so Average does not throw
            // on an empty list; Count still comes from the real list. Ages 25 and 30 give Count 2
            // and AverageAge 27.5, and no people give Count 0 and AverageAge 0.
            var ages = dataItems.Cast<Person>().Select(i => (double)i.Age).ToList();
            return new { Count = ages.Count, AverageAge = ages.DefaultIfEmpty().Average() };
        }

        public override async Task<Person> Insert(Person dataItem)
        {
            // After the save, the returned item is the instance EF tracked, so any key the
            // database generated is on it.
            db.People.Add(dataItem);
            await db.SaveChangesAsync();
            return dataItem;
        }

        public override async Task<Person> Update(Person dataItem)
        {
            // Update attaches the incoming instance and marks all its properties modified. This
            // works because seeding left nothing tracked (see the Clear in Main).
            db.People.Update(dataItem);
            await db.SaveChangesAsync();
            return dataItem;
        }

        public override async Task Delete(Person dataItem)
        {
            // Remove attaches an untracked person and marks it deleted, so the save deletes by its
            // Id.
            db.People.Remove(dataItem);
            await db.SaveChangesAsync();
        }

        /// <summary>
        /// "birthday" makes a person a year older; any other action is not supported.
        /// </summary>
        public override Task<Person> CustomAction(string actionName, Person dataItem)
        {
            // ToLower makes the name match in any case, so "Birthday" works too.
            if (actionName.ToLower() != "birthday")
            {
                // The base method throws NotSupportedException.
                return base.CustomAction(actionName, dataItem);
            }
            // The incoming item is changed and then saved through Update, so Age 30 comes back and
            // is stored as 31.
            dataItem.Age++;
            return Update(dataItem);
        }
    }

    /// <summary>
    /// The shape of the request file for the query job; when Request is absent, Main uses an empty
    /// DataRequest.
    /// </summary>
    public class QueryFile
    {
        public SelectQueryRequest Query { get; set; }
        public DataRequest Request { get; set; }
    }

    public static class Program
    {
        /// <summary>
        /// JOB REQUEST.json [PEOPLE.json]: runs one job on the people, held in SQLite in memory
        /// behind the SQL Server stand-in, and prints the response as indented JSON.
        /// </summary>
        public static async Task<int> Main(string[] args)
        {
            // A job and a request file are required; the people file is optional.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: JOB REQUEST.json [PEOPLE.json]; JOB: items, nested, key, select, filter, action or query");
                return 2;
            }
            // An in-memory SQLite database lasts only while its connection is open, so the
            // connection is opened here and stays open for the whole run. The second argument is
            // the text the connection reports as its ServerVersion.
            var connection = new SqlServerStandInConnection("Data Source=:memory:", "13.0.4001.0");
            connection.Open();
            // Given an already open connection, EF Core uses it as it is and leaves it open.
            var db = new ExampleContext(new DbContextOptionsBuilder<ExampleContext>().UseSqlite(connection).Options);
            db.Database.EnsureCreated();
            // Without a third argument, people.json is read from beside the executable.
            var peopleFile = args.Length > 2 ? args[2] : Path.Combine(AppContext.BaseDirectory, "people.json");
            db.People.AddRange(JsonConvert.DeserializeObject<List<Person>>(File.ReadAllText(peopleFile)));
            db.SaveChanges();
            // Seeding leaves every person tracked. Without this, updating or deleting a separately
            // deserialized person with the same Id would conflict with the tracked instance.
            db.ChangeTracker.Clear();

            var manager = new DataSourceManager<Person>(null, new PersonController(db));
            var text = File.ReadAllText(args[1]);
            object response;
            // The switch on the job name is case-sensitive, so "Items" counts as an unknown job.
            switch (args[0])
            {
                case "items":
                    response = await manager.GetDataItems(JsonConvert.DeserializeObject<DataSourceRequest>(text));
                    break;
                case "nested":
                    response = await manager.GetDataItems(JsonConvert.DeserializeObject<DataSourceNestableRequest>(text));
                    break;
                case "key":
                    response = await manager.GetByKey(JsonConvert.DeserializeObject<DataSourceDetailRequest>(text));
                    break;
                case "select":
                    response = await manager.GetSelectDataItems(JsonConvert.DeserializeObject<DataSourceSelectRequest>(text));
                    break;
                case "filter":
                    response = await manager.GetFilterDataItems(JsonConvert.DeserializeObject<DataSourceFilterRequest>(text));
                    break;
                case "action":
                    response = await manager.InvokeAction(JsonConvert.DeserializeObject<DataSourceActionRequest<Person>>(text));
                    break;
                case "query":
                    var file = JsonConvert.DeserializeObject<QueryFile>(text);
                    // The query is bound to this context before ManageRequest processes it.
                    file.Query.SetDb(db);
                    var result = new GenericWebApiManagerResponseMessageForGet();
                    // A missing Request becomes a default DataRequest: Skip and Take 0, every
                    // Is-flag off and no filter.
                    result.ManageRequest(file.Query, file.Request ?? new DataRequest());
                    response = new { ServerVersion = file.Query.GetServerVersion(), result.Count, result.Skip, result.Take, result.DataList, result.Table };
                    break;
                default:
                    // An unknown job writes nothing to standard output.
                    Console.Error.WriteLine("unknown job: " + args[0]);
                    return 2;
            }
            Console.WriteLine(JsonConvert.SerializeObject(response, Formatting.Indented));
            return 0;
        }
    }
}
