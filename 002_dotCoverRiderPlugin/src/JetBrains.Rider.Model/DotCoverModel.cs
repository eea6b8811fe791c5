/*
 * Defines the protocol model that the dotCover plug-in shares with the front end. The model is
 * kept on the Solution under the extension key dotCoverModel and reached through GetDotCoverModel.
 * Workspaces maps string keys to workspaces, and a workspace's Snapshot property carries a
 * coverage tree view model and a configuration view model. The tree is never sent whole: it is
 * read through endpoints, first the root and then children by node Id, while two signals announce
 * changes of structure or data. The browser and the IDE action notifier sit beside the map, and
 * the later classes are get-only data for endpoints and gutter markers.
 */
using System;
using System.Collections.Generic;
using JetBrains.Platform.RdFramework;
using JetBrains.Platform.RdFramework.Base;
using JetBrains.Platform.RdFramework.Impl;
using JetBrains.Platform.RdFramework.Tasks;
using JetBrains.Platform.RdFramework.Util;

namespace JetBrains.Rider.Model
{
  /// <summary>
  /// The dotCover plug-in's protocol model under the Rider solution: the coverage workspaces, the solution coverage browser and
  /// the IDE actions that the front end tells of.
  /// </summary>
  public class DotCoverModel : RdExtBase
  {
    public RdMap<string, RdDotCoverWorkspace> Workspaces { get; } = new RdMap<string, RdDotCoverWorkspace>();
    public RdDotCoverIdeActionsNotifier IdeActionsNotifier { get; } = new RdDotCoverIdeActionsNotifier();
    public RdDotCoverSolutionCoverageBrowser SolutionCoverageBrowser { get; } = new RdDotCoverSolutionCoverageBrowser();

    protected override long SerializationHash => 0x646F74436F766572L;
    protected override Action<ISerializers> Register => serializers => { };

    /// <summary>
    /// Dumps the workspaces and the solution browser only; the IDE actions notifier holds just a
    /// signal and is left out of the text.
    /// </summary>
    public override void Print(PrettyPrinter printer)
    {
      printer.Println("DotCoverModel (");
      using (printer.IndentCookie())
      {
        printer.Print("workspaces = "); Workspaces.PrintEx(printer); printer.Println();
        printer.Print("solutionCoverageBrowser = "); SolutionCoverageBrowser.PrintEx(printer); printer.Println();
      }
      printer.Print(")");
    }
  }

  public static class SolutionDotCoverModelEx
  {
    /// <summary>
    /// Returns the solution's model, creating it on the first call under the key dotCoverModel;
    /// later calls on the same solution get that same instance, so every caller shares one model.
    /// </summary>
    public static DotCoverModel GetDotCoverModel(this Solution solution) =>
      solution.GetOrCreateExtension("dotCoverModel", () => new DotCoverModel());
  }

  public class RdDotCoverIdeActionsNotifier : RdBindableBase
  {
    /// <summary>
    /// Carries RdVoid, so only the fact that the signal fired is passed on, with no data.
    /// </summary>
    public RdSignal<RdVoid> SaveActionPerformed { get; } = new RdSignal<RdVoid>();

    public override void Print(PrettyPrinter printer) => printer.Print("RdDotCoverIdeActionsNotifier");
  }

  public enum RdDotCoverCoverageTreeStatisticsType
  {
    ByTotal,
    ByUnitTestSession,
    BySelectedTests
  }

  public class RdDotCoverSolutionCoverageBrowser : RdBindableBase
  {
    public RdProperty<string> WorkspaceId { get; } = new RdProperty<string>();
    public RdProperty<RdDotCoverCoverageTreeStatisticsType> StatisticsType { get; } = new RdProperty<RdDotCoverCoverageTreeStatisticsType>();
    public RdSignal<RdVoid> ActivationRequested { get; } = new RdSignal<RdVoid>();
    public RdProperty<bool> IsBusy { get; } = new RdProperty<bool>();
    /// <summary>
    /// Both endpoints take no argument and answer a string; ValueCanBeNull lets that answer be
    /// null.
    /// </summary>
    public RdEndpoint<RdVoid, string> SaveData { get; } = new RdEndpoint<RdVoid, string> { ValueCanBeNull = true };
    public RdEndpoint<RdVoid, string> DropData { get; } = new RdEndpoint<RdVoid, string> { ValueCanBeNull = true };

