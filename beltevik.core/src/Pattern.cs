using System;
using System.Collections.Generic;
using System.Linq;
using induxsoft.Formulas;

namespace beltevik.core
{
    /// <summary>
    /// Elemento de un patrón de evaluación
    /// </summary>
    internal class pttToken
    {
        /// <summary>
        /// Tipo
        /// </summary>
        public typeOfpttTokens Type { get; set; }

        /// <summary>
        /// Fijo
        /// </summary>
        public string Fixed { get; set; }
    }
    
    /// <summary>
    /// Patrón de evaluación
    /// </summary>
    internal class Pattern
    {
        /// <summary>
        /// Identificador del patrón para asociarlo con una definición de pregunta (pregunta compleja)
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Obtiene o establece la secuencia de valores a buscar.
        /// </summary>
        public List<pttToken> Tokens { get; set; }

        /// <summary>
        /// Estos son los defines a los que se les harán referencia
        /// </summary>
        public Dictionary<string, sentence_def> defines { set; get; }

        /// <summary>
        /// Construye un nuevo patrón en base a una cadena, la cadena será pasada por un __Lexer__
        /// </summary>
        /// <param name="expr">Expresión</param>
        public Pattern(string expr)
        {
            Lexer lx = new Lexer();

            //Agregar reglas específicas de actuación sobre el lexer sólo para este tipo de origen
            lx.TratarFinLineaComoToken = true;
            lx.UsarSimpleYDobleComilla = true;
            lx.ExcluirComentariosTipoC = true;
            lx.UsarEscapeEstiloC = true;

            lx.Expression = expr;
            IList<TokenNode> tokens = lx.Tokens();

            Tokens = new List<pttToken>();

            pttToken last = null;
            
            foreach (TokenNode tok in tokens)
            {
                pttToken tpt = new pttToken();
                switch (tok.Type)
                {
                    case TypeOfTokens.String:
                        
                        // A quoted token that is empty or whitespace has no name to take, so it is
                        // rejected; this also guards the [0] below.
                        if(String.IsNullOrWhiteSpace(tok.Token))
                            throw new Exception("Nombre de atributo no especificado en el patrón");

                        switch (tok.Token.Trim()[0])
                        {
                            case '$':
                                tpt.Type = typeOfpttTokens.Identifier;
                                tpt.Fixed = tok.Token.Trim().Substring(1);
                                break;
                            case '&':
                                tpt.Type = typeOfpttTokens.Expression;
                                tpt.Fixed = tok.Token.Trim().Substring(1);
                                break;
                            // Define por nombre de referencia
                            case '%':
                                tpt.Type = typeOfpttTokens.Definer;
                                tpt.Fixed = tok.Token.Trim().Substring(1);
                                break;
                            case '@':
                                tpt.Type = typeOfpttTokens.String;
                                tpt.Fixed = tok.Token.Trim().Substring(1);
                                break;
                            case '#':
                                tpt.Type = typeOfpttTokens.Number;
                                tpt.Fixed = tok.Token.Trim().Substring(1);
                                break;

                            case '*':
                                tpt.Type = typeOfpttTokens.Mix;
                                tpt.Fixed = tok.Token.Trim().Substring(1);
                                break;
                            default:
                                tpt.Type = typeOfpttTokens.Expression;
                                tpt.Fixed = tok.Token.Trim();
                                break;
                        }
                        break;
                    case TypeOfTokens.Operator:
                        tpt.Type = typeOfpttTokens.Operator;
                        tpt.Fixed = tok.Token;
                        break;
                    case TypeOfTokens.ID:
                        tpt.Type = typeOfpttTokens.ReservedWord;
                        tpt.Fixed = tok.Token;
                        break;
                    default:
                        throw new Exception("Símbolo de patrón no reconocido");
                }

                // An expression reads up to the next fixed token, so two expressions, or an
                // expression followed by an identifier or reserved word, have no clear boundary
                // and are rejected.
                if (last != null)
                {
                    if (tpt.Type == typeOfpttTokens.Expression && last.Type == typeOfpttTokens.Expression)
                        throw new Exception("No puede indicarse un patrón de sintaxis con dos secuencias de expresiones consecutivas");
                    if (tpt.Type == typeOfpttTokens.Identifier && last.Type == typeOfpttTokens.Expression)
                        throw new Exception("No puede indicarse un patrón de sintaxis con un identificador siguiendo a una expresión");
                    if (tpt.Type == typeOfpttTokens.ReservedWord && last.Type == typeOfpttTokens.Expression)
                        throw new Exception("No puede indicarse un patrón de sintaxis con una palabra reservada siguiendo a una expresión");
                }

                Tokens.Add(tpt);                
                last = tpt;
            }
        }


