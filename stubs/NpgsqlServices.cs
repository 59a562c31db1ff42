// Stand-in for an EF6 provider for PostgreSQL, "Npgsql", which no registry here serves: it writes
// PostgreSQL for the command trees and migrations this library's jobs produce, run through Npgsql.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Infrastructure.DependencyResolution;
using System.Data.Entity.Migrations.Model;
using System.Data.Entity.Migrations.Sql;
using System.IO;
using System.Linq;
using System.Xml;

namespace Npgsql
{
    public class NpgsqlServices : DbProviderServices
    {
        public static readonly NpgsqlServices Instance = new NpgsqlServices();

        private NpgsqlServices()
        {
            AddDependencyResolver(new SingletonDependencyResolver<Func<MigrationSqlGenerator>>(
                () => new NpgsqlSqlGenerator(null), "Npgsql"));
        }

        /// <summary>
        /// This gives the same token without opening the connection, while the real Npgsql provider
        /// opens the connection and returns the server's version.
        /// </summary>
        protected override string GetDbProviderManifestToken(DbConnection connection) => "15";

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken) => NpgsqlProviderManifest.Instance;

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest,
            DbCommandTree commandTree)
        {
            var command = new NpgsqlCommand();
            command.CommandText = new NpgsqlSqlGenerator(command).Write(commandTree);
            command.Parameters.AddRange(commandTree.Parameters.Select(
                parameter => new NpgsqlParameter { ParameterName = parameter.Key }).ToArray());

            return CreateCommandDefinition(command);
        }
    }

    /// <summary>
    /// This manifest declares only seven store types. The real Npgsql manifest also maps kinds such
    /// as Int16, Double, Decimal and Guid; here StoreType's First throws InvalidOperationException
    /// for them.
    /// </summary>
    internal class NpgsqlProviderManifest : DbXmlEnabledProviderManifest
    {
        private const string Fixed = "<FacetDescriptions><FixedLength DefaultValue=\"false\" Constant=\"true\"/>";

        private const string Unicode = Fixed + "<Unicode DefaultValue=\"true\" Constant=\"true\"/>";

        private const string Unbounded = "<MaxLength DefaultValue=\"1073741823\" Constant=\"true\"/></FacetDescriptions></Type>";

        private const string Xml = "<ProviderManifest Namespace=\"Npgsql\" "
            + "xmlns=\"http://schemas.microsoft.com/ado/2006/04/edm/providermanifest\"><Types>"
            + "<Type Name=\"bool\" PrimitiveTypeKind=\"Boolean\"/><Type Name=\"int4\" PrimitiveTypeKind=\"Int32\"/>"
            + "<Type Name=\"int8\" PrimitiveTypeKind=\"Int64\"/><Type Name=\"timestamp\" PrimitiveTypeKind=\"DateTime\">"
            + "<FacetDescriptions><Precision DefaultValue=\"6\" Constant=\"true\"/></FacetDescriptions></Type>"
            + "<Type Name=\"bytea\" PrimitiveTypeKind=\"Binary\">" + Fixed + Unbounded
            + "<Type Name=\"text\" PrimitiveTypeKind=\"String\">" + Unicode + Unbounded
            + "<Type Name=\"varchar\" PrimitiveTypeKind=\"String\">" + Unicode + "<MaxLength Minimum=\"1\" "
            + "Maximum=\"10485760\" DefaultValue=\"10485760\" Constant=\"false\"/></FacetDescriptions></Type></Types></ProviderManifest>";

        internal static readonly NpgsqlProviderManifest Instance = new NpgsqlProviderManifest();

        private NpgsqlProviderManifest() : base(XmlReader.Create(new StringReader(Xml)))
        {
        }

        // The first store type of that kind: text before varchar.
        internal PrimitiveType StoreType(PrimitiveTypeKind kind) => GetStoreTypes().First(type => type.PrimitiveTypeKind == kind);

        public override TypeUsage GetEdmType(TypeUsage storeType)
        {
            return TypeUsage.CreateDefaultTypeUsage(
                PrimitiveType.GetEdmPrimitiveType(((PrimitiveType)storeType.EdmType).PrimitiveTypeKind));
        }

        public override TypeUsage GetStoreType(TypeUsage edmType)
        {
            var kind = ((PrimitiveType)edmType.EdmType).PrimitiveTypeKind;
            Facet maxLength;

            return kind == PrimitiveTypeKind.String && edmType.Facets.TryGetValue("MaxLength", false, out maxLength)
                && maxLength.Value is int
                ? TypeUsage.CreateStringTypeUsage(StoreTypeNameToStorePrimitiveType["varchar"], true, false, (int)maxLength.Value)
                : TypeUsage.CreateDefaultTypeUsage(StoreType(kind));
        }

        protected override XmlReader GetDbInformation(string informationType) => null;
    }

    /// <summary>
    /// Writes each relational node as a sub-select aliased by its variable name. Constants become the
    /// command's parameters; with no command, as in migration statements, quoted literals.
    /// </summary>
    internal class NpgsqlSqlGenerator : MigrationSqlGenerator
    {
        private static readonly Dictionary<DbExpressionKind, string> Operators = new Dictionary<DbExpressionKind, string>
        {
            { DbExpressionKind.Equals, " = " }, { DbExpressionKind.NotEquals, " <> " }, { DbExpressionKind.LessThan, " < " },
            { DbExpressionKind.LessThanOrEquals, " <= " }, { DbExpressionKind.GreaterThan, " > " },
            { DbExpressionKind.GreaterThanOrEquals, " >= " }, { DbExpressionKind.And, " AND " }, { DbExpressionKind.Or, " OR " },
        };

        private readonly NpgsqlCommand command;

        public NpgsqlSqlGenerator(NpgsqlCommand command)
        {
            this.command = command;
        }

        public string Write(DbCommandTree tree)
        {
            var modification = tree as DbModificationCommandTree;
            var clauses = (tree as DbInsertCommandTree)?.SetClauses ?? (tree as DbUpdateCommandTree)?.SetClauses;
            var columns = clauses?.Cast<DbSetClause>().Select(clause => Quote(((DbPropertyExpression)clause.Property).Property.Name));
            var values = clauses?.Cast<DbSetClause>().Select(clause => Sql(clause.Value));
            switch (tree)
            {
                case DbInsertCommandTree insert:
                    return "INSERT INTO " + Table(modification.Target) + " (" + string.Join(", ", columns) + ") VALUES ("
                        + string.Join(", ", values) + ")" + Returning(insert.Returning);
                case DbUpdateCommandTree update:
                    return "UPDATE " + Table(modification.Target) + " SET "
                        + string.Join(", ", columns.Zip(values, (column, value) => column + " = " + value))
                        + " WHERE " + Sql(update.Predicate) + Returning(update.Returning);
                case DbDeleteCommandTree delete:
                    return "DELETE FROM " + Table(modification.Target) + " WHERE " + Sql(delete.Predicate);
            }

            return Sql(((DbQueryCommandTree)tree).Query);
        }

        public override IEnumerable<MigrationStatement> Generate(IEnumerable<MigrationOperation> migrationOperations,
            string providerManifestToken)
        {
            return migrationOperations.Select(Sql).Select(sql => new MigrationStatement { Sql = sql }).ToList();
        }

        private static string Quote(string name) => "\"" + name + "\"";

        private static string Name(string name) => string.Join(".", name.Split('.').Select(Quote));

        private static string List(IEnumerable<string> columns) => "(" + string.Join(", ", columns.Select(Quote)) + ")";

        private static string StoreType(TypeUsage type) =>
            NpgsqlProviderManifest.Instance.StoreType(((PrimitiveType)type.EdmType).PrimitiveTypeKind).Name;

        private static string Type(ColumnModel column) => column.IsIdentity
            ? (column.Type == PrimitiveTypeKind.Int64 ? "bigserial" : "serial")
            : column.Type == PrimitiveTypeKind.String && column.MaxLength != null
                ? "varchar(" + column.MaxLength + ")"
                : NpgsqlProviderManifest.Instance.StoreType(column.Type).Name;

        private string Table(DbExpressionBinding target)
        {
            var set = ((DbScanExpression)target.Expression).Target;

            return Quote(set.Schema) + "." + Quote(set.Table) + " AS " + Quote(target.VariableName);
        }

        private string Returning(DbExpression returning) => returning == null ? "" : " RETURNING " + Columns(returning);

        private string From(DbExpression input, string variableName) => " FROM (" + Sql(input) + ") AS " + Quote(variableName);

        private string Columns(DbExpression projection)
        {
            var row = projection.ResultType.EdmType as RowType;

            return projection is DbNewInstanceExpression newInstance && row != null
                ? string.Join(", ", newInstance.Arguments.Select(
                    (argument, i) => Sql(argument) + " AS " + Quote(row.Properties[i].Name)))
                : Sql(projection);
        }

        private string Value(object value)
        {
            if (command != null)
            {
                return "@" + command.Parameters.AddWithValue("c" + command.Parameters.Count, value).ParameterName;
            }

            return value is byte[] bytes
                ? "'\\x" + BitConverter.ToString(bytes).Replace("-", "") + "'"
                : "'" + value.ToString().Replace("'", "''") + "'";
        }

        private string Sql(DbExpression expression)
        {
            var binary = expression as DbBinaryExpression;
            if (binary != null)
            {
                return "(" + Sql(binary.Left) + Operators[expression.ExpressionKind] + Sql(binary.Right) + ")";
            }

            var argument = (expression as DbUnaryExpression)?.Argument;
            switch (expression)
            {
                case DbScanExpression scan:
                    return "SELECT * FROM " + Quote(scan.Target.Schema) + "." + Quote(scan.Target.Table);
                case DbFilterExpression filter:
                    return "SELECT *" + From(filter.Input.Expression, filter.Input.VariableName) + " WHERE " + Sql(filter.Predicate);
                case DbProjectExpression project:
                    return "SELECT " + Columns(project.Projection) + From(project.Input.Expression, project.Input.VariableName);
                case DbSortExpression sort:
                    return "SELECT *" + From(sort.Input.Expression, sort.Input.VariableName) + " ORDER BY " + string.Join(", ",
                        sort.SortOrder.Select(key => Sql(key.Expression) + (key.Ascending ? "" : " DESC")));
                case DbLimitExpression limit:
                    return "SELECT *" + From(limit.Argument, "Limit") + " LIMIT " + Sql(limit.Limit);
                case DbGroupByExpression groupBy:
                    // Count is the one aggregate; PostgreSQL's count is int8, so it is cast to the type EF reads.
                    var row = (RowType)((CollectionType)groupBy.ResultType.EdmType).TypeUsage.EdmType;
                    // Any aggregate, Sum or Max included, is written as COUNT(*) here, unlike the
                    // real generator, which writes the aggregate's own function.
                    var items = groupBy.Keys.Select(Sql).Concat(groupBy.Aggregates.Select(
                        aggregate => "CAST(COUNT(*) AS " + StoreType(aggregate.ResultType) + ")"));
                    return "SELECT " + string.Join(", ", items.Select((item, i) => item + " AS " + Quote(row.Properties[i].Name)))
                        + From(groupBy.Input.Expression, groupBy.Input.VariableName)
                        + (groupBy.Keys.Any() ? " GROUP BY " + string.Join(", ", groupBy.Keys.Select(Sql)) : "");
                case DbIsEmptyExpression _:
                    return "NOT EXISTS (" + Sql(argument) + ")";
                case DbElementExpression _:
                    return "(" + Sql(argument) + ")";
                case DbNotExpression _:
                    return "(NOT " + Sql(argument) + ")";
                case DbIsNullExpression _:
                    return "(" + Sql(argument) + " IS NULL)";
                case DbCastExpression _:
                    return "CAST(" + Sql(argument) + " AS " + StoreType(expression.ResultType) + ")";
                case DbCaseExpression caseExpression:
                    return "CASE" + string.Concat(caseExpression.When.Select((when, i) => " WHEN " + Sql(when) + " THEN "
                        + Sql(caseExpression.Then[i]))) + " ELSE " + Sql(caseExpression.Else) + " END";
                case DbPropertyExpression property:
                    return Sql(property.Instance) + "." + Quote(property.Property.Name);
                case DbVariableReferenceExpression variable:
                    return Quote(variable.VariableName);
                case DbParameterReferenceExpression parameter:
                    return "@" + parameter.ParameterName;
                case DbNullExpression _:
                    return "NULL";
                case DbConstantExpression constant:
                    return Value(constant.Value);
                case DbNewInstanceExpression newInstance:
                    // The one-row collection that scalar results select from.
                    return "SELECT " + Columns(newInstance.Arguments[0]);
            }

            // Only the kinds listed above are written here; any other throws. The real provider's
            // generator also writes joins, arithmetic, function calls and more.
            throw new NotSupportedException(expression.ExpressionKind.ToString());
        }

        private string Sql(MigrationOperation operation)
        {
            switch (operation)
            {
                case CreateTableOperation createTable:
                    return "CREATE SCHEMA IF NOT EXISTS " + Quote(createTable.Name.Split('.')[0]) + "; CREATE TABLE "
                        + Name(createTable.Name) + " (" + string.Join(", ", createTable.Columns.Select(column => Quote(column.Name)
                        + " " + Type(column) + (column.IsNullable == false ? " NOT NULL" : "")))
                        + ", PRIMARY KEY " + List(createTable.PrimaryKey.Columns) + ")";
                case AddForeignKeyOperation addForeignKey:
                    return "ALTER TABLE " + Name(addForeignKey.DependentTable) + " ADD CONSTRAINT " + Quote(addForeignKey.Name)
                        + " FOREIGN KEY " + List(addForeignKey.DependentColumns) + " REFERENCES " + Name(addForeignKey.PrincipalTable);
                case CreateIndexOperation createIndex:
                    return "CREATE INDEX " + Quote(createIndex.Name) + " ON " + Name(createIndex.Table) + " " + List(createIndex.Columns);
                case HistoryOperation history:
                    return string.Join("; ", history.CommandTrees.Select(Write));
            }

            // Only these four operations are written here; others, such as DropTable, AddColumn or
            // RenameColumn, throw. The real Npgsql migration generator writes them.
            throw new NotSupportedException(operation.GetType().Name);
        }
    }
}
