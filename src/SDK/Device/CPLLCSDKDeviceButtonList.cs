/*
 * Shows a device's buttons for one item as a button list on the owner's user interface. The list
 * is made through the virtual factory newList, so a derived class can choose its kind, and it is
 * filled with the device's buttons for the item at once.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
  public class CPLLCSDKDeviceButtonList
  {
    public Action<string> onConsole = null;

    readonly ICPLLCOwner _owner;
    readonly SOLNOTECListButtonsDevice _device;
    protected CPLLCSDKExtensionUIButtonList _list;

    /// <param name="owner">A reference to the owner of this module.</param>
    /// <param name="device">The device whose buttons the list shows.</param>
    /// <param name="item">The item whose buttons the list shows.</param>
    /// <param name="number">The most buttons the list draws.</param>
    public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10)
    {
      _owner = owner;
      _device = device;
      _list = newList(item, number);
      _list.setButtons(device.buttons(item));
    }

    protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
    {
      onConsole?.Invoke(string.Format("{0}-{1}-newList({2}): NEW LIST", ctx().Name, item, number));
      return new CPLLCSDKExtensionUIButtonList(host(), settings().coverType, 100, item, number);
    }

    /// <summary>The device the list belongs to.</summary>
    protected SOLNOTECListButtonsDevice ctx()
    {
      return _device;
    }

    protected ICPLLCUIHost host()
    {
      return _owner.host();
    }

    protected CPLLCSettings settings()
    {
      return _owner.settings();
    }
  }
}
