/*
 * Defines an Entity Framework Core migration for the Postgres project context that removes the
 * PlanMode and ThinkingMode columns from the MessageQueues and ChatMessages tables. Up runs four
 * raw SQL blocks, one per table and column pair. Each block drops its column only when
 * information_schema still lists it, so a database that lacks any of the columns migrates without
 * error. Down adds all four back as non-null booleans. BuildTargetModel records the full entity
 * model as it stands after this migration, and that model has neither property on any entity. The
 * DbContext and Migration attributes bind the class to PostgresProjectDbContext and give it the id
 * that places it among the other migrations.
 */
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Code.Migrations.Postgres
{
    using System;
    using Code.Data;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;

    /// <inheritdoc />
    [DbContext(typeof(PostgresProjectDbContext))]
    [Migration("20251021102148_RemovePlanModeAndThinkingModeColumns")]
    public class RemovePlanModeAndThinkingModeColumns : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Drop legacy columns only if they still exist
            migrationBuilder.Sql(
                """
                DO $$
                BEGIN
                    IF EXISTS (
                        SELECT 1
                        FROM information_schema.columns
                        WHERE table_name = 'MessageQueues'
                        AND column_name = 'PlanMode'
                    ) THEN
                        ALTER TABLE "MessageQueues" DROP COLUMN "PlanMode";
                    END IF;
                END $$;
            """,
                suppressTransaction: false
            );

            // Same guarded drop as the block above, for MessageQueues.ThinkingMode. Postgres
            // stores quoted identifiers with their exact case, so the mixed-case literals in the
            // WHERE clause match the names as created. A DO block is used because plain SQL has no
            // IF; the anonymous PL/pgSQL block evaluates the existence check and runs the ALTER
            // only when it finds a row. With suppressTransaction false the statement stays inside
            // the migration's transaction, and Postgres DDL is transactional, so a failure in a
            // later block rolls back drops already made here.
            migrationBuilder.Sql(
                """
                DO $$
                BEGIN
                    IF EXISTS (
                        SELECT 1
                        FROM information_schema.columns
                        WHERE table_name = 'MessageQueues'
                        AND column_name = 'ThinkingMode'
                    ) THEN
                        ALTER TABLE "MessageQueues" DROP COLUMN "ThinkingMode";
                    END IF;
                END $$;
            """,
                suppressTransaction: false
            );

            // Guarded drop of ChatMessages.PlanMode. Each column has its own block, so one column
            // being absent does not stop the others from being dropped; a table with only
            // ThinkingMode left loses just that column.
            migrationBuilder.Sql(
                """
                DO $$
                BEGIN
                    IF EXISTS (
                        SELECT 1
                        FROM information_schema.columns
                        WHERE table_name = 'ChatMessages'
                        AND column_name = 'PlanMode'
                    ) THEN
                        ALTER TABLE "ChatMessages" DROP COLUMN "PlanMode";
                    END IF;
                END $$;
            """,
                suppressTransaction: false
            );

            // Last guarded drop, for ChatMessages.ThinkingMode; after it neither table holds
            // either column, which matches the MessageQueue and ChatMessage entities in
            // BuildTargetModel below.
            migrationBuilder.Sql(
                """
                DO $$
                BEGIN
                    IF EXISTS (
                        SELECT 1
                        FROM information_schema.columns
                        WHERE table_name = 'ChatMessages'
                        AND column_name = 'ThinkingMode'
                    ) THEN
                        ALTER TABLE "ChatMessages" DROP COLUMN "ThinkingMode";
                    END IF;
                END $$;
            """,
                suppressTransaction: false
            );
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down restores MessageQueues.PlanMode as a non-null boolean. Because the column is
            // non-null, the default of false is what fills every existing row; values dropped by
            // Up are not recovered, so a row that held true before Up reads false after Down.
            // Unlike Up, these calls have no existence check, so Down expects the four columns to
            // be absent.
            migrationBuilder.AddColumn<bool>(
                name: "PlanMode",
                table: "MessageQueues",
                type: "boolean",
                nullable: false,
                defaultValue: false
            );

            // Restores MessageQueues.ThinkingMode with the same non-null, default-false shape as
            // PlanMode above.
            migrationBuilder.AddColumn<bool>(
                name: "ThinkingMode",
                table: "MessageQueues",
                type: "boolean",
                nullable: false,
                defaultValue: false
            );

            // Restores ChatMessages.PlanMode; existing message rows all receive false.
            migrationBuilder.AddColumn<bool>(
                name: "PlanMode",
                table: "ChatMessages",
                type: "boolean",
                nullable: false,
                defaultValue: false
            );

            // Restores ChatMessages.ThinkingMode, the last of the four columns Up removes, again
            // defaulting every existing row to false.
            migrationBuilder.AddColumn<bool>(
                name: "ThinkingMode",
                table: "ChatMessages",
                type: "boolean",
                nullable: false,
                defaultValue: false
            );
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // The identifier length of 63 is the Postgres limit on names, so EF shortens generated
            // index and constraint names to fit it.
            modelBuilder.HasAnnotation("ProductVersion", "8.0.10").HasAnnotation(
                "Relational:MaxIdentifierLength",
                63
            );

            // Sets identity generation by default as the model-wide convention for integer keys;
            // each entity's Id below repeats the setting on its own property.
            NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

            // Chat entity, stored in the Chats table; other entities point at it through ChatId
            // foreign keys.
            modelBuilder.Entity(
                "Code.Data.Chat",
                b =>
                {
                    // Id is filled by the database when a row is inserted, through the identity
                    // column configured on the next statement.
                    _ = b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer");

                    _ = NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(
                        b.Property<int>("Id")
                    );

                    _ = b.Property<DateTime>("CreatedAt")
                        .HasColumnType("timestamp with time zone");

                    _ = b.Property<int>("Prompts").HasColumnType("integer");

                    // SessionId has no IsRequired call, so the column accepts null; values are
                    // capped at 255 characters.
                    _ = b.Property<string>("SessionId")
                        .HasMaxLength(255)
                        .HasColumnType("character varying(255)");

                    _ = b.Property<string>("SystemPrompt").HasColumnType("text");

                    // Title is required and limited to 255 characters, so an insert with a null
                    // title fails at the database.
                    _ = b.Property<string>("Title")
                        .IsRequired()
                        .HasMaxLength(255)
                        .HasColumnType("character varying(255)");

                    // The Total* columns are plain integers and doubles with no default given
                    // here.
                    _ = b.Property<int>("TotalCacheReadTokens").HasColumnType("integer");

                    _ = b.Property<int>("TotalCacheWriteTokens")
                        .HasColumnType("integer");

                    _ = b.Property<double>("TotalCost").HasColumnType("double precision");

                    _ = b.Property<int>("TotalInputTokens").HasColumnType("integer");

                    _ = b.Property<int>("TotalOutputTokens").HasColumnType("integer");

                    _ = b.Property<int>("TotalProcessingTimeMs")
                        .HasColumnType("integer");

                    _ = b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("timestamp with time zone");

                    _ = b.HasKey("Id");

                    // Non-unique index on SessionId, so many chats may share one session value and
                    // null values are allowed.
                    _ = b.HasIndex("SessionId");

                    _ = b.ToTable("Chats");
                }
            );

            // ChatMessage entity. It lists no PlanMode or ThinkingMode property, which agrees with
            // the columns Up drops from ChatMessages.
            modelBuilder.Entity(
                "Code.Data.ChatMessage",
                b =>
                {
                    _ = b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer");

                    _ = NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(
                        b.Property<int>("Id")
                    );

                    _ = b.Property<int>("CacheReadTokens").HasColumnType("integer");

                    _ = b.Property<int>("CacheWriteTokens").HasColumnType("integer");

                    // ChatId is a non-nullable integer; the relationship block further down makes
                    // it a required foreign key to Chats.
                    _ = b.Property<int>("ChatId").HasColumnType("integer");

                    // ContentJson is required text with no length cap, while Raw below is optional
                    // text.
                    _ = b.Property<string>("ContentJson")
                        .IsRequired()
                        .HasColumnType("text");

                    _ = b.Property<double>("Cost").HasColumnType("double precision");

                    _ = b.Property<DateTime>("CreatedAt")
                        .HasColumnType("timestamp with time zone");

                    _ = b.Property<int>("InputTokens").HasColumnType("integer");

                    _ = b.Property<string>("MessageType")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("character varying(50)");

                    _ = b.Property<int>("OutputTokens").HasColumnType("integer");

                    _ = b.Property<int>("ProcessingTimeMs").HasColumnType("integer");

                    _ = b.Property<string>("Raw").HasColumnType("text");

                    _ = b.Property<string>("Role")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("character varying(50)");

                    _ = b.Property<string>("SessionId")
                        .HasMaxLength(255)
                        .HasColumnType("character varying(255)");

                    // ToolCalls is bounded at 4000 characters, so longer values are rejected by
                    // the column type on insert.
                    _ = b.Property<string>("ToolCalls")
                        .HasMaxLength(4000)
                        .HasColumnType("character varying(4000)");

                    _ = b.HasKey("Id");

                    // The single-column ChatId index and the composite below both start with
                    // ChatId; the composite also covers lookups that filter by ChatId and range or
                    // sort on CreatedAt.
                    _ = b.HasIndex("ChatId");

                    _ = b.HasIndex("ChatId", "CreatedAt");

                    _ = b.ToTable("ChatMessages");
                }
            );

            // DatabaseSetting entity, mapped to the Settings table rather than a name derived from
            // the class.
            modelBuilder.Entity(
                "Code.Data.DatabaseSetting",
                b =>
                {
                    _ = b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer");

                    _ = NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(
                        b.Property<int>("Id")
                    );

                    _ = b.Property<DateTime>("CreatedAt")
                        .HasColumnType("timestamp with time zone");

                    _ = b.Property<string>("Key")
                        .IsRequired()
                        .HasMaxLength(255)
                        .HasColumnType("character varying(255)");

                    _ = b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("timestamp with time zone");

                    // Value is stored as unbounded text next to a required ValueType string of up
                    // to 50 characters.
                    _ = b.Property<string>("Value")
                        .IsRequired()
                        .HasColumnType("text");

                    _ = b.Property<string>("ValueType")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("character varying(50)");

                    _ = b.HasKey("Id");

                    // Unique index on Key, so a second row with an existing key fails on insert at
                    // the database.
                    _ = b.HasIndex("Key")
                        .IsUnique();

                    _ = b.ToTable("Settings");
                }
            );

            // KanbanAttachment entity; only Id, CardId, FileSize and UploadedAt are non-nullable,
            // and the string columns all accept null.
            modelBuilder.Entity(
                "Code.Data.KanbanAttachment",
                b =>
                {
                    _ = b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer");

                    _ = NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(
                        b.Property<int>("Id")
                    );

                    _ = b.Property<int>("CardId").HasColumnType("integer");

                    _ = b.Property<string>("FileName").HasColumnType("text");

                    _ = b.Property<string>("FilePath").HasColumnType("text");

                    _ = b.Property<int>("FileSize").HasColumnType("integer");

                    _ = b.Property<string>("FileType").HasColumnType("text");

                    _ = b.Property<string>("ThumbnailPath").HasColumnType("text");

                    _ = b.Property<DateTime>("UploadedAt")
                        .HasColumnType("timestamp with time zone");

                    _ = b.HasKey("Id");

                    _ = b.HasIndex("CardId");

                    // Non-unique index on FileName, so duplicate file names are allowed.
                    _ = b.HasIndex("FileName");

                    _ = b.ToTable("KanbanAttachments");
                }
            );

            // KanbanBoard entity, the top of the board, column, card and attachment chain defined
            // by the relationships below.
            modelBuilder.Entity(
                "Code.Data.KanbanBoard",
                b =>
                {
                    _ = b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer");

                    _ = NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(
                        b.Property<int>("Id")
                    );

                    _ = b.Property<DateTime>("CreatedAt")
                        .HasColumnType("timestamp with time zone");

                    _ = b.Property<string>("Description").HasColumnType("text");

                    _ = b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("character varying(200)");

                    _ = b.Property<int>("Position").HasColumnType("integer");

                    _ = b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("timestamp with time zone");

                    _ = b.HasKey("Id");

                    _ = b.HasIndex("Name");

                    _ = b.ToTable("KanbanBoards");
                }
            );

            // KanbanCard entity. ChatId is int? here, so a card may exist without any linked chat.
            modelBuilder.Entity(
                "Code.Data.KanbanCard",
                b =>
                {
                    _ = b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer");

                    _ = NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(
                        b.Property<int>("Id")
                    );

                    _ = b.Property<int?>("ChatId").HasColumnType("integer");

                    _ = b.Property<string>("Color")
                        .HasMaxLength(7)
                        .HasColumnType("character varying(7)");

                    _ = b.Property<int>("ColumnId").HasColumnType("integer");

                    _ = b.Property<DateTime>("CreatedAt")
                        .HasColumnType("timestamp with time zone");

                    _ = b.Property<string>("Description").HasColumnType("text");

                    _ = b.Property<DateTime?>("DueDate")
                        .HasColumnType("timestamp with time zone");

                    _ = b.Property<int>("Position").HasColumnType("integer");

                    _ = b.Property<string>("Tags")
                        .HasMaxLength(1000)
                        .HasColumnType("character varying(1000)");

                    _ = b.Property<string>("Title").HasColumnType("text");

                    _ = b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("timestamp with time zone");

                    _ = b.HasKey("Id");

                    _ = b.HasIndex("ChatId");

                    _ = b.HasIndex("ColumnId");

                    // Composite index on ColumnId then Position, supporting lookups of a column's
                    // cards by position. It is not unique, so two cards in one column may hold the
                    // same Position.
                    _ = b.HasIndex("ColumnId", "Position");

                    _ = b.ToTable("KanbanCards");
                }
            );

            // KanbanColumn entity; Name is required and limited to 100 characters.
            modelBuilder.Entity(
                "Code.Data.KanbanColumn",
                b =>
                {
                    _ = b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer");

                    _ = NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(
                        b.Property<int>("Id")
                    );

                    _ = b.Property<int>("BoardId").HasColumnType("integer");

                    _ = b.Property<DateTime>("CreatedAt")
                        .HasColumnType("timestamp with time zone");

                    _ = b.Property<string>("Description").HasColumnType("text");

                    _ = b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    _ = b.Property<int>("Position").HasColumnType("integer");

                    _ = b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("timestamp with time zone");

                    _ = b.HasKey("Id");

                    _ = b.HasIndex("BoardId");

                    // Composite index on BoardId then Position, the same non-unique pattern used
                    // for cards within a column.
                    _ = b.HasIndex("BoardId", "Position");

                    _ = b.ToTable("KanbanColumns");
                }
            );

            // MessageQueue entity. Like ChatMessage it no longer lists PlanMode or ThinkingMode,
            // matching the drops in Up.
            modelBuilder.Entity(
                "Code.Data.MessageQueue",
                b =>
                {
                    _ = b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer");

                    _ = NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(
                        b.Property<int>("Id")
                    );

                    _ = b.Property<int>("ChatId").HasColumnType("integer");

                    _ = b.Property<string>("ContentJson")
                        .IsRequired()
                        .HasColumnType("text");

                    _ = b.Property<DateTime>("CreatedAt")
                        .HasColumnType("timestamp with time zone");

                    _ = b.Property<string>("ErrorMessage")
                        .HasMaxLength(1000)
                        .HasColumnType("character varying(1000)");

                    // IsPaused is a non-nullable boolean, while ProcessedAt below is nullable, so
                    // a row can exist with no processed time.
                    _ = b.Property<bool>("IsPaused").HasColumnType("boolean");

                    _ = b.Property<string>("MessageType")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("character varying(50)");

                    _ = b.Property<string>("Model")
                        .HasMaxLength(255)
                        .HasColumnType("character varying(255)");

                    _ = b.Property<DateTime?>("ProcessedAt")
                        .HasColumnType("timestamp with time zone");

                    // ProcessingOrder is a plain integer with no uniqueness; the composite index
                    // below covers reads of a chat's queue ordered by this value.
                    _ = b.Property<int>("ProcessingOrder").HasColumnType("integer");

                    _ = b.Property<string>("Raw").HasColumnType("text");

                    _ = b.Property<string>("Role")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("character varying(50)");

                    _ = b.Property<string>("ToolCalls")
                        .HasMaxLength(4000)
                        .HasColumnType("character varying(4000)");

                    _ = b.HasKey("Id");

                    _ = b.HasIndex("ChatId");

                    _ = b.HasIndex("ChatId", "ProcessingOrder");

                    _ = b.ToTable("MessageQueues");
                }
            );

            // Permission entity, one row per tool name and command pair with an Allowed flag.
            modelBuilder.Entity(
                "Code.Data.Permission",
                b =>
                {
                    _ = b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer");

                    _ = NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(
                        b.Property<int>("Id")
                    );

                    _ = b.Property<bool>("Allowed").HasColumnType("boolean");

                    _ = b.Property<string>("Command")
                        .IsRequired()
                        .HasMaxLength(500)
                        .HasColumnType("character varying(500)");

                    _ = b.Property<DateTime>("CreatedAt")
                        .HasColumnType("timestamp with time zone");

                    _ = b.Property<string>("ToolName")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    _ = b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("timestamp with time zone");

                    _ = b.HasKey("Id");

                    // Uniqueness is on the pair, so the same Command may appear under different
                    // ToolName values but each pair only once; a duplicate pair fails on insert.
                    _ = b.HasIndex("ToolName", "Command")
                        .IsUnique();

                    _ = b.ToTable("Permissions");
                }
            );

            // Relationships are declared in separate Entity blocks after all properties, each
            // reopening an entity already configured above.
            modelBuilder.Entity(
                "Code.Data.ChatMessage",
                b =>
                {
                    // Required cascade from Chat to ChatMessage: deleting a chat deletes all its
                    // messages. Messages is the inverse collection, which the Chat block near the
                    // end registers as a navigation.
                    _ = b.HasOne("Code.Data.Chat", "Chat")
                        .WithMany("Messages")
                        .HasForeignKey("ChatId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    _ = b.Navigation("Chat");
                }
            );

            modelBuilder.Entity(
                "Code.Data.KanbanAttachment",
                b =>
                {
                    // Required cascade from KanbanCard to its attachments. With the column and
                    // board cascades below, deleting one board removes its columns, then their
                    // cards, then those cards' attachments.
                    _ = b.HasOne("Code.Data.KanbanCard", "Card")
                        .WithMany("Attachments")
                        .HasForeignKey("CardId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    _ = b.Navigation("Card");
                }
            );

            modelBuilder.Entity(
                "Code.Data.KanbanCard",
                b =>
                {
                    // Optional link from a card to a chat, with no inverse collection on Chat. No
                    // OnDelete is given, so EF's default for an optional relationship applies
                    // instead of cascade.
                    _ = b.HasOne("Code.Data.Chat", "Chat")
                        .WithMany()
                        .HasForeignKey("ChatId");

                    // Required cascade from KanbanColumn to its cards, the middle step of the
                    // board-to-attachment delete chain.
                    _ = b.HasOne("Code.Data.KanbanColumn", "Column")
                        .WithMany("Cards")
                        .HasForeignKey("ColumnId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    _ = b.Navigation("Chat");

                    _ = b.Navigation("Column");
                }
            );

            modelBuilder.Entity(
                "Code.Data.KanbanColumn",
                b =>
                {
                    // Required cascade from KanbanBoard to its columns, the first step of that
                    // chain.
                    _ = b.HasOne("Code.Data.KanbanBoard", "Board")
                        .WithMany("Columns")
                        .HasForeignKey("BoardId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    _ = b.Navigation("Board");
                }
            );

            modelBuilder.Entity(
                "Code.Data.MessageQueue",
                b =>
                {
                    // Required cascade from Chat to its queued messages. WithMany() has no
                    // argument, so Chat exposes no collection of queue entries; deleting a chat
                    // still removes them.
                    _ = b.HasOne("Code.Data.Chat", "Chat")
                        .WithMany()
                        .HasForeignKey("ChatId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    _ = b.Navigation("Chat");
                }
            );

            // The remaining blocks register the collection side of relationships already declared
            // above. Navigation entries exist only for the inverse collections named in WithMany
            // calls: Chat.Messages, KanbanBoard.Columns, KanbanCard.Attachments and
            // KanbanColumn.Cards.
            modelBuilder.Entity(
                "Code.Data.Chat",
                b =>
                {
                    _ = b.Navigation("Messages");
                }
            );

            modelBuilder.Entity(
                "Code.Data.KanbanBoard",
                b =>
                {
                    _ = b.Navigation("Columns");
                }
            );

            // Attachments is the inverse of the required CardId relationship declared in the
            // KanbanAttachment block.
            modelBuilder.Entity(
                "Code.Data.KanbanCard",
                b =>
                {
                    _ = b.Navigation("Attachments");
                }
            );

            modelBuilder.Entity(
                "Code.Data.KanbanColumn",
                b =>
                {
                    _ = b.Navigation("Cards");
                }
            );
        }
    }
}
