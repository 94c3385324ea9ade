/*
 * Emulates a memory-mapped coprocessor. Register reads and writes at offsets from memoryLocation
 * pass through Memory_Reading and Memory_Writing, which copy values between the memory cells and
 * the fields below. Writes to MATH_A and MATH_E start Math_Multiply and Math_Divide. Their results
 * go back into the math byte fields, and their busy time is measured against mikey's cycle count.
 * Draw walks a linked chain of SCB records in memory, decodes each sprite's bit-packed lines
 * through the DataReader methods, and writes 4-bit pixels into the display and collision buffers
 * while adding to spriteEngineCycles. Update builds the joystick byte, and the snapshot, status
 * and disassembly methods expose the same fields to the rest of the emulator.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Pantheon.Utils;

namespace Pantheon.Emulators
{
  public class SUZY
  {
    /// <summary>
    /// Screen size in pixels; Draw clips every pixel to 160 by 102 and uses 160 as the row stride
    /// of both buffers, which at two pixels per byte is 80 bytes per row.
    /// </summary>
    public const int VISIBLE_HORIZONTAL = 160;
    public const int VISIBLE_VERTICAL = 102;
    /// <summary>
    /// Register constants are byte offsets from memoryLocation; each L/H pair holds the low and
    /// high byte of one 16-bit value, and Memory_Writing needs the L byte written first because
    /// that write clears the high byte.
    /// </summary>
    public const uint HORIZONTAL_OFFSETL = 4;
    public const uint HORIZONTAL_OFFSETH = 5;
    public const uint VERTICAL_OFFSETL = 6;
    public const uint VERTICAL_OFFSETH = 7;
    public const uint VIDEO_BASEL = 8;
    public const uint VIDEO_BASEH = 9;
    public const uint COLLISION_BASEL = 10;
    public const uint COLLISION_BASEH = 11;
    public const uint SCB_ADDRESSL = 16;
    public const uint SCB_ADDRESSH = 17;
    public const uint COLLISION_DEP_OFFSETL = 36;
    public const uint COLLISION_DEP_OFFSETH = 37;
    public const uint HORIZONTAL_SIZEL = 24;
    public const uint HORIZONTAL_SIZEH = 25;
    public const uint VERTICAL_SIZEL = 26;
    public const uint VERTICAL_SIZEH = 27;
    public const uint HORIZONTAL_SIZEOFFSETL = 40;
    public const uint HORIZONTAL_SIZEOFFSETH = 41;
    public const uint VERTICAL_SIZEOFFSETL = 42;
    public const uint VERTICAL_SIZEOFFSETH = 43;
    public const uint MATH_D = 82;
    public const uint MATH_C = 83;
    public const uint MATH_B = 84;
    public const uint MATH_A = 85;
    public const uint MATH_P = 86;
    public const uint MATH_N = 87;
    public const uint MATH_H = 96;
    public const uint MATH_G = 97;
    public const uint MATH_F = 98;
    public const uint MATH_E = 99;
    public const uint MATH_M = 108;
    public const uint MATH_L = 109;
    public const uint MATH_K = 110;
    public const uint MATH_J = 111;
    public const uint HARDWARE_REV = 136;
    public const uint SOFTWARE_REV = 137;
    public const uint BUS_ENABLE = 144;
    public const uint SPRITE_GO = 145;
    public const uint SPRITE_SYS = 146;
    public const uint JOYSTICK = 176;
    public const uint SWITCHES = 177;
    public const uint CART0_RW = 178;
    public const uint CART1_RW = 179;
    /// <summary>
    /// Sprite type numbers as taken from the low three bits of an SCB's first byte; Draw's
    /// per-pixel switch gives each number its transparency and collision rules, and GetStatus shows
    /// a label for each.
    /// </summary>
    public const int SPRITE_BACKGROUND_SHADOW = 0;
    public const int SPRITE_BACKGROUND_NOCOLL = 1;
    public const int SPRITE_BOUNDARY_SHADOW = 2;
    public const int SPRITE_BOUNDARY = 3;
    public const int SPRITE_NORMAL = 4;
    public const int SPRITE_NOCOLLISION = 5;
    public const int SPRITE_XOR_SHADOW = 6;
    public const int SPRITE_SHADOW = 7;
    public const int MAX_PENS = 16;
    public bool leftHandedControls = false;
    public bool busEnabled = false;
    public bool spriteEngineEnabled = false;
    public bool everOnDetectionEnabled = false;
    public bool spriteCollisionDisabled = false;
    /// <summary>
    /// Cycle total charged by Draw and DataReader_Read; while it is above zero a SPRITE_SYS read
    /// reports bit 0 set. Draw only adds to it, apart from the optional halving at its end.
    /// </summary>
    public int spriteEngineCycles = 0;
    /// <summary>
    /// Set by the constructor when the Graphics element has a spriteEngineCyclesFix attribute; Draw
    /// then halves spriteEngineCycles once the whole chain is drawn.
    /// </summary>
    private bool spriteEngineCyclesFix = false;
    /// <summary>
    /// Scroll position of the screen window; Draw reads each as a signed 16-bit value and subtracts
    /// it from sprite coordinates.
    /// </summary>
    public int horizontalOffset = 0;
    public int verticalOffset = 0;
    /// <summary>
    /// Fraction in 1/256 pixel added to a sprite's start coordinate on the side where drawing
    /// begins; the default 127 is just under half a pixel.
    /// </summary>
    public int horizontalSizeOffset = 127;
    public int verticalSizeOffset = 127;
    /// <summary>
    /// Size of one source pixel in 8.8 fixed point, so 0x0100 is one screen pixel and 0x0200 is
    /// two; sprites whose SCB has no size words use these, and sprites that do load sizes overwrite
    /// them.
    /// </summary>
    public int sizeHorizontal = 0;
    public int sizeVertical = 0;
    /// <summary>
    /// Draw keeps per-sprite stretch and tilt in locals; these two fields are only saved and
    /// restored by the snapshot methods.
    /// </summary>
    public int stretch = 0;
    public int tilt = 0;
    /// <summary>
    /// Set from the constructor's noXOR attribute; when true, type-6 sprites write their pens
    /// plainly instead of XORing them into the display buffer.
    /// </summary>
    private bool noXOR = false;
    public ushort scbAddress = 0;
    public ushort displayBufferAddress = 0;
    public ushort collisionBufferAddress = 0;
    public ushort collisionDepOffset = 0;
    /// <summary>
    /// Maps a decoded pixel value 0..15 to the pen nibble written to the buffers; Draw refills it
    /// from the SCB palette bytes unless the sprite asks to keep the previous mapping.
    /// </summary>
    public int[] penIndex = new int[16];
    /// <summary>
    /// Set from SPRITE_SYS bit 7; when true, writes to MATH_C and MATH_A store operand magnitudes
    /// and keep the signs in math_CDNegative and math_ABNegative.
    /// </summary>
    public bool math_Signed;
    public bool math_Accumulate;
    public bool math_Overflow;
    /// <summary>
    /// Math register bytes: A:B and C:D are the 16-bit multiply operands with A and C as high
    /// bytes, E to H hold the product and the dividend, J to M the accumulator and the remainder,
    /// and N with P the divisor.
    /// </summary>
    public byte math_A;
    public byte math_B;
    public byte math_C;
    public byte math_D;
    public byte math_E;
    public byte math_F;
    public byte math_G;
    public byte math_H;
    public byte math_J;
    public byte math_K;
    public byte math_L;
    public byte math_M;
    public byte math_N;
    public byte math_P;
    /// <summary>
    /// Signs of the last signed operands; Math_Multiply negates the product when they differ.
    /// </summary>
    public bool math_ABNegative;
    public bool math_CDNegative;
    /// <summary>
    /// Absolute mikey cycle at which the last multiply (44 cycles) or divide (176 cycles) finishes;
    /// SPRITE_SYS bit 7 reads as busy until mikey.cycle reaches it.
    /// </summary>
    public long mathOperationEndCycle = 0;
    public Device device;
    public Memory memory;
    public uint memoryLocation;
    /// <summary>
    /// Not assigned by the constructor; it must be set before any math register write or SPRITE_SYS
    /// read, because both read mikey.cycle.
    /// </summary>
    public MIKEY mikey;
    /// <summary>
    /// Built by Update and returned by reads of JOYSTICK, so it shows input as of the last Update.
    /// </summary>
    private byte joystickRegister;
    /// <summary>
    /// Bit reader state used only inside Draw: the next byte to fetch, the first address that ends
    /// the line, the bits already taken from dataReaderData (8 means a new byte is needed), the
    /// byte being shifted out MSB first, a counter that charges cycles on every third fetch, and
    /// the cycles charged since the last DataReader_Init.
    /// </summary>
    private ushort dataReaderAddress;
    private ushort dataReaderLimitAddress;
    private int dataReaderBit;
    private byte dataReaderData;
    private int dataReaderCounter;
    private int dataReaderCycles;

    /// <summary>
    /// Stores the device and its memory, then reads optional flags from the Graphics child of the
    /// device's program element. Only the presence of each attribute matters, not its value, and
    /// with no Graphics element both flags stay false.
    /// </summary>
    public SUZY(Device device, uint memoryLocation)
    {
      this.device = device;
      this.memory = device.memory;
      this.memoryLocation = memoryLocation;
      XmlElement child = DOM.GetChild(device.programElem, "Graphics");
      if (child == null)
        return;
      if (DOM.HasAttribute(child, "spriteEngineCyclesFix"))
        this.spriteEngineCyclesFix = true;
      if (!DOM.HasAttribute(child, "noXOR"))
        return;
      this.noXOR = true;
    }

    /// <summary>
    /// Fills the memory cell at location with the register's current value, so a read of that cell
    /// returns it. Offsets not handled here leave the cell unchanged.
    /// </summary>
    public void Memory_Reading(uint location)
    {
      // The subtraction is unsigned, so a location below memoryLocation wraps to a very large
      // offset that matches no case.
      uint register = location - this.memoryLocation;
      // Offsets up to HARDWARE_REV go through the first switch, which covers the math registers
      // and the hardware revision; higher offsets go through the second switch.
      if (register <= HARDWARE_REV)
      {
        switch (register)
        {
          case MATH_D:
            this.memory.WriteByte(location, this.math_D);
            return;
          case MATH_C:
            this.memory.WriteByte(location, this.math_C);
            return;
          case MATH_B:
            this.memory.WriteByte(location, this.math_B);
            return;
          case MATH_A:
            this.memory.WriteByte(location, this.math_A);
            return;
          case MATH_P:
            this.memory.WriteByte(location, this.math_P);
            return;
          case MATH_N:
            this.memory.WriteByte(location, this.math_N);
            return;
          case MATH_H:
            this.memory.WriteByte(location, this.math_H);
            return;
          case MATH_G:
            this.memory.WriteByte(location, this.math_G);
            return;
          case MATH_F:
            this.memory.WriteByte(location, this.math_F);
            return;
          case MATH_E:
            this.memory.WriteByte(location, this.math_E);
            return;
          case MATH_M:
            this.memory.WriteByte(location, this.math_M);
            return;
          case MATH_L:
            this.memory.WriteByte(location, this.math_L);
            return;
          case MATH_K:
            this.memory.WriteByte(location, this.math_K);
            return;
          case MATH_J:
            this.memory.WriteByte(location, this.math_J);
            return;
          // The hardware revision always reads as 1, and SOFTWARE_REV below always reads as 0.
          case HARDWARE_REV:
            this.memory.WriteByte(location, (byte) 1);
            return;
          default:
            return;
        }
      }
      switch (register)
      {
        case SOFTWARE_REV:
          this.memory.WriteByte(location, (byte) 0);
          break;
        case SPRITE_SYS:
          // Status bits: 1 while spriteEngineCycles is positive, 8 for left-handed controls, 64
          // while math_Overflow is set (Math_Divide sets it on a zero divisor), and 128 while a
          // math operation is still running. Example: a multiply started at mikey cycle 1000 ends
          // at 1044, so a read at cycle 1020 has 128 added.
          byte status = 0;
          if (this.spriteEngineCycles > 0)
            ++status;
          if (this.leftHandedControls)
            status += (byte) 8;
          if (this.math_Overflow)
            status += (byte) 64;
          if (this.mathOperationEndCycle > this.mikey.cycle)
            status += (byte) 128;
          this.memory.WriteByte(location, status);
          break;
        case JOYSTICK:
          this.memory.WriteByte(location, this.joystickRegister);
          break;
        // Reads 1 while pause or restart is held, else 0. The device is cast to its console class
        // here, so the cast throws if the device is of another type.
        case SWITCHES:
          this.memory.WriteByte(location, (byte) (((Atari_Lynx) this.device).pause.Pressed || ((Atari_Lynx) this.device).restart.Pressed ? 1 : 0));
          break;
        // Each read of CART0_RW calls Cart_Read once and stores its byte.
        case CART0_RW:
          this.memory.WriteByte(location, ((Atari_Lynx) this.device).Cart_Read());
          break;
      }
    }

    /// <summary>
    /// Reads the byte now stored at location and applies it to the matching register field,
    /// including side effects such as starting a math operation. The store must already have
    /// reached memory when this runs.
    /// </summary>
    public void Memory_Writing(uint location)
    {
      uint register = location - this.memoryLocation;
      // Offsets up to VERTICAL_SIZEOFFSETH are 16-bit address and size pairs. A low-byte write
      // replaces the whole value with that byte, and a high-byte write keeps the low byte.
      // Example: 0x34 to VIDEO_BASEL and then 0x12 to VIDEO_BASEH gives 0x1234, while the reverse
      // order leaves 0x0034.
      if (register <= VERTICAL_SIZEOFFSETH)
      {
        switch (register)
        {
          // Cases 4 to 7 are HORIZONTAL_OFFSETL/H and VERTICAL_OFFSETL/H, and case 16 below is
          // SCB_ADDRESSL.
          case 4:
            this.horizontalOffset = (int) this.memory.ReadByte(location);
            return;
          case 5:
            this.horizontalOffset = this.horizontalOffset & (int) byte.MaxValue | (int) this.memory.ReadByte(location) * 256;
            return;
          case 6:
            this.verticalOffset = (int) this.memory.ReadByte(location);
            return;
          case 7:
            this.verticalOffset = this.verticalOffset & (int) byte.MaxValue | (int) this.memory.ReadByte(location) * 256;
            return;
          case VIDEO_BASEL:
            this.displayBufferAddress = (ushort) this.memory.ReadByte(location);
            return;
          case VIDEO_BASEH:
            this.displayBufferAddress = (ushort) ((int) this.displayBufferAddress & (int) byte.MaxValue | (int) this.memory.ReadByte(location) * 256);
            return;
          case COLLISION_BASEL:
            this.collisionBufferAddress = (ushort) this.memory.ReadByte(location);
            return;
          case COLLISION_BASEH:
            this.collisionBufferAddress = (ushort) ((int) this.collisionBufferAddress & (int) byte.MaxValue | (int) this.memory.ReadByte(location) * 256);
            return;
          case 16:
            this.scbAddress = (ushort) this.memory.ReadByte(location);
            return;
          case SCB_ADDRESSH:
            this.scbAddress = (ushort) ((int) this.scbAddress & (int) byte.MaxValue | (int) this.memory.ReadByte(location) * 256);
            return;
          case HORIZONTAL_SIZEL:
            this.sizeHorizontal = (int) this.memory.ReadByte(location);
            return;
          case HORIZONTAL_SIZEH:
            this.sizeHorizontal = this.sizeHorizontal & (int) byte.MaxValue | (int) this.memory.ReadByte(location) * 256;
            return;
          case VERTICAL_SIZEL:
            this.sizeVertical = (int) this.memory.ReadByte(location);
            return;
          case VERTICAL_SIZEH:
            this.sizeVertical = this.sizeVertical & (int) byte.MaxValue | (int) this.memory.ReadByte(location) * 256;
            return;
          case COLLISION_DEP_OFFSETL:
            this.collisionDepOffset = (ushort) this.memory.ReadByte(location);
            return;
          case COLLISION_DEP_OFFSETH:
            this.collisionDepOffset = (ushort) ((int) this.collisionDepOffset & (int) byte.MaxValue | (int) this.memory.ReadByte(location) * 256);
            return;
          case HORIZONTAL_SIZEOFFSETL:
            this.horizontalSizeOffset = (int) this.memory.ReadByte(location);
            return;
          case HORIZONTAL_SIZEOFFSETH:
            this.horizontalSizeOffset = this.horizontalSizeOffset & (int) byte.MaxValue | (int) this.memory.ReadByte(location) * 256;
            return;
          case VERTICAL_SIZEOFFSETL:
            this.verticalSizeOffset = (int) this.memory.ReadByte(location);
            return;
          case VERTICAL_SIZEOFFSETH:
            this.verticalSizeOffset = this.verticalSizeOffset & (int) byte.MaxValue | (int) this.memory.ReadByte(location) * 256;
            return;
          default:
            return;
        }
      }
      else
      {
        switch (register)
        {
          // Writing D clears C, so a one-byte operand can be set with D alone. Because C is zero
          // here, the value is at most 255, the sign test below does not fire, and math_CDNegative
          // ends false.
          case MATH_D:
            this.math_D = this.memory.ReadByte(location);
            this.math_C = (byte) 0;
            if (!this.math_Signed)
              return;
            if ((int) this.math_C * 256 + (int) this.math_D > 32768)
            {
              ushort word = (ushort) ((int) this.math_C * 256 + (int) this.math_D);
              word ^= ushort.MaxValue;
              ++word;
              this.math_C = (byte) ((int) word >> 8);
              this.math_D = (byte) ((int) word & (int) byte.MaxValue);
              this.math_CDNegative = true;
              return;
            }
            this.math_CDNegative = false;
            return;
          // With math_Signed set, C:D values above 32768 are taken as negative: the pair is
          // replaced by its two's-complement magnitude and the sign is kept in math_CDNegative.
          // Example: C=0xFF, D=0xFE is 65534; XOR with 0xFFFF gives 1 and adding 1 gives 2, so
          // C=0, D=2 and the flag is set.
          case MATH_C:
            this.math_C = this.memory.ReadByte(location);
            if (!this.math_Signed)
              return;
            if ((int) this.math_C * 256 + (int) this.math_D > 32768)
            {
              ushort word = (ushort) ((int) this.math_C * 256 + (int) this.math_D);
              word ^= ushort.MaxValue;
              ++word;
              this.math_C = (byte) ((int) word >> 8);
              this.math_D = (byte) ((int) word & (int) byte.MaxValue);
              this.math_CDNegative = true;
              return;
            }
            this.math_CDNegative = false;
            return;
          // Writing B clears A, like D and C. A must be written last, because its write starts the
          // multiply.
          case MATH_B:
            this.math_B = this.memory.ReadByte(location);
            this.math_A = (byte) 0;
            return;
          // Applies the same signed conversion as MATH_C to A:B, then multiplies at once, so C and
          // D must already hold the other operand.
          case MATH_A:
            this.math_A = this.memory.ReadByte(location);
            if (this.math_Signed)
            {
              if ((int) this.math_A * 256 + (int) this.math_B > 32768)
              {
                ushort word = (ushort) ((int) this.math_A * 256 + (int) this.math_B);
                word ^= ushort.MaxValue;
                ++word;
                this.math_A = (byte) ((int) word >> 8);
                this.math_B = (byte) ((int) word & (int) byte.MaxValue);
                this.math_ABNegative = true;
              }
              else
                this.math_ABNegative = false;
            }
            this.Math_Multiply();
            return;
          // Some writes clear their partner: P clears N, H clears G, F clears E, M clears L and K
          // clears J, so each partner must be written afterwards.
          case MATH_P:
            this.math_P = this.memory.ReadByte(location);
            this.math_N = (byte) 0;
            return;
          case MATH_N:
            this.math_N = this.memory.ReadByte(location);
            return;
          case MATH_H:
            this.math_H = this.memory.ReadByte(location);
            this.math_G = (byte) 0;
            return;
          case MATH_G:
            this.math_G = this.memory.ReadByte(location);
            return;
          case MATH_F:
            this.math_F = this.memory.ReadByte(location);
            this.math_E = (byte) 0;
            return;
          // Writing E starts the divide, so H, G, F, N and P must already be set, and F must be
          // written before E.
          case MATH_E:
            this.math_E = this.memory.ReadByte(location);
            this.Math_Divide();
            return;
          // Writing M also clears math_Overflow, which otherwise stays set from a zero-divisor
          // divide.
          case MATH_M:
            this.math_M = this.memory.ReadByte(location);
            this.math_L = (byte) 0;
            this.math_Overflow = false;
            return;
          case MATH_L:
            this.math_L = this.memory.ReadByte(location);
            return;
          case MATH_K:
            this.math_K = this.memory.ReadByte(location);
            this.math_J = (byte) 0;
            return;
          case MATH_J:
            this.math_J = this.memory.ReadByte(location);
            return;
          // Only bit 0 of the written byte is kept.
          case BUS_ENABLE:
            byte busControl = this.memory.ReadByte(location);
            this.busEnabled = BitLogic.IsSet(1U, busControl);
            return;
          // Bit 0 turns the engine flag on, and a write with bit 0 clear leaves the flag as it
          // was. Bit 2 sets or clears ever-on detection on every write.
          case SPRITE_GO:
            byte spriteGo = this.memory.ReadByte(location);
            if (BitLogic.IsSet(1U, spriteGo))
              this.spriteEngineEnabled = true;
            this.everOnDetectionEnabled = BitLogic.IsSet(4U, spriteGo);
            return;
          // Write meaning of SPRITE_SYS: bit 3 selects left-handed controls, bit 5 turns
          // collisions off, bit 6 adds products into J to M, and bit 7 selects signed math.
          // Reading the same offset gives the status byte built in Memory_Reading instead.
          case SPRITE_SYS:
            byte spriteSystem = this.memory.ReadByte(location);
            this.leftHandedControls = BitLogic.IsSet(8U, spriteSystem);
            this.spriteCollisionDisabled = BitLogic.IsSet(32U, spriteSystem);
            this.math_Accumulate = BitLogic.IsSet(64U, spriteSystem);
            this.math_Signed = BitLogic.IsSet(128U, spriteSystem);
            return;
          default:
            return;
        }
      }
    }

    /// <summary>
    /// Rebuilds the joystick byte from player 0 on each call. Rotation 1 and 2 order the direction
    /// inputs so the pad is turned a quarter turn one way or the other; left-handed mode swaps each
    /// opposite pair, and swappedButtons swaps the two fire buttons. A rotation other than 0, 1 or
    /// 2 leaves the previous byte in place.
    /// </summary>
    public void Update()
    {
      Controller.Commands commands = this.device.controller.player[0];
      switch (this.device.controller.rotation)
      {
        case 0:
          // The argument order is: the two fire buttons, option 2, option 1 merged with restart,
          // then four directions. BitLogic.GetByte decides which bit each argument lands in.
          this.joystickRegister = BitLogic.GetByte(this.device.controller.swappedButtons ? commands.button1 : commands.button2, this.device.controller.swappedButtons ? commands.button2 : commands.button1, ((Atari_Lynx) this.device).option2.Pressed, ((Atari_Lynx) this.device).option1.Pressed || ((Atari_Lynx) this.device).restart.Pressed, this.leftHandedControls ? commands.left : commands.right, this.leftHandedControls ? commands.right : commands.left, this.leftHandedControls ? commands.up : commands.down, this.leftHandedControls ? commands.down : commands.up);
          break;
        case 1:
          this.joystickRegister = BitLogic.GetByte(this.device.controller.swappedButtons ? commands.button1 : commands.button2, this.device.controller.swappedButtons ? commands.button2 : commands.button1, ((Atari_Lynx) this.device).option2.Pressed, ((Atari_Lynx) this.device).option1.Pressed || ((Atari_Lynx) this.device).restart.Pressed, this.leftHandedControls ? commands.down : commands.up, this.leftHandedControls ? commands.up : commands.down, this.leftHandedControls ? commands.left : commands.right, this.leftHandedControls ? commands.right : commands.left);
          break;
        case 2:
          this.joystickRegister = BitLogic.GetByte(this.device.controller.swappedButtons ? commands.button1 : commands.button2, this.device.controller.swappedButtons ? commands.button2 : commands.button1, ((Atari_Lynx) this.device).option2.Pressed, ((Atari_Lynx) this.device).option1.Pressed || ((Atari_Lynx) this.device).restart.Pressed, this.leftHandedControls ? commands.up : commands.down, this.leftHandedControls ? commands.down : commands.up, this.leftHandedControls ? commands.right : commands.left, this.leftHandedControls ? commands.left : commands.right);
          break;
      }
    }

    /// <summary>
    /// Multiplies the unsigned 16-bit values A:B and C:D into a 32-bit product, and marks the unit
    /// busy for 44 cycles. 65535 times 65535 still fits a uint.
    /// </summary>
    public void Math_Multiply()
    {
      this.mathOperationEndCycle = this.mikey.cycle + 44L;
      this.math_Overflow = false;
      uint product = (uint) ((int) this.math_A * 256 + (int) this.math_B) * ((uint) this.math_C * 256U + (uint) this.math_D);
      // Signed example: A:B written as 0xFFFD was stored as 3 with math_ABNegative set, and C:D is
      // 5, so the product 15 is negated to 0xFFFFFFF1.
      if (this.math_Signed && this.math_ABNegative != this.math_CDNegative)
      {
        product ^= uint.MaxValue;
        ++product;
      }
      this.math_E = BitLogic.GetByte(product, 3);
      this.math_F = BitLogic.GetByte(product, 2);
      this.math_G = BitLogic.GetByte(product, 1);
      this.math_H = BitLogic.GetByte(product, 0);
      // With accumulate on, the product is also added to the J to M accumulator; the uint sum
      // wraps modulo 2^32.
      if (!this.math_Accumulate)
        return;
      uint sum = BitLogic.GetUInt(this.math_M, this.math_L, this.math_K, this.math_J) + BitLogic.GetUInt(this.math_H, this.math_G, this.math_F, this.math_E);
      this.math_J = BitLogic.GetByte(sum, 3);
      this.math_K = BitLogic.GetByte(sum, 2);
      this.math_L = BitLogic.GetByte(sum, 1);
      this.math_M = BitLogic.GetByte(sum, 0);
    }

    /// <summary>
    /// Unsigned divide of the 32-bit E to H value by the 16-bit N:P value: the quotient goes into A
    /// to D and the remainder into J to M, and the unit is busy for 176 cycles. The signed flag is
    /// not consulted. Example: 100 divided by 7 gives quotient 14 and remainder 2.
    /// </summary>
    public void Math_Divide()
    {
      this.mathOperationEndCycle = this.mikey.cycle + 176L;
      this.math_Overflow = false;
      // A zero divisor sets math_Overflow, fills A to D with 0xFF and clears J to M without
      // dividing, so the DivideByZeroException of uint division is never reached.
      if (this.math_N == (byte) 0 && this.math_P == (byte) 0)
      {
        this.math_Overflow = true;
        this.math_A = this.math_B = this.math_C = this.math_D = byte.MaxValue;
        this.math_J = this.math_K = this.math_L = this.math_M = (byte) 0;
      }
      else
      {
        uint quotient = BitLogic.GetUInt(this.math_H, this.math_G, this.math_F, this.math_E) / BitLogic.GetUInt(this.math_P, this.math_N);
        this.math_A = BitLogic.GetByte(quotient, 3);
        this.math_B = BitLogic.GetByte(quotient, 2);
        this.math_C = BitLogic.GetByte(quotient, 1);
        this.math_D = BitLogic.GetByte(quotient, 0);
        uint remainder = BitLogic.GetUInt(this.math_H, this.math_G, this.math_F, this.math_E) % BitLogic.GetUInt(this.math_P, this.math_N);
        this.math_J = BitLogic.GetByte(remainder, 3);
        this.math_K = BitLogic.GetByte(remainder, 2);
        this.math_L = BitLogic.GetByte(remainder, 1);
        this.math_M = BitLogic.GetByte(remainder, 0);
      }
    }

    /// <summary>
    /// Renders every sprite in the SCB chain starting at scbAddress in one call. For each sprite it
    /// reads the SCB header, the optional size, stretch and tilt words and the palette. It then
    /// decodes each data line into pen runs and paints them as 8.8 fixed-point rectangles, clipped
    /// to the 160 by 102 screen, into the 4-bit display buffer and, for colliding types, the
    /// collision buffer. Depth and ever-on results are written back near the SCB, and the whole
    /// walk sits between the device's DisableMemorySpace and ReenableMemorySpace calls.
    /// </summary>
    public void Draw()
    {
      // Set when a pixel position lands on screen, whether opaque or not; the ever-on write-back
      // reads it.
      bool anyPixelDrawn = false;
      ((Atari_Lynx) this.device).DisableMemorySpace();
      // Scroll offsets are 16-bit two's complement: 65535 becomes -1 and 32768 becomes -32768.
      int screenLeft = this.horizontalOffset < 32768 ? this.horizontalOffset : -65536 + this.horizontalOffset;
      int screenTop = this.verticalOffset < 32768 ? this.verticalOffset : -65536 + this.verticalOffset;
      // The chain ends at any address below 0x100, where the high byte is zero; each SCB's next
      // link is the word at offset 3.
      for (ushort scb = this.scbAddress; ((int) scb & 65280) != 0; scb = this.memory.ReadWord(scb + 3))
      {
        // SCB layout used below: byte 0 is control 0, byte 1 control 1, byte 2 collision control,
        // word 3 the next SCB, word 5 the data, word 7 X and word 9 Y, followed by the optional
        // size, stretch and tilt words and then the palette.
        byte control0 = this.memory.ReadByte((int) scb);
        byte control1 = this.memory.ReadByte(scb + 1);
        byte collisionControl = this.memory.ReadByte(scb + 2);
        this.spriteEngineCycles += 15;
        byte collisionDepth = 0;
        // Bit 2 of control 1 skips the sprite, including its collision and ever-on write-back; the
        // 15 header cycles above are still charged.
        if (!BitLogic.IsSet(4U, control1))
        {
          // Bit 7 of control 1 makes every line raw pixel data with no run headers.
          bool literal = BitLogic.IsSet(128U, control1);
          // The top two bits of control 0 give 1 to 4 bits per pixel.
          int bitsPerPixel = ((int) control0 >> 6) + 1;
          int spriteType = (int) control0 & 7;
          // In the collision control byte, bit 5 keeps this sprite out of collisions, and the low
          // nibble is the number it writes into the collision buffer.
          bool dontCollide = BitLogic.IsSet(32U, collisionControl);
          byte collisionNumber = (byte) ((int) collisionControl & 15);
          ushort dataAddress = this.memory.ReadWord(scb + 5);
          // Positions are signed 16-bit words, converted the same way as the scroll offsets.
          int positionX = (int) this.memory.ReadWord(scb + 7) < 32768 ? (int) this.memory.ReadWord(scb + 7) : -65536 + (int) this.memory.ReadWord(scb + 7);
          int positionY = (int) this.memory.ReadWord(scb + 9) < 32768 ? (int) this.memory.ReadWord(scb + 9) : -65536 + (int) this.memory.ReadWord(scb + 9);
          this.spriteEngineCycles += 18;
          int sizeX;
          int sizeY;
          // The palette follows the optional words: it sits at scb+11 with none, scb+15 with
          // sizes, scb+17 with stretch and scb+19 with tilt.
          ushort paletteAddress = (ushort) ((uint) scb + 11U);
          // Bits 4 and 5 of control 1 give how many optional word groups follow: 1 adds the two
          // sizes, 2 also adds stretch and 3 also adds tilt. With 0 the sprite reuses the sizes
          // last stored in sizeHorizontal and sizeVertical.
          if (((int) control1 >> 4 & 3) < 1)
          {
            sizeX = this.sizeHorizontal;
            sizeY = this.sizeVertical;
          }
          else
          {
            sizeX = (int) this.memory.ReadWord(scb + 11);
            sizeY = (int) this.memory.ReadWord(scb + 13);
            // Storing the loaded sizes lets later sprites without size words inherit them;
            // GetStatus and snapshots also see these stored values.
            this.sizeHorizontal = sizeX;
            this.sizeVertical = sizeY;
            paletteAddress += (ushort) 4;
            this.spriteEngineCycles += 12;
          }
          int spriteStretch;
          // Stretch and tilt are signed 8.8 amounts, multiplied in the column-span code below by
          // the number of rows drawn since the first line.
          if (((int) control1 >> 4 & 3) < 2)
          {
            spriteStretch = 0;
          }
          else
          {
            spriteStretch = (int) this.memory.ReadWord(scb + 15);
            if (spriteStretch >= 32768)
              spriteStretch = -65536 + spriteStretch;
            paletteAddress += (ushort) 2;
            this.spriteEngineCycles += 6;
          }
          int spriteTilt;
          if (((int) control1 >> 4 & 3) < 3)
          {
            spriteTilt = 0;
          }
          else
          {
            spriteTilt = (int) this.memory.ReadWord(scb + 17);
            if (spriteTilt >= 32768)
              spriteTilt = -65536 + spriteTilt;
            paletteAddress += (ushort) 2;
            this.spriteEngineCycles += 6;
          }
          // Quadrant from control-1 bit 0 (start left) and bit 1 (start up): 0 is down-right, 1
          // up-right, 2 up-left and 3 down-left. The flips reverse direction inside a quadrant,
          // and a quadrant switch in the data moves to the next number in this order.
          int quadrant = 0;
          bool flipX = BitLogic.IsSet(32U, control0);
          bool flipY = BitLogic.IsSet(16U, control0);
          bool startLeft = BitLogic.IsSet(1U, control1);
          bool startUp = BitLogic.IsSet(2U, control1);
          if (startUp)
          {
            if (!startLeft)
              quadrant = 1;
            else
              quadrant = 2;
          }
          else if (startLeft)
            quadrant = 3;
          // With bit 3 of control 1 clear the palette is reloaded; with it set, the pens from the
          // previous sprite are kept.
          if (!BitLogic.IsSet(8U, control1))
          {
            // Each palette byte gives two pens, high nibble first: 4 bpp reads 8 bytes for 16
            // pens, and 1 bpp reads one byte for 2 pens.
            for (int index = 0; index < 1 << bitsPerPixel - 1; ++index)
            {
              this.penIndex[2 * index] = (int) this.memory.ReadByte((int) paletteAddress) >> 4;
              this.penIndex[2 * index + 1] = (int) this.memory.ReadByte((int) paletteAddress) & 15;
              ++paletteAddress;
            }
            this.spriteEngineCycles += 24;
          }
          // Coordinates from here on are 8.8 fixed point: the integer position shifted left by 8,
          // plus the size-offset fraction on the side where drawing starts.
          int lineY = positionY << 8;
          if (quadrant == 1 || quadrant == 2)
            lineY += flipY ? this.verticalSizeOffset : 0;
          else
            lineY += flipY ? 0 : this.verticalSizeOffset;
          // Both steps are +1 or -1; up quadrants and left quadrants step negatively unless
          // flipped.
          int stepY = quadrant == 1 || quadrant == 2 ? (flipY ? 1 : -1) : (flipY ? -1 : 1);
          int stepX = quadrant == 2 || quadrant == 3 ? (flipX ? 1 : -1) : (flipX ? -1 : 1);
          int lineStartY = lineY;
          // Data lines follow one another in memory; the loop normally ends when a line's offset
          // byte is 0.
          while (dataAddress != (ushort) 0)
          {
            int lineCount = 0;
            // A line's first byte is its offset to the next line: 0 ends the sprite, 1 switches
            // quadrant, and any other value is the line length including this byte.
            int lineOffset = this.DataReader_Init(dataAddress);
            // Quadrant switch: the data moves on one byte, the quadrant advances (3 wraps to 0),
            // and the start position shifts by one pixel in a direction set by the new quadrant
            // and the flips.
            while (lineOffset == 1)
            {
              ++dataAddress;
              ++quadrant;
              if (quadrant == 4)
                quadrant = 0;
              switch (quadrant)
              {
                case 0:
                  if (flipX)
                  {
                    --positionX;
                    break;
                  }
                  ++positionX;
                  break;
                case 1:
                  if (flipY)
                  {
                    ++positionY;
                    break;
                  }
                  --positionY;
                  break;
                case 2:
                  if (flipX)
                  {
                    ++positionX;
                    break;
                  }
                  --positionX;
                  break;
                case 3:
                  if (flipY)
                  {
                    --positionY;
                    break;
                  }
                  ++positionY;
                  break;
              }
              // Line origin and steps are rebuilt for the new quadrant before the next offset byte
              // is read.
              lineY = positionY << 8;
              if (quadrant != 1 && quadrant != 2)
                lineY += this.verticalSizeOffset;
              stepY = quadrant == 1 || quadrant == 2 ? (flipY ? 1 : -1) : (flipY ? -1 : 1);
              stepX = quadrant == 2 || quadrant == 3 ? (flipX ? 1 : -1) : (flipX ? -1 : 1);
              lineStartY = lineY;
              lineOffset = this.DataReader_Reinit();
            }
            if (lineOffset == 0)
              break;
            // Example: a line at 0x2000 with offset 5 has four data bytes, and the next line
            // starts at 0x2005.
            ushort nextLineAddress = (ushort) ((int) dataAddress + lineOffset);
            int pixelX = positionX << 8;
            // The horizontal fraction is added only for right-going quadrants 0 and 1.
            if (quadrant != 2 && quadrant != 3)
              pixelX += this.horizontalSizeOffset;
            // runCount of -1 means no packet has been read yet; pixelIndex counts pixels along the
            // line and scales the stretch shift.
            int runCount = -1;
            int pixelIndex = -1;
            bool literalRun = false;
            int pen = 0;
            while (true)
            {
              bool lastLiteralZero = false;
              ++pixelIndex;
              // A new packet or line start is needed once the current run is used up.
              if (runCount <= 0)
              {
                if (literal)
                {
                  if (runCount == 0)
                    break;
                  // In a literal line the pixel count comes from the line length. Example: offset
                  // 5 at 4 bpp is 4 data bytes, or 32 bits, or 8 pixels, so runCount is 7 after
                  // this first pixel. Coming back here with runCount 0 ends the line.
                  runCount = (lineOffset - 1) * 8 / bitsPerPixel - 1;
                  pen = this.penIndex[this.DataReader_Read(bitsPerPixel)];
                  literalRun = true;
                }
                else
                {
                  // Packed data starts with a 5-bit header: bit 4 is the literal flag and the low
                  // 4 bits are a count. A header of 0 ends the line, and so does reading past the
                  // line's end, because the reader returns 0 there.
                  int header = this.DataReader_Read(5);
                  if (header == 0)
                    break;
                  literalRun = (header & 16) == 16;
                  if (literalRun)
                  {
                    // A literal packet with count n gives n+1 pixels, each read separately; a
                    // repeat packet with count n paints the one pen read here n+1 times. Example:
                    // repeat count 3 paints the pen 4 times.
                    runCount = header & 15;
                    pen = this.penIndex[this.DataReader_Read(bitsPerPixel)];
                  }
                  else
                  {
                    runCount = header & 15;
                    pen = this.penIndex[this.DataReader_Read(bitsPerPixel)];
                    if (runCount == 0)
                      break;
                  }
                }
              }
              else
              {
                --runCount;
                if (literalRun)
                {
                  int value = this.DataReader_Read(bitsPerPixel);
                  // In a fully literal line, a final pixel value of 0 is drawn transparent
                  // whatever the sprite type.
                  if (literal && runCount == 0 && value == 0)
                    lastLiteralZero = true;
                  pen = this.penIndex[value];
                }
              }
              bool transparent = lastLiteralZero;
              bool xorPixel = false;
              bool collide = false;
              bool readCollision = true;
              // Per-type rules: 0 is opaque and writes collision without reading depth, except for
              // pen 14; 1 is opaque and never collides; 2 hides pens 0, 14 and 15 and collides on
              // all but 0 and 14; 3 hides 0 and 15; 4 and 5 hide 0, and 5 never collides; 6 XORs
              // nonzero pens unless noXOR; 6 and 7 collide on all but 0 and 14. Collision also
              // needs collisions enabled and the SCB not opting out.
              switch (spriteType)
              {
                case 0:
                  collide = !this.spriteCollisionDisabled && !dontCollide && pen != 14;
                  if (collide)
                    readCollision = false;
                  break;
                case 1:
                  break;
                case 2:
                  switch (pen)
                  {
                    case 0:
                    case 14:
                    case 15:
                      transparent = true;
                      break;
                  }
                  if (!this.spriteCollisionDisabled && !dontCollide && pen != 0 && pen != 14)
                    collide = true;
                  break;
                case 3:
                  if (pen == 0 || pen == 15)
                    transparent = true;
                  if (!this.spriteCollisionDisabled && !dontCollide && pen != 0)
                    collide = true;
                  break;
                case 4:
                  if (pen == 0)
                    transparent = true;
                  if (!this.spriteCollisionDisabled && !dontCollide && pen != 0)
                    collide = true;
                  break;
                case 5:
                  if (pen == 0)
                    transparent = true;
                  break;
                case 6:
                  if (pen == 0)
                    transparent = true;
                  else if (!this.noXOR)
                    xorPixel = true;
                  if (!this.spriteCollisionDisabled && !dontCollide && pen != 0 && pen != 14)
                    collide = true;
                  break;
                case 7:
                  if (pen == 0)
                    transparent = true;
                  if (!this.spriteCollisionDisabled && !dontCollide && pen != 0 && pen != 14)
                    collide = true;
                  break;
              }
              // Rows covered by this pixel in 8.8: sizeY from lineY downward, or ending just past
              // lineY when drawing upward, with flipY reversing that choice.
              int rowStart = lineY;
              int rowEnd = lineY + sizeY;
              if ((quadrant == 1 || quadrant == 2) ^ flipY)
              {
                rowStart = lineY - sizeY + 256;
                rowEnd = lineY + 256;
              }
              // Whole-pixel vertical clip before the row loop; each row is checked again inside.
              if ((rowStart >> 8) - screenTop < VISIBLE_VERTICAL && (rowEnd >> 8) - screenTop >= 0)
              {
                for (int rowY = rowStart; rowY < rowEnd; rowY += 256)
                {
                  int screenY = (rowY >> 8) - screenTop;
                  if (screenY >= 0 && screenY < VISIBLE_VERTICAL)
                  {
                    // Counts the visible rows of the first pixel that gets here. After the row
                    // loop the line is charged that count times the reader cycles tallied so far,
                    // and lineCount becomes -1 so the charge happens once per line.
                    if (lineCount != -1)
                      ++lineCount;
                    int columnStart;
                    int columnEnd;
                    if (stepX == 1)
                    {
                      // Span of a right-going pixel. Tilt shifts it by tilt per row drawn since
                      // lineStartY; stretch widens it by stretch per row and shifts it by
                      // pixelIndex times that. Example: tilt 0x0080 two rows down with stepY 1
                      // shifts by 0x100, one whole pixel.
                      columnStart = pixelX + (spriteTilt == 0 ? 0 : stepY * spriteTilt * (rowY - lineStartY >> 8)) + (spriteStretch == 0 ? 0 : pixelIndex * stepY * spriteStretch * (rowY - lineStartY >> 8));
                      columnEnd = columnStart + sizeX + (spriteStretch == 0 ? 0 : stepY * spriteStretch * (rowY - lineStartY >> 8));
                    }
                    else
                    {
                      // A left-going pixel ends one pixel past pixelX and extends leftward, with
                      // the stretch terms subtracted.
                      columnEnd = pixelX + 256 + (spriteTilt == 0 ? 0 : stepY * spriteTilt * (rowY - lineStartY >> 8)) - (spriteStretch == 0 ? 0 : pixelIndex * stepY * spriteStretch * (rowY - lineStartY >> 8));
                      columnStart = columnEnd - sizeX - (spriteStretch == 0 ? 0 : stepY * spriteStretch * (rowY - lineStartY >> 8));
                    }
                    // Horizontal clip of the whole span, then each column is clipped inside.
                    if ((columnStart >> 8) - screenLeft < VISIBLE_HORIZONTAL && (columnEnd >> 8) - screenLeft >= 0)
                    {
                      for (int columnX = columnStart; columnX < columnEnd; columnX += 256)
                      {
                        int screenX = (columnX >> 8) - screenLeft;
                        if (screenX >= 0 && screenX < VISIBLE_HORIZONTAL)
                        {
                          anyPixelDrawn = true;
                          // Both buffers hold 160 pixels per row, two per byte, with the even
                          // pixel in the high nibble and the odd one in the low nibble. Example: x
                          // 3, y 1 is pixel 163, which is byte 81 from the base, low nibble.
                          int pixel = screenY * VISIBLE_HORIZONTAL + screenX;
                          if (!transparent)
                          {
                            int displayIndex = (int) this.displayBufferAddress + pixel / 2;
                            // XOR mode flips the target nibble by the pen, and plain mode replaces
                            // it; the other nibble is kept either way, and each opaque pixel costs
                            // 6 cycles.
                            if (xorPixel)
                              this.memory.cell[displayIndex] = (pixel & 1) == 0 ? (byte) ((pen << 4 ^ this.memory.cell[displayIndex] & 240) + (this.memory.cell[displayIndex] & 15)) : (byte) ((pen ^ this.memory.cell[displayIndex] & 15) + (this.memory.cell[displayIndex] & 240));
                            else
                              this.memory.cell[displayIndex] = (pixel & 1) == 0 ? (byte) ((pen << 4) + (this.memory.cell[displayIndex] & 15)) : (byte) (pen + (this.memory.cell[displayIndex] & 240));
                            this.spriteEngineCycles += 6;
                          }
                          // The collision buffer uses the same layout, starting at
                          // collisionBufferAddress.
                          if (collide)
                          {
                            int collisionIndex = (int) this.collisionBufferAddress + pixel / 2;
                            // The highest collision number already under this sprite is kept in
                            // collisionDepth at 3 cycles per read; then this sprite's number
                            // overwrites the nibble at 6 cycles.
                            if (readCollision)
                            {
                              byte depth = (pixel & 1) == 0 ? (byte) ((uint) this.memory.cell[collisionIndex] >> 4) : (byte) ((int) this.memory.cell[collisionIndex] & 15);
                              if (depth > collisionDepth)
                                collisionDepth = depth;
                              this.spriteEngineCycles += 3;
                            }
                            this.memory.cell[collisionIndex] = (pixel & 1) == 0 ? (byte) (((int) collisionNumber << 4) + (this.memory.cell[collisionIndex] & 15)) : (byte) ((int) collisionNumber + (this.memory.cell[collisionIndex] & 240));
                            this.spriteEngineCycles += 6;
                          }
                        }
                      }
                    }
                  }
                }
                if (lineCount != -1)
                {
                  this.spriteEngineCycles += lineCount * this.dataReaderCycles;
                  lineCount = -1;
                }
              }
              // Moves to the next source pixel, sizeX away in the horizontal direction.
              pixelX += sizeX * stepX;
            }
            // The next line starts sizeY away in the vertical direction.
            lineY += sizeY * stepY;
            dataAddress = nextLineAddress;
          }
          // Depth write-back for types 2, 3, 4, 6 and 7: the highest number hit goes into the low
          // nibble of the byte at scb plus the signed collisionDepOffset, and the high nibble is
          // kept. Example: an offset of 0xFFFE is -2, which is the byte two before the SCB.
          if (!this.spriteCollisionDisabled && !dontCollide && (spriteType == 2 || spriteType == 3 || spriteType == 4 || spriteType == 6 || spriteType == 7))
          {
            ushort depositAddress = (ushort) ((int) scb + ((int) this.collisionDepOffset < 32768 ? (int) this.collisionDepOffset : -65536 + (int) this.collisionDepOffset));
            this.memory.WriteByte(depositAddress, (byte) (((int) this.memory.ReadByte((int) depositAddress) & 240) + (int) collisionDepth));
          }
          // Ever-on result in bit 7 of the same byte: set when no pixel landed on screen and
          // cleared otherwise, with the low 7 bits kept.
          if (this.everOnDetectionEnabled)
          {
            ushort depositAddress = (ushort) ((int) scb + ((int) this.collisionDepOffset < 32768 ? (int) this.collisionDepOffset : -65536 + (int) this.collisionDepOffset));
            this.memory.WriteByte(depositAddress, (byte) (((int) this.memory.ReadByte((int) depositAddress) & 127) + (anyPixelDrawn ? 0 : 128)));
          }
        }
      }
      ((Atari_Lynx) this.device).ReenableMemorySpace();
      // When the fix is on, the whole cycle total, including any left from earlier calls, is
      // halved once after the chain; for example 1001 becomes 500.
      if (!this.spriteEngineCyclesFix)
        return;
      this.spriteEngineCycles /= 2;
    }

    /// <summary>
    /// Starts a line: it resets the cycle tallies, reads the offset byte, and sets the limit to the
    /// address after that byte plus the offset. Example: an offset byte at 0x2000 with value 5
    /// gives a limit of 0x2006; bytes 0x2001 to 0x2004 read normally, and fetching 0x2005, the next
    /// line's first byte, makes DataReader_Read return 0.
    /// </summary>
    private int DataReader_Init(ushort address)
    {
      // The limit is 0 while the offset byte is read, so the limit check does not stop that read.
      this.dataReaderLimitAddress = (ushort) 0;
      this.dataReaderAddress = address;
      this.dataReaderBit = 8;
      this.dataReaderCounter = 0;
      this.dataReaderCycles = 0;
      int num = this.DataReader_Read(8);
      this.dataReaderLimitAddress = (ushort) ((int) this.dataReaderAddress + num);
      return num;
    }

    /// <summary>
    /// Works like DataReader_Init but continues from the reader's current address and keeps the
    /// cycle tallies. Draw uses it after a quadrant switch, where the byte after the 1 offset holds
    /// the next offset.
    /// </summary>
    private int DataReader_Reinit()
    {
      this.dataReaderLimitAddress = (ushort) 0;
      int num = this.DataReader_Read(8);
      this.dataReaderLimitAddress = (ushort) ((int) this.dataReaderAddress + num);
      return num;
    }

    /// <summary>
    /// Returns the next bits, MSB first, taken from successive bytes. When a fetch reaches the
    /// limit it returns 0 at once and drops any bits already gathered; packed lines read that 0 as
    /// an end header.
    /// </summary>
    private int DataReader_Read(int bits)
    {
      int num1 = 0;
      for (int index = 0; index < bits; ++index)
      {
        if (this.dataReaderBit == 8)
        {
          this.dataReaderBit = 0;
          this.dataReaderData = this.memory.cell[(int) this.dataReaderAddress];
          ++this.dataReaderAddress;
          if ((int) this.dataReaderAddress == (int) this.dataReaderLimitAddress)
            return 0;
          // Charges 9 cycles on the first fetch and every third fetch after it (1st, 4th, 7th and
          // so on), both to the engine total and to the tally that Draw multiplies by visible
          // rows.
          if (this.dataReaderCounter == 0)
          {
            this.spriteEngineCycles += 9;
            this.dataReaderCycles += 9;
            ++this.dataReaderCounter;
          }
          else
          {
            ++this.dataReaderCounter;
            if (this.dataReaderCounter == 3)
              this.dataReaderCounter = 0;
          }
        }
        // Shifts in the top bit of the current byte, then moves the byte left for the next bit.
        int num2 = num1 << 1;
        if ((int) this.dataReaderData >= 128)
          ++num2;
        num1 = num2;
        this.dataReaderData <<= 1;
        ++this.dataReaderBit;
      }
      return num1;
    }

    /// <summary>
    /// The field order must match SetSnapshot exactly. N and P are written and read in the order
    /// N, P.
    /// </summary>
    public bool GetSnapshot(Snapshot snapshot)
    {
      // The constructor's configuration flags, the joystick byte and the reader state are not
      // written; Update rebuilds the joystick byte and Draw resets the reader before each use.
      snapshot.Write(this.leftHandedControls);
      snapshot.Write(this.busEnabled);
      snapshot.Write(this.spriteEngineEnabled);
      snapshot.Write(this.everOnDetectionEnabled);
      snapshot.Write(this.spriteCollisionDisabled);
      snapshot.Write(this.spriteEngineCycles);
      snapshot.Write(this.horizontalOffset);
      snapshot.Write(this.verticalOffset);
      snapshot.Write(this.horizontalSizeOffset);
      snapshot.Write(this.verticalSizeOffset);
      snapshot.Write(this.scbAddress);
      snapshot.Write(this.displayBufferAddress);
      snapshot.Write(this.collisionBufferAddress);
      snapshot.Write(this.collisionDepOffset);
      snapshot.Write(this.sizeHorizontal);
      snapshot.Write(this.sizeVertical);
      snapshot.Write(this.stretch);
      snapshot.Write(this.tilt);
      for (int index = 0; index < 16; ++index)
        snapshot.Write(this.penIndex[index]);
      snapshot.Write(this.math_Signed);
      snapshot.Write(this.math_Accumulate);
      snapshot.Write(this.math_Overflow);
      snapshot.Write(this.math_A);
      snapshot.Write(this.math_B);
      snapshot.Write(this.math_C);
      snapshot.Write(this.math_D);
      snapshot.Write(this.math_E);
      snapshot.Write(this.math_F);
      snapshot.Write(this.math_G);
      snapshot.Write(this.math_H);
      snapshot.Write(this.math_J);
      snapshot.Write(this.math_K);
      snapshot.Write(this.math_L);
      snapshot.Write(this.math_M);
      snapshot.Write(this.math_N);
      snapshot.Write(this.math_P);
      snapshot.Write(this.mathOperationEndCycle);
      return true;
    }

    /// <summary>
    /// Each read call must use the type the matching Write was given: the ushort addresses use
    /// ReadUShort and the int counters ReadInt. Both snapshot methods always return true.
    /// </summary>
    public bool SetSnapshot(Snapshot snapshot)
    {
      this.leftHandedControls = snapshot.ReadBoolean();
      this.busEnabled = snapshot.ReadBoolean();
      this.spriteEngineEnabled = snapshot.ReadBoolean();
      this.everOnDetectionEnabled = snapshot.ReadBoolean();
      this.spriteCollisionDisabled = snapshot.ReadBoolean();
      this.spriteEngineCycles = snapshot.ReadInt();
      this.horizontalOffset = snapshot.ReadInt();
      this.verticalOffset = snapshot.ReadInt();
      this.horizontalSizeOffset = snapshot.ReadInt();
      this.verticalSizeOffset = snapshot.ReadInt();
      this.scbAddress = snapshot.ReadUShort();
      this.displayBufferAddress = snapshot.ReadUShort();
      this.collisionBufferAddress = snapshot.ReadUShort();
      this.collisionDepOffset = snapshot.ReadUShort();
      this.sizeHorizontal = snapshot.ReadInt();
      this.sizeVertical = snapshot.ReadInt();
      this.stretch = snapshot.ReadInt();
      this.tilt = snapshot.ReadInt();
      for (int index = 0; index < 16; ++index)
        this.penIndex[index] = snapshot.ReadInt();
      this.math_Signed = snapshot.ReadBoolean();
      this.math_Accumulate = snapshot.ReadBoolean();
      this.math_Overflow = snapshot.ReadBoolean();
      this.math_A = snapshot.ReadByte();
      this.math_B = snapshot.ReadByte();
      this.math_C = snapshot.ReadByte();
      this.math_D = snapshot.ReadByte();
      this.math_E = snapshot.ReadByte();
      this.math_F = snapshot.ReadByte();
      this.math_G = snapshot.ReadByte();
      this.math_H = snapshot.ReadByte();
      this.math_J = snapshot.ReadByte();
      this.math_K = snapshot.ReadByte();
      this.math_L = snapshot.ReadByte();
      this.math_M = snapshot.ReadByte();
      this.math_N = snapshot.ReadByte();
      this.math_P = snapshot.ReadByte();
      this.mathOperationEndCycle = snapshot.ReadLong();
      return true;
    }

    /// <summary>
    /// Fills a debugger table: fixed rows for engine state, then a block for each SCB in the chain.
    /// dataBlock must already hold at least 12 rows, because the fixed part indexes them without
    /// adding. In the fixed part, Status marks values that differ from checkState and is false
    /// throughout when checkState is null; in the SCB part it marks sprites that are not skipped.
    /// </summary>
    public bool GetStatus(List<DataValue> dataBlock, SUZY checkState)
    {
      int index = 0;
      dataBlock[index].Data = "Bus enabled";
      dataBlock[index].Value = this.busEnabled ? "Yes" : "No";
      dataBlock[index].Status = checkState != null && this.busEnabled != checkState.busEnabled;
      dataBlock[++index].Data = "Engine enabled";
      dataBlock[index].Value = this.spriteEngineEnabled ? "Yes" : "No";
      dataBlock[index].Status = checkState != null && this.spriteEngineEnabled != checkState.spriteEngineEnabled;
      dataBlock[++index].Data = "Engine cycles";
      dataBlock[index].Value = this.spriteEngineCycles.ToString();
      dataBlock[index].Status = checkState != null && this.spriteEngineCycles != checkState.spriteEngineCycles;
      dataBlock[++index].Data = "EverOn enabled";
      dataBlock[index].Value = this.everOnDetectionEnabled ? "Yes" : "No";
      dataBlock[index].Status = checkState != null && this.everOnDetectionEnabled != checkState.everOnDetectionEnabled;
      dataBlock[++index].Data = "Collision enabled";
      dataBlock[index].Value = !this.spriteCollisionDisabled ? "Yes" : "No";
      dataBlock[index].Status = checkState != null && this.spriteCollisionDisabled != checkState.spriteCollisionDisabled;
      dataBlock[++index].Data = null;
      dataBlock[++index].Data = "Horizontal Pos";
      dataBlock[index].Value = this.horizontalOffset.ToString();
      dataBlock[index].Status = checkState != null && this.horizontalOffset != checkState.horizontalOffset;
      dataBlock[++index].Data = "Vertical Pos";
      dataBlock[index].Value = this.verticalOffset.ToString();
      dataBlock[index].Status = checkState != null && this.verticalOffset != checkState.verticalOffset;
      dataBlock[++index].Data = null;
      dataBlock[++index].Data = "SCB address";
      dataBlock[index].Value = "$" + this.scbAddress.ToString("X4");
      dataBlock[index].Status = checkState != null && this.scbAddress != checkState.scbAddress;
      dataBlock[++index].Data = "Display address";
      dataBlock[index].Value = "$" + this.displayBufferAddress.ToString("X4");
      dataBlock[index].Status = checkState != null && this.displayBufferAddress != checkState.displayBufferAddress;
      dataBlock[++index].Data = "Collision buffer";
      dataBlock[index].Value = this.spriteCollisionDisabled ? "Off" : "$" + this.collisionBufferAddress.ToString("X4");
      dataBlock[index].Status = checkState != null && this.collisionBufferAddress != checkState.collisionBufferAddress;
      // Follows the same chain as Draw: it stops at an address below 0x100 and links through the
      // word at offset 3.
      ushort scb = this.scbAddress;
      while (((int) scb & 65280) != 0)
      {
        // Before each SCB, rows are added until the list holds at least index + 16 entries, enough
        // for the up to 14 rows one SCB can use.
        for (int row = 0; row < 15; ++row)
        {
          if (index + row >= dataBlock.Count - 1)
            dataBlock.Add(new DataValue()
            {
              Status = false
            });
        }
        dataBlock[++index].Data = null;
        // Skipped sprites are still listed, with Status false on their rows.
        bool skipped = BitLogic.IsSet(4U, this.memory.ReadByte(scb + 1));
        dataBlock[++index].Data = "SCB Address";
        dataBlock[index].Value = "$" + scb.ToString("X4");
        dataBlock[index].Status = !skipped;
        dataBlock[++index].Data = "Data address";
        dataBlock[index].Value = "$" + this.memory.ReadWord(scb + 5).ToString("X4");
        dataBlock[index].Status = !skipped;
        dataBlock[++index].Data = "Data literal";
        dataBlock[index].Value = BitLogic.IsSet(128U, this.memory.ReadByte(scb + 1)) ? "Yes" : "No";
        dataBlock[index].Status = !skipped;
        dataBlock[++index].Data = "Bits-per-Pixel";
        dataBlock[index].Value = (((int) this.memory.ReadByte((int) scb) >> 6) + 1).ToString();
        dataBlock[index].Status = !skipped;
        dataBlock[++index].Data = "Flip H/V";
        dataBlock[index].Value = (BitLogic.IsSet(32U, this.memory.ReadByte((int) scb)) ? "On" : "Off") + "/" + (BitLogic.IsSet(16U, this.memory.ReadByte((int) scb)) ? "On" : "Off");
        dataBlock[index].Status = !skipped;
        dataBlock[++index].Data = "Draw";
        dataBlock[index].Status = !skipped;
        // Uses the same control-1 bits as Draw: bit 0 means start left and bit 1 means start up.
        switch (this.memory.ReadByte(scb + 1) & 3)
        {
          case 0:
            dataBlock[index].Value = "Dwn-Rght";
            break;
          case 1:
            dataBlock[index].Value = "Dwn-Left";
            break;
          case 2:
            dataBlock[index].Value = "Up-Right";
            break;
          case 3:
            dataBlock[index].Value = "Up-Left";
            break;
        }
        dataBlock[++index].Data = "Type";
        dataBlock[index].Status = !skipped;
        switch ((int) this.memory.ReadByte((int) scb) & 7)
        {
          case 0:
            dataBlock[index].Value = "Bck-Shdw";
            break;
          case 1:
            dataBlock[index].Value = "Bck-NCol";
            break;
          case 2:
            dataBlock[index].Value = "Boun-Shd";
            break;
          case 3:
            dataBlock[index].Value = "Boundary";
            break;
          case 4:
            dataBlock[index].Value = "Normal";
            break;
          case 5:
            dataBlock[index].Value = "Non-Coll";
            break;
          case 6:
            dataBlock[index].Value = "XOR-Shdw";
            break;
          case 7:
            dataBlock[index].Value = "Shadow";
            break;
        }
        dataBlock[++index].Data = "Horizontal Pos";
        dataBlock[index].Value = this.memory.ReadWord(scb + 7).ToString();
        dataBlock[index].Status = !skipped;
        dataBlock[++index].Data = "Vertical Pos";
        dataBlock[index].Value = this.memory.ReadWord(scb + 9).ToString();
        dataBlock[index].Status = !skipped;
        // Size rows show only the integer part of the 8.8 size; the positions above are shown as
        // raw unsigned words.
        if (((int) this.memory.ReadByte(scb + 1) >> 4 & 3) >= 1)
        {
          dataBlock[++index].Data = "Horizontal size";
          dataBlock[index].Value = ((int) this.memory.ReadWord(scb + 11) >> 8).ToString();
          dataBlock[index].Status = !skipped;
          dataBlock[++index].Data = "Vertical size";
          dataBlock[index].Value = ((int) this.memory.ReadWord(scb + 13) >> 8).ToString();
          dataBlock[index].Status = !skipped;
        }
        if (((int) this.memory.ReadByte(scb + 1) >> 4 & 3) >= 2 && this.memory.ReadWord(scb + 15) != (ushort) 0)
        {
          dataBlock[++index].Data = "Stretch";
          dataBlock[index].Value = this.memory.ReadWord(scb + 15).ToString();
          dataBlock[index].Status = !skipped;
        }
        // Stretch and tilt rows appear only when present and nonzero, and tilt is shown as a
        // signed value.
        if (((int) this.memory.ReadByte(scb + 1) >> 4 & 3) == 3 && this.memory.ReadWord(scb + 17) != (ushort) 0)
        {
          int spriteTilt = (int) this.memory.ReadWord(scb + 17);
          if (spriteTilt > 32768)
            spriteTilt = -65536 + spriteTilt;
          dataBlock[++index].Data = "Tilt";
          dataBlock[index].Value = spriteTilt.ToString();
          dataBlock[index].Status = !skipped;
        }
        scb = this.memory.ReadWord(scb + 3);
      }
      // Removes rows left over from a longer chain on an earlier call.
      while (dataBlock.Count > index + 1)
        dataBlock.RemoveAt(index + 1);
      return true;
    }

    /// <summary>
    /// Annotates a disassembly listing: each line whose instruction has a hex operand after " $"
    /// naming a register in this block gets that register's name appended to its comment. Offsets
    /// not listed add nothing.
    /// </summary>
    public void Disassemble(List<ProgramLine> programCode)
    {
      for (int index = 0; index < programCode.Count; ++index)
      {
        ProgramLine programLine = programCode[index];
        switch ((uint) Text.FindHex(programLine.Instruction, " $") - this.memoryLocation)
        {
          case 4:
            programLine.Comment += "; SUZY=HORIZONTAL_OFFSETL";
            break;
          case 5:
            programLine.Comment += "; SUZY=HORIZONTAL_OFFSETH";
            break;
          case 6:
            programLine.Comment += "; SUZY=VERTICAL_OFFSETL";
            break;
          case 7:
            programLine.Comment += "; SUZY=VERTICAL_OFFSETH";
            break;
          case VIDEO_BASEL:
            programLine.Comment += "; SUZY=VIDEO_BASEL";
            break;
          case VIDEO_BASEH:
            programLine.Comment += "; SUZY=VIDEO_BASEH";
            break;
          case COLLISION_BASEL:
            programLine.Comment += "; SUZY=COLLISION_BASEL";
            break;
          case COLLISION_BASEH:
            programLine.Comment += "; SUZY=COLLISION_BASEH";
            break;
          case 16:
            programLine.Comment += "; SUZY=SCB_ADDRESSL";
            break;
          case SCB_ADDRESSH:
            programLine.Comment += "; SUZY=SCB_ADDRESSH";
            break;
          case HORIZONTAL_SIZEL:
            programLine.Comment += "; SUZY=HORIZONTAL_SIZEL";
            break;
          case HORIZONTAL_SIZEH:
            programLine.Comment += "; SUZY=HORIZONTAL_SIZEH";
            break;
          case VERTICAL_SIZEL:
            programLine.Comment += "; SUZY=VERTICAL_SIZEL";
            break;
          case VERTICAL_SIZEH:
            programLine.Comment += "; SUZY=VERTICAL_SIZEH";
            break;
          case COLLISION_DEP_OFFSETL:
            programLine.Comment += "; SUZY=COLLISION_DEP_OFFSETL";
            break;
          case COLLISION_DEP_OFFSETH:
            programLine.Comment += "; SUZY=COLLISION_DEP_OFFSETH";
            break;
          case HORIZONTAL_SIZEOFFSETL:
            programLine.Comment += "; SUZY=HORIZONTAL_SIZEOFFSETL";
            break;
          case HORIZONTAL_SIZEOFFSETH:
            programLine.Comment += "; SUZY=HORIZONTAL_SIZEOFFSETH";
            break;
          case VERTICAL_SIZEOFFSETL:
            programLine.Comment += "; SUZY=VERTICAL_SIZEOFFSETL";
            break;
          case VERTICAL_SIZEOFFSETH:
            programLine.Comment += "; SUZY=VERTICAL_SIZEOFFSETH";
            break;
          case MATH_D:
            programLine.Comment += "; SUZY=MATH_D";
            break;
          case MATH_C:
            programLine.Comment += "; SUZY=MATH_C";
            break;
          case MATH_B:
            programLine.Comment += "; SUZY=MATH_B";
            break;
          case MATH_A:
            programLine.Comment += "; SUZY=MATH_A";
            break;
          case MATH_P:
            programLine.Comment += "; SUZY=MATH_P";
            break;
          case MATH_N:
            programLine.Comment += "; SUZY=MATH_N";
            break;
          case MATH_H:
            programLine.Comment += "; SUZY=MATH_H";
            break;
          case MATH_G:
            programLine.Comment += "; SUZY=MATH_G";
            break;
          case MATH_F:
            programLine.Comment += "; SUZY=MATH_F";
            break;
          case MATH_E:
            programLine.Comment += "; SUZY=MATH_E";
            break;
          case MATH_M:
            programLine.Comment += "; SUZY=MATH_M";
            break;
          case MATH_L:
            programLine.Comment += "; SUZY=MATH_L";
            break;
          case MATH_K:
            programLine.Comment += "; SUZY=MATH_K";
            break;
          case MATH_J:
            programLine.Comment += "; SUZY=MATH_J";
            break;
          case HARDWARE_REV:
            programLine.Comment += "; SUZY=HARDWARE_REV";
            break;
          case SOFTWARE_REV:
            programLine.Comment += "; SUZY=SOFTWARE_REV";
            break;
          case BUS_ENABLE:
            programLine.Comment += "; SUZY=BUS_ENABLE";
            break;
          case SPRITE_GO:
            programLine.Comment += "; SUZY=SPRITE_GO";
            break;
          case SPRITE_SYS:
            programLine.Comment += "; SUZY=SPRITE_SYS";
            break;
          case JOYSTICK:
            programLine.Comment += "; SUZY=JOYSTICK";
            break;
          case SWITCHES:
            programLine.Comment += "; SUZY=SWITCHES";
            break;
          case CART0_RW:
            programLine.Comment += "; SUZY=CART0_RW";
            break;
          case CART1_RW:
            programLine.Comment += "; SUZY=CART1_RW";
            break;
        }
      }
    }
  }
}
