// Stand-in for SQL Server, for the tests and the README's run. It speaks just the TDS that
// importlogo's SetLogo sends (PRELOGIN, LOGIN7, RPC sp_executesql) on 127.0.0.1:1433 and runs
// each statement on the SQLite file named by its argument. It does not check the Kerberos ticket.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Mono.Data.Sqlite;

namespace stubs
{
	internal class SqlServer
	{
		private SqliteConnection _db;
		private MemoryStream _out = new MemoryStream();
		private BinaryWriter _w;
		private byte _type;

		static void Main(string [] args)
		{
			SqlServer server = new SqlServer();
			server._w = new BinaryWriter(server._out, Encoding.Unicode);
			server._db = new SqliteConnection("Data Source=" + args[0]);
			server._db.Open();
			TcpListener listener = new TcpListener(IPAddress.Loopback, 1433);
			listener.Start();
			while(true)
			{
				using(TcpClient client = listener.AcceptTcpClient())
				{
					server.Serve(client.GetStream());
				}
			}
		}

		private void Serve(NetworkStream net)
		{
			BinaryReader reader = new BinaryReader(net);
			byte[] msg;
			while((msg = ReadMessage(reader)) != null)
			{
				_out.SetLength(0);
				// PRELOGIN answers VERSION 15 and ENCRYPTION not supported, so no TLS follows.
				if(_type == 0x12)
					_w.Write(new byte[] {0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 2});
				else if(_type == 0x10)
					Login();
				else if(_type == 0x03)
					Rpc(new BinaryReader(new MemoryStream(msg)));
				int len = (int) _out.Length + 8;
				net.Write(new byte[] {4, 1, (byte) (len >> 8), (byte) len, 0, 0, 1, 0}, 0, 8);
				_out.WriteTo(net);
			}
		}

		/// <summary>
		/// Joins packets up to the one with the EOM bit. Null when the client has gone.
		/// </summary>
		private byte[] ReadMessage(BinaryReader net)
		{
			MemoryStream msg = new MemoryStream();
			byte[] head;
			do
			{
				head = net.ReadBytes(8);
				if(head.Length < 8)
					return null;
				_type = head[0];
				int len = (head[2] << 8 | head[3]) - 8;
				msg.Write(net.ReadBytes(len), 0, len);
			}
			while((head[1] & 1) == 0);
			return msg.ToArray();
		}

		private void Login()
		{
			// ENVCHANGE with the default collation, LOGINACK for TDS 7.4, DONE.
			_w.Write(new byte[] {0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0});
			_w.Write(new byte[] {0xAD, 10, 0, 1, 0x74, 0, 0, 4, 0, 15, 0, 0, 0});
			Done(0, 0);
		}

		private void Rpc(BinaryReader rpc)
		{
			// Skips ALL_HEADERS, then ProcID 0xFFFF 10 (sp_executesql) and the option flags. The
			// first parameter is the statement, the second its declarations, the named ones follow.
			rpc.ReadBytes(rpc.ReadInt32() - 4 + 6);
			SqliteCommand cmd = _db.CreateCommand();
			for(int i = 0; rpc.BaseStream.Position < rpc.BaseStream.Length; i++)
			{
				string name = Encoding.Unicode.GetString(rpc.ReadBytes(rpc.ReadByte() * 2));
				rpc.ReadByte();
				object value = ReadValue(rpc);
				if(i == 0)
					cmd.CommandText = (string) value;
				else if(name != "")
					cmd.Parameters.AddWithValue(name, value);
			}
			try
			{
				using(SqliteDataReader reader = cmd.ExecuteReader())
				{
					int rows = reader.RecordsAffected;
					if(reader.FieldCount > 0)
					{
						_w.Write((byte) 0x81);
						_w.Write((ushort) reader.FieldCount);
						for(int col = 0; col < reader.FieldCount; col++)
						{
							_w.Write(new byte[] {0, 0, 0, 0, 1, 0, 0x26, 4});
							WriteName(reader.GetName(col));
						}
						for(rows = 0; reader.Read(); rows++)
						{
							_w.Write((byte) 0xD1);
							for(int col = 0; col < reader.FieldCount; col++)
							{
								if(reader.IsDBNull(col))
								{
									_w.Write((byte) 0);
									continue;
								}
								_w.Write((byte) 4);
								_w.Write(Convert.ToInt32(reader.GetValue(col)));
							}
						}
					}
					Done(0x10, rows);
				}
			}
			catch(SqliteException ex)
			{
				_w.Write((byte) 0xAA);
				_w.Write((ushort) (14 + ex.Message.Length * 2));
				_w.Write(new byte[] {0x50, 0xC3, 0, 0, 1, 16});
				_w.Write((ushort) ex.Message.Length);
				_w.Write(ex.Message.ToCharArray());
				_w.Write(new byte[6]);
				Done(2, 0);
			}
		}

		/// <summary>
		/// Reads the TYPE_INFO and value of an nvarchar (0xE7), binary (0xAD) or varbinary(max)
		/// (0xA5) parameter: a string or a byte array.
		/// </summary>
		private object ReadValue(BinaryReader rpc)
		{
			byte type = rpc.ReadByte();
			int max = rpc.ReadUInt16();
			if(type == 0xE7)
				rpc.ReadBytes(5);
			MemoryStream data = new MemoryStream();
			if(max == 0xFFFF)
			{
				rpc.ReadInt64();
				for(int len; (len = rpc.ReadInt32()) > 0; )
					data.Write(rpc.ReadBytes(len), 0, len);
			}
			else
			{
				int len = rpc.ReadUInt16();
				data.Write(rpc.ReadBytes(len), 0, len);
			}
			byte[] bytes = data.ToArray();
			if(type == 0xE7)
				return Encoding.Unicode.GetString(bytes);
			return bytes;
		}

		private void WriteName(string name)
		{
			_w.Write((byte) name.Length);
			_w.Write(name.ToCharArray());
		}

		private void Done(int status, int rows)
		{
			_w.Write((byte) 0xFD);
			_w.Write((ushort) status);
			_w.Write((ushort) 0);
			_w.Write((long) rows);
		}
	}
}
