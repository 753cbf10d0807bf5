/*
 * Does the part of the program that loads the driver: links the mower cloud account at the given
 * address, prints the mowers as they come and change, keeps an interlocked headlights list for each
 * mower that has one (acting as the owner and user interface host, which print what they are asked
 * to draw), switches the driver's trace with its debug switch, and sends an optional command to
 * every mower. It runs until a line is entered or standard input ends.
 *
 * dotnet run --project examples/MowerExample -- <cloud address> <key> <secret> [pause|mownow|parknext|confirm]
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Device;

namespace MowerExample
{
  class Program : ICPLLCOwner, ICPLLCUIHost
  {
    readonly Dictionary<int, string> drawn = new Dictionary<int, string>();
    readonly Dictionary<string, CPLLCSDKDeviceListInterlock> headlights = new Dictionary<string, CPLLCSDKDeviceListInterlock>();

    public ICPLLCUIHost host() => this;
    public CPLLCSettings settings() => new CPLLCSettings { coverType = "button" };

    // Prints a button only when it looks different from the last time it was drawn.
    public void drawButton(string coverType, string item, int id, string label, bool lit)
    {
      string look = label.Length == 0 ? "(hidden)" : label + (lit ? " [lit]" : string.Empty);
      lock (drawn)
      {
        if (drawn.TryGetValue(id, out string last) && last == look)
          return;
        drawn[id] = look;
      }
      Console.WriteLine($"  ui {item} button {id}: {look}");
    }

    static int Main(string[] args)
    {
      if (args.Length < 3)
      {
        Console.WriteLine("usage: MowerExample <cloud address> <key> <secret> [pause|mownow|parknext|confirm]");
        return 2;
      }
      return new Program().run(args[0].TrimEnd('/'), args[1], args[2], args.Length > 3 ? args[3] : null);
    }

    int run(string address, string key, string secret, string command)
    {
      Console.WriteLine("Control system version: " + SOLNOTECHomeVersion.version());
      SOLNOTECHusqvarna platform = new SOLNOTECHusqvarna();
      platform.authHost = address + "/v1/";
      platform.apiHost = address + "/v1/";
      platform.wsUrl = (address.StartsWith("https:") ? "wss:" : "ws:") + address.Substring(address.IndexOf(':') + 1) + "/v1";

      SOLNOTECDebugSwitch debug = new SOLNOTECDebugSwitch(typeof(Program).Assembly, "MowerExample", false);
      debug.onChanged = on => platform.setConsole(on ? debug.Log : null);
      debug.Start();
      platform.setConsole(debug.isOn ? debug.Log : null);

      platform.onAdd = device => show("added", (HusqvarnaMower)device);
      platform.onUpdate = device => show("updated", (HusqvarnaMower)device);
      platform.onRemove = device => Console.WriteLine("removed " + device.Name);
      platform.onAlert = (device, text) => Console.WriteLine("ALERT " + device.Name + ": " + text);
      platform.onError = text => Console.WriteLine("ERROR " + text);
      platform.onInvalidLogin = () => Console.WriteLine("The cloud refused the key or secret.");
      platform.onException = (where, e) => Console.WriteLine("EXCEPTION " + where + ": " + e.Message);

      bool linked = platform.Link(key, secret);
      Console.WriteLine("Linked: " + linked);
      if (linked && command != null)
      {
        // The mowers' answers come as socket events, so the command waits for the socket.
        for (int i = 0; i < 100 && !platform.isConnected; i++)
          System.Threading.Thread.Sleep(100);
        foreach (HusqvarnaMower mower in platform.Devices.Values.ToList())
        {
          Console.WriteLine("sending " + command + " to " + mower.Name);
          mower.setCommand(command);
        }
      }

      Console.WriteLine("Enter a line to stop.");
      Console.ReadLine();
      platform.Dispose();
      debug.Dispose();
      return linked ? 0 : 1;
    }

    void show(string what, HusqvarnaMower mower)
    {
      Console.WriteLine($"{what} {mower.Name} ({mower.Model}): {mower.status}, {mower.statusText}");
      foreach (string detail in mower.details)
        Console.WriteLine("    " + detail);
      var mode = mower.modes.FirstOrDefault(m => m.id == HusqvarnaMower.cHeadlights);
      if (mode == null)
        return;
      CPLLCSDKDeviceListInterlock list;
      lock (headlights)
      {
        if (!headlights.TryGetValue(mower.ID, out list))
          headlights[mower.ID] = list = new CPLLCSDKDeviceListInterlock(this, mower, mode.id, mode.choices.Count);
      }
      list.setMode(mode.value);
    }
  }
}
