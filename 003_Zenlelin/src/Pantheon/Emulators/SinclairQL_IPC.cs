/*
 * Emulates the link to a second processor that the main CPU drives one bit per write. Received
 * shifts in a 4-bit command and any parameter bits MSB first. A command with a reply then switches
 * to send mode, where each clocking write puts the next reply bit, MSB first, into bit 128 of
 * status for the CPU to read through Read. CheckKeyboard and IsKeyDown share keyboardMatrix for
 * edge detection, and new presses go into keyboardBuffer. Run advances a millisecond and second
 * clock and drives the square-wave sound that the sound command set up, while GetSnapshot and
 * SetSnapshot save and restore that state in one fixed order.
 */
using Pantheon.Utils;
using System;
using System.Collections.Generic;

namespace Pantheon.Emulators
{
    public class SinclairQL_IPC
	{
		/// <summary>
		/// Values of mode: RECEIVE while command and parameter bits are shifted in, SEND while
		/// reply bits are shifted out.
		/// </summary>
		public const bool RECEIVE = false;
		public const bool SEND = true;

		/// <summary>
		/// CPU cycles per emulated millisecond, so 7500000 cycles make one second; PitchCycles uses
		/// the same rate.
		/// </summary>
		const int MILLISECOND_TICKS = 7500;
		/// <summary>
		/// Run calls UpdateSound once per this many cycles, so sound durations and step intervals
		/// count in 540-cycle units.
		/// </summary>
		const int SOUND_TICKS = 540;

        /// <summary>
        /// Command codes are the 4-bit values the CPU sends first; Received also uses some of them
        /// as bit masks and bit patterns for the written byte.
        /// </summary>
        public const int COMMAND_NONE = -1;
        public const int COMMAND_RESET = 0;
        public const int COMMAND_STATUS = 1;
        public const int COMMAND_OPEN_RS232_1 = 2;
        public const int COMMAND_OPEN_RS232_2 = 3;
        public const int COMMAND_CLOSE_RS232_1 = 4;
        public const int COMMAND_CLOSE_RS232_2 = 5;
        public const int COMMAND_READ_RS232_1 = 6;
        public const int COMMAND_READ_RS232_2 = 7;
        public const int COMMAND_READ_KEYBOARD = 8;
        public const int COMMAND_READ_KEYBOARD_D = 9;
        public const int COMMAND_INITIATE_SOUND = 10;
        public const int COMMAND_KILL_SOUND = 11;
        public const int COMMAND_MICRODRIVE_RS = 12;
        public const int COMMAND_CHANGE_BAUDRATE = 13;
        public const int COMMAND_RANDOM_NUM_GEN = 14;
        public const int COMMAND_TEST = 15;

		bool mode = RECEIVE;
		/// <summary>
		/// Shift register: incoming bits enter at bit 0, and replies are taken from bit counter-1
		/// downward.
		/// </summary>
		long data = 0;
		/// <summary>
		/// Bits received so far in receive mode, or reply bits still to send in send mode.
		/// </summary>
		int counter = 0;
		/// <summary>
		/// Command being handled, or COMMAND_NONE while the next 4 bits form a new command.
		/// </summary>
		int command = -1;
		/// <summary>
		/// Queued key-press words, with modifiers in the high byte and the key code in the low
		/// byte; COMMAND_READ_KEYBOARD takes the oldest first.
		/// </summary>
		List<ushort> keyboardBuffer = new List<ushort>();
		
		/// <summary>
		/// Divisor applied to each new sound duration; it must be non-zero because Received divides
		/// by it.
		/// </summary>
		public int divSoundDuration = 1;
		/// <summary>
		/// Remaining sound time in UpdateSound steps; zero means silent, and this value also sets
		/// the sound bit of the status reply.
		/// </summary>
		int soundDuration = 0;
		int soundPitch1 = 0;
		int soundPitch2 = 0;
		int soundPitchStepInterval = 0;
		int soundPitchStep = 0;
		int soundWrap = 0;
		int soundRandomness = 0;
		int soundFuziness = 0;
		/// <summary>
		/// Current pitch, moved by soundPitchStep between soundPitch1 and soundPitch2.
		/// </summary>
		int soundPitch = 0;
		int soundPitchStepCounter = 0;
		int soundWrapCounter = 0;
		bool soundToggle = false;

