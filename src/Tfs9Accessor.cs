/*
 * Accessor for version 9.0: gives the embedded program to run and the version and key token the
 * client assemblies must carry.
 */
namespace JetBrains.TeamCity.Tfs
{
  public class Tfs9Accessor : TfsAccessor
  {
    private const string TFS_NATIVE_EXE = "JetBrains.TeamCity.Tfs.JetBrains.TeamCity.Tfs-native.9.0.exe";
    protected override string GetAssemblyName => TFS_NATIVE_EXE;

    public override string VersionName => "9.0";

    protected override string GetRequiredAssemblySuffix => ", Version=9.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";
  }
}
