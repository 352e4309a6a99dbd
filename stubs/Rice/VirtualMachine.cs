// Stand-in for Rice.dll: the evaluator of a parsed Rice program (../../shared/rice-standin.md,
// sections 2 and 3). See ../../README.md.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rice
{
    public class VirtualMachine
    {
        public string SourceFileName { get; private set; }
        readonly string[] _lines;
        internal readonly Dictionary<string, ClassDef> Classes;
        internal readonly Rclass Main;

        // The statement being run and its class, for each thread (handlers run on other threads).
        [ThreadStatic] internal static int Line;
        [ThreadStatic] static string _class;

        internal VirtualMachine(string path, string source)
        {
            SourceFileName = path;
            _lines = source.Split('\n');
            Classes = new Parser(this, source).ParseProgram();
            if (!Classes.ContainsKey("main"))
            {
                throw Fill(new VirtualMachineNoClassException("A program needs the class main.", "main"), 0);
            }
            Main = Create(Classes["main"], new List<Rtype>());
        }

        public RtypeException GetRtypeException(string message)
        {
            return GetRtypeException(message, "");
        }

        public RtypeException GetRtypeException(string message, string name)
        {
            var e = Fill(new RtypeException(message), Line);
            e.Name = name;
            return e;
        }

        internal T Fill<T>(T e, int line) where T : RiceException
        {
            e.SourceFile = SourceFileName;
            e.NumberOfLine = line;
            e.StringOfLine = line > 0 && line <= _lines.Length ? _lines[line - 1].Trim() : "";
            e.ClassName = _class ?? "";
            return e;
        }

        RtypeException Missing(string context, Rtype obj, string signature)
        {
            var e = GetRtypeException("No " + context + " " + signature + " in class " + obj.TypeName + ".");
            e.ObjectType = obj.TypeName;
            e.Context = context;
            e.Signature = signature;
            return e;
        }

        internal Rtype Invoke(Rclass target, string signature, Queue<Rtype> args)
        {
            MemberDef m;
            if (!target.Def.Methods.TryGetValue(signature, out m) || !m.Open)
            {
                throw Missing("method", target, signature);
            }
            return Run(target, m, args.ToList());
        }

        internal Rtype Run(Rclass self, MemberDef m, IList<Rtype> args)
        {
            int line = Line;
            string cls = _class;
            try
            {
                _class = self.Def.Name;
                var frame = new Frame(this, self);
                for (int i = 0; i < m.Params.Count; i++)
                {
                    frame.Declare(m.Params[i].Value, args[i]);
                }
                frame.Block(m.Body);
                return frame.Result ?? new Rvoid();
            }
            finally
            {
                Line = line;
                _class = cls;
            }
        }

        internal Rclass Create(ClassDef def, List<Rtype> args)
        {
            var rc = new Rclass(def);
            foreach (var field in def.Fields)
            {
                rc.Fields[field.Value] = Default(field.Key, true);
            }
            string signature = Signature.Of(def.Name, args);
            MemberDef fitter;
            if (def.Fitters.TryGetValue(signature, out fitter))
            {
                Run(rc, fitter, args);
            }
            else if (args.Count > 0)
            {
                throw Missing("fitter", rc, signature);
            }
            return rc;
        }

        internal Rtype Default(string type, bool field)
        {
            switch (type)
            {
                case "int": return new Rint(0);
                case "long": return new Rlong(0);
                case "real": return new Rreal(0.0);
                case "bool": return new Rbool(false);
                case "string": return new Rstring("");
            }
            if (type == "list" || type.StartsWith("list{"))
            {
                return new Rlist(new List<Rtype>(), type);
            }
            if (type == "dictionary" || type.StartsWith("dictionary{"))
            {
                return new Rdictionary(new Dictionary<string, Rtype>(), type.Length > 10 ? type.Substring(11, type.Length - 12) : "", true);
            }
            PlainProtoTypeGetter getter = RiceManager.BuiltIn(type);
            if (getter != null)
            {
                return getter()._replica(this);
            }
            if (field || Classes.ContainsKey(type))
            {
                return new Rdummy();
            }
            throw Fill(new VirtualMachineNoClassException("No such class: " + type + ".", type), Line);
        }

        internal Rtype New(string type, List<Rtype> args)
        {
            ClassDef def;
            if (Classes.TryGetValue(type, out def))
            {
                return Create(def, args);
            }
            PlainProtoTypeGetter getter = RiceManager.BuiltIn(type);
            Rtype obj = getter != null ? getter()._replica(this) : Default(type, false);
            string signature = Signature.Of(type, args);
            if (getter == null && args.Count == 0)
            {
                return obj;
            }
            if (!obj._fitter(signature, this, new Queue<Rtype>(args)))
            {
                throw Missing("fitter", obj, signature);
            }
            return obj;
        }

        internal Rtype Get(Frame f, Rtype obj, string name)
        {
            if (name == "TypeName") return new Rstring(obj.TypeName);
            if (name == "Fitted") return obj.Fitted(this);
            Rtype r = null;
            if (obj is Rclass rc)
            {
                MemberDef g;
                if (rc.Def.Getters.TryGetValue(name, out g) && (g.Open || f.Self.Def == rc.Def))
                {
                    r = Run(rc, g, new List<Rtype>());
                }
                else if (f.Self.Def == rc.Def)
                {
                    lock (rc.Fields) rc.Fields.TryGetValue(name, out r);
                }
            }
            else
            {
                r = obj._getter(name, this);
            }
            return r ?? throw Missing("getter", obj, name);
        }

        internal void Set(Frame f, Rtype obj, string name, Rtype value)
        {
            string signature = name + "(" + value.TypeName + ")";
            if (obj is Rclass rc)
            {
                MemberDef s;
                if (rc.Def.Setters.TryGetValue(signature, out s) && (s.Open || f.Self.Def == rc.Def))
                {
                    Run(rc, s, new List<Rtype> { value });
                    return;
                }
                lock (rc.Fields)
                {
                    if (f.Self.Def == rc.Def && rc.Fields.ContainsKey(name))
                    {
                        rc.Fields[name] = value;
                        return;
                    }
                }
            }
            else if (obj._setter(signature, this, value))
            {
                return;
            }
            throw Missing("setter", obj, signature);
        }

        internal Rtype Call(Frame f, Rtype obj, string name, List<Rtype> args)
        {
            string signature = Signature.Of(name, args);
            if (obj is Rclass rc)
            {
                MemberDef m;
                if (rc.Def.Methods.TryGetValue(signature, out m) && (m.Open || f.Self.Def == rc.Def))
                {
                    return Run(rc, m, args);
                }
                throw Missing("method", obj, signature);
            }
            return obj._method(signature, this, new Queue<Rtype>(args)) ?? throw Missing("method", obj, signature);
        }
    }

    internal enum Flow { Normal, Break, Continue, Return }

    internal class Frame
    {
        public readonly VirtualMachine Vm;
        public readonly Rclass Self;
        public Rtype Result;
        readonly List<Dictionary<string, Rtype>> _scopes = new List<Dictionary<string, Rtype>> { new Dictionary<string, Rtype>() };

        public Frame(VirtualMachine vm, Rclass self)
        {
            Vm = vm;
            Self = self;
        }

        public void Declare(string name, Rtype value)
        {
            _scopes[_scopes.Count - 1][name] = value;
        }

        public Flow Block(List<Stmt> body)
        {
            _scopes.Add(new Dictionary<string, Rtype>());
            try
            {
                foreach (Stmt s in body)
                {
                    VirtualMachine.Line = s.Line;
                    Flow flow;
                    try
                    {
                        flow = s.Exec(this);
                    }
                    catch (Exception e) when (!(e is RiceException))
                    {
                        throw Vm.Fill(new UnknownException(e), s.Line);
                    }
                    if (flow != Flow.Normal) return flow;
                }
                return Flow.Normal;
            }
            finally
            {
                _scopes.RemoveAt(_scopes.Count - 1);
            }
        }

        public Rtype Lookup(string name)
        {
            Rtype value;
            for (int i = _scopes.Count - 1; i >= 0; i--)
            {
                if (_scopes[i].TryGetValue(name, out value)) return value;
            }
            lock (Self.Fields)
            {
                if (Self.Fields.TryGetValue(name, out value)) return value;
            }
            MemberDef getter;
            if (Self.Def.Getters.TryGetValue(name, out getter)) return Vm.Run(Self, getter, new List<Rtype>());
            PlainProtoTypeGetter constant = RiceManager.Const(name);
            if (constant != null) return constant();
            throw Vm.Fill(new VirtualMachineException("Unknown name: " + name + "."), VirtualMachine.Line);
        }

        public void Assign(string name, Rtype value)
        {
            for (int i = _scopes.Count - 1; i >= 0; i--)
            {
                if (_scopes[i].ContainsKey(name)) { _scopes[i][name] = value; return; }
            }
            lock (Self.Fields)
            {
                if (Self.Fields.ContainsKey(name)) { Self.Fields[name] = value; return; }
            }
            throw Vm.Fill(new VirtualMachineException("Unknown variable: " + name + "."), VirtualMachine.Line);
        }

        public bool Truth(Expr e)
        {
            Rtype v = e.Eval(this);
            if (v is Rbool b) return b;
            throw Vm.GetRtypeException("A bool expected, found " + v.TypeName + ".");
        }
    }

    internal abstract class Stmt
    {
        public int Line;
        public abstract Flow Exec(Frame f);
    }

    internal class DeclStmt : Stmt
    {
        public string Type, Name;
        public Expr Init;
        public override Flow Exec(Frame f) { f.Declare(Name, Init != null ? Init.Eval(f) : f.Vm.Default(Type, false)); return Flow.Normal; }
    }

    internal class AssignStmt : Stmt
    {
        public Expr Target, Value;
        public override Flow Exec(Frame f)
        {
            if (Target is MemberExpr m)
            {
                Rtype obj = m.Target.Eval(f);
                f.Vm.Set(f, obj, m.Name, Value.Eval(f));
            }
            else
            {
                f.Assign(((NameExpr)Target).Name, Value.Eval(f));
            }
            return Flow.Normal;
        }
    }

    internal class ExprStmt : Stmt
    {
        public Expr Value;
        public override Flow Exec(Frame f) { Value.Eval(f); return Flow.Normal; }
    }

    internal class ReturnStmt : Stmt
    {
        public Expr Value;
        public override Flow Exec(Frame f) { f.Result = Value != null ? Value.Eval(f) : new Rvoid(); return Flow.Return; }
    }

    internal class JumpStmt : Stmt
    {
        public bool Break;
        public override Flow Exec(Frame f) { return Break ? Flow.Break : Flow.Continue; }
    }

    internal class IfStmt : Stmt
    {
        public readonly List<KeyValuePair<Expr, List<Stmt>>> Branches = new List<KeyValuePair<Expr, List<Stmt>>>();
        public List<Stmt> Else;
        public override Flow Exec(Frame f)
        {
            foreach (var branch in Branches)
            {
                if (f.Truth(branch.Key)) return f.Block(branch.Value);
            }
            return Else != null ? f.Block(Else) : Flow.Normal;
        }
    }

    internal class WhileStmt : Stmt
    {
        public Expr Cond;
        public List<Stmt> Body;
        public override Flow Exec(Frame f)
        {
            while (f.Truth(Cond))
            {
                Flow flow = f.Block(Body);
                if (flow == Flow.Break) break;
                if (flow == Flow.Return) return flow;
            }
            return Flow.Normal;
        }
    }

    internal abstract class Expr
    {
        public abstract Rtype Eval(Frame f);
    }

    internal class LiteralExpr : Expr
    {
        public Rtype Value;
        public override Rtype Eval(Frame f) { return Value; }
    }

    internal class ThisExpr : Expr
    {
        public override Rtype Eval(Frame f) { return f.Self; }
    }

    internal class NameExpr : Expr
    {
        public string Name;
        public override Rtype Eval(Frame f) { return f.Lookup(Name); }
    }

    internal class MemberExpr : Expr
    {
        public Expr Target;
        public string Name;
        public override Rtype Eval(Frame f) { return f.Vm.Get(f, Target.Eval(f), Name); }
    }

    internal class CallExpr : Expr
    {
        public Expr Target;
        public string Name;
        public List<Expr> Args;
        public override Rtype Eval(Frame f)
        {
            Rtype obj = Target != null ? Target.Eval(f) : f.Self;
            return f.Vm.Call(f, obj, Name, Args.Select(a => a.Eval(f)).ToList());
        }
    }

    internal class NewExpr : Expr
    {
        public string Type;
        public List<Expr> Args;
        public override Rtype Eval(Frame f) { return f.Vm.New(Type, Args.Select(a => a.Eval(f)).ToList()); }
    }

    internal class UnaryExpr : Expr
    {
        public string Op;
        public Expr Operand;
        public override Rtype Eval(Frame f)
        {
            Rtype v = Operand.Eval(f);
            if (Op == "!" && v is Rbool b) return new Rbool(!b);
            if (Op == "-" && v is Rint i) return new Rint(-i);
            if (Op == "-" && v is Rlong l) return new Rlong(-l);
            if (Op == "-" && v is Rreal r) return new Rreal(-r);
            throw f.Vm.GetRtypeException("Operator " + Op + " is not defined for " + v.TypeName + ".");
        }
    }

    internal class BinaryExpr : Expr
    {
        public string Op;
        public Expr Left, Right;

        public override Rtype Eval(Frame f)
        {
            Rtype a = Left.Eval(f), b = Right.Eval(f);
            Rtype r = Apply(a, b);
            return r ?? throw f.Vm.GetRtypeException("Operator " + Op + " is not defined for " + a.TypeName + " and " + b.TypeName + ".");
        }

        static bool IsNumber(Rtype v) { return v is Rint || v is Rlong || v is Rreal; }
        static double Real(Rtype v) { return v is Rint i ? i : v is Rlong l ? l : (double)(Rreal)v; }
        static long Long(Rtype v) { return v is Rint i ? i : (long)(Rlong)v; }

        Rtype Apply(Rtype a, Rtype b)
        {
            if (a is Rbool x && b is Rbool y)
            {
                switch (Op)
                {
                    case "&": return new Rbool(x && y);
                    case "|": return new Rbool(x || y);
                    case "==": return new Rbool(x.Value == y.Value);
                    case "!=": return new Rbool(x.Value != y.Value);
                }
                return null;
            }
            if (a is Rstring s && b is Rstring t)
            {
                switch (Op)
                {
                    case "+": return new Rstring(s.Value + t.Value);
                    case "==": return new Rbool(s.Value == t.Value);
                    case "!=": return new Rbool(s.Value != t.Value);
                }
                return null;
            }
            if (IsNumber(a) && IsNumber(b))
            {
                if (a is Rreal || b is Rreal)
                {
                    double p = Real(a), q = Real(b);
                    switch (Op)
                    {
                        case "+": return new Rreal(p + q);
                        case "-": return new Rreal(p - q);
                        case "*": return new Rreal(p * q);
                        case "/": return new Rreal(p / q);
                        case "%": return new Rreal(p % q);
                    }
                    return Compare(p.CompareTo(q));
                }
                long m = Long(a), n = Long(b);
                long v;
                switch (Op)
                {
                    case "+": v = m + n; break;
                    case "-": v = m - n; break;
                    case "*": v = m * n; break;
                    case "/": v = m / n; break;
                    case "%": v = m % n; break;
                    default: return Compare(m.CompareTo(n));
                }
                return a is Rlong || b is Rlong ? (Rtype)new Rlong(v) : new Rint((int)v);
            }
            switch (Op)
            {
                case "==": return new Rbool(ReferenceEquals(a, b));
                case "!=": return new Rbool(!ReferenceEquals(a, b));
            }
            return null;
        }

        Rtype Compare(int c)
        {
            switch (Op)
            {
                case "<": return new Rbool(c < 0);
                case "<=": return new Rbool(c <= 0);
                case ">": return new Rbool(c > 0);
                case ">=": return new Rbool(c >= 0);
                case "==": return new Rbool(c == 0);
                case "!=": return new Rbool(c != 0);
            }
            return null;
        }
    }
}
