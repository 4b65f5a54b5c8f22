// Stand-in for System.Data.OleDb and the Jet OLE DB provider, which work on Windows only. It holds
// just the types and members that src/OleDatabase.cs calls and hands each call on to
// Microsoft.Data.Sqlite: the connection string's Data Source names the SQLite file, and its other
// keys (Provider, User Id, Password, Extended Properties) are left unused.
using System.Data.Common;
using System.Text;
using Microsoft.Data.Sqlite;

namespace System.Data.OleDb
{
	public enum OleDbType { Integer, Double, Date, Decimal, VarChar }

	public class OleDbConnection : SqliteConnection
	{
		public OleDbConnection(string connectionString)
			: base(new SqliteConnectionStringBuilder
			{
				DataSource = (string)new DbConnectionStringBuilder { ConnectionString = connectionString }["Data Source"]
			}.ToString())
		{
		}
	}

	public class OleDbParameter : SqliteParameter
	{
		public OleDbParameter(string name, object value) : base(name, value)
		{
		}

		public OleDbType OleDbType { get; set; }
	}

	public class OleDbCommand : SqliteCommand
	{
		public OleDbCommand(string commandText, OleDbConnection connection) : base(commandText, connection)
		{
		}

		/// <summary>
		/// OLE DB binds by position: each ? outside quotes and brackets becomes @pN, and the Nth
		/// parameter takes that name.
		/// </summary>
		public override SqliteDataReader ExecuteReader(CommandBehavior behavior)
		{
			StringBuilder sql = new StringBuilder();
			char quote = '\0';
			int position = 0;
			foreach (char c in CommandText)
			{
				if (quote != '\0')
				{
					if (c == quote)
						quote = '\0';
				}
				else if (c == '\'' || c == '"')
					quote = c;
				else if (c == '[')
					quote = ']';
				else if (c == '?' && position < Parameters.Count)
				{
					Parameters[position].ParameterName = "@p" + position;
					sql.Append("@p").Append(position++);
					continue;
				}
				sql.Append(c);
			}
			CommandText = sql.ToString();
			return base.ExecuteReader(behavior);
		}

		public new OleDbDataReader ExecuteReader()
		{
			return new OleDbDataReader(ExecuteReader(CommandBehavior.Default));
		}
	}

	public class OleDbDataReader
	{
		private readonly SqliteDataReader reader;

		internal OleDbDataReader(SqliteDataReader reader)
		{
			this.reader = reader;
		}

		/// <summary>
		/// Lets OleDbCommand.ExecuteReader(behavior), which returns SQLite's reader here, be taken as
		/// an OleDbDataReader, as the real one returns.
		/// </summary>
		public static implicit operator OleDbDataReader(SqliteDataReader reader)
		{
			return new OleDbDataReader(reader);
		}

		public bool Read() { return reader.Read(); }

		public object GetValue(int ordinal) { return reader.GetValue(ordinal); }

		public long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
		{
			return reader.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
		}

		public DataTable GetSchemaTable() { return reader.GetSchemaTable(); }

		public void Close() { reader.Close(); }
	}

	public class OleDbDataAdapter : DbDataAdapter
	{
		public OleDbDataAdapter(OleDbCommand selectCommand)
		{
			SelectCommand = selectCommand;
		}
	}
}
