/*
 * Subclass of MOS6502 that only forwards both constructors unchanged.
 */
using Pantheon;

namespace Pantheon.Emulators
{
    public class MOS6507 : MOS6502
	{
		public MOS6507(Device device) : base(device)
		{
		}

		public MOS6507(Device device, ushort address) : base(device, address)
		{
		}
	}
}
