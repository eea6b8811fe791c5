/*
 * Identifies a statement together with its range status and z-index, with value equality and a
 * matching hash code over all three fields.
 */
using System;
using JetBrains.Annotations;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup;

namespace JetBrains.dotCover.Ide.Core.DocumentsMarkup.Model.Interface
{
  public class StatementInfo : IEquatable<StatementInfo>
  {
    [NotNull]
    public StatementId StatementId { get; }
    public StatementRangeStatus RangeStatus { get; }
    public int ZIndex { get; }
    public StatementInfo(StatementId statementId, StatementRangeStatus rangeStatus, int zIndex)
    {
      StatementId = statementId;
      RangeStatus = rangeStatus;
      ZIndex = zIndex;
    }

    public bool Equals(StatementInfo other)
    {
      if (other == null)
        return false;
      if (ReferenceEquals(this, other))
        return true;
      return StatementId.Equals(other.StatementId) && RangeStatus == other.RangeStatus && ZIndex == other.ZIndex;
    }

    public override bool Equals(object obj)
    {
      if (obj == null)
        return false;
      if (ReferenceEquals(this, obj))
        return true;
      // Only objects of exactly the same runtime type compare equal here, so an instance of a
      // derived type never equals a base one through this overload.
      if (obj.GetType() != GetType())
        return false;
      return Equals((StatementInfo) obj);
    }

    public override int GetHashCode()
    {
      // Combines the same three fields that Equals compares, so equal instances hash alike.
      var hashCode = StatementId.GetHashCode();
      hashCode = (hashCode*397) ^ (int) RangeStatus;
      hashCode = (hashCode*397) ^ ZIndex;
      return hashCode;
    }

    public override string ToString()
    {
      return string.Format("(Id: {0}, RangeStatus: {1}, ZIndex: {2})", StatementId, RangeStatus, ZIndex);
    }
  }
}
