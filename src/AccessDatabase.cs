/*
 * Adapts the OLE DB executor to Access database files. Every method takes a file path in its
 * connectString argument and turns it into a Jet OLE DB connection string. It then hands the call
 * unchanged to one private OleDatabase instance, which opens and closes its own connection per
 * call.
 */
using System.Data;
namespace DALVORIA.Database
{
	/// <summary>
	/// Summary description for AccessDatabase.
	/// </summary>
	public class AccessDatabase : DatabaseInterface
	{
		/// <summary>
		/// Shared by all calls on this object; only its per-call methods are used, so no connection
		/// stays open between calls.
		/// </summary>
		private OleDatabase deleg = new OleDatabase();
		/// <summary>
		/// The file name replaces {0}; for example "C:\data\shop.mdb" gives
		/// "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=C:\data\shop.mdb;" followed by the fixed
		/// admin user.
		/// </summary>
		public string GetConnectionString(string fileName)
		{
			string connectionString =
				"Provider=Microsoft.Jet.OLEDB.4.0;Data Source={0};User Id=admin;Password=;";

			connectionString = string.Format(connectionString, fileName);
			return connectionString;
		}

		/// <summary>
		/// connectString is a file path here, not a connection string; passing a full connection
		/// string would nest it inside Data Source.
		/// </summary>
		public void ExecuteNonQuery(string sql,
            CommandType commandType, string connectString, int timeOut, params object[] opars)
		{
			deleg.ExecuteNonQuery(sql,
                commandType,GetConnectionString(connectString), timeOut, opars);
		}

		public string ExecuteScalar
			(string sql, CommandType commandType, string connectString, int timeOut, params object[] opars)   
		{
			return deleg.ExecuteScalar(sql,commandType,GetConnectionString(connectString) , timeOut, opars);
		}
		public object ExecuteScalarObject(string sql, CommandType commandType, string connectString, int timeOut, params object[] opars)
        {
			return deleg.ExecuteScalarObject
				(sql,commandType,GetConnectionString(connectString) , timeOut, opars);
        }
        public DataSet ExecuteDataSet(string sql, CommandType commandType, string connectString, int timeOut, params object[] opars)
		{
            return deleg.ExecuteDataSet(sql, commandType, GetConnectionString(connectString), timeOut, opars);
        }

		public DataTable ExecuteDataTable
			(string sql, CommandType commandType, string connectString, int timeOut, string tableName, params object[] opars)
		{
            return deleg.ExecuteDataTable(sql, commandType, GetConnectionString(connectString), timeOut, tableName, opars);
		}

		public object ExecuteDataReader
			(string sql, CommandType commandType, string connectString, int timeOut, string tableName, params object[] opars)
		{
            return deleg.ExecuteDataTable(sql, commandType, GetConnectionString(connectString), timeOut, tableName, opars);
		}
	}
}
