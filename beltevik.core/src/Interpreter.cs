/*
 * Turns a parsed element tree into an output tree. Elements flagged Perform are dkli statements
 * that change the shared ContextBlock, such as variables, records, functions and control flow, and
 * output only what their bodies print; other elements are copied with marks in attributes and text
 * substituted. Perform and procChilds recurse into each other, appending output to the list handed
 * down. Control flow uses three context stacks: ConditionalStack for if chains, CicleStack for
 * loop breaks, RecordDefinitions for the record being filled. A failing element is pushed onto
 * context.Exceptions and sets ExceptionState, which skips statements other than an exception
 * handler until one clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using induxsoft.Formulas;
using System.Collections.Concurrent;

namespace beltevik.core
{
    /// <summary>
    /// Has no fields; all run state is kept in the ContextBlock passed to each call.
    /// </summary>
    class Interpreter
    {
        //Perform Element
        public List<IChild> Perform(Element element, ContextBlock context)
        {
            // Returns the output for this one element: for a statement, whatever its body prints;
            // for a printable element, a single copy that holds its own processed children. parent
            // is where children's output goes, and it switches to the copy's Childs for printable
            // elements.
            List<IChild> literal = new List<IChild>();
            List<IChild> parent = literal;
            // Function output from marks goes to the printable element that holds them; it is
            // set back once this element is done.
            Element printable = context.CurrentPrintableElement;
            
            try
            {
                // A return statement sets Abort, so every later element produces nothing and runs
                // nothing while Abort stays set.
                if (context.Abort) return literal;
                // A break sets the flag on the loop's own layer, so the remaining siblings in that
                // loop body stop here until the loop pops the layer. The stack is expected to hold
                // at least one layer before interpretation starts.
                if (context.CicleStack.Peek().Break) return literal;

                if (element.Perform)
                {
                    //Interpretar Sentencia
                    string lowerName = element.Name.ToLower();

                    // Pending exception: a handler's body runs because Sentence_ExceptionHandler
                    // clears the state and reports that it was set; every other statement, control
                    // flow included, is skipped without touching any stack, so nothing is owed to
                    // the pop switch below.
                    if (context.ExceptionState)
                    { 
                        //Estado de excepcion permite pocas sentencias
                        switch (lowerName)
                        {
                            case "dkli-exception-handler":
                                if (Sentence_ExceptionHandler(element, context))
                                    procChilds(context, element.Childs, parent);
                                // Returning here skips the pop switch, which has nothing to pop
                                // for a handler.
                                return literal;
                        }

                        return literal;
                    }

                    if (!context.ExceptionState || context.IgnoreExceptions)
                    {
                        switch (lowerName)
                        {
                            // let and ref record themselves as the last element, so an else or
                            // else-if right after them is rejected.
                            case "dkli-let":
                                Sentence_LET(element, context, false);
                                context.ConditionalStack.Peek().LastElement = element;
                                return literal;
                            case "dkli-ref":
                                Sentence_LET(element, context, true);
                                context.ConditionalStack.Peek().LastElement = element;
                                return literal;
                            // A false test returns before any layer is pushed, so the body is
                            // skipped and the pop at the end is never reached; a true test has
                            // pushed a layer that the pop switch removes after the body.
                            case "dkli-if":
                                if (!Sentence_IF(element, context)) return literal;
                                break;
                            case "dkli-elseif":
                                    // else-if is only valid right after an if or another else-if.
                                    if (context.ConditionalStack.Peek().LastElement == null)
                                        throw new Exception("Use 'else if' después de un bloque 'if' y antes de un bloque 'else'");
                                    if (context.ConditionalStack.Peek().LastElement.Name.ToLower() != "dkli-if"
                                        && context.ConditionalStack.Peek().LastElement.Name.ToLower() != "dkli-elseif")
                                        throw new Exception("Use 'else if' después de un bloque 'if' y antes de un bloque 'else'");

                                    // LastResult is true when the if or an earlier else-if in the
                                    // chain ran; this branch is then skipped and LastElement keeps
                                    // pointing at that earlier element, so a following else is
                                    // still accepted and also skipped. For if 0 / else if 1 /
                                    // else: the if stores false, the else-if evaluates and stores
                                    // true, and the else sees true and skips.
                                    if (!context.ConditionalStack.Peek().LastResult)
                                    {
                                        if (!Sentence_IF(element, context)) return literal;
                                    }
                                    else return literal;

                                    break;
                            case "dkli-else":
                                // Allowed only right after an if or else-if at the same level; any
                                // statement between them updates LastElement and makes the else an
                                // error.
                                if (context.ConditionalStack.Peek().LastElement == null)
                                    throw new Exception("Use 'else' después de un bloque 'if' y 'else if'");
                                if (context.ConditionalStack.Peek().LastElement.Name.ToLower() != "dkli-if"
                                    && context.ConditionalStack.Peek().LastElement.Name.ToLower() != "dkli-elseif")
                                    throw new Exception("Use 'else' después de un bloque 'if' y 'else if'");

                                // Recording the else itself makes a second else or a trailing
                                // else-if fail the check above.
                                context.ConditionalStack.Peek().LastElement = element;
                                if (context.ConditionalStack.Peek().LastResult) return literal;
                                // Layer for the else body, popped by the switch after the children
                                // run.
                                context.ConditionalStack.Push(new ConditionalLayer());

                                break;
                            // The test is evaluated again before each pass. Each pass gets a fresh
                            // CicleLayer, so a break inside ends only this loop; the body's output
                            // is appended to this statement's result.
                            case "dkli-while":
                                while (Sentence_WHILE(element, context))
                                {
                                    context.CicleStack.Push(new CicleLayer());
                                    // A return or an error leaves the rest of the body a no-op,
                                    // so it also ends the loop.
                                    if (!procChilds(context, element.Childs, parent)
                                        || context.CicleStack.Peek().Break || context.Abort || context.ExceptionState)
                                    {
                                        context.CicleStack.Pop();
                                        break;
                                    }
                                    context.CicleStack.Pop();
                                }
                                // The loop counts as the last element even when it never ran, so
                                // an else after it is an error.
                                context.ConditionalStack.Peek().LastElement = element;
                                return literal;
                            case "dkli-repeat":
                                if(!element.Attributes.ContainsKey("times"))
                                    throw new Exception("No indicó la cantidad de repeticiones, "
                                        + "use la sintaxis 'repeat n', "
                                        + "en donde n es un valor, variable o expresión numérica.");
                                // The count expression is evaluated again at each check of the
                                // condition, so a body that changes it changes the number of
                                // passes; the cast truncates toward zero, so 2.9 gives 2 passes
                                // and any value below 1 gives none.
                                for (int i = 0; i < (int)context.Eval(element.Attributes["times"]).NumericValue; i++)
                                {
                                    // Same per-pass layer and exit rules as the while loop above.
                                    context.CicleStack.Push(new CicleLayer());
                                    if (!procChilds(context, element.Childs, parent)
                                        || context.CicleStack.Peek().Break || context.Abort || context.ExceptionState)
                                    {
                                        context.CicleStack.Pop();
                                        break;
                                    }
                                    context.CicleStack.Pop();
                                }
                                context.ConditionalStack.Peek().LastElement = element;
                                return literal;
                            case "dkli-break":
                                // Sets the flag on the innermost loop's layer; the check at the
                                // top of Perform then skips the rest of that pass, and the loop
                                // ends once procChilds returns.
                                context.CicleStack.Peek().Break = true;
                                context.ConditionalStack.Peek().LastElement = element;
                                return literal;
                            case "dkli-call":
                                //Interpretar llamada a función
                                if (!element.Attributes.ContainsKey("expression"))
                                    throw new Exception("Se esperaba una función o expresión");
                                // The value is discarded and the expression runs only for its side
                                // effects; the break then lets any children run as output, with no
                                // layer to pop.
                                context.Eval(element.Attributes["expression"]);
                                context.ConditionalStack.Peek().LastElement = element;
                                break;
                            case "dkli-function":
                                //Declarar función
                                if (!context.MainContext)
                                    throw new Exception("No se puede declarar una función en el cuerpo de otra función.");
                                // The body is stored, not run: returning here keeps its children
                                // from being interpreted now. A later declaration with the same
                                // name replaces the earlier one.
                                SENTENCE_Function(element, context);
                                return literal;
                            case "dkli-return":
                                // A missing expression stores null as the returned value.
                                if (element.Attributes.ContainsKey("expression"))
                                    context.LastReturn = new Variable(context.Eval(element.Attributes["expression"]));
                                else context.LastReturn = null;
                                context.ConditionalStack.Peek().LastElement = element;
                                // Abort stops all further elements until something resets it.
                                context.Abort = true;
                                return literal;
                            // Without a pending exception, a handler and its whole body are
                            // skipped.
                            case "dkli-exception-handler":
                                return literal;
                            // The record statements break so their children run; the four that
                            // push a dictionary on RecordDefinitions are popped by the switch
                            // after the children.
                            case "dkli-using-record":
                                sentence_USING_RECORD(element, context);break;
                            case "dkli-new-record":
                                sentence_NEW_RECORD(element, context);break;
                            case "dkli-set-record-member":
                                sentence_SET_MEMBER(element, context);break;
                            case "dkli-get-record-value":
                                sentence_GET_MEMBER(element, context);break;
                            case "dkli-record-member":
                                sentence_MEMBER(element, context);break;
                            case "dkli-record-new-member":
                                sentence_NEW_MEMBER(element, context); break;
                            // Any other name flagged to perform is an error, reported through the
                            // catch below.
                            default:
                                throw new Exception("Sentencia no válida o declaración de elemento en contexto de interpretación.");
                        }
                    }
                }
                else
                {
                    if (!context.ExceptionState || context.IgnoreExceptions)
                    {
                        //Interpretar elemento
                        Element newEl = element.SoftCopy();
                        // The copy becomes the current printable element while this element's
                        // children are processed.
                        context.CurrentPrintableElement = newEl;

                        //Reemplazar Marcas en atributos.
                        Dictionary<String, String> tmpDictionary = new Dictionary<string, string>();
                        // Values are first computed into a separate dictionary and then written
                        // back; the write-back runs replaceMarks again on the already substituted
                        // text, so a value that itself contains a mark is expanded a second time.
                        foreach (KeyValuePair<string, string> item in newEl.Attributes)
                        {
                            tmpDictionary[item.Key] = replaceMarks(context, item.Value);
                        }
                        foreach (KeyValuePair<string, string> item in tmpDictionary)
                        {
                            newEl.Attributes[item.Key] = replaceMarks(context, item.Value);
                        }

                        literal.Add(newEl);
                        // Children's output now nests inside the copy instead of being returned
                        // beside it.
                        parent = newEl.Childs;
                    }
                }

                //Interpreta los hijos y no es una funcion
                procChilds(context, element.Childs, parent);
                // Restores the printable element of the enclosing level once the children are
                // done.
                context.CurrentPrintableElement = printable;

                //Elimina las entidades del stack
                // Only statements pushed a layer; a printed element with a statement's name pops
                // nothing.
                switch (element.Perform ? element.Name.ToLower() : "")
                {
                    // Each pop here matches a push made by that statement's method or by
                    // Sentence_IF; paths that pushed nothing returned earlier.
                    case "dkli-using-record": 
                    case "dkli-new-record":
                    case "dkli-record-member":
                    case "dkli-record-new-member":
                        context.RecordDefinitions.Pop();
                        break;
                    case "dkli-exception-handler":break;
                    case "dkli-if": context.ConditionalStack.Pop();break;
                    case "dkli-elseif": context.ConditionalStack.Pop();break;
                    case "dkli-else": context.ConditionalStack.Pop();break;
                }
                
            }
            catch (Exception ex)
            {
                // Any error, from this element or from a .NET call it made, is wrapped with the
                // element's source position and pushed on context.Exceptions; the output gathered
                // so far is still returned.
                BELTEVIKException exception = new BELTEVIKException(ex.Message, ex);
                exception.Position = element.SourceCodePosition;
                context.Exceptions.Push(exception);
                // Setting the state is what makes later siblings and enclosing statements skip
                // until a handler runs.
                context.ExceptionState = true;
            }
            return literal;
        }

        /// <summary>
        /// Starts a fresh, empty record for var and makes it the target of member statements in the
        /// body. A missing variable is created as a reference to a newly stored dictionary; an
        /// existing one must be a reference and has its stored object replaced, discarding whatever
        /// it held.
        /// </summary>
        void sentence_NEW_RECORD(Element element, ContextBlock context)
        {
            if (!element.Attributes.ContainsKey("var"))
                throw new Exception("Se esperaba el nombre de una variable");

            Variable var = context.GetVariable(element.Attributes["var"]);

            object dd = null;
            
            if (var == null)//Si la variable no existe se crea
            {
                dd = new Dictionary<String, object>();
                // The '&' prefix makes CreateVar flag the variable as a reference; the value
                // StoreObject returns goes through CreateVar's conversion, so it is kept as a
                // string or a numeric value.
                var = CreateVar(context,"&"+ element.Attributes["var"], context.StoreObject(dd));
            }
            else//Si existe y no es referencia explícita tecleada
            {
                if (!var.IsReference)
                    throw new Exception("La variable '" + element.Attributes["var"] + "' no contiene una referencia explícita");

                dd = new Dictionary<String, object>();
                // Overwrites the object table slot in place rather than storing a new object.
                context.ObjectsTable[context.ObjectIndex(var.Name)] = dd;
            }

            // Popped by Perform after the body's children run.
            context.RecordDefinitions.Push((IDictionary<string, object>)dd);
        }

        /// <summary>
        /// Like the new-record statement, but an existing dictionary is kept, so member statements
        /// add to or change its contents; only a missing or null object is replaced by an empty
        /// one.
        /// </summary>
        void sentence_USING_RECORD(Element element, ContextBlock context)
        {
            if (!element.Attributes.ContainsKey("var"))
                throw new Exception("Se esperaba el nombre de una variable");

            Variable var = context.GetVariable(element.Attributes["var"]);

            object dd = null;

            if (var == null)//Si la variable no existe se crea
            {
                dd = new Dictionary<String, object>();
                var = CreateVar(context, "&" + element.Attributes["var"], context.StoreObject(dd));
            }
            else//Si existe y no es referencia explícita tecleada
            {
                if (!var.IsReference)
                    throw new Exception("La variable '" + element.Attributes["var"] + "' no contiene una referencia explícita");

                dd = context.GetObject(var.Name);//Valida en caso de excepcion
                if(dd != null)
                {
                    // A non-dictionary object throws before anything is pushed, so no pop is owed.
                    if (!(dd is IDictionary<string, object>))
                        throw new Exception("El objeto referenciado no soporta la interfaz esperada para usarse como un Record");
                }
                else
                {
                    dd = new Dictionary<String, object>();
                    context.ObjectsTable[context.ObjectIndex(var.Name)] = dd;
                }
            }

            context.RecordDefinitions.Push( (IDictionary<string, object>) dd);
        }
        
        /// <summary>
        /// Descends into a nested record under member, creating it when the key is absent or null
        /// and reusing an existing dictionary; pushing it makes the body's member statements write
        /// into the nested record.
        /// </summary>
        void sentence_MEMBER(Element element, ContextBlock context)
        {
            if (!element.Attributes.ContainsKey("member"))
                throw new Exception("Se esperaba el nombre del miembro");
            if(context.RecordDefinitions.Peek() == null)
                throw new Exception("Una sentencia 'member' debe estar dentro del cuerpo de una declaración 'new' o 'using'");

            // Whitespace around the name is dropped, so ' a ' and 'a' address the same key.
            string memberKey = element.Attributes["member"].Trim();
            IDictionary<String, object> CRecordDefinition = context.RecordDefinitions.Peek();
            object member = null; 

            if(CRecordDefinition.ContainsKey(memberKey))//Si ya existe el miembro
            {
                if (CRecordDefinition[memberKey] != null)
                {
                    if (!(CRecordDefinition[memberKey] is IDictionary<string, object>))
                        throw new Exception("El miembro '" + memberKey + "' no soporta la interfaz esperada");
                }
                member = CRecordDefinition[memberKey];
            }

            if (member == null) member = new Dictionary<String, object>();
            // The key is written back even when it already held this dictionary, so an absent or
            // null key ends up holding the new record.
            CRecordDefinition[memberKey] = member;

            context.RecordDefinitions.Push((IDictionary<string, object>)member);
        }

        /// <summary>
        /// Unlike the member statement, this always replaces the key with a new empty dictionary,
        /// discarding any existing value.
        /// </summary>
        void sentence_NEW_MEMBER(Element element, ContextBlock context)
        {
            if (!element.Attributes.ContainsKey("member"))
                throw new Exception("Se esperaba el nombre del miembro");
            if (context.RecordDefinitions.Peek() == null)
                throw new Exception("Una sentencia 'member' debe estar dentro del cuerpo de una declaración 'new' o 'using'");

            string memberKey = element.Attributes["member"].Trim();
            IDictionary<String, object> CRecordDefinition = context.RecordDefinitions.Peek();
            object member = new Dictionary<String, object>();
            CRecordDefinition[memberKey] = member;

            context.RecordDefinitions.Push((IDictionary<string, object>)member);
        }

        /// <summary>
        /// Assigns one value inside a record: the target is the record on top of RecordDefinitions,
        /// or the dictionary named by object when that attribute is given. The key may be a slash
        /// path into nested records, and a trailing '*' stores an object instead of a plain value.
        /// </summary>
        void sentence_SET_MEMBER(Element element, ContextBlock context)
        {
            if (!element.Attributes.ContainsKey("key") && !element.Attributes.ContainsKey("key-var"))
                throw new Exception("Se esperaba el nombre del miembro");
            if (!element.Attributes.ContainsKey("expression"))
                throw new Exception("Se esperaba una expresión o variable");

            IDictionary<String, object> targetRecord = null;
            
            if (!element.Attributes.ContainsKey("object"))
            {
                if (context.RecordDefinitions.Peek() == null)
                    throw new Exception("La expresión debe estar dentro del cuerpo de una defición 'new', 'using', 'member' o 'new member'");

                targetRecord = context.RecordDefinitions.Peek();
            }
            else
            {
                object val = context.GetObject(element.Attributes["object"]);
                if (val == null) throw new Exception("El objeto es Nulo");
                if (!(val is IDictionary<string, object>))
                    throw new Exception("La variable indicada no contiene un objeto con la interfaz esperada para un registro");
                targetRecord = (IDictionary<String, object>)val;
            }

            //Chequeo de atributos
            string key = "";

            // key-var is evaluated so the key can be computed; either way surrounding spaces and
            // slashes are stripped, so '/a/b/' becomes 'a/b'.
            if(element.Attributes.ContainsKey("key-var"))
                key = context.Eval(element.Attributes["key-var"]).StringValue.Trim().Trim(new char[]{'/'}).Trim();
            else
                key = element.Attributes["key"].Trim().Trim(new char[] { '/' }).Trim();

            DataItem expression = context.Eval(element.Attributes["expression"]);
            // The type marker is read after trimming, so an empty key fails at this index and is
            // reported through Perform's catch. Example: 'child/id*' gives type '*' and key
            // 'child/id'.
            char type = key[key.Length - 1];
            if ("*" .IndexOf(type) >= 0)
                key = key.TrimEnd(new char[]{'*'});

            //Recuperar registro objetivo
            if (key.IndexOf('/') >= 0)//Si hay subrutas
            {
                string[] keys = key.Split(new char[] { '/' });

                for(int i = 0; i < keys.Length - 1; i++)
                {
                    String c_key = keys[i];
                    if (String.IsNullOrWhiteSpace(c_key))
                        throw new Exception("Ruta de atributo inválida");
                    if(targetRecord[c_key] == null ) 
                        throw new Exception("La ruta del atributo contiene un valor nulo");
                    if(!(targetRecord[c_key] is IDictionary<String, object>))
                        throw new Exception("El atributo señalado en la ruta no soporta la interfaz esperada");
                    targetRecord = (IDictionary<String, object>)targetRecord[c_key];
                }

                key = keys[keys.Length - 1];
                if (String.IsNullOrWhiteSpace(key))
                    throw new Exception("La ruta del atributo no es válida");
            }

            // Object assignment: the expression's number is taken as an index into the object
            // table and the object found there is stored; a null or error result stores null
            // instead of failing.
            if (type == '*')
            {
                object val = null;
                if (!(expression.IsNull || expression.IsError))
                    val = context.getObjectByIndex(Convert.ToInt32(expression.NumericValue));
                targetRecord[key] = val;
            }
            else
            {
                // Plain values: errors are raised, null is stored as null, strings stay strings,
                // and every other type is stored as its numeric value.
                if (expression.IsError) throw new Exception(expression.Message);
                if (expression.IsNull) targetRecord[key] = null;
                else
                {
                    if (expression.Type == DataTypes.String)
                    {
                        targetRecord[key] = expression.StringValue;
                    }
                    else
                    {
                        targetRecord[key] = expression.NumericValue;
                    }
                }
            }
        }

        /// <summary>
        /// Copies one record value into the variable var, with the same target and key path rules
        /// as the set-member statement. A leading '&amp;', '$' or '#' on the key picks how the
        /// value is stored: as an object reference, as text or as a number; without one it is
        /// converted by CreateVar.
        /// </summary>
        void sentence_GET_MEMBER(Element element, ContextBlock context)
        {
            if (!element.Attributes.ContainsKey("key") && !element.Attributes.ContainsKey("key-var"))
                throw new Exception("Se esperaba el nombre del miembro");
            if (!element.Attributes.ContainsKey("var"))
                throw new Exception("Se esperaba una variable");

            IDictionary<String, object> targetRecord = null;

            if(!element.Attributes.ContainsKey("object"))
            {
                if (context.RecordDefinitions.Peek() == null)
                    throw new Exception("La expresión debe estar dentro del cuerpo de una defición 'new', 'using', 'member' o 'new member'");

                targetRecord = context.RecordDefinitions.Peek();
            }
            else
            {
                object val = context.GetObject(element.Attributes["object"]);
                if (val == null) throw new Exception("El objeto es Nulo");
                if (!(val is IDictionary<string, object>))
                    throw new Exception("La variable indicada no contiene un objeto con la interfaz esperada para un registro");
                targetRecord = (IDictionary<String, object>)val;
            }

            //Chequeo de atributos
            string key = "";

            if (element.Attributes.ContainsKey("key-var"))
                key = context.Eval(element.Attributes["key-var"]).StringValue.Trim().Trim(new char[] { '/' }).Trim();
            else
                key = element.Attributes["key"].Trim().Trim(new char[] { '/' }).Trim();
            
            string varname = element.Attributes["var"];
            // Looked up only to decide, for '&', whether to create the variable or update its
            // object.
            Variable var = context.GetVariable(varname);

            // Read from the first character after trimming: '$total' gives type '$' and key
            // 'total'. Any other first character stays in the key and selects the default
            // conversion.
            char type = key[0];
            if ("&$#" .IndexOf(type) >= 0)
                key = key.Substring(1);

            //Recuperar
            if (key.IndexOf('/') >= 0)//Si hay subrutas
            {
                string[] keys = key.Split(new char[] { '/' });

                for (int i = 0; i < keys.Length - 1; i++)
                {
                    String c_key = keys[i];
                    if (String.IsNullOrWhiteSpace(c_key))
                        throw new Exception("Ruta de atributo inválida");
                    if (targetRecord[c_key] == null)
                        throw new Exception("La ruta del atributo contiene un valor nulo");
                    if (!(targetRecord[c_key] is IDictionary<String, object>))
                        throw new Exception("El atributo señalado en la ruta no soporta la interfaz esperada");
                    targetRecord = (IDictionary<String, object>)targetRecord[c_key];
                }

                key = keys[keys.Length - 1];
                if (String.IsNullOrWhiteSpace(key))
                    throw new Exception("La ruta del atributo no es válida");
            }

            // Unlike the set statement, a missing final key is an error rather than something to
            // create.
            if (!targetRecord.ContainsKey(key))
            {
                throw new Exception("No se encuentra el atributo miembro '" + key + "'");
            }

            switch (type)
            {
                // An existing variable has its object replaced through SetObject; a missing one is
                // created as a new reference to the stored value.
                case '&' :
                    if (var == null)
                    {
                        CreateVar(context, "&" + varname, context.StoreObject(targetRecord[key]));
                    }
                    else
                        context.SetObject(varname, targetRecord[key]);
                    break;
                // Null becomes an empty string for '$' and zero for '#'; a value that cannot
                // convert to decimal, such as a nested record, makes the '#' case throw. These
                // cases create a new Variable, so settings from an earlier let on the same name
                // are not kept.
                case '$': CreateVar(context, varname, (targetRecord[key] ?? "").ToString());break;
                case '#': CreateVar(context, varname, Convert.ToDecimal(targetRecord[key] ?? 0));break;
                // Strings stay strings; anything else goes through CreateVar's decimal conversion,
                // which throws for a nested record.
                default: CreateVar(context, varname, targetRecord[key]);break;
            }
        }

        void SENTENCE_Function(Element element, ContextBlock context)
        {
            // Registers the function element by name for later calls; Perform lets this run only
            // in the main context.
            if (!element.Attributes.ContainsKey("name"))
                throw new Exception("Se esperaba el nombre de la función");

            context.Functions[element.Attributes["name"]] = element;
        }
        //Perform Collection
        public List<IChild> Perform(List<IChild> collection, ContextBlock context)
        {
            // Entry point for a top-level list of children: all output is gathered into one flat
            // list.
            List<IChild> literal = new List<IChild>();
            procChilds(context, collection, literal);
            return literal;
        }
        
        /// <summary>
        /// Appends the output of each source child to parent. Element children make their own
        /// exception checks in Perform; text and CDATA are copied with marks substituted, but
        /// dropped while an exception is pending unless IgnoreExceptions is set. Children of any
        /// other type produce no output. Always returns true.
        /// </summary>
        bool procChilds(ContextBlock context, List<IChild> source, List<IChild> parent)
        {
            //Interpretar Hijos

            foreach (IChild item in source)
            {
                
                if (item is Element)
                {
                    parent.AddRange(Perform((Element)item, context));
                }
                else if (item.Type == childTypes.Text)
                {
                    if (context.ExceptionState && !context.IgnoreExceptions) continue;
                    // New output nodes are built rather than editing the source ones, so the same
                    // source body can be output again on each loop pass.
                    TextChild textChild = new TextChild();
                    TextChild textOrigin = (TextChild)item;
                    textChild.SourceCodePosition = textOrigin.SourceCodePosition;
                    textChild.Text = replaceMarks(context, textOrigin.Text);
                    parent.Add(textChild);
                }
                else  if(item.Type == childTypes.CData)
                {
                    if (context.ExceptionState && !context.IgnoreExceptions) continue;
                    CDataChild cDataChild = new CDataChild();
                    CDataChild cDataOrigin = (CDataChild)item;
                    cDataChild.SourceCodePosition = cDataOrigin.SourceCodePosition;
                    cDataChild.Data = replaceMarks(context, cDataOrigin.Data);
                    cDataChild.NoBlock = cDataOrigin.NoBlock; //Bloquear CDATA
                    parent.Add(cDataChild);
                }
            }

            return true;
        }

        //SENTENCE WHILE
        private bool Sentence_WHILE(Element element, ContextBlock context)
        {
            // Called once before each pass of the while loop; any nonzero number continues it,
            // while an error or null result throws and ends the loop through Perform's catch.
            if (!element.Attributes.ContainsKey("test"))
                throw new Exception("Se esperaba una expresión lógica");
            
            DataItem container = context.Eval(element.Attributes["test"]);
            if (container.IsError) throw new Exception(container.Message);
            if (container.IsNull) throw new Exception("La expresión resulta en un valor nulo");

            return container.NumericValue != 0;
        }

        //SENTENCE EXCEPTION-HANDLER
        private bool Sentence_ExceptionHandler(Element element, ContextBlock context)
        {
            // Reports whether an exception was pending and clears the flag, so the handler's body
            // and the siblings after it run normally; the recorded exceptions stay on
            // context.Exceptions.
            bool result = context.ExceptionState;
            context.ExceptionState = false;
            return result;
        }

        //SENTENCE IF
        private bool Sentence_IF(Element element, ContextBlock context)
        {
            // Shared by if and else-if.
            if (!element.Attributes.ContainsKey("test"))
                throw new Exception("Se esperaba una expresión lógica");
            DataItem container = context.Eval(element.Attributes["test"]);
            if (container.IsError) throw new Exception(container.Message);
            if (container.IsNull) throw new Exception("La expresión resulta en un valor nulo");

            bool result = container.NumericValue != 0;

            // The result goes on the enclosing layer, where the following else-if or else at this
            // level reads it; the body gets a fresh layer only when it will run, so chains inside
            // the body keep their own state.
            context.ConditionalStack.Peek().LastElement = element;
            context.ConditionalStack.Peek().LastResult = result;

            if (result)
                context.ConditionalStack.Push(new ConditionalLayer());
            return result;
        }

        //VARIABLE SETTINGS
        private void loadVarSettings(Element element, Variable var, ContextBlock context)
        {
            try
            {
                // Each child must be a setting statement whose value expression is evaluated once
                // here. Any failure, an unknown child or a text child included, is rethrown
                // wrapped in one generic message with the original as inner exception.
                if (element.Childs.Count > 0)
                {
                    foreach (IChild child in element.Childs)
                    {
                        if (child is Element)
                        {
                            Element childEl = (Element)child;
                            if (!childEl.Perform) throw new Exception("Elemento inválido fuera de contexto de interpretación");
                            switch (childEl.Name.ToLower())
                            {
                                case "dkli-var-setting-format":
                                    if (!childEl.Attributes.ContainsKey("value"))
                                        throw new Exception("Configuración format de variable no establecida.");
                                    var.Format = context.Eval(childEl.Attributes["value"]).StringValue;
                                    break;
                                case "dkli-var-setting-min":
                                    if (!childEl.Attributes.ContainsKey("value"))
                                        throw new Exception("Configuración min de variable no establecida.");
                                    var.Min = context.Eval(childEl.Attributes["value"]).NumericValue;
                                    break;
                                case "dkli-var-setting-max":
                                    if (!childEl.Attributes.ContainsKey("value"))
                                        throw new Exception("Configuración min de variable no establecida.");
                                    var.Max = context.Eval(childEl.Attributes["value"]).NumericValue;
                                    break;
                                case "dkli-var-setting-round":
                                    if (!childEl.Attributes.ContainsKey("value"))
                                        throw new Exception("Configuración min de variable no establecida.");
                                    // Convert.ToInt32 rounds to the nearest integer with halves
                                    // going to even, so 2.5 gives 2 decimals.
                                    var.RoundDecs = Convert.ToInt32(context.Eval(childEl.Attributes["value"]).NumericValue);
                                    break;
                                default:
                                    throw new Exception("Elemento '" + childEl.Name + "' no permitido en el cuerpo de una declaración");
                            }
                        }
                        else
                        {
                            throw new Exception("Elemento no válido en el cuerpo de una declaración de variable.");
                        }
                    }
                }
            }catch(Exception ex)
            {
                throw new Exception("Configuración de variable incorrecta, revise la sintaxis.", ex);
            }
        }
        
        //Crear Variable de forma interna
        public Variable CreateVar(ContextBlock context, string name, object val)
        {
            // Stores a ready value under name, for record members and other internal results. A
            // leading '&' marks a reference and is stripped; a leading '@' after that sends the
            // variable to GlobalVars. The new Variable replaces any existing one, so its settings
            // are not carried over.
            bool isRefence = false;

            if (name.IndexOf('&') == 0)
            {
                isRefence = true;
                name = name.Substring(1);
            }

            Variable newVar = new Variable();
            newVar.Name = name;
            newVar.IsReference = isRefence;

            // null becomes a null variable, strings stay strings, and anything else must convert
            // to decimal: true gives 1, while a dictionary or other non-convertible object throws.
            if (val == null)
            {
                newVar.Null();
            }
            else
            {
                if (val is string)
                {
                    newVar.StringValue = val.ToString();
                }
                else
                {
                    try
                    {
                        newVar.NumericValue = Convert.ToDecimal(val);
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("No se puede realizar una conversión de tipo.", ex);
                    }
                }
            }

            if (newVar.Name.IndexOf('@') == 0) context.GlobalVars[newVar.Name] = newVar;
            else context.Variables[newVar.Name] = newVar;
            return newVar;
        }

        //CreateVar
        public Variable CreateVar(ContextBlock context, string name, string expression, bool reference)
        {
            // Evaluates the expression for let and ref; an error result throws from the Variable
            // constructor. Unlike the other overload, name is used as given, and a leading '@'
            // sends it to GlobalVars.
            Variable newVar = new Variable(context.Eval(expression));

  
            newVar.Name = name;
            newVar.IsReference = reference;

            if (newVar.Name.IndexOf('@') == 0)
            {
                // A plain reassignment inherits Format, Min, Max and RoundDecs from the variable
                // it replaces, so settings declared once keep applying; a ref assignment starts
                // without them.
                if (!reference)
                {
                    if (context.GlobalVars.ContainsKey(newVar.Name))
                    {
                        newVar.Format = context.GlobalVars[newVar.Name].Format;
                        newVar.Min = context.GlobalVars[newVar.Name].Min;
                        newVar.Max = context.GlobalVars[newVar.Name].Max;
                        newVar.RoundDecs = context.GlobalVars[newVar.Name].RoundDecs;
                    }
                }
                context.GlobalVars[newVar.Name] = newVar;
            }
            else
            {
                if (!reference)
                {
                    if (context.Variables.ContainsKey(newVar.Name))
                    {
                        newVar.Format = context.Variables[newVar.Name].Format;
                        newVar.Min = context.Variables[newVar.Name].Min;
                        newVar.Max = context.Variables[newVar.Name].Max;
                        newVar.RoundDecs = context.Variables[newVar.Name].RoundDecs;
                    }
                }
                context.Variables[newVar.Name] = newVar;
            }

            return newVar;
        }

        //Procesar Argumentos
        public HashSet<String> FunctionArgs(Element element)
        {
            // Parses the args attribute of a function declaration into parameter names, keeping
            // '&' as a prefix on by-reference ones: 'a, &b' gives a and &b. A name may appear
            // once, with or without '&'; a leading or doubled comma, a trailing comma, two names
            // without a comma, or any other token throws. A blank or missing attribute gives an
            // empty set.
            HashSet<String> result = new HashSet<string>();
            if (element.Attributes.ContainsKey("args"))
            {
                if (!String.IsNullOrWhiteSpace(element.Attributes["args"]))
                {
                    Lexer lexArgs = new Lexer();
                    lexArgs.Expression = element.Attributes["args"];
                    IList<TokenNode> tokens = lexArgs.Tokens();
                    // commaState is true after a comma and before the next name; it rejects ',,'
                    // and, at the end, a dangling comma.
                    bool commaState = false;
                    if (tokens == null) return result;

                    if (tokens.Count > 0)
                    {
                        for (int i = 0; i < tokens.Count; i++)
                        {
                            TokenNode token = tokens[i];
                            if (token.Type == TypeOfTokens.Operator
                                && token.Token == "&")
                            {
                                // Moves to the identifier that must follow '&'.
                                i++;
                                if (i > tokens.Count - 1)
                                    throw new Exception("Se esperaba un identificador después del operador &");
                                token = tokens[i];
                                if (token.Type != TypeOfTokens.Identifier)
                                    throw new Exception("Expresión inválida, se esperaba un identificado");
                                if (result.Contains("&" +token.Token) || result.Contains(token.Token)) throw new Exception("Nombre de parámetro '" + token.Token + "' duplicado.");
                                result.Add("&" + token.Token);
                                commaState = false;
                            }
                            else if (token.Type == TypeOfTokens.Operator
                                && token.Token == ",")
                            {
                                if (result.Count < 1 | commaState) throw new Exception("Se esperaba un identificador como nombre de parámetro");
                                commaState = true;
                            }
                            else if (token.Type == TypeOfTokens.Identifier)
                            {
                                if (!commaState && result.Count > 0)
                                    throw new Exception("Falta una coma como separador de parámetros");
                                if (result.Contains("&" + token.Token) || result.Contains(token.Token)) throw new Exception("Nombre de parámetro '" + token.Token + "' duplicado.");
                                result.Add(token.Token);
                                commaState = false;
                            }
                            else throw new Exception("Expresión inválida, símbolo no esperado");
                        }
                        if (commaState)
                            throw new Exception("Secuencia de parámetros sin completar, se esperaba un identificador");
                    }
                }
            }
            return result;
        }

        //Sentencia LET
        void Sentence_LET(Element element, ContextBlock context, bool reference)
        {
            // let and ref both store the evaluated expression under var first, then apply settings
            // from the children and validate.
            if (!element.Attributes.ContainsKey("var"))
                throw new Exception("Se esperaba el nombre de la variable");
            if (!element.Attributes.ContainsKey("expression"))
                throw new Exception("Se esperaba una expresión");

            Variable newVar = CreateVar(context, element.Attributes["var"], element.Attributes["expression"], reference);

            // ref takes no settings; the variable has already been stored when this throws.
            if (reference && element.Childs.Count > 0)
                throw new Exception("Configuraciones no son permitidas en una definición de variable por referencia");
            //Settings
            loadVarSettings(element, newVar, context);

            // The checks below reject or change a variable that is already in the variable table.
            // Example: with round 2, 3.14159 becomes 3.14; with min 0, a value of -1 throws while
            // -1 stays assigned.
            if (!reference)
            {
                if (newVar.Min != null)
                    if (newVar.NumericValue < newVar.Min)
                        throw new Exception("El valor está por debajo del mínimo");
                if (newVar.Max != null)
                    if (newVar.NumericValue > newVar.Max)
                        throw new Exception("El valor está por encima del máximo");
                if (newVar.RoundDecs != null)
                    newVar.NumericValue = Math.Round(newVar.NumericValue, (int)newVar.RoundDecs);
            }
        }

        //Reemplazar Marcas
        private string replaceMarks(ContextBlock context, string text)
        {
            // Replaces every '#<name>' or '#<name:format>' mark in text. The first pass collects
            // each distinct mark body once; the second resolves it and replaces all its
            // occurrences at once with String.Replace. Blank text is returned untouched.
            String reference = "";

            //CHECK IF NO MARKS
            if (String.IsNullOrWhiteSpace(text)) return text;
            else
            {
                reference = text;
                int initOffset = reference.IndexOf("#<");
                
                HashSet<String> references = new HashSet<string>();
                // The loop stops when fewer than two characters follow the next '#<'; reference is
                // cut past each mark so the next search starts after it.
                while (initOffset >= 0 && initOffset + 2 < reference.Length - 1)
                {
                    reference = reference.Substring(initOffset + 2);
                    int finOffset = reference.IndexOf(">");
                    // finOffset is 0 for '#<>' and -1 when no '>' follows; either case stops
                    // collection, and no marks after that point are collected.
                    if (finOffset > 0)
                    {
                        // A repeated mark is not added again; reference is not advanced here, but
                        // the next search in the remaining text still finds the following mark.
                        if (!references.Contains(reference.Substring(0, finOffset)))
                        {
                            references.Add(reference.Substring(0, finOffset));
                            if (finOffset + 1 > reference.Length - 1)
                            {
                                break;
                            }
                            else reference = reference.Substring(finOffset + 1);
                        }
                        initOffset = reference.IndexOf("#<");
                    }
                    else
                    {
                        break;
                    }
                }

                foreach (String referenceElement in references)
                {
                    String referenceKey = referenceElement;
                    String mask = "";
                    String result = "";

                    // Only the text between the first and second ':' is the format, and a ':' in
                    // first position is not treated as a separator. Example: '#<total:N2>' gives
                    // key total and format N2.
                    if (referenceElement.IndexOf(':') > 0)
                    {
                        mask = referenceElement.Split(new char[] { ':' })[1];
                        referenceKey = referenceElement.Split(new char[] { ':' })[0];
                    }

                    // A key containing an arithmetic operator or parenthesis is evaluated as an
                    // expression, so a name like 'a-b' is computed rather than looked up.
                    // Otherwise GlobalVars wins over local Variables for the trimmed name, and an
                    // unknown name prints as empty text.
                    if (referenceKey.IndexOfAny(new char[] { '+', '-', '*', '(', ')', '/', '^' }) >= 0)
                    {
                        result = new Variable(context.Eval(referenceKey)).ToString(mask);
                    }
                    else
                    {
                        if (context.GlobalVars.ContainsKey(referenceKey.Trim()))
                            result = context.GlobalVars[referenceKey.Trim()].ToString(mask);
                        else if (context.Variables.ContainsKey(referenceKey.Trim()))
                            result = context.Variables[referenceKey.Trim()].ToString(mask);
                        else result = "";
                    }

                    // The untrimmed mark text is replaced, so '#< x >' is matched exactly as
                    // written even though x was looked up trimmed.
                    text = text.Replace("#<" + referenceElement + ">",
                        result);

                }
                return text;
            }
        }
    }
}
