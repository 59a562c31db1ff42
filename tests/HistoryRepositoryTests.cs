/*
 * Runs the history repository and its context against a real PostgreSQL database. Each test's
 * constructor migrates, inserts a user under a new GUID and takes a HistoryRepository from a
 * library wrapping one shared context, so tests tell their own rows apart by userId. Reads made
 * through NpgsqlEFContext.Create() or a new RepositoryLibrary see only what reached the database,
 * not what this context tracks. Parallel runs are turned off for the assembly because all tests
 * write to the same database.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity.Validation;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNet.Identity.EntityFramework;
using Npgsql;
using Sellerix.Authorization.Web.DAL.Models;
using Sellerix.Authorization.Web.DAL.Repository.NpgsqlEF.DBHelpers;
using Sellerix.Authorization.Web.DAL.Repository.NpgsqlEF.Migrations;
using Sellerix.Authorization.Web.DAL.Repository.NpgsqlEF.Repositories;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sellerix.Authorization.Web.DAL.Repository.NpgsqlEF.Tests
{
    public class HistoryRepositoryTests
    {
        /// <summary>
        /// Whole seconds, so the value stored and read back equals this one exactly, and
        /// Query(created: Created) can match it.
        /// </summary>
        private static readonly DateTime Created = new DateTime(2019, 10, 29, 9, 41, 6);
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own user id.
        /// </summary>
        private readonly string userId = Guid.NewGuid().ToString();
        private readonly NpgsqlEFContext context = new NpgsqlEFContext();
        private readonly RepositoryLibrary library;
        private readonly HistoryRepository histories;

        public HistoryRepositoryTests()
        {
            Migrate.RunMigrations();
            // The user must be saved before any history row, because Histories.UserId has a
            // foreign key to AspNetUsers.
            context.Set<ApplicationUser>().Add(new ApplicationUser { Id = userId });
            context.Save();
            library = new RepositoryLibrary(context);
            histories = library.GetRepository<HistoryRepository>();
        }

        private static string[] Query(string sql, string value) =>
            NpgsqlEFContext.Create().Database.SqlQuery<string>(sql, new NpgsqlParameter("value", value)).ToArray();

        private static long[] Ids(IQueryable<History> query) => query.Select(entry => entry.Id).ToArray();

        [Fact]
        public void RunMigrationsCreatesHistoriesOnce()
        {
            // This is the second run, after the constructor's. The asserts below expect one
            // Histories table and one migration row, so a repeat run applies nothing.
            Migrate.RunMigrations();

            // The Column attributes appear here: Action is stored as ActionName and Created as
            // CreateTime, in ordinal order.
            Assert.Equal(new[] { "Id", "UserId", "ActionName", "Controller", "CreateTime" }, Query("SELECT column_name::text "
                + "FROM information_schema.columns WHERE table_name = @value ORDER BY ordinal_position", "Histories"));
            // ORDER BY 1 sorts both halves together. The foreign key comes from pg_constraint;
            // Histories_pkey and IX_UserId come from pg_indexes.
            Assert.Equal(new[] { "FK_dbo.Histories_dbo.AspNetUsers_UserId", "Histories_pkey", "IX_UserId" }, Query("SELECT "
                + "indexname::text FROM pg_indexes WHERE tablename = @value UNION ALL SELECT conname::text FROM pg_constraint "
                + "WHERE confrelid = 'dbo.\"AspNetUsers\"'::regclass ORDER BY 1", "Histories"));
            Assert.Equal(new[] { "201910290941065_CreateHistoryTable" }, Query("SELECT \"MigrationId\" FROM "
                + "dbo.\"__MigrationHistory\" WHERE \"ContextKey\" = @value", "Sellerix.Authorization.Web.DAL.Migrations.Configuration"));
        }

        [Fact]
        public void RepositoriesOfOneLibrarySaveTogether()
        {
            // Both repositories come from one library and share its context. So the one
            // SaveChanges writes all three rows and returns 3, and database ids appear on the
            // entries afterwards.
            var created = histories.Create(userId, "Login", "Account", Created);
            var other = library.GetRepository<HistoryRepository>();
            var added = other.Add(new History(userId, "Logout", "Account", Created));
            other.AddRange(new[] { new History(userId, "View", "Home", Created) });

            Assert.Equal(3, context.SaveChanges());
            Assert.True(created.Id > 0 && added.Id > created.Id);
        }

        [Fact]
        public async Task ReadsSavedRows()
        {
            var read = histories.Create(userId, "Read", "Reports", Created);
            // The day's offset lets the created filter below tell the two rows apart.
            var write = histories.Create(userId, "Write", "Files", Created.AddDays(1));
            context.SaveChanges();

            Assert.Equal("Read", histories.Find(read.Id).Action);
            Assert.Equal("Files", (await histories.FindAsync(write.Id)).Controller);
            Assert.True(histories.Any(read.Id) && await histories.AnyAsync(write.Id) && !histories.Any(-1));
            // Counting by id gives 1 for a saved row and 0 for the missing id -1, synchronously or
            // not.
            Assert.Equal(new[] { 1, 1, 0 }, new[] { histories.Count(read.Id), await histories.CountAsync(read.Id), histories.Count(-1) });
            Assert.True(histories.Count() > 1 && await histories.CountAsync() == histories.Count());
            Assert.Equal(new[] { read.Id }, Ids(histories.Query(id: read.Id)));
            // Named filters combine: both rows share userId, but only one has the action "Read".
            Assert.Equal(new[] { read.Id }, Ids(histories.Query(userId: userId, action: "Read")));
            Assert.Equal(new[] { write.Id }, Ids(histories.Query(userId: userId, controller: "Files")));
            Assert.Equal(new[] { read.Id }, Ids(histories.Query(userId: userId, created: Created)));
        }

        [Fact]
        public void ReadsEntriesAddedButNotSaved()
        {
            var saved = histories.Create(userId, "Saved", null, Created);
            context.SaveChanges();
            // The added entry reuses the saved id. The *Added methods and FindOrCreate then return
            // this tracked, unsaved entry rather than the saved row.
            var added = histories.Add(new History(userId, "Added", null, Created) { Id = saved.Id });

            Assert.True(histories.AnyAdded(saved.Id));
            Assert.Same(added, histories.FindAdded(saved.Id));
            Assert.Same(added, histories.FindOrCreate(saved.Id));
            Assert.Equal(new[] { added }, histories.QueryAdded(userId: userId, created: Created));
            // "Added" is this entry's action; its controller is null. Each filter matches only its
            // own column.
            Assert.Empty(histories.QueryAdded(controller: "Added"));
            // With no entry for -1, FindOrCreate makes a new one with no UserId and leaves it
            // added to the context.
            var created = histories.FindOrCreate(-1);
            Assert.True(created.UserId == null && histories.QueryAdded().Contains(created));
        }

        [Fact]
        public void CreateOrUpdateChangesOnlyTheGivenValues()
        {
            var entry = histories.Create(userId, "Old", "Kept", Created);
            context.SaveChanges();
            histories.CreateOrUpdate(entry.Id, action: "New");
            context.SaveChanges();

            // A fresh library has its own context, so this reads the row from the database and not
            // the tracked entry.
            var row = new RepositoryLibrary().GetRepository<HistoryRepository>().Find(entry.Id);
            Assert.Equal(new object[] { userId, "New", "Kept", Created }, new object[] { row.UserId, row.Action, row.Controller, row.Created });
        }

        [Fact]
        public void RemovesRowsAndIgnoresMissingOnes()
        {
            // ToList runs Create once per index; without it, each enumeration of the query would
            // create entries again.
            var entries = Enumerable.Range(0, 4).Select(i => histories.Create(userId, "Remove", null, Created)).ToList();
            context.SaveChanges();
            histories.Remove(entries[0].Id);
            histories.Remove(entries[1]);
            histories.Remove(entries.Skip(2).Take(1));

            // A missing id or a null argument returns null and marks nothing. So SaveChanges
            // deletes exactly the three removed rows, and only entries[3] stays.
            Assert.True(histories.Remove(-1) == null && histories.Remove((History)null) == null);
            Assert.Null(histories.Remove((IEnumerable<History>)null));
            Assert.Equal(3, context.SaveChanges());
            Assert.Equal(new[] { entries[3].Id }, Ids(histories.Query(userId: userId)));
        }

        [Fact]
        public async Task SaveChangesCallsTheHandlersOfItsPath()
        {
            var calls = new List<string>();
            NpgsqlEFContext.EventDelegate before = saving => calls.Add("before"), after = saved => calls.Add("after");
            NpgsqlEFContext.EventDelegateAsync slow = async saving => { await Task.Delay(50); calls.Add("slow"); },
                beforeAsync = slow + (async saving => calls.Add("beforeAsync")), afterAsync = slow + (async saved => calls.Add("afterAsync"));
            context.SubscribeOnBeforeSave(before, beforeAsync);
            context.SubscribeOnAfterSave(after, afterAsync);
            context.SaveChanges();
            await context.SaveChangesAsync();
            context.Save();
            await context.SaveAsync();
            context.UnSubscribeOnBeforeSave(before, beforeAsync);
            context.UnSubscribeOnAfterSave(after, afterAsync);
            context.SaveChanges();
            await context.SaveChangesAsync();

            // SaveChanges calls only the sync handlers and SaveChangesAsync only the async ones.
            // Save, SaveAsync and the calls after unsubscribing add nothing. "slow" comes before
            // "beforeAsync" despite its 50 ms delay, so each member of a combined async delegate
            // is awaited before the next one starts.
            Assert.Equal(new[] { "before", "after", "slow", "beforeAsync", "slow", "afterAsync" }, calls);
        }

        [Fact]
        public void FailedSaveSkipsAfterSaveHandlerAndWritesNothing()
        {
            var afterSaves = 0;
            // A null async handler is accepted alongside the sync one.
            context.SubscribeOnAfterSave(saved => afterSaves++, null);
            histories.Create(userId, "Valid", null, Created);
            histories.CreateDefault();

            // The default entry fails validation, so the whole save throws and the valid entry is
            // not written either.
            Assert.Throws<DbEntityValidationException>(() => context.SaveChanges());
            // The after-save handler never ran, and the database holds no row for this user.
            Assert.True(afterSaves == 0 && !histories.Query(userId: userId).Any());
        }

        [Fact]
        public void LoginInfosReadsAspNetUserLogins()
        {
            context.Set<IdentityUserLogin>().Add(new IdentityUserLogin { LoginProvider = "Google", ProviderKey = "1", UserId = userId });
            context.Save();

            // The login goes in through the AspNetUserLogins mapping, and a separate context's
            // LoginInfos reads it back from the database.
            Assert.Equal("Google", NpgsqlEFContext.Create().LoginInfos().Single(login => login.UserId == userId).LoginProvider);
        }
    }
}
