/*
 * Turns mower error codes, status tokens and model names into display text, and reads typed values
 * out of JSON replies without throwing on missing or mistyped fields. errorWords looks up one code
 * in the error table and errorAlerts lists every text it can return. words and model reshape free
 * text. at picks a child field, and str, num, flag and wallClock convert it, so num(at(reply,
 * key)) gives null rather than an exception when the field is absent. All members are static and
 * none of them writes to the tables.
 */
namespace SOLNOTEC.Devices
{
  using System;
  using System.Collections.Generic;
  using Newtonsoft.Json.Linq;
  using System.Linq;
  using System.Globalization;
  using System.Text.RegularExpressions;

  /// <summary>
  /// errors maps each known numeric code to its text. Several codes share a text (24 and 25, 37 to
  /// 39, many in the 700 range), and gaps such as 140 or 146 have no entry, so they fall through to
  /// cOtherError.
  /// </summary>
  public static class HusqvarnaValues
  {
    // MARK: - Payload keys

    // Sections of a mower's attributes and their fields, as the mower cloud's API names them.
    public const string cSystem = "system";
    public const string cName = "name";
    public const string cModel = "model";
    public const string cSerialNumber = "serialNumber";
    public const string cBattery = "battery";
    public const string cBatteryPercent = "batteryPercent";
    public const string cRemainingChargingTime = "remainingChargingTime";
    public const string cMower = "mower";
    public const string cActivity = "activity";
    public const string cState = "state";
    public const string cErrorCode = "errorCode";
    public const string cErrorConfirmable = "isErrorConfirmable";
    public const string cMode = "mode";
    public const string cWorkAreaId = "workAreaId";
    public const string cMetadata = "metadata";
    public const string cConnected = "connected";
    public const string cPlanner = "planner";
    public const string cRestrictedReason = "restrictedReason";
    public const string cNextStartTimestamp = "nextStartTimestamp";
    public const string cOverride = "override";
    public const string cAction = "action";
    public const string cCapabilities = "capabilities";
    public const string cCanConfirmError = "canConfirmError";
    public const string cSettings = "settings";
    public const string cHeadlight = "headlight";
    public const string cStatistics = "statistics";
    public const string cTotalCuttingTime = "totalCuttingTime";
    public const string cTotalChargingTime = "totalChargingTime";
    public const string cWorkAreas = "workAreas";
    public const string cHeight = "height";
    public const string cPosition = "position";
    public const string cPositions = "positions";

    // State and activity tokens, upper case as the API sends them.
    public const string cOff = "OFF";
    public const string cPaused = "PAUSED";
    public const string cInOperation = "IN_OPERATION";
    public const string cStopped = "STOPPED";
    public const string cRestricted = "RESTRICTED";
    public const string cError = "ERROR";
    public const string cFatalError = "FATAL_ERROR";
    public const string cWarning = "WARNING";
    public const string cMowing = "MOWING";
    public const string cGoingHome = "GOING_HOME";
    public const string cLeaving = "LEAVING";
    public const string cCharging = "CHARGING";
    public const string cParkedInStation = "PARKED_IN_CS";
    public const string cUnknown = "UNKNOWN";
    public const string cNotApplicable = "NOT_APPLICABLE";
    public const string cNone = "NONE";
    public const string cNoOverride = "NOT_ACTIVE";

    // Action types posted to mowers/{id}/actions; cDuration is the mow-now minutes.
    public const string cStart = "ResumeSchedule";
    public const string cStop = "ParkUntilFurtherNotice";
    public const string cPause = "Pause";
    public const string cMowNow = "Start";
    public const string cDuration = "duration";
    public const string cParkAndContinue = "ParkUntilNextSchedule";

    // Display words.
    public const string cManufacturer = "Husqvarna";
    public const string cType = "Lawn Mower";
    public const string cDeviceOffline = "Device Offline";
    public const string cGatewayOffline = "Gateway Offline";
    public const string cErrorPrefix = "Error: ";
    public const string cPausedMessage = "Paused";
    public const string cOffMessage = "Off";
    public const string cInOperationMessage = "In Operation";
    public const string cInOperationPrefix = "In Operation: ";
    public const string cRestrictedPrefix = "Restricted: ";
    public const string cCuttingHeightName = "Cutting Height";
    public const string cHeadlightsName = "Headlights";
    public const string cMowNowName = "Mow Now";
    public const string cParkNextName = "Park Until Next Schedule";
    public const string cConfirmName = "Confirm Error";
    public const string cMainOption = "Main Area";

