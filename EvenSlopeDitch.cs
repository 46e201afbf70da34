using System;
using System.IO;
using System.Reflection;
using System.Linq;

namespace Subassembly
{
    // default namespace is "Autodesk.SubassemblyComposer.CivilRuntime", but it could be changed by the user or according to VisualStudio Project.
    internal class EvenSlopeDitch
    {
        /// <summary>
        /// All members are static and set once by the static constructor; every instance shares one
        /// proxy object.
        /// </summary>
        private static object _subassemblyProxy = null;
        private static MethodInfo _DrawMethod = null; 
        private static MethodInfo _GetLogicalNamesMethod = null; 
        private static MethodInfo _GetInputParametersMethod = null; 
        private static MethodInfo _GetOutputParametersMethod = null; 

        static EvenSlopeDitch()
        {
            // The proxy DLL is kept beside this assembly, while the template is read from the host
            // executable's folder.
            var AssemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            
            var dllFileName = "7fcf0be58fcc40ef957e63ec5c9c287c_Proxy.dll";
            var dllFilePath = Path.Combine(AssemblyPath, dllFileName);

            var appPath = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
            var templateFile = Path.Combine(appPath, "ProxyDllTemplate.tpl");
            
            // compile C# codes into a dll if:
            // (1) The dll File doesn't exist.
            // (2) The dll File exists, but the template file is more recent than the dll File.
            bool regenerate = false;
            // A missing DLL is rebuilt even when the template is also missing; ReadAllText below
            // then throws from the static constructor, which surfaces as a
            // TypeInitializationException on every later use of this type.
            if (!File.Exists(dllFilePath))
                regenerate = true;
            else if (File.Exists(templateFile)) // while couldn't find the proxy template file, that means user want to use the dll directly.
            {
                var dllWriteTime = File.GetLastWriteTime(dllFilePath);
                var templateWriteTime = File.GetLastWriteTime(templateFile);
                // Rebuild only when the template's last-write time is strictly later; equal
                // timestamps keep the existing DLL.
                if (dllWriteTime < templateWriteTime)
                    regenerate = true;
            }
            else
            {
                // With a DLL present but no template, the existing DLL is loaded as it is.
                InitializeMethods(dllFilePath);
                return;
            }

            if (regenerate)    // build the dll file
            {
                string sourceCodes = File.ReadAllText(templateFile);
                // CodeTemplate contains %PlaceHolder% need to replace, and then output into c# files.
                sourceCodes = sourceCodes.Replace("%SubassemblyClassName_Proxy%", "EvenSlopeDitch");
                // Placeholders are replaced by plain text, so a placeholder missing from the
                // template simply stays unchanged.
                sourceCodes = sourceCodes.Replace("%XamlFileName_Proxy%", "7fcf0be58fcc40ef957e63ec5c9c287c");
                sourceCodes = sourceCodes.Replace("%Version_Proxy%", "17.2.0.0");  

                ///////////////////compile codes into a dll file/////////////////////////////

                string[] assembliesReferenced = new string[] { "System.Windows.Forms.dll", "Microsoft.CSharp.dll", "System.dll" };

                // The old DLL is removed before compiling, so a failed compile leaves no DLL and
                // the next load takes the "missing DLL" branch again.
                if (File.Exists(dllFilePath))
                   File.Delete(dllFilePath);
                CompileCodes(sourceCodes, assembliesReferenced, dllFilePath);
            }  
             
            // intialize methods
            InitializeMethods(dllFilePath);
        }

        private static void InitializeMethods(string dllFile)
        {
            try
            {
                Assembly asm = Assembly.LoadFrom(dllFile);
                // The type name is fixed here, independent of the namespace in the template;
                // passing true makes a missing type throw, which the catch below throws again
                // with the DLL's path.
                Type proxyClass = asm.GetType("Autodesk.SubassemblyComposer.CivilRuntime.EvenSlopeDitch",true);
                _DrawMethod = proxyClass.GetMethod("Draw"); 
                _GetLogicalNamesMethod = proxyClass.GetMethod("GetLogicalNames"); 
                _GetInputParametersMethod = proxyClass.GetMethod("GetInputParameters"); 
                _GetOutputParametersMethod = proxyClass.GetMethod("GetOutputParameters"); 
                // The instance is created last, so any earlier failure leaves _subassemblyProxy
                // null as well.
                _subassemblyProxy = Activator.CreateInstance(proxyClass);    
 
            }
            catch(Exception e)
            {
                throw new ApplicationException("Failed to load proxy DLL " + dllFile, e);
            }
        }

        /// <summary>
        /// Compile and build C# code into dll assembly.
        /// </summary>
        /// <param name="sourceCodes">csharp source codes</param>
        /// <param name="assembliesReferenced">assemblies referenced</param>
        /// <param name="outputDLLPath">Output path of dll assembly</param>
        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // The third argument asks for debug information in the output.
            var parameters = new System.CodeDom.Compiler.CompilerParameters(assembliesReferenced, outputDLLPath, true);
            parameters.GenerateExecutable = false;
            using (var comp = new Microsoft.CSharp.CSharpCodeProvider())
            {
                var compilerResult = comp.CompileAssemblyFromSource(parameters, sourceCodes); 
                if (compilerResult.Errors.HasErrors)
                {
                    // HasErrors ignores warnings, so a build with warnings only still succeeds.
                    throw new ApplicationException("Failed to compile assembly from source!" + Environment.NewLine + string.Join(Environment.NewLine, compilerResult.Errors.Cast<System.CodeDom.Compiler.CompilerError>()));
                }
            }
        }
 
        
        /// <summary>
        /// <para type="description">Implementation method of Draw in XAML</para>
        /// </summary>
        public void Draw() 
        {
            
            // Call Draw method of proxy class
            _DrawMethod.Invoke(_subassemblyProxy, null);
        }
        

        /// <summary>
        /// <para type="description">Implementation method of GetLogicalNames in XAML</para>
        /// </summary>
        public void GetLogicalNames() 
        {
            
            // Call GetLogicalNames method of proxy class
            _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
        }
        

        /// <summary>
        /// <para type="description">Implementation method of GetOutputParameters in XAML</para>
        /// </summary>
        public void GetOutputParameters() 
        {
            
            // Call GetOutputParameters method of proxy class
            _GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
        }
        

        /// <summary>
        /// <para type="description">Implementation method of GetInputParameters in XAML</para>
        /// </summary>
        public void GetInputParameters() 
        {
            
            // Call GetInputParameters method of proxy class
            _GetInputParametersMethod.Invoke(_subassemblyProxy, null);
        }
        
        
    }
}
