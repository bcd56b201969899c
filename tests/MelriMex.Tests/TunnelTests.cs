/*
 * Tests of the tunnel's data path, driven through Platform: each test either builds a bare channel
 * or connects to the gateway by answering the prompts, then runs encapsulate, decapsulate,
 * keepalive or disconnect events and checks the bytes and stored keys that result. Frames are a
 * 4-byte big-endian payload length, a 4-byte type, then the payload; type 2 carries IP packets and
 * type 1 control text.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using Windows.Networking.Vpn;
using Xunit;

namespace MelriMex.Tests
{
	public class TunnelTests
	{
		/// <summary>
		/// Builds an IPv4 header over a counting byte pattern: version and header length 0x45,
		/// total length big-endian in bytes 2-3, flags in byte 6, and offset byte 7 zeroed.
		/// </summary>
		private static byte[] ipPacket(int length, byte flags = 0)
		{
			var b = Enumerable.Range(0, length).Select(i => (byte)i).ToArray();
			b[0] = 0x45;
			b[2] = (byte)(length >> 8);
			b[3] = (byte)length;
			b[6] = flags;
			b[7] = 0;
			return b;
		}

		private static byte[][] decapsulate(VpnChannel channel, byte[] bytes)
		{
			return Platform.run(channel, VpnEventKind.Decapsulate, "", Platform.buffer(channel, bytes)).DecapsulatedPackets.Select(p => p.Buffer.ToArray()).ToArray();
		}

		/// <summary>
		/// Adds the ten 16-bit words of a 20-byte header and folds the carry once; a header whose
		/// checksum is correct sums to 0xFFFF.
		/// </summary>
		private static int headerSum(byte[] b)
		{
			int sum = 0;
			for (int i = 0; i < 20; i += 2)
			{
				sum += b[i] << 8 | b[i + 1];
			}
			return (sum & 0xFFFF) + (sum >> 16);
		}

		[Fact]
		public void EncapsulatesEachPacketInItsFrameInOrder()
		{
			var channel = new VpnChannel(0, "localhost", "<vpn/>");
			var e = Platform.run(channel, VpnEventKind.Encapsulate, "", null, ipPacket(40), ipPacket(60));
			Assert.Equal(new[] { Platform.frame(2, ipPacket(40)), Platform.frame(2, ipPacket(60)) }, e.EncapsulatedPackets.Select(p => p.Buffer.ToArray()));
			Assert.Equal(new[] { 40u, 60u }, e.Packets.Select(p => p.Buffer.Length));
		}

		[Fact]
		public void DecapsulatesWholeSplitJoinedAndOversizedFrames()
		{
			using (var p = new Platform())
			{
				var c = p.connect("y\nalice\nwonderland\n");
				Assert.Equal(new[] { ipPacket(100) }, decapsulate(c, Platform.frame(2, ipPacket(100))));

				// One frame split across two buffers, then two frames in one buffer.
				byte[] split = Platform.frame(2, ipPacket(50));
				Assert.Empty(decapsulate(c, split.Take(5).ToArray()));
				Assert.Equal(new[] { ipPacket(50) }, decapsulate(c, split.Skip(5).ToArray()));
				Assert.Equal(new[] { ipPacket(30), ipPacket(40) }, decapsulate(c, Platform.frame(2, ipPacket(30)).Concat(Platform.frame(2, ipPacket(40))).ToArray()));

				// Over the MTU: cut at multiples of 8 bytes, each fragment with its own header, DF kept.
				var fragments = decapsulate(c, Platform.frame(2, ipPacket(3000, 0x40)));
				// The 3000-byte packet carries 2980 data bytes: two fragments of 20 + 1376 bytes
				// (1376 is 172 × 8), then 20 + 228 = 248.
				Assert.Equal(new[] { 1396, 1396, 248 }, fragments.Select(f => f.Length));
				// 0x4000 is DF and 0x2000 is more-fragments; offsets count 8-byte units, so the
				// last fragment starts at 2752 / 8 = 344.
				Assert.Equal(new[] { 0x6000, 0x6000 | 1376 / 8, 0x4000 | 2752 / 8 }, fragments.Select(f => f[6] << 8 | f[7]));
				Assert.All(fragments, f => Assert.Equal(f.Length, f[2] << 8 | f[3]));
				Assert.All(fragments, f => Assert.Equal(0xFFFF, headerSum(f)));
				// The fragments' data, joined in order, matches the original packet after its
				// header.
				Assert.Equal(ipPacket(3000).Skip(20), fragments.SelectMany(f => f.Skip(20)));

				// A disconnect control frame stops the channel.
				decapsulate(c, Platform.frame(1, Encoding.UTF8.GetBytes("(disconnect)")));
				Assert.False(c.IsStarted);
			}
		}

		[Fact]
		public void TearsDownOnAFrameOverTheLimit()
		{
			using (var p = new Platform())
			{
				var c = p.connect("y\nalice\nwonderland\n");
				var header = Platform.frame(2, new byte[0]);
				// Byte 1 set to 0x02 makes the declared length 0x00020000, which is 131072 bytes,
				// with no payload behind it.
				header[1] = 0x02;
				decapsulate(c, header);
				Assert.False(c.IsStarted);
			}
		}

		[Fact]
		public void LogsInAgainPastTheReauthenticationTime()
		{
			using (var p = new Platform())
			{
				var c = p.connect("y\nalice\nwonderland\n");
				((CccSession)c.PlugInContext).mReauthTime = DateTime.UtcNow.AddSeconds(-1);
				var e = Platform.run(c, VpnEventKind.Decapsulate, "alice\nwonderland\n", Platform.buffer(c, Platform.frame(2, ipPacket(40))));
				Assert.Single(e.DecapsulatedPackets);
				var hello = e.ControlPacketsToSend.Single();
				Assert.Contains("(client_hello", Encoding.UTF8.GetString(hello.Buffer.ToArray()));
				Platform.send(c, hello);
				Assert.StartsWith("(hello_again", Platform.receive(c));
			}
		}

		[Fact]
		public void SendsAKeepAliveThatTheGatewayAnswers()
		{
			using (var p = new Platform())
			{
				var c = p.connect("y\nalice\nwonderland\n");
				var packet = Platform.run(c, VpnEventKind.KeepAlive).KeepAlivePacket;
				// The first keepalive the session sends carries id 1.
				string keepAlive = "(keepalive\n    :id (1)\n)\n";
				Assert.Equal(Platform.frame(1, Encoding.UTF8.GetBytes(keepAlive)), packet.Buffer.ToArray());
				Platform.send(c, packet);
				Assert.StartsWith("(keepalive", Platform.receive(c));
			}
		}

		[Fact]
		public void DisconnectStopsTheChannelAndDeletesTheSession()
		{
			using (var p = new Platform())
			{
				var c = p.connect("y\nalice\nwonderland\n");
				Assert.NotNull(p.load(CccSession.ACTIVEKEY));
				Platform.run(c, VpnEventKind.Disconnect);
				Assert.False(c.IsStarted);
				Assert.Null(c.PlugInContext);
				Assert.Null(p.load(CccSession.ACTIVEKEY));
				// Disconnect clears the active session and office-mode keys but keeps the stored
				// chain.
				Assert.Null(p.load(CccSession.OFFICEMODE));
				Assert.NotNull(p.load(CccSession.CHAIN));
			}
		}
	}
}
