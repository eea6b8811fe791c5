// Stand-in for the IDE platform's PSI (JetBrains.ReSharper.Psi.*) and text controls (JetBrains.TextControl): C# files with
// their declarations and declared elements, read with Roslyn from the documents' text (the project is compiled with the
// documents' text in place of their files', so that the semantic model gives the declared elements); the commit of edited
// documents; a text control for each document open in the front end's editors.
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application.changes;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.DocumentManagers;
using JetBrains.DocumentModel;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Host.Features.Documents;
using JetBrains.ReSharper.Psi.CSharp.DeclaredElements;
using JetBrains.ReSharper.Psi.CSharp.Tree;
using JetBrains.ReSharper.Psi.Files;
using JetBrains.ReSharper.Psi.Tree;
using JetBrains.TextControl;
using JetBrains.Util;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace JetBrains.TextControl
{
  public interface ITextControl
  {
    IDocument Document { get; }
  }

  public interface ITextControlManager
  {
    IReadonlyCollectionEvents<ITextControl> TextControls { get; }
  }

  /// <summary>A text control for each document open in the front end's editors, for as long as it is open.</summary>
  [SolutionComponent]
  public class TextControlManager : ITextControlManager
  {
    private readonly CollectionEvents<ITextControl> myTextControls;

    public TextControlManager(Lifetime lifetime, EditorDocuments editors)
    {
      myTextControls = new CollectionEvents<ITextControl>(lifetime, "TextControlManager.TextControls");
      editors.OpenDocuments.View(lifetime, (openLifetime, document) => myTextControls.Add(openLifetime, new EditorTextControl(document)));
    }

    public IReadonlyCollectionEvents<ITextControl> TextControls => myTextControls;

    private class EditorTextControl : ITextControl
    {
      public EditorTextControl(IDocument document) { Document = document; }
      public IDocument Document { get; }
    }
  }
}

namespace JetBrains.ProjectModel.Interfaces
{
  /// <summary>The project whose context the editors show; the user switches it (no command does here).</summary>
  [SolutionComponent]
  public class ProjectContext
  {
    public ProjectContext(Lifetime lifetime) { ContextChanged = new Signal<IProject>(lifetime, "ProjectContext.ContextChanged"); }
    public ISignal<IProject> ContextChanged { get; }
  }
}

namespace JetBrains.ReSharper.Psi.Files
{
  public interface IAsyncCommitClient
  {
    Action BeforeCommit();
    void OnInterrupt();
  }

  /// <summary>Commits the edited documents on the main thread once the edits are done: each client that asked is told before,
  /// and the action it returns runs after the commit.</summary>
  [SolutionComponent]
  public class AsyncCommitService
  {
    private readonly Lifetime myLifetime;
    private readonly IShellLocks myLocks;
    private readonly PsiFiles myFiles;
    private readonly List<IAsyncCommitClient> myClients = new List<IAsyncCommitClient>();
    private bool myQueued;

    public AsyncCommitService(Lifetime lifetime, IShellLocks locks, IPsiServices services, DocumentManager documentManager)
    {
      myLifetime = lifetime;
      myLocks = locks;
      myFiles = services.Files;
      documentManager.BeforeAnyDocumentChanged.Advise(lifetime, _ => Queue());
    }

    public void RequestCommit(IAsyncCommitClient client)
    {
      if (!myClients.Contains(client)) myClients.Add(client);
      Queue();
    }

    public void DropRequest(IAsyncCommitClient client) => myClients.Remove(client);

    private void Queue()
    {
      if (myQueued) return;
      myQueued = true;
      myLocks.Queue(myLifetime, "AsyncCommitService.Commit", () =>
      {
        myQueued = false;
        var clients = myClients.ToList();
        myClients.Clear();
        var actions = clients.Select(client => client.BeforeCommit()).ToList();
        myFiles.CommitAllDocuments();
        foreach (var action in actions) action?.Invoke();
      });
    }
  }
}

namespace JetBrains.ReSharper.Psi
{
  public class KnownLanguage
  {
    public static readonly KnownLanguage ANY = new KnownLanguage();
  }

  public interface IPsiServices
  {
    PsiFiles Files { get; }
    PsiCachesState CachesState { get; }
  }

  public class PsiCachesState
  {
    /// <summary>The caches are read when they are asked for here, so they are always idle.</summary>
    public IProperty<bool> IsIdle { get; } = new Property<bool>(EternalLifetime.Instance, "PsiCachesState.IsIdle", true);
  }

