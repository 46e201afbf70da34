/*
 * Builds a proxy DLL from a text template when needed, loads it, and forwards four parameterless
 * calls to it by reflection. The static constructor recompiles when the DLL is missing or older
 * than the template, then loads the assembly. Loading caches four method handles and creates one
 * proxy object, all in static fields shared by every instance. Each public method invokes its
 * cached handle on that shared object and discards any result.
 */
using System;
using System.IO;
using System.CodeDom.Compiler;
using Microsoft.CSharp;
using System.Reflection;
using System.Windows.Forms;
using System.Linq;

namespace Subassembly
{
    class ShoulderRoundedTarget
    {
		/// <summary>
		/// Set once in InitializeMethods and used by every wrapper instance.
		/// </summary>
		private static object _subassemblyProxy = null;
		/// <summary>
		/// A handle is null if the proxy type has no public method of that name.
		/// </summary>
		private static MethodInfo _DrawMethod = null;
		private static MethodInfo _GetLogicalNamesMethod = null;
		private static MethodInfo _GetInputParametersMethod = null;
		private static MethodInfo _GetOutputParametersMethod = null;
		
		static ShoulderRoundedTarget()
		{
			string assemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			// The DLL is looked for beside this assembly, but the template is looked for beside
			// the running executable, and the two folders can differ.
			string strLibraryFilePath = Path.Combine(assemblyPath, "3db73b04807246a594003d06af1dcf05" + "_Proxy.dll");
			
			string executablePath = Path.GetDirectoryName(Application.ExecutablePath);
			string strProxyDllTemplate = Path.Combine(executablePath, "ProxyDllTemplate.tpl");
	
			bool shouldRecompile = false;
			// If the library exists but the template is missing, the existing library is loaded as
			// it is.
			if( !File.Exists(strLibraryFilePath) )
				shouldRecompile = true;
			else if( File.Exists(strProxyDllTemplate) )
			{
				DateTime dllLastWriteTime = File.GetLastWriteTime(strLibraryFilePath);
				DateTime tplLastWriteTime = File.GetLastWriteTime(strProxyDllTemplate);
				// If the template was saved after the DLL was built, the DLL is older and is
				// rebuilt. Equal timestamps keep the existing DLL.
				if( dllLastWriteTime < tplLastWriteTime )
					shouldRecompile = true;
			}
			else
			{
				InitializeMethods(strLibraryFilePath);
				return;
			}
	
			if( shouldRecompile )
			{
				string strContent = File.ReadAllText(strProxyDllTemplate);
	
				// Placeholders are filled by plain text replacement, so each occurrence of a
				// marker takes the same value.
				string strTempCodes = strContent.Replace("%SubassemblyClassName_Proxy%", "ShoulderRoundedTarget");
				strTempCodes = strTempCodes.Replace("%XamlFileName_Proxy%", "3db73b04807246a594003d06af1dcf05");
				strTempCodes = strTempCodes.Replace("%Version_Proxy%", "17.2.0.0");
				
				string systemFormsLib = "System.Windows.Forms.dll";
				string microsoftCSharpLib = "Microsoft.CSharp.dll";
				string systemLib = "System.dll";
				
				string[] assembliesReferenced = new string[] { systemFormsLib, microsoftCSharpLib, systemLib };
	
				// The stale DLL is removed before compiling writes a new one to the same path.
				if( File.Exists(strLibraryFilePath) )
					File.Delete(strLibraryFilePath);
	
				CompileCodes(strTempCodes, assembliesReferenced, strLibraryFilePath);
			}
	
			InitializeMethods(strLibraryFilePath);
		}
	
		private static void InitializeMethods(string dllFile)
		{
			// Any load or lookup failure is thrown again with the DLL's path, out of the static
			// constructor.
			try
			{
				Assembly asm = Assembly.LoadFrom(dllFile);
				Type tp = asm.GetType("Autodesk.SubassemblyComposer.CivilRuntime.ShoulderRoundedTarget", true);
				
				_DrawMethod = tp.GetMethod("Draw");
				_GetLogicalNamesMethod = tp.GetMethod("GetLogicalNames");
				_GetInputParametersMethod = tp.GetMethod("GetInputParameters");
				_GetOutputParametersMethod = tp.GetMethod("GetOutputParameters");
				
				_subassemblyProxy = Activator.CreateInstance(tp);
			}
			catch (Exception e)
			{
				throw new ApplicationException("Failed to load proxy DLL " + dllFile, e);
			}
		}
	
		private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
		{
			// The third argument asks the compiler to include debug information. The assembly is
			// still written to outputDLLPath.
			CompilerParameters options = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
			options.GenerateExecutable = false;
	
			using (CSharpCodeProvider csc = new CSharpCodeProvider())
			{
				CompilerResults result = csc.CompileAssemblyFromSource(options, new string[] { sourceCodes });
				if (result.Errors.HasErrors)
				{
					// The message lists each compiler error on its own line after the header.
					throw new ApplicationException("Failed to compile assembly from source!" + Environment.NewLine + string.Join(Environment.NewLine, result.Errors.Cast<CompilerError>()));
				}
			}
		}
		
        public void Draw()
		{
			// A null argument array fits a method with no parameters. An exception thrown inside
			// the proxy arrives wrapped in TargetInvocationException.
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
