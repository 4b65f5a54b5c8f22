/*
 * Tests the database classes that DatabaseFactory builds for each DBMS value. A shared RoundTrip
 * helper creates a table, inserts two rows with parameters and checks every query call against
 * them. The Access, Excel and Other tests run RoundTrip on a fresh temporary file and pass
 * Positional, which rewrites @names as ?, because OLE DB binds parameters by position. Further
 * tests cover the factory's mapping, Excel's kept connection and HDR switch, that connections
 * opened for a DataSet and for a closed reader end up closed, and how parameter pairs and empty
 * scalars are handled. SqlServerDatabaseTests reuses TempFile and RoundTrip.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using DALVORIA.Database;
using Xunit;

namespace DALVORIA.Database.Tests
{
	public class OleDatabaseTests
	{
		/// <summary>
		/// Each call makes its own folder, named by a new GUID, under the temp path, so tests never
		/// share a database file and a name with a space such as "my parts.xls" stays as given.
		/// </summary>
		internal static string TempFile(string name)
		{
			string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			return Path.Combine(folder, name);
		}

		/// <summary>
		/// Writes two rows with parameters into table and reads them back through each call; returns
		/// what ExecuteDataReader gives.
		/// </summary>
		internal static object RoundTrip(DatabaseInterface db, string connect, string table, Func<string, string> placeholders)
		{
			// The table name fills {0} first and placeholders then rewrites the parameter names,
			// so with Positional "INSERT INTO {0} VALUES (@name, @qty, @data)" becomes "INSERT
			// INTO parts VALUES (?, ?, ?)".
			Func<string, string> sql = text => placeholders(string.Format(text, table));
			db.ExecuteNonQuery(sql("CREATE TABLE {0} (name VARCHAR(20), qty INT, data VARBINARY(10))"), CommandType.Text, connect, 30);
			// The trailing arguments are name/value pairs. With ? placeholders the values bind in
			// argument order, so the pairs must follow the order of the placeholders.
			db.ExecuteNonQuery(sql("INSERT INTO {0} VALUES (@name, @qty, @data)"), CommandType.Text, connect, 30,
				"@name", "bolt", "@qty", 3, "@data", new byte[] { 1, 2, 3 });
			db.ExecuteNonQuery(sql("INSERT INTO {0} VALUES (@name, @qty, @data)"), CommandType.Text, connect, 30,
				"@name", "nut", "@qty", 5, "@data", new byte[] { 4 });

			// ExecuteScalar gives text, so the sum 3 + 5 comes back as "8". ExecuteScalarObject
			// keeps the raw value, so the same sum comes back as the long 8L.
			Assert.Equal("8", db.ExecuteScalar(sql("SELECT SUM(qty) FROM {0}"), CommandType.Text, connect, 30));
			byte[] raw = (byte[])db.ExecuteScalarObject(sql("SELECT data FROM {0} WHERE name = @name"), CommandType.Text, connect, 30, "@name", "bolt");
			Assert.Equal(new byte[] { 1, 2, 3 }, raw);
			Assert.Equal(8L, db.ExecuteScalarObject(sql("SELECT SUM(qty) FROM {0}"), CommandType.Text, connect, 30));
			// A query with no matching row ("washer") and a MAX over no rows (no qty is above 9)
			// both give null from ExecuteScalarObject.
			Assert.Null(db.ExecuteScalarObject(sql("SELECT data FROM {0} WHERE name = @name"), CommandType.Text, connect, 30, "@name", "washer"));
			Assert.Null(db.ExecuteScalarObject(sql("SELECT MAX(data) FROM {0} WHERE qty > @qty"), CommandType.Text, connect, 30, "@qty", 9));
			DataSet dataSet = db.ExecuteDataSet(sql("SELECT name FROM {0} ORDER BY name"), CommandType.Text, connect, 30);
			Assert.Equal(new object[] { "bolt", "nut" }, dataSet.Tables[0].Rows.Cast<DataRow>().Select(r => r[0]));
			// The "parts" argument ahead of the pairs becomes the TableName. Only nut has qty 5 >
			// 4, so exactly one row is expected.
			DataTable dataTable = db.ExecuteDataTable(sql("SELECT name, qty FROM {0} WHERE qty > @qty"), CommandType.Text, connect, 30, "parts", "@qty", 4);
			Assert.Equal("parts", dataTable.TableName);
			Assert.Equal("nut", dataTable.Rows.Cast<DataRow>().Single()["name"]);
			// The reader is returned unread, so each caller checks its type and first value.
			// Ordering by qty descending puts nut (5) ahead of bolt (3).
			return db.ExecuteDataReader(sql("SELECT name FROM {0} ORDER BY qty DESC"), CommandType.Text, connect, 30, "parts");
		}

		private static string Positional(string sql)
		{
			// \w+ takes the letters, digits and underscores after @, so "@name" and "@qty" each
			// become "?".
			return System.Text.RegularExpressions.Regex.Replace(sql, "@\\w+", "?");
		}

		[Fact]
		public void FactoryMapsEachDbms()
		{
			Assert.IsType<AccessDatabase>(DatabaseFactory.CreateDatabase(DBMS.Access));
			Assert.IsType<ExcelDatabase>(DatabaseFactory.CreateDatabase(DBMS.Excel));
			Assert.IsType<SqlServerDatabase>(DatabaseFactory.CreateDatabase(DBMS.SqlServer));
			Assert.IsType<OleDatabase>(DatabaseFactory.CreateDatabase(DBMS.Other));
			// MySql and Oracle throw, while a number that is no DBMS member, such as 42, gives
			// null instead.
			Assert.Throws<NotSupportedException>(() => DatabaseFactory.CreateDatabase(DBMS.MySql));
			Assert.Throws<NotSupportedException>(() => DatabaseFactory.CreateDatabase(DBMS.Oracle));
			Assert.Null(DatabaseFactory.CreateDatabase((DBMS)42));
		}

		[Fact]
		public void AccessRoundTripsThroughTheMdbPath()
		{
			object result = RoundTrip(DatabaseFactory.CreateDatabase(DBMS.Access), TempFile("parts.mdb"), "parts", Positional);
			Assert.Equal("nut", Assert.IsType<DataTable>(result).Rows[0][0]);
		}

		[Fact]
		public void ExcelRoundTripsThroughTheWorkbookPath()
		{
			object result = RoundTrip(DatabaseFactory.CreateDatabase(DBMS.Excel), TempFile("my parts.xls"), "[Sheet1$]", Positional);
			Assert.Equal("nut", Assert.IsType<DataTable>(result).Rows[0][0]);
		}

		[Fact]
		public void OtherRoundTripsThroughTheConnectionString()
		{
			// Other takes a full connection string, while the Access and Excel tests pass only a
			// file path.
			string connect = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + TempFile("parts.db");
			OleDbDataReader reader = Assert.IsType<OleDbDataReader>(RoundTrip(DatabaseFactory.CreateDatabase(DBMS.Other), connect, "parts", Positional));
			Assert.True(reader.Read());
			Assert.Equal("nut", reader.GetValue(0));
			reader.Close();
		}

		[Fact]
		public void ExcelKeepsOneConnectionUntilClosed()
		{
			ExcelDatabase excel = (ExcelDatabase)DatabaseFactory.CreateDatabase(DBMS.Excel);
			string book = TempFile("book.xls");
			// The KeepConnection calls reuse one connection until CloseConnection. The sum 1 + 2 +
			// 3 is read back as "6" only after that connection is closed.
			excel.ExecuteNonQueryKeepConnection("CREATE TABLE [Sheet1$] (n INT)", CommandType.Text, book, 30);
			for (int n = 1; n <= 3; n++)
				excel.ExecuteNonQueryKeepConnection("INSERT INTO [Sheet1$] VALUES (?)", CommandType.Text, book, 30, "@n", n);
			excel.CloseConnection();
			Assert.Equal("6", excel.ExecuteScalar("SELECT SUM(n) FROM [Sheet1$]", CommandType.Text, book, 30));

			Assert.Contains("HDR=Yes", excel.GetConnectionString(book));
			excel.Header = false;
			Assert.Contains("HDR=No", excel.GetConnectionString(book));
		}

		/// <summary>
		/// Keeps every connection that GetConnection hands out, so the test can check their state
		/// once the calls return.
		/// </summary>
		private class RecordingDatabase : OleDatabase
		{
			public readonly System.Collections.Generic.List<OleDbConnection> Connections = new System.Collections.Generic.List<OleDbConnection>();

			public override OleDbConnection GetConnection(string connectString)
			{
				OleDbConnection connection = base.GetConnection(connectString);
				Connections.Add(connection);
				return connection;
			}
		}

		[Fact]
		public void DataSetAndClosedReaderReleaseTheirConnections()
		{
			RecordingDatabase db = new RecordingDatabase();
			string connect = "Data Source=" + TempFile("release.db");
			db.ExecuteDataSet("SELECT 1", CommandType.Text, connect, 30);
			((OleDbDataReader)db.ExecuteDataReader("SELECT 1", CommandType.Text, connect, 30, "one")).Close();
			// Each call opens its own connection, so two calls give two. Both connections must be
			// Closed: the DataSet call closes its connection itself, and closing the reader closes
			// the reader's connection.
			Assert.Equal(2, db.Connections.Count);
			Assert.All(db.Connections, connection => Assert.Equal(ConnectionState.Closed, connection.State));
		}

		[Fact]
		public void ParametersArePairsAndAnEmptyScalarIsEmptyText()
		{
			DatabaseInterface db = DatabaseFactory.CreateDatabase(DBMS.Access);
			string file = TempFile("rules.mdb");
			// The pair with a null name is skipped, so ? takes 7; the odd "left over" is ignored.
			Assert.Equal("7", db.ExecuteScalar("SELECT ?", CommandType.Text, file, 30, null, "skipped", "@n", 7, "left over"));
			// WHERE 0 yields no row, and ExecuteScalar then returns empty text rather than null.
			Assert.Equal("", db.ExecuteScalar("SELECT 1 WHERE 0", CommandType.Text, file, 30));
		}
	}
}
