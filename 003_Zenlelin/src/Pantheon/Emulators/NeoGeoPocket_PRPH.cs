/*
 * Emulates the device's on-chip peripherals: four 8-bit timers, timer-triggered DMA steps, a
 * flip-flop that raises an interrupt on the second CPU, and a DAC that feeds sound volume events.
 * Register writes reach Memory_Writing, which caches each written byte in fields. Run turns
 * elapsed cycles into 128-cycle ticks, advances the timers, steps any DMA channel whose start
 * vector names a matching timer, and latches interrupt flags. At the end of each Run call the
 * latched flags are offered to the CPUs and stay pending until accepted. GetSnapshot and
 * SetSnapshot save and restore this cached state in one fixed order, and GetStatus formats it for
 * display.
 */
using System;
using System.Collections.Generic;

using Pantheon.Utils;
using System.Xml;
using Pantheon.Emulators;
using Z80 = Pantheon.Emulators.ZilogZ80;

namespace Pantheon.Emulators
{
    public class NeoGeoPocket_PRPH
    {
        #region ADF

        /// <summary>
        /// I/O addresses compared against the location passed to Memory_Writing; a location not
        /// listed here matches no case there and is ignored.
        /// </summary>
        private const uint TIMER_CONTROL          = 0x0020;
        private const uint TIME_REGISTER_0        = 0x0022;
        private const uint TIME_REGISTER_1        = 0x0023;
        private const uint TIMER_01_MODE          = 0x0024;
        private const uint TIMER_FLIPFLOP_CONTROL = 0x0025;
        private const uint TIME_REGISTER_2        = 0x0026;
        private const uint TIME_REGISTER_3        = 0x0027;
        private const uint TIMER_23_MODE          = 0x0028;
        private const uint TIMER_DBLBFR_CONTROL   = 0x0029;
        /// <summary>
        /// Each of these four level registers holds two 3-bit interrupt levels, one in each nibble,
        /// for an even and an odd channel.
        /// </summary>
        private const uint TIMER01_IRQ_LEVEL      = 0x0073;
        private const uint TIMER23_IRQ_LEVEL      = 0x0074;
        private const uint DMA01_IRQ_LEVEL        = 0x0079;
        private const uint DMA23_IRQ_LEVEL        = 0x007A;
        /// <summary>
        /// A channel's start vector selects its trigger: Run compares it with 0x10 on a timer 0
        /// match and with 0x11 on a timer 1 match, and DMA_Update writes 0 here when the channel's
        /// count runs out.
        /// </summary>
        private const uint DMA0_START_VECTOR      = 0x007C;
        private const uint DMA1_START_VECTOR      = 0x007D;
        private const uint DMA2_START_VECTOR      = 0x007E;
        private const uint DMA3_START_VECTOR      = 0x007F;
        /// <summary>
        /// Bytes written to these two addresses become volume events on the DAC sound channels; see
        /// Memory_Writing for the scaling.
        /// </summary>
        private const uint LEFT_DAC				  = 0x00A2;
        private const uint RIGHT_DAC			  = 0x00A3;

        #endregion

        /// <summary>
        /// Last byte written to the control register: bits 0 to 3 enable timers 0 to 3, and bit 7
        /// gates every prescaled clock source in Run, while the hblank and chained sources ignore
        /// it.
        /// </summary>
        private byte timerControl = 0;
        /// <summary>
        /// Shared mode byte for timers 0 and 1: bits 0-1 pick timer 0's clock, bits 2-3 timer 1's
        /// clock, and bits 6-7 the counting mode Run applies to both. timer23Mode has the same
        /// layout for timers 2 and 3.
        /// </summary>
        private byte timer01Mode = 0;
        private byte timer23Mode = 0;

        /// <summary>
        /// Match values: a counter that reaches its comparator resets to zero and raises that
        /// timer's event. A comparator of 0 is reached only after the byte counter wraps from 255
        /// to 0, that is after 256 counted ticks.
        /// </summary>
        private byte timer0Comparator = 0;
        private byte timer1Comparator = 0;
        private byte timer2Comparator = 0;
        private byte timer3Comparator = 0;

        /// <summary>
        /// Cycles not yet turned into a tick; Run subtracts 128 per tick, so between calls it stays
        /// below 128.
        /// </summary>
        private int frequencyCounter = 0;
        /// <summary>
        /// Per-timer divider counts; they are int rather than byte because the T256 sources must
        /// reach 256 before they fire.
        /// </summary>
        private int timer0Prescaler = 0;
        private int timer1Prescaler = 0;
        private int timer2Prescaler = 0;
        private int timer3Prescaler = 0;

        /// <summary>
        /// 8-bit up-counters; += 1 on a byte wraps from 255 to 0. Clearing a timer's run bit in the
        /// control register zeroes its counter and prescaler.
        /// </summary>
        private byte timer0Counter = 1;
        private byte timer1Counter = 0;
        private byte timer2Counter = 0;
        private byte timer3Counter = 0;

        /// <summary>
        /// Interrupt levels 0 to 7 taken from the level registers and passed to the CPU when the
        /// matching pending flag is delivered.
        /// </summary>
        private byte timer0IRQlevel = 0;
        private byte timer1IRQlevel = 0;
        private byte timer2IRQlevel = 0;
        private byte timer3IRQlevel = 0;

        /// <summary>
        /// Latched on a comparator match and cleared only when the CPU accepts the interrupt at the
        /// end of Run, so a match is not lost while the CPU is busy; further matches before
        /// delivery merge into the same single flag.
        /// </summary>
        private bool pendTimer0IRQ = false;
        private bool pendTimer1IRQ = false;
        private bool pendTimer2IRQ = false;
        private bool pendTimer3IRQ = false;

        private byte dma0IRQlevel = 0;
        private byte dma1IRQlevel = 0;
        private byte dma2IRQlevel = 0;
        private byte dma3IRQlevel = 0;

        /// <summary>
        /// Cached copies of the four start vector registers, tested by Run after each timer 0 or
        /// timer 1 match.
        /// </summary>
        private byte dma0StartVector = 0;
        private byte dma1StartVector = 0;
        private byte dma2StartVector = 0;
        private byte dma3StartVector = 0;

        /// <summary>
        /// Set by DMA_Update when a channel's count reaches zero, and delivered to the CPU like the
        /// timer flags.
        /// </summary>
        private bool pendDMA0IRQ = false;
        private bool pendDMA1IRQ = false;
        private bool pendDMA2IRQ = false;
        private bool pendDMA3IRQ = false;

