using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.CodeDom.Compiler;
using Microsoft.CSharp;
using System.Linq;

namespace Subassembly
{
    internal class ReinforcedConcreteCribWall
    {
        private static Object _subassemblyProxy = null;
        private static MethodInfo _DrawMethod = null;
        private static MethodInfo _GetLogicalNamesMethod = null;
        private static MethodInfo _GetInputParametersMethod = null;
        private static MethodInfo _GetOutputParametersMethod = null;

        static ReinforcedConcreteCribWall()
        {
            // The proxy DLL is expected in the directory of the executing assembly,
            // and the template in the directory of the application executable.
            string currentDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string dllPath = Path.Combine(currentDir, "f038dfe3b6ca4fd2b79d2a9ea409e1f3_Proxy.dll");

            string appDir = Path.GetDirectoryName(Application.ExecutablePath);
            string templatePath = Path.Combine(appDir, "ProxyDllTemplate.tpl");

            bool bNeedBuildDll = false;
            if (!File.Exists(dllPath))
                bNeedBuildDll = true;
            else if (File.Exists(templatePath))
            {
                DateTime dllModified = File.GetLastWriteTime(dllPath);
                DateTime templateModified = File.GetLastWriteTime(templatePath);
                // Rebuild only when the template is strictly newer than the DLL, so equal
                // timestamps keep the existing DLL.
                if (dllModified < templateModified)
                    bNeedBuildDll = true;
            }
            else
            {
                InitializeMethods(dllPath);
                return; // If the template does not exist, we can't do anything on building a newer one.
            }

            // Reaching here with no template means the DLL is missing too: ReadAllText then
            // throws, and that exception escapes the static constructor, so every later use of
            // this class fails with TypeInitializationException.
            if (bNeedBuildDll)
            {
                string codeTemplate = File.ReadAllText(templatePath);
                string codeToBuild = codeTemplate.Replace("%SubassemblyClassName_Proxy%", @"ReinforcedConcreteCribWall");
                codeToBuild = codeToBuild.Replace("%XamlFileName_Proxy%", @"f038dfe3b6ca4fd2b79d2a9ea409e1f3");
                codeToBuild = codeToBuild.Replace("%Version_Proxy%", @"12.0.1055.0");

                string windowsFormsDLLName = @"System.Windows.Forms.dll";
                string cSharpDLLName = @"Microsoft.CSharp.dll";
                string systemDLLName = @"System.dll";

                string[] assemblyList = new string[] { windowsFormsDLLName, cSharpDLLName, systemDLLName };

                // Deleting first means a failed compile leaves no DLL at all, and the next load
                // finds it missing and tries to rebuild again.
                if (File.Exists(dllPath)) // Try to remove the outdated DLL first.
                    File.Delete(dllPath);
                CompileCodes(codeToBuild, assemblyList, dllPath);
            }

            InitializeMethods(dllPath);
        }
        private static void InitializeMethods(string dllFile)
        {
            // Any load, lookup or construction failure is thrown again with the DLL's path, out of
            // the static constructor.
            try
            {
                Assembly dllAssembly = Assembly.LoadFrom(dllFile);
                // Passing true makes a missing type throw rather than return null, so it ends up
                // in the catch.
                Type subassType = dllAssembly.GetType(@"Autodesk.SubassemblyComposer.CivilRuntime.ReinforcedConcreteCribWall", true);

                _DrawMethod = subassType.GetMethod("Draw");
                _GetLogicalNamesMethod = subassType.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = subassType.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = subassType.GetMethod("GetOutputParameters");

                _subassemblyProxy = Activator.CreateInstance(subassType);
            }
            catch (Exception e)
            {
                throw new ApplicationException("Failed to load proxy DLL " + dllFile, e);
            }
        }

        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // Passing true includes debug information in the assembly written to
            // outputDLLPath; the file is what InitializeMethods loads.
            CompilerParameters compileParams = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
            compileParams.GenerateExecutable = false;
            using (CSharpCodeProvider cSharpCodeProvider = new CSharpCodeProvider())
            {
                CompilerResults result = cSharpCodeProvider.CompileAssemblyFromSource(compileParams, new string[] { sourceCodes });
                if (result.Errors.HasErrors)
                {
                    // This exception escapes the static constructor as well, so a template that
                    // does not compile leaves the class unusable.
                    throw new ApplicationException("Failed to compile assembly from source!" + Environment.NewLine + string.Join(Environment.NewLine, result.Errors.Cast<CompilerError>()));
                }
            }
        }

        /// <summary>
        /// All four forwarders share the single static instance and ignore any return value of the
        /// invoked method.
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
