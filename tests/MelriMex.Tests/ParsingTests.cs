/*
 * Checks the pure parsers and encoders. HashToEnglish is checked against RFC 1751 word lists,
 * including how it truncates to whole 8-byte blocks. SetLite is checked on parsing nested, quoted,
 * empty and unnamed values, on its depth and closing limits, and on toString output that parses
 * back unchanged. The assembly attribute turns off parallel runs for every test class, since tests
 * set the process-wide MELRIMEX_LOCAL_FOLDER.
 */
using System;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelriMex.Tests
{
	public class ParsingTests
	{
		[Theory]
		[InlineData("EB33F77EE73D4053", "TIDE ITCH SLOW REIN RULE MOT")]
		[InlineData("CCAC2AED591056BE4F90FD441C534766", "RASH BUSH MILK LOOK BAD BRIM AVID GAFF BAIT ROT POD LOVE")]
		public void HashToEnglishGivesTheRfc1751Words(string hex, string words)
		{
			Assert.Equal(words, HashToEnglish.encode(Convert.FromHexString(hex)));
		}

		[Fact]
		public void HashToEnglishEncodesOnlyWholeBlocks()
		{
			// A SHA-1 is 20 bytes: two whole blocks, so 12 words, the last 4 bytes left out.
			var sha1 = Convert.FromHexString("CCAC2AED591056BE4F90FD441C534766FFFFFFFF");
			Assert.Equal(12, HashToEnglish.encode(sha1).Split(' ').Length);
		}

		[Fact]
		public void SetLiteParsesNestingQuotedAndEmptyNames()
		{
			// A set is a parenthesised value followed by :name (child) pairs. A colon with no name
			// gives unnamed children, as in the list of x and y.
			var set = SetLite.parse("(top\n\t:a (1)\n\t:b (\"c d\")\n\t:list (\n\t\t: (x) : (y))\n\t:empty ()\n\t:n ( :deep ( :deeper (z))))");
			Assert.Equal("top", set.asString());
			Assert.Equal("1", set.getString("a", null));
			Assert.Equal("c d", set.getString("b", null));
			Assert.Equal(new[] { "x", "y" }, set.getSet("list").children.Select(c => c.getValue().asString()));
			Assert.Equal("", set.getString("empty", null));
			Assert.Equal("z", set.getSet("n").getSet("deep").getString("deeper", null));
			Assert.Null(set.getSet("missing"));
			Assert.Equal(1, set.getInt("a", 7));
			// The value c d is not a number, so getInt gives the default 7.
			Assert.Equal(7, set.getInt("b", 7));
			Assert.True(set.getBool("missing", true));
		}

		[Fact]
		public void SetLiteRejectsTooDeepAndUnclosedSets()
		{
			// For depth 2 this builds (a :b (a :b (c))), whose top value is a. SETLITE_MAX_DEPTH
			// levels parse and one more throws.
			Func<int, string> nested = depth => string.Concat(Enumerable.Repeat("(a :b ", depth)) + "(c)" + new string(')', depth);
			Assert.Equal("a", SetLite.parse(nested(SetLite.SETLITE_MAX_DEPTH)).asString());
			Assert.Throws<Exception>(() => SetLite.parse(nested(SetLite.SETLITE_MAX_DEPTH + 1)));
			// An unclosed set throws, and so does text that does not start with a parenthesis.
			Assert.Throws<Exception>(() => SetLite.parse("(a :b (c)"));
			Assert.Throws<Exception>(() => SetLite.parse("a"));
		}

		[Fact]
		public void SetLiteToStringReadsBack()
		{
			var set = SetLite.parse("(r :id (\"x y\") :settings ( : ( :from (10.0.0.0) :to (10.0.0.9)) :e ()))");
			string text = set.toString();
			// Output indents two spaces per level, writes a colon alone for unnamed children,
			// quotes values with spaces, and ends each set's closing line with a newline.
			Assert.Equal("(r\n  :id (\"x y\")\n  :settings (\n    : (\n      :from (10.0.0.0)\n      :to (10.0.0.9)\n    )\n    :e ()\n  )\n)\n", text);
			var again = SetLite.parse(text);
			Assert.Equal("x y", again.getString("id", null));
			Assert.Equal("10.0.0.9", again.getSet("settings").children[0].getValue().getString("to", null));
			Assert.Equal(text, again.toString());
		}
	}
}
