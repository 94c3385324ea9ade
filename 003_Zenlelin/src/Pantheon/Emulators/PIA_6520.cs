/*
 * Emulates a PIA chip mapped at a base address, with four registers: two ports and their two
 * control registers. On a read, Memory_Reading decodes the address into a register and stores that
 * register's current value into the memory cell at that address. On a write, Memory_Writing takes
 * the byte already stored there and updates its state from it. Port A reports joystick, light gun
 * or paddle inputs in data mode. Port B is either a plain latch or ROM banking control, chosen by
 * the OS revision. The control registers set data mode, IRQ enable and the cassette motor.
 */
using Pantheon.Utils;
using System;
using System.Collections.Generic;
using System.Windows;

namespace Pantheon.Emulators {
	public class PIA_6520 {

		/// <summary>
		/// Register offsets from memoryLocation, after the mirror mask is applied.
		/// </summary>
		public const uint PORTA = 0x00;
		public const uint PORTB = 0x01;
		public const uint PACTL = 0x02;
		public const uint PBCTL = 0x03;

		/// <summary>
		/// When set, port reads return live input state; otherwise they return the io byte last
		/// latched by a write.
		/// </summary>
		private bool dataMode_PortA;
		private bool dataMode_PortB;
		private byte io_PortA;
		private byte io_PortB;
		private bool enabledIRQ_PortA;
		private bool enabledIRQ_PortB;
		public bool statusIRQ_PortA;
		public bool statusIRQ_PortB;
		public bool cassetteMotor_On;

		bool disableJoystick0;
		bool disableJoystick1;
		/// <summary>
		/// Forces port A reads onto the data path whatever PACTL selects; port A writes still
		/// follow dataMode_PortA alone.
		/// </summary>
		bool dataModeAlwaysOn;
		/// <summary>
		/// Selects the address mask: 0x3 repeats the registers every four bytes (offset 0x1D reads
		/// as PORTB), while 0xFF matches only offsets 0–3 of each 256-byte window.
		/// </summary>
		bool mirrorFix;
		bool portBFix;

		private bool pendPortAInterrupt;
		private bool pendPortBInterrupt;

		public Device device;
		public Memory memory;
		public uint memoryLocation;

		/// <summary>
		/// Each option is on when its attribute exists on the Controller element; the attribute's
		/// value is never read. "dataModeOn" starts both ports in data mode.
		/// </summary>
		public PIA_6520(Device device, uint memoryLocation) {
			this.device = device;
			this.memory = device.memory;
			this.memoryLocation = memoryLocation;

			if ( DOM.HasChild ( device.programElem, "Controller" ) && DOM.HasAttribute ( DOM.GetChild ( device.programElem, "Controller" ), "disableP0" ) ) {
				disableJoystick0 = true;
			}
			if ( DOM.HasChild ( device.programElem, "Controller" ) && DOM.HasAttribute ( DOM.GetChild ( device.programElem, "Controller" ), "disableP1" ) ) {
				disableJoystick1 = true;
			}
			if ( DOM.HasChild ( device.programElem, "Controller" ) && DOM.HasAttribute ( DOM.GetChild ( device.programElem, "Controller" ), "dataModeAlwaysOn" ) ) {
				dataModeAlwaysOn = true;
			}
			if ( DOM.HasChild ( device.programElem, "Controller" ) && DOM.HasAttribute ( DOM.GetChild ( device.programElem, "Controller" ), "dataModeOn" ) ) {
				dataMode_PortA = true;
				dataMode_PortB = true;
			}
			if ( DOM.HasChild ( device.programElem, "Controller" ) && DOM.HasAttribute ( DOM.GetChild ( device.programElem, "Controller" ), "mirrorFix" ) ) {
				mirrorFix = true;
			}
			if ( DOM.HasChild ( device.programElem, "Controller" ) && DOM.HasAttribute ( DOM.GetChild ( device.programElem, "Controller" ), "portBFix" ) ) {
				portBFix = true;
			}
		}

