/*
 * Covers the three layers under the compiler. Loader reads the bytecode back into a Prototype tree
 * and rejects corrupted headers, truncation and bad constant tags with exact messages.
 * XNuaCompiler writes one assembly class per function, and programs run with Lua 5.0 meanings.
 * LuaStack's calls are traced one by one on a fresh state.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;
using XNua;

namespace XNua.Tests
{
    public class LoaderTests
    {
        [Fact]
        public void LoadsTheFunctionTree()
        {
            // The loader name "t" is what each error message in RejectsABadChunk quotes.
            Prototype main = new Loader("t", new MemoryStream(Lua.ByteCode("local function f(a, b) return a .. 'x' end return f(1, 2)"))).LoadChunk();
            Assert.Equal("@test.lua", main.Source);
            Prototype f = Assert.Single(main.Functions);
            Assert.Equal(2, f.NParams);
            Assert.Equal("@test.lua", f.Source);
            // The nested function's first constant is the 'x' it concatenates, and its last
            // instruction is the RETURN.
            Assert.Equal("x", f.Constants[0].ToStr());
            Assert.Equal(LuaOpCode.RETURN, f.Code[f.Code.Length - 1].OpCode);
        }

        [Theory]
        [InlineData(1, (byte)'X', "bad signature in t")]
        [InlineData(4, 0x51, "t is too new: read version 5.1; expected at most 5.0")]
        [InlineData(4, 0x40, "t is too old: read version 4.0; expected at least 5.0")]
        [InlineData(6, 8, "virtual machine mismatch in t: size of int is 4 but read 8")]
        [InlineData(-1, 0, "unexpected EOF")]
        [InlineData(-2, 9, "bad constant type (9) in t")]
        public void RejectsABadChunk(int at, byte value, string message)
        {
            byte[] b = Lua.ByteCode("return 'x'");
            // at = -1 cuts the last three bytes to force an early end, and at = -2 finds the
            // string constant 'x' and overwrites the byte just before it with an unknown constant
            // type; any other value of at is a byte offset to overwrite.
            if (at == -1)
                Array.Resize(ref b, b.Length - 3);
            else if (at == -2)
                b[IndexOf(b, new byte[] { 2, 0, 0, 0, (byte)'x', 0 }) - 1] = value;
            else
                b[at] = value;
            LoadException e = Assert.Throws<LoadException>(() => new Loader("t", new MemoryStream(b)).LoadChunk());
            Assert.Equal(message, e.Message);
        }

        /// <summary>
        /// The loop stops only when it finds the pattern, so the pattern must occur in b.
        /// </summary>
        static int IndexOf(byte[] b, byte[] pattern)
        {
            for (int i = 0; ; i++)
                if (b.AsSpan(i).StartsWith(pattern))
                    return i;
        }
    }

    public class CompilerTests
    {
        [Fact]
        public void WritesOneClassPerFunction()
        {
            // The folder does not exist yet, so ProduceAssembly has to create it.
            string dir = Path.Combine(Lua.Dir, "missing", "folder");
            XNuaCompiler.ProduceAssembly(new MemoryStream(Lua.ByteCode("local function f() return function() end end")), dir, "tree", ".lil");
            Assembly a = Assembly.LoadFrom(Path.Combine(dir, "tree.lil"));
            Assert.True(typeof(LuaClosure).IsAssignableFrom(a.GetType("LuaChunk")));
            // The main chunk's class is LuaChunk, and the nested function is found as
            // LuaChunk_0_0.
            Assert.NotNull(a.GetType("LuaChunk_0_0"));
        }

        [Fact]
        public void RunsWithAHostFunction()
        {
            LuaState L = new LuaState();
            // The wrapped delegate gets 21 and "n=" and returns "n=" + 42.
            L.Globals["twice"] = new LuaObjectWrapper(new Func<int, string, string>((n, s) => s + n * 2));
            Lua.Run("return twice(21, 'n=')", L);
            Assert.Equal("n=42", L.Stack.tostring(1));
        }

        [Theory]
        [InlineData("return nil + 1", "attempt to perform arithmetic on a nil value")]
        [InlineData("undefined()", "attempt to call a nil value")]
        [InlineData("local t return t.x", "attempt to index a nil value")]
        [InlineData("return {} < {}", "attempt to compare two table values")]
        [InlineData("return 'a' .. {}", "attempt to concatenate a table value")]
        public void RuntimeErrorsSaySo(string source, string message)
        {
            Assert.Equal(message, Assert.Throws<LuaException>(() => Lua.Run(source)).Message);
        }

        [Theory]
        [InlineData("return 1 + 2 * 3 ^ 2, '10' - 4, 2 ^ 3 ^ 2, -2 ^ 2, 7 / 2, 1 .. 2 .. 'x'", "19,6,512,-4,3.5,12x")]
        [InlineData("return 1 < 2, 'a' < 'b', 2 <= 2, 3 > 4, 3 >= 4, 1 == 1, '1' == 1, 1 ~= 2", "true,true,true,false,false,true,false,true")]
        [InlineData("local x return x and 1, false or 'd', 1 and 2, nil or false, not nil, not 0", "nil,d,2,false,true,false")]
        [InlineData("local function f(...) return arg.n, arg[2] end local a, b, c = f(4, 5, 6), f() return a, b, c", "3,0,nil")]
        [InlineData("local function f() return 1, 2 end local t = {f(), f()} return t[1], t[2], t[3], t[4]", "1,1,2,nil")]
        [InlineData("local function f(a, b) return b, a end return f(f(1, 2))", "1,2")]
        [InlineData("local s = 0 for i = 10, 1, -3 do s = s * 10 + i end for i = 1, 0 do s = 0 end return s", "10741")]
        [InlineData("local n, t = 0, {5, 6, x = 7} for k, v in t do n = n + v end return n", "18")]
        [InlineData("local i = 0 while true do i = i + 1 if i == 3 then break end end repeat i = i * 2 until i > 20 return i", "24")]
        [InlineData("local t = {1,2,3,4,5,6,7,8,9,10,11,12,13,14,15,16,17,18,19,20,21,22,23,24,25,26,27,28,29,30,31,32,33,34} return t[1], t[32], t[34]", "1,32,34")]
        [InlineData("local o = {v = 2} function o:add(n) self.v = self.v + n return self end return o:add(3):add(4).v", "9")]
        [InlineData("local function mk() local n = 0 return function() n = n + 1 return n end, function() return n end end local inc, get = mk() inc() inc() return get()", "2")]
        [InlineData("local fs = {} for i = 1, 3 do local j = i * 10 fs[i] = function() return j end end return fs[1](), fs[3]()", "10,30")]
        [InlineData("local function f() local x = 1 local function g() x = x + 1 return x end return g end local g = f() g() return g()", "3")]
        [InlineData("local function sum(n, a) if n == 0 then return a end return sum(n - 1, a + n) end return sum(100000, 0)", "5000050000")]
        [InlineData("local a, b, c = 1, 2 a, b = b, a local t = {} local i = 1 i, t[i] = 2, 'v' return a, b, c, t[1]", "2,1,nil,v")]
        public void RunsLuasMeaning(string source, string results)
        {
            Assert.Equal(results, Lua.Results(source));
        }

        [Fact]
        public void ReadsRegistersPastHalfOfAsRange()
        {
            // With 130 arguments, arg[130] sits past register 127, half of the 8-bit A field's
            // range.
            string args = string.Join(", ", System.Linq.Enumerable.Range(1, 130));
            Assert.Equal("130,130", Lua.Results("local function f(...) return arg.n, arg[130] end return f(" + args + ")"));
        }
    }

    public class LuaStackTests
    {
        [Fact]
        public void StackCallsDoWhatTheySay()
        {
            LuaStack s = new LuaState().Stack;
            s.pushnumber(1);
            s.pushstring("two");
            s.pushboolean(true);
            s.pushnil();
            Assert.Equal(4, s.gettop());
            Assert.Equal("string", s.typename(2));
            Assert.Equal("no value", s.typename(9));
            Assert.True(s.isnumber(1) && s.isstring(-3) && !s.isstring(1) && s.toboolean(3) && !s.toboolean(4));
            s.insert(1);
            Assert.Equal(LuaTypes.LUA_TNIL, s.type(1));
            s.remove(1);
            s.pushnumber(5);
            s.replace(1);
            Assert.Equal(5, s.tonumber(1));
            s.settop(2);
            Assert.Equal("two", s.tostring(-1));
            // Upvalue indices count down from the globals index of -10001, so upvalue 2 is -10003.
            Assert.Equal(-10003, s.upvalueindex(2));
        }

        [Fact]
        public void UpvalueIndicesReadTheRunningClosuresUpvalues()
        {
            LuaStack s = Lua.Run("local a, b = 'x', 'y' return function() return a, b end").Stack;
            s.Base++;
            Assert.Equal("x", s.tostring(s.upvalueindex(1)));
            Assert.Equal("y", s.tostring(s.upvalueindex(2)));
        }

        [Fact]
        public void TableCallsReadAndWriteFields()
        {
            LuaStack s = new LuaState().Stack;
            s.newtable();
            s.pushstring("k");
            s.pushnumber(7);
            s.settable(1);
            s.pushnumber(8);
            s.rawseti(1, 1);
            s.pushnumber(9);
            s.rawseti(1, 2);
            s.pushstring("k");
            s.gettable(1);
            Assert.Equal(7, s.tonumber(-1));
            s.rawgeti(1, 2);
            Assert.Equal(9, s.tonumber(-1));
            // Two array slots are filled, so the size is 2 until aux_setn sets it to 5.
            Assert.Equal(2, s.aux_getn(1));
            s.aux_setn(1, 5);
            Assert.Equal(5, s.aux_getn(1));
            s.pushstring("n");
            s.rawget(1);
            // aux_setn does not store an "n" field in the table, so a raw read of "n" gives nil.
            Assert.Equal(LuaTypes.LUA_TNIL, s.type(-1));
        }
    }
}