		/// <summary>
		/// Cycles left over from Run toward the next millisecond.
		/// </summary>
		int msCounter = 0;
		/// <summary>
		/// Milliseconds within the current second, 0 to 999.
		/// </summary>
		int msecCounter = 0;
		/// <summary>
		/// Seconds counter, set from the host clock at construction and advanced by Run.
		/// </summary>
		public uint secCounter = 0;

		/// <summary>
		/// Byte the CPU reads back: bit 128 carries the current reply bit, and bit 64 starts set
		/// and is cleared by each exchange.
		/// </summary>
		public byte status = (byte)BitLogic.SetBit(64, true);
		int sndCounter = 0;
		int pitchCounter = 0;
		/// <summary>
		/// Selects Received_ instead of the default decoding in Received.
		/// </summary>
		public bool commFix = false;
		/// <summary>
		/// Lets Received_ answer the two serial-open commands instead of rejecting them.
		/// </summary>
		public bool rs232Fix = false;
		/// <summary>
		/// Key states from the last scan, indexed by (col &lt;&lt; 3) | row, where 8 means down;
		/// CheckKeyboard and IsKeyDown share this array.
		/// </summary>
		byte[] keyboardMatrix = new byte[64];

		public Sinclair_QL device;
		
		Random random = new Random();

		public SinclairQL_IPC(Sinclair_QL device)
		{
			this.device = device;
			// Seconds from a fixed local-time epoch to now, truncated into the uint clock.
			DateTime date1 = new DateTime(1961, 1, 1);
			TimeSpan diff = DateTime.Now - date1;
            secCounter = (uint)diff.TotalSeconds;
        }

