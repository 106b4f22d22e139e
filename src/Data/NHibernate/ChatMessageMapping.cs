/*
 * Maps ChatMessage onto the chatmessages table through NHibernate mapping-by-code, one column per
 * property plus a read-only Chat reference. The chatid column is written through the ChatId
 * property and only read through Chat, so code that links a message to a chat must set ChatId. A
 * new message gets its id from a database sequence when saved, and loaded rows go into the
 * second-level cache in read-write mode.
 */
using System;
using NHibernate;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Code.Data.NHibernate;

public class ChatMessageMapping : ClassMapping<ChatMessage>
{
    public ChatMessageMapping()
    {
        Table("chatmessages");

        Id(x => x.Id, map =>
        {
            map.Column("id");
            map.Generator(global::NHibernate.Mapping.ByCode.Generators.Sequence, g => g.Params(new { sequence = "chatmessages_id_seq" })); // PostgreSQL sequence
            // With this setting, a message whose Id is 0 is inserted on save and given the next
            // sequence value, while any other Id is taken as an existing row.
            map.UnsavedValue(0); // Treat 0 as unsaved
        });

        Property(x => x.ChatId, map =>
        {
            map.Column("chatid");
            map.NotNullable(true);
            map.Index("IX_ChatMessages_ChatId");
        });

        Property(x => x.SessionId, map =>
        {
            map.Column("sessionid");
            map.Length(255);
        });

        Property(x => x.Role, map =>
        {
            map.Column("role");
            map.NotNullable(true);
            map.Length(50);
        });

        Property(x => x.MessageType, map =>
        {
            map.Column("messagetype");
            map.NotNullable(true);
            map.Length(50);
        });

        Property(x => x.ContentJson, map =>
        {
            map.Column("contentjson");
            map.NotNullable(true);
            map.Type(NHibernateUtil.StringClob);
            map.Length(1000000000);
        });

        Property(x => x.ToolCalls, map =>
        {
            map.Column("toolcalls");
            map.Length(4000);
        });

        Property(x => x.Raw, map =>
        {
            map.Column("raw");
            map.Type(NHibernateUtil.StringClob);
        });

        Property(x => x.CreatedAt, map =>
        {
            map.Column("createdat");
            map.Type(NHibernateUtil.UtcDateTime);
        });

        Property(x => x.Cost, map => { map.Column("cost"); });

        Property(x => x.InputTokens, map => { map.Column("inputtokens"); });

        Property(x => x.OutputTokens, map => { map.Column("outputtokens"); });

        Property(x => x.CacheWriteTokens, map => { map.Column("cachewritetokens"); });

        Property(x => x.CacheReadTokens, map => { map.Column("cachereadtokens"); });

        Property(x => x.ProcessingTimeMs, map => { map.Column("processingtimems"); });

        ManyToOne(x => x.Chat, map =>
        {
            map.Column("chatid");
            // If chatid points at no existing chat, Chat is left null when the reference is
            // loaded, instead of the load throwing.
            map.NotFound(NotFoundMode.Ignore);
            map.Fetch(FetchKind.Select);
            map.Lazy(LazyRelation.Proxy);
            // Insert and update are off because the ChatId property already maps the same chatid
            // column, so only one member writes it.
            map.Insert(false);
            map.Update(false);
        });

        Cache(c => { c.Usage(CacheUsage.ReadWrite); });
    }
}
