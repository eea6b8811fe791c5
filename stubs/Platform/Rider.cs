// Stand-in for the Rider host around the plug-in: its zones and zone activators, build-script steps, icons, the unit-test
// coverage availability checker, and the Rider back end's services that the plug-in reaches.
using System;
using System.IO;
using System.Reflection;
using JetBrains.Application;
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.UI.Icons;
using JetBrains.Util;

namespace JetBrains.Application.Environment
{
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class ZoneActivatorAttribute : Attribute { }

  public interface IActivate<TZone> where TZone : IZone
  {
    bool ActivatorEnabled();
  }
}

namespace JetBrains.Application.Environment.NativeFacades.Interface
{
  public class NativeFacadesNamespace { }
}

namespace JetBrains.ReSharper.Host.Features
{
  public interface IReSharperHostFeatureEnvironmentZone : IZone { }
}

namespace JetBrains.Build
{
  /// <summary>Marks a method that the product's build runs as a step.</summary>
  [AttributeUsage(AttributeTargets.Method)]
  public sealed class BuildStepAttribute : Attribute { }
}

namespace JetBrains.Application.BuildScript
{
  public class SubplatformName
  {
    public SubplatformName(RelativePath path) { Path = path; }
    public RelativePath Path { get; }
    public override bool Equals(object obj) => obj is SubplatformName other && other.Path.Path == Path.Path;
    public override int GetHashCode() => Path.Path.GetHashCode();
    public override string ToString() => Path.Path;
  }

  public static class GlobalDefines
  {
    private static readonly Version ourVersion = typeof(GlobalDefines).Assembly.GetName().Version;
    public static readonly string SemanticVersion = ourVersion.ToString(3);
    public static readonly string FullMarketingVersionString = ourVersion.Major + "." + ourVersion.Minor;
  }

  public static class UltimateLicensingConstants
  {
    /// <summary>When the product was built: its assembly's write time.</summary>
    public static readonly DateTime ProductBuiltDateUsedForSubscriptionCheck = File.GetLastWriteTimeUtc(typeof(UltimateLicensingConstants).Assembly.Location).Date;
  }
}

namespace JetBrains.Application.BuildScript.Compile
{
  /// <summary>The subplatforms whose assemblies the build has on sources.</summary>
  public class AllAssembliesOnSources
  {
    private readonly SubplatformName[] mySubplatforms;
    public AllAssembliesOnSources(params SubplatformName[] subplatforms) { mySubplatforms = subplatforms; }
    public bool Has(SubplatformName name) => Array.IndexOf(mySubplatforms, name) >= 0;
  }
}

namespace JetBrains.Application.BuildScript.PackageSpecification
{
  public class ProductInfo
  {
    public DateTime SubscriptionCheckDate { get; set; }
    public string ProductPresentableName { get; set; }
    public string ProductTechnicalName { get; set; }
    public string ProductDetails { get; set; }
    public DateTime BuildDate { get; set; }
    public string ProductUrl { get; set; }
    public string ProductUrlEvaluate { get; set; }
    public string CompanyName { get; set; }
    public string CompanyNameLegal { get; set; }
    public string Version { get; set; }
    public string VersionMarketingString { get; set; }
  }

  public class JetPackageMetadata
  {
    public ProductInfo ProductInfo { get; set; }
  }

  public class SubplatformComponentForPackagingFast
  {
    public SubplatformComponentForPackagingFast(SubplatformName name, JetPackageMetadata metadata)
    {
      Name = name;
      Metadata = metadata;
    }

    public SubplatformName Name { get; }
    public JetPackageMetadata Metadata { get; }
  }
}

namespace JetBrains.Application.BuildScript.Solution
{
  /// <summary>Every assembly the build knows, by the package it ships in.</summary>
  public class AllAssembliesOnEverything
  {
    public AllAssembliesOnEverything(params Assembly[] assemblies) { Assemblies = assemblies; }
    public Assembly[] Assemblies { get; }
  }
}

