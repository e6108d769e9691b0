// Stand-in for JamaaTech.Smpp.Net.Client: an SMPP 3.4 transceiver (bind, submit_sm, deliver_sm, enquire_link, unbind) over TCP.
using System.Collections.Concurrent;
using System.Net.Sockets;
using JamaaTech.Smpp.Net.Lib;
using JamaaTech.Smpp.Net.Lib.Protocol;

namespace JamaaTech.Smpp.Net.Client
{
    public enum SmppConnectionState { Connected, Stopped, Disconnected }

    public class ConnectionStateChangedEventArgs(SmppConnectionState currentState) : EventArgs
    {
        public SmppConnectionState CurrentState { get; } = currentState;
    }

    public class MessageEventArgs(TextMessage shortMessage) : EventArgs
    {
        public TextMessage ShortMessage { get; } = shortMessage;
    }

    public class TextMessage
    {
        public string SourceAddress { get; set; }
        public string DestinationAddress { get; set; }
        public bool RegisterDeliveryNotification { get; set; }
        public string Text { get; set; }

        protected virtual SubmitSm CreateSubmitSm(SmppEncodingService smppEncodingService, SmppAddress destAddress = null, SmppAddress srcAddress = null)
        {
            var submitSm = new SubmitSm
            {
                SourceAddress = srcAddress ?? new SmppAddress { Address = SourceAddress },
                DestinationAddress = destAddress ?? new SmppAddress { Ton = TypeOfNumber.International, Address = DestinationAddress },
                RegisteredDelivery = (byte)(RegisterDeliveryNotification ? 1 : 0),
                Message = smppEncodingService.GetBytes(Text ?? "", out var dataCoding)
            };
            submitSm.DataCoding = dataCoding;
            return submitSm;
        }

        internal SubmitSm GetSubmitSm(SmppEncodingService smppEncodingService) => CreateSubmitSm(smppEncodingService);
    }

    /// <summary>
    /// This stub carries only host, port, system id and password and always sends system type and
    /// service type empty; the library's connection properties also let SystemType and
    /// DefaultServiceType be set.
    /// </summary>
    public class SmppConnectionProperties
    {
        public string Host { get; set; } = "127.0.0.1";
        public int Port { get; set; }
        public string SystemID { get; set; }
        public string Password { get; set; }
    }

    public class SmppClient
    {
        /// <summary>
        /// These timings are fixed in this stub, whereas the library's SmppClient exposes
        /// KeepAliveInterval and AutoReconnectDelay as settable properties.
        /// </summary>
        static readonly TimeSpan ResponseTimeout = TimeSpan.FromSeconds(10), KeepAlive = TimeSpan.FromSeconds(30), ReconnectDelay = TimeSpan.FromSeconds(5);
        readonly SmppEncodingService _encoding = new();
        readonly ConcurrentDictionary<uint, TaskCompletionSource<Pdu>> _pending = new();
        readonly SemaphoreSlim _writeLock = new(1, 1);
        TcpClient _tcp;
        uint _sequence;
        bool _started;

        public SmppConnectionProperties Properties { get; } = new();
        public string Name { get; set; } = "";
        public SmppConnectionState ConnectionState { get; private set; } = SmppConnectionState.Stopped;
        public Exception LastException { get; private set; }

        public event EventHandler<MessageEventArgs> MessageSent, MessageDelivered, MessageReceived;
        public event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;

        public void Start()
        {
            if (_started)
            {
                if (ConnectionState == SmppConnectionState.Connected)
                    SetState(SmppConnectionState.Connected);
                return;
            }
            _started = true;
            Task.Run(RunAsync);
        }

        public void Shutdown()
        {
            _started = false;
            if (ConnectionState == SmppConnectionState.Connected)
                try { RequestAsync(CommandId.Unbind, []).Wait(); } catch (Exception) { }
            _tcp?.Dispose();
            SetState(SmppConnectionState.Stopped);
        }

