/*
 * Maps Commit onto the commits table, with indexes on the hash, repo and chatid columns for
 * lookups by those values. A commit saved with Id 0 gets its id from a database sequence. The
 * chatid column is written only through the ChatId property, and rows are kept in the second-level
 * cache in read-write mode.
 */
using NHibernate;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Type;

namespace Code.Data.NHibernate;

/// <summary>
/// NHibernate mapping for the Commit entity
/// </summary>
public class CommitMapping : ClassMapping<Commit>
{
    public CommitMapping()
    {
        Table("commits");

        Id(x => x.Id, map =>
        {
            map.Column("id");
            map.Generator(global::NHibernate.Mapping.ByCode.Generators.Sequence,
                g => g.Params(new { sequence = "commits_id_seq" })); // PostgreSQL sequence
            map.UnsavedValue(0); // Treat 0 as unsaved
        });

        Property(x => x.Hash, map =>
        {
            map.Column("hash");
            map.NotNullable(true);
            map.Length(40);
            map.Index("IX_Commits_Hash");
        });

        Property(x => x.Message, map =>
        {
            map.Column("message");
            map.NotNullable(true);
            map.Length(500);
        });

        Property(x => x.Date, map =>
        {
            map.Column("date");
            map.NotNullable(true);
            map.Type(NHibernateUtil.UtcDateTime);
        });

        Property(x => x.Repo, map =>
        {
            map.Column("repo");
            map.NotNullable(true);
            map.Length(20);
            map.Index("IX_Commits_Repo");
        });

        Property(x => x.ChatId, map =>
        {
            map.Column("chatid");
            // The column allows null, so a commit need not belong to a chat.
            map.NotNullable(false);
            map.Index("IX_Commits_ChatId");
        });

        Property(x => x.CreatedAt, map =>
        {
            map.Column("createdat");
            map.Type(NHibernateUtil.UtcDateTime);
        });

        Property(x => x.BranchName, map =>
        {
            map.Column("branchname");
            map.NotNullable(false);
            map.Length(100);
        });

        ManyToOne(x => x.Chat, map =>
        {
            map.Column("chatid");
            // When chatid is null or points at a missing chat, Chat is left null rather than the
            // load throwing.
            map.NotFound(NotFoundMode.Ignore);
            map.Fetch(FetchKind.Select);
            map.Lazy(LazyRelation.Proxy);
            map.Insert(false);
            // Insert and update are off because ChatId already writes chatid, which leaves this
            // reference read-only.
            map.Update(false);
        });

        Cache(c => { c.Usage(CacheUsage.ReadWrite); });
    }
}
