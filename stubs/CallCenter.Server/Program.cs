// Stand-in back end: starts the stub server on the URL of its appsettings.json.
await CallCenter.Server.StubServerHost.Create(args).RunAsync();