    /// <summary>
    /// The id the gateway itself goes by. A mower list entry with this id is never a mower.
    /// </summary>
    public const string cHusqvarnaId = "husqvarna-gateway";

    // MARK: - Friendly words

    public static readonly Dictionary<int, string> errors =
    new Dictionary<int, string>
    {
      {   0,  "Fatal Error" },
      {   1,  "Error Input Voltage High" },
      {   2,  "Error Input Voltage Low" },
      {   3,  "Error Charge Voltage High" },
      {   4,  "Error Charge Voltage Low" },
      {   5,  "Error Battery Temperature Hot" },
      {   6,  "Error Battery Temperature Cold" },
      {   7,  "Error Mower Tilted" },
      {   8,  "Error Lifted" },
      {   9,  "Error Motor PJ2 Cut" },
      {  10,  "Error Gear Motor Current High" },
      {  11,  "Error Blade Motor Current High" },
      {  12,  "Error Loop Sensor Magnetic Field High" },
      {  13,  "Error Charge Sense" },
      {  14,  "Error Cutting System Blocked" },
      {  15,  "Error No Drive" },
      {  16,  "Error Mower Tilted" },
      {  17,  "Error Blade Motor Blocked A" },
      {  18,  "Error Gear Motor Blocked" },
      {  19,  "Error 19" },
      {  20,  "In SAFETY HOME Mode Mower Does Not Start" },
      {  21,  "Error GPS Lost Signal" },
      {  22,  "Input Voltage Too Low" },
      {  23,  "Error External Battery Low" },
      {  24,  "Error Outside Of Map" },
      {  25,  "Error Outside Of Map" },
      {  26,  "Safety Stop Triggered" },
      {  27,  "Error GPS Blocked" },
      {  28,  "Error Software Watchdog" },
      {  29,  "Error Internal Software" },
      {  30,  "Error Temperature Too High" },
      {  31,  "Error Loop Sensor No Signal" },
      {  32,  "Error Timeout Wire Sensor Cannot Find Home" }, 
      {  33,  "Cannot Find Station" },
      {  34,  "Error Removed" },
      {  35,  "Charging Station Overheating Error" },
      {  36,  "Charging Current To Big" },
      {  37,  "Error Burried Under Grass" }, 
      {  38,  "Error Burried Under Grass" },
      {  39,  "Error Burried Under Grass" },
      {  40,  "Error Stuck In GPS Controlled Task" },
      {  41,  "Error Stuck In Loop Controlled Task" },
      {  42,  "Warning Perimeter Undetected" },
      {  43,  "Error Underground Wire Cut" },
      {  44,  "Warning Grass Too High" },
      {  45,  "In SWIMMING POOL Mode Mower Does Not Start" },
      {  46,  "Compass Missing" },
      {  47,  "Satellite Missing" },
      {  48,  "Ignoring Loop Sensor" },
      {  49,  "Ignoring GPS" },
      {  50,  "Alert GPS Thresholds Adjusted" },
      {  51,  "Alert Loop Thresholds Adjusted" },
      {  52,  "Alert System Recovered From Error State" },
      {  53,  "Alert Reboot" },
      {  54,  "Alert Loop Signal Quality Weak" },
      {55,  "In ROOF DISTANCE SENSOR Mode Mower Does Not Start" },
      {  56,  "Boundary Sensing Enabled" },
      {  57,  "Mower Not Driving Forward" },
      {  58,  "Warning GPS Cannot Get 3D Fix" },
      {  59,  "Warning GPS Cannot Get 3D Fix" },
      {  60,  "Alert GPS 3D Fix Obtained" },
      {  61,  "Warning GPS Restricted Mode Fix" },
      {  62,  "GPS Quality Issue: Cannot Stablize Mower" },
      {  63,  "Warning GPS Solution Not Available" },
      {  64,  "Warning GPS Solution Not Available" },
      {  65,  "Warning GPS Quality Cannot Guarantee Operation" },
      {  66,  "Warning In SAFETY HOME Mode, Mower Does Not Start" },
      {  67,  "Warning In SWIMMING POOL Mode, Mower Does Not Start" },
      {  68,  "Boundary Sense Warning Navigation Error" },
      {  69,  "Warning Cannot Determine Mower Movement" },
      {  70,  "Internal Temperature Too High - Halting Mower Movement" },
      {  71,  "Internal RG511 Error" },
      {  72,  "Cannot Receive GPS Data" },
      {  73,  "GPS Jump In Position" },
      {  74,  "Calibrated GPS Antenna Not Present" },
      {  75,  "Calibrated GPS Antenna Not Set" },
      {  76,  "Invalid Robot & GPS Offset" },
      {  77,  "Internal Gyro Fail: Startup Reset" },
      {  78,  "Alert Unknown Perimeter Being Used" },
      {  79,  "Alert Unknown GPS Being Used" },
      {  80,  "Error Ignoring GPS" },
      {  81,  "Boundary Sensor Signal Out Of Range" },
      {  82,  "Double Boundary Strength Detected" },
      {  83,  "Triple Boundary Strength Detected" },
      {  84,  "Radar Blocked For Extended Duration" },
      {  85,  "Radar Blocked Until Robot Rotates And Escapes" },
      {  86,  "Mower Uncertain How To Exit Stuck Trap" },
      {  87,  "Cannot Follow Boundary To Fix Perimeter Undetected" },
      {  88,  "Boundary Sensor Enabled" },
      {  89,  "Boundary Sensor Disabled" },
      {  90,  "Alert Disabled: Grass Height" },
      {  91,  "Ignoring Grass Height" },
      {  92,  "Not Attempting To Exit Stuck Trap" },
      {  93,  "Cannot Detect Boundary Going Forward" },
      {  94,  "Cannot Detect Boundary Going Backward" },
      {  95,  "Aborted Attempt To Exit Stuck Trap" },
      {  96,  "Alert Pausing Continously" },
      {  97,  "Alert Can Not Pause In Stuck Task Area" },
      {  98,  "Alert Getting Stuck Too Fast" },
      {  99,  "Radar Module Not Detected" },
      {  100, "Boundary Strength Too Weak" },
      {  101, "Mover Forced To Exit Unwanted Task" },
      {  102, "Cannot Follow Fake Boundary, Resuming Normal Path" },
      {  103, "Aborted Rolling: Cannot Detect Boundary" },
      {  104, "Aborted Rolling: Cannot Confirm Boundary" },
      {  105, "Alert Getting Stuck Too Fast, Cannot Complete Task" },
      {  106, "Cannot Reliably Follow Boundary Signal" },
      {  107, "Locked, Need Password" },
      {  108, "Stuck: Won't Try And Recover" },
      {  109, "Only Calibrating Sensors, No Cut" },
      {  110, "Mower Stuck In Task With Too Little Boundary Strength" },
      {  111, "Cannot Follow Boundary Wire" },
      {  112, "Alert RTK GPS Connected But RTK Mode False" },
      {  113, "Alert Skipping Perimeter: Has Low Signal" },
      {  114, "Can Not Exit Stuck Task Position" },
      {  115, "Assert Failed At MCU" },
      {  116, "Alert Speed Changed" },
      {  117, "Error Deck Lifted Sensor Inconsistency" },
      {  118, "Cannot Follow GPS" },
      {  119, "Alert Low Space In Log File" },
      {  120, "Alert GPS Calibration Activated" },
      {  121, "Alert Boundary Calibrated Sucessfully" },
      {  122, "Alert Boundary Mowed With Outdated Data" },
      {  123, "Calibrating Boundary Path Now" },
      {  124, "Alert Boundary Calibration Failure" },
      {  125, "Alert Rolling, Calibrating Perimeter Location" },
      {  126, "Error Rolling: Boundery calibration" },
      {  127, "GPS Navigation Disabled" }, 
      {  128, "Ignoring Boundary Sensor" },
      {  129, "Calibrated GPS To Work Area Too Far Off" },
      {  130, "Wrongly Calibrated GPS To Work Area Reducing Hardstops" },
      {  131, "Alert Invalid Boundary Signal Detected" },
      {  132, "Alert Rolling With Uncalibrated GPS" },
      {  133, "Aborted Rolling: Mower Close To False Boundary" },
      {  134, "USB Stick Missing" },
      {  135, "GPS Navigation Tried Alternative Data" },
      {  136, "Sonar Operational But Not Detecting Anything" },
      {  137, "Alert Sonar Object Detected" },
      {  138, "Alert Sonar Object Cleared" },
      {  139, "Alert Switching GPS Mode To Concrete" },
      {  141, "Alert Switching To Normal GPS Mode" },
      {  142, "Alert Deck Lifted" },
      {  143, "Alert Deck Lowered" },
      {  144, "Deck Not Lowered! Cannot Start Mower" },
      {  145, "Not Attempting Stuck Trap Exit" },
      {  147, "Obstacle Detected Earlier Than Observed Strength Level" },
      {  148, "Obstacle Detected Earlier Than Expected" },
      {  149, "Cannot Determine Whether Obstacle Was Near By" },
      {  151, "Possible Loose Ultrasonic Sensor Cable" },
      {  152, "Ultrasonic Sensor Cable May Be Slightly Loose" },
      {  153, "Ultrasonic Sensor Cable Was Replaced" },
      {  154, "Error GPS Antenna Cable Defect" },
      {  155, "Alert Mowing In Vacuum Mode" },
      {  156, "Warning, Horizontal GPS Accuracy Too Low" },
      {  157, "Horizontal GPS Quality Restored, Normal Operation Continues" },
      {  158, "Warning, Heading GPS Accuracy Too Low" },
      {  159, "Heading GPS Quality Restored, Normal Operation Continues" },
      {  160, "Mower Used UWB GPS" },
      {  161, "Mower Again Using Protected GPS" },
      {  162, "Alert Mower Switched To Attention Horizontal GPS" },
      {  163, "Error Lifted Switch Defect" },
      {  165, "Alert Switched To Emergency Absolute GPS" },
      {  166, "Alert Returned To Normal GPS Usage" },
      {  701, "Alert Triggered EC: Possible Loop Sensor Failure" },
      {  702, "Alert Triggered EC: Mower Battery Low" },
      {  703, "Alert Triggered EC: Possible Loop Sensor Failure" },
      {  704, "Alert Triggered EC: Possible Loop Sensor Failure" },
      {  705, "Alert Triggered EC: Possible Loop Sensor Failure" },
      {  706, "Alert Triggered EC: Mower Hitting Collision Sensor" },
      {  707, "Alert Triggered EC: Mower Hitting Charging Base" },
      {  708, "Alert Triggered EC: Mower Hitting Collision Sensor" },
      {  709, "Alert Triggered EC: Mower taken" },
      {  710, "Alert Triggered EC: Mower Hitting Collision Sensor" },
      {  711, "Alert Triggered EC: Mower Hitting Collision Sensor" },
      {  712, "Alert Triggered EC: Mower Hitting Collision Sensor" },
      {  713, "Alert Triggered EC: Mower Battery Low" },
      {  714, "Alert Triggered EC: Deck Lifted" },
      {  715, "Alert Triggered EC: Mower Empty Battery" },
      {  716, "Alert Triggered EC: Mower Empty Battery" },
      {  717, "Alert Triggered EC: Mower Taken" },
      {  724, "Alert Triggered EC: Robot must ignore boundary wire to get home" },
    };

