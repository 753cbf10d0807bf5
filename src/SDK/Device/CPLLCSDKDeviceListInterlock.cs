/*
 * Swaps the base button list's factory so it builds an interlocking UI list, and exposes that
 * list's current entry and mode setter. Current and setMode act only when _list is a
 * CPLLCSDKExtensionUIListInterlock, such as the one newList returns. Otherwise Current yields an
 * empty string and setMode does nothing. Each step logs through onConsole only when a handler is
 * attached.
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Device
{
  /// <summary>
  /// Specialized button list device that supports interlock behavior.
  /// Provides the <see cref="Current"/> property to query the current entry of the list
  /// and the <see cref="setMode"/> method to change the interlock mode at runtime.
  /// </summary>
  public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
  {
    /// <summary>
    /// Initializes a new interlocked button list device instance.
    /// </summary>
    /// <param name="owner">A reference to the owner of this module.</param>
    /// <param name="device">The device interface providing button list functionality.</param>
    /// <param name="item">The item identifier or key to associate with this list device.</param>
    /// <param name="number">The maximum number of button items to create for the list. The default is 10.</param>
    public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number)
    { }

    /// <summary>
    /// Creates and initializes a new List instance with the specified item and number.
    /// </summary>
    /// <param name="item">The name of the item to associate with the new List instance.</param>
    /// <param name="number">The number to associate with the item.</param>
    /// <returns>A new instance of <see cref="SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIListInterlock"/> initialized with the specified item and number.</returns>
    protected override SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIButtonList newList(string item, int number)
    {
      // The log line combines the context name, item and requested count, so entries from several
      // lists can be told apart.
      onConsole?.Invoke(string.Format("{0}-{1}-newList({2}): NEW LIST INTERLOCK", ctx().Name, item, number));
      // The declared return type is the base button-list class, but the object is the interlock
      // subclass, so a caller holding it as the base type can still cast it back.
      return new SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIListInterlock(host(), settings().coverType, 100, item, number);
    }

    /// <summary>
    /// Gets the current entry of the interlock list, or an empty string when there is none.
    /// </summary>
    public string Current => (_list as SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;

    /// <summary>
    /// Sets the current mode for the interlock list.
    /// </summary>
    /// <param name="mode">The mode to set.</param>
    public void setMode(string mode)
    {
      // Logging happens before forwarding, so the requested mode is recorded even when _list is
      // not an interlock list and the call is dropped.
      onConsole?.Invoke("CPLLCSDKDeviceListInterlock-" + ctx().Name + "-setMode: " + mode);
      (_list as SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
    }
  }
}
