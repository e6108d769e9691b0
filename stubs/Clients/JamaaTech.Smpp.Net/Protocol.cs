// Stand-in for JamaaTech.Smpp.Net.Lib.Protocol: SMPP 3.4 PDUs as they go over TCP.
using System.Buffers.Binary;
using System.Text;

namespace JamaaTech.Smpp.Net.Lib.Protocol
{
    public static class CommandId
    {
        public const uint SubmitSm = 0x04, DeliverSm = 0x05, Unbind = 0x06,
            BindTransceiver = 0x09, EnquireLink = 0x15, Response = 0x80000000, GenericNack = 0x80000000;
    }

    public class Pdu(uint commandId, uint status, uint sequence, byte[] body)
    {
        public uint CommandId { get; } = commandId;
        public uint Status { get; } = status;
        public uint Sequence { get; } = sequence;
        public byte[] Body { get; } = body;

        public static async Task<Pdu> ReadAsync(Stream stream)
        {
            var header = new byte[16];
            await stream.ReadExactlyAsync(header);
            uint U(int at) => BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(at));
            var body = new byte[U(0) - 16];
            await stream.ReadExactlyAsync(body);
            return new Pdu(U(4), U(8), U(12), body);
        }

        public byte[] ToBytes()
        {
            var bytes = new byte[16 + Body.Length];
            uint[] header = [(uint)bytes.Length, CommandId, Status, Sequence];
            for (int i = 0; i < 4; i++)
                BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(i * 4), header[i]);
            Body.CopyTo(bytes, 16);
            return bytes;
        }

        public static byte[] CString(string value) => [.. Encoding.ASCII.GetBytes(value ?? ""), 0];

        public string ReadCString(ref int at)
        {
            int end = Array.IndexOf(Body, (byte)0, at);
            var value = Encoding.ASCII.GetString(Body, at, end - at);
            at = end + 1;
            return value;
        }
    }

    public class SmppAddress
    {
        public TypeOfNumber Ton { get; set; }
        public NumberingPlanIndicator Npi { get; set; } = NumberingPlanIndicator.ISDN;
        public string Address { get; set; }
    }

    // submit_sm and deliver_sm share this body
    public class SubmitSm
    {
        const ushort MessagePayload = 0x0424;

        public SmppAddress SourceAddress { get; set; } = new();
        public SmppAddress DestinationAddress { get; set; } = new();
        public byte EsmClass { get; set; }
        public byte RegisteredDelivery { get; set; }
        public byte DataCoding { get; set; }
        public byte[] Message { get; set; } = [];

        public byte[] Encode()
        {
            var body = new MemoryStream();
            body.Write(Pdu.CString(""));
            foreach (var address in new[] { SourceAddress, DestinationAddress })
            {
                body.Write([(byte)address.Ton, (byte)address.Npi]);
                body.Write(Pdu.CString(address.Address));
            }
            // This stub always sends protocol_id, priority_flag, replace_if_present and
            // sm_default_msg_id as 0 and both times empty, whereas the SMPP 3.4 body gives each of
            // them its own value.
            body.Write([EsmClass, 0, 0, 0, 0, RegisteredDelivery, 0, DataCoding, 0]);
            if (Message.Length <= 254)
                body.Write([(byte)Message.Length, .. Message]);
            else
                body.Write([0, MessagePayload >> 8, MessagePayload & 0xFF, (byte)(Message.Length >> 8), (byte)Message.Length, .. Message]);
            return body.ToArray();
        }

        public static SubmitSm Decode(Pdu pdu)
        {
            var body = pdu.Body;
            int at = 0;
            pdu.ReadCString(ref at);
            SmppAddress Address() => new() { Ton = (TypeOfNumber)body[at++], Npi = (NumberingPlanIndicator)body[at++], Address = pdu.ReadCString(ref at) };
            var sm = new SubmitSm { SourceAddress = Address(), DestinationAddress = Address(), EsmClass = body[at] };
            at += 3;
            pdu.ReadCString(ref at);
            pdu.ReadCString(ref at);
            sm.RegisteredDelivery = body[at];
            sm.DataCoding = body[at + 2];
            int length = body[at + 4];
            sm.Message = body[(at + 5)..(at + 5 + length)];
            // Of the TLVs after the short message, only message_payload (0x0424) is read, and it
            // replaces the short message; every other TLV is skipped by its length.
            for (at += 5 + length; at + 4 <= body.Length; at += 4 + (body[at + 2] << 8 | body[at + 3]))
                if ((body[at] << 8 | body[at + 1]) == MessagePayload)
                    sm.Message = body[(at + 4)..(at + 4 + (body[at + 2] << 8 | body[at + 3]))];
            return sm;
        }
    }
}
