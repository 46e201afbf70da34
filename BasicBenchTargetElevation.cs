/*
 * Compiles a C# proxy assembly from a template file when needed, loads it by reflection, and
 * forwards four parameterless calls to one shared proxy object. The static constructor recompiles
 * when the proxy DLL is missing or older than the template, and then loads it. InitializeMethods
 * fills the static MethodInfo fields and the instance, so each public method relies on the static
 * constructor having finished. The proxied methods' return values are discarded.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.CSharp;
using System.Linq;

namespace Subassembly
{
	/// <summary>
	/// Loads the compiled proxy of the subassembly's directive sequence and forwards calls to it.
	/// </summary>
	internal class BasicBenchTargetElevation
	{
		/// <summary>
		/// A single proxy instance is shared by every BasicBenchTargetElevation object, and all
		/// four Invoke calls target it.
		/// </summary>
		private static object _subassemblyProxy = null;
		private static MethodInfo _DrawMethod = null;
		private static MethodInfo _GetLogicalNamesMethod = null;
		private static MethodInfo _GetInputParametersMethod = null;
		private static MethodInfo _GetOutputParametersMethod = null;

		/// <summary>
		/// This runs once before the class is first used, and an exception thrown here resurfaces
		/// as a TypeInitializationException on each later use.
		/// </summary>
		static BasicBenchTargetElevation()
		{
			var assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			var proxyDllPath = Path.Combine(assemblyDirectory, "dc391f19cfa34500944a5632e3ceb881_Proxy.dll");
			var applicationDirectory = Path.GetDirectoryName(Application.ExecutablePath);
			var templatePath = Path.Combine(applicationDirectory, "ProxyDllTemplate.tpl");
			var needsCompile = false;

			if (!File.Exists(proxyDllPath))
			{
				needsCompile = true;
			}
			else
			{
				// With a proxy present but no template, the existing proxy is loaded as it is.
				if (!File.Exists(templatePath))
				{
					InitializeMethods(proxyDllPath);
					return;
				}

				var proxyTime = File.GetLastWriteTime(proxyDllPath);
				var templateTime = File.GetLastWriteTime(templatePath);
				// If the template was saved after the proxy was written, proxyTime is earlier and
				// the proxy is rebuilt. Equal timestamps keep the existing proxy.
				if (proxyTime < templateTime)
					needsCompile = true;
			}

			if (needsCompile)
			{
				var template = File.ReadAllText(templatePath);
				// Placeholders are filled by plain string replacement, so any other placeholder in
				// the template stays as written.
				var sourceCode = template.Replace("%SubassemblyClassName_Proxy%", "BasicBenchTargetElevation");
				sourceCode = sourceCode.Replace("%XamlFileName_Proxy%", "dc391f19cfa34500944a5632e3ceb881");
				sourceCode = sourceCode.Replace("%Version_Proxy%", "17.2.0.0");
				var references = new string[] { "System.Windows.Forms.dll", "Microsoft.CSharp.dll", "System.dll" };
				// Deleting the stale proxy first frees the output path for the compiler.
				if (File.Exists(proxyDllPath))
					File.Delete(proxyDllPath);
				CompileCodes(sourceCode, references, proxyDllPath);
			}

			InitializeMethods(proxyDllPath);
		}

		private static void InitializeMethods(string dllFile)
		{
			// Any load failure is thrown again with the DLL's path, out of the static
			// constructor.
			try
			{
				var assembly = Assembly.LoadFrom(dllFile);
				var proxyType = assembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.BasicBenchTargetElevation", true);
				_DrawMethod = proxyType.GetMethod("Draw");
				_GetLogicalNamesMethod = proxyType.GetMethod("GetLogicalNames");
				_GetInputParametersMethod = proxyType.GetMethod("GetInputParameters");
				_GetOutputParametersMethod = proxyType.GetMethod("GetOutputParameters");
				_subassemblyProxy = Activator.CreateInstance(proxyType);
			}
			catch (Exception e)
			{
				throw new ApplicationException("Failed to load proxy DLL " + dllFile, e);
			}
		}

		private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
		{
			// The third argument asks for debug information, and GenerateExecutable false makes
			// the output a DLL.
			var compilerParameters = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
			compilerParameters.GenerateExecutable = false;
			using (var provider = new CSharpCodeProvider())
			{
				var results = provider.CompileAssemblyFromSource(compilerParameters, new string[] { sourceCodes });
				// Only errors fail the build, not warnings. Each error is put on its own line in
				// the message.
				if (results.Errors.HasErrors)
					throw new ApplicationException("Failed to compile assembly from source!" + Environment.NewLine + string.Join(Environment.NewLine, results.Errors.Cast<CompilerError>()));
			}
		}

		public void Draw()
		{
			// Passing null as the argument list means the proxy's Draw must take no parameters.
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
