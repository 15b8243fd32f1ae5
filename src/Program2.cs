/*
 * Process entry point that lets log4net load from an embedded resource and turns any unhandled
 * exception into exit code -1.
 */
namespace JetBrains.TeamCity.Tfs
{
  using System;

  using log4net;

  internal static class Program2
  {


    [System.MTAThread]
    public static int Main(string[] args)
    {
      try
      {
        // Registered before Program.Main2 runs, so the first lookup of log4net loads the embedded
        // copy; every other failed lookup returns null and fails as usual.
        AppDomain.CurrentDomain.AssemblyResolve += (sender, a) =>
                                                     {
                                                       if (a.Name.Contains("log4net"))
                                                       {
                                                         return ResourceAssemblyLoad.LoadAssembly("JetBrains.TeamCity.Tfs.log4net.dll");
                                                       }
                                                       return null;
                                                     };
        return Program.Main2(args);
      }
      catch (Exception e)
      {
        Console.Error.WriteLine("TeamCity TFS utility failed with unhandled exception:\r\n{0}", e);
        return -1;
      }
    }
  }
}
