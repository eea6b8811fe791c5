// Stand-in for the coverage engine's documents markup (JetBrains.dotCover.Workspace.Contract.DocumentsMarkup and its
// ReverseCoverage and PathMapping parts): each source file's statement ranges with the file's checksum when they were read,
// the statements' coverage by method, and the coverage of each test.
using System;
using System.Collections.Generic;
using System.Linq;
using IdeShell;
using JetBrains.DataFlow;
using JetBrains.dotCover.Core.Workspaces.Model.Interface;
using JetBrains.dotCover.Workspace.Contract.CoverageTree;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup.PathMapping;
using JetBrains.dotCover.Workspace.Contract.DocumentsMarkup.ReverseCoverage;
using JetBrains.dotCover.Workspace.Contract.UnitTesting;

namespace JetBrains.dotCover.Workspace.Contract.DocumentsMarkup
{
  /// <summary>A statement: its index within its method, or a synthetic one (no method) that an edit made.</summary>
  public class StatementId
  {
    public StatementId(CoverageNodeId methodNodeId, int statementIndex)
    {
      MethodNodeId = methodNodeId;
      StatementIndex = statementIndex;
    }

    public CoverageNodeId MethodNodeId { get; }
    public int StatementIndex { get; }
    public bool IsSynthetic() => MethodNodeId == null;
    public override bool Equals(object obj) => obj is StatementId other && Equals(other.MethodNodeId, MethodNodeId) && other.StatementIndex == StatementIndex;
    public override int GetHashCode() => (MethodNodeId?.GetHashCode() ?? -1) * 397 ^ StatementIndex;
    public override string ToString() => (MethodNodeId?.ToString() ?? "synthetic") + ":" + StatementIndex;
  }

  public static class KnownDocumentChecksumAlgorithmIds
  {
    public static readonly Guid MD5 = new Guid("406ea660-64cf-4c82-b6f0-42d48172a799");
    public static readonly Guid SHA1 = new Guid("ff1816ec-aa5e-4d10-87f7-6f4963833460");
    public static readonly Guid SHA256 = new Guid("8829d00f-11b8-4213-878b-770e8597ac16");
    public static readonly Guid[] AllKnownIds = { MD5, SHA1, SHA256 };
  }

  public class DocumentChecksum
  {
    public DocumentChecksum(Guid algorithmId, byte[] value)
    {
      AlgorithmId = algorithmId;
      Value = value;
    }

    public Guid AlgorithmId { get; }
    public byte[] Value { get; }
    public override bool Equals(object obj) => obj is DocumentChecksum other && other.AlgorithmId == AlgorithmId && other.Value.SequenceEqual(Value);
    public override int GetHashCode() => Value.Aggregate(AlgorithmId.GetHashCode(), (hash, value) => hash * 31 + value);
    public override string ToString() => string.Concat(Value.Select(value => value.ToString("x2")));
  }

  /// <summary>1-based lines and columns; the end column is one past the last character.</summary>
  public class PdbRange
  {
    public PdbRange(int line, int column, int endLine, int endColumn)
    {
      Line = line;
      Column = column;
      EndLine = endLine;
      EndColumn = endColumn;
    }

    public int Line { get; }
    public int Column { get; }
    public int EndLine { get; }
    public int EndColumn { get; }
  }

  public class PdbStatementRange
  {
    public PdbStatementRange(PdbRange range, StatementId statementId)
    {
      Range = range;
      StatementId = statementId;
    }

    public PdbRange Range { get; }
    public StatementId StatementId { get; }
    public IEnumerable<PdbStatementRange> NestedStatements => null;
  }

  /// <summary>A file's statement ranges, with the checksum of the file they were read from.</summary>
  public class DocumentPdbStatementRanges
  {
    public DocumentPdbStatementRanges(DocumentChecksum documentChecksum, IEnumerable<PdbStatementRange> statementRanges)
    {
      DocumentChecksum = documentChecksum;
      StatementRanges = statementRanges;
    }

    public DocumentChecksum DocumentChecksum { get; }
    public IEnumerable<PdbStatementRange> StatementRanges { get; }
  }

  public interface IPdbStatementRangesProvider
  {
    IEnumerable<DocumentPdbStatementRanges> GetRanges(string path);
  }

  public interface IDocumentsMarkupSignalsProvider
  {
    WorkspaceSignalId GetPdbStatementRangesChangedSignalId();
  }

  public enum CoverageInfoType
  {
    MethodCoverage,
    StatementCoverage,
  }

  /// <summary>A method's statements' coverage: for a covered method, the indices of its uncovered statements; else of its covered ones.</summary>
  public class StatementsCoverageInfo
  {
    public StatementsCoverageInfo(CoverageInfoType infoType, IList<int> statementIndices, bool outdated)
    {
      InfoType = infoType;
      StatementIndices = statementIndices;
      Outdated = outdated;
    }

    public CoverageInfoType InfoType { get; }
    public IList<int> StatementIndices { get; }
    public bool Outdated { get; }
    public bool StatementIsCovered(int index) => StatementIndices.Contains(index) != (InfoType == CoverageInfoType.MethodCoverage);
  }

  public class MethodCoverageInfo
  {
    public MethodCoverageInfo(CoverageNodeId methodNodeId, StatementsCoverageInfo statementsCoverageInfo)
    {
      MethodNodeId = methodNodeId;
      StatementsCoverageInfo = statementsCoverageInfo;
    }

    public CoverageNodeId MethodNodeId { get; }
    public StatementsCoverageInfo StatementsCoverageInfo { get; }
  }

  public interface IDocumentStatementsCoverageProvider
  {
    IEnumerable<MethodCoverageInfo> GetStatementsCoverage(string path);
  }
}

