// Stand-in for FreeSWITCH's event socket (mod_event_socket) with mod_callcenter: checks the password, keeps agents, their settings and tiers from the callcenter_config commands it receives, answers originate with a new call uuid, and logs every command.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace Stubs.Servers
{
    public class FreeSwitchServer
    {
        const string Password = "ClueCon";
        static readonly string[] AgentKeys = { "type", "contact", "status", "state", "max_no_answer", "wrap_up_time", "reject_delay_time", "busy_delay_time", "no_answer_delay_time", "ready_time", "uuid" };
        static readonly Dictionary<string, string[]> Allowed = new()
        {
            ["type"] = new[] { "callback", "uuid-standby" },
            ["status"] = new[] { "Logged Out", "Available", "Available (On Demand)", "On Break" },
            ["state"] = new[] { "Idle", "Waiting", "Receiving", "In a queue call" },
        };

        readonly TcpListener _listener;

        public FreeSwitchServer(int port) => _listener = new TcpListener(IPAddress.Loopback, port);

        public Dictionary<string, Dictionary<string, string>> Agents { get; } = new();
        public List<(string Queue, string Agent)> Tiers { get; } = new();
        public List<(string Command, string Reply)> Commands { get; } = new();

        public void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (true)
                    _ = Serve(await _listener.AcceptTcpClientAsync());
            });
        }

        public string Api(string command)
        {
            string reply;
            lock (Agents)
            {
                var words = Regex.Matches(command, @"(?:'[^']*'|\{[^}]*\}|[^\s'{])+").Select(m => m.Value).ToArray();
                // Only callcenter_config and originate are handled here; FreeSWITCH's other API
                // commands, such as status or show, get Command not found.
                reply = words.FirstOrDefault() switch
                {
                    "callcenter_config" => Callcenter(words.Skip(1).Select(w => w.Trim('\'')).ToArray()),
                    "originate" => Originate(words),
                    _ => $"-ERR {words.FirstOrDefault()} Command not found!\n",
                };
                Commands.Add((command, reply));
            }
            Console.WriteLine($"FreeSWITCH api {command} -> {reply.TrimEnd()}");
            return reply;
        }

        async Task Serve(TcpClient client)
        {
            using var _ = client;
            var stream = client.GetStream();
            var reader = new StreamReader(stream, Encoding.UTF8);
            async Task Send(string headers, string body = null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body == null ? headers + "\n\n" : $"{headers}\nContent-Length: {Encoding.UTF8.GetByteCount(body)}\n\n{body}");
                await stream.WriteAsync(bytes);
            }
            try
            {
                await Send("Content-Type: auth/request");
                bool authed = false;
                while (true)
                {
                    var lines = new List<string>();
                    for (string line; (line = await reader.ReadLineAsync()) != "";)
                        lines.Add(line ?? throw new EndOfStreamException());
                    if (lines.Count == 0)
                        continue;
                    string command = lines[0];
                    if (!authed)
                    {
                        authed = command == $"auth {Password}";
                        Console.WriteLine($"FreeSWITCH {(authed ? "auth accepted" : $"refused {command.Split(' ')[0]}")} from {client.Client.RemoteEndPoint}");
                        await Send($"Content-Type: command/reply\nReply-Text: {(authed ? "+OK accepted" : "-ERR invalid")}");
                        if (authed)
                            continue;
                    }
                    else if (command.StartsWith("api "))
                    {
                        await Send("Content-Type: api/response", Api(command[4..]));
                        continue;
                    }
                    else if (command != "exit")
                    {
                        // Event socket commands other than api and exit, such as event, bgapi or
                        // filter, are refused here, while FreeSWITCH supports them.
                        Console.WriteLine($"FreeSWITCH {command} -> -ERR command not found");
                        await Send("Content-Type: command/reply\nReply-Text: -ERR command not found");
                        continue;
                    }
                    else
                        await Send("Content-Type: command/reply\nReply-Text: +OK bye");
                    await Send("Content-Type: text/disconnect-notice", "Disconnected, goodbye.\nSee you at ClueCon! http://www.cluecon.com/\n");
                    return;
                }
            }
            catch (Exception ex) when (ex is IOException or SocketException or EndOfStreamException) { }
        }

        string Callcenter(string[] a)
        {
            string section = a.ElementAtOrDefault(0), action = a.ElementAtOrDefault(1);
            Dictionary<string, string> agent = null;
            switch (section, action)
            {
                case ("agent", "add") when a.Length >= 4:
                    if (Agents.ContainsKey(a[2]))
                        return "-ERR Agent already exist!\n";
                    if (!Allowed["type"].Contains(a[3]))
                        return "-ERR Agent type invalid!\n";
                    Agents[a[2]] = AgentKeys.ToDictionary(k => k, k => k switch { "type" => a[3], "status" => "Logged Out", "state" => "Waiting", "contact" or "uuid" => "", _ => "0" });
                    return "+OK\n";
                case ("agent", "del") when a.Length >= 3:
                    if (!Agents.Remove(a[2]))
                        return "-ERR Agent not found!\n";
                    Tiers.RemoveAll(t => t.Agent == a[2]);
                    return "+OK\n";
                case ("agent", "set") when a.Length >= 5:
                    if (!Agents.TryGetValue(a[3], out agent))
                        return "-ERR Agent not found!\n";
                    if (!AgentKeys.Contains(a[2]))
                        return "-ERR Invalid Agent Update KEY!\n";
                    if (Allowed.TryGetValue(a[2], out var values) && !values.Contains(a[4]))
                        return $"-ERR Invalid Agent {char.ToUpper(a[2][0])}{a[2][1..]}!\n";
                    agent[a[2]] = a[4];
                    return "+OK\n";
                case ("tier", "add") when a.Length >= 6:
                    if (!Agents.ContainsKey(a[3]))
                        return "-ERR Agent not found!\n";
                    if (Tiers.Any(t => t.Queue == a[2] && t.Agent == a[3]))
                        return "-ERR Tier already exist!\n";
                    // Level and position are dropped here, while mod_callcenter keeps them with
                    // the tier.
                    Tiers.Add((a[2], a[3]));
                    return "+OK\n";
                case ("tier", "del") when a.Length >= 4:
                    return Tiers.RemoveAll(t => t.Queue == a[2] && t.Agent == a[3]) > 0 ? "+OK\n" : "-ERR Tier not found!\n";
                default:
                    return "-ERR Invalid!\n";
            }
        }

        /// <summary>
        /// No call is placed: FreeSWITCH dials and replies only once the call is answered or fails,
        /// while this stub replies at once with a fresh uuid.
        /// </summary>
        static string Originate(string[] words)
        {
            if (words.Length < 3)
                return "-ERR USAGE: originate <call url> <exten>|&<application_name>(<app_args>)\n";
            // Only sofia/gateway dial strings are routed here, while FreeSWITCH also accepts
            // others such as user/ or loopback/.
            if (!Regex.IsMatch(words[1], @"(^|\})sofia/gateway/[^/\s]+/\+?\d{1,15}$"))
                return "-ERR NO_ROUTE_DESTINATION\n";
            return $"+OK {Guid.NewGuid()}\n";
        }
    }
}
