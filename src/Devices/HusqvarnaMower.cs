/*
 * Keeps one mower's latest cloud payload as a JSON object and turns it into the controller's
 * generic appliance fields. A poll replaces the whole payload through apply, and live events patch
 * it through merge. derive then reads that payload to set availability, status text, settings,
 * modes, commands and detail rows, and returns any new error notices. The set methods only build
 * request bodies and hand them to the owning gateway. All payload access and derivation share
 * attributeLock, so a poll or event never interleaves with a derive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Forms;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices {
    /// <summary>
    /// Normalizes one Husqvarna mower and sends same-device API actions to its owning gateway.
    /// </summary>
    public class HusqvarnaMower : SOLNOTECApplianceDevice {
        public const string cCuttingHeight = "cuttingHeight";
        public const string cHeadlights = "headlights";
        public const string cPause = "pause";
        public const string cMowNow = "mownow";
        public const string cParkNext = "parknext";
        public const string cConfirm = "confirm";

        /// <summary>
        /// Assigned by the gateway. While it is null, every start, stop, command, setting and mode
        /// request is silently dropped because each call goes through owner?.
        /// </summary>
        internal SOLNOTECHusqvarna owner;
        private int batteryValue;
        private int errorCodeValue;
        private bool connectedValue;
        private readonly object attributeLock = new object();
        private JObject attributeState = new JObject();
        /// <summary>
        /// Starts at -1 so the first derive records the current code without raising an alert, even
        /// if the mower is already in error.
        /// </summary>
        private int previousErrorCode = -1;
        private bool meshDeviceReachable = true;
        /// <summary>
        /// Used as the duration of the mow-now command. setCommand raises any value below 1 to 1.
        /// </summary>
        private int mowMinutesValue = 180;
        private string activityValue = string.Empty;
        private string stateValue = string.Empty;

        /// <summary>Creates one normalized mower device.</summary>
        /// <param name="id">Husqvarna mower identifier.</param>
        public HusqvarnaMower(string id) {
            ID = id;
            Manufacturer = HusqvarnaValues.cManufacturer;
            applianceType = HusqvarnaValues.cType;
            // Stays false until derive runs against a payload, so a new mower reports offline.
            isAvailable = false;
            hasStage = true;
            hasStart = true;
            hasStop = true;
            alerts = HusqvarnaValues.errorAlerts();
        }

        /// <summary>Minutes requested when mowing is started on demand.</summary>
        public int mowMinutes {
            get { return mowMinutesValue; }
            set { mowMinutesValue = value; }
        }

        /// <summary>Battery percentage.</summary>
        public int battery { get { return batteryValue; } private set { batteryValue = value; } }
        /// <summary>Numeric Husqvarna error code.</summary>
        public int errorCode { get { return errorCodeValue; } private set { errorCodeValue = value; } }
        /// <summary>Normalized activity.</summary>
        public string activity { get { return activityValue; } private set { activityValue = value; } }
        /// <summary>Normalized operating state.</summary>
        public string state { get { return stateValue; } private set { stateValue = value; } }
        /// <summary>Connection flag.</summary>
        public bool connected { get { return connectedValue; } private set { connectedValue = value; } }

        /// <summary>Most recent latest-mower-status attributes, including settings and command lists.</summary>
        public JObject attributes {
            // Returns a deep copy, so callers cannot change the stored payload without going
            // through apply or merge.
            get { lock (attributeLock) return (JObject)attributeState.DeepClone(); }
        }

        /// <summary>Replaces attributes from a latest-mower-status poll.</summary>
        public void apply(JObject attributes) {
            onConsole?.Invoke("HusqvarnaMower[" + Name + "] apply");
            if (attributes == null) return;
            // A poll discards everything merged from earlier events. Only the cloned payload is
            // kept, so later changes to the caller's object do not leak in.
            lock (attributeLock) attributeState = (JObject)attributes.DeepClone();
        }

        /// <summary>Merges one live mower WebSocket event.</summary>
        public void merge(string type, JObject attributes) {
            onConsole?.Invoke("HusqvarnaMower[" + Name + "] merge " + type);
            if (attributes == null) return;
            lock (attributeLock) {
                foreach (JProperty property in attributes.Properties()) {
                    if (property.Name == cCuttingHeight) {
                        // A cutting-height event may carry an object holding the height or a bare
                        // value. Either way it is flattened into the settings section, where
                        // deriveSettings and deriveDetails read it as a number.
                        settingsSection()[cCuttingHeight] = (property.Value as JObject)?[HusqvarnaValues.cHeight] ?? property.Value;
                    } else if (property.Name == cHeadlights || property.Name == HusqvarnaValues.cHeadlight) {
                        // Both headlight property names are stored under one key as an object
                        // holding only the headlight mode, which is the shape deriveModes reads.
                        settingsSection()[HusqvarnaValues.cHeadlight] = new JObject { { HusqvarnaValues.cMode, HusqvarnaValues.at(property.Value, HusqvarnaValues.cMode) } };
                    } else if (property.Name == HusqvarnaValues.cPosition || property.Name == HusqvarnaValues.cPositions) {
                        // Position events are never stored, so the payload does not grow with
                        // location history.
                        continue;
                    } else {
                        JObject current = attributeState[property.Name] as JObject;
                        JObject incoming = property.Value as JObject;
                        // Merging goes one level deep. If either side is not an object, the whole
                        // value is replaced. Otherwise each incoming child overwrites its
                        // namesake, and existing children that the event does not mention are
                        // kept. For example, stored {a:1,b:2} merged with {b:3} gives {a:1,b:3}.
                        if (current == null || incoming == null) attributeState[property.Name] = property.Value?.DeepClone();
                        else foreach (JProperty child in incoming.Properties()) current[child.Name] = child.Value?.DeepClone();
                    }
                }
            }
        }

        /// <summary>Settings section of the preserved attributes, created when missing.</summary>
        private JObject settingsSection() {
            // Called only from merge while attributeLock is held, so creating the missing section
            // cannot race with derive.
            onConsole?.Invoke("HusqvarnaMower[" + Name + "] commandSection");
            JObject section = attributeState[HusqvarnaValues.cSettings] as JObject;
            if (section == null) {
                section = new JObject();
                attributeState[HusqvarnaValues.cSettings] = section;
            }
            return section;
        }

        /// <summary>Gateway mesh reachability.</summary>
        public void setReachable(bool reachable) {
            onConsole?.Invoke(string.Format("HusqvarnaMower[{0}] setReachable {1}", Name, reachable));
            // Only the flag is stored here. isAvailable and the status text change on the next
            // derive call.
            lock (attributeLock) meshDeviceReachable = reachable;
        }

        /// <summary>Whether the gateway last reported this device reachable.</summary>
        public bool isReachable { get { lock (attributeLock) return meshDeviceReachable; } }

        /// <summary>Extracts this mower's fields from its own preserved payload and queues new Husqvarna error-code notifications.</summary>
        public List<string> derive() {
            onConsole?.Invoke("HusqvarnaMower[" + Name + "] derive");
            List<string> notices = new List<string>();
            lock (attributeLock) {
                JObject source = attributeState;
                JObject system = source[HusqvarnaValues.cSystem] as JObject;
                JObject mower = source[HusqvarnaValues.cMower] as JObject;
                JObject planner = source[HusqvarnaValues.cPlanner] as JObject;
                JObject capabilities = source[HusqvarnaValues.cCapabilities] as JObject;
                JObject mowerSettings = source[HusqvarnaValues.cSettings] as JObject;

                // A missing or blank reported name, model or serial leaves the previous value, so
                // a partial payload never clears identity fields.
                string reportedName = HusqvarnaValues.str(system == null ? null : system[HusqvarnaValues.cName]).Trim();
                if (reportedName.Length > 0) Name = reportedName;
                string reportedModel = HusqvarnaValues.model(HusqvarnaValues.str(system == null ? null : system[HusqvarnaValues.cModel]));
                if (reportedModel.Length > 0) Model = reportedModel;
                string reportedSerial = HusqvarnaValues.str(system == null ? null : system[HusqvarnaValues.cSerialNumber]).Trim();
                if (reportedSerial.Length > 0) SerialNumber = reportedSerial;

                // A payload with no connected section counts as connected. When the section
                // exists, its online flag decides.
                connected = source[HusqvarnaValues.cMetadata] == null ? true : HusqvarnaValues.flag(HusqvarnaValues.at(source[HusqvarnaValues.cMetadata], HusqvarnaValues.cConnected));
                // A missing battery section or percentage gives 0 rather than leaving the previous
                // reading.
                battery = (int)(HusqvarnaValues.num(HusqvarnaValues.at(source[HusqvarnaValues.cBattery], HusqvarnaValues.cBatteryPercent)) ?? 0);
                activity = HusqvarnaValues.str(mower == null ? null : mower[HusqvarnaValues.cActivity]).ToUpperInvariant();
                state = HusqvarnaValues.str(mower == null ? null : mower[HusqvarnaValues.cState]).ToUpperInvariant();
                errorCode = (int)(HusqvarnaValues.num(mower == null ? null : mower[HusqvarnaValues.cErrorCode]) ?? 0);

                // Warning states count as errors here, so a warning blocks the running status and
                // produces an error name.
                bool error_active = state == HusqvarnaValues.cError || state == HusqvarnaValues.cFatalError || state == HusqvarnaValues.cWarning;
                // The error name is filled when the state is an error state or the code is
                // non-zero, so a non-zero code in a normal state still shows as an error.
                string error_name = error_active || errorCode != 0 ? HusqvarnaValues.errorWords(errorCode) : string.Empty;
                // The mower is available only when the gateway reaches it and the cloud reports it
                // online. Either failure alone makes every control unavailable.
                isAvailable = meshDeviceReachable && connected;
                isOn = isAvailable && state != HusqvarnaValues.cOff;
                lastSeen = DateTime.Now;
                stage = isAvailable ? HusqvarnaValues.words(activity) : string.Empty;
                // Order matters: offline beats off, off beats paused, and an active error keeps
                // mowing, going home or leaving from showing as running, so these fall to idle.
                if (!isAvailable) status = SOLNOTECApplianceStatus.offline;
                else if (state == HusqvarnaValues.cOff) status = SOLNOTECApplianceStatus.off;
                else if (state == HusqvarnaValues.cPaused) status = SOLNOTECApplianceStatus.paused;
                else if (!error_active && (activity == HusqvarnaValues.cMowing || activity == HusqvarnaValues.cGoingHome || activity == HusqvarnaValues.cLeaving)) status = SOLNOTECApplianceStatus.running;
                else status = SOLNOTECApplianceStatus.idle;

                statusText = summary(error_name, planner);
                canControl = isAvailable;
                canStart = isAvailable;
                canStop = isAvailable;
                // These helpers run after isAvailable and status are set, because they read both
                // to enable settings, modes and commands.
                deriveSettings(mowerSettings);
                deriveModes(capabilities, mowerSettings);
                deriveCommands(capabilities, mower);
                deriveDetails(source, mower, planner, mowerSettings, error_name);

                if (isAvailable) {
                    // Alerts are tracked only while available, so going offline and back does not
                    // reset the last code. Sequence 5 (first derive, no alert), then 0, then 5
                    // raises one notice on the last step. Staying on 5 raises none.
                    int new_error = error_active || errorCode != 0 ? errorCode : 0;
                    if (previousErrorCode >= 0 && new_error != 0 && new_error != previousErrorCode) notices.Add(error_name);
                    previousErrorCode = new_error;
                }
                // At most one notice is added per call, so lastAlert ends up as that notice.
                foreach (string notice in notices) { lastAlert = notice; lastAlertTime = DateTime.Now; }
            }
            return notices;
        }

        /// <summary>Status line for the mower's current state.</summary>
        private string summary(string error_name, JObject planner) {
            onConsole?.Invoke("HusqvarnaMower[" + Name + "] summary");
            // Reachability and connection are checked before errors, so an offline mower never
            // shows a stale error text.
            if (!meshDeviceReachable) return HusqvarnaValues.cDeviceOffline;
            if (!connected) return HusqvarnaValues.cGatewayOffline;
            if (error_name.Length > 0) return HusqvarnaValues.cErrorPrefix + error_name;
            if (state == HusqvarnaValues.cPaused) return HusqvarnaValues.cPausedMessage;
            if (state == HusqvarnaValues.cOff) return HusqvarnaValues.cOffMessage;
            if (state == HusqvarnaValues.cInOperation) {
                // With no usable activity, an in-operation mower shows a fixed message instead of
                // an activity name.
                if (activity.Length == 0 || activity == HusqvarnaValues.cUnknown || activity == HusqvarnaValues.cNotApplicable) return HusqvarnaValues.cInOperationMessage;
                return HusqvarnaValues.cInOperationPrefix + HusqvarnaValues.words(activity);
            }
            if (state == HusqvarnaValues.cStopped || state == HusqvarnaValues.cRestricted) return HusqvarnaValues.words(state);
            // The activity is preferred for the text, and the state is used only when the activity
            // is empty, unknown or not applicable.
            string what = activity.Length > 0 && activity != HusqvarnaValues.cUnknown && activity != HusqvarnaValues.cNotApplicable ? HusqvarnaValues.words(activity) : HusqvarnaValues.words(state);
            string reason = HusqvarnaValues.str(planner == null ? null : planner[HusqvarnaValues.cRestrictedReason]).ToUpperInvariant();
            // Only a parked or charging mower gets the metadata reason appended, for example
            // "Parked In Station then …" when a reason other than none or not applicable is
            // present.
            if ((activity == HusqvarnaValues.cParkedInStation || activity == HusqvarnaValues.cCharging) && reason.Length > 0 && reason != HusqvarnaValues.cNone && reason != HusqvarnaValues.cNotApplicable) return what + " then " + HusqvarnaValues.words(reason);
            return what;
        }

        /// <summary>Cutting-height setting.</summary>
        private void deriveSettings(JObject mowerSettings) {
            onConsole?.Invoke("HusqvarnaMower[" + Name + "] deriveSettings");
            long? value = HusqvarnaValues.num(mowerSettings == null ? null : mowerSettings[cCuttingHeight]);
            // With no reported height, an existing setting keeps its last value and enabled flag.
            if (value == null) return;
            SOLNOTECApplianceSetting setting = settings.FirstOrDefault(item => item.id == cCuttingHeight);
            if (setting == null) {
                // The 1 to 9 range matches the clamp in setSettingValue.
                setting = new SOLNOTECApplianceSetting { id = cCuttingHeight, name = HusqvarnaValues.cCuttingHeightName, isNumber = true, min = 1, max = 9, step = 1 };
                // A new list is assigned instead of adding to the current one, so the list object
                // read earlier is left unchanged.
                settings = new List<SOLNOTECApplianceSetting>(settings) { setting };
            }
            setting.value = value.Value; setting.enabled = isAvailable;
        }

        /// <summary>Headlight setting shown as a normal mode.</summary>
        private void deriveModes(JObject capabilities, JObject mowerSettings) {
            onConsole?.Invoke("HusqvarnaMower[" + Name + "] deriveModes");
            // The headlight mode appears when either the capability flag is set or a headlight
            // value has been stored. Once created, it stays in modes even if neither is present
            // later.
            if (!HusqvarnaValues.flag(capabilities == null ? null : capabilities[cHeadlights]) && (mowerSettings == null || mowerSettings[HusqvarnaValues.cHeadlight] == null)) return;
            SOLNOTECApplianceMode mode = modes.FirstOrDefault(item => item.id == cHeadlights);
            if (mode == null) {
                mode = new SOLNOTECApplianceMode { id = cHeadlights, name = HusqvarnaValues.cHeadlightsName, choices = HusqvarnaValues.headlightWords.ToList() };
                modes = new List<SOLNOTECApplianceMode>(modes) { mode };
            }
            string word = HusqvarnaValues.str(HusqvarnaValues.at(mowerSettings == null ? null : mowerSettings[HusqvarnaValues.cHeadlight], HusqvarnaValues.cMode));
            // The stored mode word is converted for display. setMode maps the display word back
            // through the same index in the two headlight arrays.
            mode.value = word.Length > 0 ? HusqvarnaValues.words(word) : string.Empty;
            mode.enabled = isAvailable;
        }

        /// <summary>Pause, mow, park and error-confirm commands.</summary>
        private void deriveCommands(JObject capabilities, JObject mower) {
            onConsole?.Invoke("HusqvarnaMower[" + Name + "] deriveCommands");
            // The command list is built only once. The confirm command is included only if the
            // capability flag is set at that first build, and later payloads do not add or remove
            // it.
            if (commands.Count == 0) {
                List<SOLNOTECApplianceCommand> list = new List<SOLNOTECApplianceCommand> { new SOLNOTECApplianceCommand { id = cPause, name = HusqvarnaValues.cPause }, new SOLNOTECApplianceCommand { id = cMowNow, name = HusqvarnaValues.cMowNowName }, new SOLNOTECApplianceCommand { id = cParkNext, name = HusqvarnaValues.cParkNextName } };
                if (HusqvarnaValues.flag(capabilities == null ? null : capabilities[HusqvarnaValues.cCanConfirmError])) list.Add(new SOLNOTECApplianceCommand { id = cConfirm, name = HusqvarnaValues.cConfirmName });
                commands = list;
            }
            foreach (SOLNOTECApplianceCommand command in commands) {
                // Pause is enabled only while status is running, which already excludes active
                // errors. Confirm needs the mower's own confirmable flag.
                if (command.id == cPause) command.enabled = isAvailable && status == SOLNOTECApplianceStatus.running;
                else if (command.id == cConfirm) command.enabled = isAvailable && HusqvarnaValues.flag(mower == null ? null : mower[HusqvarnaValues.cErrorConfirmable]);
                else command.enabled = isAvailable;
            }
        }

        /// <summary>Secondary mower fields.</summary>
        private void deriveDetails(JObject source, JObject mower, JObject planner, JObject mowerSettings, string error_name) {
            onConsole?.Invoke("HusqvarnaMower[" + Name + "] details");
            List<string> rows = new List<string>();
            // The battery row depends on the battery section existing, so a section without a
            // percentage shows 0%.
            if (source[HusqvarnaValues.cBattery] != null) rows.Add(string.Format("Battery {0}%", battery));
            long remaining = HusqvarnaValues.num(HusqvarnaValues.at(source[HusqvarnaValues.cBattery], HusqvarnaValues.cRemainingChargingTime)) ?? 0;
            // The remaining time is rounded up to whole minutes: 61 gives (61+59)/60 = 2, and 60
            // gives 1.
            if (remaining > 0) rows.Add(string.Format("Charging {0} min", Math.Max(1, (remaining + 59) / 60)));
            string mode = HusqvarnaValues.str(mower == null ? null : mower[HusqvarnaValues.cMode]).ToUpperInvariant();
            if (mode.Length > 0 && mode != HusqvarnaValues.cUnknown) rows.Add("Headlights " + HusqvarnaValues.words(mode));
            string workArea = workAreaName(source, mower);
            if (workArea.Length > 0) rows.Add("Next start " + workArea);
            DateTime? wall = HusqvarnaValues.wallClock(planner == null ? null : planner[HusqvarnaValues.cNextStartTimestamp]);
            // The time is shown as hours and minutes followed by the day and short month name.
            if (wall != null) rows.Add(string.Format("Schedule updated {0:HH:mm d MMM}", wall.Value));
            string override_mode = HusqvarnaValues.str(HusqvarnaValues.at(planner == null ? null : planner[HusqvarnaValues.cOverride], HusqvarnaValues.cAction)).ToUpperInvariant();
            if (override_mode.Length > 0 && override_mode != HusqvarnaValues.cNoOverride) rows.Add("Override " + HusqvarnaValues.words(override_mode));
            string reason = HusqvarnaValues.str(planner == null ? null : planner[HusqvarnaValues.cRestrictedReason]).ToUpperInvariant();
            // Shows the same metadata reason that summary may append after "then", and uses the
            // same exclusions.
            if (reason.Length > 0 && reason != HusqvarnaValues.cNone && reason != HusqvarnaValues.cNotApplicable) rows.Add(HusqvarnaValues.cRestrictedPrefix + HusqvarnaValues.words(reason));
            if (error_name.Length > 0) rows.Add(string.Format("Error {0} #{1}", error_name, errorCode));
            long? cutting = HusqvarnaValues.num(mowerSettings == null ? null : mowerSettings[cCuttingHeight]); if (cutting != null) rows.Add(string.Format("Cutting height {0}", cutting.Value));
            JObject mower_stats = source[HusqvarnaValues.cStatistics] as JObject;
            long? mower_cut = HusqvarnaValues.num(mower_stats == null ? null : mower_stats[HusqvarnaValues.cTotalCuttingTime]);
            if (mower_cut != null) rows.Add(string.Format("Mower mow baseline {0:F1} hr", mower_cut.Value / 3600.0));
            long? mower_charge = HusqvarnaValues.num(mower_stats == null ? null : mower_stats[HusqvarnaValues.cTotalChargingTime]);
            if (mower_charge != null) rows.Add(string.Format("Mower charge baseline {0:F1} hr", mower_charge.Value / 3600.0));
            details = rows;
        }

        /// <summary>Name of the work area the mower currently reports, looked up in the preserved work-area list.</summary>
        private string workAreaName(JObject source, JObject mower) {
            onConsole?.Invoke("HusqvarnaMower[" + Name + "] nextStart");
            long? workAreaId = HusqvarnaValues.num(mower == null ? null : mower[HusqvarnaValues.cWorkAreaId]);
            JArray workAreas = source[HusqvarnaValues.cWorkAreas] as JArray;
            // Returns empty unless the mower reports a work-area id and the payload holds a
            // work-area array.
            if (workAreaId == null || workAreas == null) return string.Empty;
            foreach (JToken item in workAreas)
                if (HusqvarnaValues.num(HusqvarnaValues.at(item, HusqvarnaValues.cWorkAreaId)) == workAreaId) {
                    string label = HusqvarnaValues.str(item[HusqvarnaValues.cName]).Trim();
                    // The first work area whose id equals the mower's id wins. Its
                    // trimmed name is used, and an unnamed match shows the main-option text for 0
                    // or "option N" otherwise, for example "option 2".
                    return label.Length > 0 ? label : workAreaId == 0 ? HusqvarnaValues.cMainOption : string.Format("option {0}", workAreaId);
                }
            return string.Empty;
        }

        /// <summary>Starts this mower through the gateway start action endpoint.</summary>
        public override void setStart() { onConsole?.Invoke("HusqvarnaMower[" + Name + "] setStart"); owner?.action(this, HusqvarnaValues.cStart, null); }
        /// <summary>Stops this mower through the gateway stop action endpoint.</summary>
        public override void setStop() { onConsole?.Invoke("HusqvarnaMower[" + Name + "] setStop"); owner?.action(this, HusqvarnaValues.cStop, null); }

        /// <summary>Sends this mower's command through the gateway.</summary>
        public override void setCommand(string id) {
            onConsole?.Invoke("HusqvarnaMower[" + Name + "] setCommand " + id);
            if (id == cPause) owner?.action(this, HusqvarnaValues.cPause, null);
            else if (id == cMowNow) owner?.action(this, HusqvarnaValues.cMowNow, new JObject { { HusqvarnaValues.cDuration, Math.Max(1, mowMinutes) } });
            else if (id == cParkNext) owner?.action(this, HusqvarnaValues.cParkAndContinue, null);
            else if (id == cConfirm) owner?.confirmError(this);
        }

        /// <summary>Sends a whole-step cutting-height target.</summary>
        public override void setSettingValue(string id, double value) {
            onConsole?.Invoke(string.Format("HusqvarnaMower[{0}] setSettingValue {1} {2}", Name, id, value));
            if (id != cCuttingHeight) return;
            // Math.Round uses banker's rounding, so 2.5 becomes 2 and 3.5 becomes 4. The result is
            // then clamped to 1 to 9, so 9.6 becomes 9 and 0.4 becomes 1.
            int height = (int)Math.Max(1, Math.Min(9, Math.Round(value)));
            owner?.settings(this, new JObject { { cCuttingHeight, height } });
        }

        /// <summary>Sends this mower's selected headlights option.</summary>
        public override void setMode(string id, string choice) {
            onConsole?.Invoke("HusqvarnaMower[" + Name + "] setMode " + id + " " + choice);
            if (id != cHeadlights) return;
            // Choices are matched exactly against the display words. An unknown choice is ignored,
            // and a match is sent as the mode at the same index in headlightModes.
            int index = Array.FindIndex(HusqvarnaValues.headlightWords, item => item == choice);
            if (index < 0) return;
            owner?.settings(this, new JObject { { HusqvarnaValues.cHeadlight, new JObject { { HusqvarnaValues.cMode, HusqvarnaValues.headlightModes[index] } } } });
        }
    }
}
