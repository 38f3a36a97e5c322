/*
 * Checks that a DataTable with typed columns, a caption, null cells and typed properties comes
 * back unchanged through its markup text and through XML, that the readers fall back on fixed
 * defaults for sparse input, and that ValueType keeps its range, rounding and format rules. Sample
 * builds the fixture and AssertSame is the shared comparison that both round-trip paths go
 * through.
 */
using System;
using beltevik.core;
using Xunit;

namespace beltevik.Tests
{
    /// <summary>
    /// Tables as markup, and typed values.
    /// </summary>
    public class DataTableTests
    {
        /// <summary>
        /// The caller's text goes into row 1's name cell, so each test picks the escaping it
        /// exercises; row 2 puts DBNull in the long, string and DateTime columns, and the
        /// properties hold one int, string, decimal, DateTime and bool.
        /// </summary>
        private static DataTable Sample(string text)
        {
            DataTable t = new DataTable("people");
            t.Columns.Add("id", typeof(int));
            t.Columns.Add("big", typeof(long));
            t.Columns.Add("amount", typeof(decimal));
            t.Columns.Add("name", typeof(string)).Caption = "Full \"name\"";
            t.Columns.Add("born", typeof(DateTime));
            t.Columns.Add("ok", typeof(bool));
            t.Rows.Add(1, 5000000000L, 12.5m, text, new DateTime(2020, 1, 2, 3, 4, 5), true);
            t.Rows.Add(2, DBNull.Value, -3.25m, DBNull.Value, DBNull.Value, false);
            t.Properties["count"] = -5;
            t.Properties["title"] = "T \"x\"";
            t.Properties["rate"] = 1.5m;
            t.Properties["when"] = new DateTime(2021, 5, 6);
            t.Properties["flag"] = true;
            return t;
        }

        /// <summary>
        /// Columns are compared by index, so column order must survive; rows are compared through
        /// ItemArray, so each cell must come back with its column's type and nulls as DBNull.
        /// </summary>
        private static void AssertSame(DataTable expected, DataTable actual)
        {
            Assert.Equal(expected.TableName, actual.TableName);
            Assert.Equal(expected.Columns.Count, actual.Columns.Count);
            for (int c = 0; c < expected.Columns.Count; c++)
            {
                Assert.Equal(expected.Columns[c].ColumnName, actual.Columns[c].ColumnName);
                Assert.Equal(expected.Columns[c].DataType, actual.Columns[c].DataType);
                Assert.Equal(expected.Columns[c].Caption, actual.Columns[c].Caption);
            }
            Assert.Equal(expected.Rows.Count, actual.Rows.Count);
            for (int r = 0; r < expected.Rows.Count; r++)
                Assert.Equal(expected.Rows[r].ItemArray, actual.Rows[r].ItemArray);
            Assert.Equal(expected.Properties, actual.Properties);
        }

        [Fact]
        public void TablesComeBackTheSame()
        {
            // The name holds a backslash, quotes and a line break, which the markup text must
            // escape and read back.
            DataTable table = Sample("Ana \\ \"q\"\nline2");
            DataTable back = new DataTable();
            back.FromString(table.ToString());
            AssertSame(table, back);
            DataTable created = (DataTable)DataTable.CreateFromString(table.ToString());
            AssertSame(table, created);
            // Writing the parsed copy must give the same text as the original, so a second round
            // trip changes nothing.
            Assert.Equal(DataTable.ToString(table), DataTable.ToString(created));
            // A property is written with its type name and its value in brackets.
            Assert.Contains("property count : Int [-5]", table.ToString());

            DataTable flat = Sample("Ana \"q\"");
            DataTable fromXml = new DataTable();
            fromXml.FromXML(flat.ToXML());
            AssertSame(flat, fromXml);
            // A null cell comes back null through XML, while the reader test below shows an empty
            // attribute reading as "".
            Assert.True(fromXml.Rows[1].IsNull("name"));

            DataTable tiny = new DataTable("tiny");
            tiny.Columns.Add("v", typeof(double));
            tiny.Rows.Add(1e-7);
            // The double 1e-7 reads back as the decimal 0.0000001, so the text form does not keep
            // the double type.
            Assert.Equal(0.0000001m, DataTable.CreateFromString(tiny.ToString()).Rows[0]["v"]);
        }

        [Fact]
        public void ReaderRules()
        {
            // Type names are trimmed before lookup, "time" names DateTime, and any unknown name
            // gives string rather than an error.
            Assert.Equal(typeof(int), DataTable.TypeByName(" Int "));
            Assert.Equal(typeof(DateTime), DataTable.TypeByName("time"));
            Assert.Equal(typeof(string), DataTable.TypeByName("unknown"));
            // A literal backslash before n or t survives Encode then Decode, so backslashes
            // themselves are escaped.
            Assert.Equal("a\\nb \\t", Strings.Decode(Strings.Encode("a\\nb \\t")));

            DataTable t = new DataTable();
            t.FromXML("<table><property name=\"p\" type=\"Int\" value=\"\"/><columns><column name=\"n\" type=\"Int\"/>"
                + "<column name=\"s\"/></columns><rows><row n=\"\" s=\"\"/></rows></table>");
            // With no name attribute the table is named "Unknow", empty Int values read as 0, and
            // a column without a type holds strings.
            Assert.Equal("Unknow", t.TableName);
            Assert.Equal(0, t.Properties["p"]);
            Assert.Equal(0, t.Rows[0]["n"]);
            Assert.Equal("", t.Rows[0]["s"]);

            // A root element other than table fails with a plain Exception carrying this message.
            Exception ex = Assert.Throws<Exception>(() => new DataTable().FromXML("<tabla/>"));
            Assert.Equal("El documento no contiene un nodo raíz denominado 'table'", ex.Message);
        }

        [Fact]
        public void TypedValuesKeepTheirRules()
        {
            ValueType<decimal> v = new ValueType<decimal>();
            v.Min = 0;
            v.Max = 100;
            v.RoundDecs = 2;
            v.Format = "Total: {0:0.0}";
            // With RoundDecs 2 the value 12.345 is stored as 12.34, not rounded half away from
            // zero to 12.35.
            v.Value = 12.345m;
            decimal plain = v;
            Assert.Equal(12.34m, plain);
            // A format with a placeholder is used as a composite string ("Total: {0:0.0}" gives
            // "Total: 12.3"), while one without, like "0.000", is used as a number format giving
            // "12.340".
            Assert.Equal("Total: 12.3", v.ToString());
            v.Format = "0.000";
            Assert.Equal("12.340", v.ToString());
            // An out-of-range value throws and leaves the stored value as it was, as the next
            // asserts check.
            Assert.Throws<Exception>(() => v.Value = 101);
            Assert.Throws<Exception>(() => v.Value = -1);
            Assert.Equal(12.34m, v.Value);
            ValueType<int> i = 7;
            Assert.Equal("7", i.ToString());
        }
    }
}
