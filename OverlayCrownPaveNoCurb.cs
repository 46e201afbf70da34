/*
 * Loads a proxy assembly from beside this one, first compiling it from a template in the host
 * executable's folder when the DLL is missing or older than that template. It then forwards four
 * parameterless calls to one shared proxy instance through reflection. The static constructor does
 * both steps once, before any member runs, and fills the static fields that every instance shares.
 * Compiling must finish before InitializeMethods loads the file, and a failure in either step is
 * thrown out of the static constructor.
 */
using System;
using System.Reflection;
using System.IO;
using System.Windows.Forms;
using System.CodeDom.Compiler;
using Microsoft.CSharp;
using System.Linq;

namespace Subassembly
{ 
  internal class OverlayCrownPaveNoCurb
  {
    /// <summary>
    /// Only one proxy object is created, in InitializeMethods, and all wrapper instances call into
    /// it.
    /// </summary>
    private static object _subassemblyProxy = null;
    private static MethodInfo _DrawMethod = null;
    private static MethodInfo _GetLogicalNamesMethod = null;
    private static MethodInfo _GetInputParametersMethod = null;
    private static MethodInfo _GetOutputParametersMethod = null;

    static OverlayCrownPaveNoCurb()
    {
      string assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
      string assemblyPath = Path.Combine(assemblyFolder, "9634ef6106d445e4beb1e70e8990a988_Proxy.dll");
      string executableFolder = Path.GetDirectoryName(Application.ExecutablePath);
      string templatePath = Path.Combine(executableFolder, "ProxyDllTemplate.tpl");
      bool rebuildAssembly = false;

      // A missing DLL always triggers a rebuild. An existing DLL is rebuilt only when the template
      // exists and was written later: a DLL written at 10:00 with a template written at 10:05 is
      // rebuilt.
      if (!File.Exists(assemblyPath))
        rebuildAssembly = true;
      else
      {
        if (File.Exists(templatePath))
        {
          DateTime assemblyDatetime = File.GetLastWriteTime(assemblyPath);
          DateTime templateDatetime = File.GetLastWriteTime(templatePath);
          
          if (assemblyDatetime < templateDatetime)
            rebuildAssembly = true;
        }
        else
          rebuildAssembly = false; // Use the previously generated code if we can't find the template file.
      }

      if (rebuildAssembly)
      {
        string templateCodes = File.ReadAllText(templatePath);
        // Replace swaps every occurrence of each placeholder, so the template may use a
        // placeholder more than once.
        string newSourceCodes = templateCodes.Replace("%SubassemblyClassName_Proxy%", "OverlayCrownPaveNoCurb");
        newSourceCodes = newSourceCodes.Replace("%XamlFileName_Proxy%", "9634ef6106d445e4beb1e70e8990a988");
        newSourceCodes = newSourceCodes.Replace("%Version_Proxy%", "17.2.0.0");
        string systemFormsDLLAssembly = "System.Windows.Forms.dll";
        string systemDLLAssembly = "System.dll";
        string microsoftCSharpDLLAssembly = "Microsoft.CSharp.dll";
        string[] assembliesReferenced = new string[] { systemFormsDLLAssembly, microsoftCSharpDLLAssembly, systemDLLAssembly };

        // If compiling then throws, no DLL is left at this path, so the next run of the static
        // constructor tries a rebuild again.
        if (File.Exists(assemblyPath))
          File.Delete(assemblyPath);

        CompileCodes(newSourceCodes, assembliesReferenced, assemblyPath);
      }
            
      InitializeMethods(assemblyPath);
    }

    private static void InitializeMethods(string dllFile)
    {
      // Any load or lookup failure is thrown again with the DLL's path, out of the static
      // constructor.
      try
      {
        Assembly loDllAssembly = Assembly.LoadFrom(dllFile);
        // Passing true makes a missing class throw here, and the catch below wraps that exception.
        Type loClassType = loDllAssembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.OverlayCrownPaveNoCurb", true);

        _DrawMethod = loClassType.GetMethod("Draw");
        _GetLogicalNamesMethod = loClassType.GetMethod("GetLogicalNames");
        _GetInputParametersMethod = loClassType.GetMethod("GetInputParameters");
        _GetOutputParametersMethod = loClassType.GetMethod("GetOutputParameters");
 
        // The proxy class needs a public parameterless constructor for this call to succeed.
        _subassemblyProxy = Activator.CreateInstance(loClassType);
      }
      catch (Exception e)
      {
        throw new ApplicationException("Failed to load proxy DLL " + dllFile, e);
      }
    }


    private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
    {
      // The third argument asks the compiler to include debug information, and GenerateExecutable
      // false produces a library.
      CompilerParameters loParameters = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
      loParameters.GenerateExecutable = false;

      using (CSharpCodeProvider loCompiler = new CSharpCodeProvider())
      {
        CompilerResults loCompiled = loCompiler.CompileAssemblyFromSource(loParameters, new string[] { sourceCodes });
        if (loCompiled.Errors.HasErrors)
        {
          // Each compiler error is turned into text through its ToString and written on its own
          // line.
          throw new ApplicationException("Failed to compile assembly from source!" + Environment.NewLine + string.Join(Environment.NewLine, loCompiled.Errors.Cast<CompilerError>()));
        }
      }
    }

    /// <summary>
    /// Each wrapper invokes its matching proxy method with no arguments and drops any return value.
    /// An exception thrown by the proxy arrives wrapped in a TargetInvocationException.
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
