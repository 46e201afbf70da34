/*
 * Builds a proxy DLL from a text template when needed, loads it and passes four parameterless
 * calls on to one instance of the proxy type. The static constructor runs once, before any member
 * is used. It rebuilds the DLL when the DLL is missing or older than the template, then loads it
 * by reflection into static fields that every instance shares. Draw and the three Get methods
 * invoke the cached MethodInfo on that shared proxy object and discard its result.
 */
using System;
using System.IO;
using System.CodeDom.Compiler;
using System.Reflection;
using System.Linq;
using System.Windows.Forms;
using Microsoft.CSharp;

namespace Subassembly
{
	internal class APWA_Curbs
	{
		/// <summary>
		/// Filled in only by InitializeMethods; the public methods all rely on it.
		/// </summary>
		static object _subassemblyProxy = null;
		static MethodInfo _DrawMethod = null;
		static MethodInfo _GetLogicalNamesMethod = null;
		static MethodInfo _GetInputParametersMethod = null;
		static MethodInfo _GetOutputParametersMethod = null;
		static APWA_Curbs()
		{
			string currentPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
			// The proxy DLL sits beside this assembly, while the template is looked up beside the
			// host executable.
			string dllFilePath = Path.Combine(currentPath, "420dd00b202e4d16bf952fcc63d338f5_Proxy.dll");
			string templateFile = Path.GetDirectoryName(Application.ExecutablePath);
			templateFile = Path.Combine(templateFile, "ProxyDllTemplate.tpl");
			
			bool rebuildDll = false;
			
			if (!File.Exists(dllFilePath))
			{
				rebuildDll = true;
			}
			else
			{
				if (File.Exists(templateFile))
				{
					DateTime dDll = File.GetLastWriteTime(dllFilePath);
					DateTime dTemplate = File.GetLastWriteTime(templateFile);
					
					// A DLL written before the template's last edit is stale, so the template is
					// compiled again.
					if (dDll < dTemplate)
						rebuildDll = true;
				}
				else
				{
					// Without a template an existing DLL is not rebuilt but loaded as it is.
					InitializeMethods(dllFilePath);
					return;
				}
			}
			
			if (rebuildDll)
			{
				string templateStr = File.ReadAllText(templateFile);
				
				// Each placeholder in the template is replaced by a fixed literal before
				// compiling.
				string codeNeedToBeCompiled = templateStr.Replace("%SubassemblyClassName_Proxy%", "APWA_Curbs");
				codeNeedToBeCompiled = codeNeedToBeCompiled.Replace("%XamlFileName_Proxy%", "420dd00b202e4d16bf952fcc63d338f5");
				codeNeedToBeCompiled = codeNeedToBeCompiled.Replace("%Version_Proxy%", "12.0.1055.0");
				
				string win32Form_DLL = "System.Windows.Forms.dll";
				string CSharpCode_DLL = "Microsoft.CSharp.dll";
				string System_DLL = "System.dll";
				
				
				string[] assembliesReferenced = { win32Form_DLL, CSharpCode_DLL, System_DLL };
				
				// The old file goes first, so the compiler writes a fresh output at this path.
				if (File.Exists(dllFilePath)) //if existing, delete it first
					File.Delete(dllFilePath);
				
				CompileCodes(codeNeedToBeCompiled, assembliesReferenced, dllFilePath);
			}
			
			InitializeMethods(dllFilePath);
		}
		
		static void InitializeMethods(string dllFile)
		{
			// Any load or lookup failure is thrown again with the DLL's path, out of the static
			// constructor.
			try
			{
				Assembly assembly = Assembly.LoadFrom(dllFile);
				// Passing true makes a missing type throw here instead of returning null.
				Type type = assembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.APWA_Curbs", true);
				
				_DrawMethod = type.GetMethod("Draw");
				_GetLogicalNamesMethod = type.GetMethod("GetLogicalNames");
				_GetInputParametersMethod = type.GetMethod("GetInputParameters");
				_GetOutputParametersMethod = type.GetMethod("GetOutputParameters");
				
				_subassemblyProxy = Activator.CreateInstance(type);
			}
			catch (Exception e)
			{
				// An exception leaving a static constructor surfaces as
				// TypeInitializationException, so the class stays unusable for the process.
				throw new ApplicationException("Failed to load proxy DLL " + dllFile, e);
			}
		}
		
		static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
		{
			//compiler parameters
			CompilerParameters compilerParameters = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
			compilerParameters.GenerateExecutable = false;
			
			CSharpCodeProvider cSharpCodeProvider = new CSharpCodeProvider();
			CompilerResults compilerResults;
			
			try
			{
				compilerResults=cSharpCodeProvider.CompileAssemblyFromSource(compilerParameters, sourceCodes);
				
				if (compilerResults.Errors.HasErrors)
				{
					// Every compiler error is joined, one per line, into the exception message.
					throw new ApplicationException("Failed to compile assembly from source!" + Environment.NewLine + string.Join(Environment.NewLine, compilerResults.Errors.Cast<CompilerError>()));
				}
			}
			finally
			{
				if (cSharpCodeProvider != null)
					cSharpCodeProvider.Dispose();
			}
		}
		public void Draw()
		{
			// Null is passed because the proxy method takes no arguments.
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
