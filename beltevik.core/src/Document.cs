using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;

namespace beltevik.core
{
    /// <summary>
    /// Implmementación de Objetos XML
    /// </summary>
    public class Document
    {
        /// <summary>
        /// Una lisat de elementos a tipar para la creación XML,
        /// <example>
        /// <code>
        /// using beltevik;
        /// 
        /// Document.TypesOfElements["value"] = typeof(MyElementDeValor);
        /// 
        /// MyElementoDeValor Inherita o es un elemento cualquiera, sin embargo, los que heredan su tipo será respetado a la hora de crear.
        /// 
        /// <value type="value">12</value>
        /// </code>
        /// </example>
        /// </summary>
        public static Dictionary<string, Type> TypesOfElements = new Dictionary<string, Type>();

        /// <summary>
        /// Primera línea XML, permite desactivar la línea automática del list-serialice del xml, se utiliza para indicar la salida a XML, por defecto tiene la expresión:
        /// 
        /// <code>
        /// <?xml version="1.0" encoding="UTF-8"?>
        /// </code>
        /// </summary>
        public string XML_FirstLine = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n";

        /// <summary>
        /// Emitir Pila de elementos que causaron error, esto son warnings, desde la versión 1.4, si una excepción falla se anexará a la lista de warnings y continuará, por defecto esfuncionalidad no estña activa.
        /// 
        /// El uso de esta propiedad es opcional, la idea es no arrojar algunas excepciones y continuar a pesar de que alguna falle.
        /// Warnings se limpiná la lista cada vez que se realice una ejecución.
        /// </summary>
        private List<BELTEVIKException> _warnings = new List<BELTEVIKException>();

        /// <summary>
        /// Elemento raíz del documento
        /// </summary>
        private Element _Root;

        /// <summary>
        /// Línea actual durante la generación del XML
        /// </summary>
        private int _xmlLine = 1;
        
        /// <summary>
        /// Recupera las excepciones que arroja
        /// </summary>
        public List<BELTEVIKException> Warnings 
        { 
            get 
            {
                return _warnings;
            }
        }
        
        /// <summary>
        /// Obtiene la raiz
        /// </summary>
        public Element Root 
        { 
            get
            {
                return _Root;
            }
        }

        /// <summary>
        /// Devuelve un nuevo documento XML con los valores evaluados eliminando los que no tienen  nombre (metatags) y además los atributos
        /// 'normales' se envían a beltevik/attrs (con nombre key y value). Este comportamiento es especial para generadores de código,
        /// la idea es que reciban robustez pero siempre manteniendo la capacidad de funcioar con lenguajes de otro tipo y no sólo los
        /// de notación XML.
        /// </summary>
        /// <returns></returns>
        public Document Perform()
        {
            Document doc = new Document();
            Interpreter p = new Interpreter();
            ContextBlock c = new ContextBlock();
            string typeName = "beltevik-result";

            if (Root.Meta_Attributes.ContainsKey("dkli/default-root-type")) 
                typeName = Root.Meta_Attributes["dkli/default-root-type"];

            List<IChild> res = p.Perform(Root, c);
            // Errors recorded in the context are raised here unless the context ignores them; the
            // last recorded exception is the one thrown.
            if (c.ExceptionState && !c.IgnoreExceptions)
            {
                if (c.LastException()!=null)
                      throw c.LastException();
                else
                    throw new Exception("Terminación anormal con excepción desconocida, puede que se haya eliminado la pila de excepciones.");
            }
            // An empty result leaves the new document with a null Root, so GetXml on it fails.
            if (res.Count > 0)
            {
                if (res.Count > 1)
                {
                    doc.CreateRoot(typeName);
                    doc.Root.Childs.AddRange(res);
                }
                else
                {
                    if (res[0] is Element)
                        doc.CreateRoot((Element)res[0], true);
                    else
                    {
                        doc.CreateRoot(typeName);
                        doc.Root.Childs.AddRange(res);
                    }
                }
            }
            return doc;
        }

