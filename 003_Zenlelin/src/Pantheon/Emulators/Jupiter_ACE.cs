/*
 * Emulates a Z80-based home computer. Two embedded ROM images fill the bottom of a 64 KB address
 * space and a configurable RAM window starts at 0x2000. Run executes instructions until one
 * frame's cycle budget is used. After each instruction it calls CheckLoadStart, which steps a
 * loadPhase state machine that injects TAP or ACE media and can type a command, and Update_Video,
 * which renders a 32x24 character screen from RAM once per frame. Port 0xFE reads the keyboard
 * matrix and moves the speaker level. Check_SubroutineCall serves tape blocks when the ROM calls
 * 0x18A7. Snapshots store frameCycle, loadPhase and chunkCounter, then CPU, memory, display and
 * sound, always in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Pantheon.Utils;

namespace Pantheon.Emulators
{

  // ==========
  // Jupiter_ACE
  // ==========

  public class Jupiter_ACE : Device
  {
    /// <summary>
    /// Written at the head of every snapshot and compared by CheckSnapshot, so a snapshot from
    /// another device or layout is refused.
    /// </summary>
    private const byte DEVICE_ID = 19;
    private const byte RELEASE = 1;

    /// <summary>
    /// 3208500 / 50 = 64170, so one frame is 20 ms of CPU time, matching FRAME_TIME_MS in the
    /// constructor.
    /// </summary>
    private const int CPU_CLOCK = 3208500;
    private const int CPU_CYCLES_PER_FRAME = 64170;

    private const uint MEMORY_START = 0x0000;
    private const uint MEMORY_AMOUNT = 0x10000;

    private const uint ROM_START = 0x0000;
    private const uint ROM_AMOUNT = 0x2000;
    private const uint RAM_START = 0x2000;
    /// <summary>
    /// Not const because Initialize resizes it. A TAP over 0x300 bytes gets 0x6000, an ACE image
    /// gets its decoded length, and fullRam forces 0xA000 (0x2000 to 0xBFFF).
    /// </summary>
    private uint RAM_AMOUNT = 0x2000;

    public const int SCREEN_WIDTH = 256;
    public const int SCREEN_HEIGHT = 192;
    public const float SCREEN_ASPECT_RATIO = 1.5f;
    private const int SAMPLE_RATE = 22050;

    /// <summary>
    /// CheckLoadStart moves the phase forward in the order WAIT, LOAD, CONFIRM, DONE, and may skip
    /// steps. Without media it starts at DONE, and only DONE lets real keys through IsKeyDown.
    /// </summary>
    private const int LOAD_PHASE_WAIT = 0;
    private const int LOAD_PHASE_LOAD = 1;
    private const int LOAD_PHASE_CONFIRM = 2;
    private const int LOAD_PHASE_DONE = 3;

    private int frameCycle;
    private int loadPhase;
    /// <summary>
    /// Counted down by CPU cycles during CONFIRM. IsKeyDown holds Enter once it drops below 25
    /// frames (1604250 cycles). So the first half second of CONFIRM has no key, the second half
    /// holds Enter, and DONE follows when the counter goes negative.
    /// </summary>
    private int pressEnterCounter = 3208500;
    private string execCommand;
    private ushort callRoutine;
    private bool pressEnter;
    /// <summary>
    /// Holds two colours indexed by pixel bit value, 0 or 1. Update_Video reads this field
    /// directly, so swapping it changes the rendered colours.
    /// </summary>
    private Color[] palette;
    private Color[] paletteNormal = { new Color(0, 0, 0), new Color(255, 255, 255) };
    private Color[] paletteInverted = { new Color(255, 255, 255), new Color(0, 0, 0) };
    /// <summary>
    /// Second instance, created lazily, used only by GetDataBlock to hold a snapshot so that
    /// current values can be compared against it.
    /// </summary>
    private Jupiter_ACE checkState;

    //Audio State

    private int chunkCounter;

    // Keyboard

    public Keys[] KeyList = { Keys.D0, Keys.D1, Keys.D2, Keys.D3, Keys.D4, Keys.D5, Keys.D6, Keys.D7, Keys.D8, Keys.D9,
                              Keys.A, Keys.B, Keys.C, Keys.D, Keys.E, Keys.F, Keys.G, Keys.H, Keys.I, Keys.J, Keys.K, Keys.L, Keys.M,
		    		              Keys.N, Keys.O, Keys.P, Keys.Q, Keys.R, Keys.S, Keys.T, Keys.U, Keys.V, Keys.W, Keys.X, Keys.Y, Keys.Z,
                              Keys.Enter, Keys.LeftControl, Keys.LeftShift, Keys.RightShift, Keys.Space, Keys.Back };

    public Jupiter_ACE(XmlElement programElem) : base(programElem)
    {
      // Host frame pacing, kept equal to CPU_CYCLES_PER_FRAME / CPU_CLOCK.
      FRAME_TIME_MS = 20.0;
    }

    public override bool Initialize(byte[] programROM)
    {
      if (!base.Initialize(programROM)) return false;

      // The whole 64 KB starts read-only. Only the RAM window is opened at the end, after every
      // media rule has settled RAM_AMOUNT.
      memory = new Memory(this, MEMORY_AMOUNT, true);
      memory.SetReadOnly(MEMORY_START, MEMORY_AMOUNT);

      try
      {
        // If a resource is missing, GetManifestResourceStream returns null, the Length access
        // throws, and the catch makes Initialize fail.
        Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS.Jupiter_ACE_1.rom");
        biosROM = new byte[stream.Length];
        stream.Read(biosROM, 0, (int)stream.Length);
        memory.WriteArray(ROM_START, biosROM);

        stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Pantheon.Emulators.BIOS.Jupiter_ACE_2.rom");
        biosROM = new byte[stream.Length];
        stream.Read(biosROM, 0, (int)stream.Length);
        // The second image sits directly after the first, at 0x1000.
        memory.WriteArray(ROM_START + 0x1000, biosROM);
      }
      catch
      {
        return false;
      }

      // A null image means no media. GetDataBlock relies on this path to build its comparison
      // instance.
      if (programROM != null)
      {
        switch (mediaType)
        {
          case 1: // TAP

            if (programROM.Length > 0x300)
              RAM_AMOUNT = 0x6000;
            // exec is text typed into the input line once loading ends. call is an address that
            // the program counter jumps to instead.
            if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "exec"))
              execCommand = DOM.GetAttributeValue(DOM.GetChild(programElem, "Media"), "exec");
            if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "call"))
              callRoutine=(ushort)DOM.GetAttributeInt(DOM.GetChild(programElem, "Media"), "call");

            break;

          case 100: // ACE

            // The ACE image is run-length decoded first and replaces the stored image. A missing
            // end marker fails initialization.
            this.programROM = ExtractACE(programROM);
            if (this.programROM == null) return false;

            // The RAM window is sized exactly to the decoded image, which is copied to RAM_START
            // during the WAIT phase.
            RAM_AMOUNT = (uint)this.programROM.Length;

            if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "exec"))
              execCommand = DOM.GetAttributeValue(DOM.GetChild(programElem, "Media"), "exec");
            if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "call"))
              callRoutine = (ushort)DOM.GetAttributeInt(DOM.GetChild(programElem, "Media"), "call");

            break;
        }

        // Only the attribute's presence matters; its value is not read.
        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "pressEnter"))
          pressEnter = true;

        // Applied after the media-specific sizes, so it overrides them.
        if (DOM.HasAttribute(DOM.GetChild(programElem, "Media"), "fullRam"))
          RAM_AMOUNT = 0xA000;
      }
      else
      {
        loadPhase = LOAD_PHASE_DONE;
      }



      memory.SetReadWrite(RAM_START, RAM_AMOUNT);

      cpu = new ZilogZ80(this, 1);

      palette = paletteNormal;
      // The display gets the normal palette here. An inverted choice made below still affects
      // output, because Update_Video writes colours from the palette field.
      display = new Display(SCREEN_WIDTH, SCREEN_HEIGHT, palette, SCREEN_ASPECT_RATIO, false);
      controller = new Controller(DOM.GetChild(programElem, "Controller"));
      keyboard = new Keyboard(DOM.GetChild(programElem, "Controller"), KeyList);
      XmlElement configElem = DOM.GetChild(programElem, "Graphics");
      if (configElem != null && DOM.HasAttributeEqual(configElem, "palette", "inverted"))
        palette = paletteInverted;

      if (DOM.HasChild(programElem, "Hardware") && DOM.HasAttribute(DOM.GetChild(programElem, "Hardware"), "randomFix"))
        ((ZilogZ80)cpu).randomFix = true;

      float volume = 0.5f;
      if (DOM.HasChild(programElem, "Sound") && DOM.HasAttribute(DOM.GetChild(programElem, "Sound"), "volume"))
        volume = DOM.GetAttributeFloat(DOM.GetChild(programElem, "Sound"), "volume");
      // Default volume is 0.5 when the Sound element or its volume attribute is absent.
      sound = new Sound(1, SAMPLE_RATE, 1.0f * volume);

      memory.WriteByte(0x322, 0b00011111); //No ROM check

      return true;
    }
    /// <summary>
    /// Decodes run-length data. 0xED followed by a nonzero count n and a byte v emits v n times, so
    /// ED 03 41 gives 41 41 41. 0xED followed by 0 ends the data, and any other byte is copied as
    /// is. Input that never reaches ED 00 returns null.
    /// </summary>
    private byte[] ExtractACE(byte[] rom)
    {
      bool found = false;
      int pos = 0;
      MemoryStream ms = new MemoryStream();
      BinaryWriter writer = new BinaryWriter(ms);
      while (pos < rom.Length)
      {
        if (rom[pos] == 0xED)
        {
          if (rom[pos + 1] == 0)
          {
            found = true;
            break;
          }
          else
          {
            for (int i = 0; i < rom[pos + 1]; i++)
              writer.Write(rom[pos + 2]);
            pos += 3;
          }
        }
        else
          writer.Write(rom[pos++]);
      }

      if (!found)
        return null;

      return ms.ToArray();
    }

    public override double GetCurrentTimeMS()
    {
      if (cpu == null) return 0.0;

      // Converts cycles to milliseconds by dividing by 3208.5 cycles per ms. For example, 64170
      // cycles give 20.0 ms. Sound events use this as their timestamp.
      return (((double)cpu.totalCyclesSpent) / (CPU_CLOCK / 1000.0));
    }

    public override string GetRuntimeStatus()
    {
      if (cpu == null) return "";

      return cpu.totalCyclesSpent.ToString();
    }

    public override List<Control> GetControls(int index)
    {
      if (index == 4) // status
      {
        return base.GetControls(index);
      }

      return base.GetControls(index);
    }

    /// <summary>
    /// The status codes 1 and 3 are interpreted by Keyboard.
    /// </summary>
    public override void KeyPressed(int index)
    {
      keyboard.keyStatus[index] = 1;
    }

    public override void KeyReleased(int index)
    {
      keyboard.keyStatus[index] = 3;
    }

    public override bool GetProgramCode(List<ProgramLine> programCode)
    {
      // The CPU disassembles ROM and RAM into one list, and the pass below then marks where RAM
      // begins.
      cpu.Disassemble(programCode, MEMORY_START, ROM_AMOUNT, RAM_START, RAM_AMOUNT);
      Disassemble(programCode);

      return true;
    }

    /// <summary>
    /// Inserts a "RAM START" marker before the line whose address is 0x2000. The post-increment in
    /// Insert steps past the shifted original line, so the same address is not matched again and no
    /// second marker is added.
    /// </summary>
    public void Disassemble(List<ProgramLine> programCode)
    {
      for (int i = 0; i < programCode.Count; i++)
      {
        ProgramLine line = programCode[i];
        // Addresses in the listing are hex strings with a "$" prefix.
        int location = Text.HexToDec(line.location, "$");

        if (location == RAM_START)
        {
          ProgramLine ramBlockLine = new ProgramLine();
          ramBlockLine.Location = "#####";
          ramBlockLine.Instruction = "RAM START";
          ramBlockLine.Comment = "";
          ramBlockLine.Time = "";
          programCode.Insert(i++, ramBlockLine);
        }
      }
    }

    public override bool IsProgramCodeDirty()
    {
      bool isDirty = false;
      
      // The listing counts as stale once execution leaves the preassembled code.
      if (!cpu.Program_InsidePreassembledCode())
              isDirty = true;

      return isDirty;
    }

    public override string GetDebugTitle()
    {
      if (cpu.ProgramCounter() >= RAM_START)
        return "ROM";
      else
        return "Program";
    }

    /// <summary>
    /// With a snapshot, a comparison instance without media is built once and reused, loaded from
    /// the snapshot, and each value that differs from it gets Status true. Without a snapshot the
    /// instance is dropped and no value is flagged.
    /// </summary>
    public override bool GetDataBlock(int index, List<DataValue> dataBlock, Snapshot snapshot)
    {
      if (snapshot != null)
      {
        if (checkState == null)
        {
          checkState = new Jupiter_ACE(programElem);
          checkState.Initialize((byte[])null);
        }
        checkState.SetSnapshot(snapshot);
      }
      else
        checkState = null;

      switch (index)
      {
        case 0: // CPU

          return cpu.GetStatus(dataBlock, checkState == null ? null : checkState.cpu);

        case 1: // Video

          // The caller supplies dataBlock with slots already allocated. Pre-increment from -1
          // fills slots 0 and 1.
          int loc = -1;
          dataBlock[++loc].Data = "Frame";
          dataBlock[loc].Value = display.counter.ToString();
          dataBlock[loc].Status = (checkState != null && display.counter != checkState.display.counter);
          dataBlock[++loc].Data = "Cycle";
          dataBlock[loc].Value = frameCycle.ToString();
          dataBlock[loc].Status = (checkState != null && frameCycle != checkState.frameCycle);

          return true;
      }

      // Indexes other than 0 and 1 report nothing.
      return false; // ignore
    }

    public override string GetDataBlockTitle(int index)
    {
      switch (index)
      {
        case 0: return "CPU - ZilogZ80";
        case 1: return "Video";
        case 2: return "";
        case 3: return "";
      }

      return "";
    }

    public override string GetDataBlockInfo(int index)
    {
      return "";
    }

    public override bool CheckSnapshot(byte deviceID, byte release)
    {
      if (deviceID != DEVICE_ID) return false;
      if (release != RELEASE) return false;

      return true;
    }

    public override bool GetSnapshot(Snapshot snapshot)
    {
      bool returnValue = false;

      // GetSnapshot and SetSnapshot must stay in step: two header bytes, three ints, then CPU,
      // memory, display and sound.
      snapshot.Write(DEVICE_ID);
      snapshot.Write(RELEASE);

      snapshot.Write(frameCycle);
      snapshot.Write(loadPhase);
      snapshot.Write(chunkCounter);

      // The && chain stops at the first component that fails, but the snapshot is still closed
      // below.
      if (cpu.GetSnapshot(snapshot) && memory.GetSnapshot(snapshot) && display.GetSnapshot(snapshot) && sound.GetSnapshot(snapshot))
        returnValue = true;

      snapshot.Close();

      return returnValue;
    }


    public override bool SetSnapshot(Snapshot snapshot)
    {
      bool returnValue = false;

      // The header bytes are read and discarded here, so only CheckSnapshot compares them.
      snapshot.ReadByte();
      snapshot.ReadByte();
      frameCycle = (int)snapshot.ReadInt();
      loadPhase = (int)snapshot.ReadInt();
      // Restoring chunkCounter keeps tape loading at the same block.
      chunkCounter = snapshot.ReadInt();

      if (cpu.SetSnapshot(snapshot) && memory.SetSnapshot(snapshot) && display.SetSnapshot(snapshot) && sound.SetSnapshot(snapshot))
        returnValue = true;

      snapshot.Close();

      return returnValue;
    }

    public override void Memory_Reading(uint location)
    {
    }

    public override void Memory_Writing(uint location)
    {
    }

    //===============

    public override byte Port_Read(uint index)
    {
      // The high byte of the 16-bit port number selects the keyboard row and the low byte selects
      // the device. Row 1, for example, is chosen by 0b11111101.
      byte idxHigh = (byte)(index >> 8);
      byte idxLow = (byte)((index = index & 0xFF));
      if (idxLow == 0xFE)
      {
        int keyRow = -1;
        switch (idxHigh)
        {
          // Each recognised high byte has exactly one zero bit, and its position gives the row.
          // Any other value leaves keyRow at -1, GetKey finds no key, and no column reads as
          // pressed.
          case 0b11111110:
            keyRow = 0;
            break;
          case 0b11111101:
            keyRow = 1;
            break;
          case 0b11111011:
            keyRow = 2;
            break;
          case 0b11110111:
            keyRow = 3;
            break;
          case 0b11101111:
            keyRow = 4;
            break;
          case 0b11011111:
            keyRow = 5;
            break;
          case 0b10111111:
            keyRow = 6;
            break;
          case 0b01111111:
            keyRow = 7;
            // A row 7 read drops the speaker to volume 0 and any write to port 0xFE raises it to
            // 1. The sound output is built from these timed level changes.
            sound.AddEvent(0, GetCurrentTimeMS(), SoundEvent.Target.VOLUME, 0.0f);
            break;
        }
        // The five key columns are inverted, so a pressed key reads as a cleared bit. The three
        // remaining inputs are always set.
        return BitLogic.GetByte(!IsKeyDown(keyRow, 0), !IsKeyDown(keyRow, 1), !IsKeyDown(keyRow, 2), !IsKeyDown(keyRow, 3), !IsKeyDown(keyRow, 4), true, true, true);
      }
      // Other ports are logged and read as 0.
      Console.WriteLine("Port read: " + idxLow.ToString("X2"));
      return 0;
    }
    public override void Port_Write(uint index, byte val)
    {
      byte idxHigh = (byte)(index >> 8);
      byte idxLow = (byte)((index = index & 0xFF));
      if (idxLow == 0xFE)
      {
        sound.AddEvent(0, GetCurrentTimeMS(), SoundEvent.Target.VOLUME, 1.0f);
        return;
      }      
      // Other port writes are only logged.
      Console.WriteLine("Port write: " + idxLow.ToString("X2")+","+val.ToString("X2"));
    }


    //===============

    public Keys GetKey(int row, int column)
    {
      // Maps the 8x5 key matrix to host keys. Row 3 column 0 gives D1, and row 4 runs from D0 down
      // to D6. Unmapped positions return Keys.None.
      switch (row)
      {
        case 0:
          switch (column)
          {
            case 0: return Keys.LeftShift;
            case 1: return Keys.LeftControl;
            case 2: return Keys.Z;
            case 3: return Keys.X;
            case 4: return Keys.C;
          }
          break;
        case 1:
          switch (column)
          {
            case 0: return Keys.A;
            case 1: return Keys.S;
            case 2: return Keys.D;
            case 3: return Keys.F;
            case 4: return Keys.G;
          }
          break;
        case 2:
          switch (column)
          {
            case 0: return Keys.Q;
            case 1: return Keys.W;
            case 2: return Keys.E;
            case 3: return Keys.R;
            case 4: return Keys.T;
          }
          break;
        case 3:
          switch (column)
          {
            case 0: return Keys.D1;
            case 1: return Keys.D2;
            case 2: return Keys.D3;
            case 3: return Keys.D4;
            case 4: return Keys.D5;
          }
          break;
        case 4:
          switch (column)
          {
            case 0: return Keys.D0;
            case 1: return Keys.D9;
            case 2: return Keys.D8;
            case 3: return Keys.D7;
            case 4: return Keys.D6;
          }
          break;
        case 5:
          switch (column)
          {
            case 0: return Keys.P;
            case 1: return Keys.O;
            case 2: return Keys.I;
            case 3: return Keys.U;
            case 4: return Keys.Y;
          }
          break;
        case 6:
          switch (column)
          {
            case 0: return Keys.Enter;
            case 1: return Keys.L;
            case 2: return Keys.K;
            case 3: return Keys.J;
            case 4: return Keys.H;
          }
          break;
        case 7:
          switch (column)
          {
            case 0: return Keys.Space;
            case 1: return Keys.M;
            case 2: return Keys.N;
            case 3: return Keys.B;
            case 4: return Keys.V;
          }
          break;
      }
      return Keys.None;
    }

    public bool IsKeyDown(int row, int column)
    {
      // State 2: Simulates enter key

      if (loadPhase == LOAD_PHASE_CONFIRM && pressEnterCounter < 25 * CPU_CYCLES_PER_FRAME)
      {
        // Row 6 column 0 is the Enter position in GetKey. During CONFIRM it is forced down while
        // the countdown is below half a second, and no real key is checked.
        if (row == 6 && column == 0) return true;
      }

      // State 3: Checks user input

      if (loadPhase != LOAD_PHASE_DONE) return false;

      // Real keys only reach the matrix once loading is DONE.
      Keys key = GetKey(row, column);
      if (key != Keys.None && keyboard.IsKeyPressed(key)) return true;

      // RightShift shares LeftShift's matrix position.
      if (row == 0 && column == 0 && keyboard.IsKeyPressed(Keys.RightShift)) return true;
      // Backspace reports two positions at once, LeftShift's and D0's, so the program sees that
      // two-key combination.
      if ((row == 0 && column == 0) || (row==4 && column==0))
      {
        if (keyboard.IsKeyPressed(Keys.Back)) return true;
      }
      return false;
    }

    //===============

    private void Update_Video(int cycles)
    {
      // Cycles accumulate, and the overshoot is carried into the next frame. For example, 64160 +
      // 20 = 64180 exceeds 64170 and leaves 10. The test is strictly greater, so landing exactly
      // on 64170 waits one more instruction.
      frameCycle += cycles;
      if (frameCycle > CPU_CYCLES_PER_FRAME)
      {
        frameCycle -= CPU_CYCLES_PER_FRAME;

        // Runs once per frame, before the screen is redrawn.
        display.Reset();
        cpu.ChangeState(4);

        // Draw Screen

        ushort address = 0x2400;
        // The screen is 24 rows of 32 character codes, 768 bytes from 0x2400 to 0x26FF, and each
        // code becomes an 8x8 pixel cell.
        for (int ty = 0; ty < 24; ty++)
          for (int tx = 0; tx < 32; tx++)
          {
            int y = ty * 8;
            int x = tx * 8;
            byte vChar = memory.ReadByte(address++);
            // Glyphs are 8 bytes each at 0x2C00, indexed by the low 7 bits. Code 0x41 reads 0x2C00
            // + 0x208 = 0x2E08.
            ushort aBitMap = (ushort)(0x2C00 + (vChar & 0x7F) * 8);
            // A set top bit draws the same glyph with its pixels inverted.
            bool pInv = (vChar >= 0x80);
            for (int py = 0; py < 8; py++)
            {
              byte vLine = memory.ReadByte(aBitMap++);
              for (int px = 0; px < 8; px++)
              {
                // Bit 7 of each glyph byte is the leftmost pixel.
                int vPixel = (vLine >> (7 - px)) & 0x01;
                if (pInv) vPixel ^= 0x01;
                // The surface is row-major, width pixels per row.
                display.activeSurface[(y + py) * display.width + x + px] = palette[vPixel];
              }
            }

          }
      }
    }
    /// <summary>
    /// Runs after every instruction. It acts only when the program counter sits at 0x059B, apart
    /// from the CONFIRM countdown, which runs on every call.
    /// </summary>
    private void CheckLoadStart()
    {
      if (loadPhase == LOAD_PHASE_DONE)
        return;

      if (loadPhase == LOAD_PHASE_CONFIRM)
      {
        // Counts down by the cycles of the last instruction.
        pressEnterCounter -= cpu.cyclesSpent;
        if (pressEnterCounter < 0)
          loadPhase = LOAD_PHASE_DONE;
        return;
      }

      switch(mediaType)
      {
        case 1: // TAP
          // Each phase step waits for the next time the program counter reaches 0x059B.
          if (cpu.ProgramCounter() == 0x059B) // autorun
          {
            switch (loadPhase)
            {
              // Redirects execution to 0x1990, then waits at the hook for the next step.
              case LOAD_PHASE_WAIT:
                ((ZilogZ80)cpu).programCounter = 0x1990;
                loadPhase = LOAD_PHASE_LOAD;
                break;

              case LOAD_PHASE_LOAD:
                // A call address, when given, takes priority over typing execCommand. The phase
                // then moves on, so the routine is entered only once.
                if (callRoutine != 0 || execCommand == null)
                {
                  if (callRoutine != 0)
                    ((ZilogZ80)cpu).programCounter = callRoutine;
                  if (pressEnter)
                    loadPhase = LOAD_PHASE_CONFIRM;
                  else
                    loadPhase = LOAD_PHASE_DONE;
                  break;
                }
                // type execCommand
                memory.WriteByte(0x26E0, 0);
                // Writes 0 at 0x26E0, which is the first cell of the bottom screen row, then the
                // command's characters, then 151. For "RUN" that is 0x26E1 to 0x26E3 with 151 at
                // 0x26E4. 0x3C20 then gets 0x26E4 and 0x3C22 gets 0x26E5, and execution resumes at
                // 0x59F.
                for (uint e = 0; e < execCommand.Length; e++)
                {
                  byte c = (byte)execCommand[(int)e];
                  memory.WriteByte(0x26E0 + 1 + e, c);
                }
                memory.WriteByte((uint)(0x26E0 + 1 + execCommand.Length), 151);
                memory.WriteWord((uint)0x3C20, (ushort)(0x26E0 + 1 + execCommand.Length));
                memory.WriteWord((uint)0x3C22, (ushort)(0x26E0 + 1 + execCommand.Length + 1));
                ((ZilogZ80)cpu).programCounter = 0x59F;
                if (pressEnter)
                  loadPhase = LOAD_PHASE_CONFIRM;
                else
                  loadPhase = LOAD_PHASE_DONE;
                break;
            }
          }
          break;

        // The ACE image must already be decoded by Initialize, because the WAIT step indexes it
        // directly.
        case 100: // ACE
          if (cpu.ProgramCounter() == 0x059B) // cursor blink
          {
            switch (loadPhase)
            {
              case LOAD_PHASE_WAIT:
                // Image offset 0 maps to 0x2000. Register values are little-endian words at image
                // offsets 0x100 to 0x12C in steps of 4.
                memory.WriteArray(RAM_START, programROM);
                ((ZilogZ80)cpu).registerAF = (ushort)(programROM[0x100] + programROM[0x101] * 256);
                ((ZilogZ80)cpu).registerBC = (ushort)(programROM[0x104] + programROM[0x105] * 256);
                ((ZilogZ80)cpu).registerDE = (ushort)(programROM[0x108] + programROM[0x109] * 256);
                ((ZilogZ80)cpu).registerHL = (ushort)(programROM[0x10C] + programROM[0x10D] * 256);
                ((ZilogZ80)cpu).registerIX = (ushort)(programROM[0x110] + programROM[0x111] * 256);
                ((ZilogZ80)cpu).registerIY = (ushort)(programROM[0x114] + programROM[0x115] * 256);
                ((ZilogZ80)cpu).stackPointer = (ushort)((programROM[0x118] + programROM[0x119] * 256)& + RAM_START+RAM_AMOUNT-1);
                ((ZilogZ80)cpu).programCounter = callRoutine!=0?callRoutine:(ushort)(programROM[0x11C] + programROM[0x11D] * 256);
                ((ZilogZ80)cpu).registerAF_ = (ushort)(programROM[0x120] + programROM[0x121] * 256);
                ((ZilogZ80)cpu).registerBC_ = (ushort)(programROM[0x124] + programROM[0x125] * 256);
                ((ZilogZ80)cpu).registerDE_ = (ushort)(programROM[0x128] + programROM[0x129] * 256);
                ((ZilogZ80)cpu).registerHL_ = (ushort)(programROM[0x12C] + programROM[0x12D] * 256);
                // Typing a command comes first, then the Enter confirmation, otherwise input is
                // released at once.
                if (execCommand != null)
                  loadPhase = LOAD_PHASE_LOAD;
                else if (pressEnter)
                  loadPhase = LOAD_PHASE_CONFIRM;
                else
                  loadPhase = LOAD_PHASE_DONE;
                break;

              // Same command typing as the TAP path, using the bottom screen row and the pointers
              // at 0x3C20 and 0x3C22.
              case LOAD_PHASE_LOAD:
                // type execCommand
                memory.WriteByte(0x26E0, 0);
                for (uint e = 0; e < execCommand.Length; e++)
                {
                  byte c = (byte)execCommand[(int)e];
                  memory.WriteByte(0x26E0 + 1 + e, c);
                }
                memory.WriteByte((uint)(0x26E0 + 1 + execCommand.Length), 151);
                memory.WriteWord((uint)0x3C20, (ushort)(0x26E0 + 1 + execCommand.Length));
                memory.WriteWord((uint)0x3C22, (ushort)(0x26E0 + 1 + execCommand.Length+1));
                ((ZilogZ80)cpu).programCounter = 0x59F;
                if (pressEnter)
                  loadPhase = LOAD_PHASE_CONFIRM;
                else
                  loadPhase = LOAD_PHASE_DONE;
                break;
            }
          }
          break;
      }
    }


    /// <summary>
    /// Serves tape blocks when the ROM calls 0x18A7 with TAP media. Each call rescans the file from
    /// the start and copies only block number chunkCounter to HL. It then sets the program counter
    /// to IY - 3, advances chunkCounter and returns a nonzero count: 25000 for a header, or 1000
    /// per data byte. Every other case returns 0.
    /// </summary>
    public override int Check_SubroutineCall(uint address)
    {
      if (address == 0x18A7 && mediaType == 1)
      {
        int i = 0, j = 0;
        bool parte = true;
        ushort TAPok = 0;
        do
        {
          if (parte)
          {
            // A header block has a 2-byte length prefix of 0x001A and 25 bytes to copy, and one
            // more byte is skipped after them.
            if (programROM[i] == 0x1A && programROM[i + 1] == 0)
            {
              i += 2;
              // Header bytes 11 and 12 give the length of the following data block, little-endian.
              TAPok = (ushort)(programROM[i + 11] + programROM[i + 12] * 256);
              for (int k = 0; k < 25; k++)
              {
                if (chunkCounter == j)
                  memory.WriteByte(((ZilogZ80)cpu).registerHL++, programROM[i]);
                i++;
              }
              if (chunkCounter == j)
              {
                ((ZilogZ80)cpu).programCounter = (ushort)(((ZilogZ80)cpu).registerIY - 3);
                chunkCounter++;
                return 25000;
              }
              i++;
              j++;
              parte = false;
            }
            else
            {
              Console.WriteLine("TAP file invalid!!!");
              break;
            }
          }
          else  //Parte Datos
          {
            // The data block's prefix must equal that length plus one. A length of 0x0300, for
            // example, needs prefix bytes 01 03. A mismatch logs an error and ends the scan,
            // returning 0.
            if (programROM[i] == (TAPok + 1) % 256 && programROM[i + 1] == (TAPok + 1) / 256)
            {
              i += 2;
              for (int k = 0; k < TAPok; k++)
              {
                if (chunkCounter == j)
                  memory.WriteByte(((ZilogZ80)cpu).registerHL++, programROM[i]);
                i++;
              }
              if (chunkCounter == j)
              {
                ((ZilogZ80)cpu).programCounter = (ushort)(((ZilogZ80)cpu).registerIY - 3);
                chunkCounter++;
                return TAPok * 1000;
              }
              // Skips the byte after the data, as for headers.
              i++;
              j++;
              parte = true;
            }
            else
            {
              Console.WriteLine("TAP file invalid!!!");
              break;
            }
          }
        } while (i != programROM.Length);
      }
      return 0;
    }




    // ==================
    // Emulation
    // ==================

    public override void Update()
    {
    }

    public override bool Run()
    {
      if (!base.Run()) return false;

      // A frame can overshoot its cycle budget by part of an instruction. Update_Video carries
      // that excess in frameCycle, but t restarts at 0 every frame.
      int t = 0;
      while (t < CPU_CYCLES_PER_FRAME)
      {
        if (!cpu.Run()) return false;
        t += cpu.cyclesSpent;

        // Loading runs before drawing after each instruction, so a frame drawn in that step
        // already shows a typed command.
        CheckLoadStart();
        Update_Video(cpu.cyclesSpent);
      }

      return true;
    }

    public override bool Debug(Debugger debugger)
    {
      if (!base.Debug(debugger)) return false;

      int t = 0;
      while (t < CPU_CYCLES_PER_FRAME)
      {
        if (!cpu.Run()) return false;
        t += cpu.cyclesSpent;

        CheckLoadStart();
        Update_Video(cpu.cyclesSpent);

        // The debugger is consulted only for these two combinations of state codes. A break ends
        // the frame early, and frameCycle keeps its partial count.
        if (cpu.state == 32 && cpu.pendingState != 16)
        {
          if (debugger.CheckBreak()) break;
        }
        else if (cpu.state != 32 && cpu.pendingState == 32)
        {
          if (debugger.CheckBreak()) break;
        }
      }

      return true;
    }

    public override bool Terminate()
    {
      if (!base.Terminate()) return false;

      return true;
    }
  }
}