        /// <summary>
        /// Flip-flop register: bits 0-1 act on T1 when written, bit 1 also enables toggling T1 in
        /// FlipFlop_Update with bit 0 choosing timer 1 over timer 0; bits 6-7, 5 and 4 play the
        /// same roles for T3 with timers 2 and 3.
        /// </summary>
        private byte flipFlopControl = 0;
        private bool flipFlopT1 = false;
        private bool flipFlopT3 = false;
        /// <summary>
        /// Set whenever T3 is true while T3 toggling is enabled; delivered to cpu2 at the end of
        /// Run.
        /// </summary>
        private bool pendZ80IRQ = false;

        /// <summary>
        /// Set from the configuration; when true every write to the timer 2/3 mode register is
        /// rewritten before it is cached (see Memory_Writing).
        /// </summary>
        private bool timer3ModeFix = false;

        /// <summary>
        /// The CPU's four DMA channel entries, taken in the constructor; DMA_Update reads mode,
        /// source, destination and counter from them and moves the pointers and the count.
        /// </summary>
        public TLCS_900H.DMA[] dmaRegister = new TLCS_900H.DMA[4];
        /// <summary>
        /// Index of the first sound channel added by the constructor, which receives left DAC
        /// events. dacChannel2 stays 0 unless stereo channels were added, and Memory_Writing uses
        /// that 0 to ignore right DAC writes.
        /// </summary>
        private int dacChannel = 0;
        private int dacChannel2 = 0;

        public Device device;
        public Memory memory;

        /// <summary>
        /// Needs device.cpu to be a TLCS_900H and device.sound to exist. The channel count is read
        /// before channels are added, so dacChannel indexes the first new one; with 3 channels
        /// already present, left is channel 3 and, in stereo, right is channel 4.
        /// </summary>
        public NeoGeoPocket_PRPH(Device device)
        {
            this.device = device;
            this.memory = device.memory;
            // Channel indexes map one to one onto the CPU's entries, and DMA_Update uses the same
            // index for dmaRegister and for the start vector address DMA0_START_VECTOR + num.
            dmaRegister[0] = ((TLCS_900H)device.cpu).dmaRegister[0];
            dmaRegister[1] = ((TLCS_900H)device.cpu).dmaRegister[1];
            dmaRegister[2] = ((TLCS_900H)device.cpu).dmaRegister[2];
            dmaRegister[3] = ((TLCS_900H)device.cpu).dmaRegister[3];
            dacChannel = device.sound.channel.Count;
            // Stereo depends only on the presence of a stereo attribute on the Sound child; its
            // value is not read.
            if (DOM.HasChild(device.programElem, "Sound") && DOM.HasAttribute(DOM.GetChild(device.programElem, "Sound"), "stereo"))
            {
                dacChannel2 = dacChannel + 1;
                device.sound.AddChannels(2);
            }
            else
            {
                device.sound.AddChannels(1);
            }

            XmlElement periph = DOM.GetChild(device.programElem, "Peripherial");
            // As with stereo, only the attribute's presence matters; a missing Peripherial child
            // leaves the rewrite off.
            if (periph != null && DOM.HasAttribute(periph, "timer3ModeFix")) timer3ModeFix = true;
        }

        /// <summary>
        /// Stores 0x80 at the timer control address, which sets only bit 7, the prescaler gate,
        /// with all four timer run bits clear, and stores 1 at the timer 0 comparator address.
        /// </summary>
        public void Reset()
        {
            memory.WriteByte_Mapped(0x0020, 0x80);
            memory.WriteByte_Mapped(0x0022, 1);
        }

        /// <summary>
        /// Reads cause no side effects, so these registers read back whatever byte memory holds.
        /// </summary>
        public void Memory_Reading(uint location)
        {
        }

        /// <summary>
        /// Called with the address just written; each case reads the byte back from memory, so
        /// memory must already hold the new value when this runs.
        /// </summary>
        public void Memory_Writing(uint location)
        {
            switch (location)
            {
                case TIMER_CONTROL:
                    timerControl = memory.ReadByte(location);
                    // Clearing a run bit zeroes that timer's prescaler and counter, so a restarted
                    // timer counts from zero; setting a bit leaves both untouched.
                    if (BitLogic.IsSet(0x01, timerControl) == false) { timer0Prescaler = 0; timer0Counter = 0; }
                    if (BitLogic.IsSet(0x02, timerControl) == false) { timer1Prescaler = 0; timer1Counter = 0;  }
                    if (BitLogic.IsSet(0x04, timerControl) == false) { timer2Prescaler = 0; timer2Counter = 0; }
                    if (BitLogic.IsSet(0x08, timerControl) == false) { timer3Prescaler = 0; timer3Counter = 0; }
                break;
                case TIMER_01_MODE:
                    timer01Mode = memory.ReadByte(location);
                    break;
                case TIMER_23_MODE:
                    timer23Mode = memory.ReadByte(location);
                    // Keeps timer 2's clock bits and forces the rest to 0x04: timer 3 clock
                    // becomes T1 and the mode bits become 8-bit. Example: a write of 0xCB gives
                    // (0xCB & 3) + 4 = 7, so timer 2 uses T16 and timer 3 uses T1.
                    if (timer3ModeFix) timer23Mode = (byte)((timer23Mode & 3) + 4);
                    break;
                case TIME_REGISTER_0:
                    // A new comparator takes effect on the next counted tick and the counter is
                    // not reset; a counter at 10 given a comparator of 5 runs on to 255, wraps,
                    // and matches 251 ticks later.
                    timer0Comparator = memory.ReadByte(location);
                    break;
                case TIME_REGISTER_1:
                    timer1Comparator = memory.ReadByte(location);
                    break;
                case TIME_REGISTER_2:
                    timer2Comparator = memory.ReadByte(location);
                    break;
                case TIME_REGISTER_3:
                    timer3Comparator = memory.ReadByte(location);
                    break;
                case TIMER01_IRQ_LEVEL:
                    // Example: writing 0x53 gives timer 0 level 3 (low nibble) and timer 1 level 5
                    // (high nibble); bit 3 of each nibble is dropped by the 0x07 mask.
                    timer0IRQlevel = (byte)(memory.ReadByte(location) & 0x07);
                    timer1IRQlevel = (byte)((memory.ReadByte(location) >> 4) & 0x07);
                    break;
                case TIMER23_IRQ_LEVEL:
                    timer2IRQlevel = (byte)(memory.ReadByte(location) & 0x07);
                    timer3IRQlevel = (byte)((memory.ReadByte(location) >> 4) & 0x07);
                    break;
                case TIMER_FLIPFLOP_CONTROL:
                    flipFlopControl = memory.ReadByte(location);
                    // Bits 0-1 act on T1 at once: 0 inverts it, 1 sets it, 2 clears it, and 3
                    // leaves it unchanged.
                    int t1Mode = flipFlopControl & 0x03;
                    switch (t1Mode)
                    {
                        case 0: flipFlopT1 = !flipFlopT1; break;
                        case 1: flipFlopT1 = true; break;
                        case 2: flipFlopT1 = false; break;
                    }
                    // -1 matches no timer, so this call toggles nothing; it only re-checks T3 and
                    // pends the Z80 interrupt when bit 5 is set and T3 is true.
                    FlipFlop_Update(-1);

                    // Bits 6-7 act on T3 in the same way; the second update then re-checks T3 with
                    // its new value.
                    switch ((flipFlopControl >> 6) & 0x03)
                    {
                        case 0: flipFlopT3 = !flipFlopT3; break;
                        case 1: flipFlopT3 = true; break;
                        case 2: flipFlopT3 = false; break;
                    }
                    FlipFlop_Update(-1);
                    break;
                case DMA01_IRQ_LEVEL:
                    dma0IRQlevel = (byte)(memory.ReadByte(location) & 0x07);
                    dma1IRQlevel = (byte)((memory.ReadByte(location) >> 4) & 0x07);
                    break;
                case DMA23_IRQ_LEVEL:
                    dma2IRQlevel = (byte)(memory.ReadByte(location) & 0x07);
                    dma3IRQlevel = (byte)((memory.ReadByte(location) >> 4) & 0x07);
                    break;
                case DMA0_START_VECTOR:
                    dma0StartVector = memory.ReadByte(location);
                    break;
                case DMA1_START_VECTOR:
                    dma1StartVector = memory.ReadByte(location);
                    break;
                case DMA2_START_VECTOR:
                    dma2StartVector = memory.ReadByte(location);
                    break;
                case DMA3_START_VECTOR:
                    dma3StartVector = memory.ReadByte(location);
                    break;
                case LEFT_DAC:
                    // The byte is treated as offset-binary: subtracting 128 gives -128 to 127, and
                    // dividing by 64 gives a volume from -2.0 to about 1.98. Example: 0xC0 is 192,
                    // minus 128 is 64, so the event carries 1.0.
                    int aac = memory.ReadByte(location);
                    aac -= 128;
                    // The event is stamped with the device's current time so the sound side can
                    // place the level change within the frame.
                    device.sound.AddEvent(dacChannel, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, aac / 64.0f);
                    break;
                case RIGHT_DAC:
                    // In mono only one channel exists and dacChannel2 is 0, so right DAC writes
                    // are dropped; in stereo dacChannel + 1 equals dacChannel2.
                    if (dacChannel2 != 0)
                    {
                        int abc = memory.ReadByte(location);
                        abc -= 128;
                        device.sound.AddEvent(dacChannel + 1, device.GetCurrentTimeMS(), SoundEvent.Target.VOLUME, abc / 64.0f);
                    }
                    break;
            }
        }

