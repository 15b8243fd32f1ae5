/*
 * Gives each test a private copy of the built launcher in a fresh temp folder and runs it under
 * Mono with a controlled environment, keeping the exit code, the output and the log text. Run may
 * be called again on one instance, and Log then joins what every run so far has written.
 */
namespace JetBrains.TeamCity.Tfs.Tests
{
  using System;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.IO;
  using System.Linq;

  /// <summary>
  /// Runs a copy of the built launcher under Mono, in a folder of its own, with its log folder in it.
  /// </summary>
  internal class Launcher
  {
    /// <summary>
    /// -1 as a process exit code.
    /// </summary>
    public const int MINUS_ONE = 255;
    /// <summary>
    /// Run strips this variable from the inherited environment, so it takes effect only when a test
    /// puts it in Environment.
    /// </summary>
    public const string FORCE_TFS_KEY = "TeamCity.ForceTFS.d6bf5968-9110-4a94-b162-e45e1a7c6f6c";
    private const string GAC_PREFIX_KEY = "MONO_GAC_PREFIX";
    /// <summary>
    /// Four levels above the test output folder; Mono also looks for GAC assemblies under
    /// MONO_GAC_PREFIX, so pointing it here makes the stubs look installed.
    /// </summary>
    private static readonly string TEAM_EXPLORER_STUB = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/bin/teamexplorer"));

    public readonly string Folder = Path.Combine(Path.GetTempPath(), "tfs-native-tests", Guid.NewGuid().ToString("N"));
    public readonly Dictionary<string, string> Environment = new Dictionary<string, string>();
    public string StdOut;
    public string StdErr;

    public Launcher(bool teamExplorer = false)
    {
      var built = AppDomain.CurrentDomain.BaseDirectory;
      Directory.CreateDirectory(this.Folder);
      foreach (var name in new[] { "TfsNative.exe", "log4net.dll" })
      {
        File.Copy(Path.Combine(built, name), Path.Combine(this.Folder, name));
      }
      if (teamExplorer)
      {
        this.Environment[GAC_PREFIX_KEY] = TEAM_EXPLORER_STUB;
      }
    }

    public string Exe => Path.Combine(this.Folder, "TfsNative.exe");

    public string LogFolder => Path.Combine(this.Folder, "logs");

    public string Log => string.Concat(Directory.GetFiles(this.LogFolder).Select(File.ReadAllText));

    public int Run(params string[] args)
    {
      // Arguments are joined with single spaces and not quoted, so each must hold no space to
      // arrive as one argument; only the exe path is quoted.
      var info = new ProcessStartInfo("mono", "\"" + this.Exe + "\" " + string.Join(" ", args))
      {
        UseShellExecute = false,
        RedirectStandardOutput = true,
        RedirectStandardError = true
      };
      info.EnvironmentVariables.Remove(GAC_PREFIX_KEY);
      info.EnvironmentVariables.Remove(FORCE_TFS_KEY);
      info.EnvironmentVariables["teamcity-dotnet-log-path"] = this.LogFolder;
      foreach (var pair in this.Environment)
      {
        info.EnvironmentVariables[pair.Key] = pair.Value;
      }

      using (var process = Process.Start(info))
      {
        // Standard error is drained in the background while standard output is read, so neither
        // pipe can fill up and stall the child.
        var stdErr = process.StandardError.ReadToEndAsync();
        this.StdOut = process.StandardOutput.ReadToEnd();
        this.StdErr = stdErr.Result;
        process.WaitForExit();
        return process.ExitCode;
      }
    }
  }
}