		/// <summary>
		/// Handles one CPU write. Its low nibble selects the action: with the bits worth 8 and 4
		/// set and bit 1 clear, the bit worth 2 is the next data bit in receive mode. With bits 8,
		/// 4 and 2 set and bit 1 clear, the write clocks out the next reply bit in send mode. Other
		/// patterns, or a write in the wrong mode, change nothing.
		/// </summary>
		public void Received(byte val)
		{
			if (commFix)
				Received_(val);
			else
			{
				if ((val & COMMAND_CHANGE_BAUDRATE) == COMMAND_MICRODRIVE_RS && mode == RECEIVE)
				{
					bool v = BitLogic.IsSet(2, val);
					// Bits arrive MSB first: after writes carrying 1, 0, 0, 0, data holds 8, which
					// is COMMAND_READ_KEYBOARD.
					data <<= 1;

					if (v)
						data |= 0x1;

					counter++;

					if (counter == 4 && command == COMMAND_NONE) //Got new command + parameter, check if it needs more interbus data
					{
						// Only the low nibble names the command; data and counter are cleared so
						// parameter bits are counted from zero.
						command = (int)(data & 0xF);
						data = 0;
						counter = 0;

						List<byte> bytes = new List<byte>();

						switch (command) //Do we have all the data for the command?
						{
							case COMMAND_STATUS:
                                mode = SEND;
                                counter = 8;

                                // CheckKeyboard runs first so that new presses are queued;
                                // IsKeyDown then reports only keys that were already down at the
                                // previous scan.
                                CheckKeyboard();
                                // Eight reply bits: 1 for a queued or held key, 2 while sound
                                // plays, and the rest zero.
                                data = BitLogic.SetBit(1, IsKeyDown() || keyboardBuffer.Count > 0) | BitLogic.SetBit(2, soundDuration > 0) | BitLogic.SetBit(4, false) | BitLogic.SetBit(8, false) | BitLogic.SetBit(16, false) | BitLogic.SetBit(32, false);
                                break;

							case COMMAND_READ_KEYBOARD:

								mode = SEND;
								counter = 4;
								data = 0;

								// A queued key is sent as its full 16-bit word; otherwise a 4-bit
								// reply of 8 goes out while a key stays held, or 0 when none is.
								if (keyboardBuffer.Count > 0)
								{
									counter = 16;
									data = keyboardBuffer[0];
									keyboardBuffer.RemoveAt(0);
								}
								else if (IsKeyDown())
									data = 0x8;
								break;

							// Keeps the command so that the next 4 bits are read as its parameter.
							case COMMAND_READ_KEYBOARD_D:
								break;

							case COMMAND_INITIATE_SOUND:
								// Silences any current sound and keeps the command so that the
								// next 64 bits are collected as sound parameters.
								soundDuration = 0;
								break;

							case COMMAND_KILL_SOUND:
								soundDuration = 0;
                                command = COMMAND_NONE;
								break;

							case COMMAND_MICRODRIVE_RS:

								break;

							case COMMAND_RANDOM_NUM_GEN:
                                // Sends 16 random bits in the range 0 to 65534; command returns to
                                // none because no parameter follows.
                                mode = SEND;
                                counter = 16;
                                data = random.Next(0, 65535);
                                command = COMMAND_NONE;
                                break;
							case COMMAND_TEST:
								break;

							default:
								System.Diagnostics.Debug.WriteLine("IPC command not supported " + command);
								break;
						}
					}
					else if (counter == 4) //Complete command
                    {
						switch (command)
                        {
							case COMMAND_READ_KEYBOARD_D:
                                mode = SEND;
                                counter = 8;
                                // The low 3 parameter bits n select key column 7 - n, and bit i of
                                // the 8-bit reply is set when row i in that column is down; for n
                                // = 2 the column is 5.
                                data = BitLogic.SetBit(1, device.IsKeyDown(0, 7 - (byte)(data & 0x7)))
									| BitLogic.SetBit(2, device.IsKeyDown(1, 7 - (byte)(data & 0x7)))
									| BitLogic.SetBit(4, device.IsKeyDown(2, 7 - (byte)(data & 0x7)))
									| BitLogic.SetBit(8, device.IsKeyDown(3, 7 - (byte)(data & 0x7)))
									| BitLogic.SetBit(16, device.IsKeyDown(4, 7 - (byte)(data & 0x7)))
									| BitLogic.SetBit(32, device.IsKeyDown(5, 7 - (byte)(data & 0x7)))
									| BitLogic.SetBit(64, device.IsKeyDown(6, 7 - (byte)(data & 0x7)))
									| BitLogic.SetBit(128, device.IsKeyDown(7, 7 - (byte)(data & 0x7)));

								command = COMMAND_NONE;
                                break;

                            case COMMAND_MICRODRIVE_RS:
								// The 4 parameter bits are dropped, and no reply is sent.
								counter = 0;
                                command = COMMAND_NONE;
                                break;
						}

					} else if (counter == 8) //Complete command
					{
						switch (command)
						{
							case COMMAND_TEST:

								// The 8 received bits stay in data, so they are sent back
								// unchanged.
								mode = SEND;
								counter = 8;
								command = COMMAND_NONE;
								break;
						}
					}
					else if (counter == 64 && command == COMMAND_INITIATE_SOUND)
					{
						// The 64 bits came MSB first, so soundPitch1 sits in the top byte and
						// fuzziness in the bottom nibble; each field is taken from the low end and
						// shifted off.
						soundFuziness = (int)(data & 0xf);
						data >>= 4;

						soundRandomness = (int)(data & 0xf);
						data >>= 4;

						soundWrap = (int)(data & 0xf);
						data >>= 4;

						soundPitchStep = (int)(data & 0xf);
						data >>= 4;

						// The two bytes are swapped into place and the duration's top bit is
						// dropped: low bits 0x0201 give 0x01 * 256 + 0x02 = 258.
						soundDuration = (int)((data & 0x7f) * 256 + ((data >> 8) & 0xff));
						data >>= 16;

						soundPitchStepInterval = (int)((data & 0xff) * 256 + ((data >> 8) & 0xff));
						data >>= 16;

						soundPitch2 = (int)data & 0xff;
						data >>= 8;

						soundPitch1 = (int)data & 0xff;
						data >>= 8;

						// InitSound normalises the fields before the division, so a zero duration
						// becomes int.MaxValue and is then divided as well.
						InitSound();

						soundDuration /= divSoundDuration;
						data = 0;
						counter = 0;
						command = COMMAND_NONE;
					}

					status = (byte)BitLogic.SetBit(64, RECEIVE, status);
				}
				else if ((val & COMMAND_TEST) == COMMAND_RANDOM_NUM_GEN && mode == SEND)
				{
                    // Each exchange clears bit 64 of status.
                    status = (byte)BitLogic.SetBit(64, RECEIVE, status);
					
					// Bit 128 takes data bit counter-1, so bits go out MSB first: with counter 8
					// and data 0x03, the first read gives 0 and the last two give 1.
					status = (byte)BitLogic.SetBit(128, ((data >> (counter - 1)) & 0x1) == 1, status);

                    counter--;

                    // After the last bit, the link returns to receive mode for a new command.
                    if (counter == 0)
                    {
                        mode = RECEIVE;
						command = COMMAND_NONE;
                        data = 0;
                    }
				}
            }
		}
        
