using System;
using System.IO;

namespace XNua.LuaParser
{
    public unsafe partial class Parser
    {
        /// <summary>
        /// Compiles Lua source; a syntax error becomes a ParseException naming the file and line.
        /// </summary>
        public ProtoWrapper ParseString(String text, String filename)
        {
            try
            {
                return new ProtoWrapper(Module1.lua_parse(this.L, text, filename));
            }
            catch (LuaSyntaxException e)
            {
                throw new ParseException(filename, e.Line.ToString(), e.Message);
            }
        }

        /// <summary>
        /// Writes the compiled chunk as Lua 5.0 bytecode, the form Loader reads.
        /// </summary>
        public void WriteByteCode(ProtoWrapper proto, Stream output)
        {
            Module1.lua_dump(this.L, proto.Proto, output);
        }
    }
}