  [SolutionComponent]
  public class PsiServices : IPsiServices
  {
    public PsiServices(Lifetime lifetime, DocumentManager documentManager) { Files = new PsiFiles(lifetime, documentManager); }
    public PsiFiles Files { get; }
    public PsiCachesState CachesState { get; } = new PsiCachesState();
  }

  /// <summary>The PSI files of the documents: a document edited since the last commit is uncommitted.</summary>
  public class PsiFiles
  {
    private readonly HashSet<IDocument> myUncommitted = new HashSet<IDocument>();

    internal PsiFiles(Lifetime lifetime, DocumentManager documentManager) =>
      documentManager.BeforeAnyDocumentChanged.Advise(lifetime, change => { lock (myUncommitted) myUncommitted.Add(change.Document); });

    public void AssertAllDocumentAreCommitted()
    {
      lock (myUncommitted)
        if (myUncommitted.Count > 0) throw new InvalidOperationException("Documents are not committed: " + string.Join(", ", myUncommitted.Select(document => document.Moniker)));
    }

    internal void CommitAllDocuments()
    {
      lock (myUncommitted) myUncommitted.Clear();
    }

    public IEnumerable<IFile> GetPsiFiles(IPsiSourceFile sourceFile) => new[] { ((PsiSourceFile) sourceFile).Parse() }.Where(file => file != null);
  }

  public interface IPsiSourceFile
  {
    object GetResolveContext();
    IFile GetPsiFile(KnownLanguage language, DocumentRange range);
  }

  /// <summary>A document of a project's source file.</summary>
  internal class PsiSourceFile : IPsiSourceFile
  {
    private readonly IDocument myDocument;
    private readonly Project myProject;
    private readonly DocumentManager myDocumentManager;

    public PsiSourceFile(IDocument document, Project project, DocumentManager documentManager)
    {
      myDocument = document;
      myProject = project;
      myDocumentManager = documentManager;
    }

    public object GetResolveContext() => myProject;

    /// <summary>
    /// The real method returns the file of the given language that covers the range. This stub
    /// ignores both arguments and always parses the whole C# file.
    /// </summary>
    public IFile GetPsiFile(KnownLanguage language, DocumentRange range) => Parse();

    /// <summary>The file's tree, from the project compiled with the text of its documents.</summary>
    internal PsiFile Parse()
    {
      var compilation = IdeShell.Execution.Roslyn.Compilations(new[] { myProject.ToSourceProject() },
        path => (myDocumentManager.TryGetDocument(FileSystemPath.Parse(path)) as DocumentModel.Impl.Document)?.Text)[myProject.ToSourceProject().Name];
      var tree = compilation.SyntaxTrees.FirstOrDefault(candidate => candidate.FilePath == myDocument.Moniker);
      return tree == null ? null : new PsiFile(myDocument, compilation, tree);
    }
  }

  public static class PsiSourceFileExtensions
  {
    public static IPsiSourceFile GetPsiSourceFile(this IDocument document, ISolution solution)
    {
      var documentManager = solution.GetComponent<DocumentManager>();
      var projectFile = documentManager.TryGetProjectFile(document);
      return projectFile == null ? null : new PsiSourceFile(document, (Project) projectFile.ParentFolder, documentManager);
    }
  }

  public interface IDeclaredElement
  {
    string ShortName { get; }
  }

  public interface IParametersOwner : IDeclaredElement { }

  public interface IType { }

  public interface IDeclaredType : IType { }

  public class PredefinedType
  {
    internal PredefinedType(Compilation compilation) { Void = new PsiType(compilation.GetSpecialType(SpecialType.System_Void)); }
    public IDeclaredType Void { get; }
  }

  public interface IPsiModule
  {
    PredefinedType GetPredefinedType();
  }

  public interface ITypeElement : IDeclaredElement
  {
    IPsiModule Module { get; }
    IEnumerable<IConstructor> Constructors { get; }
    string GetAssemblyName();
    /// <summary>The CLR name: the namespace, then the type and those that hold it joined by '+', generic ones with their arity.</summary>
    string GetFullClrName();
  }

  public interface IInterface : ITypeElement { }

  public interface ITypeMember : IDeclaredElement
  {
    bool IsStatic { get; }
    ITypeElement GetContainingType();
    IDeclaredType GetExplicitlyImplementedInterface();
  }

  public interface IFunction : ITypeMember, IParametersOwner { }

  public interface IMethod : IFunction { }