        /// <summary>
        /// Construye un nuevo elemento en base a su nombre (tipo) y lo asigna a la raíz del documento actual, también asigna elementos si el nombre de elemento corresponde con el de
        /// uno descrito en la colección de tipos para elementos TypesOfElements
        /// </summary>
        /// <param name="typeName">nombre de elemento de tipo</param>
        public void CreateRoot(string typeName)
        {
            _Root = NewElementTyped(typeName);
            _Root.Name = typeName;
        }

        /// <summary>
        /// Construye la raíz del documento tomando como base un elemento que se usará para clonarse parcial o completamente en la nueva raíz del documento.
        /// </summary>
        /// <param name="element">Elemento origen</param>
        /// <param name="deep">Usar copia profunda (true) o ligera(false)</param>
        public void CreateRoot(Element element, bool deep)
        {
            if(deep)
                _Root = element.Copy();
            else
                _Root = element.SoftCopy();
        }

        /// <summary>
        /// Carga un archivo con codificación por defecto
        /// </summary>
        /// <param name="file"></param>
        public void LoadFile(string file)
        {
            // Encoding.Default is the system ANSI code page, not UTF-8; UTF-8 sources need the
            // overload with an encoding.
            LoadFile(file, Encoding.Default);
        }
        /// <summary>
        /// Carga desde un archivo
        /// </summary>
        /// <param name="file">Dirección URL Dirección de archivo</param>
        /// <param name="encoding">Codificación, por lo general UTF8</param>
        public void LoadFile(string file, Encoding encoding)
        {
            // A missing path is retried by file name alone in every search directory; the first
            // match wins.
            if (!File.Exists(file))
            {
                file = Path.GetFileName(file);
                foreach (string s in Document.Paths)
                {
                    if (File.Exists(Path.Combine(s, file)))
                    {
                        file = Path.Combine(s, file);
                        break;
                    }
                }
                if (!File.Exists(file)) throw new Exception("No se pudo encontrar el archivo: " + file);
            }
            
            Load(File.ReadAllText(file, encoding));
        }

        /// <summary>
        /// Determina el elemento 'cercano' a una línea cualquiera de código comenzando desde la raíz descendiendo dentro de los childs para ser más exacto.
        /// </summary>
        /// <param name="line"></param>
        /// <returns>Posición o SourceCodePosition ,-1 sino se halló</returns>
        public int NearOf(int line)
        {
            if (_Root == null || line < 1) return -1;
            return _nearOF(line, _Root);
        }

        private int _nearOF(int line, Element e)
        {
            if (e.XMLLine >= line) return e.SourceCodePosition;
            foreach (IChild child in e.Childs)
            {
                if (child is Element)
                {
                    int innerPos = _nearOF(line, (Element)child);
                    if (innerPos >= 0) return innerPos;
                }
            }
            return -1;
        }

        /// <summary>
        /// Static and shared by every Document and by generation runs, so directories added
        /// anywhere affect all later lookups.
        /// </summary>
        private static HashSet<string> _paths;
        /// <summary>
        /// Configura los archivos del documento, por ejemplo: el archivo fuente
        /// </summary>
        public static HashSet<string> Paths { 
            get
            {
                if (_paths == null) _paths = new HashSet<string>();
                return _paths;
            }
        }
        /// <summary>
        /// imporatnte, que sea shorthand
        /// </summary>
        /// <param name="code"></param>
        public void Load(string code)
        {
            Syntax syntax = new Syntax();
            // The syntax gets its own copy of the search paths so it can resolve includes from
            // them.
            syntax.CopyPaths(Document.Paths, syntax.Paths);

            syntax.Load(code);

            IList<IChild> elements = syntax.GetNodes();
            // Markup must produce exactly one top-level node; none, or several, is rejected.
            if (elements.Count != 1) throw new Exception("No hay un elemento raíz");
            _Root = (Element)elements[0];
            // The root's meta-xml-declaration replaces the default XML first line for this
            // document.
            if (_Root.Meta_Attributes.ContainsKey("meta-xml-declaration")) XML_FirstLine = _Root.Meta_Attributes["meta-xml-declaration"];
        }
        
