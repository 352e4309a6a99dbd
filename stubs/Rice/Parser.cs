// Stand-in for Rice.dll: tokenizer and parser of the Rice subset that this project's scripts use
// (../../shared/rice-standin.md, section 3). See ../../README.md.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Rice
{
    internal enum Tk { Ident, Int, Long, Real, Str, Sym, End }

    internal class Token
    {
        public Tk Kind;
        public string Text;
        public int Line;
    }

    internal class ClassDef
    {
        public string Name;
        public readonly List<KeyValuePair<string, string>> Fields = new List<KeyValuePair<string, string>>();
        public readonly Dictionary<string, MemberDef> Fitters = new Dictionary<string, MemberDef>();
        public readonly Dictionary<string, MemberDef> Setters = new Dictionary<string, MemberDef>();
        public readonly Dictionary<string, MemberDef> Getters = new Dictionary<string, MemberDef>();
        public readonly Dictionary<string, MemberDef> Methods = new Dictionary<string, MemberDef>();
    }

    internal class MemberDef
    {
        public bool Open;
        public string Name;
        public readonly List<KeyValuePair<string, string>> Params = new List<KeyValuePair<string, string>>();
        public List<Stmt> Body;
        public string Signature { get { return Name + "(" + string.Join(",", Params.Select(p => p.Key)) + ")"; } }
    }

    internal class Parser
    {
        static readonly string[] Symbols = { "==", "!=", "<=", ">=", "(", ")", "{", "}", ",", ";", ".", "=", "<", ">", "+", "-", "*", "/", "%", "!", "&", "|" };

        readonly List<Token> _tokens = new List<Token>();
        readonly VirtualMachine _vm;
        int _pos;

        public Parser(VirtualMachine vm, string source)
        {
            _vm = vm;
            Tokenize(source);
        }

        void Tokenize(string s)
        {
            int i = 0, line = 1;
            while (i < s.Length)
            {
                char c = s[i];
                if (c == '\n') { line++; i++; continue; }
                if (char.IsWhiteSpace(c) || c == '\uFEFF') { i++; continue; }
                if (c == '/' && i + 1 < s.Length && s[i + 1] == '/')
                {
                    while (i < s.Length && s[i] != '\n') i++;
                    continue;
                }
                var t = new Token { Line = line };
                int start = i;
                if (char.IsLetter(c) || c == '_')
                {
                    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_')) i++;
                    t.Kind = Tk.Ident;
                    t.Text = s.Substring(start, i - start);
                }
                else if (char.IsDigit(c))
                {
                    while (i < s.Length && char.IsDigit(s[i])) i++;
                    t.Kind = Tk.Int;
                    if (i + 1 < s.Length && s[i] == '.' && char.IsDigit(s[i + 1]))
                    {
                        i++;
                        while (i < s.Length && char.IsDigit(s[i])) i++;
                        t.Kind = Tk.Real;
                    }
                    t.Text = s.Substring(start, i - start);
                    if (t.Kind == Tk.Int && i < s.Length && s[i] == 'L') { t.Kind = Tk.Long; i++; }
                }
                else if (c == '"')
                {
                    var sb = new StringBuilder();
                    i++;
                    while (true)
                    {
                        if (i >= s.Length || s[i] == '\n') throw _vm.Fill(new TokenizerException("Unterminated string.", s.Substring(start, i - start)), line);
                        if (s[i] == '"') { i++; break; }
                        if (s[i] == '\\' && i + 1 < s.Length)
                        {
                            char e = s[i + 1];
                            sb.Append(e == 'n' ? '\n' : e == 't' ? '\t' : e);
                            i += 2;
                            continue;
                        }
                        sb.Append(s[i++]);
                    }
                    t.Kind = Tk.Str;
                    t.Text = sb.ToString();
                }
                else
                {
                    string sym = Symbols.FirstOrDefault(x => string.CompareOrdinal(s, i, x, 0, x.Length) == 0);
                    if (sym == null) throw _vm.Fill(new TokenizerException("Unknown token.", c.ToString()), line);
                    i += sym.Length;
                    t.Kind = Tk.Sym;
                    t.Text = sym;
                }
                _tokens.Add(t);
            }
            _tokens.Add(new Token { Kind = Tk.End, Text = "end of file", Line = line });
        }

        Token Peek(int ahead = 0) { return _tokens[Math.Min(_pos + ahead, _tokens.Count - 1)]; }
        Token Next() { return _tokens[Math.Min(_pos++, _tokens.Count - 1)]; }
        bool Is(string text, int ahead = 0) { var t = Peek(ahead); return t.Kind != Tk.Str && t.Text == text; }
        bool IsAny(params string[] texts) { return texts.Any(x => Is(x)); }

        Exception Error(string message, Token t = null)
        {
            return _vm.Fill(new InterPreterException(message), (t ?? Peek()).Line);
        }

        Token Expect(string text)
        {
            if (!Is(text)) throw Error("'" + text + "' expected, found '" + Peek().Text + "'.");
            return Next();
        }

        string Ident()
        {
            if (Peek().Kind != Tk.Ident) throw Error("A name expected, found '" + Peek().Text + "'.");
            return Next().Text;
        }

        string ClassName()
        {
            string name = Ident();
            if (Is("{"))
            {
                Next();
                name += "{" + ClassName() + "}";
                Expect("}");
            }
            return name;
        }

        public Dictionary<string, ClassDef> ParseProgram()
        {
            var classes = new Dictionary<string, ClassDef>();
            while (Peek().Kind != Tk.End)
            {
                Expect("class");
                var def = new ClassDef { Name = Ident() };
                while (!IsAny("endclass", "ec"))
                {
                    if (Peek().Kind == Tk.End) throw Error("'endclass' expected.");
                    ParseMember(def);
                }
                Next();
                classes[def.Name] = def;
            }
            return classes;
        }

        void ParseMember(ClassDef def)
        {
            if (!IsAny("open", "closed"))
            {
                string type = ClassName();
                def.Fields.Add(new KeyValuePair<string, string>(type, Ident()));
                Expect(";");
                return;
            }
            var m = new MemberDef { Open = Next().Text == "open" };
            Token kind = Next();
            switch (kind.Text)
            {
                case "fitter":
                    m.Name = Ident();
                    Params(m);
                    m.Body = Block("endfitter", "ef");
                    def.Fitters[m.Signature] = m;
                    break;
                case "setter":
                    m.Name = Ident();
                    Params(m);
                    m.Body = Block("endsetter", "es");
                    def.Setters[m.Signature] = m;
                    break;
                case "getter":
                    ClassName();
                    m.Name = Ident();
                    m.Body = Block("endgetter", "eg");
                    def.Getters[m.Name] = m;
                    break;
                case "method":
                    ClassName();
                    m.Name = Ident();
                    Params(m);
                    m.Body = Block("endmethod", "em");
                    def.Methods[m.Signature] = m;
                    break;
                default:
                    throw Error("'fitter', 'setter', 'getter' or 'method' expected.", kind);
            }
        }

        void Params(MemberDef m)
        {
            Expect("(");
            while (!Is(")"))
            {
                if (m.Params.Count > 0) Expect(",");
                string type = ClassName();
                m.Params.Add(new KeyValuePair<string, string>(type, Ident()));
            }
            Next();
        }

        List<Stmt> Block(params string[] ends)
        {
            List<Stmt> body = Until(ends);
            Next();
            return body;
        }

        List<Stmt> Until(params string[] ends)
        {
            var body = new List<Stmt>();
            while (!IsAny(ends))
            {
                if (Peek().Kind == Tk.End) throw Error("'" + ends[0] + "' expected.");
                body.Add(Statement());
            }
            return body;
        }

        Stmt Statement()
        {
            Token t = Peek();
            Stmt s;
            if (Is("if"))
            {
                var st = new IfStmt();
                do
                {
                    Next();
                    Expect("(");
                    Expr cond = Expression();
                    Expect(")");
                    st.Branches.Add(new KeyValuePair<Expr, List<Stmt>>(cond, Until("elseif", "else", "endif", "ei")));
                } while (Is("elseif"));
                if (Is("else")) { Next(); st.Else = Until("endif", "ei"); }
                Next();
                s = st;
            }
            else if (Is("while"))
            {
                Next();
                Expect("(");
                var st = new WhileStmt { Cond = Expression() };
                Expect(")");
                st.Body = Block("endwhile", "ew");
                s = st;
            }
            else if (Is("return"))
            {
                Next();
                s = new ReturnStmt { Value = Is(";") ? null : Expression() };
                Expect(";");
            }
            else if (Is("break") || Is("continue"))
            {
                s = new JumpStmt { Break = Next().Text == "break" };
                Expect(";");
            }
            else if (t.Kind == Tk.Ident && (Peek(1).Kind == Tk.Ident || Is("{", 1)))
            {
                var st = new DeclStmt { Type = ClassName(), Name = Ident() };
                if (Is("=")) { Next(); st.Init = Expression(); }
                Expect(";");
                s = st;
            }
            else
            {
                Expr e = Expression();
                if (Is("="))
                {
                    Next();
                    if (!(e is NameExpr || e is MemberExpr)) throw Error("A variable or a setter expected before '='.", t);
                    s = new AssignStmt { Target = e, Value = Expression() };
                }
                else
                {
                    s = new ExprStmt { Value = e };
                }
                Expect(";");
            }
            s.Line = t.Line;
            return s;
        }

        static readonly string[][] Levels =
        {
            new[] { "|" }, new[] { "&" }, new[] { "==", "!=" }, new[] { "<", "<=", ">", ">=" }, new[] { "+", "-" }, new[] { "*", "/", "%" },
        };

        Expr Expression(int level = 0)
        {
            if (level == Levels.Length) return Unary();
            Expr left = Expression(level + 1);
            while (Peek().Kind == Tk.Sym && Levels[level].Contains(Peek().Text))
            {
                string op = Next().Text;
                left = new BinaryExpr { Op = op, Left = left, Right = Expression(level + 1) };
            }
            return left;
        }

        Expr Unary()
        {
            if (Is("-") || Is("!"))
            {
                string op = Next().Text;
                return new UnaryExpr { Op = op, Operand = Unary() };
            }
            Expr e = Primary();
            while (Is("."))
            {
                Next();
                string name = Ident();
                e = Is("(") ? (Expr)new CallExpr { Target = e, Name = name, Args = Args() } : new MemberExpr { Target = e, Name = name };
            }
            return e;
        }

        List<Expr> Args()
        {
            var args = new List<Expr>();
            Expect("(");
            while (!Is(")"))
            {
                if (args.Count > 0) Expect(",");
                args.Add(Expression());
            }
            Next();
            return args;
        }

        Expr Primary()
        {
            Token t = Next();
            switch (t.Kind)
            {
                case Tk.Int: return new LiteralExpr { Value = new Rint(int.Parse(t.Text, CultureInfo.InvariantCulture)) };
                case Tk.Long: return new LiteralExpr { Value = new Rlong(long.Parse(t.Text, CultureInfo.InvariantCulture)) };
                case Tk.Real: return new LiteralExpr { Value = new Rreal(double.Parse(t.Text, CultureInfo.InvariantCulture)) };
                case Tk.Str: return new LiteralExpr { Value = new Rstring(t.Text) };
            }
            if (t.Text == "(")
            {
                Expr e = Expression();
                Expect(")");
                return e;
            }
            if (t.Kind != Tk.Ident) throw Error("An expression expected, found '" + t.Text + "'.", t);
            switch (t.Text)
            {
                case "true": return new LiteralExpr { Value = new Rbool(true) };
                case "false": return new LiteralExpr { Value = new Rbool(false) };
                case "this": return new ThisExpr();
                case "new": return new NewExpr { Type = ClassName(), Args = Args() };
            }
            return Is("(") ? (Expr)new CallExpr { Name = t.Text, Args = Args() } : new NameExpr { Name = t.Text };
        }
    }
}
