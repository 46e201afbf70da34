/*
 * Wraps a subassembly class that lives in a separate proxy DLL. The static constructor builds that
 * DLL next to this assembly from a template file when needed, loads it, creates one shared
 * instance and caches four of its methods by name. It compiles when the DLL is missing, recompiles
 * when the template is newer, and loads the existing DLL as it is when there is no template. The
 * instance methods only forward to the cached methods through reflection, so every wrapper shares
 * the same proxy object.
 */
using System;
using System.Reflection;
using System.IO;
using System.Windows.Forms;
using System.Linq;

namespace Subassembly
{
    internal class BasicBenchTargetElevations
    {
        /// <summary>
        /// Set once by InitializeMethods and shared by all instances; every forwarding method
        /// invokes on this one object.
        /// </summary>
        static object _subassemblyProxy = null;
        static MethodInfo _DrawMethod = null;
        static MethodInfo _GetLogicalNamesMethod = null;
        static MethodInfo _GetInputParametersMethod = null;
        static MethodInfo _GetOutputParametersMethod = null;

        static BasicBenchTargetElevations()
        {
            // Get full path name for proxy DLL.
            string dllDirectory = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The proxy DLL sits in the directory of this assembly, while the template is looked
            // up beside the running executable, and the two folders can differ.
            string dllFile = System.IO.Path.Combine(dllDirectory, "4921013931484f019b783cb3309f98f2" + "_Proxy.dll");

            // Get full path name of template file.
            string thisExeDir = System.IO.Path.GetDirectoryName(Application.ExecutablePath);
            string templateFile = System.IO.Path.Combine(thisExeDir, "ProxyDllTemplate.tpl");

            // Determine whether the proxy dll needs to be created.
            // The conditions are: 
            bool needToCreateProxyDLL = false;
            // 1. If proxy dll doesn't exist.
            if (!System.IO.File.Exists(dllFile)) needToCreateProxyDLL = true;
            else
            {
                // 2. If proxy dll's timestamp is earlier than template file's.
                if (System.IO.File.Exists(templateFile))
                {
                    DateTime dllWriteTime = System.IO.File.GetLastWriteTime(dllFile);
                    DateTime templateFileWriteTime = System.IO.File.GetLastWriteTime(templateFile);
                    // A template written after the DLL means the DLL was built from older source,
                    // so it is rebuilt.
                    if (dllWriteTime < templateFileWriteTime) needToCreateProxyDLL = true;
                }
                else
                {
                    // With no template there is nothing to rebuild from, so the existing DLL is
                    // loaded as it stands.
                    InitializeMethods(dllFile);
                    return;
                }
            }

            if (needToCreateProxyDLL)
            {
                string sourceCodes = System.IO.File.ReadAllText(templateFile);
                // The placeholders are filled by plain text replacement, and a template that lacks
                // one of them simply keeps its text.
                sourceCodes = sourceCodes.Replace("%SubassemblyClassName_Proxy%", "BasicBenchTargetElevations");
                sourceCodes = sourceCodes.Replace("%XamlFileName_Proxy%", "4921013931484f019b783cb3309f98f2");
                sourceCodes = sourceCodes.Replace("%Version_Proxy%", "17.2.0.0");

                const string System_Windows_Forms_Dll = "System.Windows.Forms.dll";
                const string Microsoft_CSharp_Dll = "Microsoft.CSharp.dll";
                const string System_Dll = "System.dll";
                // Referenced assemblies are given by file name only and are left to the compiler
                // to resolve.
                string[] assembliesReferenced = new string[] { System_Windows_Forms_Dll, Microsoft_CSharp_Dll, System_Dll };

                // Removing the old DLL first means that if compilation fails, no stale DLL remains
                // and the next run tries to build again.
                if (System.IO.File.Exists(dllFile)) System.IO.File.Delete(dllFile);
                CompileCodes(sourceCodes, assembliesReferenced, dllFile);
            }

            InitializeMethods(dllFile);
        }
        private static void InitializeMethods(string dllFile)
        {
            // Any load, lookup or construction failure is thrown again with the DLL's path, out of
            // the static constructor.
            try
            {
                Assembly proxyAssembly = System.Reflection.Assembly.LoadFrom(dllFile);

                // Passing true makes GetType throw when the class is missing, and the catch below
                // wraps that failure.
                Type subassemblyClass = proxyAssembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.BasicBenchTargetElevations", true);
                _DrawMethod = subassemblyClass.GetMethod("Draw");
                _GetLogicalNamesMethod = subassemblyClass.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = subassemblyClass.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = subassemblyClass.GetMethod("GetOutputParameters");


                // Needs a public parameterless constructor on the proxy class.
                _subassemblyProxy = Activator.CreateInstance(subassemblyClass);
            }
            catch (Exception e)
            {
                throw new ApplicationException("Failed to load proxy DLL " + dllFile, e);
            }
        }
        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // The third argument asks for debug information, and the output is written straight to
            // outputDLLPath.
            System.CodeDom.Compiler.CompilerParameters parameters = new System.CodeDom.Compiler.CompilerParameters(assembliesReferenced, outputDLLPath, true);
            parameters.GenerateExecutable = false;

            using (Microsoft.CSharp.CSharpCodeProvider provider = new Microsoft.CSharp.CSharpCodeProvider())
            {
                System.CodeDom.Compiler.CompilerResults results = provider.CompileAssemblyFromSource(parameters, sourceCodes);
                // Warnings alone don't stop the build; only errors raise, with every compiler
                // message joined line by line.
                if (results.Errors.HasErrors)
                {
                    throw new ApplicationException("Failed to compile assembly from source!" + Environment.NewLine + string.Join(Environment.NewLine, results.Errors.Cast<System.CodeDom.Compiler.CompilerError>()));
                }
            }
        }
        public void Draw()
        {
            // Called with no arguments, so the proxy method must take none, and its return value
            // is dropped.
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