    /// <summary>
    /// Returned by errorWords for any code missing from errors, and appended by errorAlerts so the
    /// alert list also covers that fallback.
    /// </summary>
    public const string cOtherError = "Other Error";
    
    /// <summary>
    /// Parallel to headlightModes: words() finds a value's index in headlightModes and returns the
    /// entry at the same index here, so the two arrays must keep the same length and order.
    /// </summary>
    public static readonly string[] headlightWords =
    {
      "Off",
      "On",
      "Flash",
      "Eco"
    };

    public static readonly string[] headlightModes =
    {
      "Off",
      "On",
      "Flashing",
      "Eco"
    };
    
    /// <summary>
    /// Looks the code up once with TryGetValue. For example, 8 gives its table text, while 140, a
    /// negative code or any other absent key gives cOtherError, so the result is never null.
    /// </summary>
    public static string errorWords(
      int code)
    {
      string error;
      if(!errors.TryGetValue(code, out error))
        return cOtherError;
      return error;
    }

    /// <summary>
    /// Builds a new list on each call, so callers may change it. Distinct collapses codes that
    /// share a text so each text appears once, and cOtherError is added last; it cannot appear
    /// twice because no table entry uses that text.
    /// </summary>
    public static List<string> errorAlerts()
    {
      List<string> result =
        errors
          .Values
          .Distinct()
          .ToList();

      result.Add(cOtherError);

      return result;
    }

