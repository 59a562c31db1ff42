-- Stand-in for the host app's Identity tables, with the Identity stand-in's columns: the migration's
-- foreign key needs dbo."AspNetUsers", and this library does not create it.
CREATE SCHEMA IF NOT EXISTS dbo;
CREATE TABLE dbo."AspNetUsers" ("Id" varchar(128) PRIMARY KEY);
CREATE TABLE dbo."AspNetUserLogins" ("LoginProvider" varchar(128), "ProviderKey" varchar(128), "UserId" varchar(128),
    PRIMARY KEY ("LoginProvider", "ProviderKey", "UserId"));
