// Starts the stand-in catalog/file server and API worker (see StadiumServer.cs):
//   dotnet run --project stubs/StadiumServer -- PORT [DATA_FOLDER] [EVENTS_LOG]
using ZenvoTra.Stubs;

var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
var data = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "data");
var events = args.Length > 2 ? args[2] : Path.Combine(Environment.CurrentDirectory, "stadium-events.log");
await using var server = await StadiumServer.StartAsync(data, port, events);
Console.WriteLine($"Stand-in server at {server.BaseUrl} (catalogUrl {server.BaseUrl}catalog.json, apiBase {server.BaseUrl}); events in {events}. Ctrl+C stops it.");
await server.WaitForShutdownAsync();
