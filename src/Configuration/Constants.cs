/*
 * Holds string constants grouped by concern: health check names, tags and paths, connection string
 * keys, a definitions path, Postgres schemas, column defaults and extensions, and logging key
 * names. Every member except ApplicationName is a compile-time constant, so only that field runs
 * code.
 */
using System.Diagnostics.CodeAnalysis;

namespace dalrimex.Core.Configuration;

[ExcludeFromCodeCoverage]
public static class Constants
{
    public static class HealthCheck
    {
        /// <summary>
        /// Composite format with two placeholders joined by a hyphen; string.Format(NameFormat,
        /// "api", "database") gives "api-database".
        /// </summary>
        public const string NameFormat = "{0}-{1}";

        public const string ServiceTag = "service";
        public const string DatabaseTag = "database";
        public const string DistributedCacheTag = "distributed-cache";
        public const string BusTag = "bus";

        public const string LiveTag = "live";
        public const string ReadyTag = "ready";
        public const string StartupTag = "startup";

        /// <summary>
        /// The live, ready and startup paths all extend this base path.
        /// </summary>
        public const string EndpointUI = "/healthz";
        public const string EndpointLive = "/healthz/live";
        public const string EndpointReady = "/healthz/ready";
        public const string EndpointStartup = "/healthz/startup";

        /// <summary>
        /// Read once, when HealthCheck is first initialised; the ! operators only silence null
        /// warnings, so a null entry assembly makes that first access throw.
        /// </summary>
        public static readonly string ApplicationName = System.Reflection.Assembly.GetEntryAssembly()!.GetName().Name!;
    }

    public static class ConnectionStrings
    {
        public const string Default = "Database";
        public const string Read = "ReadDatabase";
        public const string Bus = "BusDatabase";
        public const string Redis = "Redis";
    }

    public static class Definition
    {
        public const string Path = "definitions";
    }

    public static class Postgres
    {
        public const string DefaultSchema = "public";
        /// <summary>
        /// uuid_generate_v4() comes from the uuid-ossp extension named below, so that extension
        /// must exist in the database for this default to work.
        /// </summary>
        public const string DefaultGuidValueSql = "uuid_generate_v4()";
        /// <summary>
        /// Converts the current time to UTC, yielding a timestamp without time zone.
        /// </summary>
        public const string DefaultDateTimeValueSql = "now() at time zone 'utc'";
        public const string JsonBType = "jsonb";
        public const string UuidExtension = "uuid-ossp";
        public const string UnaccentExtension = "unaccent";
        public const string IndexGin = "GIN";
        public const string TsVectorDefaultConfiguration = "english";

        public const string AgencySchema = "agency";
        public const string ContactSchema = "contact";
        public const string ProgrammeSchema = "programme";
        public const string RegistrationSchema = "registration";
        public const string CustomFieldSchema = "customfields";
        public const string ExternalSchema = "external";
    }

    public static class Serilog
    {
        public const string NodeName = "NODE_NAME";
        public const string PodNamespace = "POD_NAMESPACE";
        public const string PodName = "POD_NAME";
        public const string PodIp = "POD_IP";
    }
}
