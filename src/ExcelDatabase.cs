/*
 * Runs SQL against Excel workbooks through OLE DB. It builds a Jet connection string from a file
 * path and the Header flag, then delegates to a private OleDatabase. Most calls open and close a
 * connection each time. ExecuteNonQueryKeepConnection and CloseConnection instead share that
 * delegate's single open connection and are used as a pair.
 */
using System.Data;

namespace DALVORIA.Database
{
	/// <summary>
	/// Summary description for ExcelDatabase.
	/// </summary>
	public class ExcelDatabase : DatabaseInterface
	{
		private OleDatabase deleg = new OleDatabase();
		
		/// <summary>
		/// Read on every GetConnectionString call, so a change applies only to connections opened
		/// afterwards; by default the first row is treated as column names.
		/// </summary>
		private bool header = true;
		/// <summary>
		/// With header false, "book.xls" gives "Provider=Microsoft.Jet.OLEDB.4.0;Data
		/// Source='book.xls';Extended Properties='Excel 8.0;HDR=No';". The HDR part is joined
		/// before Format runs, so only {0} is substituted.
		/// </summary>
		public string GetConnectionString(string fileName)
		{
			string connectionString =
				"Provider=Microsoft.Jet.OLEDB.4.0;Data Source='{0}'" +
				";Extended Properties='Excel 8.0;HDR=" +
				(header ? "Yes" : "No") + "';";

			connectionString = string.Format(connectionString, fileName);
			return connectionString;
		}

		public void ExecuteNonQuery(string sql,
            CommandType commandType,  string connectString, int timeOut, params object[] opars)
		{
			deleg.ExecuteNonQuery(sql,
                commandType,GetConnectionString(connectString),timeOut, opars);
		}

		/// <summary>
		/// The first call opens the connection from its path. Later calls reuse it and ignore both
		/// their own path and any Header change until CloseConnection runs.
		/// </summary>
		public void ExecuteNonQueryKeepConnection
			(string sql, CommandType commandType,
              string connectString, int timeOut,params object[] opars)
		{
			deleg.ExecuteNonQueryKeepConnection
				(sql,commandType,GetConnectionString(connectString), timeOut,opars);
		}

		public void CloseConnection()
		{
			deleg.CloseConnection();
		}

		public string ExecuteScalar
			(string sql, CommandType commandType,
              string connectString, int timeOut, params object[] opars)   
		{
			return deleg.ExecuteScalar(sql,commandType,GetConnectionString(connectString),timeOut,opars);
		}
		public object ExecuteScalarObject(string sql, CommandType commandType, string connectString, int timeOut, params object[] opars)
        {
			return deleg.ExecuteScalarObject
				(sql,commandType,GetConnectionString(connectString),timeOut,opars);
        }
        public DataSet ExecuteDataSet(string sql, CommandType commandType, string connectString, int timeOut, params object[] opars)
		{
            return deleg.ExecuteDataSet(sql, commandType, GetConnectionString(connectString), timeOut, opars);
        }

		public DataTable ExecuteDataTable
			(string sql, CommandType commandType,  string connectString, int timeOut, string tableName, params object[] opars)
		{
            return deleg.ExecuteDataTable(sql, commandType, GetConnectionString(connectString), timeOut, tableName, opars);
		}

		public object ExecuteDataReader
			(string sql, CommandType commandType,  string connectString, int timeOut, string tableName, params object[] opars)
		{
            return deleg.ExecuteDataTable(sql, commandType, GetConnectionString(connectString), timeOut, tableName, opars);
		}
        /// <summary>
        /// 首行为否是列头
        /// </summary>
		public bool Header
		{
			get{return header;}
			set{header = value;}
		}
	}
}
