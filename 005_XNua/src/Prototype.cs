/*
 * Builds one function's description by reading its sections from a Loader in a fixed order:
 * header, line info, locals, upvalue names, constants, nested functions, then code. Nested
 * functions are read by calling Load recursively partway through that sequence, so each child's
 * data sits wholly inside its parent's, ahead of the parent's code. The calls in Load must stay in
 * this order, since every section reads from the same stream position.
 */
using XNua;
using System.Collections.Generic;

namespace XNua
{
    public class Prototype
    {
        public LuaValue[] Constants;
        public Instruction[] Code;
        public Prototype[] Functions;
        public int[] LineInfo;
        public LocalVar[] Locals;
        public string[] Upvalues;
        public string Source;
        public int LineDefined;
        public byte NUpvalues;
        public byte NParams;
        public bool IsVararg;
        public byte MaxStack;
      
        public static Prototype Load(Loader loader)
        {
            return Load(loader, null);
        }

        /// <summary>
        /// source is the fallback name passed down from a parent; the top-level call passes null.
        /// </summary>
        public static Prototype Load(Loader loader, string source)
        {
            Prototype proto = new Prototype();
            proto.LoadHeader(loader, source);
            proto.LoadLines(loader);
            proto.LoadLocals(loader);
            proto.LoadUpvalues(loader);
            proto.LoadConstants(loader);
            proto.LoadFunctions(loader);
            proto.LoadCode(loader);
            return proto;
        }

        public void LoadHeader(Loader loader, string source) 
        {
            Source = loader.LoadString();
            // A zero-length source string in the stream makes the function take its parent's
            // Source.
            if (Source == null) {
                Source = source;
            }
            LineDefined = loader.LoadInt();
            NUpvalues = loader.LoadByte();
            NParams = loader.LoadByte();
            IsVararg = loader.LoadByte() != 0;
            MaxStack = (byte)loader.LoadByte();
        }

        public void LoadLines(Loader loader)
        {
            int lines = loader.LoadInt();
            List<int> lineInfo = new List<int>();
            for (int i = 0; i < lines; i++) {
                lineInfo.Add(loader.LoadInt());
            }
            LineInfo = lineInfo.ToArray();
        }

        public void LoadLocals(Loader loader)
        {
            int count = loader.LoadInt();
            List<LocalVar> locals = new List<LocalVar>();
            for (int i = 0; i < count; i++) {
                // C# evaluates arguments left to right, so the name is read first, then the start
                // value, then the end value.
                locals.Add(new LocalVar(loader.LoadString(),
                    loader.LoadInt(), loader.LoadInt()));
            }
            Locals = locals.ToArray();
        }

        public void LoadUpvalues(Loader loader)
        {
            int count = loader.LoadInt();
            // This relies on LoadHeader having set NUpvalues first; the name list is either empty
            // or has one entry per upvalue, so with NUpvalues 2 a count of 0 or 2 passes and 1 is
            // rejected.
            if (count != 0 && count != NUpvalues) {
                loader.LoadError("bad nupvalues in " +
                        loader.Name + ": read " + count +
                        "; expected " + NUpvalues);
            }
            Upvalues = new string[count];
            for (int i = 0; i < count; i++) {
                Upvalues[i] = loader.LoadString();
            }
        }

        public void LoadConstants(Loader loader)
        {
            int count = loader.LoadInt();
            List<LuaValue> constants = new List<LuaValue>();
            for (int i = 0; i < count; i++) {
                // Each constant starts with a one-byte type tag; a number carries eight bytes, a
                // string a length-prefixed block and nil nothing, while any other tag stops the
                // load.
                LuaTypes t = (LuaTypes)(loader.LoadByte());
                switch (t)
                {
                    case LuaTypes.Number:
                        constants.Add(new LuaValue(loader.LoadNumber()));
                        break;
                    case LuaTypes.String:
                        constants.Add(new LuaValue(loader.LoadString()));
                        break;
                    case LuaTypes.Nil:
                        constants.Add(new LuaValue(NilClass.Instance));
                        break;
                    default:
                        loader.LoadError("bad constant type (" +
                            t + ") in " + loader.Name);
                        break;
                }
            }
            Constants = constants.ToArray();
        }

        private void LoadFunctions(Loader loader)
        {
            int count = loader.LoadInt();
            List<Prototype> functions = new List<Prototype>();
            for (int i = 0; i < count; i++) {
                // Each child gets this function's Source, already resolved, as its fallback.
                functions.Add(Load(loader, Source));
            }
            Functions = functions.ToArray();
        }

        public void LoadCode(Loader loader)
        {
            int count = loader.LoadInt();
            List<Instruction> code = new List<Instruction>();
            for (int i = 0; i < count; i++) {
                // Read as four unsigned little-endian bytes, so a word with the top bit set (A of
                // 128 or more) loads too.
                code.Add(new Instruction((uint)(loader.LoadByte() | loader.LoadByte() << 8 | loader.LoadByte() << 16 | loader.LoadByte() << 24)));
            }
            Code = code.ToArray();
        }
    }
}
