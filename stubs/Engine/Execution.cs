// Stand-in for the coverage profiler's and the build's work: Roslyn compilation, statement instrumentation and test execution.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace IdeShell.Execution
{
  public class SourceProject
  {
    public string Name { get; set; }
    public string AssemblyName { get; set; }
    public string Folder { get; set; }
    public List<string> PackageReferences { get; set; } = new List<string>();
    public List<SourceProject> References { get; set; } = new List<SourceProject>();
  }

  public class CodeUnit
  {
    public string Module { get; set; }
    public string Namespace { get; set; }
    public string Type { get; set; }
    public string Method { get; set; }
    /// <summary>The modifiers of the type and of the method, as the coverage tree shows them.</summary>
    public JetBrains.dotCover.Shared.CoverageTree.CoverageNodeModifier TypeModifier { get; set; }
    public JetBrains.dotCover.Shared.CoverageTree.CoverageNodeModifier MethodModifier { get; set; }
    public List<string> Attributes { get; set; } = new List<string>();
  }

  public class StatementInfo
  {
    public int Index { get; set; }
    public CodeUnit Unit { get; set; }
    public string File { get; set; }
    public int StartLine { get; set; }
    public int StartColumn { get; set; }
    public int EndLine { get; set; }
    public int EndColumn { get; set; }
    /// <summary>The statement's code, without its layout: a change of it is a change of the method.</summary>
    public string Text { get; set; }
  }

  public class TestInfo
  {
    public string Framework { get; set; }
    public string Project { get; set; }
    public string ClassName { get; set; }
    public string MethodName { get; set; }
    public string File { get; set; }
    public int Line { get; set; }
  }

  public class TestResult
  {
    public TestInfo Test { get; set; }
    public bool Passed { get; set; }
    public string Message { get; set; }
    public HashSet<int> Hits { get; set; } = new HashSet<int>();
  }

  public static class Roslyn
  {
    internal static readonly CSharpParseOptions ParseOptions = new CSharpParseOptions(LanguageVersion.Latest);

    private static readonly CSharpCompilationOptions ourOptions = new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary)
      .WithAssemblyIdentityComparer(DesktopAssemblyIdentityComparer.Default);

    private static readonly Dictionary<string, string[]> ourPackageFiles = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
    {
      ["xunit"] = new[] { "xunit.core.dll", "xunit.assert.dll", "xunit.abstractions.dll" },
      ["MSTest.TestFramework"] = new[] { "Microsoft.VisualStudio.TestPlatform.TestFramework*.dll" },
      ["MSTest"] = new[] { "Microsoft.VisualStudio.TestPlatform.TestFramework*.dll" },
    };

    private static readonly Dictionary<string, MetadataReference> ourFiles = new Dictionary<string, MetadataReference>();

    public static List<string> SourceFiles(string projectFolder)
    {
      var root = Path.GetFullPath(projectFolder);
      return Directory.GetFiles(root, "*.cs", SearchOption.AllDirectories)
        .Where(file => !file.Substring(root.Length).Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
          .Any(part => part.Equals("bin", StringComparison.OrdinalIgnoreCase) || part.Equals("obj", StringComparison.OrdinalIgnoreCase)))
        .OrderBy(file => file, StringComparer.Ordinal)
        .ToList();
    }

    public static List<string> Build(SourceProject project, string outputPath)
    {
      var compilations = CompileAll(new List<SourceProject> { project }, out var errors);
      if (errors.Count > 0) return errors;
      using (var stream = new MemoryStream())
      {
        var result = compilations[project.Name].Emit(stream);
        errors.AddRange(ErrorLines(project, result.Diagnostics));
        if (!result.Success) return errors;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath)));
        File.WriteAllBytes(outputPath, stream.ToArray());
      }
      return errors;
    }

    public static List<TestInfo> DiscoverTests(SourceProject project)
    {
      var compilation = CompileAll(new List<SourceProject> { project }, out _)[project.Name];
      var tests = new List<TestInfo>();
      foreach (var tree in compilation.SyntaxTrees)
      {
        var model = compilation.GetSemanticModel(tree);
        foreach (var declaration in tree.GetRoot().DescendantNodes().OfType<MethodDeclarationSyntax>())
        {
          var method = model.GetDeclaredSymbol(declaration);
          var type = method?.ContainingType;
          if (type == null || type.IsAbstract || type.IsGenericType) continue;
          string framework = null;
          if (HasAttribute(method, "Xunit.FactAttribute")) framework = "xunit";
          else if (HasAttribute(method, "Microsoft.VisualStudio.TestTools.UnitTesting.TestMethodAttribute")
                   && HasAttribute(type, "Microsoft.VisualStudio.TestTools.UnitTesting.TestClassAttribute")) framework = "mstest";
          if (framework == null) continue;
          tests.Add(new TestInfo
          {
            Framework = framework,
            Project = project.Name,
            ClassName = type.ToDisplayString(),
            MethodName = method.Name,
            File = tree.FilePath,
            Line = declaration.Identifier.GetLocation().GetLineSpan().StartLinePosition.Line + 1
          });
        }
      }
      return tests;
    }

    public static List<StatementInfo> Statements(SourceProject project)
    {
      var compilation = CompileAll(new List<SourceProject> { project }, out _)[project.Name];
      var statements = new List<StatementInfo>();
      foreach (var tree in compilation.SyntaxTrees)
        statements.AddRange(Collect(compilation, tree, null, statements.Count).Select(statement => statement.Info));
      return statements;
    }

    /// <summary>The projects and their references, references first, each once.</summary>
    internal static List<SourceProject> Closure(IEnumerable<SourceProject> projects)
    {
      var order = new List<SourceProject>();
      void Add(SourceProject project)
      {
        if (order.Any(known => known.Name == project.Name)) return;
        foreach (var reference in project.References ?? new List<SourceProject>()) Add(reference);
        order.Add(project);
      }
      foreach (var project in projects) Add(project);
      return order;
    }

    /// <summary>Compiles the projects and their references as written; the errors of all of them.</summary>
    internal static Dictionary<string, CSharpCompilation> CompileAll(List<SourceProject> projects, out List<string> errors)
    {
      var compilations = Compilations(projects, file => null);
      errors = Closure(projects).SelectMany(project => ErrorLines(project, compilations[project.Name].GetDiagnostics())).ToList();
      return compilations;
    }

    /// <summary>The compilations of the projects and their references, from the text that <paramref name="textOf"/> gives a
    /// file (null: the file's own).</summary>
    internal static Dictionary<string, CSharpCompilation> Compilations(IEnumerable<SourceProject> projects, Func<string, string> textOf)
    {
      var compilations = new Dictionary<string, CSharpCompilation>();
      foreach (var project in Closure(projects))
      {
        var trees = SourceFiles(project.Folder)
          .Select(file => CSharpSyntaxTree.ParseText(textOf(file) ?? File.ReadAllText(file), ParseOptions, file))
          .ToList();
        compilations[project.Name] = Compile(project, trees, reference => compilations[reference.Name].ToMetadataReference());
      }
      return compilations;
    }

    internal static CSharpCompilation Compile(SourceProject project, IEnumerable<SyntaxTree> trees, Func<SourceProject, MetadataReference> projectReference)
    {
      var references = FrameworkReferences()
        .Concat(Closure(new[] { project }).SelectMany(known => known.PackageReferences ?? new List<string>()).Distinct().SelectMany(PackageReferences))
        .Concat((project.References ?? new List<SourceProject>()).Select(projectReference));
      return CSharpCompilation.Create(ModuleName(project), trees, references, ourOptions);
    }

    /// <summary>Where the host's packages are: beside this assembly (the host's folder, but for a test runner that runs in its own).</summary>
    internal static string PackageFolder => Path.GetDirectoryName(new Uri(typeof(Roslyn).Assembly.CodeBase).LocalPath);

    internal static string ModuleName(SourceProject project) => string.IsNullOrEmpty(project.AssemblyName) ? project.Name : project.AssemblyName;

    internal static IEnumerable<string> ErrorLines(SourceProject project, IEnumerable<Diagnostic> diagnostics) =>
      diagnostics.Where(diagnostic => diagnostic.Severity == DiagnosticSeverity.Error).Select(diagnostic =>
      {
        var span = diagnostic.Location.GetLineSpan();
        var where = diagnostic.Location.IsInSource
          ? span.Path + "(" + (span.StartLinePosition.Line + 1) + "," + (span.StartLinePosition.Character + 1) + ")"
          : project.Name;
        return where + ": error " + diagnostic.Id + ": " + diagnostic.GetMessage(CultureInfo.InvariantCulture);
      });

    /// <summary>The statements of a tree that <paramref name="admit"/> accepts (null: all), numbered from <paramref name="first"/>.</summary>
    internal static List<(SyntaxNode Node, StatementInfo Info)> Collect(CSharpCompilation compilation, SyntaxTree tree, Func<CodeUnit, bool> admit, int first)
    {
      var model = compilation.GetSemanticModel(tree);
      var units = new Dictionary<SyntaxNode, CodeUnit>();
      var statements = new List<(SyntaxNode, StatementInfo)>();
      var nodes = tree.GetRoot().DescendantNodes(node => !(node is GlobalStatementSyntax))
        .Where(node => node is StatementSyntax && !(node is BlockSyntax) && !(node is LocalFunctionStatementSyntax) || node is ArrowExpressionClauseSyntax);
      foreach (var node in nodes)
      {
        var member = node.AncestorsAndSelf().First(ancestor =>
          ancestor is BaseMethodDeclarationSyntax || ancestor is AccessorDeclarationSyntax
          || ancestor is ArrowExpressionClauseSyntax && ancestor.Parent is BasePropertyDeclarationSyntax
          || ancestor is MemberDeclarationSyntax);
        if (!units.TryGetValue(member, out var unit)) units[member] = unit = Unit(compilation.AssemblyName, model, member);
        if (unit == null || admit != null && !admit(unit)) continue;
        var span = (node is ArrowExpressionClauseSyntax arrow ? arrow.Expression : node).GetLocation().GetLineSpan();
        statements.Add((node, new StatementInfo
        {
          Index = first + statements.Count,
          Unit = unit,
          File = tree.FilePath,
          StartLine = span.StartLinePosition.Line + 1,
          StartColumn = span.StartLinePosition.Character + 1,
          EndLine = span.EndLinePosition.Line + 1,
          EndColumn = span.EndLinePosition.Character + 1,
          Text = string.Concat((node is ArrowExpressionClauseSyntax expression ? expression.Expression : node).DescendantTokens().Select(token => token.Text + " ")),
        }));
      }
      return statements;
    }

    private static CodeUnit Unit(string module, SemanticModel model, SyntaxNode member)
    {
      if (member is ArrowExpressionClauseSyntax arrow)
        return Unit(module, (model.GetDeclaredSymbol(arrow.Parent) as IPropertySymbol)?.GetMethod);
      if (member is BaseMethodDeclarationSyntax || member is AccessorDeclarationSyntax)
        return Unit(module, model.GetDeclaredSymbol(member) as IMethodSymbol);
      // an initializer of a field, property or event runs in the constructor
      var type = model.GetDeclaredSymbol(member.FirstAncestorOrSelf<BaseTypeDeclarationSyntax>()) as INamedTypeSymbol;
      if (type == null) return null;
      var isStatic = ((MemberDeclarationSyntax)member).Modifiers.Any(SyntaxKind.StaticKeyword);
      var unit = Unit(module, type, isStatic ? ".cctor()" : ".ctor()", new List<AttributeData>());
      unit.MethodModifier = isStatic ? JetBrains.dotCover.Shared.CoverageTree.CoverageNodeModifier.Static : 0;
      return unit;
    }

    private static CodeUnit Unit(string module, IMethodSymbol method)
    {
      if (method == null) return null;
      var attributes = method.GetAttributes().Concat(method.AssociatedSymbol?.GetAttributes() ?? Enumerable.Empty<AttributeData>());
      var typeParameters = method.IsGenericMethod ? "<" + string.Join(", ", method.TypeParameters.Select(parameter => parameter.Name)) + ">" : "";
      var parameters = method.Parameters.Select(parameter =>
        (parameter.RefKind == RefKind.Ref ? "ref " : parameter.RefKind == RefKind.Out ? "out " : parameter.RefKind == RefKind.In ? "in " : "")
        + parameter.Type.ToDisplayString(SymbolDisplayFormat.MinimallyQualifiedFormat));
      var unit = Unit(module, method.ContainingType, method.Name + typeParameters + "(" + string.Join(", ", parameters) + ")", attributes.ToList());
      unit.MethodModifier = Modifier(method);
      return unit;
    }

    private static readonly Dictionary<Accessibility, JetBrains.dotCover.Shared.CoverageTree.CoverageNodeModifier> ourAccessModifiers =
      new Dictionary<Accessibility, JetBrains.dotCover.Shared.CoverageTree.CoverageNodeModifier>
      {
        [Accessibility.Private] = JetBrains.dotCover.Shared.CoverageTree.CoverageNodeModifier.Private,
        [Accessibility.Protected] = JetBrains.dotCover.Shared.CoverageTree.CoverageNodeModifier.Protected,
        [Accessibility.Internal] = JetBrains.dotCover.Shared.CoverageTree.CoverageNodeModifier.Internal,
        [Accessibility.ProtectedOrInternal] = JetBrains.dotCover.Shared.CoverageTree.CoverageNodeModifier.ProtectedInternal,
      };

    /// <summary>A type's or method's access, when it isn't public, and whether it is static.</summary>
    private static JetBrains.dotCover.Shared.CoverageTree.CoverageNodeModifier Modifier(ISymbol symbol) =>
      (ourAccessModifiers.TryGetValue(symbol.DeclaredAccessibility, out var modifier) ? modifier : 0)
      | (symbol.IsStatic ? JetBrains.dotCover.Shared.CoverageTree.CoverageNodeModifier.Static : 0);

    private static CodeUnit Unit(string module, INamedTypeSymbol type, string method, List<AttributeData> attributes)
    {
      var names = new List<string>();
      for (var containing = type; containing != null; containing = containing.ContainingType)
      {
        names.Insert(0, containing.Name);
        attributes.AddRange(containing.GetAttributes());
      }
      return new CodeUnit
      {
        Module = module,
        Namespace = type.ContainingNamespace == null || type.ContainingNamespace.IsGlobalNamespace ? "" : type.ContainingNamespace.ToDisplayString(),
        Type = string.Join(".", names),
        Method = method,
        TypeModifier = Modifier(type),
        Attributes = attributes.Where(attribute => attribute.AttributeClass != null && attribute.AttributeClass.TypeKind != TypeKind.Error)
          .Select(attribute => attribute.AttributeClass.ToDisplayString()).Distinct().ToList()
      };
    }

    private static bool HasAttribute(ISymbol symbol, string attribute) =>
      symbol.GetAttributes().Any(data =>
      {
        for (var type = data.AttributeClass; type != null; type = type.BaseType)
          if (type.ToDisplayString() == attribute) return true;
        return false;
      });

    private static IEnumerable<MetadataReference> FrameworkReferences()
    {
      var folder = Path.GetDirectoryName(typeof(object).Assembly.Location);
      var files = new[] { "mscorlib", "System", "System.Core", "System.Data", "System.Numerics", "System.Xml", "System.Xml.Linq", "Microsoft.CSharp" }
        .Select(name => Path.Combine(folder, name + ".dll"))
        .ToList();
      var facades = Path.Combine(folder, "Facades");
      if (Directory.Exists(facades)) files.AddRange(Directory.GetFiles(facades, "*.dll").OrderBy(file => file, StringComparer.Ordinal));
      return files.Where(File.Exists).Select(FileReference);
    }

    private static IEnumerable<MetadataReference> PackageReferences(string package) =>
      ourPackageFiles.TryGetValue(package, out var patterns)
        ? patterns.SelectMany(pattern => Directory.GetFiles(PackageFolder, pattern)).OrderBy(file => file, StringComparer.Ordinal).Select(FileReference)
        : Enumerable.Empty<MetadataReference>();

    private static MetadataReference FileReference(string file)
    {
      lock (ourFiles)
      {
        if (!ourFiles.TryGetValue(file, out var reference)) ourFiles[file] = reference = MetadataReference.CreateFromFile(file);
        return reference;
      }
    }
  }

  public class CoverageRun
  {
    private const string HitKey = "IdeShell.Execution.CoverageHit";

    public List<string> Errors { get; set; } = new List<string>();
    public List<StatementInfo> Statements { get; set; } = new List<StatementInfo>();
    public List<TestResult> Results { get; set; } = new List<TestResult>();

    public static CoverageRun Execute(List<SourceProject> projects, Func<CodeUnit, bool> admit, List<TestInfo> tests)
    {
      var run = new CoverageRun();
      var compilations = Roslyn.CompileAll(projects, out var errors);
      run.Errors.AddRange(errors);
      if (run.Errors.Count > 0) return run;

      // instrument and emit each project, references first, against the instrumented references
      var order = Roslyn.Closure(projects);
      var images = new Dictionary<string, byte[]>();
      foreach (var project in order)
      {
        var original = compilations[project.Name];
        var trees = new List<SyntaxTree>();
        foreach (var tree in original.SyntaxTrees)
        {
          var statements = Roslyn.Collect(original, tree, admit, run.Statements.Count);
          run.Statements.AddRange(statements.Select(statement => statement.Info));
          var root = new Instrumenter(statements.ToDictionary(statement => statement.Node, statement => statement.Info.Index)).Visit(tree.GetRoot());
          trees.Add(tree.WithRootAndOptions(root, tree.Options));
        }
        trees.Add(CSharpSyntaxTree.ParseText(
          "internal static class __CoverageHit\n{\n" +
          "  private static readonly System.Action<int> ourHit = (System.Action<int>)System.AppDomain.CurrentDomain.GetData(\"" + HitKey + "\");\n" +
          "  public static void Hit(int index) { if (ourHit != null) ourHit(index); }\n}\n", Roslyn.ParseOptions));
        var instrumented = Roslyn.Compile(project, trees, reference => MetadataReference.CreateFromImage(images[reference.Name]));
        using (var stream = new MemoryStream())
        {
          var result = instrumented.Emit(stream);
          run.Errors.AddRange(Roslyn.ErrorLines(project, result.Diagnostics));
          images[project.Name] = stream.ToArray();
        }
      }
      if (run.Errors.Count > 0) return run;

      // a new application domain for each run: Mono binds a reference to any loaded assembly of that name
      var setup = new AppDomainSetup
      {
        ApplicationBase = Roslyn.PackageFolder,
        ConfigurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile
      };
      var domain = AppDomain.CreateDomain("Coverage run", null, setup);
      try
      {
        var runner = (Runner)domain.CreateInstanceFromAndUnwrap(typeof(Runner).Assembly.Location, typeof(Runner).FullName, false,
          BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[0], null, null);
        runner.Load(order.Select(project => project.Name).ToArray(), order.Select(Roslyn.ModuleName).ToArray(), order.Select(project => images[project.Name]).ToArray());
        foreach (var test in tests)
        {
          var message = runner.Run(test.Project, test.Framework, test.ClassName, test.MethodName, out var hits);
          run.Results.Add(new TestResult { Test = test, Passed = message == null, Message = message, Hits = new HashSet<int>(hits) });
        }
      }
      finally
      {
        try
        {
          AppDomain.Unload(domain);
        }
        catch (CannotUnloadAppDomainException)
        {
          // a thread that a test started does not end: the domain stays, the results stand
        }
      }
      return run;
    }

    /// <summary>Loads a run's assemblies into its application domain and runs tests there by reflection.</summary>
    private class Runner : MarshalByRefObject
    {
      private readonly Dictionary<string, Assembly> myProjects = new Dictionary<string, Assembly>();
      private readonly Dictionary<string, Assembly> myModules = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);
      private readonly object myLock = new object();
      private HashSet<int> myHits;

      // lives as long as its domain, however long a test runs
      public override object InitializeLifetimeService() => null;

      public void Load(string[] projects, string[] modules, byte[][] images)
      {
        // what the tests write goes nowhere (the console of this domain only)
        Console.SetOut(TextWriter.Null);
        Console.SetError(TextWriter.Null);
        for (var i = 0; i < projects.Length; i++) myModules[modules[i]] = myProjects[projects[i]] = Assembly.Load(images[i]);
        AppDomain.CurrentDomain.AssemblyResolve += (sender, args) => myModules.TryGetValue(new AssemblyName(args.Name).Name, out var assembly) ? assembly : null;
        AppDomain.CurrentDomain.SetData(HitKey, new Action<int>(index => { lock (myLock) myHits?.Add(index); }));
      }

      /// <summary>Runs one test; null when it passed, else the exception's type and message.</summary>
      public string Run(string project, string framework, string className, string methodName, out int[] hits)
      {
        var executed = new HashSet<int>();
        lock (myLock) myHits = executed;
        string message = null;
        try
        {
          if (!myProjects.TryGetValue(project, out var assembly)) throw new InvalidOperationException("The project " + project + " is not in the run");
          RunTest(assembly, framework == "mstest", className, methodName);
        }
        catch (Exception exception)
        {
          message = Unwrap(exception).GetType().FullName + ": " + Unwrap(exception).Message;
        }
        lock (myLock)
        {
          myHits = null;
          hits = executed.ToArray();
        }
        return message;
      }

      private static void RunTest(Assembly assembly, bool mstest, string className, string methodName)
      {
        var type = assembly.GetTypes().FirstOrDefault(candidate => candidate.FullName.Replace('+', '.') == className)
                   ?? throw new InvalidOperationException("No class " + className);
        // The method is chosen by name and attribute alone. A Fact whose Skip is set, or an MSTest
        // method marked Ignore, runs here, whereas xunit and MSTest skip such tests without
        // running them.
        var method = type.GetMethods().FirstOrDefault(candidate => candidate.Name == methodName
                       && HasAttribute(candidate, mstest ? "Microsoft.VisualStudio.TestTools.UnitTesting.TestMethodAttribute" : "Xunit.FactAttribute"))
                     ?? throw new InvalidOperationException("No test method " + className + "." + methodName);
        var rows = method.GetParameters().Length == 0
          ? new List<object[]> { new object[0] }
          : method.GetCustomAttributes(true)
            .Where(attribute => mstest
              ? attribute.GetType().GetInterfaces().Any(face => face.FullName == "Microsoft.VisualStudio.TestTools.UnitTesting.ITestDataSource")
              : Derives(attribute.GetType(), "Xunit.Sdk.DataAttribute"))
            .SelectMany(attribute => (IEnumerable<object[]>)attribute.GetType().GetMethod("GetData", new[] { typeof(MethodInfo) }).Invoke(attribute, new object[] { method }))
            .ToList();
        if (rows.Count == 0) throw new InvalidOperationException("No data found for " + className + "." + methodName);

        // xunit: a new instance for each row, disposed after it; MSTest: test initialize and cleanup around it
        Exception failure = null;
        foreach (var row in rows)
        {
          try
          {
            // This needs a public parameterless constructor. xunit can also pass class fixtures,
            // collection fixtures or an ITestOutputHelper to a test class's constructor; here such
            // a class ends in an exception, which is reported as the test's failure.
            var instance = method.IsStatic ? null : Activator.CreateInstance(type);
            try
            {
              // Only TestInitialize and TestCleanup run, around each row. MSTest also runs
              // AssemblyInitialize and ClassInitialize methods before a class's first test, and
              // their cleanup counterparts afterwards; none of these run here.
              if (mstest) InvokeAll(type, "Microsoft.VisualStudio.TestTools.UnitTesting.TestInitializeAttribute", instance);
              // Any exception fails the row. MSTest instead counts a test as passed when it throws
              // the type named in its ExpectedException attribute.
              Invoke(method, instance, row);
            }
            finally
            {
              if (mstest) InvokeAll(type, "Microsoft.VisualStudio.TestTools.UnitTesting.TestCleanupAttribute", instance);
              (instance as IDisposable)?.Dispose();
            }
          }
          catch (Exception exception)
          {
            failure = failure ?? Unwrap(exception);
          }
        }
        // One result stands for all rows and carries only the first failure. xunit and MSTest
        // report each data row of a theory or DataRow test as a result of its own.
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
      }

      private static void InvokeAll(Type type, string attribute, object instance)
      {
        foreach (var method in type.GetMethods().Where(method => HasAttribute(method, attribute))) Invoke(method, instance, new object[0]);
      }

      private static void Invoke(MethodInfo method, object instance, object[] arguments)
      {
        // Only a returned Task is waited for. xunit also waits for an async void test to finish,
        // whereas here such a test counts as done when it first yields.
        try
        {
          (method.Invoke(instance, arguments) as Task)?.GetAwaiter().GetResult();
        }
        catch (TargetInvocationException exception)
        {
          ExceptionDispatchInfo.Capture(Unwrap(exception)).Throw();
        }
      }

      private static Exception Unwrap(Exception exception)
      {
        while (exception is TargetInvocationException && exception.InnerException != null) exception = exception.InnerException;
        return exception;
      }

      private static bool HasAttribute(MemberInfo member, string attribute) => member.GetCustomAttributes(true).Any(data => Derives(data.GetType(), attribute));

      private static bool Derives(Type type, string name)
      {
        for (; type != null; type = type.BaseType)
          if (type.FullName == name) return true;
        return false;
      }
    }

    /// <summary>Inserts a hit call before each counted statement and turns counted expression bodies into blocks.</summary>
    private class Instrumenter : CSharpSyntaxRewriter
    {
      private readonly Dictionary<SyntaxNode, int> myHits;

      public Instrumenter(Dictionary<SyntaxNode, int> hits)
      {
        myHits = hits;
      }

      public override SyntaxNode Visit(SyntaxNode node)
      {
        var visited = base.Visit(node);
        var arrow = (node as BaseMethodDeclarationSyntax)?.ExpressionBody ?? (node as LocalFunctionStatementSyntax)?.ExpressionBody
                    ?? (node as AccessorDeclarationSyntax)?.ExpressionBody ?? (node as PropertyDeclarationSyntax)?.ExpressionBody
                    ?? (node as IndexerDeclarationSyntax)?.ExpressionBody;
        if (arrow != null && myHits.TryGetValue(arrow, out var index)) return WithBody(visited, index);
        if (node is StatementSyntax && !(node.Parent is BlockSyntax) && !(node.Parent is SwitchSectionSyntax) && myHits.TryGetValue(node, out index))
          return SyntaxFactory.Block(Hit(index), (StatementSyntax)visited);
        return visited;
      }

      public override SyntaxNode VisitBlock(BlockSyntax node)
      {
        var visited = (BlockSyntax)base.VisitBlock(node);
        return visited.WithStatements(Insert(node.Statements, visited.Statements));
      }

      public override SyntaxNode VisitSwitchSection(SwitchSectionSyntax node)
      {
        var visited = (SwitchSectionSyntax)base.VisitSwitchSection(node);
        return visited.WithStatements(Insert(node.Statements, visited.Statements));
      }

      private SyntaxList<StatementSyntax> Insert(SyntaxList<StatementSyntax> original, SyntaxList<StatementSyntax> visited)
      {
        var statements = new List<StatementSyntax>();
        for (var i = 0; i < original.Count; i++)
        {
          if (myHits.TryGetValue(original[i], out var index)) statements.Add(Hit(index));
          statements.Add(visited[i]);
        }
        return SyntaxFactory.List(statements);
      }

      /// <summary>The expression body as a block: the hit call, then the expression returned, evaluated or thrown.</summary>
      private static SyntaxNode WithBody(SyntaxNode declaration, int index)
      {
        switch (declaration)
        {
          case MethodDeclarationSyntax method:
            return method.WithExpressionBody(null).WithSemicolonToken(default)
              .WithBody(Body(method.ExpressionBody, index, ReturnsNothing(method.ReturnType, method.Modifiers)));
          case LocalFunctionStatementSyntax function:
            return function.WithExpressionBody(null).WithSemicolonToken(default)
              .WithBody(Body(function.ExpressionBody, index, ReturnsNothing(function.ReturnType, function.Modifiers)));
          case BaseMethodDeclarationSyntax other:
            return other.WithExpressionBody(null).WithSemicolonToken(default)
              .WithBody(Body(other.ExpressionBody, index, other is ConstructorDeclarationSyntax || other is DestructorDeclarationSyntax));
          case AccessorDeclarationSyntax accessor:
            return accessor.WithExpressionBody(null).WithSemicolonToken(default)
              .WithBody(Body(accessor.ExpressionBody, index, !accessor.IsKind(SyntaxKind.GetAccessorDeclaration)));
          case PropertyDeclarationSyntax property:
            return property.WithExpressionBody(null).WithSemicolonToken(default).WithAccessorList(Getter(Body(property.ExpressionBody, index, false)));
          case IndexerDeclarationSyntax indexer:
            return indexer.WithExpressionBody(null).WithSemicolonToken(default).WithAccessorList(Getter(Body(indexer.ExpressionBody, index, false)));
          default:
            return declaration;
        }
      }

      private static BlockSyntax Body(ArrowExpressionClauseSyntax arrow, int index, bool returnsNothing)
      {
        var expression = arrow.Expression;
        var statement = expression is ThrowExpressionSyntax thrown ? SyntaxFactory.ThrowStatement(thrown.Expression)
          : returnsNothing ? SyntaxFactory.ExpressionStatement(expression)
          : (StatementSyntax)SyntaxFactory.ReturnStatement(expression);
        return SyntaxFactory.Block(Hit(index), statement);
      }

      private static AccessorListSyntax Getter(BlockSyntax body) =>
        SyntaxFactory.AccessorList(SyntaxFactory.SingletonList(SyntaxFactory.AccessorDeclaration(SyntaxKind.GetAccessorDeclaration, body)));

      private static bool ReturnsNothing(TypeSyntax type, SyntaxTokenList modifiers) =>
        type is PredefinedTypeSyntax predefined && predefined.Keyword.IsKind(SyntaxKind.VoidKeyword)
        || modifiers.Any(SyntaxKind.AsyncKeyword) && !(type is GenericNameSyntax || type is QualifiedNameSyntax qualified && qualified.Right is GenericNameSyntax);

      private static StatementSyntax Hit(int index) => SyntaxFactory.ParseStatement("global::__CoverageHit.Hit(" + index + ");");
    }
  }
}