        /// <summary>
        /// Obtiene la expresión que va desde la posición actual hasta el terminador
        /// </summary>
        /// <param name="i">inicio de posición en el tokenizador</param>
        /// <returns></returns>
        private string getExpr(IList<TokenNode> l, string terminator, int current, out int i)
        {
            string el = "";
            int x = 0, y = 0;

            for (int i1 = current; i1 < l.Count; i1++)
            {
                if (l[i1].Token == "(") x++;
                if (l[i1].Token == "[") y++;

                // Depth is counted as a total, so "(]" counts as balanced; an empty terminator
                // never matches and the rest of the line is taken. A closing symbol is tested
                // before it lowers the depth, so only one outside any group ends the expression.
                if (l[i1].Token == terminator && (x + y) <= 0)
                {
                    i = i1 - 1;
                    return el;
                }

                if (l[i1].Token == ")") x--;
                if (l[i1].Token == "]") y--;

                // Anular literales
                if (l[i1].Type == TypeOfTokens.String)
                    el = el + "\"" + Writer.encodeCStr(l[i1].Token) + "\"";
                else
                    el += l[i1].Token;
            }

            // With no terminator found the whole rest of the line is consumed.
            i = l.Count - 1;
            return el;
        }

        /// <summary>
        /// Evalua un lexer en busca de este patrón
        /// </summary>
        /// <param name="codeLine"></param>
        /// <returns>Marcas</returns>
        public Dictionary<string, string> Eval(IList<TokenNode> codeLine)
        {

            int currentLexer = 0;

            if (codeLine == null) return null;
            if (codeLine.Count < 1) return null;
            // Each pattern token needs at least one input token, so a shorter line cannot match.
            if (codeLine.Count < this.Tokens.Count) return null;


            List<TokenNode> buff = new List<TokenNode>();
            Dictionary<string, string> ret = new Dictionary<string, string>();

            for (int i = 0; i < this.Tokens.Count; i++)
            {
                pttToken ptt = Tokens[i];
                string value = "";
                // An expression may take the rest of the line; a line that runs out before the
                // pattern does not match.
                if (currentLexer >= codeLine.Count) return null;
                switch (ptt.Type)
                {
                    case typeOfpttTokens.ReservedWord:
                        if (codeLine[currentLexer].Token != ptt.Fixed)
                            return null;
                        break;
                    case typeOfpttTokens.Identifier:
                        if (codeLine[currentLexer].Type != TypeOfTokens.ID)
                            return null;
                        // Add throws if the pattern uses the same name twice.
                        ret.Add(ptt.Fixed, codeLine[currentLexer].Token);
                        break;
                    case typeOfpttTokens.Definer:
                        if (codeLine[currentLexer].Type != TypeOfTokens.ID)
                            return null;
                        // With no defines set, a Definer slot just fails to match instead of
                        // throwing.
                        if (defines == null)
                            return null;
                        if(!defines.ContainsKey(codeLine[currentLexer].Token))
                            throw new Exception("No se ha definido el identificador " + codeLine[currentLexer].Token + ". Use una sentencia #def previa para especificarlo");
                        ret.Add(ptt.Fixed, defines[codeLine[currentLexer].Token].text);
                        break;
                    case typeOfpttTokens.Number:
                        if (codeLine[currentLexer].Type != TypeOfTokens.Number)
                            return null;
                        ret.Add(ptt.Fixed, codeLine[currentLexer].Token);
                        break;
                    case typeOfpttTokens.Mix:
                        //acepta número, literal o acceso
                        if (codeLine[currentLexer].Type != TypeOfTokens.Number &&
                            codeLine[currentLexer].Type != TypeOfTokens.String &&
                            codeLine[currentLexer].Type != TypeOfTokens.ID)
                            return null;

                        ret.Add(ptt.Fixed, codeLine[currentLexer].Token);
                        break;
                    case typeOfpttTokens.String:
                        if (codeLine[currentLexer].Type != TypeOfTokens.String)
                            return null;
                        ret.Add(ptt.Fixed, codeLine[currentLexer].Token);
                        break;
                    case typeOfpttTokens.Operator:
                        if (codeLine[currentLexer].Token != ptt.Fixed)
                            return null;
                        break;
                    case typeOfpttTokens.Expression:
                        if (i == Tokens.Count - 1)
                            value = getExpr(codeLine, "", currentLexer, out currentLexer);
                        else
                            value = getExpr(codeLine, Tokens[i + 1].Fixed, currentLexer, out currentLexer);
                        ret.Add(ptt.Fixed, value);
                        break;
                }

                currentLexer++;
            }

            // Leftover input tokens mean only a prefix matched, which is not a match.
            if (currentLexer < codeLine.Count) return null;
            return ret;
        }
    }
}