namespace JetBrains.Application.Build.Validation
{
  public static class ZonesValidationResult
  {
    /// <summary>Tells the zoning validation to skip the package of an assembly.</summary>
    public class PackageZoningInvalid
    {
      private PackageZoningInvalid(Assembly assembly) { Assembly = assembly; }
      public Assembly Assembly { get; }

      public static PackageZoningInvalid CreateForPackageOfAssembly(Assembly assembly, BuildScript.Solution.AllAssembliesOnEverything all) =>
        Array.IndexOf(all.Assemblies, assembly) >= 0 ? new PackageZoningInvalid(assembly) : throw new ArgumentException(assembly.GetName().Name + " is in no package");
    }
  }
}

namespace JetBrains.ReSharper.Host.Product
{
  public class ReSharperHostBundledProductArtifact
  {
    public ReSharperHostBundledProductArtifact(string productTechnicalName) { ProductTechnicalName = productTechnicalName; }
    public string ProductTechnicalName { get; }
  }
}

namespace JetBrains.Rider.Model
{
  /// <summary>An icon as the front end is sent it.</summary>
  public class IconModel
  {
    public IconModel(string name) { Name = name; }
    public string Name { get; }
    public override string ToString() => Name;
  }
}

namespace JetBrains.ReSharper.Host.Features.Icons
{
  /// <summary>Turns the back end's icons into the front end's.</summary>
  [ShellComponent]
  public class IconHost
  {
    public Rider.Model.IconModel Transform(IconId icon) => icon == null ? null : new Rider.Model.IconModel(icon.Name);
  }
}

namespace JetBrains.ReSharper.Host.Features.UnitTesting
{
  public interface IRiderUnitTestCoverageAvailabilityChecker
  {
    HostProviderAvailability GetAvailability(IUnitTestElement element);
  }

  /// <summary>Rider doesn't offer Cover for a test whose framework doesn't support it.</summary>
  [ShellComponent]
  public class RiderUnitTestCoverageAvailabilityChecker : IRiderUnitTestCoverageAvailabilityChecker
  {
    /// <summary>
    /// Returns NotAvailable for every element, whatever framework the test belongs to; the real
    /// checker decides for each element.
    /// </summary>
    public HostProviderAvailability GetAvailability(IUnitTestElement element) => HostProviderAvailability.NotAvailable;
  }
}

namespace JetBrains.ReSharper.Host.Features.Services
{
  /// <summary>Popups centred on Rider's main window.</summary>
  public class RiderMainWindowCenteredPopupWindowContextStub
  {
    public static readonly RiderMainWindowCenteredPopupWindowContextStub Instance = new RiderMainWindowCenteredPopupWindowContextStub();
  }
}

namespace JetBrains.ProjectModel.Resources
{
  public static class ProjectModelThemedIcons
  {
    public sealed class SolutionFolder { public static readonly IconId Id = new IconId("SolutionFolder"); }
    public sealed class Assembly { public static readonly IconId Id = new IconId("Assembly"); }
    public sealed class Project { public static readonly IconId Id = new IconId("Project"); }
  }
}

