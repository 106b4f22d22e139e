/*
 * Opens NHibernate sessions against either PostgreSQL or SQLite, choosing the database from the
 * connection string's text. The constructor builds one session factory, and every session,
 * stateless session and query-cache eviction goes through it. Building it sets the dialect, driver
 * and cache settings and compiles every exported mapping class from the mapping assembly. For
 * SQLite, sequence id generators in the compiled mapping are rewritten to a table-based generator
 * before the mapping is added to the configuration.
 */
using System.Linq;
using System.Reflection;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Mapping.ByCode;
using NHibernate.Cfg.MappingSchema;
using Code.Services;

namespace Code.Data.NHibernate;

public class NHibernateSessionProvider : ISessionProvider
{
    private readonly ISessionFactory _sessionFactory;
    private readonly string _connectionString;
    /// <summary>
    /// Decided once in the constructor, before the factory is built, because the dialect, driver
    /// and generator rewrite all read it.
    /// </summary>
    private readonly bool _usePostgres;

    public NHibernateSessionProvider(string connectionString)
    {
        _connectionString = connectionString;
        // A string starting with "Host=" or "Server=", or containing "postgresql", selects
        // PostgreSQL; anything else, such as "Data Source=app.db", selects SQLite.
        _usePostgres = connectionString.StartsWith("Host=") || connectionString.StartsWith("Server=") ||
                       connectionString.Contains("postgresql");
        // Must run after both fields above are set, since the build reads them.
        _sessionFactory = BuildSessionFactory();
    }

    private ISessionFactory BuildSessionFactory()
    {
        var configuration = new Configuration();

        configuration.DataBaseIntegration(x =>
        {
            x.ConnectionString = _connectionString;

            if (_usePostgres)
            {
                x.Dialect<global::NHibernate.Dialect.PostgreSQLDialect>();
                x.Driver<global::NHibernate.Driver.NpgsqlDriver>();
            }
            else
            {
                x.Dialect<global::NHibernate.Dialect.SQLiteDialect>();
                x.Driver<global::NHibernate.Driver.SQLite20Driver>();
            }

            x.LogSqlInConsole = false;
        });

        // Enable second-level caching for optimal performance
        configuration.SetProperty("cache.provider_class",
            "NHibernate.Caches.CoreMemoryCache.CoreMemoryCacheProvider, NHibernate.Caches.CoreMemoryCache");

        configuration.SetProperty("cache.use_second_level_cache", "true");
        configuration.SetProperty("cache.use_query_cache", "true");
        configuration.SetProperty("cache.query_cache_factory", "NHibernate.Cache.StandardQueryCacheFactory, NHibernate");
        configuration.SetProperty("cache.default_expiration", "3600"); // 1 hour default
        configuration.SetProperty("cache.use_minimal_puts", "false"); // For better read performance
        // Binds the contextual session to the web context.
        configuration.SetProperty("current_session_context_class", "web");
        configuration.SetProperty("hbm2ddl.auto", "none"); // Disable automatic schema updates

        var mapper = new ModelMapper();

        // Add all mapping classes from the assembly
        mapper.AddMappings(typeof(ChatMapping).Assembly.GetExportedTypes());

        // Yields a single HbmMapping that can still be edited before it is handed to the
        // configuration.
        var mapping = mapper.CompileMappingForAllExplicitlyAddedEntities();

        // Transform sequence to table generator for SQLite
        if (!_usePostgres)
        {
            // Must come before AddMapping, because changes made to the mapping after it has been
            // added are not picked up.
            TransformSequenceToTableGenerator(mapping);
        }

        configuration.AddMapping(mapping);

        return configuration.BuildSessionFactory();
    }

    public ISession OpenSession()
    {
        return _sessionFactory.OpenSession();
    }

    public IStatelessSession OpenStatelessSession()
    {
        return _sessionFactory.OpenStatelessSession();
    }

    /// <summary>
    /// Removes every cached query result, but cached entities stay in the second-level cache.
    /// </summary>
    public void ClearQueryCache()
    {
        // Evict all cached queries
        _sessionFactory.EvictQueries();
    }

    /// <summary>
    /// Works on the compiled mapping in place and only on root classes.
    /// </summary>
    private void TransformSequenceToTableGenerator(HbmMapping mapping)
    {
        if (mapping.RootClasses == null)
            return;

        foreach (var rootClass in mapping.RootClasses)
        {
            if (rootClass.Id?.generator != null)
            {
                var generatorClass = rootClass.Id.generator.@class;
                // Matches NHibernate's "sequence" generator and any generator class whose name
                // contains it.
                if (generatorClass == "sequence" || generatorClass.Contains("sequence"))
                {
                    // Transform to custom Int32TableGenerator
                    rootClass.Id.generator.@class =
                        $"Code.Data.NHibernate.Int32TableGenerator, {Assembly.GetEntryAssembly()?.GetName().Name ?? BrandService.Current.CurrentBrand.ExeName}";

                    // Get the original sequence name
                    var originalSequence = rootClass.Id.generator.param?
                        .FirstOrDefault(p => p.name == "sequence")?.Text?.FirstOrDefault() ?? $"{rootClass.table}_id_seq";

                    // Clear existing params and set new ones
                    rootClass.Id.generator.param = new[]
                    {
                        new HbmParam { name = "table", Text = new[] { $"{originalSequence}_table" } },
                        new HbmParam { name = "column", Text = new[] { "next_val" } },
                    };
                }
            }
        }
    }
}
