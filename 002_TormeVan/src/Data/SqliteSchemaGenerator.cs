using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Sqlite.Migrations.Internal;

namespace TormeVan.Data
{
    /// <summary>
    /// Creates the schema without a foreign key constraint on OnboardingAnalytics.UserID: the column holds a
    /// user id, an e-mail or an anonymous id, and its User navigation finds the user when it is an id.
    /// </summary>
#pragma warning disable EF1001
    public class SqliteSchemaGenerator(MigrationsSqlGeneratorDependencies dependencies, IRelationalAnnotationProvider annotations)
        : SqliteMigrationsSqlGenerator(dependencies, annotations)
    {
        protected override void Generate(CreateTableOperation operation, IModel model, MigrationCommandListBuilder builder, bool terminate = true)
        {
            operation.ForeignKeys.RemoveAll(fk => operation.Name == "OnboardingAnalytics" && fk.Columns.SequenceEqual(new[] { "UserID" }));
            base.Generate(operation, model, builder, terminate);
        }
    }
#pragma warning restore EF1001
}
