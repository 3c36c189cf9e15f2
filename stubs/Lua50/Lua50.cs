// Stand-in for Lua 5.0's C library, which no registry serves: lua_open, lua_close, the parser
// (LuaCompiler.cs) and the bytecode dump. Own code, written from Parser's calls and the Lua 5.0
// reference manual; lua_State and Proto are opaque, their pointers carry GCHandles.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace XNua.LuaParser
{
    public struct lua_State { }

    public struct Proto { }

    /// <summary>
    /// What a lua_State holds: the handles of the Protos parsed on it, freed on lua_close.
    /// </summary>
    class LuaStateData
    {
        public List<GCHandle> Protos = new List<GCHandle>();
    }

    public static unsafe class Module1
    {
        public static lua_State* lua_open()
        {
            return (lua_State*)GCHandle.ToIntPtr(GCHandle.Alloc(new LuaStateData())).ToPointer();
        }

        public static void lua_close(lua_State* L)
        {
            GCHandle h = GCHandle.FromIntPtr((IntPtr)L);
            foreach (GCHandle p in ((LuaStateData)h.Target).Protos)
                p.Free();
            h.Free();
        }

        /// <summary>
        /// Compiles a chunk; a syntax error throws LuaSyntaxException with its line.
        /// </summary>
        public static Proto* lua_parse(lua_State* L, string text, string chunkname)
        {
            FuncProto f = new LuaCompiler(text, chunkname).CompileChunk();
            GCHandle h = GCHandle.Alloc(f);
            ((LuaStateData)GCHandle.FromIntPtr((IntPtr)L).Target).Protos.Add(h);
            return (Proto*)GCHandle.ToIntPtr(h).ToPointer();
        }

        /// <summary>
        /// Writes a Lua 5.0 chunk: the header (int, size_t and Instruction of 4 bytes, numbers of
        /// 8), then each function with its nested ones.
        /// </summary>
        public static void lua_dump(lua_State* L, Proto* f, Stream s)
        {
            BinaryWriter w = new BinaryWriter(s);
            w.Write(new byte[] { 27, (byte)'L', (byte)'u', (byte)'a', 0x50, BitConverter.IsLittleEndian ? (byte)1 : (byte)0,
                4, 4, 4, 6, 8, 9, 9, 8 });
            w.Write(3.14159265358979323846e7);
            Dump(w, (FuncProto)GCHandle.FromIntPtr((IntPtr)f).Target, null);
            w.Flush();
        }

        static void DumpString(BinaryWriter w, string s)
        {
            if (s == null)
            {
                w.Write(0);
                return;
            }
            byte[] b = Encoding.Latin1.GetBytes(s);
            w.Write(b.Length + 1);
            w.Write(b);
            w.Write((byte)0);
        }

        static void Dump(BinaryWriter w, FuncProto f, string parentSource)
        {
            DumpString(w, f.Source == parentSource ? null : f.Source);
            w.Write(f.LineDefined);
            w.Write((byte)f.Upvalues.Count);
            w.Write((byte)f.NParams);
            w.Write((byte)(f.IsVararg ? 1 : 0));
            w.Write((byte)f.MaxStack);
            w.Write(f.Lines.Count);
            foreach (int l in f.Lines)
                w.Write(l);
            w.Write(0);
            w.Write(f.Upvalues.Count);
            foreach (FuncProto.UpvalDesc u in f.Upvalues)
                DumpString(w, u.Name);
            w.Write(f.Constants.Count);
            foreach (object k in f.Constants)
            {
                if (k is double)
                {
                    w.Write((byte)3);
                    w.Write((double)k);
                }
                else
                {
                    w.Write((byte)4);
                    DumpString(w, (string)k);
                }
            }
            w.Write(f.Functions.Count);
            foreach (FuncProto p in f.Functions)
                Dump(w, p, f.Source);
            w.Write(f.Code.Count);
            foreach (uint i in f.Code)
                w.Write(i);
        }
    }
}
