// Stands in for the Windows API (Windows.ApplicationModel, its Resources, Core and Background, and
// Windows.Security.ExchangeActiveSyncProvisioning) on this machine.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.Linq;

namespace Windows.ApplicationModel
{
	public struct PackageVersion
	{
		public ushort Major;
		public ushort Minor;
		public ushort Build;
		public ushort Revision;
	}

	public sealed class PackageId
	{
		// The entry assembly's version; unknown parts (-1, or no version at all) are 0.
		internal PackageId(Version v) => Version = new PackageVersion { Major = part(v?.Major), Minor = part(v?.Minor), Build = part(v?.Build), Revision = part(v?.Revision) };
		private static ushort part(int? value) => (ushort)Math.Max(0, value ?? 0);
		public PackageVersion Version { get; }
	}

	public sealed class Package
	{
		private Package() { }
		public static Package Current { get; } = new Package();
		public PackageId Id { get; } = new PackageId(Assembly.GetEntryAssembly()?.GetName().Version);
	}
}

namespace Windows.ApplicationModel.Resources
{
	// Reads the strings of <name>.resw beside the program when one is first asked for (and throws
	// then if the file is missing).
	public sealed class ResourceLoader(string name)
	{
		private readonly Lazy<Dictionary<string, string>> mStrings = new Lazy<Dictionary<string, string>>(() =>
			XDocument.Load(Path.Combine(AppContext.BaseDirectory, name + ".resw"), LoadOptions.PreserveWhitespace).Root.Elements("data")
				.ToDictionary(d => (string)d.Attribute("name"), d => (string)d.Element("value") ?? ""), LazyThreadSafetyMode.PublicationOnly);

		// "" for a missing key.
		public string GetString(string resource) => mStrings.Value.TryGetValue(resource, out var value) ? value : "";
	}
}

namespace Windows.ApplicationModel.Core
{
	public static class CoreApplication
	{
		// Process-wide.
		public static IDictionary<string, object> Properties { get; } = new ConcurrentDictionary<string, object>();
	}
}

namespace Windows.ApplicationModel.Background
{
	public interface IBackgroundTask
	{
		void Run(IBackgroundTaskInstance taskInstance);
	}

	public interface IBackgroundTaskInstance
	{
		object TriggerDetails { get; }
		BackgroundTaskDeferral GetDeferral();
	}

	// Tasks run synchronously here, so completing a deferral has nothing to release.
	public sealed class BackgroundTaskDeferral
	{
		internal BackgroundTaskDeferral() { }
		public void Complete() { }
	}

	// Host side: the instance a host gives a task, with the VpnEvent as its trigger details.
	public sealed class BackgroundTaskInstance(object triggerDetails) : IBackgroundTaskInstance
	{
		public object TriggerDetails { get; } = triggerDetails;
		public BackgroundTaskDeferral GetDeferral() => new BackgroundTaskDeferral();
	}
}

namespace Windows.Security.ExchangeActiveSyncProvisioning
{
	public sealed class EasClientDeviceInformation
	{
		public string OperatingSystem { get; } = RuntimeInformation.OSDescription;
		public string FriendlyName { get; } = Environment.MachineName;
		public string SystemProductName { get; } = dmi("product_name");
		public string SystemSku { get; } = dmi("product_sku");

		// A value the firmware gives in /sys/class/dmi/id, else "Unknown".
		private static string dmi(string name)
		{
			try
			{
				string value = File.ReadAllText(Path.Combine("/sys/class/dmi/id", name)).Trim();
				return value.Length > 0 ? value : "Unknown";
			}
			catch (Exception)
			{
				return "Unknown";
			}
		}
	}
}
