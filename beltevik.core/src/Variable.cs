/*
 * Extends DataItem with a name and the settings a let statement can attach: output format,
 * rounding, limits and a reference flag. The two ToString overloads turn the value into printed
 * text for marks, with a null value printing as empty text and an error as '_ERR_'.
 */
using System;

using induxsoft.Formulas;

namespace beltevik.core
{
    public class Variable : DataItem
    {
        /// <summary>
        /// Nombre de la variable
        /// </summary>
        public string Name
        {
            get;
            set;
        }

        //Formato de salida
        public string Format { get; set; }

        //Decimales de redondeo
        public int? RoundDecs { get; set; }

        //Limite minimo
        public decimal? Min { get; set; }

        //Limite máximo
        public decimal? Max { get; set; }

        //Regla de validación
        public String ValidationRule { get; set; }

        //Es referencia
        public bool IsReference { get; set; }
        
        public Variable() : base() { }
        /// <summary>
        /// Copies only the value from an evaluation result, by type; name and settings are left for
        /// the caller to set. An error result throws with its message.
        /// </summary>
        public Variable(DataItem value)
        {
            if (value.IsError) throw new Exception(value.Message);
            switch (value.Type)
            {
                case DataTypes.Error: throw new Exception(value.Message);
                case DataTypes.Null: Null();break;
                case DataTypes.Numeric: NumericValue = value.NumericValue;break;
                case DataTypes.String: StringValue = value.StringValue; break;
            }
        }

        /// <summary>
        /// Numbers use Format when set; a null Format falls back to the empty format string, which
        /// gives the default numeric text.
        /// </summary>
        public override string ToString()
        {
            switch (Type)
            {
                case DataTypes.String:
                    return StringValue;
                case DataTypes.Numeric:
                    return NumericValue.ToString(Format ?? "");
                case DataTypes.Null:
                    return "";
                case DataTypes.Error:
                    return "_ERR_";
            }
            return "";
        }

        /// <summary>
        /// A non-blank fmt replaces Format for numbers only; strings print as they are.
        /// </summary>
        public string ToString(string fmt)
        {
            if (String.IsNullOrWhiteSpace(fmt)) return ToString();
            else
            {
                switch (Type)
                {
                    case DataTypes.String:
                        return StringValue;
                    case DataTypes.Numeric:
                        return NumericValue.ToString(fmt);
                    case DataTypes.Null:
                        return "";
                    case DataTypes.Error:
                        return "_ERR_";
                }
                return "";
            }
        }
    }
}
