/*
 * Drives GT, which reads a markup source, finds a template from its dklgt settings or from a given
 * name, renders it into Code and writes it out when an output file is set. Other tests run
 * generated markup through Play, pull generated text in with #include WITH and BUILD, and check
 * that Document maps XML lines back to source offsets and copies elements keeping their registered
 * type. Each test works in its own temporary folder; Dispose clears the static Document.Paths and
 * deletes the folder, so nothing carries over between tests.
 */
using System;
using System.IO;
using beltevik.core;
using Xunit;
using static beltevik.Tests.TestUtil;

namespace beltevik.Tests
{
    /// <summary>
    /// Text from templates, and editor support.
    /// </summary>
    public class GenerationTests : IDisposable
    {
        private readonly string dir = TempDir();

        public void Dispose()
        {
            // Document.Paths is static, so a path added here would otherwise stay for every later
            // test.
            Document.Paths.Clear();
            Directory.Delete(dir, true);
        }

        private string Write(string name, string text)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void TemplatesGenerateText()
        {
            // Only dklgt/author reaches the template as a mark: the template and output settings
            // are left out of marks, and x/dklgt/other does not count because its prefix is not at
            // the start.
            string src = Write("src.bvk", "#set \"dklgt/main-template\" \"page.tpl\"\n#set \"dklgt/output-file\" \"out.txt\"\n"
                + "#set \"dklgt/author\" \"Ana\"\n#set \"x/dklgt/other\" \"no\"\ndoc(title = \"Hi\")\n{\n item(name = \"a\")\n item(name = \"b\")\n}");
            // The @@_name property holds the element's name, here doc; the loop walks the children
            // in order and reads the title back through each child's parent.
            Write("page.tpl", "{{ source.properties[\"@@_name\"] }} {{ source.properties.title }} by {{ object.keys marks | array.join \",\" }}={{ marks.author }}\n"
                + "{{ for o in source.objects }}{{ o.properties.name }}/{{ o.parent.properties.title }};{{ end }}");
            Write("other.tpl", "other {{ source.properties.title }}");
            string configured = Directory.CreateDirectory(Path.Combine(dir, "configured")).FullName;
            File.WriteAllText(Path.Combine(configured, "far.tpl"), "far {{ source.properties.title }}");
            Directory.CreateDirectory(GTUtils.BELTEVIKPath);
            // far.tpl exists only in the configured folder, so it can be found only through the
            // path setting in this config file, which the finally block deletes.
            File.WriteAllText(GTUtils.CurrentConfigFile, "\"beltevik:settings\"\n{\n \"beltevik:setting\"(var = \"path\" value = \"" + configured + "\")\n}");
            try
            {
                GT gt = new GT();
                gt.Do(src);
                // Traced: "doc Hi by " + "author" + "=Ana", then "a/Hi;b/Hi;" from the two items.
                Assert.Equal("doc Hi by author=Ana\na/Hi;b/Hi;", gt.Code);
                // The relative output name is written beside the source, in the test folder.
                Assert.Equal(gt.Code, File.ReadAllText(Path.Combine(dir, "out.txt")));

                // A template named in the call overrides main-template; other.tpl is found beside
                // the source, far.tpl through the configured path.
                gt.Do(src, "other.tpl");
                Assert.Equal("other Hi", gt.Code);
                gt.Do(src, "far.tpl");
                Assert.Equal("far Hi", gt.Code);
            }
            finally
            {
                File.Delete(GTUtils.CurrentConfigFile);
            }

            string plain = Write("plain.bvk", "doc()");
            // With no template set Do throws, unless NoRequireTemplate is set, in which case Code
            // is the source written back as markup.
            Assert.Throws<Exception>(() => new GT().Do(plain));
            GT raw = new GT();
            raw.NoRequireTemplate = true;
            raw.Do(plain);
            Assert.Equal("doc()", raw.Code);
        }

