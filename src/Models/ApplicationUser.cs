using Microsoft.AspNet.Identity.EntityFramework;

namespace Sellerix.Authorization.Web.DAL.Models
{
    /// <summary>
    /// The application's Identity user, stored in AspNetUsers.
    /// </summary>
    public class ApplicationUser : IdentityUser
    {
    }
}
