using System;
using System.Reflection;

namespace XNua
{
    /// <summary>
    /// Every Lua value that is not a plain number. Calling one that is not a function is an error.
    /// </summary>
    public abstract class LuaReference
    {
        public abstract LuaTypes Tag { get; }

        public virtual object CLRObject
        {
            get { return this; }
        }

        /// <summary>
        /// The function sits one slot below its base, Stack.Base + offset, and its arguments run
        /// from the base to Stack.Top. The results go from the function's slot upward.
        /// </summary>
        public virtual int Call(LuaState L, int nresults, int offset)
        {
            throw new LuaException("attempt to call a " + new LuaValue(this).TypeName + " value");
        }

        public override string ToString()
        {
            return new LuaValue(this).TypeName + ": " + GetHashCode().ToString("x8");
        }
    }

    public class NilClass : LuaReference
    {
        public static readonly NilClass Instance = new NilClass();
        public override LuaTypes Tag { get { return LuaTypes.LUA_TNIL; } }
        public override object CLRObject { get { return null; } }
        public override string ToString() { return "nil"; }
    }

    public class TrueClass : LuaReference
    {
        public static readonly TrueClass Instance = new TrueClass();
        public override LuaTypes Tag { get { return LuaTypes.LUA_TBOOLEAN; } }
        public override object CLRObject { get { return true; } }
        public override string ToString() { return "true"; }
    }

    public class FalseClass : LuaReference
    {
        public static readonly FalseClass Instance = new FalseClass();
        public override LuaTypes Tag { get { return LuaTypes.LUA_TBOOLEAN; } }
        public override object CLRObject { get { return false; } }
        public override string ToString() { return "false"; }
    }

    /// <summary>
    /// Equal by content, so two strings with the same characters are the same table key.
    /// </summary>
    public class LuaString : LuaReference
    {
        public readonly string Value;
        public LuaString(string value) { Value = value; }
        public override LuaTypes Tag { get { return LuaTypes.LUA_TSTRING; } }
        public override object CLRObject { get { return Value; } }
        public override string ToString() { return Value; }
        public override bool Equals(object obj) { LuaString s = obj as LuaString; return s != null && s.Value == Value; }
        public override int GetHashCode() { return Value.GetHashCode(); }
    }

    /// <summary>
    /// A host object; a wrapped delegate is callable from Lua, its arguments and result converted
    /// by TypeChecker.
    /// </summary>
    public class LuaObjectWrapper : LuaReference
    {
        private object obj;
        public LuaObjectWrapper(object obj) { this.obj = obj; }
        public override LuaTypes Tag { get { return LuaTypes.LUA_TUSERDATA; } }
        public override object CLRObject { get { return obj; } }

        public override int Call(LuaState L, int nresults, int offset)
        {
            Delegate d = obj as Delegate;
            if (d == null)
                return base.Call(L, nresults, offset);
            LuaStack s = L.Stack;
            int b = s.Base + offset;
            MethodInfo m = d.GetType().GetMethod("Invoke");
            ParameterInfo[] ps = m.GetParameters();
            object[] args = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                LuaValue v = b + i < s.Top ? s.Values[b + i] : new LuaValue(NilClass.Instance);
                args[i] = TypeChecker.GetToCLRConv(ps[i].ParameterType)(ref v);
            }
            object r;
            try
            {
                r = d.DynamicInvoke(args);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
            TypeChecker.GetToLuaConv(m.ReturnType)(L, b - 1, r);
            return LuaOps.Results(s, b, m.ReturnType == typeof(void) ? 0 : 1, nresults);
        }
    }
}