  public interface IConstructor : IFunction
  {
    bool HasThisInitializer();
  }

  public interface IField : ITypeMember { }

  public interface IAnonymousMethod : IParametersOwner { }

  internal class PsiType : IDeclaredType
  {
    public PsiType(ITypeSymbol symbol) { Symbol = symbol; }
    public ITypeSymbol Symbol { get; }
  }

  /// <summary>A declared element: the Roslyn symbol of a declaration in a file's compilation.</summary>
  internal class PsiElement : IDeclaredElement, IPsiModule
  {
    protected PsiElement(ISymbol symbol, PsiFile file)
    {
      Symbol = symbol;
      File = file;
    }

    public ISymbol Symbol { get; }
    public PsiFile File { get; }
    public virtual string ShortName => Symbol.Name;
    public PredefinedType GetPredefinedType() => new PredefinedType(File.Compilation);

    public static IDeclaredElement Create(ISymbol symbol, PsiFile file)
    {
      switch (symbol)
      {
        case null: return null;
        case INamedTypeSymbol type: return type.TypeKind == TypeKind.Interface ? new Interface(type, file) : new TypeElement(type, file);
        case IMethodSymbol method when method.MethodKind == MethodKind.AnonymousFunction: return new AnonymousMethod(method, file);
        case IMethodSymbol method when method.MethodKind == MethodKind.LocalFunction: return new LocalFunction(method, file);
        case IMethodSymbol method when method.MethodKind == MethodKind.Constructor || method.MethodKind == MethodKind.StaticConstructor: return new Constructor(method, file);
        case IMethodSymbol method: return new Method(method, file);
        case IFieldSymbol field: return new Field(field, file);
        default: return new TypeMember(symbol, file);
      }
    }

    public override bool Equals(object obj) => obj is PsiElement other && Equals(other.Symbol, Symbol);
    public override int GetHashCode() => Symbol.GetHashCode();
    public override string ToString() => Symbol.ToDisplayString();
  }

  internal class TypeElement : PsiElement, ITypeElement
  {
    public TypeElement(INamedTypeSymbol symbol, PsiFile file) : base(symbol, file) { }

    private INamedTypeSymbol Type => (INamedTypeSymbol) Symbol;
    public IPsiModule Module => this;
    public IEnumerable<IConstructor> Constructors => Type.InstanceConstructors.Concat(Type.StaticConstructors).Select(constructor => new Constructor(constructor, File));
    public string GetAssemblyName() => Symbol.ContainingAssembly.Name;

    public string GetFullClrName()
    {
      var name = Type.MetadataName;
      for (var containing = Type.ContainingType; containing != null; containing = containing.ContainingType) name = containing.MetadataName + "+" + name;
      return Type.ContainingNamespace.IsGlobalNamespace ? name : Type.ContainingNamespace.ToDisplayString() + "." + name;
    }
  }

  internal class Interface : TypeElement, IInterface
  {
    public Interface(INamedTypeSymbol symbol, PsiFile file) : base(symbol, file) { }
  }

  internal class TypeMember : PsiElement, ITypeMember
  {
    public TypeMember(ISymbol symbol, PsiFile file) : base(symbol, file) { }

    public bool IsStatic => Symbol.IsStatic;
    public ITypeElement GetContainingType() => Symbol.ContainingType == null ? null : (ITypeElement) Create(Symbol.ContainingType, File);

    public IDeclaredType GetExplicitlyImplementedInterface()
    {
      var implemented = (Symbol as IMethodSymbol)?.ExplicitInterfaceImplementations.FirstOrDefault() ?? (ISymbol) (Symbol as IPropertySymbol)?.ExplicitInterfaceImplementations.FirstOrDefault();
      return implemented == null ? null : new PsiType(implemented.ContainingType);
    }

    /// <summary>An explicit implementation is named as the member it implements.</summary>
    public override string ShortName => (Symbol as IMethodSymbol)?.ExplicitInterfaceImplementations.FirstOrDefault()?.Name ?? base.ShortName;
  }

  internal class Method : TypeMember, IMethod
  {
    public Method(IMethodSymbol symbol, PsiFile file) : base(symbol, file) { }
  }

  internal class Constructor : TypeMember, IConstructor
  {
    public Constructor(IMethodSymbol symbol, PsiFile file) : base(symbol, file) { }