namespace JetBrains.ReSharper.Psi.Resources
{
  public static class PsiSymbolsThemedIcons
  {
    public sealed class Namespace { public static readonly IconId Id = new IconId("Namespace"); }
    public sealed class Class { public static readonly IconId Id = new IconId("Class"); }
    public sealed class Method { public static readonly IconId Id = new IconId("Method"); }
    public sealed class Property { public static readonly IconId Id = new IconId("Property"); }
    public sealed class Event { public static readonly IconId Id = new IconId("Event"); }
    public sealed class Constructor { public static readonly IconId Id = new IconId("Constructor"); }
    public sealed class AnonymousMethod { public static readonly IconId Id = new IconId("AnonymousMethod"); }
    public sealed class ExtensionMethod { public static readonly IconId Id = new IconId("ExtensionMethod"); }
    public sealed class ModifiersPrivate { public static readonly IconId Id = new IconId("ModifiersPrivate"); }
    public sealed class ModifiersProtected { public static readonly IconId Id = new IconId("ModifiersProtected"); }
    public sealed class ModifiersInternal { public static readonly IconId Id = new IconId("ModifiersInternal"); }
    public sealed class ModifiersProtectedInternal { public static readonly IconId Id = new IconId("ModifiersProtectedInternal"); }
    public sealed class ModifiersStatic { public static readonly IconId Id = new IconId("ModifiersStatic"); }
  }
}

namespace JetBrains.Rider.Model.Notifications
{
  using JetBrains.Platform.RdFramework.Impl;

  public enum RdNotificationEntryType
  {
    INFO,
    WARN,
    ERROR,
  }

  public class RdNotificationEntry
  {
    public RdNotificationEntry(string title, string body, bool sticky, RdNotificationEntryType type)
    {
      Title = title;
      Body = body;
      Sticky = sticky;
      Type = type;
    }

    public string Title { get; }
    public string Body { get; }
    public bool Sticky { get; }
    public RdNotificationEntryType Type { get; }
  }

  /// <summary>The front end's balloons: it shows each notification that the back end fires (here: in the log).</summary>
  [ProjectModel.SolutionComponent]
  public class RdNotificationsModel
  {
    public RdNotificationsModel(DataFlow.Lifetime lifetime)
    {
      Notification.Advise(lifetime, entry => IdeShell.Log.Write("balloon", entry.Type + " " + entry.Title + ": " + entry.Body));
    }

    public RdSignal<RdNotificationEntry> Notification { get; } = new RdSignal<RdNotificationEntry>();
  }
}

namespace JetBrains.ReSharper.Host.Features.BackgroundTasks
{
  using JetBrains.DataFlow;

  public class RiderBackgroundTaskBuilder
  {
    public string Title { get; private set; }
    public string Header { get; private set; }
    public bool IsCancelable { get; private set; } = true;
    public bool IsIndeterminate { get; private set; }

    public static RiderBackgroundTaskBuilder Create() => new RiderBackgroundTaskBuilder();

    public RiderBackgroundTaskBuilder WithTitle(string title)
    {
      Title = title;
      return this;
    }

    public RiderBackgroundTaskBuilder WithHeader(string header)
    {
      Header = header;
      return this;
    }

    public RiderBackgroundTaskBuilder AsNonCancelable()
    {
      IsCancelable = false;
      return this;
    }

    public RiderBackgroundTaskBuilder AsIndeterminate()
    {
      IsIndeterminate = true;
      return this;
    }
  }

  /// <summary>The front end's background tasks: each one shows for as long as its lifetime lasts (here: in the log).</summary>
  [ProjectModel.SolutionComponent]
  public class RiderBackgroundTaskHost
  {
    public void AddNewTask(Lifetime lifetime, RiderBackgroundTaskBuilder task)
    {
      IdeShell.Log.Write("background task", "started: " + task.Title + " - " + task.Header);
      lifetime.AddAction(() => IdeShell.Log.Write("background task", "ended: " + task.Title + " - " + task.Header));
    }
  }
}

namespace JetBrains.Application.UI.Controls.FileSystem
{
  public class ChooseFileType
  {
    private ChooseFileType(string extension, string description)
    {
      Extension = extension;
      Description = description;
    }

    public string Extension { get; }
    public string Description { get; }

    public static ChooseFileType[] Add(string extension, string description) => new[] { new ChooseFileType(extension, description) };
  }

  public interface ICommonFileDialogs
  {
    FileSystemPath BrowseForSaveFile(string title, ChooseFileType[] fileTypes);
  }

