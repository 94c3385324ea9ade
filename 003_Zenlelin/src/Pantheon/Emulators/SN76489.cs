/*
 * Emulates a four-channel sound generator with three square-wave tones and one noise channel,
 * turning register bytes into timed events on a Sound object. The constructor reads flags from the
 * device's "Sound" element and picks one of two modes. In pattern mode it builds square and noise
 * bit patterns up front, and each Write posts frequency, volume and pattern events. In generated
 * mode Write only updates per-channel dividers and volumes, and Run, fed with cycle counts, steps
 * counters and posts a volume event at each level change. Write(byte) serves a single register
 * port, Write(bool, byte) serves split tone and noise ports with a latch each, and GetSnapshot and
 * SetSnapshot must keep the same field order.
 */
using Pantheon.Utils;

namespace Pantheon.Emulators
{
	public class SN76489
	{
		// constants
		public const int SOUND_CHANNELS = 4;
		public const int NOISE_CHANNEL  = 3;
		
		// object references
		public Device device;
		public Sound sound;
		
		// variables
		public bool generated;
		/// <summary>
		/// In pattern mode, set means Write(bool, byte) takes a volume byte's low nibble directly
		/// as the level instead of as an attenuation; generated mode ignores it.
		/// </summary>
		public bool inverted;
		/// <summary>
		/// When set, linking the noise rate to channel 2 also posts a RESET event on the noise
		/// channel.
		/// </summary>
		public bool noiseFix;
		/// <summary>
		/// When set, both noise tables stay all false, so the noise channel plays nothing in
		/// pattern mode.
		/// </summary>
		public bool noiseOff;
		/// <summary>
		/// Silence does nothing unless this is set.
		/// </summary>
		public bool stopFix;
		/// <summary>
		/// Every rate formula uses inputClock / 32 * 2 in integer math as its numerator.
		/// </summary>
		public int inputClock;
		/// <summary>
		/// tapBit1 and tapBit2 are the register bits fed back by the noise shift register, and
		/// feedbackBit is where that feedback enters; periodic noise uses tapBit1 alone and white
		/// noise XORs both.
		/// </summary>
		public int tapBit1;
		public int tapBit2;
		public int feedbackBit;
		
		// private variables
		private bool[] PURETONE_PATTERN;
		/// <summary>
		/// The pattern-mode waveforms are handed to Sound in PATTERN events; in generated mode they
		/// stay null.
		/// </summary>
		private bool[] WHITENOISE_PATTERN;
		private bool[] PERIODIC_PATTERN;
		
		/// <summary>
		/// Cycles from Run that have not yet made up a whole 16-cycle tick.
		/// </summary>
		private int     cycleCounter;
		/// <summary>
		/// The last single-port byte with bit 7 set; a later data byte takes its channel and type
		/// from it, and for tones its low nibble becomes the low four divider bits.
		/// </summary>
		private byte    latchedRegister;
		/// <summary>
		/// True while the noise follows tone channel 2, so that a channel-2 divider write also
		/// retunes channel 3.
		/// </summary>
		private bool    useChannel2Freq;
		/// <summary>
		/// Channel 2's rate in the units sent to Sound, kept so the noise can adopt it when linked;
		/// it is 0 until channel 2 is first written.
		/// </summary>
		private float   lastChannel2Freq;
		/// <summary>
		/// The split-port latches, one per port, used only by Write(bool, byte).
		/// </summary>
		private byte    latchedRegisterNoise;
		private byte    latchedRegisterTone;
		private float[] volumeScale = new float[] {
			0.0000f, 0.0398f, 0.0501f, 0.0631f, 0.0794f, 0.1000f, 0.1259f, 0.1585f,
			0.2004f, 0.2512f, 0.3162f, 0.3981f, 0.5011f, 0.6210f, 0.7943f, 1.0000f
		};
		/// <summary>
		/// Multiplies every level sent in a VOLUME event.
		/// </summary>
		public float volumeFactor = 1.0f;
		
