/*
 * Holds a growable array of Lua values with a frame running from Base up to Top, and offers Lua
 * C-API style operations on it: index translation, push and pop, type queries, conversions, and
 * table reads and writes. Positive indices are resolved from Base and negative ones from Top,
 * through A_index or A_indexAcceptable. Very negative pseudo-indices reach the upvalues of the
 * closure stored just below Base. Most push methods write at Top without growing the array, so
 * callers reserve room with Check first. The table writers pop their key and value whether or not
 * the target is a table.
 */
using System;

namespace XNua
{
	public class LuaStack
	{
        /// <summary>
        /// Single-element array whose only slot holds nil.
        /// </summary>
        public static readonly LuaValue[] NilStack = new LuaValue[] { new LuaValue(NilClass.Instance) };
        /// <summary>
        /// Pseudo-indices at or below these values do not address stack slots: negindex throws for
        /// both of them and treats anything lower as an upvalue.
        /// </summary>
        const int REGISTRYINDEX = -10000;
        const int GLOBALSINDEX = -10001;

        /// <summary>
        /// First slot of the current frame, where index 1 maps. The slot just below it is read as
        /// the running closure when upvalues are looked up.
        /// </summary>
        public int Base;
        /// <summary>
        /// One past the last used slot, so Top - Base is the frame's value count and Values[Top] is
        /// the next free slot.
        /// </summary>
        public int Top;
        /// <summary>
        /// Backing array. It may be longer than Top, and slots at or above Top can still hold
        /// values left by earlier pops.
        /// </summary>
        public LuaValue[] Values;

        public LuaStack(int beginStack)
        {
            Values = new LuaValue[beginStack];
            Base = 0;
            Top = 0;
        }
        /// <summary>
        /// Doubles the length until at least grow slots are free above Top, then copies the old
        /// contents across. For example, a length of 8 with Top 7 and grow 10 needs 17 slots, so
        /// the new length is 32.
        /// </summary>
        public void Check(int grow)
        {
            if (Values.Length < Top + grow)
            {
                int newsize = Values.Length * 2;
                while (newsize < Top + grow)
                    newsize *= 2;
                LuaValue[] newstack = new LuaValue[newsize];
                Values.CopyTo(newstack, 0);
                Values = newstack;
            }
        }
        /// <summary>
        /// Returns the slot at Base, which is index 1 of the frame.
        /// </summary>
        public LuaValue BaseValue()
        {
            return Values[Base];
        }
        public LuaValue this[int index]
        {
            get
            {
                return Values[index];
            }
            set
            {
                Values[index] = value;
            }
        }
        /// <summary>
        /// Negative indices above REGISTRYINDEX count down from Top, so -1 is Top-1. Upvalue index
        /// i (from 1) is stored as GLOBALSINDEX - i, which is turned back into slot i - 1 here. For
        /// example, -10003 gives slot 1, the second upvalue.
        /// </summary>
        internal LuaValue? negindex(int idx)
        {
            if (idx > REGISTRYINDEX)
            {
                LuaValue? top = Values[Top + idx];
                return top;
            }
            else
            switch(idx)
            {
                case REGISTRYINDEX:
                    throw new Exception();
                case GLOBALSINDEX:
                    throw new Exception();
                // The slot at Base - 1 is read as the running function. If it is not a LuaClosure,
                // or the upvalue number is past the end of its UpVals, the result is null, which
                // callers read as no value.
                default:
                    //v0.2 luaclosure
                    if (this.Values[this.Base - 1].O is LuaClosure)
                    {
                        LuaClosure cl = (LuaClosure)this.Values[this.Base - 1].O;
                        idx = GLOBALSINDEX - idx - 1;
                        if (idx >= cl.UpVals.Length)
                            return null;
                        return cl.UpVals[idx].Value;
                    }
                    return null;
            }
        }
        /// <summary>
        /// Converts an API index to an absolute slot without any bounds check. With Base 4, index 2
        /// gives slot 5; with Top 9, index -1 gives slot 8. Pseudo-indices are not handled here.
        /// </summary>
        internal int A_index(int idx)
        {
            if (idx > 0)
                return Base + idx - 1;
            else
                return Top + idx;
        }
        /// <summary>
        /// Like A_index, but a positive index at or past Top gives null. Every index of zero or
        /// below goes to negindex, so pseudo-indices work here too.
        /// </summary>
        internal LuaValue? A_indexAcceptable(int idx)
        {
            if (idx > 0)
            {
                int index = Base + idx - 1;
                if (index >= Top)
                    return null;
                else
                    return Values[index];
            }
            else
                return negindex(idx);
        }
        /// <summary>
        /// Writes without calling Check, so the caller must already have room above Top.
        /// </summary>
        public void pushobject(LuaValue o)
        {
            Values[Top++] = o;
        }
        public int gettop()
        {
            return Top - Base;
        }
        /// <summary>
        /// A non-negative idx sets the frame size, filling any new slots with nil. A negative idx
        /// drops values from the top: -1 leaves Top unchanged and -3 pops two.
        /// </summary>
        public void settop(int idx)
        {
            if (idx >= 0)
            {
                while (Top < Base + idx)
                    Values[Top++] = NilClass.Instance;
                Top = Base + idx;
            }
            else
                Top += idx + 1;
        }
        /// <summary>
        /// Shifts every value above the slot down by one and pops one. With [a,b,c], remove(1)
        /// leaves [b,c].
        /// </summary>
        public void remove(int idx)
        {
            int p = A_index(idx);
            while (++p < Top)
                Values[p - 1] = Values[p];
            Top--;
        }
        /// <summary>
        /// Rotates the top value down into slot idx and shifts the rest up by one, so [a,b,c] with
        /// insert(1) gives [c,a,b] and Top is unchanged. Values[Top] is used as scratch, so one
        /// spare slot above Top must exist.
        /// </summary>
        public void insert(int idx)
        {
            int p = A_index(idx);
            for (int q = Top; q > p; --q) 
                Values[q] = Values[q - 1];
            Values[p] = Values[Top];
        }
        /// <summary>
        /// The index is resolved before Top drops, so replace(-1) writes the top value onto itself
        /// and then pops it.
        /// </summary>
        public void replace(int idx)
        {
            int p = A_index(idx);
            Values[p] = Values[Top - 1];
            Top--;
        }
        public void pushvalue(int idx)
        {
            Check(1);
            Values[Top] = Values[A_index(idx)];
            Top++;
        }
        /// <summary>
        /// An index outside the frame gives LUA_TNONE instead of throwing.
        /// </summary>
        public LuaTypes type(int idx)
        {
            LuaValue? o = A_indexAcceptable(idx);
            if (o == null)
                return LuaTypes.LUA_TNONE;
            else
                return o.Value.type;
        }

