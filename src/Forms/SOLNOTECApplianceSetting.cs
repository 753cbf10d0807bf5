/*
 * One setting of an appliance, a number within min and max in steps of step.
 */
namespace SOLNOTEC.Forms
{
  public class SOLNOTECApplianceSetting
  {
    public string id = string.Empty;
    public string name = string.Empty;
    public bool isNumber = false;
    public double min = 0;
    public double max = 0;
    public double step = 1;
    public double value = 0;
    public bool enabled = false;
  }
}