        /// <summary>
        /// Moves one unit of a channel's transfer per call; Run calls it once per matching timer
        /// event, so a count of N needs N matches. Mode bits 2-4 choose the transfer mode and bits
        /// 0-1 the unit size of 1, 2 or 4 bytes.
        /// </summary>
        private void DMA_Update(uint num)
        {
            // A zero count makes the call do nothing, so a finished channel ignores further
            // triggers.
            if (dmaRegister[num].counter == 0) return;
            // Example: a mode byte of 0x09 gives (0x09 & 0x1C) >> 2 = 2 for the transfer mode and
            // 0x09 & 0x03 = 1, a word, for the size.
            byte transferMode = (byte)((dmaRegister[num].mode & 0x1C) >> 2);
            byte transferSize = (byte)((dmaRegister[num].mode & 0x03));

            switch (transferMode)
            {
                case 0x00: //memory to memory, increment destination, fixed source
                    // A size value of 3 matches none of these inner cases, so no copy is made,
                    // though the count below still drops by one.
                    switch (transferSize)
                    {
                        case 0x00: memory.WriteByte_Mapped(dmaRegister[num].destination, memory.ReadByte(dmaRegister[num].source));  dmaRegister[num].destination += 1; break;
                        case 0x01: memory.WriteWord_Mapped(dmaRegister[num].destination, memory.ReadWord(dmaRegister[num].source));  dmaRegister[num].destination += 2; break;
                        case 0x02: memory.WriteDoubleWord_Mapped(dmaRegister[num].destination, memory.ReadDoubleWord(dmaRegister[num].source));  dmaRegister[num].destination += 4; break;
                    }
                    break;
                case 0x01: //memory to memory, decrement destination, fixed source
                    switch (transferSize)
                    {
                        case 0x00: memory.WriteByte_Mapped(dmaRegister[num].destination, memory.ReadByte(dmaRegister[num].source));  dmaRegister[num].destination -= 1; break;
                        case 0x01: memory.WriteWord_Mapped(dmaRegister[num].destination, memory.ReadWord(dmaRegister[num].source));  dmaRegister[num].destination -= 2; break;
                        case 0x02: memory.WriteDoubleWord_Mapped(dmaRegister[num].destination, memory.ReadDoubleWord(dmaRegister[num].source));  dmaRegister[num].destination -= 4; break;
                    }
                    break;
                case 0x02: //memory to memory, increment destination and source
                    switch (transferSize)
                    {
                        case 0x00: memory.WriteByte_Mapped(dmaRegister[num].destination, memory.ReadByte(dmaRegister[num].source));  dmaRegister[num].source += 1; break;
                        case 0x01: memory.WriteWord_Mapped(dmaRegister[num].destination, memory.ReadWord(dmaRegister[num].source));  dmaRegister[num].source += 2; break;
                        case 0x02: memory.WriteDoubleWord_Mapped(dmaRegister[num].destination, memory.ReadDoubleWord(dmaRegister[num].source));  dmaRegister[num].source += 4; break;
                    }
                    break;
                case 0x03: //memory to memory, decrement destination and source
                    switch (transferSize)
                    {
                        case 0x00: memory.WriteByte_Mapped(dmaRegister[num].destination, memory.ReadByte(dmaRegister[num].source));  dmaRegister[num].source -= 1; break;
                        case 0x01: memory.WriteWord_Mapped(dmaRegister[num].destination, memory.ReadWord(dmaRegister[num].source));  dmaRegister[num].source -= 2; break;
                        case 0x02: memory.WriteDoubleWord_Mapped(dmaRegister[num].destination, memory.ReadDoubleWord(dmaRegister[num].source));  dmaRegister[num].source -= 4; break;
                    }
                    break;
                case 0x04: //memory to memory, fixed source and destination
                    switch (transferSize)
                    {
                        case 0x00: memory.WriteByte_Mapped(dmaRegister[num].destination, memory.ReadByte(dmaRegister[num].source)); break;
                        case 0x01: memory.WriteWord_Mapped(dmaRegister[num].destination, memory.ReadWord(dmaRegister[num].source)); break;
                        case 0x02: memory.WriteDoubleWord_Mapped(dmaRegister[num].destination, memory.ReadDoubleWord(dmaRegister[num].source)); break;
                    }
                    break;
                case 0x05: //increment memory to I/O
                    // In this mode only the source address advances; no write is made.
                    dmaRegister[num].source += 1;
                    break;
                // Modes 6 and 7 return before the count is decremented, so the channel stays armed
                // and raises no completion interrupt.
                default:
                    Console.WriteLine("Unsupported DMA mode", transferMode);
                    return;
            }

            // Reaching zero latches the channel's completion flag for Run to deliver.
            dmaRegister[num].counter--;
            if (dmaRegister[num].counter == 0)
            {
                switch (num)
                {
                    case 0: pendDMA0IRQ = true; break;
                    case 1: pendDMA1IRQ = true; break;
                    case 2: pendDMA2IRQ = true; break;
                    case 3: pendDMA3IRQ = true; break;
                }
                // The channel's start vector register is cleared on completion, so later timer
                // matches stop retriggering it. This write uses the mapped path, so the cached
                // dmaNStartVector field is cleared by it as well.
                memory.WriteByte_Mapped(DMA0_START_VECTOR + num, 0x00); //Clear DMA vector
            }
        }

