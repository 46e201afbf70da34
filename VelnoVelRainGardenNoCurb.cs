/*
 * Builds or reuses a proxy DLL beside the executing assembly, then forwards four parameterless
 * calls to an instance of a type loaded from it. The static constructor compiles the DLL from a
 * template in the application's folder when the DLL is missing or older than the template. If the
 * DLL exists and no template is found, it reuses the DLL as is. InitializeMethods then caches the
 * four MethodInfo objects and one proxy instance in static fields shared by every instance of this
 * class.
 */
using System;
using System.Windows.Forms;
using System.Reflection;
using System.IO;
using System.Linq;

namespace Subassembly
{
        internal class VelnoVelRainGardenNoCurb
        {

                #region Constructors

                /// <summary>
                /// Runs once, before the class is first used. Any exception thrown here surfaces
                /// wrapped in a TypeInitializationException, and the type stays unusable for the
                /// rest of the process.
                /// </summary>
                static VelnoVelRainGardenNoCurb()
                {
                        _subassemblyProxy = null;
                        _DrawMethod = null;
                        _GetLogicalNamesMethod = null;
                        _GetInputParametersMethod = null;
                        _GetOutputParametersMethod = null;

                        // The DLL sits next to this assembly, but the template is looked up beside
                        // the host executable, and these folders may differ.
                        var executingAssemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                        var dllFileName = "fc593879c62a4df5b9a67ca8272bfab0_Proxy.dll";
                        var pathToCreatedDLL = Path.Combine(executingAssemblyDir, dllFileName);

                        var appDir = Path.GetDirectoryName(Application.ExecutablePath);
                        var proxyDllTemplatePath = Path.Combine(appDir, "ProxyDllTemplate.tpl");

                        var compileNeeded = false;

                        // For example, a DLL written earlier than the template triggers a
                        // recompile; an equal or later write time reuses it.
                        if (!File.Exists(pathToCreatedDLL))
                        {
                                compileNeeded = true;
                        }
                        else
                        {
                                if (File.Exists(proxyDllTemplatePath))
                                {
                                        var createdDllDate = File.GetLastWriteTime(pathToCreatedDLL);
                                        var proxyTemplateDate = File.GetLastWriteTime(proxyDllTemplatePath);
                                        if (createdDllDate < proxyTemplateDate)
                                                compileNeeded = true;
                                }
                                else
                                {
                                        // Without a template there is nothing to compare dates
                                        // against, so the existing DLL is loaded directly, and the
                                        // return skips the load at the end.
                                        InitializeMethods(pathToCreatedDLL);
                                        return;
                                }
                        }

                        if (compileNeeded)
                        {
                                var sourceCodesTemplate = File.ReadAllText(proxyDllTemplatePath);
                                // Replace substitutes every occurrence of each placeholder, so the
                                // template may use them more than once.
                                var sourceCodes = sourceCodesTemplate.Replace("%SubassemblyClassName_Proxy%", "VelnoVelRainGardenNoCurb");
                                sourceCodes = sourceCodes.Replace("%XamlFileName_Proxy%", "fc593879c62a4df5b9a67ca8272bfab0");
                                sourceCodes = sourceCodes.Replace("%Version_Proxy%", "12.0.1055.0");
                                var assembliesReferenced = new[] { "System.Windows.Forms.dll", "Microsoft.CSharp.dll", "System.dll" };


                                // The old DLL is removed before compiling so the compiler writes
                                // the output to a free path.
                                if (File.Exists(pathToCreatedDLL))
                                        File.Delete(pathToCreatedDLL);

                                CompileCodes(sourceCodes, assembliesReferenced, pathToCreatedDLL);
                        }

                        InitializeMethods(pathToCreatedDLL);
                }

                static void InitializeMethods(string dllFile)
                {
                        try
                        {
                                // LoadFrom loads from the given path, and passing true makes
                                // GetType throw instead of returning null when the type name is
                                // not found.
                                var assembly = System.Reflection.Assembly.LoadFrom(dllFile);

                                var t = assembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.VelnoVelRainGardenNoCurb", true);

                                // GetMethod returns null when no public method has the name, which
                                // leaves that field null until its forwarding method is called.
                                _DrawMethod = t.GetMethod("Draw");
                                _GetLogicalNamesMethod = t.GetMethod("GetLogicalNames");
                                _GetInputParametersMethod = t.GetMethod("GetInputParameters");
                                _GetOutputParametersMethod = t.GetMethod("GetOutputParameters");

                                // CreateInstance requires a public parameterless constructor on
                                // the proxy type.
                                _subassemblyProxy = Activator.CreateInstance(t);
                        }
                        catch (Exception e)
                        {
                            // Every load or lookup failure is rethrown with the DLL path, and the
                            // cause is kept as the inner exception.
                            throw new ApplicationException("Failed to load proxy DLL " + dllFile, e);
                        }
                }

                static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
                {
                        // The third argument requests debug information, and GenerateExecutable
                        // set to false makes the output a library rather than a program.
                        var compileParams = new System.CodeDom.Compiler.CompilerParameters(assembliesReferenced, outputDLLPath, true);
                        compileParams.GenerateExecutable = false;
                        using (var cSharp = new Microsoft.CSharp.CSharpCodeProvider())
                        {
                                var cr = cSharp.CompileAssemblyFromSource(compileParams, new[] { sourceCodes });

                                // Only errors stop the build; warnings alone pass. Each error is
                                // listed on its own line in the message.
                                if (cr.Errors.HasErrors)
                                {                                        
                                        throw new ApplicationException("Failed to compile assembly from source!" + Environment.NewLine + string.Join(Environment.NewLine, cr.Errors.Cast<System.CodeDom.Compiler.CompilerError>()));
                                }
                        }
                }

                #endregion

                #region Methods

                /// <summary>
                /// The null argument list means the proxy method must take no parameters. Any
                /// exception it throws arrives wrapped in a TargetInvocationException.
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

                #endregion

                #region Variables

                /// <summary>
                /// One proxy instance serves every instance of this class.
                /// </summary>
                static object _subassemblyProxy;

                #endregion

                #region DynamicMethods

                static System.Reflection.MethodInfo _DrawMethod;               
                static System.Reflection.MethodInfo _GetLogicalNamesMethod;              
                static System.Reflection.MethodInfo _GetInputParametersMethod;               
                static System.Reflection.MethodInfo _GetOutputParametersMethod;           

                #endregion
        }
}
