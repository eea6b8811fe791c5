// Stand-in for the coverage engine's source code mapping: method signatures of PSI elements, the numbering of nested functions
// (JetBrains.Common.*), and the code location that the IDE hands the engine to find a coverage tree node
// (JetBrains.dotCover.Workspace.Contract.*). A signature is written as the engine's coverage tree names a method after its
// name: its type parameters and its parameters' types, "<T>(int, ref string)".
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Common.SignatureDefinitions;
using JetBrains.dotCover.Workspace.Contract.CoverageTree;
using JetBrains.dotCover.Workspace.Contract.UnitTesting;
using JetBrains.ReSharper.Psi;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace JetBrains.Common.SignatureDefinitions
{
  public interface IGetter<out T>
  {
    T Get();
  }

  /// <summary>A type as the engine writes it.</summary>
  public class TypeSignature
  {
    public TypeSignature(string name) { Name = name; }
    public string Name { get; }
  }

  public class ParameterSignature
  {
    public ParameterSignature(string modifier, TypeSignature type)
    {
      Modifier = modifier;
      Type = type;
    }

    /// <summary>"ref ", "out ", "in " or "".</summary>
    public string Modifier { get; }
    public TypeSignature Type { get; }
  }

  /// <summary>The type that holds a method: its CLR name.</summary>
  public class TypeInfoSignature
  {
    public TypeInfoSignature(string clrName) { ClrName = clrName; }
    public string ClrName { get; }
  }

  public class FunctionSignature
  {
    public FunctionSignature(IGetter<TypeSignature> returnType, IGetter<ParameterSignature[]> parameters)
    {
      ReturnType = returnType;
      Parameters = parameters;
    }

    public IGetter<TypeSignature> ReturnType { get; }
    public IGetter<ParameterSignature[]> Parameters { get; }
  }

  public class MethodSignature
  {
    public MethodSignature(IGetter<FunctionSignature> function, IGetter<string[]> typeParameters, IGetter<TypeInfoSignature> containingType)
    {
      Function = function;
      TypeParameters = typeParameters;
      ContainingType = containingType;
    }

    public IGetter<FunctionSignature> Function { get; }
    public IGetter<string[]> TypeParameters { get; }
    public IGetter<TypeInfoSignature> ContainingType { get; }
  }

  public class SignaturePresenter
  {
    public static readonly SignaturePresenter Full = new SignaturePresenter();

    /// <summary>The type parameters and the parameters, as the coverage tree writes them after a method's name.</summary>
    public string GetPresentation(MethodSignature signature)
    {
      if (signature == null) return null;
      var typeParameters = signature.TypeParameters.Get();
      return (typeParameters.Length == 0 ? "" : "<" + string.Join(", ", typeParameters) + ">") + "(" +
        string.Join(", ", signature.Function.Get().Parameters.Get().Select(parameter => parameter.Modifier + parameter.Type.Name)) + ")";
    }

    public string GetPresentation(TypeSignature signature) => signature?.Name;
  }
}

namespace JetBrains.Common.Util.Navigation
{
  /// <summary>The signatures of the PSI's declared elements (read from their Roslyn symbols).</summary>
  public static class PsiSignatures
  {
    public static MethodSignature CreateMethodSignature(this IParametersOwner function) => Signature((IMethodSymbol) ((PsiElement) function).Symbol);

    public static TypeSignature CreateTypeSignature(this IType type) => new TypeSignature(((PsiType) type).Symbol.ToDisplayString());

    public static TypeInfoSignature CreateTypeInfoSignature(this ITypeElement type) => new TypeInfoSignature(type.GetFullClrName());

    internal static MethodSignature Signature(IMethodSymbol method)
    {
      string Name(ITypeSymbol type) => type.ToDisplayString(SymbolDisplayFormat.MinimallyQualifiedFormat);
      var parameters = method.Parameters.Select(parameter => new ParameterSignature(
        parameter.RefKind == RefKind.Ref ? "ref " : parameter.RefKind == RefKind.Out ? "out " : parameter.RefKind == RefKind.In ? "in " : "",
        new TypeSignature(Name(parameter.Type)))).ToArray();
      return new MethodSignature(
        new Getter<FunctionSignature>(() => new FunctionSignature(new Getter<TypeSignature>(() => new TypeSignature(Name(method.ReturnType))), new Getter<ParameterSignature[]>(() => parameters))),
        new Getter<string[]>(() => method.TypeParameters.Select(parameter => parameter.Name).ToArray()),
        new Getter<TypeInfoSignature>(() => new TypeInfoSignature(method.ContainingType?.ToDisplayString())));
    }

    private class Getter<T> : IGetter<T>
    {
      private readonly Func<T> myGet;
      public Getter(Func<T> get) { myGet = get; }
      public T Get() => myGet();
    }
  }

