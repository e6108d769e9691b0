// Starts the stand-in servers on loopback ports: --t2=PORT --smsc=PORT --smtp=PORT --mail-dir=DIR; `inject-sms FROM TO TEXT --smsc=PORT` sends a mobile-originated SMS through a running SMSC stand-in (see README).
using Stubs.Servers;

var options = args.Where(a => a.StartsWith("--")).Select(a => a[2..].Split('=', 2)).ToDictionary(a => a[0], a => a.Length > 1 ? a[1] : "");
int Port(string name, int fallback) => options.TryGetValue(name, out var value) ? int.Parse(value) : fallback;

if (args.FirstOrDefault() == "inject-sms")
{
    await SmscServer.Inject(Port("smsc", 2775), args[1], args[2], args[3]);
    return;
}

new T2ProvServer(Port("t2", 8081)).Start();
new SmscServer(Port("smsc", 2775)).Start();
new SmtpSink(Port("smtp", 2525), options.GetValueOrDefault("mail-dir", "mail")).Start();
new FreeSwitchServer(Port("esl", 8021)).Start();
Console.WriteLine("Stand-in servers up");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
await stop.Task;
