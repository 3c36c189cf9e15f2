using Microsoft.Xna.Framework.Content;
using XNuaILContentImporter;

namespace XNuaContentImport
{
    /// <summary>
    /// The runtime reader XNuaWriter names: gives back the script's name, whose IL is in its .lil.
    /// </summary>
    public class RunExeWriter : ContentTypeReader<CompiledXNua>
    {
        protected override CompiledXNua Read(ContentReader input, CompiledXNua existingInstance)
        {
            return new CompiledXNua(input.ReadString());
        }
    }
}
