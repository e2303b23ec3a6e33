// Starts the MongoDB stand-in on 127.0.0.1: dotnet run --project stubs/MongoDbStandIn -- [port], 27017 by default.
using MongoDbStandIn;

using var server = new MongoDbStandInServer(args.Length > 0 ? int.Parse(args[0]) : 27017);
Console.WriteLine($"MongoDB stand-in listening on 127.0.0.1:{server.Port}");
await Task.Delay(Timeout.Infinite);
