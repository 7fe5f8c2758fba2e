// Stand-in for the base of the Operations Manager SDK's criteria classes. A criteria string is a
// condition on the public properties of the items queried: Name = 'x', <>, !=, <, >, <=, >=,
// LIKE 'a%' (% and _), IN ('a', 'b'), IS [NOT] NULL, combined with NOT, AND, OR and parentheses;
// an empty string matches everything. Values compare as versions, dates or numbers where the
// property holds one, else as text ignoring case; '' is a quote inside a quoted value.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Microsoft.EnterpriseManagement.Common
{
    public abstract class QueryCriteria
    {
        readonly Func<Func<string, object>, bool> _condition;

        protected QueryCriteria(string criteria)
        {
            _condition = new Parser(criteria).Parse();
        }

        /// <summary>
        /// Evaluates the condition here, in the process, against the item's public instance
        /// properties, which are looked up by name ignoring case; a name with no such property
        /// reads as null. The SDK's criteria are evaluated by the management server instead.
        /// </summary>
        internal bool Match(object item)
        {
            return _condition(name => item.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)?.GetValue(item, null));
        }

        sealed class Parser
        {
            readonly string _criteria;
            readonly List<string> _tokens;
            int _position;

            internal Parser(string criteria)
            {
                _criteria = criteria ?? "";
                _tokens = Regex.Matches(_criteria, @"\s*('(?:[^']|'')*'|<>|!=|<=|>=|[=<>(),]|[^\s=<>!(),']+)").Cast<System.Text.RegularExpressions.Match>()
                    .Select(m => m.Groups[1].Value).ToList();
            }

            internal Func<Func<string, object>, bool> Parse()
            {
                if (_tokens.Count == 0)
                    return values => true;
                var condition = Or();
                if (_position != _tokens.Count)
                    throw Invalid();
                return condition;
            }

            Exception Invalid()
            {
                return new ArgumentException("Invalid criteria: " + _criteria);
            }

            bool Accept(string token)
            {
                if (_position < _tokens.Count && string.Equals(_tokens[_position], token, StringComparison.OrdinalIgnoreCase))
                {
                    _position++;
                    return true;
                }
                return false;
            }

            void Expect(string token)
            {
                if (!Accept(token))
                    throw Invalid();
            }

            string Next()
            {
                if (_position == _tokens.Count)
                    throw Invalid();
                return _tokens[_position++];
            }

            string Value()
            {
                var token = Next();
                return token.StartsWith("'") ? token.Substring(1, token.Length - 2).Replace("''", "'") : token;
            }

            Func<Func<string, object>, bool> Or()
            {
                var condition = And();
                while (Accept("OR"))
                {
                    Func<Func<string, object>, bool> left = condition, right = And();
                    condition = values => left(values) || right(values);
                }
                return condition;
            }

            Func<Func<string, object>, bool> And()
            {
                var condition = Not();
                while (Accept("AND"))
                {
                    Func<Func<string, object>, bool> left = condition, right = Not();
                    condition = values => left(values) && right(values);
                }
                return condition;
            }

            Func<Func<string, object>, bool> Not()
            {
                if (Accept("NOT"))
                {
                    var condition = Not();
                    return values => !condition(values);
                }
                if (Accept("("))
                {
                    var condition = Or();
                    Expect(")");
                    return condition;
                }
                return Comparison();
            }

            Func<Func<string, object>, bool> Comparison()
            {
                var name = Next();
                if (Accept("IS"))
                {
                    var isNot = Accept("NOT");
                    Expect("NULL");
                    return values => (values(name) == null) != isNot;
                }
                var negated = Accept("NOT");
                if (Accept("IN"))
                {
                    Expect("(");
                    var list = new List<string>();
                    do list.Add(Value()); while (Accept(","));
                    Expect(")");
                    return values => list.Any(v => Compare(values(name), v) == 0) != negated;
                }
                if (Accept("LIKE"))
                {
                    var pattern = new Regex("^" + Regex.Escape(Value()).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    return values => values(name) != null && pattern.IsMatch(Convert.ToString(values(name), CultureInfo.InvariantCulture)) != negated;
                }
                if (negated)
                    throw Invalid();
                var op = Next();
                var value = Value();
                Func<int, bool> test;
                switch (op)
                {
                    case "=": test = c => c == 0; break;
                    case "<>": case "!=": test = c => c != 0; break;
                    case "<": test = c => c < 0; break;
                    case ">": test = c => c > 0; break;
                    case "<=": test = c => c <= 0; break;
                    case ">=": test = c => c >= 0; break;
                    default: throw Invalid();
                }
                return values =>
                {
                    var comparison = Compare(values(name), value);
                    return comparison.HasValue && test(comparison.Value);
                };
            }

            static int? Compare(object actual, string value)
            {
                double a, b;
                if (actual == null)
                    return null;
                if (actual is Version)
                    return ((Version)actual).CompareTo(Version.Parse(value));
                if (actual is DateTime)
                    return ((DateTime)actual).CompareTo(DateTime.Parse(value, CultureInfo.InvariantCulture));
                if (!(actual is string) && double.TryParse(Convert.ToString(actual, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out a)
                    && double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out b))
                    return a.CompareTo(b);
                return string.Compare(Convert.ToString(actual, CultureInfo.InvariantCulture), value, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