  /// <summary>The file dialogs, answered by the script: <c>dialog save &lt;path&gt;</c> or <c>dialog cancel</c> gives the next answer.</summary>
  [ShellComponent]
  public class CommonFileDialogs : ICommonFileDialogs
  {
    public static readonly System.Collections.Generic.Queue<string> Answers = new System.Collections.Generic.Queue<string>();

    public FileSystemPath BrowseForSaveFile(string title, ChooseFileType[] fileTypes)
    {
      string answer;
      lock (Answers) answer = Answers.Count > 0 ? Answers.Dequeue() : null;
      IdeShell.Log.Write("dialog", title + " (*" + fileTypes[0].Extension + "): " + (answer ?? "cancelled"));
      return answer == null ? FileSystemPath.Empty : FileSystemPath.Parse(answer);
    }
  }
}

namespace JetBrains.Application.UI.Progress
{
  public enum TaskThreadAffinity
  {
    MAIN_THREAD,
    BACKGROUND_THREAD,
  }

  public enum TaskCancelable
  {
    No,
    Yes,
  }

  /// <summary>Runs a task with a progress window: here on the calling thread, logged.</summary>
  [ShellComponent]
  public class UITaskExecutorSwitchingImplementation
  {
    /// <summary>
    /// Both arguments are ignored here: the executor always runs the task on the calling thread,
    /// whereas the real implementation switches to the thread that the affinity names and parents
    /// its progress window to the owner.
    /// </summary>
    public TaskExecutor CreateExecutor(TaskThreadAffinity affinity, System.Windows.Forms.IWin32Window owner) => new TaskExecutor();

    public class TaskExecutor
    {
      public bool ExecuteTask(string title, TaskCancelable cancelable, Action<JetBrains.Application.Progress.IProgressIndicator> task)
      {
        IdeShell.Log.Write("progress", title);
        // The task always receives a null progress indicator in this stub, unlike the real
        // executor, which passes one that drives the progress window.
        task(null);
        // Always reports that the task completed, even when it is cancelable; the real executor
        // returns false when the user cancels the task.
        return true;
      }
    }
  }
}

namespace JetBrains.Rider.Model
{
  using System.Collections.Generic;
  using JetBrains.Platform.RdFramework;
  using JetBrains.Platform.RdFramework.Base;
  using JetBrains.Platform.RdFramework.Impl;
  using JetBrains.Platform.RdFramework.Util;

  /// <summary>The tests selected in a session's window: their full names.</summary>
  public class RdUnitTestSelection
  {
    public RdUnitTestSelection(List<string> elementIds) { ElementIds = elementIds; }
    public List<string> ElementIds { get; }
    public override string ToString() => "[" + string.Join(", ", ElementIds) + "]";
  }

  public class RdUnitTestSession : RdBindableBase
  {
    public RdProperty<RdUnitTestSelection> Selection { get; } = new RdProperty<RdUnitTestSelection>();

    /// <summary>The id of the session's continuous testing mode (of the available ones), 0 when it is off.</summary>
    public RdProperty<int> ContinuousTestingMode { get; } = new RdProperty<int>();
    public override void Print(PrettyPrinter printer) => printer.Print("RdUnitTestSession (selection = " + Selection.Value + ")");
  }

  public class RdContinuousTestingModeDescriptor
  {
    public RdContinuousTestingModeDescriptor(int id, string name, IconModel icon)
    {
      Id = id;
      Name = name;
      Icon = icon;
    }

    public int Id { get; }
    public string Name { get; }
    public IconModel Icon { get; }
    public override string ToString() => Id + " " + Name + " (" + Icon + ")";
  }

  public enum RdContinuousTestingTriggerMode
  {
    OnBuild,
    OnSave,
  }

