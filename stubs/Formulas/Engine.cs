// Stand-in for the maker's expression/lexer library (namespace induxsoft.Formulas), which cannot
// be had: only the members that the core calls, written from its callers (see README.md).
using System;
using System.Collections.Generic;

namespace induxsoft.Formulas
{
    /// <summary>
    /// Asks the host for the value of a variable.
    /// </summary>
    public class EventGetVar : EventArgs
    {
        public string VarName { get; set; }
        public DataItem VarValue { get; set; }
    }

    /// <summary>
    /// Asks the host to run a function with its evaluated arguments (decimal, string or null).
    /// </summary>
    public class EventGetFunction : EventArgs
    {
        public string FuncName { get; set; }
        public List<object> Parameters { get; set; }
        public DataItem ReturnValue { get; set; }
        public bool Done { get; set; }
    }

    /// <summary>
    /// The events through which an engine reaches its host.
    /// </summary>
    public class EngineCore
    {
        public event EventHandler<EventGetVar> OnGetVar;
        public event EventHandler<EventGetFunction> OnGetFunction;

        internal DataItem GetVar(string name)
        {
            EventGetVar e = new EventGetVar();
            e.VarName = name;
            if (OnGetVar != null) OnGetVar(this, e);
            if (e.VarValue == null) throw new Exception("Variable '" + name + "' no definida");
            return e.VarValue;
        }

        internal DataItem GetFunction(string name, List<object> parameters)
        {
            EventGetFunction e = new EventGetFunction();
            e.FuncName = name;
            e.Parameters = parameters;
            e.ReturnValue = new DataItem();
            if (OnGetFunction != null) OnGetFunction(this, e);
            if (!e.Done) throw new Exception("Función '" + name + "' no definida");
            return e.ReturnValue ?? new DataItem();
        }
    }

    /// <summary>
    /// Evaluates Expression; every fault comes back as an error item, never as an exception.
    /// </summary>
    public class Engine
    {
        private readonly EngineCore _core = new EngineCore();
        private IList<TokenNode> tokens;
        private int pos;

        public EngineCore Core { get { return _core; } }

        public string Expression { get; set; }

        public DataItem EVal()
        {
            try
            {
                Lexer lexer = new Lexer(Expression);
                lexer.UsarSimpleYDobleComilla = true;
                lexer.UsarEscapeEstiloC = true;
                tokens = lexer.Tokens();
                if (tokens == null) return DataItem.Fail(lexer.ErrorMessage);
                if (tokens.Count == 0) throw new Exception("Expresión vacía");
                pos = 0;
                DataItem result = Or();
                if (pos < tokens.Count) throw new Exception("Símbolo no esperado '" + tokens[pos].Token + "'");
                return result;
            }
            catch (Exception ex)
            {
                return DataItem.Fail(ex.Message);
            }
        }

        private bool Accept(string symbol)
        {
            if (pos < tokens.Count && tokens[pos].Type == TypeOfTokens.Symbol && tokens[pos].Token == symbol)
            {
                pos++;
                return true;
            }
            return false;
        }

        private string AcceptAny(params string[] symbols)
        {
            foreach (string symbol in symbols)
                if (Accept(symbol)) return symbol;
            return null;
        }

        private DataItem Or()
        {
            DataItem left = And();
            while (Accept("||"))
            {
                DataItem right = And();
                left = Bool(left.NumericValue != 0 || right.NumericValue != 0);
            }
            return left;
        }

        private DataItem And()
        {
            DataItem left = Compare();
            while (Accept("&&"))
            {
                DataItem right = Compare();
                left = Bool(left.NumericValue != 0 && right.NumericValue != 0);
            }
            return left;
        }

