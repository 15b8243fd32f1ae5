/*
 * Base class for the per-version accessors. CheckAssemblyLoaded reports whether the four Team
 * Foundation client assemblies of this version can be loaded and whether the force environment
 * variable allows the version. CallMain then loads the embedded program for that version and runs
 * its entry point. Subclasses supply only the resource name, the version name and the required
 * name suffix.
 */
namespace JetBrains.TeamCity.Tfs
{
  using System;
  using System.Reflection;

  using log4net;

  public class TfsAccessorException : Exception
  {
    public TfsAccessorException(string message) : base(message)
    {
    }
  }

  public abstract class TfsAccessor
  {
    private const string FORCE_TFS_ENV_KEY = "TeamCity.ForceTFS.d6bf5968-9110-4a94-b162-e45e1a7c6f6c";
    protected static readonly ILog LOG = LogManager.GetLogger(typeof(TfsAccessor));
    protected abstract string GetAssemblyName { get; }
    protected abstract string GetRequiredAssemblySuffix { get; }
    public abstract string VersionName { get; }
    public Assembly LoadTfsNative()
    {
      var result = ResourceAssemblyLoad.LoadAssembly(this.GetAssemblyName);
      if (result == null)
      {
        throw new TfsAccessorException("Failed to load TFS library: " + this.GetAssemblyName);
      }
      return result;
    }

    private bool CheckAssembly(string assemblyName)
    {
      var requiredAssemblyName = assemblyName + this.GetRequiredAssemblySuffix;
      var loaded = Assembly.Load(assemblyName);
      return loaded != null && loaded.GetName().FullName.StartsWith(requiredAssemblyName);
    }

    /// <summary>
    /// Loads by the full strong name; if the assembly cannot be found, Assembly.Load throws, and
    /// the caller's catch turns that into false.
    /// </summary>
    private bool CheckAssemblyByStrongName(string assemblyName)
    {
      var requiredAssemblyName = assemblyName + this.GetRequiredAssemblySuffix;

      var loaded = Assembly.Load(requiredAssemblyName);
      return loaded != null;
    }

    private bool CheckAssemblyLoad(params string[] assemblyNames)
    {
      foreach (var assemblyName in assemblyNames)
      {
        try
        {
          // The simple-name check runs only when the strong-name load returns without success; any
          // exception ends the whole check with false.
          if (!this.CheckAssemblyByStrongName(assemblyName) && !this.CheckAssembly(assemblyName))
          {
            LOG.DebugFormat("Failed to locate {0} assembly", assemblyName);
            return false;
          }
        }
        catch (Exception e)
        {
          LOG.Debug("Exception while loading " + assemblyName + " assembly", e);
          return false;
        }
      }
      return true;
    }

    public virtual bool CheckAssemblyLoaded()
    {
      var requiredAssemblies = new[]
                               {
                                 "Microsoft.TeamFoundation.Client",
                                 "Microsoft.TeamFoundation.Common",
                                 "Microsoft.TeamFoundation.VersionControl.Client",
                                 "Microsoft.TeamFoundation.VersionControl.Common"
                               };

      return this.CheckAssemblyLoad(requiredAssemblies) &&
             CheckEnv(this.VersionName);
    }

    public int CallMain(string[] args)
    {
      var assembly = this.LoadTfsNative();
      if (assembly == null)
      {
        return 1;
      }
      var info = assembly.EntryPoint;
      if (info == null)
      {
        return 1;
      }
      // The entry point gets the argument array as its only parameter, and its return value is
      // cast to int.
      return (int)info.Invoke(null, new object[] { args });
    }

    private static bool CheckEnv(string v)
    {
      var forceTFS = Environment.GetEnvironmentVariable(FORCE_TFS_ENV_KEY);
      // When the variable is unset, every version passes; when it is set, only the version whose
      // name equals its value passes.
      return forceTFS == null || v == forceTFS;
    }
  }
}
