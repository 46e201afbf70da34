/*
 * Loads a proxy assembly by reflection and forwards four parameterless calls to one instance of a
 * type inside it, recompiling that assembly from a source template when needed. The static
 * constructor picks the proxy DLL path, rebuilds it from the template if it is missing or older
 * than the template, then calls InitializeMethods. InitializeMethods caches the method handles and
 * the proxy instance in static fields. The public wrappers invoke those handles, so they rely on
 * that setup having succeeded.
 */
using System;
using System.Windows.Forms;
using System.Reflection;
using System.IO;
using System.Linq;

// Warning: DO NOT manually modify this file!

namespace Subassembly
{
    class RailDoubleTrack_wextras
    {
        /// <summary>
        /// Static state filled once by InitializeMethods and shared by every instance of this
        /// class; the wrappers use it without null checks.
        /// </summary>
        private static object _subassemblyProxy = null;
        private static MethodInfo _DrawMethod = null;
        private static MethodInfo _GetLogicalNamesMethod = null;
        private static MethodInfo _GetInputParametersMethod = null;
        private static MethodInfo _GetOutputParametersMethod = null;

        static RailDoubleTrack_wextras()
        {
           // Compile subassembly proxy DLL from Source codes if necessary
            string currentFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The proxy DLL lives beside this executing assembly, while the template is read from
            // the host executable's folder, so the two paths can differ.
            string subassemblyProxyDLL = Path.Combine(currentFolder, "01fe93bff7094a5e8884f25ec2720a15_Proxy.dll");

            string exeFolder = Path.GetDirectoryName(Application.ExecutablePath);
            string templateFilePath = Path.Combine(exeFolder, "ProxyDllTemplate.tpl");

            //  Compile source code if DLL proxy is out of date or not existing
            bool bCompileProxyDLL = false;
            if (!File.Exists(subassemblyProxyDLL))
                bCompileProxyDLL = true;
            else if (File.Exists(templateFilePath))
            {
                var dtDLLFile = File.GetLastWriteTime(subassemblyProxyDLL);
                var dtTemplateFile = File.GetLastWriteTime(templateFilePath);
                // Write times are compared, so a DLL written before the template was last changed
                // gets rebuilt.
                if (dtDLLFile < dtTemplateFile)
                    bCompileProxyDLL = true;
            }
            else
            {
                // With a proxy DLL present but no template to compare against, the existing DLL
                // is loaded as it is.
                InitializeMethods(subassemblyProxyDLL);
                return;
            }

            if (bCompileProxyDLL)
            {
                var sourceCodes = File.ReadAllText(templateFilePath);
                // Fills the template's placeholders with this class name, the fixed file stem and
                // a version string; the compiled source must define the exact type name that
                // InitializeMethods asks for.
                sourceCodes = sourceCodes.Replace("%SubassemblyClassName_Proxy%", "RailDoubleTrack_wextras");
                sourceCodes = sourceCodes.Replace("%XamlFileName_Proxy%", "01fe93bff7094a5e8884f25ec2720a15");
                sourceCodes = sourceCodes.Replace("%Version_Proxy%", "17.2.0.0");


                var assembliesReferenced = new string[] { "System.Windows.Forms.dll", "Microsoft.CSharp.dll", "System.dll" };

                // The stale DLL is removed before compiling so the new output takes its place at
                // the same path.
                if (File.Exists(subassemblyProxyDLL))
                    File.Delete(subassemblyProxyDLL);

                CompileCodes(sourceCodes, assembliesReferenced, subassemblyProxyDLL);
            }

            InitializeMethods(subassemblyProxyDLL);
        }

        private static void InitializeMethods(String dllFile)
        {
           // Any load, lookup or construction failure is thrown again with the DLL's path;
           // GetType with true throws if the type name is absent.
           try
            {
                Assembly asmLib = Assembly.LoadFrom(dllFile);
                System.Type type = asmLib.GetType("Autodesk.SubassemblyComposer.CivilRuntime.RailDoubleTrack_wextras", true);
                _DrawMethod = type.GetMethod("Draw");
                _GetLogicalNamesMethod = type.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = type.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = type.GetMethod("GetOutputParameters");

                // The instance is created only after all four lookups; GetMethod returns null for
                // a name the type lacks, and that handle is stored as null.
                _subassemblyProxy = Activator.CreateInstance(type);
           }
           catch (Exception e)
           {
                throw new System.ApplicationException("Failed to load proxy DLL " + dllFile, e);
           }
        }

        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // Arguments are the referenced assemblies, the output file path, and true to include
            // debug information; GenerateExecutable false makes a library.
            var options = new System.CodeDom.Compiler.CompilerParameters(assembliesReferenced, outputDLLPath, true);
            options.GenerateExecutable = false;

            using (Microsoft.CSharp.CSharpCodeProvider csProvider = new Microsoft.CSharp.CSharpCodeProvider())
            {
                var results = csProvider.CompileAssemblyFromSource(options, sourceCodes);
                if (results.Errors.HasErrors)
                {
                    // Joins the text of each compiler error, one per line, after the fixed
                    // message.
                    throw new System.ApplicationException("Failed to compile assembly from source!" + Environment.NewLine + string.Join(Environment.NewLine, results.Errors.Cast<System.CodeDom.Compiler.CompilerError>()));
                }
            }
        }

        /// <summary>
        /// Each wrapper invokes its cached method on the one shared proxy instance with no
        /// arguments; any return value is dropped, and exceptions from the proxy arrive wrapped in
        /// TargetInvocationException.
        /// </summary>
        public void Draw()
        {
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
