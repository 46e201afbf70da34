/*
 * Builds a proxy library from a text template beside the host executable when needed, loads it
 * from this assembly's folder, and forwards four parameterless calls to one instance of a type
 * inside it. The static constructor compiles when the library is absent or was last written before
 * the template. It then fills the template's placeholders, compiles with CodeDOM and binds the
 * method handles and the instance through reflection. All state is static, so every object of this
 * class shares one loaded proxy, and if the static constructor throws, the type cannot be used at
 * all.
 */
using System;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Resources;
using System.Windows.Forms;
using System.CodeDom.Compiler;
using Microsoft.CSharp;

namespace Subassembly
{
    internal class VelnoVelRainGardenV
    {
        /// <summary>
        /// Created once in InitializeMethods; the public methods all invoke against this one
        /// object.
        /// </summary>
        private static object _subassemblyProxy;
        /// <summary>
        /// Looked up by name, and GetMethod yields null when the proxy type has no public method of
        /// that name.
        /// </summary>
        private static MethodInfo _DrawMethod;
        private static MethodInfo _GetLogicalNamesMethod;
        private static MethodInfo _GetInputParametersMethod;
        private static MethodInfo _GetOutputParametersMethod;

        static VelnoVelRainGardenV()
        {
            _subassemblyProxy = null;
            _DrawMethod = null;
            _GetLogicalNamesMethod = null;
            _GetInputParametersMethod = null;
            _GetOutputParametersMethod = null;

            // The library sits beside this assembly while the template sits beside the host
            // executable, and these folders can differ.
            string currentDirPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string dllPath = Path.Combine(currentDirPath, "e9da9dacb3fa4f63a2258f9db9a1feb3_Proxy.dll");

            string exeDirPath = Path.GetDirectoryName(Application.ExecutablePath);
            string templatePath = Path.Combine(exeDirPath, "ProxyDllTemplate.tpl");

            bool toCompile = false;

            // For example, a missing library compiles, a library written before the template
            // recompiles, and one written at the same time or later is loaded unchanged.
            if (!File.Exists(dllPath))
                toCompile = true;
            else
            {
                if (File.Exists(templatePath))
                {
                    DateTime dllTime = File.GetLastWriteTime(dllPath);
                    DateTime templateTime = File.GetLastWriteTime(templatePath);
                    if (dllTime < templateTime)
                        toCompile = true;
                }
                else
                {
                    // With a built library present but no template to compare against, the
                    // existing library is loaded as it is.
                    InitializeMethods(dllPath);
                    return;
                }
            }

            if (toCompile)
            {
                // If the library is missing and the template is missing too, this read throws out
                // of the static constructor.
                string sourceCodes = File.ReadAllText(templatePath);
                // Replace swaps every literal occurrence of each placeholder.
                sourceCodes = sourceCodes.Replace("%SubassemblyClassName_Proxy%", "VelnoVelRainGardenV");
                sourceCodes = sourceCodes.Replace("%XamlFileName_Proxy%", "e9da9dacb3fa4f63a2258f9db9a1feb3");
                sourceCodes = sourceCodes.Replace("%Version_Proxy%", "12.0.1055.0");

                string[] assemblyReferenced = { "System.Windows.Forms.dll", "Microsoft.CSharp.dll", "System.dll" };

                // The stale library is removed before the compiler writes a new one at the same
                // path, and a locked file makes this throw.
                if (File.Exists(dllPath))
                    File.Delete(dllPath);

                CompileCodes(sourceCodes, assemblyReferenced, dllPath);
            }

            InitializeMethods(dllPath);
        }

        private static void InitializeMethods(string dllFile)
        {
           // Any load, lookup or construction failure is thrown again with the DLL's path, out
           // of the static constructor.
           try
           {
                Assembly assembly = Assembly.LoadFrom(dllFile);
                Type subassemblyProxyType = assembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.VelnoVelRainGardenV", throwOnError:true);
                _DrawMethod = subassemblyProxyType.GetMethod("Draw");
                 _GetLogicalNamesMethod = subassemblyProxyType.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = subassemblyProxyType.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = subassemblyProxyType.GetMethod("GetOutputParameters");
                _subassemblyProxy = Activator.CreateInstance(subassemblyProxyType);
           }
            catch (Exception e)
           {
                throw new ApplicationException("Failed to load proxy DLL " + dllFile, e);
           }
        }

        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // The third argument asks for debug information in the output.
            CompilerParameters compilerParameters = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
            compilerParameters.GenerateExecutable = false;

            using (CSharpCodeProvider provider = new CSharpCodeProvider())
            {
                CompilerResults results = provider.CompileAssemblyFromSource(compilerParameters, sourceCodes);

                // Only errors stop the build, and warnings alone let the library load.
                if (results.Errors.HasErrors)
                {
                    throw new ApplicationException("Failed to compile assembly from source!" + Environment.NewLine + string.Join(Environment.NewLine, results.Errors.Cast<CompilerError>()));
                }
            }
        }

        public void Draw()
        {
            // Returned values are discarded, and an exception inside the proxy surfaces wrapped in
            // TargetInvocationException.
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