        /// <summary>
        /// Toggles T1 or T3 when the timer passed in is the one selected as their source, then
        /// pends the Z80 interrupt whenever T3 toggling is enabled and T3 is true, whether or not
        /// it just changed. Run passes 3 on a timer 3 match and Memory_Writing passes -1.
        /// </summary>
        private void FlipFlop_Update(int timer)
        {
            if (BitLogic.IsSet(0x02, flipFlopControl))
            {
                // With bit 0 clear T1 follows timer 0; with it set it follows timer 1.
                if (BitLogic.IsSet(0x01, flipFlopControl) == false && timer == 0) flipFlopT1 = !flipFlopT1;
                if (BitLogic.IsSet(0x01, flipFlopControl) &&          timer == 1) flipFlopT1 = !flipFlopT1;
            }

            if (BitLogic.IsSet(0x20, flipFlopControl))
            {
                // With bit 4 clear T3 follows timer 2; with it set it follows timer 3.
                if (BitLogic.IsSet(0x10, flipFlopControl) == false && timer == 2) flipFlopT3 = !flipFlopT3;
                if (BitLogic.IsSet(0x10, flipFlopControl) == true && timer == 3) flipFlopT3 = !flipFlopT3;
                if (flipFlopT3) pendZ80IRQ = true;
            }
        }

