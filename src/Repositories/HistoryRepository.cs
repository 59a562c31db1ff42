/*
 * Reads, stages and removes History rows through the context's entity set, keeping database
 * queries apart from additions still pending in the context. Query composes optional equality
 * filters into one database query that the Any, Count and Find methods run. QueryAdded applies the
 * same filters in memory to the entities the context reports as added. FindAll checks pending
 * additions first and then the database, and FindOrCreate and CreateOrUpdate build on it. No
 * method here saves changes to the database.
 */
using Sellerix.Authorization.Web.DAL.Models;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Sellerix.Authorization.Web.DAL.Repository.NpgsqlEF.Repositories
{
    /// <summary>
    /// DbSet and Context, used throughout, come from the base repository for History.
    /// </summary>
    public class HistoryRepository : Sellerix.DAL.Repositories.BaseRepository<History>, IHistoryRepository
    {
        //R - Read
        public bool Any(long id)
        {
            // Runs against the database, so an entry added to the context but not yet saved is not
            // seen; AnyAdded covers those.
            var isAny = Query(id: id).Any();

            return isAny;
        }

        public async Task<bool> AnyAsync(long id, CancellationToken? cancellationToken = null)
        {
            // A null token becomes CancellationToken.None, so the query then cannot be cancelled.
            var isAny = await Query(id: id).AnyAsync(cancellationToken ?? CancellationToken.None);

            return isAny;
        }

        public bool AnyAdded(long id)
        {
            // Looks only at entities the context holds as added, filtered in memory.
            var isAnyAdded = QueryAdded(id: id).Any();

            return isAnyAdded;
        }

        public int Count(long id)
        {
            var count = Query(id: id).Count();

            return count;
        }

        public async Task<int> CountAsync(long id, CancellationToken? cancellationToken = null)
        {
            var count = await Query(id: id).CountAsync(cancellationToken ?? CancellationToken.None);

            return count;
        }

        public int Count()
        {
            // With no filters, this counts every History row in the table.
            var count = Query().Count();

            return count;
        }

        public Task<int> CountAsync(CancellationToken? cancellationToken = null)
        {
            // Returns the query's task directly without awaiting it, so the caller awaits the
            // count.
            var count = Query().CountAsync(cancellationToken ?? CancellationToken.None);

            return count;
        }
        //C - Create

        public History Add(History entry)
        {
            // Only marks the entry as added in the context, and the returned value is that same
            // entity; the row is written when the context's changes are saved elsewhere.
            var addedEntry = DbSet.Add(entry);

            return addedEntry;
        }

        public void AddRange(IEnumerable<History> entries)
        {
            // Marks every entry in the sequence as added in one call.
            DbSet.AddRange(entries);
        }

        public History Create(
            string userId,
            string action,
            string controller,
            DateTime created,
            ApplicationUser applicationUser = null
        )
        {
            // The new entry is staged through Add, not saved, and applicationUser may be left
            // null.
            var historyEntry = Add(new History(userId, action, controller, created, applicationUser));

            return historyEntry;
        }

        public History CreateDefault()
        {
            // Staged through Add with only what the parameterless constructor sets.
            var historyEntry = Add(new History());

            return historyEntry;
        }
        //CU - CreateOrUpdate

        public History CreateOrUpdate(
            long id,
            string userId = null,
            string action = null,
            string controller = null,
            DateTime? created = null,
            ApplicationUser applicationUser = null
        )
        {
            // Reuses a pending or stored entry with this id when one exists; otherwise a default
            // entry is staged, and either one is then passed to Update with the given arguments.
            var historyEntry = FindOrCreate(id: id);

            historyEntry.Update(userId, action, controller, created, applicationUser);

            return historyEntry;
        }
        //R - Read

        public History Find(long id)
        {
            // Null when the database holds no row with this id; pending additions are not
            // searched.
            var historyEntry = Query(id: id).FirstOrDefault();

            return historyEntry;
        }

        public async Task<History> FindAsync(long id,
            CancellationToken? cancellationToken = null
        )
        {
            var historyEntry = await Query(id: id).FirstOrDefaultAsync(cancellationToken ?? CancellationToken.None);

            return historyEntry;
        }

        public History FindAdded(long id)
        {
            var entry = QueryAdded(id: id).FirstOrDefault();

            return entry;
        }

        public History FindAll(long id)
        {
            // Pending additions take precedence. If id 5 was added but not saved, FindAdded
            // returns it and the database is not queried. If neither place has it, the result is
            // null.
            var entry = FindAdded(id: id) ?? Find(id: id);

            return entry;
        }

        public History FindOrCreate(long id)
        {
            var historyEntry = FindAll(id: id) ?? CreateDefault();

            return historyEntry;
        }

        public IQueryable<History> Query(
            long? id = null,
            string userId = null,
            string action = null,
            string controller = null,
            DateTime? created = null
        )
        {
            // Starts from the whole table. Each non-null argument below appends one more Where, so
            // the filters combine with AND, and nothing runs until the query is enumerated.
            var query = DbSet as IQueryable<History>;

            if (id != null)
            {
                query = query.Where(entry => entry.Id == id.Value);
            }

            if (userId != null)
            {
                query = query.Where(entry => entry.UserId == userId);
            }

            if (action != null)
            {
                query = query.Where(entry => entry.Action == action);
            }

            if (controller != null)
            {
                query = query.Where(entry => entry.Controller == controller);
            }

            if (created != null)
            {
                // Compares Created for exact equality, so a value that differs by any fraction of
                // time does not match.
                query = query.Where(entry => entry.Created == created);
            }

            // Example: Query(userId: "u1", action: "Login") matches only rows whose UserId and
            // Action both equal those values.
            return query;
        }

        public IEnumerable<History> QueryAdded(
            long? id = null,
            string userId = null,
            string action = null,
            string controller = null,
            DateTime? created = null
        )
        {
            // Takes the Entity from each item Context.Added returns. The filters below run in
            // memory with LINQ to Objects and are evaluated only when the result is enumerated.
            var entries = Context.Added<History>().Select(entry => entry.Entity);

            if (id != null)
            {
                entries = entries.Where(entry => entry.Id == id.Value);
            }

            if (userId != null)
            {
                entries = entries.Where(entry => entry.UserId == userId);
            }

            if (action != null)
            {
                entries = entries.Where(entry => entry.Action == action);
            }

            if (controller != null)
            {
                entries = entries.Where(entry => entry.Controller == controller);
            }

            if (created != null)
            {
                entries = entries.Where(entry => entry.Created == created);
            }

            return entries;
        }
        //D - Delete

        public History Remove(long id)
        {
            // Looks only in the database, so an entry that is only pending addition is not found
            // and null comes back.
            var entry = Find(id: id);

            var removedEntry = Remove(entry: entry);

            return removedEntry;
        }

        public History Remove(History entry)
        {
            if (entry == null)
            {
                // A missing entry yields null instead of passing null to the DbSet.
                return null;
            }

            // Marks the entity for deletion in the context; the row goes only when changes are
            // saved.
            var removedEntry = DbSet.Remove(entry);

            return removedEntry;
        }

        public IEnumerable<History> Remove(IEnumerable<History> entries)
        {
            if (entries == null)
            {
                return null;
            }

            // RemoveRange returns the same entries it was given.
            var removedEntries = DbSet.RemoveRange(entries);

            return removedEntries;
        }

        /// <summary>
        /// Takes no arguments; Context and DbSet are supplied by the base repository.
        /// </summary>
        public HistoryRepository()
        {
        }
    }
}
