/*
 * Writes audit entries to the MongoDB collection named AuditEntries, in the database named by the
 * bound configuration. The collection handle is resolved once in the constructor and reused by
 * both methods. Single entries and batches each go through one insert call.
 */
using dalrimex.Core.Configuration;
using Microsoft.Extensions.Options;
using MongoDB.Driver;

namespace dalrimex.Core.Audit;

public class AuditEntryService {
    private readonly IMongoCollection<AuditEntry> _auditEntriesCollection;

    public AuditEntryService(
        MongoClient mongoClient,
        IOptions<MongoDbConfiguration> mongoDbConfiguration) {

        _auditEntriesCollection = mongoClient.GetDatabase(mongoDbConfiguration.Value.DatabaseName)
                              .GetCollection<AuditEntry>("AuditEntries");
    }

    public Task AddAsync(AuditEntry auditEntry, CancellationToken ct) {
        return _auditEntriesCollection.InsertOneAsync(auditEntry, cancellationToken: ct);
    }

    public async ValueTask AddRangeAsync(ICollection<AuditEntry> auditEntries, CancellationToken ct) {
        // An empty batch returns before any driver call, so no database round trip happens for it.
        if (auditEntries.Count == 0) {
            return;
        }
        await _auditEntriesCollection.InsertManyAsync(auditEntries, cancellationToken: ct);
    }
}
