/*
 * Sends FreeSWITCH event-socket API commands to one host, opening a new connection on port 8021
 * for each call and running its commands in order.
 */
using Lantelin.Cloud.Core;
using NEventSocket;
using NEventSocket.FreeSwitch;

namespace Lantelin.Cloud.Lib.Job.NEventSocketTools
{
    public class Socket
    {
        readonly string _host;

        public Socket(string host) => _host = host;

        /// <summary>
        /// The add command is placed first so each set command targets an existing agent.
        /// </summary>
        public Task<ApiResponse> CallcenterAddAgent(string agent, Dictionary<string, string> settings) =>
            SendApi(settings.Select(s => $"callcenter_config agent set {s.Key} {agent} {s.Value}").Prepend($"callcenter_config agent add {agent} callback"));

        public Task<ApiResponse> CallcenterDeleteAgent(string agent) => SendApi(new[] { $"callcenter_config agent del {agent}" });

        async Task<ApiResponse> SendApi(IEnumerable<string> commands)
        {
            using var socket = await InboundSocket.Connect(_host, 8021, Startup.AppSettings.FreeSwitchPassword);
            // Only the last command's response is returned; it is null when no command is given.
            ApiResponse response = null;
            foreach (string command in commands)
                response = await socket.SendApi(command);
            return response;
        }
    }
}
