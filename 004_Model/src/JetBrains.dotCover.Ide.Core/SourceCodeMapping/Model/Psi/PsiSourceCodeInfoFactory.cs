/*
 * Builds a SourceCodeInfo for a tree node by walking up its parents until an enclosing type member
 * or type is reached. Local functions and lambdas met on the way are prepended to a
 * nested-function path, so the path runs from outermost to innermost. A lambda's Index is filled
 * in only when the next enclosing function is reached, as the number of anonymous methods that
 * precede it there. Lambdas in field initializers are attributed to a constructor of the same
 * static-ness. Interfaces, and members without a containing type, give null.
 */
using System;
using System.Linq;
using JetBrains.Common.SignatureDefinitions;
using JetBrains.Common.Util.Navigation;
using JetBrains.dotCover.Workspace.Contract;
using JetBrains.dotCover.Workspace.Contract.SourceCodeMapping;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.CSharp.DeclaredElements;
using JetBrains.ReSharper.Psi.CSharp.Tree;
using JetBrains.ReSharper.Psi.Tree;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.SourceCodeMapping.Model.Psi
{
  public static class PsiSourceCodeInfoFactory
  {
    public static SourceCodeInfo CreateSourceCodeInfoByTreeNode(ITreeNode treeNode)
    {
      // These values carry state between iterations: the path built so far, the most recent lambda
      // whose index is still pending, and that lambda's info.
      CustomEnumerable<NestedFunctionInfo> nestedFunctionInfos = null;
      IAnonymousMethod previousLambda = null;
      NestedFunctionInfo previousNestedFunctionInfo = null;

      for (var currentTreeNode = treeNode; currentTreeNode != null; currentTreeNode = currentTreeNode.Parent)
      {
        IDeclaredElement declaredElement = null;
        // For a declaration of several declarators, such as fields declared in one statement, the
        // first declarator stands for all of them.
        if (currentTreeNode is IMultipleDeclaration)
        {
          var multipleDeclaration = (IMultipleDeclaration) currentTreeNode;
          var multipleDeclarationMember = multipleDeclaration.Declarators.FirstOrDefault();
          if (multipleDeclarationMember != null)
          {
            declaredElement = multipleDeclarationMember.DeclaredElement;
          }
        }
        else if (currentTreeNode is IDeclaration)
        {
          declaredElement = ((IDeclaration) currentTreeNode).DeclaredElement;
        }
        if (declaredElement == null) continue;

        var localFunction = declaredElement as ILocalFunction;
        if (localFunction != null)
        {
          // A local function is identified by its signature and short name; its Index is left
          // unset.
          var nestedFunctionInfo = new NestedFunctionInfo
            {
              Signature = SignaturePresenter.Full.GetPresentation(localFunction.CreateMethodSignature()),
              ShortName = localFunction.ShortName
            };
          ProcessNestedFunction(ref previousLambda, localFunction, nestedFunctionInfo, ref previousNestedFunctionInfo, ref nestedFunctionInfos);
          continue;
        }
        var anonymousMethod = declaredElement as IAnonymousMethod;
        if (anonymousMethod != null)
        {
          // The MaxValue placeholder is replaced once an enclosing nested function, method,
          // constructor or field is reached. It stays if the walk ends at a property or a type
          // instead.
          var nestedFunctionInfo = new NestedFunctionInfo
            {
              Signature = SignaturePresenter.Full.GetPresentation(anonymousMethod.CreateMethodSignature()),
              Index = int.MaxValue
            };
          ProcessNestedFunction(ref previousLambda, anonymousMethod, nestedFunctionInfo, ref previousNestedFunctionInfo, ref nestedFunctionInfos);
          continue;
        }
        var typeElement = declaredElement as ITypeElement;
        if (typeElement != null)
        {
          if (typeElement is IInterface)
          {
            return null;
          }
          // Reaching a type before any member describes only the type, and any nested-function
          // path collected so far is dropped.
          return new SourceCodeInfo
            {
              AssemblyName = typeElement.GetAssemblyName(),
              FullyQualifiedTypeName = typeElement.GetFullClrName(),
            };
        }
        var typeMember = declaredElement as ITypeMember;
        // Declared elements that are neither nested functions, types nor type members, such as
        // locals, are skipped and the walk continues upward.
        if (typeMember == null) continue;
        {
          var containingType = typeMember.GetContainingType();
          if (containingType == null)
          {
            return null;
          }
          var typeMemberName = typeMember.ShortName;
          var explicitlyImplementedInterfaceSignature = typeMember.GetExplicitlyImplementedInterface();
          
          MethodSignature methodSignature = null;
          if (typeMember is IMethod || typeMember is IConstructor)
          {
            var function = (IFunction)typeMember;
            methodSignature = function.CreateMethodSignature();
            
            if (previousLambda != null)
            {
              if (function is IMethod)
              {
                previousNestedFunctionInfo.Index = PsiNestedFunctionSearcher.GetCountOfPrecedingAnonymousMethods(function, previousLambda);
              }
              else
              {
                var constructor = (IConstructor) function;

                // Field initializers do not run in a constructor with a this(...) initializer, so
                // counting starts at 0 there. Otherwise, field-initializer lambdas of the same
                // static-ness are counted first, and then those earlier in the body. For example,
                // two such field lambdas plus one earlier body lambda give Index 3.
                previousNestedFunctionInfo.Index = constructor.HasThisInitializer()
                                                     ? 0
                                                     : PsiNestedFunctionSearcher.GetCountOfAnonymousMethodsInFields(
                                                       containingType, previousNestedFunctionInfo.Signature,
                                                       SignaturePresenter.Full, constructor.IsStatic);
                
                previousNestedFunctionInfo.Index += PsiNestedFunctionSearcher.GetCountOfPrecedingAnonymousMethods(constructor, previousLambda);
              }
            }
          }
          else if (typeMember is IField)
          {
            if (previousLambda == null)
            {
              // A field reached without an enclosing lambda has no member name, so the info
              // describes only its type.
              typeMemberName = null;
            }
            else
            {
              // A lambda in a field initializer runs in a constructor, so the first declared
              // constructor with the field's static-ness is used. When there is none, the implicit
              // ".cctor" or ".ctor" name is used with a parameterless void signature.
              var cctor = 
                containingType
                  .Constructors
                  .FirstOrDefault(c => c.IsStatic == typeMember.IsStatic);
              if (cctor != null)
              {
                typeMemberName = cctor.ShortName;
                methodSignature = cctor.CreateMethodSignature();
              }
              else
              {
                typeMemberName = typeMember.IsStatic ? ".cctor" : ".ctor";
                methodSignature = CreateDefaultConstructorSignature(containingType);
              }

              // The index counts the lambdas that precede this one in field initializers of the
              // same static-ness.
              previousNestedFunctionInfo.Index =
                PsiNestedFunctionSearcher.GetCountOfPrecedingAnonymousMethodsInFields(containingType, previousLambda, typeMember.IsStatic);
            }
          }
          var result = new SourceCodeInfo
          {
            AssemblyName = containingType.GetAssemblyName(),
            FullyQualifiedTypeName = containingType.GetFullClrName(),
            TypeMemberName = typeMemberName,
            MethodSignature = SignaturePresenter.Full.GetPresentation(methodSignature),
            NestedFunctionsPath = nestedFunctionInfos
          };
           
          // This is set only for explicit interface implementations and records the implemented
          // interface's type signature.
          if (explicitlyImplementedInterfaceSignature != null)
          {
            result.ExplicitlyImplementedInterfaceSignature =
              SignaturePresenter.Full.GetPresentation(explicitlyImplementedInterfaceSignature.CreateTypeSignature());
          }
          return result;
        }
      }
      return null;
    }

    private static void ProcessNestedFunction(
      ref IAnonymousMethod previousLambda,
      IParametersOwner nestedFunction,
      NestedFunctionInfo nestedFunctionInfo,
      ref NestedFunctionInfo previousNestedFunctionInfo,
      ref CustomEnumerable<NestedFunctionInfo> nestedFunctionInfos)
    {
      // The enclosing nested function fixes the pending lambda's index, counted within that
      // function's own body.
      if (previousLambda != null)
      {
        previousNestedFunctionInfo.Index = PsiNestedFunctionSearcher.GetCountOfPrecedingAnonymousMethods(nestedFunction, previousLambda);
      }
      if (nestedFunctionInfos == null)
      {
        nestedFunctionInfos = new CustomEnumerable<NestedFunctionInfo>();
      }
      // Inserting at 0 makes the outermost function come first, because the walk moves outward.
      nestedFunctionInfos.Insert(0, nestedFunctionInfo);
      // For a local function the cast yields null, so a local function never receives an index
      // from an outer function.
      previousLambda = nestedFunction as IAnonymousMethod;
      previousNestedFunctionInfo = nestedFunctionInfo;
    }
    
    /// <summary>
    /// Builds the signature of a parameterless void constructor of the containing type, used when
    /// no declared constructor matches.
    /// </summary>
    private static MethodSignature CreateDefaultConstructorSignature(ITypeElement containingType)
    {
      return new MethodSignature(
        new Getter<FunctionSignature>(()=> new FunctionSignature(
          new Getter<TypeSignature>(()=> containingType.Module.GetPredefinedType().Void.CreateTypeSignature()),
          new Getter<ParameterSignature[]>(()=>EmptyArray<ParameterSignature>.Instance))),
        new Getter<string[]>(()=> EmptyArray<string>.Instance),
        new Getter<TypeInfoSignature>(()=> containingType.CreateTypeInfoSignature()));
    }

    /// <summary>
    /// Get runs the delegate on every call and caches nothing, so each part of the signature is
    /// computed only when it is requested.
    /// </summary>
    private class Getter<T> : IGetter<T>
    {
      private readonly Func<T> myGetter;

      public Getter(Func<T> getter)
      {
        myGetter = getter;
      }

      public T Get()
      {
        return myGetter();
      }
    }
  }
}
