/*
 * A generic appliance: its state, status text, alerts and details, and the settings, modes and
 * commands it offers. A driver derives from it and overrides the set methods to reach the real
 * appliance. As a button device its buttons for an item are the choices of the mode with that id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Forms
{
  public class SOLNOTECApplianceDevice : SOLNOTECListButtonsDevice
  {
    public string applianceType = string.Empty;
    public bool hasStage = false;
    public bool hasStart = false;
    public bool hasStop = false;
    public bool isOn = false;
    public bool canControl = false;
    public bool canStart = false;
    public bool canStop = false;
    public string stage = string.Empty;
    public string statusText = string.Empty;
    public string lastAlert = string.Empty;
    public DateTime lastSeen = DateTime.MinValue;
    public DateTime lastAlertTime = DateTime.MinValue;
    public SOLNOTECApplianceStatus status = SOLNOTECApplianceStatus.offline;
    public List<string> alerts = new List<string>();
    public List<string> details = new List<string>();
    public List<SOLNOTECApplianceSetting> settings = new List<SOLNOTECApplianceSetting>();
    public List<SOLNOTECApplianceMode> modes = new List<SOLNOTECApplianceMode>();
    public List<SOLNOTECApplianceCommand> commands = new List<SOLNOTECApplianceCommand>();

    public virtual void setStart()
    {
    }

    public virtual void setStop()
    {
    }

    public virtual void setCommand(string id)
    {
    }

    public virtual void setSettingValue(string id, double value)
    {
    }

    public virtual void setMode(string id, string choice)
    {
    }

    public override List<string> buttons(string item)
    {
      SOLNOTECApplianceMode mode = modes.FirstOrDefault(m => m.id == item);
      return mode == null ? new List<string>() : mode.choices.ToList();
    }
  }
}
