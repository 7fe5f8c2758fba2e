/*
 * Turns a filter string into a tree of nodes and evaluates that tree against records.
 * ExpressionParser tokenizes by hand: Next skips whitespace and tries each matcher on the current
 * position, while the recursive Parse methods consume the single lookahead token held in m_token
 * and m_value, from lowest precedence (or) down to operands. ExpressionExcecutor walks the
 * finished tree, asking the record for each identifier's value and comparing values with loose
 * typing. StringLiteralEncoder prepares values so they can be placed between quotes inside such a
 * filter.
 */
using System;
using System.Globalization;
using System.Text;

namespace Cyleno.EMS.ClientAPI
{
    /// <summary>
    /// A node of a parsed filter expression.
    /// </summary>
    public abstract class ExpressionNode
    {
        /// <summary>
        /// Eval switches on this value to decide which node class to cast to.
        /// </summary>
        public abstract NodeType Type { get; }
    }

    internal sealed class BinaryNode : ExpressionNode
    {
        public readonly string Operator;
        public readonly ExpressionNode Left;
        public readonly ExpressionNode Right;

        public BinaryNode(string op, ExpressionNode left, ExpressionNode right)
        {
            Operator = op;
            Left = left;
            Right = right;
        }

        public override NodeType Type { get { return NodeType.Binary; } }
    }

    internal sealed class IdNode : ExpressionNode
    {
        public readonly string Name;

        public IdNode(string name) { Name = name; }

        public override NodeType Type { get { return NodeType.Id; } }
    }

    internal sealed class LiteralNode : ExpressionNode
    {
        public readonly object Value;
        /// <summary>
        /// Tells Bool, Null, Numeric (a long), Float (a double) and Str (a string) literals apart.
        /// </summary>
        public readonly ValType ValueType;

        public LiteralNode(object value, ValType valueType)
        {
            Value = value;
            ValueType = valueType;
        }

        public override NodeType Type { get { return NodeType.Literal; } }
    }

    /// <summary>
    /// Parses filters such as "Level='EnterpriseManager' and Name='x'": comparisons
    /// (=, !=, &lt;&gt;, &lt;, &gt;, &lt;=, &gt;=) of property names and literals (quoted strings with
    /// backslash escapes, numbers, true, false, null), joined by and/or, with parentheses.
    /// </summary>
    public sealed class ExpressionParser
    {
        /// <summary>
        /// The whole expression; m_pos is the scanning cursor within it.
        /// </summary>
        private readonly string m_text;
        private readonly Matches[] m_matchers;
        private int m_pos;
        /// <summary>
        /// The current lookahead token and its text, filled by Next and read by the Parse methods
        /// before they advance.
        /// </summary>
        private Tokens m_token;
        private string m_value;

        public ExpressionParser(string expression)
        {
            if (expression == null)
            {
                throw new ArgumentNullException("expression");
            }
            m_text = expression;
            // Matchers run in this order and the first that accepts wins. Each matcher that
            // rejects leaves m_pos where it was, so the next one starts at the same character.
            m_matchers = new Matches[] { MatchName, MatchNumber, MatchString, MatchOperator };
        }

        public ExpressionNode Parse()
        {
            // Resetting the cursor allows Parse to be called again on the same instance. The first
            // Next loads the opening token.
            m_pos = 0;
            Next();
            ExpressionNode root = ParseOr();
            // Rejects trailing text. For example, "a=1 b" parses a=1, then fails here on Name 'b'.
            Expect(Tokens.EOS, null);
            return root;
        }

        /// <summary>
        /// "or" binds loosest and "and" tighter, both left-associative. For example, "a=1 or b=2
        /// and c=3" becomes or(a=1, and(b=2, c=3)).
        /// </summary>
        private ExpressionNode ParseOr()
        {
            ExpressionNode left = ParseAnd();
            while (m_token == Tokens.BinaryOp && m_value == "or")
            {
                Next();
                left = new BinaryNode("or", left, ParseAnd());
            }
            return left;
        }

        private ExpressionNode ParseAnd()
        {
            ExpressionNode left = ParseComparison();
            while (m_token == Tokens.BinaryOp && m_value == "and")
            {
                Next();
                left = new BinaryNode("and", left, ParseComparison());
            }
            return left;
        }

        private ExpressionNode ParseComparison()
        {
            ExpressionNode left = ParseOperand();
            // Allows at most one comparison per operand pair, so "a<b<c" parses a<b and then fails
            // at the end-of-stream check on the second '<'.
            if (m_token == Tokens.BinaryOp && m_value != "and" && m_value != "or")
            {
                string op = m_value;
                Next();
                return new BinaryNode(op, left, ParseOperand());
            }
            return left;
        }

