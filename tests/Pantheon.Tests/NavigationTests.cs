/*
 * Checks that Navigation.Initialize reads XML/Navigation.xml from the current directory, then
 * loads the file named after each listed platform id and merges it into that platform's element. A
 * platform whose file is absent makes Initialize return false.
 */
using System.IO;
using Xunit;

namespace Pantheon.Tests
{
	public class NavigationTests
	{
		[Fact]
		public void InitializeMergesEachPlatformFileUnderItsPlatform()
		{
			// Each test builds its own empty temporary directory, so files written by one test
			// never reach the other.
			string dir = Directory.CreateTempSubdirectory().FullName;
			Directory.CreateDirectory(Path.Combine(dir, "XML"));
			File.WriteAllText(Path.Combine(dir, "XML", "Navigation.xml"),
				"<Pantheon><Platforms><Platform id=\"Atari_7800\" type=\"Console\"/></Platforms><NewTitles/></Pantheon>");
			File.WriteAllText(Path.Combine(dir, "XML", "Atari_7800.xml"),
				"<!-- note --><Platform type=\"Computer\" Extra=\"1\"><Title>Atari 7800</Title>" +
				"<Software><Title><Name>Demo</Name></Title></Software></Platform>");
			// Initialize is only pointed at the test files by the current directory, which the
			// finally block restores even if Initialize throws.
			string previous = Directory.GetCurrentDirectory();
			Directory.SetCurrentDirectory(dir);
			try
			{
				Assert.True(Navigation.Initialize());
			}
			finally
			{
				Directory.SetCurrentDirectory(previous);
			}
			var platform = Navigation.GetPlatform("Atari_7800");
			// Navigation.xml says Console and the platform file says Computer, so the existing
			// attribute is kept. Extra exists only in the platform file, so it is added.
			Assert.Equal("Console", platform.GetAttribute("type")); // attributes already there win
			Assert.Equal("1", platform.GetAttribute("Extra"));
			Assert.Equal("Atari 7800", platform["Title"].InnerText);
			Assert.NotNull(Navigation.GetTitle("Atari_7800", "Demo"));
			Assert.Null(Navigation.GetTitle("Atari_7800", "Missing"));
		}

		[Fact]
		public void InitializeFailsWhenAPlatformFileIsMissing()
		{
			string dir = Directory.CreateTempSubdirectory().FullName;
			Directory.CreateDirectory(Path.Combine(dir, "XML"));
			File.WriteAllText(Path.Combine(dir, "XML", "Navigation.xml"),
				"<Pantheon><Platforms><Platform id=\"Atari_Lynx\"/><Platform id=\"MSX\"/></Platforms></Pantheon>");
			// MSX is listed but has no MSX.xml, so Initialize fails even though the Atari_Lynx
			// file is present.
			File.WriteAllText(Path.Combine(dir, "XML", "Atari_Lynx.xml"), "<Platform/>");
			string previous = Directory.GetCurrentDirectory();
			Directory.SetCurrentDirectory(dir);
			try
			{
				Assert.False(Navigation.Initialize());
			}
			finally
			{
				Directory.SetCurrentDirectory(previous);
			}
		}
	}
}
