/*
 * Converts between CLR values and Lua values through three tables of delegates keyed by CLR Type,
 * all filled once in the static constructor. One set reads a LuaValue into a boxed CLR object, one
 * builds a LuaValue from a CLR object, and one writes a CLR object straight into a slot of a
 * LuaState's stack. Each Get*Conv lookup falls back to the object converter when a type has no
 * entry. Strings and other objects are wrapped once and kept in a shared cache, so the string and
 * object converters hand back the cached LuaReference for a key seen before.
 */
using System;
using System.Collections;

namespace XNua
{
    /// <summary>
    /// Provides direct convertion to_from CLR type
    /// </summary>
    internal class TypeChecker
    {
        /// <summary>
        /// Cache from a CLR object to its LuaReference, keyed by the object's own equality, so two
        /// equal strings share one LuaString. getAsString, getAsObject, setAsString and setAsObject
        /// all read and fill it while holding its SyncRoot lock.
        /// </summary>
        private static Hashtable objects;
        /// <summary>
        /// Read converters, keyed by the target parameter type. Only the numeric types and object
        /// have entries, so string and bool parameters fall back to getAsObject.
        /// </summary>
        private static Hashtable toCLRConverters;
        /// <summary>
        /// Converters from a boxed CLR value to a LuaValue, keyed by the value's type.
        /// </summary>
        private static Hashtable fromCLRConverters;
        /// <summary>
        /// Converters that write into a stack slot, keyed by type. void maps to setAsNothing, so a
        /// method with no result leaves its slot alone.
        /// </summary>
        private static Hashtable toLuaConverters;

        static TypeChecker()
        {
            // Only the cache is synchronized. The three converter tables are written here and only
            // read afterwards.
            objects = Hashtable.Synchronized(new Hashtable());
            toCLRConverters = new Hashtable();
            fromCLRConverters = new Hashtable();
            toLuaConverters = new Hashtable();

            //cast to clr and place into Object(Automatic-Boxing)
            toCLRConverters[typeof(sbyte)] = new ConvToCLR(getAsSbyte);
            toCLRConverters[typeof(byte)] = new ConvToCLR(getAsByte);
            toCLRConverters[typeof(short)] = new ConvToCLR(getAsShort);
            toCLRConverters[typeof(ushort)] = new ConvToCLR(getAsUshort);
            toCLRConverters[typeof(int)] = new ConvToCLR(getAsInt);
            toCLRConverters[typeof(uint)] = new ConvToCLR(getAsUint);
            toCLRConverters[typeof(long)] = new ConvToCLR(getAsLong);
            toCLRConverters[typeof(ulong)] = new ConvToCLR(getAsUlong);
            toCLRConverters[typeof(double)] = new ConvToCLR(getAsDouble);
            toCLRConverters[typeof(char)] = new ConvToCLR(getAsChar);
            toCLRConverters[typeof(float)] = new ConvToCLR(getAsFloat);
            toCLRConverters[typeof(decimal)] = new ConvToCLR(getAsDecimal);
            // Converts any LuaValue to object
            toCLRConverters[typeof(object)] = new ConvToCLR(getAsObject);

            fromCLRConverters[typeof(sbyte)] = new ConvFromCLR(getAsSbyte);
            fromCLRConverters[typeof(byte)] = new ConvFromCLR(getAsByte);
            fromCLRConverters[typeof(short)] = new ConvFromCLR(getAsShort);
            fromCLRConverters[typeof(ushort)] = new ConvFromCLR(getAsUshort);
            fromCLRConverters[typeof(int)] = new ConvFromCLR(getAsInt);
            fromCLRConverters[typeof(uint)] = new ConvFromCLR(getAsUint);
            fromCLRConverters[typeof(long)] = new ConvFromCLR(getAsLong);
            fromCLRConverters[typeof(ulong)] = new ConvFromCLR(getAsUlong);
            fromCLRConverters[typeof(double)] = new ConvFromCLR(getAsDouble);
            fromCLRConverters[typeof(char)] = new ConvFromCLR(getAsChar);
            fromCLRConverters[typeof(float)] = new ConvFromCLR(getAsFloat);
            fromCLRConverters[typeof(decimal)] = new ConvFromCLR(getAsDecimal);
            fromCLRConverters[typeof(string)] = new ConvFromCLR(getAsString);
            fromCLRConverters[typeof(bool)] = new ConvFromCLR(getAsBoolean);
            fromCLRConverters[typeof(LuaValue)] = new ConvFromCLR(getAsValue);
            fromCLRConverters[typeof(LuaReference)] = new ConvFromCLR(getAsReference);
            fromCLRConverters[typeof(object)] = new ConvFromCLR(getAsObject);

            // Boxing the above types
            toLuaConverters[typeof(sbyte)] = new ConvToLua(setAsNumberFromSbyte);
            toLuaConverters[typeof(byte)] = new ConvToLua(setAsNumberFromByte);
            toLuaConverters[typeof(short)] = new ConvToLua(setAsNumberFromShort);
            toLuaConverters[typeof(ushort)] = new ConvToLua(setAsNumberFromUshort);
            toLuaConverters[typeof(int)] = new ConvToLua(setAsNumberFromInt);
            toLuaConverters[typeof(uint)] = new ConvToLua(setAsNumberFromUint);
            toLuaConverters[typeof(long)] = new ConvToLua(setAsNumberFromLong);
            toLuaConverters[typeof(ulong)] = new ConvToLua(setAsNumberFromUlong);
            toLuaConverters[typeof(double)] = new ConvToLua(setAsNumberFromDouble);
            toLuaConverters[typeof(char)] = new ConvToLua(setAsNumberFromChar);
            toLuaConverters[typeof(float)] = new ConvToLua(setAsNumberFromFloat);
            toLuaConverters[typeof(decimal)] = new ConvToLua(setAsNumberFromDecimal);
            toLuaConverters[typeof(string)] = new ConvToLua(setAsString);
            toLuaConverters[typeof(bool)] = new ConvToLua(setAsBoolean);
            toLuaConverters[typeof(LuaValue)] = new ConvToLua(setAsValue);
            toLuaConverters[typeof(LuaReference)] = new ConvToLua(setAsReference);
            toLuaConverters[typeof(void)] = new ConvToLua(setAsNothing);
            toLuaConverters[typeof(object)] = new ConvToLua(setAsObject);
        }

