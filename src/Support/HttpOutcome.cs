/*
 * How an http call ended.
 */
namespace SOLNOTEC.Support
{
  public enum HttpOutcome
  {
    /// <summary>No call made yet.</summary>
    None,
    /// <summary>The server answered with a 2xx status.</summary>
    Succeeded,
    /// <summary>The server answered with another status.</summary>
    Failed,
    /// <summary>The server asked to be asked again later, with 429 or 503.</summary>
    Later,
    /// <summary>No answer came: the server could not be reached or the call timed out.</summary>
    NoAnswer
  }
}
