using Microsoft.Data.Sqlite;

namespace Lookback.Core.Storage;

/// <summary>
/// Fina camada sobre uma ligação SQLite. <c>create: false</c> abre para leitura e escrita sem criar o
/// ficheiro; <c>true</c> cria-o (e à pasta) se faltar. Os parâmetros nulos seguem como NULL, e os
/// comandos entram sozinhos na transação aberta por <see cref="Begin"/>.
/// </summary>
public sealed class Db : IDisposable
{
    private readonly SqliteConnection _conn;
    private SqliteTransaction? _tx;

    public Db(string path, bool create)
    {
        if (create)
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        }
        var cs = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = create ? SqliteOpenMode.ReadWriteCreate : SqliteOpenMode.ReadWrite,
            Pooling = false,
        };
        _conn = new SqliteConnection(cs.ToString());
        _conn.Open();
    }

    public int UserVersion
    {
        get => Convert.ToInt32(Scalar("PRAGMA user_version"));
        set => Exec($"PRAGMA user_version = {value}");
    }

    public int Exec(string sql, params (string Name, object? Value)[] args)
    {
        using var cmd = Command(sql, args);
        return cmd.ExecuteNonQuery();
    }

    public object? Scalar(string sql, params (string Name, object? Value)[] args)
    {
        using var cmd = Command(sql, args);
        var v = cmd.ExecuteScalar();
        return v is DBNull ? null : v;
    }

    public List<T> Query<T>(string sql, Func<SqliteDataReader, T> map, params (string Name, object? Value)[] args)
    {
        using var cmd = Command(sql, args);
        using var r = cmd.ExecuteReader();
        var list = new List<T>();
        while (r.Read()) list.Add(map(r));
        return list;
    }

    public void Begin() => _tx = _conn.BeginTransaction();

    public void Commit()
    {
        var tx = _tx ?? throw new InvalidOperationException("Não há transação aberta.");
        // Um COMMIT recusado deixa a transação aberta: fica em _tx para o Rollback que se segue.
        tx.Commit();
        _tx = null;
        tx.Dispose();
    }

    public void Rollback()
    {
        var tx = _tx;
        _tx = null;
        if (tx == null) return;
        try { tx.Rollback(); } finally { tx.Dispose(); }
    }

    private SqliteCommand Command(string sql, (string Name, object? Value)[] args)
    {
        var cmd = _conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.Transaction = _tx;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    public void Dispose()
    {
        Rollback();
        _conn.Dispose();
    }
}
