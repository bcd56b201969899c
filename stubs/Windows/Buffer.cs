// Stands in for the Windows API (Windows.Storage.Streams buffers and streams, and the buffer
// extensions of System.Runtime.InteropServices.WindowsRuntime) on this machine.
using System;
using System.IO;
using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
	/// <summary>
	/// Backs each buffer with a byte array and each stream with a .NET stream, and its extension
	/// methods accept only buffers of this Buffer class.
	/// </summary>
	public interface IBuffer
	{
		uint Capacity { get; }
		uint Length { get; set; }
	}

	/// <summary>A fixed-capacity byte array of which the first Length bytes are the content.</summary>
	public sealed class Buffer : IBuffer
	{
		internal readonly byte[] mData;
		private uint mLength;

		public Buffer(uint capacity)
		{
			mData = new byte[capacity];
		}

		internal Buffer(byte[] data)
		{
			mData = data;
			mLength = (uint)data.Length;
		}

		public uint Capacity
		{
			get { return (uint)mData.Length; }
		}

		public uint Length
		{
			get { return mLength; }
			set
			{
				if (value > Capacity)
				{
					throw new ArgumentOutOfRangeException(nameof(value));
				}
				mLength = value;
			}
		}
	}

	public interface IInputStream : IDisposable
	{
	}

	public interface IOutputStream : IDisposable
	{
	}

	/// <summary>Both stream kinds over one .NET stream, as a socket gives them.</summary>
	internal sealed class NetStream : IInputStream, IOutputStream
	{
		internal readonly Stream mStream;

		internal NetStream(Stream stream)
		{
			mStream = stream;
		}

		public void Dispose()
		{
			mStream.Dispose();
		}
	}

	/// <summary>A stream over a buffer: it reads up to Length and writing past Length grows it up to Capacity.</summary>
	internal sealed class BufferStream : Stream
	{
		private readonly Buffer mBuffer;
		private long mPosition;

		internal BufferStream(Buffer buffer)
		{
			mBuffer = buffer;
		}

		public override bool CanRead { get { return true; } }
		public override bool CanSeek { get { return true; } }
		public override bool CanWrite { get { return true; } }
		public override long Length { get { return mBuffer.Length; } }

		public override long Position
		{
			get { return mPosition; }
			set { mPosition = value; }
		}

		public override void Flush()
		{
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			int n = (int)Math.Max(0, Math.Min(count, mBuffer.Length - mPosition));
			Array.Copy(mBuffer.mData, mPosition, buffer, offset, n);
			mPosition += n;
			return n;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			if (mPosition + count > mBuffer.Capacity)
			{
				throw new IOException("write past the buffer's capacity");
			}
			Array.Copy(buffer, offset, mBuffer.mData, mPosition, count);
			mPosition += count;
			if (mPosition > mBuffer.Length)
			{
				mBuffer.Length = (uint)mPosition;
			}
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			mPosition = (origin == SeekOrigin.Begin ? 0 : origin == SeekOrigin.Current ? mPosition : Length) + offset;
			return mPosition;
		}

		public override void SetLength(long value)
		{
			mBuffer.Length = (uint)value;
		}
	}
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
	public static class WindowsRuntimeBufferExtensions
	{
		/// <summary>
		/// Any other IBuffer fails this cast with InvalidCastException, unlike the Windows
		/// extensions, which work on any buffer that implements IBuffer.
		/// </summary>
		internal static global::Windows.Storage.Streams.Buffer of(IBuffer buffer)
		{
			return (global::Windows.Storage.Streams.Buffer)buffer;
		}

		public static byte[] ToArray(this IBuffer source)
		{
			return source.ToArray(0, (int)source.Length);
		}

		public static byte[] ToArray(this IBuffer source, uint sourceIndex, int count)
		{
			var bytes = new byte[count];
			source.CopyTo(sourceIndex, bytes, 0, count);
			return bytes;
		}

		public static Stream AsStream(this IBuffer source)
		{
			return new BufferStream(of(source));
		}

		public static byte GetByte(this IBuffer source, uint byteOffset)
		{
			if (byteOffset >= source.Length)
			{
				throw new ArgumentException("past the buffer's length");
			}
			return of(source).mData[byteOffset];
		}

		public static void CopyTo(this byte[] source, IBuffer destination)
		{
			source.CopyTo(0, destination, 0, source.Length);
		}

		public static void CopyTo(this byte[] source, int sourceIndex, IBuffer destination, uint destinationIndex, int count)
		{
			// The destination's Length is left as it is; its callers set it.
			Array.Copy(source, sourceIndex, of(destination).mData, destinationIndex, count);
		}

		public static void CopyTo(this IBuffer source, uint sourceIndex, byte[] destination, int destinationIndex, int count)
		{
			if (sourceIndex + (long)count > source.Length)
			{
				throw new ArgumentException("past the buffer's length");
			}
			Array.Copy(of(source).mData, sourceIndex, destination, destinationIndex, count);
		}

		// The destination's Length is left as it is; its callers set it.
		public static void CopyTo(this IBuffer source, uint sourceIndex, IBuffer destination, uint destinationIndex, uint count)
		{
			source.CopyTo(sourceIndex, of(destination).mData, (int)destinationIndex, (int)count);
		}
	}
}
