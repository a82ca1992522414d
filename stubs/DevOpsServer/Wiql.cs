// Stand-in for an Azure DevOps Services / Server instance: the WIQL subset (tokenizer, parser, evaluation).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DevOpsServer
{
    internal class Wiql
    {
        private const StringComparison Ci = StringComparison.OrdinalIgnoreCase;
        private static readonly string[] Comparisons = { "=", "<>", ">", ">=", "<", "<=" };
        private readonly Server _server;
        private readonly List<string> _tokens = new List<string>();
        private readonly List<Condition> _conditions = new List<Condition>();
        private int _position;

        // Tokens keep a marker: a quoted string starts with ', a bracketed field with [.
        public Wiql(string query, Server server)
        {
            _server = server;
            Tokenize(query);
            Expect("select");
            if (!Accept("*"))
            {
                do
                {
                    ReadField();
                }
                while (Accept(","));
            }

            Expect("from");
            Expect("workitems");
            if (Accept("where"))
            {
                do
                {
                    // Conditions can only be joined by AND. OR, parentheses, IN, EVER, UNDER and
                    // macros such as @Me or @Today are all part of the service's WIQL, but here
                    // they end as query syntax errors.
                    _conditions.Add(ReadCondition());
                }
                while (Accept("and"));
            }

            if (Accept("order"))
            {
                Expect("by");
                do
                {
                    var field = ReadField();
                    var descending = Accept("desc");
                    if (!descending)
                    {
                        Accept("asc");
                    }

                    Order.Add(new Sort { Field = field, Descending = descending });
                }
                while (Accept(","));
            }

            if (_position < _tokens.Count)
            {
                throw Error($"Unexpected '{Peek()}' at the end of the query.");
            }
        }

        public class Sort
        {
            public Field Field;
            public bool Descending;
        }

        private class Condition
        {
            public Field Field;
            public string Operator, Text;
            public bool Empty;
            public object Value;
        }

        public List<Sort> Order { get; } = new List<Sort>();

        public bool Matches(Item item)
        {
            return _conditions.All(c => Holds(c, item));
        }

        public int Compare(Item x, Item y)
        {
            foreach (var sort in Order)
            {
                x.Fields.TryGetValue(sort.Field.ReferenceName, out var a);
                y.Fields.TryGetValue(sort.Field.ReferenceName, out var b);
                var result = a == null || b == null ? (a == null ? 0 : 1) - (b == null ? 0 : 1) : CompareValues(a, b);
                if (result != 0)
                {
                    return sort.Descending ? -result : result;
                }
            }

            return x.Id.CompareTo(y.Id);
        }

        private static int CompareValues(object a, object b)
        {
            return a is string text ? string.Compare(text, (string)b, Ci) : ((IComparable)a).CompareTo(b);
        }

        private static bool Holds(Condition c, Item item)
        {
            item.Fields.TryGetValue(c.Field.ReferenceName, out var value);
            if (c.Empty && (c.Operator == "=" || c.Operator == "<>"))
            {
                return (value == null) == (c.Operator == "=");
            }

            if (value == null)
            {
                return false;
            }

            if (c.Operator.EndsWith("contains"))
            {
                // Both contains and contains words are a plain case-insensitive substring test
                // here, while the service runs contains words as a full-text word search.
                return Server.Text(value).Contains(c.Text, Ci) != c.Operator.StartsWith("not");
            }

            if (c.Value == null)
            {
                return false;
            }

            var result = CompareValues(value, c.Value);
            switch (c.Operator)
            {
                case "=": return result == 0;
                case "<>": return result != 0;
                case ">": return result > 0;
                case ">=": return result >= 0;
                case "<": return result < 0;
                default: return result <= 0;
            }
        }

        private Condition ReadCondition()
        {
            var condition = new Condition { Field = ReadField(), Operator = Next().ToLowerInvariant() };
            if (condition.Operator == "not")
            {
                Expect("contains");
                condition.Operator = "not contains";
            }

            if (condition.Operator.EndsWith("contains"))
            {
                Accept("words");
            }
            else if (!Comparisons.Contains(condition.Operator))
            {
                throw Error($"Expecting an operator after field {condition.Field.ReferenceName}, found '{condition.Operator}'.");
            }

            var token = Next();
            var quoted = token.StartsWith("'");
            condition.Text = quoted ? token.Substring(1) : token;
            if (!quoted && !bool.TryParse(token, out _) && !double.TryParse(token, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _))
            {
                throw Error($"Expecting a value (a quoted string, a number, True or False) after '{condition.Operator}', found '{token}'.");
            }

            // '' stands for "no value"; contains tests work on the text as written.
            condition.Empty = quoted && condition.Text.Length == 0;
            if (!condition.Empty && !condition.Operator.EndsWith("contains"))
            {
                condition.Value = Server.Coerce(condition.Field, condition.Text);
            }

            return condition;
        }

        private Field ReadField()
        {
            var token = Next();
            if (token.StartsWith("'") || "<>=,*".Contains(token[0]))
            {
                throw Error($"Expecting a field name, found '{token.TrimStart('\'')}'.");
            }

            var name = token.StartsWith("[") ? token.Substring(1) : token;
            return _server.FindField(name)
                ?? throw new ApiException(400, $"TF51005: The query references a field that does not exist. The error is caused by «{name}».");
        }

        private void Tokenize(string query)
        {
            var i = 0;
            while (i < query.Length)
            {
                var c = query[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (c == '\'')
                {
                    var text = new StringBuilder("'");
                    i++;
                    while (true)
                    {
                        if (i >= query.Length)
                        {
                            throw Error("A quoted string is not closed.");
                        }

                        if (query[i] == '\'')
                        {
                            // '' inside the string is one quote; a single ' closes it.
                            if (++i >= query.Length || query[i] != '\'')
                            {
                                break;
                            }
                        }

                        text.Append(query[i++]);
                    }

                    _tokens.Add(text.ToString());
                }
                else if (c == '[')
                {
                    var end = query.IndexOf(']', i);
                    if (end < 0)
                    {
                        throw Error("A field name in [ ] is not closed.");
                    }

                    _tokens.Add(query.Substring(i, end - i));
                    i = end + 1;
                }
                else if ("<>=,*".Contains(c))
                {
                    var length = i + 1 < query.Length && (c == '<' && (query[i + 1] == '>' || query[i + 1] == '=') || c == '>' && query[i + 1] == '=') ? 2 : 1;
                    _tokens.Add(query.Substring(i, length));
                    i += length;
                }
                else
                {
                    var start = i;
                    do
                    {
                        i++;
                    }
                    while (i < query.Length && !char.IsWhiteSpace(query[i]) && !"'[]<>=,*".Contains(query[i]));
                    _tokens.Add(query.Substring(start, i - start));
                }
            }
        }

        private string Peek()
        {
            return _position < _tokens.Count ? _tokens[_position] : null;
        }

        private string Next()
        {
            return _position < _tokens.Count ? _tokens[_position++] : throw Error("The query ends too early.");
        }

        private bool Accept(string word)
        {
            if (string.Equals(Peek(), word, Ci))
            {
                _position++;
                return true;
            }

            return false;
        }

        private void Expect(string word)
        {
            if (!Accept(word))
            {
                throw Error($"Expecting '{word}', found '{Peek() ?? "the end of the query"}'.");
            }
        }

        private static ApiException Error(string message)
        {
            return new ApiException(400, "TF51006: The query statement is not valid. " + message);
        }
    }
}
