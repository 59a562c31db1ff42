/*
 * Adds the Histories table, in which each row belongs to an AspNetUsers user, and removes the
 * table again on rollback.
 */
namespace Sellerix.Authorization.Web.DAL.Repository.NpgsqlEF.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public sealed partial class CreateHistoryTable : DbMigration
    {
        public override void Up()
        {
            // UserId is required and limited to 128 characters so that it can serve as the foreign
            // key into AspNetUsers; it is also indexed for lookups by user.
            CreateTable(
                "dbo.Histories",
                c => new
                    {
                        Id = c.Long(nullable: false, identity: true),
                        UserId = c.String(nullable: false, maxLength: 128),
                        ActionName = c.String(),
                        Controller = c.String(),
                        CreateTime = c.DateTime(nullable: false),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.AspNetUsers", t => t.UserId)
                .Index(t => t.UserId);
            
        }
        
        public override void Down()
        {
            // Removes the foreign key and the index before the table, which reverses the order Up
            // creates them in.
            DropForeignKey("dbo.Histories", "UserId", "dbo.AspNetUsers");
            DropIndex("dbo.Histories", new[] { "UserId" });
            DropTable("dbo.Histories");
        }
    }
}
