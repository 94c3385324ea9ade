using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Pantheon.Emulators;
using Xunit;

namespace Pantheon.Tests
{
	public class YM2413Tests
	{
		private const int CLOCK = 3579545;
		private const int RATE = 22050;

		private readonly Sound sound = new Sound(0, RATE, 1f);
		private readonly YM2413 chip;

		public YM2413Tests()
		{
			XmlDocument document = new XmlDocument();
			document.LoadXml("<Title><Name>Test</Name></Title>");
			chip = new YM2413(new Device(document.DocumentElement), CLOCK, sound);
			// As the machine does: the melody output, then the rhythm output.
			sound.AddChannels(2);
		}

		private void Write(params int[] registerValuePairs)
		{
			for (int i = 0; i < registerValuePairs.Length; i += 2)
			{
				chip.Select((byte)registerValuePairs[i]);
				chip.Write((byte)registerValuePairs[i + 1]);
			}
		}

		/// <summary>
		/// Runs the chip for ms milliseconds and returns the samples queued on the melody output,
		/// and on the rhythm output in rhythm.
		/// </summary>
		private List<float> Run(int ms, List<float> rhythm = null)
		{
			List<float> melody = new List<float>();
			for (int i = 0; i < ms; i++)
			{
				chip.Run(CLOCK / 1000);
				while (sound.channel[0].HasNextEvent())
					melody.Add((float)sound.GetNextEvent(0).value);
				while (sound.channel[1].HasNextEvent())
					rhythm?.Add((float)sound.GetNextEvent(1).value);
			}
			return melody;
		}

		private static float Peak(List<float> samples)
		{
			return samples.Count == 0 ? 0 : samples.Max(Math.Abs);
		}

		/// <summary>
		/// The user instrument with a silent modulator (AR 0) and a carrier at MULTI 1 that attacks
		/// at once; the tone type and release rate are given. Channel 0 then plays F-number 290
		/// (0x122) in block 4, A at 440 Hz in the application manual's table.
		/// </summary>
		private void UserTone(bool sustained, int releaseRate)
		{
			Write(0x01, sustained ? 0x21 : 0x01, 0x02, 0x3F, 0x05, 0xF0, 0x07, releaseRate,
				0x30, 0x00, 0x10, 0x22);
		}

		[Fact]
		public void KeyOnStartsTheEnvelopeWhichASustainedToneHoldsUntilKeyOff()
		{
			UserTone(true, 8);
			Assert.Equal(0, Peak(Run(10)));
			Write(0x20, 0x19);
			Assert.True(Peak(Run(10)) > 0.2f);
			Assert.True(Peak(Run(300).Skip(5000).ToList()) > 0.2f);
			// Key off: the release at RR 8 ends in silence within about 110 ms.
			Write(0x20, 0x09);
			Assert.Equal(0f, Run(200).Last());
		}

		[Fact]
		public void PercussiveToneDecaysAtTheReleaseRateWhileTheKeyIsHeld()
		{
			UserTone(false, 8);
			Write(0x20, 0x19);
			Assert.True(Peak(Run(10)) > 0.2f);
			Assert.Equal(0f, Run(200).Last());
		}

		[Fact]
		public void PitchFollowsFNumberAndBlock()
		{
			UserTone(true, 8);
			Write(0x20, 0x19);
			List<float> samples = Run(500);
			int cycles = 0;
			for (int i = 1; i < samples.Count; i++)
				if (samples[i - 1] < 0 && samples[i] >= 0) cycles++;
			Assert.InRange(cycles, 218, 222);
		}

		[Fact]
		public void VolumeAttenuatesInThreeDecibelSteps()
		{
			UserTone(true, 8);
			Write(0x20, 0x19);
			float full = Peak(Run(20).Skip(100).ToList());
			Write(0x30, 0x02);
			float lower = Peak(Run(20).Skip(100).ToList());
			Assert.InRange(lower / full, 0.48f, 0.52f);
		}

		[Fact]
		public void RhythmModeMovesChannelsSixToEightToTheRhythmOutput()
		{
			// Channel 6 as a melody channel: the violin, keyed by its own register.
			Write(0x36, 0x10, 0x16, 0x22, 0x26, 0x19);
			Assert.True(Peak(Run(50)) > 0.05f);
			Write(0x26, 0x09);
			Run(500);

			// Rhythm mode with the bass drum keyed: it sounds on the rhythm output alone.
			Write(0x0E, 0x30);
			List<float> rhythm = new List<float>();
			Assert.Equal(0, Peak(Run(20, rhythm)));
			Assert.True(Peak(rhythm) > 0.05f);
		}
	}
}
