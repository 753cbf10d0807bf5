/*
 * One command an appliance can be sent.
 */
namespace SOLNOTEC.Forms
{
  public class SOLNOTECApplianceCommand
  {
    public string id = string.Empty;
    public string name = string.Empty;
    public bool enabled = false;
  }
}
