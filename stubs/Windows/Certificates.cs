// Stands in for the Windows API (Windows.Security.Cryptography.Certificates) on this machine:
// certificates over X509Certificate2, and the app's own store as files in its local data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;
using System.Runtime.InteropServices.WindowsRuntime;

namespace Windows.Security.Cryptography.Certificates
{
	// Values as Windows numbers them.
	public enum ChainValidationResult { Untrusted = 1, InvalidName = 7, OtherErrors = 13 }
	public enum ExportOption { NotExportable = 0 }
	public enum KeyProtectionLevel { NoConsent = 0, ConsentWithPassword = 2 }
	[Flags] public enum InstallOptions { DeleteExpired = 1 }

	public sealed class Certificate
	{
		internal readonly X509Certificate2 mCert;
		private readonly string mFriendlyName;

		public Certificate(IBuffer der) : this(X509CertificateLoader.LoadCertificate(der.ToArray()), "")
		{
		}

		internal Certificate(X509Certificate2 cert, string friendlyName = "")
		{
			mCert = cert;
			mFriendlyName = friendlyName;
		}

		public string Subject { get { return mCert.GetNameInfo(X509NameType.SimpleName, false); } }
		public string Issuer { get { return mCert.GetNameInfo(X509NameType.SimpleName, true); } }
		public byte[] SerialNumber { get { return mCert.GetSerialNumber(); } }
		public DateTimeOffset ValidTo { get { return new DateTimeOffset(mCert.NotAfter); } }
		public string FriendlyName { get { return mFriendlyName; } }

		public IList<string> EnhancedKeyUsages
		{
			get
			{
				var eku = mCert.Extensions.OfType<X509EnhancedKeyUsageExtension>().FirstOrDefault();
				return eku == null ? new List<string>() : eku.EnhancedKeyUsages.Cast<Oid>().Select(o => o.Value).ToList();
			}
		}

		public IBuffer GetCertificateBlob()
		{
			return new Windows.Storage.Streams.Buffer(mCert.RawData);
		}

		public byte[] GetHashValue()
		{
			return mCert.GetCertHash();
		}

		/// <summary>The certificate with its private key, from the store if this one has none (null if not there).</summary>
		internal X509Certificate2 withKey()
		{
			if (mCert.HasPrivateKey)
			{
				return mCert;
			}
			var found = CertificateStores.entries().FirstOrDefault(c => c.mCert.Thumbprint == mCert.Thumbprint);
			return found == null ? null : found.mCert;
		}
	}

	public sealed class CertificateQuery
	{
		public string FriendlyName { get; set; }
	}

	public static class CertificateStores
	{
		// Each entry is a file <SHA-1>.cert: the friendly name (base64), a newline, the PFX (base64) under mPassword.
		internal const string mPassword = "app-store";

		internal static string folder()
		{
			return Directory.CreateDirectory(System.IO.Path.Combine(ApplicationData.Current.LocalFolder.Path, "Certificates")).FullName;
		}

		internal static X509Certificate2 load(string pfx, string password)
		{
			return X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(pfx), password, X509KeyStorageFlags.Exportable);
		}

		// Newest first, so that a lookup by a friendly name made twice in one second finds the latest import.
		internal static List<Certificate> entries()
		{
			var list = new List<Certificate>();
			foreach (var path in Directory.GetFiles(folder(), "*.cert").OrderByDescending(p => File.GetCreationTimeUtc(p)).ThenBy(p => p))
			{
				var lines = File.ReadAllLines(path);
				var name = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(lines[0]));
				list.Add(new Certificate(load(lines[1], mPassword), name));
			}
			return list;
		}

		public static IAsyncOperation<IReadOnlyList<Certificate>> FindAllAsync(CertificateQuery query)
		{
			return Async.op(Task.Run<IReadOnlyList<Certificate>>(() =>
				entries().Where(c => query == null || query.FriendlyName == null || c.FriendlyName == query.FriendlyName).ToList()));
		}
	}

	public static class CertificateEnrollmentManager
	{
		/// <summary>
		/// The exportable and keyProtectionLevel arguments are ignored here: every key is stored
		/// exportable under the fixed store password, and no prompt is shown. Windows differs:
		/// NotExportable keeps the private key from being exported, and ConsentWithPassword asks
		/// the user for a password.
		/// </summary>
		public static IAsyncAction ImportPfxDataAsync(string pfxData, string password, ExportOption exportable,
			KeyProtectionLevel keyProtectionLevel, InstallOptions installOption, string friendlyName)
		{
			return Async.action(Task.Run(() =>
			{
				// A wrong password throws here (CryptographicException).
				var all = X509CertificateLoader.LoadPkcs12Collection(Convert.FromBase64String(pfxData), password, X509KeyStorageFlags.Exportable);
				var dir = CertificateStores.folder();
				if ((installOption & InstallOptions.DeleteExpired) != 0)
				{
					foreach (var path in Directory.GetFiles(dir, "*.cert"))
					{
						if (CertificateStores.load(File.ReadAllLines(path)[1], CertificateStores.mPassword).NotAfter < DateTime.Now)
						{
							File.Delete(path);
						}
					}
				}
				foreach (var cert in all.Where(c => c.HasPrivateKey))
				{
					var pfx = Convert.ToBase64String(cert.Export(X509ContentType.Pkcs12, CertificateStores.mPassword));
					var name = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(friendlyName ?? ""));
					File.WriteAllText(System.IO.Path.Combine(dir, cert.Thumbprint + ".cert"), name + "\n" + pfx + "\n");
				}
			}));
		}
	}
}