        /// <summary>
        /// Advances the timers by the cycles given: every 128 cycles form one tick. Example: with
        /// 50 cycles left over, Run(300) gives 350, runs two ticks and keeps 94 for the next call.
        /// </summary>
        public void Run(int cycles)
        {
            frequencyCounter += cycles;
            // A large cycle count runs many ticks in one call, but interrupts are delivered only
            // once after the loop, so several matches of one timer in a single call merge into one
            // interrupt.
            while (frequencyCounter >= 128)
            {
                frequencyCounter -= 128;
                // Records a timer 0 match in this tick for timer 1's chained source; it is reset
                // at the start of each tick, and timer 0 is handled first so the match is seen in
                // the same tick.
                bool start = false;       
                if (BitLogic.IsSet(0x01, timerControl)) //TIMER 0 IS RUNNING
                {
                    bool tickCounter = false;
                    // Source 0 counts horizontal blank events: it consumes the GPU's pending flag
                    // so each event counts once, and unlike the prescaled sources it ignores bit 7
                    // of timerControl.
                    switch (timer01Mode & 0x03)
                    {
                        case 0:
                            if (((SNK_NeoGeoPocket)device).gpu.pendHBlankIRQ)
                            {
                                ((SNK_NeoGeoPocket)device).gpu.pendHBlankIRQ = false;
                                tickCounter = true;
                            }                               
                        break;
                        // T1 divides by 1, so every tick counts; T4 and T16 count on every fourth
                        // and sixteenth tick. Example: T4 starting at a prescaler of 0 fires on
                        // the fourth tick and resets it to 0.
                        case 1: //T1
                            if (BitLogic.IsSet(0x80, timerControl))
                            {
                                timer0Prescaler += 1;
                                if (timer0Prescaler == 1)
                                {
                                    timer0Prescaler = 0;
                                    tickCounter = true;
                                }
                            }
                        break;
                        case 2: //T4
                            if (BitLogic.IsSet(0x80, timerControl))
                            {
                                timer0Prescaler += 1;
                                if (timer0Prescaler == 4)
                                {
                                    timer0Prescaler = 0;
                                    tickCounter = true;
                                }
                            }
                        break;
                        case 3: //T16
                            if (BitLogic.IsSet(0x80, timerControl))
                            {
                                timer0Prescaler += 1;
                                if (timer0Prescaler == 16)
                                {
                                    timer0Prescaler = 0;
                                    tickCounter = true;
                                }
                            }
                        break;
                    }

                    if (tickCounter)
                    {
                        // Only the 8-bit mode counts; the other modes print a message on each
                        // counted tick and leave the counter unchanged.
                        switch (timer01Mode & 0xC0)
                        {
                            case 0x00: //8 bit
                                    timer0Counter += 1;
                                    // Example: with comparator 3 the counter goes 1, 2, 3 and
                                    // matches, so every third counted tick is a match.
                                    if (timer0Counter == timer0Comparator)
                                    {
                                        start = true;
                                        pendTimer0IRQ = true;
                                        timer0Counter = 0;

                                        // The else-if chain advances at most one DMA channel per
                                        // match: the lowest-numbered one whose start vector is
                                        // 0x10.
                                        if (dma0StartVector == 0x10) DMA_Update(0);
                                        else if (dma1StartVector == 0x10) DMA_Update(1);
                                        else if (dma2StartVector == 0x10) DMA_Update(2);
                                        else if (dma3StartVector == 0x10) DMA_Update(3);
                                    }
                                break;
                            case 0x40: Console.WriteLine("Timer 0: 16 bit not implemented"); break;
                            case 0x80: Console.WriteLine("Timer 0: 8bit PPG not implemented"); break;
                            case 0xC0: Console.WriteLine("Timer 0: 8bit PWM not implemented"); break;
                        }                       
                    } 
                }

                if (BitLogic.IsSet(0x02, timerControl)) //TIMER 1 IS RUNNING
                {
                    bool tickCounter = false;
                    // Source 0 chains timer 1 to timer 0 matches from this same tick, so timer 1
                    // then counts timer 0 events instead of clock ticks.
                    switch ((timer01Mode >> 2) & 0x03)
                    {
                        case 0: tickCounter = start; break;
                        case 1: //T1
                            if (BitLogic.IsSet(0x80, timerControl))
                            {
                                timer1Prescaler += 1;
                                if (timer1Prescaler == 1)
                                {
                                    timer1Prescaler = 0;
                                    tickCounter = true;
                                }
                            }
                        break;
                        case 2: //T16
                            if (BitLogic.IsSet(0x80, timerControl))
                            {
                                timer1Prescaler += 1;
                                if (timer1Prescaler == 16)
                                {
                                    timer1Prescaler = 0;
                                    tickCounter = true;
                                }
                            }
                        break;
                        // T256 needs 256 ticks before timer 1 counts once; the prescaler reaches
                        // that value only because it is an int.
                        case 3: //T256
                            if (BitLogic.IsSet(0x80, timerControl))
                            {
                                timer1Prescaler += 1;
                                if (timer1Prescaler == 256)
                                {
                                    timer1Prescaler = 0;
                                    tickCounter = true;
                                }
                            }
                            break;
                    }

                    if (tickCounter)
                    {
                        switch (timer01Mode & 0xC0)
                        {
                            case 0x00: //8 bit
                                    timer1Counter+=1;
                                    if (timer1Counter == timer1Comparator)
                                    {
                                        pendTimer1IRQ = true;
                                        timer1Counter = 0;

                                        // Timer 1 matches drive channels whose start vector is
                                        // 0x11, again only the lowest-numbered such channel per
                                        // match.
                                        if (dma0StartVector == 0x11) DMA_Update(0);
                                        else if (dma1StartVector == 0x11) DMA_Update(1);
                                        else if (dma2StartVector == 0x11) DMA_Update(2);
                                        else if (dma3StartVector == 0x11) DMA_Update(3);
                                    }
                                break;
                            case 0x40: Console.WriteLine("Timer 1: 16 bit not implemented"); break;
                            case 0x80: Console.WriteLine("Timer 1: 8bit PPG not implemented"); break;
                            case 0xC0: Console.WriteLine("Timer 1: 8bit PWM not implemented"); break;
                        }
                    }
                }

                if (BitLogic.IsSet(0x04, timerControl)) //TIMER 2 IS RUNNING
                {
                    bool tickCounter = false;
                    switch (timer23Mode & 0x03)
                    {
                        // The external clock is not modelled, so timer 2 does not count with
                        // source 0; timer 3 likewise does not count with its source 0.
                        case 0: Console.WriteLine("Timer 2: external clock not implemented"); break;
                        case 1: //T1
                            if (BitLogic.IsSet(0x80, timerControl))
                            {
                                timer2Prescaler += 1;
                                if (timer2Prescaler == 1)
                                {
                                    timer2Prescaler = 0;
                                    tickCounter = true;
                                }
                            }
                            break;
                        case 2: //T4
                            if (BitLogic.IsSet(0x80, timerControl))
                            {
                                timer2Prescaler += 1;
                                if (timer2Prescaler == 4)
                                {
                                    timer2Prescaler = 0;
                                    tickCounter = true;
                                }
                            }
                            break;
                        case 3: //T16
                            if (BitLogic.IsSet(0x80, timerControl))
                            {
                                timer2Prescaler += 1;
                                if (timer2Prescaler == 16)
                                {
                                    timer2Prescaler = 0;
                                    tickCounter = true;
                                }
                            }
                            break;
                    }

                    if (tickCounter)
                    {
                        switch (timer23Mode & 0xC0)
                        {
                            case 0x00: //8 bit
                                // Timer 2 matches latch an interrupt only; they start no DMA and
                                // do not call FlipFlop_Update.
                                timer2Counter += 1;
                                if (timer2Counter == timer2Comparator)
                                {
                                    pendTimer2IRQ = true;
                                    timer2Counter = 0;
                                }
                                break;
                            case 0x40: Console.WriteLine("Timer 2: 16 bit not implemented"); break;
                            case 0x80: Console.WriteLine("Timer 2: 8bit PPG not implemented"); break;
                            case 0xC0: Console.WriteLine("Timer 2: 8bit PWM not implemented"); break;
                        }
                    }
                }

                if (BitLogic.IsSet(0x08, timerControl)) //TIMER 3 IS RUNNING
                {
                    bool tickCounter = false;
                    switch ((timer23Mode >> 2) & 0x03)
                    {
                        case 0: Console.WriteLine("Timer 3: T2 comparator not implemented"); break;
                        case 1: //T1
                            if (BitLogic.IsSet(0x80, timerControl))
                            {
                                timer3Prescaler += 1;
                                if (timer3Prescaler == 1)
                                {
                                    timer3Prescaler = 0;
                                    tickCounter = true;
                                }
                            }
                            break;
                        case 2: //T16
                            if (BitLogic.IsSet(0x80, timerControl))
                            {
                                timer3Prescaler += 1;
                                if (timer3Prescaler == 16)
                                {
                                    timer3Prescaler = 0;
                                    tickCounter = true;
                                }
                            }
                            break;
                        case 3: //T256
                            if (BitLogic.IsSet(0x80, timerControl))
                            {
                                timer3Prescaler += 1;
                                if (timer3Prescaler == 256)
                                {
                                    timer3Prescaler = 0;
                                    tickCounter = true;
                                }
                            }
                            break;
                    }

                    if (tickCounter)
                    {
                        switch (timer23Mode & 0xC0)
                        {
                            case 0x00: //8 bit
                                timer3Counter += 1;
                                // A timer 3 match also runs FlipFlop_Update(3) before the counter
                                // resets, which may toggle T3 and pend the Z80 interrupt.
                                if (timer3Counter == timer3Comparator)
                                {
                                    pendTimer3IRQ = true;
                                    FlipFlop_Update(3);
                                    timer3Counter = 0;
                                }
                                break;
                            case 0x40: Console.WriteLine("Timer 3: 16 bit not implemented"); break;
                            case 0x80: Console.WriteLine("Timer 3: 8bit PPG not implemented"); break;
                            case 0xC0: Console.WriteLine("Timer 3: 8bit PWM not implemented"); break;
                        }
                    }

                }
            }
            
            //IRQ
            if (pendTimer0IRQ && device.cpu.IsStateAvailable((uint)TLCS_900H.State.StateType.INTERRUPT, (uint)timer0IRQlevel))
            {
                // Delivery is tried once per Run call: if the CPU cannot take an interrupt at this
                // level, the flag stays set and is tried again on the next call. Each source
                // passes its own fixed value as the third argument.
                device.cpu.ChangeState((uint)TLCS_900H.State.StateType.INTERRUPT, (uint)timer0IRQlevel, 0x6FD4);
                pendTimer0IRQ = false;
            }

            if (pendTimer1IRQ && device.cpu.IsStateAvailable((uint)TLCS_900H.State.StateType.INTERRUPT, (uint)timer1IRQlevel))
            {
                device.cpu.ChangeState((uint)TLCS_900H.State.StateType.INTERRUPT, (uint)timer1IRQlevel, 0x6FD8);
                pendTimer1IRQ = false;
            }

            if (pendTimer2IRQ && device.cpu.IsStateAvailable((uint)TLCS_900H.State.StateType.INTERRUPT, (uint)timer2IRQlevel))
            {
                device.cpu.ChangeState((uint)TLCS_900H.State.StateType.INTERRUPT, (uint)timer2IRQlevel, 0x6FDC);
                pendTimer2IRQ = false;
            }

            if (pendTimer3IRQ && device.cpu.IsStateAvailable((uint)TLCS_900H.State.StateType.INTERRUPT, (uint)timer3IRQlevel))
            {
                device.cpu.ChangeState((uint)TLCS_900H.State.StateType.INTERRUPT, (uint)timer3IRQlevel, 0x6FE0);
                pendTimer3IRQ = false;
            }

            // DMA completion interrupts are offered after the timer ones, each at its channel's
            // own level.
            if (pendDMA0IRQ && device.cpu.IsStateAvailable((uint)TLCS_900H.State.StateType.INTERRUPT, (uint)dma0IRQlevel))
            {
                device.cpu.ChangeState((uint)TLCS_900H.State.StateType.INTERRUPT, (uint)dma0IRQlevel, 0x6FF0);
                pendDMA0IRQ = false;
            }

            if (pendDMA1IRQ && device.cpu.IsStateAvailable((uint)TLCS_900H.State.StateType.INTERRUPT, (uint)dma1IRQlevel))
            {
                device.cpu.ChangeState((uint)TLCS_900H.State.StateType.INTERRUPT, (uint)dma1IRQlevel, 0x6FF4);
                pendDMA1IRQ = false;
            }

            if (pendDMA2IRQ && device.cpu.IsStateAvailable((uint)TLCS_900H.State.StateType.INTERRUPT, (uint)dma2IRQlevel))
            {
                device.cpu.ChangeState((uint)TLCS_900H.State.StateType.INTERRUPT, (uint)dma2IRQlevel, 0x6FF8);
                pendDMA2IRQ = false;
            }

            if (pendDMA3IRQ && device.cpu.IsStateAvailable((uint)TLCS_900H.State.StateType.INTERRUPT, (uint)dma3IRQlevel))
            {
                device.cpu.ChangeState((uint)TLCS_900H.State.StateType.INTERRUPT, (uint)dma3IRQlevel, 0x6FFC);
                pendDMA3IRQ = false;
            }
            // The Z80 interrupt takes no level; like the others it waits until cpu2 can accept it.
            if (pendZ80IRQ && device.cpu2.IsStateAvailable((uint)Z80.State.StateType.INTERRUPT))
            {
                device.cpu2.ChangeState((uint)Z80.State.StateType.INTERRUPT);
                pendZ80IRQ = false;
            }
        }