  /// <summary>What the front end offers for continuous testing: the run modes and the trigger.</summary>
  public class RdContinuousTestingProperties
  {
    public RdList<RdContinuousTestingModeDescriptor> AvailableRunModes { get; } = new RdList<RdContinuousTestingModeDescriptor>();
    public RdProperty<RdContinuousTestingTriggerMode> TriggerMode { get; } = new RdProperty<RdContinuousTestingTriggerMode>();
  }

  /// <summary>The host's unit-test model: the sessions that the front end shows, by name.</summary>
  public class RdUnitTestModel : RdExtBase
  {
    public RdMap<string, RdUnitTestSession> Sessions { get; } = new RdMap<string, RdUnitTestSession>();
    public RdContinuousTestingProperties ContinuousTestingProperties { get; } = new RdContinuousTestingProperties();
    protected override long SerializationHash => 0x556E697454657374L;
    /// <summary>
    /// Registers no serializers, unlike a generated Rd model, whose Register declares the
    /// serializers of its own types.
    /// </summary>
    protected override Action<ISerializers> Register => serializers => { };
    public override void Print(PrettyPrinter printer) => printer.Print("RdUnitTestModel (" + Sessions.Count + " sessions)");
  }

  public static class RdUnitTestModelEx
  {
    public static RdUnitTestModel GetUnitTestModel(this Solution solution) => solution.GetOrCreateExtension("unitTestModel", () => new RdUnitTestModel());
  }
}

namespace JetBrains.ReSharper.Host.Features.UnitTesting
{
  using System.Collections.Generic;
  using System.Linq;
  using JetBrains.DataFlow;
  using JetBrains.ReSharper.UnitTestFramework.Session;
  using JetBrains.Rider.Model;

  public interface IUnitTestSessionTreeViewModelBase
  {
    IUnitTestSession Session { get; }
  }

  public class RiderUnitTestSessionDescriptor : IUnitTestSessionTreeViewModelBase
  {
    public RiderUnitTestSessionDescriptor(IUnitTestSession session, RdUnitTestSession rdSession)
    {
      Session = session;
      RdSession = rdSession;
    }

    public IUnitTestSession Session { get; }
    public RdUnitTestSession RdSession { get; }
    public object GetStatusFilter() => null;
  }

  /// <summary>The sessions' windows: each session has one in the front end, and the current session's is the active one.</summary>
  [ProjectModel.SolutionComponent]
  public class RiderUnitTestSessionConductor
  {
    private readonly UnitTestElementRepository myElements;

    public RiderUnitTestSessionConductor(Lifetime lifetime, UnitTestSessionRepository sessions, UnitTestElementRepository elements, SolutionModel solutionModel)
    {
      myElements = elements;
      ActiveSession = new Property<IUnitTestSessionTreeViewModelBase>(lifetime, "RiderUnitTestSessionConductor.ActiveSession");
      var model = solutionModel.GetCurrentSolution().GetUnitTestModel();
      var descriptors = new Dictionary<IUnitTestSession, RiderUnitTestSessionDescriptor>();
      sessions.SessionCreated.Advise(lifetime, session =>
      {
        var descriptor = descriptors[session] = new RiderUnitTestSessionDescriptor(session, new RdUnitTestSession());
        model.Sessions.Add(session.Lifetime, session.Name.Value, descriptor.RdSession);
        // the session's continuous testing, as the front end's toolbar turns it on in a mode or off
        descriptor.RdSession.ContinuousTestingMode.View(session.Lifetime, (_, id) =>
        {
          session.ContinuousTestingMode.Value = UnitTestFramework.ContinuousTesting.ContinuousTestingMode.ById(id);
          session.ContinuousTestingIsOn.Value = id != 0;
        });
        session.Lifetime.AddAction(() => descriptors.Remove(session));
      });
      sessions.CurrentSession.Change.Advise(lifetime, args =>
        ActiveSession.Value = args.New != null && descriptors.TryGetValue(args.New, out var descriptor) ? descriptor : null);
    }

