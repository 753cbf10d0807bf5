/*
 * The driver that owns a module. The program that loads the driver hands it in and gives the
 * module its user interface host and its settings.
 */
namespace SOLNOTEC.BaseClass
{
  public interface ICPLLCOwner
  {
    ICPLLCUIHost host();
    CPLLCSettings settings();
  }
}
