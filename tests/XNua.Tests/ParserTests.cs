/*
 * Checks the parser's whole path, from a file on disk through bytecode to an IL assembly that
 * runs. It also checks that each malformed source throws a ParseException giving the file, the
 * line and the message. Grammar cases compile and run through Lua.Results and compare the
 * comma-joined results.
 */
using System.IO;
using System.Reflection;
using Xunit;
using XNua;
using XNua.LuaParser;

namespace XNua.Tests
{
    public class ParserTests
    {
        [Fact]
        public void CompilesAScriptFile()
        {
            Directory.CreateDirectory(Lua.Dir);
            string script = Path.Combine(Lua.Dir, "script.lua");
            // The script reads the global name, which is set on the state before the chunk runs.
            File.WriteAllText(script, "-- a comment\nlocal greeting = 'hello'\nreturn greeting .. ', ' .. name\n");
            string lil = Path.Combine(Lua.Dir, "out", "script.lil");
            using (Parser parser = new Parser())
            {
                MemoryStream bytecode = new MemoryStream();
                parser.WriteByteCode(parser.ParseFile(script), bytecode);
                // The stream is rewound so ByteCodeToIL reads the bytecode from its start.
                bytecode.Position = 0;
                parser.ByteCodeToIL(bytecode, lil);
            }
            LuaState L = new LuaState();
            L.Globals["name"] = "world";
            LuaClosure chunk = (LuaClosure)Assembly.LoadFrom(lil).CreateInstance(XNuaCompiler.MainClass);
            L.Stack.pushobject(chunk);
            // Call returns 1 here, matching the single value the chunk returns.
            Assert.Equal(1, chunk.Call(L, -1, 1));
            Assert.Equal("hello, world", L.Stack.tostring(1));
        }

        [Theory]
        [InlineData("local x = 1\nif x then\n  x = = 2\nend", "3", "unexpected symbol near `='")]
        [InlineData("while true do\n\nlocal y = 2\n", "4", "`end' expected (to close `while' at line 1) near `<eof>'")]
        [InlineData("local s = 'open\nreturn s", "1", "unfinished string near `open'")]
        [InlineData("x = [[never\nclosed", "1", "unfinished long string near `<eof>'")]
        [InlineData("f\n(g)", "2", "ambiguous syntax (function call x new statement) near `('")]
        [InlineData("break", "1", "no loop to break near `<eof>'")]
        [InlineData("x = 3e", "1", "malformed number near `3e'")]
        public void ReportsASyntaxError(string source, string line, string message)
        {
            using (Parser parser = new Parser())
            {
                ParseException e = Assert.Throws<ParseException>(() => parser.ParseString(source, "bad.lua"));
                Assert.Equal("bad.lua", e.Source);
                // The line number is compared as a string.
                Assert.Equal(line, e.LineNum);
                Assert.Equal(message, e.MessageText);
            }
        }

        [Theory]
        [InlineData("return 'a\\tb\\65\\\\\\'\\n'", "a\tbA\\'\n")]
        [InlineData("return [[\nfirst [[inner]] ]] --[[ long\ncomment ]] .. 'x'", "first [[inner]] x")]
        [InlineData("return 2 + 3 * 4 .. '' == '14' and 1 or 2", "1")]
        [InlineData("return 1 .. 2 .. 3 ^ 2 .. -2", "129-2")]
        [InlineData("return 1 < 2 == true, not 1 == 2", "true,false")]
        [InlineData("local t = {[1 + 1] = 'two', x = {y = 'deep'}; 'one'} return t[1], t[2], t.x.y", "one,two,deep")]
        [InlineData("local function f(t) return t[1] end local function g(s) return s end return f{7}, g'str', (g(1, 2))", "7,str,1")]
        [InlineData("local called = 0 local function c() called = called + 1 return true end local r = false and c() or nil or c() return called, r", "1,true")]
        public void CompilesTheGrammar(string source, string results)
        {
            Assert.Equal(results, Lua.Results(source));
        }
    }
}
