// Stands in for the Windows API (Windows.Web.Http and Windows.Web.Http.Filters) on this machine:
// an HTTP client over System.Net.Http, checking the server and presenting a client certificate.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Security;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Networking.Sockets;
using Windows.Security.Cryptography.Certificates;
using Windows.Web.Http.Filters;

namespace Windows.Web.Http.Filters
{
	public sealed class HttpBaseProtocolFilter
	{
		public IList<ChainValidationResult> IgnorableServerCertificateErrors { get; } = new List<ChainValidationResult>();
		public Certificate ClientCertificate { get; set; }
		/// <summary>
		/// Nothing reads AllowUI here, so no prompt is ever shown. In Windows, true lets the filter
		/// prompt the user for credentials.
		/// </summary>
		public bool AllowUI { get; set; }
	}
}

namespace Windows.Web.Http
{
	public struct HttpProgress
	{
	}

	public interface IHttpContent
	{
		IAsyncOperationWithProgress<string, ulong> ReadAsStringAsync();
	}

	public sealed class HttpStringContent : IHttpContent
	{
		private readonly string mText;

		public HttpStringContent(string content)
		{
			mText = content;
		}

		public IAsyncOperationWithProgress<string, ulong> ReadAsStringAsync()
		{
			return Async.op<string, ulong>(Task.FromResult(mText));
		}
	}

	/// <summary>A response's body, read from .NET's.</summary>
	internal sealed class NetContent : IHttpContent
	{
		private readonly HttpContent mContent;

		internal NetContent(HttpContent content)
		{
			mContent = content;
		}

		public IAsyncOperationWithProgress<string, ulong> ReadAsStringAsync()
		{
			return Async.op<string, ulong>(mContent.ReadAsStringAsync());
		}
	}

	public sealed class HttpTransportInformation
	{
		public Certificate ServerCertificate { get; internal set; }
	}

	public sealed class HttpRequestMessage
	{
		public HttpTransportInformation TransportInformation { get; } = new HttpTransportInformation();
	}

	public sealed class HttpResponseMessage
	{
		public HttpRequestMessage RequestMessage { get; } = new HttpRequestMessage();
		public IHttpContent Content { get; internal set; }
	}

	public sealed class HttpClient
	{
		private readonly HttpBaseProtocolFilter mFilter;
		private readonly System.Net.Http.HttpClient mClient;
		private ServerCheck mCheck = new ServerCheck(null);	// the last new connection's

		public HttpClient(HttpBaseProtocolFilter filter)
		{
			mFilter = filter;
			var handler = new SocketsHttpHandler();
			handler.SslOptions.LocalCertificateSelectionCallback = (sender, host, local, remote, issuers) => mFilter.ClientCertificate?.withKey();
			handler.SslOptions.RemoteCertificateValidationCallback = (sender, cert, chain, errors) =>
			{
				mCheck = new ServerCheck(mFilter.IgnorableServerCertificateErrors);
				return mCheck.check(sender, cert, chain, errors);
			};
			mClient = new System.Net.Http.HttpClient(handler);
		}

		public IAsyncOperationWithProgress<HttpResponseMessage, HttpProgress> PostAsync(Uri uri, IHttpContent content)
		{
			return Async.op<HttpResponseMessage, HttpProgress>(post(uri, content));
		}

		private async Task<HttpResponseMessage> post(Uri uri, IHttpContent content)
		{
			try
			{
				var body = new StringContent(await content.ReadAsStringAsync().Task);
				var response = new HttpResponseMessage { Content = new NetContent((await mClient.PostAsync(uri, body)).Content) };
				// The certificate given is the one from this client's most recent handshake, which
				// may belong to a different connection if the request reused one or raced another.
				// Windows gives the certificate of the request's own connection.
				response.RequestMessage.TransportInformation.ServerCertificate = mCheck.mCert;
				return response;
			}
			catch (HttpRequestException e)
			{
				throw mCheck.error(e);
			}
		}
	}
}
