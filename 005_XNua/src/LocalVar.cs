/*
 * Pairs a local variable's name with the start and end values Prototype.LoadLocals reads.
 */
namespace XNua
{
    public struct LocalVar
    {
        public string Name;
        public int StartPC;
        public int EndPC;

        public LocalVar(string name, int startPC, int endPC)
        {
            Name = name;
            StartPC = startPC;
            EndPC = endPC;
        }
    }
}
