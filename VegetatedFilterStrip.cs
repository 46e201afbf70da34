/*
 * Loads a companion helper library and forwards calls to an instance of one of its types. The
 * library is generated by compiling a template file and placed beside the executing assembly. The
 * static constructor rebuilds it when it is absent or older than the template, and otherwise
 * reuses it. It then loads it by reflection and caches one shared instance and four method handles
 * in static fields. Each public method invokes one cached handle on that instance.
 */
namespace Subassembly
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.CodeDom.Compiler;
    using Microsoft.CSharp;
    using System.Linq;

    internal class VegetatedFilterStrip
    {
        /// <summary>
        /// Runs once, before first use of the class; if it throws, the runtime reports a
        /// TypeInitializationException and the class stays unusable for the rest of the process.
        /// </summary>
        static VegetatedFilterStrip()
        {
	        _subassemblyProxy = null;
	        _DrawMethod = null;
	        _GetLogicalNamesMethod = null;
	        _GetInputParametersMethod = null;
	        _GetOutputParametersMethod = null;
        
	        string curDir = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
	        string dllFile = System.IO.Path.Combine(curDir, "68053e6fe2c8482d8d62ba8e62ea2f77_Proxy.dll");
	        // The template is looked up beside the running executable, which may be a different
	        // directory from the one holding this assembly and the generated library.
	        string templateDir = System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
	        string templateFile = System.IO.Path.Combine(templateDir, "ProxyDllTemplate.tpl");

	        bool compileCodes = false;
	        if (!File.Exists(dllFile))
	        {
	            compileCodes = true;
	        }
	        else
	        {
	            if (File.Exists(templateFile))
	            {
	                DateTime ProxyDllDate = File.GetLastWriteTime(dllFile);
	                DateTime TemplateDate = File.GetLastWriteTime(templateFile);
	                // Example: if the library was written before the template's last edit, it is
	                // treated as stale and rebuilt.
	                if (ProxyDllDate < TemplateDate)
	                    compileCodes = true;
	            }
	            else
	            {
	                // The helper library exists but the template is missing, so nothing can be
	                // rebuilt or checked; the existing library is loaded as it is.
	                InitializeMethods(dllFile);
	                return;
	            }
	        }

	        if (compileCodes)
	        {
	            string templateContent = File.ReadAllText(templateFile);

	            // Fills the template's placeholders with this class's name, the library file's
	            // base name and a version string before compiling.
	            string sourceCodes = templateContent.Replace("%SubassemblyClassName_Proxy%", "VegetatedFilterStrip");
	            sourceCodes = sourceCodes.Replace("%XamlFileName_Proxy%", "68053e6fe2c8482d8d62ba8e62ea2f77");
	            sourceCodes = sourceCodes.Replace("%Version_Proxy%", "12.0.1055.0");

	            string frameworkAssemblyPath = "System.Windows.Forms.dll";
	            string cSharpAssemblyPath = "Microsoft.CSharp.dll";
	            string systemAssemblyPath = "System.dll";

	            string[] referenceAssemblies = { frameworkAssemblyPath, cSharpAssemblyPath, systemAssemblyPath };
	            // Removes the stale library so the compiler writes a fresh file at the same path.
	            if (File.Exists(dllFile))
		            File.Delete(dllFile);
	            CompileCodes(sourceCodes, referenceAssemblies, dllFile);
	        }
	        InitializeMethods(dllFile);
        }
        
        /// <summary>
        /// GetType is called with throwOnError true, so a missing type fails here; GetMethod
        /// returns null for a missing method, which only surfaces when its wrapper is called.
        /// </summary>
        private static void InitializeMethods(string dllFile)
        {
	        try
	        {
		        Assembly SubassemblyAssembly = Assembly.LoadFrom(dllFile);
		        Type SubassemblyType = SubassemblyAssembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime." + "VegetatedFilterStrip", true);
		        _DrawMethod = SubassemblyType.GetMethod("Draw");
		        _GetLogicalNamesMethod = SubassemblyType.GetMethod("GetLogicalNames");
		        _GetInputParametersMethod = SubassemblyType.GetMethod("GetInputParameters");
		        _GetOutputParametersMethod = SubassemblyType.GetMethod("GetOutputParameters");
		        _subassemblyProxy = Activator.CreateInstance(SubassemblyType);
	        }
	        catch (Exception e)
	        {
	        	// Any load, lookup or construction failure is rethrown with the library path
	        	// attached.
	        	throw new ApplicationException("Failed to load proxy DLL " + dllFile, e);
	        }
        }

        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
	        // The third argument asks for debug information; GenerateExecutable false produces a
	        // class library rather than a program.
	        CompilerParameters compilerParameters = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
	        compilerParameters.GenerateExecutable = false;

	        using (CSharpCodeProvider cprovider = new CSharpCodeProvider())
	        {
		        CompilerResults results = cprovider.CompileAssemblyFromSource(compilerParameters, sourceCodes);
		        if (results.Errors.HasErrors)
		        {
			        // Every compiler error is listed, one per line, in the exception message.
			        throw (new ApplicationException("Failed to compile assembly from source!" + Environment.NewLine + string.Join(Environment.NewLine, results.Errors.Cast<CompilerError>())));
		        }
	        }
        }

        /// <summary>
        /// The wrappers pass no arguments and discard whatever the invoked method returns.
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

        /// <summary>
        /// Shared by all instances; assigned only by the static constructor and InitializeMethods.
        /// </summary>
        private static object _subassemblyProxy;
        private static System.Reflection.MethodInfo _DrawMethod;
        private static System.Reflection.MethodInfo _GetLogicalNamesMethod;
        private static System.Reflection.MethodInfo _GetInputParametersMethod;
        private static System.Reflection.MethodInfo _GetOutputParametersMethod;
    }
}
