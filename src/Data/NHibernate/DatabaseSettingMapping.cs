/*
 * Maps the DatabaseSetting entity to the databasesettings table as key/value rows, with a
 * sequence-generated id, a unique key, a large text value, a type label and UTC timestamps, and
 * marks it for read-write second-level caching.
 */
using NHibernate;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Mapping.ByCode;
using NHibernate.Type;

namespace Code.Data.NHibernate
{
    public class DatabaseSettingMapping : ClassMapping<DatabaseSetting>
    {
        public DatabaseSettingMapping()
        {
            Table("databasesettings");

            Id(x => x.Id, map =>
            {
                map.Column("id");
                map.Generator(Generators.Sequence, g => g.Params(new { sequence = "databasesettings_id_seq" }));
                // An Id of 0 marks a setting as unsaved, so saving it inserts a row and takes its
                // id from databasesettings_id_seq.
                map.UnsavedValue(0);
            });

            Property(x => x.Key, map =>
            {
                map.Column("key");
                map.NotNullable(true);
                map.Length(255);
                map.Unique(true);
            });

            Property(x => x.Value, map =>
            {
                map.Column("value");
                map.NotNullable(true);
                // Value is stored as a character large object with no length set, unlike the 255
                // and 50 limits on Key and ValueType.
                map.Type(NHibernateUtil.StringClob);
            });

            Property(x => x.ValueType, map =>
            {
                map.Column("valuetype");
                map.NotNullable(true);
                map.Length(50);
            });

            Property(x => x.CreatedAt, map =>
            {
                map.Column("createdat");
                // Values read back are marked as UTC, and these timestamp columns are not declared
                // NotNullable.
                map.Type(NHibernateUtil.UtcDateTime);
            });

            Property(x => x.UpdatedAt, map =>
            {
                map.Column("updatedat");
                map.Type(NHibernateUtil.UtcDateTime);
            });

            Cache(c => c.Usage(CacheUsage.ReadWrite));
        }
    }
}
