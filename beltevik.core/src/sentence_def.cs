using System.Collections.Generic;

namespace beltevik.core
{
    /// <summary>
    /// #def if( $e rexep `Migra$` `Pepe` `Juan`) else "this is TEST";
    /// </summary>
    internal class sentence_def
    {
        /// <summary>
        /// Identificador de la pregunta
        /// </summary>
        public string id { set; get; }

        /// <summary>
        /// Argumentos no nombrados
        /// </summary>
        public HashSet<string> args { set; get; }

        /// <summary>
        /// Texto de la definición
        /// </summary>
        public string text { set; get; }

        /// <summary>
        /// Inclyde solo el nombre del elemnto que se quiere insertar
        /// </summary>
        public bool onlyElementName { set; get; }

        /// <summary>
        /// Default attributes
        /// </summary>
        public Dictionary<string, string> defaultAttributes { set; get; }

        /// <summary>
        /// Construye una definición de pregunta
        /// </summary>
        public sentence_def()
        {
            // Both collections start empty so callers can add without null checks.
            args = new HashSet<string>();
            defaultAttributes = new Dictionary<string, string>();

        }
    }
}
