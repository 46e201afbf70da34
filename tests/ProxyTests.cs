/*
 * Checks the proxy libraries that Host.exe builds from a template, one per subassembly listed
 * here, by giving each test fresh host and library folders and running the host under mono in a
 * child process. Each test runs the host with class names, then checks the printed lines, the exit
 * code and whether a "<definition>_Proxy.dll" file exists for each name. Between runs, tests age
 * write times, edit the template or delete it to force reuse, rebuild, compile failure or
 * fallback. The constructor must copy the binaries before any run, and Dispose removes the whole
 * temporary tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Subassembly.Tests
{
    /// <summary>
    /// A proxy's static constructor runs once a process, so each test lays out its own host and
    /// library folders and runs the host stand-in in a child process.
    /// </summary>
    public class ProxyTests : IDisposable
    {
        // Class name, definition file name and version, as each proxy file states them.
        private static readonly string[][] Subassemblies =
        {
            new[] { "BasicBench", "9b89e9dacdbb4ae2b2f1478f21462c60", "17.2.0.0" },
            new[] { "InfiltrationTrench", "c52ea6d17f0b487aad425f7453ecb73f", "12.0.1055.0" },
            new[] { "ChannelDrain", "5fb3d315bd164356953611bf8a31e1a3", "12.0.1055.0" },
            new[] { "DalnoTecCurbs", "38d1498e81934d62b304f4b04111c14c", "12.0.1055.0" },
            new[] { "VegetatedFilterStrip", "68053e6fe2c8482d8d62ba8e62ea2f77", "12.0.1055.0" },
            new[] { "VelnoVelExtrudedCurb", "f2a630bc55024ea794ad5ed099ec3ebe", "12.0.1055.0" },
            new[] { "VelnoVelRainGardenNoCurb", "fc593879c62a4df5b9a67ca8272bfab0", "12.0.1055.0" },
            new[] { "OverlayCrownPaveNoCurb", "9634ef6106d445e4beb1e70e8990a988", "17.2.0.0" },
            new[] { "StructuralSteelPlateVehicularUndercrossing", "5fcf1a77f1e84801851ffc99881c4603", "10.5.604.0" },
            new[] { "VelnoVelRainGardenV", "e9da9dacb3fa4f63a2258f9db9a1feb3", "12.0.1055.0" },
            new[] { "Driveway", "a4bd88624fa940be8e3296706f817676", "12.0.1055.0" },
            new[] { "ShoulderRoundedTarget", "3db73b04807246a594003d06af1dcf05", "17.2.0.0" },
            new[] { "PermeablePavement", "b923d60bd07f42edbfd2d967657e1c1a", "12.0.1055.0" },
            new[] { "RockRetainingWall", "0756d009fcca4f4b82e2de064316bccc", "12.0.1055.0" },
            new[] { "EvenSlopeDitch", "7fcf0be58fcc40ef957e63ec5c9c287c", "17.2.0.0" },
            new[] { "CurbWallRadius", "6f39431b5b694bae8deb7e88e33a1432", "17.2.0.0" },
            new[] { "ShoulderBacking", "84de1cb4d4f44dd2bca460e50ebd0e75", "12.0.1055.0" },
            new[] { "BasicBenchTargetElevations", "4921013931484f019b783cb3309f98f2", "17.2.0.0" },
            new[] { "ReinforcedConcreteCribWall", "f038dfe3b6ca4fd2b79d2a9ea409e1f3", "12.0.1055.0" },
            new[] { "BasicBenchWithOverExcavation", "0795d81fb0a04d2bbefda1381d435231", "17.2.0.0" },
            new[] { "APWA_Curbs", "420dd00b202e4d16bf952fcc63d338f5", "12.0.1055.0" },
            new[] { "VelnoVelCurbE1", "0bb862628a2a438689fdd63e83d18d90", "12.0.1055.0" },
            new[] { "VelnoVelBasicDaylight", "bcbbb793dd644dd7b118614f2d89ad92", "12.0.1055.0" },
            new[] { "GabionWall", "6f0e3168a6fd426dbe34ef7bab1ba6d7", "12.0.1055.0" },
            new[] { "RailSingleTrack_wextras", "e2399c08a68e4f6e88048841f6cd580c", "17.2.0.0" },
            new[] { "DitchWithBerm", "c73ef217b2504e25b97e147e051c017a", "10.4.524.0" },
            new[] { "LaneWithMarkedPoint", "b99c3e781bf841fe9eabb5f476bae9fa", "12.0.1055.0" },
            new[] { "RailDoubleTrack_wextras", "01fe93bff7094a5e8884f25ec2720a15", "17.2.0.0" },
            new[] { "BasicBenchTargetElevation", "dc391f19cfa34500944a5632e3ceb881", "17.2.0.0" },
        };

        /// <summary>
        /// Run passes names in this order, so AssertAnswers expects the answers in the same order.
        /// </summary>
        private static readonly string[] AllNames = Subassemblies.Select(s => s[0]).ToArray();
        /// <summary>
        /// A fixed earlier time put on files so proxy and template ages can be ordered; tests
        /// compare against this value, never against the clock.
        /// </summary>
        private static readonly DateTime Past = new DateTime(2020, 1, 1);

        /// <summary>
        /// Wraps each name in a one-item row for MemberData, so each theory runs once per
        /// subassembly.
        /// </summary>
        public static IEnumerable<object[]> Names => AllNames.Select(name => new object[] { name });

        /// <summary>
        /// A random folder under the temp path keeps every test instance's files apart.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string _host;
        private readonly string _library;
        private readonly string _template;

        public ProxyTests()
        {
            // The test output folder must hold Host.exe, the template and Subassembly.dll;
            // File.Copy throws if one is missing, so the test fails before it starts.
            string output = AppDomain.CurrentDomain.BaseDirectory;
            _host = Directory.CreateDirectory(Path.Combine(_root, "host")).FullName;
            _library = Directory.CreateDirectory(Path.Combine(_root, "library")).FullName;
            // The template sits beside Host.exe, and tests edit or delete it here to steer the
            // next run.
            _template = Path.Combine(_host, "ProxyDllTemplate.tpl");
            File.Copy(Path.Combine(output, "Host.exe"), Path.Combine(_host, "Host.exe"));
            File.Copy(Path.Combine(output, "ProxyDllTemplate.tpl"), _template);
            File.Copy(Path.Combine(output, "Subassembly.dll"), Path.Combine(_library, "Subassembly.dll"));
        }

        public void Dispose()
        {
            // The recursive delete also removes the proxy libraries the runs generated.
            Directory.Delete(_root, true);
        }

        [Fact]
        public void EachSubassemblyAnswersThroughItsOwnProxyLibrary()
        {
            // The empty marker means every answer must come from the unedited template.
            AssertAnswers(Run(AllNames), "", AllNames);

            foreach (string[] subassembly in Subassemblies)
                Assert.True(File.Exists(ProxyLibrary(subassembly[0])), subassembly[0]);
        }

        [Fact]
        public void ProxyLibraryNotOlderThanTemplateIsReused()
        {
            // The first run builds every proxy; giving template and proxies the same time leaves
            // no proxy older than the template.
            Run(AllNames);
            File.SetLastWriteTime(_template, Past);
            foreach (string name in AllNames)
                File.SetLastWriteTime(ProxyLibrary(name), Past);

            AssertAnswers(Run(AllNames), "", AllNames);

            // An unchanged write time shows the host loaded each library rather than writing it
            // again.
            foreach (string name in AllNames)
                Assert.Equal(Past, File.GetLastWriteTime(ProxyLibrary(name)));
        }

        [Fact]
        public void TemplateNewerThanProxyLibraryRebuildsIt()
        {
            // Proxies are aged while rewriting the template gives it a current time, so each proxy
            // is older. The inserted "rebuilt " then shows up only in answers from rebuilt
            // proxies.
            Run(AllNames);
            foreach (string name in AllNames)
                File.SetLastWriteTime(ProxyLibrary(name), Past);
            File.WriteAllText(_template, File.ReadAllText(_template).Replace(".xaml ", ".xaml rebuilt "));

            AssertAnswers(Run(AllNames), "rebuilt ", AllNames);
        }

        [Theory]
        [MemberData(nameof(Names))]
        public void TemplateThatDoesNotCompileFailsUntilMended(string name)
        {
            // The original text is kept for restoring. Aging the proxy forces a rebuild, and the
            // appended "}" makes the source fail to compile, which must leave no proxy file
            // behind. Restoring the text must then give normal answers again.
            string template = File.ReadAllText(_template);
            Run(name);
            File.SetLastWriteTime(ProxyLibrary(name), Past);
            File.WriteAllText(_template, template + "}");

            var broken = Run(name);
            Assert.NotEqual(0, broken.ExitCode);
            Assert.Contains("Failed to compile assembly from source!", broken.Output);
            Assert.False(File.Exists(ProxyLibrary(name)));

            File.WriteAllText(_template, template);
            AssertAnswers(Run(name), "", name);
        }

        [Theory]
        [MemberData(nameof(Names))]
        public void NeitherTemplateNorProxyLibraryFailsInTypeInitializer(string name)
        {
            // With no template and no earlier run there is no proxy to load, so the named class's
            // static constructor fails.
            File.Delete(_template);

            var run = Run(name);

            Assert.NotEqual(0, run.ExitCode);
            Assert.Contains("The type initializer for 'Subassembly." + name + "' threw an exception", run.Output);
        }

        [Fact]
        public void WithoutTemplateExistingProxyLibraryIsUsed()
        {
            // Building proxies first means only the existing libraries remain once the template is
            // gone.
            Run(AllNames);
            File.Delete(_template);

            AssertAnswers(Run(AllNames), "", AllNames);
        }

        private string ProxyLibrary(string name)
        {
            // Single throws unless the name is listed exactly once; the path is the library folder
            // plus the definition file name plus "_Proxy.dll".
            return Path.Combine(_library, Subassemblies.Single(s => s[0] == name)[1] + "_Proxy.dll");
        }

        private static void AssertAnswers((int ExitCode, string Output) run, string marker, params string[] names)
        {
            // Each name yields four lines in call order, each "Class.Call <definition>.xaml
            // <marker><version>"; for Driveway with an empty marker the last line is
            // "Driveway.Draw <definition>.xaml 12.0.1055.0".
            var expected = names
                .Select(name => Subassemblies.Single(s => s[0] == name))
                .SelectMany(s => new[] { "GetInputParameters", "GetOutputParameters", "GetLogicalNames", "Draw" }
                    .Select(call => s[0] + "." + call + " " + s[1] + ".xaml " + marker + s[2]));
            // Removing empty entries drops the trailing newline. Run appends stderr after stdout,
            // so any error text makes this comparison fail.
            Assert.Equal(expected, run.Output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
            Assert.Equal(0, run.ExitCode);
        }

        private (int ExitCode, string Output) Run(params string[] names)
        {
            // Arguments are the host path, the Subassembly.dll path, then the class names, each
            // quoted so folder paths with spaces stay single arguments.
            var arguments = new[] { Path.Combine(_host, "Host.exe"), Path.Combine(_library, "Subassembly.dll") }.Concat(names);
            var start = new ProcessStartInfo("mono", string.Join(" ", arguments.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process process = Process.Start(start))
            {
                // Reading stderr asynchronously while stdout is read keeps either pipe from
                // filling and blocking the child. WaitForExit follows draining so ExitCode is set.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Joining stdout and stderr lets the Contains checks find messages written to
                // either stream.
                return (process.ExitCode, output + error.Result);
            }
        }
    }
}
