/*
 * Base class for emulated processors that holds the run state, links to the device and its memory,
 * cycle counters, four watch slots and a debugger call stack. Almost every query and control
 * method here is a virtual stub returning false, 0, -1 or null, so a concrete processor overrides
 * what it supports. The public Disassemble overloads share one pattern: call Preassemble once,
 * optionally add a title line, set disassemblerProgramCounter to the masked start, then call the
 * protected Disassemble() until the counter passes the masked end. Snapshots save and restore four
 * fields in a fixed order.
 */
using System;
using System.Collections.Generic;

namespace Pantheon.Emulators
{
    public class CPU
    {
        // BEWARE: States above HALT are "operative", the rest are non-operative
        public const uint NONE = 0x00;
        /// <summary>
        /// Each value is a distinct single bit from 0x01 to 0x40, so the constants are both ordered
        /// by size and usable as bit flags.
        /// </summary>
        public const uint RESET = 0x01;
        public const uint IRQ_INTERNAL = 0x02;
        public const uint IRQ_MASKABLE = 0x04;
        public const uint IRQ_NONMASKABLE = 0x08;
        public const uint HALT = 0x10;
        public const uint RUN = 0x20;
        public const uint FROZEN = 0x40;
        // The names the Sinclair ULAs use for the same states.
        public const uint INTERRUPT = IRQ_MASKABLE;
        public const uint ZX_INT = IRQ_MASKABLE;
        public const uint NMI_INT = IRQ_NONMASKABLE;
        public const uint HALTED = HALT;
        /// <summary>
        /// A new CPU starts in RESET rather than NONE.
        /// </summary>
        public uint state = RESET;
        /// <summary>
        /// Only pendingState goes into a snapshot; pendingStateData and pendingStateVector are not
        /// saved or restored by the base class.
        /// </summary>
        public uint pendingState;
        public uint pendingStateData;
        public uint pendingStateVector;

        public Device device;

        /// <summary>
        /// Copied from device.memory once in the constructor; if the device later gets a different
        /// Memory object, this field still refers to the old one.
        /// </summary>
        public Memory memory;

        // Attributes
        public int cyclesSpent = 0;
        public long totalCyclesSpent = 0;
        protected long totalInstructionsExecuted = 0;
        protected uint disassemblerProgramCounter;
        protected List<uint> callStackFrom = new List<uint>();
        protected List<uint> callStackTo = new List<uint>();
        /// <summary>
        /// The public constructor sets all four slots to -1; the protected constructor leaves them
        /// at 0.
        /// </summary>
        public int[] watches = new int[4];

        /// <summary>
        /// Leaves device and memory null, so a subclass using this constructor must assign memory
        /// before any Disassemble overload runs, since they all read memory.accessMask.
        /// </summary>
        protected CPU()
        {
        }

        public CPU(Device device)
        {
            this.device = device;
            this.memory = device.memory;
            for (int i = 0; i < watches.Length; i++)
                watches[i] = -1;
        }

        public virtual bool Run()
        {
            return false;
        }

        /// <summary>
        /// The base answers false for every state; a processor that accepts state changes overrides
        /// this and the matching ChangeState overloads.
        /// </summary>
        public virtual bool IsStateAvailable(uint state)
        {
            return false;
        }

        public virtual bool IsStateAvailable(uint state, uint data)
        {
            return false;
        }

        public virtual bool ChangeState(uint state)
        {
            return false;
        }

        public virtual bool ChangeState(uint state, uint data)
        {
            return false;
        }

        /// <summary>
        /// The three-argument form carries the same kind of values as pendingState,
        /// pendingStateData and pendingStateVector.
        /// </summary>
        public virtual bool ChangeState(uint newState, uint data, uint vector)
        {
            return false;
        }

        public virtual bool GetStatus(List<DataValue> dataBlock, CPU checkState)
        {
            return false;
        }

        public virtual uint ProgramCounter()
        {
            return 0;
        }

        public virtual uint ProgramCounter_Unmasked()
        {
            return 0;
        }

        public virtual bool Program_AtBeginning()
        {
            return false;
        }

        public virtual bool Program_OnSubroutine()
        {
            return false;
        }

        public virtual bool Program_InsideSubroutine()
        {
            return false;
        }

        public virtual bool Program_InsidePreassembledCode()
        {
            return false;
        }

        public virtual void ProgramCounter(uint address)
        {
        }

        public virtual void ProgramCounter(string addressStr)
        {
        }

        public virtual string GetActiveProgramLine()
        {
            return null;
        }

        public virtual int GetCallStackSize()
        {
            return 0;
        }

        /// <summary>
        /// The base returns -1, which is not a valid address after masking.
        /// </summary>
        public virtual int GetMemoryLocation(string instruction)
        {
            return -1;
        }

        /*  the following Disassemble() methods will generate:
            - a line for each instruction
            - a line for each title, placed before its chunk of memory
            - it does not try to determine whether something is code or gfx etc. */