namespace JetBrains.dotCover.Workspace.Contract.DocumentsMarkup.ReverseCoverage
{
  public class TestCoverageInfo
  {
    public TestCoverageInfo(UnitTestSessionTestId sessionTestId, IEnumerable<MethodCoverageInfo> methodsCoverageInfo)
    {
      SessionTestId = sessionTestId;
      MethodsCoverageInfo = methodsCoverageInfo;
    }

    public UnitTestSessionTestId SessionTestId { get; }
    public IEnumerable<MethodCoverageInfo> MethodsCoverageInfo { get; }
  }

  public interface IDocumentReverseCoverageProvider
  {
    bool IsPerTestInfoAvailable();
    IEnumerable<TestCoverageInfo> GetTestsCoverageInfo(string path);
  }
}

namespace JetBrains.dotCover.Workspace.Contract.DocumentsMarkup.PathMapping
{
  public interface IPathMappingRootConsumer
  {
    void SetPathMappingRoot(string root);
  }
}

namespace JetBrains.dotCover.DataAccess.CoverageData.ComponentModel
{
  public class CoverageDataNamespace { }
}

namespace JetBrains.dotCover.Core.Workspaces.Model.Interface
{
  /// <summary>The open snapshot's statements by source file, with their coverage in all tests and in each one.</summary>
  public class SnapshotDocumentsMarkup : IPdbStatementRangesProvider, IDocumentsMarkupSignalsProvider, IDocumentStatementsCoverageProvider,
    IDocumentReverseCoverageProvider, IPathMappingRootConsumer
  {
    private readonly WorkspaceSnapshotManager myManager;
    private readonly SnapshotCoverage myCoverage;

    internal SnapshotDocumentsMarkup(WorkspaceSnapshotManager manager, SnapshotCoverage coverage)
    {
      myManager = manager;
      myCoverage = coverage;
    }

    public string PathMappingRoot { get; private set; }

    public void SetPathMappingRoot(string root)
    {
      PathMappingRoot = root;
      Log.Write("workspace", "path mapping root: " + (root ?? "none"));
    }

    public WorkspaceSignalId GetPdbStatementRangesChangedSignalId() => new WorkspaceSignalId(myManager.RangesChanged);

    /// <summary>The file's statements by method, each method's in the order of their positions.</summary>
    private List<IGrouping<string, StatementRecord>> Methods(CumulativeSnapshot snapshot, string path) =>
      snapshot.Modules.Values.SelectMany(statements => statements).Where(statement => statement.File == path)
        .GroupBy(statement => statement.MethodPath).ToList();

    private static int[] Range(StatementRecord statement) => statement.Range.Split(':', '-').Select(int.Parse).ToArray();

    public IEnumerable<DocumentPdbStatementRanges> GetRanges(string path)
    {
      var snapshot = myManager.Snapshot;
      lock (snapshot)
      {
        var ranges = Methods(snapshot, path).SelectMany(method => method.Select((statement, index) =>
        {
          var range = Range(statement);
          return new PdbStatementRange(new PdbRange(range[0], range[1], range[2], range[3]), new StatementId(myCoverage.IdOf(method.Key), index));
        })).ToList();
        if (ranges.Count == 0) return new DocumentPdbStatementRanges[0];
        var checksum = snapshot.Checksums.TryGetValue(path, out var md5)
          ? new DocumentChecksum(KnownDocumentChecksumAlgorithmIds.MD5, Enumerable.Range(0, md5.Length / 2).Select(i => Convert.ToByte(md5.Substring(i * 2, 2), 16)).ToArray())
          : null;
        return new[] { new DocumentPdbStatementRanges(checksum, ranges) };
      }
    }

    private IEnumerable<MethodCoverageInfo> Coverage(CumulativeSnapshot snapshot, string path, ICollection<string> covered) =>
      Methods(snapshot, path).Select(method =>
      {
        var statements = method.ToList();
        var current = statements.Select(statement => covered.Contains(statement.Key)).ToList();
        var previous = Enumerable.Range(0, statements.Count).Select(index => covered.Contains(StatementRecord.PreviousHit(method.Key, index))).ToList();
        // a method that changed since its tests ran: its hits before the build, until a run covers it again
        var outdated = !current.Contains(true) && previous.Contains(true);
        var hits = outdated ? previous : current;
        var anyCovered = hits.Contains(true);
        var indices = Enumerable.Range(0, statements.Count).Where(index => hits[index] != anyCovered).ToList();
        return new MethodCoverageInfo(myCoverage.IdOf(method.Key),
          new StatementsCoverageInfo(anyCovered ? CoverageInfoType.MethodCoverage : CoverageInfoType.StatementCoverage, indices, outdated));
      }).ToList();

    public IEnumerable<MethodCoverageInfo> GetStatementsCoverage(string path)
    {
      var snapshot = myManager.Snapshot;
      lock (snapshot) return Coverage(snapshot, path, new HashSet<string>(snapshot.Tests.Values.SelectMany(hits => hits)));
    }

    public bool IsPerTestInfoAvailable()
    {
      var snapshot = myManager.Snapshot;
      lock (snapshot) return snapshot.Tests.Count > 0;
    }

    public IEnumerable<TestCoverageInfo> GetTestsCoverageInfo(string path)
    {
      var snapshot = myManager.Snapshot;
      lock (snapshot)
        return snapshot.Tests.Select(test => new TestCoverageInfo(test.Key, Coverage(snapshot, path, test.Value)
          .Where(method => method.StatementsCoverageInfo.InfoType == CoverageInfoType.MethodCoverage).ToList()))
          .Where(test => test.MethodsCoverageInfo.Any()).ToList();
    }
  }
}
