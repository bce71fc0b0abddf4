// Stand-in for SQL Server with the attendance database (TimeCheckV2.5), which cannot run here.
// A small TDS 7.4 server without TLS on 127.0.0.1 that keeps its tables in a SQLite file: a stored
// procedure call runs Procedures/<name>.sql, a SQL batch runs its text as it is, both on SQLite.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace StandIns
{
    /// <summary>
    /// Accepts any login. Integer values go out as int (bigint when out of range), NULL as NULL and
    /// every other value as nvarchar(max); any failure goes back as an ERROR token.
    /// </summary>
    public class SqlServerStandIn : IDisposable
    {
        const int PacketSize = 4096;
        // SQL_Latin1_General_CP1_CI_AS
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        readonly string connectionString;
        readonly TcpListener listener;

        /// <summary>
        /// A database file that does not exist yet is created from TimeCheck.sql.
        /// </summary>
        public SqlServerStandIn(string databaseFile, int port)
        {
            bool isNew = !File.Exists(databaseFile);
            connectionString = new SqliteConnectionStringBuilder { DataSource = databaseFile, Pooling = false }.ToString();
            if (isNew)
                Execute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "TimeCheck.sql")), new List<SqliteParameter>());
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException)
                {
                    // Dispose stopped the listener.
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Stop();
        }

        void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    while (true)
                    {
                        byte type;
                        byte[] message = ReadMessage(stream, out type);
                        // Any other message type, such as an attention request, gets no reply
                        // here, whereas SQL Server answers an attention with a DONE token.
                        if (type == 0x12)
                            Send(stream, PreLogin());
                        else if (type == 0x10)
                            Send(stream, LoginAck());
                        else if (type == 0x03 || type == 0x01)
                            Send(stream, Run(message, type == 0x03));
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is EndOfStreamException)
                {
                    // The client closed the connection.
                }
            }
        }

        /// <summary>
        /// Reads the packets of one request up to the one with the end-of-message bit.
        /// </summary>
        static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(body);
                message.Write(body);
            } while ((header[1] & 0x01) == 0);
            type = header[0];
            return message.ToArray();
        }

        static void Send(Stream stream, byte[] reply)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(PacketSize - 8, reply.Length - offset);
                byte status = (byte)(offset + length == reply.Length ? 0x01 : 0x00);
                stream.Write(new byte[] { 0x04, status, (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 });
                stream.Write(reply, offset, length);
                offset += length;
            } while (offset < reply.Length);
        }

        /// <summary>
        /// Options VERSION, ENCRYPTION (not supported), INSTOPT, THREADID (empty) and MARS, then
        /// their data.
        /// </summary>
        static byte[] PreLogin()
        {
            byte[][] data = { new byte[] { 16, 0, 0, 0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            MemoryStream reply = new MemoryStream();
            int offset = data.Length * 5 + 1;
            for (int option = 0; option < data.Length; option++)
            {
                reply.Write(new byte[] { (byte)option, (byte)(offset >> 8), (byte)offset, 0, (byte)data[option].Length });
                offset += data[option].Length;
            }
            reply.WriteByte(0xFF);
            foreach (byte[] value in data)
                reply.Write(value);
            return reply.ToArray();
        }

        /// <summary>
        /// LOGINACK, the collation the client needs for every string parameter, then DONE.
        /// </summary>
        static byte[] LoginAck()
        {
            BinaryWriter writer = new BinaryWriter(new MemoryStream());
            byte[] name = Encoding.Unicode.GetBytes("SQL Server stand-in");
            writer.Write((byte)0xAD);
            writer.Write((ushort)(1 + 4 + 1 + name.Length + 4));
            writer.Write((byte)1);
            writer.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            writer.Write((byte)(name.Length / 2));
            writer.Write(name);
            writer.Write(new byte[] { 16, 0, 0, 0 });
            // The only ENVCHANGE sent is the collation; SQL Server also sends ENVCHANGE tokens for
            // the database, language and packet size, as well as INFO messages.
            writer.Write((byte)0xE3);
            writer.Write((ushort)8);
            writer.Write((byte)7);
            writer.Write((byte)Collation.Length);
            writer.Write(Collation);
            writer.Write((byte)0);
            Done(writer, 0xFD, 0x0000, 0, 0);
            return ((MemoryStream)writer.BaseStream).ToArray();
        }

        /// <summary>
        /// Runs an RPC request (a stored procedure with its parameters) or a SQL batch, and answers
        /// with its result sets or with an ERROR token.
        /// </summary>
        byte[] Run(byte[] message, bool isRpc)
        {
            BinaryWriter writer = new BinaryWriter(new MemoryStream());
            try
            {
                // Skips ALL_HEADERS.
                int position = BitConverter.ToInt32(message, 0);
                string sql;
                List<SqliteParameter> parameters = new List<SqliteParameter>();
                if (isRpc)
                {
                    int nameLength = BitConverter.ToUInt16(message, position);
                    string name = Encoding.Unicode.GetString(message, position + 2, nameLength * 2);
                    // Skips the name and the option flags.
                    position += 2 + nameLength * 2 + 2;
                    string file = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Procedures"), "*.sql")
                        .FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase));
                    if (file == null)
                        throw new InvalidOperationException("Could not find stored procedure '" + name + "'.");
                    sql = File.ReadAllText(file);
                    while (position < message.Length)
                        parameters.Add(ReadParameter(message, ref position));
                }
                else
                    sql = Encoding.Unicode.GetString(message, position, message.Length - position);

                List<(string[] Names, List<object[]> Rows)> results = Execute(sql, parameters);
                for (int index = 0; index < results.Count; index++)
                {
                    WriteResult(writer, results[index].Names, results[index].Rows);
                    bool more = isRpc || index < results.Count - 1;
                    Done(writer, (byte)(isRpc ? 0xFF : 0xFD), (ushort)(more ? 0x0011 : 0x0010), 0xC1, results[index].Rows.Count);
                }
                // An RPC reply ends with DONEPROC but carries no RETURNSTATUS token, which SQL
                // Server sends after every procedure call, and output parameters are never
                // returned.
                if (isRpc || results.Count == 0)
                    Done(writer, (byte)(isRpc ? 0xFE : 0xFD), 0x0000, 0, 0);
            }
            catch (Exception ex)
            {
                writer = new BinaryWriter(new MemoryStream());
                byte[] text = Encoding.Unicode.GetBytes(ex.Message);
                writer.Write((byte)0xAA);
                writer.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + 1 + 4));
                writer.Write(50000);
                writer.Write((byte)1);
                writer.Write((byte)16);
                writer.Write((ushort)(text.Length / 2));
                writer.Write(text);
                writer.Write((byte)0);
                writer.Write((byte)0);
                writer.Write(1);
                Done(writer, (byte)(isRpc ? 0xFE : 0xFD), 0x0002, 0, 0);
            }
            return ((MemoryStream)writer.BaseStream).ToArray();
        }

        /// <summary>
        /// Reads one RPC parameter: INTN, or NVARCHAR/NCHAR in the short or the PLP form.
        /// </summary>
        static SqliteParameter ReadParameter(byte[] message, ref int position)
        {
            string name = Encoding.Unicode.GetString(message, position + 1, message[position] * 2);
            // Skips the name and the status byte.
            position += 1 + message[position] * 2 + 1;
            byte type = message[position++];
            object value;
            if (type == 0x26)
            {
                int length = message[position + 1];
                position += 2;
                value = length switch
                {
                    0 => DBNull.Value,
                    1 => (long)message[position],
                    2 => (long)BitConverter.ToInt16(message, position),
                    4 => (long)BitConverter.ToInt32(message, position),
                    _ => BitConverter.ToInt64(message, position)
                };
                position += length;
            }
            else if (type == 0xE7 || type == 0xEF)
            {
                bool isPlp = BitConverter.ToUInt16(message, position) == 0xFFFF;
                // Skips the maximum length and the collation.
                position += 2 + 5;
                if (!isPlp)
                {
                    int length = BitConverter.ToUInt16(message, position);
                    position += 2;
                    value = length == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(message, position, length);
                    position += length == 0xFFFF ? 0 : length;
                }
                else if (BitConverter.ToUInt64(message, position) == ulong.MaxValue)
                {
                    value = DBNull.Value;
                    position += 8;
                }
                else
                {
                    MemoryStream text = new MemoryStream();
                    position += 8;
                    int chunk;
                    while ((chunk = BitConverter.ToInt32(message, position)) != 0)
                    {
                        text.Write(message, position + 4, chunk);
                        position += 4 + chunk;
                    }
                    position += 4;
                    value = Encoding.Unicode.GetString(text.ToArray());
                }
            }
            else
                throw new NotSupportedException("The stand-in takes no parameter of type 0x" + type.ToString("X2") + ".");
            return new SqliteParameter(name, value);
        }

        /// <summary>
        /// Runs the statements in order; each one that returns columns gives one result set.
        /// </summary>
        public List<(string[] Names, List<object[]> Rows)> Execute(string sql, List<SqliteParameter> parameters)
        {
            List<(string[] Names, List<object[]> Rows)> results = new List<(string[] Names, List<object[]> Rows)>();
            using (SqliteConnection connection = new SqliteConnection(connectionString))
            {
                connection.Open();
                SqliteCommand command = connection.CreateCommand();
                command.CommandText = sql;
                command.Parameters.AddRange(parameters);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount == 0)
                            continue;
                        string[] names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
                        List<object[]> rows = new List<object[]>();
                        while (reader.Read())
                        {
                            object[] row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            rows.Add(row);
                        }
                        results.Add((names, rows));
                    } while (reader.NextResult());
                }
            }
            return results;
        }

        /// <summary>
        /// COLMETADATA and ROW tokens. A column is int when every value is an integer or NULL,
        /// bigint when one of them is out of the int range, else nvarchar(max).
        /// </summary>
        static void WriteResult(BinaryWriter writer, string[] names, List<object[]> rows)
        {
            int[] sizes = new int[names.Length];
            for (int column = 0; column < names.Length; column++)
            {
                // Column types come from the values, not from declared types, so a result set with
                // no rows sends every column as int; SQL Server uses the column's declared type.
                if (rows.All(row => row[column] is long || row[column] is DBNull))
                    sizes[column] = rows.Any(row => row[column] is long value && (value < int.MinValue || value > int.MaxValue)) ? 8 : 4;
            }

            writer.Write((byte)0x81);
            writer.Write((ushort)names.Length);
            for (int column = 0; column < names.Length; column++)
            {
                writer.Write(0);
                writer.Write((ushort)0x0009);
                if (sizes[column] == 0)
                {
                    writer.Write((byte)0xE7);
                    writer.Write((ushort)0xFFFF);
                    writer.Write(Collation);
                }
                else
                {
                    writer.Write((byte)0x26);
                    writer.Write((byte)sizes[column]);
                }
                writer.Write((byte)names[column].Length);
                writer.Write(Encoding.Unicode.GetBytes(names[column]));
            }

            foreach (object[] row in rows)
            {
                writer.Write((byte)0xD1);
                for (int column = 0; column < names.Length; column++)
                {
                    if (sizes[column] == 0 && row[column] is DBNull)
                        writer.Write(-1L);
                    else if (sizes[column] == 0)
                    {
                        byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(row[column], CultureInfo.InvariantCulture));
                        writer.Write((long)text.Length);
                        if (text.Length > 0)
                        {
                            writer.Write(text.Length);
                            writer.Write(text);
                        }
                        writer.Write(0);
                    }
                    else if (row[column] is DBNull)
                        writer.Write((byte)0);
                    else
                    {
                        writer.Write((byte)sizes[column]);
                        if (sizes[column] == 4)
                            writer.Write((int)(long)row[column]);
                        else
                            writer.Write((long)row[column]);
                    }
                }
            }
        }

        static void Done(BinaryWriter writer, byte token, ushort status, ushort command, long rowCount)
        {
            writer.Write(token);
            writer.Write(status);
            writer.Write(command);
            writer.Write(rowCount);
        }
    }
}
