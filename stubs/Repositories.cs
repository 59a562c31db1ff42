// Stand-in for the maker's base repository library (Sellerix.DAL.Repositories), which no registry
// serves: the members this library calls, working on EF6.
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Migrations;
using System.Linq;

namespace System.Data.Entity
{
    public static class DbContextExtensions
    {
        public static IEnumerable<DbEntityEntry<T>> Added<T>(this DbContext context) where T : class
        {
            return context.ChangeTracker.Entries<T>().Where(entry => entry.State == EntityState.Added);
        }
    }
}

namespace Sellerix.DAL.Repositories.DbHelper
{
    public interface IEFDbContext
    {
    }
}

namespace Sellerix.DAL.Repositories.Helpers
{
    public static class MigrationHelper
    {
        public static void RunMigrations<TConfiguration>() where TConfiguration : DbMigrationsConfiguration, new()
        {
            new DbMigrator(new TConfiguration()).Update();
        }
    }
}

namespace Sellerix.DAL.Repositories
{
    public abstract class BaseRepository
    {
        public DbContext Context { get; set; }
    }

    public abstract class BaseRepository<TEntity> : BaseRepository where TEntity : class
    {
        protected DbSet<TEntity> DbSet => Context.Set<TEntity>();
    }

    public class RepositoryLibrary<TContext> where TContext : DbContext, new()
    {
        public TContext Context { get; }

        public RepositoryLibrary() : this(new TContext())
        {
        }

        public RepositoryLibrary(TContext context)
        {
            Context = context;
        }

        public TRepository GetRepository<TRepository>() where TRepository : BaseRepository, new()
        {
            return new TRepository { Context = Context };
        }
    }
}