        public static ConvToCLR GetToCLRConv(Type paramType)
        {
            // A by-reference parameter type such as ref int is replaced by its element type, so it
            // uses the int converter.
            if (paramType.IsByRef)
            {
                paramType = paramType.GetElementType();
            }
            object ret = toCLRConverters[paramType];
            if (ret == null)
                return (ConvToCLR)toCLRConverters[typeof(object)];
            else
                return (ConvToCLR)ret;
        }

        public static ConvToLua GetToLuaConv(Type paramType)
        {
            // Unlike GetToCLRConv, this lookup does not strip by-reference types, so a ByRef type
            // falls back to setAsObject.
            object ret = toLuaConverters[paramType];
            if (ret == null)
            return (ConvToLua)toLuaConverters[typeof(object)];
            else
                return (ConvToLua)ret;
        }

        public static ConvFromCLR GetFromCLRConv(Type paramType)
        {
            // A type without an entry, such as an enum or a class, goes through getAsObject and is
            // wrapped.
            object ret = fromCLRConverters[paramType];
            if (ret == null)
            return (ConvFromCLR)fromCLRConverters[typeof(object)];
            else
                return (ConvFromCLR)ret;
        }
        
        //To Value
        private static object getAsSbyte(ref LuaValue val)
        {
            // A null O marks a number held inline in N. Any reference gives null instead of a
            // converted value.
            if (val.O == null)
                return (sbyte)val.N;
            else
                return null;
        }
        private static object getAsByte(ref LuaValue val)
        {
            if (val.O == null)
                return (byte)val.N;
            else
                return null;
        }
        private static object getAsShort(ref LuaValue val)
        {
            if (val.O == null)
                return (short)val.N;
            else
                return null;
        }
        private static object getAsUshort(ref LuaValue val)
        {
            if (val.O == null)
                return (ushort)val.N;
            else
                return null;
        }
        private static object getAsInt(ref LuaValue val)
        {
            // The cast drops the fraction, so 2.9 gives 2.
            if (val.O == null)
                return (int)val.N;
            else
                return null;
        }
        private static object getAsUint(ref LuaValue val)
        {
            if (val.O == null)
                return (uint)val.N;
            else
                return null;
        }
        private static object getAsLong(ref LuaValue val)
        {
            if (val.O == null)
                return (long)val.N;
            else
                return null;
        }
        private static object getAsUlong(ref LuaValue val)
        {
            if (val.O == null)
                return (ulong)val.N;
            else
                return null;
        }
        private static object getAsDouble(ref LuaValue val)
        {
            if (val.O == null)
                return val.N;
            else
                return null;
        }
        private static object getAsChar(ref LuaValue val)
        {
            // The number is taken as a UTF-16 code unit, so 65 gives 'A'.
            if (val.O == null)
                return (char)val.N;
            else
                return null;
        }
        private static object getAsFloat(ref LuaValue val)
        {
            // Narrowed to single precision.
            if (val.O == null)
                return (float)val.N;
            else
                return null;
        }
        private static object getAsDecimal(ref LuaValue val)
        {
            if (val.O == null)
                return (decimal)val.N;
            else
                return null;
        }
        private static object getAsObject(ref LuaValue val)
        {
            // A number comes back as a boxed double, and a reference gives its CLRObject.
            if (val.O == null)
                return val.N;
            else
                return val.O.CLRObject;
        }

