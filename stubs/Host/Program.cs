// Stand-in for the CAD host: loads the subassembly library and calls each named subassembly the
// way the host does. Usage: Host.exe <path of Subassembly.dll> <Name> [<Name> ...]
using System;
using System.Reflection;

namespace Host
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            Assembly library = Assembly.LoadFrom(args[0]);
            for (int i = 1; i < args.Length; i++)
            {
                Type type = library.GetType("Subassembly." + args[i], true);
                object subassembly = Activator.CreateInstance(type, true);
                foreach (string call in new[] { "GetInputParameters", "GetOutputParameters", "GetLogicalNames", "Draw" })
                {
                    type.GetMethod(call).Invoke(subassembly, null);
                }
            }
        }
    }
}
