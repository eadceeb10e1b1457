// Stand-in for the app's back end: `dotnet run --project stubs/ApiServer -- --urls http://127.0.0.1:5080 [--seed path]`.
var app = await ApiServer.ApiServerHost.StartAsync(args);
await app.WaitForShutdownAsync();
