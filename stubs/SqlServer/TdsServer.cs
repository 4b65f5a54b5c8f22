// Stand-in for SQL Server: a small server on 127.0.0.1 that speaks the part of TDS that
// System.Data.SqlClient sends for the library's calls and runs each statement on an SQLite file
// through Microsoft.Data.Sqlite. Start it with `dotnet run --project stubs/SqlServer -- PORT FILE`,
// or in-process with new TdsServer(file).Start(port).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
	public class TdsServer
	{
		private const byte BigInt = 0x26, Float = 0x6D, VarBinary = 0xA5, NVarChar = 0xE7;
		private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
		private readonly string file;
		private TcpListener listener;

		public TdsServer(string file)
		{
			this.file = file;
		}

		public static void Main(string[] args)
		{
			int port = new TdsServer(args[1]).Start(int.Parse(args[0]));
			Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port);
			Thread.Sleep(Timeout.Infinite);
		}

		/// <summary>
		/// Listens on 127.0.0.1:port (0 picks a free one) and returns the port.
		/// </summary>
		public int Start(int port)
		{
			listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Task.Run(async () =>
			{
				while (true)
				{
					TcpClient client = await listener.AcceptTcpClientAsync();
					_ = Task.Run(() => Serve(client));
				}
			});
			return ((IPEndPoint)listener.LocalEndpoint).Port;
		}

		public void Stop()
		{
			listener.Stop();
		}

		private void Serve(TcpClient client)
		{
			using (client)
			using (SqliteConnection sqlite = new SqliteConnection("Data Source=" + file))
			{
				NetworkStream stream = client.GetStream();
				int packetSize = 4096;
				try
				{
					while (true)
					{
						byte type;
						BinaryReader request = new BinaryReader(new MemoryStream(ReadMessage(stream, out type)));
						MemoryStream response = new MemoryStream();
						BinaryWriter w = new BinaryWriter(response);
						switch (type)
						{
							case 0x12: // PRELOGIN: VERSION, then ENCRYPTION as NOT_SUP
								w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
								break;
							case 0x10: // LOGIN7: any login is accepted
								request.BaseStream.Position = 8;
								int asked = request.ReadInt32();
								sqlite.Open();
								Token(w, 0xE3, t => { t.Write((byte)7); t.Write((byte)5); t.Write(Collation); t.Write((byte)0); });
								Token(w, 0xE3, t => { t.Write((byte)4); BVarChar(t, asked.ToString()); BVarChar(t, packetSize.ToString()); });
								Token(w, 0xAD, t =>
								{
									t.Write((byte)1);
									t.Write(new byte[] { 0x74, 0, 0, 4 });
									BVarChar(t, "SQLite stand-in");
									t.Write(new byte[] { 16, 0, 0, 0 });
								});
								Done(w, 0, 0);
								packetSize = asked;
								break;
							case 0x01: // SQL batch
								SkipHeaders(request);
								Run(sqlite, Encoding.Unicode.GetString(request.ReadBytes((int)request.BaseStream.Length)), new List<SqliteParameter>(), w);
								break;
							case 0x03: // RPC
								Rpc(sqlite, request, w);
								break;
							// Message types not handled here get no reply at all. An attention
							// (cancel) packet, which SQL Server acknowledges with a DONE token,
							// therefore goes unanswered.
							default:
								continue;
						}
						Send(stream, response.ToArray(), packetSize);
					}
				}
				catch (EndOfStreamException)
				{
				}
				catch (IOException)
				{
				}
			}
		}

		/// <summary>
		/// Joins a request's packets until the one with the end-of-message bit.
		/// </summary>
		private static byte[] ReadMessage(Stream stream, out byte type)
		{
			MemoryStream data = new MemoryStream();
			byte[] header = new byte[8];
			do
			{
				stream.ReadExactly(header);
				type = header[0];
				byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
				stream.ReadExactly(body);
				data.Write(body);
			}
			while ((header[1] & 1) == 0);
			return data.ToArray();
		}

		private static void Send(Stream stream, byte[] data, int packetSize)
		{
			int offset = 0;
			byte id = 1;
			do
			{
				int length = Math.Min(packetSize - 8, data.Length - offset);
				bool last = offset + length == data.Length;
				stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, id++, 0 });
				stream.Write(data, offset, length);
				offset += length;
			}
			while (offset < data.Length);
		}

		private static void SkipHeaders(BinaryReader request)
		{
			request.BaseStream.Position = request.ReadInt32();
		}

		/// <summary>
		/// Only sp_executesql (ProcID 10) runs: @stmt and @params come first, then the named values.
		/// </summary>
		private static void Rpc(SqliteConnection sqlite, BinaryReader request, BinaryWriter w)
		{
			SkipHeaders(request);
			if (request.ReadUInt16() != 0xFFFF || request.ReadUInt16() != 10)
			{
				Error(w, "SQLite has no stored procedures");
				return;
			}
			request.ReadUInt16();
			List<SqliteParameter> parameters = new List<SqliteParameter>();
			while (request.BaseStream.Position < request.BaseStream.Length)
			{
				string name = Encoding.Unicode.GetString(request.ReadBytes(request.ReadByte() * 2));
				request.ReadByte();
				parameters.Add(new SqliteParameter(name, ReadValue(request) ?? DBNull.Value));
			}
			Run(sqlite, (string)parameters[0].Value, parameters.Skip(2), w);
		}

		private static object ReadValue(BinaryReader r)
		{
			byte type = r.ReadByte();
			switch (type)
			{
				case 0x26: case 0x68: case 0x6D: case 0x6F: // INTN, BITN, FLTN, DATETIMN
					r.ReadByte();
					byte[] b = r.ReadBytes(r.ReadByte());
					if (b.Length == 0)
						return null;
					if (type == 0x68)
						return b[0] != 0;
					if (type == 0x6D)
						return b.Length == 8 ? BitConverter.ToDouble(b, 0) : BitConverter.ToSingle(b, 0);
					if (type == 0x6F)
						return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(BitConverter.ToUInt32(b, 4) * 10 / 3.0);
					return b.Length == 8 ? BitConverter.ToInt64(b, 0) : b.Length == 4 ? BitConverter.ToInt32(b, 0) : b.Length == 2 ? BitConverter.ToInt16(b, 0) : b[0];
				case 0x6C: case 0x6A: // NUMERICN, DECIMALN
					r.ReadBytes(2);
					byte scale = r.ReadByte();
					byte[] n = r.ReadBytes(r.ReadByte());
					if (n.Length == 0)
						return null;
					Array.Resize(ref n, 17);
					return new decimal(BitConverter.ToInt32(n, 1), BitConverter.ToInt32(n, 5), BitConverter.ToInt32(n, 9), n[0] == 0, scale);
				case NVarChar: case VarBinary:
					bool plp = r.ReadUInt16() == 0xFFFF;
					if (type == NVarChar)
						r.ReadBytes(5);
					byte[] data = plp ? ReadPlp(r) : ReadUShortBytes(r);
					return data == null || type == VarBinary ? (object)data : Encoding.Unicode.GetString(data);
				default:
					throw new NotSupportedException("TDS type 0x" + type.ToString("X2"));
			}
		}

		private static byte[] ReadUShortBytes(BinaryReader r)
		{
			ushort length = r.ReadUInt16();
			return length == 0xFFFF ? null : r.ReadBytes(length);
		}

		private static byte[] ReadPlp(BinaryReader r)
		{
			if (r.ReadUInt64() == ulong.MaxValue)
				return null;
			MemoryStream data = new MemoryStream();
			for (int chunk = r.ReadInt32(); chunk > 0; chunk = r.ReadInt32())
				data.Write(r.ReadBytes(chunk));
			return data.ToArray();
		}

		/// <summary>
		/// Runs a batch and answers one result set for each statement that returns rows, each
		/// column typed from its values, then a DONE with the rows changed; a failure gives an ERROR.
		/// </summary>
		private static void Run(SqliteConnection sqlite, string sql, IEnumerable<SqliteParameter> parameters, BinaryWriter w)
		{
			try
			{
				using (SqliteCommand command = new SqliteCommand(sql, sqlite))
				{
					command.Parameters.AddRange(parameters);
					using (SqliteDataReader reader = command.ExecuteReader())
					{
						for (bool more = reader.FieldCount > 0; more; more = reader.NextResult())
						{
							List<object[]> rows = new List<object[]>();
							while (reader.Read())
							{
								object[] row = new object[reader.FieldCount];
								reader.GetValues(row);
								rows.Add(row);
							}
							// Column types come from the values, not a schema: only BIGINT, FLOAT,
							// VARBINARY(MAX) or NVARCHAR(MAX), with NVARCHAR also for a column
							// that holds only nulls. SQL Server instead reports each column's
							// declared type and length.
							byte[] types = Enumerable.Range(0, reader.FieldCount).Select(i => TypeOf(rows.Select(row => row[i]))).ToArray();
							w.Write((byte)0x81);
							w.Write((ushort)types.Length);
							for (int i = 0; i < types.Length; i++)
							{
								w.Write(0);
								w.Write((ushort)1);
								w.Write(types[i]);
								if (types[i] == BigInt || types[i] == Float)
									w.Write((byte)8);
								else
									w.Write((ushort)0xFFFF);
								if (types[i] == NVarChar)
									w.Write(Collation);
								BVarChar(w, reader.GetName(i));
							}
							foreach (object[] row in rows)
							{
								w.Write((byte)0xD1);
								for (int i = 0; i < types.Length; i++)
									WriteValue(w, types[i], row[i]);
							}
							Done(w, 0x11, rows.Count);
						}
						Done(w, reader.RecordsAffected < 0 ? 0 : 0x10, Math.Max(reader.RecordsAffected, 0));
					}
				}
			}
			catch (Exception e)
			{
				Error(w, e.Message);
			}
		}

		private static byte TypeOf(IEnumerable<object> column)
		{
			object[] values = column.Where(value => !(value is DBNull)).ToArray();
			if (values.Length == 0)
				return NVarChar;
			if (values.All(value => value is long))
				return BigInt;
			if (values.All(value => value is long || value is double))
				return Float;
			return values.All(value => value is byte[]) ? VarBinary : NVarChar;
		}

		private static void WriteValue(BinaryWriter w, byte type, object value)
		{
			if (value is DBNull)
			{
				if (type == BigInt || type == Float)
					w.Write((byte)0);
				else
					w.Write(ulong.MaxValue);
				return;
			}
			byte[] data = type == BigInt ? BitConverter.GetBytes((long)value)
				: type == Float ? BitConverter.GetBytes(Convert.ToDouble(value))
				: type == VarBinary ? (byte[])value
				: Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
			if (type == BigInt || type == Float)
			{
				w.Write((byte)8);
				w.Write(data);
				return;
			}
			w.Write((ulong)data.Length);
			if (data.Length > 0)
			{
				w.Write(data.Length);
				w.Write(data);
			}
			w.Write(0);
		}

		private static void Error(BinaryWriter w, string message)
		{
			Token(w, 0xAA, t =>
			{
				t.Write(50000);
				t.Write((byte)1);
				t.Write((byte)16);
				t.Write((ushort)message.Length);
				t.Write(Encoding.Unicode.GetBytes(message));
				BVarChar(t, "SQLite stand-in");
				BVarChar(t, "");
				t.Write(1);
			});
			Done(w, 2, 0);
		}

		private static void Done(BinaryWriter w, int status, long count)
		{
			w.Write((byte)0xFD);
			w.Write((ushort)status);
			w.Write((ushort)0);
			w.Write(count);
		}

		/// <summary>
		/// Writes a token whose body is preceded by its USHORT length.
		/// </summary>
		private static void Token(BinaryWriter w, byte type, Action<BinaryWriter> body)
		{
			MemoryStream data = new MemoryStream();
			body(new BinaryWriter(data));
			w.Write(type);
			w.Write((ushort)data.Length);
			w.Write(data.ToArray());
		}

		private static void BVarChar(BinaryWriter w, string text)
		{
			w.Write((byte)text.Length);
			w.Write(Encoding.Unicode.GetBytes(text));
		}
	}
}
