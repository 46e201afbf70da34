using System;
using System.Linq;
using System.IO;
using System.Reflection;

namespace Subassembly
{
	internal class Driveway
	{
		static object _subassemblyProxy = null;
		static System.Reflection.MethodInfo _DrawMethod = null;
		static System.Reflection.MethodInfo _GetLogicalNamesMethod = null;
		static System.Reflection.MethodInfo _GetInputParametersMethod = null;
		static System.Reflection.MethodInfo _GetOutputParametersMethod = null;

		static Driveway()
		{
			//create proxy class dll from xaml
			string executingPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
			string proxyClassDll = System.IO.Path.Combine(executingPath, "a4bd88624fa940be8e3296706f817676_Proxy.dll");
			string applicationPath = System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
			//c# code template file
			string srcFile = System.IO.Path.Combine(applicationPath, "ProxyDllTemplate.tpl");
			bool bConstructProxyDll = false;
			if (!File.Exists(proxyClassDll))
				bConstructProxyDll = true;
			else
			{
				// Without the template an existing proxy DLL is not rebuilt but loaded as it is.
				if (File.Exists(srcFile))
				{
					DateTime modifyDateProxyDll = File.GetLastWriteTime(proxyClassDll);
					DateTime modifyDateTemplateFile = File.GetLastWriteTime(srcFile);
					// if template file is updated, then construct proxy class dll.
					if (modifyDateProxyDll < modifyDateTemplateFile)
						bConstructProxyDll = true;
				}
				else
				{
					InitializeMethods(proxyClassDll);
					return;
				}
			}
			if (bConstructProxyDll)
			{
				//get proxy code
				string strProxyCodes = System.IO.File.ReadAllText(srcFile);
				// The placeholders must match the template text exactly; an unmatched one stays in
				// the source and is compiled as is.
				strProxyCodes = strProxyCodes.Replace("%SubassemblyClassName_Proxy%", "Driveway");
				strProxyCodes = strProxyCodes.Replace("%XamlFileName_Proxy%", "a4bd88624fa940be8e3296706f817676");
				strProxyCodes = strProxyCodes.Replace("%Version_Proxy%", "12.0.1055.0");
				// Referenced assemblies for compiling.
				string formslib = "System.Windows.Forms.dll";
				string csharplib = "Microsoft.CSharp.dll";
				string systemlib = "System.dll";
				string[] references = { formslib, csharplib, systemlib };
				// Deleted first so a compile that produces no output cannot leave the older DLL to
				// be loaded.
				if (File.Exists(proxyClassDll))
					File.Delete(proxyClassDll);
				CompileCodes(strProxyCodes, references, proxyClassDll);
			}
			// Runs after a rebuild or when the DLL already exists, so a compile failure thrown
			// above aborts the static constructor before loading.
			InitializeMethods(proxyClassDll);
		}

		private static void InitializeMethods(String dllFile)
		{
			// Any load or reflection failure is thrown again with the DLL's path, out of the static
			// constructor.
			try
			{
				Assembly assem = Assembly.LoadFrom(dllFile);
				// The true argument makes a missing type throw rather than return null.
				Type proxyType = assem.GetType("Autodesk.SubassemblyComposer.CivilRuntime.Driveway", true);
				_DrawMethod = proxyType.GetMethod("Draw");
				_GetLogicalNamesMethod = proxyType.GetMethod("GetLogicalNames");
				_GetInputParametersMethod = proxyType.GetMethod("GetInputParameters");
				_GetOutputParametersMethod = proxyType.GetMethod("GetOutputParameters");
				_subassemblyProxy = Activator.CreateInstance(proxyType);
			}
			catch (Exception e)
			{
				throw new System.ApplicationException("Failed to load proxy DLL " + dllFile, e);
			}
		}

		private static void CompileCodes(string sourceCodes, String[] assembliesReferenced, string outputDLLPath)
		{
			// Create compiler parameter
			System.CodeDom.Compiler.CompilerParameters cp = new System.CodeDom.Compiler.CompilerParameters(assembliesReferenced, outputDLLPath, true);
			cp.GenerateExecutable = false;
			// Use c# code provider to compile codes from source file 
			using (Microsoft.CSharp.CSharpCodeProvider provider = new Microsoft.CSharp.CSharpCodeProvider())
			{
				// Compile assembly from given parameter setting
				System.CodeDom.Compiler.CompilerResults cr = provider.CompileAssemblyFromSource(cp, sourceCodes);

				if (cr.Errors.HasErrors)
				{
					// Thrown from the static constructor, this surfaces to callers as a type
					// initialization failure of Driveway.
					throw new System.ApplicationException("Failed to compile assembly from source!" + Environment.NewLine + string.Join(Environment.NewLine, cr.Errors.Cast<System.CodeDom.Compiler.CompilerError>()));
				}
			}
		}

		public void Draw()
		{
			// The proxy is one static instance, so all Driveway objects share its state.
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
