/*
 * Wraps a proxy class that lives in a separately compiled DLL beside the executing assembly and
 * forwards four calls to it by reflection. The static constructor compiles that DLL from a text
 * template beside the application executable when the DLL is missing or older than the template,
 * substituting three placeholders first. It then loads the DLL once, caching method handles and a
 * single proxy instance that every BasicBench object shares. Load or compile errors propagate out
 * of the type initializer.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.CSharp;
using System.CodeDom.Compiler;
using System.Linq;

namespace Subassembly
{
    internal class BasicBench
    {
        /// <summary>
        /// Created once by InitializeMethods; every BasicBench instance forwards its calls to this
        /// same object.
        /// </summary>
        static object _subassemblyProxy = null;
        /// <summary>
        /// These handles are looked up by name once, so each forwarding call skips the reflection
        /// lookup.
        /// </summary>
        static MethodInfo _DrawMethod = null;
        static MethodInfo _GetLogicalNamesMethod = null;
        static MethodInfo _GetInputParametersMethod = null;
        static MethodInfo _GetOutputParametersMethod = null;

        static BasicBench()
        {
            string dllPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), 
                "9b89e9dacdbb4ae2b2f1478f21462c60_Proxy.dll");
            string templateFilePath = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), @"ProxyDllTemplate.tpl");
            
            // For example, a DLL written before the template was last saved is rebuilt, while a
            // DLL with no template beside it is loaded unchanged.
            bool recompile = false;
            if (!File.Exists(dllPath))
            {
                recompile = true;
            }
            else if (File.Exists(templateFilePath))
            {
                DateTime dllWriteTime = File.GetLastWriteTime(dllPath);
                DateTime templateFileWriteTime = File.GetLastWriteTime(templateFilePath);

                // The comparison is strict, so equal timestamps keep the existing DLL.
                if (dllWriteTime < templateFileWriteTime)
                    recompile = true;
            }
            else
            {
                // With a DLL present but no template, the existing DLL is loaded as it is.
                InitializeMethods(dllPath);
                return;
            }

            if (recompile)
            {
                string sourceCodes = File.ReadAllText(templateFilePath);
                // Replace substitutes every occurrence of each placeholder.
                sourceCodes = sourceCodes.Replace("%SubassemblyClassName_Proxy%", @"BasicBench");
                sourceCodes = sourceCodes.Replace("%XamlFileName_Proxy%", @"9b89e9dacdbb4ae2b2f1478f21462c60");
                sourceCodes = sourceCodes.Replace("%Version_Proxy%", @"17.2.0.0");

                string[] assembliesReferenced =
                {
                    @"System.Windows.Forms.dll", 
                    "Microsoft.CSharp.dll",
                    "System.dll"
                };

                // After the old DLL is removed, a compile that throws leaves no DLL, so the next
                // start compiles again instead of loading the outdated one.
                if (File.Exists(dllPath)) File.Delete(dllPath);
                CompileCodes(sourceCodes, assembliesReferenced, dllPath); //(throws Exception)
            }

            InitializeMethods(dllPath);
        }

        private static void InitializeMethods(string dllFile)
        {
            try
            {
                // Any load, lookup or construction error is thrown again with the DLL's path, out
                // of the static constructor.
                Assembly proxyAssembly = Assembly.LoadFrom(dllFile);
                // The type name passed as true makes GetType throw instead of returning null.
                Type clsType = proxyAssembly.GetType(@"Autodesk.SubassemblyComposer.CivilRuntime.BasicBench", true);

                // GetMethod matches public methods by name only; an overloaded name would throw
                // AmbiguousMatchException here and be wrapped below.
                _DrawMethod = clsType.GetMethod(@"Draw");
                _GetLogicalNamesMethod = clsType.GetMethod(@"GetLogicalNames");
                _GetInputParametersMethod = clsType.GetMethod(@"GetInputParameters");
                _GetOutputParametersMethod = clsType.GetMethod(@"GetOutputParameters");

                // The proxy type needs a public parameterless constructor.
                _subassemblyProxy = Activator.CreateInstance(clsType);
            }
            catch (Exception e)
            {
                throw new ApplicationException("Failed to load proxy DLL " + dllFile, e);
            }
        }

        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // The true argument asks for debug information; turning GenerateExecutable off makes
            // the output a library.
            CompilerParameters compilerParam = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
            compilerParam.GenerateExecutable = false;
            using (CSharpCodeProvider csProvider = new CSharpCodeProvider())
            {
                CompilerResults compilerResults = csProvider.CompileAssemblyFromSource(compilerParam, new string[] { sourceCodes });
                if (compilerResults.Errors.HasErrors)
                {
                    // Each CompilerError's text is joined on its own line, so the message lists
                    // every error.
                    throw new ApplicationException("Failed to compile assembly from source!" + Environment.NewLine + string.Join(Environment.NewLine, compilerResults.Errors.Cast<CompilerError>()));
                }
            }  
        }



        public void Draw()
        {
            // The null argument list fits a parameterless method; any return value is discarded,
            // as in the other three forwarders.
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
