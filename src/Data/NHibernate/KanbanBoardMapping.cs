/*
 * Maps KanbanBoard to the kanbanboards table and links each board to its columns through a lazily
 * loaded one-to-many collection keyed by boardid, with read-write second-level caching.
 */
using NHibernate;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Mapping.ByCode;
using NHibernate.Type;

namespace Code.Data.NHibernate
{
    public class KanbanBoardMapping : ClassMapping<KanbanBoard>
    {
        public KanbanBoardMapping()
        {
            Table("kanbanboards");

            Id(x => x.Id, map =>
            {
                map.Column("id");
                map.Generator(Generators.Sequence, g => g.Params(new { sequence = "kanbanboards_id_seq" }));
                // An Id of 0 marks an unsaved board, which is inserted with the next value of
                // kanbanboards_id_seq.
                map.UnsavedValue(0);
            });

            Property(x => x.Name, map =>
            {
                map.Column("name");
                map.NotNullable(true);
                map.Length(200);
#pragma warning disable CS0618
                // The Index call on a property mapper is marked obsolete, so warning CS0618 is
                // suppressed around it; the index only takes effect when the schema is generated
                // from this mapping.
                map.Index("IX_KanbanBoards_Name");
#pragma warning restore CS0618
            });

            Property(x => x.Description, map =>
            {
                map.Column("description");
                map.Type(NHibernateUtil.StringClob);
            });

            Property(x => x.Position, map =>
            {
                map.Column("position");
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

            // One-to-many relationship with Columns
            Bag(x => x.Columns, map =>
            {
                map.Key(k => k.Column("boardid"));
                map.Cascade(global::NHibernate.Mapping.ByCode.Cascade.All | global::NHibernate.Mapping.ByCode.Cascade.Remove);
                // Because the collection is inverse, the board does not write boardid itself; the
                // column side's mapping writes it.
                map.Inverse(true);
                // Columns load on first access, which needs the session that loaded the board to
                // still be open.
                map.Lazy(global::NHibernate.Mapping.ByCode.CollectionLazy.Lazy);
            }, rel => rel.OneToMany());

            Cache(c => c.Usage(CacheUsage.ReadWrite));
        }
    }
}
