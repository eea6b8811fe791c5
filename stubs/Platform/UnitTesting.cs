// Stand-in for the IDE platform's unit-test framework (JetBrains.ReSharper.UnitTestFramework): sessions.
using System;
using System.Collections.Generic;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;

namespace JetBrains.ReSharper.UnitTestFramework.Session
{
  public interface IUnitTestSession
  {
    string Id { get; }
    Lifetime Lifetime { get; }
    IProperty<string> Name { get; }
  }
}

namespace JetBrains.ReSharper.UnitTestFramework
{
  using JetBrains.ReSharper.UnitTestFramework.Session;

  public interface IUnitTestSessionRepository
  {
    ISignal<IUnitTestSession> SessionCreated { get; }
    ISignal<IUnitTestSession> SessionDestroyed { get; }
    ISignal<IEnumerable<IUnitTestSession>> SessionsLoaded { get; }
  }

  [SolutionComponent]
  public class UnitTestSessionRepository : IUnitTestSessionRepository
  {
    public UnitTestSessionRepository(Lifetime lifetime)
    {
      SessionCreated = new Signal<IUnitTestSession>(lifetime, "UnitTestSessionRepository.SessionCreated");
      SessionDestroyed = new Signal<IUnitTestSession>(lifetime, "UnitTestSessionRepository.SessionDestroyed");
      SessionsLoaded = new Signal<IEnumerable<IUnitTestSession>>(lifetime, "UnitTestSessionRepository.SessionsLoaded");
    }

    public ISignal<IUnitTestSession> SessionCreated { get; }
    public ISignal<IUnitTestSession> SessionDestroyed { get; }
    public ISignal<IEnumerable<IUnitTestSession>> SessionsLoaded { get; }
  }
}
