/*
 * Builds and loads a proxy assembly from a source template, then forwards calls to it through
 * reflection. The static constructor picks the proxy DLL beside this assembly and recompiles it
 * from the template beside the host executable when the DLL is missing or older than the template.
 * It then loads the DLL and caches one proxy instance and four MethodInfo objects in static
 * fields. The public methods only invoke those cached methods, so every DitchWithBerm instance
 * shares the same proxy object.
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
    internal class DitchWithBerm
    {
        /// <summary>
        /// Set once in the static constructor and shared by all instances; the method fields are
        /// used only by the forwarding methods below.
        /// </summary>
        private static object _subassemblyProxy;
        private static MethodInfo _DrawMethod;
        private static MethodInfo _GetLogicalNamesMethod;
        private static MethodInfo _GetInputParametersMethod;
        private static MethodInfo _GetOutputParametersMethod;
        static DitchWithBerm()
        {
            _subassemblyProxy = null;
            _DrawMethod = null;
            _GetLogicalNamesMethod = null;
            _GetInputParametersMethod = null;
            _GetOutputParametersMethod = null;

            // The DLL is looked for beside this assembly, but the template is looked for beside
            // the host executable, and these two folders can differ.
            string myDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // Check if the proxy DLL is already available
            string dllFile = Path.Combine(myDir, "c73ef217b2504e25b97e147e051c017a_Proxy.dll");

            string templateDir = Path.GetDirectoryName(Application.ExecutablePath);
            string templateFile = Path.Combine(templateDir, "ProxyDllTemplate.tpl");
            bool needCompile = false;
            // A missing DLL always leads to a compile; an existing DLL is recompiled only when the
            // template exists and is newer, and is loaded unchanged when there is no template.
            if (!File.Exists(dllFile))
            {
                needCompile = true;
            }
            else if (File.Exists(templateFile))
            {
                //recompile if the templateFile is newer than the dll
                DateTime dllLastWriteTime = File.GetLastWriteTime(dllFile);
                DateTime templateLastWriteTime = File.GetLastWriteTime(templateFile);
                // For example, a DLL written at 10:00 and a template written at 10:05 cause a
                // recompile, while equal times keep the DLL.
                if (dllLastWriteTime < templateLastWriteTime)
                {
                    needCompile = true;
                }
            }
            else
            {
                // When the proxy DLL exists but the template does not, it is loaded as it is.
                InitializeMethods(dllFile);
                return;
            }

            if (needCompile)
            {
                //create proxy dll from the template.
                string templateCodes = File.ReadAllText(templateFile);
                // Replace swaps every occurrence of each placeholder, so the template may use a
                // placeholder more than once.
                string sourceCodes = templateCodes.Replace("%SubassemblyClassName_Proxy%", "DitchWithBerm");
                sourceCodes = sourceCodes.Replace("%XamlFileName_Proxy%", "c73ef217b2504e25b97e147e051c017a");
                sourceCodes = sourceCodes.Replace("%Version_Proxy%", "10.4.524.0");

                string refDLL_Forms = "System.Windows.Forms.dll";
                string refDLL_CSharp = "Microsoft.CSharp.dll";
                string refDLL_System = "System.dll";

                // Only these three references reach the compiler, so template code that needs any
                // other assembly fails to compile.
                string[] assembliesReferenced = { refDLL_Forms, refDLL_CSharp, refDLL_System};

                // The stale DLL is removed first so the compiler can write its output to the same
                // path.
                if (File.Exists(dllFile))
                {
                    File.Delete(dllFile);
                }
                CompileCodes(sourceCodes, assembliesReferenced, dllFile);
            }
            InitializeMethods(dllFile);
        }
        
        private static void InitializeMethods(string dllFile)
        {
            // Any load, lookup or construction failure is thrown again with the DLL's path, out of
            // the static constructor.
            try
            {
                // Load the Target DLL
                Assembly dll = Assembly.LoadFrom(dllFile);
                // Get the class
                Type MyType = dll.GetType("Autodesk.SubassemblyComposer.CivilRuntime.DitchWithBerm", true);
                // Get Methods
                _DrawMethod = MyType.GetMethod("Draw");
                _GetLogicalNamesMethod = MyType.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = MyType.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = MyType.GetMethod("GetOutputParameters");

                //create the subassembly instance.
                _subassemblyProxy = Activator.CreateInstance(MyType);
            }
            catch (Exception e)
            {
                // Because this runs inside the static constructor, the runtime wraps this
                // exception in a TypeInitializationException, and later uses of the type fail too.
                throw new ApplicationException("Failed to load proxy DLL " + dllFile, e);
            }

        }

        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // The third argument asks the compiler for debug information; the DLL is written to
            // outputDLLPath.
            CompilerParameters cp = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
            cp.GenerateExecutable = false;

            using (CSharpCodeProvider csharpCP = new CSharpCodeProvider())
            {
                CompilerResults cr = csharpCP.CompileAssemblyFromSource(cp, sourceCodes);
                if (cr.Errors.HasErrors)
                {
                    // Each compiler error is placed on its own line after the header.
                    throw new ApplicationException("Failed to compile assembly from source!" + Environment.NewLine + string.Join(Environment.NewLine, cr.Errors.Cast<CompilerError>()));
                }
            }
        }

        /// <summary>
        /// Each forwarding method invokes its cached method with no arguments and discards any
        /// return value.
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