        /// <summary>
        /// Carga la toda la definición sistema desde Xml
        /// </summary>
        /// <param name="XmlFile">Dirección URL del archivo</param>
        public void LoadXmlFile(string XmlFile)
        {
            XmlDocument doc = new XmlDocument();
            // A null resolver stops the XML loader from fetching external DTDs or entities.
            doc.XmlResolver = null;
            doc.Load(XmlFile);
            LoadXmlDoc(doc);
        }

        /// <summary>
        /// Carga todo el sistema BELTEVIK desde Xml
        /// </summary>
        /// <param name="Xml"></param>
        public void LoadXml(string Xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(Xml);
            LoadXmlDoc(doc);
        }

        /// <summary>
        /// Carga desde XmlDoc
        /// </summary>
        /// <param name="doc"></param>
        private void LoadXmlDoc(XmlDocument doc)
        {
            // With no document element, the root stays an unnamed empty element, since LoadElement
            // ignores null.
            if (doc.DocumentElement != null)
                _Root = NewElementTyped(doc.DocumentElement.Name);
            else
                _Root = new Element();

            LoadElement(doc.DocumentElement, _Root);
        }
        /// <summary>
        /// Carga desde un elemento XML de documento (XML libre)
        /// </summary>
        /// <param name="n">Nodo del árbol</param>
        /// <param name="dkle">Preparado para crecer</param>
        private void LoadElement(XmlNode n, Element dkle)
        {
            if (n is XmlElement)
            {
                dkle.Name = n.Name;
                foreach (XmlAttribute value in n.Attributes)
                    dkle.Attributes[value.Name] = value.Value;

                foreach (XmlNode node in n.ChildNodes)
                {
                    if (node is XmlElement)
                    {
                        Element e = NewElementTyped(node.Name);
                        LoadElement(node, e);
                        dkle.Childs.Add(e);
                    }
                    else if (node is XmlText)
                    {
                        TextChild t = new TextChild();
                        XmlText tx = (XmlText)node;
                        // Text is trimmed and whitespace-only text becomes empty, so original
                        // spacing is not kept; comments and processing instructions are dropped.
                        t.Text = String.IsNullOrWhiteSpace(tx.Value) ? "" : tx.Value.Trim();
                        dkle.Childs.Add(t);
                    }
                    else if (node is XmlCDataSection)
                    {
                        CDataChild t = new CDataChild();
                        XmlCDataSection tx = (XmlCDataSection)node;
                        t.Data = tx.Value ?? "";

                        dkle.Childs.Add(t);
                    }
                }
            }
        }

        /// <summary>
        /// Obtiene un XML Completo
        /// </summary>
        /// <returns></returns>
        public string GetXml()
        {
            // The line counter is reset so each call numbers elements again, after the lines of the
            // XML first line.
            _xmlLine = XML_FirstLine.Split('\n').Length;
            return XML_FirstLine + getChildXML(_Root, 0);
        }

        /// <summary>
        /// Obtiene una cadena de entrada con un formato de entrada xml de acuerdo al número de entradas indicado
        /// </summary>
        /// <param name="i"></param>
        /// <returns></returns>
        private string indentStr(int i)
        {

            StringBuilder sb = new StringBuilder();
            // The loop runs i + 1 times, so even level 0 gets one tab.
            for (int j = 0; j <= i; j++) sb.Append("\t");
            return sb.ToString();
        }

        /// <summary>
        /// Escape de la cadena
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        private string XMLEscape(string s)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                switch (c)
                {
                    case '<':
                        sb.Append("&lt;");
                        break;

                    case '>':
                        sb.Append("&gt;");
                        break;

                    case '"':
                        sb.Append("&quot;");
                        break;

                    // Every '&' is escaped, so text already holding entities gets escaped twice,
                    // e.g. "&lt;" becomes "&amp;lt;".
                    case '&':
                        sb.Append("&amp;");
                        break;

                    case '\'':
                        sb.Append("&apos;");
                        break;

                    default:
                        sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }


        /// <summary>
        /// Obtiene un elemento en formato XML, incla multiples proces para 
        /// conseguirlo, debido a que puede haber elementos no visibles como
        /// dkv_comment o atributos que con ciertos motores se mostran.
        ///</summary>
        ///<param name="element">Elemento al que se le quiere conseguir su XML</param>
        ///<param name="indent">Núemro de entradas, solo para formato de lectura</param>
        /// <returns></returns>
        private string getChildXML(IChild element, int indent = 0)
        {
            StringBuilder sb = new StringBuilder();
            if (element is Element)
            {
                Element newelement = (Element)element;
                if (!newelement.Hide)
                {
                    // A performed element writes no tag of its own and its children appear
                    // directly in the parent.
                    if (!newelement.Perform)
                    {
                        sb.Append(indentStr(indent) + "<" + newelement.Name + " ");
                        newelement.XMLLine = _xmlLine;
                        foreach (KeyValuePair<string, string> entry in newelement.Attributes)
                        {
                            // Null attribute values are left out instead of written empty.
                            if (entry.Value != null)
                                sb.Append(entry.Key + " = \"" + XMLEscape(entry.Value) + "\" ");
                        }
                    }

                    if (newelement.Childs.Count < 1)
                    {//No hay hijos

                        if (!newelement.Perform)
                        {
                            sb.AppendLine("/>");
                            _xmlLine++;
                        }
                    }
                    else
                    {//Hay hijos en la lista

                        if (!newelement.Perform)
                        {
                            sb.AppendLine(">");
                            _xmlLine++;
                        }

                        foreach (IChild child in newelement.Childs) sb.Append(getChildXML(child, indent + 1));

                        // Performed elements write no closing line, so none is counted.
                        if (!newelement.Perform)
                        {
                            sb.AppendLine(indentStr(indent) + "</" + newelement.Name + ">");
                            _xmlLine++;
                        }
                    }
                }
            }
            else if (element is TextChild)
            {
                sb.AppendLine(indentStr(indent) + XMLEscape(((TextChild)element).Text));
                _xmlLine++;
            }
            else if (element is CDataChild)
            {
                // NoBlock data is written raw, with no escaping, and must already be valid XML.
                if (((CDataChild)element).NoBlock)
                    sb.AppendLine(indentStr(indent) + ((CDataChild)element).Data);
                else
                    sb.AppendLine(indentStr(indent) + "<![CDATA[" + ((CDataChild)element).Data + "]]>");

                _xmlLine++;
            }
            return sb.ToString();

        }

        /// <summary>
        /// Guarda en un archivo XML el documento asegurando codificación UTF8
        /// </summary>
        /// <param name="XmlFile">Dirección URL de archivo</param>
        public void SaveXml(string XmlFile)
        {
            // File.WriteAllText writes UTF-8 without a byte order mark, matching the default first
            // line.
            File.WriteAllText(XmlFile, GetXml());
        }

        /// <summary>
        /// Guarda en un archivo XML con una codificación de salid específica
        /// </summary>
        /// <param name="XmlFile">Dirección URL de archivo</param>
        /// <param name="encoding">Codificación de salida</param>
        public void SaveXml(string XmlFile, Encoding encoding)
        {
            File.WriteAllText(XmlFile, GetXml(), encoding);
        }

        /// <summary>
        /// Construye un nuevo elemento en base a un nombre de tipo, se usa TypesOfElements
        /// </summary>
        /// <param name="element_name"></param>
        /// <returns></returns>
        public static Element NewElementTyped(string element_name)
        {
            Element element = null;
            if (TypesOfElements != null)
            {
                // The registered type must derive from Element and have a public parameterless
                // constructor, or creation throws.
                if (TypesOfElements.ContainsKey(element_name))
                   element =  (Element)Activator.CreateInstance(TypesOfElements[element_name]);
            }
            if (element == null) element = new Element();
            return element;
        }
    }
}
