namespace Subassembly
{
    using System;
    using System.Reflection;
    using System.IO;
    using System.Windows.Forms;
    using System.CodeDom.Compiler;
    using Microsoft.CSharp;
    using System.Linq;

    /// <summary>
    /// Loads a compiled proxy library and forwards calls to it; the shared state is set once in the
    /// static constructor, on the first use of the type.
    /// </summary>
    class VelnoVelCurbE1
    {
      static object _subassemblyProxy = null;
      //all these method infos are owned by current app domain
      static MethodInfo _DrawMethod = null;
      
      static MethodInfo _GetLogicalNamesMethod = null;
      
      static MethodInfo _GetInputParametersMethod = null;
      
      static MethodInfo _GetOutputParametersMethod = null;
      

      static VelnoVelCurbE1()
      {
          //The template is inside mainfest factory code folder that is executable application's folder, instead of the same folder as current assembly
          string codeDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
          string proxyDllFile = Path.Combine(codeDirectory, "0bb862628a2a438689fdd63e83d18d90_Proxy.dll");
          string execDirectory = Path.GetDirectoryName(Application.ExecutablePath);
          string templateFile = Path.Combine(execDirectory, "ProxyDllTemplate.tpl");

          // Compiling is needed when the proxy dll is missing, or when the template was written
          // later than the dll.
          bool needCompiling = false;
          if(!File.Exists(proxyDllFile))
              needCompiling = true;
          else
          {
              // If the dll exists but the template does not, the dll is loaded as it is.
              if(File.Exists(templateFile))
              {
                  DateTime proxyDllFileModifiedDate = File.GetLastWriteTime(proxyDllFile);
                  DateTime templateFileModifiedDate = File.GetLastWriteTime(templateFile);

                  if(proxyDllFileModifiedDate < templateFileModifiedDate)
                      needCompiling = true;
              }
              else
              {
                  InitializeMethods(proxyDllFile);
                  return;//We don't have a template. So just load the dll and return
              }
          } 

          if(needCompiling)
          {
              // When the dll is missing, the template is read without an existence check, so a
              // missing template throws here and the type fails to initialize.
              string templateStr = File.ReadAllText(templateFile);
              //Replace class name. Make sure the name is different for different versions, because proxy dll is cached by .net.
              //Therefore, different method parameter list would cause failure
              string proxyCodeString = templateStr.Replace(@"%SubassemblyClassName_Proxy%", "VelnoVelCurbE1");

              // Replace the resource xaml filename.
              proxyCodeString = proxyCodeString.Replace(@"%XamlFileName_Proxy%", "0bb862628a2a438689fdd63e83d18d90");
              //Replace the targeted shape assembly version.  Make sure the name is different for different versions, because proxy dll is cached by .net. 
              //Therefore, different method parameter list would cause failure  
              proxyCodeString = proxyCodeString.Replace(@"%Version_Proxy%", "12.0.1055.0");

              string[] assembliesReferenced = {"System.Windows.Forms.dll", "Microsoft.CSharp.dll", "System.dll"};

              // The old dll is deleted first so a failed compile cannot leave a stale library to
              // be loaded.
              if(File.Exists(proxyDllFile))
                  File.Delete(proxyDllFile);

              CompileCodes(proxyCodeString, assembliesReferenced, proxyDllFile);
          }
          
          InitializeMethods(proxyDllFile);
      }
      
      private static void InitializeMethods(string dllFile)
      {
          // Any load, lookup or instantiation error is thrown again with the DLL's path, out of
          // the static constructor.
          try
          {
              Assembly shapeAssembly = Assembly.LoadFrom(dllFile);   

              // Passing true makes GetType throw if the type name in the compiled code differs.
              Type shapeType = shapeAssembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.VelnoVelCurbE1", true);
              _DrawMethod = shapeType.GetMethod("Draw");
              _GetLogicalNamesMethod = shapeType.GetMethod("GetLogicalNames");
              _GetInputParametersMethod = shapeType.GetMethod("GetInputParameters");
              _GetOutputParametersMethod = shapeType.GetMethod("GetOutputParameters");

              _subassemblyProxy = Activator.CreateInstance(shapeType);                        
          }
          catch(Exception e)
          {
              throw new System.ApplicationException("Failed to load proxy DLL " + dllFile, e);
          }       
      }
      
      private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
      {
          // The true argument includes debug information in the generated assembly written to
          // outputDLLPath.
          CompilerParameters cp = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
          cp.GenerateExecutable = false;
          using(CSharpCodeProvider cSharpCodeProvider = new CSharpCodeProvider())
          {
              CompilerResults results = cSharpCodeProvider.CompileAssemblyFromSource(cp, sourceCodes);
              if(results.Errors.HasErrors)
                 throw new System.ApplicationException("Failed to compile assembly from source!" + Environment.NewLine + string.Join(Environment.NewLine, results.Errors.Cast<CompilerError>()));
          }
      }

      /// <summary>
      /// Each forwarder passes no arguments, so it only matches proxy methods that take none.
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
