using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Linq;

namespace Subassembly
{
    internal class ShoulderBacking
    {
        static object _subassemblyProxy;
        static MethodInfo _DrawMethod;
        static MethodInfo _GetLogicalNamesMethod;
        static MethodInfo _GetInputParametersMethod;
        static MethodInfo _GetOutputParametersMethod;

        static ShoulderBacking()
        {
            _subassemblyProxy = null;
            _DrawMethod = null;
            _GetLogicalNamesMethod = null;
            _GetInputParametersMethod = null;
            _GetOutputParametersMethod = null;

            string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string dllFile = Path.Combine(path, @"84de1cb4d4f44dd2bca460e50ebd0e75_Proxy.dll");

            // get Civil 3D program path
            string civilPath = Path.GetDirectoryName(Application.ExecutablePath);
            string templateFile = Path.Combine(civilPath, @"ProxyDllTemplate.tpl");

            bool needCompile = false;

            // check if need to re-compile
            if (!File.Exists(dllFile))
                needCompile = true;
            else if (File.Exists(templateFile))
            {
                // check last write time
                DateTime dllFileWriteTime = File.GetLastWriteTime(dllFile);
                DateTime templateFileWriteTime = File.GetLastWriteTime(templateFile);
                // Rebuild only when the template was written more recently than the library, so an
                // older or equal library timestamp keeps the existing build. A missing template
                // with a present library loads the library as it is.
                if (dllFileWriteTime < templateFileWriteTime)
                    needCompile = true;
            }
            else
            {
                InitializeMethods(dllFile);
                return;
            }

            // compile if need
            if (needCompile)
            {
                string csharpCodes = File.ReadAllText(templateFile);
                // These placeholders must match the tokens in the template exactly; an unmatched
                // token stays in the source and shows up as a compile error.
                csharpCodes = csharpCodes.Replace("%SubassemblyClassName_Proxy%", "ShoulderBacking");
                csharpCodes = csharpCodes.Replace("%XamlFileName_Proxy%", "84de1cb4d4f44dd2bca460e50ebd0e75");
                csharpCodes = csharpCodes.Replace("%Version_Proxy%", "12.0.1055.0");

                string referenceWinDll = "System.Windows.Forms.dll";
                string referenceCSharpDll = "Microsoft.CSharp.dll";
                string referenceSystemDll = "System.dll";
                string[] assemblies = { referenceWinDll, referenceCSharpDll, referenceSystemDll };

                // The old library is removed before compiling so the output path is free to be
                // written. If compilation then fails, no library is left, and the next load
                // compiles again.
                if (File.Exists(dllFile))
                    File.Delete(dllFile);

                // A compile failure throws out of the static constructor, so the type fails to
                // initialize and later uses of it throw TypeInitializationException.
                CompileCodes(csharpCodes, assemblies, dllFile);
            }

            // then we initialize method pointer
            InitializeMethods(dllFile);
        }

        static void InitializeMethods(string dllFile)
        {
            try
            {
                // load resulting assembly to initialize methods and get class object
                Assembly asmb = Assembly.LoadFrom(dllFile);

                // The true argument makes a missing type throw. The catch below throws it again
                // with the DLL's path.
                Type subassemblyType = asmb.GetType("Autodesk.SubassemblyComposer.CivilRuntime.ShoulderBacking", true);
                _DrawMethod = subassemblyType.GetMethod("Draw");
                _GetLogicalNamesMethod = subassemblyType.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = subassemblyType.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = subassemblyType.GetMethod("GetOutputParameters");

                // This instance is created once and shared by all ShoulderBacking objects, because
                // the field holding it is static.
                _subassemblyProxy = Activator.CreateInstance(subassemblyType);
            }
            catch (Exception e)
            {
                throw new System.ApplicationException("Failed to load proxy DLL " + dllFile, e);
            }
        }

        // This method will create assembly using csharp provider
        static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // CompilerParameters
            System.CodeDom.Compiler.CompilerParameters cp = new System.CodeDom.Compiler.CompilerParameters(assembliesReferenced, outputDLLPath, true);
            cp.GenerateExecutable = false;

            using (Microsoft.CSharp.CSharpCodeProvider provider = new Microsoft.CSharp.CSharpCodeProvider())
            {
                // compile
                System.CodeDom.Compiler.CompilerResults compilerResult = provider.CompileAssemblyFromSource(cp, sourceCodes);
                if (compilerResult.Errors.HasErrors)
                    throw new System.ApplicationException("Failed to compile assembly from source!" + Environment.NewLine + string.Join(Environment.NewLine, compilerResult.Errors.Cast<System.CodeDom.Compiler.CompilerError>()));
            }
        }

        public void Draw()
        {
            // If initialization failed, the type failed to initialize and this call throws
            // TypeInitializationException. The same applies to the other forwarding methods below.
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
