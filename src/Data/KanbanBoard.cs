namespace Code.Data;

/// <summary>A kanban board (table "kanbanboards", see KanbanBoardMapping).</summary>
public class KanbanBoard
{
    public virtual int Id { get; set; }

    public virtual string Name { get; set; } = string.Empty;

    public virtual string? Description { get; set; }

    /// <summary>
    /// Order among boards; BoardPositionUpdate sets it.
    /// </summary>
    public virtual int Position { get; set; }

    public virtual DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public virtual DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Empty by default, so a new board has no columns rather than a null list.
    /// </summary>
    public virtual IList<KanbanColumn> Columns { get; set; } = new List<KanbanColumn>();
}
