// Stand-in for the VPN gateway, for running and testing the plug-in on this machine.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Gateway
{
	public sealed class GatewayRange
	{
		public string From { get; set; }
		public string To { get; set; }
	}

	/// <summary>The gateway's settings file (gateway.json), read at start; a test may change them in memory while it runs.</summary>
	public sealed class GatewaySettings
	{
		public int Port { get; set; } = 4433;
		public Dictionary<string, string> Users { get; set; } = new Dictionary<string, string>();
		public Dictionary<string, string> RegistrationKeys { get; set; } = new Dictionary<string, string>();
		public string OfficeModeNetwork { get; set; } = "192.0.2.0/24";
		public List<string> DnsServers { get; set; } = new List<string>();
		public string DnsSuffix { get; set; } = "";
		public List<GatewayRange> EncryptionDomain { get; set; } = new List<GatewayRange>();
		public bool RouteAllTraffic { get; set; }
		public bool LocationAwareness { get; set; }
		public List<GatewayRange> InsideRanges { get; set; } = new List<GatewayRange>();
		public int ActiveKeyTimeout { get; set; } = 43200;
		public int CertRenewalThresholdDays { get; set; } = 60;
		public int ClientCertValidDays { get; set; } = 365;

		public static GatewaySettings Load(string path)
		{
			var options = new JsonSerializerOptions
			{
				PropertyNameCaseInsensitive = true,
				ReadCommentHandling = JsonCommentHandling.Skip,
				AllowTrailingCommas = true
			};
			return JsonSerializer.Deserialize<GatewaySettings>(File.ReadAllText(path), options);
		}
	}
}
