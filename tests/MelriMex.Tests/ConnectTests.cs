/*
 * Runs the VPN plug-in end to end against a test gateway. Each test builds a Platform, adjusts the
 * gateway's settings, and connects with a string whose lines answer the console prompts in order.
 * It then checks what the plug-in gave the channel (started flag, address, routes, namespaces,
 * error message) and what was stored under CccSession keys. Without a fingerprint in the profile,
 * the first answer is the y that approves the server's fingerprint, as the n case shows by ending
 * in FP_DISAPPROVED.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Gateway;
using Windows.Networking.Vpn;
using Xunit;

namespace MelriMex.Tests
{
	public class ConnectTests
	{
		/// <summary>
		/// User name and password, one line each, in the order the credential prompts read them.
		/// </summary>
		private const string ALICE = "alice\nwonderland\n";

		/// <summary>
		/// Routes as address/prefix joined by spaces in assignment order, so a test compares the
		/// whole route list in one string.
		/// </summary>
		private static string routes(VpnChannel channel)
		{
			return string.Join(" ", channel.AssignedRoutes.Ipv4InclusionRoutes.Select(r => r.Address.CanonicalName + "/" + r.PrefixSize));
		}

		/// <summary>
		/// Expected errors come from the same loader the plug-in uses, so the assertions follow the
		/// resource text rather than fixed wording.
		/// </summary>
		private static string message(string key)
		{
			return CccSession.loader.GetString(key);
		}

		[Fact]
		public void ConnectsByUserNameAndPassword()
		{
			using (var p = new Platform())
			{
				// The gateway's own address (127.0.0.1) is left out; ranges at 0.0.0.0 and 128.0.0.0 give no /0 route.
				p.Gateway.Settings.EncryptionDomain = new[] { "0.0.0.0-9.255.255.255", "127.0.0.0-127.0.0.3", "128.0.0.0-255.255.255.255" }
					.Select(r => new GatewayRange { From = r.Split('-')[0], To = r.Split('-')[1] }).ToList();
				var c = p.connect("y\n" + ALICE);

				Assert.True(c.IsStarted, c.ErrorMessage);
				Assert.StartsWith("192.0.2.", c.AssignedIPv4.Single().CanonicalName);
				Assert.Equal("0.0.0.0/5 8.0.0.0/7 127.0.0.0/32 127.0.0.2/31 128.0.0.0/1", routes(c));
				var ns = c.AssignedNamespaces.NamespaceList.Single();
				Assert.Equal(".corp.example", ns.Namespace);
				Assert.Equal(p.Gateway.Settings.DnsServers, ns.DnsServers.Select(h => h.CanonicalName));
				Assert.Equal("alice", p.load(CccSession.USER));
			}
		}

		[Fact]
		public void AsksAgainAfterAWrongPassword()
		{
			using (var p = new Platform())
			{
				// The first password fails, and the retry reads the user name and password again
				// from the next lines.
				Assert.True(p.connect("y\nalice\nwrong\n" + ALICE).IsStarted);
			}
		}

		[Fact]
		public void LogsInWithPinPadAndKeyFob()
		{
			using (var p = new Platform())
			{
				Assert.True(p.connect("y\nbob\nbuilder\n", "auth=\"i\"").IsStarted);
			}
			// Here bob is the user name, build the password and er the additional PIN, which
			// together give builder.
			using (var p = new Platform())
			{
				// The key fob's PIN is added to the password.
				Assert.True(p.connect("y\nbob\nbuild\ner\n", "auth=\"k\"").IsStarted);
			}
		}

		[Fact]
		public void LogsInByChallengeResponse()
		{
			using (var p = new Platform())
			{
				Assert.True(p.connect("y\nalice\nwonderland\n", "auth=\"r\"").IsStarted);
			}
		}

		[Fact]
		public void ChoosesTheMethodFromTheListWithoutAuthInTheProfile()
		{
			using (var p = new Platform())
			{
				// With no auth attribute the method list comes first, and 1 picks its first entry.
				// The fingerprint and ALICE follow, and the choice is stored under AUTH as p.
				Assert.True(p.connect("1\ny\n" + ALICE, "").IsStarted);
				Assert.Equal("p", p.load(CccSession.AUTH));
			}
		}

		[Fact]
		public void EnrolsLogsInAndRenewsACertificate()
		{
			using (var p = new Platform())
			{
				p.Gateway.Settings.ClientCertValidDays = 30;
				// ALICE-0001 is typed at the key prompt, the key that the last block gives in the
				// profile as regkey instead.
				var c = p.connect("y\nALICE-0001\n", "auth=\"u\"");
				Assert.True(c.IsStarted, c.ErrorMessage);
				Assert.StartsWith("alice (", p.load(CccSession.USER));
				Platform.run(c, VpnEventKind.Disconnect);

				// 30 days left, inside the 60-day threshold: the box is ticked, then the notice read.
				c = p.connect("y\ny\n", "auth=\"u\"");
				Assert.True(c.IsStarted, c.ErrorMessage);
				string folder = Windows.Storage.ApplicationData.Current.LocalFolder.Path;
				Assert.Equal(2, Directory.GetFiles(Path.Combine(folder, "Certificates")).Length);
				Platform.run(c, VpnEventKind.Disconnect);

				// The gateway refuses a renewal before its own threshold: no notice, the certificate is kept.
				p.Gateway.Settings.CertRenewalThresholdDays = 10;
				c = p.connect("y\n", "auth=\"u\"");
				Assert.True(c.IsStarted, c.ErrorMessage);
				Assert.Equal(2, Directory.GetFiles(Path.Combine(folder, "Certificates")).Length);

				// Another gateway under the same name erases the site, its PKCS#12 file included.
				Assert.True(File.Exists(Path.Combine(folder, p.Site + ".p12")));
				// Building a session for another gateway host under the same site name is enough
				// to erase the site.
				new CccSession(null, "another-gateway", "<vpn auth=\"u\" name=\"" + p.Site + "\"/>");
				Assert.False(File.Exists(Path.Combine(folder, p.Site + ".p12")));
			}
			using (var p = new Platform())
			{
				// With regkey in the profile no key is typed, so only the fingerprint's y is
				// answered.
				Assert.True(p.connect("y\n", "auth=\"u\" regkey=\"BOB-0001\"").IsStarted);
				Assert.StartsWith("bob (", p.load(CccSession.USER));
			}
		}

		[Fact]
		public void LogsInWithThePkcs12OfTheProfile()
		{
			using (var p = new Platform())
			{
				string p12 = Convert.ToBase64String(p.Gateway.IssueClientPkcs12("alice", "secret"));
				// The password, the fingerprint, then the certificate picked from the list.
				var c = p.connect("secret\ny\n1\n", "auth=\"u\" p12file=\"" + p12 + "\"");
				// The PKCS#12 issued by the gateway goes into the profile as base64.
				Assert.True(c.IsStarted, c.ErrorMessage);
				Assert.StartsWith("alice (", p.load(CccSession.USER));
			}
		}

		[Fact]
		public void OpensTheTunnelWithAPortalCookie()
		{
			using (var p = new Platform())
			{
				// The fixed user name and alice's portal cookie are typed as user name and
				// password.
				var c = p.connect("y\n__CP_SNX_USER__\n" + p.Gateway.PortalCookies["alice"] + "\n", "auth=\"s\"");
				Assert.True(c.IsStarted, c.ErrorMessage);
				Assert.Equal("198.51.100.0/24 203.0.113.0/25", routes(c));
			}
		}

		[Fact]
		public void ChecksTheServerCertificate()
		{
			string fingerprint;
			using (var p = new Platform())
			{
				// The expected value is the English-word form of the SHA-1 of the gateway's CA
				// certificate. With it in the profile, no fingerprint y is typed.
				fingerprint = HashToEnglish.encode(SHA1.HashData(p.Gateway.CaCertificate.RawData));
				Assert.True(p.connect(ALICE, "auth=\"p\" cn=\"localhost\" fingerprint=\"" + fingerprint + "\"").IsStarted);
			}
			using (var p = new Platform())
			{
				Assert.Equal(message("SERVER_CERT_MISMATCH"), p.connect(ALICE, "auth=\"p\" cn=\"localhost\" fingerprint=\"A B C\"").ErrorMessage);
			}
			using (var p = new Platform())
			{
				Assert.Equal(message("FP_DISAPPROVED"), p.connect("n\n").ErrorMessage);
			}
			using (var p = new Platform())
			{
				// After p's gateway is accepted once, a channel with p's site name but the other
				// gateway's port meets a different certificate and stops with BAD_SERVER_CERT.
				Platform.run(p.connect("y\n" + ALICE), VpnEventKind.Disconnect);
				using (var other = new Platform("another-gateway"))
				{
					p.use();
					var c = new VpnChannel(0, "localhost", string.Format("<vpn port=\"{0}\" name=\"{1}\" auth=\"p\"/>", other.Gateway.Port, p.Site));
					Platform.run(c, VpnEventKind.Connect, ALICE);
					Assert.Equal(message("BAD_SERVER_CERT"), c.ErrorMessage);
				}
			}
		}

		[Fact]
		public void StopsInsideTheCorporateNetwork()
		{
			using (var p = new Platform())
			{
				p.Gateway.Settings.LocationAwareness = true;
				var c = p.connect("y\n" + ALICE);
				Assert.False(c.IsStarted);
				Assert.Equal(message("LOCATION_AWARENESS_INSIDE"), c.ErrorMessage);
				// No active key is stored when location awareness stops the connection.
				Assert.Null(p.load(CccSession.ACTIVEKEY));
			}
		}

		[Fact]
		public void RoutesAllTraffic()
		{
			using (var p = new Platform())
			{
				p.Gateway.Settings.RouteAllTraffic = true;
				Assert.Equal("0.0.0.0/1 128.0.0.0/1", routes(p.connect("y\n" + ALICE)));
			}
		}

		[Fact]
		public void ReconnectsWithoutANewLoginWhileTheSessionLives()
		{
			using (var p = new Platform())
			{
				var c = p.connect("y\n" + ALICE);
				string key = p.load(CccSession.ACTIVEKEY);
				// A second Connect on the same channel, with no answers given, starts again and
				// keeps the same active key.
				var e = Platform.run(c, VpnEventKind.Connect);
				Assert.Null(e.Error);
				Assert.True(c.IsStarted);
				Assert.Equal(key, p.load(CccSession.ACTIVEKEY));
			}
		}

		[Fact]
		public void GivesTheMessageOfEachConnectError()
		{
			using (var p = new Platform())
			{
				// Binding port 0 and stopping at once gives a port that nothing listens on, so the
				// connection is refused.
				var closed = new TcpListener(IPAddress.Loopback, 0);
				closed.Start();
				int port = ((IPEndPoint)closed.LocalEndpoint).Port;
				closed.Stop();
				var c = new VpnChannel(0, "localhost", "<vpn auth=\"p\" port=\"" + port + "\"/>");
				Platform.run(c, VpnEventKind.Connect);
				Assert.Equal(message("HOTSPOT_ERROR"), c.ErrorMessage);

				var silent = new TcpListener(IPAddress.Loopback, 0);
				silent.Start();
				// The listener accepts connections but never replies, so the one-second timeout
				// runs out.
				c = new VpnChannel(0, "localhost", "<vpn auth=\"p\" timeout=\"1\" port=\"" + ((IPEndPoint)silent.LocalEndpoint).Port + "\"/>");
				Platform.run(c, VpnEventKind.Connect);
				silent.Stop();
				Assert.Equal(message("SERVER_NOT_RESPONDING"), c.ErrorMessage);

				// Names under .invalid never resolve, so resolving fails before any connection.
				c = p.channel(server: "no-such-host.invalid");
				Platform.run(c, VpnEventKind.Connect);
				Assert.Equal(message("RESOLVE_ERROR"), c.ErrorMessage);
			}
		}
	}
}
