// Stand-in for the FreeSql ORM, which no registry here serves: the members that the repository calls,
// working on SQLite through sqlite-net-pcl, with Id as primary key. The interfaces hold the work.
using System.Linq.Expressions;
using FreeSql;
using SQLite;

public interface IFreeSql : IDisposable
{
    SQLiteConnection Connection { get; }
    IFreeSql CodeFirst => this;
    IFreeSql DbFirst => this;
    IFreeSql Ado => this;

    ISelect<T> Select<T>() => new SqliteSelect<T>(Table<T>());

    ISelect<T> Select<T>(object key)
    {
        var row = Expression.Parameter(typeof(T));
        var id = Expression.Property(row, Key<T>().PropertyName);
        return Select<T>().Where(Expression.Lambda<Func<T, bool>>(Expression.Equal(id, Expression.Constant(Convert.ChangeType(key, id.Type))), row));
    }

    SqliteInsert<T> Insert<T>(IEnumerable<T> source) => new(Table<T>(), source.ToList());

    SqliteDelete<T> Delete<T>() => new(Table<T>(), []);

    // An array of keys, or an object whose property named like the key holds one.
    SqliteDelete<T> Delete<T>(object keys) => new(Table<T>(), keys as object[] ??
        [keys.GetType().GetProperties().Single(p => p.Name.Equals(Key<T>().PropertyName, StringComparison.OrdinalIgnoreCase)).GetValue(keys)]);

    SqliteUpdate<T> Update<T>() => new(Connection);

    TableInfo GetTableByEntity(Type type) => new(Map(type).TableName);
    void SyncStructure(Type type) => Connection.CreateTable(type, CreateFlags.ImplicitPK);
    bool ExistsTable(string name, bool ignoreCase) =>
        Connection.ExecuteScalar<int>("SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = ?" + (ignoreCase ? " COLLATE NOCASE" : ""), name) > 0;
    Task<int> ExecuteNonQueryAsync(string sql) => Task.FromResult(Connection.Execute(sql));

    private TableQuery<T> Table<T>()
    {
        Key<T>();
        return new TableQuery<T>(Connection);
    }

    private TableMapping.Column Key<T>() => Map(typeof(T)).PK;

    // Maps the type with Id as its primary key before any other call maps it without one.
    private TableMapping Map(Type type) => Connection.GetMapping(type, CreateFlags.ImplicitPK);
}

namespace FreeSql
{
    public class SqliteFreeSql(string path) : IFreeSql
    {
        public SQLiteConnection Connection { get; } = new(path);

        public void Dispose() => Connection.Close();
    }

    // Each call changes this select; each sort key after the first breaks ties.
    public interface ISelect<T>
    {
        TableQuery<T> Query { get; set; }

        ISelect<T> Where(Expression<Func<T, bool>> predicate) => Set(Query.Where(predicate));
        ISelect<T> OrderBy<TMember>(Expression<Func<T, TMember>> column) => Set(Query.ThenBy(column));
        ISelect<T> OrderBy<TMember>(bool condition, Expression<Func<T, TMember>> column) => condition ? OrderBy(column) : this;
        ISelect<T> OrderByDescending<TMember>(Expression<Func<T, TMember>> column) => Set(Query.ThenByDescending(column));
        ISelect<T> OrderByDescending<TMember>(bool condition, Expression<Func<T, TMember>> column) => condition ? OrderByDescending(column) : this;

        ISelect<T> Count(out long total)
        {
            total = Query.Count();
            return this;
        }

        ISelect<T> Page(int pageNumber, int pageSize) => Set(Query.Skip((pageNumber - 1) * pageSize).Take(pageSize));
        /// <summary>
        /// The cancellation token is ignored and the count runs synchronously, unlike FreeSql,
        /// whose async calls pass the token on to the database command.
        /// </summary>
        Task<long> CountAsync(CancellationToken cancellationToken) => Task.FromResult((long)Query.Count());
        Task<List<T>> ToListAsync(bool includeNestedMembers = false, CancellationToken cancellationToken = default) => Task.FromResult(Query.ToList());
        Task<List<TReturn>> ToListAsync<TReturn>(CancellationToken cancellationToken) => Task.FromResult(Query.ToList().Cast<TReturn>().ToList());

        private ISelect<T> Set(TableQuery<T> query)
        {
            Query = query;
            return this;
        }
    }

    public class SqliteSelect<T>(TableQuery<T> query) : ISelect<T>
    {
        public TableQuery<T> Query { get; set; } = query;
    }

    public class SqliteInsert<T>(TableQuery<T> table, List<T> rows)
    {
        public Task<List<T>> ExecuteInsertedAsync(CancellationToken cancellationToken)
        {
            table.Connection.InsertAll(rows);
            return Task.FromResult(rows.Select(row => (T)table.Connection.Find(table.Table.PK.GetValue(row), table.Table)).ToList());
        }
    }

    public class SqliteDelete<T>(TableQuery<T> table, object[] keys)
    {
        private Func<int> _run = () => keys.Sum(key => table.Connection.Delete<T>(key));

        public SqliteDelete<T> Where(Expression<Func<T, bool>> predicate)
        {
            _run = () => table.Delete(predicate);
            return this;
        }

        public Task<int> ExecuteAffrowsAsync(CancellationToken cancellationToken = default) => Task.FromResult(_run());
    }

    public class SqliteUpdate<T>(SQLiteConnection db)
    {
        private IEnumerable<T> _rows;

        public SqliteUpdate<T> SetSource(T row) => SetSource([row]);

        public SqliteUpdate<T> SetSource(IEnumerable<T> rows)
        {
            _rows = rows;
            return this;
        }

        public Task<int> ExecuteAffrowsAsync(CancellationToken cancellationToken) => Task.FromResult(db.UpdateAll(_rows));
    }

    public record TableInfo(string DbName);
}