		/// <summary>
		/// Alternative decoder used when commFix is set. It tests the clocking pattern first and
		/// lets any data-bit write cancel an unfinished reply. Unknown commands return to
		/// COMMAND_NONE, and the serial-open commands get a reply when rs232Fix is set.
		/// </summary>
		void Received_(byte val)
		{
			if ((val & COMMAND_TEST) == COMMAND_RANDOM_NUM_GEN && mode == SEND)
			{
				status = (byte)BitLogic.SetBit(64, RECEIVE, status);

				status = (byte)BitLogic.SetBit(128, ((data >> (counter - 1)) & 0x1) == 1, status);

				counter--;

				if (counter == 0)
				{
					mode = RECEIVE;
					command = COMMAND_NONE;
					data = 0;
				}
			}
			else if ((val & COMMAND_CHANGE_BAUDRATE) == COMMAND_MICRODRIVE_RS)
			{
				// A data bit arriving during a reply abandons that reply and starts receiving
				// afresh.
				if (mode == SEND)
				{
					mode = RECEIVE;
					command = COMMAND_NONE;
					counter = 0;
					data = 0;
				}
				
				bool v = BitLogic.IsSet(2, val);
				data <<= 1;

				if (v)
					data |= 0x1;

				counter++;

				if (counter == 4 && command == COMMAND_NONE) //Got new command + parameter, check if it needs more interbus data
				{
					command = (int)(data & 0xF);
					data = 0;
					counter = 0;

					List<byte> bytes = new List<byte>();

					switch (command) //Do we have all the data for the command?
					{
						case COMMAND_STATUS:
							mode = SEND;
							counter = 8;

							CheckKeyboard();
							data = BitLogic.SetBit(1, IsKeyDown() || keyboardBuffer.Count > 0) | BitLogic.SetBit(2, soundDuration > 0) | BitLogic.SetBit(4, false) | BitLogic.SetBit(8, false) | BitLogic.SetBit(16, false) | BitLogic.SetBit(32, false);
							break;
						case COMMAND_OPEN_RS232_1:
							if (rs232Fix)
							{
								// Reply is 4 bits: 1 for a queued or held key, 2 while sound
								// plays.
								mode = SEND;
								counter = 4;
								CheckKeyboard();
								data = BitLogic.SetBit(1, IsKeyDown() || keyboardBuffer.Count > 0) | BitLogic.SetBit(2, soundDuration > 0) | BitLogic.SetBit(4, false) | BitLogic.SetBit(8, false);
							}
							else
							{
									System.Diagnostics.Debug.WriteLine("IPC command not supported " + command);
									command = COMMAND_NONE;
							}
							break;

						case COMMAND_OPEN_RS232_2:
							if (rs232Fix)
							{
								mode = SEND;
								counter = 4;
								CheckKeyboard();
								data = BitLogic.SetBit(1, IsKeyDown() || keyboardBuffer.Count > 0) | BitLogic.SetBit(2, soundDuration > 0) | BitLogic.SetBit(4, false) | BitLogic.SetBit(8, false);
							}
							else
							{
									System.Diagnostics.Debug.WriteLine("IPC command not supported " + command);
									command = COMMAND_NONE;
							}
							break;

						case COMMAND_READ_KEYBOARD:

							mode = SEND;
							counter = 4;
							data = 0;

							if (keyboardBuffer.Count > 0)
							{
								counter = 16;
								data = keyboardBuffer[0];
								keyboardBuffer.RemoveAt(0);
							}
							else if (IsKeyDown())
								data = 0x8;
							break;

						case COMMAND_READ_KEYBOARD_D:
							break;

						case COMMAND_INITIATE_SOUND:
							soundDuration = 0;
							break;

						case COMMAND_KILL_SOUND:
							soundDuration = 0;
							command = COMMAND_NONE;
							break;

						case COMMAND_MICRODRIVE_RS:

							break;

						case COMMAND_RANDOM_NUM_GEN:
							mode = SEND;
							counter = 16;
							data = random.Next(0, 65535);
							command = COMMAND_NONE;
							break;
						case COMMAND_TEST:
							break;

						default:
							System.Diagnostics.Debug.WriteLine("IPC command not supported " + command);
							command = COMMAND_NONE;
							break;
					}
				}
				else if (counter == 4) //Complete command
				{
					switch (command)
					{
						case COMMAND_READ_KEYBOARD_D:
							mode = SEND;
							counter = 8;
							data = BitLogic.SetBit(1, device.IsKeyDown(0, 7 - (byte)(data & 0x7)))
								| BitLogic.SetBit(2, device.IsKeyDown(1, 7 - (byte)(data & 0x7)))
								| BitLogic.SetBit(4, device.IsKeyDown(2, 7 - (byte)(data & 0x7)))
								| BitLogic.SetBit(8, device.IsKeyDown(3, 7 - (byte)(data & 0x7)))
								| BitLogic.SetBit(16, device.IsKeyDown(4, 7 - (byte)(data & 0x7)))
								| BitLogic.SetBit(32, device.IsKeyDown(5, 7 - (byte)(data & 0x7)))
								| BitLogic.SetBit(64, device.IsKeyDown(6, 7 - (byte)(data & 0x7)))
								| BitLogic.SetBit(128, device.IsKeyDown(7, 7 - (byte)(data & 0x7)));

							command = COMMAND_NONE;
							break;

						case COMMAND_MICRODRIVE_RS:
							counter = 0;
							command = COMMAND_NONE;
							break;
					}

				}
				else if (counter == 8) //Complete command
				{
					switch (command)
					{
						case COMMAND_TEST:

							mode = SEND;
							counter = 8;
							command = COMMAND_NONE;
							break;
					}
				}
				else if (counter == 64 && command == COMMAND_INITIATE_SOUND)
				{
					soundFuziness = (int)(data & 0xf);
					data >>= 4;

					soundRandomness = (int)(data & 0xf);
					data >>= 4;

					soundWrap = (int)(data & 0xf);
					data >>= 4;

					soundPitchStep = (int)(data & 0xf);
					data >>= 4;

					soundDuration = (int)((data & 0x7f) * 256 + ((data >> 8) & 0xff));
					data >>= 16;

					soundPitchStepInterval = (int)((data & 0xff) * 256 + ((data >> 8) & 0xff));
					data >>= 16;

					soundPitch2 = (int)data & 0xff;
					data >>= 8;

					soundPitch1 = (int)data & 0xff;
					data >>= 8;

					InitSound();

					soundDuration /= divSoundDuration;
					data = 0;
					counter = 0;
					command = COMMAND_NONE;
				}

				status = (byte)BitLogic.SetBit(64, RECEIVE, status);
			}
		}