        private DataItem Compare()
        {
            DataItem left = Sum();
            string op;
            while ((op = AcceptAny("=", "==", "<>", "!=", "<=", ">=", "<", ">")) != null)
            {
                DataItem right = Sum();
                int order = left.Type == DataTypes.String && right.Type == DataTypes.String
                    ? string.CompareOrdinal(left.StringValue, right.StringValue)
                    : left.NumericValue.CompareTo(right.NumericValue);
                switch (op)
                {
                    case "<": left = Bool(order < 0); break;
                    case ">": left = Bool(order > 0); break;
                    case "<=": left = Bool(order <= 0); break;
                    case ">=": left = Bool(order >= 0); break;
                    case "<>":
                    case "!=": left = Bool(order != 0); break;
                    default: left = Bool(order == 0); break;
                }
            }
            return left;
        }

        private DataItem Sum()
        {
            DataItem left = Product();
            string op;
            while ((op = AcceptAny("+", "-")) != null)
            {
                DataItem right = Product();
                DataItem result = new DataItem();
                if (op == "+" && (left.Type == DataTypes.String || right.Type == DataTypes.String))
                    result.StringValue = left.StringValue + right.StringValue;
                else if (op == "+")
                    result.NumericValue = left.NumericValue + right.NumericValue;
                else
                    result.NumericValue = left.NumericValue - right.NumericValue;
                left = result;
            }
            return left;
        }

        private DataItem Product()
        {
            DataItem left = Unary();
            string op;
            while ((op = AcceptAny("*", "/", "%")) != null)
            {
                DataItem right = Unary();
                DataItem result = new DataItem();
                if (op == "*") result.NumericValue = left.NumericValue * right.NumericValue;
                else if (op == "/") result.NumericValue = left.NumericValue / right.NumericValue;
                else result.NumericValue = left.NumericValue % right.NumericValue;
                left = result;
            }
            return left;
        }

        private DataItem Unary()
        {
            if (Accept("-"))
            {
                DataItem result = new DataItem();
                result.NumericValue = -Unary().NumericValue;
                return result;
            }
            if (Accept("!")) return Bool(Unary().NumericValue == 0);
            return Power();
        }

        private DataItem Power()
        {
            DataItem left = Primary();
            if (!Accept("^")) return left;
            DataItem right = Unary();
            DataItem result = new DataItem();
            result.NumericValue = (decimal)Math.Pow((double)left.NumericValue, (double)right.NumericValue);
            return result;
        }

        private DataItem Primary()
        {
            if (pos >= tokens.Count) throw new Exception("Expresión incompleta");
            TokenNode token = tokens[pos++];
            DataItem result = new DataItem();
            switch (token.Type)
            {
                case TypeOfTokens.Number:
                    result.NumericValue = decimal.Parse(token.Token, System.Globalization.CultureInfo.InvariantCulture);
                    return result;
                case TypeOfTokens.StringDoubleQuoted:
                    result.StringValue = token.Token;
                    return result;
                case TypeOfTokens.Word:
                    if (!Accept("(")) return Checked(_core.GetVar(token.Token));
                    List<object> parameters = new List<object>();
                    if (!Accept(")"))
                    {
                        do
                        {
                            DataItem arg = Or();
                            if (arg.IsError) throw new Exception(arg.Message);
                            if (arg.Type == DataTypes.Numeric) parameters.Add(arg.NumericValue);
                            else if (arg.Type == DataTypes.String) parameters.Add(arg.StringValue);
                            else parameters.Add(null);
                        } while (Accept(","));
                        if (!Accept(")")) throw new Exception("Se esperaba ')' en la llamada a '" + token.Token + "'");
                    }
                    return Checked(_core.GetFunction(token.Token, parameters));
                default:
                    if (token.Token == "(")
                    {
                        result = Or();
                        if (!Accept(")")) throw new Exception("Se esperaba ')'");
                        return result;
                    }
                    throw new Exception("Símbolo no esperado '" + token.Token + "'");
            }
        }

        private static DataItem Checked(DataItem item)
        {
            if (item.IsError) throw new Exception(item.Message);
            return item;
        }

        private static DataItem Bool(bool value)
        {
            DataItem result = new DataItem();
            result.NumericValue = value ? 1 : 0;
            return result;
        }
    }
}
