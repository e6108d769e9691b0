// Stand-in for an SMTP server: accepts every mail and stores it as one .eml file per mail in a folder.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace Stubs.Servers
{
    public class SmtpSink(int port, string folder)
    {
        readonly TcpListener _listener = new(IPAddress.Loopback, port);
        int _count;

        public string Folder { get; } = Path.GetFullPath(folder);

        public void Start()
        {
            Directory.CreateDirectory(Folder);
            _listener.Start();
            Task.Run(async () =>
            {
                while (true)
                    _ = Serve(await _listener.AcceptTcpClientAsync());
            });
        }

        async Task Serve(TcpClient tcp)
        {
            using var _ = tcp;
            var reader = new StreamReader(tcp.GetStream(), Encoding.Latin1);
            var writer = new StreamWriter(tcp.GetStream(), Encoding.Latin1) { AutoFlush = true, NewLine = "\r\n" };
            string from = null;
            var to = new List<string>();
            await writer.WriteLineAsync("220 localhost SMTP sink");
            while (await reader.ReadLineAsync() is { } line)
            {
                string verb = line.Split(' ', ':')[0].ToUpperInvariant(), argument = Regex.Match(line, "<(.*)>").Groups[1].Value;
                switch (verb)
                {
                    case "EHLO" or "HELO":
                        await writer.WriteLineAsync("250 localhost");
                        break;
                    case "MAIL":
                        (from, to) = (argument, new List<string>());
                        await writer.WriteLineAsync("250 OK");
                        break;
                    case "RCPT":
                        // A recipient is taken without a prior MAIL and without any address check,
                        // while RFC 5321 answers RCPT before MAIL with 503.
                        to.Add(argument);
                        await writer.WriteLineAsync("250 OK");
                        break;
                    case "DATA":
                        await writer.WriteLineAsync("354 End data with <CR><LF>.<CR><LF>");
                        var mail = new List<string>();
                        while (await reader.ReadLineAsync() is { } data && data != ".")
                            mail.Add(data.StartsWith('.') ? data[1..] : data);
                        Save(from, to, mail);
                        await writer.WriteLineAsync("250 OK");
                        break;
                    case "QUIT":
                        await writer.WriteLineAsync("221 Bye");
                        return;
                    // RSET, NOOP and VRFY, which RFC 5321 requires every server to implement, get
                    // 502 here.
                    default:
                        await writer.WriteLineAsync("502 Command not implemented");
                        break;
                }
            }
        }

        void Save(string from, List<string> to, List<string> mail)
        {
            string file = Path.Combine(Folder, $"{DateTime.Now:yyyyMMdd-HHmmss}-{Interlocked.Increment(ref _count)}.eml");
            File.WriteAllText(file, string.Join("\r\n", mail) + "\r\n", Encoding.Latin1);
            var subject = mail.TakeWhile(l => l != "").FirstOrDefault(l => l.StartsWith("Subject:", StringComparison.OrdinalIgnoreCase))?[8..].Trim();
            Console.WriteLine($"SMTP mail from {from} to {string.Join(", ", to)}: {subject} -> {file}");
        }
    }
}
