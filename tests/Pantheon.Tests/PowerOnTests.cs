using System.IO;
using System.Xml;
using Pantheon.Emulators;
using Pantheon.Utils;
using Xunit;

namespace Pantheon.Tests
{
	public class PowerOnTests
	{
		// As the program does: the merged data from XML/ beside it, each platform's "Power On" title,
		// the machine Emulator.Run picks, the byte-array Initialize of a <System/> title, one frame.
		[Fact]
		public void EachPlatformsPowerOnTitleStartsItsMachineAndRunsAFrame()
		{
			string previous = Directory.GetCurrentDirectory();
			Directory.SetCurrentDirectory(System.AppContext.BaseDirectory);
			try { Assert.True(Navigation.Initialize()); }
			finally { Directory.SetCurrentDirectory(previous); }
			XmlElement platforms = Navigation.GetSection("Platforms");
			for (int i = 0; DOM.GetChild(platforms, "Platform", i) != null; i++)
			{
				string id = DOM.GetAttributeValue(DOM.GetChild(platforms, "Platform", i), "id");
				XmlElement title = Navigation.GetTitle(id, "Power On");
				Assert.True(title != null && DOM.HasChild(title, "System"), id);
				Device device = Emulator.CreateDevice(id, title);
				Assert.True(device != null && device.Initialize((byte[])null), id);
				device.Update();
				Assert.True(device.Run(), id);
			}
		}
	}
}
