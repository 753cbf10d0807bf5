/*
 * A flag set by the presence of a file: isSet is whether the file name stands in folder, relative
 * to the working directory. Start reads it and then checks it every second, raising onChanged on
 * each change.
 */
using System;
using System.IO;

namespace SOLNOTEC.Support
{
  public class SOLNOTECFileFlag : IDisposable
  {
    public Action<bool> onChanged = null;
    public Action<string, Exception> onException = null;

    readonly string mPath;
    volatile bool mIsSet = false;
    SOLNOTECTimer mTimer = null;

    public bool isSet => mIsSet;

    public SOLNOTECFileFlag(string folder, string name)
    {
      mPath = Path.Combine(folder, name);
    }

    public void Start()
    {
      check();
      mTimer = new SOLNOTECTimer(delegate (SOLNOTECTimer timer) { check(); }, 1, true, false);
    }

    void check()
    {
      try
      {
        bool set = File.Exists(mPath);
        if (set == mIsSet)
          return;
        mIsSet = set;
        onChanged?.Invoke(set);
      }
      catch (Exception e)
      {
        onException?.Invoke("SOLNOTECFileFlag " + mPath, e);
      }
    }

    public void Dispose()
    {
      mTimer?.Dispose();
    }
  }
}
