/*
 * Wraps one IronPython runtime, engine and variable scope in a process-wide singleton, so every
 * caller runs code against the same Python globals. Initialize must run first, since the other
 * members dereference the engine, scope or runtime it creates. Two reflection passes feed the
 * scope: ImportScriptMethods generates Python glue functions that call marked methods through
 * their declaring type, and CreateScriptProxyTypes emits forwarding classes that SetVariable
 * substitutes for objects of marked types. Output from scripts goes wherever SetOutput last
 * pointed it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.Remoting;
using System.Text;
using Microsoft.Scripting;
using Microsoft.Scripting.Hosting;

namespace Sollano.Framework.Scripting
{
    public class ScriptEngine
    {
        #region Fields

        private Microsoft.Scripting.Hosting.ScriptEngine _engine;
        private ScriptScope _scope;
        private ScriptRuntime _runtime;
        private static ScriptEngine _instance;

        #endregion

        #region Properties

        public static ScriptEngine Instance
        {
            get { return _instance; }
        }

        #endregion

        /// <summary>
        /// Creates the instance on first use of the type; the engine stays unset until Initialize.
        /// </summary>
        static ScriptEngine()
        {
            _instance = new ScriptEngine();
        }

        /// <summary>
        /// Maps each marked type to its emitted proxy; lookups in SetVariable use the exact runtime
        /// type, so a subclass of a marked type gets no proxy.
        /// </summary>
        Dictionary<Type, Type> _proxyTypes = new Dictionary<Type, Type>();

        private ScriptEngine() { }

        #region Properties

        public string LanguageDisplayName
        {
            get { return _engine.Setup.DisplayName; }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// The null guard makes later calls no-ops, including any different debug flag.
        /// </summary>
        public void Initialize(bool debug)
        {
            if (_engine == null)
            {
                ScriptRuntimeSetup runtimeSetup = new ScriptRuntimeSetup();
                // Registers the language by assembly-qualified type name; GetEngine below must use
                // one of the names in the third argument.
                runtimeSetup.LanguageSetups.Add(new LanguageSetup(
                    "IronPython.Runtime.PythonContext, IronPython, Version=3.4.2.0, Culture=neutral, PublicKeyToken=7f709c5b713576e1",
                    "IronPython 3.4.2",
                    "IronPython;Python;py".Split(';'),
                    ".py".Split(';')
                ));
                runtimeSetup.DebugMode = debug;

                _runtime = new ScriptRuntime(runtimeSetup);

                _engine = _runtime.GetEngine("IronPython");
                _scope = _engine.CreateScope();

                // Loading an assembly into the runtime makes its namespaces importable from
                // scripts.
                _runtime.LoadAssembly(Assembly.Load("mscorlib, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"));
                _runtime.LoadAssembly(Assembly.Load("System, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"));
            }
        }

        public void ImportScriptMethods()
        {
            ImportScriptMethods(AppDomain.CurrentDomain.GetAssemblies());
        }

        /// <summary>
        /// Builds one Python source: import clr, one clr.AddReference per assembly holding marked
        /// methods, then a def per attribute without a Module; running it in the shared scope
        /// leaves the functions as globals.
        /// </summary>
        public void ImportScriptMethods(IEnumerable<Assembly> assemblies)
        {
            StringBuilder code = new StringBuilder();
            code.AppendLine("import clr");

            foreach (Assembly assembly in assemblies)
            {
                // Reset per assembly so its AddReference line is written once, just before its
                // first glue function.
                bool containsScriptMethods = false;
                foreach (Type type in assembly.GetTypes())
                {
                    if (type.GetCustomAttributes(typeof(ContainsScriptMethodsAttribute), false).Length > 0)
                    {
                        // GetMethods without flags returns public instance and static methods,
                        // including inherited ones.
                        foreach (MethodInfo info in type.GetMethods())
                        {
                            ScriptMethodAttribute[] attributes = (ScriptMethodAttribute[])info.GetCustomAttributes(typeof(ScriptMethodAttribute), false);
                  
                            if (attributes.Length > 0)
                            {
                                if (!containsScriptMethods)
                                {
                                    code.AppendFormat("clr.AddReference(\"{0}\"){1}", assembly.GetName().Name, Environment.NewLine);
                                    containsScriptMethods = true;
                                }

                                foreach (ScriptMethodAttribute attribute in attributes)
                                {
                                    // Attributes with a Module get no glue function in this pass.
                                    if (String.IsNullOrEmpty(attribute.Module))
                                    {
                                        AppendGlueMethod(code, info, attribute);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // The whole text compiles as one unit, so a syntax error in any generated line stops
            // all glue from loading.
            ScriptSource source = _engine.CreateScriptSourceFromString(code.ToString(), SourceCodeKind.Statements);
            CompiledCode compiled = source.Compile();
            compiled.Execute(_scope);
        }

        /// <summary>
        /// For void Spawn(string kind, int count) on Game.World with default attribute values this
        /// writes def Spawn(kind, count):, then a tab-indented from Game import World, then a
        /// tab-indented World.Spawn(kind, count); a non-void method gets return before the call.
        /// </summary>
        private void AppendGlueMethod(StringBuilder builder, MethodInfo method, ScriptMethodAttribute attribute)
        {
            Type declaringType = method.DeclaringType;
            builder.Append("def ");
            // A Name on the attribute renames only the Python function; the call still uses
            // method.Name.
            builder.Append(attribute != null && !String.IsNullOrEmpty(attribute.Name) ? attribute.Name : method.Name);
            ParameterInfo[] parameters = method.GetParameters();
            GenerateParameterString(builder, parameters, attribute);
            builder.AppendLine(":");
            builder.Append("\t");
            builder.AppendFormat("from {0} import {1}{2}", declaringType.Namespace, declaringType.Name, Environment.NewLine);
            builder.Append("\t");

            if (method.ReturnType != typeof(void))
            {
                builder.Append("return ");
            }

            builder.Append(declaringType.Name);
            builder.Append('.');
            builder.Append(method.Name);
            GenerateParameterString(builder, parameters, attribute);
            builder.AppendLine("");
        }

        /// <summary>
        /// The same string serves as both the def parameter list and the call arguments, so the
        /// names must match.
        /// </summary>
        private void GenerateParameterString(StringBuilder builder, ParameterInfo[] parameters, ScriptMethodAttribute attribute)
        {
            builder.Append('(');

            // -1, the parameterless attribute default, means use the method's own parameter names.
            if (attribute != null && attribute.Parameters != -1)
            {
                // For Parameters = 3 the loop writes p0, p1, and the append below writes p3,
                // giving (p0, p1, p3, ); Parameters = 0 gives ().
                for (int i = 0; i < attribute.Parameters - 1; i++)
                {
                    builder.AppendFormat("p{0}, ", i);
                }

                if (attribute.Parameters > 0)
                {
                    builder.AppendFormat("p{0}, ", attribute.Parameters);
                }
            }
            else
            {
                CreateParameterStringFromMethodInfo(builder, parameters);
            }

            builder.Append(')');
        }

        /// <summary>
        /// Joins names with comma and space and no trailing separator; (kind, count) becomes kind,
        /// count, and no parameters writes nothing.
        /// </summary>
        private static void CreateParameterStringFromMethodInfo(StringBuilder builder, ParameterInfo[] parameters)
        {
            for (int i = 0; i < parameters.Length - 1; i++)
            {
                builder.AppendFormat("{0}, ", parameters[i].Name);
            }

            if (parameters.Length > 0)
            {
                builder.Append(parameters[parameters.Length - 1].Name);
            }
        }

        public void CreateScriptProxyTypes()
        {
            CreateScriptProxyTypes(AppDomain.CurrentDomain.GetAssemblies());
        }

        /// <summary>
        /// Emits one proxy class per marked type into a single dynamic assembly, then saves it as
        /// ScriptProxies.dll; a second call throws from _proxyTypes.Add for types already mapped.
        /// </summary>
        public void CreateScriptProxyTypes(IEnumerable<Assembly> assemblies)
        {
            AssemblyName assemblyName = new AssemblyName();
            assemblyName.Name = "ScriptProxies";
            AssemblyBuilder assemblyBuilder = AppDomain.CurrentDomain.DefineDynamicAssembly(assemblyName, AssemblyBuilderAccess.RunAndSave);
            ModuleBuilder moduleBuilder = assemblyBuilder.DefineDynamicModule(assemblyBuilder.GetName().Name, "ScriptProxies.dll", false);

            foreach (Assembly assembly in assemblies)
            {
                foreach (Type type in assembly.GetTypes())
                {
                    if (type.GetCustomAttributes(typeof(ContainsScriptMethodsAttribute), false).Length > 0)
                    {
                        _proxyTypes.Add(type, CreateProxyType(type, moduleBuilder));
                    }
                }
            }

            assemblyBuilder.Save("ScriptProxies.dll");
        }

        private Type CreateProxyType(Type instanceType, ModuleBuilder moduleBuilder)
        {
            // Named from the short type name, so two marked types with the same Name in different
            // namespaces ask DefineType for the same name, which throws.
            TypeBuilder proxyTypeBuilder = moduleBuilder.DefineType(instanceType.Name + "_ScriptProxy", TypeAttributes.Public | TypeAttributes.Sealed);
            ConstructorInfo constructorInfo = typeof(ProxyTypeAttribute).GetConstructor(new Type[] { typeof(Type) });
            CustomAttributeBuilder attributeBuilder = new CustomAttributeBuilder(constructorInfo, new object[] { instanceType });
            proxyTypeBuilder.SetCustomAttribute(attributeBuilder);
            FieldBuilder instanceFieldBuilder = proxyTypeBuilder.DefineField("_instance", instanceType, FieldAttributes.Private);
            ConstructorInfo objectConstructorInfo = typeof(object).GetConstructor(new Type[0]);
            ConstructorBuilder constructorBuilder = proxyTypeBuilder.DefineConstructor(MethodAttributes.Public | MethodAttributes.HideBySig, CallingConventions.Standard, new Type[] { instanceType });
            ILGenerator constructorIL = constructorBuilder.GetILGenerator();
            // The constructor IL is equivalent to calling object's constructor on this and then
            // storing the argument in _instance.
            constructorIL.Emit(OpCodes.Ldarg_0);
            constructorIL.Emit(OpCodes.Call, objectConstructorInfo);
            constructorIL.Emit(OpCodes.Ldarg_0);
            constructorIL.Emit(OpCodes.Ldarg_1);
            constructorIL.Emit(OpCodes.Stfld, instanceFieldBuilder);
            constructorIL.Emit(OpCodes.Ret);

            foreach (MethodInfo info in instanceType.GetMethods())
            {
                ScriptMethodAttribute[] attributes = (ScriptMethodAttribute[])info.GetCustomAttributes(typeof(ScriptMethodAttribute), false);

                if (attributes.Length > 0)
                {
                    CreateProxyTypeMethod(proxyTypeBuilder, info, instanceFieldBuilder);
                }
            }

            return proxyTypeBuilder.CreateType();
        }

        /// <summary>
        /// Emits a public method with the same name, return type and parameter types whose body is
        /// return _instance.M(args...).
        /// </summary>
        private void CreateProxyTypeMethod(TypeBuilder typeBuilder, MethodInfo methodInfo, FieldBuilder fieldBuilder)
        {
            List<Type> parameterTypes = new List<Type>();

            foreach (ParameterInfo p in methodInfo.GetParameters())
            {
                parameterTypes.Add(p.ParameterType);
            }

            MethodBuilder methodBuilder = typeBuilder.DefineMethod(methodInfo.Name, MethodAttributes.Public, methodInfo.ReturnType, parameterTypes.ToArray());
            ILGenerator methodIL = methodBuilder.GetILGenerator();
            methodIL.Emit(OpCodes.Ldarg_0);
            methodIL.Emit(OpCodes.Ldfld, fieldBuilder);

            // Argument 0 is the proxy itself, so the original arguments start at 1; i is a short
            // so Emit picks the overload whose operand matches Ldarg's 16-bit index.
            for (short i = 1; i <= parameterTypes.Count; i++)
            {
                methodIL.Emit(OpCodes.Ldarg, i);
            }

            methodIL.Emit(OpCodes.Callvirt, methodInfo);
            methodIL.Emit(OpCodes.Ret);
        }

        public void SetSearchPaths(ICollection<string> paths)
        {
            _engine.SetSearchPaths(paths);
        }

        /// <summary>
        /// ConsoleInterpreter passes its MemoryStream here and reads what scripts print from it.
        /// </summary>
        public void SetOutput(Stream stream, Encoding encoding)
        {
            _engine.Runtime.IO.SetOutput(stream, encoding);
        }

        /// <summary>
        /// Runs the text as statements in the shared scope, so names it defines persist for later
        /// calls.
        /// </summary>
        public object Execute(string code)
        {
            ScriptSource source = _engine.CreateScriptSourceFromString(code, SourceCodeKind.Statements);
            return source.Execute(_scope);
        }

        public void ExecuteFile(string path)
        {
            _engine.ExecuteFile(path, _scope);
        }

        /// <summary>
        /// Both lookups throw when the name is not defined in the scope.
        /// </summary>
        public T GetVariable<T>(string name)
        {
            return _scope.GetVariable<T>(name);
        }

        public object GetVariable(string name)
        {
            return _scope.GetVariable(name);
        }

        /// <summary>
        /// A null value throws at GetType; otherwise an object of a mapped type is replaced by a
        /// new proxy wrapping it.
        /// </summary>
        public void SetVariable(string name, object value)
        {
            Type proxyType = null;

            if (_proxyTypes.TryGetValue(value.GetType(), out proxyType))
            {
                // Passes the value as the single constructor argument, matching the emitted proxy
                // constructor.
                value = Activator.CreateInstance(proxyType, value);
            }

            _scope.SetVariable(name, value);
        }

        public object Create(string name)
        {
            return Create(name, new object[0]);
        }

        public object Create(string name, params object[] parameters)
        {
            // Looks up the named scope variable, such as a Python class, and instantiates it with
            // the given arguments.
            return Create(_scope.GetVariable(name), parameters);
        }

        public object Create(object obj, params object[] parameters)
        {
            return _runtime.Operations.CreateInstance(new ObjectHandle(obj), parameters);
        }

        public object OpCall(object obj, params object[] parameters)
        {
            // Calls obj as a callable with the given arguments through the runtime's operations.
            return _runtime.Operations.Invoke(obj, parameters);
        }

        #endregion
    }
}
