// Replacement of DevExpress XPO written for this project (see README.md): only what the project's files call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DevExpress.Data.Filtering;
using DevExpress.Xpo.DB;
using MySqlConnector;

namespace DevExpress.Xpo
{
    /// <summary>Identity map and change tracking over one data layer; a plain Session writes on Save.</summary>
    public class Session : IDisposable
    {
        readonly DataLayer layer;
        readonly Dictionary<(Type, object), XPBaseObject> map = new();
        readonly Dictionary<Type, List<XPBaseObject>> byType = new();
        readonly List<XPBaseObject> created = new();
        readonly List<XPBaseObject> deleted = new();
        bool loading;
        MySqlConnection connection;
        MySqlTransaction transaction;

        public Session() : this(XpoDefault.DataLayer) { }
        public Session(IDataLayer dataLayer) { layer = (DataLayer)dataLayer; }

        public XPQuery<T> Query<T>() => new XPQuery<T>(this);

        /// <summary>
        /// Reads every row of the table and tests the criteria in memory in this stub, unlike XPO,
        /// which turns the criteria into a WHERE clause and reads only the matching row.
        /// </summary>
        public T FindObject<T>(CriteriaOperator criteria) => LoadAll(typeof(T)).Where(criteria.Fit).Cast<T>().FirstOrDefault();

        public T GetObjectByKey<T>(object key)
        {
            if (key == null) return default;
            var ci = ClassInfo.Get(typeof(T));
            key = ClassInfo.ToClr(key, ci.RawType(ci.KeyIndex));
            if (map.TryGetValue((ci.Type, key), out var found)) return (T)(object)found;
            return Load(ci, $" WHERE `{ci.Columns[ci.KeyIndex]}` = @p0", new[] { key }).Cast<T>().FirstOrDefault();
        }

        internal void Save(XPBaseObject theObject)
        {
            if (this is UnitOfWork) return;
            var reached = new HashSet<XPBaseObject>();
            Reach(theObject, reached);
            Flush(created.Where(reached.Contains), new[] { theObject }, Array.Empty<XPBaseObject>());
        }

        public void Delete(XPBaseObject theObject)
        {
            if (!deleted.Contains(theObject)) deleted.Add(theObject);
            if (!(this is UnitOfWork)) Flush(Array.Empty<XPBaseObject>(), Array.Empty<XPBaseObject>(), new[] { theObject });
        }

        public void Delete(IEnumerable objects)
        {
            foreach (var o in objects.Cast<XPBaseObject>().ToList()) Delete(o);
        }

        /// <summary>Drops the new objects and pending deletions and reads the changed objects again.</summary>
        public void ReloadChangedObjects()
        {
            foreach (var o in created.ToList()) Forget(o);
            deleted.Clear();
            foreach (var o in map.Values.Where(Changed).ToList())
            {
                var ci = ClassInfo.Get(o.GetType());
                var key = o.Loaded[ci.KeyIndex];
                if (Load(ci, $" WHERE `{ci.Columns[ci.KeyIndex]}` = @p0", new[] { key }, true).Count == 0) Forget(o);
            }
        }

        public void ExplicitBeginTransaction()
        {
            connection = layer.Open();
            transaction = connection.BeginTransaction();
        }

        public void ExplicitCommitTransaction() { transaction.Commit(); CloseTransaction(); }

        public void ExplicitRollbackTransaction() { transaction.Rollback(); CloseTransaction(); }

        void CloseTransaction()
        {
            transaction.Dispose();
            connection.Dispose();
            transaction = null;
            connection = null;
        }

        public SelectedData ExecuteQuery(string sql, QueryParameterCollection parameters, string[] parametersNames)
        {
            return Use(c =>
            {
                using var cmd = Command(c, sql);
                for (int i = 0; i < parametersNames.Length; i++) cmd.Parameters.AddWithValue(parametersNames[i], ClassInfo.ToDb(parameters[i].Value));
                return ReadAll(cmd);
            });
        }

        public SelectedData ExecuteSproc(string sprocName, params object[] parameters)
        {
            var names = string.Join(", ", parameters.Select((_, i) => "@p" + i));
            var values = parameters.Select(p => p is SprocParameter sp ? sp.Value : p).ToArray();
            return Use(c =>
            {
                using var cmd = Command(c, $"CALL `{sprocName}`({names})", values);
                return ReadAll(cmd);
            });
        }

