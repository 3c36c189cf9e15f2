/*
 * Loads a Lua chunk with Loader, then walks its prototype tree depth first, defining one type per
 * function in a persisted module. Each type gets static constants filled by a type initializer, a
 * constructor passing the upvalue count to LuaClosure, and a Call method whose IL follows the
 * bytecode one instruction at a time. Children are defined before their parent's Call, so CLOSURE
 * can name their constructors. ProduceAssembly must set module before CompileFunction runs; types
 * are completed only once the whole tree is built, then the assembly is saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;

namespace XNua
{
    /// <summary>
    /// Turns a Lua 5.0 chunk into an assembly: one class deriving LuaClosure for each function,
    /// the main chunk's named LuaChunk and each nested one after its parent and its place in it
    /// (LuaChunk_0, LuaChunk_0_1...). Each instruction becomes IL that calls its LuaOps helper;
    /// jumps are IL branches.
    /// </summary>
    public class XNuaCompiler
    {
        public const string MainClass = "LuaChunk";

        /// <summary>
        /// The parameter list every default-case LuaOps helper must have, matching what CompileBody
        /// pushes: closure, state, constants, frame base, A, B, C.
        /// </summary>
        static readonly Type[] opArgs = { typeof(LuaClosure), typeof(LuaState), typeof(LuaValue[]), typeof(int), typeof(int), typeof(int), typeof(int) };
        static readonly FieldInfo stackField = typeof(LuaState).GetField("Stack");
        static readonly FieldInfo baseField = typeof(LuaStack).GetField("Base");

        private ModuleBuilder module;
        /// <summary>
        /// Every defined type in definition order, parent before its children, so all can be
        /// completed together after compilation.
        /// </summary>
        private List<TypeBuilder> types = new List<TypeBuilder>();

        public static void ProduceAssembly(Stream input, string dir, string name, string ext)
        {
            // name is the chunk name for Loader and also the assembly, module and file name.
            Prototype main = new Loader(name, input).LoadChunk();
            PersistedAssemblyBuilder ab = new PersistedAssemblyBuilder(new AssemblyName(name), typeof(object).Assembly);
            XNuaCompiler compiler = new XNuaCompiler();
            compiler.module = ab.DefineDynamicModule(name);
            compiler.CompileFunction(main, MainClass);
            foreach (TypeBuilder t in compiler.types)
                t.CreateType();
            // A null or empty dir creates nothing and saves to the relative path name + ext; dir
            // "out", name "game" and ext ".dll" save out/game.dll.
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            ab.Save(Path.Combine(dir ?? "", name + ext));
        }

        /// <summary>
        /// Needs local 0 to hold the LuaStack, as CompileBody sets it.
        /// </summary>
        public void CompileLoadStack(ILGenerator il)
        {
            il.Emit(OpCodes.Ldloc_0);
            il.Emit(OpCodes.Ldfld, typeof(LuaStack).GetField("Values"));
        }

        /// <summary>
        /// Top := base + A + B, past B - 1 values after R(A); B = 0 leaves Top as an open
        /// call set it.
        /// </summary>
        public void CompileAdjustTop(ILGenerator il, int A, int B)
        {
            if (B == 0)
                return;
            // Pushes the stack (local 0) and base (local 1) and stores base + A + B in Top; with A
            // 2 and B 3 the values are R(3) and R(4), and Top is base + 5.
            il.Emit(OpCodes.Ldloc_0);
            il.Emit(OpCodes.Ldloc_1);
            il.Emit(OpCodes.Ldc_I4, A + B);
            il.Emit(OpCodes.Add);
            il.Emit(OpCodes.Stfld, typeof(LuaStack).GetField("Top"));
        }

        /// <summary>
        /// Returns the new type's constructor so the parent's CLOSURE can instantiate it; child i
        /// of a type named X is named X_i, and its index matches the CLOSURE instruction's Bx.
        /// </summary>
        private ConstructorBuilder CompileFunction(Prototype p, string name)
        {
            TypeBuilder tb = module.DefineType(name, TypeAttributes.Public | TypeAttributes.Sealed, typeof(LuaClosure));
            types.Add(tb);
            FieldBuilder K = tb.DefineField("K", typeof(LuaValue[]), FieldAttributes.Static | FieldAttributes.Private);
            CompileConstants(tb, K, p.Constants);

            ConstructorBuilder ctor = tb.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, Type.EmptyTypes);
            ILGenerator il = ctor.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldc_I4, (int)p.NUpvalues);
            il.Emit(OpCodes.Call, typeof(LuaClosure).GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof(int) }, null));
            il.Emit(OpCodes.Ret);

            ConstructorBuilder[] children = new ConstructorBuilder[p.Functions.Length];
            for (int i = 0; i < children.Length; i++)
                children[i] = CompileFunction(p.Functions[i], name + "_" + i);

            // Virtual without NewSlot, so it overrides LuaClosure's Call of the same signature;
            // argument 1 is the state, argument 3 an offset from the caller's Base, and argument 2
            // is handed on to Return.
            MethodBuilder call = tb.DefineMethod("Call", MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig,
                typeof(int), new Type[] { typeof(LuaState), typeof(int), typeof(int) });
            CompileBody(call.GetILGenerator(), p, K, children);
            return ctor;
        }

        private void CompileConstants(TypeBuilder tb, FieldBuilder K, LuaValue[] constants)
        {
            // The type initializer allocates K with one entry per constant and fills each in
            // place: element address, new LuaValue, stobj.
            ILGenerator il = tb.DefineTypeInitializer().GetILGenerator();
            il.Emit(OpCodes.Ldc_I4, constants.Length);
            il.Emit(OpCodes.Newarr, typeof(LuaValue));
            il.Emit(OpCodes.Stsfld, K);
            for (int i = 0; i < constants.Length; i++)
            {
                il.Emit(OpCodes.Ldsfld, K);
                il.Emit(OpCodes.Ldc_I4, i);
                il.Emit(OpCodes.Ldelema, typeof(LuaValue));
                LuaValue k = constants[i];
                // A constant with no object is a number; 3.5 emits ldc.r8 3.5 and new
                // LuaValue(double).
                if (k.O == null)
                {
                    il.Emit(OpCodes.Ldc_R8, k.N);
                    il.Emit(OpCodes.Newobj, typeof(LuaValue).GetConstructor(new Type[] { typeof(double) }));
                }
                else if (k.O is LuaString)
                {
                    // Strings are rebuilt from their ToStr text with the string constructor.
                    il.Emit(OpCodes.Ldstr, k.ToStr());
                    il.Emit(OpCodes.Newobj, typeof(LuaValue).GetConstructor(new Type[] { typeof(string) }));
                }
                else
                {
                    // Every other constant is stored as a LuaValue of NilClass.Instance.
                    il.Emit(OpCodes.Ldsfld, typeof(NilClass).GetField("Instance"));
                    il.Emit(OpCodes.Newobj, typeof(LuaValue).GetConstructor(new Type[] { typeof(LuaReference) }));
                }
                il.Emit(OpCodes.Stobj, typeof(LuaValue));
            }
            il.Emit(OpCodes.Ret);
        }

        /// <summary>
        /// Locals: 0 the LuaStack, 1 this function's base, 2 the caller's Base, 3 the result
        /// count. The body runs in a try whose finally gives the caller its Base back.
        /// </summary>
        private void CompileBody(ILGenerator il, Prototype p, FieldBuilder K, ConstructorBuilder[] children)
        {
            il.DeclareLocal(typeof(LuaStack));
            il.DeclareLocal(typeof(int));
            il.DeclareLocal(typeof(int));
            il.DeclareLocal(typeof(int));
            // With Base 10 and argument 3 equal to 4, the frame base and the new Stack.Base become
            // 14, and the finally puts 10 back.
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Ldfld, stackField);
            il.Emit(OpCodes.Stloc_0);
            il.Emit(OpCodes.Ldloc_0);
            il.Emit(OpCodes.Ldfld, baseField);
            il.Emit(OpCodes.Stloc_2);
            il.Emit(OpCodes.Ldloc_2);
            il.Emit(OpCodes.Ldarg_3);
            il.Emit(OpCodes.Add);
            il.Emit(OpCodes.Stloc_1);
            il.Emit(OpCodes.Ldloc_0);
            il.Emit(OpCodes.Ldloc_1);
            il.Emit(OpCodes.Stfld, baseField);
            // Enter gets the state, frame base, parameter count, 1 for a vararg function or else
            // 0, and MaxStack, before any instruction runs.
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Ldloc_1);
            il.Emit(OpCodes.Ldc_I4, (int)p.NParams);
            il.Emit(p.IsVararg ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0);
            il.Emit(OpCodes.Ldc_I4, (int)p.MaxStack);
            il.Emit(OpCodes.Call, typeof(LuaOps).GetMethod("Enter"));

            Label ret = il.DefineLabel();
            List<TailCall> tailCalls = new List<TailCall>();
            Instruction[] code = p.Code;
            // labels[pc] marks instruction pc and labels[code.Length] the end of the body, so a
            // jump just past the last instruction lands on the fall-through exit.
            Label[] labels = new Label[code.Length + 2];
            for (int i = 0; i < labels.Length; i++)
                labels[i] = il.DefineLabel();

            // The try starts after Enter, so the finally restores Base on every exit from the
            // instructions, exceptions included.
            il.BeginExceptionBlock();
            for (int pc = 0; pc < code.Length; pc++)
            {
                il.MarkLabel(labels[pc]);
                Instruction ins = code[pc];
                int A = ins.ArgA, B = ins.ArgB, C = ins.ArgC;
                switch (ins.OpCode)
                {
                    case LuaOpCode.JMP:
                        // Target is pc + 1 + sBx: at pc 5 with sBx -3, control goes to labels[3].
                        il.Emit(OpCodes.Br, labels[pc + 1 + ins.ArgsBx]);
                        break;
                    case LuaOpCode.RETURN:
                        // Return(state, base, A, B, argument 2, caller's Base) yields the result
                        // count kept in local 3; Leave rather than Br is required to exit the try,
                        // and it runs the finally.
                        il.Emit(OpCodes.Ldarg_1);
                        il.Emit(OpCodes.Ldloc_1);
                        il.Emit(OpCodes.Ldc_I4, A);
                        il.Emit(OpCodes.Ldc_I4, B);
                        il.Emit(OpCodes.Ldarg_2);
                        il.Emit(OpCodes.Ldloc_2);
                        il.Emit(OpCodes.Call, typeof(LuaOps).GetMethod("Return"));
                        il.Emit(OpCodes.Stloc_3);
                        il.Emit(OpCodes.Leave, ret);
                        break;
                    case LuaOpCode.TAILCALL:
                        // Closes from the frame's first slot; the TailCall records A, B and C and
                        // emits its IL later.
                        EmitClose(il, 0);
                        tailCalls.Add(new TailCall(this, il, A, B, C));
                        break;
                    case LuaOpCode.CLOSURE:
                        il.Emit(OpCodes.Newobj, children[ins.ArgBx]);
                        for (int i = 0; i < p.Functions[ins.ArgBx].NUpvalues; i++)
                        {
                            // Each upvalue is named by an instruction after CLOSURE: MOVE passes 1
                            // with ArgB a register of this frame, anything else passes 0 with ArgB
                            // an upvalue of this closure; Dup keeps the new closure on the stack.
                            Instruction u = code[pc + 1 + i];
                            il.Emit(OpCodes.Dup);
                            il.Emit(OpCodes.Ldarg_0);
                            il.Emit(OpCodes.Ldarg_1);
                            il.Emit(OpCodes.Ldloc_1);
                            il.Emit(OpCodes.Ldc_I4, i);
                            il.Emit(u.OpCode == LuaOpCode.MOVE ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0);
                            il.Emit(OpCodes.Ldc_I4, u.ArgB);
                            il.Emit(OpCodes.Call, typeof(LuaOps).GetMethod("Bind"));
                        }
                        // SetClosure receives the closure still on the stack, then the state, base
                        // and A.
                        il.Emit(OpCodes.Ldarg_1);
                        il.Emit(OpCodes.Ldloc_1);
                        il.Emit(OpCodes.Ldc_I4, A);
                        il.Emit(OpCodes.Call, typeof(LuaOps).GetMethod("SetClosure"));
                        // The MOVE or GETUPVAL after it only names what to capture.
                        for (int i = 0; i < p.Functions[ins.ArgBx].NUpvalues; i++)
                            il.MarkLabel(labels[++pc]);
                        break;
                    default:
                        // The helper is found by the opcode's name with the opArgs signature, so
                        // ADD calls LuaOps.ADD.
                        MethodInfo op = typeof(LuaOps).GetMethod(ins.OpCode.ToString(), opArgs);
                        // These pass Bx in place of B: LOADK with Bx 300 calls its helper with B =
                        // 300.
                        bool wide = ins.OpCode == LuaOpCode.LOADK || ins.OpCode == LuaOpCode.GETGLOBAL
                            || ins.OpCode == LuaOpCode.SETGLOBAL || ins.OpCode == LuaOpCode.SETLIST || ins.OpCode == LuaOpCode.SETLISTO;
                        il.Emit(OpCodes.Ldarg_0);
                        il.Emit(OpCodes.Ldarg_1);
                        il.Emit(OpCodes.Ldsfld, K);
                        il.Emit(OpCodes.Ldloc_1);
                        il.Emit(OpCodes.Ldc_I4, A);
                        il.Emit(OpCodes.Ldc_I4, wide ? ins.ArgBx : B);
                        il.Emit(OpCodes.Ldc_I4, C);
                        il.Emit(OpCodes.Call, op);
                        // FORLOOP is checked before the bool rule so that true loops to pc + 1 +
                        // sBx; TFORPREP always jumps; any other helper returning true skips the
                        // next instruction via pc + 2.
                        if (ins.OpCode == LuaOpCode.FORLOOP)
                            il.Emit(OpCodes.Brtrue, labels[pc + 1 + ins.ArgsBx]);
                        else if (ins.OpCode == LuaOpCode.TFORPREP)
                            il.Emit(OpCodes.Br, labels[pc + 1 + ins.ArgsBx]);
                        else if (op.ReturnType == typeof(bool))
                            il.Emit(OpCodes.Brtrue, labels[pc + 2]);
                        break;
                }
            }
            // Falling off the last instruction leaves with local 3 still at its zero initial
            // value.
            il.MarkLabel(labels[code.Length]);
            il.Emit(OpCodes.Leave, ret);
            il.BeginFinallyBlock();
            il.Emit(OpCodes.Ldloc_0);
            il.Emit(OpCodes.Ldloc_2);
            il.Emit(OpCodes.Stfld, baseField);
            il.EndExceptionBlock();
            il.MarkLabel(ret);
            il.Emit(OpCodes.Ldloc_3);
            il.Emit(OpCodes.Ret);
            // Each TailCall emits its IL after the final ret, outside the try.
            foreach (TailCall t in tailCalls)
                t.CompileTailCall(il);
        }

        /// <summary>
        /// Calls LuaOps.Close with the state and the absolute slot base + A; TAILCALL passes A = 0,
        /// the frame's first slot.
        /// </summary>
        private void EmitClose(ILGenerator il, int A)
        {
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Ldloc_1);
            il.Emit(OpCodes.Ldc_I4, A);
            il.Emit(OpCodes.Add);
            il.Emit(OpCodes.Call, typeof(LuaOps).GetMethod("Close"));
        }
    }
}
