/*
 * Offers one-call helpers for the tests: source is turned into bytecode, the bytecode into an IL
 * assembly file, and that assembly is loaded and its chunk run on a LuaState.
 */
using System;
using System.IO;
using System.Reflection;
using XNua;
using XNua.LuaParser;

namespace XNua.Tests
{
    /// <summary>
    /// Compiles Lua source the way the program does (Parser, then XNuaCompiler) and runs it.
    /// </summary>
    static class Lua
    {
        /// <summary>
        /// The process id keeps the temporary folders of parallel test runs apart.
        /// </summary>
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "xnua-tests-" + Environment.ProcessId);

        public static byte[] ByteCode(string source)
        {
            using (Parser p = new Parser())
            {
                MemoryStream ms = new MemoryStream();
                // The chunk is always named test.lua, which is why loaded prototypes report
                // @test.lua.
                p.WriteByteCode(p.ParseString(source, "test.lua"), ms);
                return ms.ToArray();
            }
        }

        public static string Compile(string source)
        {
            // A fresh GUID gives each compile its own path, so each Assembly.LoadFrom loads a new
            // assembly.
            string path = Path.Combine(Dir, "c" + Guid.NewGuid().ToString("N") + ".lil");
            using (Parser p = new Parser())
                p.ByteCodeToIL(new MemoryStream(ByteCode(source)), path);
            return path;
        }

        public static LuaState Run(string source, LuaState L = null)
        {
            // When L is passed in, globals set on it beforehand can be read by the script.
            L = L ?? new LuaState();
            LuaClosure chunk = (LuaClosure)Assembly.LoadFrom(Compile(source)).CreateInstance(XNuaCompiler.MainClass);
            L.Stack.pushobject(chunk);
            chunk.Call(L, -1, L.Stack.Top - L.Stack.Base);
            return L;
        }

        /// <summary>
        /// The chunk's results, each as LuaStack.tostring gives it.
        /// </summary>
        public static string Results(string source)
        {
            LuaState L = Run(source);
            string[] r = new string[L.Stack.gettop()];
            // Stack indices start at 1, so slot i + 1 fills entry i.
            for (int i = 0; i < r.Length; i++)
                r[i] = L.Stack.tostring(i + 1);
            return string.Join(",", r);
        }
    }
}
