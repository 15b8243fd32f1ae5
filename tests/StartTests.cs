/*
 * Checks how the launcher starts: the banner and a single timestamp-named log file on a plain
 * ping, and the /log switch selecting the debug configuration. It also checks that a log4net file
 * beside the exe overrides the embedded ones, and that arguments are read from a file named after
 * "@@".
 */
namespace JetBrains.TeamCity.Tfs.Tests
{
  using System.IO;
  using System.Text.RegularExpressions;

  using Xunit;

  public class StartTests
  {
    [Fact]
    public void PingPrintsBannerAndWritesOneNamedLogFile()
    {
      var launcher = new Launcher();

      Assert.Equal(0, launcher.Run("/CheckPing"));

      Assert.Contains("TFS Native Verifier v", launcher.StdOut);
      Assert.Contains("Running under .NET Framework 4.", launcher.StdOut);
      var file = Assert.Single(Directory.GetFiles(launcher.LogFolder));
      // The name holds a timestamp with hyphens as time separators, then "#" and two numbers
      // joined by a hyphen.
      Assert.Matches(@"^teamcity-tfs\.\d{4}-\d\d-\d\dT\d\d-\d\d-\d\d#\d+-\d+\.log$", Path.GetFileName(file));
      Assert.Contains("INFO  JetBrains.TeamCity.Tfs.Program - Ping complete", launcher.Log);
      Assert.DoesNotContain("DEBUG", launcher.Log);
    }

    [Fact]
    public void LogSwitchPicksTheDebugConfiguration()
    {
      var launcher = new Launcher();

      Assert.Equal(0, launcher.Run("/log", "/CheckPing"));

      Assert.Contains("DEBUG JetBrains.TeamCity.Tfs.Program - Tfs-native started with", launcher.Log);
    }

    [Fact]
    public void ConfigFileBesideTheExeWinsOverTheEmbeddedOnes()
    {
      var launcher = new Launcher();
      var embedded = typeof(Program).Assembly.GetManifestResourceStream("JetBrains.TeamCity.Tfs.Properties.default-log4net.xml");
      // Prefixing every %date pattern with a marker lets the test tell lines laid out by this file
      // from those of the embedded configuration.
      var config = new StreamReader(embedded).ReadToEnd().Replace("%date", "from-config-file %date");
      File.WriteAllText(Path.Combine(launcher.Folder, "teamcity-tfs-log4net.xml"), config);

      Assert.Equal(0, launcher.Run("/CheckPing"));

      // Multiline lets ^ match at each line start, and the optional BOM covers one left at the
      // start of the text.
      Assert.Matches(new Regex("^\uFEFF?from-config-file .* Ping complete", RegexOptions.Multiline), launcher.Log);
    }

    [Fact]
    public void ParameterFileLinesAreTrimmedArgumentsAndAMissingFileIsSkipped()
    {
      var launcher = new Launcher();
      var parameters = Path.Combine(launcher.Folder, "parameters.txt");
      // There is only one non-blank line, padded with spaces, so the run passes only if lines are
      // trimmed and blank ones do not break the command.
      File.WriteAllText(parameters, "\n   \n  /CheckPing  \n\n");

      Assert.Equal(0, launcher.Run("@@" + parameters));
      Assert.Equal(0, launcher.Run("@@" + parameters + ".missing", "/CheckPing"));

      Assert.Contains("WARN  JetBrains.TeamCity.Tfs.Program - Failed to read parameters from " + parameters + ".missing", launcher.Log);
    }
  }
}
