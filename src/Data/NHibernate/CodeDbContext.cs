/*
 * Wraps one NHibernate session behind members shaped like an EF Core context: a queryable set per
 * entity, Add, Update and Remove that queue work in the session, and SaveChanges that flushes it.
 * Queued changes reach the database when SaveChanges or SaveChangesAsync is called, or when the
 * session flushes on its own. The constructor used decides ownership: a session opened from the
 * provider is disposed with the context, while a session passed in is left to the caller.
 */
using NHibernate;

namespace Code.Data.NHibernate;

/// <summary>
/// NHibernate version of CodeDbContext that provides an EF Core-like interface
/// but uses NHibernate session internally.
/// </summary>
public class CodeDbContext : IDisposable
{
    private readonly ISession _session;
    /// <summary>
    /// True only when this context opened the session itself, so Dispose never closes a shared
    /// session under its other users.
    /// </summary>
    private readonly bool _ownsSession;

    public CodeDbContext(ISessionProvider sessionProvider)
    {
        _session = sessionProvider.OpenSession();
        _ownsSession = true;
    }

    public CodeDbContext(ISession session)
    {
        _session = session;
        _ownsSession = false;
    }

    public ISession Session => _session;

    // DbSet equivalents
    // Use WithCaching<T>() to enable query caching
    public IQueryable<Chat> Chats => _session.Query<Chat>().WithCaching<Chat>();
    public IQueryable<ChatMessage> ChatMessages => _session.Query<ChatMessage>().WithCaching<ChatMessage>();
    public IQueryable<MessageQueue> MessageQueues => _session.Query<MessageQueue>().WithCaching<MessageQueue>();
    public IQueryable<KanbanBoard> KanbanBoards => _session.Query<KanbanBoard>().WithCaching<KanbanBoard>();
    public IQueryable<KanbanColumn> KanbanColumns => _session.Query<KanbanColumn>().WithCaching<KanbanColumn>();
    public IQueryable<KanbanCard> KanbanCards => _session.Query<KanbanCard>().WithCaching<KanbanCard>();
    public IQueryable<Permission> Permissions => _session.Query<Permission>().WithCaching<Permission>();
    public IQueryable<DatabaseSetting> Settings => _session.Query<DatabaseSetting>().WithCaching<DatabaseSetting>();
    public IQueryable<Commit> Commits => _session.Query<Commit>().WithCaching<Commit>();

    // Non-caching versions for when you need fresh data (e.g., after inserts/updates)
    public IQueryable<Chat> ChatsNoCache => _session.Query<Chat>();
    public IQueryable<ChatMessage> ChatMessagesNoCache => _session.Query<ChatMessage>();
    public IQueryable<MessageQueue> MessageQueuesNoCache => _session.Query<MessageQueue>();
    public IQueryable<KanbanBoard> KanbanBoardsNoCache => _session.Query<KanbanBoard>();
    public IQueryable<KanbanColumn> KanbanColumnsNoCache => _session.Query<KanbanColumn>();
    public IQueryable<KanbanCard> KanbanCardsNoCache => _session.Query<KanbanCard>();
    public IQueryable<Permission> PermissionsNoCache => _session.Query<Permission>();
    public IQueryable<DatabaseSetting> SettingsNoCache => _session.Query<DatabaseSetting>();
    public IQueryable<Commit> CommitsNoCache => _session.Query<Commit>();

    // SaveChangesAsync equivalent
    public Task<int> SaveChangesAsync()
    {
        // This runs synchronously and returns an already completed task. In both save methods the
        // 1 is a constant, not a count of written rows.
        _session.Flush();
        return Task.FromResult(1); // NHibernate doesn't return row counts like EF Core
    }

    // SaveChanges equivalent
    public int SaveChanges()
    {
        _session.Flush();
        return 1;
    }

    // Add equivalent
    public void Add<T>(T entity) where T : class
    {
        // Save assigns the identifier at once, which with the sequence generators in these
        // mappings means the next sequence value, while the INSERT waits for the next flush.
        _session.Save(entity);
    }

    // Update equivalent
    public void Update<T>(T entity) where T : class
    {
        // Attaches a detached entity so that its state is written as an UPDATE at the next flush.
        _session.Update(entity);
    }

    // Remove equivalent
    public void Remove<T>(T entity) where T : class
    {
        _session.Delete(entity);
    }

    // RemoveRange equivalent
    public void RemoveRange<T>(IEnumerable<T> entities) where T : class
    {
        foreach (T entity in entities) _session.Delete(entity);
    }

    // Find equivalent (FindAsync equivalent)
    public T? Find<T>(object id) where T : class
    {
        // Get returns null when no row has this id.
        return _session.Get<T>(id);
    }

    public Task<T?> FindAsync<T>(object id, CancellationToken cancellationToken = default) where T : class
    {
        return Task.FromResult(_session.Get<T>(id));
    }

    public void Dispose()
    {
        if (_ownsSession) _session?.Dispose();
    }
}