    /// <summary>
    /// Prints the current values of the three properties; the activation signal and the two
    /// endpoints hold no value to print.
    /// </summary>
    public override void Print(PrettyPrinter printer)
    {
      printer.Println("RdDotCoverSolutionCoverageBrowser (");
      using (printer.IndentCookie())
      {
        printer.Print("workspaceId = "); WorkspaceId.Value.PrintEx(printer); printer.Println();
        printer.Print("statisticsType = "); StatisticsType.Value.PrintEx(printer); printer.Println();
        printer.Print("isBusy = "); IsBusy.Value.PrintEx(printer); printer.Println();
      }
      printer.Print(")");
    }
  }

  public class RdDotCoverWorkspace : RdBindableBase
  {
    public RdProperty<RdDotCoverSnapshot> Snapshot { get; } = new RdProperty<RdDotCoverSnapshot>();

    public override void Print(PrettyPrinter printer)
    {
      printer.Print("RdDotCoverWorkspace (snapshot = ");
      Snapshot.Value.PrintEx(printer);
      printer.Print(")");
    }
  }

  public class RdDotCoverSnapshot : RdBindableBase
  {
    public RdDotCoverCoverageTreeViewModel CoverageTree { get; } = new RdDotCoverCoverageTreeViewModel();
    public RdDotCoverSnapshotConfigurationViewModel Configuration { get; } = new RdDotCoverSnapshotConfigurationViewModel();

    /// <summary>
    /// Prints the configuration only; the coverage tree consists of endpoints and signals and has
    /// nothing to print.
    /// </summary>
    public override void Print(PrettyPrinter printer)
    {
      printer.Print("RdDotCoverSnapshot (configuration = ");
      Configuration.PrintEx(printer);
      printer.Print(")");
    }
  }

  /// <summary>
  /// The tree is read on demand: GetRoot answers the root node, and HasChildren and GetChildren
  /// take a node's Id and answer for that node. A node's Id is therefore the key for every later
  /// request about it. The two change signals carry no value, and Navigate carries a node Id.
  /// </summary>
  public class RdDotCoverCoverageTreeViewModel : RdBindableBase
  {
    public RdEndpoint<RdVoid, RdDotCoverCoverageNode> GetRoot { get; } = new RdEndpoint<RdVoid, RdDotCoverCoverageNode>();
    public RdEndpoint<int, bool> HasChildren { get; } = new RdEndpoint<int, bool>();
    public RdEndpoint<int, List<RdDotCoverCoverageNode>> GetChildren { get; } = new RdEndpoint<int, List<RdDotCoverCoverageNode>>();
    public RdSignal<RdVoid> TreeStructureChanged { get; } = new RdSignal<RdVoid>();
    public RdSignal<RdVoid> TreeDataChanged { get; } = new RdSignal<RdVoid>();
    public RdSignal<int> Navigate { get; } = new RdSignal<int>();

    public override void Print(PrettyPrinter printer) => printer.Print("RdDotCoverCoverageTreeViewModel");
  }

  /// <summary>
  /// An immutable row of the tree whose covered count is derived when printed, not stored:
  /// TotalStatements 10 with UncoveredStatements 2 prints as 8/10. CoveragePercent is passed in
  /// separately, and nothing here keeps it in step with the two counts.
  /// </summary>
  public class RdDotCoverCoverageNode : IPrintable
  {
    public RdDotCoverCoverageNode(int id, string fullPresentableName, IconModel icon, int coveragePercent, int totalStatements, int uncoveredStatements)
    {
      Id = id;
      FullPresentableName = fullPresentableName;
      Icon = icon;
      CoveragePercent = coveragePercent;
      TotalStatements = totalStatements;
      UncoveredStatements = uncoveredStatements;
    }

    public int Id { get; }
    public string FullPresentableName { get; }
    public IconModel Icon { get; }
    public int CoveragePercent { get; }
    public int TotalStatements { get; }
    public int UncoveredStatements { get; }

    public void Print(PrettyPrinter printer) =>
      printer.Print($"#{Id} {FullPresentableName} ({Icon}) {CoveragePercent}%, {TotalStatements - UncoveredStatements}/{TotalStatements}");

