// Stands in for the Windows API (Windows.Networking.Vpn, and PasswordCredential of
// Windows.Security.Credentials) on this machine: a plain VPN platform whose host drives a plug-in
// with VpnEvents and whose prompts are asked on the console.
using System;
using System.Collections;
using System.Collections.Generic;
using Windows.Security.Credentials;
using Windows.Security.Cryptography.Certificates;
using Buffer = Windows.Storage.Streams.Buffer;

namespace Windows.Security.Credentials
{
	public sealed class PasswordCredential
	{
		public string UserName { get; set; } = "";
		public string Password { get; set; } = "";
	}
}

namespace Windows.Networking.Vpn
{
	public interface IVpnPlugIn
	{
		void Connect(VpnChannel channel);
		void Disconnect(VpnChannel channel);
		void GetKeepAlivePayload(VpnChannel channel, out VpnPacketBuffer keepAlivePacket);
		void Encapsulate(VpnChannel channel, VpnPacketBufferList packets, VpnPacketBufferList encapulatedPackets);
		void Decapsulate(VpnChannel channel, VpnPacketBuffer encapBuffer, VpnPacketBufferList decapsulatedPackets, VpnPacketBufferList controlPacketsToSend);
	}

	public enum VpnDataPathType { Send = 0, Receive = 1 }

	// Values as Windows numbers them.
	public enum VpnCredentialType { UsernamePassword = 0, UsernameOtpPin = 1, UsernamePasswordAndPin = 2, UnProtectedCertificate = 3, ProtectedCertificate = 4, SmartCard = 5 }

	// Host side: what a host asks the plug-in to do.
	public enum VpnEventKind { Connect, Disconnect, Encapsulate, Decapsulate, KeepAlive }

	// Host side: one event for ProcessEventAsync, holding what goes in and what comes out.
	public sealed class VpnEvent(VpnChannel channel, VpnEventKind kind)
	{
		public VpnChannel Channel { get; } = channel;
		public VpnEventKind Kind { get; } = kind;
		public VpnPacketBufferList Packets { get; } = new VpnPacketBufferList();
		public VpnPacketBufferList EncapsulatedPackets { get; } = new VpnPacketBufferList();
		public VpnPacketBuffer EncapBuffer { get; set; }
		public VpnPacketBufferList DecapsulatedPackets { get; } = new VpnPacketBufferList();
		public VpnPacketBufferList ControlPacketsToSend { get; } = new VpnPacketBufferList();
		public VpnPacketBuffer KeepAlivePacket { get; set; }
		public Exception Error { get; set; }
	}

	public sealed class VpnChannelConfiguration
	{
		internal VpnChannelConfiguration(string server, string customField) => (ServerHostNameList, CustomField) = (new[] { new HostName(server) }, customField);
		public IReadOnlyList<HostName> ServerHostNameList { get; }
		public string CustomField { get; }
	}

	// Host side: new VpnChannel(id, server, the profile's custom configuration).
	public sealed class VpnChannel(uint id, string server, string customField)
	{
		public uint Id { get; } = id;
		public VpnChannelConfiguration Configuration { get; } = new VpnChannelConfiguration(server, customField);
		public object PlugInContext { get; set; }

		// Host side: what the plug-in gave the platform.
		public object Transport { get; private set; }
		public IReadOnlyList<HostName> AssignedIPv4 { get; private set; }
		public VpnRouteAssignment AssignedRoutes { get; private set; }
		public VpnNamespaceAssignment AssignedNamespaces { get; private set; }
		public bool IsStarted { get; private set; }
		public string ErrorMessage { get; private set; }

		// Runs the plug-in on the VpnEvent; a failure of the plug-in fails that event only.
		public static void ProcessEventAsync(object thirdPartyPlugIn, object @event)
		{
			var plugIn = (IVpnPlugIn)thirdPartyPlugIn;
			var e = (VpnEvent)@event;
			try
			{
				switch (e.Kind)
				{
					case VpnEventKind.Connect: plugIn.Connect(e.Channel); break;
					case VpnEventKind.Disconnect: plugIn.Disconnect(e.Channel); break;
					case VpnEventKind.Encapsulate: plugIn.Encapsulate(e.Channel, e.Packets, e.EncapsulatedPackets); break;
					case VpnEventKind.Decapsulate: plugIn.Decapsulate(e.Channel, e.EncapBuffer, e.DecapsulatedPackets, e.ControlPacketsToSend); break;
					case VpnEventKind.KeepAlive: plugIn.GetKeepAlivePayload(e.Channel, out var packet); e.KeepAlivePacket = packet; break;
				}
			}
			catch (Exception x)
			{
				e.Error = x;
				Console.Error.WriteLine("VPN plug-in failed " + e.Kind + ": " + x);
			}
		}

