using Microsoft.EntityFrameworkCore;

namespace RalbeTor.DataSource
{
    /// <summary>
    /// The EF Core context that SQL queries run on; an application derives its own from it.
    /// </summary>
    public class DataContext : DbContext
    {
        public DataContext(DbContextOptions options) : base(options)
        {
        }
    }
}
