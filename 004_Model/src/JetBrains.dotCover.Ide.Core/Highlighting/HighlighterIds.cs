/*
 * Highlighter identifier strings, built at compile time by appending a parenthesised state to one
 * of two private prefixes, one for code and one for markers.
 */
namespace JetBrains.dotCover.Ide.Core.Highlighting
{
  public static class HighlighterIds
  {
    private const string BaseCodeHighlighterId = "dotCover Code Highlighter";
    private const string BaseMarkerHighlighterId = "dotCover Code Marker";

    /// <summary>
    /// Example: CoveredCode is the code prefix followed by " (Covered)". Because these are
    /// constants, changing a prefix changes every identifier built from it. Unlike the colors, the
    /// covered and covered-by-successful-tests identifiers stay distinct.
    /// </summary>
    public const string CoveredCode = BaseCodeHighlighterId + " (Covered)";
    public const string CoveredByFailedTestsCode =
      BaseCodeHighlighterId + " (Covered by Failed Tests)";
    public const string CoveredBySuccessfulTestsCode =
      BaseCodeHighlighterId + " (Covered by Successful Tests)";
    public const string UncoveredCode = BaseCodeHighlighterId + " (Uncovered)";

    public const string CoveredMarker = BaseMarkerHighlighterId + " (Covered)";
    public const string CoveredByFailedTestsMarker =
      BaseMarkerHighlighterId + " (Covered by Failed Tests)";
    public const string CoveredBySuccessfulTestsMarker =
      BaseMarkerHighlighterId + " (Covered by Successful Tests)";
    public const string UncoveredMarker = BaseMarkerHighlighterId + " (Uncovered)";
  }
}