        private ExpressionNode ParseOperand()
        {
            // Captured before Next overwrites m_value with the following token's text.
            string value = m_value;
            switch (m_token)
            {
                case Tokens.ZeroOp:
                    if (value == "(")
                    {
                        Next();
                        ExpressionNode inner = ParseOr();
                        Expect(Tokens.ZeroOp, ")");
                        return inner;
                    }
                    // A ")" here, where an operand is expected, falls through to the error below.
                    break;
                case Tokens.Name:
                    Next();
                    // The keywords true, false and null match in any case; other names keep their
                    // original spelling for record lookup.
                    switch (value.ToLowerInvariant())
                    {
                        case "true": return new LiteralNode(true, ValType.Bool);
                        case "false": return new LiteralNode(false, ValType.Bool);
                        case "null": return new LiteralNode(null, ValType.Null);
                        default: return new IdNode(value);
                    }
                case Tokens.Numeric:
                    Next();
                    // The token already includes any leading minus. A value outside the long range
                    // makes long.Parse throw OverflowException.
                    return new LiteralNode(long.Parse(value, CultureInfo.InvariantCulture), ValType.Numeric);
                case Tokens.Float:
                    Next();
                    return new LiteralNode(double.Parse(value, CultureInfo.InvariantCulture), ValType.Float);
                case Tokens.StringConst:
                    Next();
                    return new LiteralNode(value, ValType.Str);
            }
            // Reached for an Unknown character, the end of input, or an operator where an operand
            // belongs.
            throw new FormatException(string.Format(Resources.AstParserExpectedIDStringOrNumeric, Describe()));
        }

        private void Expect(Tokens token, string value)
        {
            // A null value accepts any text of the given token type.
            if (m_token != token || (value != null && value != m_value))
            {
                throw new FormatException(string.Format(Resources.AstParserUnexpectedToken, value ?? token.ToString(), Describe()));
            }
            Next();
        }

        private string Describe()
        {
            // The position shown is where scanning stopped, just past the token; in "a=1 b" the
            // report is "Name 'b' at 5".
            return m_token == Tokens.EOS ? Tokens.EOS.ToString() : m_token + " '" + m_value + "' at " + m_pos;
        }

        private void Next()
        {
            while (m_pos < m_text.Length && char.IsWhiteSpace(m_text[m_pos]))
            {
                m_pos++;
            }
            m_value = null;
            if (m_pos >= m_text.Length)
            {
                m_token = Tokens.EOS;
                return;
            }
            foreach (Matches matcher in m_matchers)
            {
                if (matcher())
                {
                    return;
                }
            }
            // Consumes one character, such as a lone '!', so the parser can report it; no parse
            // rule accepts Unknown, so it always ends in a FormatException.
            m_token = Tokens.Unknown;
            m_value = m_text[m_pos++].ToString();
        }

        private bool MatchName()
        {
            int start = m_pos;
            // Digits are allowed only after the first character, so "x1" is one name while "1x"
            // scans as the number 1 followed by the name x.
            while (m_pos < m_text.Length && (char.IsLetter(m_text[m_pos]) || m_text[m_pos] == '_' || (m_pos > start && char.IsDigit(m_text[m_pos]))))
            {
                m_pos++;
            }
            if (m_pos == start)
            {
                return false;
            }
            m_value = m_text.Substring(start, m_pos - start);
            string keyword = m_value.ToLowerInvariant();
            // Keywords are stored in lowercase so ParseOr and ParseAnd can compare against "or"
            // and "and" exactly.
            if (keyword == "and" || keyword == "or")
            {
                m_token = Tokens.BinaryOp;
                m_value = keyword;
            }
            else
            {
                m_token = Tokens.Name;
            }
            return true;
        }

        private bool MatchNumber()
        {
            int start = m_pos;
            // A minus sign followed by no digit or point resets the cursor and rejects, leaving
            // the character to later matchers.
            if (m_text[m_pos] == '-')
            {
                m_pos++;
            }
            int digits = m_pos;
            bool point = false;
            // Only the first point is taken: "1.2.3" yields Float "1.2", then ".3" as a second
            // token, which the parser rejects.
            while (m_pos < m_text.Length && (char.IsDigit(m_text[m_pos]) || (!point && m_text[m_pos] == '.')))
            {
                point |= m_text[m_pos] == '.';
                m_pos++;
            }
            if (m_pos == digits)
            {
                m_pos = start;
                return false;
            }
            m_token = point ? Tokens.Float : Tokens.Numeric;
            m_value = m_text.Substring(start, m_pos - start);
            return true;
        }

        private bool MatchString()
        {
            // Strings use single quotes only; a double quote is not a string start.
            if (m_text[m_pos] != '\'')
            {
                return false;
            }
            StringBuilder sb = new StringBuilder();
            for (int i = m_pos + 1; i < m_text.Length; i++)
            {
                char c = m_text[i];
                // A backslash makes the next character literal, so \' yields a quote and \\ yields
                // a backslash. A backslash at the very end is kept as is.
                if (c == '\\' && i + 1 < m_text.Length)
                {
                    sb.Append(m_text[++i]);
                }
                else if (c == '\'')
                {
                    m_pos = i + 1;
                    m_token = Tokens.StringConst;
                    m_value = sb.ToString();
                    return true;
                }
                else
                {
                    sb.Append(c);
                }
            }
            // An unterminated string rejects without moving m_pos; no other matcher accepts the
            // quote, so it becomes an Unknown token.
            return false;
        }

