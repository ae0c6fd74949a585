using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using log4net;

namespace ABESoloLifecycleManager
{
    internal class Program
    {
        
        private readonly bool SupportHttps = false;
        private readonly string DefaultPort = "10025"; // default port for ABE
        private string DefaultStartURL = "http://localhost:";
        // Note: update default executable path as needed, once basic engineering has been re-installed.
        private string DefaultExecutablePath = @"C:\Program Files\BelneLia\Basic Engineering V12.0\SoloClient\OwinHost.4.0.1\tools\OwinHost.exe";
        private string StartURLFullPath = string.Empty;

        // configuration file is assumed to be in the current working directory.
        private readonly string ConfigFile = "ABESoloConfig.xml";
        /// <summary>
        /// This is the working directory, not the folder of the executable. A shortcut with a
        /// different "Start in" folder will not find the config file.
        /// </summary>
        private readonly string Directory = System.IO.Directory.GetCurrentDirectory();

        private string ConfigPath = "";

        // options for startup type are "Standard" or "Simulation", default is "Standard"
        private string StartupType = "Standard";
        private bool ShowCommandPrompt = false;

        // define logger.
        private static readonly log4net.ILog logger = LogManager.GetLogger(typeof(Program));

        static void Main(string[] args)
        {
            Program start = new Program();
            start.Initialize(args);
            start.Execute();
        }

        /// <summary>
        /// Initialize the correct values for the start URL and the executable path.
        /// </summary>
        /// <param name="args"></param>
        private void Initialize(string[] args)
        {
            // get the XML config file
            ConfigPath = Directory + "\\" + ConfigFile;
            if (File.Exists(ConfigPath))
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(ConfigPath);

                // set value for ShowCommandPrompt from config file, true/false?

                ShowCommandPrompt = GetBooleanValue(xmlDoc, "ShowCommandPrompt");

                //get HTTP PORT from config - if https is defined, get that port
                if (!SupportHttps)
                {
                    DefaultStartURL = "http://localhost:";
                }
                int port = GetIntegerValue(xmlDoc, SupportHttps ? "HttpsPort" : "HttpPort");
                if (port >= 0)
                {
                    StartURLFullPath = DefaultStartURL + port;
                    if (ShowCommandPrompt) { Console.WriteLine("Aquired start port from configuration..."); }
                    if (ShowCommandPrompt) { Console.WriteLine("Aquired start URL..."); }
                }
                else
                {
                    StartURLFullPath = DefaultStartURL + DefaultPort;
                    if (ShowCommandPrompt) { Console.WriteLine("No port set. Using default start URL and port..."); }
                }

                // get EXE path from config
                string exePath = GetStringValue(xmlDoc, "ExecutablePath");
                if (!string.IsNullOrEmpty(exePath))
                {
                    DefaultExecutablePath = exePath;
                    if (ShowCommandPrompt) { Console.WriteLine("Aquired executable path from configuration..."); }
                }
                else
                {
                    if (ShowCommandPrompt) { Console.WriteLine("Using default executable path..."); }
                }
            }
            else
            {
                // Uses the default values, if the config file is not defined.
                // If the HTTPS protocol is supported by BE, the default port will not be valid and will need to be configured.
                StartURLFullPath = DefaultStartURL + DefaultPort;
                // ShowCommandPrompt is still false on this path because no config was read, so
                // these messages are printed only if that default changes.
                if (ShowCommandPrompt) { Console.WriteLine("No configuration available..."); }
                if (ShowCommandPrompt) { Console.WriteLine("Using default port..."); }
                if (ShowCommandPrompt) { Console.WriteLine("Using default executable path..."); }
            }

            // parse command line arguments
            if (args.Length == 2)
            {
                // The comparison is case-sensitive, so "simulation" leaves the startup type at
                // Standard but still logs the arguments.
                if (args[0] == "Simulation")
                {
                    StartupType = args[0];
                    // The URL from the command line replaces the configured one only if it points
                    // at localhost. Any other value keeps the configured URL.
                    if (args[1].StartsWith("http://localhost:") || args[1].StartsWith("https://localhost:"))
                    {
                        StartURLFullPath = args[1];
                    }
                }
                if (ShowCommandPrompt) { Console.WriteLine("Argument 1: " + args[0]); }
                if (ShowCommandPrompt) { Console.WriteLine("Argument 2: " + args[1]); }
            }
            else if (args.Length > 2)
            {
                Console.WriteLine("Invalid configuration, too many arguments.");
                // This is thrown from Initialize, before Execute's try block, so it ends the
                // process without being logged.
                throw new ArgumentOutOfRangeException("Too many arguments.");
            }

            if (ShowCommandPrompt) { Console.WriteLine("Startup type: " + StartupType); }
            if (ShowCommandPrompt) { Console.WriteLine("Executable Path: " + DefaultExecutablePath); }
            if (ShowCommandPrompt) { Console.WriteLine("Start Url: " + StartURLFullPath); }

        } // Initialize

        /// <summary>
        /// Converts the string value from the configuration file to a boolean.
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="nodeName"></param>
        /// <returns></returns>
        private bool GetBooleanValue(XmlDocument doc, string nodeName)
        {
            bool isSet = false;

            XmlNode node = doc.DocumentElement.SelectSingleNode(nodeName);
            if (node != null && node.FirstChild != null && (!string.IsNullOrEmpty(node.FirstChild.Value)))
            {
                // Only the text "YES" (any case, surrounding spaces ignored) counts as true.
                // "true", "1", an empty element or a missing element all give false.
                string value = node.FirstChild.Value.ToUpperInvariant().Trim();
                if ("YES".Equals(value, StringComparison.OrdinalIgnoreCase))
                {
                    isSet = true;
                }
            }

            return isSet;
        } // GetBooleanValue