		/// <summary>
		/// Clears bit 64 and returns status with that bit clear, with bit 128 still holding the
		/// last reply bit.
		/// </summary>
		public byte Read()
		{
			byte ret = status;
			status = (byte)BitLogic.SetBit(64, RECEIVE, status);
			
			return status;
		}

		/// <summary>
		/// Scans all 8 x 8 keys except column 0 of rows 0 to 2, which are read only as modifiers. A
		/// key that is down now but was up in keyboardMatrix queues one word, and holding it queues
		/// nothing more. For example, row 3, column 2 with no modifier gives keyval 19 and the word
		/// 0x9813.
		/// </summary>
		void CheckKeyboard()
		{
			for (int row = 0; row < 8; row++)
			{
				for (int col = 0; col < 8; col++)
				{
					if (col != 0 || (row != 0 && row != 1 && row != 2)) //If Control, Shift or Alt just skip it (screws up stuff)
					{
						byte keyval = (byte)((col << 3) | row);
						bool isDown = device.IsKeyDown(row, col);

						bool wasDown = (keyboardMatrix[keyval] & 8) == 8;
						keyboardMatrix[keyval] = (byte)(isDown ? 8 : 0); //Key needs to be set one received
						
						if (wasDown != isDown)
						{
							if (isDown)
							{
								// The high byte always has bits 128, 16 and 8 set; bits 4, 2 and 1
								// come from the keys at rows 0, 1 and 2 of column 0.
								byte modifiers = (byte)(BitLogic.SetBit(128, true) /*IPC sees alt as shift*/| BitLogic.SetBit(16, true) | BitLogic.SetBit(8, true) | BitLogic.SetBit(4, device.IsKeyDown(0, 0)) | BitLogic.SetBit(2, device.IsKeyDown(1, 0)) | BitLogic.SetBit(1, device.IsKeyDown(2, 0)));

								keyboardBuffer.Add((ushort)(modifiers << 8 | keyval));
							}
						}
					}
				}
			}
		}