        /// <summary>
        /// Writes the cached state in a fixed order that SetSnapshot reads back field by field with
        /// matching types (int for frequencyCounter and the prescalers, byte or bool for the rest),
        /// so both orders must change together. DMA channel entries, sound channel indexes and
        /// timer3ModeFix are not written. It always returns true.
        /// </summary>
        public bool GetSnapshot(Snapshot snapshot)
        {
            snapshot.Write(timerControl);
            snapshot.Write(timer01Mode);
            snapshot.Write(timer23Mode);

            snapshot.Write(timer0Comparator);
            snapshot.Write(timer1Comparator);
            snapshot.Write(timer2Comparator);
            snapshot.Write(timer3Comparator);

            snapshot.Write(frequencyCounter);
            snapshot.Write(timer0Prescaler);
            snapshot.Write(timer1Prescaler);
            snapshot.Write(timer2Prescaler);
            snapshot.Write(timer3Prescaler);

            snapshot.Write(timer0Counter);
            snapshot.Write(timer1Counter);
            snapshot.Write(timer2Counter);
            snapshot.Write(timer3Counter);

            snapshot.Write(timer0IRQlevel);
            snapshot.Write(timer1IRQlevel);
            snapshot.Write(timer2IRQlevel);
            snapshot.Write(timer3IRQlevel);

            snapshot.Write(pendTimer0IRQ);
            snapshot.Write(pendTimer1IRQ);
            snapshot.Write(pendTimer2IRQ);
            snapshot.Write(pendTimer3IRQ);

            snapshot.Write(dma0IRQlevel);
            snapshot.Write(dma1IRQlevel);
            snapshot.Write(dma2IRQlevel);
            snapshot.Write(dma3IRQlevel);

            snapshot.Write(dma0StartVector);
            snapshot.Write(dma1StartVector);
            snapshot.Write(dma2StartVector);
            snapshot.Write(dma3StartVector);

            snapshot.Write(pendDMA0IRQ);
            snapshot.Write(pendDMA1IRQ);
            snapshot.Write(pendDMA2IRQ);
            snapshot.Write(pendDMA3IRQ);

            snapshot.Write(flipFlopControl);
            snapshot.Write(flipFlopT1);
            snapshot.Write(flipFlopT3);
            snapshot.Write(pendZ80IRQ);

            return true;
        }

