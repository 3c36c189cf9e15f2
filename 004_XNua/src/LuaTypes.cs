namespace XNua
{
    /// <summary>
    /// Lua 5.0's type tags. Nil, Number and String repeat the tags under the names that the
    /// bytecode's constant list uses.
    /// </summary>
    public enum LuaTypes
    {
        LUA_TNONE = -1,
        LUA_TNIL = 0,
        LUA_TBOOLEAN = 1,
        LUA_TLIGHTUSERDATA = 2,
        LUA_TNUMBER = 3,
        LUA_TSTRING = 4,
        LUA_TTABLE = 5,
        LUA_TFUNCTION = 6,
        LUA_TUSERDATA = 7,
        Nil = LUA_TNIL,
        Number = LUA_TNUMBER,
        String = LUA_TSTRING
    }

    public delegate object ConvToCLR(ref LuaValue val);
    public delegate LuaValue ConvFromCLR(object val);
    public delegate void ConvToLua(LuaState L, int index, object val);
}
