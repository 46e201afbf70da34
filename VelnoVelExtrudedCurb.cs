/*
 * Loads a helper class library at type initialisation and forwards four parameterless calls to one
 * shared instance of a class inside it, found by reflection. The static constructor decides
 * whether the library must first be rebuilt. It is rebuilt from a text template in the
 * application's executable folder by filling in three placeholders and compiling it in memory with
 * CSharpCodeProvider. Every static field is filled by InitializeMethods before any instance
 * exists, so the public methods can assume that loading has already happened.
 */
using System;
using System.Reflection;
using System.CodeDom.Compiler;
using Microsoft.CSharp;
using System.IO;
using System.Windows.Forms;
using System.Linq;


namespace Subassembly {
    class VelnoVelExtrudedCurb
    {
        /// <summary>
        /// Set once the proxy library is loaded; a library that fails to load fails the static
        /// constructor.
        /// </summary>
        private static object _subassemblyProxy = null;
        private static MethodInfo _DrawMethod = null;
        private static MethodInfo _GetLogicalNamesMethod = null;
        private static MethodInfo _GetInputParametersMethod = null;
        private static MethodInfo _GetOutputParametersMethod = null;

        static VelnoVelExtrudedCurb()
        {
            string directoryName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string dllFile = Path.Combine(directoryName, "f2a630bc55024ea794ad5ed099ec3ebe_Proxy.dll");
            string exeDirectory = Path.GetDirectoryName(Application.ExecutablePath);
            string dllTemplateFile = Path.Combine(exeDirectory, "ProxyDllTemplate.tpl");

            // A rebuild is needed when the library is missing, or when the template's last write
            // time is strictly later than the library's. For example, a library written at 10:00
            // and a template saved at 10:05 is rebuilt, while equal times are not. If both files
            // are missing, reading the template throws and type initialisation fails.
            bool isRecompileNeeded = false;
            if (!File.Exists(dllFile))
            {
                isRecompileNeeded = true;
            }
            else if(File.Exists(dllTemplateFile))
            {
                DateTime dllWriteTime = File.GetLastWriteTime(dllFile);
                DateTime dllTemplateWriteTime = File.GetLastWriteTime(dllTemplateFile);
                if (dllWriteTime < dllTemplateWriteTime)
                {
                    isRecompileNeeded = true;
                }
            }
            else
            {
                // With an existing library but no template there is nothing to rebuild from, so
                // the existing library is loaded as it is.
                InitializeMethods(dllFile);
                return;
            }
            
            if (isRecompileNeeded) {
                string dllTemplateCodes = File.ReadAllText(dllTemplateFile);
                dllTemplateCodes = dllTemplateCodes.Replace("%SubassemblyClassName_Proxy%", "VelnoVelExtrudedCurb");
                dllTemplateCodes = dllTemplateCodes.Replace("%XamlFileName_Proxy%", "f2a630bc55024ea794ad5ed099ec3ebe");
                dllTemplateCodes = dllTemplateCodes.Replace("%Version_Proxy%", "12.0.1055.0");

                var winFormsDLL = "System.Windows.Forms.dll";
                var cSharpDLL = "Microsoft.CSharp.dll";
                var systemDLL = "System.dll";
                string[] assembliesReferenced =new string[]{winFormsDLL, cSharpDLL, systemDLL};

                // The old library is deleted before compiling. If compilation then fails, the
                // missing file forces another rebuild attempt on the next start.
                if (File.Exists(dllFile))
                {
                    File.Delete(dllFile);
                }
                CompileCodes(dllTemplateCodes, assembliesReferenced, dllFile);
            }

            
            InitializeMethods(dllFile);
        }

        static private void InitializeMethods(string dllFile)
        {
            // Any load, lookup or construction failure is thrown again with the DLL's path, out of
            // the static constructor.
            try
            {
                Assembly assembly = Assembly.LoadFrom(dllFile);
                // Passing true makes a missing type throw here, instead of returning null, so it
                // is reported through the wrapped exception below. A method name that GetMethod
                // does not find only leaves its own field null.
                Type type = assembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.VelnoVelExtrudedCurb", true);
               
                _DrawMethod = type.GetMethod("Draw");
                _GetLogicalNamesMethod = type.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = type.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = type.GetMethod("GetOutputParameters");

                _subassemblyProxy = Activator.CreateInstance(type);
            }
            catch (Exception e)
            {
                throw new System.ApplicationException("Failed to load proxy DLL " + dllFile, e);
            }
            
        }

        static private void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // The third argument asks for debug information. GenerateExecutable set to false
            // produces a class library rather than an executable.
            CompilerParameters compilerParam = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
            compilerParam.GenerateExecutable = false;

            using (CSharpCodeProvider provider = new CSharpCodeProvider())
            {
                CompilerResults compilerResults = provider.CompileAssemblyFromSource(compilerParam, new string[] {sourceCodes});
                // Only errors abort the build; warnings alone still leave a usable library. Each
                // compiler error goes on its own line of the exception message.
                if (compilerResults.Errors.HasErrors)
                {
                    throw new System.ApplicationException("Failed to compile assembly from source!" + Environment.NewLine + string.Join(Environment.NewLine, compilerResults.Errors.Cast<CompilerError>()));
                }
            }
        }


        #region Public Methods
        public void Draw()
        {
            // Each of these instance methods invokes the single shared static proxy with no
            // arguments and discards any return value. An exception thrown by the proxy reaches
            // callers wrapped by reflection.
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
        #endregion Public Methods
    }
}
