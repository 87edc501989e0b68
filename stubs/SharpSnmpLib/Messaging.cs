// Stand-in for Lextm.SharpSnmpLib (see SnmpData.cs): SNMP v1/v2c GET, walk by GetNext, the
// parsing of received traps and informs, and the response to an inform. SNMPv3 is out of its scope.
using System.Net;
using System.Net.Sockets;
using Lextm.SharpSnmpLib.Security;

namespace Lextm.SharpSnmpLib.Security
{
    /// <summary>SNMPv3 users; empty, as v3 is out of this stand-in's scope.</summary>
    public sealed class UserRegistry { }
}

namespace Lextm.SharpSnmpLib.Messaging
{
    /// <summary>
    /// The library's WalkMode also has Default; this stub has only WithinSubtree.
    /// </summary>
    public enum WalkMode { WithinSubtree }

    public interface ISnmpMessage
    {
        IList<Variable> Variables();
    }

    public sealed class TrapV1Message : ISnmpMessage
    {
        private readonly IList<Variable> _variables;

        internal TrapV1Message(ObjectIdentifier enterprise, GenericCode generic, int specific, IList<Variable> variables)
        {
            Enterprise = enterprise;
            Generic = generic;
            Specific = specific;
            _variables = variables;
        }

        public ObjectIdentifier Enterprise { get; }
        public GenericCode Generic { get; }
        public int Specific { get; }
        public IList<Variable> Variables() => _variables;
    }

    public sealed class TrapV2Message : ISnmpMessage
    {
        private readonly IList<Variable> _variables;
        internal TrapV2Message(IList<Variable> variables) => _variables = variables;
        public IList<Variable> Variables() => _variables;
    }

    public sealed class InformRequestMessage : ISnmpMessage
    {
        private readonly int _requestId;
        private readonly OctetString _community;
        private readonly IList<Variable> _variables;

        internal InformRequestMessage(int requestId, VersionCode version, OctetString community, IList<Variable> variables)
        {
            _requestId = requestId;
            Version = version;
            _community = community;
            _variables = variables;
        }

        public VersionCode Version { get; }
        public int RequestId() => _requestId;
        public OctetString Community() => _community;
        public IList<Variable> Variables() => _variables;
    }

    public sealed class ResponseMessage : ISnmpMessage
    {
        private readonly IList<Variable> _variables;
        private readonly byte[] _bytes;

        public ResponseMessage(int requestId, VersionCode version, OctetString community, ErrorCode error, int index, IList<Variable> variables)
        {
            _variables = variables;
            _bytes = Pdu.Encode(version, community, Pdu.Response, requestId, variables, (int)error, index);
        }

        public IList<Variable> Variables() => _variables;
        public byte[] ToBytes() => _bytes;
    }

    /// <summary>One decoded v1/v2c message: its PDU type and fields.</summary>
    internal sealed class Pdu
    {
        internal const int GetRequest = 0xA0, GetNextRequest = 0xA1, Response = 0xA2, TrapV1 = 0xA4, InformRequest = 0xA6, TrapV2 = 0xA7;

        internal int Type;
        internal VersionCode Version;
        internal OctetString Community = null!;
        internal int RequestId;
        internal int ErrorStatus;
        internal ObjectIdentifier? Enterprise;
        internal int Generic;
        internal int Specific;
        internal List<Variable> Variables = new();

        // A variable that came in goes back as it was received; a requested one goes with a Null value
        internal static byte[] Encode(VersionCode version, OctetString community, int type, int requestId, IEnumerable<Variable> variables,
            int errorStatus = 0, int errorIndex = 0) =>
            Ber.Tlv(0x30,
                Ber.Integer((int)version),
                Ber.Tlv(0x04, community.Raw),
                Ber.Tlv(type,
                    Ber.Integer(requestId),
                    Ber.Integer(errorStatus),
                    Ber.Integer(errorIndex),
                    Ber.Tlv(0x30, variables.Select(v => v.Encoded ?? Ber.Tlv(0x30, Ber.Oid(v.Id.Arcs), Ber.Tlv(0x05))).ToArray())));

