// Stands in for the Windows API (Windows.Networking.Connectivity) on this machine: the internet
// connection profile from the interfaces of System.Net.NetworkInformation.
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace Windows.Networking.Connectivity
{
	public enum NetworkConnectivityLevel { None = 0, LocalAccess = 1, ConstrainedInternetAccess = 2, InternetAccess = 3 }

	public sealed class NetworkAdapter
	{
		public Guid NetworkAdapterId { get; internal set; }
	}

	public sealed class ConnectionProfile
	{
		private readonly NetworkInterface mInterface;

		internal ConnectionProfile(NetworkInterface ni)
		{
			mInterface = ni;
			// A stable id for the interface: the first 16 bytes of SHA-256 of its id.
			NetworkAdapter = new NetworkAdapter { NetworkAdapterId = new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(ni.Id)).AsSpan(0, 16)) };
		}

		public NetworkAdapter NetworkAdapter { get; }

		public NetworkConnectivityLevel GetNetworkConnectivityLevel()
		{
			return mInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback && mInterface.GetIPProperties().GatewayAddresses.Count > 0 ?
				NetworkConnectivityLevel.InternetAccess : NetworkConnectivityLevel.LocalAccess;
		}
	}

	public static class NetworkInformation
	{
		public static ConnectionProfile GetInternetConnectionProfile()
		{
			// Linux reports the loopback interface's state as Unknown; it is up all the same.
			var up = NetworkInterface.GetAllNetworkInterfaces().Where(ni => ni.OperationalStatus == OperationalStatus.Up ||
				(ni.NetworkInterfaceType == NetworkInterfaceType.Loopback && ni.OperationalStatus == OperationalStatus.Unknown)).ToList();
			var ni = up.FirstOrDefault(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback) ?? up.FirstOrDefault();
			return ni == null ? null : new ConnectionProfile(ni);
		}
	}
}
