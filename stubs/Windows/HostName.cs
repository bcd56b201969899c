// Stands in for the Windows API (Windows.Networking.HostName) on this machine.
using System.Net;
using System.Net.Sockets;

namespace Windows.Networking
{
	public enum HostNameType
	{
		DomainName,
		Ipv4,
		Ipv6,
		Bluetooth
	}

	public sealed class HostName
	{
		public HostName(string hostName)
		{
			DisplayName = hostName;
			CanonicalName = hostName.ToLowerInvariant();
			Type = HostNameType.DomainName;
			IPAddress address;
			if (IPAddress.TryParse(hostName, out address))
			{
				CanonicalName = address.ToString();
				Type = address.AddressFamily == AddressFamily.InterNetworkV6 ? HostNameType.Ipv6 : HostNameType.Ipv4;
			}
		}

		public string CanonicalName { get; }
		public string DisplayName { get; }
		public HostNameType Type { get; }
	}
}
