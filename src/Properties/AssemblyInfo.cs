// log4net reads its configuration from ABESoloLifecycleManager.exe.config (src/App.config).
[assembly: log4net.Config.XmlConfigurator(Watch = true)]
