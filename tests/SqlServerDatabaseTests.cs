/*
 * Runs the SqlServerDatabase from DatabaseFactory against a TdsServer that serves an SQLite temp
 * file. xUnit makes a new instance for each test, so each test gets its own server, and Dispose
 * stops it. The tests reuse RoundTrip with @names kept, and also check multiple result sets,
 * connection release and error reporting.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using DALVORIA.Database;
using SqlServerStandIn;
using Xunit;

namespace DALVORIA.Database.Tests
{
	public class SqlServerDatabaseTests : IDisposable
	{
		private readonly TdsServer server = new TdsServer(OleDatabaseTests.TempFile("server.db"));
		private readonly string connect;
		private readonly DatabaseInterface db = DatabaseFactory.CreateDatabase(DBMS.SqlServer);

		public SqlServerDatabaseTests()
		{
			// Port 0 asks for any free port, and Start returns the port it actually bound.
			connect = "Data Source=127.0.0.1," + server.Start(0) + ";User ID=sa;Password=x";
		}

		public void Dispose()
		{
			server.Stop();
		}

		[Fact]
		public void RoundTripsThroughTheStandIn()
		{
			SqlDataReader reader = Assert.IsType<SqlDataReader>(OleDatabaseTests.RoundTrip(db, connect, "parts", sql => sql));
			Assert.True(reader.Read());
			Assert.Equal("nut", reader.GetString(0));
			reader.Close();

			DataSet two = db.ExecuteDataSet("SELECT name FROM parts; SELECT SUM(qty) AS total FROM parts", CommandType.Text, connect, 30);
			Assert.Equal(2, two.Tables.Count);
			Assert.Equal(8L, two.Tables[1].Rows[0]["total"]);
		}

		[Fact]
		public void ClosingTheReaderFreesItsPooledConnection()
		{
			// With Max Pool Size=1, the scalar call can get a connection only if closing the
			// reader returned the single pooled one. Otherwise SqlClient waits out the 3-second
			// Connect Timeout and fails.
			string onePool = connect + ";Max Pool Size=1;Connect Timeout=3";
			((SqlDataReader)db.ExecuteDataReader("SELECT 1", CommandType.Text, onePool, 30, "one")).Close();
			Assert.Equal("1", db.ExecuteScalar("SELECT 1", CommandType.Text, onePool, 30));
		}

		[Fact]
		public void FailuresSurfaceAsSqlException()
		{
			Assert.Throws<SqlException>(() => db.ExecuteNonQuery("INSERT INTO missing VALUES (1)", CommandType.Text, connect, 30));
			// The server answers any RPC other than sp_executesql with an ERROR token, which
			// SqlClient raises as SqlException.
			Assert.Throws<SqlException>(() => db.ExecuteNonQuery("no_such_procedure", CommandType.StoredProcedure, connect, 30));
		}
	}
}
