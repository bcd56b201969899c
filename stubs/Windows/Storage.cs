// Stands in for the Windows API (Windows.Storage) on this machine: the app's local folder is a
// real folder on disk, MELRIMEX_LOCAL_FOLDER when that is set.
using System;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Storage
{
	// Values as Windows numbers them.
	public enum CreationCollisionOption { ReplaceExisting = 1, OpenIfExists = 3 }

	public sealed class ApplicationData
	{
		private ApplicationData() { }

		public static ApplicationData Current { get; } = new ApplicationData();

		// Read at each access, so a test can switch to a clean folder.
		public StorageFolder LocalFolder
		{
			get
			{
				string path = Environment.GetEnvironmentVariable("MELRIMEX_LOCAL_FOLDER");
				if (string.IsNullOrEmpty(path))
				{
					path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelriMex", "LocalState");
				}
				return new StorageFolder(Directory.CreateDirectory(path).FullName);
			}
		}
	}

	public sealed class StorageFolder
	{
		internal StorageFolder(string path) => Path = path;

		public string Path { get; }

		public IAsyncOperation<StorageFile> CreateFileAsync(string desiredName, CreationCollisionOption options)
		{
			var file = new StorageFile(System.IO.Path.Combine(Path, desiredName));
			// Every value but ReplaceExisting opens or creates the file, so no value fails on an
			// existing file here. On Windows, FailIfExists does fail in that case.
			var mode = options == CreationCollisionOption.ReplaceExisting ? FileMode.Create : FileMode.OpenOrCreate;
			return Async.op(Task.Run(() =>
			{
				new FileStream(file.Path, mode).Dispose();
				return file;
			}));
		}

		public IAsyncOperation<StorageFile> GetFileAsync(string name)
		{
			var file = new StorageFile(System.IO.Path.Combine(Path, name));
			return Async.op(Task.Run(() => File.Exists(file.Path) ? file : throw new FileNotFoundException("no such file", file.Path)));
		}
	}

	public sealed class StorageFile
	{
		internal StorageFile(string path) => Path = path;

		public string Path { get; }

		public IAsyncAction DeleteAsync() => Async.action(Task.Run(() =>
		{
			if (!File.Exists(Path))
			{
				throw new FileNotFoundException("no such file", Path);
			}
			File.Delete(Path);
		}));
	}

	public static class FileIO
	{
		public static IAsyncOperation<IBuffer> ReadBufferAsync(StorageFile file) => Async.op(read(file.Path));
		private static async Task<IBuffer> read(string path) => new Streams.Buffer(await File.ReadAllBytesAsync(path));
		public static IAsyncAction WriteBufferAsync(StorageFile file, IBuffer buffer) => WriteBytesAsync(file, buffer.ToArray());
		public static IAsyncAction WriteBytesAsync(StorageFile file, byte[] buffer) => Async.action(File.WriteAllBytesAsync(file.Path, buffer));
	}
}
