/*
 * Builds a helper assembly from a text template at run time, loads it, and forwards four
 * parameterless calls to an object created from it. The static constructor runs once, before the
 * class is first used. It compiles the helper next to this assembly when the output is absent or
 * older than the template, which sits beside the host executable. It then caches one proxy
 * instance and four method handles in static fields. Every GabionWall instance shares that proxy,
 * and each public method invokes its handle with no arguments and discards any result.
 */
namespace Subassembly
{
    using System;
    using System.Reflection;
    using System.Linq;

    class GabionWall
    {
        /// <summary>
        /// Shared by all instances, set once in InitializeMethods and used as the target of every
        /// reflected call.
        /// </summary>
        private static object _subassemblyProxy = null;
        private static MethodInfo _DrawMethod = null;
        private static MethodInfo _GetLogicalNamesMethod = null;
        private static MethodInfo _GetInputParametersMethod = null;
        private static MethodInfo _GetOutputParametersMethod = null;
        #region Constructor
        static GabionWall()
        {
            string thisAssemblyPath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string proxyDllName = "6f0e3168a6fd426dbe34ef7bab1ba6d7_Proxy.dll";
            string proxyDllFile = System.IO.Path.Combine(thisAssemblyPath, proxyDllName);

            string appPath = System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
            string templateFileFullPath = System.IO.Path.Combine(appPath, "ProxyDllTemplate.tpl");

            bool checkRecompile = false;
            //If proxy DLL does not exist, compile it.
            if (!System.IO.File.Exists(proxyDllFile))
                checkRecompile = true;
            else
            {
                //If template file exists, proxy dll was created before and the template file might get updated, then check timestamp to see if we need to recompile proxy dll.
                //If the proxy dll exists but the template file doesn't we are likely missing the installed file so just use the existing dll.
                if (System.IO.File.Exists(templateFileFullPath))
                {
                    var dllTimestamp = System.IO.File.GetLastWriteTime(proxyDllFile);
                    var templateTimestamp = System.IO.File.GetLastWriteTime(templateFileFullPath);
                    // For example, a proxy last written at 09:00 with a template written at 09:30
                    // gives 09:00 < 09:30, so it is recompiled, while equal timestamps keep the
                    // existing file.
                    if (dllTimestamp < templateTimestamp)
                        checkRecompile = true;
                }
            }

            if (checkRecompile)
            {
                string proxyCode = System.IO.File.ReadAllText(templateFileFullPath);
                // Placeholders are filled by plain text replacement, so any placeholder spelled
                // differently in the template stays in the generated source unchanged.
                proxyCode = proxyCode.Replace("%SubassemblyClassName_Proxy%", "GabionWall");
                proxyCode = proxyCode.Replace("%XamlFileName_Proxy%", "6f0e3168a6fd426dbe34ef7bab1ba6d7");
                proxyCode = proxyCode.Replace("%Version_Proxy%", "12.0.1055.0");

                // These three references are the only assemblies the generated source can compile
                // against.
                string[] referencedAssemblies = new string[3];
                string WindowsFormDllRef = "System.Windows.Forms.dll";
                string CSharpRef = "Microsoft.CSharp.dll";
                string SystemRef = "System.dll";

                referencedAssemblies[0] = WindowsFormDllRef;
                referencedAssemblies[1] = CSharpRef;
                referencedAssemblies[2] = SystemRef;

                //delete old dll file
                if (System.IO.File.Exists(proxyDllFile))
                    System.IO.File.Delete(proxyDllFile);

                //compile the code into assembly
                CompileCodes(proxyCode, referencedAssemblies, proxyDllFile);
            }

            InitializeMethods(proxyDllFile);
        }

        static void InitializeMethods(string dllFile)
        {
            try
            {
                // GetType with true throws when the type is absent instead of returning null. Any
                // failure here is wrapped with the file path, and because this runs inside the
                // static constructor it reaches callers as a TypeInitializationException.
                Assembly dllAssembly = Assembly.LoadFrom(dllFile);
                Type dllType = dllAssembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.GabionWall", true);
                // GetMethod returns null when no public method of that name exists, so a missing
                // member only shows up when its wrapper is called.
                _DrawMethod = dllType.GetMethod("Draw");
                _GetLogicalNamesMethod = dllType.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = dllType.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = dllType.GetMethod("GetOutputParameters");
                _subassemblyProxy = Activator.CreateInstance(dllType);
            }
            catch (System.Exception e) { throw new ApplicationException("Failed to load proxy DLL " + dllFile, e); }
        }

        static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // The third argument asks for debug information, and GenerateExecutable false makes
            // the output a library written to outputDLLPath.
            System.CodeDom.Compiler.CompilerParameters parms = new System.CodeDom.Compiler.CompilerParameters(assembliesReferenced, outputDLLPath, true);
            parms.GenerateExecutable = false;
            using (Microsoft.CSharp.CSharpCodeProvider provider = new Microsoft.CSharp.CSharpCodeProvider())
            {
                System.CodeDom.Compiler.CompilerResults result = provider.CompileAssemblyFromSource(parms, sourceCodes);
                // Only errors stop the load, and all of them are joined one per line into the
                // message; warnings are ignored.
                if (result.Errors.HasErrors)
                    throw new ApplicationException("Failed to compile assembly from source!" + Environment.NewLine + string.Join(Environment.NewLine, result.Errors.Cast<System.CodeDom.Compiler.CompilerError>()));
            }
        }
        #endregion

        public void Draw()
        {
            // Passing null as the argument list requires the proxy's Draw to take no parameters.
            // Any value it returns is dropped.
            _DrawMethod.Invoke(_subassemblyProxy, null);
        }
    
        public void GetLogicalNames()
        {
            _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetOutputParameters()
        {
            _GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetInputParameters()
        {
            _GetInputParametersMethod.Invoke(_subassemblyProxy, null);
        }
    }
}
