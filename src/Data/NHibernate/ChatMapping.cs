/*
 * Maps the Chat entity onto the "chats" table through NHibernate's mapping-by-code API, declaring
 * each column, its type, length and index. Chat rows carry their own totals of cost, tokens and
 * timing as plain columns. Messages and commits hang off the chat through the "chatid" key. A chat
 * can point to a parent chat, and that one "parentchatid" column is mapped twice: once as a
 * reference and once as a read-only number.
 */
using System;
using NHibernate;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Type;

namespace Code.Data.NHibernate
{
    public class ChatMapping : ClassMapping<Chat>
    {
        public ChatMapping()
        {
            Table("chats");

            // Ids come from the "chats_id_seq" sequence. UnsavedValue(0) makes NHibernate treat a
            // Chat whose Id is 0 as new and insert it, and any other Id as an existing row to
            // update.
            Id(x => x.Id, map =>
            {
                map.Column("id");
                map.Generator(Generators.Sequence, g => g.Params(new { sequence = "chats_id_seq" }));
                map.UnsavedValue(0);
            });

            Property(x => x.SessionId, map =>
            {
                map.Column("sessionid");
                map.Length(255);
                map.Index("IX_Chats_SessionId");
            });

            Property(x => x.Title, map =>
            {
                map.Column("title");
                map.NotNullable(true);
                map.Length(255);
            });

            // UtcDateTime stores the value as given and marks values read back as
            // DateTimeKind.Utc, so callers should assign UTC times.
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

            // These totals map to their own columns with default types. The mapping does not
            // compute them from Messages, so code that changes messages must keep them current
            // itself.
            Property(x => x.TotalCost, map => map.Column("totalcost"));
            Property(x => x.TotalInputCost, map => map.Column("totalinputcost"));
            Property(x => x.TotalOutputCost, map => map.Column("totaloutputcost"));
            Property(x => x.TotalCacheWriteCost, map => map.Column("totalcachewritecost"));
            Property(x => x.TotalCacheReadCost, map => map.Column("totalcachereadcost"));
            Property(x => x.TotalInputTokens, map => map.Column("totalinputtokens"));
            Property(x => x.TotalOutputTokens, map => map.Column("totaloutputtokens"));
            Property(x => x.TotalCacheWriteTokens, map => map.Column("totalcachewritetokens"));
            Property(x => x.TotalCacheReadTokens, map => map.Column("totalcachereadtokens"));
            Property(x => x.TotalProcessingTimeMs, map => map.Column("totalprocessingtimems"));
            Property(x => x.Prompts, map => map.Column("prompts"));
            Property(x => x.MessageCount, map => map.Column("messagecount"));
            Property(x => x.Commits, map => map.Column("commits"));
            Property(x => x.AgenticInputTokens, map => map.Column("agenticinputtokens"));
            Property(x => x.AgenticOutputTokens, map => map.Column("agenticoutputtokens"));
            Property(x => x.AgenticCacheWriteTokens, map => map.Column("agenticcachewritetokens"));
            Property(x => x.AgenticCacheReadTokens, map => map.Column("agenticcachereadtokens"));
            Property(x => x.AgenticTotalCost, map => map.Column("agenticcost"));
            Property(x => x.AgenticTotalInputCost, map => map.Column("agenticinputcost"));
            Property(x => x.AgenticTotalOutputCost, map => map.Column("agenticoutputcost"));
            Property(x => x.AgenticTotalCacheWriteCost, map => map.Column("agenticcachewritecost"));
            Property(x => x.AgenticTotalCacheReadCost, map => map.Column("agenticcachereadcost"));
            Property(x => x.AgenticTotalProcessingTimeMs, map => map.Column("agenticprocessingtimems"));
            Property(x => x.AgenticMessageCount, map => map.Column("agenticmessagecount"));

            // StringClob maps to a large text type, so the prompt is not held to the 255 limit
            // used by the other text columns.
            Property(x => x.SystemPrompt, map =>
            {
                map.Column("systemprompt");
                map.Type(NHibernateUtil.StringClob);
            });

            Property(x => x.Environment, map =>
            {
                map.Column("environment");
                map.Length(255);
            });

            // Inverse(true) means this collection does not write chatid, so adding a message to
            // the bag does not by itself link it. The cascade carries save, update and delete from
            // the chat to its messages. Lazy loading fetches them on first access, which needs an
            // open session.
            Bag(x => x.Messages, map =>
            {
                map.Key(k => k.Column("chatid"));
                map.Cascade(Cascade.All | Cascade.Remove);
                map.Inverse(true);
                map.Lazy(CollectionLazy.Lazy);
                map.OrderBy("CreatedAt ASC");
            },
            rel => rel.OneToMany());

            // With no cascade, commits are neither saved nor deleted along with their chat.
            Bag(x => x.CommitsList, map =>
            {
                map.Key(k => k.Column("chatid"));
                map.Inverse(true);
                map.Lazy(CollectionLazy.Lazy);
                map.OrderBy("Date DESC");
            },
            rel => rel.OneToMany());

            // A read-write second-level cache for Chat entities; it takes effect only if a cache
            // provider is configured.
            Cache(c => c.Usage(CacheUsage.ReadWrite));

            // The self-reference is nullable, so a chat with no parent stores null here.
            ManyToOne(x => x.ParentChat, map =>
            {
                map.Column("parentchatid");
                map.NotNullable(false);
                map.ForeignKey("FK_Chats_ParentChat");
                map.Index("IX_Chats_ParentChatId");
            });

            // Shares the column with ParentChat. Insert(false) and Update(false) keep it out of
            // INSERT and UPDATE, so it is only read; setting it alone does not change the parent.
            Property(x => x.ParentChatId, map =>
            {
                map.Column("parentchatid");
                map.Insert(false);
                map.Update(false);
            });

            Property(x => x.AgentId, map =>
            {
                map.Column("agentid");
                map.Length(50);
                map.Index("IX_Chats_AgentId");
            });

            Property(x => x.AgentDescription, map =>
            {
                map.Column("agentdescription");
                map.Length(500);
            });
        }
    }
}
