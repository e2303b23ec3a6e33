using Microsoft.EntityFrameworkCore.Migrations;

namespace dalrimex.Core.Extensions
{
    public static class MigrationBuilderExtensions
    {
        /// <summary>
        /// Position keywords accepted by AddEnumValue for PostgreSQL's ADD VALUE.
        /// </summary>
        public const string Before = "BEFORE";
        public const string After = "AFTER";

        /// <summary>
        /// Add a new value to an enum
        /// </summary>
        /// <param name="migrationBuilder">The migration builder</param>
        /// <param name="schema">The enum's schema</param>
        /// <param name="enumName">The name of the enum</param>
        /// <param name="newValue">The new value to add</param>
        /// <param name="position">The position where the value should be added (optional with default value)</param>
        /// <param name="existingValue">The reference value (if the position is specified, the newValue will be added before or after the referenced value, if it's not specified, the newValue is added at the end of the enum)</param>
        public static void AddEnumValue(this MigrationBuilder migrationBuilder, string schema, string enumName, string newValue, string position = null, string existingValue = null)
        {
            string positionText = string.Empty;

            // Position is applied only when both position and existingValue are given; otherwise
            // the value goes at the end of the enum.
            if (!string.IsNullOrEmpty(position) && !string.IsNullOrEmpty(existingValue))
            {
                positionText = $" {position} '{EscapeLiteral(existingValue)}'";
            }

            // Only the values are escaped; schema and enumName go into the SQL unquoted, so they
            // must be plain identifiers.
            migrationBuilder.Sql($"ALTER TYPE {schema}.{enumName} ADD VALUE '{EscapeLiteral(newValue)}'{positionText};");
        }

        /// <summary>
        /// Rename an existing value of an enum
        /// </summary>
        /// <param name="migrationBuilder">The migration builder</param>
        /// <param name="schema">The enum's schema</param>
        /// <param name="enumName">The enum's name</param>
        /// <param name="oldValue">The old value to update</param>
        /// <param name="newValue">The new value</param>
        public static void RenameEnumValue(this MigrationBuilder migrationBuilder, string schema, string enumName, string oldValue, string newValue)
        {
            // PostgreSQL renames the label in place, so existing rows pick up the new name with no
            // data update.
            migrationBuilder.Sql($"ALTER TYPE {schema}.{enumName} RENAME VALUE '{EscapeLiteral(oldValue)}' TO '{EscapeLiteral(newValue)}';");
        }

