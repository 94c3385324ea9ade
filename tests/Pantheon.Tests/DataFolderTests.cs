/*
 * Checks that settings and downloaded ROMs go into the data folder and can be read back from it.
 * Each test first points Application.FOLDER at a new temporary directory, so it starts with no
 * stored settings or files. Settings are saved with Store and loaded again by calling Initialize a
 * second time. The downloads use file URLs to local temporary files: a plain file, a zip, an HTML
 * page, and a zip with bytes in front of it.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Microsoft.Xna.Framework.Input;
using Pantheon.Emulators;
using Xunit;

// The tests share static state: the current directory and Application.FOLDER.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pantheon.Tests
{
	public class DataFolderTests
	{
		[Fact]
		public void SettingsAreStoredInTheDataFolderAndReadBack()
		{
			Application.FOLDER = Directory.CreateTempSubdirectory().FullName;
			// The folder is empty, so the asserted volume of 50 is the default.
			Settings.Initialize();
			Assert.Equal(50, Settings.Audio_GetVolume());
			Settings.Audio_SetVolume(30);
			Settings.Program_AddToFavorites("Atari_7800", "Power On");
			Settings.Program_AddToFavorites("Atari_Lynx", "Power On");
			Settings.SetWindowState("MainFrame", true, 10, 20, 800, 600);
			Settings.Store();
			// This change comes after Store, so the 30 expected after the reload shows that
			// Initialize reads the stored values, not the ones in memory.
			Settings.Audio_SetVolume(70); // not stored

			Settings.Initialize();
			Assert.Equal(30, Settings.Audio_GetVolume());
			// Entries come back as "machine,title", with the most recently added first.
			Assert.Equal(new[] { "Atari_Lynx,Power On", "Atari_7800,Power On" }, Settings.GetFavorites());
			bool maximized = false;
			int left = 0, top = 0, width = 0, height = 0;
			Assert.True(Settings.GetWindowState("MainFrame", ref maximized, ref left, ref top, ref width, ref height));
			Assert.Equal((true, 10, 20, 800, 600), (maximized, left, top, width, height));
		}

		[Fact]
		public void BoundKeysAreReadBackAfterARestart()
		{
			Application.FOLDER = Directory.CreateTempSubdirectory().FullName;
			Settings.Initialize();
			// Keys are stored by the name XNA.Input.KeyName gives them and must parse back to the
			// same Keys value.
			Settings.Controls_SetKey(Controller.Command.BUTTON1, 1, XNA.Input.KeyName(Keys.D1));
			Settings.Controls_SetKey(Controller.Command.BUTTON2, 1, XNA.Input.KeyName(Keys.VolumeDown));
			Settings.Store();

			Settings.Initialize();
			Assert.Equal(Keys.D1, Settings.Controls_GetKey(Controller.Command.BUTTON1, 1));
			Assert.Equal(Keys.VolumeDown, Settings.Controls_GetKey(Controller.Command.BUTTON2, 1));
		}

		[Fact]
		public void DownloadRomFetchesAFileUrlIntoTheDataFolder()
		{
			string source = Directory.CreateTempSubdirectory().FullName;
			Application.FOLDER = Directory.CreateTempSubdirectory().FullName;
			File.WriteAllBytes(Path.Combine(source, "game.rom"), new byte[] { 1, 2, 3 });
			// The archive holds a text entry before the bin entry, so Download_ROM must choose by
			// name rather than taking the first entry.
			using (ZipArchive zip = ZipFile.Open(Path.Combine(source, "game.zip"), ZipArchiveMode.Create))
			{
				using (StreamWriter entry = new StreamWriter(zip.CreateEntry("readme.txt").Open())) entry.Write("notes");
				using (Stream entry = zip.CreateEntry("game.bin").Open()) entry.Write(new byte[] { 4, 5 });
			}
			File.WriteAllText(Path.Combine(source, "error.rom"), "<!DOCTYPE html>\n<HTML><body>Not found</body></HTML>");

			Assert.True(Downloader.Download_ROM(Url(source, "game.rom"), "Atari_Lynx/Power On", null, "", "game.rom", false, false));
			Assert.Equal(new byte[] { 1, 2, 3 }, Downloader.Load("Atari_Lynx/Power On/game.rom", 0));
			// From a zip, the entry whose name ends in bin or rom is unpacked.
			Assert.True(Downloader.Download_ROM(Url(source, "game.zip"), "Atari_Lynx/Zipped", null, "", "game.lnx", true, false));
			Assert.Equal(new byte[] { 4, 5 }, Downloader.Load("Atari_Lynx/Zipped/game.lnx", 0));
			// A web page in place of the file is a failed download and leaves no file.
			Assert.False(Downloader.Download_ROM(Url(source, "error.rom"), "Atari_Lynx/Broken", null, "", "game.rom", false, false));
			Assert.False(Downloader.FileExist("Atari_Lynx/Broken/game.rom"));
		}

		[Fact]
		public void DownloadRomWithFixSkipsJunkBeforeTheZip()
		{
			string source = Directory.CreateTempSubdirectory().FullName;
			Application.FOLDER = Directory.CreateTempSubdirectory().FullName;
			using (MemoryStream zipped = new MemoryStream())
			{
				// leaveOpen is true so that zipped can still be read after disposing the archive
				// writes the zip's central directory.
				using (ZipArchive zip = new ZipArchive(zipped, ZipArchiveMode.Create, true))
				using (Stream entry = zip.CreateEntry("game.bin").Open()) entry.Write(new byte[] { 4, 5 });
				// The three bytes in front mean the archive no longer starts at offset 0.
				File.WriteAllBytes(Path.Combine(source, "junk.zip"), new byte[] { 1, 2, 3 }.Concat(zipped.ToArray()).ToArray());
			}

			Assert.True(Downloader.Download_ROM(Url(source, "junk.zip"), "Atari_Lynx/Junk", null, "", "game.lnx", true, true));
			Assert.Equal(new byte[] { 4, 5 }, Downloader.Load("Atari_Lynx/Junk/game.lnx", 0));
		}

		private static string Url(string folder, string file)
		{
			return new Uri(Path.Combine(folder, file)).AbsoluteUri;
		}
	}
}
