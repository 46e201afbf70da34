/*
 * Builds, loads and calls a proxy library at run time, then forwards four parameterless calls to
 * one object inside it through reflection. On first use the static constructor checks the library
 * beside this assembly against a text template beside the application executable. It compiles the
 * library from that template when needed, then binds the method handles and creates the proxy
 * object. Every instance of this class shares those static fields, so all wrappers forward to the
 * same proxy object.
 */
using System;
using System.Windows;
using System.Linq;



namespace Subassembly {
    internal class BasicBenchWithOverExcavation {
        private static object _subassemblyProxy = null;
        private static System.Reflection.MethodInfo _DrawMethod = null;
        private static System.Reflection.MethodInfo _GetLogicalNamesMethod = null;
        private static System.Reflection.MethodInfo _GetInputParametersMethod = null;
        private static System.Reflection.MethodInfo _GetOutputParametersMethod = null;

        /// <summary>
        /// Runs once per AppDomain before first use. Rebuilds the library when it is absent, or
        /// when the template is newer than it; if the library exists but the template does not,
        /// loads the library as it is.
        /// </summary>
        static BasicBenchWithOverExcavation() {
            // Create the proxy dll if not existing or it must be updated
            string executingDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            // The library sits in this assembly's directory, which can differ from the
            // executable's directory where the template is looked up.
            string expectedDllFile = System.IO.Path.Combine(executingDir, "0795d81fb0a04d2bbefda1381d435231_Proxy.dll");

            // check the expected dll file and the template file exist or not
            string appExecutingDir = System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
            string templateFileName = System.IO.Path.Combine(appExecutingDir, "ProxyDllTemplate.tpl");

            bool recreateProxyDll = false;
            if (System.IO.File.Exists(expectedDllFile) == false)
                recreateProxyDll = true;
            else {
                if (System.IO.File.Exists(templateFileName)) {
                    // Only process when template file exists
                    DateTime dllTimeStamp = System.IO.File.GetLastWriteTime(expectedDllFile);
                    DateTime tplTimeStamp = System.IO.File.GetLastWriteTime(templateFileName);
                    // Example: a library written after the template's last save has the later
                    // timestamp, so it is kept and not rebuilt.
                    if (dllTimeStamp < tplTimeStamp)
                        recreateProxyDll = true;
                }
                else {
                    // With no template there is nothing to rebuild from, so the existing library
                    // is loaded without any timestamp check.
                    InitializeMethods(expectedDllFile);
                    return;
                }
            }

            // recreate the Proxy dll
            if (recreateProxyDll) {
                // Create the Proxy.dll file
                string codes = System.IO.File.ReadAllText(templateFileName);
                // Fills the template's placeholders with fixed text; the class name inserted here
                // matches the last segment of the type name that InitializeMethods requests.
                codes = codes.Replace("%SubassemblyClassName_Proxy%", "BasicBenchWithOverExcavation");
                codes = codes.Replace("%XamlFileName_Proxy%", "0795d81fb0a04d2bbefda1381d435231");
                codes = codes.Replace("%Version_Proxy%", "17.2.0.0");
                // The compiled code can use only types from these references and the compiler's
                // default ones.
                string[] assembliesReferenced = new string[3];
                assembliesReferenced[0] = "System.Windows.Forms.dll";
                assembliesReferenced[1] = "Microsoft.CSharp.dll";
                assembliesReferenced[2] = "System.dll";
                // The stale library is removed first so the compiler writes a fresh file; a locked
                // file makes Delete throw out of the static constructor.
                if (System.IO.File.Exists(expectedDllFile))
                    System.IO.File.Delete(expectedDllFile);
                CompileCodes(codes, assembliesReferenced, expectedDllFile);
            }

            // Dynamically load the proxy dll
            InitializeMethods(expectedDllFile);
        }


        /// <summary>
        /// Any failure while loading or binding is thrown again with the DLL's path, out of the
        /// static constructor.
        /// </summary>
        private static void InitializeMethods(string dllFile) {
            try {
                System.Reflection.Assembly asmProxy = System.Reflection.Assembly.LoadFrom(dllFile);
                // Passing true makes GetType throw when the type is absent rather than return
                // null, so that failure also reaches the catch below.
                Type typeProxy = asmProxy.GetType("Autodesk.SubassemblyComposer.CivilRuntime.BasicBenchWithOverExcavation", true);
                _DrawMethod = typeProxy.GetMethod("Draw");
                _GetLogicalNamesMethod = typeProxy.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = typeProxy.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = typeProxy.GetMethod("GetOutputParameters");

                // One instance is created here and stored statically, so every wrapper and every
                // call shares it.
                _subassemblyProxy = System.Activator.CreateInstance(typeProxy);
            }
            catch (Exception e) {
                throw new System.ApplicationException("Failed to load proxy DLL " + dllFile, e);
            }

        }

        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath) {
            // The true argument asks for debug information; setting GenerateExecutable to false
            // produces a library rather than a program.
            System.CodeDom.Compiler.CompilerParameters objCompilerParameters = new System.CodeDom.Compiler.CompilerParameters(assembliesReferenced, outputDLLPath, true);
            objCompilerParameters.GenerateExecutable = false;
            using (Microsoft.CSharp.CSharpCodeProvider objCompiler = new Microsoft.CSharp.CSharpCodeProvider()) {
                System.CodeDom.Compiler.CompilerResults cr = objCompiler.CompileAssemblyFromSource(objCompilerParameters, sourceCodes);
                if (cr.Errors.HasErrors) {
                    // Only errors stop the build, and warnings are ignored; every error is joined
                    // onto its own line in the message.
                    throw(new System.ApplicationException("Failed to compile assembly from source!" + Environment.NewLine + string.Join(Environment.NewLine, cr.Errors.Cast<System.CodeDom.Compiler.CompilerError>())));
                }
            }
        }

        public void Draw() {
            // No arguments are passed and any return value is dropped. Exceptions thrown by the
            // proxy arrive wrapped in TargetInvocationException.
            _DrawMethod.Invoke(_subassemblyProxy, null);
        }
        public void GetLogicalNames() {
            _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetOutputParameters() {
            _GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetInputParameters() {
            _GetInputParametersMethod.Invoke(_subassemblyProxy, null);
        }
    }
}
