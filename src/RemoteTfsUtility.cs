/*
 * Lets one process run commands for others over a .NET Remoting IPC channel. A server registers a
 * channel named after the assembly and blocks until ExitEvent is set. Clients call the singleton
 * TfsNativeServer, which runs Program.Main2 on their arguments and returns the exit code with the
 * captured console output. Each server call is wrapped in a TfsServerShutdown operation that keeps
 * the idle timer alive.
 */
namespace JetBrains.TeamCity.Tfs {
  using System;
  using System.Collections;
  using System.IO;
  using System.Diagnostics;
  using System.Runtime.Remoting;
  using System.Runtime.Remoting.Channels;
  using System.Runtime.Remoting.Channels.Ipc;
  using System.Security.AccessControl;
  using System.Security.Principal;

  using JetBrains.TeamCity.Tfs;

  using log4net;

  [Serializable]
  public class RemoteResult
  {
    public int ExitCode { get; set; }
    public string StdOut { get; set; }
    public string StdErr { get; set; }
  }

  public class RemotingHolder
  {
    private static string ServiceName => "tfs-native";

    private string ChannelName
    {
      get
      {
        // The channel name includes the assembly's full name, so clients reach only a server built
        // from the same assembly.
        return "TeamCity-TFS-" + this.GetType().Assembly.FullName;
      }
    }

    static RemotingHolder()
    {
      // Runs once per process, before RemotingHolder is first used.
      RemotingConfiguration.RegisterWellKnownServiceType(typeof(TfsNativeServer), RemotingHolder.ServiceName, WellKnownObjectMode.Singleton);
    }

    public int Server()
    {
      try
      {
        var properties = new Hashtable();
        properties["portName"] = this.ChannelName;
        // The security descriptor built below limits the channel to the current Windows user.
        var ipcServerChannel = new IpcServerChannel(properties, null, CreateCurrentUserSecurityDescriptor());
        ChannelServices.RegisterChannel(ipcServerChannel, false);
        // Blocks until an Exit call or the idle thread in TfsServerShutdown sets ExitEvent.
        ExitEvent.WaitForExit();
        ChannelServices.UnregisterChannel(ipcServerChannel); // unregister the channel

        return 0;
      }
      catch (Exception e)
      {
        LogManager.GetLogger(this.GetType()).Error("Server failed with exception", e);
        return -1;
      }
    }

    private static CommonSecurityDescriptor CreateCurrentUserSecurityDescriptor()
    {
      // A single entry grants the current user every access right (mask -1); no other account gets
      // access.
      var dacl = new DiscretionaryAcl(false, false, 1);
      dacl.AddAccess(AccessControlType.Allow, WindowsIdentity.GetCurrent().User, -1, InheritanceFlags.None, PropagationFlags.None);
      return new CommonSecurityDescriptor(false, false, ControlFlags.GroupDefaulted | ControlFlags.OwnerDefaulted | ControlFlags.DiscretionaryAclPresent, null, null, null, dacl);
    }

    /// <summary>
    /// Registers a client channel for this call only and unregisters it even if the action throws.
    /// Activator.GetObject only builds a proxy, so a missing server shows up as an exception from
    /// the first call inside the action.
    /// </summary>
    public R Client<R>(Func<ITfsNativeServer, R> action)
    {
      // create a new channel
      var channel = new IpcClientChannel();
      ChannelServices.RegisterChannel(channel, false); // and register it in .NET Remoting

      var remoteObject = (ITfsNativeServer)Activator.GetObject(typeof(ITfsNativeServer), "ipc://" + this.ChannelName + "/" + RemotingHolder.ServiceName); // get proxy object

      try
      {
        return action.Invoke(remoteObject);
      }
      finally
      {
        ChannelServices.UnregisterChannel(channel); // unregister the channel
      }
    }

    public void StartServer()
    {
      var location = this.GetType().Assembly.CodeBase;
      var fileName = new Uri(location).LocalPath;
      // Starts this same executable with the server argument, hidden and with no error dialog, and
      // does not wait for it.
      var info = new ProcessStartInfo(fileName, "server");
      LogManager.GetLogger(typeof(Program)).Info("Start server: " + info.FileName);
      info.ErrorDialog = false;
      info.WindowStyle = ProcessWindowStyle.Hidden;
      Process.Start(info);
    }
  }

  public interface ITfsNativeServer
  {
    RemoteResult Main(string[] args);

    void Ping();

    void Exit();
  }

  public class TfsNativeServer : MarshalByRefObject, ITfsNativeServer
  {
    private readonly object LOCK = new object();

    public override object InitializeLifetimeService()
    {
      // Returning null gives the remoted singleton an unlimited lease, so it is not collected
      // between calls.
      return null;
    }

    public RemoteResult Main(string[] args)
    {
      // Console redirection applies to the whole process, so calls are run one at a time to keep
      // their output apart.
      lock (this.LOCK)
      {
        using (TfsServerShutdown.Operation())
        {
          var oldOut = Console.Out;
          var stdOut = new StringWriter();
          var oldError = Console.Error;
          var stdError = new StringWriter();

          Console.SetOut(stdOut);
          Console.SetError(stdError);

          try
          {
            var result = new RemoteResult();
            result.ExitCode = Program.Main2(args);
            result.StdOut = stdOut.ToString();
            result.StdErr = stdError.ToString();

            // The captured text is also echoed to the server's own console.
            oldOut.WriteLine(result.StdOut);
            oldError.WriteLine(result.StdErr);
            return result;
          }
          finally
          {
            Console.SetError(oldError);
            Console.SetOut(oldOut);
          }
        }
      }
    }

    public void Ping()
    {
      using (TfsServerShutdown.Operation())
      {
        LogManager.GetLogger(this.GetType()).Info("Ping!");
      }
    }

    public void Exit()
    {
      using (TfsServerShutdown.Operation())
      {
        LogManager.GetLogger(this.GetType()).Info("Exit Command.");

        ExitEvent.OnExitCommand();
      }
    }
  }

  public class ExitEvent
  {
    /// <summary>
    /// A manual reset event stays set once set, so every waiter and every later IsExited call sees
    /// the exit.
    /// </summary>
    private static readonly System.Threading.EventWaitHandle ExitRequired = new System.Threading.ManualResetEvent(false);

    public static void OnExitCommand()
    {
      LogManager.GetLogger(typeof(ExitEvent)).Info("Exit Command Started!");
      ExitRequired.Set();
    }

    public static bool IsExited()
    {
      // Waits at most one millisecond, so this works as a non-blocking check.
      return ExitRequired.WaitOne(1);
    }

    public static void WaitForExit()
    {
      ExitRequired.WaitOne();
    }
  }
}