        /// <summary>
        /// True when a non-modifier key was down at the last scan and still is. It also stores each
        /// key's new state, so a key first seen here is recorded without being queued. It returns
        /// at the first held key, leaving the keys after it unscanned.
        /// </summary>
        bool IsKeyDown()
        {
            for (int row = 0; row < 8; row++)
            {
                for (int col = 0; col < 8; col++)
                {
                    if (col != 0 || (row != 0 && row != 1 && row != 2)) //If Control, Shift or Alt just skip it (screws up stuff)
                    {
                        byte keyval = (byte)((col << 3) | row);
                        bool isDown = device.IsKeyDown(row, col);

                        bool wasDown = (keyboardMatrix[(int)keyval] & 8) == 8;
                        keyboardMatrix[(int)keyval] = (byte)(isDown ? 8 : 0); //Key needs to be set one received

                        if (wasDown && isDown)
							return true;
                    }
                }
            }

			return false;
        }

		/// <summary>
		/// Half-period, in CPU cycles, of the tone for the current pitch plus a random part below
		/// soundFuziness + soundRandomness. For example, pitch 1 with no random part gives N of
		/// about 1176.7; 7500000 / N truncates to 6373, and half of that is 3186.
		/// </summary>
		int PitchCycles()
		{
			float N = 11336.256f / (soundPitch + random.Next(0, soundFuziness + soundRandomness) + 8.634f);
			return (int)(7500000.0f / N) / 2;
		}

		/// <summary>
		/// Prepares a new sound: a zero duration means endless, and zero pitches mean 256. A step
		/// nibble above 7 is read as signed, so 15 becomes -1. The pitches are swapped so that
		/// soundPitch1 is the start of a sweep in the step's direction; for step -1 with pitches 10
		/// and 40, the sound starts at 40.
		/// </summary>
		void InitSound()
		{
			if (soundDuration == 0)
				soundDuration = int.MaxValue;

			if (soundPitch1 == 0)
				soundPitch1 = 256;

			if (soundPitch2 == 0)
				soundPitch2 = 256;

			if (soundPitchStep > 7)
				soundPitchStep = -16 + soundPitchStep;

			if ((soundPitchStep > 0 && soundPitch1 > soundPitch2) || (soundPitchStep < 0 && soundPitch2 > soundPitch1))
			{
				int temp = soundPitch1;
				soundPitch1 = soundPitch2;
				soundPitch2 = temp;
			}

			soundPitch = soundPitch1;

			pitchCounter = PitchCycles();
			soundPitchStepCounter = soundPitchStepInterval;
			soundWrapCounter = soundWrap;
		}

