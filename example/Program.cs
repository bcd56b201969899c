// Does the VPN platform's part on this machine: it starts the plug-in through VpnBackgroundTask
// for each event, on the stand-in VpnChannel of stubs/Windows, and carries the packets.
using System;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices.WindowsRuntime;
using MelriMex;
using Windows.ApplicationModel.Background;
using Windows.Networking.Sockets;
using Windows.Networking.Vpn;
using Windows.Storage.Streams;

internal static class Program
{
	/// <summary>
	/// Returns the event after the plug-in has handled it, so the caller can read what the plug-in
	/// filled in: EncapsulatedPackets, DecapsulatedPackets or KeepAlivePacket. A new
	/// VpnBackgroundTask is made for every event, so anything the plug-in keeps between events has
	/// to live outside that instance.
	/// </summary>
	private static VpnEvent run(VpnChannel channel, VpnEventKind kind, VpnPacketBuffer encapBuffer = null, VpnPacketBuffer packet = null)
	{
		var e = new VpnEvent(channel, kind) { EncapBuffer = encapBuffer };
		if (packet != null)
		{
			e.Packets.Append(packet);
		}
		new VpnBackgroundTask().Run(new BackgroundTaskInstance(e));
		return e;
	}

	private static VpnPacketBuffer packet(VpnChannel channel, byte[] bytes)
	{
		VpnPacketBuffer p;
		// The buffer comes from the channel's receive path, and it is used both for outgoing IP
		// packets and for frames read from the gateway.
		channel.RequestVpnPacketBuffer(VpnDataPathType.Receive, out p);
		bytes.CopyTo(p.Buffer);
		// Length is set to exactly the copied byte count, so the plug-in sees only these bytes and
		// not the rest of the buffer's capacity.
		p.Buffer.Length = (uint)bytes.Length;
		return p;
	}

	private static void send(VpnChannel channel, VpnPacketBuffer p)
	{
		// Writes the buffer's bytes to the transport socket unchanged. It waits for the store to
		// finish, then detaches the writer so the socket's stream stays with the channel and a
		// fresh writer can use it on the next call.
		var writer = new DataWriter(((StreamSocket)channel.Transport).OutputStream);
		writer.WriteBytes(p.Buffer.ToArray());
		writer.StoreAsync().AsTask().Wait();
		writer.DetachStream();
	}

	/// <summary>Reads one frame, its 8-byte header included, from what the gateway sends.</summary>
	private static byte[] receive(VpnChannel channel)
	{
		var reader = new DataReader(((StreamSocket)channel.Transport).InputStream);
		reader.LoadAsync(8).AsTask().Wait();
		byte[] header = reader.ReadBuffer(8).ToArray();
		// The first four header bytes hold the payload length in big-endian order, without the 8
		// header bytes. For example, a header starting 00 00 00 3C makes this read 60 more bytes
		// and return a 68-byte frame.
		uint length = (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(header, 0));
		reader.LoadAsync(length).AsTask().Wait();
		byte[] frame = header.Concat(reader.ReadBuffer(length).ToArray()).ToArray();
		reader.DetachStream();
		return frame;
	}

	/// <summary>
	/// Computes the Internet checksum. It sums 16-bit big-endian words, pads an odd last byte with
	/// a zero low byte, folds carries back in (0x12345 becomes 0x2345 + 1 = 0x2346) and returns the
	/// complement. The checksum field inside the range must be zero when this is called.
	/// </summary>
	private static ushort checksum(byte[] b, int start, int length)
	{
		uint sum = 0;
		for (int i = start; i < start + length; i += 2)
		{
			sum += (uint)(b[i] << 8 | (i + 1 < start + length ? b[i + 1] : 0));
		}
		while (sum > 0xFFFF)
		{
			sum = (sum & 0xFFFF) + (sum >> 16);
		}
		return (ushort)~sum;
	}

	private static void put16(byte[] b, int offset, ushort value)
	{
		b[offset] = (byte)(value >> 8);
		b[offset + 1] = (byte)value;
	}