		public void Memory_Reading ( uint location ) {
			ulong ADDR = location - memoryLocation;
			int n = ( !mirrorFix ) ? ( 0xFF ) : ( 0x3 );
			switch ( ( long )ADDR & n ) {
				case PIA_6520.PORTA: {
						if ( dataMode_PortA || dataModeAlwaysOn ) {  // Data Mode
							// Inputs are active-low: player 0 uses the low nibble, player 1 the
							// high nibble, and a pressed direction clears its bit. Up outranks
							// down and left outranks right, so each subtraction clears a distinct
							// bit. Example: player 0 up+left gives 0x0F-1-4 = 0x0A.
							byte data = 0x0f;
							byte data1 = 0xf0;
							if ( device.controller.type == Controller.Type.JOYSTICK ) {
								if ( !disableJoystick0 ) {
									Controller.Commands j0 = device.controller.player[0];
									if ( j0.up ) {
										data -= 1;
									} else if ( j0.down ) {
										data -= 2;
									}
									if ( j0.left ) {
										data -= 4;
									} else if ( j0.right ) {
										data -= 8;
									}
								} else {
									// A disabled joystick reads as all four of its bits clear, not
									// as idle.
									data = 0x00;
								}
								if ( !disableJoystick1 ) {
									Controller.Commands j1 = device.controller.player[1];
									if ( j1.up ) {
										data1 -= 16;
									} else if ( j1.down ) {
										data1 -= 32;
									}
									if ( j1.left ) {
										data1 -= 64;
									} else if ( j1.right ) {
										data1 -= 128;
									}
								} else {
									data1 = 0x00;
								}
							}
							// With none of these controller types, the byte stays 0x0F+0xF0 =
							// 0xFF.
							if ( device.controller.type == Controller.Type.LIGHTGUN ) {
								// Bit 0 is cleared while the light gun button is not pressed.
								data -= ( byte )( device.controller.cursor.button ? 0 : 1 );
							}
							if ( device.controller.type == Controller.Type.PADDLE ) {
								// Paddle buttons clear bits 2 and 3 for players 0 and 1 and bits 4
								// and 5 for players 2 and 3.
								if ( device.controller.player[0].button1 ) {
									data -= 4;
								}
								if ( device.controller.player[1].button1 ) {
									data -= 8;
								}
								if ( device.controller.player[2].button1 ) {
									data1 -= 16;
								}
								if ( device.controller.player[3].button1 ) {
									data1 -= 32;
								}
							}

							// The two nibbles never overlap, so adding them cannot carry. A
							// data-mode read acknowledges the port A interrupt.
							memory.WriteByte ( location, ( byte )( data1 + data ) );
							statusIRQ_PortA = false;
						} else { // I/O Mode
							memory.WriteByte ( location, io_PortA );
						}
						break;
					}
				case PIA_6520.PORTB: {
						// Here port B is a plain port, and its data mode always reads 0xFF.
						if ( ( ( Atari_8BIT )device ).osRevision == 2 ) { // Only 800/400
							if ( dataMode_PortB ) {
								memory.WriteByte ( location, 0xFF );
								statusIRQ_PortB = false;
							} else {
								memory.WriteByte ( location, io_PortB );
							}
						} else {
							// Other revisions mirror ROM banking into the stored byte and keep its
							// other bits: mask 1 follows the kernel ROM, mask 2 is set when BASIC
							// is off, and mask 128 is set when self-test is off.
							byte val = memory.ReadByte ( location );
							val = ( byte )BitLogic.SetBit ( 1, ( ( Atari_8BIT )device ).romEnabled_Kernel, val );
							val = ( byte )BitLogic.SetBit ( 2, !( ( Atari_8BIT )device ).romEnabled_BASIC, val );
							val = ( byte )BitLogic.SetBit ( 128, !( ( Atari_8BIT )device ).romEnabled_SelfTest, val );
							memory.WriteByte ( location, val );
						}
						break;
					}
				case PIA_6520.PACTL: {
						uint val;
						// The control byte reads as 0x30 plus bit 7 for a latched IRQ; the enable
						// and mode bits are not read back.
						val = 0x30;
						val = BitLogic.SetBit ( 128, statusIRQ_PortA, val );
						memory.WriteByte ( location, ( byte )val );
						break;
					}
				case PIA_6520.PBCTL: {
						uint val;
						val = 0x30;
						val = BitLogic.SetBit ( 128, statusIRQ_PortB, val );
						memory.WriteByte ( location, ( byte )val );
						break;
					}
			}
		}

