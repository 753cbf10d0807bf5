/*
 * A driver's trace: what is logged while it is started reaches displayMessage; before Start and
 * after Stop it is dropped.
 */
using System;

namespace SOLNOTEC.Support
{
  public class SOLNOTECLogger
  {
    public Action<string> displayMessage = null;

    volatile bool mStarted = false;
    readonly object mLock = new object();

    public void Start()
    {
      mStarted = true;
    }

    public void Stop()
    {
      mStarted = false;
    }

    /// <summary>
    /// Messages from several threads are shown one at a time.
    /// </summary>
    public void Log(string message)
    {
      if (!mStarted)
        return;
      lock (mLock)
        displayMessage?.Invoke(message);
    }
  }
}