        //From Value
        private static LuaValue getAsSbyte(object val)
        {
            // Each of these unboxing casts needs the exact boxed type: a boxed int passed here
            // throws InvalidCastException, so the converter has to be chosen by the value's own
            // type.
            return new LuaValue((sbyte)val);
        }
        private static LuaValue getAsByte(object val)
        {
            return new LuaValue((byte)val);
        }
        private static LuaValue getAsShort(object val)
        {
            return new LuaValue((short)val);
        }
        private static LuaValue getAsUshort(object val)
        {
            return new LuaValue((ushort)val);
        }
        private static LuaValue getAsInt(object val)
        {
            return new LuaValue((int)val);
        }
        private static LuaValue getAsUint(object val)
        {
            return new LuaValue((uint)val);
        }
        private static LuaValue getAsLong(object val)
        {
            return new LuaValue((long)val);
        }
        private static LuaValue getAsUlong(object val)
        {
            return new LuaValue((ulong)val);
        }
        private static LuaValue getAsDouble(object val)
        {
            return new LuaValue((double)val);
        }
        private static LuaValue getAsChar(object val)
        {
            return new LuaValue((char)val);
        }
        private static LuaValue getAsFloat(object val)
        {
            return new LuaValue((float)val);
        }
        private static LuaValue getAsDecimal(object val)
        {
            // The decimal is narrowed to double, so digits beyond double precision are lost.
            return new LuaValue((double)(decimal)val);
        }
        private static LuaValue getAsValue(object val)
        {
            return (LuaValue)val;
        }
        private static LuaValue getAsReference(object val)
        {
            LuaReference l = (LuaReference)val;
            // A null reference becomes the shared nil.
            if (l == null)
                l = NilClass.Instance;
            return new LuaValue(l);
        }
        private static LuaValue getAsString(object val)
        {
            string r = (string)val;
            if (r != null)
            {
                // The lookup and the insert are two separate steps, so they share one lock: two
                // threads converting the same key get the same wrapper.
                lock (objects.SyncRoot)
                {
                    // The cache is shared with the object converters, so if a string was first
                    // wrapped by getAsObject, that LuaObjectWrapper is returned here instead of a
                    // LuaString.
                    LuaReference l = (LuaReference)objects[val];
                    if (l == null)
                    {
                        l = new LuaString(r);
                        objects[val] = l;
                    }
                    return new LuaValue(l);
                }
            }
            else
                return new LuaValue(NilClass.Instance);
        }
        private static LuaValue getAsBoolean(object val)
        {
            // Unboxing needs a bool, and the result is one of the two shared boolean references.
            bool r = (bool)val;
            if (r == true)
                return new LuaValue(TrueClass.Instance);
            else
                return new LuaValue(FalseClass.Instance);
        }
        private static LuaValue getAsObject(object val)
        {
            if (val != null)
            {
                // Under the same lock as getAsString, each distinct object is wrapped once, so
                // passing the same object again gives the same wrapper.
                lock (objects.SyncRoot)
                {
                    LuaReference l = (LuaReference)objects[val];
                    if (l == null)
                    {
                        l = new LuaObjectWrapper(val);
                        objects[val] = l;
                    }
                    return new LuaValue(l);
                }
            }
            else
                return new LuaValue(NilClass.Instance);
        }

