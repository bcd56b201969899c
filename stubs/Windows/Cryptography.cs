// Stands in for the Windows API (Windows.Security.Cryptography and its DataProtection) on this
// machine: random bytes from RandomNumberGenerator, protection by ASP.NET Core data protection.
using System;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.DataProtection;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;
using Buffer = Windows.Storage.Streams.Buffer;

namespace Windows.Security.Cryptography
{
	public static class CryptographicBuffer
	{
		public static string EncodeToBase64String(IBuffer buffer) => Convert.ToBase64String(buffer.ToArray());
		public static IBuffer DecodeFromBase64String(string value) => new Buffer(Convert.FromBase64String(value));
		public static IBuffer GenerateRandom(uint length) => new Buffer(RandomNumberGenerator.GetBytes((int)length));
		public static IBuffer CreateFromByteArray(byte[] value) => new Buffer((byte[])value.Clone());
	}
}

namespace Windows.Security.Cryptography.DataProtection
{
	// A blob is a 2-byte big-endian length, the UTF-8 descriptor, then the bytes protected with the
	// descriptor as purpose; the key ring is in DataProtection-Keys under the local folder.
	public sealed class DataProtectionProvider
	{
		private readonly string mDescriptor;

		public DataProtectionProvider() { }

		public DataProtectionProvider(string protectionDescriptor)
		{
			mDescriptor = protectionDescriptor;
		}

		public IAsyncOperation<IBuffer> ProtectAsync(IBuffer data)
		{
			if (mDescriptor == null)
			{
				throw new InvalidOperationException("protection needs a provider made with a protection descriptor");
			}
			byte[] plain = data.ToArray();
			return Async.op(Task.Run(() =>
			{
				byte[] descriptor = Encoding.UTF8.GetBytes(mDescriptor);
				byte[] blob = [(byte)(descriptor.Length >> 8), (byte)descriptor.Length, .. descriptor, .. protector(mDescriptor).Protect(plain)];
				return (IBuffer)new Buffer(blob);
			}));
		}

		public IAsyncOperation<IBuffer> UnprotectAsync(IBuffer data)
		{
			byte[] blob = data.ToArray();
			return Async.op(Task.Run(() =>
			{
				int length = blob.Length < 2 ? -1 : blob[0] << 8 | blob[1];
				if (length < 0 || 2 + length > blob.Length)
				{
					throw new CryptographicException("not a protected blob");
				}
				string descriptor = Encoding.UTF8.GetString(blob, 2, length);
				return (IBuffer)new Buffer(protector(descriptor).Unprotect(blob.AsSpan(2 + length).ToArray()));
			}));
		}

		private static IDataProtector protector(string purpose)
		{
			string keys = Path.Combine(ApplicationData.Current.LocalFolder.Path, "DataProtection-Keys");
			// A fixed application name, so that every program using this folder shares its keys.
			return global::Microsoft.AspNetCore.DataProtection.DataProtectionProvider
				.Create(new DirectoryInfo(keys), builder => builder.SetApplicationName("MelriMex"))
				.CreateProtector(purpose);
		}
	}
}
