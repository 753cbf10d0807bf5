/*
 * A list of up to number buttons for one item, drawn on the user interface host from id firstId
 * on. Slots past the last label are drawn empty, which hides them.
 */
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
  public class CPLLCSDKExtensionUIButtonList
  {
    readonly ICPLLCUIHost _host;
    readonly string _coverType;
    readonly int _firstId;
    readonly string _item;
    readonly int _number;
    protected List<string> _labels = new List<string>();

    public CPLLCSDKExtensionUIButtonList(ICPLLCUIHost host, string coverType, int firstId, string item, int number)
    {
      _host = host;
      _coverType = coverType;
      _firstId = firstId;
      _item = item;
      _number = number;
    }

    /// <summary>Shows labels, the first number of them.</summary>
    public void setButtons(IEnumerable<string> labels)
    {
      _labels = labels.Take(_number).ToList();
      draw();
    }

    protected void draw()
    {
      for (int index = 0; index < _number; index++)
      {
        bool shown = index < _labels.Count;
        _host.drawButton(_coverType, _item, _firstId + index, shown ? _labels[index] : string.Empty, shown && isLit(_labels[index]));
      }
    }

    /// <summary>Whether the button with label is drawn lit; a plain list lights none.</summary>
    protected virtual bool isLit(string label)
    {
      return false;
    }
  }
}