        [Fact]
        public void GeneratedMarkupPlaysAndIncludes()
        {
            string src = Write("list.bvk", "#set \"dklgt/main-template\" \"prog.tpl\"\nlist { a() b() c() }");
            // The rendered template is markup: the ## block runs let with "3 * 2", since the list
            // has three children, so Play sets n to 6 and #<n> expands to it.
            Write("prog.tpl", "#def let(var, expression) \"dkli-let\"\nout\n{\n##\nlet(\"n\", \"{{ array.size source.objects }} * 2\")\n##\ncount(n = \"#<n>\")\n}");
            GT gt = new GT();
            gt.Do(src);
            gt.Play();
            Assert.Equal("<out ><count n = \"6\" /></out>", Flat(gt.Code));

            Write("part.src", "piece(n = \"1\")");
            Write("built.src", "#set \"dklgt/main-template\" \"gen.tpl\"\nthing()");
            Write("gen.tpl", "gen(name = \"{{ source.properties[\"@@_name\"] }}\")");
            // part.src has no template of its own and takes gen.tpl from WITH; built.src names its
            // own through BUILD; both results are placed in include order.
            Assert.Equal("<doc ><gen name = \"piece\" /><gen name = \"thing\" /></doc>",
                Xml("doc\n{\n#path \"" + dir + "\"\n#include \"part.src\" WITH \"gen.tpl\"\n#include \"built.src\" BUILD\n}"));
        }

        [Fact]
        public void BareSourceNameWritesBesideTheSource()
        {
            Write("src.bvk", "#set \"dklgt/main-template\" \"t.tpl\"\n#set \"dklgt/output-file\" \"out.txt\"\ndoc()");
            Write("t.tpl", "text");
            Document.Paths.Add(dir);
            string cwd = Directory.GetCurrentDirectory();
            // The current directory is process-wide, so it is restored in finally whatever Do
            // does.
            Directory.SetCurrentDirectory(dir);
            try
            {
                new GT().Do("src.bvk");
            }
            finally
            {
                Directory.SetCurrentDirectory(cwd);
            }
            Assert.Equal("text", File.ReadAllText(Path.Combine(dir, "out.txt")));
        }

        [Fact]
        public void MissingTemplateIsNamed()
        {
            string src = Write("src.bvk", "doc()");
            Exception ex = Assert.Throws<Exception>(() => new GT().Do(src, "missing.tpl"));
            // The error message names the missing template in quotes.
            Assert.Contains("'missing.tpl'", ex.Message);
        }

        public class Price : Element { }

        [Fact]
        public void EditorFindsSourcePositionsAndCopies()
        {
            // TypesOfElements is static, so the mapping is removed in finally to keep it out of
            // other tests.
            Document.TypesOfElements["price"] = typeof(Price);
            try
            {
                string markup = "#def let(var, expression) \"dkli-let\"\n#def fmt(value) \"dkli-var-setting-format\"\nr\n{\n##\n"
                    + "let(\"x\", \"1\") { fmt(\"'0'\") }\nlet(\"y\", \"2\") { fmt(\"'0'\") }\n##\na()\nprice(v = \"1\") { \"t\" }\n}";
                Document doc = new Document();
                doc.Load(markup);
                string[] lines = doc.GetXml().Split('\n');
                Assert.Equal("<a />", lines[2].Trim());
                Assert.Equal(markup.IndexOf("a()"), doc.NearOf(3));
                Assert.Equal("<price v = \"1\" >", lines[3].Trim());
                Assert.Equal(markup.IndexOf("price"), doc.NearOf(4));

                Element price = (Element)doc.Root.Childs[3];
                Assert.IsType<Price>(price);
                // Copy keeps the registered subclass, the attributes and the child text, while
                // SoftCopy leaves out the children.
                Element copy = price.Copy();
                Assert.IsType<Price>(copy);
                Assert.Equal("t", ((TextChild)copy.Childs[0]).Text);
                Assert.Equal("1", copy.Attributes["v"]);
                Assert.Empty(price.SoftCopy().Childs);
            }
            finally
            {
                Document.TypesOfElements.Remove("price");
            }
        }
    }
}
