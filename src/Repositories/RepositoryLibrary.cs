/*
 * Binds the generic repository library to the NpgsqlEFContext type, offering a parameterless
 * constructor and one that takes a context.
 */
using Sellerix.Authorization.Web.DAL.Repository.NpgsqlEF.DBHelpers;

namespace Sellerix.Authorization.Web.DAL.Repository.NpgsqlEF.Repositories
{
    public class RepositoryLibrary : Sellerix.DAL.Repositories.RepositoryLibrary<NpgsqlEFContext>
    {
        public RepositoryLibrary()
        {
        }

        public RepositoryLibrary(NpgsqlEFContext context)
            : base(context)
        {
        }
    }
}
