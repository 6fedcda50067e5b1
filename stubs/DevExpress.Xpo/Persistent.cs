// Replacement of DevExpress XPO written for this project (see README.md): only what the project's files call.
using System;

namespace DevExpress.Xpo
{
    /// <summary>The key member; <c>[Key(true)]</c>: generated (a new Guid, or the database's auto-increment).</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class KeyAttribute : Attribute
    {
        public bool AutoGenerate { get; }
        public KeyAttribute() { }
        public KeyAttribute(bool autoGenerate) { AutoGenerate = autoGenerate; }
    }

    /// <summary>Maps a class to a table, or a member to a column, of another name.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class PersistentAttribute : Attribute
    {
        public string MapTo { get; }
        public PersistentAttribute() { }
        public PersistentAttribute(string mapTo) { MapTo = mapTo; }
    }

    /// <summary>A class or member with no table or column.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class NonPersistentAttribute : Attribute { }

    /// <summary>Pairs a reference member with the collection that lists the objects pointing back.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class AssociationAttribute : Attribute
    {
        public string Name { get; }
        public AssociationAttribute(string name) { Name = name; }
    }
}
