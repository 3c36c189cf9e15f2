/*
 * Carries out the instructions of compiled Lua functions against the state's one LuaStack, where a
 * frame's registers are Stack.Values from base b upward. Enter lays out a frame on entry. CALL
 * hands control to the callee's LuaReference.Call, and Return and Results leave the results
 * starting at the function's own slot, with Top just past them. Upvalues still on the stack are
 * listed in LuaState.OpenUpVals. Bind shares them between closures, and Close copies them out
 * before their slots are reused. TFORPREP and NextFunction let a generic for walk a table
 * directly.
 */
using System;
using System.Text;

namespace XNua
{
    /// <summary>
    /// What the compiled code calls for each instruction, named after its opcode. Every one takes
    /// the running closure, the state, its constants, its base and the instruction's A, B (or Bx)
    /// and C; the ones that return true tell the compiled code to jump.
    /// </summary>
    public static class LuaOps
    {
        static readonly LuaValue Nil = new LuaValue(NilClass.Instance);
        /// <summary>
        /// One shared iterator that TFORPREP stores in place of any table.
        /// </summary>
        static readonly LuaReference Next = new NextFunction();

        /// <summary>
        /// Decodes an RK operand: x = 252 reads K[2], while x = 5 reads register b + 5.
        /// </summary>
        static LuaValue RK(LuaStack s, LuaValue[] K, int b, int x)
        {
            return x >= OpSizes.MAXSTACK ? K[x - OpSizes.MAXSTACK] : s.Values[b + x];
        }

        /// <summary>
        /// Arguments past the parameters go away, or into the table `arg' of a vararg function;
        /// missing ones and the other registers are nil.
        /// </summary>
        public static void Enter(LuaState L, int b, int nparams, bool vararg, int maxstack)
        {
            LuaStack s = L.Stack;
            // On entry the arguments sit from b up to Top.
            int nargs = s.Top - b;
            s.Check(maxstack + 8);
            // i counts the parameters filled by arguments: with 3 parameters and 1 argument, i
            // starts at 1 and registers b + 1 and b + 2 later become nil.
            int i = Math.Min(nargs, nparams);
            if (vararg)
            {
                LuaTable arg = new LuaTable();
                // Extra arguments go to arg[1], arg[2] and so on: with 1 parameter and 3
                // arguments, arg holds the second and third, and arg.n is 2.
                for (int j = nparams; j < nargs; j++)
                    arg[j - nparams + 1] = s.Values[b + j];
                arg["n"] = Math.Max(0, nargs - nparams);
                for (; i < nparams; i++)
                    s.Values[b + i] = Nil;
                // arg takes the register right after the parameters, overwriting the first extra
                // argument, which has already been copied into arg.
                s.Values[b + i++] = arg;
            }
            for (; i < maxstack; i++)
                s.Values[b + i] = Nil;
            // Top marks the end of the whole frame, so a nested call starts above every register.
            s.Top = b + maxstack;
        }

        /// <summary>
        /// Moves n results from slot b to the function's slot b - 1, held to nresults when that is
        /// not -1, and sets Top past them.
        /// </summary>
        public static int Results(LuaStack s, int b, int n, int nresults)
        {
            if (nresults >= 0)
            {
                s.Check(b + nresults - s.Top);
                // The results already sit from b - 1 when this runs, so this only pads: with n = 1
                // and nresults = 3, slots b and b + 1 become nil. When n exceeds nresults, the
                // extras stay in place but fall beyond Top.
                for (int i = n; i < nresults; i++)
                    s.Values[b - 1 + i] = Nil;
                n = nresults;
            }
            s.Top = b - 1 + n;
            return n;
        }

        public static int Return(LuaState L, int b, int A, int B, int nresults, int callerBase)
        {
            LuaStack s = L.Stack;
            // B of 0 returns everything from R(A) up to Top, as an open CALL before it leaves
            // them.
            int n = B != 0 ? B - 1 : s.Top - (b + A);
            // Upvalues on this frame's slots are closed first, because the copy below can
            // overwrite those slots.
            Close(L, b);
            // The results move down from R(A) to b - 1, the function's own slot, where the caller
            // reads them.
            Array.Copy(s.Values, b + A, s.Values, b - 1, n);
            s.Base = callerBase;
            return Results(s, b, n, nresults);
        }