		/// <summary>
		/// Only the main transport is kept and the optional one is dropped, unlike Windows, which
		/// associates both with the channel.
		/// </summary>
		public void AssociateTransport(object mainOuterTunnelTransport, object optionalOuterTunnelTransport) => Transport = mainOuterTunnelTransport;

		/// <summary>
		/// Only the IPv4 list, routes, namespaces and a non-null main transport are kept. The IPv6
		/// list, interface id, MTU, frame size and low-cost flag are ignored here, while Windows
		/// applies them to the VPN interface.
		/// </summary>
		public void Start(IReadOnlyList<HostName> assignedClientIPv4list, IReadOnlyList<HostName> assignedClientIPv6list, VpnInterfaceId vpnInterfaceId,
			VpnRouteAssignment routeScope, VpnNamespaceAssignment namespaceScope, uint mtuSize, uint maxFrameSize, bool optimizeForLowCostNetwork,
			object mainOuterTunnelTransport, object optionalOuterTunnelTransport)
		{
			(AssignedIPv4, AssignedRoutes, AssignedNamespaces) = (assignedClientIPv4list, routeScope, namespaceScope);
			Transport = mainOuterTunnelTransport ?? Transport;
			IsStarted = true;
		}

		public void Stop() => IsStarted = false;
		public void SetErrorMessage(string message) => ErrorMessage = message;
		/// <summary>
		/// Goes to standard error here, not to the platform's diagnostic log as on Windows.
		/// </summary>
		public void LogDiagnosticMessage(string message) => Console.Error.WriteLine(message);
		public void RequestVpnPacketBuffer(VpnDataPathType type, out VpnPacketBuffer vpnPacketBuffer) => vpnPacketBuffer = new VpnPacketBuffer(new Buffer(65536 + 8));

		// Asks on the console: prompts to standard output, answers from Console.In.
		public void RequestCustomPrompt(IReadOnlyList<IVpnCustomPrompt> customPrompt)
		{
			bool asked = false;
			foreach (var prompt in customPrompt)
			{
				// Only edit, combo and check boxes count as questions. If the list has none,
				// Continue? is asked at the end, and only n cancels, so an empty or unclear answer
				// goes on.
				asked |= prompt is VpnCustomEditBox || prompt is VpnCustomComboBox || prompt is VpnCustomCheckBox;
				if (prompt is VpnCustomTextBox text)
				{
					Console.WriteLine(text.Bordered ? "[ " + text.Label + " ]" : text.Label);
				}
				else if (prompt is VpnCustomErrorBox error)
				{
					Console.WriteLine("Error: " + error.Label);
				}
				else if (prompt is VpnCustomEditBox edit)
				{
					bool hasDefault = edit.DefaultText.Length > 0;
					// Typed text shows on the console even with NoEcho, unlike the masked box on
					// Windows. A default is shown only when echo is on, and an empty line takes
					// it.
					string line = ask(edit.Label + (hasDefault && !edit.NoEcho ? " [" + edit.DefaultText + "]" : ""));
					edit.Text = line.Length == 0 && hasDefault ? edit.DefaultText : line;
				}
				else if (prompt is VpnCustomComboBox combo)
				{
					Console.WriteLine(combo.Label);
					for (int i = 0; i < combo.OptionsText.Count; i++)
					{
						Console.WriteLine("  " + (i + 1) + ". " + combo.OptionsText[i]);
					}
					uint n;
					// Asks again until the answer is a number from 1 to the option count; Selected
					// is zero-based, so answering 2 selects 1.
					while (!uint.TryParse(ask("Number"), out n) || n < 1 || n > combo.OptionsText.Count) { }
					combo.Selected = n - 1;
				}
				else if (prompt is VpnCustomCheckBox check)
				{
					string answer;
					// An unclear answer asks again, and an empty line keeps InitialCheckState.
					while ((answer = yesNo(check.Label + (check.InitialCheckState ? " [Y/n]" : " [y/N]"))) == null) { }
					check.Checked = answer == "" ? check.InitialCheckState : answer == "y";
				}
			}
			if (!asked && yesNo("Continue? [y/n]") == "n")
			{
				throw cancelled();
			}
		}