        public void Disassemble(List<ProgramLine> programCode, UInt32 start, UInt32 amount)
        {
            // Preassemble runs once per call, before any line is produced.
            Preassemble();
            disassemblerProgramCounter = start & memory.accessMask;
            // The last address is start + amount - 1, masked. With mask 0xFFFF, start 0x4000 and
            // amount 0x100 the lines cover 0x4000 to 0x40FF. With amount 0 and start 0x4000 the
            // end is 0x3FFF and nothing is added; with start 0 and amount 0 the end masks to
            // 0xFFFF. A range whose end wraps past the mask ends below its start and adds nothing.
            // The loop ends only because Disassemble() moves the counter forward.
            while (disassemblerProgramCounter <= ((start + amount - 1) & memory.accessMask))
                programCode.Add(Disassemble());
        }

        public void Disassemble(List<ProgramLine> programCode, UInt32 start, UInt32 amount, String title)
        {
            Preassemble();

            // A title line sets only Instruction; the other fields are empty strings rather than
            // null.
            ProgramLine line = new ProgramLine();
            line.Location = "";
            line.Instruction = title;
            line.Comment = "";
            line.Time = "";
            programCode.Add(line);

            disassemblerProgramCounter = start & memory.accessMask;
            while (disassemblerProgramCounter <= ((start + amount - 1) & memory.accessMask))
                programCode.Add(Disassemble());
        }

        /// <summary>
        /// Two ranges are added back to back with no title between them.
        /// </summary>
        public void Disassemble(List<ProgramLine> programCode, UInt32 start1, UInt32 amount1, UInt32 start2, UInt32 amount2)
        {
            Preassemble();
            disassemblerProgramCounter = start1 & memory.accessMask;
            while (disassemblerProgramCounter <= ((start1 + amount1 - 1) & memory.accessMask))
                programCode.Add(Disassemble());
            disassemblerProgramCounter = start2 & memory.accessMask;
            while (disassemblerProgramCounter <= ((start2 + amount2 - 1) & memory.accessMask))
                programCode.Add(Disassemble());
        }

        /// <summary>
        /// Each range gets its own title line placed directly before it.
        /// </summary>
        public void Disassemble(List<ProgramLine> programCode, UInt32 start1, UInt32 amount1, String title1, UInt32 start2, UInt32 amount2, String title2)
        {
            Preassemble();

            ProgramLine line = new ProgramLine();
            line.Location = "";
            line.Instruction = title1;
            line.Comment = "";
            line.Time = "";
            programCode.Add(line);

            disassemblerProgramCounter = start1 & memory.accessMask;
            while (disassemblerProgramCounter <= ((start1 + amount1 - 1) & memory.accessMask))
                programCode.Add(Disassemble());

            line = new ProgramLine();
            line.Location = "";
            line.Instruction = title2;
            line.Comment = "";
            line.Time = "";
            programCode.Add(line);

            disassemblerProgramCounter = start2 & memory.accessMask;
            while (disassemblerProgramCounter <= ((start2 + amount2 - 1) & memory.accessMask))
                programCode.Add(Disassemble());
        }

        public void Disassemble(List<ProgramLine> programCode, UInt32 start1, UInt32 amount1, String title1, UInt32 start2, UInt32 amount2, String title2, UInt32 start3, UInt32 amount3, String title3)
        {
            Preassemble();

            ProgramLine line = new ProgramLine();
            line.Location = "";
            line.Instruction = title1;
            line.Comment = "";
            line.Time = "";
            programCode.Add(line);

            disassemblerProgramCounter = start1 & memory.accessMask;
            while (disassemblerProgramCounter <= ((start1 + amount1 - 1) & memory.accessMask))
                programCode.Add(Disassemble());

            line = new ProgramLine();
            line.Location = "";
            line.Instruction = title2;
            line.Comment = "";
            line.Time = "";
            programCode.Add(line);

            disassemblerProgramCounter = start2 & memory.accessMask;
            while (disassemblerProgramCounter <= ((start2 + amount2 - 1) & memory.accessMask))
                programCode.Add(Disassemble());

            line = new ProgramLine();
            line.Location = "";
            line.Instruction = title3;
            line.Comment = "";
            line.Time = "";
            programCode.Add(line);

            disassemblerProgramCounter = start3 & memory.accessMask;
            while (disassemblerProgramCounter <= ((start3 + amount3 - 1) & memory.accessMask))
                programCode.Add(Disassemble());
        }

        /// <summary>
        /// Every sector gets a copy of title2 before its lines, so n sectors add n identical title
        /// lines.
        /// </summary>
        public void Disassemble(List<ProgramLine> programCode, UInt32 start1, UInt32 amount1, String title1, MemorySector[] sector, String title2)
        {
            Preassemble();

            ProgramLine line = new ProgramLine();
            line.Location = "";
            line.Instruction = title1;
            line.Comment = "";
            line.Time = "";
            programCode.Add(line);
            disassemblerProgramCounter = start1 & memory.accessMask;
            while (disassemblerProgramCounter <= ((start1 + amount1 - 1) & memory.accessMask))
                programCode.Add(Disassemble());

            // An empty sector array adds nothing after the first range.
            for (int i = 0; i < sector.Length; i++)
            {
                line = new ProgramLine();
                line.Location = "";
                line.Instruction = title2;
                line.Comment = "";
                line.Time = "";
                programCode.Add(line);
                disassemblerProgramCounter = sector[i].start & memory.accessMask;
                // The end is computed from each sector's own start and amount, masked the same way
                // as the fixed ranges.
                while (disassemblerProgramCounter <= ((sector[i].start + sector[i].amount - 1) & memory.accessMask))
                    programCode.Add(Disassemble());
            }
        }

