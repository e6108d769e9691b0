/*
 * Hosted background service that sends queued SMS messages over one SMPP client and reports client
 * events over MQTT. ExecuteAsync takes messages one at a time from the shared SMPP queue, starts
 * the client and waits for it to connect when needed, then submits the message. The client's sent,
 * delivered and received events are published to smpp/ topics. Received messages addressed to
 * 331011 are also passed to MessageReceived.ReceivedOrder.
 */
using Lantelin.Cloud.Lib.Job.Common;
using Lantelin.Cloud.Lib.Mqtt;
using JamaaTech.Smpp.Net.Client;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ILog = Common.Logging.ILog;
using LogManager = Common.Logging.LogManager;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace Lantelin.Cloud.Lib.Job.Smpp.Service
{
    // https://docs.microsoft.com/cs-cz/aspnet/core/fundamentals/host/hosted-services?view=aspnetcore-5.0
    public class QueuedSmppService : BackgroundService
    {
        private static readonly ILog _Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly ILogger _logger;
        private readonly MqttClientService _mqttClientService;
        private readonly MessageReceived _messageReceived;
        private readonly ISmppBackgroundQueue _smppQueue;

        /// <summary>
        /// One client instance serves the whole service: the send loop and all three event handlers
        /// use it.
        /// </summary>
        private readonly SmppClient smppClient = new GetSmppClient();
        private Dictionary<string, string> _messageId = new Dictionary<string, string>();

        public QueuedSmppService(ISmppBackgroundQueue smppQueue, ILoggerFactory loggerFactory, MqttClientService mqttClientService, MessageReceived messageReceived)
        {
            _mqttClientService = mqttClientService;
            _messageReceived = messageReceived;
            _smppQueue = smppQueue;
            _logger = loggerFactory.CreateLogger<QueuedSmppService>();
            // Handlers are attached here, before the loop first starts the client, so events from
            // the first connection are not missed.
            smppClient.MessageSent += SmppClient_MessageSent;
            smppClient.MessageDelivered += SmppClient_MessageDelivered;
            smppClient.MessageReceived += SmppClient_MessageReceived;
        }

        /// <summary>
        /// This is an async void handler with no task to carry exceptions, so the try block is what
        /// keeps an exception inside the handler; the whole event args object becomes the MQTT
        /// payload.
        /// </summary>
        private async void SmppClient_MessageReceived(object sender, MessageEventArgs e)
        {
            try
            {
                // The cast expects a text message; any other kind leaves message null, the next
                // line throws, and the catch logs it.
                var message = e.ShortMessage as TextMessage;
                var messageText = message.Text;
                _logger.LogInformation($"SMPP - Message Received: messageText: {messageText}");
                _mqttClientService.PublishAsync("smpp/messagereceived", JsonSerializer.Serialize(e));
                // 331011
                if (e.ShortMessage.DestinationAddress == "331011")
                {
                    await _messageReceived.ReceivedOrder(e);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"SmppClient_MessageReceived");
            }
        }

        private async void SmppClient_MessageDelivered(object sender, MessageEventArgs e)
        {
            try
            {
                var s = sender as SmppClient;
                _logger.LogInformation("SMPP client {0} - Message Delivered: ShortMessage: {1}", s.Name, JsonConvert.SerializeObject(e.ShortMessage));
                string messageId = null;
                var message = e.ShortMessage as TextMessage;
                var messageText = message.Text;
                _logger.LogInformation("SMPP client {0} - Message Delivered: massageText: {1}", s.Name, messageText);
                _mqttClientService.PublishAsync("smpp/delivered", JsonSerializer.Serialize(e));
                // Match the message ID.
                messageId = Regex.Match(messageText, @"id:(\d+)")?.Groups[1]?.Value;
                _logger.LogInformation("SmppClient_MessageDelivered {0}", messageId);
                if (string.IsNullOrEmpty(messageId))
                {
                    _logger.LogInformation("Missing Id {0}", messageText);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"SmppClient_MessageDelivered");
            }
        }

        private async void SmppClient_MessageSent(object sender, MessageEventArgs e)
        {
            _mqttClientService.PublishAsync("smpp/messagesent", JsonSerializer.Serialize(e));
        }

        protected override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("Queued Smpp Service is starting.");
            while (!cancellationToken.IsCancellationRequested)
            {
                var workItem = await _smppQueue.DequeueAsync(cancellationToken);
                _logger.LogInformation($"Working with message to {workItem.DestinationAddress} : {workItem.Text}");

                // The client is started lazily. When it is not connected, the loop attaches a
                // temporary state handler, calls Start and waits until a Connected state completes
                // the TaskCompletionSource.
                if (smppClient.ConnectionState != SmppConnectionState.Connected)
                {
                    _logger.LogInformation($"smppClient != SmppConnectionState.Connected");
                    var task = new TaskCompletionSource<bool>();
                    EventHandler<ConnectionStateChangedEventArgs> connected = (s, e) =>
                    {
                        _logger.LogTrace("ConnectionStateChanged {0}", e.CurrentState.ToString());

                        switch (e.CurrentState)
                        {
                            case SmppConnectionState.Connected:
                                if (!task.Task.IsCompleted)
                                    task.TrySetResult(true);
                                break;

                            // Stopped and Disconnected only log the last exception and do not
                            // complete the wait, so the loop stays blocked until a Connected state
                            // arrives.
                            case SmppConnectionState.Stopped:
                            case SmppConnectionState.Disconnected:
                                _logger.LogTrace("LastException: {0}", smppClient.LastException?.Message);
                                break;
                        }
                    };
                    smppClient.ConnectionStateChanged += connected;
                    smppClient.Start();
                    await task.Task.ConfigureAwait(false);
                    // Removing the handler after connecting keeps later state changes from
                    // reaching this iteration's completed source.
                    smppClient.ConnectionStateChanged -= connected;
                }
                try
                {
                    _logger.LogInformation($"Sending message to {workItem.DestinationAddress} : {workItem.Text}");
                    // A message that fails to send is logged and dropped; the loop moves on to the
                    // next queued item without retrying.
                    smppClient.SendMessage(workItem);
                }
                catch (JamaaTech.Smpp.Net.Lib.SmppException SmppEx)
                {
                    // Logs the SMPP error code both as its number and as its enum name.
                    _logger.LogError("smppEx.ErrorCode:({0}) {1} ", (int)SmppEx.ErrorCode, SmppEx.ErrorCode);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error occurred executing {WorkItem}.", nameof(workItem));
                }
            }
            _logger.LogInformation("Queued Smpp Service is stopping.");
        }
    }
}
