/*
 * Extension methods that attach NHibernate query-cache settings to LINQ queries. Any query that is
 * not an NhQueryable is returned unchanged.
 */
using System.Linq;
using NHibernate.Linq;

namespace Code.Data.NHibernate
{
    public static class NHibernateExtensions
    {
        /// <summary>
        /// This marks the query as cacheable and puts its results in the "default" cache region.
        /// </summary>
        public static IQueryable<TEntity> WithCaching<TEntity>(this IQueryable<TEntity> query)
        {
            if (query is NhQueryable<TEntity> nhQueryable)
            {
                return nhQueryable.WithOptions(o => o.SetCacheable(true).SetCacheRegion("default"));
            }
            return query;
        }

        /// <summary>
        /// This only sets the region and does not make the query cacheable, so pair it with
        /// caching.
        /// </summary>
        public static IQueryable<TEntity> WithCacheRegion<TEntity>(this IQueryable<TEntity> query, string region)
        {
            if (query is NhQueryable<TEntity> nhQueryable)
            {
                return nhQueryable.WithOptions(o => o.SetCacheRegion(region));
            }
            return query;
        }

        /// <summary>
        /// The cache mode controls how this query reads from and writes to the second-level cache.
        /// </summary>
        public static IQueryable<TEntity> WithCacheMode<TEntity>(this IQueryable<TEntity> query, global::NHibernate.CacheMode mode)
        {
            if (query is NhQueryable<TEntity> nhQueryable)
            {
                return nhQueryable.WithOptions(o => o.SetCacheMode(mode));
            }
            return query;
        }
    }
}
