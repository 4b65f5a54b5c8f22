/*
 * Maps a DBMS value to a new executor instance on every call; MySql and Oracle throw
 * NotSupportedException.
 */
using System;

namespace DALVORIA.Database
{
	/// <summary>
	/// DatabaseFactory 的摘要说明。
	/// </summary>
	public class DatabaseFactory
	{
		public static DatabaseInterface CreateDatabase(DBMS dbms)   
		{
			switch(dbms)
			{
				case DBMS.Access:
					return new AccessDatabase();
				case DBMS.Excel:
					return new ExcelDatabase();
				case DBMS.MySql:
					throw new NotSupportedException();
				case DBMS.Oracle:
					throw new NotSupportedException();
				case DBMS.SqlServer :
					return new SqlServerDatabase();
                // Other yields the plain OLE DB executor, which passes connectString straight to
                // the connection, so callers give a complete connection string.
                case DBMS.Other :
                    return new OleDatabase();
                   
				// Only reached by values cast from integers outside the enum, for which callers
				// receive null.
				default :
					return null;

			}
		}
	}
}