        /// <summary>
        /// Light and full userdata both report "userdata", and a type not listed reads as "no
        /// value".
        /// </summary>
        public string typename(int idx)
        {
            LuaTypes t = type(idx);
            switch (t)
            {
                case LuaTypes.LUA_TNONE:
                    return "no value";
                case LuaTypes.LUA_TNIL:
                    return "nil";
                case LuaTypes.LUA_TBOOLEAN:
                    return "boolean";
                case LuaTypes.LUA_TLIGHTUSERDATA:
                    return "userdata";
                case LuaTypes.LUA_TNUMBER:
                    return "number";
                case LuaTypes.LUA_TSTRING:
                    return "string";
                case LuaTypes.LUA_TTABLE:
                    return "table";
                case LuaTypes.LUA_TFUNCTION:
                    return "function";
                case LuaTypes.LUA_TUSERDATA:
                    return "userdata";
                default:
                    return "no value";
            }
        }
        /// <summary>
        /// A non-reference value holds its number inline, so it counts as a number without a tag
        /// check.
        /// </summary>
        public bool isnumber(int idx)
        {
            LuaValue? o = A_indexAcceptable(idx);
            if (o == null)
                return false;
            if (o.Value.IsReference == false)
                return true;
            else
                return o.Value.O.Tag == LuaTypes.LUA_TNUMBER;
        }
        /// <summary>
        /// if luastring, not number
        /// </summary>
        /// <param name="idx"></param>
        /// <returns></returns>
        public bool isstring(int idx)
        {
            LuaValue? o = A_indexAcceptable(idx);
            return o != null && o.Value.IsReference && (o.Value.O.Tag == LuaTypes.LUA_TSTRING);
        }
        public bool isuserdata(int idx)
        {
            LuaValue? o = A_indexAcceptable(idx);
            return o != null && o.Value.IsReference && (o.Value.O.Tag == LuaTypes.LUA_TUSERDATA || o.Value.O.Tag == LuaTypes.LUA_TLIGHTUSERDATA);
        }
        /// <summary>
        /// Compares with LuaValue.Equals. A missing value on either side gives false.
        /// </summary>
        public bool rawequal(int i0, int i1)
        {
            LuaValue? o1 = A_indexAcceptable(i0);
            LuaValue? o2 = A_indexAcceptable(i1);
            if (o1 != null && o2 != null)
            {
                return o1.Value.Equals(o2.Value);
            }
            else
                return false;
        }
        /// <summary>
        /// Uses the same LuaValue.Equals comparison as rawequal, with the same false result when
        /// either index has no value.
        /// </summary>
        public bool equal(int i0, int i1)
        {
            LuaValue? o1 = A_indexAcceptable(i0);
            LuaValue? o2 = A_indexAcceptable(i1);
            if (o1 != null && o2 != null)
            {
                return o1.Value.Equals(o2.Value);
            }
            else
                return false;
        }
        /// <summary>
        /// LuaValue.LessThan decides the result. A missing value on either side gives false.
        /// </summary>
        public bool lessthan(int i0, int i1)
        {
            LuaValue? o1 = A_indexAcceptable(i0);
            LuaValue? o2 = A_indexAcceptable(i1);
            if (o1 != null && o2 != null)
            {
                return o1.Value.LessThan(o2.Value);
            }
            else
                return false;
        }
        /// <summary>
        /// A missing index gives 0, the same as a value that converts to 0, which is why the check
        /// helpers below also ask isnumber.
        /// </summary>
        public double tonumber(int idx)
        {
            LuaValue? o = A_indexAcceptable(idx);
            if (o != null)
                return o.Value.ToNumber();
            else
                return 0f;
        }
        public bool toboolean(int idx)
        {
            LuaValue? o = A_indexAcceptable(idx);
            if (o != null)
                return o.Value.ToBoolean();
            else
                return false;
        }
        public string tostring(int idx)
        {
            LuaValue? o = A_indexAcceptable(idx);
            if (o != null)
                return o.Value.ToStr();
            else
                return string.Empty;
        }
        /// <summary>
        /// Counts the characters of the tostring result, so a missing index gives 0.
        /// </summary>
        public int strlen(int idx)
        {
            string s = tostring(idx);
            return s.Length;
        }

