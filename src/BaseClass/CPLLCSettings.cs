/*
 * The settings the owner gives a module.
 */
namespace SOLNOTEC.BaseClass
{
  public class CPLLCSettings
  {
    /// <summary>The look of the buttons the module draws.</summary>
    public string coverType = string.Empty;
  }
}
