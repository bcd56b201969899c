// Stands in for the Windows API (Windows.Networking.Sockets) on this machine: a stream socket over
// TcpClient and SslStream, checking the server's certificate as Windows does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Security.Cryptography.Certificates;
using Windows.Storage.Streams;

namespace Windows.Networking.Sockets
{
	public enum SocketProtectionLevel { PlainSocket = 0, Ssl = 1 }
	public enum SocketSslErrorSeverity { None = 0, Ignorable = 1, Fatal = 2 }

	public sealed class StreamSocketControl
	{
		public IList<ChainValidationResult> IgnorableServerCertificateErrors { get; } = new List<ChainValidationResult>();
	}

	public sealed class StreamSocketInformation
	{
		public HostName LocalAddress { get; internal set; }
		public HostName RemoteAddress { get; internal set; }
		public string LocalPort { get; internal set; }
		public Certificate ServerCertificate { get; internal set; }
		public IReadOnlyList<Certificate> ServerIntermediateCertificates { get; internal set; } = new List<Certificate>();
		public SocketSslErrorSeverity ServerCertificateErrorSeverity { get; internal set; }
	}

	public sealed class StreamSocket : IDisposable
	{
		private TcpClient mTcp;
		private NetStream mStream;

		public StreamSocketControl Control { get; } = new StreamSocketControl();
		public StreamSocketInformation Information { get; private set; } = new StreamSocketInformation();
		public IInputStream InputStream { get { return mStream; } }
		public IOutputStream OutputStream { get { return mStream; } }

		public IAsyncAction ConnectAsync(HostName remoteHostName, string remoteServiceName, SocketProtectionLevel protectionLevel)
		{
			return Async.action(connect(remoteHostName, remoteServiceName, protectionLevel));
		}

		private async Task connect(HostName host, string service, SocketProtectionLevel level)
		{
			Dispose();
			var info = Information = new StreamSocketInformation();
			var check = new ServerCheck(Control.IgnorableServerCertificateErrors);
			try
			{
				mTcp = await ServerCheck.open(host.CanonicalName, int.Parse(service));
				Stream stream = mTcp.GetStream();
				if (level == SocketProtectionLevel.Ssl)
				{
					var ssl = new SslStream(stream, false);
					stream = ssl;
					await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host.CanonicalName, RemoteCertificateValidationCallback = check.check });
				}
				mStream = new NetStream(stream);
				var local = (IPEndPoint)mTcp.Client.LocalEndPoint;
				info.LocalAddress = new HostName(ServerCheck.plain(local.Address).ToString());
				info.LocalPort = local.Port.ToString();
				info.RemoteAddress = new HostName(ServerCheck.plain(((IPEndPoint)mTcp.Client.RemoteEndPoint).Address).ToString());
			}
			catch (Exception e)
			{
				mStream?.Dispose();
				mTcp?.Dispose();
				throw check.error(e);
			}
			finally
			{
				info.ServerCertificate = check.mCert;
				info.ServerIntermediateCertificates = check.mIntermediates;
				info.ServerCertificateErrorSeverity = check.mSeverity;
			}
		}

		public void Dispose()
		{
			mStream?.Dispose();
			mTcp?.Dispose();
			mStream = null;
			mTcp = null;
		}
	}

	/// <summary>One TLS handshake's check of the server's certificate, ignoring the errors listed; keeps what it saw.</summary>
	internal sealed class ServerCheck
	{
		private readonly IList<ChainValidationResult> mIgnorable;
		internal Certificate mCert;
		internal List<Certificate> mIntermediates = new List<Certificate>();
		internal SocketSslErrorSeverity mSeverity;
		private int mHResult;

		internal ServerCheck(IList<ChainValidationResult> ignorable)
		{
			mIgnorable = ignorable;
		}

		internal bool check(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
		{
			// Copies, as SslStream may dispose its own; ExtraStore holds what the server sent (the chain what was built).
			mCert = cert == null ? null : new Certificate(X509CertificateLoader.LoadCertificate(cert.GetRawCertData()));
			var sent = chain == null ? new X509Certificate2[0] : chain.ChainPolicy.ExtraStore.Count > 0 ? chain.ChainPolicy.ExtraStore.ToArray() : chain.ChainElements.Select(e => e.Certificate).Skip(1).ToArray();
			mIntermediates = sent.Where(c => cert == null || !c.RawData.SequenceEqual(cert.GetRawCertData())).Select(c => new Certificate(X509CertificateLoader.LoadCertificate(c.RawData))).ToList();
			var found = new List<ChainValidationResult>();
			if ((errors & SslPolicyErrors.RemoteCertificateNotAvailable) != 0) found.Add(ChainValidationResult.OtherErrors);
			// Every chain error, expiry included, is reported here as Untrusted alone, so listing
			// Untrusted as ignorable also lets an expired or incomplete chain through. Windows
			// reports Expired, IncompleteChain and other results separately, and each must be
			// listed to be ignored.
			if ((errors & SslPolicyErrors.RemoteCertificateChainErrors) != 0) found.Add(ChainValidationResult.Untrusted);
			if ((errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0) found.Add(ChainValidationResult.InvalidName);
			mSeverity = found.Count == 0 ? SocketSslErrorSeverity.None : found.Contains(ChainValidationResult.OtherErrors) ? SocketSslErrorSeverity.Fatal : SocketSslErrorSeverity.Ignorable;
			var failed = found.Where(r => !mIgnorable.Contains(r)).ToList();
			// CERT_E_UNTRUSTEDROOT, CERT_E_CN_NO_MATCH, SEC_E_NO_CREDENTIALS
			mHResult = failed.Count == 0 ? 0 : unchecked((int)(failed[0] == ChainValidationResult.Untrusted ? 0x800B0109 : failed[0] == ChainValidationResult.InvalidName ? 0x800B010F : 0x8009030E));
			return failed.Count == 0;
		}

		/// <summary>The exception as Windows gives it: an HRESULT for a socket error or a refused certificate.</summary>
		internal Exception error(Exception e)
		{
			for (var x = e; x != null; x = x.InnerException)
			{
				var s = x as SocketException;
				if (s != null && s.SocketErrorCode > 0)
				{
					// DNS failures (also "try again", "no data") are all host not found.
					int code = s.SocketErrorCode >= SocketError.HostNotFound && s.SocketErrorCode <= SocketError.NoData ? (int)SocketError.HostNotFound : (int)s.SocketErrorCode;
					return new COMException(s.Message, unchecked((int)0x80070000) | code);
				}
				if (x is AuthenticationException && mHResult != 0)
				{
					return new COMException(x.Message, mHResult);
				}
			}
			return e;
		}

		/// <summary>A TCP connection to the first of the host's addresses that takes it.</summary>
		internal static async Task<TcpClient> open(string host, int port)
		{
			Exception last = null;
			foreach (var address in await Dns.GetHostAddressesAsync(host))
			{
				var tcp = new TcpClient(address.AddressFamily);
				try
				{
					await tcp.ConnectAsync(address, port);
					return tcp;
				}
				catch (SocketException e)
				{
					tcp.Dispose();
					last = e;
				}
			}
			throw last ?? new SocketException((int)SocketError.HostNotFound);
		}

		internal static IPAddress plain(IPAddress address)
		{
			return address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
		}
	}
}
