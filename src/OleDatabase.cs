/*
 * Executes SQL through OLE DB. Each query method opens a fresh connection from the given string,
 * builds a command with the type, timeout and parameters, and runs it. The connection is then
 * closed in a finally block, except in ExecuteDataReader, which hands its lifetime to the returned
 * reader. ExecuteNonQueryKeepConnection instead keeps one connection in a field until
 * CloseConnection; the Access and Excel executors route all their work through this class.
 */
using System;
using System.Data;
using System.Data.OleDb;

namespace DALVORIA.Database
{
	/// <summary>
	/// Summary description for OleDatabase.
	/// </summary>
	public class OleDatabase : DatabaseInterface
	{
		/// <summary>
		/// Set only by ExecuteNonQueryKeepConnection and cleared only by CloseConnection; the
		/// per-call methods never touch it.
		/// </summary>
		private OleDbConnection connection;
		public virtual OleDbConnection GetConnection(string connectString)
		{
			return new OleDbConnection(connectString);
		}

		/// <summary>
		/// opars is read in pairs, name then value. With 5 entries Length / 2 is 2, so the last
		/// entry is ignored; a pair with a null name is skipped, and opars itself must not be null.
		/// OLE DB text commands bind by position, so pairs follow the placeholder order.
		/// </summary>
		public void SetParameters
			(OleDbCommand com,object[] opars)
		{
			for(int i = 0;i < opars.Length / 2;i++)
			{
				if(opars[i*2] != null)
				{
					OleDbParameter par = new OleDbParameter
						(opars[i*2].ToString(),opars[i*2+1]);
					// Values of types not matched below keep whatever type the parameter inferred;
					// Single maps to Double just like double.
					if(opars[i*2+1] is string)
					{
						par.OleDbType = OleDbType.VarChar;
					}
					if(opars[i*2+1] is decimal)
					{
						par.OleDbType = OleDbType.Decimal;
					}
					if(opars[i*2+1] is double)
					{
						par.OleDbType = OleDbType.Double;
					}
					if(opars[i*2+1] is Single)
					{
						par.OleDbType = OleDbType.Double;
					}
					if(opars[i*2+1] is int)
					{
						par.OleDbType = OleDbType.Integer;
					}
					if(opars[i*2+1] is DateTime)
					{
						par.OleDbType = OleDbType.Date;
					}
					com.Parameters.Add(par);
				}
			}
		}
        public void ExecuteNonQuery(string sql, CommandType commandType, string connectString, int timeOut, params object[] opars)
        {
            OleDbConnection conn = GetConnection(connectString);
            // Open runs before try, so a failed open leaves nothing to close; once open, finally
            // closes it even if the command throws.
            conn.Open();
            try
            {
                OleDbCommand comm = new OleDbCommand(sql, conn);
                comm.CommandType = commandType;
                comm.CommandTimeout = timeOut;
                SetParameters(comm, opars);
                comm.ExecuteNonQuery();
            }
            finally
            {
                conn.Close();
            }
        }
        public void ExecuteNonQueryKeepConnection(string sql, CommandType commandType, string connectString, int timeOut, params object[] opars)
		{
			// Reuses the open connection whenever one exists, so connectString only matters on the
			// first call after CloseConnection.
			if(connection == null)
			{
				connection = GetConnection(connectString);
				connection.Open();
			}
			OleDbCommand comm = new OleDbCommand(sql,connection);
			comm.CommandType = commandType;
			comm.CommandTimeout = timeOut;
			SetParameters(comm,opars);
			comm.ExecuteNonQuery();
		}
       
