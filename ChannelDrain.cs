/*
 * Makes sure a proxy library sits beside the executing assembly, rebuilding it from a text
 * template in the application's directory when the library is missing or older than the template,
 * then loads it by reflection. The template's placeholders are replaced with fixed values and the
 * source is compiled with CodeDOM to the library path. InitializeMethods then caches four method
 * handles and one proxy instance in static fields. The public instance methods forward to that
 * single shared proxy, so every ChannelDrain instance drives the same object. A failure while
 * compiling or loading escapes the static constructor and leaves the type unusable.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.CodeDom.Compiler;
using Microsoft.CSharp;
using System.Linq;

namespace Subassembly
{
	internal class ChannelDrain
	{
        /// <summary>
        /// The one proxy instance that is the target of all four forwarding calls, created by
        /// InitializeMethods.
        /// </summary>
        static object _subassemblyProxy = null;

        /// <summary>
        /// Each handle is null when the proxy type has no public method of that name, and the
        /// matching forwarder then fails when called.
        /// </summary>
        static MethodInfo _DrawMethod = null;
	
        static MethodInfo _GetLogicalNamesMethod = null;
	
        static MethodInfo _GetInputParametersMethod = null;
	
        static MethodInfo _GetOutputParametersMethod = null;
		

		static ChannelDrain()
		{
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The library lives next to this assembly, while the template is looked up next to the
            // running executable, and the two directories can differ.
            string proxyDLLPath = Path.Combine(dir, "5fb3d315bd164356953611bf8a31e1a3_Proxy.dll");
            string proxyDLLTemplatePath = Path.GetDirectoryName(Application.ExecutablePath);
            proxyDLLTemplatePath = Path.Combine(proxyDLLTemplatePath, @"ProxyDllTemplate.tpl");

            bool needCompile = false;

            // A missing library is always rebuilt; with the library present but no template, the
            // library is loaded as it is.
            if(!File.Exists(proxyDLLPath))
                needCompile = true;

            else if(File.Exists(proxyDLLTemplatePath))
            {
                DateTime proxyDLLLastWriteTime = File.GetLastWriteTime(proxyDLLPath);
                DateTime proxyDLLTemplateLastWriteTime = File.GetLastWriteTime(proxyDLLTemplatePath);
                // Only a template written strictly later than the library triggers a rebuild;
                // equal timestamps keep the existing library.
                if(proxyDLLLastWriteTime < proxyDLLTemplateLastWriteTime)
                    needCompile = true;    
            }
            else
            {
                InitializeMethods(proxyDLLPath);
                return;
            }
            
            if (needCompile)
            {
                string sourceCodes = File.ReadAllText(proxyDLLTemplatePath);
                // A placeholder missing from the template leaves the source unchanged, with no
                // error.
                sourceCodes = sourceCodes.Replace("%SubassemblyClassName_Proxy%", "ChannelDrain");
                sourceCodes = sourceCodes.Replace("%XamlFileName_Proxy%", "5fb3d315bd164356953611bf8a31e1a3");
                sourceCodes = sourceCodes.Replace("%Version_Proxy%", "12.0.1055.0");
                string windowsFormsDLLPath = "System.Windows.Forms.dll";
                string microsoftCSharpDLLPath = "Microsoft.CSharp.dll";

                string[] assembliesReferenced = 
                        new string[]{
                                        windowsFormsDLLPath,	
                                        microsoftCSharpDLLPath,
                                        "System.dll"	
                                      };	
	   				
				// The old library is removed before the compiler writes its output to the same
				// path.
				if(File.Exists(proxyDLLPath))
					File.Delete(proxyDLLPath);
	   				
                CompileCodes(sourceCodes, assembliesReferenced, proxyDLLPath);
            }

            InitializeMethods(proxyDLLPath); 
		}

        static void InitializeMethods(string dllFile)
        {
            // Any load or lookup failure is thrown again with the DLL's path, out of the static
            // constructor.
            try
            {
                Assembly asm = Assembly.LoadFrom(dllFile);
                // Passing true makes a missing type throw here instead of returning null, so the
                // catch below wraps it.
                Type type = asm.GetType("Autodesk.SubassemblyComposer.CivilRuntime.ChannelDrain", true);
                _DrawMethod = type.GetMethod("Draw"); 
                _GetLogicalNamesMethod = type.GetMethod("GetLogicalNames"); 
                _GetInputParametersMethod = type.GetMethod("GetInputParameters"); 
                _GetOutputParametersMethod = type.GetMethod("GetOutputParameters"); 
                // The instance is created only after all four lookups have run.
                _subassemblyProxy = Activator.CreateInstance(type);
            }
            catch (Exception e)
            {
                throw new ApplicationException("Failed to load proxy DLL " + dllFile, e);
            }
        }

        static void CompileCodes(string sourceCodes,
                                 string[] assembliesReferenced,
                                 string outputDLLPath)
        {
            // The final argument asks the compiler to include debug information in the output at
            // outputDLLPath.
            CompilerParameters cp = new CompilerParameters(assembliesReferenced,
                                                       outputDLLPath, true);
            // Produces a library, not an executable.
            cp.GenerateExecutable = false;
            CSharpCodeProvider codeProvider = new CSharpCodeProvider();
            try
            {
                CompilerResults cr = codeProvider.CompileAssemblyFromSource(cp, sourceCodes);
                // Warnings alone do not stop the build; on errors, each CompilerError's text goes
                // on its own line of the message.
                if (cr.Errors.HasErrors)
                {
                    throw new ApplicationException("Failed to compile assembly from source!"
                        + Environment.NewLine + string.Join(Environment.NewLine, cr.Errors.Cast<CompilerError>()));
                }
            }
            finally
            {
                // Runs whether compilation succeeded or threw.
                if (codeProvider != null)
                    codeProvider.Dispose();
            }
        }

		public void Draw()
		{
			// Called with no arguments and the result discarded; an exception inside the proxy
			// arrives wrapped in a TargetInvocationException.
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
