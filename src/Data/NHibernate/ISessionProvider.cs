using NHibernate;
using IStatelessSession = NHibernate.IStatelessSession;

namespace Code.Data.NHibernate;

/// <summary>
/// Abstraction for opening NHibernate sessions and clearing the query cache.
/// </summary>
public interface ISessionProvider
{
    ISession OpenSession();
    /// <summary>
    /// Stateless sessions have no first-level cache and no change tracking.
    /// </summary>
    IStatelessSession OpenStatelessSession();
    void ClearQueryCache();
}
