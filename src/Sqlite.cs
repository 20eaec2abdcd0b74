using System;
using Mono.Data.Sqlite;
using System.Collections.Generic;

namespace SqlitePlugin
{
	public class Sqlite
	{
		/// <summary>
		/// Gets a value indicating whether this connection is open.
		/// </summary>
		/// <value><c>true</c> if this connection is open; otherwise, <c>false</c>.</value>
		public bool IsConnectionOpen { get; private set; }
		
		/// <summary>
		/// Gets or sets a value indicating whether this connection will be opened before a query is executed and closed after it is executed.
		/// </summary>
		/// <value><c>true</c> if this connection will be opened and closed automatically; otherwise, <c>false</c>.</value>
		public bool AutoOpenConnection { get; set; }

		/// <summary>
		/// The transactions, keyed by their handle.
		/// </summary>
		readonly Dictionary<long, SqliteTransaction> transactions;

		/// <summary>
		/// The handle given to the last transaction begun.
		/// </summary>
		long lastTransactionHandle;

		/// <summary>
		/// The sqlite connection.
		/// </summary>
		readonly SqliteConnection connection;

		/// <summary>
		/// Initializes a new instance of the <see cref="SqlitePlugin.Sqlite"/> class.
		/// </summary>
		/// <param name="databasePath">The path of the database.</param>
		/// <param name="autoOpenConnection">If set to <c>true</c> then connections will be opened, and closed, before and after each query they are executed for.</param>
		public Sqlite(string databasePath, bool autoOpenConnection)
		{
			// The path is appended without escaping, and the connection is not opened here.
			connection = new SqliteConnection("URI=file:" + databasePath);

			transactions = new Dictionary<long, SqliteTransaction>();

			AutoOpenConnection = autoOpenConnection;

			IsConnectionOpen = false;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="SqlitePlugin.Sqlite"/> class with AutoOpenConnection = true.
		/// </summary>
		public Sqlite(string databasePath) : this(databasePath, true) { }

		/// <summary>
		/// Executes a non-query command
		/// </summary>
		/// <param name="query">The query.</param>
		/// <param name="parameters">The parameters to inject into the query.</param>
		public void ExecuteNonQuery(string query, params object[] parameters)
		{
			// This runs outside any transaction.
			ExecuteNonQueryOnTransaction(query, -1, parameters);
		}

		/// <summary>
		/// This executes a non-query command, optionally on the transaction with the given handle.
		/// Pass -1 for no transaction.
		/// </summary>
		public void ExecuteNonQueryOnTransaction(string query, long transactionHandle, params object[] parameters)
		{
			try
			{
				if(AutoOpenConnection)
					Open();

				// When AutoOpenConnection is false, the caller must have opened the connection
				// first. IsConnectionOpen only reflects this class's own Open and Close calls.
				if(!IsConnectionOpen)
					throw new Exception("Connection is not open. Try setting AutoOpenConnection true or calling OpenConnection before calling this function");

				// Only positive handles get the friendly "does not exist" message. -1 and other
				// non-positive values fall through to the lookup below.
				if(transactionHandle > 0)
				{
					if(!transactions.ContainsKey(transactionHandle))
						throw new Exception(string.Format ("Transaction with handle {0} does not exist", transactionHandle));
				}

				using(var command = connection.CreateCommand())
				{
					command.CommandText = query;

					// -1 means no transaction. Any other handle is looked up directly, so 0 or a
					// negative handle other than -1 skips the existence check above and fails on
					// the dictionary lookup instead.
					if(transactionHandle != -1)
						command.Transaction = transactions[transactionHandle];

					// Parameters bind by position as @0, @1, and so on. For example,
					// ExecuteNonQuery("INSERT INTO t VALUES (@0, @1)", 5, "a") binds @0=5 and
					// @1="a". Passing a null array here throws, while passing no arguments binds
					// nothing.
					for(int i=0; i<parameters.Length; i++)
						command.Parameters.AddWithValue("@" + i, parameters[i]);

					command.ExecuteNonQuery();
				}
			}
			finally
			{
				// This runs even when Open or the command throws, so in auto mode the connection
				// is always closed after a call. That includes the case where opening failed.
				if(AutoOpenConnection)
					Close();
			}
		}

		/// <summary>
		/// Executes a reader command
		/// </summary>
		/// <returns>The result of the command.</returns>
		/// <param name="query">The query.</param>
		/// <param name="parameters">The parameters.</param>
		public List<object[]> ExecuteReader(string query, params object[] parameters)
		{
			// This runs outside any transaction.
			return ExecuteReaderOnTransaction(query, -1, parameters);
		}

		/// <summary>
		/// Executes a reader command as part of an ongoing transaction
		/// </summary>
		/// <returns>The result of the command.</returns>
		/// <param name="query">The query.</param>
		/// <param name="transactionHandle">The handle for the transaction to run on.</param>
		/// <param name="parameters">The parameters.</param>
		public List<object[]> ExecuteReaderOnTransaction(string query, long transactionHandle, params object[] parameters)
		{
			try
			{
				if(AutoOpenConnection)
					Open();

				if(!IsConnectionOpen)
					throw new Exception("Connection is not open. Try setting AutoOpenConnection true or calling OpenConnection before calling this function");

				if(transactionHandle > 0)
				{
					if(!transactions.ContainsKey(transactionHandle))
						throw new Exception(string.Format ("Transaction with handle {0} does not exist", transactionHandle));
				}

				// An empty result set returns an empty list, never null.
				List<object[]> data = new List<object[]>();

				using(var command = connection.CreateCommand())
				{
					command.CommandText = query;

					if(transactionHandle != -1)
						command.Transaction = transactions[transactionHandle];

					for(int i=0; i<parameters.Length; i++)
						command.Parameters.AddWithValue("@" + i, parameters[i]);


					using(var reader = command.ExecuteReader())
					{
						while(reader.Read())
						{
							// Each row is copied into its own array while the reader is live. The
							// rows stay usable after the finally block closes the connection.
							object[] vals = new object[reader.FieldCount];
							reader.GetValues(vals);
							
							data.Add(vals);
						}
					}
				}

				return data;
			}
			finally
			{
				if(AutoOpenConnection)
					Close();
			}
		}

		/// <summary>
		/// Executes a scalar command against the database.
		/// </summary>
		/// <returns>The result of the command.</returns>
		/// <param name="query">The query.</param>
		/// <param name="parameters">The parameters.</param>
		public object ExecuteScalar(string query, params object[] parameters)
		{
			// This runs outside any transaction.
			return ExecuteScalarOnTransaction(query, -1, parameters);
		}

		/// <summary>
		/// Executes a scalar command as part of an ongoing transaction
		/// </summary>
		/// <returns>The result of the command.</returns>
		/// <param name="query">The query.</param>
		/// <param name="transactionHandle">The handle for the transaction to run on.</param>
		/// <param name="parameters">The parameters.</param>
		public object ExecuteScalarOnTransaction(string query, long transactionHandle, params object[] parameters)
		{
			try
			{
				if(AutoOpenConnection)
					Open();
				
				if(!IsConnectionOpen)
					throw new Exception("Connection is not open. Try setting AutoOpenConnection true or calling OpenConnection before calling this function");
				
				if(transactionHandle > 0)
				{
					if(!transactions.ContainsKey(transactionHandle))
						throw new Exception(string.Format ("Transaction with handle {0} does not exist", transactionHandle));
				}

				using(var command = connection.CreateCommand())
				{
					command.CommandText = query;
					
					if(transactionHandle != -1)
						command.Transaction = transactions[transactionHandle];
					
					for(int i=0; i<parameters.Length; i++)
						command.Parameters.AddWithValue("@" + i, parameters[i]);
					
					// The return value is computed before the finally block closes the connection.
					return command.ExecuteScalar();
				}
			}
			finally
			{
				if(AutoOpenConnection)
					Close();
			}
		}


		/// <summary>
		/// Opens the connection, for use when AutoOpenConnection is false.
		/// </summary>
		public void OpenConnection()
		{
			Open();
		}

		/// <summary>
		/// Closes the connection opened by OpenConnection.
		/// </summary>
		public void CloseConnection()
		{
			Close();
		}

		/// <summary>
		/// Begins a transaction on the open connection.
		/// </summary>
		/// <returns>The handle to pass to the *OnTransaction methods.</returns>
		public long BeginTransaction()
		{
			var transaction = connection.BeginTransaction();
			transactions.Add(++lastTransactionHandle, transaction);
			return lastTransactionHandle;
		}

		/// <summary>
		/// Commits the transaction with the given handle, after which the handle no longer exists.
		/// </summary>
		/// <param name="transactionHandle">The handle of the transaction.</param>
		public void CommitTransaction(long transactionHandle)
		{
			transactions[transactionHandle].Commit();
			transactions.Remove(transactionHandle);
		}

		/// <summary>
		/// Rolls back the transaction with the given handle, after which the handle no longer exists.
		/// </summary>
		/// <param name="transactionHandle">The handle of the transaction.</param>
		public void RollbackTransaction(long transactionHandle)
		{
			transactions[transactionHandle].Rollback();
			transactions.Remove(transactionHandle);
		}

		/// <summary>
		/// Opens the connection.
		/// </summary>
		void Open()
		{
			connection.Open();
			// This is set only after Open succeeds, so a failed open leaves the flag false.
			IsConnectionOpen = true;
		}

		/// <summary>
		/// Closes the connection.
		/// </summary>
		void Close()
		{
			connection.Close();
			IsConnectionOpen = false;
		}
	}
}
