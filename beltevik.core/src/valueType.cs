using System;

namespace beltevik.core
{
    /// <summary>
    /// Puede usar este tipo de dato en una clase para tener un valor con reglas predecibles de manejo para cuando se requiera Serialización.
    /// 
    /// La regla mas importante es que el implicit cast lo convierte en un tipo normal.
    /// </summary>
    public class ValueType<T>
        where T: struct, IComparable<T>
    {
        /// <summary>
        /// El valor
        /// </summary>
        private T _value = default(T);

        /// <summary>
        /// Sí es un valor numerico, esto son los lugares decimales para redondear en el momento de asignar un valor, no al obtenerlo, null es ignorar.
        /// </summary>
        public int? RoundDecs { set; get; }

        /// <summary>
        /// Aigna o recupera el valor mínimo 
        /// </summary>
        public T? Min { set; get; }

        /// <summary>
        /// Asigna o recupera el valor máximo
        /// </summary>
        public T? Max { set; get; }

        /// <summary>
        /// Obtiene o establece el formato de texto que se usará para representar el valor, se aplica en ambos sentidos: get y set
        /// </summary>
        public string Format { set; get; }

        /// <summary>
        /// Constructor simple
        /// </summary>
        public ValueType() { }

        /// <summary>
        /// Constructor que permite asiganar un valor, es directo
        /// </summary>
        /// <param name="val">Valor que se desea establecer</param>
        public ValueType(T val)
        {
            Value = val;
        }

        /// <summary>
        /// Conversión implicita a mi tipo
        /// </summary>
        public static implicit operator ValueType<T>(T value)
        {
            return new ValueType<T>(value);
        }

        /// <summary>
        /// Conversión implicita a T
        /// </summary>
        public static implicit operator T(ValueType<T> strc)
        {
            return strc.Value;
        }

        /// <summary>
        /// Aigna o recupera el valor
        /// </summary>
        public T Value {
            get
            {
                return _value;
            }
            set
            {
                // Limits are checked against the incoming value, before rounding, and an
                // out-of-range value leaves the stored value unchanged.
                if (Min.HasValue)
                    if(Min.Value.CompareTo(value) > 0 )
                        throw new Exception("El valor no puede ser menor a " + Min.ToString());

                if (Max.HasValue)
                    if (Max.Value.CompareTo(value) < 0)
                        throw new Exception("El valor no puede ser mayor que " + Max.ToString());

                // Integer types ignore RoundDecs. For decimal with RoundDecs 2, 1.235 becomes
                // 1.24, since Math.Round uses banker's rounding and 1.225 would become 1.22.
                if (IsNumeric() && RoundDecs.HasValue)
                {
                    switch (Type.GetTypeCode(typeof(T)))
                    {
                        case TypeCode.UInt64:
                        case TypeCode.UInt32:
                        case TypeCode.UInt16:
                        case TypeCode.SByte:
                        case TypeCode.Int64:
                        case TypeCode.Int32:
                        case TypeCode.Int16:
                        case TypeCode.Byte:
                            _value = value;
                            break;
                        case TypeCode.Decimal:
                            // Boxing to object and unboxing is needed because the generic T cannot
                            // be cast straight from decimal or double.
                            _value = (T)(object)Math.Round(Convert.ToDecimal(value), Convert.ToInt32(RoundDecs));
                            break;
                        case TypeCode.Double:
                            _value = (T)(object)Math.Round(Convert.ToDouble(value), Convert.ToInt32(RoundDecs));
                            break;
                        case TypeCode.Single:
                            // Single values are rounded as double and then cast back to float, so
                            // the stored result can still show binary noise.
                            _value = (T)(object)(float)Math.Round(Convert.ToSingle(value), Convert.ToInt32(RoundDecs));
                            break;
                    }
                }
                else
                   _value = value;
            }
        }

        /// <summary>
        /// Sobrecarga de ToString, es importante que ya el usuario pueda decidir cómo quiere obtener el valor en forma de texto en cualquier caso
        /// si Format no está asignado, usará un ToString para el tipo, si está asignado usará el FormatString
        /// </summary>
        public override string ToString()
        {
            // A format holding braces is used as a full composite string such as "Total: {0:N2}";
            // otherwise it is wrapped as a format spec, so "N2" becomes "{0:N2}".
            if (Format != null)
            {
                if (Format.IndexOf('{') >= 0 && Format.IndexOf('}') > 0)
                    return string.Format(Format, _value);
                else
                    return string.Format("{0:" + Format + "}", _value);
            }
            else
                return _value.ToString();
        }

        /// <summary>
        /// Indica si el tipo del valor es numérico
        /// </summary>
        public bool IsNumeric()
        {
            switch (Type.GetTypeCode(typeof(T)))
            {
                case TypeCode.UInt64:
                case TypeCode.UInt32:
                case TypeCode.UInt16:
                case TypeCode.SByte:
                case TypeCode.Int64:
                case TypeCode.Int32:
                case TypeCode.Int16:
                case TypeCode.Decimal:
                case TypeCode.Double:
                case TypeCode.Byte:
                case TypeCode.Single:
                    return true;
            }
            return false;
        }
    }
}
