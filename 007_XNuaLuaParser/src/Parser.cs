/*
 * Wraps a native Lua state that is either handed in by the caller or opened here, and the ownState
 * flag decides whether this object closes it. ParseFile reads a whole file and hands its text and
 * filename to ParseString. ByteCodeToIL passes a stream to XNuaCompiler with the target path split
 * into parts.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using XNua;

namespace XNua.LuaParser
{
    public unsafe partial class Parser : IDisposable
    {
        bool ownState = false;
        lua_State* L;

        /// <summary>
        /// The caller keeps ownership of l, so Dispose leaves it open.
        /// </summary>
        public Parser(lua_State* l)
        {
            this.ownState = false;
            this.L = l;
        }

        public Parser()
        {
            this.ownState = true;
            this.L = Module1.lua_open();
        }

        private void ReleaseState()
        {
            if(this.ownState)
            {
                Module1.lua_close(this.L); 
            }
        }

        public ProtoWrapper ParseFile(String filename)
        {
            String source = System.IO.File.ReadAllText(filename);
            IntPtr ptrText = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(source);
            void* textPtr = ptrText.ToPointer();
            System.Runtime.InteropServices.Marshal.FreeHGlobal(ptrText);
            return ParseString(source, filename);
        }

        public void ByteCodeToIL(System.IO.Stream input, string filepath)
        {
            // For "out/app.luac" this passes dirname "out", name "app" and extension ".luac".
            String name = System.IO.Path.GetFileNameWithoutExtension(filepath);
			String extension= System.IO.Path.GetExtension(filepath);
            String dirname = System.IO.Path.GetDirectoryName(filepath);
            XNuaCompiler.ProduceAssembly(input, dirname, name, extension);            
        }

        #region IDisposable Members

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only a state opened by the parameterless constructor is closed here.
                if (ownState)
                {
                    Module1.lua_close(this.L);
                }
            }
        }
        
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
