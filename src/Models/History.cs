/*
 * Holds one logged action of a user: action and controller names with a creation time. Action and
 * Created are stored in the ActionName and CreateTime columns, and UserId links the row to the
 * Identity user. Update merges new values into an existing entry and keeps each current value
 * whose argument is null.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Sellerix.Authorization.Web.DAL.Models
{
    /// <summary>
    /// One row of dbo.Histories, as CreateHistoryTable creates it.
    /// </summary>
    public class History
    {
        public long Id { get; set; }

        /// <summary>
        /// EF6 checks these on save, before any row is written: a null, empty or over-128-character
        /// UserId makes SaveChanges throw DbEntityValidationException.
        /// </summary>
        [Required, StringLength(128)]
        public string UserId { get; set; }

        [Column("ActionName")]
        public string Action { get; set; }

        public string Controller { get; set; }

        [Column("CreateTime")]
        public DateTime Created { get; set; }

        [ForeignKey("UserId")]
        public virtual ApplicationUser ApplicationUser { get; set; }

        public History()
        {
        }

        public History(
            string userId,
            string action,
            string controller,
            DateTime created,
            ApplicationUser applicationUser = null
        )
        {
            UserId = userId;
            Action = action;
            Controller = controller;
            Created = created;
            ApplicationUser = applicationUser;
        }

        /// <summary>
        /// A null argument leaves that value as it is.
        /// </summary>
        public void Update(
            string userId,
            string action,
            string controller,
            DateTime? created,
            ApplicationUser applicationUser
        )
        {
            // Because of ??, a value can be changed but never cleared; Update(null, "New", null,
            // null, null) changes only Action. Created is nullable here so that leaving it out is
            // told apart from a real date.
            UserId = userId ?? UserId;
            Action = action ?? Action;
            Controller = controller ?? Controller;
            Created = created ?? Created;

            if (applicationUser != null)
            {
                ApplicationUser = applicationUser;
            }
        }
    }
}
