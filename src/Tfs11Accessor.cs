/*
 * Accessor for version 11.0, which works like the others but can only be used on a 4.0.x runtime.
 */
namespace JetBrains.TeamCity.Tfs
{
  using System;

  public class Tfs11Accessor : TfsAccessor
  {
    private const string TFS_NATIVE_EXE = "JetBrains.TeamCity.Tfs.JetBrains.TeamCity.Tfs-native.11.0.exe";

    /// <summary>
    /// On any runtime whose version does not start with 4.0., this accessor reports itself
    /// unavailable without probing any assemblies.
    /// </summary>
    public override bool CheckAssemblyLoaded()
    {
      if (!Environment.Version.ToString().StartsWith("4.0."))
      {
        LOG.Debug(".NET 4.0 is required to connect to TFS 2012");
        return false;
      }
      return base.CheckAssemblyLoaded();
    }

    protected override string GetAssemblyName => TFS_NATIVE_EXE;

    public override string VersionName => "11.0";

    protected override string GetRequiredAssemblySuffix => ", Version=11.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";
  }
}