		public VpnPickedCredential RequestCredentials(VpnCredentialType credType, bool isRetry, bool isSingleSignOnCredential, Certificate certificate)
		{
			if (isRetry)
			{
				Console.WriteLine("The credentials were not accepted. Please enter them again.");
			}
			// For certificate and smart-card types nothing is asked and the credential holds no
			// password credential, while Windows lets the user pick a certificate.
			if (credType > VpnCredentialType.UsernamePasswordAndPin)
			{
				Console.WriteLine("Using the certificate " + (certificate == null ? "chosen by the system" : certificate.Subject));
				return new VpnPickedCredential(null, "");
			}
			var credential = new PasswordCredential { UserName = ask("User name") };
			credential.Password = ask(credType == VpnCredentialType.UsernameOtpPin ? "PIN or one-time password" : "Password");
			return new VpnPickedCredential(credential, credType == VpnCredentialType.UsernamePasswordAndPin ? ask("Additional PIN") : "");
		}

		// "y", "n", "" for an empty line, null for anything else.
		private static string yesNo(string label)
		{
			string answer = ask(label).Trim().ToLowerInvariant();
			return answer == "yes" || answer == "y" ? "y" : answer == "no" || answer == "n" ? "n" : answer == "" ? "" : null;
		}

		// The end of input cancels, as the user's cancel does on Windows.
		private static string ask(string label)
		{
			Console.Write(label + ": ");
			return Console.In.ReadLine() ?? throw cancelled();
		}

		private static OperationCanceledException cancelled() =>
			new OperationCanceledException("The operation was canceled by the user.") { HResult = unchecked((int)0x800704C7) };	// ERROR_CANCELLED
	}

	public sealed class VpnPickedCredential
	{
		internal VpnPickedCredential(PasswordCredential passkeyCredential, string additionalPin) => (PasskeyCredential, AdditionalPin) = (passkeyCredential, additionalPin);
		public PasswordCredential PasskeyCredential { get; }
		public string AdditionalPin { get; }
	}

	public sealed class VpnPacketBuffer
	{
		internal VpnPacketBuffer(Buffer buffer) => Buffer = buffer;
		public Buffer Buffer { get; }
	}

	public sealed class VpnPacketBufferList : IEnumerable<VpnPacketBuffer>
	{
		private readonly Queue<VpnPacketBuffer> mPackets = new Queue<VpnPacketBuffer>();

		public uint Size => (uint)mPackets.Count;
		public void Append(VpnPacketBuffer nextVpnPacketBuffer) => mPackets.Enqueue(nextVpnPacketBuffer);
		public VpnPacketBuffer RemoveAtBegin() => mPackets.Dequeue();
		public IEnumerator<VpnPacketBuffer> GetEnumerator() => mPackets.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public sealed class VpnRoute(HostName address, byte prefixSize)
	{
		public HostName Address { get; } = address;
		public byte PrefixSize { get; } = prefixSize;
	}

	public sealed class VpnNamespaceInfo(string name, IList<HostName> dnsServerList, IList<HostName> proxyServerList)
	{
		public string Namespace { get; } = name;
		public IList<HostName> DnsServers { get; } = dnsServerList;
		public IList<HostName> WebProxyServers { get; } = proxyServerList;
	}

	public sealed class VpnRouteAssignment { public IList<VpnRoute> Ipv4InclusionRoutes { get; set; } = new List<VpnRoute>(); }
	public sealed class VpnNamespaceAssignment { public IList<VpnNamespaceInfo> NamespaceList { get; set; } = new List<VpnNamespaceInfo>(); }
	public sealed class VpnInterfaceId { }	// src passes null for it

	// Prompts: the platform sets Text, Selected and Checked.
	public interface IVpnCustomPrompt { string Label { get; set; } }
	public sealed class VpnCustomTextBox : IVpnCustomPrompt { public string Label { get; set; } = ""; public bool Bordered { get; set; } }
	public sealed class VpnCustomErrorBox : IVpnCustomPrompt { public string Label { get; set; } = ""; }

	public sealed class VpnCustomEditBox : IVpnCustomPrompt
	{
		public string Label { get; set; } = "";
		public bool NoEcho { get; set; }
		public string DefaultText { get; set; } = "";
		public string Text { get; internal set; } = "";
	}

	public sealed class VpnCustomComboBox : IVpnCustomPrompt
	{
		public string Label { get; set; } = "";
		public IReadOnlyList<string> OptionsText { get; set; } = new string[0];
		public uint Selected { get; internal set; }
	}

	public sealed class VpnCustomCheckBox : IVpnCustomPrompt
	{
		public string Label { get; set; } = "";
		public bool InitialCheckState { get; set; }
		public bool Checked { get; internal set; }
	}
}
