/*
 * Loads assemblies embedded as manifest resources of this assembly and caches them by resource
 * name, so each one is loaded at most once per process.
 */
namespace JetBrains.TeamCity.Tfs
{
  using System;
  using System.IO;
  using System.Reflection;
  using System.Collections.Generic;

  internal class ResourceAssemblyLoad
  {
    private static readonly Dictionary<string, Assembly> myLoadedAssemblies = new Dictionary<string, Assembly>();

    /// <summary>
    /// Copies in 16 KB chunks until Read returns 0.
    /// </summary>
    static void CopyStream(Stream reader, Stream writer)
    {
      var bytes = new Byte[16384];

      while (true)
      {
        int cnt = reader.Read(bytes, 0, bytes.Length);
        if (cnt == 0) break;
        writer.Write(bytes, 0, cnt);
      }
    }

    /// <summary>
    /// Returns null when no resource has this name.
    /// </summary>
    static byte[] Load(string name)
    {
      var current = typeof(ResourceAssemblyLoad).Assembly;

      using (var resourceStream = current.GetManifestResourceStream(name) )
      {
        if (resourceStream != null)
        {
          var result = new MemoryStream();
          CopyStream(resourceStream, result);
          return result.ToArray();
        }
      }
      return null;
    }

    public static Assembly LoadAssembly(string name)
    {
      Assembly result;
      
      lock (myLoadedAssemblies)
      {
        if (myLoadedAssemblies.TryGetValue(name, out result))
        {
          return result;
        }

        result = LoadAssemblyInternal(name);
        // A null result is cached too, so a missing resource is not searched for again.
        myLoadedAssemblies[name] = result;
      }
      return result;
    }

    private static Assembly LoadAssemblyInternal(string name)
    {
      // A symbols resource with the same base name (X.pdb for X.dll) is loaded together with the
      // assembly when it exists.
      var pdb = Load(name.Substring(0, name.Length - ".dll".Length) + ".pdb");
      var bytes = Load(name);
      if (bytes == null)
      {
        return null;
      }
      return pdb != null ? Assembly.Load(bytes, pdb) : Assembly.Load(bytes);
    }
  }
}