        /// <summary>
        /// Reads fields in exactly the order GetSnapshot wrote them. Only the cached fields are
        /// set; no memory writes or sound events are made, and it always returns true.
        /// </summary>
        public bool SetSnapshot(Snapshot snapshot)
        {
            timerControl = snapshot.ReadByte();
            timer01Mode = snapshot.ReadByte();
            timer23Mode = snapshot.ReadByte();

            timer0Comparator = snapshot.ReadByte();
            timer1Comparator = snapshot.ReadByte();
            timer2Comparator = snapshot.ReadByte();
            timer3Comparator = snapshot.ReadByte();

            frequencyCounter = snapshot.ReadInt();
            timer0Prescaler = snapshot.ReadInt();
            timer1Prescaler = snapshot.ReadInt();
            timer2Prescaler = snapshot.ReadInt();
            timer3Prescaler = snapshot.ReadInt();

            timer0Counter = snapshot.ReadByte();
            timer1Counter = snapshot.ReadByte();
            timer2Counter = snapshot.ReadByte();
            timer3Counter = snapshot.ReadByte();

            timer0IRQlevel = snapshot.ReadByte();
            timer1IRQlevel = snapshot.ReadByte();
            timer2IRQlevel = snapshot.ReadByte();
            timer3IRQlevel = snapshot.ReadByte();

            pendTimer0IRQ = snapshot.ReadBoolean();
            pendTimer1IRQ = snapshot.ReadBoolean();
            pendTimer2IRQ = snapshot.ReadBoolean();
            pendTimer3IRQ = snapshot.ReadBoolean();

            dma0IRQlevel = snapshot.ReadByte();
            dma1IRQlevel = snapshot.ReadByte();
            dma2IRQlevel = snapshot.ReadByte();
            dma3IRQlevel = snapshot.ReadByte();

            dma0StartVector = snapshot.ReadByte();
            dma1StartVector = snapshot.ReadByte();
            dma2StartVector = snapshot.ReadByte();
            dma3StartVector = snapshot.ReadByte();

            pendDMA0IRQ = snapshot.ReadBoolean();
            pendDMA1IRQ = snapshot.ReadBoolean();
            pendDMA2IRQ = snapshot.ReadBoolean();
            pendDMA3IRQ = snapshot.ReadBoolean();

            flipFlopControl = snapshot.ReadByte();
            flipFlopT1 = snapshot.ReadBoolean();
            flipFlopT3 = snapshot.ReadBoolean();
            pendZ80IRQ = snapshot.ReadBoolean();

            return true;
        }

