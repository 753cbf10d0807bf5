/*
 * Drives the platform object end to end against a CloudStub, through its own http, socket and
 * timers. Linked logs in with the account file's credentials and waits for the socket; Stored
 * reads attributes back through Raw, which the server answers only after its token and key check.
 * Tests change the cloud's state by pushing event lines, stopping and restarting the process, or
 * editing the account file, which the server re-reads when its write time changes. RetryTimer
 * reads a private field by reflection to see whether a retry is scheduled.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.Forms;
using Xunit;

// The account jobs against the cloud stand-in, through the platform's own http, socket and timers.
public class PlatformTests
{
  /// <summary>
  /// Both must equal the ids of the two mowers in the account file; the tests expect Front to be
  /// Front Lawn and Back to be Back Garden.
  /// </summary>
  const string Front = "5a1f0c3e-8b27-4d61-9e4a-2c7d81f3b0a6";
  const string Back = "e93b6d42-17fa-4c08-b5d3-6a0e4f92c7d1";

  static object RetryTimer(SOLNOTECHusqvarna platform)
  {
    // The field name must match the private field; otherwise GetField returns null and GetValue
    // throws. A null result means no retry is scheduled.
    return typeof(SOLNOTECHusqvarna).GetField("retryTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(platform);
  }

  static SOLNOTECHusqvarna Linked(CloudStub cloud)
  {
    SOLNOTECHusqvarna platform = cloud.Platform();
    // The server issues a token only when grant_type is client_credentials and client_id and
    // client_secret equal the file's key and secret.
    Assert.True(platform.Link("demo-key", "demo-secret"));
    Assert.True(CloudStub.WaitFor(() => platform.isConnected));
    return platform;
  }

  static JToken Stored(SOLNOTECHusqvarna platform, string id)
  {
    // Raw("mowers") reaches GET /v1/mowers, whose body holds every mower under data; the one
    // matching id is picked and its attributes returned.
    return JObject.Parse(platform.Raw("mowers"))["data"].Single(m => (string)m["id"] == id)["attributes"];
  }

  [Fact]
  public void LinkReadsTheMowersAndOpensTheSocket()
  {
    using (CloudStub cloud = new CloudStub())
    using (SOLNOTECHusqvarna platform = cloud.Platform())
    {
      ConcurrentQueue<SOLNOTECBaseDevice> added = new ConcurrentQueue<SOLNOTECBaseDevice>();
      int ends = 0;
      platform.onAdd = added.Enqueue;
      platform.onEnd = () => ends++;
      // Link finishes synchronously: by its return the mowers are added and onEnd has fired once,
      // while the socket connects later and is waited for.
      Assert.True(platform.Link("demo-key", "demo-secret"));
      Assert.True(platform.isLinked);
      Assert.True(platform.isOnline);
      Assert.Equal(1, ends);
      Assert.Equal(new[] { "Front Lawn", "Back Garden" }, added.Select(m => m.Name));
      HusqvarnaMower front = platform.Devices[Front];
      Assert.Equal("450X", front.Model);
      Assert.Equal("123456789", front.SerialNumber);
      Assert.Equal("Restricted", front.statusText);
      Assert.Equal("Flash", front.modes.Single().value);
      Assert.Equal(5, front.settings.Single().value);
      Assert.Contains("Next start Main Area", front.details);
      Assert.Equal(SOLNOTECApplianceStatus.running, platform.Devices[Back].status);
      Assert.Empty(platform.Devices[Back].modes);
      Assert.True(CloudStub.WaitFor(() => platform.isConnected));
    }
  }

  [Fact]
  public void RefusedOrBlankCredentialsAreNotRetried()
  {
    using (CloudStub cloud = new CloudStub())
    {
      // A wrong secret and a blank key both fail the server's comparison and get 400
      // invalid_client; each must count as a refusal, raise onInvalidLogin once and leave no retry
      // timer.
      foreach (string[] login in new[] { new[] { "demo-key", "wrong" }, new[] { " ", "demo-secret" } })
      {
        using (SOLNOTECHusqvarna platform = cloud.Platform())
        {
          int invalid = 0;
          string error = null;
          platform.onInvalidLogin = () => invalid++;
          platform.onError = message => error = message;
          Assert.False(platform.Link(login[0], login[1]));
          Assert.True(platform.wasRefused);
          Assert.Equal(1, invalid);
          Assert.Contains("Refused", error);
          Assert.False(platform.isLinked);
          Assert.Null(RetryTimer(platform));
        }
      }
    }
  }

  [Fact]
  public void UnreachableCloudMarksMowersOfflineAndRetries()
  {
    using (CloudStub cloud = new CloudStub())
    using (SOLNOTECHusqvarna platform = Linked(cloud))
    {
      // With the process gone the connection fails, so Link must report No answer rather than a
      // refusal, mark every mower offline and schedule a retry.
      cloud.Stop();
      string error = null;
      platform.onError = message => error = message;
      Assert.False(platform.Link("demo-key", "demo-secret"));
      Assert.False(platform.wasRefused);
      Assert.False(platform.isOnline);
      Assert.Contains("No answer", error);
      Assert.All(platform.Devices.Values, m => Assert.Equal(SOLNOTECApplianceStatus.offline, m.status));
      Assert.NotNull(RetryTimer(platform));
      cloud.Start();
    }
  }

  [Fact]
  public void CheckLoginAnswersWithoutTouchingTheLink()
  {
    using (CloudStub cloud = new CloudStub())
    using (SOLNOTECHusqvarna platform = Linked(cloud))
    {
      Assert.True(platform.checkLogin("demo-key", "demo-secret"));
      Assert.False(platform.checkLogin("demo-key", "wrong"));
      Assert.False(platform.wasRefused);
      Assert.True(platform.isLinked);
      // Nothing listens on loopback port 1, so checkLogin gives null for no answer, unlike false
      // for a refused login.
      platform.authHost = "http://127.0.0.1:1/v1/";
      Assert.Null(platform.checkLogin("demo-key", "demo-secret"));
    }
  }

  [Fact]
  public void LiveEventsAreMergedAndNewErrorsAlerted()
  {
    using (CloudStub cloud = new CloudStub())
    using (SOLNOTECHusqvarna platform = Linked(cloud))
    {
      ConcurrentQueue<string> updates = new ConcurrentQueue<string>();
      ConcurrentQueue<string> alerts = new ConcurrentQueue<string>();
      platform.onUpdate = mower => updates.Enqueue(mower.ID);
      platform.onAlert = (mower, text) => alerts.Enqueue(mower.Name + ": " + text);
      // The server sends each line as-is; unparsable text and an unknown id must be ignored, so
      // only Back's event yields one update and one alert.
      cloud.Push("not json");
      cloud.Push("{\"id\":\"nobody\",\"type\":\"mower-event-v2\",\"attributes\":{\"mower\":{\"state\":\"ERROR\",\"errorCode\":8}}}");
      cloud.Push("{\"id\":\"" + Back + "\",\"type\":\"mower-event-v2\",\"attributes\":{\"mower\":{\"state\":\"ERROR\",\"errorCode\":8}}}");
      Assert.True(CloudStub.WaitFor(() => alerts.Count == 1));
      Assert.Equal(new[] { Back }, updates);
      Assert.Equal("Back Garden: Error Lifted", alerts.Single());
      Assert.Equal(HusqvarnaValues.cErrorPrefix + "Error Lifted", platform.Devices[Back].statusText);
      Assert.Equal("MOWING", platform.Devices[Back].activity);
    }
  }

  [Fact]
  public void MowerActionsReachTheCloud()
  {
    using (CloudStub cloud = new CloudStub())
    using (SOLNOTECHusqvarna platform = Linked(cloud))
    {
      HusqvarnaMower front = platform.Devices[Front];
      // Each command posts to the actions route; the server sets state and activity and broadcasts
      // a mower event, which is the only way the mower's status changes here.
      front.setCommand(HusqvarnaMower.cPause);
      Assert.True(CloudStub.WaitFor(() => front.status == SOLNOTECApplianceStatus.paused));
      front.setStart();
      Assert.True(CloudStub.WaitFor(() => front.status == SOLNOTECApplianceStatus.running && front.activity == "MOWING"));
      front.setCommand(HusqvarnaMower.cParkNext);
      Assert.True(CloudStub.WaitFor(() => front.activity == "GOING_HOME"));
      front.setCommand(HusqvarnaMower.cMowNow);
      Assert.True(CloudStub.WaitFor(() => front.activity == "MOWING"));
      front.setStop();
      Assert.True(CloudStub.WaitFor(() => front.activity == "GOING_HOME"));
      // The server has no route that sets an error, so it is pushed as an event; confirm posts
      // command-confirmation, which zeroes errorCode and turns ERROR into STOPPED.
      cloud.Push("{\"id\":\"" + Front + "\",\"type\":\"mower-event-v2\",\"attributes\":{\"mower\":{\"state\":\"ERROR\",\"errorCode\":8,\"isErrorConfirmable\":true}}}");
      Assert.True(CloudStub.WaitFor(() => front.errorCode == 8));
      front.setCommand(HusqvarnaMower.cConfirm);
      Assert.True(CloudStub.WaitFor(() => front.errorCode == 0));
    }
  }

  [Fact]
  public void RejectedTokenIsRenewedAndTheRequestRepeatedOnce()
  {
    using (CloudStub cloud = new CloudStub())
    using (SOLNOTECHusqvarna platform = Linked(cloud))
    {
      // A new cloud process knows none of the tokens the old one gave out.
      cloud.Stop();
      // The restarted process has an empty token table, so the first request gets 401; the
      // platform is expected to renew the token and repeat once, with no error reported.
      cloud.Start();
      string error = null;
      platform.onError = message => error = message;
      Assert.Equal(2, JObject.Parse(platform.Raw("mowers"))["data"].Count());
      Assert.Null(error);
    }
  }

  [Fact]
  public void SettingsPostCarriesRoundedClampedHeightAndHeadlightMode()
  {
    using (CloudStub cloud = new CloudStub())
    using (SOLNOTECHusqvarna platform = Linked(cloud))
    {
      HusqvarnaMower front = platform.Devices[Front];
      // Expected stored values: 12.4 is clamped to 9, 2.5 gives 2, matching round-half-to-even,
      // and -3 is clamped to 1. The server keeps cuttingHeight only when the body carries an
      // integer.
      front.setSettingValue(HusqvarnaMower.cCuttingHeight, 12.4);
      Assert.Equal(9, (int)Stored(platform, Front)["settings"]["cuttingHeight"]);
      front.setSettingValue(HusqvarnaMower.cCuttingHeight, 2.5);
      Assert.Equal(2, (int)Stored(platform, Front)["settings"]["cuttingHeight"]);
      front.setSettingValue(HusqvarnaMower.cCuttingHeight, -3);
      Assert.Equal(1, (int)Stored(platform, Front)["settings"]["cuttingHeight"]);
      // After storing, the server broadcasts a cutting height event, so the mower's own setting
      // follows.
      Assert.True(CloudStub.WaitFor(() => front.settings.Single().value == 1));
      front.setMode(HusqvarnaMower.cHeadlights, "Eco");
      Assert.Equal("Eco", (string)Stored(platform, Front)["settings"]["headlight"]["mode"]);
      Assert.True(CloudStub.WaitFor(() => front.modes.Single().value == "Eco"));
    }
  }

  [Fact]
  public void RawReturnsTheBodyOrEmpty()
  {
    using (CloudStub cloud = new CloudStub())
    using (SOLNOTECHusqvarna platform = Linked(cloud))
    {
      Assert.Equal("Front Lawn", (string)Stored(platform, Front)["system"]["name"]);
      // No route matches, the server answers 404, and Raw must return an empty string.
      Assert.Equal(string.Empty, platform.Raw("nothing-here"));
    }
  }

  [Fact]
  public void MowerMissingFromTheListIsRemoved()
  {
    using (CloudStub cloud = new CloudStub())
    using (SOLNOTECHusqvarna platform = Linked(cloud))
    {
      HusqvarnaMower back = platform.Devices[Back];
      SOLNOTECBaseDevice removed = null;
      platform.onRemove = mower => removed = mower;
      JObject account = JObject.Parse(File.ReadAllText(cloud.AccountPath));
      account["mowers"].Single(m => (string)m["id"] == Back).Remove();
      File.WriteAllText(cloud.AccountPath, account.ToString());
      // The server reloads only when the write time differs from the one it loaded; moving it 5 s
      // ahead makes the change certain even when the write lands within the timestamp resolution.
      File.SetLastWriteTimeUtc(cloud.AccountPath, DateTime.UtcNow.AddSeconds(5));
      Assert.True(platform.Link("demo-key", "demo-secret"));
      Assert.Same(back, removed);
      Assert.False(back.isAvailable);
      Assert.Equal(new[] { Front }, platform.Devices.Keys);
    }
  }

  [Fact]
  public void DroppedSocketMarksMowersOfflineAndReopeningBringsThemBack()
  {
    using (CloudStub cloud = new CloudStub())
    using (SOLNOTECHusqvarna platform = Linked(cloud))
    {
      cloud.Stop();
      // The close waits the reconnect delay, then the failing reconnect marks the mowers offline.
      Assert.True(CloudStub.WaitFor(() => platform.Devices.Values.All(m => m.status == SOLNOTECApplianceStatus.offline), 30));
      Assert.False(platform.isOnline);
      cloud.Start();
      Assert.True(CloudStub.WaitFor(() => platform.isConnected && platform.Devices.Values.All(m => m.isAvailable), 40));
      Assert.True(platform.isOnline);
      Assert.Equal("Restricted", platform.Devices[Front].statusText);
    }
  }

  [Fact]
  public void MowMinutesAndConsoleReachKnownAndNewMowers()
  {
    using (CloudStub cloud = new CloudStub())
    using (SOLNOTECHusqvarna platform = cloud.Platform())
    {
      ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
      // A value of 0 is expected to become 1 for mowers added later, while 45 set after linking
      // reaches the mowers already known.
      platform.setMowMinutes(0);
      platform.setConsole(lines.Enqueue);
      Assert.True(platform.Link("demo-key", "demo-secret"));
      Assert.All(platform.Devices.Values, m => Assert.Equal(1, m.mowMinutes));
      Assert.Contains("HusqvarnaMower[Back Garden] summary", lines);
      platform.setMowMinutes(45);
      Assert.All(platform.Devices.Values, m => Assert.Equal(45, m.mowMinutes));
      // Clearing the console means a later derive writes no more lines.
      platform.setConsole(null);
      int count = lines.Count;
      platform.Devices[Back].derive();
      Assert.Equal(count, lines.Count);
    }
  }

  [Fact]
  public void DisposeStopsEveryCallback()
  {
    using (CloudStub cloud = new CloudStub())
    {
      SOLNOTECHusqvarna platform = Linked(cloud);
      int updates = 0;
      platform.onUpdate = mower => updates++;
      // After Dispose a pushed event must not reach onUpdate, and Raw must return an empty string.
      platform.Dispose();
      Assert.False(platform.isLinked);
      Assert.False(platform.isConnected);
      cloud.Push("{\"id\":\"" + Back + "\",\"type\":\"mower-event-v2\",\"attributes\":{\"mower\":{\"state\":\"PAUSED\"}}}");
      Thread.Sleep(1000);
      Assert.Equal(0, updates);
      Assert.Equal(string.Empty, platform.Raw("mowers"));
    }
  }
}
