// Stand-in for SQL Server: speaks just the TDS 7.4 that System.Data.SqlClient sends to call a
// stored procedure (PRELOGIN, LOGIN7 and RPC requests) and runs each call on PostgreSQL as
// SELECT * FROM <procedure>($1, ...), with the call's values as parameters. It checks no login.
// Usage: SqlServer <port> <PostgreSQL connection string>
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
NpgsqlDataSource dataSource = NpgsqlDataSource.Create(args[1]);
listener.Start();
Console.WriteLine("Listening on " + listener.LocalEndpoint);
while (true)
{
  TcpClient client = listener.AcceptTcpClient();
  new Thread(() => Tds.Serve(client, dataSource)).Start();
}

static class Tds
{
  // Latin1_General_CI_AS.
  private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

  // VERSION 15.0.2000, ENCRYPTION not supported, INSTOPT and MARS off.
  private static readonly byte[] Prelogin = { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 15, 0, 7, 0xD0, 0, 0, 2, 0, 0 };

  public static void Serve(TcpClient client, NpgsqlDataSource dataSource)
  {
    using NetworkStream stream = client.GetStream();
    try
    {
      while (true)
      {
        (byte type, byte[] data) = ReadMessage(stream);
        MemoryStream reply = new MemoryStream();
        BinaryWriter writer = new BinaryWriter(reply);
        if (type == 0x12)
          writer.Write(Prelogin);
        else if (type == 0x10)
          WriteLoginAck(writer);
        else if (type == 0x03)
          Call(data, writer, dataSource);
        else
          WriteDone(writer, 0xFD, 0, 0);
        Send(stream, reply.ToArray());
      }
    }
    catch (IOException)
    {
      // The client closed the connection.
    }
  }

  // A message is one or more packets; the last has the end-of-message bit.
  private static (byte, byte[]) ReadMessage(Stream stream)
  {
    MemoryStream data = new MemoryStream();
    byte[] header = new byte[8];
    do
    {
      stream.ReadExactly(header);
      byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
      stream.ReadExactly(body);
      data.Write(body);
    } while ((header[1] & 1) == 0);
    return (header[0], data.ToArray());
  }

  // Sends a tabular result in packets of at most 4096 bytes, the smallest packet size.
  private static void Send(Stream stream, byte[] data)
  {
    int offset = 0;
    do
    {
      int length = Math.Min(4088, data.Length - offset);
      byte last = (byte)(offset + length == data.Length ? 1 : 0);
      stream.Write(new byte[] { 0x04, last, (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, 1, 0 });
      stream.Write(data, offset, length);
      offset += length;
    } while (offset < data.Length);
  }

  private static void WriteLoginAck(BinaryWriter writer)
  {
    // ENVCHANGE of the collation, which SqlClient sends with each NVARCHAR parameter.
    writer.Write(new byte[] { 0xE3, 8, 0, 7, 5 });
    writer.Write(Collation);
    writer.Write((byte)0);

    const string server = "SqlServer stand-in";
    writer.Write((byte)0xAD);
    writer.Write((ushort)(10 + server.Length * 2));
    writer.Write(new byte[] { 1, 0x74, 0, 0, 4 });
    WriteBVarChar(writer, server);
    writer.Write(new byte[] { 15, 0, 7, 0xD0 });
    WriteDone(writer, 0xFD, 0, 0);
  }

  // An RPC request: ALL_HEADERS, the procedure's name, option flags, then NVARCHAR parameters.
  private static void Call(byte[] data, BinaryWriter writer, NpgsqlDataSource dataSource)
  {
    int position = BitConverter.ToInt32(data, 0);
    int nameLength = BitConverter.ToUInt16(data, position) * 2;
    string name = Encoding.Unicode.GetString(data, position + 2, nameLength);
    position += 4 + nameLength;
    List<string?> values = new List<string?>();
    while (position < data.Length)
    {
      position += 1 + data[position] * 2 + 1;
      if (data[position] != 0xE7)
        throw new NotSupportedException("Parameters other than NVARCHAR");
      int length = BitConverter.ToUInt16(data, position + 8);
      position += 10;
      values.Add(length == 0xFFFF ? null : Encoding.Unicode.GetString(data, position, length));
      position += length == 0xFFFF ? 0 : length;
    }

    MemoryStream result = new MemoryStream();
    BinaryWriter tokens = new BinaryWriter(result);
    try
    {
      if (!Regex.IsMatch(name, @"^\w+(\.\w+)?$"))
        throw new ArgumentException("Not a procedure name: " + name);
      string arguments = string.Join(", ", values.Select((value, index) => "$" + (index + 1)));
      using NpgsqlCommand command = dataSource.CreateCommand("SELECT * FROM " + name + "(" + arguments + ")");
      foreach (string? value in values)
        command.Parameters.Add(new NpgsqlParameter { NpgsqlDbType = NpgsqlDbType.Text, Value = (object?)value ?? DBNull.Value });
      using NpgsqlDataReader reader = command.ExecuteReader();
      WriteRows(tokens, reader);
    }
    catch (Exception exception)
    {
      WriteError(writer, exception.Message, name);
      return;
    }
    writer.Write(result.ToArray());
  }

  // COLMETADATA, a ROW a row and DONEPROC: integers as INT, the rest as NVARCHAR.
  private static void WriteRows(BinaryWriter writer, NpgsqlDataReader reader)
  {
    writer.Write((byte)0x81);
    writer.Write((ushort)reader.FieldCount);
    for (int column = 0; column < reader.FieldCount; column++)
    {
      writer.Write(0);
      writer.Write((ushort)1);
      if (reader.GetFieldType(column) == typeof(int))
        writer.Write(new byte[] { 0x26, 4 });
      else
      {
        writer.Write((byte)0xE7);
        writer.Write((ushort)8000);
        writer.Write(Collation);
      }
      WriteBVarChar(writer, reader.GetName(column));
    }

    long rows = 0;
    for (; reader.Read(); rows++)
    {
      writer.Write((byte)0xD1);
      for (int column = 0; column < reader.FieldCount; column++)
      {
        object value = reader.GetValue(column);
        if (value is int number)
        {
          writer.Write((byte)4);
          writer.Write(number);
        }
        else if (value is DBNull)
          writer.Write(reader.GetFieldType(column) == typeof(int) ? new byte[] { 0 } : new byte[] { 0xFF, 0xFF });
        else
        {
          byte[] text = Encoding.Unicode.GetBytes(value.ToString()!);
          writer.Write((ushort)text.Length);
          writer.Write(text);
        }
      }
    }
    WriteDone(writer, 0xFE, 0x10, rows);
  }

  // An ERROR token of severity 16, which SqlClient throws as a SqlException.
  private static void WriteError(BinaryWriter writer, string message, string procedure)
  {
    writer.Write((byte)0xAA);
    writer.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + 1 + procedure.Length * 2 + 4));
    writer.Write(50000);
    writer.Write(new byte[] { 1, 16 });
    writer.Write((ushort)message.Length);
    writer.Write(Encoding.Unicode.GetBytes(message));
    WriteBVarChar(writer, "");
    WriteBVarChar(writer, procedure);
    writer.Write(1);
    WriteDone(writer, 0xFE, 2, 0);
  }

  private static void WriteDone(BinaryWriter writer, byte token, ushort status, long rows)
  {
    writer.Write(token);
    writer.Write(status);
    writer.Write((ushort)0);
    writer.Write(rows);
  }

  private static void WriteBVarChar(BinaryWriter writer, string text)
  {
    writer.Write((byte)text.Length);
    writer.Write(Encoding.Unicode.GetBytes(text));
  }
}
