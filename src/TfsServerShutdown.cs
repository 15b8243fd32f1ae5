/*
 * Ends an idle server process. Each server call holds an Operation while it runs, which counts it
 * as pending and moves the deadline five minutes ahead at both start and end. A background thread
 * sets ExitEvent once nothing is pending and either the deadline has passed or more than 50 calls
 * have finished.
 */
namespace JetBrains.TeamCity.Tfs
{
  using System;
  using System.Threading;

  public static class TfsServerShutdown
  {
    private readonly static TimeSpan ALIVE = TimeSpan.FromMinutes(5);
    private static long myTimeToExit = (DateTime.Now + TimeSpan.FromMinutes(20)).Ticks;
    private static long myPending;
    private static long myProcessed;

    public static IDisposable Operation()
    {
      return new Disposable();

    }

    private class Disposable : IDisposable
    {
      public Disposable()
      {
        Interlocked.Exchange(ref myTimeToExit, (DateTime.Now + ALIVE).Ticks);
        Interlocked.Increment(ref myPending);
      }

      public void Dispose()
      {
        Interlocked.Exchange(ref myTimeToExit, (DateTime.Now + ALIVE).Ticks);
        Interlocked.Decrement(ref myPending);
        Interlocked.Increment(ref myProcessed);
      }
    }

    /// <summary>
    /// The static constructor runs when the class is first used, so the watcher thread starts with
    /// the first server call and then checks every half second.
    /// </summary>
    static TfsServerShutdown()
    {
      new Thread(() =>
                   {
                     try
                     {
                       while (true)
                       {
                        if (ExitEvent.IsExited())
                        {
                            return;
                        }

                        // Example: with nothing pending, the process exits five minutes after the
                        // last call ends, or right after the 51st call completes.
                        if (Interlocked.Read(ref myPending) == 0 &&
                             (Interlocked.Read(ref myTimeToExit) < DateTime.Now.Ticks ||
                              Interlocked.Read(ref myProcessed) > 50))
                         {
                           ExitEvent.OnExitCommand();
                           return;
                         }

                         Thread.Sleep(500);
                       }
                     }
                     catch
                     {}
                   }) { Name = "Server exit timeout thread", Priority = ThreadPriority.Lowest}.Start();
    }
  }
}
