using induxsoft.Formulas;

namespace beltevik.core
{
    /// <summary>
    /// Describes how a function name maps to a method on a type in a loaded assembly.
    /// </summary>
    class FunctionInvoker
    {
        //Nombre del método
        public string MethodName
        {
            get;
            set;
        }

        //Nombre del tipo con espacio namespace
        public string TypeName
        {
            get;
            set;
        }

        //Indice del ensamble a cargar
        public int AssemblyIndex
        {
            get;
            set;
        }

        //Nombre de la función
        public string FunctionName
        {
            get;
            set;
        }

        //Tipo de argumentos / n, s o null = todos aceptados
        public string Arguments
        {
            get;
            set;
        }

        //Tipo de valor devuelto
        public DataTypes ReturnType
        {
            get;
            set;
        }
    }
}
