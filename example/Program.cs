using System;
using System.Data;
using System.Linq;

namespace DALVORIA.Database.Example
{
	/// <summary>
	/// dotnet run --project example -- DBMS CONNECT SQL [NAME VALUE]...
	/// A SELECT prints each row of ExecuteDataTable, values tab-separated; other SQL runs through
	/// ExecuteNonQuery.
	/// </summary>
	public class Program
	{
		public static void Main(string[] args)
		{
			if (args.Length < 3)
			{
				Console.Error.WriteLine("usage: DBMS CONNECT SQL [NAME VALUE]...");
				Environment.Exit(2);
			}
			DatabaseInterface database =
				DatabaseFactory.CreateDatabase((DBMS)Enum.Parse(typeof(DBMS), args[0], true));
			object[] opars = args.Skip(3).ToArray<object>();
			if (args[2].TrimStart().StartsWith("SELECT", StringComparison.OrdinalIgnoreCase))
			{
				DataTable table = database.ExecuteDataTable(args[2], CommandType.Text, args[1], 30, "rows", opars);
				foreach (DataRow row in table.Rows)
					Console.WriteLine(string.Join("\t", row.ItemArray));
			}
			else
			{
				database.ExecuteNonQuery(args[2], CommandType.Text, args[1], 30, opars);
			}
		}
	}
}
