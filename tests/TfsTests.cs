/*
 * Checks TFS detection and dispatch with the Team Explorer stubs made visible through
 * MONO_GAC_PREFIX. It covers the API check, forwarding a command to the native tool of the default
 * version, and how a hint file and the forcing variable pick the version.
 */
namespace JetBrains.TeamCity.Tfs.Tests
{
  using System.IO;

  using Xunit;

  public class TfsTests
  {
    [Fact]
    public void CheckApiNeedsAnInstalledTeamExplorer()
    {
      var installed = new Launcher(teamExplorer: true);
      Assert.Equal(0, installed.Run("/CheckApi"));
      Assert.Contains("Tfs API available.", installed.Log);

      var missing = new Launcher();
      // Without the stubs the check returns -1, seen here as 255.
      Assert.Equal(Launcher.MINUS_ONE, missing.Run("/CheckApi"));
      Assert.Contains("ERROR JetBrains.TeamCity.Tfs.Program - No TFS assemblies were found on the system.", missing.Log);
    }

    [Fact]
    public void CommandRunsThroughTheNativeToolOf10ByDefault()
    {
      var launcher = new Launcher(teamExplorer: true);

      Assert.Equal(0, launcher.Run("get", "$/project/trunk", "/recursive"));
      Assert.Contains("TFS 10.0 stand-in: get $/project/trunk /recursive", launcher.StdOut);

      // With no arguments the tool itself fails with exit code 1, and the launcher passes that
      // code back.
      Assert.Equal(1, launcher.Run());
      Assert.Contains("TFS 10.0 stand-in: no command was given", launcher.StdErr);
    }

    [Fact]
    public void HintFileAndForcingVariableRestrictTheVersion()
    {
      var hinted = new Launcher(teamExplorer: true);
      // The padded value still selects 9.0, so the hint is trimmed before use.
      File.WriteAllText(hinted.Exe + ".hint", " 9.0\n");
      Assert.Equal(0, hinted.Run("history"));
      Assert.Contains("TFS 9.0 stand-in: history", hinted.StdOut);

      var forced = new Launcher(teamExplorer: true);
      forced.Environment[Launcher.FORCE_TFS_KEY] = "11.0";
      Assert.Equal(0, forced.Run("history"));
      Assert.Contains("TFS 11.0 stand-in: history", forced.StdOut);

      // The hint and the forced version disagree, so no version is chosen and the tool never runs.
      hinted.Environment[Launcher.FORCE_TFS_KEY] = "11.0";
      Assert.Equal(Launcher.MINUS_ONE, hinted.Run("history"));
      Assert.DoesNotContain("stand-in", hinted.StdOut);
    }
  }
}
