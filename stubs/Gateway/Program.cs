// Stand-in for the VPN gateway, for running and testing the plug-in on this machine.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Gateway
{
	internal static class Program
	{
		private static int Main(string[] args)
		{
			if (args.Length < 1)
			{
				Console.Error.WriteLine("usage: Gateway <settings.json>");
				return 2;
			}
			using var server = GatewayServer.Start(args[0]);
			Console.WriteLine("gateway stand-in listening on 127.0.0.1:" + server.Port + " (TLS), CN=" +
				server.ServerCertificate.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false));
			foreach (var kv in server.PortalCookies)
				Console.WriteLine("portal cookie for " + kv.Key + ": " + kv.Value);
			Console.WriteLine("Ctrl+C to stop");

			using var done = new ManualResetEventSlim();
			Action<PosixSignalContext> stop = ctx => { ctx.Cancel = true; done.Set(); };
			using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, stop);
			using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, stop);
			done.Wait();
			Console.WriteLine("stopping");
			return 0;
		}
	}
}
