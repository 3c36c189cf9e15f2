/*
 * Boxes a raw Proto pointer in a managed object so it can be returned and passed around; nothing
 * here frees it.
 */
namespace XNua.LuaParser
{
    public unsafe class ProtoWrapper
    {
        private Proto* m_protoPtr;
        public ProtoWrapper(Proto* proto)
        {
            m_protoPtr = proto;
        }

        public Proto* Proto
        {
            get
            {
                return m_protoPtr;
            }
            set
            {
                m_protoPtr = value;
            }
        }
    }
}
