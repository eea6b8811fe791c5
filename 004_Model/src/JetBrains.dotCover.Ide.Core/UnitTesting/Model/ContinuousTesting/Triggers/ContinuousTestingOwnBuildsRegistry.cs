/*
 * Records the request ids of builds that continuous testing started, so the build trigger can
 * ignore them. Each id is added on registration and removed when the request's lifetime ends. A
 * lock on the set guards every access.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Util;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Features.SolutionBuilders;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.Triggers
{
  [SolutionComponent]
  internal class ContinuousTestingOwnBuildsRegistry : IContinuousTestingOwnBuildsRegistry
  {
    [NotNull]
    private readonly ISet<Guid> myOwnBuilds = new JetHashSet<Guid>();

    public void RegisterBuild([NotNull] SolutionBuilderRequest solutionBuilderRequest)
    {
      lock (myOwnBuilds)
      {
        myOwnBuilds.Add(solutionBuilderRequest.RequestId);
      }

      // Tying removal to the request lifetime means IsOwnBuild returns false for that request once
      // its lifetime has ended.
      solutionBuilderRequest.Lifetime.AddAction(() =>
      {
        lock (myOwnBuilds)
        {
          myOwnBuilds.Remove(solutionBuilderRequest.RequestId);
        }
      });
    }

    public bool IsOwnBuild([NotNull] SolutionBuilderRequest solutionBuilderRequest)
    {
      lock (myOwnBuilds)
      {
        return myOwnBuilds.Contains(solutionBuilderRequest.RequestId);
      }
    }
  }
}
