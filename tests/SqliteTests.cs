/*
 * Tests the Sqlite wrapper in three ways. In the default mode, each call manages its own
 * connection. With false as the second constructor argument, statements fail until OpenConnection
 * is called and then share one connection. Numbered transaction handles run statements that see
 * their own uncommitted rows, and a handle stops working after commit.
 */
using System;
using System.IO;
using SqlitePlugin;
using Xunit;

public class SqliteTests
{
	static Sqlite NewDatabase()
	{
		// Each test gets its own new temp file, so tables made in one test never clash with
		// another's.
		return new Sqlite(Path.GetTempFileName());
	}

	[Fact]
	public void RowsWrittenWithParametersComeBackAsArrays()
	{
		var db = NewDatabase();
		db.ExecuteNonQuery("CREATE TABLE t (id INTEGER, name TEXT)");
		db.ExecuteNonQuery("INSERT INTO t VALUES (@0, @1)", 1, "a");
		db.ExecuteNonQuery("INSERT INTO t VALUES (@0, @1)", 2, "b");

		var rows = db.ExecuteReader("SELECT id, name FROM t WHERE id >= @0 ORDER BY id", 1);
		// Integer columns come back as long (1L), not int, so the expected arrays must use long
		// values or the comparison fails.
		Assert.Equal(new[] { new object[] { 1L, "a" }, new object[] { 2L, "b" } }, rows);
		Assert.Empty(db.ExecuteReader("SELECT id FROM t WHERE name = @0", "none"));
		Assert.False(db.IsConnectionOpen);
	}

	[Fact]
	public void ScalarReturnsComputedValue()
	{
		// Arguments bind to @0 and @1 in order, so 2 + 3 comes back as the 64-bit integer 5L.
		Assert.Equal(5L, NewDatabase().ExecuteScalar("SELECT @0 + @1", 2, 3));
	}

	[Fact]
	public void FailedStatementThrowsAndLeavesConnectionClosed()
	{
		var db = NewDatabase();
		Assert.ThrowsAny<Exception>(() => db.ExecuteNonQuery("INSERT INTO missing VALUES (1)"));
		// The connection ends up closed even when the statement throws.
		Assert.False(db.IsConnectionOpen);
	}
}

public class ManualConnectionTests
{
	[Fact]
	public void StatementsRunOnOneConnectionBetweenOpenAndClose()
	{
		var db = new Sqlite(Path.GetTempFileName(), false);
		var error = Assert.Throws<Exception>(() => db.ExecuteScalar("SELECT 1"));
		Assert.StartsWith("Connection is not open", error.Message);

		db.OpenConnection();
		Assert.True(db.IsConnectionOpen);
		// A TEMP table exists only on the connection that made it, so reading 7 back shows these
		// statements shared one connection.
		db.ExecuteNonQuery("CREATE TEMP TABLE t (x INTEGER)");
		db.ExecuteNonQuery("INSERT INTO t VALUES (@0)", 7);
		Assert.Equal(7L, db.ExecuteScalar("SELECT x FROM t"));

		db.CloseConnection();
		Assert.False(db.IsConnectionOpen);
	}
}

public class TransactionTests
{
	static Sqlite OpenWithTable()
	{
		var db = new Sqlite(Path.GetTempFileName(), false);
		db.OpenConnection();
		db.ExecuteNonQuery("CREATE TABLE t (x INTEGER)");
		return db;
	}

	[Fact]
	public void CommittedRowsStayAndHandleIsGone()
	{
		var db = OpenWithTable();
		// The handle goes after the SQL and before any parameters; handle 1 was never begun, so
		// the call throws.
		var neverBegun = Assert.Throws<Exception>(() => db.ExecuteNonQueryOnTransaction("INSERT INTO t VALUES (1)", 1));
		Assert.Equal("Transaction with handle 1 does not exist", neverBegun.Message);

		long handle = db.BeginTransaction();
		db.ExecuteNonQueryOnTransaction("INSERT INTO t VALUES (@0)", handle, 1);
		Assert.Equal(1L, db.ExecuteScalarOnTransaction("SELECT COUNT(*) FROM t", handle));
		db.CommitTransaction(handle);
		Assert.Single(db.ExecuteReader("SELECT x FROM t"));

		var error = Assert.Throws<Exception>(() => db.ExecuteReaderOnTransaction("SELECT x FROM t", handle));
		Assert.Equal("Transaction with handle " + handle + " does not exist", error.Message);
	}

	[Fact]
	public void RolledBackRowsAreGone()
	{
		var db = OpenWithTable();
		long handle = db.BeginTransaction();
		db.ExecuteNonQueryOnTransaction("INSERT INTO t VALUES (@0)", handle, 1);
		Assert.Single(db.ExecuteReaderOnTransaction("SELECT x FROM t", handle));
		db.RollbackTransaction(handle);
		// Rollback discards the insert, so a plain read outside the transaction finds no rows.
		Assert.Empty(db.ExecuteReader("SELECT x FROM t"));
	}
}
