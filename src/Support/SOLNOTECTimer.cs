/*
 * A one-shot or repeating timer counted in seconds, on System.Threading.Timer. The callback gets
 * the timer itself; Dispose stops it, and no callback starts after that.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
  public class SOLNOTECTimer : IDisposable
  {
    readonly Action<SOLNOTECTimer> mCallback;
    readonly Timer mTimer;
    volatile bool mDisposed = false;

    /// <summary>
    /// Calls callback after seconds, and again every seconds when repeat is set. runAtOnce makes
    /// the first call come right away instead of after seconds.
    /// </summary>
    public SOLNOTECTimer(Action<SOLNOTECTimer> callback, int seconds, bool repeat, bool runAtOnce)
    {
      mCallback = callback;
      TimeSpan period = TimeSpan.FromSeconds(seconds);
      mTimer = new Timer(delegate (object state) { fire(); }, null, runAtOnce ? TimeSpan.Zero : period, repeat ? period : Timeout.InfiniteTimeSpan);
    }

    void fire()
    {
      if (!mDisposed)
        mCallback?.Invoke(this);
    }

    public void Dispose()
    {
      mDisposed = true;
      mTimer.Dispose();
    }
  }
}
