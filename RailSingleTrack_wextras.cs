/*
 * On first use, makes sure a compiled proxy library sits next to this assembly, then loads it and
 * binds four parameterless methods of one fixed type by reflection. The static constructor
 * rebuilds the library from a template in the application folder when the library is missing or
 * older than the template. CompileCodes builds it from the filled-in template text, and
 * InitializeMethods loads it and creates one proxy instance shared through static fields. The
 * public methods forward calls to that instance and discard any return value.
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
    internal class RailSingleTrack_wextras
    {
        private static object _subassemblyProxy = null;
        private static System.Reflection.MethodInfo _DrawMethod = null;
        private static System.Reflection.MethodInfo _GetLogicalNamesMethod = null;
        private static System.Reflection.MethodInfo _GetInputParametersMethod = null;
        private static System.Reflection.MethodInfo _GetOutputParametersMethod = null;
        static RailSingleTrack_wextras()
        {
            //Please do not modify the below lines
            string myDirectory = Path.GetDirectoryName( Assembly.GetExecutingAssembly().Location);
            string dllFile = Path.Combine(myDirectory ,"e2399c08a68e4f6e88048841f6cd580c_Proxy.dll");
            string applicationPath = Path.GetDirectoryName( Application.ExecutablePath);
            string templateFile = Path.Combine(applicationPath, "ProxyDllTemplate.tpl");
            bool needGenerateDll = false;
            // A missing library always forces a rebuild; an existing one is rebuilt only when the
            // template is present and newer.
            if (!File.Exists(dllFile))
                needGenerateDll = true;
            else if (File.Exists(templateFile))
            {
                DateTime dllFileModifiedTime = File.GetLastWriteTime(dllFile);
                DateTime templateFileModifiedTime = File.GetLastWriteTime(templateFile);
                // Strictly older only, so equal timestamps keep the existing library.
                if (dllFileModifiedTime < templateFileModifiedTime)
                    needGenerateDll = true;
            }
            else
            {
                // The library exists but the template does not, so nothing can be rebuilt; the
                // library is loaded as it is.
                InitializeMethods(dllFile);
                return;
            }

            if (needGenerateDll)
            {
                string sourceCodes = File.ReadAllText(templateFile);
                // Replace swaps every occurrence of each placeholder, filling in the class name,
                // the XAML file name and the version string.
                sourceCodes = sourceCodes.Replace("%SubassemblyClassName_Proxy%", "RailSingleTrack_wextras");
                sourceCodes = sourceCodes.Replace("%XamlFileName_Proxy%", "e2399c08a68e4f6e88048841f6cd580c");
                sourceCodes = sourceCodes.Replace("%Version_Proxy%", "17.2.0.0");
                    
                string[] assemblies = 
                {
                    "System.Windows.Forms.dll", 
                    "Microsoft.CSharp.dll", 
                    "System.dll",
                };
                    
                // Deleting first means a failed compile leaves no outdated library at this path,
                // and the exception from CompileCodes stops the constructor before
                // InitializeMethods runs.
                if (File.Exists(dllFile)) File.Delete(dllFile);
                CompileCodes(sourceCodes, assemblies, dllFile);
            }
            
            //Please do not modify the above lines
            
            InitializeMethods(dllFile);
        }
        
        private static void InitializeMethods(string dllFile)
        {
            // Any load, lookup or construction failure is thrown again with the DLL's path, out of
            // the static constructor.
            try
            {
                Assembly dll = Assembly.LoadFrom(dllFile);
                // Passing true makes GetType throw when the type is absent, and the catch below
                // wraps that.
                Type type = dll.GetType("Autodesk.SubassemblyComposer.CivilRuntime.RailSingleTrack_wextras", true);

              // GetMethod returns null when no public method has this name, so a missing method
              // shows up only when its wrapper is called.
              _DrawMethod = type.GetMethod("Draw");
              _GetLogicalNamesMethod = type.GetMethod("GetLogicalNames");
              _GetInputParametersMethod = type.GetMethod("GetInputParameters");
              _GetOutputParametersMethod = type.GetMethod("GetOutputParameters");
                // Because the fields are static, every wrapper instance shares this single proxy
                // object.
                _subassemblyProxy = Activator.CreateInstance(type);
            }
            catch(Exception e)
            {
                throw new ApplicationException("Failed to load proxy DLL " + dllFile, e);
            }
        }
        
        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // The third argument asks for debug information in the output library.
            CompilerParameters compilerParams = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
            compilerParams.GenerateExecutable = false;
          
            using (CSharpCodeProvider provider = new CSharpCodeProvider())
            {
                CompilerResults results = provider.CompileAssemblyFromSource(compilerParams, new[] { sourceCodes });
            
                // Only errors throw; warnings alone let the build pass, and each error's text is
                // joined onto its own line.
                if (results.Errors.HasErrors)
                    throw new ApplicationException("Failed to compile assembly from source!" + Environment.NewLine + string.Join(Environment.NewLine, results.Errors.Cast<CompilerError>()));
            }
        }
        
        /// <summary>
        /// Invoke gets null arguments, so the target method must take no parameters.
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
    }
}
