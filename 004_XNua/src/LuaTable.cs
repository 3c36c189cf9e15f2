using System.Collections.Generic;

namespace XNua
{
    public struct Node
    {
        public LuaValue Key;
        public LuaValue Value;
    }

    /// <summary>
    /// Keys in insertion order. A key set to nil keeps its node until the next new key, so next()
    /// can go on from it while a loop clears fields.
    /// </summary>
    public class LuaTable : LuaReference
    {
        private List<Node> nodes = new List<Node>();
        private Dictionary<LuaValue, int> index = new Dictionary<LuaValue, int>();
        private int dead;
        /// <summary>
        /// The size set by setn; -1 while unset.
        /// </summary>
        public int SizeN = -1;

        public override LuaTypes Tag { get { return LuaTypes.LUA_TTABLE; } }

        public LuaValue this[LuaValue key]
        {
            get
            {
                int i;
                return index.TryGetValue(key, out i) ? nodes[i].Value : new LuaValue(NilClass.Instance);
            }
            set
            {
                int i;
                if (key.IsNil)
                    throw new LuaException("table index is nil");
                if (index.TryGetValue(key, out i))
                {
                    Node n = nodes[i];
                    if (n.Value.IsNil != value.IsNil)
                        dead += value.IsNil ? 1 : -1;
                    n.Value = value;
                    nodes[i] = n;
                }
                else if (!value.IsNil)
                {
                    if (dead > 8 && dead > nodes.Count / 2)
                        Compact();
                    index[key] = nodes.Count;
                    Node n = new Node();
                    n.Key = key;
                    n.Value = value;
                    nodes.Add(n);
                }
            }
        }

        public LuaValue this[int n]
        {
            get { return this[new LuaValue(n)]; }
            set { this[new LuaValue(n)] = value; }
        }

        public LuaValue this[string s]
        {
            get { return this[new LuaValue(s)]; }
            set { this[new LuaValue(s)] = value; }
        }

        public void SetNum(int n, LuaValue value)
        {
            this[n] = value;
        }

        /// <summary>
        /// Steps curri through 1, 2, 3...; false at the first index that holds nil, leaving curri
        /// there.
        /// </summary>
        public bool GetNextInt(ref Node[] currnode, ref int curri)
        {
            curri = curri < 1 ? 1 : curri + 1;
            return !this[curri].IsNil;
        }

        /// <summary>
        /// The entry after key (the first for nil); false past the last.
        /// </summary>
        public bool Next(ref LuaValue key, out LuaValue value)
        {
            int i = 0;
            if (!key.IsNil)
            {
                if (!index.TryGetValue(key, out i))
                    throw new LuaException("invalid key to `next'");
                i++;
            }
            for (; i < nodes.Count; i++)
            {
                if (!nodes[i].Value.IsNil)
                {
                    key = nodes[i].Key;
                    value = nodes[i].Value;
                    return true;
                }
            }
            value = new LuaValue(NilClass.Instance);
            return false;
        }

        private void Compact()
        {
            List<Node> live = nodes.FindAll(n => !n.Value.IsNil);
            nodes = new List<Node>();
            index.Clear();
            dead = 0;
            foreach (Node n in live)
            {
                index[n.Key] = nodes.Count;
                nodes.Add(n);
            }
        }
    }
}
