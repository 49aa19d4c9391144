// Stand-in for the outside library's model attributes and event-type contract (Gemstone.Data.Model).

namespace Gemstone.Data.Model;

/// <summary>Marks a primary-key property; <see cref="IsIdentity"/> when the database assigns it.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class PrimaryKeyAttribute(bool isIdentity = false) : Attribute
{
    public bool IsIdentity { get; } = isIdentity;
}

/// <summary>Names the table or view that a model maps to.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class TableNameAttribute(string tableName) : Attribute
{
    public string TableName { get; } = tableName;
}

/// <summary>Marks the details of an alarm event.</summary>
public interface IEventType;

/// <summary>Names the event type of an <see cref="IEventType"/>, as stored in EventDetails.Type.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class EventTypeAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}
