/*
 * Wraps a proxy DLL that sits next to this assembly: it compiles the DLL from a template when
 * needed, then reaches it only through reflection. The static constructor chooses whether to
 * rebuild, CompileCodes builds the DLL, and InitializeMethods loads it, creates one shared
 * instance and caches four method handles. The public wrappers forward each call to that shared
 * instance.
 */
using System;
using System.Reflection;
using System.IO;
using System.Windows.Forms;
using System.Linq;

namespace Subassembly {
internal class PermeablePavement {

  /// <summary>
  /// Built once when the type initialises. Every instance of this class forwards its calls to this
  /// same object.
  /// </summary>
  private static object _subassemblyProxy;
  private static System.Reflection.MethodInfo _DrawMethod, _GetLogicalNamesMethod, _GetInputParametersMethod, _GetOutputParametersMethod;
  
  static PermeablePavement() {
  _subassemblyProxy = null;
  _DrawMethod = null;
  _GetLogicalNamesMethod = null;
  _GetInputParametersMethod = null;
  _GetOutputParametersMethod = null;

  string assemblyPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
  string targetDLL = System.IO.Path.Combine(assemblyPath, "b923d60bd07f42edbfd2d967657e1c1a_Proxy.dll");

  string exePath = System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
  string proxyTemplateFile = System.IO.Path.Combine(exePath, "ProxyDllTemplate.tpl");

  // Rebuild if the DLL is missing, or if the template was written after the DLL (for example, DLL
  // at 09:00 and template at 10:00).
  bool isNeedCompile = false;
  if (!System.IO.File.Exists(targetDLL))
  isNeedCompile = true;
  else if (System.IO.File.Exists(proxyTemplateFile)) {
  DateTime dllTime = System.IO.File.GetLastWriteTime(targetDLL);
  DateTime templateTime = System.IO.File.GetLastWriteTime(proxyTemplateFile);
  if (dllTime < templateTime)
  isNeedCompile = true;
  }
  else {
  // With a DLL present but no template, no rebuild is possible, so the existing DLL is loaded as
  // it is.
  InitializeMethods(targetDLL);
  return; //we can not re-compile dll, so bypass it.
  }

  if (isNeedCompile) {
  string sourceCodes = System.IO.File.ReadAllText(proxyTemplateFile);
  // Fills the template's placeholders so the compiled type and resource names match this
  // subassembly.
  sourceCodes = sourceCodes.Replace("%SubassemblyClassName_Proxy%", "PermeablePavement");
  sourceCodes = sourceCodes.Replace("%XamlFileName_Proxy%", "b923d60bd07f42edbfd2d967657e1c1a");
  sourceCodes = sourceCodes.Replace("%Version_Proxy%", "12.0.1055.0");

  string windowsFormsDll = "System.Windows.Forms.dll";
  string cs_dll = "Microsoft.CSharp.dll";
  string systemDll = "System.dll";
  string[] assembliesReferenced = new string[]{ windowsFormsDll, cs_dll, systemDll };

  // Removes the old DLL first, so the compiler writes to a free path.
  if (System.IO.File.Exists(targetDLL))
  System.IO.File.Delete(targetDLL);

  CompileCodes(sourceCodes, assembliesReferenced, targetDLL);
  }

  InitializeMethods(targetDLL);
  }

  private static void InitializeMethods(string dllFile) {
  try {
  System.Reflection.Assembly an_assembly = System.Reflection.Assembly.LoadFrom(dllFile);
  // Passing true makes GetType throw when the type is absent. The catch below wraps that error,
  // and any load failure, with the DLL path.
  Type type = an_assembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.PermeablePavement", true);
  _DrawMethod = type.GetMethod("Draw");
  _GetLogicalNamesMethod = type.GetMethod("GetLogicalNames");
  _GetInputParametersMethod = type.GetMethod("GetInputParameters");
  _GetOutputParametersMethod = type.GetMethod("GetOutputParameters");

  _subassemblyProxy = Activator.CreateInstance(type);
  }
  catch (System.Exception e) { throw new System.ApplicationException("Failed to load proxy DLL " + dllFile, e); }
  }

  private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath) {
  // The third argument asks the compiler for debug information.
  System.CodeDom.Compiler.CompilerParameters objCompilerParameters = new System.CodeDom.Compiler.CompilerParameters(assembliesReferenced, outputDLLPath, true);
  objCompilerParameters.GenerateExecutable = false;

  using (Microsoft.CSharp.CSharpCodeProvider objCSharpCodeProvider = new Microsoft.CSharp.CSharpCodeProvider()) {
  System.CodeDom.Compiler.CompilerResults cr = objCSharpCodeProvider.CompileAssemblyFromSource(objCompilerParameters, new string[] { sourceCodes });
  // All compiler errors are joined, one per line, into the exception message.
  if (cr.Errors.HasErrors)
  throw new System.ApplicationException("Failed to compile assembly from source!" + Environment.NewLine + string.Join(Environment.NewLine, cr.Errors.Cast<System.CodeDom.Compiler.CompilerError>()));
  }
  }

  /// <summary>
  /// Invokes with no arguments. Any return value is dropped.
  /// </summary>
  public void Draw() { _DrawMethod.Invoke(_subassemblyProxy, null); }

  public void GetLogicalNames() { _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null); }

  public void GetOutputParameters() { _GetOutputParametersMethod.Invoke(_subassemblyProxy, null); }

  public void GetInputParameters() { _GetInputParametersMethod.Invoke(_subassemblyProxy, null); }

  }   // end of class
}   // end of namespace
