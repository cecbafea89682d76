// Stand-in server for csbox: a plain local replacement of the root server, the account server and
// the WebDAV cabinet that the real service runs, for tests and trial runs on this machine.
// Usage: dotnet run --project stubs/server -- [port] [data folder] [accounts file]
using stubs;

int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
String dataDir = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "csbox-stubserver");
String accounts = args.Length > 2 ? args[2] : Path.Combine(AppContext.BaseDirectory, "accounts.txt");

using var server = new StubServer("http://127.0.0.1:" + port, dataDir, File.ReadAllLines(accounts));
Console.WriteLine("csbox stand-in server on {0}, data in {1}", server.baseUrl, dataDir);
await Task.Delay(Timeout.Infinite);