		/// <summary>
		/// Called once per SOUND_TICKS cycles: it counts the duration down and moves the pitch by
		/// the step every soundPitchStepInterval calls. Passing soundPitch2 upward either restarts
		/// at soundPitch1 while wrap counts remain, or stops at soundPitch2 and reverses. Dropping
		/// below soundPitch1 sets soundPitch1 and either spends a wrap count or reverses.
		/// </summary>
		void UpdateSound()
		{
			if (soundDuration == 0)
				return;

			soundDuration--;

			soundPitchStepCounter--;

			if (soundPitchStepCounter <= 0)
			{
				soundPitch += soundPitchStep;
				
				if(soundPitchStep > 0 && soundPitch > soundPitch2) //Going up?
                {
					if (soundWrapCounter > 0)
					{
						soundPitch = soundPitch1;
						soundWrapCounter--;
					}
					else
                    {
						soundPitch = soundPitch2;
						soundPitchStep = -soundPitchStep;
					}
                }
				else if(soundPitchStep < 0 && soundPitch < soundPitch1) //Going down
				{
					if (soundWrapCounter > 0)
					{
						soundPitch = soundPitch1;
						soundWrapCounter--;
					}
					else
					{
						soundPitch = soundPitch1;
						soundPitchStep = -soundPitchStep;
					}
				}
				
				soundPitchStepCounter = soundPitchStepInterval;
			}
		}

		public void ResetRTC()
		{
			msCounter = 0;
			msecCounter = 0;
			secCounter = 0;
		}

		/// <summary>
		/// Advances the clocks and sound by the given CPU cycles; leftovers carry across calls, so
		/// splitting cycles among calls gives the same counts.
		/// </summary>
		public void Run(int cycles)
		{
			msCounter += cycles;

            while (msCounter >= MILLISECOND_TICKS)
            {
				msCounter -= MILLISECOND_TICKS;

                msecCounter++;

                if (msecCounter == 1000)
                {
					msecCounter = 0;
                    secCounter++;
                }
            }

			sndCounter += cycles;

			while (sndCounter >= SOUND_TICKS)
			{
				sndCounter -= SOUND_TICKS;
				UpdateSound();
			}

			// While a sound lasts, each expiry of pitchCounter flips the output level and adds a
			// volume event, which makes a square wave whose half-period comes from PitchCycles.
			if(soundDuration != 0 && pitchCounter > 0)
            {
				pitchCounter -= cycles;

				if(pitchCounter <= 0)
                {
					soundToggle = !soundToggle;
					device.sound.AddEvent(0, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, soundToggle ? 1.0f : 0.0f);
					pitchCounter = PitchCycles();
                }
            }
        }

		/// <summary>
		/// Writes link, sound and clock state in a fixed order, which SetSnapshot reads back in the
		/// same order and types; the key queue and keyboardMatrix are not saved.
		/// </summary>
		public bool GetSnapshot(Snapshot snapshot)
		{
			snapshot.Write(mode);
			snapshot.Write(status);
			snapshot.Write(data);
			snapshot.Write(counter);
			snapshot.Write(command);

			snapshot.Write(soundDuration);
			snapshot.Write(soundPitch1);
			snapshot.Write(soundPitch2);
			snapshot.Write(soundPitchStepInterval);
			snapshot.Write(soundPitchStep);
			snapshot.Write(soundWrap);
			snapshot.Write(soundRandomness);
			snapshot.Write(soundFuziness);
			snapshot.Write(soundPitch);
			snapshot.Write(pitchCounter);
			snapshot.Write(soundPitchStepCounter);
			snapshot.Write(soundWrapCounter);
			snapshot.Write(soundToggle);

			snapshot.Write(msCounter);
			snapshot.Write(msecCounter);
			snapshot.Write(secCounter);

			snapshot.Write(sndCounter);

			return true;
		}

