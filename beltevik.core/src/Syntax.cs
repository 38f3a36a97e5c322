/*
 * Turns source text into a tree of elements, text and CDATA children for the document model. Load
 * (or LoadFile, which first finds or downloads the file) runs the Lexer and stores the tokens.
 * GetNodes then walks them with the shared cursor idx, running # directives that fill defines,
 * sets, patterns and paths, and building elements from names, attribute lists and brace blocks.
 * Each brace block and each included file is parsed by a fresh Syntax that gets copies of the
 * defines, patterns and paths. Included files pass their defines, patterns and pending sets back
 * to the caller. Tokens must be set, by Load, LoadFile or a parent parser, before GetNodes is
 * called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using induxsoft.Formulas;
using System.IO;
using System.Net;

namespace beltevik.core
{
    /// <summary>
    /// Hand-written recursive-descent parser over a flat token list. Every helper reads and moves
    /// the single cursor idx and leaves it on the last token it consumed; GetNodes then steps one
    /// past it at the end of each loop pass. A helper that consumes too much or too little
    /// therefore shifts every statement that follows.
    /// </summary>
    internal class Syntax
    {
        /// <summary>
        /// Filled by Load, or assigned directly by a parent parser with the tokens found between a
        /// pair of braces.
        /// </summary>
        internal IList<TokenNode> Tokens { get; set; }
        /// <summary>
        /// Identifier to definition map from #def. Nested and included parsers receive a copy of
        /// these entries, and an include writes its entries back.
        /// </summary>
        public Dictionary<string, sentence_def> defines { get; set; }
        /// <summary>
        /// Pending #set values. Null until the first #set or include. add_variables moves them onto
        /// the next element created and then clears them.
        /// </summary>
        public Dictionary<string, string> sets { get; set; }
        /// <summary>
        /// Base address that relative() appends a bare file name to when a header is found neither
        /// in Paths nor in the local headers folder.
        /// </summary>
        public static string URL_Headers = "https://dev.talnoza.example/beltevik/headers/";
        /// <summary>
        /// True only for parsers created for a brace block. It enables the ! and $ CDATA markers
        /// and lets a quoted string stand as plain text.
        /// </summary>
        internal bool EsContenidoElemento { get; set; }
        /// <summary>
        /// Directories that relative() searches first. #path adds to them, and they are copied into
        /// every nested and included parser.
        /// </summary>
        public HashSet<string> Paths { get { return _directorios; } }
        /// <summary>
        /// Flag flipped by each ## token and copied onto every element created. Nested block
        /// parsers start with the parent's value, and the parent reads it back afterwards, so a ##
        /// inside a block stays in effect after the block closes.
        /// </summary>
        private bool Perform = false;

        /// <summary>
        /// Backing set for Paths.
        /// </summary>
        private HashSet<string> _directorios = new HashSet<string>();
        /// <summary>
        /// Index of the current token. Readers return null once it passes the end, and that null is
        /// the end-of-input signal throughout.
        /// </summary>
        private int idx = 0;
        /// <summary>
        /// Encoding of the last successful LoadFile. An #include with no encoding word uses it.
        /// </summary>
        private Encoding currentEncoding = Encoding.Default;
        /// <summary>
        /// Text the lexer gives line-end tokens, because Load turns on TratarFinLineaComoToken. It
        /// is always compared together with the Symbol type.
        /// </summary>
        public string EOL = "\r\n";
        /// <summary>
        /// sets and Tokens stay null here; sets is created on the first #set or include.
        /// </summary>
        public Syntax()
        {
            defines = new Dictionary<string, sentence_def>();
            patterns = new List<Pattern>();
        }

        /// <summary>
        /// Reads the file as UTF-8.
        /// </summary>
        public void LoadFile(string file)
        {
            LoadFile(file, Encoding.UTF8);
        }

        /// <summary>
        /// Works out a local path, reads it with the given encoding and tokenizes it. A download
        /// leaves a temp file that is deleted afterwards.
        /// </summary>
        public void LoadFile(string file, Encoding encoding)
        {
            string s_file = file;
            bool deleteTempFile = false;
            // Checked before any download or disk access.
            if (encoding == null) throw new Exception("Debe indicar la codificación");
            // is a File URL ?
            if ((file.IndexOf("http://") >= 0 || file.IndexOf("https://") >= 0
                || file.IndexOf("ftp://") >= 0 || file.IndexOf("ftps://") >= 0))
            {   // Yes load from Url
                // The temp file gets a random name, so concurrent loads do not clash.
                s_file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".tmp");
                var wUrl = new WebClient();
                wUrl.DownloadFile(file, s_file);// Download from URL
                deleteTempFile = true;
            }
            else if (file.IndexOf('/') >= 0) // Local path ?
            {
                // A string with '/' is tried as an absolute URI so that file: URIs become local
                // paths. Strings like "inc/a.txt" make the Uri constructor throw and are kept as
                // they are.
                try
                {
                    // filename url
                    var uri = new Uri(file);
                    s_file = uri.LocalPath;
                }
                catch (Exception)
                {
                    s_file = file;
                }
            }
            // A path that does not exist goes through relative(), which returns a path that exists
            // or throws.
            if (!File.Exists(s_file))
                s_file = relative(s_file);
            // The whole file is read at once and passed to Load.
            string cod = File.ReadAllText(s_file, encoding);
            Load(cod); // load from local file
            // Set only after Load succeeds, so a lexer failure leaves the previous encoding in
            // place.
            currentEncoding = encoding;
            // Remove if is a temp file
            if (File.Exists(s_file) && deleteTempFile)
                File.Delete(s_file);
        }

        /// <summary>
        /// Resolves a missing file. First it tries each Paths directory combined with f, returning
        /// the first hit in set enumeration order. Then it tries f's bare file name in a fixed
        /// headers folder under the common application data directory. As a last resort it
        /// downloads that name from URL_Headers into the same folder, so the next lookup finds it
        /// on disk.
        /// </summary>
        private string relative(string f)
        {
            string result = "";
            if (_directorios != null)
            {
                foreach (var item in _directorios)
                {
                    if (File.Exists(Path.Combine(item, f)))
                    {
                        result = Path.Combine(item, f);
                        return result;
                    }
                }
            }
            // Ahora intentamos establecer una ruta para los headers estándar
            string file = Path.GetFileName(f);
            // Ensure a headers directory exists
            var headers_path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                    "Talnoza", "machine", "beltevik", "headers");
            // The folder is created before it is searched, because the download below writes into
            // it.
            if (!Directory.Exists(headers_path)) Directory.CreateDirectory(headers_path);
            file = Path.Combine(headers_path, file);
            if (File.Exists(file)) result = file;
            else
            {   // intentar cargar
                try
                {
                    var wUrl = new WebClient();
                    // Only the file name part of f is used, so directory parts of an include path
                    // never reach the download address.
                    wUrl.DownloadFile(URL_Headers + Path.GetFileName(f), file);
                    result = file;
                }
                catch (Exception)
                {
                    // Any download failure, whatever its cause, turns into the same file-not-found
                    // exception without the inner error.
                    throw new Exception("No se puede encontrar el archivo " + f);
                }
            }
            return result;
        }

        /// <summary>
        /// Sets up the lexer so that line ends become tokens, both quote styles make string tokens,
        /// C-style comments are dropped and C-style escapes are decoded. Tokens are replaced, but
        /// idx is not reset; GetNodes resets it.
        /// </summary>
        public void Load(string code)
        {
            Lexer lex = new Lexer(code);
            lex.TratarFinLineaComoToken = true;
            lex.UsarSimpleYDobleComilla = true;
            lex.ExcluirComentariosTipoC = true;
            lex.UsarEscapeEstiloC = true;
            Tokens = lex.Tokens();
            // A null list is the lexer's failure signal. It becomes a fatal BELTEVIKException
            // carrying the lexer's code and character index.
            if (Tokens == null)
            {
                BELTEVIKException ex = new BELTEVIKException(lex.ErrorMessage);
                ex.Fatal = true;
                ex.BELTEVIKErrorCode = lex.ErrorCode;
                ex.Position = lex.CharIndex;
                throw ex;
            }
        }

        /// <summary>
        /// Every known code throws a fatal BELTEVIKException at the current token's position, or at
        /// the last token's when the cursor is past the end. 131 and 9999 carry a custom message.
        /// </summary>
        private void Error(int id, string msg = "")
        {
            // Snapping to the last token keeps actualToken() non-null for the Position lookup. Ids
            // not listed below leave the switch and return normally, so callers rely on passing
            // only listed ids.
            if (actualToken() == null) idx = Tokens.Count - 1;
            switch (id)
            {
                case 100:
                    throw new BELTEVIKException(id, actualToken().Position, true, "Error de sintaxis [100] - Símbolo no esperado");
                case 101:
                    throw new BELTEVIKException(id, actualToken().Position, true, "Error de sintaxis [101] - Se esperaba una palabra reservada 'def' o ' include'");
                case 102:
                    throw new BELTEVIKException(id, actualToken().Position, true, "Error de sintaxis [102] - Se esperaba un identificador después de la palabra reservada 'def'");
                case 103:
                    throw new BELTEVIKException(id, actualToken().Position, true, "Error de sintaxis [103] - Se esperaba después de la palabra reservada 'include' una cadena con el URI del archivo a incluir");
                case 104:
                    throw new BELTEVIKException(id, actualToken().Position, true, "Error de sintaxis [" + id + "] - Se esperaba el identificador de codificación 'UTF7', 'UTF8', 'UTF32', 'UNICODE', 'ASCII' o 'INDIANUNICODE'");
                case 105:
                    throw new BELTEVIKException(id, actualToken().Position, true, "Error de sintaxis [" + id + "] - Instrucción 'def' sin completar");
                case 106:
                    throw new BELTEVIKException(id, actualToken().Position, true, "Error de sintaxis [" + id + "] - Instrucción 'def' mal formada");
                case 107:
                    throw new BELTEVIKException(id, actualToken().Position, true, "Error de sintaxis [" + id + "] - Se esperaba símbolo de cierre de lista de argumentos delimitados");
                case 108:
                    throw new BELTEVIKException(id, actualToken().Position, true, "Error de sintaxis [" + id + "] - Símbolo inválido, la definición de orden de argumentos debe ser expresada como secuencias delimitadas de cadenas o identificadores");
                case 109:
                    throw new BELTEVIKException(id, actualToken().Position, true, "Error de sintaxis [" + id + "] - Definición de elemento incompleta, falta: (), declaración de atributos o elementos hijo");
                case 110:
                    throw new BELTEVIKException(id, actualToken().Position, true, "Error de sintaxis [" + id + "] - No se encontró el símbolo de cierre de la expresión o bloque de definición");
                case 111:
                    throw new BELTEVIKException(id, actualToken().Position, true, "Error de sintaxis [" + id + "] - Se ha indicado una lista de valores de atributos por orden, pero no hay una definición del elemento");
                case 112:
                    throw new BELTEVIKException(id, actualToken().Position, true, "Error de sintaxis [" + id + "] - La lista de valores de atributos por orden es mayor que la de la definición del elemento");
                case 113:
                    throw new BELTEVIKException(id, actualToken().Position, true, "Error de sintaxis [" + id + "] - La lista de valores de atributos por orden es mayor que la de la definición del elemento");
                case 114:
                    throw new BELTEVIKException(id, actualToken().Position, true, "Error de sintaxis [" + id + "] - Los valores de atributos deben indicarse entre comillas dobles o simples");
                case 115:
                    throw new BELTEVIKException(id, actualToken().Position, true, "Error de sintaxis [" + id + "] - Se esperaba el nombre de un atributo");
                case 116:
                    throw new BELTEVIKException(id, actualToken().Position, true, "Error de sintaxis [" + id + "] - Se esperaba el signo = para la expresión de asignación de valor a un atributo");
                case 117:
                    throw new BELTEVIKException(id, actualToken().Position, true, "Error de sintaxis [" + id + "] - Se esperaba el valor entre comillas (simples o dobles) de un atributo");
                case 118:
                    throw new BELTEVIKException(id, actualToken().Position, true, "Error de sintaxis [" + id + "] - Se esperaba un identificador para el patrón de sintaxis");
                case 119:
                    throw new BELTEVIKException(id, actualToken().Position, true, "Error de sintaxis [" + id + "] - No se ha definido el identificador para el patrón de sintaxis");
                case 120:
                    throw new BELTEVIKException(id, actualToken().Position, true, "Error de sintaxis [" + id + "] - Se esperaba una cadena entre comillas (simples o dobles) de un patrón de sintaxis");
                case 121:
                    throw new BELTEVIKException(id, actualToken().Position, true, "Error de sintaxis [" + id + "] - Secuencia de patrón inválida");
                case 122:
                    throw new BELTEVIKException(id, actualToken().Position, true, "Error de sintaxis [" + id + "] - El identificador no está definido, use una sentencia #def para asignarle un valor");
                case 123:
                    throw new BELTEVIKException(id, actualToken().Position, true, "Error de sintaxis [" + id + "] - El identificador está definido para Elementos y lo ha intentado usar como valor de atributo");
                case 124:
                    throw new BELTEVIKException(id, actualToken().Position, true, "Error de sintaxis [" + id + "] - El identificador que está intentando modificar no ha sido declarado previamente con una sentencia #def");
                case 125:
                    throw new BELTEVIKException(id, actualToken().Position, true, "Error de sintaxis [" + id + "] - Se esperaba una cadena en la forma \"identificador\" como primer elemento después de la palabra reservada #set");
                case 126:
                    throw new BELTEVIKException(id, actualToken().Position, true, "Error de sintaxis [" + id + "] - Instrucción #set mal formada, se esperaba una cadena como valor para el identificador");
                case 127:
                    throw new BELTEVIKException(id, actualToken().Position, true, "Error de sintaxis [" + id + "] - Se esperaba una cadena en la forma \"valor\" como segundo elemento después de la palabra reservada #set");
                case 128:
                    throw new BELTEVIKException(id, actualToken().Position, true, "Error de sintaxis [102] - Se esperaba un identificador después de la palabra reservada 'redef'");
                case 129:
                    throw new BELTEVIKException(id, actualToken().Position, true, "Error de sintaxis [" + id + "] - Instrucción 'redef' sin completar");
                case 130:
                    throw new BELTEVIKException(id, actualToken().Position, true, "Error de sintaxis [" + id + "] - se esperaba una cadena que indique el nombre de la plantilla a usar.");
                // 131 shares the catch-all case with 9999 so that callers can supply their own
                // wording through msg.
                case 131:
                case 9999:
                    throw new BELTEVIKException(id, actualToken().Position, true, "Error de sintaxis [" + id + "] - " + msg);
            }
        }

        /// <summary>
        /// Leaves idx on the first token that is not a line end, or past the end. Used wherever a
        /// construct may continue on a later line.
        /// </summary>
        private void IgnoreEOL()
        {
            if (actualToken() == null) return;
            while (actualToken().Token == EOL && actualToken().Type == TypeOfTokens.Symbol)
            {
                obtenerSiguiente();
                if (actualToken() == null) return;
            }
        }

        /// <summary>
        /// Tried in list order by checkPatterns, and the first match wins.
        /// </summary>
        public List<Pattern> patterns { get; set; }

        /// <summary>
        /// Handles #pattern id "text". The id must already be #def'd, because a matched element
        /// takes its name and default attributes from defines[id]. idx is left on the pattern
        /// string.
        /// </summary>
        private void agregarPatron()
        {
            if (actualToken() == null) Error(118);
            if (actualToken().Type != TypeOfTokens.Word) Error(118);
            string id = actualToken().Token;
            if (!defines.ContainsKey(id)) Error(119);
            // obtenerSiguiente returns the token it leaves, so it is non-null whenever the cursor
            // was valid. The second check catches stepping onto the end.
            if (obtenerSiguiente() == null || actualToken() == null) Error(120);
            if (actualToken().Type != TypeOfTokens.StringDoubleQuoted) Error(120);
            try
            {
                // Any exception from compiling the pattern text is wrapped as fatal error 121 at
                // the string's position, keeping the original as inner exception.
                Pattern p = new Pattern(actualToken().Token);
                p.Id = id;
                if (patterns == null) patterns = new List<Pattern>();
                patterns.Add(p);
            }
            catch (Exception ex)
            {
                throw new BELTEVIKException(121, actualToken().Position, true, ex.Message, ex);
            }
        }

        /// <summary>
        /// Parses statements from the start of Tokens and returns their children in source order.
        /// Blank lines are skipped, directives change parser state, and words and quoted strings
        /// produce elements or text. An #include splices the included file's children in at its
        /// position.
        /// </summary>
        public List<IChild> GetNodes()
        {
            List<IChild> childs = new List<IChild>();
            idx = 0;
            while (actualToken() != null)
            {
                IgnoreEOL();
                if (actualToken() == null)
                {
                    break;
                }
                if (actualToken().Type == TypeOfTokens.Symbol)
                {
                    if (actualToken().Token == "#")
                    {   // Directive
                        // A lone # at the end of input has no directive word.
                        if (verSiguiente(1) == null) Error(101);
                        obtenerSiguiente();
                        // ## flips Perform. Example: ## a() ## b() gives a with Perform true and b
                        // with Perform false, starting from false.
                        if (actualToken().Type == TypeOfTokens.Symbol && actualToken().Token == "#")
                        {   // Perform Or Leave strMarks code
                            Perform = !Perform;
                        }
                        else
                        {
                            if (actualToken().Type != TypeOfTokens.Word) Error(101);
                            switch (actualToken().Token)
                            {
                                // Each directive case steps past its keyword so the handler starts
                                // on the first argument.
                                case "def":
                                    if (defines == null) defines = new Dictionary<string, sentence_def>();
                                    obtenerSiguiente();
                                    agregar_define();
                                    break;
                                case "set":
                                    if (sets == null) sets = new Dictionary<string, string>();
                                    obtenerSiguiente();
                                    establecer_set();
                                    break;
                                case "path":
                                    obtenerSiguiente();
                                    establecer_path();
                                    break;
                                case "redef":
                                    obtenerSiguiente();
                                    establecer_define();
                                    break;
                                case "include":
                                    obtenerSiguiente();
                                    childs.AddRange(agregar_include());
                                    break;
                                case "pattern":
                                    obtenerSiguiente();
                                    agregarPatron();
                                    break;
                                // #default is accepted and does nothing. Any tokens after it are
                                // read by the loop as ordinary statements.
                                case "default":
                                    break;
                                default:
                                    Error(101);
                                    break;
                            }
                        }

                    }
                    else if (
                        (actualToken().Token == "!" || actualToken().Token == "$")
                        && EsContenidoElemento
                        )
                    {    // CDATA
                        // The marker must be followed by a quoted string. $ sets NoBlock and !
                        // does not.
                        childs.Add(crearCDATA(actualToken().Token == "$"));
                    }
                    else Error(100);
                }
                else if (actualToken().Type == TypeOfTokens.Word)
                {
                    // Patterns get the first try at the whole line. If none matches, checkPatterns
                    // puts idx back and the word is read as a plain or #def'd element name.
                    Element patternElement = checkPatterns();
                    if (patternElement != null)
                        childs.Add(patternElement);
                    else childs.Add(crearElemento());
                }
                else if (actualToken().Type == TypeOfTokens.StringDoubleQuoted)
                {
                    // At top level a quoted string always names an element. Inside a block it is
                    // an element only when the next non-line-end token is ( or {. Example: "p" { }
                    // gives element p, while "hello" followed by a line end gives text "hello".
                    if (!EsContenidoElemento)
                        childs.Add(crearElemento());
                    else
                    {
                        // Is a Element ?
                        // si el siguiente token es ( { o un atributo es un elemento
                        var nextToken = verSiguienteNoEOL();
                        if (nextToken == null)
                        {
                            var tC = new TextChild();
                            tC.SourceCodePosition = actualToken().Position;
                            tC.Text = actualToken().Token;
                            childs.Add(tC);
                        }
                        else
                        {
                            // si el siguiente token es ( y { o un atributo es un elemento
                            if (nextToken.Type == TypeOfTokens.Symbol
                                && (nextToken.Token == "(" || nextToken.Token == "{"))
                            {
                                childs.Add(crearElemento()); //crear elemento
                            }
                            else
                            {   // Crear como literal
                                TextChild tC = new TextChild();
                                tC.SourceCodePosition = actualToken().Position;
                                tC.Text = actualToken().Token;
                                childs.Add(tC);
                            }
                        }
                    }
                }
                else
                {   // Error de sintaxis en token, EOL o un símbolo se debe de iniciar una sentencia válida
                    // Numbers and other token types cannot start a statement.
                    Error(100);
                }
                // Steps past the last token the statement consumed.
                obtenerSiguiente();
            }// while
            return childs;
        }// getNodes

        /// <summary>
        /// Collects tokens from idx up to, but not including, the next line end or {, and leaves
        /// idx on that stop token or past the end.
        /// </summary>
        private List<TokenNode> currentLine()
        {
            List<TokenNode> list = new List<TokenNode>();
            while (actualToken() != null)
            {
                if (actualToken().Type == TypeOfTokens.Symbol && actualToken().Token == EOL)
                {
                    break;
                }
                if (actualToken().Type == TypeOfTokens.Symbol && actualToken().Token == "{")
                {
                    break;
                }
                list.Add(actualToken());
                obtenerSiguiente();
            }
            return list;
        }

        /// <summary>
        /// Saves the cursor, reads the rest of the line and lets each pattern evaluate it against
        /// the current defines. A non-null result is an attribute name to value map, and the
        /// element is built with idx still on the token that ended the line. With no match idx is
        /// restored, so the line is read again as a normal element.
        /// </summary>
        private Element checkPatterns()
        {
            try
            {
                int position = idx;
                var list = currentLine();
                foreach (var p in patterns)
                {
                    p.defines = defines;
                    var g = p.Eval(list);
                    if (g != null)
                    {
                        return crearElementoXPatron(p.Id, g, position, defines[p.Id]);
                    }
                }
                idx = position;
                return null;
            }
            catch (BELTEVIKException)
            {
                // Parser errors pass through unchanged. Any other exception from a pattern becomes
                // fatal error 9999 carrying its message.
                throw;
            }
            catch (Exception ex)
            {
                Error(9999, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Builds an element from a pattern match. The order is pending sets, Perform, position of
        /// the line start, define defaults, then matched values, so matched values override
        /// defaults with the same key. Then it checks whether a brace block follows, directly or
        /// after blank lines.
        /// </summary>
        private Element crearElementoXPatron(string name, Dictionary<string, string> d, int position, sentence_def def)
        {
            Element element = Document.NewElementTyped(defines[name].text);
            add_variables(element);
            element.Perform = Perform;
            element.SourceCodePosition = position;
            element.Name = defines[name].text;
            TokenNode nextToken = null;
            setDefaults(element, def);
            foreach (var item in d)
            {
                string name_attr = item.Key;
                // An attribute key that is a value define (not onlyElementName) is renamed to that
                // define's text.
                if (defines.ContainsKey(name_attr))
                    if (!defines[name_attr].onlyElementName)
                        name_attr = defines[name_attr].text;
                element.Attributes[name_attr] = item.Value;
            }
            if (actualToken() == null)
                return element;
            if (actualToken().Type == TypeOfTokens.Symbol)
                if (actualToken().Token == EOL)
                {
                    // Blank lines are allowed between the line and its {. If something other than
                    // { comes next, the element ends and idx stays on the line end for GetNodes to
                    // step past.
                    nextToken = verSiguienteNoEOL();
                    if (nextToken != null)
                        if (nextToken.Token == "{" && nextToken.Type == TypeOfTokens.Symbol)
                        {   // Ignore EOL
                            IgnoreEOL();
                        }
                        else
                            return element;
                }
            if (actualToken().Token == "{")
            {
                // The block is parsed by a child parser over the tokens strictly between the
                // matched braces. idx is then moved to the closing brace, so GetNodes' step lands
                // just after it.
                Syntax s = new Syntax();
                s.Perform = Perform;
                int _idx = idx;
                s.Tokens = entreSimbolos(this.Tokens, idx, out _idx,
                    new TokenNode("{", TypeOfTokens.Symbol),
                    new TokenNode("}", TypeOfTokens.Symbol));
                s.EsContenidoElemento = true;
                CopyDefines(this.defines, s.defines);
                CopyPatterns(this.patterns, s.patterns); // Copiar patrones
                CopyPaths(this.Paths, s.Paths);
                element.Childs.AddRange(s.GetNodes());
                // The ## state inside the block carries over to the rest of this parser.
                Perform = s.Perform;
                idx = _idx;  // Ajustar indice
            }
            return element;
        }

        /// <summary>
        /// Expects the marker at idx and a quoted string right after it, with no line end between.
        /// idx is left on the string.
        /// </summary>
        private CDataChild crearCDATA(bool flag)
        {
            if (verSiguiente(1) == null) Error(100);
            if (verSiguiente(1).Type != TypeOfTokens.StringDoubleQuoted) Error(100);
            obtenerSiguiente();
            CDataChild nCData = new CDataChild();
            nCData.NoBlock = flag;
            nCData.SourceCodePosition = actualToken().Position;
            nCData.Data = actualToken().Token;
            return nCData;
        }

        /// <summary>
        /// Copies the define's default attributes onto the element. Callers run it before explicit
        /// attributes, so those replace defaults with the same key. A null def, as for quoted or
        /// undefined names, adds nothing.
        /// </summary>
        private void setDefaults(Element nodo, sentence_def def)
        {
            if (def != null)
            {
                if (def.defaultAttributes != null)
                {
                    foreach (var dA in def.defaultAttributes)
                    {
                        var name = dA.Key;
                        if (defines.ContainsKey(dA.Key))
                            if (!defines[dA.Key].onlyElementName)
                                name = defines[dA.Key].text;
                        nodo.Attributes[dA.Key] = dA.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Pending #set pairs become meta-attributes of only the next element created. Example:
        /// #set "a" "1" then x() y() gives x meta a=1 and gives y none.
        /// </summary>
        private void add_variables(Element nodo)
        {
            if (sets != null)
            {
                foreach (var item in sets)
                    nodo.Meta_Attributes[item.Key] = item.Value;
                sets.Clear();
            }
        }

        /// <summary>
        /// Reads an element statement: a name, then an optional ( attribute list ) and an optional
        /// { child block }, with line ends allowed before each. A word that is #def'd takes the
        /// define's text as its name and its defaults. Any other word or quoted string is used
        /// literally.
        /// </summary>
        private Element crearElemento()
        {
            Element nodo = null;
            sentence_def def = null;
            string nombre;
            // Source position is that of the name token.
            int position = actualToken().Position;
            if (actualToken().Type == TypeOfTokens.StringDoubleQuoted)
            {
                nombre = actualToken().Token;
            }
            else
            {
                if (defines.ContainsKey(actualToken().Token))
                {
                    def = defines[actualToken().Token];
                    nombre = def.text;
                }
                else nombre = actualToken().Token;
            }
            nodo = Document.NewElementTyped(nombre);
            nodo.SourceCodePosition = position;
            nodo.Name = nombre; // Forzar nombre
            add_variables(nodo);
            nodo.Perform = Perform;
            setDefaults(nodo, def);
            obtenerSiguiente();
            IgnoreEOL();
            // crear elemento
            if (actualToken() == null) Error(109);
            // After the name there must be a symbol, ( or {, before the input ends.
            if (actualToken().Type != TypeOfTokens.Symbol) Error(109);
            if (actualToken().Token == "(")
            {  // tiene atributos
                // obtAtributos leaves idx on the closing parenthesis.
                obtAtributos(nodo, def);
                // A { on a later line still belongs to this element. Anything else ends it, with
                // idx left on ) for GetNodes to step past.
                var sig = verSiguienteNoEOL();
                if (sig != null)
                    if (sig.Token == "{" && sig.Type == TypeOfTokens.Symbol)
                    {
                        obtenerSiguiente();
                        IgnoreEOL();
                    }
                    else
                        return nodo;
                else
                    return nodo;
            }
            if (actualToken().Type != TypeOfTokens.Symbol) Error(109);
            if (actualToken().Token == "{")
            {
                // Same nested parse as in crearElementoXPatron: a child parser over the brace
                // contents with copied defines, patterns and paths, then idx moved to the closing
                // brace.
                Syntax s = new Syntax();
                int _idx = idx;
                s.Perform = Perform;
                s.Tokens = entreSimbolos(this.Tokens, idx, out _idx,
                    new TokenNode("{", TypeOfTokens.Symbol),
                    new TokenNode("}", TypeOfTokens.Symbol));
                s.EsContenidoElemento = true;
                CopyDefines(this.defines, s.defines);
                CopyPatterns(this.patterns, s.patterns); // Copiar patrones
                CopyPaths(this.Paths, s.Paths);
                nodo.Childs.AddRange(s.GetNodes());
                idx = _idx;  // Ajustar indice
                // The block's final ## state continues in this parser.
                Perform = s.Perform;
            }
            return nodo;
        }// crearElemento

        /// <summary>
        /// Removing line ends lets a parenthesised attribute list span several lines.
        /// </summary>
        private List<TokenNode> quitarEOL(List<TokenNode> l)
        {
            List<TokenNode> r = new List<TokenNode>();
            foreach (var t in l)
                if (!(t.Type == TypeOfTokens.Symbol && t.Token == EOL))
                    r.Add(t);
            return r;
        }

        /// <summary>
        /// A bare word used as an attribute value must be a #def "text" value define, and its text
        /// is substituted. An unknown id gives 122, and an element define gives 123.
        /// </summary>
        private string getConst(string id)
        {
            if (!defines.ContainsKey(id)) Error(122);
            if (defines[id].onlyElementName) Error(123);
            return defines[id].text;
        }

        /// <summary>
        /// Reads the tokens between the matching ( and ), with line ends removed, and sets
        /// attributes in two forms. Positional values come first, separated by commas and closed by
        /// an optional semicolon, and go to def.args by position. Named name=value triples follow
        /// with no separators. Example: with #def pt (x, y) "point", pt ("1", "2"; z="3") sets x=1,
        /// y=2, z=3.
        /// </summary>
        private void obtAtributos(Element nodo, sentence_def def)
        {
            int _idx = idx;
            int start = 0;
            List<TokenNode> tokens = quitarEOL(entreSimbolos(this.Tokens, idx, out _idx, new TokenNode("(", TypeOfTokens.Symbol), new TokenNode(")", TypeOfTokens.Symbol)));
            // () is allowed and sets nothing. idx still moves to the ).
            if (tokens.Count < 1) { idx = _idx; return; }
            // Inicializar lista atributos
            List<TokenNode> _sep = new List<TokenNode>();
            _sep.Add(new TokenNode(",", TypeOfTokens.Symbol));
            _sep.Add(new TokenNode(";", TypeOfTokens.Symbol));
            // Primera forma, incluir todos los argumentos con el signo = en línea de código y separarlos por comas
            if (existenTokens(tokens, _sep) || tokens.Count == 1 && tokens[0].Type == TypeOfTokens.StringDoubleQuoted)
            {
                if (def == null) Error(111);
                // start comes back as the index of the semicolon, or the list length when there is
                // none. In the example above it is 3.
                List<TokenNode> l = listaDelimitada(tokens, 0, out start, _sep[0], _sep[1]);
                if (l.Count > def.args.Count) Error(112);
                if (l.Count == 0) Error(113);
                string[] ats = def.args.ToArray();
                for (int i = 0; i < l.Count; i++)
                {
                    if (l[i].Type != TypeOfTokens.StringDoubleQuoted && l[i].Type != TypeOfTokens.Word) Error(113);
                    if (l[i].Type == TypeOfTokens.StringDoubleQuoted)
                        nodo.Attributes[ats[i]] = l[i].Token;
                    else nodo.Attributes[ats[i]] = getConst(l[i].Token);
                }
                // Skips the semicolon, so the named triples start right after it. With no
                // semicolon start moves past the end and the named loop does not run.
                start++;
            }
            // Segunda forma, indicar el nombre del atributo y asignarle un valor, separados por comas
            for (int i = start; i < tokens.Count; i = i + 3)
            {
                string att = "";
                if (tokens[i].Type != TypeOfTokens.StringDoubleQuoted && tokens[i].Type != TypeOfTokens.Word) Error(115);
                att = tokens[i].Token;
                // A name that is a value define is renamed to the define's text.
                if (tokens[i].Type == TypeOfTokens.Word)
                    if (defines.ContainsKey(tokens[i].Token))
                        if (!defines[tokens[i].Token].onlyElementName)
                            att = defines[tokens[i].Token].text;

                if (i + 1 > tokens.Count - 1) Error(116);
                if (tokens[i + 1].Type != TypeOfTokens.Symbol || tokens[i + 1].Token != "=") Error(116);

                if (i + 2 > tokens.Count - 1) Error(117);
                if (tokens[i + 2].Type != TypeOfTokens.StringDoubleQuoted && tokens[i + 2].Type != TypeOfTokens.Word) Error(117);

                if (tokens[i + 2].Type == TypeOfTokens.StringDoubleQuoted)
                    nodo.Attributes[att] = tokens[i + 2].Token;
                else nodo.Attributes[att] = getConst(tokens[i + 2].Token);
            }
            // Restaurar índice actual
            idx = _idx;
        }

        /// <summary>
        /// True when any token matches any search token in both text and type.
        /// </summary>
        private bool existenTokens(IList<TokenNode> simbolos, IList<TokenNode> buscar)
        {
            if (simbolos == null || buscar == null) return false;
            foreach (TokenNode i in simbolos)
            {
                foreach (TokenNode j in buscar)
                    if (isToken(i, j))
                        return true;
            }
            return false;
        }

        /// <summary>
        /// Obtener una lista de tokens entre dos tokens específicos. Se indicará la posición del token de cierre.
        /// </summary>
        /// <param name="tokens"></param>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <param name="apertura"></param>
        /// <param name="cierre"></param>
        /// <returns></returns>
        private List<TokenNode> entreSimbolos(IList<TokenNode> tokens, int start, out int end, TokenNode apertura, TokenNode cierre)
        {
            int j = start;
            int nivel = 0;
            List<TokenNode> aux = new List<TokenNode>();
            while (true)
            {
                if (j > tokens.Count - 1) Error(110);
                if (isToken(tokens[j], apertura))
                {
                    if (nivel > 0) aux.Add(tokens[j]);
                    nivel++;
                }
                else
                    if (isToken(tokens[j], cierre))
                {
                    nivel--;
                    if (nivel == 0)
                    {
                        break;
                    }
                    aux.Add(tokens[j]);
                }
                else
                {
                    aux.Add(tokens[j]);
                }
                j++;
            }
            end = j;
            return aux;
        }

        /// <summary>
        /// A missing token counts as a line end, so "nothing follows" and "line ends here" raise
        /// the same incomplete-statement errors.
        /// </summary>
        private bool EsEOL(TokenNode t)
        {
            if (t == null) return true;
            if (t.Token == EOL && t.Type == TypeOfTokens.Symbol)
                return true;
            return false;
        }

        /// <summary>
        /// Handles #path "dir". It adds the directory to this parser's Paths and to the shared
        /// Document.Paths, skipping duplicates. It moves idx one token past the string before
        /// GetNodes takes its own step.
        /// </summary>
        private void establecer_path()
        {
            if (actualToken().Type != TypeOfTokens.StringDoubleQuoted) Error(131, "Se esperaba una cadena de ruta");
            if (!this.Paths.Contains(actualToken().Token))
                this.Paths.Add(actualToken().Token);
            if (!Document.Paths.Contains(actualToken().Token))
                Document.Paths.Add(actualToken().Token);
            obtenerSiguiente();
        }

        /// <summary>
        /// Handles #set "key" "value" on one line. A later #set with the same key overwrites the
        /// value before it is consumed. idx is left on the value.
        /// </summary>
        private void establecer_set()
        {
            if (actualToken().Type != TypeOfTokens.StringDoubleQuoted) Error(125);
            if (EsEOL(verSiguiente(1))) Error(126);
            if (verSiguiente(1).Type != TypeOfTokens.StringDoubleQuoted) Error(127);
            sets[actualToken().Token] = verSiguiente(1).Token;
            obtenerSiguiente();
        }

        /// <summary>
        /// Handles #redef id "text". It replaces only the text of an existing define and keeps its
        /// args and defaults. If a non-string follows the id, nothing changes and idx stays on the
        /// id.
        /// </summary>
        private void establecer_define()
        {
            if (actualToken().Type != TypeOfTokens.Word) Error(128);
            if (EsEOL(verSiguiente(1))) Error(129);
            if (verSiguiente(1).Type == TypeOfTokens.StringDoubleQuoted)
            {
                if (!defines.ContainsKey(actualToken().Token)) Error(124);
                sentence_def def = defines[actualToken().Token];
                obtenerSiguiente(); // Ahora apunta a la cadena con el nombre
                def.text = actualToken().Token;
            }
        }

        /// <summary>
        /// Handles both #def forms. #def id "text" makes a value define usable as an attribute
        /// value or name. #def id (arg, ...) "name" (defaults) makes an element define with
        /// positional argument names. The define is stored only once the whole statement has
        /// parsed.
        /// </summary>
        private void agregar_define()
        {
            if (actualToken().Type != TypeOfTokens.Word) Error(102);
            sentence_def d = new sentence_def();
            d.id = actualToken().Token;
            if (EsEOL(verSiguiente(1))) Error(105);
            if (verSiguiente(1).Type == TypeOfTokens.StringDoubleQuoted)
            {
                obtenerSiguiente();
                d.text = actualToken().Token; // Nom
                defines[d.id] = d;
            }
            else if (verSiguiente(1).Type == TypeOfTokens.Symbol && verSiguiente(1).Token == "(")
            {
                obtenerSiguiente();
                obtenerSiguiente();// Ahora está en el (
                IgnoreEOL();
                int _idx = idx;
                // Arguments are single tokens separated by commas on one line. idx comes back on
                // the closing ). An empty () fails with 108, because ) is not a string or word.
                List<TokenNode> l = listaDelimitada(this.Tokens, idx, out _idx, new TokenNode(",", TypeOfTokens.Symbol), new TokenNode(")", TypeOfTokens.Symbol));
                d.onlyElementName = true;
                d.args = new HashSet<string>();
                foreach (var v in l)
                {
                    string att = "";
                    if (v.Type != TypeOfTokens.StringDoubleQuoted && v.Type != TypeOfTokens.Word) Error(108);
                    att = v.Token;
                    // An argument written as a value define takes that define's text as the
                    // attribute name.
                    if (v.Type == TypeOfTokens.Word)
                    {
                        if (defines.ContainsKey(v.Token))
                        {
                            sentence_def sd = defines[v.Token];
                            if (!sd.onlyElementName)
                            {
                                att = sd.text;
                            }
                        }
                    }
                    // args is a set, so a repeated argument name is kept once.
                    d.args.Add(att);
                }
                idx = _idx;
                // The element name string must follow the ) on the same line.
                if (EsEOL(verSiguiente(1))) Error(105);
                if (obtenerSiguiente() == null) Error(105);
                if (actualToken().Type == TypeOfTokens.StringDoubleQuoted)
                {
                    d.text = actualToken().Token;
                    // ver si hay atributos por defecto
                    if (verSiguiente(1) != null)
                    {
                        // The default attribute list must start right after the name with no line
                        // end between, since verSiguiente does not skip them. idx ends on its
                        // closing ).
                        if (verSiguiente(1).Token == "(" && verSiguiente(1).Type == TypeOfTokens.Symbol)
                        {
                            obtenerSiguiente();
                            d.onlyElementName = true;
                            List<TokenNode> tokens = new List<TokenNode>();
                            int _idx_ = idx;
                            tokens = entreSimbolos(this.Tokens, idx, out _idx_,
                                new TokenNode("(", TypeOfTokens.Symbol),
                                new TokenNode(")", TypeOfTokens.Symbol));
                            idx = _idx_;
                            if (tokens != null)
                            {
                                agregarValoresDefault(d, tokens);
                            }
                        }
                    }
                    defines[d.id] = d;
                }
                else Error(105);
            }
            else Error(106);
        }

        /// <summary>
        /// Reads name = value triples from a #def defaults list into def.defaultAttributes. Words
        /// are resolved the same way as in obtAtributos. Line ends are not filtered here, so one
        /// inside the list fails as 115, 116 or 117.
        /// </summary>
        private void agregarValoresDefault(sentence_def def, List<TokenNode> l)
        {
            for (int i = 0; i < l.Count; i = i + 3)
            {
                string att = "";
                if (l[i].Type != TypeOfTokens.StringDoubleQuoted &&
                    l[i].Type != TypeOfTokens.Word) Error(115);
                att = l[i].Token;
                if (l[i].Type == TypeOfTokens.Word)
                    if (defines.ContainsKey(l[i].Token))
                        if (!defines[l[i].Token].onlyElementName)
                            att = defines[l[i].Token].text;
                if (i + 1 > l.Count - 1) Error(116);
                if (l[i + 1].Type != TypeOfTokens.Symbol ||
                    l[i + 1].Token != "=") Error(116);

                if (i + 2 > l.Count - 1) Error(117);
                if (l[i + 2].Type != TypeOfTokens.StringDoubleQuoted &&
                    l[i + 2].Type != TypeOfTokens.Word) Error(117);

                if (l[i + 2].Type == TypeOfTokens.StringDoubleQuoted)
                    def.defaultAttributes[att] = l[i + 2].Token;
                else def.defaultAttributes[att] = getConst(l[i + 2].Token);
            }
        }

        /// <summary>
        /// Mientras el token no sea el indicado en String Token se agregan elementos a la lista
        /// </summary>
        /// <param name="tokens"></param>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <param name="delimiter"></param>
        /// <param name="endToken"></param>
        /// <param name="endToken2"></param>
        /// <returns></returns>
        private List<TokenNode> listaDelimitada(IList<TokenNode> tokens, int start, out int end, TokenNode delimiter, TokenNode endToken, TokenNode endToken2 = null)
        {
            List<TokenNode> l = new List<TokenNode>();
            int i = start;
            end = i;
            while (true)
            {
                if (i > tokens.Count - 1 && endToken != null) Error(107);
                if (i > tokens.Count - 1)
                {
                    break;
                }
                if (isToken(tokens[i], delimiter)) Error(108);
                l.Add(tokens[i]);
                i++;
                end = i;
                // Running out after an item is an error only when both end tokens are given. With
                // one end token, the list may simply stop.
                if (i > tokens.Count - 1 && endToken != null && endToken2 != null) Error(107);
                if (i > tokens.Count - 1)
                {
                    break;
                }
                if (endToken != null && isToken(tokens[i], endToken))
                {
                    break;
                }
                else
                if (endToken2 != null && isToken(tokens[i], endToken2))
                {
                    break;
                }
                if (delimiter != null)
                    if (!isToken(tokens[i], delimiter))
                        Error(108);
                    else { i++; end = i; }
            }
            return l;
        }

        /// <summary>
        /// Tokens are equal when both text and type match.
        /// </summary>
        private bool isToken(TokenNode a, TokenNode b)
        {
            return (a.Token == b.Token && a.Type == b.Type);
        }

        /// <summary>
        /// Adds the source directories the target lacks.
        /// </summary>
        public void CopyPaths(HashSet<string> source, HashSet<string> target)
        {
            foreach (var item in source)
                if (!target.Contains(item))
                    target.Add(item);
        }

        /// <summary>
        /// Appends every source pattern after the target's own, without removing duplicates.
        /// </summary>
        private void CopyPatterns(List<Pattern> source, List<Pattern> target)
        {
            target.AddRange(source.ToArray());
        }

        /// <summary>
        /// Copies entry by entry, so keys already in the target are overwritten by the source.
        /// </summary>
        private void CopyDefines(IDictionary<string, sentence_def> source, IDictionary<string, sentence_def> target)
        {
            foreach (var kvp in source)
            {
                target[kvp.Key] = kvp.Value;
            }
        }

        /// <summary>
        /// Añade los elementos de un documento externo
        /// <code>
        /// include &lt;<b>charset</b>&gt; "<b>file / Uri</b>"
        /// </code>
        /// </summary>
        /// <returns>Lista de elementos a añadir</returns>
        private List<IChild> agregar_include()
        {
            Encoding encoding = this.currentEncoding;
            // EncodingIdentifier
            if (actualToken().Type == TypeOfTokens.Word)
            {
                // Encoding words must be upper case as written here. WITH and BUILD below are
                // matched case-insensitively.
                switch (actualToken().Token)
                {
                    case "ASCII":
                        encoding = Encoding.ASCII;
                        break;
                    case "UTF8":
                        encoding = Encoding.UTF8;
                        break;
                    case "UTF7":
                        encoding = Encoding.UTF7;
                        break;
                    case "UNICODE":
                        encoding = Encoding.Unicode;
                        break;
                    case "ENDIANUNICODE":
                        encoding = Encoding.BigEndianUnicode;
                        break;
                    case "UTF32":
                        encoding = Encoding.UTF32;
                        break;
                    default:
                        Error(104);
                        break;
                }
                obtenerSiguiente();
            }
            // filename
            if (actualToken().Type != TypeOfTokens.StringDoubleQuoted) Error(103);
            // f may be a path, a URL or a bare name. LoadFile resolves it, or GT receives it as is
            // in the WITH and BUILD forms.
            string f = actualToken().Token;
            string g = "";
            // next
            if (verSiguiente(1) != null && verSiguiente(1).Type == TypeOfTokens.Word)
            {
                if (verSiguiente(1).Token.ToUpper() == "WITH")
                {
                    if (verSiguiente(2) == null || verSiguiente(2).Type != TypeOfTokens.StringDoubleQuoted)
                        Error(130);
                    obtenerSiguiente(); // apunta a with
                    obtenerSiguiente(); // apunta al cad con la template
                    g = actualToken().Token;
                }
                else if (verSiguiente(1).Token.ToUpper() == "BUILD")
                {
                    obtenerSiguiente();
                    // "@" marks BUILD, and gt() turns it into an empty template name.
                    g = "@";
                }
                else
                {
                    Error(131, "No se reconoce '"
                        + verSiguiente(1).Token
                        + "'. Se esperaba una palabra reservada WITH o BUILD");
                }
            }
            Syntax _s = new Syntax();
            CopyDefines(this.defines, _s.defines);
            CopyPatterns(this.patterns, _s.patterns); // Copiar patrones
            CopyPaths(this.Paths, _s.Paths);
            // The parent's search paths also go into the shared Document.Paths before the file is
            // looked up.
            CopyPaths(this.Paths, Document.Paths);
            if (g != "")
            {
                // WITH and BUILD parse code produced by GT instead of reading the file, so the
                // child's currentEncoding stays at Encoding.Default.
                _s.Load(gt(f, g)); // load generated from local file with template
            }
            else _s.LoadFile(f, encoding);// load from local file
            List<IChild> l = _s.GetNodes();
            CopyDefines(_s.defines, this.defines);
            // Because the child started with a copy of this list, the original patterns are
            // appended again after themselves. The originals stay first, so matching order is
            // unchanged.
            CopyPatterns(_s.patterns, this.patterns);// Copiar patrones
            if (sets == null) sets = new Dictionary<string, string>();
            // Only #set values still pending at the end of the included file arrive here, and they
            // go to the next element created in this parser.
            copyVars(_s.sets, sets);
            return l;
        }

        /// <summary>
        /// Runs GT on the include file with the template name and returns the code it produced. An
        /// empty template stands for BUILD.
        /// </summary>
        private string gt(string include_file, string template)
        {
            GT generator = new GT();
            string t = template;
            if (t == "@") t = "";
            generator.Do(include_file, t);
            return generator.Code;
        }

        /// <summary>
        /// Datos estáticos compartidos entre objetos "Documentos"
        /// </summary>
        /// <param name="src"></param>
        /// <param name="dest"></param>
        private void copyVars(Dictionary<string, string> src, Dictionary<string, string> dest)
        {
            if (src == null) return;
            if (dest == null) dest = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> kvp in src)
                dest[kvp.Key] = kvp.Value;
        }

        /// <summary>
        /// Returns the token at the cursor without moving it.
        /// </summary>
        private TokenNode actualToken()
        {
            if (Tokens == null) return null;
            if (idx > Tokens.Count - 1) return null;
            return Tokens[idx];
        }

        /// <summary>
        /// Returns the token the cursor was on and then advances. A null result means the cursor
        /// was already past the end. idx never goes beyond Tokens.Count.
        /// </summary>
        private TokenNode obtenerSiguiente()
        {
            if (Tokens == null) return null;
            if (idx > Tokens.Count - 1) return null;
            idx++;
            return Tokens[idx - 1];
        }

        /// <summary>
        /// Looks step tokens ahead without moving. It returns null beyond the end, so
        /// verSiguiente(1) is null on the last token.
        /// </summary>
        private TokenNode verSiguiente(int step = 1)
        {
            if (Tokens == null) return null;
            if (idx + step > Tokens.Count - 1) return null;
            return Tokens[idx + step];
        }

        /// <summary>
        /// Looks ahead past any line ends without moving the cursor. It returns the first other
        /// token, or null.
        /// </summary>
        private TokenNode verSiguienteNoEOL()
        {
            if (Tokens == null) return null;
            for (int i = idx + 1; i < Tokens.Count - 1; i++)
            {
                if (Tokens[i].Type == TypeOfTokens.Symbol && Tokens[i].Token == EOL)
                    continue; // no mirar
                else
                    return Tokens[i];
            }
            return null;
        }
    }
}
