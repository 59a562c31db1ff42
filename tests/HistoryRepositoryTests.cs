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
        private static readonly DateTime Created = new DateTime(2019, 10, 29, 9, 41, 6);
        private readonly string userId = Guid.NewGuid().ToString();
        private readonly NpgsqlEFContext context = new NpgsqlEFContext();
        private readonly RepositoryLibrary library;
        private readonly HistoryRepository histories;

        public HistoryRepositoryTests()
        {
            Migrate.RunMigrations();
            context.Set<ApplicationUser>().Add(new ApplicationUser { Id = userId });
            context.Save();
            library = new RepositoryLibrary(context);
            histories = library.GetRepository<HistoryRepository>();
        }

        private static string[] Query(string sql, string value) =>
            NpgsqlEFContext.Create().Database.SqlQuery<string>(sql, new NpgsqlParameter("value", value)).ToArray();

        [Fact]
        public void RunMigrationsCreatesHistoriesOnce()
        {
            Migrate.RunMigrations();

            Assert.Equal(new[] { "Id", "UserId", "ActionName", "Controller", "CreateTime" }, Query("SELECT column_name::text "
                + "FROM information_schema.columns WHERE table_name = @value ORDER BY ordinal_position", "Histories"));
            Assert.Equal(new[] { "FK_dbo.Histories_dbo.AspNetUsers_UserId", "Histories_pkey", "IX_UserId" }, Query("SELECT "
                + "indexname::text FROM pg_indexes WHERE tablename = @value UNION ALL SELECT conname::text FROM pg_constraint "
                + "WHERE confrelid = 'dbo.\"AspNetUsers\"'::regclass ORDER BY 1", "Histories"));
            Assert.Equal(new[] { "201910290941065_CreateHistoryTable" }, Query("SELECT \"MigrationId\" FROM "
                + "dbo.\"__MigrationHistory\" WHERE \"ContextKey\" = @value", "Sellerix.Authorization.Web.DAL.Migrations.Configuration"));
        }
    }
}
