/*
 * Checks the launcher's client/server mode: a client with no server, a client talking to a fake
 * server published over IPC, the exit command, console capture in the in-process server, and the
 * shutdown watcher. The watcher should end the server once more than fifty calls are done and none
 * is still open. The fake server is registered under the port name and object URI the test expects
 * the client to reach.
 */
namespace JetBrains.TeamCity.Tfs.Tests
{
  using System;
  using System.Collections;
  using System.Diagnostics;
  using System.Runtime.Remoting;
  using System.Runtime.Remoting.Channels;
  using System.Runtime.Remoting.Channels.Ipc;
  using System.Threading;

  using Xunit;

  /// <summary>
  /// The shutdown watcher is a foreground thread: this sets ExitEvent once the class is done, so the
  /// test process can end even when the watcher test did not run.
  /// </summary>
  public class ExitEventFixture : IDisposable
  {
    public void Dispose()
    {
      ExitEvent.OnExitCommand();
    }
  }

  /// <summary>
  /// A server that fails a command and then ends before it answers the exit call.
  /// </summary>
  public class EndingServer : MarshalByRefObject, ITfsNativeServer
  {
    public RemoteResult Main(string[] args)
    {
      return new RemoteResult { ExitCode = 3, StdOut = "remote " + string.Join(" ", args), StdErr = "" };
    }

    public void Ping()
    {
    }

    public void Exit()
    {
      throw new RemotingException("The server has ended.");
    }
  }

  public class ServerTests : IClassFixture<ExitEventFixture>
  {
    [Fact]
    public void ClientWithoutServerRunsTheCommandLocally()
    {
      var launcher = new Launcher();

      Assert.Equal(0, launcher.Run("client", "/CheckPing"));

      Assert.Contains("Start server: " + launcher.Exe, launcher.Log);
      Assert.Contains("Ping complete", launcher.Log);
    }

    [Fact]
    public void ClientKeepsTheFailedResultWhenTheServerEndsOnExit()
    {
      var properties = new Hashtable { ["portName"] = "TeamCity-TFS-" + typeof(Program).Assembly.FullName };
      var channel = new IpcServerChannel(properties, null);
      ChannelServices.RegisterChannel(channel, false);
      RemotingServices.Marshal(new EndingServer(), "tfs-native");
      var launcher = new Launcher();

      var exitCode = launcher.Run("client", "/CheckPing");
      // Unregistering right after the run frees the IPC port, so clients in later tests do not
      // reach this fake server.
      ChannelServices.UnregisterChannel(channel);

      // Exit code 3 shows that the RemotingException thrown by Exit did not replace the failed
      // result. No "Start server" line shows that the client used the fake server instead of
      // starting its own.
      Assert.Equal(3, exitCode);
      Assert.Contains("remote /CheckPing", launcher.StdOut);
      Assert.DoesNotContain("Start server", launcher.Log);
    }

    [Fact]
    public void ExitWithoutServerSucceeds()
    {
      var launcher = new Launcher();

      // Both the bare and the client form of exit succeed when nothing listens; the failed
      // connection shows only in the log.
      Assert.Equal(0, launcher.Run("exit"));
      Assert.Equal(0, launcher.Run("client", "exit"));

      Assert.Contains("Failed to connect to remote service.", launcher.Log);
    }

    [Fact]
    public void ServerMainCapturesTheOutputAndRestoresTheConsole()
    {
      var console = Console.Out;
      // No version matches, so the run ends in -1 whatever is installed.
      Environment.SetEnvironmentVariable(Launcher.FORCE_TFS_KEY, "none");

      var result = new TfsNativeServer().Main(new[] { "/CheckApi" });
      // Passing null removes the variable again, so it cannot reach later tests in this process.
      Environment.SetEnvironmentVariable(Launcher.FORCE_TFS_KEY, null);

      Assert.Equal(-1, result.ExitCode);
      Assert.Contains("TFS Native Verifier v", result.StdOut);
      Assert.Same(console, Console.Out);
    }

    [Fact]
    public void ShutdownAfterMoreThanFiftyCallsOnceNoneIsPending()
    {
      // The exit event stays set once raised, so this check holds only if nothing earlier in the
      // process set it.
      Assert.False(ExitEvent.IsExited());
      // One operation stays open while 51 more start and end, so the count passes fifty but
      // shutdown must still wait.
      var pending = TfsServerShutdown.Operation();
      for (var i = 0; i < 51; i++)
      {
        TfsServerShutdown.Operation().Dispose();
      }

      Thread.Sleep(1500);
      Assert.False(ExitEvent.IsExited());

      pending.Dispose();
      var watch = Stopwatch.StartNew();
      // Polls every 100 ms for up to five seconds instead of relying on the watcher's exact
      // timing.
      while (!ExitEvent.IsExited() && watch.Elapsed < TimeSpan.FromSeconds(5))
      {
        Thread.Sleep(100);
      }
      Assert.True(ExitEvent.IsExited());
    }
  }
}
