/*
 * The user interface of the program that loads the driver, on which a module draws its buttons.
 */
namespace SOLNOTEC.BaseClass
{
  public interface ICPLLCUIHost
  {
    /// <summary>
    /// Draws button id of the list for item with the given cover type; an empty label hides it
    /// and lit shows it pressed.
    /// </summary>
    void drawButton(string coverType, string item, int id, string label, bool lit);
  }
}
