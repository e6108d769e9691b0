// Stand-in for an SMSC: speaks SMPP 3.4, answers submit_sm with an incrementing message id and a delivery receipt, and delivers mobile-originated messages (injected ones included) to the bound clients.
using System.Net;
using System.Net.Sockets;
using JamaaTech.Smpp.Net.Client;
using JamaaTech.Smpp.Net.Lib;
using JamaaTech.Smpp.Net.Lib.Protocol;

namespace Stubs.Servers
{
    public class SmscServer
    {
        const string Injector = "inject";
        static readonly SmppEncodingService Encoding = new();

        readonly TcpListener _listener;
        readonly List<Session> _sessions = new();
        readonly List<(string From, string To, string Text)> _stored = new();
        int _lastMessageId;

        public SmscServer(int port) => _listener = new TcpListener(IPAddress.Loopback, port);

        public event Action<(int Id, string From, string To, string Text)> Submitted;

        public void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (true)
                    _ = Serve(new Session(await _listener.AcceptTcpClientAsync()));
            });
        }

        public async Task<int> DeliverAsync(string from, string to, string text)
        {
            Session[] clients;
            lock (_sessions)
                clients = _sessions.Where(s => s.SystemId != Injector).ToArray();
            if (clients.Length == 0)
                lock (_stored)
                    _stored.Add((from, to, text));
            Console.WriteLine(clients.Length == 0 ? $"SMSC stored {from} -> {to} until a client binds: {text}" : $"SMSC deliver {from} -> {to} to {clients.Length} client(s): {text}");
            foreach (var client in clients)
                try { await client.DeliverAsync(from, to, text, 0); }
                catch (Exception ex) { Console.WriteLine($"SMSC deliver to {client.SystemId} failed: {ex.Message}"); }
            return clients.Length;
        }

        public static async Task Inject(int port, string from, string to, string text)
        {
            var client = new SmppClient { Properties = { Port = port, SystemID = Injector } };
            var bound = new TaskCompletionSource();
            client.ConnectionStateChanged += (_, e) =>
            {
                if (e.CurrentState == SmppConnectionState.Connected)
                    bound.TrySetResult();
            };
            client.Start();
            await bound.Task.WaitAsync(TimeSpan.FromSeconds(10));
            client.SendMessage(new TextMessage { SourceAddress = from, DestinationAddress = to, Text = text });
            client.Shutdown();
            Console.WriteLine($"Injected {from} -> {to}: {text}");
        }

        async Task Serve(Session session)
        {
            try
            {
                while (true)
                {
                    var pdu = await Pdu.ReadAsync(session.Stream);
                    uint response = pdu.CommandId | CommandId.Response;
                    switch (pdu.CommandId)
                    {
                        // Only bind_transceiver is handled. bind_transmitter and bind_receiver,
                        // which SMPP 3.4 also defines, fall to the default branch and get
                        // generic_nack. The bind's password is never read, so any system_id binds,
                        // while an SMSC checks the password.
                        case CommandId.BindTransceiver:
                            int at = 0;
                            session.SystemId = pdu.ReadCString(ref at);
                            Console.WriteLine($"SMSC bind {session.SystemId}");
                            await session.SendAsync(new Pdu(response, 0, pdu.Sequence, Pdu.CString("SMSC")));
                            lock (_sessions)
                                _sessions.Add(session);
                            if (session.SystemId == Injector)
                                break;
                            List<(string From, string To, string Text)> stored;
                            lock (_stored)
                            {
                                stored = _stored.ToList();
                                _stored.Clear();
                            }
                            foreach (var (from, to, text) in stored)
                                await DeliverAsync(from, to, text);
                            break;
                        case CommandId.SubmitSm:
                            await Submit(session, pdu);
                            break;
                        case CommandId.EnquireLink:
                            await session.SendAsync(new Pdu(response, 0, pdu.Sequence, []));
                            break;
                        case CommandId.Unbind:
                            Console.WriteLine($"SMSC unbind {session.SystemId}");
                            await session.SendAsync(new Pdu(response, 0, pdu.Sequence, []));
                            return;
                        default:
                            if ((pdu.CommandId & CommandId.Response) == 0)
                                await session.SendAsync(new Pdu(CommandId.GenericNack, (uint)SmppErrorCode.ESME_RINVCMDID, pdu.Sequence, []));
                            break;
                    }
                }
            }
            catch (Exception) { }
            finally
            {
                lock (_sessions)
                    _sessions.Remove(session);
                session.Tcp.Dispose();
            }
        }

        async Task Submit(Session session, Pdu pdu)
        {
            uint response = CommandId.SubmitSm | CommandId.Response;
            var sm = SubmitSm.Decode(pdu);
            var error = session.SystemId == null ? SmppErrorCode.ESME_RINVBNDSTS
                : string.IsNullOrEmpty(sm.DestinationAddress.Address) ? SmppErrorCode.ESME_RINVDSTADR : (SmppErrorCode?)null;
            if (error != null)
            {
                await session.SendAsync(new Pdu(response, (uint)error, pdu.Sequence, Pdu.CString("")));
                return;
            }
            int id = Interlocked.Increment(ref _lastMessageId);
            string from = sm.SourceAddress.Address, to = sm.DestinationAddress.Address, text = Encoding.GetString(sm.Message, sm.DataCoding);
            Console.WriteLine($"SMSC submit id:{id} by {session.SystemId} from {from} (TON {sm.SourceAddress.Ton}, NPI {sm.SourceAddress.Npi}) to {to} (TON {sm.DestinationAddress.Ton}, NPI {sm.DestinationAddress.Npi}): {text}");
            await session.SendAsync(new Pdu(response, 0, pdu.Sequence, Pdu.CString(id.ToString())));
            if (session.SystemId == Injector)
            {
                await DeliverAsync(from, to, text);
                return;
            }
            Submitted?.Invoke((id, from, to, text));
            // The receipt goes out at once with stat DELIVRD, whatever happens to the message.
            // Only bit 0 of registered_delivery is tested, so 1 gets a receipt and 2, which SMPP
            // 3.4 defines as a receipt on failure only, gets none.
            if ((sm.RegisteredDelivery & 1) != 0)
            {
                string now = DateTime.Now.ToString("yyMMddHHmm");
                await session.DeliverAsync(to, from,
                    $"id:{id} sub:001 dlvrd:001 submit date:{now} done date:{now} stat:DELIVRD err:000 text:{text[..Math.Min(20, text.Length)]}", 0x04);
            }
        }

        class Session(TcpClient tcp)
        {
            readonly SemaphoreSlim _writeLock = new(1, 1);
            uint _sequence;

            public TcpClient Tcp { get; } = tcp;
            public Stream Stream { get; } = tcp.GetStream();
            public string SystemId { get; set; }

            public async Task SendAsync(Pdu pdu)
            {
                await _writeLock.WaitAsync();
                try { await Stream.WriteAsync(pdu.ToBytes()); }
                finally { _writeLock.Release(); }
            }

            public Task DeliverAsync(string from, string to, string text, byte esmClass)
            {
                var sm = new SubmitSm
                {
                    SourceAddress = { Address = from },
                    DestinationAddress = { Address = to },
                    EsmClass = esmClass,
                    Message = Encoding.GetBytes(text, out var dataCoding)
                };
                sm.DataCoding = dataCoding;
                return SendAsync(new Pdu(CommandId.DeliverSm, 0, Interlocked.Increment(ref _sequence), sm.Encode()));
            }
        }
    }
}
