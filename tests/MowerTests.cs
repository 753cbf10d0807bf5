/*
 * Tests the mower model on its own, without network. Payload builds attributes in the cloud API's
 * shape with a few fields varied, and Derived runs apply then derive, the order each test follows
 * before reading status, text, settings, modes, commands and details. The tests cover the values
 * derived from a full payload, how state, activity, connection, error and reachability pick the
 * status and its text, and how partial events merged by type update the mower and raise each new
 * error only once.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Devices;
using SOLNOTEC.Forms;
using Xunit;

public class MowerTests
{
  // A mower's attributes in the cloud API's shape.
  static JObject Payload(string state = "RESTRICTED", string activity = "PARKED_IN_CS", int errorCode = 0, bool connected = true, string reason = "WEEK_SCHEDULE")
  {
    // Defaults describe a connected mower parked under a week schedule restriction with no error;
    // isErrorConfirmable is true exactly when errorCode is non-zero. The padded names test
    // trimming.
    return JObject.Parse(@"{
      'system': { 'name': ' Front Lawn ', 'model': 'AUTOMOWER® 450X', 'serialNumber': '123456789' },
      'battery': { 'batteryPercent': 80, 'remainingChargingTime': 61 },
      'capabilities': { 'headlights': true, 'canConfirmError': true },
      'mower': { 'mode': 'MAIN_AREA', 'activity': '" + activity + "', 'state': '" + state + "', 'errorCode': " + errorCode + @", 'isErrorConfirmable': " + (errorCode != 0 ? "true" : "false") + @", 'workAreaId': 1 },
      'metadata': { 'connected': " + (connected ? "true" : "false") + @" },
      'planner': { 'nextStartTimestamp': 60000, 'override': { 'action': 'NOT_ACTIVE' }, 'restrictedReason': '" + reason + @"' },
      'settings': { 'cuttingHeight': 5, 'headlight': { 'mode': 'Flashing' } },
      'statistics': { 'totalCuttingTime': 9000, 'totalChargingTime': 5400 },
      'workAreas': [ { 'workAreaId': 0, 'name': 'Main Area' }, { 'workAreaId': 1, 'name': ' Back ' } ],
      'positions': [ { 'latitude': 1, 'longitude': 2 } ]
    }");
  }

  static HusqvarnaMower Derived(JObject payload)
  {
    HusqvarnaMower mower = new HusqvarnaMower("m1");
    mower.apply(payload);
    mower.derive();
    return mower;
  }

  [Fact]
  public void DerivesTheApplianceFromAPayload()
  {
    HusqvarnaMower mower = Derived(Payload());
    // The name is trimmed, the model keeps only its last word, and enum values such as
    // PARKED_IN_CS become title-case words.
    Assert.Equal("Front Lawn", mower.Name);
    Assert.Equal("450X", mower.Model);
    Assert.Equal("123456789", mower.SerialNumber);
    Assert.Equal(HusqvarnaValues.cManufacturer, mower.Manufacturer);
    Assert.True(mower.isAvailable);
    Assert.Equal(SOLNOTECApplianceStatus.idle, mower.status);
    Assert.Equal("Restricted", mower.statusText);
    Assert.Equal("Parked In Cs", mower.stage);

    // Cutting height is the only setting, enabled because the mower is connected.
    SOLNOTECApplianceSetting height = Assert.Single(mower.settings);
    Assert.Equal(HusqvarnaMower.cCuttingHeight, height.id);
    Assert.Equal(5, height.value);
    Assert.True(height.enabled);

    SOLNOTECApplianceMode headlights = Assert.Single(mower.modes);
    Assert.Equal(new[] { "Off", "On", "Flash", "Eco" }, headlights.choices);
    // The payload's Flashing mode is shown as the Flash choice.
    Assert.Equal("Flash", headlights.value);
    Assert.Contains(headlights.value, mower.buttons(HusqvarnaMower.cHeadlights));

    Assert.Equal(new[] { "pause", "mownow", "parknext", "confirm" }, mower.commands.Select(c => c.id));
    // Parked and restricted: pause is off and mow now and park next are on; confirm is off because
    // errorCode is 0.
    Assert.Equal(new[] { false, true, true, false }, mower.commands.Select(c => c.enabled));

    // nextStartTimestamp 60000 ms is one minute after the epoch, giving 00:01 1 Jan; workAreaId 1
    // names the trimmed area Back; totalCuttingTime 9000 s is 2.5 hr and totalChargingTime 5400 s
    // is 1.5 hr.
    Assert.Equal(new[] {
      "Battery 80%", "Charging 2 min", "Headlights Main Area", "Next start Back", "Schedule updated 00:01 1 Jan",
      "Restricted: Week Schedule", "Cutting height 5", "Mower mow baseline 2.5 hr", "Mower charge baseline 1.5 hr" }, mower.details);
  }

  [Fact]
  public void StatusAndTextFollowStateActivityAndConnection()
  {
    HusqvarnaMower offline = Derived(Payload(connected: false));
    Assert.Equal(SOLNOTECApplianceStatus.offline, offline.status);
    Assert.Equal(HusqvarnaValues.cGatewayOffline, offline.statusText);
    // A disconnected mower turns offline with the gateway text and every command disabled.
    Assert.All(offline.commands, c => Assert.False(c.enabled));

    HusqvarnaMower paused = Derived(Payload("PAUSED", "MOWING"));
    Assert.Equal(SOLNOTECApplianceStatus.paused, paused.status);
    Assert.Equal(HusqvarnaValues.cPausedMessage, paused.statusText);

    HusqvarnaMower mowing = Derived(Payload("IN_OPERATION", "MOWING"));
    Assert.Equal(SOLNOTECApplianceStatus.running, mowing.status);
    Assert.Equal(HusqvarnaValues.cInOperationPrefix + "Mowing", mowing.statusText);
    Assert.True(mowing.commands.Single(c => c.id == HusqvarnaMower.cPause).enabled);

    // An unknown activity falls back to the plain in-operation text; NOT_APPLICABLE joins activity
    // and restricted reason with then, and reason NONE leaves only the activity.
    Assert.Equal(HusqvarnaValues.cInOperationMessage, Derived(Payload("IN_OPERATION", "UNKNOWN")).statusText);
    Assert.Equal("Charging then Week Schedule", Derived(Payload("NOT_APPLICABLE", "CHARGING")).statusText);
    Assert.Equal("Parked In Cs", Derived(Payload("NOT_APPLICABLE", "PARKED_IN_CS", reason: "NONE")).statusText);

    // An active error keeps a mowing mower from counting as running.
    HusqvarnaMower error = Derived(Payload("ERROR", "MOWING", 8));
    Assert.Equal(SOLNOTECApplianceStatus.idle, error.status);
    Assert.Equal(HusqvarnaValues.cErrorPrefix + "Error Lifted", error.statusText);
    // Code 8 appears as Error Lifted in the status text and as Error Lifted #8 in the details.
    Assert.Contains("Error Error Lifted #8", error.details);
    Assert.True(error.commands.Single(c => c.id == HusqvarnaMower.cConfirm).enabled);

    HusqvarnaMower unreachable = Derived(Payload());
    // setReachable alone changes nothing visible; derive must run again before status turns
    // offline with the device text, distinct from the gateway text, and the setting is disabled.
    unreachable.setReachable(false);
    unreachable.derive();
    Assert.Equal(SOLNOTECApplianceStatus.offline, unreachable.status);
    Assert.Equal(HusqvarnaValues.cDeviceOffline, unreachable.statusText);
    Assert.False(unreachable.settings[0].enabled);
  }

  [Fact]
  public void MergedEventsUpdateTheMowerAndRaiseEachNewErrorOnce()
  {
    HusqvarnaMower mower = new HusqvarnaMower("m1");
    mower.apply(Payload("IN_OPERATION", "MOWING"));
    // derive returns the alert texts raised by that pass; a mowing mower with no error raises
    // none.
    Assert.Empty(mower.derive());

    mower.merge("mower-event-v2", JObject.Parse("{'mower':{'state':'ERROR','errorCode':8}}"));
    Assert.Equal(new[] { "Error Lifted" }, mower.derive());
    Assert.Equal("Error Lifted", mower.lastAlert);
    // The merged event carries only state and errorCode, so the activity from the earlier payload
    // stays.
    Assert.Equal("MOWING", mower.activity);

    mower.merge("mower-event-v2", JObject.Parse("{'mower':{'state':'ERROR','errorCode':8}}"));
    // The same error merged again raises no alert, so only a change to a new error is alerted.
    Assert.Empty(mower.derive());

    // Each event type updates its own section: height 7 and headlight Eco; a position event leaves
    // the position attribute null.
    mower.merge("cuttingHeight-event-v2", JObject.Parse("{'cuttingHeight':{'height':7}}"));
    mower.merge("headlights-event-v2", JObject.Parse("{'headlight':{'mode':'Eco'}}"));
    mower.merge("position-event-v2", JObject.Parse("{'position':{'latitude':1,'longitude':2}}"));
    mower.derive();
    Assert.Equal(7, mower.settings[0].value);
    Assert.Equal("Eco", mower.modes[0].value);
    Assert.Null(mower.attributes[HusqvarnaValues.cPosition]);
  }
}
