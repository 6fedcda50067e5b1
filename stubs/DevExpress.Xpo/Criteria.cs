// Replacement of DevExpress XPO written for this project (see README.md): only what the project's files call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using DevExpress.Xpo;

namespace DevExpress.Data.Filtering
{
    /// <summary>A criterion evaluated in memory with the database's semantics (NULL compares false, strings ignore case).</summary>
    public abstract class CriteriaOperator
    {
        /// <summary>Property paths, = &lt;&gt; &lt; &gt;, AND, ? BETWEEN (A, B), ? parameters, 'strings' and numbers.</summary>
        public static CriteriaOperator Parse(string criteria, params object[] parameters) => new Parser(criteria, parameters).Parse();

        internal abstract object Evaluate(object row);

        internal bool Fit(object row) => Evaluate(row) is true;

        internal static int? Compare(object a, object b)
        {
            a = Normalize(a);
            b = Normalize(b);
            if (a == null || b == null) return null;
            if (IsNumber(a) && IsNumber(b))
                return a is double || a is float || b is double || b is float
                    ? Convert.ToDouble(a).CompareTo(Convert.ToDouble(b))
                    : Convert.ToDecimal(a).CompareTo(Convert.ToDecimal(b));
            if (a is string sa && b is string sb) return string.Compare(sa, sb, StringComparison.OrdinalIgnoreCase);
            if (a is Guid || b is Guid) return ((Guid)ClassInfo.ToClr(a, typeof(Guid))).CompareTo((Guid)ClassInfo.ToClr(b, typeof(Guid)));
            return System.Collections.Comparer.Default.Compare(a, ClassInfo.ToClr(b, a.GetType()));
        }

        static object Normalize(object v) => v switch
        {
            XPBaseObject o => Normalize(ClassInfo.Get(o.GetType()).KeyOf(o)),
            bool b => b ? 1 : 0,
            Enum e => Convert.ToInt64(e),
            char c => c.ToString(),
            _ => v,
        };

        static bool IsNumber(object v) => v is byte || v is sbyte || v is short || v is ushort || v is int || v is uint
            || v is long || v is ulong || v is decimal || v is double || v is float;
    }

    public class OperandValue : CriteriaOperator
    {
        public OperandValue(object value) { Value = value; }
        public object Value { get; set; }
        internal override object Evaluate(object row) => Value;
    }

    sealed class Criterion : CriteriaOperator
    {
        readonly Func<object, object> evaluate;
        public Criterion(Func<object, object> evaluate) { this.evaluate = evaluate; }
        internal override object Evaluate(object row) => evaluate(row);
    }

    sealed class Parser
    {
        static readonly Regex token = new(@"\G\s*('(?:[^']|'')*'|\d+(?:\.\d+)?|[A-Za-z_][\w.]*|<>|[=<>(),?])", RegexOptions.Compiled);
        readonly List<string> tokens = new();
        readonly object[] parameters;
        readonly string text;
        int at, parameter, end;

        public Parser(string text, object[] parameters)
        {
            this.text = text;
            this.parameters = parameters;
            for (var m = token.Match(text); m.Success; m = m.NextMatch())
            {
                tokens.Add(m.Groups[1].Value);
                end = m.Index + m.Length;
            }
        }

        public CriteriaOperator Parse()
        {
            var c = And();
            if (at < tokens.Count || end < text.TrimEnd().Length) throw new FormatException($"Cannot parse criteria '{text}'");
            return c;
        }

        string Peek => at < tokens.Count ? tokens[at] : null;
        bool Take(string t)
        {
            if (!string.Equals(Peek, t, StringComparison.OrdinalIgnoreCase)) return false;
            at++;
            return true;
        }
        void Expect(string t)
        {
            if (!Take(t)) throw new FormatException($"Expected '{t}' in criteria");
        }

        /// <summary>
        /// Joins comparisons with AND only. DevExpress criteria also accept OR, NOT and more; in
        /// this stub, any such word left over makes Parse throw FormatException.
        /// </summary>
        CriteriaOperator And()
        {
            var left = Comparison();
            while (Take("AND"))
            {
                var l = left; var r = Comparison();
                left = new Criterion(o => l.Fit(o) && r.Fit(o));
            }
            return left;
        }

        CriteriaOperator Comparison()
        {
            var left = Operand();
            if (Take("BETWEEN"))
            {
                Expect("(");
                var low = Operand();
                Expect(",");
                var high = Operand();
                Expect(")");
                return new Criterion(o => CriteriaOperator.Compare(left.Evaluate(o), low.Evaluate(o)) >= 0 && CriteriaOperator.Compare(left.Evaluate(o), high.Evaluate(o)) <= 0);
            }
            // Only =, <>, < and > are recognized here. DevExpress criteria also accept <= and >=,
            // which this stub splits into two tokens and then rejects with FormatException.
            Func<int, bool> test = Peek switch
            {
                "=" => c => c == 0,
                "<>" => c => c != 0,
                "<" => c => c < 0,
                ">" => c => c > 0,
                _ => null,
            };
            if (test == null) return left;
            at++;
            var right = Operand();
            return new Criterion(o => CriteriaOperator.Compare(left.Evaluate(o), right.Evaluate(o)) is int c && test(c));
        }

        CriteriaOperator Operand()
        {
            var t = Peek ?? throw new FormatException("Criteria ends too early");
            at++;
            if (t == "?") return new OperandValue(parameters[parameter++]);
            if (t[0] == '\'') return new OperandValue(t[1..^1].Replace("''", "'"));
            if (char.IsDigit(t[0])) return new OperandValue(decimal.Parse(t, CultureInfo.InvariantCulture));
            var path = t.Split('.');
            return new Criterion(o =>
            {
                foreach (var name in path)
                    o = o == null ? null : (o.GetType().GetProperty(name) ?? throw new ArgumentException($"{o.GetType().Name} has no property '{name}'")).GetValue(o);
                return o;
            });
        }
    }
}
