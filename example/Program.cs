/*
 * Opens the SQLite file named by the first argument, creates a people table, inserts two rows
 * through numbered parameters, then prints each row and the row count.
 */
using System;
using SqlitePlugin;

class Program
{
	static void Main(string[] args)
	{
		var db = new Sqlite(args[0]);
		db.ExecuteNonQuery("CREATE TABLE IF NOT EXISTS people (name TEXT, age INTEGER)");
		db.ExecuteNonQuery("INSERT INTO people VALUES (@0, @1)", "Ada", 36);
		db.ExecuteNonQuery("INSERT INTO people VALUES (@0, @1)", "Alan", 41);

		foreach(object[] row in db.ExecuteReader("SELECT name, age FROM people"))
			Console.WriteLine(string.Join(", ", row));

		Console.WriteLine("count: " + db.ExecuteScalar("SELECT COUNT(*) FROM people"));
	}
}
