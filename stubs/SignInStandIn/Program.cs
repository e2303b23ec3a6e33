// Starts the sign-in stand-in: dotnet run --project stubs/SignInStandIn -- [url], http://127.0.0.1:5001 by default.
await SignInStandIn.SignInStandInServer.Create(args.FirstOrDefault() ?? "http://127.0.0.1:5001").RunAsync();
