using System;

namespace beltevik.core
{
    /// <summary>
    /// Todas las excepciones de 
    /// </summary>
    public class BELTEVIKException : Exception
    {
        /// <summary>
        /// Representación de la excepción
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // A position of zero or less is treated as unknown and not shown in the text.
            return Message + (Position>0 ? "[Pos= " + Position + "]" : "");
        }

        /// <summary>
        /// Obtiene o establece la posición en donde se produjo la excepción o la línea, se puede realizar un cálculo con este número,
        /// utilizando el HightLingthLine en caso de ser mayor que cero, entonces el lugar a resaltar en la sintaxis es la posición donde el error
        /// ocurrió, aunque su valor está desde el inicio del documento.
        /// </summary>
        public int Position { get; set; }

        /// <summary>
        /// Indica que el error es irrecuperable. Esto es cuando bajo ninguna circunstancia se continua el procesamiente se jacen excepciones
        /// regresando lo más útil que es la posición en donde se produjo la excepción
        /// </summary>
        public bool Fatal { get; set; }

        /// <summary>
        /// Obtiene o establece el código de error personal
        /// </summary>
        public int BELTEVIKErrorCode { get; set; }

        /// <summary>
        /// Inicializa 
        /// </summary>
        private void Init()
        {

        }
        /// <summary>
        /// Construye una excepción sin mensaje, tampoco se asigna el error
        /// </summary>
        public BELTEVIKException()
        {
            Init();
        }
        /// <summary>
        /// Construye una exception con un mensaje
        /// </summary>
        /// <param name="message"></param>
        public BELTEVIKException(string message)
            : base(message)
        {
            Init();
        }
        /// <summary>
        /// Construye una excepción con un mensaje y una excepción interna
        /// </summary>
        /// <param name="message"></param>
        /// <param name="innerEx"></param>
        public BELTEVIKException(string message, Exception innerEx)
            : base(message, innerEx)
        {

            Init();
        }
        /// <summary>
        /// Construye una excepción que es un error controlado arrojado por el motor, contiene un código propio, un mensaje, una excepción interna y además
        /// puede resaltar la sentencia que causó el error
        /// </summary>
        /// <param name="errorCode">Código de error</param>
        /// <param name="position">Posición de error en documento</param>
        /// <param name="fatal">Fatal? </param>
        /// <param name="message">Mensaje</param>
        /// <param name="innerEx">Excepción interna</param>
        public BELTEVIKException(int errorCode, int position, bool fatal, string message, Exception innerEx = null)
            :base(message, innerEx)
        {
            // The error code, position and fatal flag are set only by this constructor; the others
            // leave them at zero and false.
            Init();
            Position = position;
            BELTEVIKErrorCode = errorCode;
            Fatal = fatal;
        }
    }
}
