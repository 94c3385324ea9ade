/*
 * Emulates a byte-addressed memory bank for a Device. A cell array holds the data and a parallel
 * status array marks read-only bytes. Every address is masked by capacity-1, so accesses wrap.
 * Plain Read and Write methods touch cells directly, while the _Mapped variants also report each
 * address to the device through Memory_Reading or Memory_Writing and respect read-only status.
 * Writes first pass through any registered MemoryMirror, which shares the same cell array and
 * copies a byte to its source range and every destination range at once. Multi-byte values and the
 * addressing-mode helpers assemble bytes by the endian flag, and snapshots store cell before
 * status.
 */
namespace Pantheon.Emulators;

using System;

public class Memory
{
    /// <summary>
    /// The endian field takes one of these two values: true means the low byte sits at the lower
    /// address.
    /// </summary>
    public const bool BIG_ENDIAN = false;
    public const bool LITTLE_ENDIAN = true;
    public const byte STATUS_READONLY = 0x01;
    /// <summary>
    /// This is the bitwise complement of STATUS_READONLY within a byte, since 0xFE is ~0x01 &amp;
    /// 0xFF.
    /// </summary>
    public const byte STATUS_NOTREADONLY = 0xFE;
    /// <summary>
    /// This is the size of the fixed mirror array, so at most this many SetMirror calls fit between
    /// calls to RemoveAllMirrors.
    /// </summary>
    public const int MAX_MIRRORS = 16;

    public Device device;
    public bool endian;
    public uint capacity;
    public uint accessMask;
    public byte[] cell;
    /// <summary>
    /// This runs parallel to cell: a zero entry is writable through the _Mapped writes, and a
    /// nonzero entry makes those writes keep the old byte.
    /// </summary>
    public byte[] status;

    /// <summary>
    /// Only the first mirrors entries are live, and the loops in WriteByte and WriteByte_Mapped
    /// scan them in registration order.
    /// </summary>
    MemoryMirror[] mirror = new MemoryMirror[MAX_MIRRORS];
    int mirrors;
    /// <summary>
    /// This scratch buffer for Exchange is kept between calls and only replaced when a longer swap
    /// is requested.
    /// </summary>
    byte[] swapArray;
    /// <summary>
    /// AbsoluteIndexed and IndirectIndexed set this to 0 or 1, and callers read it right after the
    /// call.
    /// </summary>
    public int pageBoundryCrossed;

    // CLASS Memory

    public Memory(Device device, uint capacity, bool endian)
    {
        this.device = device;
        this.capacity = capacity;
        this.endian = endian;

        // The mask only wraps cleanly when capacity is a power of two; for example, 0x10000 gives
        // 0xFFFF, so address 0x10005 reaches cell 0x0005.
        accessMask = capacity - 1;
        cell = new byte[capacity];
        status = new byte[capacity];
        Array.Clear(cell, 0, (int)capacity);
        Array.Clear(status, 0, (int)capacity);
    }

    public void SetAt(byte val)
    {
        uint curcell;

        for (curcell = 0; curcell < capacity; curcell++)
            cell[curcell & accessMask] = val;
    }

    /// <summary>
    /// Inside this overload, capacity is the parameter giving the range length, not the field. Each
    /// address is masked, so a range past the end wraps to the start.
    /// </summary>
    public void SetAt(uint start, uint capacity, byte val)
    {
        uint curcell;

        for (curcell = start; curcell < start + capacity; curcell++)
            cell[curcell & accessMask] = val;
    }

    public void Randomize()
    {
        Random rand = new Random();
        uint curcell;

        for (curcell = 0; curcell < capacity; curcell++)
            cell[curcell & accessMask] = (byte)rand.Next(0, 256);
    }

    public void Randomize(uint start, uint capacity)
    {
        // A new Random is seeded on each call, and every byte receives a value from 0 to 255.
        Random rand = new Random();
        uint curcell;

        for (curcell = start; curcell < start + capacity; curcell++)
            cell[curcell & accessMask] = (byte)rand.Next(0, 256);
    }

    public void SetReadOnly(uint start, uint capacity)
    {
        SetReadOnlyRange(start, start + capacity);
    }

    /// <summary>
    /// The end address is exclusive, and each address is masked, so the range may wrap.
    /// </summary>
    public void SetReadOnlyRange(uint start, uint end)
    {
        uint curaddr;

        for (curaddr = start; curaddr < end; curaddr++)
            status[curaddr & accessMask] = STATUS_READONLY;
    }