        /// <summary>
        /// method to retrieve integer values from configuration
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="nodeName"></param>
        /// <returns></returns>
        private int GetIntegerValue(XmlDocument doc, string nodeName)
        {
            // -1 means "not set". It is returned when the element is missing or empty, or when the
            // text is not a number or overflows int. The caller then falls back to DefaultPort.
            int portValue = -1;

            XmlNode node = doc.DocumentElement.SelectSingleNode(nodeName);
            if (node != null && node.FirstChild != null && (!string.IsNullOrEmpty(node.FirstChild.Value)))
            {
                string value = node.FirstChild.Value.ToUpperInvariant().Trim();
                try
                {
                    portValue = int.Parse(value);
                }
                catch (Exception)
                { }
            }

            return portValue;
        } // GetIntegerValue

        /// <summary>
        /// method to retrieve string values from configuration
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="nodeName"></param>
        /// <returns></returns>
        private string GetStringValue(XmlDocument doc, string nodeName)
        {
            string value = null;

            XmlNode node = doc.DocumentElement.SelectSingleNode(nodeName);
            if (node != null && node.FirstChild != null && (!string.IsNullOrEmpty(node.FirstChild.Value)))
            {
                // The value comes back trimmed and upper-cased, so a configured ExecutablePath is
                // used in upper case. The result is null when the element is missing or has no
                // text.
                value = node.FirstChild.Value.ToUpperInvariant().Trim();
            }
            return value;
        } // GetStringValue

        /// <summary>
        /// Execute method to start the OWIN process and browser.
        /// </summary>
        private void Execute()
        {
            try
            {
                // Start OWIN Process
                StartOwinHost();

                // Start Web browser
                StartWebBrowser();
            }
            catch (Exception ex)
            {
                logger.Error("There was an error starting the OWIN process. Exception: " + ex.ToString());
                if (ShowCommandPrompt) { Console.WriteLine("Error starting OWIN process..."); }
            }

            // keep the command prompt open so that the user can see any errors
            if (ShowCommandPrompt) { Console.Read(); }
        }

        /// <summary>
        /// CreateProcessInfo - create Process info object from config values
        /// </summary>
        private ProcessStartInfo CreateProcessInfo()
        {
            ProcessStartInfo processInfo;
            if (SupportHttps)
            {
                // In HTTPS mode the host gets a startup name instead of a URL, so the bound
                // address comes from that startup rather than from StartURLFullPath.
                processInfo = new ProcessStartInfo(DefaultExecutablePath, "ABESolo.Startup");
            }
            else
            {
                // "-u" gives the host the URL to listen on, so it binds to the same port the
                // browser opens.
                processInfo = new ProcessStartInfo(DefaultExecutablePath, "-u " + StartURLFullPath);
            }
            // The host runs hidden and is not waited on. The launcher does not track it after
            // starting it.
            processInfo.CreateNoWindow = true;
            processInfo.UseShellExecute = false;

            return processInfo;
        }

        /// <summary>
        /// StartOWINHost - if the owin process is not running, start it
        /// </summary>
        private void StartOwinHost()
        {
            bool alreadyExists = false;
            Process[] owinHostProcesses = Process.GetProcessesByName("OwinHost");
            if (owinHostProcesses != null)
            {
                if (owinHostProcesses.Length > 0)
                {
                    foreach (Process p in owinHostProcesses)
                    {
                        // An OWIN host counts as ours only if its executable path contains the
                        // install folder name. A host started from a configured path without that
                        // folder name, or whose path cannot be read (another user's, or of other
                        // bitness), is not detected, and another one is started.
                        try
                        {
                            if (p.MainModule.FileName.ToUpperInvariant().Contains("Basic Engineering V12.0".ToUpperInvariant()))
                            {
                                alreadyExists = true;
                            }
                        }
                        catch (System.ComponentModel.Win32Exception)
                        { }
                    }
                }
            }
            if (!alreadyExists)
            {
                ProcessStartInfo processInfo = CreateProcessInfo();
                Process.Start(processInfo);
                if (ShowCommandPrompt) { Console.WriteLine("OWIN process started..."); }
            }
            else
            {
                if (ShowCommandPrompt) { Console.WriteLine("OWIN process already running, an additional OWIN process will not be started."); }
            }
        } // StartOWINHost

        /// <summary>
        ///  Start the web browser - if standard startup. 
        /// </summary>
        private void StartWebBrowser()
        {
            // Simulation mode starts the host only. The browser is opened only for Standard.
            if ("Standard".Equals(StartupType, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // The URL is handed to explorer.exe, which opens it in the default browser. A
                    // failure here is logged, and the host stays running.
                    Process.Start("explorer.exe", StartURLFullPath);
                    if (ShowCommandPrompt) { Console.WriteLine("Website started..."); }
                }
                catch (Exception ex)
                {
                    logger.Error("There was an error opening the webpage. Exception: " + ex.ToString());
                    if (ShowCommandPrompt) { Console.WriteLine("Error starting webpage..."); }
                }
            }
        }

        private static string getExplorerUrl(String url)
        {
            // URL for ABE Explorer, when available.
            return (url + "/ixreRio.html#ixreRioABEExplorer?");
        }

    } // class Program

} // namespace ABESoloLifecycleManager
