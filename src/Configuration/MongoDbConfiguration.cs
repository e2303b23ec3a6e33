/*
 * Bound settings for a MongoDB connection string and database name.
 */
namespace dalrimex.Core.Configuration;

public class MongoDbConfiguration
{
    public string ConnectionString { get; set; }
    public string DatabaseName { get; set; }
}
