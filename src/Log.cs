using System;
using System.Text;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Networking.Vpn;
using Windows.Storage.Streams;

namespace MelriMex
{
	/// <summary>
	/// Leveled logging to the channel's diagnostic log, or to the debugger where there is no
	/// channel. Levels: 0 errors, 1 warnings, 2 debug, 3 verbose, 4 trace.
	/// </summary>
	internal static class Log
	{
		internal const int ERROR	= 0;
		internal const int WARNING	= 1;
		internal const int DEBUG	= 2;
		internal const int VERBOSE	= 3;
		internal const int TRACE	= 4;

		private static int mLevel = WARNING;

		internal static void setLevel(int level)
		{
			mLevel = level;
		}

		internal static bool isV()
		{
			return mLevel >= VERBOSE;
		}

		internal static bool isT()
		{
			return mLevel >= TRACE;
		}

		/// <summary>
		/// Level -1 always logs; its callers test isV() or isT() first.
		/// </summary>
		internal static void l(VpnChannel channel, int level, string text)
		{
			if (level > mLevel)
			{
				return;
			}
			if (channel != null)
			{
				channel.LogDiagnosticMessage(text);
			}
			else
			{
				System.Diagnostics.Debug.WriteLine(text);
			}
		}

		internal static void el(VpnChannel channel, string text)
		{
			l(channel, ERROR, text);
		}

		internal static void wl(VpnChannel channel, string text)
		{
			l(channel, WARNING, text);
		}

		internal static void dl(VpnChannel channel, string text)
		{
			l(channel, DEBUG, text);
		}

		internal static void vl(VpnChannel channel, string text)
		{
			l(channel, VERBOSE, text);
		}

		internal static void tl(VpnChannel channel, string text)
		{
			l(channel, TRACE, text);
		}

		/// <summary>
		/// Hex dump of the buffer's bytes, 16 to a line, each line led by its offset.
		/// </summary>
		internal static string dump(IBuffer buffer)
		{
			byte[] bytes = buffer.ToArray();
			var sb = new StringBuilder();
			for (int i = 0; i < bytes.Length; i += 16)
			{
				sb.Append(i.ToString("x4")).Append(' ');
				for (int j = i; j < i + 16 && j < bytes.Length; j++)
				{
					sb.Append(' ').Append(bytes[j].ToString("x2"));
				}
				sb.Append('\n');
			}
			return sb.ToString();
		}
	}
}