	/// <summary>An IPv4 ICMP echo request with 32 bytes of data.</summary>
	private static byte[] echoRequest(string from, string to)
	{
		// The packet is 60 bytes: a 20-byte IPv4 header with no options, an 8-byte ICMP header and
		// 32 bytes of data. 0x45 means version 4 with a header length of 5 words; byte 8 is the
		// TTL and byte 9 is protocol 1, which is ICMP.
		var b = new byte[20 + 8 + 32];
		b[0] = 0x45;
		put16(b, 2, (ushort)b.Length);
		b[8] = 64;
		b[9] = 1;
		IPAddress.Parse(from).GetAddressBytes().CopyTo(b, 12);
		IPAddress.Parse(to).GetAddressBytes().CopyTo(b, 16);
		// The header checksum covers only the first 20 bytes, which are final at this point. It is
		// computed while bytes 10 and 11 are still zero.
		put16(b, 10, checksum(b, 0, 20));
		// ICMP type 8 is an echo request, and its code stays 0. The identifier at offset 24 and
		// the sequence number at offset 26 are both 1.
		b[20] = 8;
		put16(b, 24, 1);
		put16(b, 26, 1);
		for (int i = 28; i < b.Length; i++)
		{
			b[i] = (byte)i;
		}
		// The ICMP checksum covers the ICMP header and its data, 40 bytes here. It must come after
		// the data bytes are filled in, while its own field is still zero.
		put16(b, 22, checksum(b, 20, b.Length - 20));
		return b;
	}

	private static void ping(VpnChannel channel, string address)
	{
		// Uses the first assigned address as the source, so it relies on the connect event having
		// assigned at least one IPv4 address.
		var request = echoRequest(channel.AssignedIPv4[0].CanonicalName, address);
		foreach (VpnPacketBuffer framed in run(channel, VpnEventKind.Encapsulate, packet: packet(channel, request)).EncapsulatedPackets)
		{
			send(channel, framed);
		}
		// The received frame goes in as the third positional argument, encapBuffer, and not as a
		// packet in Packets.
		var e = run(channel, VpnEventKind.Decapsulate, packet(channel, receive(channel)));
		foreach (VpnPacketBuffer reply in e.DecapsulatedPackets)
		{
			byte[] b = reply.Buffer.ToArray();
			// Reads the source address from bytes 12 to 15 and the ICMP type from byte 20, which
			// assumes the reply has a 20-byte IP header. Type 0 is an echo reply.
			Console.WriteLine("reply from {0}: {1} bytes, ICMP type {2}", new IPAddress(b.Skip(12).Take(4).ToArray()), b.Length, b[20]);
		}

		var keepAlive = run(channel, VpnEventKind.KeepAlive).KeepAlivePacket;
		send(channel, keepAlive);
		Console.WriteLine("keep-alive sent: {0} bytes", keepAlive.Buffer.Length);
	}

	/// <summary>
	/// Returns 2 for a usage error, 1 when the connect event leaves the channel unstarted, and 0
	/// after the disconnect event. The ping only runs when a third argument is given.
	/// </summary>
	private static int Main(string[] args)
	{
		if (args.Length < 2)
		{
			Console.Error.WriteLine("usage: example <server> '<profile XML>' [address to ping]");
			return 2;
		}

		var channel = new VpnChannel(0, args[0], args[1]);
		run(channel, VpnEventKind.Connect);
		if (!channel.IsStarted)
		{
			Console.Error.WriteLine("connect failed: " + channel.ErrorMessage);
			return 1;
		}

		Console.WriteLine("address: " + string.Join(", ", channel.AssignedIPv4.Select(h => h.CanonicalName)));
		Console.WriteLine("routes: " + string.Join(", ", channel.AssignedRoutes.Ipv4InclusionRoutes.Select(r => r.Address.CanonicalName + "/" + r.PrefixSize)));
		// AssignedNamespaces can be null when the plug-in assigns no DNS settings, so it is
		// checked before use.
		if (channel.AssignedNamespaces != null)
		{
			foreach (VpnNamespaceInfo ns in channel.AssignedNamespaces.NamespaceList)
			{
				Console.WriteLine("DNS servers: {0}; suffix: {1}", string.Join(", ", ns.DnsServers.Select(h => h.CanonicalName)), ns.Namespace);
			}
		}

		if (args.Length > 2)
		{
			ping(channel, args[2]);
		}

		run(channel, VpnEventKind.Disconnect);
		Console.WriteLine("disconnected");
		return 0;
	}
}
