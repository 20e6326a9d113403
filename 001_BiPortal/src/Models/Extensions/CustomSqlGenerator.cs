/*
 * Generates SQL Server migration SQL, and first gives every column created by ADD COLUMN or CREATE
 * TABLE the default that its "SqlDefaultValue" annotation holds. The generated DDL then includes
 * that default. Columns without the annotation pass through unchanged.
 */
using System.Collections.Generic;
using System.Data.Entity.Infrastructure.Annotations;
using System.Data.Entity.Migrations.Model;
using System.Data.Entity.SqlServer;

namespace BiPortal.Models.Extensions
{
    public class CustomSqlGenerator : SqlServerMigrationSqlGenerator
    {
        protected override void Generate(AddColumnOperation addColumnOperation)
        {
            SetAnnotatedColumn(addColumnOperation.Column);
            base.Generate(addColumnOperation);
        }

        protected override void Generate(CreateTableOperation createTableOperation)
        {
            SetAnnotatedColumn(createTableOperation.Columns);
            base.Generate(createTableOperation);
        }

        private static void SetAnnotatedColumn(IEnumerable<ColumnModel> columns)
        {
            foreach (var col in columns)
            {
                SetAnnotatedColumn(col);
            }
        }

        private static void SetAnnotatedColumn(ColumnModel col)
        {
            // Only the annotation's NewValue is used, and it is cast to string because the model
            // convention stores the attribute's string value.
            if (col.Annotations.TryGetValue("SqlDefaultValue", out AnnotationValues values))
            {
                col.DefaultValueSql = (string)values.NewValue;
            }
        }
    }
}