        /// <summary>
        /// Update all values of an enum type that are in all tables in the database and using the previous value
        /// </summary>
        /// <param name="migrationBuilder">The migration builder</param>
        /// <param name="enumName">The name of the enum</param>
        /// <param name="oldValue">The current value</param>
        /// <param name="newValue">The new value</param>
        public static void UpdateEnumValueBeforeRemoval(this MigrationBuilder migrationBuilder, string enumName, string oldValue, string newValue)
        {
            // I couldn't find a way to execute a query on all tables of a database that have a specific column type
            // So I created a Do Block that execute dynamic raw queries to update the values
            migrationBuilder.Sql(
                $@"    DO $$
                DECLARE
                    column_data record;
                    table_schema text;
                    table_name text;
                    column_name text;
                BEGIN
                    FOR column_data IN
                        SELECT cols.table_schema, cols.table_name, cols.column_name
                            FROM information_schema.columns cols
                            WHERE udt_name = '{EscapeLiteral(enumName)}'
                    LOOP
                        table_schema := column_data.table_schema;
                        table_name := column_data.table_name;
                        column_name := column_data.column_name;
                        EXECUTE format(
                            '
                                UPDATE %I.%I
                                SET %I = ''{EscapeLiteral(EscapeLiteral(newValue))}''
                                where %I = ''{EscapeLiteral(EscapeLiteral(oldValue))}''
                            ',
                            table_schema, table_name, column_name, column_name
                        );
                    END LOOP;
                END $$;");
        }
        /// <summary>
        /// Remove multiple values from an enum
        /// </summary>
        /// <param name="migrationBuilder">The migration builder</param>
        /// <param name="schema">The enum's schema</param>
        /// <param name="enumName">The enum's name</param>
        /// <param name="values">A collection of values to remove</param>
        public static void RemoveEnumValues(this MigrationBuilder migrationBuilder, string schema, string enumName, params string[] values)
        {
            // Removal rebuilds the type: rename, create a filtered copy, retype every column, then
            // drop the old type, because PostgreSQL cannot drop an enum label directly.
            var oldEnumName = enumName + "_old";

            // Renaming the enum type to allow creating a new one with the same name without removing the old one that is still used in the tables
            migrationBuilder.RenameEnum(schema, enumName, oldEnumName);

            // Creating a new enum and generating the values automatically by fetching all the values from the old enum and excluding the ones specified in the "values" parameter
            migrationBuilder.Sql(
                $@"    DO $$
                BEGIN
                    EXECUTE format(
                        'CREATE TYPE {schema}.{enumName} AS ENUM (%s)',
                        (
                            SELECT string_agg(quote_literal(value), ',')
                            FROM unnest(enum_range(NULL::{schema}.{oldEnumName})) value
                            WHERE value NOT IN ('{string.Join("', '", values.Select(EscapeLiteral))}')
                        )
                    );
                END $$;");

            // The old enum is still referenced in the tables so we need to replace it with the new one
            migrationBuilder.ReplaceOldEnumWithNewOne(schema, oldEnumName, enumName);

            // The old enum is no longer used, so we can remove it
            migrationBuilder.RemoveEnum(schema, oldEnumName);
        }

        /// <summary>
        /// In order to regenerate the enums with ordered values in the database
        /// </summary>
        /// <param name="migrationBuilder">The migration builder</param>
        /// <param name="schema">The enum's schema</param>
        /// <param name="enumName">The name of the enum to reorder alphabetically</param>
        public static void ReorderEnumValuesAlphabetically(this MigrationBuilder migrationBuilder, string schema, string enumName)
        {
            // Uses the same rename, create, retype and drop sequence as RemoveEnumValues, only
            // changing how the new labels are ordered.
            var oldEnumName = enumName + "_old";

            // Renaming the enum type to allow creating a new one with the same name without removing the old one that is still used in the tables
            migrationBuilder.RenameEnum(schema, enumName, oldEnumName);

            // Creating a new enum but ordering the values when fetching them from the old one
            migrationBuilder.Sql(
                $@"    DO $$
                BEGIN
                    EXECUTE format(
                        'CREATE TYPE {schema}.{enumName} AS ENUM (%s)',
                        (
                            SELECT string_agg(quote_literal(value), ',' order by value::text)
                            FROM unnest(enum_range(NULL::{schema}.{oldEnumName})) value
                        )
                    );
                END $$;");

            // The old enum is still referenced in the tables so we need to replace it with the new one
            migrationBuilder.ReplaceOldEnumWithNewOne(schema, oldEnumName, enumName);

            // The old enum is no longer used, so we can remove it
            migrationBuilder.RemoveEnum(schema, oldEnumName);
        }

        /// <summary>
        /// Literally rename an enum
        /// </summary>
        /// <param name="migrationBuilder">The migration builder</param>
        /// <param name="schema">The enum's schema</param>
        /// <param name="oldEnumName">The name of the enum to update</param>
        /// <param name="newEnumName">The new name of the enum</param>
        private static void RenameEnum(this MigrationBuilder migrationBuilder, string schema, string oldEnumName, string newEnumName)
        {
            // The new name is bare, so the renamed type stays in the same schema.
            migrationBuilder.Sql($"ALTER TYPE {schema}.{oldEnumName} RENAME TO {newEnumName};");
        }

        /// <summary>
        /// Remove an enum
        /// </summary>
        /// <param name="migrationBuilder">The migration builder</param>
        /// <param name="schema">The enum's schema</param>
        /// <param name="enumName">The name of the enum to remove</param>
        private static void RemoveEnum(this MigrationBuilder migrationBuilder, string schema, string enumName)
        {
            // Fails if any column still uses the type, which is why every column is retyped before
            // the drop.
            migrationBuilder.Sql($"DROP TYPE {schema}.{enumName};");
        }

        /// <summary>
        /// In order to replace all references of an old enum in the tables with a new one
        /// </summary>
        /// <param name="migrationBuilder">The migration builder</param>
        /// <param name="schema">The enum's schema</param>
        /// <param name="oldEnumName">The name of the enum to replace</param>
        /// <param name="newEnumName">The new enum to replace the references by</param>
        private static void ReplaceOldEnumWithNewOne(this MigrationBuilder migrationBuilder, string schema, string oldEnumName, string newEnumName)
        {
            // I couldn't find a way to execute a query on all tables of a database that have a specific column type
            // So I created a Do Block that execute dynamic raw queries to replace the old enum with the new one
            migrationBuilder.Sql(
                $@"    DO $$
                DECLARE
                    column_data record;
                    table_schema text;
                    table_name text;
                    column_name text;
                BEGIN
                    FOR column_data IN
                        SELECT cols.table_schema, cols.table_name, cols.column_name
                            FROM information_schema.columns cols
                            WHERE udt_name = '{EscapeLiteral(oldEnumName)}'
                    LOOP
                        table_schema := column_data.table_schema;
                        table_name := column_data.table_name;
                        column_name := column_data.column_name;
                        EXECUTE format(
                            '
                                ALTER TABLE %I.%I
                                ALTER COLUMN %I
                                TYPE {schema}.{newEnumName}
                                USING %I::text::{schema}.{newEnumName};
                            ',
                            table_schema, table_name, column_name, column_name
                        );
                    END LOOP;
                END $$;");
        }

        /// <summary>
        /// Escape a value so it can be written inside a SQL string literal
        /// </summary>
        /// <param name="value">The value to escape</param>
        /// <returns>The value with its single quotes doubled</returns>
        private static string EscapeLiteral(string value)
        {
            // Null passes through as null, which the callers then interpolate as an empty string.
            return value?.Replace("'", "''");
        }
    }
}
