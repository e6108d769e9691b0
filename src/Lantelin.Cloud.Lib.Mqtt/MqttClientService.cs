/*
 * Wraps one MQTTnet client per instance, bound to the given broker under a random client id, and
 * connects it lazily on first use through Client or PublishAsync. ConnectAsync checks IsConnected,
 * then checks again under a one-slot semaphore, so concurrent callers start at most one connect at
 * a time.
 */
using MQTTnet;

namespace Lantelin.Cloud.Lib.Mqtt;

public class MqttClientService(string host, int port)
{
    readonly IMqttClient _client = new MqttClientFactory().CreateMqttClient();
    readonly MqttClientOptions _options = new MqttClientOptionsBuilder().WithTcpServer(host, port).WithClientId($"lantelin-job-{Guid.NewGuid():N}").Build();
    readonly SemaphoreSlim _connecting = new(1, 1);

    public IMqttClient Client
    {
        get
        {
            // Blocks the calling thread until connected; a failed connect throws from this getter.
            ConnectAsync().GetAwaiter().GetResult();
            return _client;
        }
    }

    public async Task PublishAsync(string topic, string payload)
    {
        await ConnectAsync();
        await _client.PublishStringAsync(topic, payload);
    }

    async Task ConnectAsync()
    {
        if (_client.IsConnected)
            return;
        await _connecting.WaitAsync();
        try
        {
            if (!_client.IsConnected)
                await _client.ConnectAsync(_options);
        }
        finally
        {
            _connecting.Release();
        }
    }
}
