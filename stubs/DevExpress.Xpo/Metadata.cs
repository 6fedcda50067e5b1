// Replacement of DevExpress XPO written for this project (see README.md): only what the project's files call.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace DevExpress.Xpo
{
    /// <summary>Table, columns, key and references of a persistent class, read from its members and attributes.</summary>
    sealed class ClassInfo
    {
        static readonly ConcurrentDictionary<Type, ClassInfo> cache = new();

        public readonly Type Type;
        public readonly string Table;
        public readonly PropertyInfo[] Properties;
        public readonly string[] Columns;
        public readonly int KeyIndex;
        public readonly bool AutoGuid, AutoIncrement;

        ClassInfo(Type type)
        {
            Type = type;
            Table = type.GetCustomAttribute<PersistentAttribute>()?.MapTo ?? type.Name;
            Properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.SetMethod != null && p.SetMethod.IsPublic && p.GetIndexParameters().Length == 0
                    && p.GetCustomAttribute<NonPersistentAttribute>() == null)
                .ToArray();
            Columns = Properties.Select(p => p.GetCustomAttribute<PersistentAttribute>()?.MapTo ?? p.Name).ToArray();
            KeyIndex = Array.FindIndex(Properties, p => p.GetCustomAttribute<KeyAttribute>() != null);
            if (KeyIndex < 0) throw new InvalidOperationException($"{type.Name} has no [Key] member");
            var generated = Properties[KeyIndex].GetCustomAttribute<KeyAttribute>().AutoGenerate;
            AutoGuid = generated && Properties[KeyIndex].PropertyType == typeof(Guid);
            AutoIncrement = generated && !AutoGuid;
        }

        /// <summary>The class's metadata, or null for a [NonPersistent] class.</summary>
        public static ClassInfo Get(Type type) =>
            type.GetCustomAttribute<NonPersistentAttribute>() != null ? null : cache.GetOrAdd(type, t => new ClassInfo(t));

        public bool IsReference(int i) => typeof(XPBaseObject).IsAssignableFrom(Properties[i].PropertyType);

        public ClassInfo Reference(int i) => Get(Properties[i].PropertyType);

        /// <summary>The CLR type of a column's value: a reference's column holds the referenced key.</summary>
        public Type RawType(int i) => IsReference(i) ? Reference(i).RawType(Reference(i).KeyIndex) : Properties[i].PropertyType;

        public object Raw(XPBaseObject o, int i)
        {
            var v = Properties[i].GetValue(o);
            return IsReference(i) && v is XPBaseObject r ? Get(r.GetType()).KeyOf(r) : v;
        }

        public object KeyOf(XPBaseObject o) => Raw(o, KeyIndex);

        public object[] Snapshot(XPBaseObject o) => Enumerable.Range(0, Columns.Length).Select(i => Raw(o, i)).ToArray();

        /// <summary>The reference member of this class paired by [Association] with the owner's collection property.</summary>
        public int AssociationReference(Type ownerType, string collectionProperty)
        {
            var name = ownerType.GetProperty(collectionProperty).GetCustomAttribute<AssociationAttribute>().Name;
            return Array.FindIndex(Properties, p => p.PropertyType.IsAssignableFrom(ownerType) && p.GetCustomAttribute<AssociationAttribute>()?.Name == name);
        }

        public static object ToClr(object v, Type t)
        {
            var u = Nullable.GetUnderlyingType(t) ?? t;
            if (v == null || v is DBNull) return u == t && t.IsValueType ? Activator.CreateInstance(t) : null;
            if (u.IsInstanceOfType(v)) return v;
            if (u.IsEnum) return Enum.ToObject(u, Convert.ToInt64(v, CultureInfo.InvariantCulture));
            if (u == typeof(Guid)) return v is byte[] b ? new Guid(b) : Guid.Parse(v.ToString());
            if (u == typeof(char) && v is string s) return s.Length > 0 ? s[0] : '\0';
            return Convert.ChangeType(v, u, CultureInfo.InvariantCulture);
        }

        public static object ToDb(object v) => v switch
        {
            null => DBNull.Value,
            XPBaseObject o => ToDb(Get(o.GetType()).KeyOf(o)),
            Enum e => Convert.ToInt64(e, CultureInfo.InvariantCulture),
            char c => c.ToString(),
            _ => v,
        };

        public static bool Same(object a, object b) => Equals(a, b) || a is byte[] x && b is byte[] y && x.AsSpan().SequenceEqual(y);
    }
}

namespace DevExpress.Xpo.Metadata
{
    public class ReflectionDictionary
    {
        /// <summary>Reads the metadata of the persistent classes of the assemblies.</summary>
        public void GetDataStoreSchema(params Assembly[] assemblies)
        {
            // Only fills the metadata cache and returns nothing in this stub, unlike XPO, whose
            // GetDataStoreSchema returns the DBTable array describing the tables of the persistent
            // classes.
            foreach (var t in assemblies.SelectMany(a => a.GetTypes()).Where(t => !t.IsAbstract && typeof(XPBaseObject).IsAssignableFrom(t)))
                ClassInfo.Get(t);
        }
    }
}
