using System.Text.Json.Serialization;

namespace Code.Data;

/// <summary>A card (prompt) in a kanban column (table "kanbancards", see KanbanCardMapping).</summary>
public class KanbanCard
{
    public virtual int Id { get; set; }

    /// <summary>The prompt text of the card.</summary>
    public virtual string? Description { get; set; }

    public virtual int ColumnId { get; set; }

    /// <summary>
    /// Order within the ColumnId column; CardPositionUpdate and MoveCardRequest set it.
    /// </summary>
    public virtual int Position { get; set; }

    /// <summary>Hex color such as "#ff0000".</summary>
    public virtual string? Color { get; set; }

    /// <summary>Comma-separated tags.</summary>
    public virtual string? Tags { get; set; }

    /// <summary>Chat created from this card, if any.</summary>
    public virtual int? ChatId { get; set; }

    public virtual DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public virtual DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>Column of the card (read-only side of column columnid; set <see cref="ColumnId"/>).</summary>
    [JsonIgnore]
    public virtual KanbanColumn? Column { get; set; }

    /// <summary>Chat of the card (read-only side of column chatid; set <see cref="ChatId"/>).</summary>
    [JsonIgnore]
    public virtual Chat? Chat { get; set; }
}