        /// <summary>ResultSet[0]: the procedure's first rows; ResultSet[1]: return value (0 if none), then the output parameters.</summary>
        public SelectedData ExecuteSprocParametrized(string sprocName, params SprocParameter[] parameters)
        {
            return Use(c =>
            {
                using var cmd = Command(c, sprocName);
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                var mp = parameters.Select(p => cmd.Parameters.Add(new MySqlParameter(p.ParameterName.TrimStart('@'), ClassInfo.ToDb(p.Value))
                {
                    Direction = p.Direction switch
                    {
                        SprocParameterDirection.Input => System.Data.ParameterDirection.Input,
                        SprocParameterDirection.InputOutput => System.Data.ParameterDirection.InputOutput,
                        _ => System.Data.ParameterDirection.Output,
                    },
                    MySqlDbType = p.DbType switch
                    {
                        DBColumnType.Int32 => MySqlDbType.Int32,
                        DBColumnType.DateTime => MySqlDbType.DateTime,
                        DBColumnType.Guid => MySqlDbType.Guid,
                        _ => MySqlDbType.VarChar,
                    },
                    Size = p.Size,
                })).ToList();
                SelectStatementResult first;
                using (var reader = cmd.ExecuteReader())
                {
                    first = Read(reader);
                    while (reader.NextResult()) { }
                }
                object Out(int i) => mp[i].Value is DBNull ? null : mp[i].Value;
                var ret = parameters.Select((p, i) => p.Direction == SprocParameterDirection.ReturnValue ? Out(i) : null).FirstOrDefault(v => v != null) ?? 0;
                var outs = parameters.Select((p, i) => (p, i))
                    .Where(x => x.p.Direction == SprocParameterDirection.Output || x.p.Direction == SprocParameterDirection.InputOutput)
                    .Select(x => Out(x.i));
                return new SelectedData(first, new SelectStatementResult(new[] { new SelectStatementResultRow(outs.Prepend(ret).ToArray()) }));
            });
        }

        /// <summary>Runs the SQL as written, @p0…@pN bound to the arguments; columns fill T's public fields by position.</summary>
        public ICollection<T> GetObjectsFromQuery<T>(string sql, params object[] parameters)
        {
            var fields = typeof(T).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance).OrderBy(f => f.MetadataToken).ToArray();
            var rows = Rows(sql, parameters);
            var result = new List<T>();
            foreach (var row in rows)
            {
                var o = (T)Create(typeof(T));
                for (int i = 0; i < Math.Min(fields.Length, row.Length); i++) fields[i].SetValue(o, ClassInfo.ToClr(row[i], fields[i].FieldType));
                result.Add(o);
            }
            return result;
        }

        /// <summary>
        /// Runs synchronously and returns an already completed task in this stub, unlike XPO, whose
        /// async query methods do not block the caller.
        /// </summary>
        public Task<ICollection<T>> GetObjectsFromQueryAsync<T>(string sql, params object[] parameters) => Task.FromResult(GetObjectsFromQuery<T>(sql, parameters));

        public void Dispose()
        {
            if (transaction != null) ExplicitRollbackTransaction();
        }

        internal void Register(XPBaseObject o)
        {
            if (loading) return;
            var ci = ClassInfo.Get(o.GetType());
            if (ci == null) return;
            if (ci.AutoGuid) ci.Properties[ci.KeyIndex].SetValue(o, Guid.NewGuid());
            created.Add(o);
            Of(ci.Type).Add(o);
        }

        internal List<XPBaseObject> LoadAll(Type type) => Load(ClassInfo.Get(type), "", Array.Empty<object>());

        internal XPCollection<T> GetCollection<T>(XPBaseObject owner, string propertyName) where T : XPBaseObject
        {
            var ci = ClassInfo.Get(typeof(T));
            var reference = ci.AssociationReference(owner.GetType(), propertyName);
            return new XPCollection<T>(() =>
            {
                if (owner.Loaded != null && owner.LoadedCollections.Add(propertyName))
                    Load(ci, $" WHERE `{ci.Columns[reference]}` = @p0", new[] { ClassInfo.Get(owner.GetType()).KeyOf(owner) });
                return Of(ci.Type).Where(o => ci.Properties[reference].GetValue(o) == owner && !deleted.Contains(o)).Cast<T>().ToList();
            }, item => ci.Properties[reference].SetValue(item, owner));
        }

        internal void CommitAll() => Flush(created.Where(o => !deleted.Contains(o)), map.Values.Where(o => !deleted.Contains(o)), deleted);

        List<XPBaseObject> Of(Type t) => byType.TryGetValue(t, out var l) ? l : byType[t] = new List<XPBaseObject>();

