// Stand-in for the maker's expression/lexer library (namespace induxsoft.Formulas), which cannot
// be had: only the members that the core calls, written from its callers (see README.md).
using System.Globalization;

namespace induxsoft.Formulas
{
    public enum DataTypes { Null, Numeric, String, Error, Reference, Number = Numeric }

    /// <summary>
    /// A value of an expression: null, a number, a text or an error with its message.
    /// </summary>
    public class DataItem
    {
        private decimal _number;
        private string _text = "";

        public DataTypes Type { get; private set; }

        /// <summary>
        /// Setting makes the item a number; a text reads as its invariant number, or 0.
        /// </summary>
        public decimal NumericValue
        {
            get
            {
                if (Type == DataTypes.Numeric) return _number;
                decimal parsed;
                if (Type == DataTypes.String && decimal.TryParse(_text, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                    return parsed;
                return 0;
            }
            set
            {
                _number = value;
                Type = DataTypes.Numeric;
            }
        }

        /// <summary>
        /// Setting makes the item a text; a number reads as its invariant text.
        /// </summary>
        public string StringValue
        {
            get
            {
                if (Type == DataTypes.String) return _text;
                if (Type == DataTypes.Numeric) return _number.ToString(CultureInfo.InvariantCulture);
                return "";
            }
            set
            {
                _text = value;
                Type = DataTypes.String;
            }
        }

        /// <summary>
        /// Why the item is an error.
        /// </summary>
        public string Message { get; private set; }

        public bool IsNull { get { return Type == DataTypes.Null; } }

        public bool IsError { get { return Type == DataTypes.Error; } }

        public void Null()
        {
            Type = DataTypes.Null;
        }

        internal static DataItem Fail(string message)
        {
            DataItem item = new DataItem();
            item.Type = DataTypes.Error;
            item.Message = message;
            return item;
        }
    }
}
