namespace Subassembly
{
	using System;
	using System.CodeDom;
	using System.CodeDom.Compiler;
	using System.IO;
	using System.Reflection;
	using System.Windows.Forms;
	using Microsoft.CSharp;
	using System.Linq;


	/// <summary>
	/// Forwards each call by reflection to a library built from a text template next to the host
	/// executable; every member is static, so all instances share one loaded proxy.
	/// </summary>
	internal class RockRetainingWall
	{
		private static object _subassemblyProxy = null;
		private static MethodInfo _DrawMethod = null;
		private static MethodInfo _GetLogicalNamesMethod = null;
		private static MethodInfo _GetInputParametersMethod = null;
		private static MethodInfo _GetOutputParametersMethod = null;

		static RockRetainingWall()
		{
			string myDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			string proxyDllFile = Path.Combine(myDir, "0756d009fcca4f4b82e2de064316bccc_Proxy.dll");
			string proxyCodeTemplateDir = Path.GetDirectoryName(Application.ExecutablePath);
			string proxyCodeTemplateFile = Path.Combine(proxyCodeTemplateDir, "ProxyDllTemplate.tpl");

			// compile this subassembly proxy dll if it does not exist, or the template file is newer than the compiled one.
			bool bNeedCompile = false;
			// With no library and no template the template read throws; with a library but no
			// template the existing library is loaded as it is.
			if (!File.Exists(proxyDllFile))
				bNeedCompile = true;
			else if (File.Exists(proxyCodeTemplateFile))
			{
				DateTime dtProxyDll = File.GetLastWriteTime(proxyDllFile);
				DateTime dtTemplateFile = File.GetLastWriteTime(proxyCodeTemplateFile);
				// Compares local write times: a library written after the template is reused as
				// is, even if the template later changes back to an older time stamp.
				if (dtProxyDll < dtTemplateFile)
					bNeedCompile = true;
			}
			else
			{
				InitializeMethods(proxyDllFile);
				return;
			}

			if (bNeedCompile)
			{
				string sourceCodes = File.ReadAllText(proxyCodeTemplateFile);
				sourceCodes = sourceCodes.Replace("%SubassemblyClassName_Proxy%", "RockRetainingWall");
				sourceCodes = sourceCodes.Replace("%XamlFileName_Proxy%", "0756d009fcca4f4b82e2de064316bccc");
				sourceCodes = sourceCodes.Replace("%Version_Proxy%", "12.0.1055.0");

				//Use those WINDOWS assemblies
				string[] assembliesReferenced = new string[]{"System.Windows.Forms.dll", "Microsoft.CSharp.dll", "System.dll"};
				// Deleting first means a failed compile leaves no stale library to load.
				if (File.Exists(proxyDllFile))
					File.Delete(proxyDllFile);

				CompileCodes(sourceCodes, assembliesReferenced, proxyDllFile);
			}

			InitializeMethods(proxyDllFile);
		}

		private static void InitializeMethods(string dllFile)
		{
			// Any load, type lookup or construction failure is thrown again with the DLL's path, out
			// of the static constructor.
			try
			{
				Assembly asm = Assembly.LoadFrom(dllFile);
				// This type name must match the class the template generates after placeholder
				// replacement.
				Type type = asm.GetType("Autodesk.SubassemblyComposer.CivilRuntime.RockRetainingWall", true);
				_DrawMethod = type.GetMethod("Draw");
				_GetLogicalNamesMethod = type.GetMethod("GetLogicalNames");
				_GetInputParametersMethod = type.GetMethod("GetInputParameters");
				_GetOutputParametersMethod = type.GetMethod("GetOutputParameters");

				_subassemblyProxy = Activator.CreateInstance(type);
			}
			catch (Exception e)
			{
				throw new ApplicationException("Failed to load proxy DLL " + dllFile, e);
			}
		}

		private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
		{
			// The third argument asks for debug information; the library is written to
			// outputDLLPath, which the loader and the next time check both need.
			CompilerParameters cp = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
			cp.GenerateExecutable = false;

			using (CSharpCodeProvider csProvider = new CSharpCodeProvider())
			{
				CompilerResults cr = csProvider.CompileAssemblyFromSource(cp, sourceCodes);
				if (cr.Errors.HasErrors)
				{
					throw new ApplicationException("Failed to compile assembly from source!" + Environment.NewLine + string.Join(Environment.NewLine, cr.Errors.Cast<CompilerError>()));
				}
			}
		}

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
