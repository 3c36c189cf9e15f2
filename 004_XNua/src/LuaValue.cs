/*
 * Holds one Lua value in a struct: a double in N while O is null, otherwise a LuaReference whose
 * Tag gives the type. Truth, number and text conversions follow Lua's rules, and strings are read
 * as decimal or 0x hex numbers. Equality and hashing let values act as LuaTable dictionary keys,
 * and LessThan orders numbers and strings.
 */
using System;
using System.Globalization;

namespace XNua
{
    /// <summary>
    /// One Lua value: a plain number in N while O is null, else the reference in O.
    /// </summary>
    public struct LuaValue : IEquatable<LuaValue>
    {
        /// <summary>
        /// Indexed by the type tag 0 to 7, so light and full userdata both read as userdata.
        /// </summary>
        static readonly string[] typeNames = { "nil", "boolean", "userdata", "number", "string", "table", "function", "userdata" };

        public double N;
        public LuaReference O;

        public LuaValue(double n)
        {
            N = n;
            O = null;
        }

        public LuaValue(string s)
        {
            N = 0;
            // A null string becomes nil, not a LuaString holding null.
            O = s == null ? (LuaReference)NilClass.Instance : new LuaString(s);
        }

        public LuaValue(LuaReference o)
        {
            N = 0;
            O = o;
        }

        public static implicit operator LuaValue(double n) { return new LuaValue(n); }
        public static implicit operator LuaValue(string s) { return new LuaValue(s); }
        public static implicit operator LuaValue(LuaReference o) { return new LuaValue(o); }

        public bool IsReference { get { return O != null; } }
        /// <summary>
        /// Nil is the NilClass reference; a null O means a number.
        /// </summary>
        public bool IsNil { get { return O is NilClass; } }
        public LuaTypes type { get { return O == null ? LuaTypes.LUA_TNUMBER : O.Tag; } }
        public string TypeName { get { return typeNames[(int)type]; } }

        public bool ToBoolean()
        {
            // Only nil and false are false; every number, 0 included, is true.
            return !(O is NilClass || O is FalseClass);
        }

        /// <summary>
        /// A number, or a string that reads as one; anything else gives 0.
        /// </summary>
        public double ToNumber()
        {
            double d;
            return TryNumber(out d) ? d : 0;
        }

        public bool TryNumber(out double d)
        {
            d = N;
            if (O == null)
                return true;
            LuaString s = O as LuaString;
            if (s == null)
                return false;
            string t = s.Value.Trim();
            // Hex text parses as a long with no fraction: "0x1F" gives 31, while "0x1.8" fails.
            if (t.StartsWith("0x") || t.StartsWith("0X"))
            {
                long l;
                bool ok = long.TryParse(t.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out l);
                d = l;
                return ok;
            }
            return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
        }

        public string ToStr()
        {
            if (O != null)
                return O.ToString();
            // Whole values under 1e15 print as integers, so 3.0 prints as "3". Others use 14
            // significant digits with a lowercase exponent, so 1e20 prints as "1e+20".
            if (N == Math.Floor(N) && Math.Abs(N) < 1e15)
                return ((long)N).ToString(CultureInfo.InvariantCulture);
            return N.ToString("G14", CultureInfo.InvariantCulture).Replace("E", "e");
        }

        public bool Equals(LuaValue other)
        {
            // If either side is a number, both must be numbers with equal N, so 1 never equals the
            // string "1".
            if (O == null || other.O == null)
                return O == other.O && N == other.N;
            return O == other.O || O.Equals(other.O);
        }

        public override bool Equals(object obj)
        {
            return obj is LuaValue && Equals((LuaValue)obj);
        }

        public override int GetHashCode()
        {
            return O == null ? N.GetHashCode() : O.GetHashCode();
        }

        /// <summary>
        /// Numbers compare by value and strings by their characters; any other pair is an error.
        /// </summary>
        public bool LessThan(LuaValue other)
        {
            if (O == null && other.O == null)
                return N < other.N;
            if (O is LuaString && other.O is LuaString)
                return string.CompareOrdinal(ToStr(), other.ToStr()) < 0;
            throw new LuaException(type == other.type ? "attempt to compare two " + TypeName + " values"
                : "attempt to compare " + TypeName + " with " + other.TypeName);
        }
    }

    public class LuaException : Exception
    {
        public LuaException(string message)
            : base(message)
        {
        }
    }
}
