/*
 * Adds EF Core migration steps that emit PostgreSQL logical replication SQL: one shared
 * publication whose table list can be created, extended, shrunk or dropped, and per-name
 * subscriptions that attach to it. Each statement passes true as the second Sql argument, so it
 * runs outside the migration transaction.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace dalrimex.Core.Extensions
{
    public static class ReplicationExtensions
    {
        private const string PublicationName = "replication_publication";
        private const string SubscriptionName = "replication_subscription";

        public static void CreatePublication(this MigrationBuilder migrationBuilder, params string[] tables)
        {
            // Tables are joined with commas, unquoted; for example, tables a and b give FOR TABLE
            // a,b.
            migrationBuilder.Sql($"CREATE PUBLICATION {PublicationName} FOR TABLE {string.Join(',', tables)};", true);
        }
        
        public static void AlterAddPublication(this MigrationBuilder migrationBuilder, params string[] tables)
        {
            migrationBuilder.Sql($"ALTER PUBLICATION {PublicationName} ADD TABLE {string.Join(',', tables)};", true);
        }
        
        public static void AlterDropPublication(this MigrationBuilder migrationBuilder, params string[] tables)
        {
            migrationBuilder.Sql($"ALTER PUBLICATION {PublicationName} DROP TABLE {string.Join(',', tables)};", true);
        }
        
        public static void DropPublication(this MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql($"DROP PUBLICATION replication_publication", true);
        }
        
        public static void CreateSubscription(this MigrationBuilder migrationBuilder, string connectionString, string name)
        {
            // Doubling single quotes keeps the connection string inside the SQL literal, and a
            // null string yields an empty literal.
            var escapedConnectionString = connectionString?.Replace("'", "''");
            // The name prefix keeps subscription names distinct; for example, name node1 gives
            // node1_replication_subscription.
            migrationBuilder.Sql($"CREATE SUBSCRIPTION {name}_{SubscriptionName} CONNECTION '{escapedConnectionString}' PUBLICATION {PublicationName};", true);
        }
        
        public static void DropSubscription(this MigrationBuilder migrationBuilder, string name)
        {
            migrationBuilder.Sql($"DROP SUBSCRIPTION {name}_{SubscriptionName}", true);
        }
    }
}