		/// <summary>
		/// Generated-mode state per channel: raw dividers, volumes from 0 to 15 with 15 loudest,
		/// ticks since the last toggle or shift, +1/−1 for tones or the shift register for noise,
		/// and the last level sent.
		/// </summary>
		private int[] channelFrequency = new int[SOUND_CHANNELS];
		private int[] channelVolume    = new int[SOUND_CHANNELS];
		private int[] channelCounter   = new int[SOUND_CHANNELS];
		private int[] channelValue     = new int[SOUND_CHANNELS];
		private int[] channelOutput    = new int[SOUND_CHANNELS];

		//==================================================
		
		public SN76489(Device device, int inputClock, int tapBit1, int tapBit2, int feedbackBit)
		{
			this.device    = device;
			this.inputClock = inputClock;
			this.tapBit1 = tapBit1;
			this.tapBit2 = tapBit2;
			this.feedbackBit = feedbackBit;

			// The volume attribute scales the gain; every other attribute is a flag that acts by
			// its presence alone, whatever its value.
			float volume = 1.0f;
			if (DOM.HasChild(device.programElem, "Sound")) {
				if (DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "volume"))   { volume     = DOM.GetAttributeFloat(DOM.GetChild(device.programElem, "Sound"), "volume"); }
				if (DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "generated")) { generated  = true; }
				if (DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "inverted"))  { inverted   = true; }
				if (DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "noiseFix"))  { noiseFix   = true; }
				if (DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "noiseOff"))  { noiseOff   = true; }
				if (DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "stopFix"))   { stopFix    = true; }
			}
			if (device is SNK_NeoGeoPocket || device is Sega_SG1000) { volume *= 0.75f; }
			
			// Integer math: with an inputClock of 3200000 the second argument is 3200000 / 32 =
			// 100000, times 2 = 200000, divided by 10 = 20000; the third argument is 0.35 times
			// the configured volume.
			sound = new Sound(SOUND_CHANNELS, inputClock / 32 * 2 / 10, 0.35f * volume);
			// Write and Silence reach the Sound through device.sound, so it must be set before any
			// write arrives.
			device.sound = sound;
			
			if (!generated) {
				
				// The two-step true/false pattern is one cycle of a square wave.
				PURETONE_PATTERN = new bool[2];
				PURETONE_PATTERN[0] = true;
				PURETONE_PATTERN[1] = false;
				
				// Each noise table holds 32768 steps from a shift register seeded with 0x8000,
				// recording bit 0 before each shift; the periodic table feeds back only tapBit1.
				PERIODIC_PATTERN = new bool[1 << (16 - 1)];
				if (!noiseOff) {
					int n = 0x8000;
					for (int i = 0; i < PERIODIC_PATTERN.Length; i++) {
						PERIODIC_PATTERN[i] = (n & 1) == 1;
						int feedback = (n & (1 << tapBit1)) >> tapBit1;
						n = (n >> 1) | (feedback << feedbackBit);
					}
				}
				
				WHITENOISE_PATTERN = new bool[1 << (16 - 1)];
				if (!noiseOff) {
					int n = 0x8000;
					for (int i = 0; i < WHITENOISE_PATTERN.Length; i++) {
						WHITENOISE_PATTERN[i] = (n & 1) == 1;
						// White noise feeds back the XOR of both taps.
						int feedback = ((n & (1 << tapBit1)) >> tapBit1) ^ ((n & (1 << tapBit2)) >> tapBit2);
						n = (n >> 1) | (feedback << feedbackBit);
					}
				}
				
				// Tones start as square waves and channel 3 starts as white noise, all at time 0.
				sound.AddEvent(0, 0, SoundEvent.Target.PATTERN, PURETONE_PATTERN);
				sound.AddEvent(1, 0, SoundEvent.Target.PATTERN, PURETONE_PATTERN);
				sound.AddEvent(2, 0, SoundEvent.Target.PATTERN, PURETONE_PATTERN);
				sound.AddEvent(3, 0, SoundEvent.Target.PATTERN, WHITENOISE_PATTERN);
			}
			else {
				// Tones start at +1, so Run's sign flip swings them between +volume and −volume;
				// the noise register starts with bit 16 set.
				channelValue[0] = 1;
				channelValue[1] = 1;
				channelValue[2] = 1;
				channelValue[3] = 0x00010000;
			}
		}
		
		//==================================================

		public void Write(byte val)
		{
			// A byte with bit 7 set is a latch byte: bits 5–6 pick the channel and bit 4 picks
			// volume over tone/noise data. For example, 0x9F is channel 0 at attenuation 15,
			// giving level 0, while 0x90 gives level 15.
			if (BitLogic.IsSet(0x80, val)) {
				int channel = (val >> 5) & 0x03;
				if (BitLogic.IsSet(0x10, val)) {
					// volume
					if (generated) {
						channelVolume[channel] = (15 - (val & 0x0F));
					}
					else {
						device.sound.AddEvent(channel, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, (15 - (val & 0x0F)) / 15.0f * volumeFactor);
					}
				}
				else if (channel == 3) {
					// noise control
					if (BitLogic.IsSet(0x04, val)) { device.sound.AddEvent(channel, device.GetCurrentTimeMS(), SoundEvent.Target.PATTERN, WHITENOISE_PATTERN); }
					else                           { device.sound.AddEvent(channel, device.GetCurrentTimeMS(), SoundEvent.Target.PATTERN, PERIODIC_PATTERN);   }
					
					// Rate bits 0–2 pick a fixed noise rate, and 3 links the noise to channel 2.
					if ((val & 0x03) == 0x03) {
						// control to use tone channel 2 frequency
						useChannel2Freq = true;
						device.sound.AddEvent(channel, device.GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, lastChannel2Freq);
						if (noiseFix) { device.sound.AddEvent(channel, device.GetCurrentTimeMS(), SoundEvent.Target.RESET, null); }
					}
					else {
						// noise has local frequency
						useChannel2Freq  = false;
						// Generated mode stores the divider, 16, 32, 64 or 128, instead of a rate.
						if (generated) { channelFrequency[3] = (1 << (val & 0x03)) * 16; }
						// With an inputClock of 3200000 the numerator is 200000, so rate bits 0, 1
						// and 2 give 12500, 6250 and 3125.
						float freq = (inputClock / 32 * 2) / ((1 << (val & 0x03)) * 16);
						device.sound.AddEvent(channel, device.GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, freq);
					}
				}
				
				// A tone latch byte posts nothing; its low nibble waits here until the data byte
				// completes the divider.
				latchedRegister = val;
			}
			else {
				// low frequency value
				int channel = (latchedRegister >> 5) & 0x03;
				if (BitLogic.IsSet(0x10, latchedRegister)) {
					// volume
					if (generated) {
						channelVolume[channel] = (15 - (val & 0x0F));
					}
					else {
						device.sound.AddEvent(channel, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, (15 - (val & 0x0F)) / 15.0f * volumeFactor);
					}
				}
				else if (channel == 3) {
					// noise control
					if (BitLogic.IsSet(0x04, val)) { device.sound.AddEvent(channel, device.GetCurrentTimeMS(), SoundEvent.Target.PATTERN, WHITENOISE_PATTERN); }
					else                           { device.sound.AddEvent(channel, device.GetCurrentTimeMS(), SoundEvent.Target.PATTERN, PERIODIC_PATTERN);   }
					
					if ((val & 0x03) == 0x03) {
						// control to use tone channel 2 frequency
						useChannel2Freq = true;
						device.sound.AddEvent(channel, device.GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, lastChannel2Freq);
						if (noiseFix) { device.sound.AddEvent(channel, device.GetCurrentTimeMS(), SoundEvent.Target.RESET, null); }
					}
					else {
						// noise has local frequency
						useChannel2Freq = false;
						if (generated) { channelFrequency[3] = (1 << (val & 0x03)) * 16; }
						float freq = (inputClock / 32 * 2) / ((1 << (val & 0x03)) * 16);
						device.sound.AddEvent(channel, device.GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, freq);
					}
				}
				else {
					// tone channel frequency
					float freq = ((val & 0x3F) << 4) + (latchedRegister & 0x0F);
					// A divider of 0 counts as 1, and a divider of 1 also posts a RESET on that
					// channel.
					if (freq == 0) { freq = 1; }
					if (freq == 1) { device.sound.AddEvent(channel, device.GetCurrentTimeMS(), SoundEvent.Target.RESET, null); }
					float newFreq = (inputClock / 32 * 2) / freq;
					// A rate at or above the Sound sample rate is raised to twice the sample rate.
					if (newFreq >= device.sound.sampleRate) { newFreq = device.sound.sampleRate * 2; }
					// Generated mode keeps the raw divider, which Run compares with its tick
					// counter.
					if (generated) { channelFrequency[channel] = ((val & 0x3F) << 4) + (latchedRegister & 0x0F); }
					else           { device.sound.AddEvent(channel, device.GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, newFreq); }
					// Channel 2's rate is kept even while the noise is unlinked, so a later noise
					// byte with rate bits 3 can pick it up.
					if (channel == 2) {
						lastChannel2Freq = newFreq;
						if (useChannel2Freq) {
							// update local noise frequency
							if (generated) { channelFrequency[3] = ((val & 0x3F) << 4) + (latchedRegister & 0x0F); }
							else           { device.sound.AddEvent(3, device.GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, lastChannel2Freq); }
						}
					}
				}
			}
		}

		/// <summary>
		/// The noise argument names the port a byte came from, and each port keeps its own latch.
		/// Latch-byte volumes work on either port, but noise control, data-byte volumes and the
		/// channel-2 rate that the noise follows come only through the noise port, and tone
		/// dividers only through the tone port.
		/// </summary>
		public void Write(bool noise, byte val)
		{
			if (BitLogic.IsSet(0x80, val)) {
				int channel = (val >> 5) & 0x03;
				if (BitLogic.IsSet(0x10, val)) {
					// volume
					if (generated) {
						channelVolume[channel] = (15 - (val & 0x0F));
					}
					else {
						// With inverted set, the low nibble is used as the level as it stands;
						// otherwise it is 15 minus the nibble, as in Write(byte).
						device.sound.AddEvent(channel, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, ((15 - (inverted ? (15 - (val & 0x0F)) : (val & 0x0F))) / 15.0f * volumeFactor));
					}
				}
				else if (noise && channel == 3) {
					// noise control
					if (BitLogic.IsSet(0x04, val)) { device.sound.AddEvent(channel, device.GetCurrentTimeMS(), SoundEvent.Target.PATTERN, WHITENOISE_PATTERN); }
					else                           { device.sound.AddEvent(channel, device.GetCurrentTimeMS(), SoundEvent.Target.PATTERN, PERIODIC_PATTERN);   }
					
					if ((val & 0x03) == 0x03) {
						// control to use tone channel 2 frequency
						useChannel2Freq = true;
						device.sound.AddEvent(channel, device.GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, lastChannel2Freq);
						if (noiseFix) { device.sound.AddEvent(channel, device.GetCurrentTimeMS(), SoundEvent.Target.RESET, null); }
					}
					else {
						// noise has local frequency
						useChannel2Freq = false;
						if (generated) { channelFrequency[3] = (1 << (val & 0x03)) * 16; }
						float freq = (inputClock / 32 * 2) / ((1 << (val & 0x03)) * 16);
						device.sound.AddEvent(channel, device.GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, freq);
					}
				}
				
				if (noise) { latchedRegisterNoise = val; }
				else       { latchedRegisterTone  = val; }
			}
			else {
				// low frequency value
				int channel = ((noise ? latchedRegisterNoise : latchedRegisterTone) >> 5) & 0x03;
				// A data-byte volume takes effect only when it comes through the noise port.
				if (BitLogic.IsSet(0x10, noise ? latchedRegisterNoise : latchedRegisterTone)) {
					// volume
					if (noise) {
						if (generated) {
							channelVolume[channel] = (15 - (val & 0x0F));
						}
						else {
							device.sound.AddEvent(channel, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, ((15 - (inverted ? (15 - (val & 0x0F)) : (val & 0x0F))) / 15.0f * volumeFactor));
						}
					}
				}
				else if (noise && channel == 3) {
					// noise control
					if (BitLogic.IsSet(0x04, val)) { device.sound.AddEvent(channel, device.GetCurrentTimeMS(), SoundEvent.Target.PATTERN, WHITENOISE_PATTERN); }
					else                           { device.sound.AddEvent(channel, device.GetCurrentTimeMS(), SoundEvent.Target.PATTERN, PERIODIC_PATTERN);   }
					
					if ((val & 0x03) == 0x03) {
						// control to use tone channel 2 frequency
						useChannel2Freq = true;
						device.sound.AddEvent(channel, device.GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, lastChannel2Freq);
						if (noiseFix) { device.sound.AddEvent(channel, device.GetCurrentTimeMS(), SoundEvent.Target.RESET, null); }
					}
					else {
						// noise has local frequency
						useChannel2Freq = false;
						if (generated) { channelFrequency[3] = (1 << (val & 0x03)) * 16; }
						float freq = (inputClock / 32 * 2) / ((1 << (val & 0x03)) * 16);
						device.sound.AddEvent(channel, device.GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, freq);
					}
				}
				else if (noise && channel == 2) {
					// noise channel frequency
					float freq = ((val & 0x3F) << 4) + ((noise ? latchedRegisterNoise : latchedRegisterTone) & 0x0F);
					// On the noise port a channel-2 divider only sets the rate the noise can
					// follow. It never retunes tone channel 2, and neither the sample-rate cap nor
					// RESET applies.
					if (freq == 0) { freq = 1; }
					float newFreq = (inputClock / 32 * 2) / freq;
					lastChannel2Freq = newFreq;
					if (useChannel2Freq) {
						// update local noise frequency
						if (generated) { channelFrequency[3] = ((val & 0x3F) << 4) + ((noise ? latchedRegisterNoise : latchedRegisterTone) & 0x0F); }
						else           { device.sound.AddEvent(3, device.GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, lastChannel2Freq); }
					}
				}
				else if (!noise && channel != 3) {
					// tone channel frequency
					float freq = ((val & 0x3F) << 4) + ((noise ? latchedRegisterNoise : latchedRegisterTone) & 0x0F);
					// Tone-port dividers follow the same rules as in Write(byte), but they never
					// update lastChannel2Freq.
					if (freq == 0) { freq = 1; }
					if (freq == 1) { device.sound.AddEvent(channel, device.GetCurrentTimeMS(), SoundEvent.Target.RESET, null); }
					float newFreq = (inputClock / 32 * 2) / freq;
					if (newFreq >= device.sound.sampleRate) { newFreq = device.sound.sampleRate * 2; }
					if (generated) { channelFrequency[channel] = ((val & 0x3F) << 4) + ((noise ? latchedRegisterNoise : latchedRegisterTone) & 0x0F); }
					else           { device.sound.AddEvent(channel, device.GetCurrentTimeMS(), SoundEvent.Target.FREQUENCY, newFreq); }
				}
			}
		}

		public void Silence()
		{
			// Only volumes are zeroed, so frequencies and patterns stay in place for later writes.
			if (!stopFix) { return; }
			
			device.sound.AddEvent(0, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, 0.0f);
			device.sound.AddEvent(1, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, 0.0f);
			device.sound.AddEvent(2, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, 0.0f);
			device.sound.AddEvent(3, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, 0.0f);
		}
		
		//==================================================

		public void Run(int cycles)
		{
			// In pattern mode Sound handles waveform timing, so the cycles are ignored.
			if (!generated) { return; }
			
			cycleCounter += cycles;
			// Every 16 cycles make one tick and the rest carry over: Run(40) from zero gives two
			// ticks and keeps 8.
			while (cycleCounter >= 16) {
				cycleCounter -= 16;
				
				for (int i = 0; i < SOUND_CHANNELS; i++) {
					channelCounter[i]++;
					
					if (i != NOISE_CHANNEL) {
						// A tone toggles when its counter matches the divider's low 10 bits, so
						// half a period lasts as many ticks as the divider: 254 toggles every 254
						// × 16 = 4064 cycles. Dividers of 0 and 1 never toggle and hold their
						// level.
						if (channelFrequency[i] > 1 && (channelCounter[i] & 0x03FF) == (channelFrequency[i] & 0x03FF)) {
							channelValue[i] = -channelValue[i];
							channelCounter[i] = 0;
						}					
					}
					else {
						// The noise register shifts when half the counter matches the low 10 bits
						// of its frequency value.
						if (((channelCounter[i] >> 1) & 0x03FF) == (channelFrequency[i] & 0x03FF)) {
							// The shift uses the same taps as the pattern tables; with a noise
							// divider of 16 the counter first matches at 32, giving one shift
							// every 512 cycles.
							int feedback = ((channelValue[i] & (1 << tapBit1)) >> tapBit1) ^ ((channelValue[i] & (1 << tapBit2)) >> tapBit2);
							channelValue[i] = (channelValue[i] >> 1) | (feedback << feedbackBit);
							channelCounter[i] = 0;
						}
					}
					
					// A tone outputs ±volume, and the noise outputs either its volume or 0, taken
					// from bit 0 of the register.
					int nOutput = channelVolume[i] * (i != NOISE_CHANNEL ? channelValue[i] : channelValue[i] & 0x00000001);
					// Only a change posts an event, so a steady channel adds none; the level sent
					// is nOutput / 15 × volumeFactor, from −volumeFactor to +volumeFactor.
					if (channelOutput[i] != nOutput) {
						channelOutput[i] = nOutput;
						sound.AddEvent(i, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, (nOutput / 15.0f) * volumeFactor);
					}
				}
			}
		}

		//==================================================

		public bool GetSnapshot(Snapshot snapshot)
		{
			// The layout is the latch, the link flag and the channel-2 rate, then the two
			// split-port latches on NeoGeoPocket devices, then cycleCounter and 20 channel ints in
			// generated mode.
			snapshot.Write(latchedRegister);
			snapshot.Write(useChannel2Freq);
			snapshot.Write(lastChannel2Freq);
			if (device is SNK_NeoGeoPocket) {
				snapshot.Write(latchedRegisterNoise);
				snapshot.Write(latchedRegisterTone);
			}
			
			if (generated) {
				snapshot.Write(cycleCounter);
				snapshot.Write(channelFrequency[0]);
				snapshot.Write(channelFrequency[1]);
				snapshot.Write(channelFrequency[2]);
				snapshot.Write(channelFrequency[3]);
				snapshot.Write(channelVolume[0]);
				snapshot.Write(channelVolume[1]);
				snapshot.Write(channelVolume[2]);
				snapshot.Write(channelVolume[3]);
				snapshot.Write(channelCounter[0]);
				snapshot.Write(channelCounter[1]);
				snapshot.Write(channelCounter[2]);
				snapshot.Write(channelCounter[3]);
				snapshot.Write(channelValue[0]);
				snapshot.Write(channelValue[1]);
				snapshot.Write(channelValue[2]);
				snapshot.Write(channelValue[3]);
				snapshot.Write(channelOutput[0]);
				snapshot.Write(channelOutput[1]);
				snapshot.Write(channelOutput[2]);
				snapshot.Write(channelOutput[3]);
			}
			
			return true;
		}

		public bool SetSnapshot(Snapshot snapshot)
		{
			// SetSnapshot must read in GetSnapshot's order; it posts no events, so the levels,
			// rates and patterns Sound already holds are not re-sent.
			latchedRegister = snapshot.ReadByte();
			useChannel2Freq = snapshot.ReadBoolean();
			lastChannel2Freq = snapshot.ReadFloat();
			if (device is SNK_NeoGeoPocket) {
				latchedRegisterNoise = snapshot.ReadByte();
				latchedRegisterTone = snapshot.ReadByte();
			}
			
			// The generated flag comes from configuration, not from the snapshot, so these reads
			// line up only if the writer had the same setting and device type.
			if (generated) {
				cycleCounter = snapshot.ReadInt();
				channelFrequency[0] = snapshot.ReadInt();
				channelFrequency[1] = snapshot.ReadInt();
				channelFrequency[2] = snapshot.ReadInt();
				channelFrequency[3] = snapshot.ReadInt();
				channelVolume[0] = snapshot.ReadInt();
				channelVolume[1] = snapshot.ReadInt();
				channelVolume[2] = snapshot.ReadInt();
				channelVolume[3] = snapshot.ReadInt();
				channelCounter[0] = snapshot.ReadInt();
				channelCounter[1] = snapshot.ReadInt();
				channelCounter[2] = snapshot.ReadInt();
				channelCounter[3] = snapshot.ReadInt();
				channelValue[0] = snapshot.ReadInt();
				channelValue[1] = snapshot.ReadInt();
				channelValue[2] = snapshot.ReadInt();
				channelValue[3] = snapshot.ReadInt();
				channelOutput[0] = snapshot.ReadInt();
				channelOutput[1] = snapshot.ReadInt();
				channelOutput[2] = snapshot.ReadInt();
				channelOutput[3] = snapshot.ReadInt();
			}
			
			return true;
		}
	}
}