    public void SetReadWrite(uint start, uint capacity)
    {
        SetReadWriteRange(start, start + capacity);
    }

    /// <summary>
    /// Only the start is masked. The cleared run of end-start bytes is contiguous, so it must end
    /// inside status or Array.Clear throws.
    /// </summary>
    public void SetReadWriteRange(uint start, uint end)
    {
        Array.Clear(status, (int)(start & accessMask), (int)(end - start));
    }

    /// <summary>
    /// This wraps the single destination in a one-element array so it shares the general
    /// MemoryMirror path.
    /// </summary>
    public void SetMirror(uint source, uint capacity, uint destination)
    {
        uint[] dest = new uint[1];

        dest[0] = destination;
        mirror[mirrors] = new MemoryMirror(cell, source, capacity, dest);
        mirrors++;
    }

    public void SetMirror(uint source, uint capacity, uint[] destinations)
    {
        mirror[mirrors] = new MemoryMirror(cell, source, capacity, destinations);
        mirrors++;
    }

    /// <summary>
    /// Each live mirror drops the first destination equal to this value. A mirror left without
    /// destinations still mirrors its source range.
    /// </summary>
    public void RemoveMirror(uint destination)
    {
        uint curmirror;

        for (curmirror = 0; curmirror < mirrors; curmirror++)
            mirror[curmirror].RemoveMirror(destination);
    }

    /// <summary>
    /// Resetting the count hides every mirror from the write loops, and the old slots are
    /// overwritten by later SetMirror calls.
    /// </summary>
    public void RemoveAllMirrors()
    {
        mirrors = 0;
    }

    public byte ReadByte(uint address)
    {
        return cell[address & accessMask];
    }

    /// <summary>
    /// The int address is widened with the uint mask to long, so a negative address wraps: -1 with
    /// mask 0xFFFF reads cell 0xFFFF.
    /// </summary>
    public byte ReadByte(int address)
    {
        return cell[address & accessMask];
    }

    public byte ReadByte_Mapped(uint address)
    {
        // The device is told before the byte is fetched, so anything it stores into cell for this
        // address first is what gets returned.
        device.Memory_Reading(address);

        return cell[address & accessMask];
    }

    public byte ReadByte_Mapped(int address)
    {
        device.Memory_Reading((uint)address);

        return cell[address & accessMask];
    }

    public ushort ReadWord(uint address)
    {
        // In little-endian mode, bytes 0x34 then 0x12 yield 0x1234; in big-endian mode, the same
        // bytes yield 0x3412. The address+1 read wraps through the mask.
        if (endian)
            return (ushort)(cell[address & accessMask] + cell[((address + 1) & accessMask)] * 256);

        return (ushort)(cell[((address + 1) & accessMask)] + cell[address & accessMask] * 256);
    }
    
    public ushort ReadWord_Mapped(uint address)
    {
        // C# evaluates operands left to right, so the device sees the lower address first in
        // little-endian mode and address+1 first in big-endian mode.
        if (endian)
            return (ushort)(ReadByte_Mapped(address) + ReadByte_Mapped(address + 1) * 256);

        return (ushort)(ReadByte_Mapped(address + 1) + ReadByte_Mapped(address) * 256);
    }

    public ushort ReadWord(int address)
    {
        if (endian)
            return (ushort)(cell[address & accessMask] + cell[((address+1) & accessMask)] * 256);

        return (ushort)(cell[((address + 1) & accessMask)] + cell[address & accessMask] * 256);
    }

    public uint ReadDoubleWord(uint address)
    {
        // In little-endian mode, bytes 0x78, 0x56, 0x34 and 0x12 at address to address+3 give
        // 0x12345678.
        if (endian)
            return (uint)(cell[address & accessMask] +
                   cell[((address + 1) & accessMask)] * 256 +
                   cell[((address + 2) & accessMask)] * 65536 +
                   cell[((address + 3) & accessMask)] * 16777216);

        return (uint)(cell[((address + 3) & accessMask)] +
               cell[((address + 2) & accessMask)] * 256 +
               cell[((address + 1) & accessMask)] * 65536 +
               cell[address & accessMask] * 16777216);
    }

