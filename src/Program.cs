/*
 * Command-line logic shared by a client process and by the server. It configures logging, expands
 * @@file arguments, then does one of four things: asks a running server to stop, runs as a server,
 * forwards the command to a server over remoting, or runs the command in this process. A local run
 * uses the first accessor whose TFS client assemblies are found, optionally limited by a hint
 * file, and invokes its embedded program. If forwarding fails, a server is started in the
 * background and the command runs locally.
 */
namespace JetBrains.TeamCity.Tfs
{
  using System;
  using System.Collections.Generic;
  using System.IO;

  using log4net;

  public static class Program
  {
    static readonly ILog LOG = LogManager.GetLogger(typeof(Program));
    /// <summary>
    /// Accessors are tried in this order, not by version number, and the first one whose assemblies
    /// check out is used, so 10.0 wins over 9.0, 8.0 and 11.0.
    /// </summary>
    static readonly TfsAccessor[] ACCESSORS = new TfsAccessor[] { new Tfs10Accessor(), new Tfs9Accessor(), new Tfs8Accessor(), new Tfs11Accessor() };
    private static string GetHintVersion()
    {
      string location = typeof(Program).Assembly.Location;

      try
      {
        // The hint file is the assembly path plus .hint; any read failure, including a missing
        // file, means no hint.
        string hintFile = new Uri(location).LocalPath + ".hint";
        return File.ReadAllText(hintFile).Trim();
      }
      catch
      {
        LOG.Debug("Failed to read TFS version hint file");
        return null;
      }
    }

    /// <summary>
    /// Drops the first argument and returns an empty array unchanged; for example [client, a, b]
    /// becomes [a, b].
    /// </summary>
    static string[] Pop(string[] args)
    {
      if (args.Length == 0)
      {
        return args;
      }

      var result = new string[args.Length - 1];
      for (var i = 0; i < result.Length; i++)
      {
        result[i] = args[i + 1];
      }
      return result;
    }

    static string[] LoadParameterFiles(IEnumerable<string> args)
    {
      var result = new List<string>();

      foreach (var arg in args)
      {
        if (!arg.StartsWith("@@"))
        {
          result.Add(arg);
          continue;
        }

        var parameterFile = arg.Substring(2);
        string[] lines;
        try
        {
          lines = File.ReadAllLines(parameterFile);
        }
        catch(Exception e)
        {
          LOG.Warn("Failed to read parameters from " + parameterFile + ". " + e.Message, e);
          continue;
        }
        
        foreach (var line in lines)
        {
          var s = line.Trim();
          if (s.Length > 0)
          {
            result.Add(s);
          }
        }
      }

      return result.ToArray();
    }

    public static int Main2(string[] args)
    {
      args = Log4NetConfigurator.ConfigureLog4Net(args);
      args = LoadParameterFiles(args);
      LOG.DebugFormat("Tfs-native started with");
      var version = typeof(Program).Assembly.GetName().Version;
      Console.WriteLine("TFS Native Verifier v{0}.{1} Copyright (C) 2006-2012 JetBrains s.r.o.", version.Major, version.Minor);
      Console.WriteLine("Running under .NET Framework {0}", Environment.Version);
      // Both exit and client exit only ask a running server to stop; neither runs a command.
      if (args.Length > 0 && args[0].ToLower() == "exit" ||
          args.Length > 1 && args[0].ToLower() == "client" && args[1].ToLower() == "exit")
      {
        return CallServerExit();
      }
      if (args.Length > 0 && args[0].ToLower() == "server")
      {
        return new RemotingHolder().Server();
      }
      if (args.Length > 0 && args[0].ToLower() == "client")
      {
        LOG.Debug("Will use remote service...");
        args = Pop(args);
        var remotingHolder = new RemotingHolder();

        try
        {
          return remotingHolder.Client(tfs =>
          {
            LOG.Debug("Remote Client created");

            tfs.Ping();
            LOG.Debug("Ping Successfull");

            try
            {
              var result = tfs.Main(args);
              Console.Out.Write(result.StdOut);
              Console.Error.Write(result.StdErr);

              // A failing command also asks the server to exit after its output has been written.
              if (result.ExitCode != 0)
              {
                try
                {
                  tfs.Exit();
                }
                catch (Exception e)
                {
                  // The server may end before it answers; the command has run all the same.
                  LOG.Debug("Failed to call exit on running service. " + e.Message, e);
                }
              }
              
              return result.ExitCode;
            }
            catch (Exception e)
            {
              LOG.Error("Failed to execute command on running service. ", e);
              // Rethrown as a remoting error so that the outer catch starts a new server and the
              // command falls through to a local run.
              throw new System.Runtime.Remoting.RemotingException("Failed to communicate with service. " + e.Message, e);
            }
          });
        }
        catch (Exception remotingException)
        {
          LOG.Debug("Failed to connect to remote service. " + remotingException.Message, remotingException);
          // The background server serves later calls; this call goes on to the local path below,
          // using the arguments already popped.
          remotingHolder.StartServer();
        }
      }
      // With /CheckApi as the only argument, a matching accessor only reports that the API is
      // available and returns 0.
      var checkApi = args.Length == 1 && args[0] == "/CheckApi";

      try
      {
        var hintVersion = GetHintVersion();
        LOG.DebugFormat("Loaded hint version from file. Version: {0}", hintVersion);

        // /CheckPing returns before any TFS assembly is probed.
        if (args.Length == 1 && args[0] == "/CheckPing")
        {
          LOG.Info("Ping complete");
          return 0;
        }
        

        foreach (var accessor in ACCESSORS)
        {
          // With a hint, only the accessor whose VersionName equals the trimmed hint text is
          // tried.
          if (hintVersion != null && accessor.VersionName != hintVersion)
          {
            continue;
          }
          if (accessor.CheckAssemblyLoaded())
          {
            LOG.InfoFormat("Use Tfs from {0}", accessor.GetType().FullName);
            
            if (!checkApi)
            {
              return accessor.CallMain(args);
            }

            LOG.Info("Tfs API available.");
            return 0;
          }
        }

        LOG.Error("No TFS assemblies were found on the system. Please make sure you have Microsoft Team Explorer 8.0, 9.0, 10.0 or 11.0 installed");
      }
      catch (Exception e)
      {
        LOG.Error(e, e);
        return 1;
      }
      finally
      {
        Log4NetConfigurator.Dispose();
      }
      // Reached only when no accessor matched.
      return -1;
    }

    /// <summary>
    /// Always returns 0, even when no server could be reached.
    /// </summary>
    private static int CallServerExit()
    {
      try
      {
        var remotingHolder = new RemotingHolder();
        remotingHolder.Client(tfs =>
        {
          LOG.Info("Remote Client created");
          tfs.Exit();
          LOG.Info("Remote Server exit command called");
          return 0;
        });
      }
      catch (Exception e)
      {
        LOG.Error("Failed to connect to remote service. " + e.Message, e);
      }
      return 0;
    }
  }
}
