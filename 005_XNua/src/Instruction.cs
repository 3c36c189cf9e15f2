namespace XNua
{
    public struct Instruction
    {
        private uint inst;
        public Instruction(uint inst)
        {
            this.inst = inst;
        }

        public LuaOpCode OpCode
        {
            // The opcode sits in the low bits, so masking alone isolates it without a shift.
            get { return (LuaOpCode)(inst & OpSizes.MASK_OP); }
        }

        public int ArgA
        {
            // A is the top field, so the shift needs no mask; it shifts the unsigned word, so a set
            // high bit stays part of A.
            get { return (int)(inst >> OpSizes.POS_A); }
        }

        public int ArgB
        {
            get { return (int)((inst >> OpSizes.POS_B) & OpSizes.MASK_B); }
        }

        public int ArgC
        {
            get { return (int)((inst >> OpSizes.POS_C) & OpSizes.MASK_C); }
        }

        public int ArgBx
        {
            get { return (int)((inst >> OpSizes.POS_Bx) & OpSizes.MASK_Bx); }
        }

        public int ArgsBx
        {
            // Subtracts the bias of half the Bx range to make it signed, so a Bx of exactly that
            // bias reads as zero.
            get { return ArgBx - (((1 << OpSizes.SIZE_Bx) - 1) >> 1); }
        }
    }
}
