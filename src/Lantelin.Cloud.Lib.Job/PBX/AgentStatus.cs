/*
 * Job class that moves a call-center agent between the Available and Logged Out states. Login and
 * Logout follow one path: load the user with its customer and the agent row by user id, then save
 * the new status on the agent. Only if the user exists does it publish an MQTT status event, write
 * an EventLog row and send the status to the customer's call-center server over the FreeSWITCH
 * event socket. Failures in the main steps are logged and rethrown, while the socket and log
 * helpers log and swallow their own errors.
 */
using CloudDAL.Adapter54.EntityClasses;
using Lantelin.Cloud.Lib.MsSql;
using Lantelin.Cloud.Lib.Mqtt;
using Hangfire;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MQTTnet;
using NEventSocket.FreeSwitch;
using SD.LLBLGen.Pro.LinqSupportClasses;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace Lantelin.Cloud.Lib.Job.PBX
{
    /// <summary>
    /// Hangfire places jobs for this class on its "default" queue.
    /// </summary>
    [Queue("default")]
    public class AgentStatus
    {
        UnitiService _unitiService;
        private readonly ILogger _logger;
        private readonly MqttClientService _mqttClient;
        public AgentStatus(UnitiService unitiService, ILogger<AgentStatus> logger, MqttClientService mqttClient)
        {
            _unitiService = unitiService;
            _logger = logger;
            _mqttClient = mqttClient;
        }

        /// <summary>
        /// ChangedBy is stored in the event log row to record who triggered the change; callers
        /// that leave it out record "System".
        /// </summary>
        public async Task Login(int UserId, string ChangedBy = "System") 
        {
            var Status = "Available";

            try 
            {
                var _user = (await _unitiService.Get<UserEntity>(_ => _.UserId == UserId, p => p.Prefetch(s => s.Customer)))?.Data;
                var _agent = (await _unitiService.Get<CallCenterAgentEntity>(_ => _.UserId == UserId))?.Data;
                // The agent row and the user are handled separately: a missing agent skips only
                // the save, and a missing user skips the publish, the log and the socket call.
                if (_agent != null)
                {
                    _agent.Status = Status;
                    await _unitiService.Save(_agent);
                }
                if (_user != null)
                {
                    var CustomerId = _user.CustomerId;
                    // Names the agent as extension@domain, so extension 1001 on domain d1 gives
                    // 1001@d1; the same string is the MQTT Username, the log RowIdentifier and the
                    // socket agent name.
                    var UserwithDomain = $"{_user.Extension}@{ _user.Customer.DomainName }";
                    // The status value is wrapped in single quotes, so Available is sent as
                    // 'Available'.
                    Dictionary<string, string> agentSetting = new () { { "status", $"'{ Status }'" } };
                    // The topic carries the customer and user ids, so customer 7 and user 42
                    // publish to agent/7/agent-status-change/42.
                    _mqttClient.PublishAsync($"agent/{_user.CustomerId}/agent-status-change/{_user.UserId}", JsonSerializer.Serialize(new { 
                        UserId = _user.UserId,
                        Type = "agent-status-change",
                        Username = UserwithDomain,
                        Status = "Available",
                        Domain = _user.Customer.DomainName
                    }));
                    await addLog(CustomerId, UserwithDomain, Status, "Login", ChangedBy, "agent-status-change");
                    await SocketAddAgent(CustomerId, UserwithDomain, agentSetting);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Login");
                // Rethrowing makes the Hangfire job fail instead of reporting success.
                throw;
            }


        }
        public async Task Logout(int UserId, string ChangedBy = "System") 
        {
            var Status = "Logged Out";
            try 
            {
                var _user = (await _unitiService.Get<UserEntity>(_ => _.UserId == UserId, p => p.Prefetch(s => s.Customer)))?.Data;
                var _agent = (await _unitiService.Get<CallCenterAgentEntity>(_ => _.UserId == UserId))?.Data;
                if (_agent != null) 
                {
                    _agent.Status = Status;
                    await _unitiService.Save(_agent);
                }
                if (_user != null)
                {
                    var CustomerId = _user.CustomerId;
                    var UserwithDomain = $"{_user.Extension}@{ _user.Customer.DomainName }";
                    Dictionary<string, string> agentSetting = new () { { "status", $"'{ Status }'" } };
                    _mqttClient.PublishAsync($"agent/{_user.CustomerId}/agent-status-change/{_user.UserId}", JsonSerializer.Serialize(new { 
                        UserId = _user.UserId,
                        Type = "agent-status-change",
                        Username = UserwithDomain,
                        Status = Status,
                        Domain = _user.Customer.DomainName
                    }));
                    await addLog(CustomerId, UserwithDomain, Status, "Logout", ChangedBy, "agent-status-change");
                    // Logout also goes through SocketAddAgent, carrying the 'Logged Out' status in
                    // its settings.
                    await SocketAddAgent(CustomerId, UserwithDomain, agentSetting);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Logout");
                throw;
            }
        }
        /// <summary>
        /// Looks up the customer's server IP address, opens an event socket to it and sends the
        /// agent name with its settings. Any exception, including one from a customer lookup that
        /// returns no data, is logged and not passed to the caller.
        /// </summary>
        private async Task SocketAddAgent(int CustomerId, string UserwithDomain, Dictionary<string, string> settings) 
        {
            try
            {
                ApiResponse response = await new NEventSocketTools.Socket((await _unitiService.Get<CustomerEntity>(_ => _.CustomerId == CustomerId, p => p.Prefetch(s => s.Server)))?.Data.Server.Ipaddress).CallcenterAddAgent(UserwithDomain, settings);
                _logger.LogTrace(response.BodyText);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "SocketAddAgent");
            }
        }
        private async Task SocketDeleteAgent(int CustomerId, string UserwithDomain) 
        {
            try
            {
                ApiResponse response = await new NEventSocketTools.Socket((await _unitiService.Get<CustomerEntity>(_ => _.CustomerId == CustomerId, p => p.Prefetch(s => s.Server)))?.Data.Server.Ipaddress).CallcenterDeleteAgent(UserwithDomain);
                _logger.LogInformation(response.BodyText);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "SocketDeleteAgent");
            }
        }
        /// <summary>
        /// Writes one EventLog row per status change; Info holds JSON such as
        /// {"type":"agent-status-change","status":"Available","function":"Login"}, and ChangedDate
        /// uses local time. Save errors are only logged, so a failed log never stops the status
        /// change.
        /// </summary>
        private async Task addLog(int CustomerId, string UserwithDomain, string Status, string Function, string ChangedBy, string Type = "agent-status-change") 
        {
            try 
            {
                var log = new
                {
                    type = Type,
                    status = Status,
                    function = Function
                };
                var eventLog = new EventLogEntity
                {
                    ChangedDate = DateTime.Now,
                    ChangedBy = ChangedBy,
                    CustomerId = CustomerId,
                    TableName = "CallCenterAgent",
                    RowIdentifier = UserwithDomain,
                    Info = JsonSerializer.Serialize(log)
                };
                await _unitiService.Save(eventLog);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "addLog");
            }
        }
    }
}