        //To Lua
        private static void setAsNumberFromByte(LuaState L, int index, object val)
        {
            // Clearing O marks the slot as an inline number, the same test the getAs readers use.
            // index is an absolute position in Values, and nothing here grows the array.
            L.Stack.Values[index].N = (byte)val;
            L.Stack.Values[index].O = null;
        }
        private static void setAsNumberFromSbyte(LuaState L, int index, object val)
        {
            L.Stack.Values[index].N = (sbyte)val;
            L.Stack.Values[index].O = null;
        }
        private static void setAsNumberFromShort(LuaState L, int index, object val)
        {
            L.Stack.Values[index].N = (short)val;
            L.Stack.Values[index].O = null;
        }
        private static void setAsNumberFromUshort(LuaState L, int index, object val)
        {
            L.Stack.Values[index].N = (ushort)val;
            L.Stack.Values[index].O = null;
        }
        private static void setAsNumberFromInt(LuaState L, int index, object val)
        {
            L.Stack.Values[index].N = (int)val;
            L.Stack.Values[index].O = null;
        }
        private static void setAsNumberFromUint(LuaState L, int index, object val)
        {
            L.Stack.Values[index].N = (uint)val;
            L.Stack.Values[index].O = null;
        }
        private static void setAsNumberFromLong(LuaState L, int index, object val)
        {
            L.Stack.Values[index].N = (long)val;
            L.Stack.Values[index].O = null;
        }
        private static void setAsNumberFromUlong(LuaState L, int index, object val)
        {
            // Stored as a double, so values above 2^53 are rounded.
            L.Stack.Values[index].N = (ulong)val;
            L.Stack.Values[index].O = null;
        }
        private static void setAsNumberFromDouble(LuaState L, int index, object val)
        {
            L.Stack.Values[index].N = (double)val;
            L.Stack.Values[index].O = null;
        }
        private static void setAsNumberFromFloat(LuaState L, int index, object val)
        {
            L.Stack.Values[index].N = (float)val;
            L.Stack.Values[index].O = null;
        }
        private static void setAsNumberFromChar(LuaState L, int index, object val)
        {
            L.Stack.Values[index].N = (char)val;
            L.Stack.Values[index].O = null;
        }
        private static void setAsNumberFromDecimal(LuaState L, int index, object val)
        {
            // Narrowed to double, losing digits beyond double precision.
            L.Stack.Values[index].N = (double)((decimal)val);
            L.Stack.Values[index].O = null;
        }
        private static void setAsValue(LuaState L, int index, object val)
        {
            LuaValue l = (LuaValue)val;
            // Replaces the whole slot, both N and O.
            L.Stack.Values[index] = l;
        }
        private static void setAsReference(LuaState L, int index, object val)
        {
            LuaReference l = (LuaReference)val;
            // Only O is set, and N keeps its old contents; a null reference stores the shared nil.
            if (l != null)
                L.Stack.Values[index].O = l;
            else
                L.Stack.Values[index].O = NilClass.Instance;
        }
        private static void setAsString(LuaState L, int index, object val)
        {
            string r = (string)val;
            if (r != null)
            {
                // Uses the same cached wrapping as getAsString, but the reference is stored into
                // the slot's O and N is left as it was.
                lock (objects.SyncRoot)
                {
                    LuaReference l = (LuaReference)objects[val];
                    if (l == null)
                    {
                        l = new LuaString(r);
                        objects[val] = l;
                    }
                    L.Stack.Values[index].O = l;
                }
            }
            else
                L.Stack.Values[index].O = NilClass.Instance;
        }
        private static void setAsBoolean(LuaState L,int index,object val)
        {
            bool r = (bool)val;
            // Only O changes, to one of the shared boolean references.
            if (r == true)
                L.Stack.Values[index].O = TrueClass.Instance;
            else
                L.Stack.Values[index].O = FalseClass.Instance;
        }
        /// <summary>
        /// Used for void results, so the slot keeps whatever it held.
        /// </summary>
        private static void setAsNothing(LuaState L, int index, object val)
        {
           
        }
        private static void setAsObject(LuaState L, int index, object val)
        {
            // Uses the same caching as getAsObject and writes only O. A null value stores nil.
            if (val != null)
            {
                lock (objects.SyncRoot)
                {
                    LuaReference l = (LuaReference)objects[val];
                    if (l == null)
                    {
                        l = new LuaObjectWrapper(val);
                        objects[val] = l;
                    }
                    L.Stack.Values[index].O = l;
                }
            }
            else
                L.Stack.Values[index].O = NilClass.Instance;
        }
    }
}
