/*
 * Converts a DataTable, with a dictionary of typed properties, to and from a text form read by the
 * core Document parser. ToString writes the text: directive lines, then a table block holding
 * property lines, a columns block and a rows block of positional row calls. FromString and FromXML
 * load a Document and pass its element tree to the shared TableFromString. That method rebuilds
 * the columns first and then fills rows by looking up each attribute's column. NodeFind, Char and
 * Strings supply child lookup, escape tables and identifier checks for both directions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Text;
using System.Globalization;

using beltevik.core;

namespace beltevik
{
	/// <summary>
	/// Adds a Properties dictionary that is written and read along with the schema and rows; each
	/// load replaces the current columns, rows and properties.
	/// </summary>
	public class DataTable : System.Data.DataTable
	{
		/// <summary>
		/// Cleared and refilled by FromString and FromXML, read by ToString; entries callers add
		/// through Properties are serialized too.
		/// </summary>
		private Dictionary<string, object> _prop = new Dictionary<string, object>();

		public DataTable()
			: base()
		{
		}

		public DataTable(string name)
			: base(name)
		{
		}

		public IDictionary<string, object> Properties
		{
			get
			{
				return _prop;
			}
		}

		#region Instance methods

		public void FromString(string data)
		{
			TableFromString(this, data, _prop);
		}

		/// <summary>
		/// The XML goes through the same element walk as the text form, so it must have a root
		/// named table with columns, rows and property children.
		/// </summary>
		public void FromXML(string xml)
		{
			Document d = new Document();
			d.LoadXml(xml);
			TableFromString(this, d, this._prop);
		}

		/// <summary>
		/// Builds the text form first and reloads it, so the same type and identifier checks apply
		/// and throw here as well.
		/// </summary>
		public string ToXML()
		{
			Document d = new Document();
			d.Load(this.ToString());

			// XML cannot hold the NUL marker of a null cell, so the cell is left out of its row;
			// a missing attribute reads back as null.
			Element rows = NodeFind.First(d.Root.Childs, "rows");
			if (rows != null)
				foreach (Element row in NodeFind.ByName(rows.Childs, "row"))
					foreach (string key in row.Attributes.Where(a => a.Value == "\0").Select(a => a.Key).ToList())
						row.Attributes.Remove(key);

			return d.GetXml();
		}

		public override string ToString()
		{
			return TableToString(this, _prop);
		}

		#endregion

		#region Static methods

		/// <summary>
		/// Passes no target table and no property dictionary, so a new beltevik DataTable is built
		/// and properties in the text are not read.
		/// </summary>
		private static System.Data.DataTable TableFromString(string data)
		{
			Document d = new Document();
			d.Load(data);

			return TableFromString(null, d, null);
		}

		private static System.Data.DataTable TableFromString(System.Data.DataTable t, string data, IDictionary<string, object> prop)
		{
			Document d = new Document();
			d.Load(data);

			return TableFromString(t, d, prop);
		}

		/// <summary>
		/// Columns are built before rows because every row attribute is resolved through t.Columns
		/// by name. A row attribute naming no defined column fails when its DataType is read.
		/// </summary>
		private static System.Data.DataTable TableFromString(System.Data.DataTable t, Document d, IDictionary<string, object> prop)
		{
			if (d.Root.Name != "table")
				throw new Exception("El documento no contiene un nodo raíz denominado 'table'");

			Element columns = NodeFind.First(d.Root.Childs, "columns");
			Element rows = NodeFind.First(d.Root.Childs, "rows");

			// The default name is written into the document's own attributes, so the table name
			// below always finds a value.
			if (!d.Root.Attributes.ContainsKey("name"))
				d.Root.Attributes["name"] = "Unknow";

			if (t == null)
				t = new DataTable(d.Root.Attributes["name"]);
			else
			{
				t.TableName = d.Root.Attributes["name"];
				t.Clear();
				t.Columns.Clear();
				t.Rows.Clear();
			}

			if (prop != null)
			{
				// Properties are read only when a dictionary is given. The static single-argument
				// overload passes null and drops them. Those of an earlier load are replaced too.
				prop.Clear();
				foreach (Element pe in NodeFind.ByName(d.Root.Childs, "property"))
				{
					if (!pe.Attributes.ContainsKey("name"))
						throw new Exception("La propiedad no tiene un nombre definido");

					// A missing type means string; typeByName also falls back to string for names
					// it does not know.
					Type tp = null;

					if (!pe.Attributes.ContainsKey("type"))
						tp = typeof(string);
					else
						tp = typeByName(pe.Attributes["type"]);

					try
					{
						// A property with a blank value gets the type's default. A conversion
						// failure below is swallowed and leaves the property unset.
						if (String.IsNullOrWhiteSpace(pe.Attributes["value"]))
							prop[pe.Attributes["name"]] = defaultValue(tp);
						else
							prop[pe.Attributes["name"]] = Convert.ChangeType(pe.Attributes["value"], tp, System.Globalization.CultureInfo.InvariantCulture);
					}
					catch (Exception)
					{
						
					}
				}
			}

			if (columns != null)
			{
				foreach (IChild n in columns.Childs)
				{
					if (n.Type == childTypes.Node)
					{
						Element el = (Element)n;

						if (el.Name == "column")
						{
							if (!el.Attributes.ContainsKey("name"))
								throw new Exception("Definición de columna sin nombre");

							if (String.IsNullOrWhiteSpace(el.Attributes["name"]))
								throw new Exception("Nombre de columna no definido");

							DataColumn c = null;

							// Without a type attribute the DataColumn keeps its default DataType,
							// string.
							if (el.Attributes.ContainsKey("type"))
								c = new DataColumn(el.Attributes["name"], typeByName(el.Attributes["type"]));
							else
								c = new DataColumn(el.Attributes["name"]);

							if (el.Attributes.ContainsKey("caption"))
								c.Caption = el.Attributes["caption"];

							t.Columns.Add(c);
						}
					}
				}
			}

			if (rows != null)
			{
				foreach (IChild n in rows.Childs)
				{
					if (n.Type == childTypes.Node)
					{
						Element el = (Element)n;

						if (el.Name == "row")
						{
							// Columns the row element does not mention keep whatever the new row
							// starts with.
							DataRow r = t.NewRow();

							foreach (KeyValuePair<string, string> k in el.Attributes)
							{
								// A value that is empty or only white space, e.g. "  ", sets "" in
								// a string column and the type's default elsewhere, so an Int
								// column reads 0.
								if (String.IsNullOrWhiteSpace(k.Value)) // Vacío
								{
									if (t.Columns[k.Key].DataType == typeof(string))
										r[k.Key] = "";
									else
										r[k.Key] = defaultValue(t.Columns[k.Key].DataType);
								}
								else
								{
									if (k.Value == "\0") // Nulo
									{
										// If the null assignment throws, the cell keeps the value
										// the new row started with.
										try
										{
											r[k.Key] = null;
										}
										catch (Exception)
										{
										}
									}
									else
									{
										try
										{
											// Values are parsed with the invariant culture because
											// the writer formats them that way; Single and Double
											// are written as Decimal and may have an exponent.
											if (t.Columns[k.Key].DataType == typeof(decimal))
												r[k.Key] = decimal.Parse(k.Value, NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.InvariantCulture);
											else
												r[k.Key] = Convert.ChangeType(k.Value, t.Columns[k.Key].DataType, System.Globalization.CultureInfo.InvariantCulture);
										}
										catch (Exception)
										{
											// If invariant parsing fails, only DateTime columns
											// get a second try with en-US. For any other type the
											// failure stops the load.
											if (t.Columns[k.Key].DataType == typeof(DateTime))
											{
												r[k.Key] = Convert.ChangeType(k.Value, t.Columns[k.Key].DataType, CultureInfo.CreateSpecificCulture("en-US"));
											}
											else throw;
										}
									}
								}
							}

							t.Rows.Add(r);
						}
					}
				}
			}

			return t;
		}

		/// <summary>
		/// Value types get their zero value, e.g. 0, false or DateTime.MinValue; reference types
		/// get null.
		/// </summary>
		private static object defaultValue(Type t)
		{
			if (t.IsValueType)
				return Activator.CreateInstance(t);

			return null;
		}

		public static Type TypeByName(string typeName)
		{
			return typeByName(typeName);
		}

		/// <summary>
		/// Matching is case-insensitive after trimming, so the writer's "Int" and " int " both give
		/// int. Unsigned and floating columns come back as their signed or decimal equivalents,
		/// because SerializableType writes them under those names.
		/// </summary>
		private static Type typeByName(string tp)
		{
			if (tp == null)
				return typeof(string);

			switch (tp.Trim().ToLowerInvariant())
			{
				case "bool":
					return typeof(bool);

				case "short":
					return typeof(short);

				case "int":
					return typeof(int);

				case "long":
					return typeof(long);

				case "decimal":
					return typeof(decimal);

				case "date":
				case "time":
				case "datetime":
					return typeof(DateTime);

				case "string":
					return typeof(string);
			}

			return typeof(string);
		}

		private static string TableToString(System.Data.DataTable table)
		{
			return TableToString(table, null);
		}

		/// <summary>
		/// A blank TableName on the given table is overwritten with "Unknow". The property
		/// directives are emitted only when there is at least one property.
		/// </summary>
		private static string TableToString(System.Data.DataTable table, IDictionary<string, object> properties)
		{
			StringBuilder cad = new StringBuilder();
			string cols = "";

			if (table == null)
				return null;

			if (String.IsNullOrWhiteSpace(table.TableName))
				table.TableName = "Unknow";

			cad.AppendLine("#def table(name) \"table\"");
			cad.AppendLine("#def col(name, type, caption) \"column\"");
			cad.AppendLine("#pattern col \"'$name':'$type'\"");
			cad.AppendLine("#pattern col \"'$name':'$type' ['@caption']\"");

			if (properties != null)
			{
				if (properties.Count > 0)
				{
					cad.AppendLine("#def property(name, type, value) \"property\"");
					cad.AppendLine("#pattern property \"property '$name':'$type'['*value']\"");
				}
			}

			cad.AppendLine("");

			cad.AppendLine("table(\"" + Strings.Encode(table.TableName) + "\")");
			cad.AppendLine("{");
			
			if (properties != null)
			{
				if (properties.Count > 0)
				{
					foreach (KeyValuePair<string, object> h in properties)
					{
						// Null and DBNull properties are skipped, so they are absent after a
						// reload.
						if (h.Value != null)
						if (h.Value != System.DBNull.Value)
						{
							string sTipo = SerializableType(h.Value.GetType());

							if (String.IsNullOrWhiteSpace(sTipo))
								throw new Exception("La propiedad " + h.Key + " contiene un tipo de datos no serializable por éste mecanismo.");

							if (!Strings.IsValidIdentifier(h.Key))
								throw new Exception("El de la propiedad '" + h.Key + "' no es un identificado válido, use nombres que empiecen con una leta y que no contengan espacios en blanco, símbolos o caracteres especiales.");

							// Writes a line such as "property Size : Int [42]"; StringExpr adds
							// quotes only to strings and dates.
							cad.AppendLine("\tproperty " + h.Key +" : " + sTipo + " [" + Strings.StringExpr(h.Value) + "]");
						}
					}
				}
			}

			cad.AppendLine("\tcolumns");
			cad.AppendLine("\t{");

			foreach (DataColumn c in table.Columns)
			{
				string sTipo = SerializableType(c.DataType);

				if (String.IsNullOrWhiteSpace(sTipo))
					throw new Exception("La columna " + c.ColumnName + " contiene un tipo de datos no serializable por éste mecanismo.");

				if (!Strings.IsValidIdentifier(c.ColumnName))
					throw new Exception("El nombre de columna '" + c.ColumnName + "' no es un identificado válido, use nombres de columnas que empiecen con una leta y que no contengan espacios en blanco, símbolos o caracteres especiales.");

				// DataColumn.Caption returns the column name when none was set, so most columns
				// are written with a caption equal to their name.
				if (String.IsNullOrWhiteSpace(c.Caption))
					cad.AppendLine("\t\t" + c.ColumnName + " : " + sTipo);
				else
					cad.AppendLine("\t\t" + c.ColumnName + " : " + sTipo + " [\"" + Strings.Encode(c.Caption) + "\"]");

				// Collects names in column order for the row #def below; every row call lists its
				// values in that same order.
				cols += c.ColumnName + ",";
			}
			cad.AppendLine("\t}");

			cad.AppendLine("\trows");
			cad.AppendLine("\t{");
			cad.AppendLine("\t\t#def row(" + cols.Trim(',') + ") \"row\"");

			foreach (DataRow r in table.Rows)
			{
				string line = "";

				foreach (DataColumn c in table.Columns)
				{
					// This marker is encoded to the two-character escape and read back as null by
					// the loader.
					string val = "\0"; // Nulo

					if (r[c.ColumnName] != null)
					{
						if (r[c.ColumnName] != System.DBNull.Value)
						{
							// Dates keep their fraction of a second, which the default invariant form
							// drops.
							if (r[c.ColumnName] is DateTime)
								val = ((DateTime)r[c.ColumnName]).ToString("MM/dd/yyyy HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture);
							else
								val = Convert.ToString(r[c.ColumnName], CultureInfo.InvariantCulture);
						}
					}

					// Every cell is quoted and escaped whatever its type; e.g. an int 5 becomes
					// "5".
					line += '"' + Strings.Encode(val) + "\",";
				}

				line = line.Trim(',');

				cad.AppendLine("\t\trow(" + line + ")");
			}

			cad.AppendLine("\t}");
			cad.AppendLine("}");

			return cad.ToString();
		}

		/// <summary>
		/// Writes no properties, only the name, columns and rows.
		/// </summary>
		public static string ToString(System.Data.DataTable table)
		{
			return TableToString(table);
		}

		/// <summary>
		/// The result is a beltevik DataTable returned as the base type; its properties are filled
		/// but reachable only by casting.
		/// </summary>
		public static System.Data.DataTable CreateFromString(string data)
		{
			DataTable t = new DataTable();
			t.FromString(data);
			return t;
		}

		/// <summary>
		/// Returns null for any other type, which makes TableToString throw for that column or
		/// property. float and Single are the same type, so the second check never adds a case.
		/// </summary>
		private static string SerializableType(Type t)
		{
			if (t == typeof(bool) || t == typeof(bool?))
				return "Bool";

			if ((t == typeof(Int16) || t == typeof(Int16?)) || (t == typeof(UInt16) || t == typeof(UInt16?)))
				return "Short";

			if ((t == typeof(Int32) || t == typeof(Int32?)) || (t == typeof(UInt32) || t == typeof(UInt32?)))
				return "Int";

			if ((t == typeof(Int64) || t == typeof(Int64?)) || (t == typeof(UInt64) || t == typeof(UInt64?)))
				return "Long";

			if (t == typeof(float) || t == typeof(float?))
				return "Decimal";

			if (t == typeof(Single) || t == typeof(Single?))
				return "Decimal";

			if (t == typeof(Double) || t == typeof(Double?))
				return "Decimal";

			if (t == typeof(decimal) || t == typeof(decimal?))
				return "Decimal";

			if (t == typeof(DateTime) || t == typeof(DateTime?))
				return "DateTime";

			if (t == typeof(string))
				return "String"; 

			return null;
		}

		#endregion
	}

	/// <summary>
	/// Looks only at direct children and skips anything that is not an element node.
	/// </summary>
	public class NodeFind
	{
		public static Element First(IEnumerable<IChild> col, string name)
		{
			if (col == null)
				return null;

			foreach (IChild e in col)
				if (e.Type == childTypes.Node)
					if (((Element)e).Name == name)
						return (Element)e;

			return null;
		}

		/// <summary>
		/// A null collection returns null, not an empty list. TableFromString passes the root's
		/// children directly.
		/// </summary>
		public static List<Element> ByName(IEnumerable<IChild> col, string name)
		{
			// The list is built before the null check, but a null collection still returns null.
			List<Element> lst = new List<Element>();

			if (col == null)
				return null;

			foreach (IChild e in col)
				if (e.Type == childTypes.Node)
					if (((Element)e).Name == name)
						lst.Add((Element)e);

			return lst;
		}
	}

	/// <summary>
	/// One entry of the escape table: a character and the two-character sequence written for it.
	/// </summary>
	public class Char
	{
		public string Sequense { get; set; }
		public char Character { get; set; }

		public Char()
		{
		}

		public Char(char c, string s)
		{
			Character = c;
			Sequense = s;
		}

		/// <summary>
		/// Scans the table linearly; a character with no entry is returned unchanged.
		/// </summary>
		public static string Replace(char c)
		{
			foreach (Char e in Equivalences())
			{
				if (c == e.Character)
					return e.Sequense;
			}

			return c.ToString() ?? "";
		}

		/// <summary>
		/// Builds a new array on every call, and Encode calls Replace once per character.
		/// </summary>
		public static Char[] Equivalences()
		{
			return new Char[]
			{
					new Char('\0', @"\0"),
					new Char('\n', @"\n"),
					new Char('\t', @"\t"),
					new Char('\v', @"\v"),
					new Char('\b', @"\b"),
					new Char('\r', @"\r"),
					new Char('\f', @"\f"),
					new Char('\a', @"\a"),
					new Char('\\', @"\\"),
					new Char('\'', @"\'"),
					new Char('"', @"\" + '"')
			};
		}
	}

	public class Strings
	{
		/// <summary>
		/// The first character must be an ASCII letter or underscore after lowering; later
		/// characters only have to avoid the listed symbols, so "col1" passes while "1col" and "my
		/// col" fail.
		/// </summary>
		public static bool IsValidIdentifier(string cad)
		{
			if (String.IsNullOrWhiteSpace(cad))
				return false;

			if ("abcdefghijklmnopqrstuvwxyz_".IndexOf(cad.ToLower()[0]) < 0)
				return false;

			if (cad.IndexOfAny(" :,.+-*/=!\"#%&/()=?¡\\{}´<>|".ToCharArray()) >= 0)
				return false;

			return true;
		}

		/// <summary>
		/// Null stays null; every character is passed through the escape table, e.g. a tab becomes
		/// backslash t.
		/// </summary>
		public static string Encode(string s)
		{
			string result = "";

			if (s == null)
				return null;

			foreach (char c in s)
			{
				result += Char.Replace(c);
			}

			return result;
		}

		/// <summary>
		/// The pattern takes a backslash and the next character; a pair with no entry, such as
		/// backslash x, is kept as is. E.g. backslash, backslash, n decodes to one backslash
		/// followed by n, not a newline.
		/// </summary>
		public static string Decode(string s)
		{
			if (s == null)
				return null;

			// Sequences are replaced in one pass from the left, so the backslash of an escaped
			// backslash is not read again as the start of another sequence.
			return System.Text.RegularExpressions.Regex.Replace(s, @"\\.", m =>
			{
				foreach (Char e in Char.Equivalences())
				{
					if (e.Sequense == m.Value)
						return e.Character.ToString();
				}
				return m.Value;
			});
		}

		/// <summary>
		/// The value must not be null, because GetType is called on it; TableToString skips nulls
		/// before calling. Dates use the invariant default format here, without the fraction that
		/// row cells keep.
		/// </summary>
		public static string StringExpr(object v)
		{
			string buf = Convert.ToString(v, CultureInfo.InvariantCulture);

			if (v.GetType() == typeof(string) || v.GetType() == typeof(DateTime) || v.GetType() == typeof(DateTime?))
				buf = '"' + Encode(buf) + '"';

			return buf;
		}
	}
}
