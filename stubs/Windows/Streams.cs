// Stands in for the Windows API (Windows.Storage.Streams DataReader and DataWriter) on this machine:
// big-endian numbers and UTF-8 strings over the .NET stream of a NetStream.
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Storage.Streams
{
	public sealed class DataWriter
	{
		private NetStream mOutput;
		private readonly MemoryStream mPending = new MemoryStream();

		public DataWriter(IOutputStream outputStream) => mOutput = (NetStream)outputStream;

		public void WriteBytes(byte[] value) => mPending.Write(value, 0, value.Length);

		public void WriteUInt32(uint value)
		{
			Span<byte> bytes = stackalloc byte[4];
			BinaryPrimitives.WriteUInt32BigEndian(bytes, value);
			mPending.Write(bytes);
		}

		public uint WriteString(string value)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(value);
			WriteBytes(bytes);
			return (uint)bytes.Length;
		}

		// Writes and flushes what was buffered, and gives its count.
		public IAsyncOperation<uint> StoreAsync()
		{
			Stream stream = attached(mOutput).mStream;
			byte[] bytes = mPending.ToArray();
			mPending.SetLength(0);
			return Async.op(store(stream, bytes));
		}

		private static async Task<uint> store(Stream stream, byte[] bytes)
		{
			await stream.WriteAsync(bytes);
			await stream.FlushAsync();
			return (uint)bytes.Length;
		}

		// Detaching leaves the stream open for its other users.
		public IOutputStream DetachStream()
		{
			var output = attached(mOutput);
			mOutput = null;
			return output;
		}

		internal static NetStream attached(NetStream stream) => stream ?? throw new InvalidOperationException("the stream was detached");
	}

	public sealed class DataReader
	{
		private NetStream mInput;
		private byte[] mData = new byte[0];
		private int mStart, mEnd;	// the loaded, unread bytes are mData[mStart..mEnd)

		public DataReader(IInputStream inputStream) => mInput = (NetStream)inputStream;

		// Reads until count bytes are loaded or the stream ends, and gives min(count, loaded).
		public IAsyncOperation<uint> LoadAsync(uint count) => Async.op(load(DataWriter.attached(mInput).mStream, count));

		private async Task<uint> load(Stream stream, uint count)
		{
			if (mData.Length - mStart < count)
			{
				var data = new byte[Math.Max(count, 4096u)];
				Array.Copy(mData, mStart, data, 0, mEnd - mStart);
				(mData, mEnd, mStart) = (data, mEnd - mStart, 0);
			}
			// Nothing past count is read, so nothing is lost when the stream is detached.
			for (int n = 1; n > 0 && mEnd - mStart < count; mEnd += n)
			{
				n = await stream.ReadAsync(mData, mEnd, (int)(mStart + count - mEnd));
			}
			return Math.Min(count, (uint)(mEnd - mStart));
		}

		public byte ReadByte() => mData[take(1)];
		public uint ReadUInt32() => BinaryPrimitives.ReadUInt32BigEndian(mData.AsSpan(take(4), 4));
		public IBuffer ReadBuffer(uint length) => new Buffer(mData.AsSpan(take(length), (int)length).ToArray());

		// Consumes n loaded bytes and gives where they start.
		private int take(uint n)
		{
			if (mEnd - mStart < n)
			{
				throw new InvalidOperationException("only " + (mEnd - mStart) + " bytes are loaded, " + n + " were asked for");
			}
			mStart += (int)n;
			return mStart - (int)n;
		}

		public IInputStream DetachStream()
		{
			var input = DataWriter.attached(mInput);
			mInput = null;
			return input;
		}
	}
}
