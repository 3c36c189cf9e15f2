// Part of the stand-in for Lua 5.0's C library (see Lua50.cs): a one-pass compiler from Lua 5.0
// source, as the reference manual's grammar gives it, to Lua 5.0 bytecode. Own code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace XNua.LuaParser
{
    public class LuaSyntaxException : Exception
    {
        public readonly int Line;
        /// <summary>
        /// The message carries only the text and the token near it, and the line is kept apart in
        /// Line; Lua 5.0 puts the chunk name and the line in front of the message itself.
        /// </summary>
        public LuaSyntaxException(int line, string message) : base(message) { Line = line; }
    }

    /// <summary>
    /// One compiled function, as lua_dump writes it.
    /// </summary>
    public class FuncProto
    {
        public struct UpvalDesc { public string Name; public bool InStack; public int Index; }
        public string Source;
        public int LineDefined, NParams, MaxStack = 2;
        public bool IsVararg;
        public List<uint> Code = new List<uint>();
        public List<int> Lines = new List<int>();
        public List<object> Constants = new List<object>();
        public List<FuncProto> Functions = new List<FuncProto>();
        public List<UpvalDesc> Upvalues = new List<UpvalDesc>();
    }

    public class LuaCompiler
    {
        enum Op { MOVE, LOADK, LOADBOOL, LOADNIL, GETUPVAL, GETGLOBAL, GETTABLE, SETGLOBAL, SETUPVAL, SETTABLE, NEWTABLE, SELF,
            ADD, SUB, MUL, DIV, POW, UNM, NOT, CONCAT, JMP, EQ, LT, LE, TEST, CALL, TAILCALL, RETURN, FORLOOP, TFORLOOP, TFORPREP,
            SETLIST, SETLISTO, CLOSE, CLOSURE }

        const int RKBase = 250, MaxBx = (1 << 18) - 1, Bias = MaxBx >> 1, FieldsPerFlush = 32;

        // Where an expression's value is: nowhere yet (Void), a constant, a variable, the result of
        // a call, a fixed register (Reg) or an instruction whose target is still open (Reloc).
        enum Kind { Void, Nil, True, False, Const, Local, Upval, Global, Indexed, Call, Reg, Reloc }

        struct Exp
        {
            public Kind K;
            public int Info, Aux;
            public Exp(Kind k, int info) { K = k; Info = info; Aux = 0; }
        }

        class Block
        {
            public Block Prev;
            public int NActive;
            public bool Breakable, HasUpval;
            public List<int> Breaks = new List<int>();
        }

        class FuncState
        {
            public FuncState Prev;
            public FuncProto F = new FuncProto();
            public List<string> Actives = new List<string>();
            public Block Bl;
            public int FreeReg;
            public Dictionary<object, int> KCache = new Dictionary<object, int>();
        }

        // The lexer
        readonly string src, chunkname;
        int pos, line = 1;
        string tok, ahead;
        object tokVal, aheadVal;
        int tokLine, aheadLine, lastLine;
        FuncState fs;

        static readonly HashSet<string> keywords = new HashSet<string>(("and break do else elseif end false for function if in local nil not or " +
            "repeat return then true until while").Split(' '));

        public LuaCompiler(string text, string chunkname)
        {
            src = text;
            this.chunkname = chunkname;
        }

        void Error(string msg)
        {
            throw new LuaSyntaxException(tokLine, msg + " near `" + (tok == "<eof>" ? "<eof>" : tok == "<name>" || tok == "<string>" || tok == "<number>" ? tokVal.ToString() : tok) + "'");
        }

        char Ch(int i = 0) { return pos + i < src.Length ? src[pos + i] : '\0'; }

        void Next()
        {
            lastLine = tokLine;
            if (ahead != null)
            {
                tok = ahead; tokVal = aheadVal; tokLine = aheadLine; ahead = null;
                return;
            }
            tok = Scan(out tokVal);
            tokLine = line;
        }

        string Peek()
        {
            if (ahead == null)
            {
                string t = tok; object v = tokVal; int l = tokLine, last = lastLine;
                Next();
                ahead = tok; aheadVal = tokVal; aheadLine = tokLine;
                tok = t; tokVal = v; tokLine = l; lastLine = last;
            }
            return ahead;
        }

        string Scan(out object val)
        {
            val = null;
            for (;;)
            {
                char c = Ch();
                if (c == '\n') { line++; pos++; continue; }
                if (char.IsWhiteSpace(c)) { pos++; continue; }
                if (c == '-' && Ch(1) == '-')
                {
                    pos += 2;
                    if (Ch() == '[' && Ch(1) == '[')
                        LongString();
                    else
                        while (pos < src.Length && Ch() != '\n') pos++;
                    continue;
                }
                break;
            }
            if (pos >= src.Length)
                return "<eof>";
            char ch = Ch();
            int start = pos;
            if (char.IsLetter(ch) || ch == '_')
            {
                while (char.IsLetterOrDigit(Ch()) || Ch() == '_') pos++;
                string w = src.Substring(start, pos - start);
                if (keywords.Contains(w))
                    return w;
                val = w;
                return "<name>";
            }
            if (char.IsDigit(ch) || (ch == '.' && char.IsDigit(Ch(1))))
            {
                while (char.IsLetterOrDigit(Ch()) || Ch() == '.' || ((Ch() == '+' || Ch() == '-') && (src[pos - 1] == 'e' || src[pos - 1] == 'E'))) pos++;
                double d;
                string s = src.Substring(start, pos - start);
                tokLine = line;
                if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                {
                    tok = "<number>"; tokVal = s;
                    Error("malformed number");
                }
                val = d;
                return "<number>";
            }
            if (ch == '"' || ch == '\'')
            {
                val = QuotedString(ch);
                return "<string>";
            }
            if (ch == '[' && Ch(1) == '[')
            {
                val = LongString();
                return "<string>";
            }
            foreach (string op in new[] { "...", "..", "==", "~=", "<=", ">=" })
                if (string.CompareOrdinal(src, pos, op, 0, op.Length) == 0)
                {
                    pos += op.Length;
                    return op;
                }
            pos++;
            if ("+-*/^=<>(){}[];:,.".IndexOf(ch) < 0)
            {
                tokLine = line; tok = ch.ToString();
                Error("unexpected symbol");
            }
            return ch.ToString();
        }

        /// <summary>
        /// [[...]], nesting inner [[ ]] pairs; a newline right after the opening is dropped.
        /// </summary>
        string LongString()
        {
            int startLine = line, depth = 1;
            pos += 2;
            if (Ch() == '\r') pos++;
            if (Ch() == '\n') { line++; pos++; }
            StringBuilder sb = new StringBuilder();
            for (;;)
            {
                if (pos >= src.Length)
                {
                    tokLine = startLine; tok = "<eof>";
                    Error("unfinished long string");
                }
                if (Ch() == '[' && Ch(1) == '[') { depth++; sb.Append("[["); pos += 2; continue; }
                if (Ch() == ']' && Ch(1) == ']')
                {
                    pos += 2;
                    if (--depth == 0)
                        return sb.ToString();
                    sb.Append("]]");
                    continue;
                }
                if (Ch() == '\n') line++;
                sb.Append(src[pos++]);
            }
        }

        string QuotedString(char quote)
        {
            StringBuilder sb = new StringBuilder();
            pos++;
            for (;;)
            {
                char c = Ch();
                if (pos >= src.Length || c == '\n')
                {
                    tokLine = line; tok = "<string>"; tokVal = sb.ToString();
                    Error("unfinished string");
                }
                pos++;
                if (c == quote)
                    return sb.ToString();
                if (c != '\\')
                {
                    sb.Append(c);
                    continue;
                }
                c = Ch();
                pos++;
                int k = "abfnrtv".IndexOf(c);
                if (k >= 0)
                    sb.Append("\a\b\f\n\r\t\v"[k]);
                else if (char.IsDigit(c))
                {
                    int n = c - '0';
                    for (int i = 0; i < 2 && char.IsDigit(Ch()); i++)
                        n = n * 10 + (src[pos++] - '0');
                    if (n > 255)
                    {
                        tokLine = line; tok = "<string>"; tokVal = sb.ToString();
                        Error("escape sequence too large");
                    }
                    sb.Append((char)n);
                }
                else
                {
                    if (c == '\n') line++;
                    sb.Append(c);
                }
            }
        }

        bool TestNext(string t)
        {
            if (tok != t)
                return false;
            Next();
            return true;
        }

        void Check(string t)
        {
            if (tok != t)
                Error("`" + t + "' expected");
        }

        void CheckNext(string t)
        {
            Check(t);
            Next();
        }

        void CheckMatch(string what, string who, int where)
        {
            if (TestNext(what))
                return;
            if (where == tokLine)
                Error("`" + what + "' expected");
            Error("`" + what + "' expected (to close `" + who + "' at line " + where + ")");
        }

        string CheckName()
        {
            Check("<name>");
            string s = (string)tokVal;
            Next();
            return s;
        }

        // The code generator
        int Code(uint i)
        {
            fs.F.Code.Add(i);
            // Each instruction is given the line of the current token, which the parser may
            // already have read ahead onto the next line; Lua 5.0 records the line of the last
            // token it consumed, so line numbers here can come out later than Lua 5.0's.
            fs.F.Lines.Add(tokLine);
            return fs.F.Code.Count - 1;
        }

        int ABC(Op o, int a, int b, int c) { return Code((uint)o | (uint)c << 6 | (uint)b << 15 | (uint)a << 24); }
        int ABx(Op o, int a, int bx) { return Code((uint)o | (uint)bx << 6 | (uint)a << 24); }
        int Pc { get { return fs.F.Code.Count; } }
        void SetA(int pc, int a) { fs.F.Code[pc] = fs.F.Code[pc] & 0x00FFFFFFu | (uint)a << 24; }
        void SetC(int pc, int c) { fs.F.Code[pc] = fs.F.Code[pc] & ~(0x1FFu << 6) | (uint)c << 6; }
        Op OpAt(int pc) { return (Op)(fs.F.Code[pc] & 0x3F); }
        void SetOp(int pc, Op o) { fs.F.Code[pc] = fs.F.Code[pc] & ~0x3Fu | (uint)o; }

        int Jump() { return ABx(Op.JMP, 0, Bias); }
        /// <summary>
        /// The offset is written without a range check; Lua 5.0 stops with `control structure too
        /// long' when a jump does not fit the signed field.
        /// </summary>
        void PatchTo(int jmp, int target) { fs.F.Code[jmp] = fs.F.Code[jmp] & ~((uint)MaxBx << 6) | (uint)(target - jmp - 1 + Bias) << 6; }
        void PatchHere(List<int> jumps) { foreach (int j in jumps) PatchTo(j, Pc); }

        int Constant(object v)
        {
            int i;
            if (!fs.KCache.TryGetValue(v, out i))
            {
                i = fs.F.Constants.Count;
                fs.F.Constants.Add(v);
                fs.KCache[v] = i;
            }
            return i;
        }

        void Reserve(int n)
        {
            fs.FreeReg += n;
            if (fs.FreeReg > fs.F.MaxStack)
                CheckStack(fs.FreeReg);
        }

        void CheckStack(int size)
        {
            if (size >= RKBase)
                Error("function or expression too complex");
            fs.F.MaxStack = Math.Max(fs.F.MaxStack, size);
        }

        void FreeReg(int r)
        {
            if (r >= fs.Actives.Count)
                fs.FreeReg--;
        }

        void FreeExp(Exp e)
        {
            if (e.K == Kind.Reg)
                FreeReg(e.Info);
        }

        void DischargeVars(ref Exp e)
        {
            switch (e.K)
            {
                case Kind.Local: e.K = Kind.Reg; break;
                case Kind.Upval: e = new Exp(Kind.Reloc, ABC(Op.GETUPVAL, 0, e.Info, 0)); break;
                case Kind.Global: e = new Exp(Kind.Reloc, ABx(Op.GETGLOBAL, 0, e.Info)); break;
                case Kind.Indexed:
                    if (e.Aux < RKBase) FreeReg(e.Aux);
                    FreeReg(e.Info);
                    e = new Exp(Kind.Reloc, ABC(Op.GETTABLE, 0, e.Info, e.Aux));
                    break;
                case Kind.Call: e = new Exp(Kind.Reg, (int)(fs.F.Code[e.Info] >> 24)); break;
            }
        }

        void ToReg(ref Exp e, int reg)
        {
            DischargeVars(ref e);
            switch (e.K)
            {
                case Kind.Nil: ABC(Op.LOADNIL, reg, reg, 0); break;
                case Kind.True: case Kind.False: ABC(Op.LOADBOOL, reg, e.K == Kind.True ? 1 : 0, 0); break;
                case Kind.Const: ABx(Op.LOADK, reg, e.Info); break;
                case Kind.Reloc: SetA(e.Info, reg); break;
                case Kind.Reg: if (e.Info != reg) ABC(Op.MOVE, reg, e.Info, 0); break;
                default: return;
            }
            e = new Exp(Kind.Reg, reg);
        }

        int ToNextReg(ref Exp e)
        {
            DischargeVars(ref e);
            FreeExp(e);
            Reserve(1);
            ToReg(ref e, fs.FreeReg - 1);
            return e.Info;
        }

        int ToAnyReg(ref Exp e)
        {
            DischargeVars(ref e);
            return e.K == Kind.Reg ? e.Info : ToNextReg(ref e);
        }

        int ToRK(ref Exp e)
        {
            if (e.K == Kind.Const && e.Info + RKBase <= 511)
                return e.Info + RKBase;
            return ToAnyReg(ref e);
        }

        void SetReturns(Exp e, int n)
        {
            if (e.K != Kind.Call)
                return;
            SetC(e.Info, n + 1);
            if (n == 1)
                return;
            if (n > 1)
                Reserve(n - 1);
        }

        void Store(Exp v, Exp e)
        {
            switch (v.K)
            {
                case Kind.Local:
                    FreeExp(e);
                    ToReg(ref e, v.Info);
                    return;
                case Kind.Upval: ABC(Op.SETUPVAL, ToAnyReg(ref e), v.Info, 0); break;
                case Kind.Global: ABx(Op.SETGLOBAL, ToAnyReg(ref e), v.Info); break;
                case Kind.Indexed: ABC(Op.SETTABLE, v.Info, v.Aux, ToRK(ref e)); break;
            }
            FreeExp(e);
        }

        // Scopes and variables
        void OpenFunc(int line)
        {
            FuncState n = new FuncState();
            n.Prev = fs;
            n.F.Source = fs == null ? "@" + chunkname : fs.F.Source;
            n.F.LineDefined = line;
            fs = n;
        }

        FuncProto CloseFunc()
        {
            ABC(Op.RETURN, 0, 1, 0);
            FuncProto f = fs.F;
            fs = fs.Prev;
            return f;
        }

        /// <summary>
        /// Only the name is kept, with no limit on how many are active and no record of the
        /// instructions over which the local is live; Lua 5.0 stops with `too many local variables'
        /// past its limit and keeps those records for the debug information it dumps.
        /// </summary>
        void AddLocal(string name)
        {
            fs.Actives.Add(name);
        }

        void EnterBlock(bool breakable)
        {
            Block b = new Block();
            b.Prev = fs.Bl;
            b.NActive = fs.Actives.Count;
            b.Breakable = breakable;
            fs.Bl = b;
        }

        void LeaveBlock()
        {
            Block b = fs.Bl;
            fs.Bl = b.Prev;
            fs.Actives.RemoveRange(b.NActive, fs.Actives.Count - b.NActive);
            if (b.HasUpval)
                ABC(Op.CLOSE, b.NActive, 0, 0);
            fs.FreeReg = b.NActive;
            PatchHere(b.Breaks);
        }

        Exp SingleVar(FuncState f, string name, bool here)
        {
            if (f == null)
                return new Exp(Kind.Global, 0);
            int r = f.Actives.LastIndexOf(name);
            if (r >= 0)
            {
                if (!here)
                {
                    Block b = f.Bl;
                    while (b != null && b.NActive > r)
                        b = b.Prev;
                    if (b != null)
                        b.HasUpval = true;
                }
                return new Exp(Kind.Local, r);
            }
            Exp outer = SingleVar(f.Prev, name, false);
            if (outer.K == Kind.Global)
                return outer;
            bool inStack = outer.K == Kind.Local;
            List<FuncProto.UpvalDesc> ups = f.F.Upvalues;
            for (int i = 0; i < ups.Count; i++)
                if (ups[i].InStack == inStack && ups[i].Index == outer.Info)
                    return new Exp(Kind.Upval, i);
            FuncProto.UpvalDesc u = new FuncProto.UpvalDesc();
            u.Name = name;
            u.InStack = inStack;
            u.Index = outer.Info;
            ups.Add(u);
            // No limit on the number of upvalues is checked here, though the dump stores their
            // count in one byte; Lua 5.0 stops with `too many upvalues' past its limit.
            return new Exp(Kind.Upval, ups.Count - 1);
        }

        Exp Variable(string name)
        {
            Exp e = SingleVar(fs, name, true);
            if (e.K == Kind.Global)
                e.Info = Constant(name);
            return e;
        }

        // The grammar
        public FuncProto CompileChunk()
        {
            Next();
            OpenFunc(0);
            Chunk();
            Check("<eof>");
            return CloseFunc();
        }

        bool BlockFollows()
        {
            return tok == "else" || tok == "elseif" || tok == "end" || tok == "until" || tok == "<eof>";
        }

        void Chunk()
        {
            bool last = false;
            while (!last && !BlockFollows())
            {
                fs.FreeReg = fs.Actives.Count;
                last = Statement();
                TestNext(";");
                fs.FreeReg = fs.Actives.Count;
            }
        }

        void Body()
        {
            EnterBlock(false);
            Chunk();
            LeaveBlock();
        }

        bool Statement()
        {
            int l = tokLine;
            switch (tok)
            {
                case "if": IfStat(l); return false;
                case "while":
                {
                    Next();
                    int start = Pc;
                    List<int> exit = Cond();
                    EnterBlock(true);
                    CheckNext("do");
                    Body();
                    PatchTo(Jump(), start);
                    CheckMatch("end", "while", l);
                    LeaveBlock();
                    PatchHere(exit);
                    return false;
                }
                case "do": Next(); Body(); CheckMatch("end", "do", l); return false;
                case "for": ForStat(l); return false;
                case "repeat":
                {
                    Next();
                    int start = Pc;
                    EnterBlock(true);
                    Body();
                    CheckMatch("until", "repeat", l);
                    foreach (int j in Cond())
                        PatchTo(j, start);
                    LeaveBlock();
                    return false;
                }
                case "function":
                {
                    Next();
                    Exp v = Variable(CheckName());
                    bool method = false;
                    while (tok == "." || tok == ":")
                    {
                        method = tok == ":";
                        Next();
                        ToAnyReg(ref v);
                        Exp k = new Exp(Kind.Const, Constant(CheckName()));
                        v = new Exp(Kind.Indexed, v.Info) { Aux = ToRK(ref k) };
                        if (method) break;
                    }
                    Exp f = Function(method, l);
                    Store(v, f);
                    return false;
                }
                case "local":
                    Next();
                    if (TestNext("function"))
                    {
                        AddLocal(CheckName());
                        Reserve(1);
                        Exp f = Function(false, l);
                        ToReg(ref f, fs.Actives.Count - 1);
                    }
                    else
                    {
                        List<string> names = new List<string>();
                        do names.Add(CheckName()); while (TestNext(","));
                        if (TestNext("="))
                        {
                            Exp e;
                            int n = ExpList(out e);
                            Adjust(names.Count, n, e);
                        }
                        else
                            Adjust(names.Count, 0, new Exp(Kind.Void, 0));
                        names.ForEach(AddLocal);
                    }
                    return false;
                case "return":
                {
                    Next();
                    int first = fs.Actives.Count, n = 0;
                    if (!BlockFollows() && tok != ";")
                    {
                        Exp e;
                        n = ExpList(out e);
                        if (e.K == Kind.Call)
                        {
                            SetReturns(e, -1);
                            if (n == 1)
                                SetOp(e.Info, Op.TAILCALL);
                            n = -1;
                        }
                        else if (n == 1)
                            first = ToAnyReg(ref e);
                        else
                            ToNextReg(ref e);
                    }
                    ABC(Op.RETURN, first, n + 1, 0);
                    return true;
                }
                case "break":
                {
                    Next();
                    Block b = fs.Bl;
                    while (b != null && !b.Breakable)
                        b = b.Prev;
                    if (b == null)
                        Error("no loop to break");
                    if (fs.Actives.Count > b.NActive)
                        ABC(Op.CLOSE, b.NActive, 0, 0);
                    b.Breaks.Add(Jump());
                    return true;
                }
                default:
                    ExprStat();
                    return false;
            }
        }

        void IfStat(int l)
        {
            List<int> exits = new List<int>();
            List<int> f;
            Next();
            f = Cond();
            CheckNext("then");
            Body();
            while (tok == "elseif")
            {
                exits.Add(Jump());
                PatchHere(f);
                Next();
                f = Cond();
                CheckNext("then");
                Body();
            }
            if (tok == "else")
            {
                exits.Add(Jump());
                PatchHere(f);
                Next();
                Body();
            }
            else
                PatchHere(f);
            PatchHere(exits);
            CheckMatch("end", "if", l);
        }

        /// <summary>
        /// Numeric: R(base) is the variable, then limit and step; SUB takes one step back before
        /// the jump to FORLOOP. Generic: generator, state, then the variables.
        /// </summary>
        void ForStat(int l)
        {
            Next();
            EnterBlock(true);
            int b = fs.FreeReg;
            string name = CheckName();
            int prep;
            bool numeric = TestNext("=");
            if (numeric)
            {
                Exp e = Expr();
                ToNextReg(ref e);
                CheckNext(",");
                e = Expr();
                ToNextReg(ref e);
                if (TestNext(","))
                {
                    e = Expr();
                    ToNextReg(ref e);
                }
                else
                {
                    ABx(Op.LOADK, fs.FreeReg, Constant(1.0));
                    Reserve(1);
                }
                ABC(Op.SUB, b, b, b + 2);
                prep = Jump();
                AddLocal(name);
                AddLocal("(for limit)");
                AddLocal("(for step)");
            }
            else
            {
                List<string> names = new List<string> { name };
                while (TestNext(","))
                    names.Add(CheckName());
                CheckNext("in");
                Exp e;
                int n = ExpList(out e);
                Adjust(3, n, e);
                CheckStack(b + 7 + names.Count);
                prep = ABx(Op.TFORPREP, b, Bias);
                AddLocal("(for generator)");
                AddLocal("(for state)");
                names.ForEach(AddLocal);
                Reserve(names.Count - 1);
            }
            CheckNext("do");
            int body = Pc;
            Body();
            PatchTo(prep, Pc);
            if (numeric)
                PatchTo(ABx(Op.FORLOOP, b, Bias), body);
            else
            {
                ABC(Op.TFORLOOP, b, 0, fs.Actives.Count - b - 3);
                PatchTo(Jump(), body);
            }
            CheckMatch("end", "for", l);
            LeaveBlock();
        }

        /// <summary>
        /// Every condition is first brought into a register and then checked with TEST and a JMP. A
        /// comparison therefore runs through its LOADBOOL pair before the test. Lua 5.0 jumps
        /// straight from the comparison or from the and/or chain, so the same source gives more
        /// instructions here.
        /// </summary>
        List<int> Cond()
        {
            Exp e = Expr();
            if (e.K == Kind.Nil)
                e.K = Kind.False;
            int r = ToAnyReg(ref e);
            FreeExp(e);
            ABC(Op.TEST, r, r, 0);
            return new List<int> { Jump() };
        }

        void ExprStat()
        {
            Exp v = PrimaryExp();
            if (tok != "=" && tok != ",")
            {
                if (v.K != Kind.Call)
                    Error("syntax error");
                SetC(v.Info, 1);
                return;
            }
            List<Exp> targets = new List<Exp> { v };
            while (TestNext(","))
            {
                Exp t = PrimaryExp();
                // A local already used as a table or key on the left is copied first, so its
                // assignment cannot change which field an earlier target names.
                if (t.K == Kind.Local)
                    for (int i = 0; i < targets.Count; i++)
                    {
                        Exp o = targets[i];
                        if (o.K == Kind.Indexed && (o.Info == t.Info || o.Aux == t.Info))
                        {
                            int tmp = fs.FreeReg;
                            ABC(Op.MOVE, tmp, t.Info, 0);
                            Reserve(1);
                            if (o.Info == t.Info) o.Info = tmp;
                            if (o.Aux == t.Info) o.Aux = tmp;
                            targets[i] = o;
                        }
                    }
                targets.Add(t);
            }
            foreach (Exp t in targets)
                if (t.K == Kind.Call || t.K == Kind.Reloc || t.K == Kind.Reg)
                    Error("syntax error");
            CheckNext("=");
            Exp e;
            int n = ExpList(out e);
            if (n == 1 && targets.Count == 1)
            {
                if (e.K == Kind.Call)
                    SetReturns(e, 1);
                Store(v, e);
                return;
            }
            Adjust(targets.Count, n, e);
            for (int i = targets.Count - 1; i >= 0; i--)
                Store(targets[i], new Exp(Kind.Reg, fs.FreeReg - 1));
        }

        /// <summary>
        /// Puts n expressions (the last in e) into as many registers as there are variables,
        /// filling with nil or spreading a call's results.
        /// </summary>
        void Adjust(int nvars, int nexps, Exp e)
        {
            int extra = nvars - nexps;
            if (e.K == Kind.Call)
            {
                extra = Math.Max(extra + 1, 0);
                SetReturns(e, extra);
            }
            else
            {
                if (e.K != Kind.Void)
                    ToNextReg(ref e);
                if (extra > 0)
                {
                    int r = fs.FreeReg;
                    Reserve(extra);
                    ABC(Op.LOADNIL, r, r + extra - 1, 0);
                }
            }
            if (nexps > nvars)
                fs.FreeReg -= nexps - nvars;
        }

        int ExpList(out Exp e)
        {
            int n = 1;
            e = Expr();
            while (TestNext(","))
            {
                ToNextReg(ref e);
                e = Expr();
                n++;
            }
            return n;
        }

        Exp Function(bool method, int l)
        {
            OpenFunc(l);
            if (method)
                AddLocal("self");
            CheckNext("(");
            if (tok != ")")
            {
                do
                {
                    if (TestNext("..."))
                    {
                        fs.F.IsVararg = true;
                        break;
                    }
                    AddLocal(CheckName());
                } while (TestNext(","));
            }
            fs.F.NParams = fs.Actives.Count;
            if (fs.F.IsVararg)
                AddLocal("arg");
            Reserve(fs.Actives.Count);
            CheckNext(")");
            Chunk();
            CheckMatch("end", "function", l);
            FuncProto f = CloseFunc();
            fs.F.Functions.Add(f);
            int pc = ABx(Op.CLOSURE, 0, fs.F.Functions.Count - 1);
            foreach (FuncProto.UpvalDesc u in f.Upvalues)
                ABC(u.InStack ? Op.MOVE : Op.GETUPVAL, 0, u.Index, 0);
            return new Exp(Kind.Reloc, pc);
        }

        Exp PrimaryExp()
        {
            Exp e;
            int l = tokLine;
            if (tok == "<name>")
                e = Variable(CheckName());
            else if (TestNext("("))
            {
                e = Expr();
                CheckMatch(")", "(", l);
                DischargeVars(ref e);
            }
            else
            {
                Error("unexpected symbol");
                return default(Exp);
            }
            for (;;)
            {
                switch (tok)
                {
                    case ".":
                    case "[":
                    {
                        ToAnyReg(ref e);
                        Exp k;
                        if (TestNext("."))
                            k = new Exp(Kind.Const, Constant(CheckName()));
                        else
                        {
                            Next();
                            k = Expr();
                            CheckNext("]");
                        }
                        e = new Exp(Kind.Indexed, e.Info) { Aux = ToRK(ref k) };
                        break;
                    }
                    case ":":
                    {
                        Next();
                        Exp k = new Exp(Kind.Const, Constant(CheckName()));
                        int o = ToAnyReg(ref e);
                        FreeExp(e);
                        int fn = fs.FreeReg;
                        Reserve(2);
                        ABC(Op.SELF, fn, o, ToRK(ref k));
                        e = CallArgs(fn);
                        break;
                    }
                    case "(":
                    case "<string>":
                    case "{":
                        e = CallArgs(ToNextReg(ref e));
                        break;
                    default:
                        return e;
                }
            }
        }

        Exp CallArgs(int fn)
        {
            int l = tokLine;
            Exp args = new Exp(Kind.Void, 0);
            if (tok == "<string>")
            {
                args = new Exp(Kind.Const, Constant(tokVal));
                Next();
            }
            else if (tok == "{")
                args = Table();
            else
            {
                if (l != lastLine)
                    Error("ambiguous syntax (function call x new statement)");
                Next();
                if (tok != ")")
                    ExpList(out args);
                CheckMatch(")", "(", l);
            }
            int nargs;
            if (args.K == Kind.Call)
            {
                SetReturns(args, -1);
                nargs = -1;
            }
            else
            {
                if (args.K != Kind.Void)
                    ToNextReg(ref args);
                nargs = fs.FreeReg - fn - 1;
            }
            int pc = ABC(Op.CALL, fn, nargs + 1, 2);
            fs.FreeReg = fn + 1;
            return new Exp(Kind.Call, pc);
        }

        Exp Table()
        {
            int l = tokLine;
            int t = fs.FreeReg;
            // Both size hints of NEWTABLE are left at 0. Lua 5.0 sets them from the counts of list
            // and keyed fields, so here the table starts unsized and grows as it is filled.
            ABC(Op.NEWTABLE, t, 0, 0);
            Reserve(1);
            CheckNext("{");
            int items = 0, pending = 0;
            Exp last = new Exp(Kind.Void, 0);
            while (tok != "}")
            {
                if (last.K != Kind.Void)
                {
                    ToNextReg(ref last);
                    last.K = Kind.Void;
                    if (pending == FieldsPerFlush)
                    {
                        ABx(Op.SETLIST, t, items - 1);
                        pending = 0;
                        fs.FreeReg = t + 1;
                    }
                }
                if (tok == "[" || (tok == "<name>" && Peek() == "="))
                {
                    Exp k;
                    if (TestNext("["))
                    {
                        k = Expr();
                        CheckNext("]");
                    }
                    else
                        k = new Exp(Kind.Const, Constant(CheckName()));
                    CheckNext("=");
                    int rk = ToRK(ref k);
                    Exp v = Expr();
                    ABC(Op.SETTABLE, t, rk, ToRK(ref v));
                    FreeExp(v);
                    FreeExp(k);
                }
                else
                {
                    last = Expr();
                    items++;
                    pending++;
                }
                if (!TestNext(",") && !TestNext(";"))
                    break;
            }
            CheckMatch("}", "{", l);
            if (pending > 0)
            {
                if (last.K == Kind.Call)
                {
                    SetReturns(last, -1);
                    ABx(Op.SETLISTO, t, items - 1);
                }
                else
                {
                    ToNextReg(ref last);
                    ABx(Op.SETLIST, t, items - 1);
                }
            }
            fs.FreeReg = t + 1;
            return new Exp(Kind.Reg, t);
        }

        Exp SimpleExp()
        {
            Exp e;
            switch (tok)
            {
                case "<number>": e = new Exp(Kind.Const, Constant(tokVal)); break;
                case "<string>": e = new Exp(Kind.Const, Constant(tokVal)); break;
                case "nil": e = new Exp(Kind.Nil, 0); break;
                case "true": e = new Exp(Kind.True, 0); break;
                case "false": e = new Exp(Kind.False, 0); break;
                case "{": return Table();
                case "function": { int l = tokLine; Next(); return Function(false, l); }
                default: return PrimaryExp();
            }
            Next();
            return e;
        }

        static readonly Dictionary<string, int[]> binary = new Dictionary<string, int[]>
        {
            { "or", new[] { 1, 1 } }, { "and", new[] { 2, 2 } },
            { "<", new[] { 3, 3 } }, { ">", new[] { 3, 3 } }, { "<=", new[] { 3, 3 } }, { ">=", new[] { 3, 3 } },
            { "~=", new[] { 3, 3 } }, { "==", new[] { 3, 3 } },
            { "..", new[] { 5, 4 } }, { "+", new[] { 6, 6 } }, { "-", new[] { 6, 6 } },
            { "*", new[] { 7, 7 } }, { "/", new[] { 7, 7 } }, { "^", new[] { 10, 9 } }
        };
        const int UnaryPriority = 8;

        Exp Expr()
        {
            return SubExpr(0);
        }

        /// <summary>
        /// Operators whose left priority beats limit are taken here; the right operand binds at
        /// the right priority, so `..' and `^' group to the right.
        /// </summary>
        Exp SubExpr(int limit)
        {
            Exp e;
            if (tok == "not" || tok == "-")
            {
                Op op = tok == "not" ? Op.NOT : Op.UNM;
                Next();
                e = SubExpr(UnaryPriority);
                int r = ToAnyReg(ref e);
                FreeExp(e);
                e = new Exp(Kind.Reloc, ABC(op, 0, r, 0));
            }
            else
                e = SimpleExp();
            int[] prio;
            while (binary.TryGetValue(tok, out prio) && prio[0] > limit)
            {
                string op = tok;
                Next();
                if (op == "and" || op == "or")
                {
                    // The left operand is always copied to a fresh register and tested there, so
                    // each and/or costs a move, a TEST and a JMP. Lua 5.0 carries and/or as jump
                    // lists through to where the value is used, so its code for the same
                    // expression differs.
                    int r = ToNextReg(ref e);
                    ABC(Op.TEST, r, r, op == "and" ? 0 : 1);
                    int j = Jump();
                    Exp e2 = SubExpr(prio[1]);
                    DischargeVars(ref e2);
                    FreeExp(e2);
                    ToReg(ref e2, r);
                    PatchTo(j, Pc);
                    continue;
                }
                if (op == "..")
                {
                    int r1 = ToNextReg(ref e);
                    Exp e2 = SubExpr(prio[1]);
                    int r2 = ToNextReg(ref e2);
                    FreeExp(e2);
                    FreeExp(e);
                    e = new Exp(Kind.Reloc, ABC(Op.CONCAT, 0, r1, r2));
                    continue;
                }
                if (e.K == Kind.Nil || e.K == Kind.True || e.K == Kind.False)
                    ToNextReg(ref e);
                ToRK(ref e);
                Exp right = SubExpr(prio[1]);
                if (right.K == Kind.Nil || right.K == Kind.True || right.K == Kind.False)
                    ToNextReg(ref right);
                int o2 = ToRK(ref right), o1 = ToRK(ref e);
                FreeExp(right);
                FreeExp(e);
                switch (op)
                {
                    case "+": e = new Exp(Kind.Reloc, ABC(Op.ADD, 0, o1, o2)); break;
                    case "-": e = new Exp(Kind.Reloc, ABC(Op.SUB, 0, o1, o2)); break;
                    case "*": e = new Exp(Kind.Reloc, ABC(Op.MUL, 0, o1, o2)); break;
                    case "/": e = new Exp(Kind.Reloc, ABC(Op.DIV, 0, o1, o2)); break;
                    case "^": e = new Exp(Kind.Reloc, ABC(Op.POW, 0, o1, o2)); break;
                    default:
                    {
                        bool swap = op == ">" || op == ">=";
                        Op cmp = op == "==" || op == "~=" ? Op.EQ : op == "<" || op == ">" ? Op.LT : Op.LE;
                        ABC(cmp, op == "~=" ? 0 : 1, swap ? o2 : o1, swap ? o1 : o2);
                        ABx(Op.JMP, 0, Bias + 1);
                        int r = fs.FreeReg;
                        Reserve(1);
                        ABC(Op.LOADBOOL, r, 0, 1);
                        ABC(Op.LOADBOOL, r, 1, 0);
                        e = new Exp(Kind.Reg, r);
                        break;
                    }
                }
            }
            return e;
        }
    }
}