        public void SendMessage(TextMessage message)
        {
            if (ConnectionState != SmppConnectionState.Connected)
                throw new SmppException(SmppErrorCode.ESME_RINVBNDSTS);
            var response = RequestAsync(CommandId.SubmitSm, message.GetSubmitSm(_encoding).Encode()).GetAwaiter().GetResult();
            if (response.Status != 0)
                throw new SmppException((SmppErrorCode)response.Status);
            MessageSent?.Invoke(this, new MessageEventArgs(message));
        }

        async Task RunAsync()
        {
            while (_started)
            {
                try
                {
                    _tcp = new TcpClient();
                    await _tcp.ConnectAsync(Properties.Host, Properties.Port);
                    var reading = ReadAsync(_tcp.GetStream());
                    var bind = await RequestAsync(CommandId.BindTransceiver,
                        [.. Pdu.CString(Properties.SystemID), .. Pdu.CString(Properties.Password), .. Pdu.CString(""), 0x34, 0, 0, 0]);
                    if (bind.Status != 0)
                        throw new SmppException((SmppErrorCode)bind.Status);
                    SetState(SmppConnectionState.Connected);
                    while (await Task.WhenAny(reading, Task.Delay(KeepAlive)) != reading)
                        await RequestAsync(CommandId.EnquireLink, []);
                    await reading;
                }
                catch (Exception ex)
                {
                    LastException = ex;
                }
                _tcp.Dispose();
                foreach (var pending in _pending.Values)
                    pending.TrySetException(new IOException("SMPP connection closed"));
                if (!_started)
                    return;
                SetState(SmppConnectionState.Disconnected);
                await Task.Delay(ReconnectDelay);
            }
        }

        async Task ReadAsync(Stream stream)
        {
            while (true)
            {
                var pdu = await Pdu.ReadAsync(stream);
                if ((pdu.CommandId & CommandId.Response) != 0)
                {
                    if (_pending.TryRemove(pdu.Sequence, out var waiting))
                        waiting.TrySetResult(pdu);
                }
                else if (pdu.CommandId == CommandId.DeliverSm)
                {
                    await WriteAsync(new Pdu(CommandId.DeliverSm | CommandId.Response, 0, pdu.Sequence, Pdu.CString("")));
                    var sm = SubmitSm.Decode(pdu);
                    var args = new MessageEventArgs(new TextMessage
                    {
                        SourceAddress = sm.SourceAddress.Address,
                        DestinationAddress = sm.DestinationAddress.Address,
                        Text = _encoding.GetString(sm.Message, sm.DataCoding)
                    });
                    var handler = (sm.EsmClass & 0x04) != 0 ? MessageDelivered : MessageReceived;
                    _ = Task.Run(() => handler?.Invoke(this, args));
                }
                else if (pdu.CommandId == CommandId.EnquireLink)
                    await WriteAsync(new Pdu(CommandId.EnquireLink | CommandId.Response, 0, pdu.Sequence, []));
                else if (pdu.CommandId == CommandId.Unbind)
                {
                    await WriteAsync(new Pdu(CommandId.Unbind | CommandId.Response, 0, pdu.Sequence, []));
                    return;
                }
                else
                    await WriteAsync(new Pdu(CommandId.GenericNack, (uint)SmppErrorCode.ESME_RINVCMDID, pdu.Sequence, []));
            }
        }

        async Task<Pdu> RequestAsync(uint commandId, byte[] body)
        {
            uint sequence = Interlocked.Increment(ref _sequence);
            var response = new TaskCompletionSource<Pdu>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending[sequence] = response;
            try
            {
                await WriteAsync(new Pdu(commandId, 0, sequence, body));
                return await response.Task.WaitAsync(ResponseTimeout);
            }
            finally
            {
                _pending.TryRemove(sequence, out _);
            }
        }

        async Task WriteAsync(Pdu pdu)
        {
            await _writeLock.WaitAsync();
            try { await _tcp.GetStream().WriteAsync(pdu.ToBytes()); }
            finally { _writeLock.Release(); }
        }

        void SetState(SmppConnectionState state)
        {
            ConnectionState = state;
            ConnectionStateChanged?.Invoke(this, new ConnectionStateChangedEventArgs(state));
        }
    }
}
