/*
 * Tests driver parts that need no cloud: the debug switch driven by flag files under html, console
 * version text read from an environment variable, and an interlocked button list drawn through a
 * UI host. Owner serves as both owner and UI host, so every drawButton call from the list lands in
 * its dictionary keyed by button id. The debug tests redirect Console.Out into a buffer to check
 * the switch's messages, and restore the real writer afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Device;
using Xunit;

public class DriverTests
{
  // The program that loads the driver: its owner part and a user interface that records draws.
  class Owner : ICPLLCOwner, ICPLLCUIHost
  {
    /// <summary>
    /// Holds the last label and lit state drawn for each id; later draws overwrite earlier ones, so
    /// it shows what the screen currently holds.
    /// </summary>
    public readonly Dictionary<int, (string label, bool lit)> buttons = new Dictionary<int, (string, bool)>();
    public ICPLLCUIHost host() => this;
    public CPLLCSettings settings() => new CPLLCSettings { coverType = "round" };
    public void drawButton(string coverType, string item, int id, string label, bool lit) => buttons[id] = (label, lit);
  }

  [Fact]
  public void DebugFileFlagTurnsDebugOnAndOff()
  {
    string flag = Path.Combine("html", "debugon");
    Directory.CreateDirectory("html");
    // Removed first so the switch starts off even if an earlier run left the flag behind.
    File.Delete(flag);
    StringWriter output = new StringWriter();
    TextWriter console = Console.Out;
    // Synchronized because the switch notices the flag asynchronously, so its writes can come from
    // another thread while the test reads the buffer.
    Console.SetOut(TextWriter.Synchronized(output));
    try
    {
      List<bool> changes = new List<bool>();
      using (SOLNOTECDebugSwitch debug = new SOLNOTECDebugSwitch(typeof(DriverTests).Assembly, "Mowers", false))
      {
        debug.onChanged = changes.Add;
        debug.Start();
        Assert.False(debug.isOn);
        File.WriteAllText(flag, string.Empty);
        Assert.True(CloudStub.WaitFor(() => debug.isOn));
        string version = typeof(DriverTests).Assembly.GetName().Version.ToString();
        Assert.Contains("Mowers " + version + " Driver Debug On", output.ToString());
        debug.Log("traced");
        Assert.Contains("Mowers traced", output.ToString());
        File.Delete(flag);
        Assert.True(CloudStub.WaitFor(() => !debug.isOn));
        Assert.Contains("Mowers " + version + " Driver Debug Off", output.ToString());
        // onChanged must see exactly one switch on and one switch off, in that order.
        Assert.Equal(new[] { true, false }, changes);
      }
    }
    finally
    {
      Console.SetOut(console);
      File.Delete(flag);
    }
  }

  [Fact]
  public void AlsoOnTurnsDebugOnAndOnlyRealChangesAreReported()
  {
    List<bool> changes = new List<bool>();
    string flag = Path.Combine("html", typeof(DriverTests).Assembly.GetName().Name);
    Directory.CreateDirectory("html");
    using (SOLNOTECDebugSwitch debug = new SOLNOTECDebugSwitch(typeof(DriverTests).Assembly, "Mowers", false))
    {
      debug.onChanged = changes.Add;
      // alsoOn returning true keeps debug on whatever the flag file does; the 2.5 s sleeps give
      // the switch time to notice the file named after the test assembly appear and vanish, yet
      // changes must still hold only the first true.
      debug.alsoOn = () => true;
      debug.Start();
      Assert.True(debug.isOn);
      File.WriteAllText(flag, string.Empty);
      Thread.Sleep(2500);
      File.Delete(flag);
      Thread.Sleep(2500);
      Assert.True(debug.isOn);
      Assert.Equal(new[] { true }, changes);
    }
  }

  [Fact]
  public void HomeVersionIsReadFromTheConsoleAndCached()
  {
    // With the variable cleared the version is empty, and the call with a third argument of true
    // still reports true.
    Environment.SetEnvironmentVariable("CRESTRON_CONSOLE_VERSION", null);
    Assert.Equal(string.Empty, SOLNOTECHomeVersion.version());
    Assert.True(SOLNOTECHomeVersion.atLeast(1, 0, true));
    Environment.SetEnvironmentVariable("CRESTRON_CONSOLE_VERSION", "Console\r\nOS Version: 2.8001.00030 - Major: 2 Minor: 8001\r\n");
    // With version 2.8001, compared as major then minor, 2.8000 and 1.9999 pass while 2.8002 and
    // 3.0 fail.
    Assert.True(SOLNOTECHomeVersion.atLeast(2, 8000));
    Assert.True(SOLNOTECHomeVersion.atLeast(1, 9999));
    Assert.False(SOLNOTECHomeVersion.atLeast(2, 8002));
    Assert.False(SOLNOTECHomeVersion.atLeast(3, 0));
    // The text changes to 3.0, yet the earlier parse is still returned, so a parsed version is
    // cached; the empty result at the start did not stop the later read.
    Environment.SetEnvironmentVariable("CRESTRON_CONSOLE_VERSION", "OS Version: 3.0 - Major: 3 Minor: 0");
    Assert.Equal("2.8001.00030", SOLNOTECHomeVersion.version());
  }

  [Fact]
  public void InterlockedListShowsHeadlightChoicesAndLightsOne()
  {
    HusqvarnaMower mower = new HusqvarnaMower("m1");
    mower.apply(Newtonsoft.Json.Linq.JObject.Parse("{'capabilities':{'headlights':true},'settings':{'headlight':{'mode':'Off'}}}"));
    mower.derive();
    Owner owner = new Owner();
    CPLLCSDKDeviceListInterlock list = new CPLLCSDKDeviceListInterlock(owner, mower, HusqvarnaMower.cHeadlights, 5);
    // A list of size 5 draws ids 100 to 104; the four headlight choices fill the first four
    // buttons and the fifth is drawn blank.
    Assert.Equal(new[] { "Off", "On", "Flash", "Eco", "" }, Enumerable.Range(100, 5).Select(id => owner.buttons[id].label));
    Assert.Equal(string.Empty, list.Current);

    list.setMode(mower.modes[0].value);
    Assert.Equal("Off", list.Current);
    list.setMode("Flash");
    Assert.Equal("Flash", list.Current);
    // Flash is the third choice, so id 102 is the only lit button.
    Assert.Equal(new[] { 102 }, owner.buttons.Where(b => b.Value.lit).Select(b => b.Key));

    // A value outside the choices clears Current and unlights every button.
    list.setMode("Strobe");
    Assert.Equal(string.Empty, list.Current);
    Assert.DoesNotContain(owner.buttons.Values, b => b.lit);
  }
}