        public static void Close(LuaState L, int level)
        {
            // Walks backward so that RemoveAt does not shift entries not yet visited; every
            // upvalue at or above level is closed.
            for (int i = L.OpenUpVals.Count - 1; i >= 0; i--)
            {
                UpVal u = L.OpenUpVals[i];
                if (u.index >= level)
                {
                    u.Close();
                    L.OpenUpVals.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Gives the child's upvalue i: the parent's register idx (shared with every closure that
        /// captures it while it is open) or the parent's own upvalue idx.
        /// </summary>
        public static void Bind(LuaClosure child, LuaClosure parent, LuaState L, int b, int i, bool move, int idx)
        {
            if (!move)
            {
                // Without move, the child holds the very UpVal object of its parent, so writes
                // through either are shared.
                child.UpVals[i] = parent.UpVals[idx];
                return;
            }
            // Reuses an open UpVal on the same slot, so two closures capturing one local see each
            // other's writes.
            foreach (UpVal u in L.OpenUpVals)
            {
                if (u.index == b + idx && u.stack == L.Stack)
                {
                    child.UpVals[i] = u;
                    return;
                }
            }
            UpVal n = new UpVal();
            n.stack = L.Stack;
            n.index = b + idx;
            L.OpenUpVals.Add(n);
            child.UpVals[i] = n;
        }

        public static void SetClosure(LuaClosure child, LuaState L, int b, int A)
        {
            L.Stack.Values[b + A] = child;
        }

        public static void MOVE(LuaClosure cl, LuaState L, LuaValue[] K, int b, int A, int B, int C)
        {
            L.Stack.Values[b + A] = L.Stack.Values[b + B];
        }

        public static void LOADK(LuaClosure cl, LuaState L, LuaValue[] K, int b, int A, int B, int C)
        {
            L.Stack.Values[b + A] = K[B];
        }

        public static bool LOADBOOL(LuaClosure cl, LuaState L, LuaValue[] K, int b, int A, int B, int C)
        {
            L.Stack.Values[b + A] = B != 0 ? (LuaReference)TrueClass.Instance : FalseClass.Instance;
            return C != 0;
        }

        public static void LOADNIL(LuaClosure cl, LuaState L, LuaValue[] K, int b, int A, int B, int C)
        {
            // Clears R(A) through R(B) inclusive: A = 2 and B = 4 set three registers.
            for (int i = A; i <= B; i++)
                L.Stack.Values[b + i] = Nil;
        }

        public static void GETUPVAL(LuaClosure cl, LuaState L, LuaValue[] K, int b, int A, int B, int C)
        {
            L.Stack.Values[b + A] = cl.UpVals[B].Value;
        }

        public static void SETUPVAL(LuaClosure cl, LuaState L, LuaValue[] K, int b, int A, int B, int C)
        {
            cl.UpVals[B].Value = L.Stack.Values[b + A];
        }

        public static void GETGLOBAL(LuaClosure cl, LuaState L, LuaValue[] K, int b, int A, int B, int C)
        {
            L.Stack.Values[b + A] = L.Globals[K[B]];
        }

        public static void SETGLOBAL(LuaClosure cl, LuaState L, LuaValue[] K, int b, int A, int B, int C)
        {
            L.Globals[K[B]] = L.Stack.Values[b + A];
        }

        static LuaTable Table(LuaValue t)
        {
            // Only a LuaTable can be indexed; any other value raises a Lua error naming its type.
            LuaTable h = t.O as LuaTable;
            if (h == null)
                throw new LuaException("attempt to index a " + t.TypeName + " value");
            return h;
        }

        public static void GETTABLE(LuaClosure cl, LuaState L, LuaValue[] K, int b, int A, int B, int C)
        {
            LuaStack s = L.Stack;
            s.Values[b + A] = Table(s.Values[b + B])[RK(s, K, b, C)];
        }

        public static void SETTABLE(LuaClosure cl, LuaState L, LuaValue[] K, int b, int A, int B, int C)
        {
            LuaStack s = L.Stack;
            // A nil key throws from the table indexer, and setting nil on a key that is absent
            // adds nothing.
            Table(s.Values[b + A])[RK(s, K, b, B)] = RK(s, K, b, C);
        }

        public static void NEWTABLE(LuaClosure cl, LuaState L, LuaValue[] K, int b, int A, int B, int C)
        {
            L.Stack.Values[b + A] = new LuaTable();
        }

        public static void SELF(LuaClosure cl, LuaState L, LuaValue[] K, int b, int A, int B, int C)
        {
            LuaStack s = L.Stack;
            LuaValue o = s.Values[b + B];
            // The object is read before either write and goes into R(A+1) as the method's first
            // argument. This keeps the lookup correct even when B equals A or A + 1.
            s.Values[b + A + 1] = o;
            s.Values[b + A] = Table(o)[RK(s, K, b, C)];
        }

        static double Num(LuaValue v)
        {
            // A string that reads as a number takes part in arithmetic: "10" + 1 gives 11.
            double d;
            if (!v.TryNumber(out d))
                throw new LuaException("attempt to perform arithmetic on a " + v.TypeName + " value");
            return d;
        }

        public static void ADD(LuaClosure cl, LuaState L, LuaValue[] K, int b, int A, int B, int C)
        {
            L.Stack.Values[b + A] = Num(RK(L.Stack, K, b, B)) + Num(RK(L.Stack, K, b, C));
        }

        public static void SUB(LuaClosure cl, LuaState L, LuaValue[] K, int b, int A, int B, int C)
        {
            L.Stack.Values[b + A] = Num(RK(L.Stack, K, b, B)) - Num(RK(L.Stack, K, b, C));
        }

        public static void MUL(LuaClosure cl, LuaState L, LuaValue[] K, int b, int A, int B, int C)
        {
            L.Stack.Values[b + A] = Num(RK(L.Stack, K, b, B)) * Num(RK(L.Stack, K, b, C));
        }

        public static void DIV(LuaClosure cl, LuaState L, LuaValue[] K, int b, int A, int B, int C)
        {
            // Division by zero follows double rules, giving infinity or NaN rather than an error.
            L.Stack.Values[b + A] = Num(RK(L.Stack, K, b, B)) / Num(RK(L.Stack, K, b, C));
        }

        public static void POW(LuaClosure cl, LuaState L, LuaValue[] K, int b, int A, int B, int C)
        {
            L.Stack.Values[b + A] = Math.Pow(Num(RK(L.Stack, K, b, B)), Num(RK(L.Stack, K, b, C)));
        }

        public static void UNM(LuaClosure cl, LuaState L, LuaValue[] K, int b, int A, int B, int C)
        {
            L.Stack.Values[b + A] = -Num(L.Stack.Values[b + B]);
        }

        public static void NOT(LuaClosure cl, LuaState L, LuaValue[] K, int b, int A, int B, int C)
        {
            L.Stack.Values[b + A] = L.Stack.Values[b + B].ToBoolean() ? (LuaReference)FalseClass.Instance : TrueClass.Instance;
        }

        public static void CONCAT(LuaClosure cl, LuaState L, LuaValue[] K, int b, int A, int B, int C)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = B; i <= C; i++)
            {
                LuaValue v = L.Stack.Values[b + i];
                // A number passes through ToStr, so "1" .. 2.5 yields "12.5"; nil, booleans,
                // tables and functions throw.
                if (v.O != null && !(v.O is LuaString))
                    throw new LuaException("attempt to concatenate a " + v.TypeName + " value");
                sb.Append(v.ToStr());
            }
            L.Stack.Values[b + A] = sb.ToString();
        }

        public static bool EQ(LuaClosure cl, LuaState L, LuaValue[] K, int b, int A, int B, int C)
        {
            // Returns true when the comparison differs from A: with A = 1 and equal operands it
            // returns false.
            return RK(L.Stack, K, b, B).Equals(RK(L.Stack, K, b, C)) != (A != 0);
        }

        public static bool LT(LuaClosure cl, LuaState L, LuaValue[] K, int b, int A, int B, int C)
        {
            return RK(L.Stack, K, b, B).LessThan(RK(L.Stack, K, b, C)) != (A != 0);
        }

        public static bool LE(LuaClosure cl, LuaState L, LuaValue[] K, int b, int A, int B, int C)
        {
            LuaValue x = RK(L.Stack, K, b, B), y = RK(L.Stack, K, b, C);
            // Two numbers compare directly; otherwise a <= b is taken as not (b < a), so strings
            // and the error messages go through LessThan.
            bool le = x.O == null && y.O == null ? x.N <= y.N : !y.LessThan(x);
            return le != (A != 0);
        }

        /// <summary>
        /// True (skip the JMP) unless R(B)'s truth is C, when R(A) takes R(B).
        /// </summary>
        public static bool TEST(LuaClosure cl, LuaState L, LuaValue[] K, int b, int A, int B, int C)
        {
            LuaValue v = L.Stack.Values[b + B];
            if (v.ToBoolean() != (C != 0))
                return true;
            L.Stack.Values[b + A] = v;
            return false;
        }

        /// <summary>
        /// Calls R(A) with B - 1 arguments (up to Top when B is 0) for C - 1 results (all when C
        /// is 0, leaving Top past them).
        /// </summary>
        public static void CALL(LuaClosure cl, LuaState L, LuaValue[] K, int b, int A, int B, int C)
        {
            LuaStack s = L.Stack;
            if (B != 0)
                s.Top = b + A + B;
            LuaValue f = s.Values[b + A];
            // A number has no Call to dispatch to; every reference does, and a value that is not a
            // function throws from LuaReference.Call.
            if (f.O == null)
                throw new LuaException("attempt to call a number value");
            // The callee reads its base as Stack.Base + A + 1, the slot after R(A).
            int n = f.O.Call(L, C - 1, A + 1);
            // Only a fixed count is padded here. With C = 0, Top stays where the callee left it,
            // past all its results, for a later open CALL, RETURN or SETLISTO.
            if (C != 0)
                Results(s, b + A + 1, n, C - 1);
        }

        public static bool FORLOOP(LuaClosure cl, LuaState L, LuaValue[] K, int b, int A, int B, int C)
        {
            LuaValue[] v = L.Stack.Values;
            // R(A) is the index, R(A+1) the limit and R(A+2) the step, and the step is added
            // before the test. With index 1, limit 3 and step 1, the index becomes 2 and the
            // result is true; at 4 it is false. A step of 0 uses the downward test.
            double step = Num(v[b + A + 2]), idx = Num(v[b + A]) + step, limit = Num(v[b + A + 1]);
            v[b + A] = idx;
            return step > 0 ? idx <= limit : idx >= limit;
        }

        /// <summary>
        /// R(A+2)..R(A+2+C) := R(A)(R(A+1), R(A+2)); true (skip the JMP back) when R(A+2) is nil.
        /// </summary>
        public static bool TFORLOOP(LuaClosure cl, LuaState L, LuaValue[] K, int b, int A, int B, int C)
        {
            LuaStack s = L.Stack;
            int cb = b + A + 3;
            // Copies iterator, state and control to R(A+3) through R(A+5), so the call can
            // overwrite its own slots with results while the loop keeps its originals.
            s.Values[cb] = s.Values[b + A];
            s.Values[cb + 1] = s.Values[b + A + 1];
            s.Values[cb + 2] = s.Values[b + A + 2];
            s.Top = cb + 3;
            // C + 2 asks for C + 1 results, which land from R(A+3); B of 0 takes the arguments up
            // to the Top just set.
            CALL(cl, L, K, b, A + 3, 0, C + 2);
            // The first result becomes the new control variable in R(A+2).
            Array.Copy(s.Values, cb, s.Values, b + A + 2, C + 1);
            return s.Values[b + A + 2].IsNil;
        }

        public static void TFORPREP(LuaClosure cl, LuaState L, LuaValue[] K, int b, int A, int B, int C)
        {
            LuaValue[] v = L.Stack.Values;
            // A table given as the iterator becomes the state, with next as the iterator, so `for
            // k, v in t` acts like `for k, v in next, t`. Any other value is left as it is.
            if (v[b + A].O is LuaTable)
            {
                v[b + A + 1] = v[b + A];
                v[b + A] = Next;
            }
        }

        public static void SETLIST(LuaClosure cl, LuaState L, LuaValue[] K, int b, int A, int B, int C)
        {
            // Stores B % FIELDS_PER_FLUSH + 1 items: with Bx = 33, R(A+1) and R(A+2) go to t[33]
            // and t[34].
            SetList(L, b, A, B, B % OpSizes.FIELDS_PER_FLUSH + 1);
        }

        public static void SETLISTO(LuaClosure cl, LuaState L, LuaValue[] K, int b, int A, int B, int C)
        {
            // Counts the items from R(A+1) up to Top, which an open call has left as the last list
            // item.
            SetList(L, b, A, B, L.Stack.Top - (b + A) - 1);
        }

        static void SetList(LuaState L, int b, int A, int Bx, int n)
        {
            LuaTable t = Table(L.Stack.Values[b + A]);
            int first = Bx - Bx % OpSizes.FIELDS_PER_FLUSH;
            for (int i = 1; i <= n; i++)
                t[first + i] = L.Stack.Values[b + A + i];
        }

        public static void CLOSE(LuaClosure cl, LuaState L, LuaValue[] K, int b, int A, int B, int C)
        {
            // Closes the upvalues of R(A) and every register above it, so closures keep their
            // values once those registers are reused.
            Close(L, b + A);
        }

        /// <summary>
        /// The `next' that TFORPREP puts before a table: next(t, k) gives the entry after k.
        /// </summary>
        class NextFunction : LuaReference
        {
            public override LuaTypes Tag { get { return LuaTypes.LUA_TFUNCTION; } }

            public override int Call(LuaState L, int nresults, int offset)
            {
                LuaStack s = L.Stack;
                int b = s.Base + offset;
                // A missing second argument counts as nil, which gives the first entry.
                LuaValue key = b + 1 < s.Top ? s.Values[b + 1] : Nil, value;
                s.Check(3);
                if (!Table(s.Values[b]).Next(ref key, out value))
                {
                    // At the end only nil is returned, in the function's slot.
                    s.Values[b - 1] = Nil;
                    return Results(s, b, 1, nresults);
                }
                // The key and value go to b - 1 and b, the slots of the function and of the table
                // argument, which is where Results expects them.
                s.Values[b - 1] = key;
                s.Values[b] = value;
                return Results(s, b, 2, nresults);
            }
        }
    }
}
