// Stand-in for the VPN gateway, for running and testing the plug-in on this machine.
// The small S-expression sets the client writes and reads, and the field scrambling.
using System;
using System.Collections.Generic;
using System.Text;

namespace Gateway
{
	/// <summary>A node "(name :attr (child) ...)"; an unquoted name runs until whitespace, '(' or ')'.</summary>
	internal sealed class SNode
	{
		public string Name = "";
		public readonly List<KeyValuePair<string, SNode>> Children = new List<KeyValuePair<string, SNode>>();

		public SNode Get(string attr)
		{
			foreach (var kv in Children)
				if (kv.Key == ":" + attr)
					return kv.Value;
			return null;
		}

		public string Str(string attr)
		{
			return Get(attr)?.Name;
		}

		public static SNode Parse(string text)
		{
			int i = 0;
			return Read(text, ref i, 0);
		}

		private static bool IsSpace(char c)
		{
			return c == ' ' || c == '\t' || c == '\r' || c == '\n';
		}

		private static SNode Read(string s, ref int i, int depth)
		{
			if (depth > 32)
				throw new FormatException("set nested too deep");
			while (i < s.Length && IsSpace(s[i]))
				i++;
			if (i >= s.Length || s[i] != '(')
				throw new FormatException("expected ( at " + i);
			i++;
			var node = new SNode();
			if (i < s.Length && s[i] == '"')
			{
				int end = s.IndexOf('"', i + 1);
				if (end < 0)
					throw new FormatException("unterminated quote");
				node.Name = s.Substring(i + 1, end - i - 1);
				i = end + 1;
			}
			else
			{
				int start = i;
				while (i < s.Length && s[i] != '(' && s[i] != ')' && !IsSpace(s[i]))
					i++;
				node.Name = s.Substring(start, i - start);
			}
			while (true)
			{
				while (i < s.Length && IsSpace(s[i]))
					i++;
				if (i >= s.Length)
					throw new FormatException("unexpected end of set");
				if (s[i] == ')')
				{
					i++;
					return node;
				}
				if (s[i] != ':')
					throw new FormatException("expected : or ) at " + i);
				int a = i;
				while (i < s.Length && s[i] != '(' && !IsSpace(s[i]))
					i++;
				string attr = s.Substring(a, i - a);
				node.Children.Add(new KeyValuePair<string, SNode>(attr, Read(s, ref i, depth + 1)));
			}
		}

		/// <summary>A value node "(v)", quoted when v has characters other than letters, digits and . _ - @ !</summary>
		public static string Q(string v)
		{
			v = v ?? "";
			foreach (char c in v)
			{
				if (!(char.IsAsciiLetterOrDigit(c) || ".-_@!".IndexOf(c) >= 0))
					return "(\"" + v.Replace('"', '\'') + "\")";
			}
			return "(" + v + ")";
		}
	}

	/// <summary>The client's field scrambling, with the same placeholder key.</summary>
	internal static class Scrambler
	{
		private static readonly byte[] sKey = { 0x00 };

		private static byte Scramble(byte c, int i)
		{
			if (c == 255)
				c = 0;
			c ^= sKey[i % sKey.Length];
			if (c == 0)
				c = 255;
			return c;
		}

		public static string Encode(string s)
		{
			byte[] b = Encoding.UTF8.GetBytes(s ?? "");
			for (int i = 0; i < b.Length; i++)
				b[i] = Scramble(b[i], i);
			Array.Reverse(b);
			return Convert.ToHexString(b);
		}

		public static string Decode(string hex)
		{
			byte[] b = Convert.FromHexString(hex ?? "");
			Array.Reverse(b);
			for (int i = 0; i < b.Length; i++)
				b[i] = Scramble(b[i], i);
			return Encoding.UTF8.GetString(b);
		}
	}
}
