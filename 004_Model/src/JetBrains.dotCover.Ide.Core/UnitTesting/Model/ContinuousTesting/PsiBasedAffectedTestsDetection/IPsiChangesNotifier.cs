/*
 * Subscribes a callback to PsiChange notifications for as long as the given lifetime lasts.
 */
using System;
using JetBrains.DataFlow;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.PsiBasedAffectedTestsDetection
{
  public interface IPsiChangesNotifier
  {
    void Advice(Lifetime lifetime, Action<PsiChange> onChange);
  }
}
