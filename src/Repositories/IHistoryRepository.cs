namespace Sellerix.Authorization.Web.DAL.Repository
{
    /// <summary>
    /// The history repository's contract.
    /// </summary>
    public interface IHistoryRepository
    {
    }
}
