/*
 * Calls onTimedout every given number of seconds on a thread of its own, until disposed. With
 * lowPriority the thread runs at the lowest priority.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
  public class SOLNOTECPolling : IDisposable
  {
    public bool lowPriority = true;
    public Action onTimedout = null;
    public Action<string, Exception> onException = null;

    readonly ManualResetEventSlim mStop = new ManualResetEventSlim(false);

    public void Start(int seconds)
    {
      Thread thread = new Thread(delegate () { poll(seconds); });
      thread.IsBackground = true;
      thread.Priority = lowPriority ? ThreadPriority.Lowest : ThreadPriority.Normal;
      thread.Start();
    }

    void poll(int seconds)
    {
      while (!mStop.Wait(TimeSpan.FromSeconds(seconds)))
      {
        try
        {
          onTimedout?.Invoke();
        }
        catch (Exception e)
        {
          onException?.Invoke("SOLNOTECPolling.onTimedout", e);
        }
      }
    }

    public void Dispose()
    {
      mStop.Set();
    }
  }
}