    public bool HasThisInitializer() => Symbol.DeclaringSyntaxReferences.Select(reference => reference.GetSyntax()).OfType<ConstructorDeclarationSyntax>()
      .Any(declaration => declaration.Initializer?.ThisOrBaseKeyword.IsKind(SyntaxKind.ThisKeyword) == true);
  }

  internal class Field : TypeMember, IField
  {
    public Field(IFieldSymbol symbol, PsiFile file) : base(symbol, file) { }
  }

  internal class AnonymousMethod : PsiElement, IAnonymousMethod
  {
    public AnonymousMethod(IMethodSymbol symbol, PsiFile file) : base(symbol, file) { }
  }

  internal class LocalFunction : PsiElement, ILocalFunction
  {
    public LocalFunction(IMethodSymbol symbol, PsiFile file) : base(symbol, file) { }
  }

  /// <summary>A node of a file's tree: a Roslyn syntax node, with the interfaces of the declaration it is.</summary>
  internal class TreeNode : ITreeNode
  {
    private readonly TreeNode myParent;
    private List<TreeNode> myChildren;

    protected TreeNode(SyntaxNode syntax, TreeNode parent, PsiFile file)
    {
      Syntax = syntax;
      myParent = parent;
      File = file ?? (PsiFile) this;
    }

    public SyntaxNode Syntax { get; }
    public PsiFile File { get; }
    public ITreeNode Parent => myParent;
    public DocumentRange GetDocumentRange() => new DocumentRange(File.Document, new TextRange(Syntax.Span.Start, Syntax.Span.End));
    public IReadOnlyList<TreeNode> Children => myChildren ?? (myChildren = Syntax.ChildNodes().Select(child => Create(child, this)).ToList());
    public IDeclaredElement DeclaredElement =>
      PsiElement.Create(Syntax is AnonymousFunctionExpressionSyntax ? File.Model.GetSymbolInfo(Syntax).Symbol : File.Model.GetDeclaredSymbol(Syntax), File);

    private static TreeNode Create(SyntaxNode syntax, TreeNode parent)
    {
      switch (syntax)
      {
        case AnonymousFunctionExpressionSyntax _: return new Lambda(syntax, parent);
        case AccessorDeclarationSyntax _: return new Accessor(syntax, parent);
        case BaseMethodDeclarationSyntax _:
        case LocalFunctionStatementSyntax _: return new FunctionDeclaration(syntax, parent);
        case PropertyDeclarationSyntax _:
        case IndexerDeclarationSyntax _: return new PropertyDeclaration(syntax, parent);
        case EventDeclarationSyntax _: return new EventDeclaration(syntax, parent);
        case VariableDeclaratorSyntax _ when syntax.Parent?.Parent is FieldDeclarationSyntax field:
          return field.Modifiers.Any(SyntaxKind.ConstKeyword) ? (TreeNode) new ConstantDeclaration(syntax, parent) : new FieldDeclaration(syntax, parent);
        case BaseTypeDeclarationSyntax _: return new Declaration(syntax, parent);
        default: return new TreeNode(syntax, parent, parent.File);
      }
    }

    private class Declaration : TreeNode, IDeclaration
    {
      public Declaration(SyntaxNode syntax, TreeNode parent) : base(syntax, parent, parent.File) { }
    }

    private class FunctionDeclaration : Declaration, IFunctionDeclaration
    {
      public FunctionDeclaration(SyntaxNode syntax, TreeNode parent) : base(syntax, parent) { }
    }

    private class Accessor : FunctionDeclaration, IAccessorDeclaration
    {
      public Accessor(SyntaxNode syntax, TreeNode parent) : base(syntax, parent) { }
      public bool HasCodeBody() => ((AccessorDeclarationSyntax) Syntax).Body != null || ((AccessorDeclarationSyntax) Syntax).ExpressionBody != null;
    }

    private class PropertyDeclaration : Declaration, IPropertyDeclaration
    {
      public PropertyDeclaration(SyntaxNode syntax, TreeNode parent) : base(syntax, parent) { }
      public IEnumerable<IAccessorDeclaration> AccessorDeclarationsEnumerable => Children.SelectMany(child => child.Children).OfType<IAccessorDeclaration>();
    }

    private class EventDeclaration : Declaration, IEventDeclaration
    {
      public EventDeclaration(SyntaxNode syntax, TreeNode parent) : base(syntax, parent) { }
      public IEnumerable<IAccessorDeclaration> AccessorDeclarationsEnumerable => Children.SelectMany(child => child.Children).OfType<IAccessorDeclaration>();
    }

