/*
 * Runs the real content pipeline as an outside process on a Lua script and checks both of its
 * outputs. The test loads the built IL assembly and runs its chunk, then loads the content file
 * with a ContentManager. It also checks that a syntax error fails the build and reports the file
 * and line.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Xunit;
using XNua;
using XNuaILContentImporter;

namespace XNua.Tests
{
    /// <summary>
    /// Builds scripts in the real host, `dotnet mgcb`, with the importer and processor.
    /// </summary>
    public class ContentImporterTests
    {
        /// <summary>
        /// A folder named mgcb beside the test assembly holds one subfolder per built script.
        /// </summary>
        static readonly string Root = Path.Combine(Path.GetDirectoryName(typeof(ContentImporterTests).Assembly.Location), "mgcb");

        static string Build(string name, string source, out int exitCode)
        {
            // Below the repository, so that dotnet finds the tool manifest.
            string dir = Path.Combine(Root, name);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, name + ".lua"), source);
            // The processor's assembly is passed as a reference, so mgcb can use the importer and
            // processor in it.
            ProcessStartInfo info = new ProcessStartInfo("dotnet", "mgcb /reference:" + typeof(XNuaProcessor).Assembly.Location +
                " /importer:XNuaContentImport /processor:XNuaProcessor /config:Release /outputDir:out /intermediateDir:obj /build:" + name + ".lua");
            info.WorkingDirectory = dir;
            info.RedirectStandardOutput = true;
            using (Process p = Process.Start(info))
            {
                // Standard output is read to its end before WaitForExit, so a full pipe cannot
                // leave both processes waiting.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                exitCode = p.ExitCode;
                return output;
            }
        }

        [Fact]
        public void BuildsAScriptIntoContentAndIL()
        {
            int exit;
            // The script concatenates 6 * 7, so it should return "built 42".
            Build("built", "return 'built ' .. 6 * 7", out exit);
            Assert.Equal(0, exit);
            string dir = Path.Combine(Root, "built");
            Assert.True(File.Exists(Path.Combine(dir, "out", "built.xnb")));
            LuaState L = new LuaState();
            // The IL lands in bin/x86/Release under the script's folder, and its main class is
            // created as the chunk.
            LuaClosure chunk = (LuaClosure)System.Reflection.Assembly.LoadFrom(Path.Combine(dir, "bin", "x86", "Release", "built.lil")).CreateInstance(XNuaCompiler.MainClass);
            L.Stack.pushobject(chunk);
            chunk.Call(L, -1, 1);
            Assert.Equal("built 42", L.Stack.tostring(1));

            CompiledXNua loaded = new ContentManager(new GameServiceContainer(), Path.Combine(dir, "out")).Load<CompiledXNua>("built");
            // The loaded content carries the script's name without its extension.
            Assert.Equal("built", loaded.m_Filename);
        }

        [Fact]
        public void ASyntaxErrorFailsTheBuild()
        {
            int exit;
            string output = Build("broken", "local x = 1\nx = = 2\n", out exit);
            Assert.NotEqual(0, exit);
            Assert.Contains("broken.lua(2): unexpected symbol near `='", output);
        }
    }
}
