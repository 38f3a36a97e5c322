/*
 * Holds the context that formula expressions are evaluated in: local variables, global variables
 * whose names start with '@', script-defined functions, a table of .NET objects that scripts refer
 * to by integer index, and a map of aliases to reflected .NET methods. Its handlers are attached
 * to the formula engine's variable and function lookup events. On each function call the
 * dispatcher first handles the bridge built-ins (_import_library, _map_function, _free, _new,
 * _set, _get, _invoke), then mapped .NET functions, then script functions, which run in a
 * sub-context. Sub-contexts share the object table, globals, functions, record definitions, alias
 * map and exception stack with their parent. Each sub-context has its own local variables and
 * conditional and cycle stacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using induxsoft.Formulas;
using System.IO;

namespace beltevik.core
{
    /// <summary>
    /// Bloque o contexto sobre el que evaluar las expresiones
    /// </summary>
    /// <remarks>
    /// Un objeto de esta clase permite establecer todo el contexto de funcionamiento de una expresión o un conjunto de expresiones,
    /// Las carácteristicas básicas son:
    ///     + Variables
    ///     + Funciones
    ///     Si la expresión (o conjunto de expresiones) se representa en forma de XML, adicionalmente tenemos también elementos
    ///     como:
    ///     + Condicionales (if/else)
    ///     + Bucles ()
    /// </remarks>
    public class ContextBlock
    {
        private induxsoft.Formulas.Engine _interprete;
        /// <summary>
        /// Created only by init; sub-contexts receive the parent's stack by reference.
        /// </summary>
        internal Stack<IDictionary<string,object>> RecordDefinitions { get; set; }
        /// <summary>
        /// Returns the top of the exception stack without popping it, or null when the stack is
        /// missing or empty.
        /// </summary>
        public Exception LastException() { if (Exceptions == null) return null;  else if (Exceptions.Count<1) return null; else return Exceptions.Peek(); }
        /// <summary>
        /// Sub-contexts receive this same stack, so exceptions pushed while a script function runs
        /// are visible to its caller.
        /// </summary>
        public Stack<BELTEVIKException> Exceptions { get; set; }
        /// <summary>
        /// CreateSubContext copies this bool by value, so later changes in a sub-context do not
        /// reach the parent, and changes in the parent do not reach the sub-context.
        /// </summary>
        public bool ExceptionState { get; set; }
        public bool IgnoreExceptions { get; set; }
        public bool Abort { get; set; }
        /// <summary>
        /// Keyed by the alias passed to _map_function. The default dictionary comparer makes
        /// lookups case-sensitive, both in the dispatcher's default branch and in _invoke.
        /// </summary>
        private Dictionary<string,FunctionInvoker> FunctionsMap { get; set; }
        
        /// <summary>
        /// Created per instance, so every sub-context starts with no local variables; names here do
        /// not start with '@'.
        /// </summary>
        private Dictionary<string, Variable> _Variables = new Dictionary<string, Variable>();
        /// <summary>
        /// Set to true only by init; a block built with ContextBlock(true) keeps the default false.
        /// </summary>
        public bool MainContext { get; set; }
        /// <summary>
        /// A script's object handle is an index into this list. The shown code only appends to it
        /// or nulls a slot, so an index stays valid for the life of the table.
        /// </summary>
        internal List<Object> ObjectsTable { get; set; }
        
        /// <summary>
        /// When set, the output children produced by a script function call are appended to this
        /// element.
        /// </summary>
        internal Element CurrentPrintableElement { get; set; }
        public Dictionary<string, Variable> Variables
        {
            get
            {
                return _Variables;
            }
        }

        /// <summary>
        /// Holds the names that start with '@'; one dictionary is shared by the main context and
        /// all of its sub-contexts.
        /// </summary>
        public Dictionary<string,Variable> GlobalVars { get; internal set; }

        /// <summary>
        /// Read by the caller after a script function body runs; when it is null the call yields 0.
        /// </summary>
        internal Variable LastReturn { get; set; }

        /// <summary>
        /// initBlock starts this stack with one base layer.
        /// </summary>
        internal Stack<ConditionalLayer> ConditionalStack { get; set; }

        /// <summary>
        /// initBlock starts this stack with one base layer.
        /// </summary>
        internal Stack<CicleLayer> CicleStack { get; set; }

        /// <summary>
        /// Script function definitions by name, shared with sub-contexts.
        /// </summary>
        internal Dictionary<string, Element> Functions { get; set; }

        /// <summary>
        /// Setting the engine attaches this block's handlers to its OnGetVar and OnGetFunction
        /// events, so lookups made during evaluation resolve against this block. Assigning null
        /// only stores null. Handlers already attached to an earlier engine stay attached.
        /// </summary>
        internal induxsoft.Formulas.Engine InterpreterEngine { 
            get { return _interprete; } 
            set { 
                _interprete = value;
                if(_interprete!=null)
                {
                    _interprete.Core.OnGetVar += new EventHandler<EventGetVar>(Core_OnGetVar);
                    _interprete.Core.OnGetFunction += new EventHandler<EventGetFunction>(Core_OnGetFunction);
                }
            }
        }

        #region PRIVATE .NET BRIDGE MEMBERS
        /// <summary>
        /// A string naming an existing file is loaded from its full path; any other string is
        /// treated as an assembly name. The result is the new handle, e.g. 0 when the table was
        /// empty.
        /// </summary>
        private Decimal _net_load_assembly(String fileorfullname)
        {
            Assembly assembly = null;
            if (File.Exists(fileorfullname))
            {
                assembly = Assembly.LoadFile(Path.GetFullPath(fileorfullname));
            }
            else
            {
                assembly= Assembly.Load(fileorfullname);
            }
            
            // Devolvemos un puntero que nos servirá para aceder al ensamblado cargado
            if (assembly == null) throw new Exception("No se pudo cargar el ensamblado");
            return CreateObject(assembly);
        }

        /// <summary>
        /// Only records how to call the method. The type and method are resolved again by
        /// reflection every time the alias is invoked. A negative assembly handle means the type is
        /// searched in all loaded assemblies. Always returns 0.
        /// </summary>
        private Decimal _net_map_function(Decimal ref_assembly,String typefullname,String methodname,String funcname,String arguments,String returnType)
        {
            // Rejects handles past the end of the table; negative values pass and mean "no
            // assembly".
            if (ref_assembly > ObjectsTable.Count - 1) throw new Exception("Variable de referencia de objeto con indice inválido");

            Assembly asm = null;
            // The cast checks that the slot holds an Assembly and gives a clear error otherwise.
            // The invoker keeps the index, not the object, so the assembly is read from the table
            // again on each call.
            if (Convert.ToInt32(ref_assembly) >= 0)
            {
                try
                {
                    asm = (Assembly)ObjectsTable[Convert.ToInt32(ref_assembly)];
                }
                catch (Exception)
                {
                    throw new Exception("El objeto referenciado no es un ensamblado");
                }
            }

            
            FunctionInvoker proc = new FunctionInvoker();

            proc.AssemblyIndex = Convert.ToInt32(ref_assembly);
            proc.TypeName = typefullname;
            proc.MethodName = methodname;
            proc.FunctionName = funcname;
            proc.Arguments = arguments;
            // A return type whose trimmed text starts with '*' (e.g. "*System.Text.StringBuilder")
            // makes the result a handle. Otherwise "string", in any case, gives text, and anything
            // else, "void" included, gives a number.
            if (returnType.Trim().IndexOf('*') == 0)
            {
                proc.ReturnType = DataTypes.Reference;
            }
            else
            {
                switch (returnType.ToLower())
                {
                    case "string":
                        proc.ReturnType = DataTypes.String;
                        break;
                    default:
                        proc.ReturnType = DataTypes.Number;
                        break;
                }
            }
                        
            // Mapping an alias that already exists replaces the earlier entry.
            FunctionsMap[proc.FunctionName] = proc;

            return 0;
        }

#endregion

        /// <summary>
        /// Names starting with '@' are looked up in the globals and other names in the locals. A
        /// missing name gives null here, whereas Core_OnGetVar throws.
        /// </summary>
        public Variable GetVariable(string name)
        {
            if (name.IndexOf('@') == 0)
            {
                if (GlobalVars.ContainsKey(name)) return GlobalVars[name];
            }
            else
            {
                if (Variables.ContainsKey(name)) return Variables[name];
            }
            return null;
        }
        
        /// <summary>
        /// Used when no argument types were declared, so the method is chosen by the runtime types
        /// of the values. An empty array gives null. A null element throws, because GetType is
        /// called on it.
        /// </summary>
        private Type[] TypesList(object[] parameters)
        {
            List<Type> typesList = new List<Type>();
            foreach (object o in parameters)
            {
                typesList.Add(o.GetType()); 
            }
            if (typesList.Count<1) return null; else return typesList.ToArray();
        }

        /// <summary>
        /// The names are comma-separated type names. '&amp;' and the '*' object-handle marker are
        /// removed before lookup, and the first "void" stops the list. Each name is tried first
        /// with Type.GetType, then in the given assembly, then in every loaded assembly. It returns
        /// null when nothing is listed or the list starts with "void".
        /// </summary>
        private Type[] TypesList(Assembly assembly,String paramTypes)
        {
            if (String.IsNullOrWhiteSpace(paramTypes)) return null;
            List<Type> typesList = new List<Type>();
            // Removing '*' before splitting means "*System.IO.Stream" is looked up as
            // System.IO.Stream. invokeFunction reads the marker again from the unmodified
            // declaration.
            foreach (String type in paramTypes.Replace("*", "").Split(','))
            {
                if (type.ToLower().Trim() == "void")
                {
                    break;
                }

                Type t = Type.GetType(type.Replace("&", "").Trim());
                if (t == null)
                {
                    t = GetType(assembly, type.Replace("&", "").Trim());
                    if (t == null) throw new Exception("Tipo no reconocido:" + type.Replace("&", "").Trim());
                }

                typesList.Add(t);
            }
            if (typesList.Count<1) return null; else return typesList.ToArray();
        }

        /// <summary>
        /// Scans the assemblies loaded in the current AppDomain in the order they are returned. The
        /// first match wins, and the method throws instead of returning null.
        /// </summary>
        private Type GetType(String Name)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = assembly.GetType(Name);
                if (t == null) continue;
                return t;
            }
            throw new Exception("No se pudo encontrar el tipo:" + Name);
        }

        /// <summary>
        /// The given assembly is searched first and the loaded assemblies are the fallback; a null
        /// assembly goes straight to the fallback.
        /// </summary>
        private Type GetType(Assembly currAssembly, String Name)
        {
            if (currAssembly == null) return GetType(Name);
            Type t = currAssembly.GetType(Name);
            if (t != null) return t;
            return GetType(Name);
        }

        /// <summary>
        /// Same as StoreObject, but the index is returned as a decimal, the formula engine's
        /// numeric type.
        /// </summary>
        public Decimal CreateObject(object obj)
        {
            ObjectsTable.Add(obj);
            return ObjectsTable.Count - 1;
        }

        /// <summary>
        /// With one argument, the type name is searched in the loaded assemblies. With two, the
        /// first is an assembly handle (a negative value means none) and the second is the type
        /// name. The instance is made through its parameterless constructor and stored, and its
        /// index is returned. E.g. _new(0,"Ns.Foo") with an assembly at index 0 of a one-item table
        /// returns 1.
        /// </summary>
        private object _new(List<Object> parametros)
        {           
            if (parametros.Count<1) throw new Exception("Faltan parámetros de la función _new");
            if (parametros.Count>2) throw new Exception("Demasiados parámetros para la función _new");
            Type objType=null;

            switch(parametros.Count)
            {
                case 1:
                    objType = GetType(parametros[0].ToString());
                    break;
                case 2:
                    try
                    {
                        // Lookup and cast failures in the two-argument form are wrapped with the
                        // original as inner exception; in the one-argument form they propagate
                        // unwrapped.
                        if (Convert.ToInt32(parametros[0]) < 0) objType = GetType(parametros[1].ToString());
                        else
                            objType = GetType((Assembly)getObjectByIndex(Convert.ToInt32(parametros[0])), parametros[1].ToString());
                    }
                    catch(Exception err)
                    {
                        throw new Exception("No se pudo crear una instancia del tipo indicado", err);
                    }
                    break;
            }

            if (objType != null) 
                return StoreObject(Activator.CreateInstance(objType));
            else
                return -1;
        }

        public int StoreObject(object obj)
        {
            ObjectsTable.Add(obj); return ObjectsTable.Count - 1;
        }

        /// <summary>
        /// Both a negative index and one past the end fail with the same message.
        /// </summary>
        internal object getObjectByIndex(int idx)
        {
            if ((idx < 0) || (idx > ObjectsTable.Count - 1)) throw new Exception("El índice de objeto no es válido");
            return ObjectsTable[idx];
        }

        /// <summary>
        /// A leading marker chooses the conversion of the property value: '$' gives text, '#' gives
        /// a number, and '&amp;' stores the value as a new object and returns its index. With no
        /// marker, CreateBestTypeOfDataItem decides. E.g. "&amp;Parent" returns a new handle for
        /// the parent object.
        /// </summary>
        private induxsoft.Formulas.DataItem invokeGetter(Object obj, String propertyName)
        {
            if (obj == null) throw new Exception("El objeto referenciado es nulo");
            if (String.IsNullOrWhiteSpace(propertyName)) throw new Exception("Debe indicar el nombre de la propiedad");

            char prefix = propertyName[0];
            switch (prefix)
            {
                case '#':
                case '$':
                case '&':
                    propertyName = propertyName.Substring(1);
                    break;
            }
            
            PropertyInfo propertyInfo = obj.GetType().GetProperty(propertyName);
            if (propertyInfo == null) throw new Exception("No existe la propiedad '" + propertyName + "'");
            MethodInfo getter = propertyInfo.GetGetMethod();
            if (getter == null) throw new Exception("No se puede obtener el getter de la propiedad '" + propertyName + "'");
            object val = getter.Invoke(obj, null);

            // prefix was captured before the marker was stripped, so the marker still selects the
            // conversion. A name without a marker has a letter here and falls through.
            switch (prefix)
            {
                case '$':
                    return CreateStringDataItem(val);
                case '#':
                    return CreateNumericDataItem(val);
                case '&':
                    return CreateNumericDataItem(StoreObject(val));
            }

            return CreateBestTypeOfDataItem(val);
        }

        /// <summary>
        /// A trailing '*' in the name means the value is a handle: the object in that slot is
        /// assigned, e.g. "Owner*" with value 2 assigns the object at index 2. Without the marker
        /// the value is converted as described in the comment below.
        /// </summary>
        private void invokeSetter(Object obj, String propertyName, Object value)
        {
            if (obj == null) throw new Exception("El objeto referenciado es nulo");
            if (String.IsNullOrWhiteSpace(propertyName)) throw new Exception("Debe indicar el nombre de la propiedad");

            char postfix = propertyName[propertyName.Length - 1];
            Object val = value;
            if (postfix == '*')
            {
                propertyName = propertyName.Substring(0, propertyName.Length - 1);
                try
                {
                    // Convert.ToInt32 rounds a decimal handle to the nearest integer, so 1.6
                    // refers to index 2.
                    val = getObjectByIndex(Convert.ToInt32(value));
                }
                catch (Exception)
                {
                    throw new Exception("La referencia al objeto no es válida");
                }
            }

            PropertyInfo propertyInfo = obj.GetType().GetProperty(propertyName);
            if (propertyInfo == null) throw new Exception("No existe la propiedad '" + propertyName + "'");
            // Expression values are decimal or text; they take the property's type, as declared
            // arguments do in invokeFunction.
            if (postfix != '*' && val != null)
                val = propertyInfo.PropertyType.IsEnum ? Enum.Parse(propertyInfo.PropertyType, val.ToString()) : Convert.ChangeType(val, propertyInfo.PropertyType);
            // A property with a non-public or missing setter fails here, after the value has
            // already been converted.
            MethodInfo setter = propertyInfo.GetSetMethod();
            if (setter == null) throw new Exception("No se puede obtener el setter de la propiedad '" + propertyName + "'");
            setter.Invoke(obj, new object[] { val });
        }

        /// <summary>
        /// A negative index gives null, meaning "search loaded assemblies". An index out of range
        /// or a slot that holds something other than an Assembly is reported with one message.
        /// </summary>
        private Assembly AssemblyLoaded(int idx)
        {
            if (idx < 0) return null;

            try
            {
                return (Assembly)ObjectsTable[idx];
            }
            catch (Exception)
            {
                throw new Exception("El objeto referenciado no es un ensamblado o la referencia no es válida.");
            }
        }

        /// <summary>
        /// Declared argument types win; only when none were declared are the runtime types of the
        /// values used.
        /// </summary>
        private Type[] ArgumentsTypes(Assembly assembly,String argsDefinition,Object[] objectvalues)
        {
            if (String.IsNullOrWhiteSpace(argsDefinition)) return TypesList(objectvalues);
            else return TypesList(assembly, argsDefinition);
        }

        /// <summary>
        /// On every call the type is resolved, then the overload by exact parameter types, then the
        /// arguments are converted and the method is invoked on obj (null for static methods). E.g.
        /// declaration "System.String,System.Int32" and values ["ab", 3m] select M(string,int) and
        /// pass "ab" and 3.
        /// </summary>
        private induxsoft.Formulas.DataItem invokeFunction(FunctionInvoker fnc, object obj, object[] parameters)
        {
            Assembly asm = AssemblyLoaded(fnc.AssemblyIndex);
            Type objType = GetType(asm, fnc.TypeName);
            Type[] typesList = ArgumentsTypes(asm, fnc.Arguments, parameters);
                        
            // An empty type array selects the parameterless overload; GetMethod does not accept a
            // null array.
            if (typesList == null) typesList = new Type[] { };

            MethodInfo methodBase = objType.GetMethod(fnc.MethodName, typesList);
            
            
            if (methodBase == null) throw new Exception("Método '" + fnc.MethodName + "' no encontrado con la firma indicada.");
            object retVal = null;
            if (parameters == null)
                retVal = methodBase.Invoke(null, null);
            else
            {
                // Values are converted only when types were declared. Otherwise they are passed as
                // they are, which works because the overload was chosen from their own runtime
                // types.
                if (!String.IsNullOrWhiteSpace(fnc.Arguments))
                {
                    List<object> convertedParms = new List<object>();
                    String[] definitionTypes = fnc.Arguments.Split(',');
                    int idx = 0;
                    foreach (object parm in parameters)
                    {
                        // Values beyond the number of declared types are dropped. Fewer values
                        // than types makes the invocation fail on argument count.
                        if (idx > typesList.Length - 1)
                        {
                            break;
                        }

                        if (idx <= definitionTypes.Length - 1)
                        {
                            // For a '*' parameter, a value that converts to an integer inside the
                            // table is replaced by the stored object, e.g. 4 becomes
                            // ObjectsTable[4]. Any other value falls through to normal conversion.
                            if (definitionTypes[idx].Trim().IndexOf('*') == 0)
                            {
                                int obix = -1;
                                try
                                {
                                    obix = Convert.ToInt32(parm);
                                }
                                catch
                                { }

                                if ((obix >= 0) && (obix < ObjectsTable.Count))
                                {
                                    convertedParms.Add(ObjectsTable[obix]);
                                    idx++;
                                    continue;
                                }
                            }
                        }

                        // Enum arguments are parsed from their text; a null value is parsed as
                        // "0", the enum's zero value.
                        if (typesList[idx].IsEnum)
                            convertedParms.Add(Enum.Parse(typesList[idx],(parm ?? "0").ToString()));
                        else
                            convertedParms.Add(Convert.ChangeType(parm, typesList[idx]));

                        idx++;
                    }
                    retVal = methodBase.Invoke(obj, convertedParms.ToArray());
                }
                else
                    retVal = methodBase.Invoke(obj, parameters);
            }

            return ReturnValue(fnc.ReturnType,retVal);
            

        }

        /// <summary>
        /// A null result gives a null item whatever the declared type. Reference stores the value
        /// and returns its index, and String uses ToString. Number goes through Convert.ToDecimal,
        /// which throws for values that cannot be converted.
        /// </summary>
        private induxsoft.Formulas.DataItem ReturnValue(DataTypes ReturnType, object value)
        {
            if (value == null)
            {
                return CreateNullDataItem();
            }

            switch (ReturnType)
            {
                case DataTypes.Reference:
                    return CreateNumericDataItem(StoreObject(value));
                case DataTypes.String:
                    return CreateStringDataItem(value);
                default:
                    break;
            }

            return CreateNumericDataItem(value);
        }



        /// <summary>
        /// The cast truncates, so 2.9 frees slot 2. The slot is set to null and its index is not
        /// reused. A negative pointer passes the check, and the list indexer then throws.
        /// </summary>
        private decimal _free(decimal pointer)
        {
            int P = (int)pointer;
            if (P> ObjectsTable.Count-1)
            {
                throw new Exception("Referencia a objeto fuera del intervalo de la tabla");
            }
            ObjectsTable[P] = null;
            return 0;
        }

        /// <summary>
        /// Takes exactly a handle and a property name. A null or negative handle leaves the source
        /// null, so invokeGetter reports a null object. An index past the table is reported as an
        /// invalid first argument.
        /// </summary>
        private void _Getter(EventGetFunction e)
        {
            if (e.Parameters.Count != 2) throw new Exception("Parámetros incorrectos en _get");
            
            int obix= -1;
            object source=null;
            try
            {
                obix = Convert.ToInt32(e.Parameters[0] ?? -1);
                if (obix>=0)
                    source = ObjectsTable[obix];
            }
            catch(Exception)
            {
                throw new Exception("El primer argumento de _get no es válido");
            }

            e.ReturnValue = invokeGetter(source, (e.Parameters[1] ?? "").ToString());
            e.Done = true;
        }

        /// <summary>
        /// Same handle rules as _Getter, with the value as third argument; the call itself yields a
        /// null item.
        /// </summary>
        private void _Setter(EventGetFunction e)
        {
            if (e.Parameters.Count != 3) throw new Exception("Parámetros incorrectos en _set");

            int obix = -1;
            object source = null;
            try
            {
                obix = Convert.ToInt32(e.Parameters[0] ?? -1);
                if (obix>=0)
                    source = ObjectsTable[obix];
            }
            catch (Exception)
            {
                throw new Exception("El primer argumento de _set no es válido");
            }
            invokeSetter(source, (e.Parameters[1] ?? "").ToString(), e.Parameters[2]);

            e.ReturnValue = CreateNullDataItem();
            e.Done = true;
        }

        /// <summary>
        /// The alias must have been registered by _map_function before the call. A negative handle
        /// gives a null target for static methods. E.g. _invoke(3,"len") calls the method mapped as
        /// "len" on ObjectsTable[3] with no arguments.
        /// </summary>
        private void _Invoke(EventGetFunction e)
        {
            if (e.Parameters.Count<2) throw new Exception("Parámetros incorrectos en la función implícita _invoke");
            String fncAlias = (e.Parameters[1] ?? "").ToString();
            int obix = -1;
            object source = null;
            
            if (!FunctionsMap.ContainsKey(fncAlias)) 
                throw new Exception("El método que está intentando invocar con el alias '"+fncAlias+"' no está en el mapa de funciones, use _map_function");

            try
            {
                obix = Convert.ToInt32(e.Parameters[0] ?? -1);
                if (obix>=0)
                    source = ObjectsTable[obix];
            }
            catch (Exception)
            {
                throw new Exception("El primer argumento de _invoke '"+fncAlias+"' no es válido");
            }

            // The handle and the alias in positions 0 and 1 are not the method's; its arguments are
            // those after them.
            e.ReturnValue = invokeFunction(FunctionsMap[fncAlias], source, e.Parameters.Skip(2).ToArray());
            e.Done = true;
        }

        /// <summary>
        /// Built-in names are matched case-insensitively; mapped aliases and script function names
        /// are matched exactly. Names not found anywhere leave Done false, so the engine goes on
        /// with its own resolution.
        /// </summary>
        private void Core_OnGetFunction(object sender, EventGetFunction e)
        {
            switch (e.FuncName.ToLower())
            {
                case "_import_library":
                    // The argument counts of _import_library, _map_function and _free are not
                    // checked; too few arguments fail when the list is indexed.
                    e.ReturnValue = CreateNumericDataItem(_net_load_assembly(e.Parameters[0].ToString()));
                    e.Done = true; return;
                case "_map_function":
                    e.ReturnValue = CreateNumericDataItem(_net_map_function(Convert.ToDecimal(e.Parameters[0]), e.Parameters[1].ToString(), e.Parameters[2].ToString(), e.Parameters[3].ToString(), e.Parameters[4].ToString(),e.Parameters[5].ToString()));
                    e.Done = true; return;
                case "_free":
                    e.ReturnValue = CreateNumericDataItem(_free(Convert.ToDecimal(e.Parameters[0])));
                    e.Done = true; return;
                case "_new":
                    e.ReturnValue = CreateNumericDataItem(_new(e.Parameters));
                    e.Done = true; return;
                case "_set":
                    _Setter(e);
                    return;
                case "_get":
                    _Getter(e);
                    return;
                case "_invoke":
                    _Invoke(e);
                    return;
                default:
                    // A mapped function called directly gets no target instance, so only static
                    // methods can be called this way; instance methods go through _invoke.
                    if (FunctionsMap.ContainsKey(e.FuncName))
                    {
                        e.ReturnValue = invokeFunction(FunctionsMap[e.FuncName], null, e.Parameters.ToArray());
                        e.Done = true;
                        return;
                    }
                    
                    // Not a script function either: returns without setting Done.
                    if (!Functions.ContainsKey(e.FuncName)) return;
                    Element func= Functions[e.FuncName];

                    // The body runs in a sub-context with empty locals; values are bound to the
                    // declared parameter names by position, and the counts must match exactly.
                    ContextBlock subContext = CreateSubContext();
                    Interpreter interpreter = new Interpreter();
                    List<String> funcArgs =new List<string>();
                    funcArgs.AddRange(interpreter.FunctionArgs(func).ToArray());

                    if (funcArgs.Count!=e.Parameters.Count) throw new Exception("Número de parámetros incorrectos en la llamada");

                    for(int idx=0;idx<funcArgs.Count;idx++)
                        interpreter.CreateVar(subContext,funcArgs[idx], e.Parameters[idx]);

                    IList<IChild> funcRet = interpreter.Perform(func.Childs, subContext);
                    e.Done = true;

                    // A body that set no return value yields 0.
                    if (subContext.LastReturn != null)
                        e.ReturnValue = subContext.LastReturn;
                    else
                        e.ReturnValue.NumericValue = 0;

                    // Output produced by the body is added to the element being printed, so a
                    // function call inside printed content contributes its children there.
                    if (CurrentPrintableElement != null)
                    {
                        if(funcRet!=null)
                            if (funcRet.Count>0)
                                CurrentPrintableElement.Childs.AddRange(funcRet);
                    }
                    return;
            }
        }

        /// <summary>
        /// Unlike GetVariable, a missing name is an error here, for globals and locals alike.
        /// </summary>
        private void Core_OnGetVar(object sender, EventGetVar e)
        {
            if (e.VarName.IndexOf('@') == 0)
            {
                if (GlobalVars.ContainsKey(e.VarName)) e.VarValue = GlobalVars[e.VarName];
                else throw new Exception("Variable global '" + e.VarName + "' no definida.");
            }
            else
            {
                if (Variables.ContainsKey(e.VarName)) e.VarValue = Variables[e.VarName];
                else
                    throw new Exception("Variable '" + e.VarName + "' no definida en el contexto actual.");
            }
        }

        /// <summary>
        /// The variable must exist, be neither null nor in error, and be marked as a reference; its
        /// numeric value is the index. E.g. NumericValue 2 in a three-item table gives 2, while 3
        /// is out of range. A slot already freed with _free still passes.
        /// </summary>
        public int ObjectIndex(String varName)
        {
            if (String.IsNullOrWhiteSpace(varName)) throw new Exception("Nombre de variable requerido");
            int returnValue = -1;
            if (varName.IndexOf('@') == 0)
            {
                if (!GlobalVars.ContainsKey(varName)) throw new Exception("Variable no existe o está inicializada");
                if (GlobalVars[varName].IsNull || GlobalVars[varName].IsError) throw new Exception("Variable de referencia nula o en estado de error");
                if (!GlobalVars[varName].IsReference) throw new Exception("Variable de tipo por valor no se puede usar como referencia");
                returnValue = Convert.ToInt32(GlobalVars[varName].NumericValue);
            }
            else
            {
                if (!Variables.ContainsKey(varName)) throw new Exception("Variable no existe o está inicializada");
                if (Variables[varName].IsNull || Variables[varName].IsError) throw new Exception("Variable de referencia nula o en estado de error");
                if (!Variables[varName].IsReference) throw new Exception("Variable de tipo por valor no se puede usar como referencia");
                returnValue = Convert.ToInt32(Variables[varName].NumericValue);
            }
            if (returnValue >(ObjectsTable.Count - 1) || returnValue<0) throw new Exception("Variable de referencia contiene un valor fuera de rango");
            return returnValue;
        }

        /// <summary>
        /// Can return null when the slot was freed.
        /// </summary>
        public object GetObject(String varName)
        {            
            return ObjectsTable[ObjectIndex(varName)];
        }

        /// <summary>
        /// Replaces the object in the slot, so every variable that holds the same handle sees the
        /// new object.
        /// </summary>
        public void SetObject(String varName, Object obj)
        {            
            ObjectsTable[ObjectIndex(varName)]=obj;
        }

        /// <summary>
        /// Constructor para un bloque de contexto
        /// </summary>
        public ContextBlock()
        {            
            // Creates its own engine and new shared tables, and marks the block as main context.
            InterpreterEngine = new induxsoft.Formulas.Engine();
            init();
        }

        public ContextBlock(bool noinit)
        {
            InterpreterEngine = new induxsoft.Formulas.Engine();
            // With noinit true, only the per-block stacks and an empty alias map are made. The
            // shared tables stay null until the caller assigns them, as CreateSubContext does.
            if (!noinit) init(); else initBlock();
        }
        /// <summary>
        /// Constructor para un bloque de contexto
        /// </summary>
        /// <param name="engine">Motor en el que se creó el bloque</param>
        public ContextBlock(induxsoft.Formulas.Engine engine)
        {
            // The given engine gets this block's handlers attached.
            InterpreterEngine = engine;
            init();            
        }

        public ContextBlock CreateSubContext()
        {
            // The sub-context has its own engine, whose handlers resolve names against the
            // sub-context, and its own empty locals and stacks.
            ContextBlock SUBContext = new ContextBlock(true);
          
            SUBContext.ObjectsTable=ObjectsTable;
            SUBContext.GlobalVars=GlobalVars;
            SUBContext.Functions=Functions;
            SUBContext.RecordDefinitions=RecordDefinitions;
            // This replaces the empty map that initBlock created, so functions mapped inside a
            // sub-context are visible to the parent.
            SUBContext.FunctionsMap = FunctionsMap;
            SUBContext.Exceptions = Exceptions;
            // Copied once by value; see the property's comment.
            SUBContext.ExceptionState = ExceptionState;
            return SUBContext;
        }

        private void initBlock()
        {
           
            // Each stack starts with one base layer.
            ConditionalStack = new Stack<ConditionalLayer>();
            ConditionalStack.Push(new ConditionalLayer());

            CicleStack = new Stack<CicleLayer>();
            CicleStack.Push(new CicleLayer());
            FunctionsMap = new Dictionary<string, FunctionInvoker>();
        }

        private void init()
        {
            // Every shared table is created here; sub-contexts later receive these same instances
            // by reference.
            Exceptions = new Stack<BELTEVIKException>();
            Functions = new Dictionary<string, Element>();
            
            GlobalVars = new Dictionary<string, Variable>();
            RecordDefinitions = new Stack<IDictionary<string, object>>();

            ObjectsTable = new List<object>();
            MainContext = true;
            initBlock();            
        }

        /// <summary>
        /// Evalúa una expresión usando el objeto motor del contexto
        /// </summary>
        public induxsoft.Formulas.DataItem Eval(String expression)
        {
            // Assigning the expression replaces the engine's previous one; variable and function
            // lookups during EVal come back through this block's handlers.
            InterpreterEngine.Expression = expression;
            return InterpreterEngine.EVal();
        }

        DataItem CreateNumericDataItem(Object value)
        {
            induxsoft.Formulas.DataItem retVal = new induxsoft.Formulas.DataItem();
            // Convert.ToDecimal throws for values that are not numeric-convertible;
            // CreateBestTypeOfDataItem relies on that exception.
            retVal.NumericValue = Convert.ToDecimal(value);
            return retVal;
        }

        DataItem CreateStringDataItem(Object value)
        {
            induxsoft.Formulas.DataItem retVal = new induxsoft.Formulas.DataItem();
            // A null value throws here; ReturnValue and CreateBestTypeOfDataItem handle null
            // before calling this.
            retVal.StringValue = value.ToString();
            return retVal;
        }

        DataItem CreateNullDataItem()
        {
            induxsoft.Formulas.DataItem retVal = new induxsoft.Formulas.DataItem();
            retVal.Null();
            return retVal;
        }

        /// <summary>
        /// Null gives a null item and a string gives text. Any value Convert.ToDecimal accepts
        /// becomes a number, e.g. true becomes 1 and an int 5 becomes 5. Anything else, such as a
        /// list, is stored and its index returned.
        /// </summary>
        DataItem CreateBestTypeOfDataItem(Object value)
        {
            if (value == null)
            {
                return CreateNullDataItem();
            }

            if(value is string)
                return CreateStringDataItem(value);

            try
            {
                return CreateNumericDataItem(value);
            }
            catch (Exception)
            {
                return CreateNumericDataItem(StoreObject(value));
            }
        }
    }
}
