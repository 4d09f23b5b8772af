// TdsServer: a stand-in for SQL Server, which can't be had here. It speaks just enough TDS 7.4
// for the SqlClient calls of LPPage (prelogin without TLS, login without a check, SQL batches,
// begin, commit and rollback) and runs each batch against a SQLite file through the SQLite3 ODBC
// driver. Usage: mono TdsServer.exe PORT SQLITE-FILE (it listens on 127.0.0.1 only).
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PriviNia.Utils.Stubs
{
	public class TdsServer
	{
		static string connStr;

		public static void Main(string[] args)
		{
			connStr = "Driver=SQLite3;Database=" + Path.GetFullPath(args[1]);
			TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
			listener.Start();
			Console.WriteLine("TdsServer: SQL Server stand-in on 127.0.0.1:" + args[0] + ", " + args[1]);
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				new Thread(() => new TdsServer().Serve(client)) { IsBackground = true }.Start();
			}
		}

		NetworkStream stream;
		OdbcConnection conn;
		OdbcTransaction trans;
		long transId;

		void Serve(TcpClient client)
		{
			using (client)
			using (conn = new OdbcConnection(connStr))
			{
				stream = client.GetStream();
				conn.Open();
				int type, status;
				byte[] message;
				while ((message = ReadMessage(out type, out status)) != null)
				{
					if ((status & 0x08) != 0)
						EndTransaction(false);
					MemoryStream reply = new MemoryStream();
					switch (type)
					{
						case 0x12:
							reply.Write(new byte[] { 0, 0, 0x0B, 0, 6, 1, 0, 0x11, 0, 1, 0xFF, 0x0F, 0, 7, 0xD0, 0, 0, 2 }, 0, 18);
							break;
						case 0x10:
							LoginAck(reply);
							Done(reply, 0, 0);
							break;
						case 0x01:
							RunBatch(reply, message);
							break;
						case 0x0E:
							TransactionRequest(reply, message);
							break;
						case 0x06:
							Done(reply, 0x20, 0);
							break;
					}
					WriteMessage(reply.ToArray());
				}
				EndTransaction(false);
			}
		}

		static int HeadersLength(byte[] message)
		{
			return BitConverter.ToInt32(message, 0);
		}

		// Reads the packets of one client message and returns their joined payload, or null at the end.
		byte[] ReadMessage(out int type, out int status)
		{
			MemoryStream payload = new MemoryStream();
			byte[] header = new byte[8];
			type = 0;
			status = 0;
			int first = -1;
			do
			{
				if (!ReadFully(header))
					return null;
				type = header[0];
				status = header[1];
				if (first < 0)
					first = status;
				byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
				if (!ReadFully(body))
					return null;
				payload.Write(body, 0, body.Length);
			} while ((status & 0x01) == 0);
			status = first;
			return payload.ToArray();
		}

		bool ReadFully(byte[] buffer)
		{
			int read = 0;
			while (read < buffer.Length)
			{
				int n = stream.Read(buffer, read, buffer.Length - read);
				if (n <= 0)
					return false;
				read += n;
			}
			return true;
		}

		// Sends a reply (packet type 0x04) in packets of at most 4096 bytes.
		void WriteMessage(byte[] payload)
		{
			int offset = 0;
			byte packetId = 1;
			do
			{
				int size = Math.Min(4088, payload.Length - offset);
				int length = size + 8;
				bool last = offset + size >= payload.Length;
				byte[] header = { 0x04, (byte)(last ? 1 : 0), (byte)(length >> 8), (byte)length, 0, 0, packetId++, 0 };
				stream.Write(header, 0, 8);
				stream.Write(payload, offset, size);
				offset += size;
			} while (offset < payload.Length);
			stream.Flush();
		}

		static void Write(MemoryStream ms, byte[] bytes)
		{
			ms.Write(bytes, 0, bytes.Length);
		}

		static void WriteU16(MemoryStream ms, int value)
		{
			Write(ms, BitConverter.GetBytes((ushort)value));
		}

		static void WriteBName(MemoryStream ms, string name)
		{
			ms.WriteByte((byte)name.Length);
			Write(ms, Encoding.Unicode.GetBytes(name));
		}

		static void LoginAck(MemoryStream ms)
		{
			string program = "TdsServer";
			ms.WriteByte(0xAD);
			WriteU16(ms, 1 + 4 + 1 + 2 * program.Length + 4);
			Write(ms, new byte[] { 1, 0x74, 0, 0, 4 });
			WriteBName(ms, program);
			Write(ms, new byte[] { 1, 0, 0, 0 });
		}

		static void Done(MemoryStream ms, int status, long count)
		{
			ms.WriteByte(0xFD);
			WriteU16(ms, status);
			WriteU16(ms, 0);
			Write(ms, BitConverter.GetBytes(count));
		}

		/// <summary>
		/// Every failure is sent with error number 50000, state 1 and class 16. SQL Server sends
		/// each error's own number and severity.
		/// </summary>
		static void Error(MemoryStream ms, string message)
		{
			string server = "TdsServer";
			ms.WriteByte(0xAA);
			WriteU16(ms, 4 + 1 + 1 + 2 + 2 * message.Length + 1 + 2 * server.Length + 1 + 4);
			Write(ms, BitConverter.GetBytes(50000));
			ms.WriteByte(1);
			ms.WriteByte(16);
			WriteU16(ms, message.Length);
			Write(ms, Encoding.Unicode.GetBytes(message));
			WriteBName(ms, server);
			WriteBName(ms, "");
			Write(ms, BitConverter.GetBytes(1));
		}

		void RunBatch(MemoryStream reply, byte[] message)
		{
			int skip = HeadersLength(message);
			string sql = Encoding.Unicode.GetString(message, skip, message.Length - skip);
			try
			{
				OdbcCommand cmd = new OdbcCommand(sql, conn, trans);
				List<MemoryStream> results = new List<MemoryStream>();
				using (OdbcDataReader reader = cmd.ExecuteReader())
				{
					do
					{
						MemoryStream result = new MemoryStream();
						long count = reader.FieldCount > 0 ? WriteRows(result, reader) : reader.RecordsAffected;
						results.Add(result);
						Done(result, 0x10, Math.Max(count, 0));
					} while (reader.NextResult());
				}
				for (int i = 0; i < results.Count; i++)
				{
					byte[] bytes = results[i].ToArray();
					if (i < results.Count - 1)
						bytes[bytes.Length - 12] |= 0x01;
					Write(reply, bytes);
				}
			}
			catch (OdbcException e)
			{
				reply.SetLength(0);
				Error(reply, e.Errors.Count > 0 ? e.Errors[0].Message : e.Message);
				Done(reply, 0x02, 0);
			}
		}

		// Writes COLMETADATA and a ROW token per row; returns the number of rows.
		static long WriteRows(MemoryStream ms, OdbcDataReader reader)
		{
			int n = reader.FieldCount;
			char[] kinds = new char[n];
			ms.WriteByte(0x81);
			WriteU16(ms, n);
			for (int i = 0; i < n; i++)
			{
				Type t = reader.GetFieldType(i);
				Write(ms, new byte[] { 0, 0, 0, 0, 1, 0 });
				if (t == typeof(int) || t == typeof(short) || t == typeof(byte) || t == typeof(bool))
					{ kinds[i] = 'i'; Write(ms, new byte[] { 0x26, 4 }); }
				else if (t == typeof(long))
					{ kinds[i] = 'l'; Write(ms, new byte[] { 0x26, 8 }); }
				else if (t == typeof(double) || t == typeof(float) || t == typeof(decimal))
					{ kinds[i] = 'f'; Write(ms, new byte[] { 0x6D, 8 }); }
				else if (t == typeof(DateTime))
					{ kinds[i] = 'd'; Write(ms, new byte[] { 0x6F, 8 }); }
				else
					{ kinds[i] = 's'; Write(ms, new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 }); }
				WriteBName(ms, reader.GetName(i));
			}
			long rows = 0;
			while (reader.Read())
			{
				rows++;
				ms.WriteByte(0xD1);
				for (int i = 0; i < n; i++)
				{
					if (reader.IsDBNull(i))
					{
						if (kinds[i] == 's')
							WriteU16(ms, 0xFFFF);
						else
							ms.WriteByte(0);
						continue;
					}
					object v = reader.GetValue(i);
					switch (kinds[i])
					{
						case 'i':
							ms.WriteByte(4);
							Write(ms, BitConverter.GetBytes(Convert.ToInt32(v)));
							break;
						case 'l':
							ms.WriteByte(8);
							Write(ms, BitConverter.GetBytes(Convert.ToInt64(v)));
							break;
						case 'f':
							ms.WriteByte(8);
							Write(ms, BitConverter.GetBytes(Convert.ToDouble(v)));
							break;
						case 'd':
							DateTime d = (DateTime)v;
							ms.WriteByte(8);
							Write(ms, BitConverter.GetBytes((d.Date - new DateTime(1900, 1, 1)).Days));
							Write(ms, BitConverter.GetBytes((uint)Math.Round(d.TimeOfDay.Ticks / (TimeSpan.TicksPerSecond / 300.0))));
							break;
						default:
							byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(v));
							WriteU16(ms, text.Length);
							Write(ms, text);
							break;
					}
				}
			}
			return rows;
		}

		// Request types: 5 begins (with an isolation level byte), 7 commits, 8 rolls back.
		void TransactionRequest(MemoryStream reply, byte[] message)
		{
			int request = BitConverter.ToUInt16(message, HeadersLength(message));
			// The isolation level byte that follows the request type is not read, so each
			// transaction begins with BeginTransaction's default. SQL Server applies the level
			// requested.
			if (request == 5)
			{
				EndTransaction(false);
				trans = conn.BeginTransaction();
				transId++;
				Console.WriteLine("TdsServer: transaction begun");
				reply.WriteByte(0xE3);
				WriteU16(reply, 11);
				Write(reply, new byte[] { 8, 8 });
				Write(reply, BitConverter.GetBytes(transId));
				reply.WriteByte(0);
			}
			else if (request == 7 || request == 8)
			{
				EndTransaction(request == 7);
				Console.WriteLine("TdsServer: transaction " + (request == 7 ? "committed" : "rolled back"));
				reply.WriteByte(0xE3);
				WriteU16(reply, 11);
				Write(reply, new byte[] { (byte)(request == 7 ? 9 : 10), 0, 8 });
				Write(reply, BitConverter.GetBytes(transId));
			}
			Done(reply, 0, 0);
		}

		void EndTransaction(bool commit)
		{
			if (trans == null)
				return;
			if (commit)
				trans.Commit();
			else
				trans.Rollback();
			trans = null;
		}
	}
}
