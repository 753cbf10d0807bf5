/*
 * One mode of an appliance: a value taken from its list of choices.
 */
using System.Collections.Generic;

namespace SOLNOTEC.Forms
{
  public class SOLNOTECApplianceMode
  {
    public string id = string.Empty;
    public string name = string.Empty;
    public List<string> choices = new List<string>();
    public string value = string.Empty;
    public bool enabled = false;
  }
}
