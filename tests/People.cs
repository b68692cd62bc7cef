/*
 * Supplies the fixed people data, a SQLite-backed EF context seeded with it, and test controllers
 * that serve the same people either from an in-memory list or from that context. Person.All is the
 * single seed source, used both for the list and for the rows written by PeopleContext.Create.
 * PeopleController picks its store once, in Create, by whether Db is set, and every data method
 * branches on that. It records the parameters and hook calls the manager makes, so tests can check
 * them afterwards. KeyedPeopleController adds a key lookup on top.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using RalbeTor.DataSource;

namespace RalbeTor.DataSource.Tests
{
    public class Person
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string City { get; set; }
        public int Age { get; set; }
        public DateTime Born { get; set; }

        /// <summary>
        /// Builds a new list on each call, so items one controller adds or removes never reach
        /// another controller or the seeded table. Bob is the only person with a time of day
        /// (08:30), which the date-bound tests rely on.
        /// </summary>
        public static List<Person> All()
        {
            return new List<Person>
            {
                new Person { Id = 1, Name = "Ann", City = "Paris", Age = 30, Born = new DateTime(1994, 5, 1) },
                new Person { Id = 2, Name = "Bob", City = "London", Age = 25, Born = new DateTime(1999, 2, 10, 8, 30, 0) },
                new Person { Id = 3, Name = "Cem", City = "Paris", Age = 41, Born = new DateTime(1983, 7, 20) },
                new Person { Id = 4, Name = "Dan", City = "Rome", Age = 35, Born = new DateTime(1989, 11, 3) },
                new Person { Id = 5, Name = "Eve", City = "London", Age = 28, Born = new DateTime(1996, 8, 15) },
                new Person { Id = 6, Name = "Fay", City = "Paris", Age = 22, Born = new DateTime(2002, 1, 30) },
            };
        }
    }

    public class PeopleContext : DataContext
    {
        public PeopleContext(DbContextOptions options) : base(options)
        {
        }

        public DbSet<Person> People { get; set; }

        /// <summary>
        /// A context over an open connection, with the people table made and filled.
        /// </summary>
        public static PeopleContext Create(SqliteConnection connection)
        {
            // SQLite keeps an in-memory database only while its connection stays open, so the
            // connection is opened here and left open; otherwise EF would open and close it around
            // each operation and the seeded table would be lost.
            connection.Open();
            var db = new PeopleContext(new DbContextOptionsBuilder<PeopleContext>().UseSqlite(connection).Options);
            db.Database.EnsureCreated();
            db.People.AddRange(Person.All());
            db.SaveChanges();
            // Detaches the seeded instances, so a later Update or Remove of a separate Person
            // object with the same Id does not clash with an already tracked one.
            db.ChangeTracker.Clear();
            return db;
        }
    }

    /// <summary>
    /// A controller over a list, or over an EF query on SQLite in memory; it records what the
    /// manager hands it.
    /// </summary>
    public class PeopleController : DataSourceControllerBase<Person>
    {
        /// <summary>
        /// The store in list mode; each controller gets its own copy of the six people.
        /// </summary>
        public List<Person> Items = Person.All();
        public PeopleContext Db;
        /// <summary>
        /// Holds the parameters from the most recent GetDataItems call; it stays null until the
        /// manager asks for items.
        /// </summary>
        public DataSourceParameterCollection Seen;
        /// <summary>
        /// Log of hook and action calls in the order they happened, such as "response", "items" or
        /// "actionName:Name".
        /// </summary>
        public List<string> Calls = new List<string>();

        public static PeopleController Create(bool useEf)
        {
            // Each ":memory:" connection is a separate, empty database, so every EF controller
            // gets its own freshly seeded data.
            return useEf ? new PeopleController { Db = PeopleContext.Create(new SqliteConnection("Data Source=:memory:")) } : new PeopleController();
        }

        /// <summary>
        /// Reads back without tracking, so tests see what was actually saved rather than instances
        /// held by the context.
        /// </summary>
        public IEnumerable<Person> Stored => Db == null ? Items : Db.People.AsNoTracking().ToList();

        public override Task<IEnumerable<Person>> GetDataItems(DataSourceParameterCollection parameters)
        {
            Seen = parameters;
            // In EF mode the DbSet itself is returned, so no query runs here.
            return Task.FromResult(Db == null ? Items : (IEnumerable<Person>)Db.People);
        }

        public override object GetSummary(IEnumerable dataItems, IEnumerable pageItems)
        {
            var all = dataItems.Cast<Person>().ToList();
            // With all six seeded people this gives Count 6 and Age 30+25+41+35+28+22 = 181.
            return new { Count = all.Count, Age = all.Sum(i => i.Age) };
        }

        public override void OnResponse(DataSourceResponse response)
        {
            Calls.Add("response");
        }

        public override void OnResponse(IEnumerable dataItems)
        {
            Calls.Add("items");
        }

        public override async Task<Person> Insert(Person dataItem)
        {
            if (Db == null)
            {
                Items.Add(dataItem);
                return dataItem;
            }
            Db.People.Add(dataItem);
            await Db.SaveChangesAsync();
            return dataItem;
        }

        public override async Task<Person> Update(Person dataItem)
        {
            if (Db == null)
            {
                // An Id that is not in the list makes FindIndex return -1, and the indexer then
                // throws ArgumentOutOfRangeException.
                Items[Items.FindIndex(i => i.Id == dataItem.Id)] = dataItem;
                return dataItem;
            }
            Db.People.Update(dataItem);
            await Db.SaveChangesAsync();
            return dataItem;
        }

        public override async Task Delete(Person dataItem)
        {
            if (Db == null)
            {
                // Removes every item with that Id; an Id that is not present leaves the list as it
                // is.
                Items.RemoveAll(i => i.Id == dataItem.Id);
                return;
            }
            Db.People.Remove(dataItem);
            await Db.SaveChangesAsync();
        }

        public override Task<Person> CustomAction(string actionName, Person dataItem)
        {
            Calls.Add(actionName + ":" + dataItem.Name);
            return Task.FromResult(dataItem);
        }
    }

    /// <summary>
    /// A controller with a lookup of its own.
    /// </summary>
    public class KeyedPeopleController : PeopleController
    {
        public override Task<Person> GetByKey(object key)
        {
            Calls.Add("key:" + key);
            // Compares string forms, so a key of 3 or "3" both find Id 3. It searches only Items,
            // even when Db is set, and gives null when nothing matches.
            return Task.FromResult(Items.FirstOrDefault(i => i.Id.ToString() == key.ToString()));
        }
    }
}
