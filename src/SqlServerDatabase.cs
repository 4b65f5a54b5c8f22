/*
 * Executes SQL against SQL Server through SqlClient with the same contract as the OLE DB executor.
 * Each call opens its own connection from a full connection string, runs one command and closes
 * the connection in finally. ExecuteDataTable is built on ExecuteDataSet, and only
 * ExecuteDataReader leaves the connection open for its reader. No connection is kept between
 * calls.
 */
using System.Data;
using System.Data.SqlClient;

namespace DALVORIA.Database
{
	/// <summary>
	/// SqlServerDatabase 的摘要说明。
	/// </summary>
	public class SqlServerDatabase : DatabaseInterface
	{
		public SqlConnection GetConnection(string connectString)
		{
			return new SqlConnection(connectString);
		}

		/// <summary>
		/// opars holds name and value pairs as in the OLE DB version, and an odd count drops the
		/// last entry. No types are set here; each SqlParameter infers its type from its value.
		/// SqlClient binds by name, so names match the @ placeholders and pair order does not
		/// matter.
		/// </summary>
		public void SetParameters
            (SqlCommand com,object[] opars)
		{
			for(int i = 0;i < opars.Length / 2;i++)
			{
				if(opars[i*2] != null)
				{
					SqlParameter par = new SqlParameter
						(opars[i*2].ToString(),opars[i*2+1]);
					com.Parameters.Add(par);
				}
			}
		}
        public void ExecuteNonQuery(string sql, CommandType commandType, string connectString, int timeOut, params object[] opars)
        {
            // A new connection is opened per call and closed at the end.
            SqlConnection conn = GetConnection(connectString);
            conn.Open();
            try
            {
                SqlCommand comm = new SqlCommand(sql, conn);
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
        /// <summary>
        /// A null result, from no rows, becomes the empty string; a database null converts to the
        /// same text.
        /// </summary>
        public string ExecuteScalar(string sql, CommandType commandType, string connectString,  int timeOut, params object[] opars)
        {
            SqlConnection conn = GetConnection(connectString);
            conn.Open();
            try
            {
                SqlCommand comm = new SqlCommand(sql, conn);
                comm.CommandType = commandType;
                comm.CommandTimeout = timeOut;
                SetParameters(comm, opars);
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

        /// <summary>
        /// Returns column 0 of the first row (a byte array for a binary column), or null when the
        /// query yields no row or a null.
        /// </summary>
        public object ExecuteScalarObject(string sql, CommandType commandType, string connectString, int timeOut, params object[] opars)
        {
            SqlConnection conn = GetConnection(connectString);
            conn.Open();
            try
            {
                SqlCommand comm = new SqlCommand(sql, conn);
                comm.CommandType = commandType;
                comm.CommandTimeout = timeOut;
                SetParameters(comm, opars);
                SqlDataReader reader = comm.ExecuteReader();
                object raw = null;
                // The reader is advanced once so GetValue works on the first row, if there is one.
                if (reader.Read())
                    raw = reader.GetValue(0);

                // DBNull is an object, not null, so it needs its own check to be reported as null.
                if (raw != null && !(raw is System.DBNull))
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
            SqlConnection conn = GetConnection(connectString);
            conn.Open();
            try
            {
                SqlCommand comm = new SqlCommand(sql, conn);
                comm.CommandType = commandType;
                comm.CommandTimeout = timeOut;
                SetParameters(comm, opars);
                SqlDataAdapter adapter = new SqlDataAdapter(comm);
                DataSet dataSet = new DataSet();
                adapter.Fill(dataSet);
                return dataSet;
            }
            finally
            {
                // Fill leaves an already open connection open, so the close is still needed. The
                // returned DataSet is disconnected and stays usable afterwards.
                if (conn.State != ConnectionState.Closed)
                    conn.Close();
            }
        }

        /// <summary>
        /// Keeps only the first result set and drops any later ones; a statement that returns no
        /// result set makes Tables[0] throw. Unlike the OLE DB version, column types come from the
        /// adapter rather than object. For example, tableName "Orders" renames the first table from
        /// its default name "Table".
        /// </summary>
        public DataTable ExecuteDataTable(string sql, CommandType commandType, string connectString, int timeOut, string tableName, params object[] opars)
        {
            DataSet ds = ExecuteDataSet(sql, commandType, connectString,timeOut, opars);
            DataTable dataTable = ds.Tables[0];
            dataTable.TableName = tableName;
            return dataTable;
        }

        /// <summary>
        /// The reader is returned while its connection is still open; closing the reader closes the
        /// connection.
        /// </summary>
        public object ExecuteDataReader(string sql, CommandType commandType,string connectString, int timeOut, string tableName, params object[] opars)
        {
            // Callers cast the result to SqlDataReader to read it and must close it to release the
            // connection.
            SqlConnection conn = GetConnection(connectString);
            conn.Open();
            SqlCommand comm = new SqlCommand(sql, conn);
            comm.CommandType = commandType;
            comm.CommandTimeout = timeOut;
            SetParameters(comm, opars);
            SqlDataReader dataReader = comm.ExecuteReader(CommandBehavior.CloseConnection);
            return dataReader;
        }
    }
}
