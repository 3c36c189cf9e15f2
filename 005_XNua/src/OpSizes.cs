using System;

namespace XNua
{
    /// <summary>
    /// Lua 5.0's instruction layout: OP at bit 0, C at 6, B at 15, A at 24; Bx spans B and C.
    /// </summary>
    public static class OpSizes
    {
        public const byte SIZE_OP = 6;
        public const byte SIZE_A = 8;
        public const byte SIZE_B = 9;
        public const byte SIZE_C = 9;
        public const byte SIZE_Bx = SIZE_B + SIZE_C;

        public const int POS_OP = 0;
        public const int POS_C = POS_OP + SIZE_OP;
        public const int POS_B = POS_C + SIZE_C;
        public const int POS_Bx = POS_C;
        public const int POS_A = POS_B + SIZE_B;

        public const uint MASK_OP = (1u << SIZE_OP) - 1;
        public const uint MASK_B = (1u << SIZE_B) - 1;
        public const uint MASK_C = (1u << SIZE_C) - 1;
        public const uint MASK_Bx = (1u << SIZE_Bx) - 1;

        /// <summary>
        /// An RK operand at or above this names constant x - MAXSTACK, else register x.
        /// </summary>
        public const int MAXSTACK = 250;
        public const int FIELDS_PER_FLUSH = 32;
    }

    public enum LuaOpCode
    {
        MOVE, LOADK, LOADBOOL, LOADNIL, GETUPVAL, GETGLOBAL, GETTABLE, SETGLOBAL, SETUPVAL,
        SETTABLE, NEWTABLE, SELF, ADD, SUB, MUL, DIV, POW, UNM, NOT, CONCAT, JMP, EQ, LT, LE,
        TEST, CALL, TAILCALL, RETURN, FORLOOP, TFORLOOP, TFORPREP, SETLIST, SETLISTO, CLOSE,
        CLOSURE
    }

    public class LoadException : Exception
    {
        public LoadException(string message)
            : base(message)
        {
        }
    }
}
