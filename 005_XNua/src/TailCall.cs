/*
 * Emits IL for a Lua tail call in two stages: the constructor, run at the call site, emits a Leave
 * to a new label, and CompileTailCall, run later, marks that label and emits the stack shift and
 * the call. The CLR forbids a tail-prefixed call inside a protected region, so the call must be
 * emitted outside it. CompileTailCall must run once per instance, or the label stays unmarked and
 * the method body cannot be completed.
 */
using System;
using System.Reflection.Emit;

namespace XNua
{
    public class TailCall
    {
        /// <summary>
        /// These three values are kept until CompileTailCall: RA offsets where copying starts, RB
        /// is passed to CompileAdjustTop, and RC-1 becomes the second int argument of Call.
        /// </summary>
        private int RA;
        private int RB;
        private int RC;

        private XNuaCompiler compiler;
        private Label label;

        public TailCall(XNuaCompiler compiler, ILGenerator il, int RA, int RB, int RC)
        {
            this.compiler = compiler;
            label = il.DefineLabel();
            // Leave rather than Br, so control exits the enclosing protected region.
            il.Emit(OpCodes.Leave, label);

            this.RA = RA;
            this.RB = RB;
            this.RC = RC;
        }

        public void CompileTailCall(ILGenerator il)
        {
            il.MarkLabel(label);
            il.DeclareLocal(typeof(LuaReference));
            compiler.CompileAdjustTop(il, RA, RB);
            
            LocalBuilder newTop      = il.DeclareLocal(typeof(int));
            LocalBuilder tempTop     = il.DeclareLocal(typeof(int));
            LocalBuilder currentTop  = il.DeclareLocal(typeof(int));

            // newTop     = luaState.Top - 1
            il.Emit(OpCodes.Ldloc_1);
            il.Emit(OpCodes.Ldc_I4_1);
            il.Emit(OpCodes.Sub);
            il.Emit(OpCodes.Stloc,   newTop);

            // tempTop    = luaState.Top + RA
            il.Emit(OpCodes.Ldloc_1);
            il.Emit(OpCodes.Ldc_I4,  RA);
            il.Emit(OpCodes.Add);
            il.Emit(OpCodes.Stloc,   tempTop);

            // currentTop = stackFrame.Top
            il.Emit(OpCodes.Ldloc_0);
            il.Emit(OpCodes.Ldfld,   typeof(LuaStack).GetField("Top"));
            il.Emit(OpCodes.Stloc,   currentTop);

            // With local 1 = 10, RA = 2 and currentTop = 15, slots 12 to 14 move to 9 to 11 and
            // newTop ends at 12.
            Label loopTail = il.DefineLabel();
            Label loopBody = il.DefineLabel();

            // Loop(for (; tempTop < currentTop; newTop++, tempTop++))
            // {
            il.Emit(OpCodes.Br, loopTail);
            il.MarkLabel(loopBody);
            //     luaStack[newTop] = luaStack[tempTop];
            compiler.CompileLoadStack(il);
            il.Emit(OpCodes.Ldloc, newTop);
            il.Emit(OpCodes.Ldelema, typeof(LuaValue));

            compiler.CompileLoadStack(il);
            il.Emit(OpCodes.Ldloc,   tempTop);
            il.Emit(OpCodes.Ldelema, typeof(LuaValue));
            il.Emit(OpCodes.Ldobj,   typeof(LuaValue));
            il.Emit(OpCodes.Stobj,   typeof(LuaValue));

            //     newTop++;
            il.Emit(OpCodes.Ldloc,   newTop);
            il.Emit(OpCodes.Ldc_I4_1);
            il.Emit(OpCodes.Add);
            il.Emit(OpCodes.Stloc,   newTop);

            //     tempTop++;
            il.Emit(OpCodes.Ldloc,   tempTop);
            il.Emit(OpCodes.Ldc_I4_1);
            il.Emit(OpCodes.Add);
            il.Emit(OpCodes.Stloc,   tempTop);

            // }
            il.MarkLabel(loopTail);
            il.Emit(OpCodes.Ldloc,   tempTop);
            il.Emit(OpCodes.Ldloc,   currentTop);
            // The test runs before the first body pass, so nothing is copied when tempTop already
            // reaches currentTop.
            il.Emit(OpCodes.Blt, loopBody);

            // luaState.Top  = newTop;
            il.Emit(OpCodes.Ldloc_0);
            il.Emit(OpCodes.Ldloc,   newTop);
            il.Emit(OpCodes.Stfld,   typeof(LuaStack).GetField("Top"));

            // luaState.Base = luaStack.Base;
            il.Emit(OpCodes.Ldloc_0);
            il.Emit(OpCodes.Ldloc_2);
            il.Emit(OpCodes.Stfld,   typeof(LuaStack).GetField("Base"));

            // tail call
            compiler.CompileLoadStack(il);
            // Slot local 1 minus 1 holds the first copied value, so its O field becomes the
            // callee.
            il.Emit(OpCodes.Ldloc_1);       // luaState.Top
            il.Emit(OpCodes.Ldc_I4_1);
            il.Emit(OpCodes.Sub);
            il.Emit(OpCodes.Ldelema, typeof(LuaValue));

            il.Emit(OpCodes.Ldfld,    typeof(LuaValue).GetField("O"));
            il.Emit(OpCodes.Ldarg_1);       // LuaState luaState
            il.Emit(OpCodes.Ldc_I4, RC-1);
            il.Emit(OpCodes.Ldloc_1);
            il.Emit(OpCodes.Ldloc_2);
            il.Emit(OpCodes.Sub);
            // The tail prefix must be followed directly by the call and then Ret, so nothing may
            // be emitted between these instructions.
            il.Emit(OpCodes.Tailcall);
            il.Emit(OpCodes.Callvirt, typeof(LuaReference).GetMethod("Call", new Type[]{typeof(LuaState), typeof(int), typeof(int)}));

            il.Emit(OpCodes.Ret);
        }
    }

}
