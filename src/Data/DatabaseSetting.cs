namespace Code.Data;

/// <summary>A key/value setting kept in the database (table "databasesettings", see DatabaseSettingMapping).</summary>
public class DatabaseSetting
{
    public virtual int Id { get; set; }

    public virtual string Key { get; set; } = string.Empty;

    /// <summary>The value as text; <see cref="ValueType"/> tells how to read it.</summary>
    public virtual string Value { get; set; } = string.Empty;

    /// <summary>"string", "bool", "int" or "double".</summary>
    public virtual string ValueType { get; set; } = "string";

    public virtual DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public virtual DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
