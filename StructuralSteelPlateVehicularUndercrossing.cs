/*
 * Builds a proxy library on first use of this class from a text template in the host executable's
 * folder, then calls into it through reflection. The static constructor fills three placeholders
 * in the template and compiles the result. It rebuilds only when the library is missing or older
 * than the template. If the template is absent, it loads the existing library as it is. Reflection
 * then finds four methods on the proxy type and creates one shared instance. The public instance
 * methods forward to that instance, so every object of this class drives the same proxy.
 */
namespace Subassembly
{
    using System;
    using System.Reflection;
    using System.Windows.Forms;
    using System.IO;
    using System.CodeDom.Compiler;
    using Microsoft.CSharp;
    using System.Linq;

	internal class StructuralSteelPlateVehicularUndercrossing
	{ 
        #region Private static members

        /// <summary>
        /// One proxy object shared by all instances of this class; InitializeMethods sets it once.
        /// </summary>
        private static object _subassemblyProxy = null;

        /// <summary>
        /// Each handle is found by name on the proxy type and invoked with no arguments, so the
        /// proxy's methods must take no parameters.
        /// </summary>
        private static MethodInfo _DrawMethod = null;

        private static MethodInfo _GetLogicalNamesMethod = null;

        private static MethodInfo _GetInputParametersMethod = null;

        private static MethodInfo _GetOutputParametersMethod = null;
        #endregion

        // Static constructor used to create proxy on demand
        static StructuralSteelPlateVehicularUndercrossing()
        {
            #region create and compile csharp proxy class dynamically
            // The compiled library sits in this assembly's folder, while the template comes from
            // the host executable's folder; the two folders need not match.
            string outputDLLPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "5fcf1a77f1e84801851ffc99881c4603_Proxy.dll");
            string proxyTemplatePath = Path.Combine(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath), "ProxyDllTemplate.tpl");
            bool needToRecompile = false;
            if (!File.Exists(outputDLLPath))
            {
                needToRecompile = true;
            }
            else
            {
                // check if the proxy template file is updated
                if (File.Exists(proxyTemplatePath))
                {
                    DateTime proxyDllCreatedTime = File.GetLastWriteTime(outputDLLPath);
                    DateTime proxyTemplateTime = File.GetLastWriteTime(proxyTemplatePath);
                    // For example, a library written before the template's last edit has the
                    // earlier time, so the library is rebuilt.
                    if (proxyDllCreatedTime < proxyTemplateTime)
                        needToRecompile = true;
                }
                else
                {
                    // template file doesn't exist, so simply use the created proxy dll to call method directly
                    InitializeMethods(outputDLLPath);
                    // Returning here skips any staleness check, so an existing library is used as
                    // it is when there is no template to compare against.
                    return;
                }
            }

            if (needToRecompile)
            {
                // Reached only when the library is missing or stale; Replace substitutes every
                // occurrence of each placeholder token literally.
                string proxyTemplate = File.ReadAllText(proxyTemplatePath);
                string proxyClassCodes = proxyTemplate.Replace("%SubassemblyClassName_Proxy%", "StructuralSteelPlateVehicularUndercrossing");
                proxyClassCodes = proxyClassCodes.Replace("%XamlFileName_Proxy%", "5fcf1a77f1e84801851ffc99881c4603");     // for xaml uri usage
                proxyClassCodes = proxyClassCodes.Replace("%Version_Proxy%", "10.5.604.0");

                // The generated code can only use types from these references and the framework
                // core.
                var refs = new string[] { "System.Windows.Forms.dll", "Microsoft.CSharp.dll", "System.dll" };
                // delete the previous output file before compiling
                if (File.Exists(outputDLLPath))
                    File.Delete(outputDLLPath);
                // Compile and then output a dll
                CompileCodes(proxyClassCodes, refs, outputDLLPath);
            }

            // load methods by reflection
            InitializeMethods(outputDLLPath);

            #endregion // end of dynamic proxy class creation
        }

        private static void InitializeMethods(string dllFile)
        {
            try
            {
                Assembly compiledAssembly = Assembly.LoadFrom(dllFile);
                // Passing true makes GetType throw instead of returning null when the fixed type
                // name is not found; the catch below wraps that exception.
                Type compiledSubassemblyType = compiledAssembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.StructuralSteelPlateVehicularUndercrossing", true);
                _DrawMethod = compiledSubassemblyType.GetMethod("Draw");
                _GetLogicalNamesMethod = compiledSubassemblyType.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = compiledSubassemblyType.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = compiledSubassemblyType.GetMethod("GetOutputParameters");
                // Any failure here is thrown again with the DLL's path, out of the static
                // constructor.
                _subassemblyProxy = Activator.CreateInstance(compiledSubassemblyType);
            } 
            catch (Exception e)
            {
                // This runs inside the static constructor, so callers see a
                // TypeInitializationException and the class stays unusable for the rest of the
                // process.
                throw new ApplicationException("Failed to load proxy DLL " + dllFile, e);
            }
        }

        /// <summary>
        /// A helper function to compile codes into a dll file
        /// </summary>
        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // The third argument requests debug information; the output path makes the compiler
            // write the library to disk.
            CompilerParameters cp = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
            // Produces a library rather than an executable.
            cp.GenerateExecutable = false;

            using (Microsoft.CSharp.CSharpCodeProvider provider = new CSharpCodeProvider())
            {
                CompilerResults cr = provider.CompileAssemblyFromSource(cp, sourceCodes);
                // Every compiler error is joined into the message, one per line; warnings alone
                // don't fail the build.
                if (cr.Errors.HasErrors)
                    throw new ApplicationException("Failed to compile assembly from source!" + Environment.NewLine + string.Join(Environment.NewLine, cr.Errors.Cast<CompilerError>()));
            }
        }
        #region public calling methods

		public void Draw()
        {
            // Any return value is discarded, and an exception thrown inside the proxy arrives
            // wrapped in a TargetInvocationException.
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
        #endregion // end of public calling methods
    }
}