    public uint ReadDoubleWord_Mapped(uint address)
    {
        if (endian)
            return (uint)(ReadByte_Mapped(address) +
                   ReadByte_Mapped(address + 1) * 256 +
                   ReadByte_Mapped(address + 2) * 65536 +
                   ReadByte_Mapped(address + 3) * 16777216);

        return (uint)(ReadByte_Mapped(address + 3) +
               ReadByte_Mapped(address + 2) * 256 +
               ReadByte_Mapped(address + 1) * 65536 +
               ReadByte_Mapped(address) * 16777216);
    }

    public void WriteByte(uint address, byte val)
    {
        // If the byte already holds val, the write returns early and no mirror is searched.
        // Otherwise the first mirror that claims the address writes every copy and ends the call.
        if (mirrors > 0)
        {
            int curmirror;

            if (cell[address & accessMask] == val)
                return;

            for (curmirror = 0; curmirror < mirrors; curmirror++)
            {
                if (mirror[curmirror].Write(address & accessMask, val))
                    return;
            }

            cell[address & accessMask] = val;
        }
        else
            cell[address & accessMask] = val;
    }

    /// <summary>
    /// Unlike WriteByte, this checks read-only status and reports to the device; an unchanged value
    /// is still written and reported.
    /// </summary>
    public void WriteByte_Mapped(uint address, byte val)
    {
        uint mem_address = address & accessMask;

        if (mirrors > 0)
        {
            int curmirror;

            for (curmirror = 0; curmirror < mirrors; curmirror++)
            {
                // On a mirror hit, the device is told the source-range address, so a write to any
                // copy is reported at one address. This path bypasses status.
                if (mirror[curmirror].Write(mem_address, val) == true)
                {
                    device.Memory_Writing(mirror[curmirror].sourceAddress);
                    return;
                }
            }

            if (status[mem_address] == 0)
                cell[mem_address] = val;

            // The device is notified even when status refused the store.
            device.Memory_Writing(mem_address);
        }
        else
        {
            if (status[mem_address] == 0)
                cell[mem_address] = val;

            device.Memory_Writing(mem_address);
        }
    }

    /// <summary>
    /// Only the device notification happens; cell is left unchanged.
    /// </summary>
    public void WriteByte_Fake(uint address)
    {
        uint mem_address = address & accessMask;

        // fake -> only send...
        device.Memory_Writing(mem_address);
    }

    public void WriteWord(uint address, ushort val)
    {
        // The low byte is written first in both modes. For example, 0x1234 in little-endian mode
        // stores 0x34 at address and 0x12 at address+1.
        if (endian)
        {
            WriteByte(address, (byte)(val % 256));
            WriteByte(address + 1, (byte)(val / 256));
        }
        else
        {
            WriteByte(address + 1, (byte)(val % 256));
            WriteByte(address, (byte)(val / 256));
        }
    }

    public void WriteWord_Mapped(uint address, ushort val)
    {
        if (endian)
        {
            WriteByte_Mapped(address, (byte)(val % 256));
            WriteByte_Mapped(address + 1, (byte)(val / 256));
        }
        else
        {
            WriteByte_Mapped(address + 1, (byte)(val % 256));
            WriteByte_Mapped(address, (byte)(val / 256));
        }
    }

    public void WriteDoubleWord(uint address, uint val)
    {
        if (endian)
        {
            WriteByte(address, (byte)(val % 256));
            // Taking val modulo 65536 and dividing by 256 isolates bits 8 to 15; for 0x12345678
            // that gives 0x56.
            WriteByte(address + 1, (byte)(((val % 65536) / 256)));
            WriteByte(address + 2, (byte)((((val % 16777216) / 65536))));
            WriteByte(address + 3, (byte)((val / 16777216)));
        }
        else
        {
            WriteByte(address + 3, (byte)(val % 256));
            WriteByte(address + 2, (byte)(((val % 65536) / 256)));
            WriteByte(address + 1, (byte)((((val % 16777216) / 65536))));
            WriteByte(address, (byte)((val / 16777216)));
        }
    }

    public void WriteDoubleWord_Mapped(uint address, uint val)
    {
        if (endian)
        {
            WriteByte_Mapped(address, (byte)(val % 256));
            WriteByte_Mapped(address + 1, (byte)(((val % 65536) / 256)));
            WriteByte_Mapped(address + 2, (byte)((((val % 16777216) / 65536))));
            WriteByte_Mapped(address + 3, (byte)((val / 16777216)));
        }
        else
        {
            WriteByte_Mapped(address + 3, (byte)(val % 256));
            WriteByte_Mapped(address + 2, (byte)(((val % 65536) / 256)));
            WriteByte_Mapped(address + 1, (byte)((((val % 16777216) / 65536))));
            WriteByte_Mapped(address, (byte)((val / 16777216)));
        }
    }