    private class FieldDeclaration : Declaration, IFieldDeclaration
    {
      public FieldDeclaration(SyntaxNode syntax, TreeNode parent) : base(syntax, parent) { }
    }

    private class ConstantDeclaration : Declaration, IConstantDeclaration
    {
      public ConstantDeclaration(SyntaxNode syntax, TreeNode parent) : base(syntax, parent) { }
    }

    private class Lambda : Declaration, IAnonymousFunctionExpression
    {
      public Lambda(SyntaxNode syntax, TreeNode parent) : base(syntax, parent) { }
    }
  }

  /// <summary>A C# file's tree; its offsets are those of its document.</summary>
  internal class PsiFile : TreeNode, IFile
  {
    private SemanticModel myModel;

    public PsiFile(IDocument document, CSharpCompilation compilation, SyntaxTree tree) : base(tree.GetRoot(), null, null)
    {
      Document = document;
      Compilation = compilation;
    }

    public IDocument Document { get; }
    public CSharpCompilation Compilation { get; }
    public SemanticModel Model => myModel ?? (myModel = Compilation.GetSemanticModel(Syntax.SyntaxTree));

    public void ProcessDescendants(IRecursiveElementProcessor processor)
    {
      void Process(TreeNode node)
      {
        foreach (var child in node.Children)
        {
          if (processor.ProcessingIsFinished) return;
          processor.ProcessBeforeInterior(child);
          if (processor.InteriorShouldBeProcessed(child)) Process(child);
          processor.ProcessAfterInterior(child);
        }
      }
      Process(this);
    }

    /// <summary>
    /// A real file maps a document range into its tree's own offsets and checks that the range lies
    /// in its document. This stub neither checks the range's document nor maps it: it returns the
    /// document offsets unchanged.
    /// </summary>
    public TextRange Translate(DocumentRange range) => range.TextRange;

    /// <summary>The innermost node whose text holds the range.</summary>
    public ITreeNode FindNodeAt(TextRange range)
    {
      TreeNode node = this;
      for (TreeNode child; (child = node.Children.FirstOrDefault(candidate => candidate.Syntax.Span.Start <= range.StartOffset && range.EndOffset <= candidate.Syntax.Span.End)) != null;)
        node = child;
      return node == this ? null : node;
    }
  }
}

namespace JetBrains.ReSharper.Psi.Tree
{
  public interface ITreeNode
  {
    ITreeNode Parent { get; }
    DocumentRange GetDocumentRange();
  }

  public static class TreeNodeExtensions
  {
    public static IEnumerable<T> Children<T>(this ITreeNode node) where T : ITreeNode => ((TreeNode) node).Children.OfType<T>();
  }

  public interface IRecursiveElementProcessor
  {
    bool ProcessingIsFinished { get; }
    bool InteriorShouldBeProcessed(ITreeNode element);
    void ProcessBeforeInterior(ITreeNode element);
    void ProcessAfterInterior(ITreeNode element);
  }

  public interface IFile : ITreeNode
  {
    void ProcessDescendants(IRecursiveElementProcessor processor);
    TextRange Translate(DocumentRange range);
    ITreeNode FindNodeAt(TextRange range);
  }

  public interface IDeclaration : ITreeNode
  {
    IDeclaredElement DeclaredElement { get; }
  }

  public interface IMultipleDeclaration : ITreeNode
  {
    IEnumerable<IDeclaration> Declarators { get; }
  }

  public interface IFunctionDeclaration : IDeclaration { }
}

namespace JetBrains.ReSharper.Psi.CSharp.Tree
{
  public interface IAnonymousFunctionExpression : IDeclaration { }

  public interface IAccessorDeclaration : IFunctionDeclaration
  {
    bool HasCodeBody();
  }

  public interface IPropertyDeclaration : IDeclaration
  {
    IEnumerable<IAccessorDeclaration> AccessorDeclarationsEnumerable { get; }
  }

  public interface IEventDeclaration : IDeclaration
  {
    IEnumerable<IAccessorDeclaration> AccessorDeclarationsEnumerable { get; }
  }

  /// <summary>Field-like events (one declaration of several events); this PSI reads none.</summary>
  public interface IMultipleEventDeclaration : IMultipleDeclaration { }

  public interface IFieldDeclaration : IDeclaration { }

  public interface IConstantDeclaration : IDeclaration { }
}

namespace JetBrains.ReSharper.Psi.CSharp.DeclaredElements
{
  public interface ILocalFunction : IParametersOwner { }
}
