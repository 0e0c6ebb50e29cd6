// Stand-in for the app's back end, started on its own (tests start it in-process with StubServer.Start).
// Start: dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080 [--data DIR]
using System;
using System.IO;
using Stubs.Server;

int i = Array.IndexOf(args, "--data");
string dataDir = i >= 0 && i + 1 < args.Length ? args[i + 1] : Path.Combine(Path.GetTempPath(), "stub-server");
using (var server = new StubServer(dataDir, args))
{
    Console.WriteLine($"Stub server on {server.BaseUrl}: ApiUrl {server.ApiUrl}, StorageUrl {server.StorageUrl}, bundle {server.BundleUrl}, theme {server.ThemeUrl}; data in {server.DataDir}");
    server.WaitForShutdown();
}
