/*
 * These tests load markup or XML into a Document and compare the flattened GetXml text with exact
 * strings. They cover #def, #redef, #pattern and #set, includes resolved from #path folders, a
 * header URL and full URLs, loading by file name through the static Document.Paths, and the code
 * and position of each load error. FileServer stands in for remote sources, and Dispose resets the
 * shared path list after each test.
 */
using System;
using System.IO;
using System.Text;
using beltevik.core;
using Xunit;
using static beltevik.Tests.TestUtil;

namespace beltevik.Tests
{
    /// <summary>
    /// Markup and XML into a tree, includes, and the parser's errors.
    /// </summary>
    public class MarkupTests : IDisposable
    {
        /// <summary>
        /// xUnit disposes the class after every test, and clearing the static Paths keeps the
        /// folder added by the file-loading test from reaching other tests.
        /// </summary>
        public void Dispose()
        {
            Document.Paths.Clear();
        }

        [Fact]
        public void MarkupBecomesXml()
        {
            Document doc = new Document();
            // item's #def adds currency = "MXN" to every use and fills name and price by position,
            // so pear gets no price. The unquoted val after ";" takes the text of its own
            // definition. #redef renames el's output to node. The assign pattern captures the line
            // "x = y + 1", and its spaces are dropped in "y+1".
            doc.Load(@"#def val ""value""
#def item(name, price) ""shop:item"" (currency = ""MXN"")
#def el ""element""
#redef el ""node""
#def assign ""assign""
#pattern assign ""'$var' = '&value'""
#set ""meta"" ""m1""
root(version = ""1.0"")
{
    item(""apple"", ""12""; color = val)
    item(""pear"")
    el(k = ""v"" n = ""2"")
    x = y + 1
    ""some text""
    !""cdata <x>""
    $""<raw/>""
}");
            Assert.Equal("<root version = \"1.0\" >"
                + "<shop:item currency = \"MXN\" name = \"apple\" price = \"12\" color = \"value\" />"
                + "<shop:item currency = \"MXN\" name = \"pear\" />"
                + "<node k = \"v\" n = \"2\" />"
                + "<assign var = \"x\" value = \"y+1\" />"
                + "some text<![CDATA[cdata <x>]]><raw/></root>", Flat(doc.GetXml()));
            // A #set value is kept in the root's Meta_Attributes rather than written to the XML.
            Assert.Equal("m1", doc.Root.Meta_Attributes["meta"]);
        }

        [Fact]
        public void IncludesComeFromPathsHeadersAndUrls()
        {
            string dir = TempDir();
            string header = "hdr" + Guid.NewGuid().ToString("N") + ".bvk";
            // A header included by bare name is fetched from Syntax.URL_Headers and cached under
            // the common application data folder. The GUID name keeps the cache file unique, and
            // the finally block deletes it.
            string cached = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Talnoza", "machine", "beltevik", "headers", header);
            // URL_Headers is static, so it is pointed at the test server and restored in finally.
            string oldUrl = Syntax.URL_Headers;
            try
            {
                File.WriteAllText(Path.Combine(dir, "part.bvk"), "#def b \"bold\"\nb(x = \"1\")");
                using (FileServer server = new FileServer())
                {
                    server.Files["headers/" + header] = "#def h \"header\"\nh()";
                    server.Files["remote.bvk"] = "remote()";
                    Syntax.URL_Headers = server.Url + "headers/";
                    // part.bvk is found through #path, and its b definition stays in force for the
                    // following b(). The header name goes through URL_Headers, while the last
                    // include gives a full URL.
                    string xml = Xml("doc\n{\n#path \"" + dir + "\"\n#include \"part.bvk\"\nb()\n#include \"" + header
                        + "\"\n#include \"" + server.Url + "remote.bvk\"\n}");
                    Assert.Equal("<doc ><bold x = \"1\" /><bold /><header /><remote /></doc>", xml);
                }
                // The cached header outlives the server.
                Assert.True(File.Exists(cached));
            }
            finally
            {
                Syntax.URL_Headers = oldUrl;
                File.Delete(cached);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void XmlBecomesTree()
        {
            Document doc = new Document();
            doc.LoadXml("<a k=\"v\"><b>text</b><![CDATA[x < y]]></a>");
            Assert.Equal("b", ((Element)doc.Root.Childs[0]).Name);
            Assert.Equal("<a k = \"v\" ><b >text</b><![CDATA[x < y]]></a>", Flat(doc.GetXml()));
        }

        [Fact]
        public void FilesLoadByNameFromPathsAndSaveAsXml()
        {
            string dir = TempDir();
            try
            {
                File.WriteAllText(Path.Combine(dir, "doc.bvk"), "doc(t = \"ñ\")", Encoding.UTF8);
                Document.Paths.Add(dir);
                Document doc = new Document();
                // The directory in the name does not exist, so the file must be found by its name
                // in Document.Paths. The SaveXml and LoadXmlFile round trip then checks that UTF-8
                // keeps ñ.
                doc.LoadFile("/nowhere/doc.bvk", Encoding.UTF8);
                string saved = Path.Combine(dir, "doc.xml");
                doc.SaveXml(saved);
                Document back = new Document();
                back.LoadXmlFile(saved);
                Assert.Equal("ñ", back.Root.Attributes["t"]);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void EmptyAttributeListIsAnElement()
        {
            // Empty parentheses still make an element, for both e() and f().
            Assert.Equal("<r ><e /><f /></r>", Xml("r { e() f() }"));
        }

        [Fact]
        public void LinesThatAPatternDoesNotMatchStayElements()
        {
            // Only the line matching the pattern's "'&e' ;" shape becomes stmt; other() is parsed
            // as a normal element.
            Assert.Equal("<r ><stmt e = \"x+1\" /><other /></r>",
                Xml("#def stmt \"stmt\"\n#pattern stmt \"'&e' ;\"\nr\n{\n x + 1 ;\n other()\n}"));
        }

        [Fact]
        public void PatternExpressionsMayHoldParentheses()
        {
            Assert.Equal("<r ><show e = \"f(x)+1\" /></r>",
                Xml("#def show \"show\"\n#pattern show \"show ( '&e' )\"\nr\n{\n show ( f(x) + 1 )\n}"));
        }

        [Theory]
        [InlineData("r { ) }", 100, 4)]
        [InlineData("#foo", 101, 1)]
        [InlineData("#def \"x\"", 102, 5)]
        [InlineData("#include 5", 103, 9)]
        [InlineData("#include LATIN \"f\"", 104, 9)]
        [InlineData("#def x\nr()", 105, 5)]
        [InlineData("#def x 5", 106, 5)]
        [InlineData("#def x(a b) \"e\"", 108, 7)]
        [InlineData("r", 109, 0)]
        [InlineData("r {\n e\n}", 109, 6)]
        [InlineData("r {", 110, 2)]
        [InlineData("r(\"a\")", 111, 1)]
        [InlineData("#def e(a) \"e\"\ne(\"1\", \"2\")", 112, 15)]
        [InlineData("#def e(a, b) \"e\"\ne(5, \"x\")", 113, 18)]
        [InlineData("r(5 = \"1\")", 115, 1)]
        [InlineData("r(a \"1\")", 116, 1)]
        [InlineData("r(a = 5)", 117, 1)]
        [InlineData("#pattern \"x\"", 118, 9)]
        [InlineData("#pattern p \"x\"", 119, 9)]
        [InlineData("#def p \"p\"\n#pattern p p", 120, 22)]
        [InlineData("#def p \"p\"\n#pattern p \"'&a' '&b'\"", 121, 22)]
        [InlineData("r(a = nothing)", 122, 1)]
        [InlineData("#def e(a) \"e\"\nr(a = e)", 123, 15)]
        [InlineData("#redef p \"x\"", 124, 7)]
        [InlineData("#set x \"y\"", 125, 5)]
        [InlineData("#set \"x\"\nr()", 126, 5)]
        [InlineData("#set \"x\" y", 127, 5)]
        [InlineData("#redef \"x\"", 128, 7)]
        [InlineData("#redef x\nr()", 129, 7)]
        [InlineData("#include \"f\" WITH 5", 130, 9)]
        [InlineData("#path 5\nr()", 131, 6)]
        [InlineData("#include \"f\" SOMETHING", 131, 9)]
        [InlineData("#def p \"p\"\n#pattern p \"'%d'\"\nzz", 9999, 29)]
        [InlineData("r(a = \"open", 2, 6)]
        public void MistakesGiveTheirCodeAndPosition(string markup, int code, int position)
        {
            // Each row gives markup, the error code Load must throw and the reported offset, and
            // every one of these errors is marked fatal.
            BELTEVIKException ex = Assert.Throws<BELTEVIKException>(() => new Document().Load(markup));
            Assert.Equal(code, ex.BELTEVIKErrorCode);
            Assert.Equal(position, ex.Position);
            Assert.True(ex.Fatal);
        }
    }
}
