namespace Subassembly
{
    using System;
    using System.Linq;

    /// <summary>
    /// Class CurbWallRadius
    /// </summary>
    internal class CurbWallRadius
    {
        #region Fields

        /// <summary>
        /// The subassembly proxy
        /// </summary>
        private static Object _subassemblyProxy = null;

        /// <summary>
        /// The _ draw method
        /// </summary>
        private static System.Reflection.MethodInfo _DrawMethod = null;

        /// <summary>
        /// The _ get logical names method
        /// </summary>
        private static System.Reflection.MethodInfo _GetLogicalNamesMethod = null;

        /// <summary>
        /// The _ get input parameters method
        /// </summary>
        private static System.Reflection.MethodInfo _GetInputParametersMethod = null;

        /// <summary>
        /// The _ get output parameters method
        /// </summary>
        private static System.Reflection.MethodInfo _GetOutputParametersMethod = null;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes static members of the <see cref="CurbWallRadius" /> class.
        /// </summary>
        static CurbWallRadius()
        {
            string subassemblyFolder = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            string dllFile = System.IO.Path.Combine(subassemblyFolder, "6f39431b5b694bae8deb7e88e33a1432_Proxy.dll");

            string subassemblyComposerFolder = System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
            string proxyTemplateFile = System.IO.Path.Combine(subassemblyComposerFolder, "ProxyDllTemplate.tpl");

            bool needToRebuild = false;

            // The template existence check only runs when the DLL exists, so a missing DLL with a
            // missing template reaches ReadAllText below and throws from the static constructor.
            if (!System.IO.File.Exists(dllFile))
            {
                needToRebuild = true;
            }
            else if (System.IO.File.Exists(proxyTemplateFile))
            {
                System.DateTime dllFileLastModifiedDateTime = System.IO.File.GetLastWriteTime(dllFile);
                System.DateTime proxyTemplateFileLastModifiedDateTime = System.IO.File.GetLastWriteTime(proxyTemplateFile);
                // Rebuild only when the template was written after the DLL, so editing the
                // template forces every subassembly proxy to regenerate on its next load.
                if (dllFileLastModifiedDateTime < proxyTemplateFileLastModifiedDateTime)
                {
                    needToRebuild = true;
                }
            }
            else
            {
                // With no template present there is nothing to rebuild from, so the existing
                // proxy DLL is loaded as it is.
                InitializeMethods(dllFile);
                return;
            }

            if (needToRebuild)
            {
                string templateCodes = System.IO.File.ReadAllText(proxyTemplateFile);
                // The placeholders must match the template text exactly; an unmatched placeholder
                // is left as-is and usually makes compilation fail.
                string codes = templateCodes.Replace("%SubassemblyClassName_Proxy%", "CurbWallRadius");
                codes = codes.Replace("%XamlFileName_Proxy%", "6f39431b5b694bae8deb7e88e33a1432");
                codes = codes.Replace("%Version_Proxy%", "17.2.0.0");

                string[] assemblyReferenced = new string[] { "System.Windows.Forms.dll", "Microsoft.CSharp.dll", "System.dll" };

                // The old DLL is removed before compiling; if compilation then throws, no proxy is
                // left on disk and the next load retries the build.
                if (System.IO.File.Exists(dllFile))
                    System.IO.File.Delete(dllFile);

                CompileCodes(codes, assemblyReferenced, dllFile);
            }

            InitializeMethods(dllFile);
        }

        /// <summary>
        /// Initializes the methods.
        /// </summary>
        /// <param name="dllFile">The DLL file.</param>
        private static void InitializeMethods(string dllFile)
        {
            try
            {
                // Any failure in loading, type lookup or construction is thrown again with the
                // DLL's path, out of the static constructor.
                System.Reflection.Assembly linkedAssembly = System.Reflection.Assembly.LoadFrom(dllFile);
                // Passing true makes GetType throw when the type is absent.
                Type CurbWallRadiusType = linkedAssembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.CurbWallRadius", true);

                _DrawMethod = CurbWallRadiusType.GetMethod("Draw");
                _GetLogicalNamesMethod = CurbWallRadiusType.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = CurbWallRadiusType.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = CurbWallRadiusType.GetMethod("GetOutputParameters");
                // The instance is created last, so a thrown error leaves _subassemblyProxy null
                // even when the method fields were already set.
                _subassemblyProxy = System.Activator.CreateInstance(CurbWallRadiusType);
            }
            catch (System.Exception e)
            {
                throw new System.ApplicationException("Failed to load proxy DLL " + dllFile, e);
            }
        }

        /// <summary>
        /// Compiles the codes.
        /// </summary>
        /// <param name="sourceCodes">The source codes.</param>
        /// <param name="assembliesReferenced">The assemblies referenced.</param>
        /// <param name="outputDLLPath">The output DLL path.</param>
        /// <exception cref="System.ApplicationException">Failed to compile assembly from source!</exception>
        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // The third argument asks the compiler to include debug information in the assembly
            // written to outputDLLPath.
            System.CodeDom.Compiler.CompilerParameters parameters = new System.CodeDom.Compiler.CompilerParameters(assembliesReferenced, outputDLLPath, true);
            parameters.GenerateExecutable = false;

            using (Microsoft.CSharp.CSharpCodeProvider provider = new Microsoft.CSharp.CSharpCodeProvider())
            {
                System.CodeDom.Compiler.CompilerResults results = provider.CompileAssemblyFromSource(parameters, new string[] { sourceCodes });
                if (results.Errors.HasErrors)
                {
                    // Compile errors are joined into the message so they surface from the static
                    // constructor as a TypeInitializationException.
                    throw new System.ApplicationException("Failed to compile assembly from source!" + Environment.NewLine + string.Join(Environment.NewLine, results.Errors.Cast<System.CodeDom.Compiler.CompilerError>()));
                }
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Draws this instance.
        /// </summary>
        public  void Draw()
        {
            // All instances share one static proxy object, so state kept inside the proxy is
            // shared too.
            _DrawMethod.Invoke(_subassemblyProxy, null);
        }

        /// <summary>
        /// Gets the logical names.
        /// </summary>
        public  void GetLogicalNames()
        {
            _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
        }

        /// <summary>
        /// Gets the output parameters.
        /// </summary>
        public  void GetOutputParameters()
        {
            _GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
        }

        /// <summary>
        /// Gets the input parameters.
        /// </summary>
        public  void GetInputParameters()
        {
            _GetInputParametersMethod.Invoke(_subassemblyProxy, null);
        }
        #endregion
    }
}