        object Create(Type t)
        {
            loading = true;
            try { return Activator.CreateInstance(t, this); }
            finally { loading = false; }
        }

        void Forget(XPBaseObject o)
        {
            created.Remove(o);
            deleted.Remove(o);
            Of(o.GetType()).Remove(o);
            if (o.Loaded != null) map.Remove((o.GetType(), o.Loaded[ClassInfo.Get(o.GetType()).KeyIndex]));
        }

        bool Changed(XPBaseObject o)
        {
            var ci = ClassInfo.Get(o.GetType());
            return o.Loaded != null && Enumerable.Range(0, ci.Columns.Length).Any(i => !ClassInfo.Same(ci.Raw(o, i), o.Loaded[i]));
        }

        void Reach(XPBaseObject o, HashSet<XPBaseObject> reached)
        {
            if (o == null || !reached.Add(o)) return;
            var ci = ClassInfo.Get(o.GetType());
            for (int i = 0; i < ci.Columns.Length; i++)
                if (ci.IsReference(i)) Reach((XPBaseObject)ci.Properties[i].GetValue(o), reached);
        }

        // Referenced objects of the list come before the objects that point at them.
        List<XPBaseObject> Ordered(List<XPBaseObject> objects)
        {
            var set = objects.ToHashSet();
            var done = new HashSet<XPBaseObject>();
            var order = new List<XPBaseObject>();
            void Visit(XPBaseObject o)
            {
                if (!done.Add(o)) return;
                var ci = ClassInfo.Get(o.GetType());
                for (int i = 0; i < ci.Columns.Length; i++)
                    if (ci.IsReference(i) && ci.Properties[i].GetValue(o) is XPBaseObject r && set.Contains(r)) Visit(r);
                order.Add(o);
            }
            objects.ForEach(Visit);
            return order;
        }

        /// <summary>Inserts, then updates of changed loaded objects, then deletes, in one transaction.</summary>
        void Flush(IEnumerable<XPBaseObject> inserts, IEnumerable<XPBaseObject> updates, IEnumerable<XPBaseObject> deletes)
        {
            var ins = Ordered(inserts.ToList());
            var allDeletes = deletes.ToList();
            var dels = Ordered(allDeletes.Where(o => o.Loaded != null).ToList());
            dels.Reverse();
            var updated = new List<(XPBaseObject, object[])>();
            Use(c =>
            {
                using var own = transaction == null ? c.BeginTransaction() : null;
                foreach (var o in ins)
                {
                    var ci = ClassInfo.Get(o.GetType());
                    var cols = Enumerable.Range(0, ci.Columns.Length).Where(i => !(ci.AutoIncrement && i == ci.KeyIndex)).ToList();
                    using var cmd = Command(c, $"INSERT INTO `{ci.Table}` ({string.Join(", ", cols.Select(i => $"`{ci.Columns[i]}`"))}) VALUES ({string.Join(", ", cols.Select((_, n) => "@p" + n))})",
                        cols.Select(i => ci.Raw(o, i)).ToArray(), own);
                    cmd.ExecuteNonQuery();
                    if (ci.AutoIncrement) ci.Properties[ci.KeyIndex].SetValue(o, ClassInfo.ToClr(cmd.LastInsertedId, ci.Properties[ci.KeyIndex].PropertyType));
                }
                foreach (var o in updates.ToList())
                {
                    if (o.Loaded == null) continue;
                    var ci = ClassInfo.Get(o.GetType());
                    var now = ci.Snapshot(o);
                    var cols = Enumerable.Range(0, now.Length).Where(i => !ClassInfo.Same(now[i], o.Loaded[i])).ToList();
                    if (cols.Count == 0) continue;
                    using var cmd = Command(c, $"UPDATE `{ci.Table}` SET {string.Join(", ", cols.Select((i, n) => $"`{ci.Columns[i]}` = @p{n}"))} WHERE `{ci.Columns[ci.KeyIndex]}` = @p{cols.Count}",
                        cols.Select(i => now[i]).Append(o.Loaded[ci.KeyIndex]).ToArray(), own);
                    cmd.ExecuteNonQuery();
                    updated.Add((o, now));
                }
                foreach (var o in dels)
                {
                    var ci = ClassInfo.Get(o.GetType());
                    using var cmd = Command(c, $"DELETE FROM `{ci.Table}` WHERE `{ci.Columns[ci.KeyIndex]}` = @p0", new[] { o.Loaded[ci.KeyIndex] }, own);
                    cmd.ExecuteNonQuery();
                }
                own?.Commit();
                return 0;
            });
            foreach (var o in ins)
            {
                var ci = ClassInfo.Get(o.GetType());
                o.Loaded = ci.Snapshot(o);
                map[(ci.Type, o.Loaded[ci.KeyIndex])] = o;
                created.Remove(o);
            }
            foreach (var (o, now) in updated) o.Loaded = now;
            allDeletes.ForEach(Forget);
        }

