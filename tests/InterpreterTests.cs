/*
 * Each test here loads dkli script through TestUtil.Run, which calls Load and then Perform and
 * flattens the output XML, or through Load plus Perform directly when it expects a throw. The
 * shared Defs header maps short names to dkli-* elements. The statements between the ## marks then
 * become elements that Perform carries out instead of printing. Each test compares the flattened
 * result with an exact string, so statement order, formatting and where output lands all count.
 * The areas covered are control flow, records, the .NET bridge, function output placement, root
 * wrapping and the exception and position reported for each failing statement.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using beltevik.core;
using Xunit;
using static beltevik.Tests.TestUtil;

namespace beltevik.Tests
{
    /// <summary>
    /// Running the dkli statements, records and the .NET bridge.
    /// </summary>
    public class InterpreterTests
    {
        /// <summary>
        /// Defs is prepended to every script, and each #def lists the positional attribute names
        /// its statement takes. set and setin produce the same element, as do get and getin; the
        /// -in forms only add an object argument.
        /// </summary>
        private const string Defs = @"#def let(var, expression) ""dkli-let""
#def ref(var, expression) ""dkli-ref""
#def if(test) ""dkli-if""
#def elseif(test) ""dkli-elseif""
#def else ""dkli-else""
#def while(test) ""dkli-while""
#def repeat(times) ""dkli-repeat""
#def break ""dkli-break""
#def call(expression) ""dkli-call""
#def function(name, args) ""dkli-function""
#def return(expression) ""dkli-return""
#def handler ""dkli-exception-handler""
#def fmt(value) ""dkli-var-setting-format""
#def min(value) ""dkli-var-setting-min""
#def max(value) ""dkli-var-setting-max""
#def round(value) ""dkli-var-setting-round""
#def new(var) ""dkli-new-record""
#def using(var) ""dkli-using-record""
#def member(member) ""dkli-record-member""
#def newmember(member) ""dkli-record-new-member""
#def set(key, expression) ""dkli-set-record-member""
#def setin(object, ""key-var"", expression) ""dkli-set-record-member""
#def get(key, var) ""dkli-get-record-value""
#def getin(object, key, var) ""dkli-get-record-value""
";

        [Fact]
        public void StatementsRunIntoTheResult()
        {
            // The trace runs as follows. round("2") stores x as 3.46, inside min 0 and max 10, so
            // e is 3.46 * 2 = 6.92. Only elseif runs, since 3.46 > 3. The while loop breaks once n
            // reaches 3, before a third step is printed. The let after return in twice is never
            // reached. The bad let fails before skipped is set, so the handler prints an empty s.
            string xml = Run(Defs + @"r
{
##
    let(""x"", ""3.456"") { round(""2"") min(""0"") max(""10"") }
    let(""p"", ""2"") { fmt(""'0.00'"") }
    let(""@g"", ""'glob'"")
    let(""n"", ""0"")
    function(""twice"", ""a"") { return(""a * 2"") let(""never"", ""1"") }
    if(""x > 5"") { ## big() ## }
    elseif(""x > 3"") { ## small() ## }
    else() { ## tiny() ## }
    while(""1"") { let(""n"", ""n + 1"") if(""n = 3"") { break() } ## step(i = ""#<n>"") ## }
    repeat(""2"") { ## rep() ## }
##
    v(x = ""#<x>"" f = ""#<x:0.0>"" p = ""#<p>"" e = ""#<x*2>"" g = ""#<@g>"" t = ""#<twice(4)>"")
    ""n is #<n>""
    !""<#<twice(n)>>""
##
    let(""bad"", ""nothing + 1"")
    let(""skipped"", ""1"")
    handler() { ## handled(s = ""#<skipped>"") ## }
##
}");
            // f reformats the stored 3.46 with '0.0' to 3.5, p uses its own fmt setting, and the
            // !"..." text becomes CDATA holding twice(3) = 6.
            Assert.Equal("<r ><small /><step i = \"1\" /><step i = \"2\" /><rep /><rep />"
                + "<v x = \"3.46\" f = \"3.5\" p = \"2.00\" e = \"6.92\" g = \"glob\" t = \"8\" />"
                + "n is 3<![CDATA[<6>]]><handled s = \"\" /></r>", xml);
        }

        [Fact]
        public void RecordsHoldMembersAndPaths()
        {
            // setin looks up the key through the variable k ('name'), so Ana is overwritten with
            // Eva. link* holds a reference to inner, so the path link/v reads 'deep'.
            // set("addr/zip") writes through the member addr that member() created, and getin
            // reads it back through a.
            string xml = Run(Defs + @"r
{
##
    new(""inner"") { set(""v"", ""'deep'"") }
    new(""rec"") {
        set(""link*"", ""inner"")
        set(""name"", ""'Ana'"")
        set(""age"", ""30"")
        member(""addr"") { set(""city"", ""'León'"") }
        newmember(""tags"") { set(""first"", ""'x'"") }
        set(""addr/zip"", ""37000"")
    }
    let(""k"", ""'name'"")
    setin(""rec"", ""k"", ""'Eva'"")
    using(""rec"") { get(""$name"", ""s"") get(""#age"", ""n"") get(""&addr"", ""a"") get(""addr/city"", ""c"") get(""tags/first"", ""t"") get(""link/v"", ""d"") }
    getin(""a"", ""zip"", ""z"")
##
    out(s = ""#<s>"" n = ""#<n>"" c = ""#<c>"" z = ""#<z>"" t = ""#<t>"" d = ""#<d>"")
}");
            Assert.Equal("<r ><out s = \"Eva\" n = \"30\" c = \"León\" z = \"37000\" t = \"x\" d = \"deep\" /></r>", xml);
        }

        [Fact]
        public void ExpressionsReachDotNet()
        {
            // _import_library gets the Regex assembly as a path relative to the current directory.
            string lib = Path.GetRelativePath(Directory.GetCurrentDirectory(), typeof(Regex).Assembly.Location);
            // Two appends give "hi!", so Length and '$Length' both read 3. Capacity reads back the
            // 64 set just before. The mapped IsMatch, declared with return type 'int', yields 1.
            // appendsb declares its parameter with '*System.Text.StringBuilder', so passing sb
            // copies its three characters into sb2.
            string xml = Run(Defs + @"r
{
##
    ref(""sb"", ""_new('System.Text.StringBuilder')"")
    let(""m"", ""_map_function(-1, 'System.Text.StringBuilder', 'Append', 'append', 'System.String', '*')"")
    call(""_invoke(sb, 'append', 'hi') + _invoke(sb, 'append', '!')"")
    call(""_set(sb, 'Capacity', 64)"")
    let(""len"", ""_get(sb, 'Length')"")
    let(""cap"", ""_get(sb, '#Capacity')"")
    let(""txt"", ""_get(sb, '$Length')"")
    let(""lib"", ""_import_library('" + lib + @"')"")
    let(""m"", ""_map_function(lib, 'System.Text.RegularExpressions.Regex', 'IsMatch', 'ismatch', 'System.String, System.String', 'int')"")
    let(""ok"", ""ismatch('abc', '^a')"")
    ref(""sb2"", ""_new('System.Text.StringBuilder')"")
    let(""m"", ""_map_function(-1, 'System.Text.StringBuilder', 'Append', 'appendsb', '*System.Text.StringBuilder', '*')"")
    call(""_invoke(sb2, 'appendsb', sb)"")
    let(""len2"", ""_get(sb2, 'Length')"")
    let(""f"", ""_free(sb)"")
##
    out(s = ""#<len>"" c = ""#<cap>"" t = ""#<txt>"" ok = ""#<ok>"" h = ""#<len2>"")
}");
            Assert.Equal("<r ><out s = \"3\" c = \"64\" t = \"3\" ok = \"1\" h = \"3\" /></r>", xml);
        }

        [Fact]
        public void ElseIfMayFollowElseIf()
        {
            // Only the first true branch runs: the second true elseif and the else are skipped
            // even though they follow it.
            Assert.Equal("<r ><third /></r>", Run(Defs + @"r
{
##
    if(""0"") { ## first() ## }
    elseif(""0"") { ## second() ## }
    elseif(""1"") { ## third() ## }
    elseif(""1"") { ## fourth() ## }
    else() { ## fifth() ## }
##
}"));
        }

        [Fact]
        public void LoopsStopOnReturnAndErrors()
        {
            // The script runs on a task with a bounded wait, so a loop that never stops fails the
            // test instead of hanging it. return must leave first's endless while loop. The
            // failing let inside the second loop must jump to the handler, because n is never set
            // to 1.
            Task<string> run = Task.Run(() => Run(Defs + @"r
{
##
    function(""first"", ""a"") { while(""1"") { return(""a"") } }
    let(""n"", ""0"")
    while(""n < 1"") { let(""x"", ""nothing"") let(""n"", ""1"") }
    handler() { ## handled(v = ""#<first(7)>"") ## }
##
}"));
            Assert.True(run.Wait(10000));
            Assert.Equal("<r ><handled v = \"7\" /></r>", run.Result);
        }

        [Fact]
        public void FunctionOutputGoesWhereTheMarkIs()
        {
            // A function's printed elements go where it is called. From an attribute they become
            // children of that element (second). From a text line they go just before the text.
            // From call() they go at the call's place.
            Assert.Equal("<r ><first /><second v = \"3\" ><greet k = \"3\" /></second><greet k = \"4\" />after 4<greet k = \"5\" /></r>",
                Run(Defs + @"r
{
##
    function(""hello"", ""k"") { ## greet(k = ""#<k>"") ## return(""k"") }
##
    first()
    second(v = ""#<hello(3)>"")
    ""after #<hello(4)>""
##
    call(""hello(5)"")
##
}"));
        }

        [Fact]
        public void RecordsWorkInsideFunctions()
        {
            // A record made with new inside a function body can be set and read there, and its
            // value returned.
            Assert.Equal("<r ><out v = \"5\" /></r>", Run(Defs + @"r
{
##
    function(""mk"", ""v"") { new(""q"") { set(""v"", ""v"") get(""v"", ""w"") } return(""w"") }
##
    out(v = ""#<mk(5)>"")
}"));
        }

        [Fact]
        public void PrintedElementsWithStatementNamesPopNothing()
        {
            // The statement-named element comes from LoadXml outside any ## block. Perform copies
            // it to the output unchanged, and the sibling b after it is kept.
            Document doc = new Document();
            doc.LoadXml("<r><dkli-using-record var=\"q\"/><b/></r>");
            Assert.Equal("<r ><dkli-using-record var = \"q\" /><b /></r>", Flat(doc.Perform().GetXml()));
        }

        [Fact]
        public void SeveralResultNodesGetANamedRoot()
        {
            // With no root element the two repeated items need a wrapper, named beltevik-result by
            // default. The #set of dkli/default-root-type changes that name to items.
            Assert.Equal("<beltevik-result ><item /><item /></beltevik-result>",
                Run(Defs + "##\nrepeat(\"2\") { ## item() ## }"));
            Assert.Equal("<items ><item /><item /></items>",
                Run(Defs + "#set \"dkli/default-root-type\" \"items\"\n##\nrepeat(\"2\") { ## item() ## }"));
        }

        [Theory]
        [InlineData("let(\"x\")", "Se esperaba una expresión")]
        [InlineData("let(\"x\", \"nothing\")", "Variable 'nothing' no definida en el contexto actual.")]
        [InlineData("let(\"x\", \"11\") { max(\"10\") }", "El valor está por encima del máximo")]
        [InlineData("let(\"x\", \"-1\") { min(\"0\") }", "El valor está por debajo del mínimo")]
        [InlineData("ref(\"x\", \"1\") { fmt(\"'0'\") }", "Configuraciones no son permitidas en una definición de variable por referencia")]
        [InlineData("else() { }", "Use 'else' después de un bloque 'if' y 'else if'")]
        [InlineData("elseif(\"1\") { }", "Use 'else if' después de un bloque 'if' y antes de un bloque 'else'")]
        [InlineData("if(\"'a' +\") { }", "Expresión incompleta")]
        [InlineData("repeat() { }", "No indicó la cantidad de repeticiones, use la sintaxis 'repeat n', en donde n es un valor, variable o expresión numérica.")]
        [InlineData("function(\"f\", \"a\") { }\n let(\"x\", \"f(1, 2)\")", "Número de parámetros incorrectos en la llamada")]
        [InlineData("function(\"f\", \"a,\") { }\n let(\"x\", \"f(1)\")", "Secuencia de parámetros sin completar, se esperaba un identificador")]
        [InlineData("let(\"x\", \"nofunc(1)\")", "Función 'nofunc' no definida")]
        [InlineData("new(\"q\") { }\n using(\"q\") { get(\"missing\", \"v\") }", "No se encuentra el atributo miembro 'missing'")]
        [InlineData("let(\"v\", \"1\")\n new(\"v\") { }", "La variable 'v' no contiene una referencia explícita")]
        [InlineData("let(\"x\", \"_invoke(0, 'nomap')\")", "El método que está intentando invocar con el alias 'nomap' no está en el mapa de funciones, use _map_function")]
        [InlineData("let(\"o\", \"_new('System.Text.StringBuilder')\")\n let(\"x\", \"_get(o, 'Nope')\")", "No existe la propiedad 'Nope'")]
        [InlineData("dkli-nothing()", "Sentencia no válida o declaración de elemento en contexto de interpretación.")]
        public void FailingStatementsThrowWithTheirPosition(string statement, string message)
        {
            // Defs holds no "##", so IndexOf finds the opening mark. The position check then
            // proves the error is reported inside the statement block.
            string markup = Defs + "r\n{\n##\n" + statement + "\n##\n}";
            Document doc = new Document();
            doc.Load(markup);
            BELTEVIKException ex = Assert.Throws<BELTEVIKException>(() => doc.Perform());
            Assert.Equal(message, ex.Message);
            Assert.True(ex.Position > markup.IndexOf("##"));
        }
    }
}
