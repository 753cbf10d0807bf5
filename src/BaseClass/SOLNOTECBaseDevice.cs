/*
 * The fields every device of a driver shares: its identity, whether it can be reached, and the
 * console and exception sinks its owner hands it.
 */
using System;

namespace SOLNOTEC.BaseClass
{
  public class SOLNOTECBaseDevice
  {
    public string ID = string.Empty;
    public string Name = string.Empty;
    public string Manufacturer = string.Empty;
    public string Model = string.Empty;
    public string SerialNumber = string.Empty;
    public bool isAvailable = false;

    public Action<string> onConsole = null;
    public Action<string, Exception> onException = null;
  }
}