		public bool SetSnapshot(Snapshot snapshot)
		{
			mode = snapshot.ReadBoolean();
			status = snapshot.ReadByte();
			data = snapshot.ReadLong();
			counter = snapshot.ReadInt();
			command = snapshot.ReadInt();

			soundDuration = snapshot.ReadInt();
			soundPitch1 = snapshot.ReadInt();
			soundPitch2 = snapshot.ReadInt();
			soundPitchStepInterval = snapshot.ReadInt();
			soundPitchStep = snapshot.ReadInt();
			soundWrap = snapshot.ReadInt();
			soundRandomness = snapshot.ReadInt();
			soundFuziness = snapshot.ReadInt();
			soundPitch = snapshot.ReadInt();
			pitchCounter = snapshot.ReadInt();
			soundPitchStepCounter = snapshot.ReadInt();
			soundWrapCounter = snapshot.ReadInt();
			soundToggle = snapshot.ReadBoolean();

			msCounter = snapshot.ReadInt();
			msecCounter = snapshot.ReadInt();
			secCounter = snapshot.ReadUInt();

			sndCounter = snapshot.ReadInt();
			// Queued keys are dropped on restore because the snapshot does not hold them.
			keyboardBuffer.Clear();

			return true;
		}

		/// <summary>
		/// Fills the first two dataBlock rows with the mode and command names; a row's Status is
		/// true when checkState is given and the compared field differs.
		/// </summary>
		public bool GetStatus(List<DataValue> dataBlock, SinclairQL_IPC checkState)
		{
			int index = -1;
			dataBlock[++index].Data = "Mode";
			dataBlock[index].Value = mode == SEND ? "Send" : "Receive";

			dataBlock[index].Status = (checkState != null) && (mode != checkState.mode);

			dataBlock[++index].Data = "Command";

			switch(command)
			{
				case -1:
					dataBlock[index].Value = "---";
					break;
				case COMMAND_RESET:
					dataBlock[index].Value = "Reset";
					break;
				case COMMAND_STATUS:
					dataBlock[index].Value = "Status";
					break;
				case COMMAND_OPEN_RS232_1:
					dataBlock[index].Value = "Open RS232-1";
					break;
				case COMMAND_OPEN_RS232_2:
					dataBlock[index].Value = "Open RS232-2";
					break;
				case COMMAND_CLOSE_RS232_1:
					dataBlock[index].Value = "Close RS232-1";
					break;
				case COMMAND_CLOSE_RS232_2:
					dataBlock[index].Value = "Close RS232-2";
					break;
				case COMMAND_READ_RS232_1:
					dataBlock[index].Value = "Read RS232-1";
					break;
				case COMMAND_READ_RS232_2:
					dataBlock[index].Value = "Read RS232-2";
					break;
				case COMMAND_READ_KEYBOARD:
					dataBlock[index].Value = "Read KBD";
					break;
				case COMMAND_READ_KEYBOARD_D:
					dataBlock[index].Value = "Read KBD-D";
					break;
				case COMMAND_INITIATE_SOUND:
					dataBlock[index].Value = "Init sound";
					break;
				case COMMAND_KILL_SOUND:
					dataBlock[index].Value = "Kill sound";
					break;
				case COMMAND_MICRODRIVE_RS:
					dataBlock[index].Value = "MDRV RS";
					break;
				case COMMAND_CHANGE_BAUDRATE:
					dataBlock[index].Value = "Ch. BaudRate";
					break;
				case COMMAND_RANDOM_NUM_GEN:
					dataBlock[index].Value = "Random num.";
					break;
				case COMMAND_TEST:
					dataBlock[index].Value = "Test";
					break;
			}

			dataBlock[index].Status = (checkState != null) && (data != checkState.data);

			return true;
		}
    }
}
