/*
 * Pairs a statement with its coverage details, with a generic subclass that exposes the details as
 * a specific type. TryCastCoverageDetails builds that typed view from a plain instance when the
 * details are of the requested class.
 */
using JetBrains.Annotations;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface
{
  public class StatementCoverageInfo
  {
    [NotNull]
    public StatementInfo StatementInfo { get; }
    [NotNull]
    public IStatementCoverageDetails CoverageDetails { get; }

    public StatementCoverageInfo(StatementInfo statementInfo, IStatementCoverageDetails coverageDetails)
    {
      StatementInfo = statementInfo;
      CoverageDetails = coverageDetails;
    }
  }

  public class StatementCoverageInfo<TCoverageDetails> : StatementCoverageInfo where TCoverageDetails : IStatementCoverageDetails
  {
    public StatementCoverageInfo(StatementInfo statementInfo, TCoverageDetails coverageDetails)
      : base(statementInfo, coverageDetails)
    {
    }

    [NotNull]
    public new TCoverageDetails CoverageDetails
    {
      get
      {
        // The cast cannot fail, because the only constructor accepts a TCoverageDetails and the
        // base property is read-only.
        return (TCoverageDetails)base.CoverageDetails;
      }
    }
  }

  public static class StatementCoverageInfoExtension
  {
    public static StatementCoverageInfo<TCoverageDetails> TryCastCoverageDetails<TCoverageDetails>(this StatementCoverageInfo statementCoverageInfo) where TCoverageDetails : class, IStatementCoverageDetails
    {
      var coverageDetails = statementCoverageInfo.CoverageDetails as TCoverageDetails;
      // Details of another type give null instead of an exception; on success a new wrapper shares
      // the same StatementInfo and details objects.
      if (coverageDetails == null)
        return null;

      return new StatementCoverageInfo<TCoverageDetails>(statementCoverageInfo.StatementInfo, coverageDetails);
    }
  }
}
