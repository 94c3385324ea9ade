using System;
using System.Xml;
using Pantheon.Emulators;
using Xunit;

namespace Pantheon.Tests
{
	public class YM2612Tests
	{
		private const int CLOCK = 7670453;
		private const int SAMPLE = 144;

		private class Bench : Device
		{
			public Bench() : base(Element("<Title><Name>Bench</Name></Title>"))
			{
				sound = new Sound(4, 22050, 1f);
			}
		}

		private static XmlElement Element(string xml)
		{
			XmlDocument document = new XmlDocument();
			document.LoadXml(xml);
			return document.DocumentElement;
		}

		private static void Write(YM2612 chip, bool part2, params int[] pairs)
		{
			for (int i = 0; i < pairs.Length; i += 2)
			{
				chip.WriteAddress(part2, (byte)pairs[i]);
				chip.WriteData(part2, (byte)pairs[i + 1]);
			}
		}

		/// <summary>
		/// The largest output queued on the chip's channel ch since the last call, and the last.
		/// </summary>
		private static (float peak, float last) Drain(Device bench, int ch)
		{
			SoundChannel channel = bench.sound.channel[4 + ch];
			float peak = 0, last = channel.lastChangedVolume;
			while (channel.HasNextEvent())
			{
				last = (float)channel.GetNextEvent().value;
				peak = Math.Max(peak, Math.Abs(last));
			}
			return (peak, last);
		}

		[Fact]
		public void TimerAOverflowSetsItsFlagWhenLetUntilReset()
		{
			Bench bench = new Bench();
			YM2612 chip = new YM2612(bench, CLOCK, bench.sound);
			Write(chip, false, 0x24, 0xFF, 0x25, 0x01, 0x27, 0x01);   // 1021: three samples; run
			chip.Run(SAMPLE * 3);
			Assert.Equal(0, chip.Read());                             // not let set its flag

			Write(chip, false, 0x27, 0x05);                           // let it; keeps counting
			chip.Run(SAMPLE * 2);
			Assert.Equal(0, chip.Read());
			chip.Run(SAMPLE);
			Assert.Equal(1, chip.Read());

			Write(chip, false, 0x27, 0x15);                           // reset the flag
			Assert.Equal(0, chip.Read());
		}

		[Fact]
		public void KeyedOnChannelSoundsOnItsOwnChannelAndReleases()
		{
			Bench bench = new Bench();
			YM2612 chip = new YM2612(bench, CLOCK, bench.sound);
			Write(chip, false,
				0xB0, 0x07, 0xB4, 0xC0,                              // channel 1: algorithm 7, left and right
				0x3C, 0x01, 0x4C, 0x00, 0x5C, 0x1F, 0x8C, 0x0F,      // operator 4: MUL 1, TL 0, AR 31, RR 15
				0xA4, 0x22, 0xA0, 0x69,                              // block 4, F-number 0x269: 250 Hz
				0x28, 0x80);                                         // key on operator 4
			chip.Run(SAMPLE * 2000);
			Assert.True(Drain(bench, 0).peak > 0.3f);
			Assert.Equal(0, Drain(bench, 1).peak);

			Write(chip, false, 0x28, 0x00);                           // key off
			chip.Run(SAMPLE * 2000);
			Assert.Equal(0, Drain(bench, 0).last);
		}

		[Fact]
		public void DacReplacesChannelSix()
		{
			Bench bench = new Bench();
			YM2612 chip = new YM2612(bench, CLOCK, bench.sound);
			Write(chip, true, 0xB6, 0xC0);                            // channel 6 on both sides
			Write(chip, false, 0x2B, 0x80, 0x2A, 0xC0);               // DAC on, 0xC0: half up
			chip.Run(SAMPLE * 10);
			Assert.Equal(0.25f, Drain(bench, 5).last, 3);
		}
	}
}
