// Stand-in for the native TFS tool that the launcher embeds once per Team Explorer version. The real
// tool works against a TFS server, which can't be had here: this one only tells which version it
// stands for and what it was asked. Built by stubs.targets once for each version, with that version
// as its assembly version.
namespace JetBrains.TeamCity.Tfs
{
  using System;

  public static class NativeTool
  {
    public static int Main(string[] args)
    {
      var version = typeof(NativeTool).Assembly.GetName().Version;
      if (args.Length == 0)
      {
        Console.Error.WriteLine("TFS {0}.{1} stand-in: no command was given", version.Major, version.Minor);
        return 1;
      }

      Console.WriteLine("TFS {0}.{1} stand-in: {2}", version.Major, version.Minor, string.Join(" ", args));
      return 0;
    }
  }
}
