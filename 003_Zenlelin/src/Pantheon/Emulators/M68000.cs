/*
 * Decodes 68000-style opcode words into the shared decoder fields (instruction, parameterSrc,
 * parameterDest, operationSize, dataSize, condition and, for MOVEM, data), and later resolves the
 * source operand's effective address from those fields. ParseInstruction reads the two opcode
 * bytes at a given address and branches on the top four bits, then on smaller bit groups. It
 * stores each operand either as a 6-bit mode/register number (mode in bits 5-3, register in bits
 * 2-0) or as one of the named special values. GetOperationSize turns the opcode's size codes into
 * Size values. GetEffectiveAddress then reads parameterSrc and, for modes that carry extension
 * words, reads those words at the programCounter field and moves that field past them.
 * ParseInstruction itself only advances its own copy of the address.
 */
using System;

namespace Pantheon.Emulators
{
    public partial class M68000 : CPU
    {
        /// <summary>
        /// Decodes the opcode whose first byte is at programCounter by filling the decoder fields;
        /// nothing is executed here. Only the first word is read, except in the MOVEM branches,
        /// which also read the next word into data. Other extension words, such as immediates,
        /// displacements and addressing-mode words, are not read here. For bit operations with an
        /// immediate bit number and for LINK, dataSize = WORD marks that such a word follows.
        /// Because programCounter is a value parameter, its increments stay local and the
        /// programCounter field is untouched.
        /// </summary>
        private void ParseInstruction(uint programCounter)
        {
            // Operands and dataSize are cleared first, so a branch that assigns only one operand
            // leaves the other as EMPTY_PARAMETER. instruction, condition and operationSize are
            // not cleared here, so any path that doesn't assign them keeps the values from the
            // previous call.
            this.parameterSrc = EMPTY_PARAMETER;
            this.parameterDest = EMPTY_PARAMETER;
            this.dataSize = Size.ZERO;

            // read first word
            byte opcodeHigh = memory.ReadByte(programCounter++);
            // The word is read high byte first. After these two reads the local address points at
            // the word after the opcode, which is where the MOVEM branches read their register
            // mask.
            byte opcodeLow = memory.ReadByte(programCounter++);

            // Get Opcode for analysing instruction (first word)
            int Opcode = opcodeHigh >> 4;
            // Opcode holds bits 15-12. For example, 0x2200 gives opcodeHigh 0x22, opcodeLow 0x00
            // and Opcode 2. Later tests use opcodeHigh for bits 11-8 and opcodeLow for bits 7-0.
            switch (Opcode)
            {
                case 0:
                // BIT MANIPULATION / MOVEP / IMMEDIATE
                int Instr_0 = opcodeHigh & 0x0F;
                // Instr_0 is bits 11-8. The values 0, 2, 4, 6, 0xA and 0xC pick the immediate
                // forms. Every other value falls to default, where MOVEP and the bit operations
                // are told apart.
                switch (Instr_0)
                {
                    case 0: // ORI
                    this.instruction = Instruction.OR;
                    this.parameterSrc = IMMEDIATE;
                    // For the logical immediates, a low byte equal to the IMMEDIATE constant sends
                    // the result to the condition code register and 0x7C sends it to the status
                    // register. Otherwise bits 5-0 are the destination's mode/register field. The
                    // immediate itself is not read here.
                    if (opcodeLow == IMMEDIATE)
                    {
                        this.parameterDest = CONDITIONCODE_REGISTER;
                    }
                    else if (opcodeLow == 0x7C)
                    {
                        this.parameterDest = STATUS_REGISTER;
                    }
                    else
                    {
                        this.parameterDest = (opcodeLow & 0x3F);
                    }
                    // Bits 7-6 give the size through GetOperationSize: 0 is BYTE, 1 is WORD, 2 is
                    // LONG, and 3 yields Size.ZERO. For the CCR/SR forms this takes the size bits
                    // of the whole low byte.
                    this.operationSize = GetOperationSize((byte)(opcodeLow >> 6));
                    break;

                    case 2: // ANDI
                    this.instruction = Instruction.AND;
                    this.parameterSrc = IMMEDIATE;
                    // Same routing as ORI: the special low bytes pick CCR or SR before the general
                    // effective-address field is used.
                    if (opcodeLow == IMMEDIATE)
                    {
                        this.parameterDest = CONDITIONCODE_REGISTER;
                    }
                    else if (opcodeLow == 0x7C)
                    {
                        this.parameterDest = STATUS_REGISTER;
                    }
                    else
                    {
                        this.parameterDest = (opcodeLow & 0x3F);
                    }
                    this.operationSize = GetOperationSize((byte)(opcodeLow >> 6));
                    break;

                    case 4: // SUBI
                    this.instruction = Instruction.SUB;
                    this.parameterSrc = IMMEDIATE;
                    // SUBI, ADDI and CMPI have no CCR/SR forms in this decoder, so the destination
                    // is always the effective address in bits 5-0.
                    this.parameterDest = (opcodeLow & 0x3F);
                    this.operationSize = GetOperationSize((byte)(opcodeLow >> 6));
                    break;

                    case 6: // ADDI
                    this.instruction = Instruction.ADD;
                    this.parameterSrc = IMMEDIATE;
                    this.parameterDest = (opcodeLow & 0x3F);
                    this.operationSize = GetOperationSize((byte)(opcodeLow >> 6));
                    break;

                    case 0xA: // EORI
                    this.instruction = Instruction.EOR;
                    this.parameterSrc = IMMEDIATE;
                    // EORI uses the same CCR/SR routing as ORI and ANDI.
                    if (opcodeLow == IMMEDIATE)
                    {
                        this.parameterDest = CONDITIONCODE_REGISTER;
                    }
                    else if (opcodeLow == 0x7C)
                    {
                        this.parameterDest = STATUS_REGISTER;
                    }
                    else
                    {
                        this.parameterDest = (opcodeLow & 0x3F);
                    }
                    this.operationSize = GetOperationSize((byte)(opcodeLow >> 6));
                    break;

                    case 0xC: // CMPI
                    this.instruction = Instruction.CMP;
                    this.parameterSrc = IMMEDIATE;
                    this.parameterDest = (opcodeLow & 0x3F);
                    this.operationSize = GetOperationSize((byte)(opcodeLow >> 6));
                    break;

                    default:
                    // MOVEP needs bit 8 set and mode bits 5-3 equal to 001. For example, 0x0108
                    // gives opcodeHigh & 1 = 1 and 0x08 & 0x38 = 0x08. Any other default pattern
                    // is a bit operation.
                    if ((opcodeHigh & 0x01) == 0x01 & (opcodeLow & 0x38) == 0x08)
                    { // MOVEP
                        this.instruction = Instruction.MOVEP;
                        // Bit 7 gives the direction. When it is clear, the source is the address
                        // register in bits 2-0 in the ADDR_REG_DISPLACEMENT form and the
                        // destination is the data register in bits 11-9. When it is set, the two
                        // are swapped.
                        if ((opcodeLow & 0x80) == 0x00)
                        { // memory to register
                            this.parameterSrc = (opcodeLow & 0x07) + ADDR_REG_DISPLACEMENT;
                            this.parameterDest = (opcodeHigh & 0x0F) >> 1;
                        }
                        else
                        { // register to memory
                            this.parameterSrc = (opcodeHigh & 0x0F) >> 1;
                            this.parameterDest = (opcodeLow & 0x07) + ADDR_REG_DISPLACEMENT;
                        }
                        // Bit 6 picks word or long. Adding 1 maps 0 to WORD and 1 to LONG, so
                        // MOVEP never gets BYTE or ZERO.
                        this.operationSize = GetOperationSize((byte)(((opcodeLow >> 6) & 0x01) + 1));
                    }
                    else
                    { // BTST / BCHG / BCLR / BSET

                        // Bits 7-6 choose the bit operation, and all four values have a case.
                        int Instr = (opcodeLow >> 6) & 0x03;
                        switch (Instr)
                        {
                            case 0x0: this.instruction = Instruction.BTST;  break;
                            case 0x1: this.instruction = Instruction.BCHG;  break;
                            case 0x2: this.instruction = Instruction.BCLR;  break;
                            case 0x3: this.instruction = Instruction.BSET;  break;
                        }
                        // The operand whose bit is tested or changed is the effective address in
                        // bits 5-0, kept in parameterSrc rather than parameterDest.
                        this.parameterSrc = opcodeLow & 0x3F;
                        // When bit 8 is clear, the bit number comes from the word after the
                        // opcode; this is marked by dataSize = WORD, and parameterDest stays
                        // EMPTY_PARAMETER. When bit 8 is set, the bit number comes from the data
                        // register in bits 11-9.
                        if ((opcodeHigh & 0x01) == 0x00)
                        { // data is immediate data in next word
                            this.dataSize = Size.WORD;
                        }
                        else
                        { // the register
                            this.parameterDest = (opcodeHigh & 0x0F) >> 1;
                        }
                        // for register, the bit number is modulo 32
                        // for memory address, the bit number is modulo 8
                        if (this.parameterSrc < 8)
                        { // 8 is the first address register - so it is the direct register mode
                            // Values below 8 are mode 0 and register 0-7, so only data register
                            // direct gets LONG. Every other mode gets BYTE; for example, 0x10
                            // (mode 2, register 0) gives BYTE.
                            this.operationSize = Size.LONG;
                        }
                        else
                        {
                            this.operationSize = Size.BYTE;
                        }
                    }
                    break;
                }
                break;

                // In the MOVE group the top nibble itself is the size code: 1 is byte, 3 is word
                // and 2 is long. GetOperationSize, whose mapping differs, is therefore not used.
                case 1: // MOVE.B
                this.instruction = Instruction.MOVE;
                this.operationSize = Size.BYTE;
                // The opcode stores the destination as register (bits 11-9) followed by mode (bits
                // 8-6). This rebuilds it in the source layout, mode << 3 | register. Example
                // 0x20C0: (0x20 & 0x0F) >> 1 = 0, (0x20 & 1) << 5 = 0 and (0xC0 & 0xC0) >> 3 =
                // 0x18, so parameterDest = 0x18, which is mode 3, register 0.
                this.parameterDest = (((opcodeHigh & 0x0F) >> 1) + ((opcodeHigh & 0x01) << 5) + ((opcodeLow & 0xC0) >> 3));
                this.parameterSrc = opcodeLow & 0x3F;
                break;

                case 2: // MOVE.L
                this.instruction = Instruction.MOVE;
                this.operationSize = Size.LONG;
                // Same destination reordering as MOVE.B; only the size differs.
                this.parameterDest = (((opcodeHigh & 0x0F) >> 1) + ((opcodeHigh & 0x01) << 5) + ((opcodeLow & 0xC0) >> 3));
                this.parameterSrc = opcodeLow & 0x3F;
                break;

                case 3: // MOVE.W
                this.instruction = Instruction.MOVE;
                this.operationSize = Size.WORD;
                // Same destination reordering as MOVE.B; only the size differs.
                this.parameterDest = (((opcodeHigh & 0x0F) >> 1) + ((opcodeHigh & 0x01) << 5) + ((opcodeLow & 0xC0) >> 3));
                this.parameterSrc = opcodeLow & 0x3F;
                break;

                // MISC
                case 4:
                // With bit 8 clear, this is the single-operand group indexed by bits 11-9. With
                // bit 8 set, the else branch decodes LEA or CHK.
                if ((opcodeHigh & 0x01) == 0x00)
                {
                    int Instr_4 = (opcodeHigh >> 1) & 0x07;
                    switch (Instr_4)
                    {
                        default: break;
                        case 0x00: // NEGX / MOVEFROMSR
                        // Bits 7-6 equal to 3, which GetOperationSize would turn into ZERO, mark a
                        // word move from the status register to the effective address in bits 5-0.
                        // Other size codes are NEGX on the operand in parameterSrc.
                        if ((opcodeLow & 0xC0) == 0xC0)
                        {
                            this.instruction = Instruction.MOVE;
                            this.operationSize = Size.WORD;
                            this.parameterSrc = STATUS_REGISTER;
                            this.parameterDest = (opcodeLow & 0x3F);
                        }
                        else
                        {
                            this.instruction = Instruction.NEGX;
                            this.parameterSrc = (opcodeLow & 0x3F);
                            this.operationSize = GetOperationSize((byte)(opcodeLow >> 6));
                        }
                        break;

                        // CLR keeps its only operand in parameterSrc even though that operand is
                        // written, and parameterDest stays EMPTY_PARAMETER.
                        case 0x01: this.instruction = Instruction.CLR; // CLR
                        this.parameterSrc = (opcodeLow & 0x3F);
                        this.operationSize = GetOperationSize((byte)(opcodeLow >> 6));
                        break;

                        case 0x02: // NEG / MOVE
                        // The same size-3 pattern turns NEG's slot into a word move from the
                        // effective address into the condition code register.
                        if ((opcodeLow & 0xC0) == 0xC0)
                        {
                            this.instruction = Instruction.MOVE;
                            this.operationSize = Size.WORD;
                            this.parameterSrc = (opcodeLow & 0x3F);
                            this.parameterDest = CONDITIONCODE_REGISTER;
                        }
                        else
                        {
                            this.instruction = Instruction.NEG;
                            this.parameterSrc = (opcodeLow & 0x3F);
                            this.operationSize = GetOperationSize((byte)(opcodeLow >> 6));
                        }
                        break;

                        case 0x03: // NOT / MOVE
                        // The size-3 pattern here is a word move from the effective address into
                        // the status register. Other sizes are NOT on the operand in parameterSrc.
                        if ((opcodeLow & 0xC0) == 0xC0)
                        { // only when privileged

                            this.instruction = Instruction.MOVE;
                            this.operationSize = Size.WORD;
                            this.parameterSrc = (opcodeLow & 0x3F);
                            this.parameterDest = STATUS_REGISTER;
                        }
                        else
                        {
                            this.instruction = Instruction.NOT;
                            this.parameterSrc = (opcodeLow & 0x3F);
                            this.operationSize = GetOperationSize((byte)(opcodeLow >> 6));
                        }
                        break;

                        case 0x04: // EXT / NBCD / SWAP / PEA / MOVEM
                        // With bit 7 set, mode bits 5-3 equal to zero give EXT on the data
                        // register in bits 2-0; any other mode gives MOVEM. Both use bit 6 plus 1
                        // for the size, so 0x80 gives WORD and 0xC0 gives LONG.
                        if ((opcodeLow & 0x80) == 0x80)
                        {
                            if ((opcodeLow & 0x38) == 0x00)
                            { // word to longword or byte to longword extension
                                this.instruction = Instruction.EXT;
                                this.parameterSrc = opcodeLow & 0x07; // data register to be extended
                                this.operationSize = GetOperationSize((byte)(((opcodeLow >> 6) & 0x01) + 1));
                            }
                            else
                            {
                                this.instruction = Instruction.MOVEM;
                                // In this MOVEM form the effective address is stored as the
                                // destination. The form at case 0x06 stores it as the source.
                                this.parameterDest = (opcodeLow & 0x3F); // control addressing
                                // The local programCounter already points past the opcode, so the
                                // following read puts the register mask word into data. The
                                // address isn't advanced past the mask, and nothing else here
                                // tracks that the word has been consumed.
                                this.operationSize = GetOperationSize((byte)(((opcodeLow >> 6) & 0x01) + 1));

                                // there is a second 16 bits giving the register mask
                                data = memory.ReadWord(programCounter);
                            }
                        }
                        else
                        {
                            // With bit 7 clear: bit 6 clear is NBCD on a byte effective address.
                            // Bit 6 set with mode bits 5-3 zero is SWAP of a data register, and
                            // any other mode is PEA, which gets no operationSize.
                            if ((opcodeLow & 0x40) == 0x00)
                            { // NBCD
                                this.instruction = Instruction.NBCD;
                                this.operationSize = Size.BYTE;
                                this.parameterSrc = opcodeLow & 0x3F;
                            }
                            else
                            {
                                if ((opcodeLow & 0x38) == 0x00)
                                { // SWAP
                                    this.instruction = Instruction.SWAP;
                                    this.parameterSrc = opcodeLow & 0x07; // data register to be swapped
                                    this.operationSize = Size.LONG;
                                }
                                else
                                {
                                    this.instruction = Instruction.PEA;
                                    this.parameterSrc = opcodeLow & 0x3F; // control addressing mode
                                }
                            }
                        }
                        break;

                        case 0x05: // ILLEGAL / TAS / TST
                        if ((opcodeLow & 0xC0) == 0xC0)
                        {
                            // A low byte of 0xFC (size bits 3, mode 7, register 4) is decoded as
                            // ILLEGAL. Other size-3 low bytes are TAS on a byte operand.
                            if (opcodeLow == 0xFC)
                            {
                                this.instruction = Instruction.ILLEGAL;
                            }
                            else
                            {
                                this.instruction = Instruction.TAS;
                                this.operationSize = Size.BYTE;
                                this.parameterSrc = opcodeLow & 0x3F;
                            }
                        }
                        else
                        {
                            // TST uses the ordinary size bits, so size code 3 never reaches this
                            // branch.
                            this.instruction = Instruction.TST;
                            this.parameterSrc = (opcodeLow & 0x3F);
                            this.operationSize = GetOperationSize((byte)(opcodeLow >> 6));
                        }
                        break;

                        // This MOVEM form keeps the effective address as the source. The next word
                        // is read into data as the register mask, as in the form under case 0x04.
                        case 0x06: this.instruction = Instruction.MOVEM; // MOVEM
                        this.parameterSrc = (opcodeLow & 0x3F);
                        this.operationSize = GetOperationSize((byte)(((opcodeLow >> 6) & 0x01) + 1));

                        // there is a second 16 bits giving the register mask
                        data = memory.ReadWord(programCounter);
                        break;

                        case 0x07:
                        // LINK / UNLK / TRAP
                        // MOVE USP / RESET / NOP / STOP / RTE / RTS / TRAPV / RTR
                        // JSR / JMP
                        if ((opcodeLow & 0x80) == 0x00)
                        {
                            // With bit 7 clear and bit 5 clear, bits 4-3 choose the instruction: 2
                            // is LINK, 3 is UNLK, and 0 or 1 is TRAP.
                            if ((opcodeLow & 0x20) == 0x00)
                            {
                                int Instr_7 = (opcodeLow >> 3) & 0x03;
                                switch (Instr_7)
                                {
                                    case 0x02: // LINK
                                    this.instruction = Instruction.LINK;
                                    // Adding 8 turns the register number in bits 2-0 into mode 1
                                    // in the mode/register layout. LINK also sets dataSize to flag
                                    // a following word-sized displacement, which UNLK does not.
                                    this.parameterSrc = 8 + (opcodeLow & 0x07);
                                    this.dataSize = Size.WORD;
                                    break;

                                    case 0x03: // UNLK
                                    this.instruction = Instruction.UNLK;
                                    this.parameterSrc = 8 + (opcodeLow & 0x07);
                                    break;

                                    default: // TRAP
                                    this.instruction = Instruction.TRAP;
                                    // The trap vector is bits 3-0, so bit 4 belongs to the number;
                                    // that is why Instr_7 values 0 and 1 both land here. For
                                    // example, 0x4E4F gives a low byte of 0x4F and parameterSrc
                                    // 15.
                                    this.parameterSrc = opcodeLow & 0x0F;
                                    break;
                                }
                            }
                            else
                            {
                                // With bit 5 set: bit 4 clear is MOVE USP, and bit 4 set is the
                                // fixed-opcode group chosen by bits 2-0.
                                if ((opcodeLow & 0x10) == 0x00)
                                { // MOVE USP
                                    this.instruction = Instruction.MOVEUSP;
                                    // Bit 3 decides which side gets the address register (0x08 +
                                    // bits 2-0). The other side stays EMPTY_PARAMETER.
                                    if ((opcodeLow & 0x08) == 0x00)
                                    {
                                        this.parameterSrc = 0x08 + (opcodeLow & 0x07);
                                    }
                                    else
                                    {
                                        this.parameterDest = 0x08 + (opcodeLow & 0x07);
                                    }
                                    this.operationSize = Size.LONG;
                                }
                                else
                                {
                                    // Each of the eight values of bits 2-0 has a case, and none of
                                    // these instructions sets an operand or size here. STOP's
                                    // following word is not read.
                                    switch (opcodeLow & 0x07)
                                    {
                                        case 0x00: // RESET
                                        this.instruction = Instruction.RESET;
                                        break;

                                        case 0x01: // NOP
                                        this.instruction = Instruction.NOP;
                                        break;

                                        case 0x02: // STOP
                                        this.instruction = Instruction.STOP;
                                        break;

                                        case 0x03: // RTE
                                        this.instruction = Instruction.RTE;
                                        break;

                                        // Bits 2-0 equal to 4 assign no instruction, so the
                                        // instruction from the previous call remains.
                                        case 0x04: // unused
                                        break;

                                        case 0x05: // RTS
                                        this.instruction = Instruction.RTS;
                                        break;

                                        case 0x06: // TRAPV
                                        this.instruction = Instruction.TRAPV;
                                        break;

                                        case 0x07: // RTR
                                        this.instruction = Instruction.RTR;
                                        break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // With bit 7 set: bit 6 clear is JSR and bit 6 set is JMP, both taking
                            // the effective address in bits 5-0 as the source.
                            if ((opcodeLow & 0x40) == 0x00)
                            { // JSR
                                this.instruction = Instruction.JSR;
                                this.parameterSrc = (opcodeLow & 0x3F);
                            }
                            else
                            { // JMP
                                this.instruction = Instruction.JMP;
                                this.parameterSrc = (opcodeLow & 0x3F);
                            }
                        }
                        break;
                    }
                }
                else
                {
                    // With bit 8 set: bit 6 set is LEA into the address register from bits 11-9,
                    // stored as 0x08 + n. Otherwise this is CHK, which pairs the word at the
                    // effective address with the data register in bits 11-9.
                    if ((opcodeLow & 0x40) == 0x40)
                    { // LEA
                        this.instruction = Instruction.LEA;
                        this.parameterDest = (0x08 + ((opcodeHigh & 0x0F) >> 1));
                        this.parameterSrc = (opcodeLow & 0x3F);
                    }
                    else
                    {
                        this.instruction = Instruction.CHK; //CHK
                        this.parameterDest = (opcodeHigh & 0x0F) >> 1;
                        this.parameterSrc = opcodeLow & 0x3F;
                        this.operationSize = Size.WORD;
                    }
                }
                break;

                // Branches and Co
                case 5:
                // Size bits 7-6 other than 3 give ADDQ or SUBQ, with bit 8 choosing which. A value
                // of 3 gives DBcc or Scc.
                if ((opcodeLow & 0xC0) != 0xC0)
                {
                    if ((opcodeHigh & 0x01) == 0x00)
                    { // ADDQ
                        this.instruction = Instruction.ADDQ;
                        this.parameterSrc = (opcodeHigh & 0x0F) >> 1;
                        // The 3-bit quick value uses 0 to mean 8, so values run from 1 to 8. For
                        // example, 0x5048 has bits 11-9 = 0 and adds 8 at WORD size.
                        if (this.parameterSrc == 0)
                        {
                            this.parameterSrc = 8;
                        }
                        this.parameterDest = (opcodeLow & 0x3F);
                        this.operationSize = GetOperationSize((byte)(opcodeLow >> 6));
                    }
                    else
                    { // SUBQ
                        this.instruction = Instruction.SUBQ;
                        // Same quick-value rule as ADDQ: a field of 0 stands for 8.
                        this.parameterSrc = (opcodeHigh & 0x0F) >> 1;
                        if (this.parameterSrc == 0)
                        {
                            this.parameterSrc = 8;
                        }
                        this.parameterDest = (opcodeLow & 0x3F);
                        this.operationSize = GetOperationSize((byte)(opcodeLow >> 6));
                    }
                }
                else
                {
                    // Mode bits 5-3 equal to 001 select DBcc, with the counter data register from
                    // bits 2-0 in both operands. The displacement word that follows isn't read
                    // here. The condition is bits 11-8 cast to Condition.
                    if ((opcodeLow & 0x38) == 0x08)
                    { // DBcc
                        this.instruction = Instruction.DBcc;
                        this.parameterSrc = opcodeLow & 0x07;
                        this.parameterDest = this.parameterSrc;
                        this.condition = (Condition)(opcodeHigh & 0x0F);
                    }
                    else
                    { // Scc
                        this.instruction = Instruction.Scc;
                        // Scc sets the byte at the effective address, so both operands carry the
                        // same bits 5-0 value.
                        this.parameterSrc = opcodeLow & 0x3F;
                        this.parameterDest = this.parameterSrc;
                        this.condition = (Condition)(opcodeHigh & 0x0F);
                    }
                }
                break;

                // BRA or BSR
                case 6:
                // Bits 11-8 decide the branch: 1 is BSR, 0 is BRA with Condition.TRUE, and 2-15
                // become a conditional branch by casting to Condition. For example, 0x67 gives
                // condition 7.
                if ((opcodeHigh & 0x0F) == 1)
                { // BSR
                    this.instruction = Instruction.BSR;
                }
                else
                { // BRA
                    this.instruction = Instruction.BRA;
                    if ((opcodeHigh & 0x0F) > 1)
                    {
                        this.condition = (Condition)(opcodeHigh & 0x0F);
                    }
                    else
                    {
                        this.condition = Condition.TRUE;
                    }
                }
                // The 8-bit displacement is stored as the unsigned low byte, without sign
                // extension. A zero byte is not treated specially here, and no extension word is
                // read.
                this.parameterSrc = opcodeLow;
                break;

                // MOVEQ
                case 7:
                this.instruction = Instruction.MOVEQ;
                this.parameterDest = (opcodeHigh & 0x0F) >> 1;
                // The immediate is kept as an unsigned byte. For example, 0x70FF gives
                // parameterDest 0 and parameterSrc 255, not -1.
                this.parameterSrc = opcodeLow;
                break;

                // DIV / OR
                case 8:
                // SBCD needs bit 8 set and bits 7-4 zero. Bit 3 then adds 0x20 to both registers,
                // which is mode 4 in the mode/register layout. For example, 0x8308 gives src 0 +
                // 0x20 = 0x20 and dest 1 + 0x20 = 0x21.
                if ((opcodeHigh & 0x01) == 0x01 & (opcodeLow & 0xF0) == 0x00)
                { // SBCD
                    this.instruction = Instruction.SBCD;
                    this.parameterSrc = opcodeLow & 0x07;
                    this.parameterDest = (opcodeHigh & 0x0F) >> 1;
                    if ((opcodeLow & 0x08) == 0x08)
                    {
                        this.parameterSrc += 0x20;
                        this.parameterDest += 0x20;
                    }
                    this.operationSize = Size.BYTE;
                }
                else
                {
                    // Size bits equal to 3 mean a word-sized divide into the data register in bits
                    // 11-9, with bit 8 set choosing DIVS.
                    if ((opcodeLow & 0xC0) == 0xC0)
                    { // DIVU / DIVS
                        if ((opcodeHigh & 0x01) == 0x00)
                        {
                            this.instruction = Instruction.DIVU;
                        }
                        else
                        {
                            this.instruction = Instruction.DIVS;
                        }
                        this.parameterSrc = opcodeLow & 0x3F;
                        this.parameterDest = (opcodeHigh & 0x0F) >> 1;
                        this.operationSize = Size.WORD;
                    }
                    else
                    { // OR
                        this.instruction = Instruction.OR;
                        // Bit 8 set means the data register in bits 11-9 is the source and the
                        // effective address is the destination. When it is clear, the two are
                        // swapped. SUB, AND and ADD below use the same rule.
                        if ((opcodeHigh & 0x01) == 0x01)
                        {
                            this.parameterSrc = (opcodeHigh & 0x0F) >> 1;
                            this.parameterDest = (opcodeLow & 0x3F);
                        }
                        else
                        {
                            this.parameterSrc = opcodeLow & 0x3F;
                            this.parameterDest = (opcodeHigh & 0x0F) >> 1;
                        }
                        this.operationSize = GetOperationSize((byte)(opcodeLow >> 6));
                    }
                }
                break;

                // SUB / SUBA / SUBX
                case 9:
                // SUB is set first and overwritten by the SUBA and SUBX branches, so only the
                // plain register/memory path keeps it.
                this.instruction = Instruction.SUB;
                if ((opcodeLow & 0xC0) == 0xC0)
                { // SUBA
                    this.instruction = Instruction.SUBA;
                    this.parameterDest = (0x08 + ((opcodeHigh & 0x0F) >> 1));
                    this.parameterSrc = opcodeLow & 0x3F;
                    // Bits 7-6 are all ones for SUBA, so the size comes from bit 8 plus 1: 0 gives
                    // WORD and 1 gives LONG. The destination is the address register 0x08 + n.
                    this.operationSize = GetOperationSize((byte)((opcodeHigh & 0x01) + 1));
                }
                else
                {
                    // SUBX needs bit 8 set and bits 5-4 zero. Bit 3 chooses data registers or the
                    // 0x20 (mode 4) form, as in SBCD. The size comes from bits 7-6.
                    if ((opcodeHigh & 0x01) == 0x01 & (opcodeLow & 0x30) == 0x00)
                    { // SUBX
                        this.instruction = Instruction.SUBX;
                        this.parameterSrc = opcodeLow & 0x07;
                        this.parameterDest = (opcodeHigh & 0x0F) >> 1;
                        if ((opcodeLow & 0x08) == 0x08)
                        {
                            this.parameterSrc += 0x20;
                            this.parameterDest += 0x20;
                        }
                        this.operationSize = GetOperationSize((byte)(opcodeLow >> 6));
                    }
                    else
                    {
                        if ((opcodeHigh & 0x01) == 0x01)
                        {
                            this.parameterSrc = (opcodeHigh & 0x0F) >> 1;
                            this.parameterDest = (opcodeLow & 0x3F);
                        }
                        else
                        {
                            this.parameterDest = (opcodeHigh & 0x0F) >> 1;
                            this.parameterSrc = opcodeLow & 0x3F;
                        }
                        this.operationSize = GetOperationSize((byte)(opcodeLow >> 6));
                    }
                }
                break;

                // Top nibble 0xA decodes to ILLEGAL with no operands or size.
                case 0x0A: // ILLEGAL
                this.instruction = Instruction.ILLEGAL;
                break;

                // CMP / CMPA / CMPM
                case 0x0B:
                // CMPA compares into the address register 0x08 + n, with the size taken from bit 8
                // plus 1, as in SUBA.
                if ((opcodeLow & 0xC0) == 0xC0)
                { // CMPA
                    this.instruction = Instruction.CMPA;
                    this.parameterSrc = opcodeLow & 0x3F;
                    this.parameterDest = 0x08 + ((opcodeHigh & 0x0F) >> 1);
                    this.operationSize = GetOperationSize((byte)((opcodeHigh & 0x01) + 1));
                }
                else
                {
                    if ((opcodeHigh & 0x01) == 0x00)
                    { // CMP
                        this.instruction = Instruction.CMP;
                        this.parameterSrc = opcodeLow & 0x3F;
                        this.parameterDest = ((opcodeHigh & 0x0F) >> 1);
                        this.operationSize = GetOperationSize((byte)(opcodeLow >> 6));
                    }
                    else
                    {
                        // With bit 8 set and size not 3, mode bits 5-3 equal to 001 give CMPM.
                        // Both registers become 0x18 + n, which is mode 3 in the mode/register
                        // layout. Any other mode is EOR from the data register in bits 11-9 to the
                        // effective address.
                        if ((opcodeLow & 0x38) == 0x08)
                        { // CMPM
                            this.instruction = Instruction.CMPM;
                            this.parameterSrc = 0x18 + (opcodeLow & 0x07);
                            this.parameterDest = 0x18 + ((opcodeHigh & 0x0F) >> 1);
                            this.operationSize = GetOperationSize((byte)(opcodeLow >> 6));
                        }
                        else
                        { // EOR
                            this.instruction = Instruction.EOR;
                            if ((opcodeHigh & 0x01) == 0x01)
                            {
                                this.parameterSrc = (opcodeHigh & 0x0F) >> 1;
                                this.parameterDest = (opcodeLow & 0x3F);
                            }
                            this.operationSize = GetOperationSize((byte)(opcodeLow >> 6));
                        }
                    }
                }
                break;

                // MUL / AND / ABCD / EXG
                case 0x0C:
                // Size bits equal to 3 mean a word multiply into the data register in bits 11-9,
                // with bit 8 set choosing MULS.
                if ((opcodeLow & 0xC0) == 0xC0)
                { // MULU / MULS
                    if ((opcodeHigh & 0x01) == 0x00)
                    {
                        this.instruction = Instruction.MULU;
                    }
                    else
                    {
                        this.instruction = Instruction.MULS;
                    }
                    this.parameterSrc = opcodeLow & 0x3F;
                    this.parameterDest = (opcodeHigh & 0x0F) >> 1;
                    this.operationSize = Size.WORD;
                }
                else
                {
                    // ABCD is tested before EXG, and uses the same bit layout and 0x20 (mode 4)
                    // rule as SBCD.
                    if ((opcodeHigh & 0x01) == 0x01 & (opcodeLow & 0xF0) == 0x00)
                    { // ABCD
                        this.instruction = Instruction.ABCD;
                        this.parameterSrc = opcodeLow & 0x07;
                        this.parameterDest = (opcodeHigh & 0x0F) >> 1;
                        if ((opcodeLow & 0x08) == 0x08)
                        {
                            this.parameterSrc += 0x20;
                            this.parameterDest += 0x20;
                        }
                        this.operationSize = Size.BYTE;
                    }
                    else
                    {
                        // EXG needs bit 8 set and bits 5-4 zero. Low bytes whose bits 7-4 are zero
                        // never reach here, because ABCD claims them first.
                        if ((opcodeHigh & 0x01) == 0x01 & (opcodeLow & 0x30) == 0x00)
                        { // EXG
                            this.instruction = Instruction.EXG;
                            this.operationSize = Size.LONG;
                            // Opmode2 is bits 7-3. 0x08 means two data registers, 0x09 two address
                            // registers (both + 0x08), and 0x11 the data register in bits 11-9
                            // with the address register in bits 2-0. Any other value leaves both
                            // operands EMPTY_PARAMETER. Example 0xC141: 0x41 >> 3 = 0x08, src 1,
                            // dest 0.
                            int Opmode2 = opcodeLow >> 3;
                            switch (Opmode2)
                            {
                                case 0x08: // two data register
                                this.parameterSrc = opcodeLow & 0x07;
                                this.parameterDest = (opcodeHigh & 0x0F) >> 1;
                                break;

                                case 0x09: // two address register
                                this.parameterSrc = (opcodeLow & 0x07) + 0x08;
                                this.parameterDest = ((opcodeHigh & 0x0F) >> 1) + 0x08;
                                break;

                                case 0x11:
                                this.parameterSrc = (opcodeHigh & 0x0F) >> 1; // data register
                                this.parameterDest = (opcodeLow & 0x07) + 0x08; // address register
                                break;
                            }
                        }
                        else
                        { // AND
                            this.instruction = Instruction.AND;
                            if ((opcodeHigh & 0x01) == 0x01)
                            {
                                this.parameterSrc = (opcodeHigh & 0x0F) >> 1;
                                this.parameterDest = (opcodeLow & 0x3F);
                            }
                            else
                            {
                                this.parameterSrc = opcodeLow & 0x3F;
                                this.parameterDest = (opcodeHigh & 0x0F) >> 1;
                            }
                            this.operationSize = GetOperationSize((byte)(opcodeLow >> 6));
                        }
                    }
                }
                break;

                // ADD / ADDA / ADDX
                case 0x0D:
                // ADD is the default and is replaced by ADDA or ADDX below, with the same bit
                // tests as the SUB group.
                this.instruction = Instruction.ADD;
                if ((opcodeLow & 0xC0) == 0xC0)
                { // ADDA
                    this.instruction = Instruction.ADDA;
                    // ADDA writes the address register 0x08 + n. Its size comes from bit 8 plus 1
                    // because bits 7-6 are all ones.
                    this.parameterDest = 0x08 + ((opcodeHigh & 0x0F) >> 1);
                    this.parameterSrc = opcodeLow & 0x3F;
                    this.operationSize = GetOperationSize((byte)((opcodeHigh & 0x01) + 1));
                }
                else
                {
                    if ((opcodeHigh & 0x01) == 0x01 & (opcodeLow & 0x30) == 0x00)
                    { // ADDX
                        // ADDX uses the same bit layout and 0x20 (mode 4) predecrement encoding as
                        // SUBX and SBCD.
                        this.instruction = Instruction.ADDX;
                        this.parameterSrc = opcodeLow & 0x07;
                        this.parameterDest = (opcodeHigh & 0x0F) >> 1;
                        if ((opcodeLow & 0x08) == 0x08)
                        {
                            this.parameterSrc += 0x20;
                            this.parameterDest += 0x20;
                        }
                        this.operationSize = GetOperationSize((byte)(opcodeLow >> 6));
                    }
                    else
                    {
                        if ((opcodeHigh & 0x01) == 0x01)
                        {
                            this.parameterSrc = (opcodeHigh & 0x0F) >> 1;
                            this.parameterDest = (opcodeLow & 0x3F);
                        }
                        else
                        {
                            this.parameterSrc = opcodeLow & 0x3F;
                            this.parameterDest = (opcodeHigh & 0x0F) >> 1;
                        }
                        this.operationSize = GetOperationSize((byte)(opcodeLow >> 6));
                    }
                }
                break;

                // Shifts, rotates and bit field, bit operations
                case 0x0E:
                // Size bits equal to 3 mean the memory form: bits 10-9 pick the shift or rotate
                // family, and bit 8 picks the direction (set means left). The operand is always a
                // word at the effective address in bits 5-0.
                if ((opcodeLow & 0xC0) == 0xC0)
                {
                    switch (opcodeHigh & 0x06)
                    {
                        case 0x00: if ((opcodeHigh & 0x01) == 0x01)
                            {
                                this.instruction = Instruction.ASL;
                            }
                            else
                            {
                                this.instruction = Instruction.ASR;
                            }
                            break;

                        case 0x02: if ((opcodeHigh & 0x01) == 0x01)
                            {
                                this.instruction = Instruction.LSL;
                            }
                            else
                            {
                                this.instruction = Instruction.LSR;
                            }
                            break;

                        case 0x04: if ((opcodeHigh & 0x01) == 0x01)
                            {
                                this.instruction = Instruction.ROXL;
                            }
                            else
                            {
                                this.instruction = Instruction.ROXR;
                            }
                            break;

                        case 0x06: if ((opcodeHigh & 0x01) == 0x01)
                            {
                                this.instruction = Instruction.ROL;
                            }
                            else
                            {
                                this.instruction = Instruction.ROR;
                            }
                            break;
                    }
                    this.parameterSrc = opcodeLow & 0x3F;
                    // parameterDest is fixed at 1 in the memory form.
                    this.parameterDest = 0x01;
                    this.operationSize = Size.WORD;
                }
                else
                {
                    // In the register form, bits 4-3 pick the family and bit 8 the direction, with
                    // the same left/right rule as the memory form.
                    switch (opcodeLow & 0x18)
                    {
                        case 0x00: if ((opcodeHigh & 0x01) == 0x01)
                            {
                                this.instruction = Instruction.ASL;
                            }
                            else
                            {
                                this.instruction = Instruction.ASR;
                            }
                            break;

                        case 0x08: if ((opcodeHigh & 0x01) == 0x01)
                            {
                                this.instruction = Instruction.LSL;
                            }
                            else
                            {
                                this.instruction = Instruction.LSR;
                            }
                            break;

                        case 0x10: if ((opcodeHigh & 0x01) == 0x01)
                            {
                                this.instruction = Instruction.ROXL;
                            }
                            else
                            {
                                this.instruction = Instruction.ROXR;
                            }
                            break;

                        case 0x18: if ((opcodeHigh & 0x01) == 0x01)
                            {
                                this.instruction = Instruction.ROL;
                            }
                            else
                            {
                                this.instruction = Instruction.ROR;
                            }
                            break;
                    }
                    this.parameterSrc = opcodeLow & 0x07;
                    // parameterDest holds bits 11-9 (the count or count register) in bits 2-0 and
                    // moves bit 5 to bit 3. Example 0xE348: (0xE3 & 0x0E) >> 1 = 1 and (0x48 >> 2)
                    // & 0x08 = 0, so dest is 1. The source is D0, the size is WORD, and the
                    // instruction is LSL.
                    this.parameterDest = ((opcodeHigh & 0x0E) >> 1) + ((opcodeLow >> 2) & 0x08);
                    this.operationSize = GetOperationSize((byte)(opcodeLow >> 6));
                }
                break;

                // unimplemented
                case 0x0F:
                // Top nibble 0xF decodes to ILLEGAL in the same way as 0xA.
                this.instruction = Instruction.ILLEGAL;
                break;
            }
        }

        /// <summary>
        /// Turns a two-bit size code into a Size: 0 is BYTE, 1 is WORD, 2 is LONG, and any other
        /// value is ZERO. Callers pass either opcodeLow &gt;&gt; 6 (0-3) or a one-bit field plus 1
        /// (1-2), so only the first form can produce ZERO.
        /// </summary>
        private Size GetOperationSize(byte val)
        {
            switch (val)
            {
                case 0: return Size.BYTE;
                case 1: return Size.WORD;
                case 2: return Size.LONG;
            }
            return Size.ZERO;
        }

        /// <summary>
        /// Computes the address named by parameterSrc; parameterDest is not looked at.
        /// Register-indirect modes return the register value without touching programCounter. Modes
        /// with extension words read them at the programCounter field and advance it by 2, or by 4
        /// for absolute long. The field therefore has to point at this operand's extension word
        /// when the call is made.
        /// </summary>
        private uint GetEffectiveAddress()
        {
            int parameterData, parameterDisp, parameterIndex;
            uint parameterPointer;
            // parameterSrc is matched against each named base constant plus register 0-7, so the
            // register number is recovered by subtracting the base.
            switch (this.parameterSrc)
            {
                // indirect
                case ADDR_REG_INDIRECT: return this.addrRegister[0x00];
                case ADDR_REG_INDIRECT + 1: return this.addrRegister[0x01];
                case ADDR_REG_INDIRECT + 2: return this.addrRegister[0x02];
                case ADDR_REG_INDIRECT + 3: return this.addrRegister[0x03];
                case ADDR_REG_INDIRECT + 4: return this.addrRegister[0x04];
                case ADDR_REG_INDIRECT + 5: return this.addrRegister[0x05];
                case ADDR_REG_INDIRECT + 6: return this.addrRegister[0x06];
                case ADDR_REG_INDIRECT + 7: return this.addrRegister[0x07];

                // with address register
                case ADDR_REG_DISPLACEMENT:
                case ADDR_REG_DISPLACEMENT + 1:
                case ADDR_REG_DISPLACEMENT + 2:
                case ADDR_REG_DISPLACEMENT + 3:
                case ADDR_REG_DISPLACEMENT + 4:
                case ADDR_REG_DISPLACEMENT + 5:
                case ADDR_REG_DISPLACEMENT + 6:
                case ADDR_REG_DISPLACEMENT + 7:
                // The 16-bit displacement is sign-extended by subtraction. 0xFFFE has bit 15 set,
                // so the pointer drops by 0x10000 - 0xFFFE = 2, while 0x0010 adds 16.
                parameterDisp = memory.ReadWord(this.programCounter);
                parameterPointer = this.addrRegister[this.parameterSrc - ADDR_REG_DISPLACEMENT];
                if ((parameterDisp & 0x8000) == 0x8000)
                {
                    parameterPointer -= 0x10000 - (uint)parameterDisp;
                }
                else
                {
                    parameterPointer += (uint)parameterDisp;
                }
                this.programCounter += 2;
                return parameterPointer;

                case ADDR_REG_WITHINDEX:
                case ADDR_REG_WITHINDEX + 1:
                case ADDR_REG_WITHINDEX + 2:
                case ADDR_REG_WITHINDEX + 3:
                case ADDR_REG_WITHINDEX + 4:
                case ADDR_REG_WITHINDEX + 5:
                case ADDR_REG_WITHINDEX + 6:
                case ADDR_REG_WITHINDEX + 7:
                // The brief extension word holds an 8-bit displacement in bits 7-0 and the index
                // register kind in bit 15 (set means address register). Its register number is in
                // bits 14-12, and bit 11 set means a long index, while clear means a sign-extended
                // word index.
                parameterData = memory.ReadWord(this.programCounter);

                parameterDisp = parameterData & 0xFF;
                // displacement sign-extended
                if ((parameterDisp & 0x80) == 0x80)
                {
                    // For example, a displacement byte of 0xF0 becomes -(0x100 - 0xF0) = -16.
                    parameterDisp = -(0x100 - parameterDisp);
                }

                parameterIndex = (parameterData & 0x8000) == 0x8000 ? (int)this.addrRegister[((parameterData >> 12) & 0x07)] : (int)this.dataRegister[((parameterData >> 12) & 0x07)];
                if ((parameterData & 0x0800) == 0x00)
                {
                    parameterIndex = parameterIndex & 0xFFFF;
                    // index sign-extended
                    if ((parameterIndex & 0x8000) == 0x8000)
                    {
                        // For example, a word index of 0xFFFC becomes -(0x10000 - 0xFFFC) = -4. A
                        // long index is used as the register value cast to int.
                        parameterIndex = -(0x10000 - parameterIndex);
                    }
                }
                    // For example, A2 = 0x2000 with displacement -16 and index 4 gives 0x1FF4. The
                    // sum is formed in int and cast to uint.
                    parameterPointer = (uint)(this.addrRegister[this.parameterSrc - ADDR_REG_WITHINDEX] + parameterDisp + parameterIndex);
                this.programCounter += 2;
                return parameterPointer;

                // absolute
                case ABSOLUTE_SHORT:
                // Absolute short sign-extends a 16-bit address: 0x8000 becomes 0xFFFF8000, while
                // 0x7FFF is unchanged.
                parameterPointer = memory.ReadWord(this.programCounter);
                if (parameterPointer >= 0x8000)
                {
                    parameterPointer = parameterPointer | 0xFFFF0000;
                }
                this.programCounter += 2;
                return parameterPointer;

                // ABSOLUTE_SHORT + 1 reads a full 32-bit address and skips 4 bytes instead of 2.
                case ABSOLUTE_SHORT + 1: parameterPointer = memory.ReadDoubleWord(this.programCounter);
                this.programCounter += 4;
                return parameterPointer;

                // program counter with displacement
                case ABSOLUTE_SHORT + 2: parameterDisp = memory.ReadWord(this.programCounter);
                // displacement sign-extended
                if ((parameterDisp & 0x8000) == 0x8000)
                {
                    // The base is the programCounter value before the += 2, which is the address
                    // of the displacement word itself. For example, a PC of 0x1000 with
                    // displacement 0xFFFE gives 0x0FFE.
                    parameterDisp = -(0x10000 - parameterDisp);
                }
                parameterPointer = (uint) (this.programCounter + parameterDisp);
                this.programCounter += 2;
                return parameterPointer;

                // program counter with index
                case ABSOLUTE_SHORT + 3: parameterData = memory.ReadWord(this.programCounter);

                // Same brief extension word as the address-register index mode, but the base is
                // the programCounter value before it is advanced.
                parameterDisp = parameterData & 0xFF;
                // displacement sign-extended
                if ((parameterDisp & 0x80) == 0x80)
                {
                    parameterDisp = -(0x100 - parameterDisp);
                }

                parameterIndex = (parameterData & 0x8000) == 0x8000 ? (int)this.addrRegister[((parameterData >> 12) & 0x07)] : (int)this.dataRegister[((parameterData >> 12) & 0x07)];
                if ((parameterData & 0x0800) == 0x00)
                {
                    parameterIndex = parameterIndex & 0xFFFF;
                // index sign-extended
                if ((parameterIndex & 0x8000) == 0x8000)
                    {
                        parameterIndex = -(0x10000 - parameterIndex);
                    }
                }
                // For example, a PC of 0x1000 with displacement byte 0x10 and word index 0xFFFE
                // gives 0x1000 + 16 - 2 = 0x100E.
                parameterPointer = (uint)(this.programCounter + parameterDisp + parameterIndex);
                this.programCounter += 2;
                return parameterPointer;
            }

            // Any parameterSrc not matched above is written to the console as two hex digits and
            // gives address 0 rather than an exception, and programCounter is left unchanged.
            Console.WriteLine("GetEffectiveAddress - not supported: " + this.parameterSrc.ToString("X2"));
            return 0;
        }
    }
}
