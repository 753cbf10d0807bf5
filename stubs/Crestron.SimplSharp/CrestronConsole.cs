/*
 * Plain stand-in for the Crestron control system's console, which is a device that can't be had
 * here. PrintLine writes to standard output, and a console command is answered from the
 * environment variable CRESTRON_CONSOLE_ followed by the command in upper case.
 */
using System;

namespace Crestron.SimplSharp
{
  public static class CrestronConsole
  {
    public static void PrintLine(string message)
    {
      Console.WriteLine(message);
    }

    /// <summary>
    /// CRESTRON_CONSOLE_VERSION answers the version command; with no such variable the command
    /// fails and the response is empty.
    /// </summary>
    public static bool SendControlSystemCommand(string command, ref string response)
    {
      response = Environment.GetEnvironmentVariable("CRESTRON_CONSOLE_" + command.ToUpperInvariant());
      bool answered = response != null;
      response = response ?? string.Empty;
      return answered;
    }
  }
}
