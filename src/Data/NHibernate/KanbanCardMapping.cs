/*
 * Maps KanbanCard to the kanbancards table, storing its column and optional chat both as plain id
 * properties and as lazily loaded references over the same database columns. The ColumnId and
 * ChatId properties are what get written, while the Column and Chat references are read-only views
 * over those ids. Cards are marked for read-write second-level caching.
 */
using NHibernate;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Mapping.ByCode;
using NHibernate.Type;

namespace Code.Data.NHibernate
{
    public class KanbanCardMapping : ClassMapping<KanbanCard>
    {
        public KanbanCardMapping()
        {
            Table("kanbancards");

            Id(x => x.Id, map =>
            {
                map.Column("id");
                map.Generator(Generators.Sequence, g => g.Params(new { sequence = "kanbancards_id_seq" }));
                map.UnsavedValue(0);
            });

            Property(x => x.Description, map =>
            {
                map.Column("description");
                map.Type(NHibernateUtil.StringClob);
            });

            Property(x => x.ColumnId, map =>
            {
                map.Column("columnid");
                map.NotNullable(true);
#pragma warning disable CS0618
                // The obsolete Index call needs the CS0618 suppression; this index covers
                // columnid.
                map.Index("IX_KanbanCards_ColumnId");
#pragma warning restore CS0618
            });

            Property(x => x.Position, map =>
            {
                map.Column("position");
            });

            Property(x => x.Color, map =>
            {
                map.Column("color");
                // Color holds at most 7 characters, and Tags is one string of at most 1000.
                map.Length(7);
            });

            Property(x => x.Tags, map =>
            {
                map.Column("tags");
                map.Length(1000);
            });

            Property(x => x.ChatId, map =>
            {
                map.Column("chatid");
            });

            Property(x => x.CreatedAt, map =>
            {
                map.Column("createdat");
                map.Type(NHibernateUtil.UtcDateTime);
            });

            Property(x => x.UpdatedAt, map =>
            {
                map.Column("updatedat");
                map.Type(NHibernateUtil.UtcDateTime);
            });

            // Many-to-one relationship with Column
            ManyToOne(x => x.Column, map =>
            {
                map.Column("columnid");
                // If columnid points at a missing column row, loading the reference throws.
                map.NotFound(global::NHibernate.Mapping.ByCode.NotFoundMode.Exception);
                map.Fetch(global::NHibernate.Mapping.ByCode.FetchKind.Select);
                map.Lazy(global::NHibernate.Mapping.ByCode.LazyRelation.Proxy);
                // Insert and Update are off because ColumnId already writes columnid, so to move a
                // card you change ColumnId; assigning Column alone is not saved.
                map.Insert(false);
                map.Update(false);
            });

            // Many-to-one relationship with Chat (optional)
            ManyToOne(x => x.Chat, map =>
            {
                map.Column("chatid");
                // Unlike Column, a chatid that points at a missing chat gives a null Chat instead
                // of an error.
                map.NotFound(global::NHibernate.Mapping.ByCode.NotFoundMode.Ignore);
                map.Fetch(global::NHibernate.Mapping.ByCode.FetchKind.Select);
                map.Lazy(global::NHibernate.Mapping.ByCode.LazyRelation.Proxy);
                map.Insert(false);
                map.Update(false);
            });

            Cache(c => c.Usage(CacheUsage.ReadWrite));
        }
    }
}
