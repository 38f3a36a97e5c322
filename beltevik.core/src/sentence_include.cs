using induxsoft.Formulas;

namespace beltevik.core
{
    /// <summary>
    /// Include definition, for include sentence definition
    /// </summary>
    internal class sentence_include
    {
        /// <summary>
        /// Obtiene o establece el nombre del archivo origen en donde se encontrará la sintaxis XML, puede incluir un dialect, pero no es obligatorio
        /// </summary>
        public string file { set; get; }

        /// <summary>
        /// Obtiene o establece el nombre de la plantilla (puede omitirse), por defecto usa la de la fuente.
        /// </summary>
        public string template { set; get; }
    }
}