    /// <summary>
    /// The WriteArray overloads mask only the start address and copy linearly, bypassing mirrors,
    /// status and the device. Address plus length must therefore fit in cell, or Array.Copy throws.
    /// </summary>
    public void WriteArray(uint address, byte[] array)
    {
        Array.Copy(array, 0, cell, address & accessMask, array.Length);
    }

    public void WriteArray(uint address, byte[] array, int length)
    {
        Array.Copy(array, 0, cell, address & accessMask, length);
    }

    public void WriteArray(uint address, byte[] array, uint length)
    {
        Array.Copy(array, 0, cell, address & accessMask, length);
    }

    public void WriteArray(uint address, byte[] array, int offset, int length)
    {
        Array.Copy(array, offset, cell, address & accessMask, length);
    }

    public void WriteArray(uint address, byte[] array, uint offset, uint length)
    {
        Array.Copy(array, offset, cell, address & accessMask, length);
    }

    /// <summary>
    /// Each source byte becomes a 16-bit value written by WriteWord at address+2*pos, so every byte
    /// fills two cells.
    /// </summary>
    public void WriteArray16(uint address, byte[] array)
    {
        uint pos;

        for (pos = 0; pos < array.Length; pos++)
            WriteWord((address + 2 * pos), array[pos]);
    }

    /// <summary>
    /// Writing byte by byte sends each one through masking, mirrors, read-only status and the
    /// device notification.
    /// </summary>
    public void WriteArray_Mapped(uint address, byte[] array)
    {
        uint i;

        for (i = 0; i < array.Length; i++)
        {
            WriteByte_Mapped(address + i, array[i]);
        }
    }

    /// <summary>
    /// This copies in the opposite direction to WriteArray, from cell into array at offset.
    /// </summary>
    public void WriteToArray(uint address, byte[] array, uint offset, uint length)
    {
        Array.Copy(cell, address & accessMask, array, offset, length);
    }



    /// <summary>
    /// This swaps length bytes between this memory and mem2 through swapArray. The addresses are
    /// used without masking.
    /// </summary>
    public void Exchange(uint address, Memory mem2, uint address2, uint length, bool withStatus = false)
    {
        if (swapArray == null)
            swapArray = new byte[length];
        else if (swapArray.Length < length)
            swapArray = new byte[length];

        Array.Copy(cell, address, swapArray, 0, length);
        Array.Copy(mem2.cell, address2, cell, address, length);
        Array.Copy(swapArray, 0, mem2.cell, address2, length);

        if (withStatus)
        {
            // The same scratch buffer is reused for status once the cell swap has finished with
            // it.
            Array.Copy(status, address, swapArray, 0, length);
            Array.Copy(mem2.status, address2, status, address, length);
            Array.Copy(swapArray, 0, mem2.status, address2, length);
        }
    }

    // ADDRESSING MODES

    public uint Address_Absolute8(int address)
    {
        return (cell[address & accessMask]);
    }

    /// <summary>
    /// The operand byte at address is itself the address, so the result always lies in 0 to 0xFF.
    /// </summary>
    public uint Address_ZeroPage(int address)
    {
        return (cell[address & accessMask]);
    }

    public uint Address_ZeroPageIndexed(int address, int index)
    {
        // The sum wraps within 0 to 0xFF: operand 0xF0 plus index 0x20 gives 0x110, which becomes
        // 0x10.
        return (uint)((cell[address & accessMask] + index) & 0xFF);
    }

    public uint Address_Absolute(int address)
    {
        if (endian)
            return (uint)(cell[address & accessMask] + cell[((address + 1) & accessMask)] * 0x100);

        return (uint)(cell[address & accessMask] * 0x100 + cell[(address + 1) & accessMask]);
    }

