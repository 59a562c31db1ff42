using Sellerix.Authorization.Web.DAL.Repository.NpgsqlEF.DBHelpers;

namespace Sellerix.Authorization.Web.DAL.Repository.NpgsqlEF.Migrations
{
    using System.Data.Entity.Migrations;

    internal sealed class Configuration : DbMigrationsConfiguration<NpgsqlEFContext>
    {
        public Configuration()
        {
            // Off, so schema changes are applied only through explicit migration classes such as
            // CreateHistoryTable.
            AutomaticMigrationsEnabled = false;
            // Migration history rows are matched on this key, so changing it makes already applied
            // migrations look pending.
            ContextKey = "Sellerix.Authorization.Web.DAL.Migrations.Configuration";
        }

        protected override void Seed(NpgsqlEFContext context)
        {
            //  This method will be called after migrating to the latest version.

            //  You can use the DbSet<T>.AddOrUpdate() helper extension method 
            //  to avoid creating duplicate seed data.
        }
    }

    public static class Migrate
    {
        public static void RunMigrations() =>
            Sellerix.DAL.Repositories.Helpers.MigrationHelper.RunMigrations<Configuration>();
    }
}