        private bool MatchOperator()
        {
            char c = m_text[m_pos];
            if (c == '(' || c == ')')
            {
                m_token = Tokens.ZeroOp;
                m_value = c.ToString();
                m_pos++;
                return true;
            }
            // Null when only one character remains, so the two-character checks below fail safely.
            string two = m_pos + 1 < m_text.Length ? m_text.Substring(m_pos, 2) : null;
            if (two == "!=" || two == "<>" || two == "<=" || two == ">=")
            {
                // "<>" is stored as "!=", so the evaluator handles inequality under one spelling.
                m_value = two == "<>" ? "!=" : two;
            }
            else if (c == '=' || c == '<' || c == '>')
            {
                m_value = c.ToString();
            }
            else
            {
                return false;
            }
            m_token = Tokens.BinaryOp;
            // Advances by 1 or 2; the normalized "!=" has the same length as the "<>" it replaced.
            m_pos += m_value.Length;
            return true;
        }
    }

    /// <summary>
    /// Evaluates a parsed filter against records. Strings compare ignoring case; a value compares
    /// as a string, boolean or number after the literal it meets; null equals only null.
    /// </summary>
    public sealed class ExpressionExcecutor
    {
        private readonly ExpressionNode m_root;

        public ExpressionExcecutor(ExpressionNode root)
        {
            if (root == null)
            {
                throw new ArgumentNullException("root");
            }
            m_root = root;
        }

        /// <summary>
        /// The root of a filter made only of comparisons and and/or already yields a bool; a bare
        /// identifier at the root has its record value converted instead.
        /// </summary>
        public bool Evaluate(IRecord record)
        {
            return Convert.ToBoolean(Eval(m_root, record), CultureInfo.InvariantCulture);
        }

        private static object Eval(ExpressionNode node, IRecord record)
        {
            switch (node.Type)
            {
                case NodeType.Id:
                    // The record decides what a name means; its value may be null.
                    return record.GetValue(((IdNode)node).Name);
                case NodeType.Literal:
                    return ((LiteralNode)node).Value;
            }
            BinaryNode binary = (BinaryNode)node;
            switch (binary.Operator)
            {
                case "and":
                    // && and || short-circuit, so the right side, and any GetValue calls in it,
                    // are skipped when the left side decides the result. Convert.ToBoolean turns a
                    // null value into false.
                    return Convert.ToBoolean(Eval(binary.Left, record)) && Convert.ToBoolean(Eval(binary.Right, record));
                case "or":
                    return Convert.ToBoolean(Eval(binary.Left, record)) || Convert.ToBoolean(Eval(binary.Right, record));
            }
            // A null order means the two values are not comparable: one is null and the other is
            // not.
            int? order = Compare(Eval(binary.Left, record), Eval(binary.Right, record));
            switch (binary.Operator)
            {
                // Lifted comparisons on a null order are false for every operator except "!=",
                // which is true. For example, "Name != null" holds when Name is "x", and "Name =
                // null" holds when Name is null.
                case "=": return order == 0;
                case "!=": return order != 0;
                case "<": return order < 0;
                case ">": return order > 0;
                case "<=": return order <= 0;
                // Only ">=" reaches this branch, because the tokenizer produces no other
                // comparison operator.
                default: return order >= 0;
            }
        }

        private static int? Compare(object left, object right)
        {
            // Two nulls compare equal (order 0); one null against a value gives no order.
            if (left == null || right == null)
            {
                return left == right ? 0 : (int?)null;
            }
            // If either side is a string, both are compared as strings. For example, the number 10
            // against '9' compares "10" with "9", so 10 < '9' is true.
            if (left is string || right is string)
            {
                return string.Compare(Convert.ToString(left, CultureInfo.InvariantCulture), Convert.ToString(right, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
            }
            // A number against true or false becomes a boolean first, so any non-zero number
            // equals true.
            if (left is bool || right is bool)
            {
                return Convert.ToBoolean(left).CompareTo(Convert.ToBoolean(right));
            }
            // All remaining values compare as doubles, so a long literal 5 equals an int record
            // value 5.
            return Convert.ToDouble(left, CultureInfo.InvariantCulture).CompareTo(Convert.ToDouble(right, CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Escapes a value for a quoted string literal of a filter expression.
    /// </summary>
    public static class StringLiteralEncoder
    {
        public static string Encode(string value)
        {
            // Backslashes are doubled before quotes are escaped; in the other order, the backslash
            // added before each quote would be doubled as well. For example, O'Neil becomes
            // O\'Neil.
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }
    }
}
