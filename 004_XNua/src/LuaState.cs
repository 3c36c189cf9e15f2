using System.Collections.Generic;

namespace XNua
{
    /// <summary>
    /// A script's world: its value stack, its globals and the upvalues still open on the stack.
    /// </summary>
    public class LuaState
    {
        public LuaStack Stack = new LuaStack(256);
        public LuaTable Globals = new LuaTable();
        internal List<UpVal> OpenUpVals = new List<UpVal>();
    }

    /// <summary>
    /// A variable a closure shares with its maker: open, it is the maker's stack slot; closed,
    /// it keeps its own copy.
    /// </summary>
    public class UpVal
    {
        internal LuaStack stack;
        internal int index;
        private LuaValue value;

        public LuaValue Value
        {
            get { return stack != null ? stack.Values[index] : value; }
            set
            {
                if (stack != null)
                    stack.Values[index] = value;
                else
                    this.value = value;
            }
        }

        internal void Close()
        {
            value = stack.Values[index];
            stack = null;
        }
    }

    /// <summary>
    /// A Lua function: XNuaCompiler derives one class from this for each function of a chunk.
    /// </summary>
    public abstract class LuaClosure : LuaReference
    {
        public UpVal[] UpVals;

        protected LuaClosure(int nups)
        {
            UpVals = new UpVal[nups];
        }

        public override LuaTypes Tag { get { return LuaTypes.LUA_TFUNCTION; } }
    }
}