    /// <summary>
    /// The index is added to the low byte, and the carry flows into the result through ordinary
    /// addition. For example, low 0xF0, high 0x12 and index 0x20 give 0x110 + 0x1200 = 0x1310, with
    /// pageBoundryCrossed set to 1.
    /// </summary>
    public uint Address_AbsoluteIndexed(int address, int index)
    {
        int low, high;

        pageBoundryCrossed = 0;

        if (endian)
        {
            low = cell[address & accessMask] + index;
            high = cell[(address + 1) & accessMask];

            if (low > 0xFF)
                pageBoundryCrossed = 1;

            return (uint)(low + high * 256);
        }
        else
        {
            int high2, low2;

            // In big-endian order, the byte at address+1 is the low byte, so the index and the
            // carry test apply there, as they stand under these names.
            high2 = cell[((address + 1) & accessMask)] + index;
            low2 = (cell[address & accessMask] & 0xFF);

            if (high2 > 0xFF)
                pageBoundryCrossed = 1;

            return (uint)(high2 + low2 * 256);
        }
    }

    /// <summary>
    /// This reads a 16-bit pointer at address, then fetches the final address from the pointer and
    /// the pointer plus one. The ushort arithmetic wraps pointer 0xFFFF to 0x0000 for the second
    /// byte.
    /// </summary>
    public uint Address_Indirect(int address)
    {
        int low, high;
        ushort jmpaddr, next_jmpaddr;

        if (endian)
        {
            low = cell[address & accessMask];
            high = cell[(address + 1) & accessMask];

            jmpaddr = (ushort)(high * 256 + low);

            next_jmpaddr = (ushort)(jmpaddr + 1);

            low = cell[jmpaddr & accessMask];
            high = cell[next_jmpaddr & accessMask];

            return (uint)(low + high * 256);
        }
        else
        {
            int real_low, real_high;

            real_low = cell[(address + 1) & accessMask];
            real_high = cell[address & accessMask];

            jmpaddr = (ushort)(real_high * 256 + real_low);

            next_jmpaddr = (ushort)(jmpaddr + 1);

            real_low = cell[jmpaddr & accessMask];
            real_high = cell[next_jmpaddr & accessMask];

            return (uint)(real_low + real_high * 256);
        }
    }

    public uint Address_IndirectWithinPage(int address)
    {
        int low, high;
        ushort jmpaddr, next_jmpaddr;

        if (endian)
        {
            low = cell[address & accessMask];
            high = cell[(address + 1) & accessMask];

            jmpaddr = (ushort)(high * 256 + low);

            next_jmpaddr = (ushort)(jmpaddr + 1);
            // A pointer ending in 0xFF takes its high byte from the start of the same page. For
            // example, pointer 0x12FF reads its low byte from 0x12FF and its high byte from
            // 0x1200.
            if ((next_jmpaddr % 0x100) == 0)
                next_jmpaddr -= 0x100;

            low = cell[jmpaddr & accessMask];
            high = cell[next_jmpaddr & accessMask];

            return (uint)(low + high * 256);
        }
        else
        {
            int real_low, real_high;

            real_low = cell[(address + 1) & accessMask];
            real_high = cell[address & accessMask];

            jmpaddr = (ushort)(real_high * 256 + real_low);

            next_jmpaddr = (ushort)((jmpaddr + 1));
            if ((next_jmpaddr % 0x100) == 0)
                next_jmpaddr -= 0x100;

            real_low = cell[jmpaddr & accessMask];
            real_high = cell[next_jmpaddr & accessMask];

            return (uint)(real_low + real_high * 256);
        }
    }

    public uint Address_IndexedIndirect(int address, int index)
    {
        // The operand plus index is wrapped to 0 to 0xFF, and so is the following byte. For
        // example, operand 0xFE with index 1 reads from 0xFF and 0x00.
        address = (cell[address & accessMask] + index) & 0xFF;

        int addr2 = (address + 1) & 0xFF;

        if (endian)
            return (uint)(cell[address & accessMask] + cell[addr2 & accessMask] * 256);

        return (uint)(cell[address & accessMask] * 256 + cell[addr2 & accessMask]);
    }

    public uint Address_IndirectIndexed(int address, int index)
    {
        int low, high;

        pageBoundryCrossed = 0;
        // The operand byte is a pointer into 0 to 0xFF, and its second byte wraps at 0xFF. The
        // index is then added to the fetched low byte, and a carry out of it sets
        // pageBoundryCrossed.
        address = cell[address & accessMask];

        int addr2 = (address + 1) & 0xFF;

        if (endian)
        {
            low = cell[address & accessMask] + index;
            high = cell[addr2 & accessMask];

            if (low > 0xFF)
                pageBoundryCrossed = 1;

            return (uint)(low + high * 256);
        }
        else
        {
            int high2, low2;

            high2 = cell[addr2 & accessMask] + index;
            low2 = cell[address & accessMask];

            if (high2 > 0xFF)
                pageBoundryCrossed = 1;

            return (uint)(high2 + low2 * 256);
        }
    }

