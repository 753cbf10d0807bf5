/*
 * The operating status of an appliance.
 */
namespace SOLNOTEC.Forms
{
  public enum SOLNOTECApplianceStatus
  {
    offline,
    off,
    paused,
    running,
    idle
  }
}
