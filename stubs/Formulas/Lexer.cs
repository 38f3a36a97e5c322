// Stand-in for the maker's expression/lexer library (namespace induxsoft.Formulas), which cannot
// be had: only the members that the core calls, written from its callers (see README.md).
using System;
using System.Collections.Generic;
using System.Text;

namespace induxsoft.Formulas
{
    /// <summary>
    /// Kinds of token; the callers use several names for one kind.
    /// </summary>
    public enum TypeOfTokens { Symbol, Word, StringDoubleQuoted, Number, Operator = Symbol, Identifier = Word, ID = Word, String = StringDoubleQuoted }

    /// <summary>
    /// One token: its text (a string without its quotes), kind and the index of its first character.
    /// </summary>
    public class TokenNode
    {
        public string Token { get; set; }
        public TypeOfTokens Type { get; set; }
        public int Position { get; set; }

        public TokenNode(string token, TypeOfTokens type)
        {
            Token = token;
            Type = type;
        }
    }

    /// <summary>
    /// Splits a text into symbols, words, strings and numbers.
    /// </summary>
    public class Lexer
    {
        private const string Escapes = "ntvbrfa0\\'\"";
        private const string Decoded = "\n\t\v\b\r\f\a\0\\'\"";
        private static readonly string[] TwoCharSymbols = { "<=", ">=", "<>", "!=", "==", "&&", "||" };

        public string Expression { get; set; }
        /// <summary>Each line end becomes a Symbol token "\r\n"; otherwise it is white space.</summary>
        public bool TratarFinLineaComoToken { get; set; }
        /// <summary>Both ' and " delimit strings; otherwise only ".</summary>
        public bool UsarSimpleYDobleComilla { get; set; }
        /// <summary>// and /* */ comments are dropped.</summary>
        public bool ExcluirComentariosTipoC { get; set; }
        /// <summary>C escapes inside strings are decoded.</summary>
        public bool UsarEscapeEstiloC { get; set; }
        public string ErrorMessage { get; private set; }
        public int ErrorCode { get; private set; }
        public int CharIndex { get; private set; }

        public Lexer() : this("") { }

        public Lexer(string expression)
        {
            Expression = expression;
        }

        /// <summary>
        /// The tokens of Expression, or null with ErrorMessage, ErrorCode and CharIndex set when a
        /// string or comment is not closed.
        /// </summary>
        public IList<TokenNode> Tokens()
        {
            List<TokenNode> list = new List<TokenNode>();
            string s = Expression ?? "";
            ErrorMessage = null;
            ErrorCode = 0;
            CharIndex = 0;
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                int start = i;
                if (c == '\r' || c == '\n')
                {
                    i += (c == '\r' && i + 1 < s.Length && s[i + 1] == '\n') ? 2 : 1;
                    if (TratarFinLineaComoToken) list.Add(Node("\r\n", TypeOfTokens.Symbol, start));
                }
                else if (char.IsWhiteSpace(c) || char.IsControl(c))
                    i++;
                else if (ExcluirComentariosTipoC && c == '/' && i + 1 < s.Length && s[i + 1] == '/')
                {
                    while (i < s.Length && s[i] != '\r' && s[i] != '\n') i++;
                }
                else if (ExcluirComentariosTipoC && c == '/' && i + 1 < s.Length && s[i + 1] == '*')
                {
                    int end = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    if (end < 0) return Fail(1, "Comentario sin cerrar", start);
                    i = end + 2;
                }
                else if (c == '"' || (c == '\'' && UsarSimpleYDobleComilla))
                {
                    StringBuilder sb = new StringBuilder();
                    i++;
                    while (true)
                    {
                        if (i >= s.Length) return Fail(2, "Cadena sin cerrar", start);
                        char d = s[i];
                        if (d == c)
                        {
                            i++;
                            break;
                        }
                        if (d == '\\' && UsarEscapeEstiloC && i + 1 < s.Length && Escapes.IndexOf(s[i + 1]) >= 0)
                        {
                            sb.Append(Decoded[Escapes.IndexOf(s[i + 1])]);
                            i += 2;
                            continue;
                        }
                        sb.Append(d);
                        i++;
                    }
                    list.Add(Node(sb.ToString(), TypeOfTokens.StringDoubleQuoted, start));
                }
                else if (IsWordStart(c))
                {
                    while (i < s.Length && (IsWordStart(s[i]) && s[i] != '@' || char.IsAsciiDigit(s[i]) || s[i] == '.')) i++;
                    list.Add(Node(s.Substring(start, i - start), TypeOfTokens.Word, start));
                }
                else if (char.IsAsciiDigit(c) || (c == '-' && i + 1 < s.Length && char.IsAsciiDigit(s[i + 1]) && !AfterValue(list)))
                {
                    i++;
                    while (i < s.Length && char.IsAsciiDigit(s[i])) i++;
                    if (i + 1 < s.Length && s[i] == '.' && char.IsAsciiDigit(s[i + 1]))
                    {
                        i++;
                        while (i < s.Length && char.IsAsciiDigit(s[i])) i++;
                    }
                    list.Add(Node(s.Substring(start, i - start), TypeOfTokens.Number, start));
                }
                else
                {
                    string sym = c.ToString();
                    if (i + 1 < s.Length && Array.IndexOf(TwoCharSymbols, s.Substring(i, 2)) >= 0)
                        sym = s.Substring(i, 2);
                    i += sym.Length;
                    list.Add(Node(sym, TypeOfTokens.Symbol, start));
                }
            }
            return list;
        }

        private static bool IsWordStart(char c)
        {
            return char.IsAsciiLetter(c) || c == '_' || c == '@';
        }

        /// <summary>
        /// A '-' before a digit is a sign unless the token before it is a value.
        /// </summary>
        private static bool AfterValue(List<TokenNode> list)
        {
            if (list.Count == 0) return false;
            TokenNode last = list[list.Count - 1];
            if (last.Type != TypeOfTokens.Symbol) return true;
            return last.Token == ")" || last.Token == "]";
        }

        private static TokenNode Node(string token, TypeOfTokens type, int position)
        {
            TokenNode node = new TokenNode(token, type);
            node.Position = position;
            return node;
        }

        private IList<TokenNode> Fail(int code, string message, int index)
        {
            ErrorCode = code;
            ErrorMessage = message;
            CharIndex = index;
            return null;
        }
    }
}
