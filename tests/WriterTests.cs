/*
 * Writer.Code turns a loaded Document back into markup. AssertRoundTrip reloads that markup and
 * requires both the loaded XML and the Perform output to match the source document, so elements
 * and ## statement marks must survive. Other checks look for specific #def lines and escapes in
 * the generated code.
 */
using beltevik.core;
using Xunit;
using static beltevik.Tests.TestUtil;

namespace beltevik.Tests
{
    /// <summary>
    /// A document written back as markup loads as the same XML.
    /// </summary>
    public class WriterTests
    {
        private static void AssertRoundTrip(Document doc)
        {
            string code = new Writer().Code(doc);
            Document back = new Document();
            back.Load(code);
            Assert.Equal(Flat(doc.GetXml()), Flat(back.GetXml()));
            // Comparing Perform output catches statements that reload as plain elements, which the
            // loaded XML alone would not reveal.
            Assert.Equal(Flat(doc.Perform().GetXml()), Flat(back.Perform().GetXml()));
        }

        [Fact]
        public void CodeLoadsAsTheSameXml()
        {
            Document doc = new Document();
            doc.LoadXml("<x:doc xmlns:x=\"urn:x\" xmlns:y=\"urn:y\" x:ver=\"1\" data-id=\"7\">"
                + "<x:my-tag a=\"1\" b=\"2\">hello \"q\"<y:a-b c=\"3\"/></x:my-tag><x:my-tag a=\"5\"/>"
                + "<x:item><![CDATA[some <cdata>]]></x:item><empty/></x:doc>");
            string code = new Writer().Code(doc);
            // The namespace prefix becomes a dotted name and the hyphens become underscores, with
            // the attribute c listed in the definition.
            Assert.Contains("#def y.a_b (c) \"y:a-b\"", code);
            Assert.Contains("#def data_id \"data-id\"", code);
            AssertRoundTrip(doc);

            Document markup = new Document();
            markup.Load("#def item(name) \"shop:item\"\nshop(name = \"s\") { item(\"a\"; price = \"1\") item(\"b\") \"text\" $\"<raw/>\" }");
            AssertRoundTrip(markup);
        }

        [Fact]
        public void StatementsKeepTheirMarks()
        {
            Document doc = new Document();
            doc.Load("#def let(var, expression) \"dkli-let\"\n#def if(test) \"dkli-if\"\n#def else \"dkli-else\"\n"
                + "r { ## let(\"n\", \"2\") ## p(v = \"#<n>\")\n"
                + "## if(\"n > 1\") { ## big(v = \"#<n * 2>\") ## let(\"n\", \"0\") }\n"
                + "else() { ## small {} ## } ## q(v = \"#<n>\") }");
            // n starts at 2, so if runs and prints big with 2 * 2 = 4, then sets n to 0. That
            // makes the final q print 0.
            Assert.Equal("<r ><p v = \"2\" /><big v = \"4\" /><q v = \"0\" /></r>", Flat(doc.Perform().GetXml()));
            AssertRoundTrip(doc);
        }

        [Fact]
        public void OccurrencesWithDifferentAttributesKeepThem()
        {
            Document doc = new Document();
            // The same element name appears with different attribute sets, and each occurrence
            // must keep its own.
            doc.LoadXml("<r><leaf a=\"1\"/><leaf b=\"2\"/><e/><e k=\"v\"/></r>");
            AssertRoundTrip(doc);
        }

        [Fact]
        public void RawCDataStaysRaw()
        {
            Document doc = new Document();
            doc.Load("r { $\"<raw a='1'/>\" !\"<wrapped/>\" }");
            string code = new Writer().Code(doc);
            // The single quotes inside raw text are written escaped with a backslash.
            Assert.Contains("$\"<raw a=\\'1\\'/>\"", code);
            AssertRoundTrip(doc);
        }
    }
}
