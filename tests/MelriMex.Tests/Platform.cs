using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices.WindowsRuntime;
using Gateway;
using Windows.ApplicationModel.Background;
using Windows.Networking.Sockets;
using Windows.Networking.Vpn;
using Windows.Storage.Streams;

namespace MelriMex.Tests
{
	/// <summary>
	/// The platform's part for a test: the gateway stand-in on a free port, a clean app folder, and
	/// each event run through VpnBackgroundTask with the prompts answered from the given lines.
	/// </summary>
	internal sealed class Platform : IDisposable
	{
		private static readonly string mRoot = Path.Combine(Path.GetTempPath(), "melrimex-tests-" + Environment.ProcessId);
		internal readonly GatewayServer Gateway;
		internal readonly string Site = "site" + Guid.NewGuid().ToString("N");

		/// <param name="gatewayFolder">Where the gateway keeps its certificates: another folder is another gateway.</param>
		internal Platform(string gatewayFolder = "gateway")
		{
			use();
			string folder = Directory.CreateDirectory(Path.Combine(mRoot, gatewayFolder)).FullName;
			File.Copy(Path.Combine(AppContext.BaseDirectory, "gateway.json"), Path.Combine(folder, "gateway.json"), true);
			Gateway = GatewayServer.Start(Path.Combine(folder, "gateway.json"), 0);
		}

		/// <summary>Makes this platform's app folder the plug-in's.</summary>
		internal void use()
		{
			Environment.SetEnvironmentVariable("MELRIMEX_LOCAL_FOLDER", Path.Combine(mRoot, "app-" + Site));
		}

		internal VpnChannel channel(string attributes = "auth=\"p\"", string server = "localhost")
		{
			return new VpnChannel(0, server, string.Format("<vpn port=\"{0}\" name=\"{1}\" {2}/>", Gateway.Port, Site, attributes));
		}

		internal static VpnEvent run(VpnChannel channel, VpnEventKind kind, string input = "", VpnPacketBuffer encapBuffer = null, params byte[][] packets)
		{
			Console.SetIn(new StringReader(input));
			var e = new VpnEvent(channel, kind) { EncapBuffer = encapBuffer };
			foreach (byte[] p in packets)
			{
				e.Packets.Append(buffer(channel, p));
			}
			new VpnBackgroundTask().Run(new BackgroundTaskInstance(e));
			return e;
		}

		/// <summary>Connects with these lines typed at the prompts.</summary>
		internal VpnChannel connect(string input, string attributes = "auth=\"p\"")
		{
			var c = channel(attributes);
			run(c, VpnEventKind.Connect, input);
			return c;
		}

		internal string load(string key)
		{
			return Local.load(Site + "/" + key);
		}

		internal static VpnPacketBuffer buffer(VpnChannel channel, byte[] bytes)
		{
			VpnPacketBuffer p;
			channel.RequestVpnPacketBuffer(VpnDataPathType.Receive, out p);
			bytes.CopyTo(p.Buffer);
			p.Buffer.Length = (uint)bytes.Length;
			return p;
		}

		internal static byte[] frame(uint type, byte[] payload)
		{
			return BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int)payload.Length))
				.Concat(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int)type))).Concat(payload).ToArray();
		}

		internal static void send(VpnChannel channel, VpnPacketBuffer p)
		{
			var writer = new DataWriter(((StreamSocket)channel.Transport).OutputStream);
			writer.WriteBytes(p.Buffer.ToArray());
			writer.StoreAsync().AsTask().Wait();
			writer.DetachStream();
		}

		/// <summary>The payload of the next frame that the gateway sends.</summary>
		internal static string receive(VpnChannel channel)
		{
			var reader = new DataReader(((StreamSocket)channel.Transport).InputStream);
			reader.LoadAsync(8).AsTask().Wait();
			uint length = reader.ReadUInt32();
			reader.ReadUInt32();
			reader.LoadAsync(length).AsTask().Wait();
			string payload = System.Text.Encoding.UTF8.GetString(reader.ReadBuffer(length).ToArray());
			reader.DetachStream();
			return payload;
		}

		public void Dispose()
		{
			Gateway.Dispose();
		}
	}
}