    /// <summary>
    /// Gives the same text as Print, for string formatting outside a PrettyPrinter.
    /// </summary>
    public override string ToString() => $"#{Id} {FullPresentableName} ({Icon}) {CoveragePercent}%, {TotalStatements - UncoveredStatements}/{TotalStatements}";
  }

  public class RdDotCoverSnapshotConfigurationViewModel : RdBindableBase
  {
    public RdProperty<bool> HighlightingEnabled { get; } = new RdProperty<bool>();

    public override void Print(PrettyPrinter printer)
    {
      printer.Print("RdDotCoverSnapshotConfigurationViewModel (highlightingEnabled = ");
      HighlightingEnabled.Value.PrintEx(printer);
      printer.Print(")");
    }
  }
}

namespace JetBrains.Rider.Model
{
  public enum RdDotCoverLineMarkerShape
  {
    TRIANGLE,
    SQUARE,
    RECTANGLE
  }

  /// <summary>A coverage marker in the gutter, as the front end is sent it.</summary>
  public class RdDotCoverLineMarkerModel : HighlighterModel
  {
    /// <summary>
    /// Passes the highlighter fields to HighlighterModel unchanged and adds only the marker's shape
    /// and its faded flag.
    /// </summary>
    public RdDotCoverLineMarkerModel(RdDotCoverLineMarkerShape shape, bool faded, int layer, bool isExactRange, DocumentVersion documentVersion,
      object properties, long id, string attributeId, int startOffset, int endOffset)
      : base(layer, isExactRange, documentVersion, properties, id, attributeId, startOffset, endOffset)
    {
      Shape = shape;
      Faded = faded;
    }

    public RdDotCoverLineMarkerShape Shape { get; }
    public bool Faded { get; }
  }

  /// <summary>
  /// A request carries a highlighter's long id and a count of tests already received; the result
  /// answers with two counts, a list of tests and the HasMore flag.
  /// </summary>
  public class RdDotCoverCoveringTestsRequest
  {
    public RdDotCoverCoveringTestsRequest(long highlighterId, int receivedTestsCount)
    {
      HighlighterId = highlighterId;
      ReceivedTestsCount = receivedTestsCount;
    }

    public long HighlighterId { get; }
    public int ReceivedTestsCount { get; }
  }

  public class RdDotCoverCoveringTest
  {
    public RdDotCoverCoveringTest(int id, string @namespace, string presentation, string sessionName, RdUnitTestStatus status, bool outdated,
      string shortMessage, IconModel icon)
    {
      Id = id;
      Namespace = @namespace;
      Presentation = presentation;
      SessionName = sessionName;
      Status = status;
      Outdated = outdated;
      ShortMessage = shortMessage;
      Icon = icon;
    }

    public int Id { get; }
    public string Namespace { get; }
    public string Presentation { get; }
    public string SessionName { get; }
    public RdUnitTestStatus Status { get; }
    public bool Outdated { get; }
    public string ShortMessage { get; }
    public IconModel Icon { get; }
  }

  /// <summary>
  /// Tests is a plain List the receiver can change; CoveringStatusCount and OutdatedCount are
  /// separate fields and are not recomputed from Tests.
  /// </summary>
  public class RdDotCoverCoveringTestsRequestResult
  {
    public RdDotCoverCoveringTestsRequestResult(int coveringStatusCount, int outdatedCount, List<RdDotCoverCoveringTest> tests, bool hasMore)
    {
      CoveringStatusCount = coveringStatusCount;
      OutdatedCount = outdatedCount;
      Tests = tests;
      HasMore = hasMore;
    }

    public int CoveringStatusCount { get; }
    public int OutdatedCount { get; }
    public List<RdDotCoverCoveringTest> Tests { get; }
    public bool HasMore { get; }
  }

  /// <summary>
  /// A plain class, not bindable, exposing a single endpoint from a covering-tests request to its
  /// result.
  /// </summary>
  public class RdDotCoverLineMarkerCoveringTestsProviderModel
  {
    public RdEndpoint<RdDotCoverCoveringTestsRequest, RdDotCoverCoveringTestsRequestResult> GetCoveringTests { get; } =
      new RdEndpoint<RdDotCoverCoveringTestsRequest, RdDotCoverCoveringTestsRequestResult>();
  }
}