		public void Memory_Writing ( uint location ) {
			ulong ADDR = location - memoryLocation;
			int n = ( !mirrorFix ) ? ( 0xFF ) : ( 0x3 );
			switch ( ( long )ADDR & n ) {
				case PIA_6520.PORTA: {
						// Writes made in data mode are dropped, so io_PortA keeps the last byte
						// written in I/O mode.
						if ( !dataMode_PortA ) {
							io_PortA = memory.ReadByte ( location );
						}
						break;
					}
				case PIA_6520.PORTB: {
						if ( ( ( Atari_8BIT )device ).osRevision == 2 ) { // Only for 800/400
							if ( !dataMode_PortB ) {
								io_PortB = memory.ReadByte ( location );
							}
						} else { // All other atari's: ROM enabling
							// Inverse of the read mapping: bit 0 set enables the kernel, bit 1
							// clear enables BASIC, and bit 7 clear enables self-test. With
							// portBFix on, banking changes only while PBCTL selects data mode.
							byte val = memory.ReadByte ( location );
							if ( ( !portBFix ) || ( dataMode_PortB ) )
								( ( Atari_8BIT )device ).SetROM ( BitLogic.IsSet ( 1, val ), !BitLogic.IsSet ( 2, val ), !BitLogic.IsSet ( 128, val ) );
						}

						break;
					}
				case PIA_6520.PACTL: {
						// Bit 0 enables IRQ, bit 2 selects data mode, and bit 3 clear runs the
						// motor. Example: 0x34 gives data mode with the motor on; 0x3C turns the
						// motor off.
						byte ctl = memory.ReadByte ( location );

						enabledIRQ_PortA = BitLogic.IsSet ( 1, ctl );
						dataMode_PortA = BitLogic.IsSet ( 4, ctl );
						bool oldCassetteMotorOn = cassetteMotor_On;
						cassetteMotor_On = !BitLogic.IsSet ( 8, ctl );
						// The cassette is notified only on a change: 0 when the motor starts, 2
						// when it stops.
						if ( cassetteMotor_On != oldCassetteMotorOn )
							( ( Atari_8BIT )device ).Cassette ( cassetteMotor_On ? 0 : 2 );

						// Disabling the IRQ also drops any pending or latched request, so a later
						// re-enable starts clear.
						if ( !enabledIRQ_PortA ) {
							pendPortAInterrupt = false;
							statusIRQ_PortA = false;
						}
						break;
					}
				case PIA_6520.PBCTL: {
						byte ctl = memory.ReadByte ( location );

						enabledIRQ_PortB = BitLogic.IsSet ( 1, ctl );
						dataMode_PortB = BitLogic.IsSet ( 4, ctl );
						if ( !enabledIRQ_PortB ) {
							pendPortBInterrupt = false;
							statusIRQ_PortB = false;
						}
						break;
					}
			}
		}

		/// <summary>
		/// No timed behaviour; all state changes come through the memory access handlers.
		/// </summary>
		public void Update () {}
		public void Run ( int cycles ) { }

		/// <summary>
		/// SetSnapshot must read the fields back in this exact order. Constructor options and
		/// pending flags are not saved.
		/// </summary>
		public bool GetSnapshot ( Snapshot snapshot ) {
			snapshot.Write ( dataMode_PortA );
			snapshot.Write ( dataMode_PortB );
			snapshot.Write ( io_PortA );
			snapshot.Write ( io_PortB );
			snapshot.Write ( enabledIRQ_PortA );
			snapshot.Write ( enabledIRQ_PortB );
			snapshot.Write ( statusIRQ_PortA );
			snapshot.Write ( statusIRQ_PortB );
			snapshot.Write ( cassetteMotor_On );
			return true;
		}

		public bool SetSnapshot ( Snapshot snapshot ) {
			dataMode_PortA = snapshot.ReadBoolean ( );
			dataMode_PortB = snapshot.ReadBoolean ( );
			io_PortA = snapshot.ReadByte ( );
			io_PortB = snapshot.ReadByte ( );
			enabledIRQ_PortA = snapshot.ReadBoolean ( );
			enabledIRQ_PortB = snapshot.ReadBoolean ( );
			statusIRQ_PortA = snapshot.ReadBoolean ( );
			statusIRQ_PortB = snapshot.ReadBoolean ( );
			cassetteMotor_On = snapshot.ReadBoolean ( );
			return true;
		}

