// Stand-in for NEventSocket: an inbound FreeSWITCH event-socket client (auth, api, exit) speaking the event-socket text protocol over TCP.
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NEventSocket.FreeSwitch;

namespace NEventSocket
{
    public sealed class InboundSocket : IDisposable
    {
        readonly TcpClient _client;
        readonly NetworkStream _output;
        readonly Stream _input;
        readonly ILogger _logger = Logging.Logger.Factory.CreateLogger<InboundSocket>();

        InboundSocket(TcpClient client)
        {
            _client = client;
            _output = client.GetStream();
            _input = new BufferedStream(_output);
        }

        /// <summary>
        /// This stub takes no timeout and has no default arguments, whereas the library's Connect
        /// has defaults for host, port and password and accepts an optional timeout.
        /// </summary>
        public static async Task<InboundSocket> Connect(string host, int port, string password)
        {
            var client = new TcpClient();
            await client.ConnectAsync(host, port);
            var socket = new InboundSocket(client);
            try
            {
                await socket.ReadAsync();
                string reply = await socket.CommandAsync($"auth {password}");
                if (!reply.StartsWith("+OK"))
                    throw new InvalidOperationException($"Event socket {host}:{port} refused the password: {reply}");
                socket._logger.LogDebug("Connected to {Host}:{Port}", host, port);
                return socket;
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }

        public async Task<ApiResponse> SendApi(string command)
        {
            _logger.LogDebug("api {Command}", command);
            await WriteAsync($"api {command}");
            while (true)
            {
                var (headers, body) = await ReadAsync();
                if (headers.GetValueOrDefault("Content-Type") == "api/response")
                    return new ApiResponse { BodyText = body };
            }
        }

        public void Dispose()
        {
            try
            {
                _output.Write(Encoding.UTF8.GetBytes("exit\n\n"));
                _client.ReceiveTimeout = 1000;
                while (_input.Read(new byte[512]) > 0) { }
            }
            catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException) { }
            _client.Dispose();
        }

        async Task<string> CommandAsync(string command)
        {
            await WriteAsync(command);
            var (headers, _) = await ReadAsync();
            return headers.GetValueOrDefault("Reply-Text", "");
        }

        async Task WriteAsync(string command)
        {
            await _output.WriteAsync(Encoding.UTF8.GetBytes(command + "\n\n"));
        }

        async Task<(Dictionary<string, string> Headers, string Body)> ReadAsync()
        {
            var headers = new Dictionary<string, string>();
            for (string line; (line = await ReadLineAsync()) != "";)
            {
                int colon = line.IndexOf(':');
                headers[line[..colon]] = Uri.UnescapeDataString(line[(colon + 1)..].Trim());
            }
            var body = new byte[int.Parse(headers.GetValueOrDefault("Content-Length", "0"))];
            await _input.ReadExactlyAsync(body);
            return (headers, Encoding.UTF8.GetString(body));
        }

        async Task<string> ReadLineAsync()
        {
            var line = new List<byte>();
            var one = new byte[1];
            while (await _input.ReadAsync(one) == 1 && one[0] != '\n')
                line.Add(one[0]);
            if (one[0] != '\n')
                throw new IOException("Event socket closed the connection");
            return Encoding.UTF8.GetString(line.ToArray());
        }
    }
}

namespace NEventSocket.FreeSwitch
{
    /// <summary>
    /// This stub carries only the body text; the library's ApiResponse also offers Success and
    /// ErrorMessage, derived from that text.
    /// </summary>
    public class ApiResponse
    {
        public string BodyText { get; init; }
    }
}

namespace NEventSocket.Logging
{
    public static class Logger
    {
        internal static ILoggerFactory Factory { get; private set; } = NullLoggerFactory.Instance;

        public static void Configure(ILoggerFactory loggerFactory) => Factory = loggerFactory;
    }
}
