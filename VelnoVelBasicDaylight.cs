using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Linq;


namespace Subassembly
{
    /// <summary>
    /// Keeps a generated proxy DLL up to date beside this assembly, compiling it from a template
    /// when needed, then loads it once and holds one shared proxy instance and its reflected
    /// methods, which the four instance methods call.
    /// </summary>
    class VelnoVelBasicDaylight
    {
        /// <summary>
        /// These are static, so every instance of this class shares one proxy object and one set of
        /// methods. InitializeMethods sets them, and each public method uses them as its call
        /// target.
        /// </summary>
        private static object _subassemblyProxy = null;
        private static MethodInfo _DrawMethod = null, _GetLogicalNamesMethod = null, _GetInputParametersMethod = null, _GetOutputParametersMethod = null;

        /// <summary>
        /// Runs once before the class is first used. A rebuild is chosen when the DLL is missing,
        /// or when the template exists and was written after the DLL; for example, a DLL written at
        /// 10:00 and a template at 10:05 cause a rebuild. If the DLL exists but the template does
        /// not, the existing DLL is loaded unchanged.
        /// </summary>
        static VelnoVelBasicDaylight()
        {
            string assemblyLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string proxyDLLPathName = Path.Combine(assemblyLocation, "bcbbb793dd644dd7b118614f2d89ad92_Proxy.dll");
            // The template is looked for beside the host application's executable, not beside this
            // assembly.
            string applicationProgramLocation = Path.GetDirectoryName(Application.ExecutablePath);
            string templateCSharpCodesFileLocation = Path.Combine(applicationProgramLocation, "ProxyDllTemplate.tpl");
            bool proxyDLLshouldBeRebuilt = false;
            if (!File.Exists(proxyDLLPathName)) { proxyDLLshouldBeRebuilt = true; }
            else
            {
                if (File.Exists(templateCSharpCodesFileLocation))
                {
                    DateTime dateTimeOfProxyDLL = File.GetLastWriteTime(proxyDLLPathName);
                    DateTime dateTimeOfTemplateCSharpCodesFile = File.GetLastWriteTime(templateCSharpCodesFileLocation);
                    if (dateTimeOfProxyDLL < dateTimeOfTemplateCSharpCodesFile) { proxyDLLshouldBeRebuilt = true; }
                }
                else { InitializeMethods(proxyDLLPathName); return; }
            }
            if (proxyDLLshouldBeRebuilt)
            {
                string templateContent = File.ReadAllText(templateCSharpCodesFileLocation);
                // The class name put into the template here must match the type name that
                // InitializeMethods looks up.
                string cSharpCodes = templateContent.Replace("%SubassemblyClassName_Proxy%", "VelnoVelBasicDaylight");
                cSharpCodes = cSharpCodes.Replace("%XamlFileName_Proxy%", "bcbbb793dd644dd7b118614f2d89ad92");
                cSharpCodes = cSharpCodes.Replace("%Version_Proxy%", "12.0.1055.0");
                string systemWindowsForms = @"System.Windows.Forms.dll";
                string microsoftCSharp = @"Microsoft.CSharp.dll";
                string systemDLL = @"System.dll";
                string[] referencedAssemblies = new string[] { systemWindowsForms, microsoftCSharp, systemDLL };

                // The old DLL is deleted first, so the compiler writes a new file at the same path
                // that InitializeMethods then loads.
                if (File.Exists(proxyDLLPathName)) { File.Delete(proxyDLLPathName); }

                CompileCodes(cSharpCodes, referencedAssemblies, proxyDLLPathName);
            }

            InitializeMethods(proxyDLLPathName);
        }

        /// <summary>
        /// Any failure in loading the DLL, finding the type or creating the instance is rethrown as
        /// an ApplicationException. It names the DLL path and keeps the original exception as its
        /// inner exception.
        /// </summary>
        static void InitializeMethods(string dllFile)
        {
            try
            {
                System.Reflection.Assembly assembly = System.Reflection.Assembly.LoadFrom(dllFile);
                // The type name must match the class name substituted into the template above.
                // Passing true makes a missing type throw into the catch below.
                Type proxyType = assembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.VelnoVelBasicDaylight", true);
                _DrawMethod = proxyType.GetMethod("Draw");
                _GetLogicalNamesMethod = proxyType.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = proxyType.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = proxyType.GetMethod("GetOutputParameters");
                // Activator.CreateInstance needs the proxy type to have a public parameterless
                // constructor.
                _subassemblyProxy = Activator.CreateInstance(proxyType);
            }
            catch (Exception e) { throw new ApplicationException("Failed to load proxy DLL " + dllFile, e); }
        }

        /// <summary>
        /// The true argument to CompilerParameters turns on debug information. When compiling
        /// fails, all compiler errors are joined one per line into the thrown message.
        /// </summary>
        static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            System.CodeDom.Compiler.CompilerParameters cplrParams = new System.CodeDom.Compiler.CompilerParameters(assembliesReferenced, outputDLLPath, true);
            cplrParams.GenerateExecutable = false;

            using (Microsoft.CSharp.CSharpCodeProvider cp = new Microsoft.CSharp.CSharpCodeProvider())
            {
                System.CodeDom.Compiler.CompilerResults cr = cp.CompileAssemblyFromSource(cplrParams, new string[] { sourceCodes });
                if (cr.Errors.HasErrors) { throw new ApplicationException("Failed to compile assembly from source!" + Environment.NewLine + string.Join(Environment.NewLine, cr.Errors.Cast<System.CodeDom.Compiler.CompilerError>())); }
            }
        }

        /// <summary>
        /// Each call passes no arguments to the proxy and discards any return value. An exception
        /// thrown inside the proxy arrives wrapped in a TargetInvocationException.
        /// </summary>
        public void Draw() { _DrawMethod.Invoke(_subassemblyProxy, null); }
        public void GetLogicalNames() { _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null); }
        public void GetOutputParameters() { _GetOutputParametersMethod.Invoke(_subassemblyProxy, null); }
        public void GetInputParameters() { _GetInputParametersMethod.Invoke(_subassemblyProxy, null); }
    }
}
