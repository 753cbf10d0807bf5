/*
 * Base of a driver's connection to its service: the link state and the callbacks through which it
 * reports sign-in, devices, errors and console output to the program that loads it.
 */
using System;

namespace SOLNOTEC.BaseClass
{
  public class SOLNOTECBaseActions : IDisposable
  {
    public Action<string> onConsole = null;
    public Action<string, Exception> onException = null;
    public Action<string> onError = null;
    public Action onInvalidLogin = null;
    public Action onBegin = null;
    public Action onEnd = null;
    public Action<SOLNOTECBaseDevice> onAdd = null;
    public Action<SOLNOTECBaseDevice> onUpdate = null;

    public bool isLinked { get; set; } = false;
    public bool isOnline { get; set; } = false;

    public virtual void Dispose()
    {
    }
  }
}
