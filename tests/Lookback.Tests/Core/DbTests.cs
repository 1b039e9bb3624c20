/*
 * Tests the Db wrapper over SQLite: parameter binding, including null and blobs, scalar and row
 * queries, and explicit transactions. The second test checks that a commit refused by a deferred
 * foreign key can be rolled back, and that the connection can then start a new transaction.
 */
using Lookback.Core.Storage;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Lookback.Tests.Core;

public sealed class DbTests : IDisposable
{
    private readonly TempDir _tmp = new();

    public void Dispose() => _tmp.Dispose();

    [Fact]
    public void Parameters_scalars_and_transactions()
    {
        using var db = new Db(_tmp["nova/pasta/t.db"], true); // cria a pasta
        db.Rollback(); // sem transação: nada a fazer
        db.Exec("CREATE TABLE t(id INTEGER PRIMARY KEY, v TEXT, b BLOB)");
        // A null parameter is stored as SQL NULL, and Exec returns the number of rows affected.
        Assert.Equal(1, db.Exec("INSERT INTO t(v, b) VALUES(@v, @b)", ("@v", null), ("@b", new byte[] { 1, 2 })));
        Assert.Null(db.Scalar("SELECT v FROM t"));
        Assert.Equal(new byte[] { 1, 2 }, db.Scalar("SELECT b FROM t"));

        db.Begin();
        db.Exec("INSERT INTO t(v) VALUES('x')");
        db.UserVersion = 3;
        db.Rollback();
        // user_version is rolled back with the transaction, so it reads 0 again.
        Assert.Equal((0, 1L), (db.UserVersion, (long)db.Scalar("SELECT COUNT(*) FROM t")!));

        db.Begin();
        db.Exec("INSERT INTO t(v) VALUES('y')");
        db.Commit();
        Assert.Equal(["", "y"], db.Query("SELECT COALESCE(v, '') FROM t ORDER BY id", r => r.GetString(0)));
    }

    [Fact]
    public void A_refused_commit_is_undone_by_rollback()
    {
        using var db = new Db(_tmp["t.db"], true);
        db.Exec("PRAGMA foreign_keys = ON");
        db.Exec("CREATE TABLE p(id INTEGER PRIMARY KEY)");
        // The deferred foreign key lets the insert succeed and moves the failure to Commit.
        db.Exec("CREATE TABLE c(p INTEGER REFERENCES p(id) DEFERRABLE INITIALLY DEFERRED)");

        db.Begin();
        db.Exec("INSERT INTO c(p) VALUES(5)");
        Assert.Throws<SqliteException>(db.Commit);
        db.Rollback();

        db.Begin(); // a ligação não ficou presa na transação recusada
        db.Exec("INSERT INTO p(id) VALUES(1)");
        db.Commit();
        // The orphan row is gone after the rollback, and only the later transaction's row remains.
        Assert.Equal((0L, 1L), ((long)db.Scalar("SELECT COUNT(*) FROM c")!, (long)db.Scalar("SELECT COUNT(*) FROM p")!));
    }
}