  /// <summary>Numbers the anonymous methods of a function (or of a type's field initializers) in the order of their text; the
  /// engine's coverage tree here holds a nested function's statements in the method that declares it.</summary>
  public static class PsiNestedFunctionSearcher
  {
    private static SyntaxNode Syntax(IDeclaredElement element) => ((PsiElement) element).Symbol.DeclaringSyntaxReferences.First().GetSyntax();

    /// <summary>The anonymous methods below a node that no other nested function holds.</summary>
    private static IEnumerable<AnonymousFunctionExpressionSyntax> Lambdas(SyntaxNode node) =>
      node.DescendantNodes(child => child == node || !(child is AnonymousFunctionExpressionSyntax || child is LocalFunctionStatementSyntax))
        .OfType<AnonymousFunctionExpressionSyntax>();

    private static IEnumerable<AnonymousFunctionExpressionSyntax> LambdasInFields(ITypeElement type, bool isStatic) =>
      ((PsiElement) type).Symbol.DeclaringSyntaxReferences.Select(reference => reference.GetSyntax()).OfType<TypeDeclarationSyntax>()
        .SelectMany(declaration => declaration.Members.OfType<FieldDeclarationSyntax>())
        .Where(field => field.Modifiers.Any(modifier => modifier.Text == "static" || modifier.Text == "const") == isStatic)
        .SelectMany(field => Lambdas(field));

    public static int GetCountOfPrecedingAnonymousMethods(IParametersOwner owner, IAnonymousMethod lambda) =>
      Lambdas(Syntax(owner)).Count(candidate => candidate.SpanStart < Syntax(lambda).SpanStart);

    public static int GetCountOfAnonymousMethodsInFields(ITypeElement type, string lambdaSignature, SignaturePresenter presenter, bool isStatic)
    {
      var model = ((PsiElement) type).File.Compilation;
      return LambdasInFields(type, isStatic).Count(lambda =>
        model.GetSemanticModel(lambda.SyntaxTree).GetSymbolInfo(lambda).Symbol is IMethodSymbol method &&
        presenter.GetPresentation(PsiSignatures.Signature(method)) == lambdaSignature);
    }

    public static int GetCountOfPrecedingAnonymousMethodsInFields(ITypeElement type, IAnonymousMethod lambda, bool isStatic) =>
      LambdasInFields(type, isStatic).Count(candidate => candidate.SpanStart < Syntax(lambda).SpanStart);
  }
}

namespace JetBrains.dotCover.Workspace.Contract
{
  public class NestedFunctionInfo
  {
    public string Signature { get; set; }
    public string ShortName { get; set; }
    public int Index { get; set; }

    public override bool Equals(object obj) => obj is NestedFunctionInfo other && other.Signature == Signature && other.ShortName == ShortName && other.Index == Index;
    public override int GetHashCode() => (Signature ?? "").GetHashCode() ^ Index;
  }
}

namespace JetBrains.dotCover.Workspace.Contract.SourceCodeMapping
{
  /// <summary>A place in the code, as the IDE names it: the assembly, the type's CLR name and the member with its signature.</summary>
  public class SourceCodeInfo
  {
    public string AssemblyName { get; set; }
    public string FullyQualifiedTypeName { get; set; }
    public string TypeMemberName { get; set; }
    public string MethodSignature { get; set; }
    public JetBrains.Util.CustomEnumerable<NestedFunctionInfo> NestedFunctionsPath { get; set; }
    public string ExplicitlyImplementedInterfaceSignature { get; set; }

    public override bool Equals(object obj) => obj is SourceCodeInfo other && other.AssemblyName == AssemblyName &&
      other.FullyQualifiedTypeName == FullyQualifiedTypeName && other.TypeMemberName == TypeMemberName && other.MethodSignature == MethodSignature &&
      Equals(other.NestedFunctionsPath, NestedFunctionsPath) && other.ExplicitlyImplementedInterfaceSignature == ExplicitlyImplementedInterfaceSignature;

    public override int GetHashCode() => (FullyQualifiedTypeName ?? "").GetHashCode() ^ (TypeMemberName ?? "").GetHashCode();

    public override string ToString() => AssemblyName + ": " + FullyQualifiedTypeName + (TypeMemberName == null ? "" : "." + TypeMemberName + MethodSignature);
  }

  public interface ISourceCodeToCoverageTreeMapper
  {
    CoverageNodeId TryFindCoverageNode(SourceCodeInfo sourceCodeInfo);
  }
}

namespace JetBrains.dotCover.Workspace.Contract.CoverageTreeReverseCoverage
{
  public interface ICoverageTreeReverseCoverageProvider
  {
    IEnumerable<UnitTestSessionTestId> GetTestsCoveringNode(CoverageNodeId nodeId);
  }
}

namespace JetBrains.dotCover.DataAccess.Sessions.Interchange
{
  /// <summary>The engine's session data interchange; the plug-in only imports its namespace.</summary>
  public class SessionsInterchangeNamespace { }
}
