/*
 * Checks that AuditEntryService writes audit entries to MongoDB, using a MongoDbStandInServer on a
 * free loopback port and reading the audit database's AuditEntries collection back through the
 * same client. The entries must come back in insertion order with their id, time and changes
 * intact. Their id must be stored as standard-subtype binary.
 */
using dalrimex.Core.Audit;
using dalrimex.Core.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDbStandIn;

namespace dalrimex.Core.Tests;

public class AuditEntryServiceTests
{
    [Fact]
    public async Task Entries_are_stored_with_their_changes_and_a_standard_guid_id()
    {
        using var server = new MongoDbStandInServer(0);
        // The collection is thrown away, so only effects of this call that outlive it matter here.
        new ServiceCollection().AddAuditConfiguration();
        using var client = new MongoClient($"mongodb://127.0.0.1:{server.Port}");
        var service = new AuditEntryService(client, Options.Create(new MongoDbConfiguration { DatabaseName = "audit" }));
        AuditEntry Entry(string action) => new()
        {
            Id = Guid.NewGuid(), EntityName = "Item", Action = action, User = "System", CreatedAt = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc),
            Changes = [new AuditEntryChanges { PropertyName = "Name", OriginalValue = "pen", CurrentValue = "ink" }]
        };
        var first = Entry("Modified");

        await service.AddAsync(first, default);
        await service.AddRangeAsync([Entry("Added"), Entry("Deleted")], default);
        // This makes two inserts in all, one for AddAsync and one for the two-entry range, so the
        // empty range must send none.
        await service.AddRangeAsync([], default);

        Assert.Equal(2, server.Commands.Count(c => c == "insert"));
        var stored = client.GetDatabase("audit").GetCollection<AuditEntry>("AuditEntries");
        Assert.Equal(["Modified", "Added", "Deleted"], (await stored.Find(_ => true).ToListAsync()).Select(e => e.Action));
        var found = Assert.Single(await stored.Find(e => e.Action == "Modified").ToListAsync());
        Assert.Equal((first.Id, first.CreatedAt, "ink"), (found.Id, found.CreatedAt, found.Changes.Single().CurrentValue));
        // The filter holds the id as standard-representation binary, so the entry is found only if
        // it was stored that way.
        var raw = await client.GetDatabase("audit").GetCollection<BsonDocument>("AuditEntries").Find(new BsonDocument("_id", new BsonBinaryData(first.Id, GuidRepresentation.Standard))).SingleAsync();
        Assert.Equal(BsonBinarySubType.UuidStandard, raw["_id"].AsBsonBinaryData.SubType);
    }
}
