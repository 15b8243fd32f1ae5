/*
 * Sets up log4net when the program starts and picks a log file name for this run. ConfigureLog4Net
 * first stores a unique log path in an environment variable. It then loads either a configuration
 * file placed beside the assembly or an embedded XML resource, and returns the arguments with any
 * leading /log switch removed. Dispose shuts log4net down.
 */
namespace JetBrains.TeamCity.Tfs
{
  using System;
  using System.Diagnostics;
  using System.IO;
  using System.Reflection;
  using System.Xml;

  using log4net.Config;

  public static class Log4NetConfigurator
  {
    private const string RESOURCE_RELEASE_XML = "JetBrains.TeamCity.Tfs.Properties.default-log4net.xml";
    private const string RESOURCE_DEBUG_XML = "JetBrains.TeamCity.Tfs.Properties.debug-log4net.xml";
    private const string LOG_4_NET_CONFIG = "teamcity-tfs-log4net.xml";
    private const string LOG_ENV_KEY = "teamcity-dotnet-log-file";
    private const string LOG_ENV_PATH = "teamcity-dotnet-log-path";


    public static string[] ConfigureLog4Net(string[] args)
    {
      // CodeBase is a URI, so it is turned into a local path before its directory is taken.
      var path = Path.GetDirectoryName(new Uri(typeof(Log4NetConfigurator).Assembly.CodeBase).LocalPath);
      var configFile = Path.Combine(path, LOG_4_NET_CONFIG);

      SetEnv();

      if (File.Exists(configFile))
      {
        XmlConfigurator.Configure(new FileInfo(configFile));
      }
      else
      {
        var resourceName = RESOURCE_RELEASE_XML;
        // The /log switch is honoured only when no config file exists beside the assembly;
        // otherwise it stays in the returned arguments.
        if (args.Length > 0 && args[0] == "/log")
        {
          var list = new System.Collections.Generic.List<string>(args);
          list.RemoveAt(0);
          args = list.ToArray();
          resourceName = RESOURCE_DEBUG_XML;
        }

        var xmlDocument = new XmlDocument();
        using (var resourceStream = typeof(Log4NetConfigurator).Assembly.GetManifestResourceStream(resourceName))
        {
          xmlDocument.Load(resourceStream);
        }

        XmlConfigurator.Configure(xmlDocument.DocumentElement);
      }

      return args;
    }

    static void SetEnv()
    {
      // If the path variable is not set, logs go under a TeamCity.NET folder in the temp
      // directory.
      var tempPath = Environment.GetEnvironmentVariable(LOG_ENV_PATH) ?? Path.Combine(Path.GetTempPath(), "TeamCity.NET");
      if (!Directory.Exists(tempPath))
      {
        Directory.CreateDirectory(tempPath);
      }

      var process = Process.GetCurrentProcess();
      // The process start time in sortable form, with colons and dots replaced by dashes so that
      // it is valid in a file name.
      var date = process.StartTime.ToString("s").Replace(":", "-").Replace(".", "-");
      var id = (DateTime.Now - new DateTime(2008, 2, 5, 16, 22, 10)).Ticks;
      
      var file = Path.Combine(tempPath, $"teamcity-tfs.{date}#{process.Id}-{id}.log");
      var result = file;
      var i = 1;
      // If the name is taken, the suffixes .1, .2 and so on are tried until a free name is found.
      while (File.Exists(result))
      {
        result = file + "." + i++;
      }

      Environment.SetEnvironmentVariable(LOG_ENV_KEY, result);
    }


    public static void Dispose()
    {
      log4net.LogManager.Shutdown();
    }
  }
}