    public IProperty<IUnitTestSessionTreeViewModelBase> ActiveSession { get; }

    /// <summary>The session's tests that the selection names.</summary>
    public UnitTestElements SelectionToElements(RdUnitTestSelection selection, IUnitTestSession session, object statusFilter) =>
      new UnitTestElements(session.Elements.Where(element => selection.ElementIds.Contains(element.Id.Id)).ToList());
  }
}

namespace JetBrains.ReSharper.UnitTestFramework
{
  using System.Collections.Generic;

  public interface IUnitTestElementCriterionEvaluator { }

  [ProjectModel.SolutionComponent]
  public class UnitTestElementCriterionEvaluator : IUnitTestElementCriterionEvaluator { }

  public class UnitTestElements
  {
    private readonly IList<IUnitTestElement> myElements;
    private readonly Criteria.IUnitTestElementCriterion myCriterion;
    public UnitTestElements(IList<IUnitTestElement> elements) { myElements = elements; }
    public UnitTestElements(Criteria.IUnitTestElementCriterion criterion) { myCriterion = criterion; }
    /// <summary>
    /// The evaluator is ignored and the stored list is returned as it is, so a set built from a
    /// criterion yields null here, whereas the real class evaluates the criterion to find its
    /// tests.
    /// </summary>
    public IEnumerable<IUnitTestElement> Evaluate(IUnitTestElementCriterionEvaluator evaluator) => myElements;

    /// <summary>Whether the element is one of them, or one that the criterion takes.</summary>
    internal bool Matches(IUnitTestElement element) => myElements?.Contains(element) ?? myCriterion.Matches(element);
  }
}

namespace JetBrains.Rider.Model
{
  [Flags]
  public enum RdUnitTestStatus
  {
    NONE = 0,
    PENDING = 1,
    RUNNING = 2,
    SUCCESS = 4,
    FAILED = 8,
    ABORTED = 16,
    UNKNOWN = 32,
    COVERING_TEST = 64,
  }

  public static class RdUnitTestStatusEx
  {
    public static bool Has(this RdUnitTestStatus status, RdUnitTestStatus flag) => (status & flag) == flag;
  }
}

namespace JetBrains.ReSharper.UnitTestFramework.UI
{
  /// <summary>The unit-test window's state icons.</summary>
  public static class UnitTestIconManager
  {
    public static JetBrains.UI.Icons.IconId GetStateImage(UnitTestStatus status, bool outdated) => new JetBrains.UI.Icons.IconId("UnitTest." + status + (outdated ? ".Outdated" : ""));
  }
}

namespace JetBrains.ReSharper.Host.Features.UnitTesting
{
  using System.Collections.Generic;
  using JetBrains.ReSharper.UnitTestFramework;
  using JetBrains.Rider.Model;

  /// <summary>The ids that the front end knows the tests by.</summary>
  [ProjectModel.SolutionComponent]
  public class RiderUnitTestElementRepository
  {
    private readonly Dictionary<UnitTestElementId, int> myIds = new Dictionary<UnitTestElementId, int>();

    public int GetIndexByElement(IUnitTestElement element)
    {
      lock (myIds)
      {
        if (!myIds.TryGetValue(element.Id, out var id)) myIds[element.Id] = id = myIds.Count + 1;
        return id;
      }
    }
  }

  public static class UnitTestStatusRdEx
  {
    public static RdUnitTestStatus ToRd(this UnitTestStatus status) =>
      status == UnitTestStatus.Success ? RdUnitTestStatus.SUCCESS : status == UnitTestStatus.Failed ? RdUnitTestStatus.FAILED
      : status == UnitTestStatus.Aborted ? RdUnitTestStatus.ABORTED : status == UnitTestStatus.Pending ? RdUnitTestStatus.PENDING
      : status == UnitTestStatus.Running ? RdUnitTestStatus.RUNNING : RdUnitTestStatus.UNKNOWN;
  }
}
