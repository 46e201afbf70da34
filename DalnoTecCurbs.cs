namespace Subassembly
{
/// <summary>
/// A proxy class to call functions defined in DalnoTecCurbs
/// </summary>
internal class DalnoTecCurbs
  {

    /// <summary>
    /// An object of the DalnoTecCurbs class defined in the generated assembly
    /// </summary>
    private static object _subassemblyProxy = null;

    /// <summary>
    /// The function pointer which point to the function named 'Draw' in DalnoTecCurbs
    /// </summary>
    private static System.Reflection.MethodInfo _DrawMethod = null;

    /// <summary>
    /// The function pointer which point to the function named 'GetLogicalNames' in DalnoTecCurbs
    /// </summary>
    private static System.Reflection.MethodInfo _GetLogicalNamesMethod = null;

    /// <summary>
    /// The function pointer which point to the function named 'GetInputParameters' in DalnoTecCurbs
    /// </summary>
    private static System.Reflection.MethodInfo _GetInputParametersMethod = null;

    /// <summary>
    /// The function pointer which point to the function named 'GetOutputParameters' in DalnoTecCurbs
    /// </summary>
    private static System.Reflection.MethodInfo _GetOutputParametersMethod = null;

    /// <summary>
    /// Static constructor of the DalnoTecCurbs, this function is to
    /// initialize the DalnoTecCurbs object and its functions' pointers defined in the generated assembly.
    /// </summary>
    static DalnoTecCurbs()
    {
      //
      // Get the directory of current assembly
      //
      string currentDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

      //
      // The file include the definition of DalnoTecCurbs
      //
      string dllFile = System.IO.Path.Combine(currentDir, "38d1498e81934d62b304f4b04111c14c_Proxy.dll");

      //
      // The content of proxy class is generated via a template file, in because of the limitation of Civil3d's subassembly dependency. we have to copy the template file to other location due to subassembly target and bin folder can't be seen by each other.
      //
      string proxyClassTemplateDir = System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
      // The template is read from the host application's executable folder, not from this
      // assembly's folder, because the two folders cannot see each other.
      string proxyClassTemplatePath = System.IO.Path.Combine(proxyClassTemplateDir, "ProxyDllTemplate.tpl");

      //
      // Generate the dll file in case it is not existed or the subassembly is changed.
      //
      bool needToGenerate = false;
      // A missing library is always regenerated. If the template is also missing, ReadAllText
      // below throws and the static constructor fails, which makes this type unusable for the rest
      // of the process.
      if (!System.IO.File.Exists(dllFile))
      {
        needToGenerate = true;
      }
      else if (!System.IO.File.Exists(proxyClassTemplatePath))
      {
        InitializeMethods(dllFile);
        return;
      }
      else
      {
        System.DateTime dllFileLastWriteTime = System.IO.File.GetLastWriteTime(dllFile);
        System.DateTime templateFileLastWriteTime = System.IO.File.GetLastWriteTime(proxyClassTemplatePath);
        // The library is rebuilt only when the template is strictly newer. With equal timestamps
        // the existing library is kept, so replacing the template with a same-timestamp copy does
        // not trigger a rebuild.
        if (dllFileLastWriteTime < templateFileLastWriteTime)
        {
          needToGenerate = true;
        }
      }

      if (needToGenerate)
      {
        //
        // Generate the dll file
        //
        string proxyCodesTemplate = System.IO.File.ReadAllText(proxyClassTemplatePath);

        // These placeholders are replaced by exact, case-sensitive text. A token spelled
        // differently in the template stays in the source, where it most likely causes a compile
        // error.
        string proxyCodes = proxyCodesTemplate.Replace("%SubassemblyClassName_Proxy%","DalnoTecCurbs");
        proxyCodes = proxyCodes.Replace("%XamlFileName_Proxy%","38d1498e81934d62b304f4b04111c14c");
        proxyCodes = proxyCodes.Replace("%Version_Proxy%","12.0.1055.0");

        string[] assembliesReferenced = { "System.Windows.Forms.dll", "Microsoft.CSharp.dll", "System.dll" };

        // The old library is deleted before compiling. If compilation then fails, no library is
        // left behind, so the next process that loads this type tries to generate it again.
        if (System.IO.File.Exists(dllFile))
        {
          System.IO.File.Delete(dllFile);
        }

        CompileCodes(proxyCodes, assembliesReferenced, dllFile);
      }

      //
      // Initialize the function pointers.
      //
      InitializeMethods(dllFile);
    }

    /// <summary>
    /// To initialize all function pointers defined in the generated assembly
    /// </summary>
    /// <param name="dllFile">The file include the output subassembly definition</param>
    private static void InitializeMethods(string dllFile)
    {
      // Any load failure is thrown again with the DLL's path. GetMethod returns null for a
      // missing name and throws AmbiguousMatchException for an overloaded one, and that exception
      // is thrown again the same way.
      try
      {
        //
        // Get the assembly
        //
        System.Reflection.Assembly subassemblyAssembly = System.Reflection.Assembly.LoadFrom(dllFile);

        //
        // Get the class
        //
        System.Type subassemblyType = subassemblyAssembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.DalnoTecCurbs", true);

        //
        // Get the functions pointers
        //
        _DrawMethod = subassemblyType.GetMethod("Draw");
        _GetLogicalNamesMethod = subassemblyType.GetMethod("GetLogicalNames");
        _GetInputParametersMethod = subassemblyType.GetMethod("GetInputParameters");
        _GetOutputParametersMethod = subassemblyType.GetMethod("GetOutputParameters");

        //
        // Create the object DalnoTecCurbs
        //
        _subassemblyProxy = System.Activator.CreateInstance(subassemblyType);
      }
      catch (System.Exception e)
      {
        throw new System.ApplicationException("Failed to load proxy DLL " + dllFile, e);
      }
    }

    /// <summary>
    /// To compile source codes a binary dll file.
    /// </summary>
    /// <param name="sourceCodes">The source codes to be compiled</param>
    /// <param name="assembliesReferenced">The dll files is reference by the source codes.</param>
    /// <param name="outputDLLPath">The generated dll file path.</param>
    private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
    {
      //
      // Rebuild the parameters.
      //
      System.CodeDom.Compiler.CompilerParameters compilerParameters = new System.CodeDom.Compiler.CompilerParameters(assembliesReferenced, outputDLLPath, true);
      // The third constructor argument turns on debug information. This line makes the output a
      // library instead of an executable.
      compilerParameters.GenerateExecutable = false;

      // 
      // Compile the source codes
      //
      using (Microsoft.CSharp.CSharpCodeProvider csharpCodeProvider = new Microsoft.CSharp.CSharpCodeProvider())
      {
        System.CodeDom.Compiler.CompilerResults compilerResult = csharpCodeProvider.CompileAssemblyFromSource(compilerParameters, sourceCodes);
        if (compilerResult.Errors.HasErrors)
        {
          // A failed compile throws out of the static constructor, so later uses of this type fail
          // with TypeInitializationException.
          throw new System.ApplicationException("Failed to compile assembly from source!" + System.Environment.NewLine + string.Join(System.Environment.NewLine, System.Linq.Enumerable.Cast<System.CodeDom.Compiler.CompilerError>(compilerResult.Errors)));
        }
      }
    }

    /// <summary>
    /// To define how the generated dll does when Draw is called.
    /// </summary>
    public void Draw()
    {
      // The call passes no arguments, so Draw in the generated type must take no parameters.
      _DrawMethod.Invoke(_subassemblyProxy, null);
    }

    /// <summary>
    /// To define how the generated dll applies the logical names
    /// </summary>
    public void GetLogicalNames()
    {
      // As with Draw, the target method must take no parameters and must already have been
      // resolved.
      _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
    }

    /// <summary>
    /// To define how the generated dll applies the output parameters
    /// </summary>
    public void GetOutputParameters()
    {
      _GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
    }

    /// <summary>
    /// To define how the generated dll applies the input parameters
    /// </summary>
    public void GetInputParameters()
    {
      _GetInputParametersMethod.Invoke(_subassemblyProxy, null);
    }
  }
}