    /// <summary>
    /// Turns a status token into spaced title-case words. Null or empty input returns an empty
    /// string before any lookup.
    /// </summary>
    public static string words(
      string value)
    {
      if(string.IsNullOrEmpty(value))
        return string.Empty;

      int index =
        Array.FindIndex(
          headlightModes,
          mode => mode.Equals(value, StringComparison.OrdinalIgnoreCase));

      if(index >= 0)
        return headlightWords[index];

      // Pieces are lower-cased before splitting, and RemoveEmptyEntries drops the blanks that
      // leading, trailing or doubled underscores would make, so every piece has at least one
      // character for First() below.
      var pieces =
        value.ToLowerInvariant().Split(
          new []{ '_' },
          StringSplitOptions.RemoveEmptyEntries);
        
      // Only the first letter of each piece is upper-cased: PARKED_IN_CS becomes parked, in, cs
      // and then Parked In Cs. Input made only of underscores leaves no pieces and returns an
      // empty string.
      return
        string.Join(
          " ",
          pieces
            .Select(piece => piece.First().ToString().ToUpperInvariant()
              + piece.Substring(1))
            .ToArray());
    }

    /// <summary>
    /// Normalises a model name for display: symbol marks become spaces, a leading fixed prefix is
    /// removed, and every run of other non-alphanumeric characters collapses to one space.
    /// </summary>
    public static string model(
      string text)
    {
      // A null text is treated as empty, so null gives an empty string instead of an exception.
      string test =
      (text ?? string.Empty)
      .Replace("®", " ")
      .Replace('™', ' ')
      .Trim();
      
      // The prefix test ignores case. Substring drops the nine prefix letters plus the one
      // character after them, or all there is when the text is the bare prefix, and the second
      // Trim removes any further spaces. For example, the prefix followed by a registered mark, a
      // space and 450X becomes the prefix, two spaces and 450X, and then 450X.
      if(test.StartsWith("AUTOMOWER", StringComparison.OrdinalIgnoreCase))
        test =
        test
        .Substring(Math.Min(10, test.Length))
        .Trim();
      
      // Every character outside ASCII letters and digits becomes an underscore, accented letters
      // included, and the next step collapses underscore runs. So Model-A / 12 becomes
      // Model_A___12 and then Model A 12.
      test =
      Regex.Replace(
        test,
        "[^A-Za-z0-9]",
        "_");

      test =
      Regex.Replace(
        test,
        "_+",
        " ");
      
      return test;
    }
    
