// Starts the stand-in servers on loopback ports: --t2=PORT (see README).
using Stubs.Servers;

var options = args.Select(a => a.TrimStart('-').Split('=', 2)).ToDictionary(a => a[0], a => a.Length > 1 ? a[1] : "");
int Port(string name, int fallback) => options.TryGetValue(name, out var value) ? int.Parse(value) : fallback;

new T2ProvServer(Port("t2", 8081)).Start();
Console.WriteLine("Stand-in servers up");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
await stop.Task;
