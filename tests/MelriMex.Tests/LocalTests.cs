/*
 * Checks Local, the store that keeps string values under string keys in one protected file,
 * PERSISTENT, in the local folder. The constructor, which xUnit runs before each test, points
 * MELRIMEX_LOCAL_FOLDER at a new temporary folder, so no test sees another's store.
 */
using System;
using System.IO;
using Xunit;

namespace MelriMex.Tests
{
	public class LocalTests
	{
		public LocalTests()
		{
			Environment.SetEnvironmentVariable("MELRIMEX_LOCAL_FOLDER", Path.Combine(Path.GetTempPath(), "melrimex-local-" + Guid.NewGuid()));
		}

		[Fact]
		public void SavesLoadsDeletesAndWipes()
		{
			Local.save("site/a", "1");
			Local.save("site/b", "2");
			Local.save("other/c", "3");
			Assert.Equal("1", Local.load("site/a"));
			Assert.Equal(new[] { "site/a", "site/b" }, Local.matchPrefix("site/"));

			// A null value removes only that key.
			Local.save("site/a", null);
			Assert.Null(Local.load("site/a"));
			Assert.Equal("2", Local.load("site/b"));

			// A null key with a null value wipes every key.
			Local.save(null, null);
			Assert.Null(Local.load("site/b"));
			Assert.Empty(Local.matchPrefix(""));
		}

		[Fact]
		public void KeepsTheStoreEncrypted()
		{
			Local.save("site/secret", "plain-value");
			Assert.DoesNotContain("plain-value", File.ReadAllText(Path.Combine(Local.folder().Path, Local.PERSISTENT)));
		}

		[Fact]
		public void AnUnreadableStoreGivesNullAndAnEmptyList()
		{
			Local.save("site/a", "1");
			// Overwriting the file with plain text makes it unreadable as a protected store.
			File.WriteAllText(Path.Combine(Local.folder().Path, Local.PERSISTENT), "not a protected blob");
			Assert.Null(Local.load("site/a"));
			Assert.Empty(Local.matchPrefix("site/"));
			// Unlike load, save lets the caller know.
			Assert.ThrowsAny<Exception>(() => Local.save("site/b", "2"));
		}
	}
}
