using System;
using System.Collections.Generic;

namespace beltevik.core
{
    /// <summary>
    /// Clase base para clases que puedan estar en el sistema XML, es gracias a esta que líneas con valores que no son elementos (CDataChild) o (TextChild) se puedan poner en un array de type IChild.
    /// Todos los del sistema deben de heredar de esta.
    /// </summary>
    public class baseObject
    {
        /// <summary>
        /// Guarda o recupera la posición en el código fuente (caracter desde el inicio del texto en donde se encontró esta línea), sirve para identificar el número de línea y estableces posición relativa en el buffer.
        /// </summary>
        public int SourceCodePosition { get; set; }
    }
    /// <summary>
    /// Un nodo de texto del sistema XML
    /// </summary>
    public class TextChild : baseObject, IChild //Child of Element Type
    {
        /// <summary>
        /// Recupera el tipo de nodo
        /// </summary>
        public childTypes Type //Child of Element Type
        {
            get
            {
                return childTypes.Text;
            }
        }
        /// <summary>
        /// Texto del nodo
        /// </summary>
        public string Text { get; set; }
    }
    /// <summary>
    /// Un bloque de código sin interpretar del sistema XML
    /// </summary>
    public class CDataChild : baseObject, IChild  //Child of Element Type
    {
        /// <summary>
        /// Recupera el tipo de nodo
        /// </summary>
        public childTypes Type //Child of Element Type
        {
            get
            {
                return childTypes.CData;
            }
        }

        /// <summary>
        /// Datos en bruto
        /// </summary>
        public string Data { get; set; }

        /// <summary>
        /// Indica que no se almacenará en un bloque CDATA cuando se transforme, es código en bruto.
        /// </summary>
        public bool NoBlock { get; set; }
    }
    /// <summary>
    /// Un nodo del sistema XML
    /// </summary>
    public class Element : baseObject, IChild //Child of Element Type
    {
        /// <summary>
        /// Hace una copia sin elementos hijos
        /// </summary>
        /// <returns></returns>
        public Element SoftCopy()
        {
            // NewElementTyped keeps the registered subclass for this name, so copies keep their
            // runtime type; children are not copied.
            Element e = Document.NewElementTyped(Name);
            e.Name = this.Name;
            e.SourceCodePosition = this.SourceCodePosition;

            foreach (var attr in this.Attributes)
                e.Attributes[attr.Key] = attr.Value;

            foreach (var attr in this.Meta_Attributes)
                e.Meta_Attributes[attr.Key] = attr.Value;
            return e;
        }

        /// <summary>
        /// Hace una copia
        /// </summary>
        /// <returns></returns>
        public Element Copy()
        {
            Element e = Document.NewElementTyped(Name);
            e.Name = this.Name;
            e.SourceCodePosition = this.SourceCodePosition;

            foreach (var attr in this.Attributes)
                e.Attributes[attr.Key] = attr.Value;

            foreach (var attr in this.Meta_Attributes)
                e.Meta_Attributes[attr.Key] = attr.Value;

            foreach (var node in this.Childs)
            {
                // Child kinds other than element, text and CDATA are dropped from the copy.
                if (node.Type == childTypes.Node)
                {
                    Element nde = (Element)node;
                    e.Childs.Add(nde.Copy());
                }
                else if (node.Type == childTypes.Text)
                {
                    TextChild nde = new TextChild();
                    TextChild tch = (TextChild)node;
                    nde.SourceCodePosition = tch.SourceCodePosition;
                    nde.Text = tch.Text;
                    e.Childs.Add(nde);
                }
                else if (node.Type == childTypes.CData)
                {
                    CDataChild nde = new CDataChild();
                    CDataChild tch = (CDataChild)node;
                    nde.SourceCodePosition = tch.SourceCodePosition;
                    nde.Data = tch.Data;
                    nde.NoBlock = tch.NoBlock;
                    e.Childs.Add(nde);
                }
            }
            return e;
        }

        /// <summary>
        /// Indica si al generar el XML se omite la etiqueta del elemento y sólo se emiten sus hijos
        /// </summary>
        public bool Perform
        {
            set
            {
                Meta_Attributes["beltevik/perform"] = value ? "true" : "false";
            }
            get
            {
                if (!Meta_Attributes.ContainsKey("beltevik/perform")) return false;
                if (Meta_Attributes["beltevik/perform"] == null) return false;
                if (Meta_Attributes["beltevik/perform"].Trim().ToLower() == "true") return true;
                return false;
            }
        }


        /// <summary>
        /// Indica si el elemento debe ocultarse o no, este meta dato se usa durante el momento de generar o pasarlo a XML
        /// </summary>
        public bool Hide
        {
            set
            {
                Meta_Attributes["beltevik/hide-element"] = value ? "true" : "false";
            }
            get
            {
                if (!Meta_Attributes.ContainsKey("beltevik/hide-element")) return false;
                if (Meta_Attributes["beltevik/hide-element"] == null) return false;
                if (Meta_Attributes["beltevik/hide-element"].Trim().ToLower() == "true") return true;
                return false;
            }
        }



        /// <summary>
        /// linea dentro del documento XML
        /// </summary>
        internal int XMLLine { get; set; }

        /// <summary>
        /// Nombre del nodo
        /// </summary>
        public string Name { get; set; }


        /// <summary>
        /// Recupera el tipo de nodo
        /// </summary>
        public childTypes Type //Child of Element Type
        {
            get
            {
                return childTypes.Node;
            }
        }

        /// <summary>
        /// Colección de atributos
        /// </summary>
        private Dictionary<string, string> _Attributes;
        /// <summary>
        /// Meta variables beltevik\perform, beltevik_header etc.
        /// </summary>
        private Dictionary<string, string> _Vars;
        /// <summary>
        /// Recupera la colección de atributos
        /// </summary>
        public Dictionary<string, string> Attributes { get { return _Attributes; } }
        /// <summary>
        /// Recupera la colección de Meta atributos
        /// </summary>
        public Dictionary<string, string> Meta_Attributes { get { return _Vars; } }
        /// <summary>
        /// Colección de hijos
        /// </summary>
        private List<IChild> _Childs;
        /// <summary>
        /// Recupera la colección de hijos
        /// </summary>
        public List<IChild> Childs { get { return _Childs; } }

        /// <summary>
        /// Construye el elemento
        /// </summary>
        public Element()
        {
            _Attributes = new Dictionary<string, string>();
            _Childs = new List<IChild>();
            _Vars = new Dictionary<string, string>();
        }
    }

    /// <summary>
    /// DKML Macros and Definitions Class
    /// </summary>
    public class defArg
    {
        public string Name { get; set; }
    }

    public class def
    {
        public string Name { get; set; }

        private List<defArg> _Args;
        public List<defArg> Arguments { get { return _Args; } }

        /// <summary>
        /// Elemento sin atributos y sin meta data, es necesario hacer copia y aplicarle atributos posteriormente
        /// </summary>
        public string Element { get; set; }

        public def(string name)
        {
            Name = name;
            _Args = new List<defArg>();
        }
    }
}
