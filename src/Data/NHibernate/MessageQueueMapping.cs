/*
 * Maps MessageQueue entities to the messagequeues table. Each row is a queued message tied to a
 * chat by chatid and carries a role, a message type, JSON content, optional tool calls and raw
 * text. Rows also hold creation and processing timestamps, a processing order, a model name, error
 * text and a paused flag. Ids come from a sequence, and the Chat link is a read-only lazy relation
 * over the same chatid column.
 */
using NHibernate;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Code.Data.NHibernate
{
    public class MessageQueueMapping : ClassMapping<MessageQueue>
    {
        public MessageQueueMapping()
        {
            Table("messagequeues");

            // Id
            Id(x => x.Id, map => {
                map.Column("id");
                map.Generator(Generators.Sequence, g => {
                    g.Params(new { sequence = "messagequeues_id_seq" });
                });
                // An Id of 0 marks an unsaved entry, so saving it inserts a row and draws an id
                // from messagequeues_id_seq.
                map.UnsavedValue(0);
            });

            // Properties
            Property(x => x.ChatId, map => {
                map.Column("chatid");
                map.NotNullable(true);
                // The Chat relation below reads this same chatid column.
                map.Index("IX_MessageQueues_ChatId");
            });

            Property(x => x.Role, map => {
                map.Column("role");
                map.NotNullable(true);
                map.Length(50);
            });

            Property(x => x.MessageType, map => {
                map.Column("messagetype");
                map.NotNullable(true);
                map.Length(50);
            });

            Property(x => x.ContentJson, map => {
                map.Column("contentjson");
                map.NotNullable(true);
                // Content is required and stored as large text; the length of 1000000000 keeps it
                // far above NHibernate's default string length of 255.
                map.Type(NHibernateUtil.StringClob);
                map.Length(1000000000);
            });

            Property(x => x.ToolCalls, map => {
                map.Column("toolcalls");
                // Unlike content and raw text, tool calls are a plain string capped at 4000
                // characters.
                map.Length(4000);
            });

            Property(x => x.Raw, map => {
                map.Column("raw");
                map.Type(NHibernateUtil.StringClob);
            });

            Property(x => x.CreatedAt, map => {
                map.Column("createdat");
                map.Type(NHibernateUtil.UtcDateTime);
            });

            Property(x => x.ProcessedAt, map => {
                map.Column("processedat");
                // UtcDateTime reads values back with DateTimeKind.Utc.
                map.Type(NHibernateUtil.UtcDateTime);
            });

            Property(x => x.ProcessingOrder, map => {
                map.Column("processingorder");
            });

            Property(x => x.Model, map => {
                map.Column("model");
                map.Length(255);
            });

            Property(x => x.ErrorMessage, map => {
                map.Column("errormessage");
                map.Length(1000);
            });

            Property(x => x.IsPaused, map => {
                map.Column("ispaused");
            });

            // Relations
            ManyToOne(x => x.Chat, map => {
                map.Column("chatid");
                // Ignore means a chatid with no matching chat yields a null Chat instead of an
                // exception, unlike the board relation on kanban columns.
                map.NotFound(NotFoundMode.Ignore);
                map.Fetch(FetchKind.Select);
                map.Lazy(LazyRelation.Proxy);
                // ChatId writes chatid, so this relation neither inserts nor updates it.
                map.Insert(false);
                map.Update(false);
            });

            Cache(c => {
                c.Usage(CacheUsage.ReadWrite);
            });
        }
    }
}
