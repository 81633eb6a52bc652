/*
 * Reads the connection key of a captured IPv4 or IPv6 packet. TCP and UDP are the only protocols
 * with a key; IPv6 extension headers are followed to the transport header, and fragments give no
 * key because only the first one carries the ports. The packet direction decides which end is
 * local. Normalize turns IPv4-mapped IPv6 addresses into IPv4 so both forms compare equal.
 */
using System.Buffers.Binary;
using System.Net;

namespace ArusLimit;

internal static class PacketParser
{
    public static IPAddress Normalize(IPAddress address) => address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;

    public static bool TryRead(ReadOnlySpan<byte> packet, bool outbound, out ConnectionKey key)
    {
        key = default;
        if (packet.Length < 20) return false;
        int offset, addressLength;
        byte protocol;
        IPAddress source, destination;
        if (packet[0] >> 4 == 4)
        {
            offset = (packet[0] & 0x0F) * 4;
            // More Fragments set or a non-zero fragment offset.
            if (offset < 20 || (BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(6)) & 0x3FFF) != 0) return false;
            protocol = packet[9];
            addressLength = 4;
            source = new IPAddress(packet.Slice(12, 4).ToArray());
            destination = new IPAddress(packet.Slice(16, 4).ToArray());
        }
        else if (packet[0] >> 4 == 6 && packet.Length >= 40)
        {
            protocol = packet[6];
            offset = 40;
            addressLength = 16;
            while (protocol is 0 or 43 or 44 or 51 or 60)
            {
                if (packet.Length < offset + 8) return false;
                // A fragment header with an offset or More Fragments set means no reliable ports.
                if (protocol == 44 && (BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(offset + 2)) & 0xFFF9) != 0) return false;
                var length = protocol switch { 44 => 8, 51 => (packet[offset + 1] + 2) * 4, _ => (packet[offset + 1] + 1) * 8 };
                protocol = packet[offset];
                offset += length;
            }
            source = new IPAddress(packet.Slice(8, 16).ToArray());
            destination = new IPAddress(packet.Slice(24, 16).ToArray());
        }
        else return false;
        if (protocol is not (6 or 17) || packet.Length < offset + 4 || addressLength == 0) return false;
        var from = new Endpoint(Normalize(source), BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(offset)));
        var to = new Endpoint(Normalize(destination), BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(offset + 2)));
        key = outbound ? new ConnectionKey(protocol, from, to) : new ConnectionKey(protocol, to, from);
        return true;
    }
}
