/*
 * A device that offers a list of button labels for an item, which a button list shows on the
 * user interface.
 */
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
  public abstract class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
  {
    /// <summary>
    /// The labels of the buttons for item, in order; empty when the device has none for it.
    /// </summary>
    public abstract List<string> buttons(string item);
  }
}
