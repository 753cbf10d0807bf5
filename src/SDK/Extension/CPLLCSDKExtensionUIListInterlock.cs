/*
 * A button list where at most one button is lit: setMode lights the button labelled mode and
 * darkens the others, and Current is the lit label, empty when none is lit.
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
  public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
  {
    string _current = string.Empty;

    public CPLLCSDKExtensionUIListInterlock(ICPLLCUIHost host, string coverType, int firstId, string item, int number) : base(host, coverType, firstId, item, number)
    { }

    public string Current => _current;

    /// <summary>A mode that is not one of the labels leaves every button dark.</summary>
    public void setMode(string mode)
    {
      _current = _labels.Contains(mode) ? mode : string.Empty;
      draw();
    }

    protected override bool isLit(string label)
    {
      return label == _current;
    }
  }
}