    public bool GetSnapshot(Snapshot snapshot)
    {
        // The cell array is written before status, which is the order SetSnapshot reads them back.
        snapshot.Write(cell);
        snapshot.Write(status);
        return true;
    }

    /// <summary>
    /// This saves amount bytes from start, then the same range of status if getStatus is set. Both
    /// results always return true.
    /// </summary>
    public bool GetSnapshot(Snapshot snapshot, uint start, uint amount, bool getStatus)
    {
        byte[] array = new byte[amount];
        Array.Copy(cell, (int)start, array, 0, (int)amount);
        snapshot.Write(array);

        if (getStatus)
        {
            Array.Copy(status, (int)start, array, 0, (int)amount);
            snapshot.Write(array);
        }
        return true;
    }

    public bool SetSnapshot(Snapshot snapshot)
    {
        snapshot.ReadBytes(cell);
        snapshot.ReadBytes(status);
        return true;
    }

    /// <summary>
    /// The start, amount and setStatus values must match the matching GetSnapshot call, because the
    /// data is read back in the same sequence it was written.
    /// </summary>
    public bool SetSnapshot(Snapshot snapshot, uint start, uint amount, bool setStatus)
    {
        byte[] array = new byte[amount];
        snapshot.ReadBytes(array);
        Array.Copy(array, 0, cell, (int)start, (int)amount);

        if (setStatus)
        {
            snapshot.ReadBytes(array);
            Array.Copy(array, 0, status, (int)start, (int)amount);
        }
        return true;
    }
}

/// <summary>
/// This pairs a start address with a byte count.
/// </summary>
public class MemorySector
{
    public uint start;
    public uint amount;

    public MemorySector(uint start, uint amount)
    {
        this.start = start;
        this.amount = amount;
    }
}

/// <summary>
/// This holds a source range and its destination ranges of equal length over a cell array shared
/// with Memory, so writing through it changes Memory's contents directly.
/// </summary>
internal class MemoryMirror
{
    protected uint source, amount;
    protected uint[] destinations;
    protected int count;
    protected byte[] memoryCell;
    public uint sourceAddress;

    public MemoryMirror(byte[] memoryCell, uint source, uint amount, uint[] destinations)
    {
        this.memoryCell = memoryCell;
        this.source = source;
        this.amount = amount;

        this.destinations = destinations;
        this.count = destinations.Length;
    }

    /// <summary>
    /// Only the first equal destination is removed, and a fresh array is built without it. Returns
    /// false when none matches.
    /// </summary>
    public bool RemoveMirror(uint destination)
    {
        int curdest;

        for (curdest = 0; curdest < destinations.Length; curdest++)
        {
            if (destinations[curdest] == destination)
            {
                uint[] newdestinations = new uint[destinations.Length - 1];

                count = 0;

                for (int t = 0; t < destinations.Length; t++)
                    if (curdest != t)
                    {
                        newdestinations[count] = destinations[t];
                        count++;
                    }

                destinations = newdestinations;
                return true;
            }
        }

        return false;
    }

    public bool Write(uint address, byte val)
    {
        uint posmirror = uint.MaxValue;

        // An address inside the source range takes its offset from the source, and any other
        // address is checked against the destinations.
        if ((address >= source) && (address < source + amount))
        {
            posmirror = address - source;
        }
        else
        {
            int curdest;

            for (curdest = 0; curdest < count; curdest++)
            {
                uint destination = destinations[curdest];

                // The scan stops at the first destination above the address, so destinations are
                // expected in ascending order; otherwise a later matching range would be missed.
                if (address < destination)
                    break;

                if ((address >= destination) && (address < destination + amount))
                {
                    posmirror = address - destination;
                    break;
                }
            }
        }

        if (posmirror != uint.MaxValue)
        {
            int curdest;

            // The byte goes to the source and to every destination at the same offset. For
            // example, source 0x0000, amount 0x800 and destination 0x0800 turn a write to 0x0803
            // into writes at 0x0003 and 0x0803.
            memoryCell[source + posmirror] = val;

            for (curdest = 0; curdest < count; curdest++)
                memoryCell[destinations[curdest] + posmirror] = val;

            sourceAddress = (uint)(source + posmirror);
            return true;
        }

        return false;
    }
}
