// Stand-in for the CAD host's proxy template: each proxy fills in its class name, definition file
// name and version, and compiles this into its proxy library. Each call prints one line.
using System;

namespace Autodesk.SubassemblyComposer.CivilRuntime
{
    public class %SubassemblyClassName_Proxy%
    {
        public %SubassemblyClassName_Proxy%()
        {
        }

        public void Draw()
        {
            Console.WriteLine("%SubassemblyClassName_Proxy%.Draw %XamlFileName_Proxy%.xaml %Version_Proxy%");
        }

        public void GetLogicalNames()
        {
            Console.WriteLine("%SubassemblyClassName_Proxy%.GetLogicalNames %XamlFileName_Proxy%.xaml %Version_Proxy%");
        }

        public void GetInputParameters()
        {
            Console.WriteLine("%SubassemblyClassName_Proxy%.GetInputParameters %XamlFileName_Proxy%.xaml %Version_Proxy%");
        }

        public void GetOutputParameters()
        {
            Console.WriteLine("%SubassemblyClassName_Proxy%.GetOutputParameters %XamlFileName_Proxy%.xaml %Version_Proxy%");
        }
    }
}
