/*
 * The driver's version as its assembly states it.
 */
using System.Reflection;

namespace SOLNOTEC.License
{
  public static class SOLNOTECLicenseFiles
  {
    /// <summary>
    /// The assembly's version text, empty when it has none.
    /// </summary>
    public static string driverVersion(Assembly assembly)
    {
      return assembly?.GetName().Version?.ToString() ?? string.Empty;
    }
  }
}
