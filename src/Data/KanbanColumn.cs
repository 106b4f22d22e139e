using System.Text.Json.Serialization;

namespace Code.Data;

/// <summary>A column of a kanban board (table "kanbancolumns", see KanbanColumnMapping).</summary>
public class KanbanColumn
{
    public virtual int Id { get; set; }

    public virtual string Name { get; set; } = string.Empty;

    public virtual string? Description { get; set; }

    public virtual int BoardId { get; set; }

    /// <summary>
    /// Order within the BoardId board; ColumnPositionUpdate sets it.
    /// </summary>
    public virtual int Position { get; set; }

    public virtual DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public virtual DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>Board of the column (read-only side of column boardid; set <see cref="BoardId"/>).</summary>
    [JsonIgnore]
    public virtual KanbanBoard? Board { get; set; }

    public virtual IList<KanbanCard> Cards { get; set; } = new List<KanbanCard>();
}
