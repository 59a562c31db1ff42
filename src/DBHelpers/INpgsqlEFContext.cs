/*
 * Extends the base Entity Framework context contract with a settable set of History entries.
 */
using Sellerix.Authorization.Web.DAL.Models;
using System.Data.Entity;

namespace Sellerix.Authorization.Web.DAL.Repository.NpgsqlEF.DBHelpers
{
    public interface INpgsqlEFContext : Sellerix.DAL.Repositories.DbHelper.IEFDbContext
    {
        DbSet<History> Histories { get; set; }
    }
}
