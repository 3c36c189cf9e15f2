/*
 * Turns .lua files into compiled content in two pipeline stages. The importer parses the file,
 * writes its bytecode into an in-memory stream, and packs that stream, the bare file name and the
 * still-open parser into an intermediate object. The processor rewinds the stream, has the same
 * parser turn the bytecode into a .lil file under a per-platform, per-configuration bin folder,
 * then disposes the parser and the stream. Only the file name reaches the compiled object, which
 * the writer stores as one string.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Serialization.Compiler;

namespace XNuaILContentImporter
{
    //Intermediate IL content
    public class XNuaIntermediate
    {
        public MemoryStream m_LuaStream;
        public String m_Filename;
        /// <summary>
        /// Import keeps this parser open so that Process can reuse it, so it must not be disposed
        /// before Process runs.
        /// </summary>
        public XNua.LuaParser.Parser m_Parser;

        public XNuaIntermediate(MemoryStream ms, String filename, XNua.LuaParser.Parser parser)
        {
            m_LuaStream = ms;
            m_Filename = filename;
            m_Parser = parser;
        }
    };

    //Compiled Runtime content
    public class CompiledXNua
    {
        public String m_Filename;
        public CompiledXNua(String filename)
        {
            m_Filename = filename;
        }
    };

    //Runtime Writer, writing the compiled runtime content to content pipeline
    [ContentTypeWriter]
    public class XNuaWriter : ContentTypeWriter<CompiledXNua>
    {
        protected override void Write(ContentWriter output, CompiledXNua value)
        {
            output.Write(value.m_Filename);
        }

        public override string GetRuntimeReader(TargetPlatform targetPlatform)
        {
            return "XNuaContentImport.RunExeWriter, XNuaContentImport, Version=1.0.0.0, " +
            "Culture=neutral";
        }

        public override string GetRuntimeType(TargetPlatform targetPlatform)
        {
            return typeof(CompiledXNua).AssemblyQualifiedName;
        }
    };

    //Intermediate Importer, reading input Lua and parse them to IL intermediate
    [ContentImporter(".lua", DefaultProcessor = "XNuaProcessor")]
    public class XNuaContentImport : ContentImporter<XNuaIntermediate>
    {
        public override XNuaIntermediate Import(string filename, ContentImporterContext context)
        {
            XNua.LuaParser.Parser parser = new XNua.LuaParser.Parser();
            try
            {
                XNua.LuaParser.ProtoWrapper retval = parser.ParseFile(filename);
                // This reserves 10 MB (10 * 1024 * 1024 bytes) up front, and the stream still
                // grows if the bytecode is larger.
                MemoryStream ms = new MemoryStream(10 * 1024 * 1024);
                parser.WriteByteCode(retval, ms);
                XNuaIntermediate intermediateResult = new XNuaIntermediate(ms, Path.GetFileNameWithoutExtension(filename), parser);
                return intermediateResult;
            }
            catch (XNua.LuaParser.ParseException e)
            {
                // The parser is disposed only on a parse failure. On success, the intermediate
                // takes ownership of it.
                parser.Dispose();
                ContentIdentity contextIdetity = new ContentIdentity(e.Source, "XNuaContentImportor", e.LineNum);
                throw new InvalidContentException(e.MessageText, contextIdetity);
            }
        }
    };

    [ContentProcessor]
    public class XNuaProcessor : ContentProcessor<XNuaIntermediate, CompiledXNua>
    {
        //Processor, convert intermediate IL to XNua Runtime
        public override CompiledXNua Process(XNuaIntermediate input, ContentProcessorContext context)
        {
            // WriteByteCode left the position at the end, so without this rewind the conversion
            // would read no bytecode.
            input.m_LuaStream.Seek(0, SeekOrigin.Begin);
            String outputFile = "bin/";
            if (context.TargetPlatform == TargetPlatform.Windows)
            {
                outputFile += "x86/";
            }
            else
            {
                // Every target other than Windows goes to this folder.
                outputFile += "Xbox 360/";
            }
            outputFile += context.BuildConfiguration;
            // For Windows, Debug and "init.lua", this gives the relative path
            // "bin/x86/Debug/init.lil".
            outputFile += "/" + input.m_Filename + ".lil";
            input.m_Parser.ByteCodeToIL(input.m_LuaStream, outputFile);
            input.m_Parser.Dispose();
            input.m_LuaStream.Dispose();

            return new CompiledXNua(input.m_Filename);
        }
    };
}