        public void pushnil()
        {
            Values[Top++] = NilClass.Instance;
        }
        public void pushnumber(double n)
        {
            Values[Top++] = n;
        }
        public void pushstring(string str)
        {
            if (str == null)
                pushnil();
            else
                Values[Top++] = str;
        }
        /// <summary>
        /// Booleans are pushed as the shared TrueClass and FalseClass references.
        /// </summary>
        public void pushboolean(bool b)
        {
            Values[Top++] = b==false?(LuaReference)FalseClass.Instance:TrueClass.Instance;
        }
        
        /// <summary>
        /// The key at the top is replaced by t[key], as rawget does. A non-table gives nil.
        /// </summary>
        public void gettable(int idx)
        {
            LuaValue? o = A_indexAcceptable(idx);
            if (o == null || (o.Value.IsReference == false ||  o.Value.O.Tag != LuaTypes.LUA_TTABLE))
                Values[Top - 1] = NilClass.Instance;
            else
                Values[Top - 1] = ((LuaTable)o.Value.O)[Values[Top - 1]];
        }
        /// <summary>
        /// Like gettable, the key at the top is overwritten in place with the result, so Top does
        /// not change.
        /// </summary>
        public void rawget(int idx)
        {
            LuaValue? o = A_indexAcceptable(idx);
            if (o == null || (o.Value.IsReference == false || o.Value.O.Tag != LuaTypes.LUA_TTABLE))
                Values[Top - 1] = NilClass.Instance;
            else
            {
                LuaTable t = (LuaTable)o.Value.O;
                Values[Top - 1] = t[Values[Top - 1]];//v0.2
            }
        }
        /// <summary>
        /// Unlike rawget, the result is pushed, so Top grows by one. A non-table pushes nil.
        /// </summary>
        public void rawgeti(int idx, int n)
        {
            LuaValue? o = A_indexAcceptable(idx);
            if (o == null || (o.Value.IsReference == false || o.Value.O.Tag != LuaTypes.LUA_TTABLE))
                Values[Top++] = NilClass.Instance;
            else
            {
                LuaTable t = (LuaTable)o.Value.O;
                Values[Top++] = t[n];//v0.2
            }
        }
        public void newtable()
        {
            Values[Top++] = new LuaTable();
        }
        /// <summary>
        /// t[k] = val(-1)
        /// </summary>
        /// <param name="idx"></param>
        public void settable(int idx)
        {
            // idx is resolved before the pop, so a negative index counts the key and value: with
            // [t,k,v], both -3 and 1 name t.
            LuaValue? o = A_indexAcceptable(idx);
            if (o == null || (o.Value.IsReference == false || o.Value.O.Tag != LuaTypes.LUA_TTABLE))
            {
                // The key and value are popped even when the target is not a table.
                Top -= 2;
                return;
            }
            LuaTable t = (LuaTable)o.Value.O;
            t[Values[Top - 2]] = Values[Top - 1];
            Top -= 2;
        }
        /// <summary>
        /// t[k=val(-2)] = val(-1)
        /// </summary>
        /// <param name="idx"></param>
        public void rawset(int idx)
        {
            // Same stack layout and popping as settable, with the key at -2 and the value at -1.
            LuaValue? o = A_indexAcceptable(idx);
            if (o == null || (o.Value.IsReference == false || o.Value.O.Tag != LuaTypes.LUA_TTABLE))
            {
                Top -= 2;
                return;
            }
            LuaTable t = (LuaTable)o.Value.O;
            t[Values[Top - 2]] = Values[Top - 1];//v0.2
            Top -= 2;
        }
        /// <summary>
        /// t[n] = val(-1)
        /// </summary>
        /// <param name="idx"></param>
        /// <param name="n"></param>
        public void rawseti(int idx ,int n)
        {
            // Only the value is popped; the integer key goes through SetNum.
            LuaValue? o = A_indexAcceptable(idx);
            if (o == null || (o.Value.IsReference == false || o.Value.O.Tag != LuaTypes.LUA_TTABLE))
            {
                Top--;
                return;
            }
            LuaTable t = (LuaTable)o.Value.O;
            t.SetNum(n, Values[Top - 1]);//v0.2
            Top--;
        }
        public double checknumber(int idx)
        {
            double d = tonumber(idx);
            // A result of 0 is ambiguous, so isnumber is asked only then. A slot that is not a
            // number and reads as 0, including a missing one, throws.
            if (d == 0 && isnumber(idx) == false)
            {
                throw new Exception();
            }
            return d;
        }
        public int checkint(int idx)
        {
            double d = checknumber(idx);
            // The cast truncates toward zero, so 3.7 gives 3 and -3.7 gives -3.
            return (int)d;
        }
        public double optnumber(int idx, double def)
        {
            double d = tonumber(idx);
            // def is returned when the slot reads as 0 but is not a number, which includes a
            // missing index.
            if (d == 0 && isnumber(idx) == false)
                return def;
            return d;
        }
        public int optint(int idx, int def)
        {
            double d = optnumber(idx, (double)def);
            return (int)d;
        }
         /// <summary>
         /// Reads the top value as an integer and pops it. If the value reads as 0 but is not a
         /// number, the result is -1. aux_getn calls this right after rawget.
         /// </summary>
         internal int aux_checkint()
        {
            int res = (int)tonumber(-1);
            if (res == 0 && isnumber(-1) == false)
                res = -1;
            Top--;
            return res;
        }
        /// <summary>
        /// A non-table gives -1. Otherwise a numeric "n" field wins, then a non-negative SizeN, and
        /// last a walk with GetNextInt whose final position minus one is returned.
        /// </summary>
        public int aux_getn(int idx)
        {
            LuaValue? o = A_indexAcceptable(idx);
            if (o == null || (o.Value.IsReference == false || o.Value.O.Tag != LuaTypes.LUA_TTABLE))
                return -1;
            LuaTable t = (LuaTable)o.Value.O;
            // A relative index is made absolute, because pushing "n" would shift what -1 names.
            // With three values on the stack, -1 becomes 3.
            if (idx < 0 && idx > REGISTRYINDEX)
                idx = gettop() + idx + 1;
            // rawget replaces the pushed key with t["n"], and aux_checkint pops it, leaving the
            // stack as it was.
            pushstring("n");
            rawget(idx);
            int n = aux_checkint();
            if (n >= 0)
                return n;
            n = t.SizeN;
            if (n >= 0)
                return n;
            Node[] currnode = null;
            int curri = -1;
            do
            {
            }
            while (t.GetNextInt(ref currnode, ref curri));
            return curri - 1;
        }
        public void aux_setn(int t, int n)
        {
            LuaValue? o = A_indexAcceptable(t);
            if (o == null || (o.Value.IsReference == false || o.Value.O.Tag != LuaTypes.LUA_TTABLE))
                return;
            LuaTable th = (LuaTable)o.Value.O;
            // Made absolute for the same reason as in aux_getn, since two values are pushed before
            // rawset runs.
            if (t < 0 && t > REGISTRYINDEX)
                t = gettop() + t + 1;
            // An absent or non-numeric "n" field counts as -1, and only a negative result reaches
            // SizeN.
            double d;
            int x = th["n"].TryNumber(out d) ? (int)d : -1;
            if (x >= 0) {  /* is field `n' present? */
                // rawset pops both pushed values, so the stack ends where it started.
                this.pushstring("n");
                this.pushnumber(n);
                this.rawset(t);
            }
            else th.SizeN = n;
        }
        /// <summary>
        /// Maps upvalue i to a pseudo-index. For example, 2 gives -10003, which negindex turns back
        /// into the second upvalue.
        /// </summary>
        public int upvalueindex(int idx)
        {
            return GLOBALSINDEX - idx;
        }
    }
}
