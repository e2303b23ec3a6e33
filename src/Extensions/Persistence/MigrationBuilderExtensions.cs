/*
 * Migration helpers that emit PostgreSQL SQL for enum types and per-entity key counters. Values
 * are added or renamed in place, while removal and reordering rename the type to name_old, create
 * a new type under the original name, convert each matching column through text, then drop the old
 * type. Other helpers install plpgsql functions that number rows per entity type and event in
 * public.functional_key, either for existing rows or through a before-insert trigger; each
 * Generate method must run before its matching call method.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace dalrimex.Core.Extensions.Persistence;

public static class MigrationBuilderExtensions
{
    /// <summary>
    /// Position keywords for AddEnumValue; the chosen string is copied into the SQL unchanged.
    /// </summary>
    public const string Before = "BEFORE";

    public const string After = "AFTER";

    public static void AddEnumValue(
        this MigrationBuilder migrationBuilder,
        string schema,
        string enumName,
        string newValue,
        string? position = null,
        string? existingValue = null)
    {
        // The position clause is added only when both position and existingValue are non-empty,
        // otherwise the value goes at the end; ("public", "status", "Archived", After, "Active")
        // emits ALTER TYPE public.status ADD VALUE 'Archived' AFTER 'Active';. Only values are
        // escaped; schema, enum name and position go in verbatim.
        var optionalPosition = string.Empty;
        if (!string.IsNullOrEmpty(position) && !string.IsNullOrEmpty(existingValue))
        {
            optionalPosition = $" {position} '{EscapeLiteral(existingValue)}'";
        }
        migrationBuilder.Sql($"ALTER TYPE {schema}.{enumName} ADD VALUE '{EscapeLiteral(newValue)}'{optionalPosition};");
    }

    public static void RenameEnumValue(
        this MigrationBuilder migrationBuilder,
        string schema,
        string enumName,
        string oldValue,
        string newValue)
    {
        // Renames in place, so stored rows take the new label without being rewritten; a value a'b
        // is emitted as 'a''b'.
        migrationBuilder.Sql($"ALTER TYPE {schema}.{enumName} RENAME VALUE '{EscapeLiteral(oldValue)}' TO '{EscapeLiteral(newValue)}';");
    }

    /// <summary>
    /// Sets oldValue to newValue in every column, in any schema, whose type name equals enumName,
    /// so the value can then be removed without failing the column conversion.
    /// </summary>
    public static void UpdateEnumValueBeforeRemoval(
        this MigrationBuilder migrationBuilder,
        string enumName,
        string oldValue,
        string newValue)
    {
        // Values are escaped twice because they sit in a literal nested inside another literal:
        // a'b is emitted as a''''b, the outer literal reads it as a''b, and the executed UPDATE
        // compares against a'b. The enum name sits in one literal only, so it is escaped once.
        migrationBuilder.Sql("""
            DO $$
            DECLARE
                column_data record;
                table_schema text;
                table_name text;
                column_name text;
            BEGIN
                FOR column_data IN
                    SELECT cols.table_schema, cols.table_name, cols.column_name
                        FROM information_schema.columns cols
                        WHERE udt_name = '%ENUM_NAME%'
                LOOP
                    table_schema := column_data.table_schema;
                    table_name := column_data.table_name;
                    column_name := column_data.column_name;
                    EXECUTE format(
                        '
                            UPDATE %I.%I
                            SET %I = ''%NEW_ENUM_VALUE%''
                            where %I = ''%OLD_ENUM_VALUE%''
                        ',
                        table_schema, table_name, column_name, column_name
                    );
                END LOOP;
            END $$;
            """.Replace("%ENUM_NAME%", EscapeLiteral(enumName))
               .Replace("%OLD_ENUM_VALUE%", EscapeLiteral(EscapeLiteral(oldValue)))
               .Replace("%NEW_ENUM_VALUE%", EscapeLiteral(EscapeLiteral(newValue)))
        );
    }

    /// <summary>
    /// Removes labels by rebuilding the type: enumName becomes enumName_old, a new enumName is
    /// created from the remaining labels, columns are converted and the old type is dropped. Rows
    /// still holding a removed value make the text-to-enum conversion fail, so they must be moved
    /// first, for example with UpdateEnumValueBeforeRemoval.
    /// </summary>
    public static void RemoveEnumValues(
        this MigrationBuilder migrationBuilder,
        string schema,
        string enumName,
        params string[] values)
    {
        // The rename fails if a type with this _old name already exists in the schema.
        var oldEnumName = enumName + "_old";
        RenameEnum(migrationBuilder, schema, enumName, oldEnumName);
        // Values are joined with ', ' so that inside the NOT IN quotes they form separate
        // literals; kept labels are requoted with quote_literal in their existing order, so labels
        // A, B, C with values ["B"] give CREATE TYPE ... AS ENUM ('A','C').
        migrationBuilder.Sql("""
            DO $$
            BEGIN
                EXECUTE format(
                    'CREATE TYPE %SCHEMA%.%ENUM_NAME% AS ENUM (%s)',
                    (
                        SELECT string_agg(quote_literal(value), ',')
                        FROM unnest(enum_range(NULL::%SCHEMA%.%OLD_ENUM_NAME%)) value
                        WHERE value NOT IN ('%VALUE_TO_REMOVE%')
                    )
                );
            END $$;
            """.Replace("%SCHEMA%", schema)
               .Replace("%ENUM_NAME%", enumName)
               .Replace("%OLD_ENUM_NAME%", oldEnumName)
               .Replace("%VALUE_TO_REMOVE%", string.Join("', '", values.Select(EscapeLiteral))));
        // Columns must move to the new type before DROP TYPE, which fails while any column still
        // depends on the old one.
        ReplaceOldEnumWithNewOne(migrationBuilder, schema, oldEnumName, enumName);
        RemoveEnum(migrationBuilder, schema, oldEnumName);
    }

    /// <summary>
    /// Same rename, create, convert and drop sequence as RemoveEnumValues, keeping every label but
    /// ordering by text: Zeta, Alpha, Mid becomes ENUM ('Alpha','Mid','Zeta'). Rows keep their
    /// labels because conversion goes through text, while comparisons and ORDER BY on the column
    /// follow the new order.
    /// </summary>
    public static void ReorderEnumValuesAlphabetically(
        this MigrationBuilder migrationBuilder,
        string schema,
        string enumName)
    {
        var oldEnumName = enumName + "_old";
        RenameEnum(migrationBuilder, schema, enumName, oldEnumName);
        migrationBuilder.Sql("""
            DO $$
            BEGIN
                EXECUTE format(
                    'CREATE TYPE %SCHEMA%.%ENUM_NAME% AS ENUM (%s)',
                    (
                        SELECT string_agg(quote_literal(value), ',' order by value::text)
                        FROM unnest(enum_range(NULL::%SCHEMA%.%OLD_ENUM_NAME%)) value
                    )
                );
            END $$;
            """.Replace("%SCHEMA%", schema)
               .Replace("%ENUM_NAME%", enumName)
               .Replace("%OLD_ENUM_NAME%", oldEnumName));
        ReplaceOldEnumWithNewOne(migrationBuilder, schema, oldEnumName, enumName);
        RemoveEnum(migrationBuilder, schema, oldEnumName);
    }

    /// <summary>
    /// Installs update_functional_keys_for_all_entities, which visits every row of table_name in no
    /// set order and gives each the next counter for its entity type and event_id, starting at 1.
    /// With prefix INV- and three rows of one event, keys become INV-1 to INV-3 and the counter
    /// ends at 3; a second run continues at INV-4.
    /// </summary>
    public static void GenerateUpdateExistingEntityFunctionalKeysSqlCommand(this MigrationBuilder migrationBuilder)
    {
        // table_name is formatted with %I, so it is quoted as one identifier and a
        // schema-qualified name is not split; uuid_generate_v4 must exist in the database, as from
        // the uuid-ossp extension.
        migrationBuilder.Sql("""
            CREATE OR REPLACE FUNCTION update_functional_keys_for_all_entities(entityType_param INTEGER, prefix_param VARCHAR(255), table_name TEXT)
            RETURNS VOID LANGUAGE plpgsql AS $$
            DECLARE
                new_func_key VARCHAR(255);
                current_counter INTEGER;
                entity RECORD;
            BEGIN
                FOR entity IN EXECUTE format('SELECT id, event_id FROM %I', table_name) LOOP
                    SELECT counter INTO current_counter
                    FROM public.functional_key
                    WHERE entity_type = entityType_param AND operation_id = entity.event_id;

                    IF current_counter IS NULL THEN
                        current_counter := 1;
                        INSERT INTO public.functional_key(id, entity_type, operation_id, counter, prefix)
                        VALUES (uuid_generate_v4(), entityType_param, entity.event_id, current_counter, prefix_param);
                    ELSE
                        current_counter := current_counter + 1;
                        UPDATE public.functional_key
                        SET counter = current_counter
                        WHERE entity_type = entityType_param AND operation_id = entity.event_id;
                    END IF;

                    new_func_key := prefix_param || current_counter::VARCHAR;

                    EXECUTE format('UPDATE %I SET key = %L WHERE id = %L', table_name, new_func_key, entity.id);
                END LOOP;
            END;
            $$;
            """);
    }

    public static void UpdateExistingEntityFunctionalKeys(
        this MigrationBuilder migrationBuilder,
        int entityType,
        string prefix,
        string tableName)
    {
        // The function from GenerateUpdateExistingEntityFunctionalKeysSqlCommand must already
        // exist; entityType is an int and goes in unquoted, prefix and tableName as escaped
        // literals.
        migrationBuilder.Sql($"SELECT update_functional_keys_for_all_entities({entityType}, '{EscapeLiteral(prefix)}', '{EscapeLiteral(tableName)}');");
    }

    /// <summary>
    /// Installs create_update_counter_trigger, which for one entity type creates the function
    /// update_counter_and_insert_row_&lt;entityType&gt; and a BEFORE INSERT trigger trg_&lt;that
    /// function&gt; on table_name, dropping any earlier trigger of that name first so the call can
    /// be repeated.
    /// </summary>
    public static void GenerateCreateFunctionAndTriggerSqlCommand(this MigrationBuilder migrationBuilder)
    {
        // Each inserted row upserts its (entity_type, event_id) counter, inserting 1 or adding
        // one, and sets NEW.key to the stored prefix plus the counter, e.g. INV-4 after three
        // earlier rows. ON CONFLICT needs a unique constraint on those columns, and on conflict
        // the prefix already stored wins over the one passed. Names depend only on entityType, so
        // reusing it for another table replaces the shared function.
        migrationBuilder.Sql("""
            CREATE OR REPLACE FUNCTION create_update_counter_trigger(entityType_param INTEGER, prefix_param VARCHAR(255), table_name TEXT)
            RETURNS TEXT AS $$
            DECLARE
                trigger_name TEXT;
                trigger_func_name TEXT;
            BEGIN
                trigger_func_name := 'update_counter_and_insert_row_' || entityType_param;
                trigger_name := 'trg_' || trigger_func_name;

                EXECUTE format('
                    CREATE OR REPLACE FUNCTION %s()
                    RETURNS TRIGGER AS $func$
                    DECLARE
                        row_B public.functional_key%%ROWTYPE;
                        new_func_key VARCHAR(255);
                    BEGIN
                        WITH ins AS (
                            INSERT INTO public.functional_key(id, entity_type, operation_id, counter, prefix)
                            VALUES (uuid_generate_v4(), %L, NEW.event_id, 1, %L)
                            ON CONFLICT (entity_type, operation_id) DO UPDATE
                            SET counter = public.functional_key.counter + 1
                            RETURNING *
                        ) SELECT * INTO row_B FROM ins;

                        IF row_B IS NOT NULL THEN
                            new_func_key := row_B.prefix || row_B.counter::VARCHAR;
                            NEW.key := new_func_key;
                        END IF;

                        RETURN NEW;
                    END;
                    $func$ LANGUAGE plpgsql;', trigger_func_name, entityType_param, prefix_param);

                EXECUTE format('
                    DROP TRIGGER IF EXISTS %s ON %s;
                    CREATE TRIGGER %s
                    BEFORE INSERT ON %s
                    FOR EACH ROW EXECUTE FUNCTION %s();', trigger_name, table_name, trigger_name, table_name, trigger_func_name);

                RETURN trigger_name;
            END;
            $$ LANGUAGE plpgsql;
            """);
    }

    public static void CreateTriggerOnEntityTable(
        this MigrationBuilder migrationBuilder,
        int entityType,
        string prefix,
        string tableName)
    {
        // The function from GenerateCreateFunctionAndTriggerSqlCommand must already exist;
        // tableName reaches the trigger SQL through %s, so a schema-qualified name works there.
        migrationBuilder.Sql($"SELECT create_update_counter_trigger({entityType}, '{EscapeLiteral(prefix)}', '{EscapeLiteral(tableName)}');");
    }

    /// <summary>
    /// Installs drop_update_counter_trigger, which rebuilds the same names from entityType and
    /// drops the trigger, then the function, both with IF EXISTS so absent objects raise no error.
    /// The function drop fails while another table's trigger for the same entityType still uses it.
    /// </summary>
    public static void GenerateDeleteFunctionAndTriggerSqlCommand(this MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("""
            CREATE OR REPLACE FUNCTION drop_update_counter_trigger(entityType_param INTEGER, table_name TEXT)
            RETURNS TEXT AS $$
            DECLARE
                trigger_name TEXT;
                trigger_func_name TEXT;
            BEGIN
                trigger_func_name := 'update_counter_and_insert_row_' || entityType_param;
                trigger_name := 'trg_' || trigger_func_name;

                EXECUTE format('
                    DROP TRIGGER IF EXISTS %s ON %s;', trigger_name, table_name);

                EXECUTE format('
                    DROP FUNCTION IF EXISTS %s();', trigger_func_name);

                RETURN 'Trigger and function dropped';
            END;
            $$ LANGUAGE plpgsql;
            """);
    }

    public static void DeleteTriggerOnEntityTable(
        this MigrationBuilder migrationBuilder,
        int entityType,
        string tableName)
    {
        // Requires the function installed by GenerateDeleteFunctionAndTriggerSqlCommand.
        migrationBuilder.Sql($"SELECT drop_update_counter_trigger({entityType}, '{EscapeLiteral(tableName)}');");
    }

    private static void RenameEnum(
        this MigrationBuilder migrationBuilder,
        string schema,
        string oldEnumName,
        string newEnumName)
    {
        // Used by the rebuild methods to move the current type aside so a replacement can take its
        // name.
        migrationBuilder.Sql($"ALTER TYPE {schema}.{oldEnumName} RENAME TO {newEnumName};");
    }

    private static void RemoveEnum(
        this MigrationBuilder migrationBuilder,
        string schema,
        string enumName)
    {
        migrationBuilder.Sql($"DROP TYPE {schema}.{enumName};");
    }

    private static void ReplaceOldEnumWithNewOne(
        this MigrationBuilder migrationBuilder,
        string schema,
        string oldEnumName,
        string newEnumName)
    {
        // Matches columns on the type name alone, in any schema, and converts each with USING
        // column::text::new type, so a stored label maps to the new label with the same text.
        migrationBuilder.Sql("""
            DO $$
            DECLARE
                column_data record;
                table_schema text;
                table_name text;
                column_name text;
            BEGIN
                FOR column_data IN
                    SELECT cols.table_schema, cols.table_name, cols.column_name
                        FROM information_schema.columns cols
                        WHERE udt_name = '%OLD_ENUM_NAME%'
                LOOP
                    table_schema := column_data.table_schema;
                    table_name := column_data.table_name;
                    column_name := column_data.column_name;
                    EXECUTE format(
                        '
                            ALTER TABLE %I.%I
                            ALTER COLUMN %I
                            TYPE %SCHEMA%.%ENUM_NAME%
                            USING %I::text::%SCHEMA%.%ENUM_NAME%;
                        ',
                        table_schema, table_name, column_name, column_name
                    );
                END LOOP;
            END $$;
            """.Replace("%SCHEMA%", schema)
               .Replace("%ENUM_NAME%", newEnumName)
               .Replace("%OLD_ENUM_NAME%", EscapeLiteral(oldEnumName))
        );
    }

    /// <summary>
    /// Doubles single quotes, the SQL rule for a quote inside a string literal: a'b becomes a''b;
    /// null stays null.
    /// </summary>
    private static string? EscapeLiteral(string? value) => value?.Replace("'", "''");
}
