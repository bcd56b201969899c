// Stand-in for the VPN gateway, for running and testing the plug-in on this machine.
// One TLS port on 127.0.0.1: "POST /clients/..." is a CCC request over HTTP, anything else the SNX tunnel.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Gateway
{
	public sealed class GatewayServer : IDisposable
	{
		private sealed class Key
		{
			public string User;
			public DateTime Issued;
		}

		private const string CERT_PATH = "/clients/cert/";
		private const int MAX_REGKEY_LENGTH = 15;
		private static readonly object sFileLock = new object();

		private readonly object mLock = new object();
		private readonly TcpListener mListener;
		private readonly CancellationTokenSource mStop = new CancellationTokenSource();
		private readonly ConcurrentDictionary<TcpClient, bool> mConnections = new ConcurrentDictionary<TcpClient, bool>();
		private readonly SslStreamCertificateContext mContext;
		private readonly Dictionary<string, Key> mKeys = new Dictionary<string, Key>();          // active keys and portal cookies
		private readonly Dictionary<string, string> mAuthSessions = new Dictionary<string, string>(); // auth session id -> user
		private readonly HashSet<string> mUsedRegKeys = new HashSet<string>();
		private readonly Dictionary<uint, string> mLeases = new Dictionary<uint, string>();      // office mode address -> user
		private readonly Dictionary<string, string> mPortalCookies = new Dictionary<string, string>();

		public int Port { get; }
		public GatewaySettings Settings { get; }
		public X509Certificate2 CaCertificate { get; }
		public X509Certificate2 ServerCertificate { get; }
		public IReadOnlyDictionary<string, string> PortalCookies => mPortalCookies;

		public static GatewayServer Start(string settingsPath, int? port = null)
		{
			return new GatewayServer(settingsPath, port);
		}

		private GatewayServer(string settingsPath, int? port)
		{
			Settings = GatewaySettings.Load(settingsPath);
			string dir = Path.GetDirectoryName(Path.GetFullPath(settingsPath));
			lock (sFileLock)
			{
				string caPath = Path.Combine(dir, "gateway-ca.pfx"), serverPath = Path.Combine(dir, "gateway-server.pfx");
				bool newCa = !File.Exists(caPath);
				if (newCa)
					File.WriteAllBytes(caPath, MakeCa().Export(X509ContentType.Pkcs12));
				CaCertificate = LoadPfx(File.ReadAllBytes(caPath), null);
				if (newCa || !File.Exists(serverPath))
					File.WriteAllBytes(serverPath, MakeServerCert().Export(X509ContentType.Pkcs12));
				ServerCertificate = LoadPfx(File.ReadAllBytes(serverPath), null);
			}
			mContext = SslStreamCertificateContext.Create(ServerCertificate, new X509Certificate2Collection(CaCertificate), offline: true,
				trust: SslCertificateTrust.CreateForX509Collection(new X509Certificate2Collection(CaCertificate), sendTrustInHandshake: true));
			// The context trims a self-signed root from the chain it sends, and offers no option to keep it;
			// the client reads the CA from the chain, so put it back (checked on .NET 10 on Linux).
			FieldInfo chain = typeof(SslStreamCertificateContext).GetField("<IntermediateCertificates>k__BackingField",
				BindingFlags.Instance | BindingFlags.NonPublic);
			if (chain != null && mContext.IntermediateCertificates.Count == 0)
				chain.SetValue(mContext, new ReadOnlyCollection<X509Certificate2>(new[] { CaCertificate }));
			else if (chain == null)
				Log("warning: the CA is not sent in the TLS chain on this runtime");

			foreach (string user in Settings.Users.Keys)
			{
				string cookie = NewId(16);
				mPortalCookies[user] = cookie;
				mKeys[cookie] = new Key { User = user, Issued = DateTime.UtcNow };
			}

			mListener = new TcpListener(IPAddress.Loopback, port ?? Settings.Port);
			mListener.Start();
			Port = ((IPEndPoint)mListener.LocalEndpoint).Port;
			_ = AcceptLoop();
		}

		public void Dispose()
		{
			if (mStop.IsCancellationRequested)
				return;
			mStop.Cancel();
			mListener.Stop();
			foreach (var c in mConnections.Keys)
				c.Dispose();
		}

		private static void Log(string line)
		{
			Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + line);
		}

		private static string NewId(int bytes)
		{
			return Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes));
		}

		// ---- certificates ----

		private static X509Certificate2 LoadPfx(byte[] pfx, string password)
		{
			return X509CertificateLoader.LoadPkcs12(pfx, password, X509KeyStorageFlags.Exportable);
		}

		private static X509Certificate2 Make(string cn, X509Certificate2 issuer, int days, params X509Extension[] extensions)
		{
			var name = new X500DistinguishedNameBuilder();
			name.AddCommonName(cn);
			var rsa = RSA.Create(2048);
			var req = new CertificateRequest(name.Build(), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
			foreach (var e in extensions)
				req.CertificateExtensions.Add(e);
			req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
			var from = DateTimeOffset.UtcNow.AddMinutes(-5);
			var to = from.AddDays(Math.Max(days, 0));
			if (issuer == null)
				return req.CreateSelfSigned(from, to);
			if (to > issuer.NotAfter)
				to = issuer.NotAfter;
			req.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(issuer, true, false));
			byte[] serial = RandomNumberGenerator.GetBytes(16);
			serial[0] &= 0x7F;
			using var cert = req.Create(issuer, from, to, serial);
			return cert.CopyWithPrivateKey(rsa);
		}

		private static X509Certificate2 MakeCa()
		{
			return Make("MelriMex Gateway Stand-in CA", null, 3650,
				new X509BasicConstraintsExtension(true, false, 0, true),
				new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
		}

		private X509Certificate2 MakeServerCert()
		{
			var san = new SubjectAlternativeNameBuilder();
			san.AddDnsName("localhost");
			san.AddIpAddress(IPAddress.Loopback);
			return Make("localhost", CaCertificate, 3000, san.Build(),
				new X509BasicConstraintsExtension(false, false, 0, true),
				new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true),
				new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
		}

		/// <summary>A client certificate CN=user signed by the CA, as PKCS#12 with its private key.</summary>
		public byte[] IssueClientPkcs12(string user, string password)
		{
			using X509Certificate2 cert = Make(user, CaCertificate, Settings.ClientCertValidDays,
				new X509BasicConstraintsExtension(false, false, 0, true),
				new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true),
				new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.2") }, false));
			return cert.ExportPkcs12(Pkcs12ExportPbeParameters.Pkcs12TripleDesSha1, password);
		}

		private bool FromCa(X509Certificate2 cert, bool ignoreTime)
		{
			if (cert == null)
				return false;
			using var chain = new X509Chain();
			chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
			chain.ChainPolicy.CustomTrustStore.Add(CaCertificate);
			chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
			if (ignoreTime)
				chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid;
			return chain.Build(cert);
		}

		private static string Cn(X509Certificate2 cert)
		{
			return cert.GetNameInfo(X509NameType.SimpleName, false);
		}

		// ---- connections ----

		private async Task AcceptLoop()
		{
			while (!mStop.IsCancellationRequested)
			{
				TcpClient client;
				try
				{
					client = await mListener.AcceptTcpClientAsync(mStop.Token);
				}
				catch (Exception) when (!mStop.IsCancellationRequested)
				{
					continue;
				}
				catch (Exception)
				{
					break;
				}
				_ = Task.Run(() => Serve(client));
			}
		}

		private static async Task<int> ReadFull(Stream s, byte[] buf, int offset, int count)
		{
			int done = 0;
			while (done < count)
			{
				int n = await s.ReadAsync(buf, offset + done, count - done);
				if (n == 0)
					break;
				done += n;
			}
			return done;
		}

		private async Task Serve(TcpClient tcp)
		{
			mConnections[tcp] = true;
			tcp.NoDelay = true;
			string peer = tcp.Client.RemoteEndPoint?.ToString();
			try
			{
				using var ssl = new SslStream(tcp.GetStream(), false);
				X509Certificate2 clientCert = null;
				var options = new SslServerAuthenticationOptions
				{
					ServerCertificateContext = mContext,
					ClientCertificateRequired = true,
					CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
					RemoteCertificateValidationCallback = (sender, cert, chain, errors) =>
					{
						if (cert != null)
							clientCert = X509CertificateLoader.LoadCertificate(cert.GetRawCertData());
						return true;
					}
				};
				using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(mStop.Token))
				{
					timeout.CancelAfter(30000);
					await ssl.AuthenticateAsServerAsync(options, timeout.Token);
				}
				var first = new byte[4];
				int n = await ReadFull(ssl, first, 0, 4);
				if (n == 0)
					return;
				if (n == 4 && Encoding.ASCII.GetString(first) == "POST")
					await Http(ssl, first, clientCert);
				else
					await Snx(ssl, first, n);
			}
			catch (Exception e)
			{
				if (!mStop.IsCancellationRequested)
					Log("connection " + peer + ": " + e.GetType().Name + ": " + e.Message);
			}
			finally
			{
				mConnections.TryRemove(tcp, out _);
				tcp.Dispose();
			}
		}

		// ---- HTTP / CCC ----

		private async Task Http(SslStream ssl, byte[] first, X509Certificate2 clientCert)
		{
			var head = new List<byte>(first);
			var one = new byte[1];
			while (!EndsWith(head, "\r\n\r\n") && !EndsWith(head, "\n\n"))
			{
				if (head.Count > 65536 || await ssl.ReadAsync(one, 0, 1) == 0)
					throw new IOException("incomplete HTTP header");
				head.Add(one[0]);
			}
			string[] lines = Encoding.ASCII.GetString(head.ToArray()).Split('\n');
			string[] request = lines[0].Trim().Split(' ');
			string path = request.Length > 1 ? request[1] : "";
			int length = 0;
			foreach (string line in lines.Skip(1))
			{
				int colon = line.IndexOf(':');
				if (colon > 0 && line.Substring(0, colon).Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
					length = int.Parse(line.Substring(colon + 1).Trim());
			}
			if (length < 0 || length > (1 << 20))
				throw new IOException("bad Content-Length " + length);
			var body = new byte[length];
			if (await ReadFull(ssl, body, 0, length) < length)
				throw new IOException("incomplete HTTP body");

			string status = "200 OK", answer = "";
			if (path.StartsWith("/clients/"))
			{
				answer = Ccc(Encoding.UTF8.GetString(body), clientCert);
			}
			else
			{
				status = "404 Not Found";
				Log("HTTP POST " + path + " -> 404");
			}
			byte[] data = Encoding.UTF8.GetBytes(answer);
			string header = "HTTP/1.1 " + status + "\r\nContent-Type: text/plain\r\nContent-Length: " + data.Length +
				"\r\nConnection: close\r\n\r\n";
			await ssl.WriteAsync(Encoding.ASCII.GetBytes(header).Concat(data).ToArray());
			await ssl.FlushAsync();
			try
			{
				await ssl.ShutdownAsync();
			}
			catch (Exception)
			{
			}
		}

		private static bool EndsWith(List<byte> b, string end)
		{
			if (b.Count < end.Length)
				return false;
			for (int i = 0; i < end.Length; i++)
				if (b[b.Count - end.Length + i] != end[i])
					return false;
			return true;
		}

		private string Ccc(string text, X509Certificate2 clientCert)
		{
			string id = "0", type = "?", sessionId = "", returnCode = "600", data, log;
			try
			{
				SNode req = SNode.Parse(text);
				SNode header = req.Get("RequestHeader") ?? new SNode();
				SNode rd = req.Get("RequestData") ?? new SNode();
				id = header.Str("id") ?? "0";
				type = header.Str("type") ?? "?";
				sessionId = header.Str("session_id") ?? "";
				data = Handle(type, rd, clientCert, ref sessionId, out log);
				if (data == null)
				{
					returnCode = "500";
					data = "";
				}
			}
			catch (Exception e)
			{
				returnCode = "500";
				data = "";
				log = "-> error " + e.Message;
			}
			Log("CCC " + type + " " + log + (returnCode == "600" ? "" : " (return_code " + returnCode + ")"));
			return "(CCCserverResponse\n" +
					"  :ResponseHeader ( :id " + SNode.Q(id) + " :type " + SNode.Q(type) + " :session_id " + SNode.Q(sessionId) +
					" :return_code (" + returnCode + "))\n" +
					"  :ResponseData (" + (data == "" ? "" : " " + data) + ")\n" +
					")\n";
		}

		private string Handle(string type, SNode rd, X509Certificate2 clientCert, ref string sessionId, out string log)
		{
			GatewaySettings s = Settings;
			switch (type)
			{
				case "ClientHello":
					log = "-> connect_with_certificate_url " + CERT_PATH;
					return ":connectivity_info ( :connect_with_certificate_url " + SNode.Q(CERT_PATH) + ")";

				case "UserPass":
				{
					string user = Scrambler.Decode(rd.Str("username")), password = Scrambler.Decode(rd.Str("password"));
					if (password == "")
					{
						string authSession = NewId(8);
						lock (mLock)
							mAuthSessions[authSession] = user;
						log = "user=" + user + " -> authn_status continue";
						return ":authn_status (continue) :prompt " + SNode.Q(Scrambler.Encode("Enter the password for " + user)) +
							" :session_id " + SNode.Q(authSession);
					}
					return CheckPassword(user, password, ref sessionId, out log);
				}

				case "MultiChallange":
				{
					string authSession = rd.Str("auth_session_id") ?? "", input = Scrambler.Decode(rd.Str("user_input")), user;
					lock (mLock)
					{
						if (!mAuthSessions.Remove(authSession, out user))
							user = null;
					}
					if (user == null)
					{
						log = "auth_session_id=" + authSession + " unknown -> is_authenticated false";
						return Refused("Unknown authentication session");
					}
					return CheckPassword(user, input, ref sessionId, out log);
				}

				case "CertAuth":
					if (FromCa(clientCert, false))
					{
						log = "CN=" + Cn(clientCert) + " -> is_authenticated true";
						return LoggedIn(Cn(clientCert), ref sessionId);
					}
					log = (clientCert == null ? "no client certificate" : "CN=" + Cn(clientCert) + " not from this CA") +
						" -> is_authenticated false";
					return Refused("No valid client certificate");

				case "ClientSettings":
					log = "-> " + s.EncryptionDomain.Count + " ranges, route_all " + Bool(s.RouteAllTraffic) +
						", location_awareness " + Bool(s.LocationAwareness);
					return ":updated_policies (\n" +
							"    :range ( :id (1) :settings " + Ranges(s.EncryptionDomain) + ")\n" +
							"    :nemo_client_1 ( :settings ( :neo_route_all_traffic_through_gateway (" + Bool(s.RouteAllTraffic) +
							") :location_awareness_enabled (" + Bool(s.LocationAwareness) +
							") :certificate_auto_renewal_threshold (" + s.CertRenewalThresholdDays + "))))";

				case "LocationAwareness":
				{
					string ip = rd.Str("source_ip") ?? "";
					uint a = Ip(ip);
					bool inside = s.InsideRanges.Any(r => Ip(r.From) <= a && a <= Ip(r.To));
					log = "source_ip=" + ip + " -> " + (inside ? "IN" : "OUT");
					return ":location (" + (inside ? "IN" : "OUT") + ")";
				}

				case "CertEnrollmentRequest":
				{
					string regKey = Scrambler.Decode(rd.Str("regkey")), password = Scrambler.Decode(rd.Str("password")), user = null;
					lock (mLock)
					{
						if (regKey.Length <= MAX_REGKEY_LENGTH && s.RegistrationKeys.TryGetValue(regKey, out string owner) &&
							mUsedRegKeys.Add(regKey))
							user = owner;
					}
					if (user == null)
					{
						log = "regkey=" + regKey + " unknown or used -> error_code 1";
						return ":error_code (1)";
					}
					log = "regkey=" + regKey + " -> certificate for " + user;
					return ":error_code (0) :binary " + SNode.Q(ReversedHex(IssueClientPkcs12(user, password)));
				}

				case "CertRenewalRequest":
				{
					try
					{
						byte[] p12 = Convert.FromHexString(rd.Str("binary") ?? "");
						Array.Reverse(p12);
						string password = Scrambler.Decode(rd.Str("password"));
						using var old = LoadPfx(p12, password);
						if (!FromCa(old, true))
						{
							log = "CN=" + Cn(old) + " not from this CA -> error_code 2";
							return ":error_code (2)";
						}
						if (old.NotAfter > DateTime.Now.AddDays(s.CertRenewalThresholdDays))
						{
							log = "CN=" + Cn(old) + " not due for renewal -> error_code 3";
							return ":error_code (3)";
						}
						string user = Cn(old);
						log = "CN=" + user + " -> new certificate";
						return ":error_code (0) :binary " + SNode.Q(ReversedHex(IssueClientPkcs12(user, password)));
					}
					catch (CryptographicException e)
					{
						log = "bad PKCS#12 (" + e.Message + ") -> error_code 1";
						return ":error_code (1)";
					}
				}

				default:
					log = "-> not supported";
					return null;
			}
		}

		private string CheckPassword(string user, string password, ref string sessionId, out string log)
		{
			if (Settings.Users.TryGetValue(user, out string right) && right == password)
			{
				log = "user=" + user + " -> is_authenticated true";
				return LoggedIn(user, ref sessionId);
			}
			log = "user=" + user + " -> is_authenticated false";
			return Refused("Wrong user name or password");
		}

		private string LoggedIn(string user, ref string sessionId)
		{
			string key = NewId(16);
			sessionId = NewId(8);
			lock (mLock)
				mKeys[key] = new Key { User = user, Issued = DateTime.UtcNow };
			return ":authn_status (done) :is_authenticated (true) :session_id " + SNode.Q(sessionId) +
				" :active_key " + SNode.Q(Scrambler.Encode(key)) + " :active_key_timeout (" + Settings.ActiveKeyTimeout + ")";
		}

		private static string Refused(string message)
		{
			return ":authn_status (done) :is_authenticated (false) :error_message " + SNode.Q(Scrambler.Encode(message));
		}

		private static string Bool(bool b)
		{
			return b ? "true" : "false";
		}

		private static string ReversedHex(byte[] b)
		{
			Array.Reverse(b);
			return Convert.ToHexString(b);
		}

		private static string Ranges(List<GatewayRange> ranges)
		{
			return "(" + string.Concat(ranges.Select(r => " : ( :from " + SNode.Q(r.From) + " :to " + SNode.Q(r.To) + ")")) + ")";
		}

		private static uint Ip(string s)
		{
			if (IPAddress.TryParse(s ?? "", out IPAddress a) && a.AddressFamily == AddressFamily.InterNetwork)
				return BinaryPrimitives.ReadUInt32BigEndian(a.GetAddressBytes());
			return 0;
		}

		private static string IpText(uint a)
		{
			return (a >> 24) + "." + ((a >> 16) & 255) + "." + ((a >> 8) & 255) + "." + (a & 255);
		}

		// ---- SNX ----

		private async Task Snx(SslStream ssl, byte[] first, int have)
		{
			var header = new byte[8];
			Array.Copy(first, header, have);
			bool greeted = false;
			while (true)
			{
				if (await ReadFull(ssl, header, have, 8 - have) < 8 - have)
				{
					Log("SNX connection closed");
					return;
				}
				have = 0;
				uint length = BinaryPrimitives.ReadUInt32BigEndian(header), type = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(4));
				if (length > (1 << 20))
				{
					Log("SNX frame of " + length + " bytes -> close");
					return;
				}
				var payload = new byte[length];
				if (await ReadFull(ssl, payload, 0, (int)length) < length)
				{
					Log("SNX connection closed mid-frame");
					return;
				}
				if (type == 2)
				{
					byte[] reply = EchoReply(payload, out string what);
					Log("SNX " + what);
					if (reply != null)
						await Send(ssl, 2, reply);
					continue;
				}
				if (type != 1)
				{
					Log("SNX frame type " + type + " dropped");
					continue;
				}
				SNode set = SNode.Parse(Encoding.UTF8.GetString(payload));
				if (set.Name == "client_hello")
				{
					string answer = Hello(set, greeted);
					if (answer == null)
						return;
					greeted = true;
					await Send(ssl, 1, Encoding.UTF8.GetBytes(answer));
				}
				else if (set.Name == "keepalive")
				{
					string id = set.Str("id") ?? "0";
					Log("SNX keepalive " + id + " -> keepalive " + id);
					await Send(ssl, 1, Encoding.UTF8.GetBytes("(keepalive :id " + SNode.Q(id) + ")\n"));
				}
				else
				{
					Log("SNX " + set.Name);
				}
			}
		}

		private static async Task Send(SslStream ssl, uint type, byte[] payload)
		{
			var frame = new byte[8 + payload.Length];
			BinaryPrimitives.WriteUInt32BigEndian(frame, (uint)payload.Length);
			BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(4), type);
			payload.CopyTo(frame, 8);
			await ssl.WriteAsync(frame);
			await ssl.FlushAsync();
		}

		private string Hello(SNode hello, bool again)
		{
			GatewaySettings s = Settings;
			string cookie = hello.Str("cookie") ?? "", version = hello.Str("client_version") ?? "?", user = null;
			long left = 0;
			lock (mLock)
			{
				if (mKeys.TryGetValue(cookie, out Key key))
				{
					left = (long)(key.Issued.AddSeconds(s.ActiveKeyTimeout) - DateTime.UtcNow).TotalSeconds;
					user = key.User;
				}
			}
			if (user == null || left <= 0)
			{
				Log("SNX client_hello v" + version + " " + (user == null ? "unknown" : "expired") + " cookie -> close");
				return null;
			}
			SNode om = hello.Get("OM");
			string address = Lease(s, user, om?.Str("ipaddr"), om?.Str("keep_address") == "true");
			if (address == null)
			{
				Log("SNX client_hello v" + version + " user=" + user + " no free office mode address -> close");
				return null;
			}
			string name = again ? "hello_again" : "hello_reply";
			Log("SNX client_hello v" + version + " user=" + user + " -> " + name + " " + address);
			return "(" + name + "\n" +
					"  :version (1)\n" +
					"  :protocol_version (2)\n" +
					"  :OM ( :ipaddr " + SNode.Q(address) +
					" :dns_servers (" + string.Concat(s.DnsServers.Select(d => " : " + SNode.Q(d))) + ")" +
					" :dns_suffix " + SNode.Q(s.DnsSuffix) + ")\n" +
					"  :range " + Ranges(s.EncryptionDomain) + "\n" +
					"  :timeouts ( :authentication (" + left + ") :keepalive (20))\n" +
					")\n";
		}

		private string Lease(GatewaySettings s, string user, string wanted, bool keep)
		{
			string[] parts = s.OfficeModeNetwork.Split('/');
			int bits = parts.Length > 1 ? int.Parse(parts[1]) : 24;
			uint mask = bits <= 0 ? 0 : uint.MaxValue << (32 - bits);
			uint net = Ip(parts[0]) & mask, broadcast = net | ~mask, want = Ip(wanted);
			lock (mLock)
			{
				if (keep && (want & mask) == net && want != net && want != broadcast &&
					(!mLeases.TryGetValue(want, out string owner) || owner == user))
				{
					mLeases[want] = user;
					return IpText(want);
				}
				foreach (var kv in mLeases)
					if (kv.Value == user && (kv.Key & mask) == net)
						return IpText(kv.Key);
				for (uint a = net + 1; a < broadcast; a++)
				{
					if (!mLeases.ContainsKey(a))
					{
						mLeases[a] = user;
						return IpText(a);
					}
				}
			}
			return null;
		}

		/// <summary>The echo reply to an IPv4 ICMP echo request, or null for any other packet.</summary>
		private static byte[] EchoReply(byte[] p, out string what)
		{
			what = "IP packet of " + p.Length + " bytes dropped";
			if (p.Length < 20 || (p[0] >> 4) != 4)
				return null;
			int ihl = (p[0] & 15) * 4, total = BinaryPrimitives.ReadUInt16BigEndian(p.AsSpan(2));
			uint src = BinaryPrimitives.ReadUInt32BigEndian(p.AsSpan(12)), dst = BinaryPrimitives.ReadUInt32BigEndian(p.AsSpan(16));
			what = "IPv4 proto " + p[9] + " " + IpText(src) + " -> " + IpText(dst) + " dropped";
			if (ihl < 20 || total < ihl + 8 || total > p.Length || p[9] != 1 || p[ihl] != 8)
				return null;
			byte[] r = p.AsSpan(0, total).ToArray();
			BinaryPrimitives.WriteUInt32BigEndian(r.AsSpan(12), dst);
			BinaryPrimitives.WriteUInt32BigEndian(r.AsSpan(16), src);
			r[10] = r[11] = 0;
			BinaryPrimitives.WriteUInt16BigEndian(r.AsSpan(10), Checksum(r, 0, ihl));
			r[ihl] = 0;
			r[ihl + 2] = r[ihl + 3] = 0;
			BinaryPrimitives.WriteUInt16BigEndian(r.AsSpan(ihl + 2), Checksum(r, ihl, total - ihl));
			what = "ICMP echo " + IpText(src) + " -> " + IpText(dst) + " -> echo reply";
			return r;
		}

		private static ushort Checksum(byte[] b, int offset, int count)
		{
			uint sum = 0;
			for (int i = 0; i < count; i += 2)
				sum += (uint)(b[offset + i] << 8 | (i + 1 < count ? b[offset + i + 1] : 0));
			while (sum > 0xFFFF)
				sum = (sum & 0xFFFF) + (sum >> 16);
			return (ushort)~sum;
		}
	}
}
