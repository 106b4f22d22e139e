/*
 * Maps KanbanColumn entities to the kanbancolumns table using NHibernate's mapping-by-code. Each
 * column gets an id from a database sequence, belongs to a board through boardid, and holds a
 * lazily loaded bag of cards keyed by columnid. Column entities also take part in read-write
 * second-level caching.
 */
using NHibernate;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Code.Data.NHibernate
{
    public class KanbanColumnMapping : ClassMapping<KanbanColumn>
    {
        public KanbanColumnMapping()
        {
            Table("kanbancolumns");

            // Id
            Id(x => x.Id, map => {
                map.Column("id");
                // Ids are drawn from the kanbancolumns_id_seq sequence, so the database must
                // define that sequence.
                map.Generator(Generators.Sequence, g => {
                    g.Params(new { sequence = "kanbancolumns_id_seq" });
                });
                // An Id of 0 marks a column as never saved, so saving it issues an insert and
                // takes a new id from the sequence.
                map.UnsavedValue(0);
            });

            // Properties
            Property(x => x.Name, map => {
                map.Column("name");
                map.NotNullable(true);
                map.Length(100);
            });

            Property(x => x.Description, map => {
                map.Column("description");
                // StringClob stores the description as large text instead of a length-limited
                // string.
                map.Type(NHibernateUtil.StringClob);
            });

            Property(x => x.BoardId, map => {
                map.Column("boardid");
                map.NotNullable(true);
                // The Board relation below reads this same boardid column.
                map.Index("IX_KanbanColumns_BoardId");
            });

            Property(x => x.Position, map => {
                map.Column("position");
            });

            Property(x => x.CreatedAt, map => {
                map.Column("createdat");
                map.Type(NHibernateUtil.UtcDateTime);
            });

            Property(x => x.UpdatedAt, map => {
                map.Column("updatedat");
                map.Type(NHibernateUtil.UtcDateTime);
            });

            // Relations
            ManyToOne(x => x.Board, map => {
                // BoardId already writes boardid, so Insert(false) and Update(false) make this
                // relation read-only and keep the column from being written twice; to move a
                // column, set BoardId.
                map.Column("boardid");
                // If boardid has no matching board row, loading Board throws.
                map.NotFound(NotFoundMode.Exception);
                map.Fetch(FetchKind.Select);
                map.Lazy(LazyRelation.Proxy);
                map.Insert(false);
                map.Update(false);
            });

            Bag(x => x.Cards, map => {
                map.Key(k => k.Column("columnid"));
                // Saving, updating or deleting a column also cascades to its cards.
                map.Cascade(Cascade.All | Cascade.Remove);
                // With Inverse set, the card side writes columnid, so adding a card to Cards does
                // not by itself set its foreign key.
                map.Inverse(true);
                map.Lazy(CollectionLazy.Lazy);
            }, rel => rel.OneToMany());

            Cache(c => {
                // Read-write caching applies only when a second-level cache is configured.
                c.Usage(CacheUsage.ReadWrite);
            });
        }
    }
}
