using System;
using System.IO;
using System.Reflection;
using XNua;
using XNua.LuaParser;

// Compiles the .lua file named on the command line to IL, writes the .lil beside it, then runs
// it with one host function, print.
class Program
{
    static int Main(string[] args)
    {
        string script = Path.GetFullPath(args[0]);
        string lil = Path.ChangeExtension(script, ".lil");
        using (Parser parser = new Parser())
        {
            try
            {
                MemoryStream bytecode = new MemoryStream();
                parser.WriteByteCode(parser.ParseFile(script), bytecode);
                bytecode.Position = 0;
                parser.ByteCodeToIL(bytecode, lil);
            }
            catch (ParseException e)
            {
                Console.Error.WriteLine(e.Source + ":" + e.LineNum + ": " + e.MessageText);
                return 1;
            }
        }
        LuaState L = new LuaState();
        L.Globals["print"] = new LuaObjectWrapper(new Action<object>(o => Console.WriteLine(o ?? "nil")));
        LuaClosure chunk = (LuaClosure)Assembly.LoadFrom(lil).CreateInstance(XNuaCompiler.MainClass);
        L.Stack.pushobject(chunk);
        chunk.Call(L, 0, L.Stack.Top - L.Stack.Base);
        return 0;
    }
}
