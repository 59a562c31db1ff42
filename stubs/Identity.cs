// Stand-in for ASP.NET Identity's EF context (Microsoft.AspNet.Identity.EntityFramework), which no
// registry here serves: only the members this library calls, mapped to the Identity tables.
using System.Data.Entity;

namespace Microsoft.AspNet.Identity.EntityFramework
{
    public class IdentityUser
    {
        public string Id { get; set; }
    }

    public class IdentityUserLogin
    {
        public string LoginProvider { get; set; }

        public string ProviderKey { get; set; }

        public string UserId { get; set; }
    }

    public class IdentityDbContext<TUser> : DbContext where TUser : IdentityUser
    {
        public IdentityDbContext(string nameOrConnectionString) : base(nameOrConnectionString)
        {
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Entity<TUser>().ToTable("AspNetUsers");
            modelBuilder.Entity<IdentityUserLogin>().ToTable("AspNetUserLogins")
                .HasKey(login => new { login.LoginProvider, login.ProviderKey, login.UserId });
        }
    }
}
