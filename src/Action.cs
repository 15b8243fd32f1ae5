/*
 * Delegate types for a parameterless action and a one-argument function.
 */
namespace JetBrains.TeamCity.Tfs
{
  public delegate void Action();

  public delegate R Func<T, R>(T arg);
}
