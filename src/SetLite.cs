/*
 * Parses and prints a nested text format where a set is a parenthesised name, quoted or bare,
 * followed by pairs of a colon-prefixed attribute and a child set, as in (item :size (10)). Parser
 * walks the bytes with a state machine and recurses once per child, yielding the built SetLite and
 * the offset just past its closing paren. Names and attributes are Bytes slices into the input
 * buffer. The get methods read the first child under an attribute as a string, bool or int, and
 * toString writes the tree back out indented.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MelriMex
{
	internal sealed class SetLite
	{
		/// <summary>
		/// The root parser runs at depth 0, so up to 17 nested levels parse before Parser throws.
		/// </summary>
		public static int SETLITE_MAX_DEPTH = 16;

		public enum State {
			LEADING_SPACE,
			OPEN_PAREN,
			POSSIBLE_QUOTE,
			QUOTED_NAME,
			UNQUOTED_NAME,
			MIDDLE_SPACE,
			ATTR_OR_CLOSE,
			ATTRIBUTE,
			CHILD,
			DONE
		}

		public class AttrValuePair
		{
			public Bytes attr;
			public SetLite value;

			public AttrValuePair(Bytes attr, SetLite value)
			{
				this.attr = attr;
				this.value = value;
			}

			public bool matchAttr(String attr)
			{
				if (attr == null)
				{
					return true;
				}
				if (this.attr.toString().CompareTo(attr) == 0)
				{
					return true;
				}
				return false;
			}

			public String getAttr()
			{
				return attr.toString();
			}

			public SetLite getValue()
			{
				return value;
			}

			public String toString()
			{
				return getAttr() + " \"" + value.asString() + "\"";
			}
		}

		public class Bytes
		{
			/// <summary>
			/// Holds the caller's buffer, not a copy of the slice; toString decodes len bytes from
			/// offset as UTF-8.
			/// </summary>
			public byte[] buf;
			public int offset;
			public int len;

			public Bytes(byte[] buf, int offset, int len)
			{
				this.buf = buf;
				this.offset = offset;
				this.len = len;
			}

			public String toString()
			{
				return System.Text.Encoding.UTF8.GetString(buf, offset, len);
			}
		}

		public SetLite.Bytes name;
		public List<AttrValuePair> children;

		public class Parser
		{
			public int offset;
			public SetLite result = new SetLite(null);

			/// <summary>
			/// Each pass either consumes the current byte or, with consume_char false, hands that
			/// same byte to the next state, so no input is skipped. Running out of bytes before the
			/// closing paren throws with the last state.
			/// </summary>
			public Parser(byte[] buf, int offset, int depth)
			{
				if (depth > SETLITE_MAX_DEPTH)
				{
					throw new Exception("exceeded max depth");
				}

				State state = State.LEADING_SPACE;
				int quote_offset = 0;
				Bytes attr = null;
				int attr_offset = 0;

				while (offset < buf.Length)
				{
					if (state == State.DONE)
					{
						break;
					}
					
					if (buf[offset] < 0)
					{
						throw new Exception("non ASCII character in set (" + buf[offset] + ")");
					}
					
					char c = (char)buf[offset];
					bool consume_char = true;

					switch (state)
					{
						case State.LEADING_SPACE:
							if (isSpace(c))
							{
								break;
							}
							state = State.OPEN_PAREN;
							consume_char = false;
							break;

						case State.OPEN_PAREN:
							if (c != '(')
							{
								throw new Exception("expected open paren");
							}
							state = State.POSSIBLE_QUOTE;
							break;

						case State.POSSIBLE_QUOTE:
							if (c == '"')
							{
								state = State.QUOTED_NAME;
								// The quoted name starts after the quote and ends at the next
								// quote; there is no escape, so it cannot contain a quote.
								quote_offset = offset + 1;
								break;
							}
							state = State.UNQUOTED_NAME;
							consume_char = false;
							quote_offset = offset;
							break;

						case State.QUOTED_NAME:
							if (c != '"')
							{
								break;
							}
							result.name = new Bytes(buf, quote_offset, offset - quote_offset);
							state = State.MIDDLE_SPACE;
							break;

						case State.UNQUOTED_NAME:
							// A bare name ends at whitespace or ')', left unconsumed for the next
							// state; ')' right after '(' gives a zero-length name.
							if (c != ')' && !isSpace(c))
							{
								break;
							}
							result.name = new Bytes(buf, quote_offset, offset - quote_offset);
							state = State.MIDDLE_SPACE;
							consume_char = false;
							break;

						case State.MIDDLE_SPACE:
							if (isSpace(c))
							{
								break;
							}
							state = State.ATTR_OR_CLOSE;
							consume_char = false;
							break;

						case State.ATTR_OR_CLOSE:
							if (c == ':')
							{
								state = State.ATTRIBUTE;
								// The attribute keeps its leading colon, which is why getSet
								// prefixes ':' to the name it looks up.
								attr_offset = offset;
							}
							else if (c == ')')
							{
								state = State.DONE;
							}
							else
							{
								throw new Exception("expected close paren");
							}
							break;

						case State.ATTRIBUTE:
							// The attribute ends at whitespace or at the '(' of its value, which
							// is left for the child parser.
							if (c != '(' && !isSpace(c))
							{
								break;
							}
							attr = new Bytes(buf, attr_offset, offset - attr_offset);
							consume_char = false;
							state = State.CHILD;
							break;

						case State.CHILD:
							{
								// The child skips its own leading space and returns the offset
								// past its ')'; parsing resumes there in MIDDLE_SPACE. In (item
								// :size (10)) the child reads (10), then the outer parser meets
								// ')' and finishes.
								var p = new Parser(buf, offset, depth + 1);
								offset = p.offset;
								result.children.Add(new AttrValuePair(attr, p.result));
								consume_char = false;
								state = State.MIDDLE_SPACE;
							}
							break;

						default:
							throw new Exception("unexpected state");
					}

					if (consume_char)
					{
						offset++;
					}
				}

				if (state != State.DONE)
				{
					throw new Exception("failed to parse set (" + state + ")");
				}

				this.offset = offset;
			}
		}

		/// <summary>
		/// Shares the name slice and children list of set rather than copying them; with null it
		/// starts empty, as each Parser result does.
		/// </summary>
		public SetLite(SetLite set)
		{
			if (set != null)
			{
				name = set.name;
				children = set.children;
			}
			else
			{
				name = null;
				children = new List<AttrValuePair>();
			}
		}

		public static SetLite parse(string set)
		{
			return parse(Encoding.UTF8.GetBytes(set), 0);
		}
		
		public static SetLite parse(byte[] buf, int offset)
		{
			var p = new Parser(buf, offset, 0);
			return p.result;
		}

		public static bool isSpace(char c)
		{
			return c == ' ' || c == '\t' || c == '\r' || c == '\n';
		}

		public string asString()
		{
			return name.toString();
		}

		public static void indent(int depth, StringBuilder sb)
		{
			for (int i = 0; i < depth; i++)
			{
				sb.Append("  ");
			}
		}

		public void toString(int depth, StringBuilder sb)
		{
			sb.Append('(');
			bool q = needQuote();
			if (q)
			{
				sb.Append('"');
			}

			foreach (char c in name.toString().ToCharArray())
			{
				// Quotes inside a name become apostrophes so the quoted output can be parsed back.
				sb.Append(c == '"' ? '\'' : c);
			}

			if (q)
			{
				sb.Append('"');
			}

			// With children, (item :size (10)) prints as '(item', then '  :size (10)' on its own
			// line, then ')' on a line indented to the parent's depth.
			if (children.Count > 0)
			{
				sb.Append('\n');

				foreach (AttrValuePair avp in children)
				{
					indent(depth + 1, sb);
					sb.Append(avp.getAttr());
					sb.Append(' ');
					avp.value.toString(depth + 1, sb);
				}

				indent(depth, sb);
			}

			sb.Append(')');
			sb.Append('\n');
		}

		public string toString()
		{
			var sb = new StringBuilder();
			toString(0, sb);
			return sb.ToString();
		}

		/// <summary>
		/// A null attr matches every child; otherwise the full attribute text, colon included, must
		/// match.
		/// </summary>
		public List<AttrValuePair> getChildren(string attr)
		{
			var vs = new List<AttrValuePair>();
			foreach (AttrValuePair avp in children)
			{
				if (avp.matchAttr(attr) == false) continue;

				vs.Add(avp);
			}
			return vs;
		}

		public SetLite getSet(string attr)
		{
			var vs = getChildren(":" + attr);
			if (vs.Count > 0)
			{
				return vs[0].getValue();
			}
			return null;
		}
		
		public string getString(string attr, string defaultValue)
		{
			var set = getSet(attr);
			if (set != null)
			{
				return set.asString();
			}
			return defaultValue;
		}
		
		public bool getBool(string attr, bool defaultValue)
		{
			// The sentinel is neither "true" nor "false", so a missing attribute, like any other
			// text, falls through to defaultValue.
			string v = getString(attr, "client_decide");
			if (v == "true") return true;
			if (v == "false") return false;
			return defaultValue;
		}
		
		public int getInt(string attr, int defaultValue)
		{
			// A missing attribute yields the non-numeric sentinel, so TryParse fails and
			// defaultValue is returned.
			string v = getString(attr, "client_decide");
			int r;
			if (!int.TryParse(v, out r))
				r = defaultValue;
			return r;
		}
		
		/// <summary>
		/// True if any byte lies outside letters, digits and . _ - @ !; an empty name needs no
		/// quotes.
		/// </summary>
		public bool needQuote()
		{
			var q = false;
			for (int i = 0; i < name.len; i++)
			{
				var c = (char)name.buf[name.offset + i];
				if (c >= 'A' && c <= 'Z') continue;
				if (c >= 'a' && c <= 'z') continue;
				if (c >= '0' && c <= '9') continue;
				switch (c)
				{
					case '.': continue;
					case '_': continue;
					case '-': continue;
					case '@': continue;
					case '!': continue;
				}
				q = true;
			}
			return q;
		}
	}
}