        /// <summary>
        /// Output follows the argument order: title1 range, title3 range, the sectors each headed
        /// by title2, then title4 and title5 ranges.
        /// </summary>
        public void Disassemble(List<ProgramLine> programCode, UInt32 start1, UInt32 amount1, String title1, UInt32 start3, UInt32 amount3, String title3, MemorySector[] sector, String title2, UInt32 start4, UInt32 amount4, String title4, UInt32 start5, UInt32 amount5, String title5)
        {
            Preassemble();

            ProgramLine line = new ProgramLine();
            line.Location = "";
            line.Instruction = title1;
            line.Comment = "";
            line.Time = "";
            programCode.Add(line);
            disassemblerProgramCounter = start1 & memory.accessMask;
            while (disassemblerProgramCounter <= ((start1 + amount1 - 1) & memory.accessMask))
                programCode.Add(Disassemble());

            line = new ProgramLine();
            line.Location = "";
            line.Instruction = title3;
            line.Comment = "";
            line.Time = "";
            programCode.Add(line);
            disassemblerProgramCounter = start3 & memory.accessMask;
            while (disassemblerProgramCounter <= ((start3 + amount3 - 1) & memory.accessMask))
                programCode.Add(Disassemble());

            for (int i = 0; i < sector.Length; i++)
            {
                line = new ProgramLine();
                line.Location = "";
                line.Instruction = title2;
                line.Comment = "";
                line.Time = "";
                programCode.Add(line);
                disassemblerProgramCounter = sector[i].start & memory.accessMask;
                while (disassemblerProgramCounter <= ((sector[i].start + sector[i].amount - 1) & memory.accessMask))
                    programCode.Add(Disassemble());
            }

            line = new ProgramLine();
            line.Location = "";
            line.Instruction = title4;
            line.Comment = "";
            line.Time = "";
            programCode.Add(line);
            disassemblerProgramCounter = start4 & memory.accessMask;
            while (disassemblerProgramCounter <= ((start4 + amount4 - 1) & memory.accessMask))
                programCode.Add(Disassemble());

            line = new ProgramLine();
            line.Location = "";
            line.Instruction = title5;
            line.Comment = "";
            line.Time = "";
            programCode.Add(line);
            disassemblerProgramCounter = start5 & memory.accessMask;
            while (disassemblerProgramCounter <= ((start5 + amount5 - 1) & memory.accessMask))
                programCode.Add(Disassemble());
        }

        /// <summary>
        /// Hook called once at the start of every public Disassemble overload; the base does
        /// nothing.
        /// </summary>
        protected virtual void Preassemble()
        {
        }

        /// <summary>
        /// An override must return one line and advance disassemblerProgramCounter, or the loops
        /// that call it never end.
        /// </summary>
        protected virtual ProgramLine Disassemble()
        {
            return null;
        }

        /// <summary>
        /// Writes uint, uint, int, long in that order; overrides that add fields must keep this
        /// order so SetSnapshot reads them back correctly.
        /// </summary>
        public virtual bool GetSnapshot(Snapshot snapshot)
        {
            snapshot.Write(state);
            snapshot.Write(pendingState);
            snapshot.Write(cyclesSpent);
            snapshot.Write(totalCyclesSpent);
            return true;
        }

        /// <summary>
        /// Reads the same four values in the same order and types that GetSnapshot writes.
        /// </summary>
        public virtual bool SetSnapshot(Snapshot snapshot)
        {
            state = snapshot.ReadUInt();
            pendingState = snapshot.ReadUInt();
            cyclesSpent = snapshot.ReadInt();
            totalCyclesSpent = snapshot.ReadLong();
            return true;
        }

        /// <summary>
        /// Records a call for the debugger. Code that drops return addresses would grow the list
        /// for ever, so only the latest entries are kept after the first one.
        /// </summary>
        protected void AddCallStack(uint from, uint to)
        {
            // At 64 entries the entry at index 1 is removed before adding, so the list stays at
            // 64, index 0 is kept, and the oldest entry after it is dropped. For example, the 65th
            // call removes the second entry ever added.
            if (callStackFrom.Count >= 64)
            {
                // Both lists are trimmed at the same index so a from address stays paired with its
                // to address.
                callStackFrom.RemoveAt(1);
                callStackTo.RemoveAt(1);
            }
            callStackFrom.Add(from);
            callStackTo.Add(to);
        }

        protected void RemoveCallStack()
        {
            // Only the From list is counted; both lists grow and shrink together. A return with
            // one entry left does nothing, so index 0 is never removed here.
            if (callStackFrom.Count > 1)
            {
                callStackFrom.RemoveAt(callStackFrom.Count - 1);
                callStackTo.RemoveAt(callStackTo.Count - 1);
            }
        }
    }
}