		/// <summary>
		/// Fills fixed debugger rows 24–33, so dataBlock needs at least 34 entries. Status marks a
		/// value that differs from checkState; a null checkState marks nothing, while header rows
		/// are always marked.
		/// </summary>
		public bool GetStatus ( List<DataValue> dataBlock, PIA_6520 checkState ) {
			int i = 24;

			dataBlock[i].Data = "Port A";
			dataBlock[i].Status = true;

			dataBlock[++i].Data = "Mode";
			dataBlock[i].Value = dataMode_PortA ? "Data" : "I/O";
			dataBlock[i].Status = checkState != null && dataMode_PortA != checkState.dataMode_PortA;

			dataBlock[++i].Data = "I/O";
			dataBlock[i].Value = Text.ToBinary ( io_PortA );
			dataBlock[i].Status = checkState != null && io_PortA != checkState.io_PortA;

			dataBlock[++i].Data = "IRQ";
			dataBlock[i].Value = ( enabledIRQ_PortA ? "On" : "Off" ) + "/" + ( statusIRQ_PortA ? "Set" : "Clr" );
			dataBlock[i].Status = checkState != null && ( enabledIRQ_PortA != checkState.enabledIRQ_PortA || statusIRQ_PortA != checkState.statusIRQ_PortA );

			// Blank separator row; on revision 2 the same row is reused as the "Port B" header,
			// while the ROM rows start one row below it.
			dataBlock[++i].Data = null;
			if ( ( ( Atari_8BIT )device ).osRevision == 2 ) {
				dataBlock[i].Data = "Port B";
				dataBlock[i].Status = true;

				dataBlock[++i].Data = "Mode";
				dataBlock[i].Value = dataMode_PortB ? "Data" : "I/O";
				dataBlock[i].Status = checkState != null && dataMode_PortB != checkState.dataMode_PortB;

				dataBlock[++i].Data = "I/O";
				dataBlock[i].Value = Text.ToBinary ( io_PortB );
				dataBlock[i].Status = checkState != null && io_PortB != checkState.io_PortB;

				dataBlock[++i].Data = "IRQ";
				dataBlock[i].Value = ( enabledIRQ_PortB ? "On" : "Off" ) + "/" + ( statusIRQ_PortB ? "Set" : "Clr" );
				dataBlock[i].Status = checkState != null && ( enabledIRQ_PortB != checkState.enabledIRQ_PortB || statusIRQ_PortB != checkState.statusIRQ_PortB );
			} else {
				dataBlock[++i].Data = "ROM Kernel";
				dataBlock[i].Value = ( ( Atari_8BIT )device ).romEnabled_Kernel ? "On" : "Off";
				dataBlock[i].Status = false;

				dataBlock[++i].Data = "ROM BASIC";
				dataBlock[i].Value = ( ( Atari_8BIT )device ).romEnabled_BASIC ? "On" : "Off";
				dataBlock[i].Status = false;

				dataBlock[++i].Data = "ROM SelfTest";
				dataBlock[i].Value = ( ( Atari_8BIT )device ).romEnabled_SelfTest ? "On" : "Off";
				dataBlock[i].Status = false;
			}

			dataBlock[++i].Data = null;
			dataBlock[++i].Data = "Cassette";
			dataBlock[i].Value = cassetteMotor_On ? "On" : "Off";
			dataBlock[i].Status = checkState != null && cassetteMotor_On != checkState.cassetteMotor_On;
			return true;
		}

		/// <summary>
		/// Tags lines whose " $" operand is exactly the base plus 0–3. The uint cast makes
		/// addresses below the base wrap to large values that match no register. Mirrored addresses
		/// are not tagged.
		/// </summary>
		public void Disassemble ( List<ProgramLine> programCode ) {
			for ( int i = 0 ; i < programCode.Count ; i++ ) {
				ProgramLine line = programCode[i];

				switch ( ( uint )( Text.FindHex ( line.Instruction, " $" ) - ( long )memoryLocation ) ) {
					case PIA_6520.PORTA: {
							line.Comment += "; PIA-PORTA";
							break;
						}
					case PIA_6520.PORTB: {
							line.Comment += "; PIA-PORTB";
							break;
						}
					case PIA_6520.PACTL: {
							line.Comment += "; PIA-PACTL";
							break;
						}
					case PIA_6520.PBCTL: {
							line.Comment += "; PIA-PBCTL";
							break;
						}
				}
			}
		}
	}
}