        internal static Pdu Decode(BerReader message)
        {
            int version = message.ReadInt();
            if (version != (int)VersionCode.V1 && version != (int)VersionCode.V2)
                throw new NotSupportedException($"SNMP version code {version} is not supported (v1 and v2c only)");
            var community = new OctetString(message.Read().Content);

            var (type, content) = message.Read();
            var body = new BerReader(content);
            var pdu = new Pdu { Type = type, Version = (VersionCode)version, Community = community };
            if (type == TrapV1)
            {
                pdu.Enterprise = new ObjectIdentifier(Ber.OidArcs(body.Read().Content));
                body.Read(); // agent address
                pdu.Generic = body.ReadInt();
                pdu.Specific = body.ReadInt();
                body.Read(); // time stamp
            }
            else
            {
                pdu.RequestId = body.ReadInt();
                pdu.ErrorStatus = body.ReadInt();
                body.Read(); // error index
            }

            var bindings = body.ReadSequence();
            while (bindings.HasMore)
            {
                var encoded = bindings.Read().Content;
                var binding = new BerReader(encoded);
                var id = new ObjectIdentifier(Ber.OidArcs(binding.Read().Content));
                var (tag, value) = binding.Read();
                pdu.Variables.Add(new Variable(id, Ber.Decode(tag, value)) { Encoded = Ber.Tlv(0x30, encoded) });
            }
            return pdu;
        }
    }

    public static class MessageFactory
    {
        /// <summary>Parses the messages in a datagram; only traps and informs are returned.</summary>
        public static IList<ISnmpMessage> ParseMessages(byte[] buffer, int index, int length, UserRegistry registry)
        {
            var messages = new List<ISnmpMessage>();
            var reader = new BerReader(buffer, index, length);
            while (reader.HasMore)
            {
                var pdu = Pdu.Decode(reader.ReadSequence());
                if (pdu.Type == Pdu.TrapV1)
                    messages.Add(new TrapV1Message(pdu.Enterprise!, (GenericCode)pdu.Generic, pdu.Specific, pdu.Variables));
                else if (pdu.Type == Pdu.TrapV2)
                    messages.Add(new TrapV2Message(pdu.Variables));
                else if (pdu.Type == Pdu.InformRequest)
                    messages.Add(new InformRequestMessage(pdu.RequestId, pdu.Version, pdu.Community, pdu.Variables));
            }
            return messages;
        }
    }

    public static class Messenger
    {
        private static readonly string[] ErrorNames =
        {
            "noError", "tooBig", "noSuchName", "badValue", "readOnly", "genErr", "noAccess", "wrongType",
            "wrongLength", "wrongEncoding", "wrongValue", "noCreation", "inconsistentValue", "resourceUnavailable",
            "commitFailed", "undoFailed", "authorizationError", "notWritable", "inconsistentName"
        };

        private static int _requestId = Random.Shared.Next(1, 1 << 30);

        public static async Task<IList<Variable>> GetAsync(VersionCode version, IPEndPoint endpoint, OctetString community,
            IList<Variable> variables, CancellationToken token)
        {
            var response = await RequestAsync(version, endpoint, community, Pdu.GetRequest, variables, token);
            ThrowOnError(response);
            return response.Variables;
        }

        /// <summary>GetNext from the start OID, appending each variable to the list as it arrives, until the subtree ends.</summary>
        public static async Task<int> WalkAsync(VersionCode version, IPEndPoint endpoint, OctetString community,
            ObjectIdentifier table, IList<Variable> list, WalkMode mode, CancellationToken token)
        {
            var next = table;
            while (true)
            {
                var response = await RequestAsync(version, endpoint, community, Pdu.GetNextRequest, new[] { new Variable(next) }, token);
                if (version == VersionCode.V1 && response.ErrorStatus == 2)
                    break; // v1 answers noSuchName past the last object
                ThrowOnError(response);

                var variable = response.Variables[0];
                if (variable.Data is EndOfMibView || !variable.Id.IsWithin(table))
                    break;
                list.Add(variable);
                next = variable.Id;
            }
            return list.Count;
        }

        private static async Task<Pdu> RequestAsync(VersionCode version, IPEndPoint endpoint, OctetString community,
            int type, IEnumerable<Variable> variables, CancellationToken token)
        {
            int requestId = Interlocked.Increment(ref _requestId) & 0x7FFFFFFF;
            using var udp = new UdpClient(endpoint.AddressFamily);
            await udp.SendAsync(Pdu.Encode(version, community, type, requestId, variables), endpoint, token);
            while (true)
            {
                var received = await udp.ReceiveAsync(token);
                var pdu = Pdu.Decode(new BerReader(received.Buffer).ReadSequence());
                if (pdu.Type == Pdu.Response && pdu.RequestId == requestId)
                    return pdu;
            }
        }

        private static void ThrowOnError(Pdu response)
        {
            if (response.ErrorStatus == 0) return;
            string name = response.ErrorStatus < ErrorNames.Length ? ErrorNames[response.ErrorStatus] : $"error {response.ErrorStatus}";
            // The library's Messenger throws ErrorException for an error status; this stub throws
            // InvalidOperationException.
            throw new InvalidOperationException($"SNMP agent answered {name}");
        }
    }
}
