/*
 * Maps Permission to the "permissions" table, with a sequence id, two required string columns, an
 * allowed flag and UTC timestamps. Entities are cached read-write in the second-level cache.
 */
using NHibernate;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Code.Data.NHibernate;

public class PermissionMapping : ClassMapping<Permission>
{
    public PermissionMapping()
    {
        Table("permissions");

        Id(x => x.Id, map =>
        {
            map.Column("id");
            // On SQLite the provider rewrites this to the table "permissions_id_seq_table".
            map.Generator(Generators.Sequence, g => g.Params(new { sequence = "permissions_id_seq" }));
            // An Id of 0 marks an unsaved entity, so saving it inserts a new row.
            map.UnsavedValue(0);
        });

        Property(x => x.ToolName, map =>
        {
            map.Column("toolname");
            map.NotNullable(true);
            map.Length(100);
        });

        Property(x => x.Command, map =>
        {
            map.Column("command");
            map.NotNullable(true);
            map.Length(500);
        });

        // No not-null rule is set here, unlike the two string columns.
        Property(x => x.Allowed, map =>
        {
            map.Column("allowed");
        });

        Property(x => x.CreatedAt, map =>
        {
            map.Column("createdat");
            // Stored as UTC date-times.
            map.Type(NHibernateUtil.UtcDateTime);
        });

        Property(x => x.UpdatedAt, map =>
        {
            map.Column("updatedat");
            map.Type(NHibernateUtil.UtcDateTime);
        });

        // Only has an effect because the provider turns on the second-level cache.
        Cache(c => c.Usage(CacheUsage.ReadWrite));
    }
}