    // MARK: - Helper Methods

    public static JToken at(
      JToken t,
      string key)
    {
      // Only a JObject has named children. Arrays, plain values, a null token and a key the object
      // lacks all give null, so the result can go straight into str, num or flag.
      return t is JObject o ? o[key] : null;
    }

    /// <summary>
    /// Gives text for any token without throwing; a missing token or JSON null yields an empty
    /// string.
    /// </summary>
    public static string str(
      JToken t)
    {
      if(t == null || t.Type == JTokenType.Null)
        return string.Empty;

      // String tokens are cast to get the raw text without quotes. Other tokens use ToString, so
      // the number 42 gives 42 and a boolean gives True with a capital T.
      return
        t.Type == JTokenType.String
        ? ((string) t)
        : t.ToString();
    }

    /// <summary>
    /// Reads a whole number from a numeric token or a numeric string, returning null rather than
    /// throwing when there is none.
    /// </summary>
    public static long? num(
      JToken t)
    {
      if(t == null || t.Type == JTokenType.Null)
        return null;
      
      // Numeric tokens go through double and the cast truncates toward zero, so 12.9 gives 12 and
      // -1.5 gives -1.
      if(t.Type == JTokenType.Integer || t.Type == JTokenType.Float)
        return (long) t.Value<double>();

      long result;
      // Strings are parsed with NumberStyles.Integer and the invariant culture. Surrounding
      // whitespace and a leading sign are accepted, but 12.5 or 1,000 fail and give null, and
      // booleans reach here as True and also give null.
      if(!long.TryParse(str(t), NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
        return null;

      return result;
    }

    /// <summary>
    /// Reads a true/false value; a missing token or JSON null counts as false.
    /// </summary>
    public static bool flag(
      JToken t)
    {
      if(t == null || t.Type == JTokenType.Null)
        return false;
      else if(t.Type == JTokenType.Boolean)
        return t.Value<bool>();
      
      // Any other token is true only when its text equals true ignoring case, so the string TRUE
      // counts but the number 1 does not.
      return
        str(t)
        .Equals("true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Converts a count of milliseconds since the 1970 base into a DateTime, using num so numeric
    /// strings work too.
    /// </summary>
    public static DateTime? wallClock(
      JToken t)
    {
      long ms = (num(t) ?? 0);
      
      // Missing and unparseable values become 0 here, and together with zero and negative counts
      // they give null, so a zero timestamp reads as no time at all.
      if(ms <= 0)
        return null;
      
      // The kind is Unspecified, so the result carries no time zone mark; 60000 gives one minute
      // past the base.
      return 
        new DateTime(1970, 01, 01, 0, 0, 0, DateTimeKind.Unspecified)
        .AddMilliseconds(ms);
    }
  }
}