        /// <summary>Reads the rows of a table; loaded instances are kept and refreshed unless they have pending changes.</summary>
        List<XPBaseObject> Load(ClassInfo ci, string where, object[] args, bool force = false)
        {
            var pending = new List<(XPBaseObject, int, object)>();
            var result = Rows($"SELECT {string.Join(", ", ci.Columns.Select(c => $"`{c}`"))} FROM `{ci.Table}`{where}", args)
                .Select(row => Materialize(ci, row, pending, force)).ToList();
            while (pending.Count > 0)
            {
                var batch = pending;
                pending = new List<(XPBaseObject, int, object)>();
                foreach (var g in batch.GroupBy(x => ClassInfo.Get(x.Item1.GetType()).Reference(x.Item2)))
                {
                    var keys = g.Select(x => x.Item3).Distinct().Where(k => !map.ContainsKey((g.Key.Type, k))).ToList();
                    for (int at = 0; at < keys.Count; at += 500)
                    {
                        var part = keys.Skip(at).Take(500).ToArray();
                        var sql = $"SELECT {string.Join(", ", g.Key.Columns.Select(c => $"`{c}`"))} FROM `{g.Key.Table}` WHERE `{g.Key.Columns[g.Key.KeyIndex]}` IN ({string.Join(", ", part.Select((_, n) => "@p" + n))})";
                        foreach (var row in Rows(sql, part)) Materialize(g.Key, row, pending, false);
                    }
                }
                foreach (var (o, i, key) in batch)
                    ClassInfo.Get(o.GetType()).Properties[i].SetValue(o, map.GetValueOrDefault((ClassInfo.Get(o.GetType()).Reference(i).Type, key)));
            }
            return result;
        }

        XPBaseObject Materialize(ClassInfo ci, object[] row, List<(XPBaseObject, int, object)> pending, bool force)
        {
            var values = row.Select((v, i) => ci.IsReference(i) && v is null or DBNull ? null : ClassInfo.ToClr(v, ci.RawType(i))).ToArray();
            if (map.TryGetValue((ci.Type, values[ci.KeyIndex]), out var o))
            {
                if (!force && Changed(o)) return o;
            }
            else
            {
                o = (XPBaseObject)Create(ci.Type);
                map[(ci.Type, values[ci.KeyIndex])] = o;
                Of(ci.Type).Add(o);
            }
            for (int i = 0; i < values.Length; i++)
            {
                if (!ci.IsReference(i)) ci.Properties[i].SetValue(o, values[i]);
                else if (values[i] == null) ci.Properties[i].SetValue(o, null);
                else if (map.TryGetValue((ci.Reference(i).Type, values[i]), out var r)) ci.Properties[i].SetValue(o, r);
                else pending.Add((o, i, values[i]));
            }
            o.Loaded = values;
            return o;
        }

        T Use<T>(Func<MySqlConnection, T> work)
        {
            if (connection != null) return work(connection);
            using var c = layer.Open();
            return work(c);
        }

        MySqlCommand Command(MySqlConnection c, string sql, object[] args = null, MySqlTransaction own = null)
        {
            var cmd = new MySqlCommand(sql, c, own ?? transaction) { CommandTimeout = ConnectionProviderSql.GlobalDefaultCommandTimeout };
            for (int i = 0; args != null && i < args.Length; i++) cmd.Parameters.AddWithValue("@p" + i, ClassInfo.ToDb(args[i]));
            return cmd;
        }

        List<object[]> Rows(string sql, object[] args) => Use(c =>
        {
            using var cmd = Command(c, sql, args);
            using var reader = cmd.ExecuteReader();
            return Read(reader).Rows.Select(r => r.Values).ToList();
        });

        static SelectedData ReadAll(MySqlCommand cmd)
        {
            var sets = new List<SelectStatementResult>();
            using var reader = cmd.ExecuteReader();
            do sets.Add(Read(reader)); while (reader.NextResult());
            return new SelectedData(sets.ToArray());
        }

