/*
 * Declares the database kinds the factory switches on and the one contract every executor here
 * implements, so callers can run SQL without knowing which provider sits behind it.
 */
using System.Data;

namespace DALVORIA.Database
{
    /// <summary>
    /// 数据库类型
    /// </summary>
    public enum DBMS
    {
        /// <summary>
        /// Members keep their implicit values, Oracle 0 through Other 5, so reordering them changes
        /// any stored or cast numbers.
        /// </summary>
        Oracle,
        SqlServer,
        MySql,
        Access,
        /// <summary>
        /// microsoft excel
        /// </summary>
        Excel,
        /// <summary>
        /// 其他
        /// </summary>
        Other
    }

	/// <summary>
	/// DatabaseInterface
	/// </summary>
	public interface DatabaseInterface
	{
		/// <summary>
		/// In the implementations here, opars holds alternating name and value entries and timeOut
		/// becomes the command timeout in seconds. connectString is a file path for Access and
		/// Excel but a full connection string otherwise.
		/// </summary>
		void ExecuteNonQuery
            (string sql,
            CommandType commandType,string connectString,int timeOut,params object[] opars);
		string ExecuteScalar(string sql,CommandType commandType,string connectString, int timeOut, params object[] opars);
        object ExecuteScalarObject(string sql, CommandType commandType, string connectString, int timeOut, params object[] opars);
        DataSet ExecuteDataSet(string sql, CommandType commandType, string connectString, int timeOut, params object[] opars);
        DataTable ExecuteDataTable(string sql, CommandType commandType, string connectString, int timeOut, string tableName, params object[] opars);
        object ExecuteDataReader(string sql, CommandType commandType, string connectString, int timeOut, string tableName, params object[] opars);
	}
}