		public void CloseConnection()
		{	
			// Errors from Close are swallowed, including the one raised when no connection was
			// ever opened, so calling this twice is harmless. The field is then reset so the next
			// kept call opens anew.
			try
			{
				connection.Close();
			}
			catch(Exception)
			{
			}
			connection = null;
		}
        public string ExecuteScalar(string sql, CommandType commandType, string connectString, int timeOut, params object[] opars)
		{
            OleDbConnection conn = GetConnection(connectString);
			conn.Open();
			try
			{
				OleDbCommand comm = new OleDbCommand(sql,conn);
				comm.CommandType = commandType;
				comm.CommandTimeout = timeOut;
				SetParameters(comm,opars);
				// No row gives null, mapped to the empty string; a database null converts to the
				// same text, so callers cannot tell the two apart.
				object o = comm.ExecuteScalar();
				if(o != null)
					return o.ToString();
				else
					return "";
			}
			finally
			{
				conn.Close();
			}
		}
        public object ExecuteScalarObject(string sql, CommandType commandType, string connectString, int timeOut, params object[] opars)
        {
            OleDbConnection conn = GetConnection(connectString);
			conn.Open();
			try
			{
				OleDbCommand comm = new OleDbCommand(sql,conn);
				comm.CommandType = commandType;
				comm.CommandTimeout = timeOut;
				SetParameters(comm, opars);
				OleDbDataReader reader = comm.ExecuteReader();
				object raw = null;
				// Only column 0 of the first row is read; no row and DBNull both come back as
				// null.
				if (reader.Read())
					raw = reader.GetValue(0);
				if (raw != null && !(raw is DBNull))
					return raw;
				else
					return null;
			}
			finally
			{
				conn.Close();
			}
        }
        public DataSet ExecuteDataSet(string sql, CommandType commandType, string connectString, int timeOut, params object[] opars)
        {
            OleDbConnection conn = GetConnection(connectString);
            conn.Open();
            try
            {
                OleDbCommand comm = new OleDbCommand(sql, conn);
                comm.CommandType = commandType;
                comm.CommandTimeout = timeOut;
                SetParameters(comm,opars);
                OleDbDataAdapter adapter = new OleDbDataAdapter(comm);
                DataSet dataSet = new DataSet();
                adapter.Fill(dataSet);
                return dataSet;
            }
            finally
            {
                conn.Close();
            }
        }

        public DataTable ExecuteDataTable(string sql, CommandType commandType, string connectString, int timeOut, string tableName, params object[] opars)
		{
			OleDbConnection conn = GetConnection(connectString);
            conn.Open();
			try
			{
				OleDbCommand comm = new OleDbCommand(sql,conn);
				comm.CommandType = commandType;
				comm.CommandTimeout = timeOut;
				SetParameters(comm,opars);
				OleDbDataReader dataReader = comm.ExecuteReader();
				DataTable dataTable = new DataTable();
				DataTable schemaTable = dataReader.GetSchemaTable();
				// Each schema row describes one result column, and its first field is the column
				// name. Columns are typed object so any value, including DBNull, fits. Two result
				// columns with the same name make Columns.Add throw.
				foreach (DataRow dr in schemaTable.Rows)
				{
					dataTable.Columns.Add(dr[0].ToString(),
						System.Type.GetType("System.Object"));
				}
				while (dataReader.Read())
				{
					DataRow newRow = dataTable.NewRow();
					for (int i = 0; i < schemaTable.Rows.Count; ++i)
					{
						newRow[i] = dataReader.GetValue(i);
					}
					dataTable.Rows.Add(newRow);
				}
				dataReader.Close();
				dataTable.TableName = tableName;
				return dataTable;
			}
			finally
			{
				conn.Close();
			}
		}

		/// <summary>
		/// Returns an open reader; closing it closes its connection.
		/// </summary>
		public object ExecuteDataReader(string sql, CommandType commandType, string connectString, int timeOut, string tableName, params object[] opars)
        {
			OleDbConnection conn = GetConnection(connectString);
			conn.Open();
			OleDbCommand comm = new OleDbCommand(sql,conn);
			comm.CommandType = commandType;
			comm.CommandTimeout = timeOut;
			SetParameters(comm, opars);
			OleDbDataReader dataReader = comm.ExecuteReader(CommandBehavior.CloseConnection);
			return dataReader;
		}
    }
}
