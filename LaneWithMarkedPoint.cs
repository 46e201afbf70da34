/*
 * Forwards four parameterless calls to one object of a type that is compiled at run time into a
 * proxy DLL placed beside the executing assembly. The static constructor decides whether to
 * rebuild that DLL from a text template found next to the host executable. To rebuild, it fills
 * three placeholders in the template and compiles the result with the C# CodeDOM provider. It then
 * loads the DLL and caches four methods and one instance in static fields, so every instance of
 * this class shares that single proxy object.
 */
using System;
using System.Linq;

namespace Subassembly
{
    internal class LaneWithMarkedPoint
    {
        #region Autodesk Generated Code

        /// <summary>
        /// The single shared target of every Invoke below, set only in InitializeMethods.
        /// </summary>
        private static object _subassemblyProxy;
        private static System.Reflection.MethodInfo _DrawMethod = null;
        private static System.Reflection.MethodInfo _GetLogicalNamesMethod = null;
        private static System.Reflection.MethodInfo _GetInputParametersMethod = null;
        private static System.Reflection.MethodInfo _GetOutputParametersMethod = null;

        /// <summary>
        /// Runs once, before the class is first used; an exception thrown here is wrapped in
        /// TypeInitializationException and leaves the type unusable for the rest of the process.
        /// </summary>
        static LaneWithMarkedPoint()
        {
             _subassemblyProxy = null;
            _DrawMethod = null;
            _GetLogicalNamesMethod = null;
            _GetInputParametersMethod = null;
            _GetOutputParametersMethod = null;

            string assemblyLocation = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            string outputDllFileName =
                System.IO.Path.Combine(assemblyLocation, "b99c3e781bf841fe9eabb5f476bae9fa" + "_Proxy.dll");

            string templateFileDir =
                System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);

            string sourceCodeTemplatePath = System.IO.Path.Combine(templateFileDir, "ProxyDllTemplate.tpl");

            bool ToGenerate = false;
            // Regenerate when the proxy DLL is missing, or when the template was written after the
            // DLL. If the DLL exists but the template does not, it is loaded as it is.
            if (!System.IO.File.Exists(outputDllFileName)) ToGenerate = true; 
            else if (System.IO.File.Exists(sourceCodeTemplatePath))
            {
                System.DateTime compiledDateTime = System.IO.File.GetLastWriteTime(outputDllFileName);
                System.DateTime templateLastWriteTime = System.IO.File.GetLastWriteTime(sourceCodeTemplatePath);
                if (compiledDateTime < templateLastWriteTime) ToGenerate = true;
            }
            else
            {
                InitializeMethods(outputDllFileName);
                return;
            }

            if (ToGenerate)
            {
                // When the DLL is missing, this read needs the template to exist; the replacements
                // fill in the class name, the DLL's base name and a version string.
                string sourceCodes = System.IO.File.ReadAllText(sourceCodeTemplatePath)
                     .Replace("%SubassemblyClassName_Proxy%",
                "LaneWithMarkedPoint")
                    .Replace("%XamlFileName_Proxy%",  "b99c3e781bf841fe9eabb5f476bae9fa")
                    .Replace("%Version_Proxy%", "12.0.1055.0");
      string[] assembliesReferenced =
                        new string[] { "System.Windows.Forms.dll", "Microsoft.CSharp.dll", "System.dll" };
                // Deleting the old DLL first means a failed compile leaves no DLL behind, so the
                // next run finds it missing and tries to regenerate it.
                if (System.IO.File.Exists(outputDllFileName)) System.IO.File.Delete(outputDllFileName);
                CompileCodes(sourceCodes, assembliesReferenced, outputDllFileName);
            }

            InitializeMethods(outputDllFileName);
        }

        private static void InitializeMethods(string dllFile)
        {
            try
            {
                // Any load, type lookup or construction failure is thrown again with the DLL's
                // path, out of the static constructor.
                System.Reflection.Assembly assemblyFromDll = System.Reflection.Assembly.LoadFrom(dllFile);
                // The type name is fixed and must match what the template declares; passing true
                // makes a missing type throw rather than return null.
                System.Type subassemblyType = assemblyFromDll.GetType("Autodesk.SubassemblyComposer.CivilRuntime.LaneWithMarkedPoint", true);

                // Each lookup returns null when no public method of that name exists, and the
                // calls below pass no arguments, so the template's methods must take none.
                _DrawMethod  = subassemblyType.GetMethod("Draw");
                _GetLogicalNamesMethod  = subassemblyType.GetMethod("GetLogicalNames");
                _GetInputParametersMethod  = subassemblyType.GetMethod("GetInputParameters");
                _GetOutputParametersMethod  = subassemblyType.GetMethod("GetOutputParameters");

                // Requires a public parameterless constructor on the generated type.
                _subassemblyProxy = System.Activator.CreateInstance(subassemblyType);
            }
            catch (System.Exception e)
            {
                throw new System.ApplicationException("Failed to load proxy DLL " + dllFile, e);
            }
        }

        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // The third argument asks for debug information, and the output path makes the
            // compiler write the assembly to that file.
            System.CodeDom.Compiler.CompilerParameters cmplParams = 
                new System.CodeDom.Compiler.CompilerParameters(assembliesReferenced, outputDLLPath, true);
            { 
                cmplParams.GenerateExecutable = false;
            
                using (Microsoft.CSharp.CSharpCodeProvider provider = new Microsoft.CSharp.CSharpCodeProvider())
                {
                    var compileRes = provider.CompileAssemblyFromSource(cmplParams, new string[] { sourceCodes });
                    // Only errors count as failure; warnings alone let the method return normally.
                    if (!compileRes.Errors.HasErrors) return;

                    // Each compiler error is turned into its own text and placed on a separate
                    // line after the heading.
                    string mesg = "Failed to compile assembly from source!" + Environment.NewLine + string.Join(Environment.NewLine, compileRes.Errors.Cast<System.CodeDom.Compiler.CompilerError>());
                    throw new System.ApplicationException(mesg);
                }
            }
        }

        /// <summary>
        /// Notes: Don't change the implementation code of these functions.
        /// </summary>

        public void Draw() { _DrawMethod.Invoke(_subassemblyProxy, null);}
        /// <summary>
        /// Any return value from the proxy is discarded, and an exception thrown inside the target
        /// method comes back wrapped in TargetInvocationException.
        /// </summary>
        public void GetLogicalNames() { _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);}
        public void GetOutputParameters() { _GetOutputParametersMethod.Invoke(_subassemblyProxy, null); }
        public void GetInputParameters() { _GetInputParametersMethod.Invoke(_subassemblyProxy, null); }

        #endregion

    }
}
