/*
 * Runs the built launcher under Mono through a shell, each time in a new temporary folder that may
 * hold an ABESoloConfig.xml, and checks its exit code, its captured out.txt, its log file and the
 * HTTP answers of host processes it starts. Folder and HostStandInFolder build the working
 * folders, Launch runs the launcher there, and Eventually and Answers poll until a condition
 * holds. Tests that start hosts record the running OWINHOST process ids first and kill only the
 * newcomers in a finally block, so hosts from outside the test survive.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace ABESoloLifecycleManager.Tests
{
    /// <summary>
    /// Runs the built launcher as its users do, under Mono in a fresh working folder. All tests
    /// stay in this one class so that they run one at a time: the launcher's already-running
    /// check sees every host process on the machine.
    /// </summary>
    public class LauncherTests
    {
        // the test assembly is in tests/bin/<configuration>/net10.0/
        private static readonly DirectoryInfo ConfigurationFolder = new DirectoryInfo(AppContext.BaseDirectory).Parent;
        /// <summary>
        /// Three Parent steps above the configuration folder reach the repository root: from
        /// Root/tests/bin/Debug/net10.0, ConfigurationFolder is Debug, and bin, then tests, then
        /// Root follow.
        /// </summary>
        private static readonly string Root = ConfigurationFolder.Parent.Parent.Parent.FullName;
        /// <summary>
        /// The test's own configuration name picks the launcher build, so Debug tests run the Debug
        /// net48 executable.
        /// </summary>
        private static readonly string Exe = Path.Combine(Root, "src", "bin", ConfigurationFolder.Name, "net48", "ABESoloLifecycleManager.exe");
        private static readonly string HostFolder = "BASIC ENGINEERING V12.0";
        private static readonly HttpClient Client = new HttpClient();

        /// <summary>
        /// Creates a working folder, with ABESoloConfig.xml holding the given elements unless null.
        /// </summary>
        private static string Folder(string config)
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            if (config != null)
            {
                // The given elements are inserted as raw text, so callers pass well-formed XML
                // fragments.
                File.WriteAllText(Path.Combine(dir, "ABESoloConfig.xml"), "<ABESoloConfig>" + config + "</ABESoloConfig>");
            }
            return dir;
        }

        /// <summary>
        /// A working folder whose config points, by a relative upper-case path, at the host stand-in.
        /// </summary>
        private static string HostStandInFolder(int port)
        {
            // The relative ExecutablePath resolves against the working folder, where the next
            // line's symbolic link supplies the host folder.
            string dir = Folder("<ShowCommandPrompt>YES</ShowCommandPrompt><HttpPort>" + port + "</HttpPort><ExecutablePath>" + HostFolder + "/OWINHOST</ExecutablePath>");
            // Linking instead of copying puts the stubs folder under the working folder without
            // duplicating its files.
            Directory.CreateSymbolicLink(Path.Combine(dir, HostFolder), Path.Combine(Root, "stubs", HostFolder));
            return dir;
        }

        /// <summary>
        /// Runs the launcher in dir with stdin at end of file, its output (and that of the programs it
        /// starts) going to out.txt there, and stubs/ first on PATH. Returns its exit code.
        /// </summary>
        private static int Launch(string dir, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("sh") { WorkingDirectory = dir };
            // In sh -c, "sh" becomes $0, so "$@" expands to Exe and the test's arguments for mono;
            // exec replaces the shell, so the exit code read later is mono's own.
            foreach (string arg in new[] { "-c", "exec mono \"$@\" > out.txt 2>&1 < /dev/null", "sh", Exe }.Concat(args))
            {
                info.ArgumentList.Add(arg);
            }
            // Mono's MONO_IOMAP=all lets file paths match regardless of case and backslashes.
            info.Environment["MONO_IOMAP"] = "all";
            // Prepending stubs/ makes programs the launcher starts by name resolve there before
            // any system copy.
            info.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + info.Environment["PATH"];
            using (Process launcher = Process.Start(info))
            {
                // A launcher still running after 60 seconds fails the test; ExitCode can only be
                // read after exit.
                Assert.True(launcher.WaitForExit(60000));
                return launcher.ExitCode;
            }
        }

        private static string Output(string dir)
        {
            return File.ReadAllText(Path.Combine(dir, "out.txt"));
        }

        private static string LaunchOutput(string config, params string[] args)
        {
            string dir = Folder(config);
            Assert.Equal(0, Launch(dir, args));
            return Output(dir);
        }

        private static bool Eventually(Func<bool> check)
        {
            // Polls at most 300 times, 100 ms apart, about 30 seconds; the final check after the
            // loop decides, so a condition that turns true during the last sleep still passes.
            for (int i = 0; i < 300 && !check(); i++)
            {
                Thread.Sleep(100);
            }
            return check();
        }

        private static bool Answers(string url)
        {
            return Eventually(() =>
            {
                // Requiring the url plus ", asked for /page" in the body means only the stub
                // host's reply counts; .Result wraps request failures in AggregateException,
                // treated as not yet answering.
                try { return Client.GetStringAsync(url + "/page").Result.Contains(url + ", asked for /page"); }
                catch (AggregateException) { return false; }
            });
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick an unused port, which is read back and released for the
            // test to use.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static int[] Hosts()
        {
            return Process.GetProcessesByName("OWINHOST").Select(p => p.Id).ToArray();
        }

        private static void StopHostsBut(int[] before)
        {
            // Hosts whose ids were recorded in before are left running.
            foreach (Process host in Process.GetProcessesByName("OWINHOST").Where(p => !before.Contains(p.Id)))
            {
                host.Kill();
                host.WaitForExit(); // until it is gone, so that the next start does not see it
            }
        }

        [Fact]
        public void TooManyArgumentsAreRejected()
        {
            string dir = Folder("<ShowCommandPrompt>NO</ShowCommandPrompt>");
            // Three arguments, one more than the two accepted, must give a non-zero exit.
            Assert.NotEqual(0, Launch(dir, "Simulation", "http://localhost:1", "extra"));
            Assert.Contains("Invalid configuration, too many arguments.", Output(dir));
        }

        [Fact]
        public void ConfigRules()
        {
            // Spaces and mixed case in ShowCommandPrompt still count as yes; a non-numeric port
            // falls back to 10025, and an empty ExecutablePath to the default.
            string shown = LaunchOutput("<ShowCommandPrompt> yEs </ShowCommandPrompt><HttpPort>abc</HttpPort><ExecutablePath></ExecutablePath>");
            Assert.Contains("Start Url: http://localhost:10025", shown);
            Assert.Contains("Using default executable path...", shown);

            Assert.Contains("Start Url: http://localhost:4321", LaunchOutput("<ShowCommandPrompt>YES</ShowCommandPrompt><HttpPort>4321</HttpPort>"));
            // "true" is not read as yes, so the launcher prints nothing.
            Assert.Equal("", LaunchOutput("<ShowCommandPrompt>true</ShowCommandPrompt><HttpPort>4321</HttpPort>"));
        }

        [Fact]
        public void Arguments()
        {
            string config = "<ShowCommandPrompt>YES</ShowCommandPrompt><HttpPort>4321</HttpPort>";
            string local = LaunchOutput(config, "Simulation", "http://localhost:4322");
            Assert.Contains("Startup type: Simulation", local);
            Assert.Contains("Start Url: http://localhost:4322", local);

            // A non-localhost url is ignored in favour of the configured port 4321.
            Assert.Contains("Start Url: http://localhost:4321", LaunchOutput(config, "Simulation", "http://example.org:1"));
            // The startup type is case-sensitive: "simulation" yields Standard.
            Assert.Contains("Startup type: Standard", LaunchOutput(config, "simulation", "http://localhost:4322"));
        }

        [Fact]
        public void HostStartFailureIsLogged()
        {
            string log = Path.Combine(Path.GetDirectoryName(Exe), "ABESoloLifecycleManager.log");
            // Remembering the log's length lets the test inspect only what this run appends.
            int before = File.Exists(log) ? File.ReadAllBytes(log).Length : 0;

            // With no config file, the default host path does not exist, yet the launcher still
            // exits 0 and prints nothing.
            Assert.Equal("", LaunchOutput(null));

            byte[] after = File.ReadAllBytes(log);
            string added = Encoding.UTF8.GetString(after, before, after.Length - before);
            Assert.Contains("ERROR", added);
            Assert.Contains("There was an error starting the OWIN process", added);
            Assert.Contains(@"V12.0\SoloClient\OwinHost.4.0.1\tools\OwinHost.exe", added);
        }

        [Fact]
        public void StandardStartRunsHostAndOpensUrl()
        {
            int[] before = Hosts();
            try
            {
                int port = FreePort();
                string dir = HostStandInFolder(port);
                Assert.Equal(0, Launch(dir));
                Assert.True(Answers("http://localhost:" + port));
                // The trailing "\n" makes sure the opened url ends at this port and is not a
                // longer one.
                Assert.True(Eventually(() => Output(dir).Contains("asked to open http://localhost:" + port + "\n")));
            }
            finally
            {
                StopHostsBut(before);
            }
        }

        [Fact]
        public void SimulationStartsOnlyTheHostAndOnlyOnce()
        {
            int[] before = Hosts();
            try
            {
                string url = "http://localhost:" + FreePort();
                // Distinct ports for the url argument and HttpPort show that Simulation serves the
                // argument's url.
                string dir = HostStandInFolder(FreePort());
                Assert.Equal(0, Launch(dir, "Simulation", url));
                Assert.True(Answers(url));
                Assert.DoesNotContain("Website started...", Output(dir));
                Assert.DoesNotContain("explorer.exe", Output(dir));
                // Hosts running after the first launch, used to prove the second launch adds none.
                int[] running = Hosts();

                Assert.Equal(0, Launch(dir, "Simulation", url));
                // The second launch sees the host started by the first and does not start another
                // one.
                Assert.Contains("OWIN process already running, an additional OWIN process will not be started.", Output(dir));
                Assert.Empty(Hosts().Except(running));
            }
            finally
            {
                StopHostsBut(before);
            }
        }
    }
}