        static SelectStatementResult Read(MySqlDataReader reader)
        {
            var rows = new List<SelectStatementResultRow>();
            while (reader.Read())
            {
                var values = new object[reader.FieldCount];
                reader.GetValues(values);
                rows.Add(new SelectStatementResultRow(values.Select(v => v is DBNull ? null : v).ToArray()));
            }
            return new SelectStatementResult(rows.ToArray());
        }
    }

    /// <summary>A session whose changes are written together by CommitChanges.</summary>
    public class UnitOfWork : Session
    {
        public UnitOfWork() { }
        public UnitOfWork(IDataLayer dataLayer) : base(dataLayer) { }
        public void CommitChanges() => CommitAll();
        /// <summary>
        /// Commits synchronously and returns an already completed task in this stub, unlike XPO,
        /// whose CommitChangesAsync writes asynchronously.
        /// </summary>
        public Task CommitChangesAsync() { CommitAll(); return Task.CompletedTask; }
    }

    public interface IDataLayer : IDisposable { }

    sealed class DataLayer : IDataLayer
    {
        readonly string connectionString;

        public DataLayer(string xpoConnectionString)
        {
            var b = new System.Data.Common.DbConnectionStringBuilder { ConnectionString = xpoConnectionString };
            b.Remove("XpoProvider");
            connectionString = b.ConnectionString;
        }

        public MySqlConnection Open()
        {
            var c = new MySqlConnection(connectionString);
            c.Open();
            return c;
        }

        public void Dispose() { }
    }

    public static class XpoDefault
    {
        public static IDataLayer DataLayer { get; set; }

        /// <summary>
        /// The auto-create option is ignored in this stub, so no database, table or column is ever
        /// created, unlike XPO, which creates or updates the schema when the option allows it.
        /// </summary>
        public static IDataLayer GetDataLayer(string connectionString, AutoCreateOption autoCreateOption) => new DataLayer(connectionString);

        /// <summary>
        /// The dictionary and the auto-create option are both ignored in this stub, so the schema
        /// is neither checked nor created, unlike XPO, which builds the layer from that dictionary
        /// and applies the option.
        /// </summary>
        public static IDataLayer GetDataLayer(string connectionString, Metadata.ReflectionDictionary dictionary, AutoCreateOption autoCreateOption, out IDisposable[] objectsToDisposeOnDisconnect)
        {
            var layer = new DataLayer(connectionString);
            objectsToDisposeOnDisconnect = new IDisposable[] { layer };
            return layer;
        }
    }

    public abstract class XPBaseObject : IComparable
    {
        internal object[] Loaded;
        internal readonly HashSet<string> LoadedCollections = new();

        protected XPBaseObject(Session session)
        {
            Session = session;
            session?.Register(this);
        }

        public Session Session { get; }

        public void Save() => Session.Save(this);

        protected XPCollection<T> GetCollection<T>(string propertyName) where T : XPBaseObject => Session.GetCollection<T>(this, propertyName);

        // Ordering by a reference orders by its key.
        int IComparable.CompareTo(object obj) => Comparer.Default.Compare(ClassInfo.Get(GetType()).KeyOf(this),
            obj is XPBaseObject o ? ClassInfo.Get(o.GetType()).KeyOf(o) : obj);
    }

    public abstract class XPLiteObject : XPBaseObject
    {
        protected XPLiteObject(Session session) : base(session) { }
    }

    /// <summary>Objects read on first use: a table's rows (optionally filtered), or an association's members.</summary>
    public class XPCollection<T> : IEnumerable<T> where T : XPBaseObject
    {
        readonly Func<List<T>> load;
        readonly Action<T> added;
        List<T> items;

        public XPCollection(Session session) : this(session, null) { }
        public XPCollection(Session session, CriteriaOperator criteria)
        {
            // Reads every row of the table and tests the criteria in memory in this stub, unlike
            // XPO, which sends the criteria to the database as part of the SELECT.
            load = () => session.LoadAll(typeof(T)).Where(o => criteria == null || criteria.Fit(o)).Cast<T>().ToList();
        }
        internal XPCollection(Func<List<T>> load, Action<T> added) { this.load = load; this.added = added; }

        List<T> Items => items ??= load();

        public int Count => Items.Count;
        public T this[int index] => Items[index];

        public void Add(T item)
        {
            if (!Items.Contains(item)) Items.Add(item);
            added?.Invoke(item);
        }

        public void AddRange(IEnumerable<T> items)
        {
            foreach (var item in items) Add(item);
        }

        public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