        /// <summary>
        /// Fills a caller-sized list by index with 38 entries, 0 to 37, so the list must already
        /// hold that many or the indexer throws. A compared Status is true when the value differs
        /// from checkState, and false for every compared row when checkState is null.
        /// </summary>
        public bool GetStatus(List<DataValue> dataBlock, NeoGeoPocket_PRPH checkState)
        {
            // Starting at -1 lets each ++n pre-increment land on the next free entry, beginning
            // with 0.
            int n = -1;
            dataBlock[++n].Data = "Prescaler";

            // This first row reports bit 7 of timerControl, the gate for every prescaled clock
            // source.
            dataBlock[n].Value = (BitLogic.IsSet(0x80, timerControl) == true) ? "Run" : "Stop";
            dataBlock[n].Status = checkState != null && (BitLogic.IsSet(0x80, timerControl) != BitLogic.IsSet(0x80, checkState.timerControl));

            // Separator rows set only Data to null, leaving that entry's Value and Status as they
            // were.
            dataBlock[++n].Data = null;

            dataBlock[++n].Data = "Timer 0";
            // Header rows show the interrupt level and set Status true without comparing against
            // checkState.
            dataBlock[n].Value = "Lvl " + timer0IRQlevel.ToString();
            dataBlock[n].Status = true;

            dataBlock[++n].Data = "State";
            dataBlock[n].Value = (BitLogic.IsSet(0x01, timerControl) == true) ? "Run" : "Stop";
            dataBlock[n].Status = checkState != null && (BitLogic.IsSet(0x01, timerControl) != BitLogic.IsSet(0x01, checkState.timerControl));

            dataBlock[++n].Data = "Mode";
            // Bits 6-7 belong to the shared mode byte, so timers 0 and 1 always show the same mode
            // here.
            switch (timer01Mode & 0xC0)
            {
                case 0x00: dataBlock[n].Value = "8-bit"; break;
                case 0x40: dataBlock[n].Value = "16-bit"; break;
                case 0x80: dataBlock[n].Value = "8-bit PWM"; break;
                case 0xC0: dataBlock[n].Value = "8-bit PWM+"; break;
            }
            dataBlock[n].Status = checkState != null && ((timer01Mode & 0xC0) != (checkState.timer01Mode & 0xC0));

            dataBlock[++n].Data = "Input clock";
            // Bits 0-1 give timer 0's clock with the same numbering Run uses; source 0 is the
            // hblank-driven source.
            switch (timer01Mode & 0x03)
            {
                case 0x00: dataBlock[n].Value = "External"; break;
                case 0x01: dataBlock[n].Value = "T1"; break;
                case 0x02: dataBlock[n].Value = "T4"; break;
                case 0x03: dataBlock[n].Value = "T16"; break;
            }
            dataBlock[n].Status = checkState != null && ((timer01Mode & 0x03) != (checkState.timer01Mode & 0x03));

            dataBlock[++n].Data = "Comparator";
            dataBlock[n].Value = timer0Comparator.ToString();
            dataBlock[n].Status = checkState != null && (timer0Comparator != checkState.timer0Comparator);

            dataBlock[++n].Data = "Value";
            dataBlock[n].Value = timer0Counter.ToString();
            dataBlock[n].Status = checkState != null && (timer0Counter != checkState.timer0Counter);

            dataBlock[++n].Data = "Prescaler";
            dataBlock[n].Value = timer0Prescaler.ToString();
            dataBlock[n].Status = checkState != null && (timer0Prescaler != checkState.timer0Prescaler);

            dataBlock[++n].Data = null;

            dataBlock[++n].Data = "Timer 1";
            dataBlock[n].Value = "Lvl " + timer1IRQlevel.ToString();
            dataBlock[n].Status = true;

            dataBlock[++n].Data = "State";
            dataBlock[n].Value = (BitLogic.IsSet(0x02, timerControl) == true) ? "Run" : "Stop";
            dataBlock[n].Status = checkState != null && (BitLogic.IsSet(0x02, timerControl) != BitLogic.IsSet(0x02, checkState.timerControl));

            dataBlock[++n].Data = "Mode";
            switch (timer01Mode & 0xC0)
            {
                case 0x00: dataBlock[n].Value = "8-bit"; break;
                case 0x40: dataBlock[n].Value = "16-bit"; break;
                case 0x80: dataBlock[n].Value = "8-bit PWM"; break;
                case 0xC0: dataBlock[n].Value = "8-bit PWM+"; break;
            }
            dataBlock[n].Status = checkState != null && ((timer01Mode & 0xC0) != (checkState.timer01Mode & 0xC0));

            dataBlock[++n].Data = "Input clock";
            // Timer 1's clock bits are tested unshifted, so 0x04, 0x08 and 0x0C correspond to
            // Run's sources 1, 2 and 3.
            switch (timer01Mode & 0x0C)
            {
                case 0x00: dataBlock[n].Value = "CompT0"; break;
                case 0x04: dataBlock[n].Value = "T1"; break;
                case 0x08: dataBlock[n].Value = "T16"; break;
                case 0x0C: dataBlock[n].Value = "T256"; break;
            }
            dataBlock[n].Status = checkState != null && ((timer01Mode & 0x0C) != (checkState.timer01Mode & 0x0C));

            dataBlock[++n].Data = "Comparator";
            dataBlock[n].Value = timer1Comparator.ToString();
            dataBlock[n].Status = checkState != null && (timer1Comparator != checkState.timer1Comparator);

            dataBlock[++n].Data = "Value";
            dataBlock[n].Value = timer1Counter.ToString();
            dataBlock[n].Status = checkState != null && (timer1Counter != checkState.timer1Counter);

            dataBlock[++n].Data = "Prescaler";
            dataBlock[n].Value = timer1Prescaler.ToString();
            dataBlock[n].Status = checkState != null && (timer1Prescaler != checkState.timer1Prescaler);

            dataBlock[++n].Data = null;

            dataBlock[++n].Data = "Timer 2";
            dataBlock[n].Value = "Lvl " + timer2IRQlevel.ToString();
            dataBlock[n].Status = true;

            dataBlock[++n].Data = "State";
            dataBlock[n].Value = (BitLogic.IsSet(0x04, timerControl) == true) ? "Run" : "Stop";
            dataBlock[n].Status = checkState != null && (BitLogic.IsSet(0x04, timerControl) != BitLogic.IsSet(0x04, checkState.timerControl));

            dataBlock[++n].Data = "Mode";
            switch (timer23Mode & 0xC0)
            {
                case 0x00: dataBlock[n].Value = "8-bit"; break;
                case 0x40: dataBlock[n].Value = "16-bit"; break;
                case 0x80: dataBlock[n].Value = "8-bit PWM"; break;
                case 0xC0: dataBlock[n].Value = "8-bit PWM+"; break;
            }
            dataBlock[n].Status = checkState != null && ((timer23Mode & 0xC0) != (checkState.timer23Mode & 0xC0));

            dataBlock[++n].Data = "Input clock";
            switch (timer23Mode & 0x03)
            {
                // Source 0 for timer 2 is the one Run does not model.
                case 0x00: dataBlock[n].Value = "???"; break;
                case 0x01: dataBlock[n].Value = "T1"; break;
                case 0x02: dataBlock[n].Value = "T4"; break;
                case 0x03: dataBlock[n].Value = "T16"; break;
            }
            dataBlock[n].Status = checkState != null && ((timer23Mode & 0x03) != (checkState.timer23Mode & 0x03));

            dataBlock[++n].Data = "Comparator";
            dataBlock[n].Value = timer2Comparator.ToString();
            dataBlock[n].Status = checkState != null && (timer2Comparator != checkState.timer2Comparator);

            dataBlock[++n].Data = "Value";
            dataBlock[n].Value = timer2Counter.ToString();
            dataBlock[n].Status = checkState != null && (timer2Counter != checkState.timer2Counter);

            dataBlock[++n].Data = "Prescaler";
            dataBlock[n].Value = timer2Prescaler.ToString();
            dataBlock[n].Status = checkState != null && (timer2Prescaler != checkState.timer2Prescaler);

            dataBlock[++n].Data = null;

            dataBlock[++n].Data = "Timer 3";
            dataBlock[n].Value = "Lvl " + timer3IRQlevel.ToString();
            dataBlock[n].Status = true;

            dataBlock[++n].Data = "State";
            dataBlock[n].Value = (BitLogic.IsSet(0x08, timerControl) == true) ? "Run" : "Stop";
            dataBlock[n].Status = checkState != null && (BitLogic.IsSet(0x08, timerControl) != BitLogic.IsSet(0x08, checkState.timerControl));

            dataBlock[++n].Data = "Mode";
            switch (timer23Mode & 0xC0)
            {
                case 0x00: dataBlock[n].Value = "8-bit"; break;
                case 0x40: dataBlock[n].Value = "16-bit"; break;
                case 0x80: dataBlock[n].Value = "8-bit PWM"; break;
                case 0xC0: dataBlock[n].Value = "8-bit PWM+"; break;
            }
            dataBlock[n].Status = checkState != null && ((timer23Mode & 0XC0) != (checkState.timer23Mode & 0XC0));

            dataBlock[++n].Data = "Input clock";
            switch (timer23Mode & 0x0C)
            {
                // CompT2 labels timer 3 source 0, which Run also does not model.
                case 0x00: dataBlock[n].Value = "CompT2"; break;
                case 0x04: dataBlock[n].Value = "T1"; break;
                case 0x08: dataBlock[n].Value = "T16"; break;
                case 0x0C: dataBlock[n].Value = "T256"; break;
            }
            dataBlock[n].Status = checkState != null && ((timer23Mode & 0x0C) != (checkState.timer23Mode & 0x0C));

            dataBlock[++n].Data = "Comparator";
            dataBlock[n].Value = timer3Comparator.ToString();
            dataBlock[n].Status = checkState != null && (timer3Comparator != checkState.timer3Comparator);

            dataBlock[++n].Data = "Value";
            dataBlock[n].Value = timer3Counter.ToString();
            dataBlock[n].Status = checkState != null && (timer3Counter != checkState.timer3Counter);

            dataBlock[++n].Data = "Prescaler";
            dataBlock[n].Value = timer3Prescaler.ToString();
            dataBlock[n].Status = checkState != null && (timer3Prescaler != checkState.timer3Prescaler);

            dataBlock[++n].Data = null;
            dataBlock[++n].Data = "DMA0 vec";
            // Start vectors are shown as two hex digits, so the timer 0 trigger value 0x10 appears
            // as 10.
            dataBlock[n].Value = dma0StartVector.ToString("X2");
            dataBlock[n].Status = checkState != null && (dma0StartVector != checkState.dma0StartVector);

            dataBlock[++n].Data = "DMA1 vec";
            dataBlock[n].Value = dma1StartVector.ToString("X2");
            dataBlock[n].Status = checkState != null && (dma1StartVector != checkState.dma1StartVector);

            dataBlock[++n].Data = "DMA2 vec";
            dataBlock[n].Value = dma2StartVector.ToString("X2");
            dataBlock[n].Status = checkState != null && (dma2StartVector != checkState.dma2StartVector);

            dataBlock[++n].Data = "DMA3 vec";
            dataBlock[n].Value = dma3StartVector.ToString("X2");
            dataBlock[n].Status = checkState != null && (dma3StartVector != checkState.dma3StartVector);
            
            return true;
        }
    }
}
