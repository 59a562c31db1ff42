/*
 * Provides an Entity Framework 6 Identity context over PostgreSQL through Npgsql, with hooks that
 * run around each save. Callers register a sync and an async delegate together through the
 * Subscribe methods. SaveChanges runs the sync before-hooks, then the base save, then the sync
 * after-hooks. SaveChangesAsync awaits each async hook one at a time in subscription order. Save
 * and SaveAsync skip every hook.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNet.Identity.EntityFramework;
using Npgsql;
using Sellerix.Authorization.Web.DAL.Models;
using Sellerix.DAL.Repositories.DbHelper;

namespace Sellerix.Authorization.Web.DAL.Repository.NpgsqlEF.DBHelpers
{
    public class NpgsqlEFContext : IdentityDbContext<ApplicationUser>, INpgsqlEFContext, IEFDbContext
    {
        
        /// <summary>
        /// InitializeDatabase has an empty body, so using this initializer leaves the database as
        /// it is.
        /// </summary>
        public class Initializer : IDatabaseInitializer<NpgsqlEFContext>
        {
            /// <inheritdoc />
            public void InitializeDatabase(NpgsqlEFContext context)
            {
            }
        }

        public delegate void EventDelegate(DbContext dbContext);
        public delegate Task EventDelegateAsync(DbContext dbContext);

        /// <summary>
        /// These events are private, so they can only be reached through the Subscribe and
        /// UnSubscribe methods, which add or remove the sync and async delegates as a pair.
        /// </summary>
        private event EventDelegate OnBeforeSave;
        private event EventDelegateAsync OnBeforeSaveAsync;
        private event EventDelegate OnAfterSave;
        private event EventDelegateAsync OnAfterSaveAsync;

        static NpgsqlEFContext()
        {
            // Passing null turns off database initialization for this context, so EF neither
            // creates nor checks the schema on first use.
            Database.SetInitializer<NpgsqlEFContext>(null);
        }

        public NpgsqlEFContext() : this("DefaultConnection")
        {
        }

        public NpgsqlEFContext(string nameOrConnectionString) : base(nameOrConnectionString)
        {
            Configuration.LazyLoadingEnabled = true;
        }

        public void SubscribeOnBeforeSave(EventDelegate onBeforeSave, EventDelegateAsync onBeforeSaveAsync)
        {
            OnBeforeSave += onBeforeSave;
            OnBeforeSaveAsync += onBeforeSaveAsync;
        }

        /// <summary>
        /// Removing a delegate that was never added leaves the event unchanged, by C# event
        /// semantics.
        /// </summary>
        public void UnSubscribeOnBeforeSave(EventDelegate onBeforeSave, EventDelegateAsync onBeforeSaveAsync)
        {
            OnBeforeSave -= onBeforeSave;
            OnBeforeSaveAsync -= onBeforeSaveAsync;
        }
        
        public void SubscribeOnAfterSave(EventDelegate onAfterSave, EventDelegateAsync onAfterSaveAsync)
        {
            OnAfterSave += onAfterSave;
            OnAfterSaveAsync += onAfterSaveAsync;
        }
        
        public void UnSubscribeOnAfterSave(EventDelegate onAfterSave, EventDelegateAsync onAfterSaveAsync)
        {
            OnAfterSave -= onAfterSave;
            OnAfterSaveAsync -= onAfterSaveAsync;
        }

        public override int SaveChanges()
        {
            // If a before-handler throws, the base save never runs; after-handlers run only when
            // the save returns without throwing.
            OnBeforeSave?.Invoke(this);
            var tmpSaveChanges = base.SaveChanges();
            OnAfterSave?.Invoke(this);

            return tmpSaveChanges;
        }

        public override async Task<int> SaveChangesAsync()
        {
            // Invoking a Task-returning multicast delegate directly would return only the last
            // handler's Task, so each handler is awaited separately to make them run in sequence.
            if(OnBeforeSaveAsync != null)
                foreach (EventDelegateAsync handler in OnBeforeSaveAsync.GetInvocationList())
                    await handler(this);

            var tmpSaveChanges = await base.SaveChangesAsync();

            if(OnAfterSaveAsync != null)
                foreach (EventDelegateAsync handler in OnAfterSaveAsync.GetInvocationList())
                    await handler(this);

            return tmpSaveChanges;
        }

        /// <summary>
        /// Calls base.SaveChanges directly, so no subscribed handler runs.
        /// </summary>
        public int Save()
        {
            return base.SaveChanges();
        }

        public async Task<int> SaveAsync()
        {
            return await base.SaveChangesAsync();
        }

        public IQueryable<IdentityUserLogin> LoginInfos()
        {
            return Set<IdentityUserLogin>();
        }

        public DbSet<History> Histories { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);
            // Maps every table to the "dbo" schema, which matches the "dbo.Histories" and
            // "dbo.AspNetUsers" names used by the migration.
            modelBuilder.HasDefaultSchema("dbo");
        }

        protected object[] CreateParameters(Dictionary<string, object> dictionary)
        {
            // Each dictionary entry becomes one NpgsqlParameter named by its key; an empty
            // dictionary gives an empty array.
            return dictionary.Select(x => (object)new NpgsqlParameter(x.Key, x.Value)).ToArray();
        }

        public static NpgsqlEFContext Create()
        {
            return new NpgsqlEFContext();
        }
    }
}
