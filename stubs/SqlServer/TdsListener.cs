// SQL Server stand-in: a loopback TDS listener that answers SELECT statements from DataTables,
// with just enough of the protocol for System.Data.SqlClient (no encryption, SQL batches, sp_executesql).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServer
{
    public class TdsListener
    {
        private static readonly byte[] collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly DateTime baseDate = new DateTime(1900, 1, 1);
        private readonly DataSet data;
        private readonly TcpListener listener;

        public TdsListener(DataSet data, int port)
        {
            this.data = data;
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>
        /// Starts listening and serves each client on a background thread.
        /// </summary>
        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        byte[] body = ReadMessage(stream, out byte type);
                        MemoryStream reply = new MemoryStream();
                        BinaryWriter writer = new BinaryWriter(reply, Encoding.Unicode);
                        try
                        {
                            Answer(type, body, writer);
                        }
                        catch (Exception e)
                        {
                            // Any failure, an unsupported statement or a bad parameter alike, goes
                            // back as one ERROR token numbered 50000 at severity 16, followed by
                            // an error DONE, and the connection stays open; SQL Server instead
                            // reports each failure with its own error number.
                            reply.SetLength(0);
                            WriteError(writer, e.Message);
                        }
                        writer.Flush();
                        Send(stream, reply.ToArray());
                    }
                }
                catch (IOException)
                {
                    // The client closed the connection.
                }
            }
        }

        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream body = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                byte[] part = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(part);
                body.Write(part);
            } while ((header[1] & 0x01) == 0);
            type = header[0];
            return body.ToArray();
        }

        /// <summary>
        /// Sends a reply in packets of the default size, 4096 bytes with the header.
        /// </summary>
        private static void Send(Stream stream, byte[] reply)
        {
            int offset = 0;
            do
            {
                int size = Math.Min(4088, reply.Length - offset);
                bool last = offset + size == reply.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 0x01 : 0x00), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, 0, 0 });
                stream.Write(reply, offset, size);
                offset += size;
            } while (offset < reply.Length);
        }

        private void Answer(byte type, byte[] body, BinaryWriter writer)
        {
            switch (type)
            {
                // SQL Server answers PRELOGIN with at least its version and its encryption
                // setting; this reply lists no options at all.
                case 0x12:
                    // PRELOGIN: an empty option list, so no encryption.
                    writer.Write((byte)0xFF);
                    break;
                case 0x10:
                    // LOGIN7, whatever its content: ENVCHANGE with the SQL collation, LOGINACK, DONE.
                    string program = "SqlServer";
                    writer.Write(new byte[] { 0xE3, 8, 0, 7, 5 });
                    writer.Write(collation);
                    writer.Write((byte)0);
                    writer.Write((byte)0xAD);
                    writer.Write((ushort)(10 + program.Length * 2));
                    writer.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)program.Length });
                    writer.Write(program.ToCharArray());
                    writer.Write(new byte[] { 1, 0, 0, 0 });
                    WriteDone(writer, 0, 0);
                    break;
                case 0x01:
                case 0x03:
                    Execute(type, body, writer);
                    break;
                default:
                    throw new NotSupportedException($"Unsupported packet type {type}");
            }
        }

        private void Execute(byte type, byte[] body, BinaryWriter writer)
        {
            BinaryReader reader = new BinaryReader(new MemoryStream(body), Encoding.Unicode);
            reader.ReadBytes(reader.ReadInt32() - 4);
            Dictionary<string, object> parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            string sql;
            if (type == 0x01)
            {
                sql = Encoding.Unicode.GetString(reader.ReadBytes(body.Length - (int)reader.BaseStream.Position));
            }
            else
            {
                // 0xFFFF, the procedure id (sp_executesql) and the option flags; then the statement,
                // the declarations and the values.
                reader.ReadBytes(6);
                sql = (string)ReadParameter(reader, out _);
                ReadParameter(reader, out _);
                while (reader.BaseStream.Position < body.Length)
                {
                    object value = ReadParameter(reader, out string name);
                    parameters[name] = value;
                }
            }
            // Only SELECT [TOP n] * FROM [dbo.]table is understood, with WHERE terms that are 1=1
            // or column >= / <= @parameter joined by AND; anything else, ORDER BY included, is
            // refused, where SQL Server would run any T-SQL. Rows come back in DataTable order.
            Match match = Regex.Match(sql, @"^\s*SELECT\s+(?:TOP\s+(\d+)\s+)?\*\s+FROM\s+(?:dbo\.)?(\w+)(?:\s+WHERE\s+(.+?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!match.Success || !data.Tables.Contains(match.Groups[2].Value))
            {
                throw new NotSupportedException($"Unsupported statement: {sql}");
            }
            DataTable table = data.Tables[match.Groups[2].Value];
            IEnumerable<DataRow> rows = table.Rows.Cast<DataRow>();
            foreach (string condition in match.Groups[3].Success ? Regex.Split(match.Groups[3].Value, @"\s+AND\s+", RegexOptions.IgnoreCase) : new string[0])
            {
                Match term = Regex.Match(condition, @"^(?:1=1|(\w+)\s*(>=|<=)\s*(@\w+))$");
                if (!term.Success)
                {
                    throw new NotSupportedException($"Unsupported condition: {condition}");
                }
                if (term.Groups[1].Success)
                {
                    string column = term.Groups[1].Value;
                    int sign = term.Groups[2].Value == ">=" ? 1 : -1;
                    object value = parameters[term.Groups[3].Value];
                    rows = rows.Where(row => sign * Comparer.Default.Compare(row[column], value) >= 0);
                }
            }
            if (match.Groups[1].Success)
            {
                rows = rows.Take(int.Parse(match.Groups[1].Value));
            }
            WriteRows(writer, table, rows.ToList());
        }

        /// <summary>
        /// Reads one RPC parameter: its name, status, type info and value (NVARCHAR or DATETIMN).
        /// </summary>
        private static object ReadParameter(BinaryReader reader, out string name)
        {
            name = new string(reader.ReadChars(reader.ReadByte()));
            reader.ReadByte();
            switch (reader.ReadByte())
            {
                case 0xE7:
                    reader.ReadBytes(7);
                    return Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadUInt16()));
                case 0x6F:
                    reader.ReadByte();
                    if (reader.ReadByte() == 0)
                    {
                        return DBNull.Value;
                    }
                    return baseDate.AddDays(reader.ReadInt32()).AddTicks(reader.ReadUInt32() * 100000L / 3);
                default:
                    throw new NotSupportedException("Unsupported parameter type");
            }
        }

        /// <summary>
        /// COLMETADATA, ROW tokens and a final DONE; int and DateTime columns go out as INTN and DATETIMN, all others as NVARCHAR.
        /// </summary>
        private static void WriteRows(BinaryWriter writer, DataTable table, List<DataRow> rows)
        {
            writer.Write((byte)0x81);
            writer.Write((ushort)table.Columns.Count);
            foreach (DataColumn column in table.Columns)
            {
                writer.Write(0);
                writer.Write((ushort)0x0009);
                if (column.DataType == typeof(int))
                {
                    writer.Write(new byte[] { 0x26, 4 });
                }
                else if (column.DataType == typeof(DateTime))
                {
                    writer.Write(new byte[] { 0x6F, 8 });
                }
                else
                {
                    writer.Write((byte)0xE7);
                    writer.Write((ushort)8000);
                    writer.Write(collation);
                }
                writer.Write((byte)column.ColumnName.Length);
                writer.Write(column.ColumnName.ToCharArray());
            }
            foreach (DataRow row in rows)
            {
                writer.Write((byte)0xD1);
                foreach (DataColumn column in table.Columns)
                {
                    object value = row[column];
                    if (value is int number)
                    {
                        writer.Write((byte)4);
                        writer.Write(number);
                    }
                    else if (value is DateTime time)
                    {
                        writer.Write((byte)8);
                        writer.Write((time.Date - baseDate).Days);
                        writer.Write((uint)Math.Round((time - time.Date).Ticks * 3 / 100000.0));
                    }
                    else if (value == DBNull.Value)
                    {
                        writer.Write(column.DataType == typeof(int) || column.DataType == typeof(DateTime) ? new byte[] { 0 } : new byte[] { 0xFF, 0xFF });
                    }
                    else
                    {
                        string text = value.ToString();
                        writer.Write((ushort)(text.Length * 2));
                        writer.Write(text.ToCharArray());
                    }
                }
            }
            WriteDone(writer, 0x10, rows.Count);
        }

        private static void WriteError(BinaryWriter writer, string message)
        {
            writer.Write((byte)0xAA);
            writer.Write((ushort)(14 + message.Length * 2));
            writer.Write(50000);
            writer.Write(new byte[] { 1, 16 });
            writer.Write((ushort)message.Length);
            writer.Write(message.ToCharArray());
            writer.Write(new byte[] { 0, 0, 0, 0, 0, 0 });
            WriteDone(writer, 0x02, 0);
        }

        private static void WriteDone(BinaryWriter writer, ushort status, long count)
        {
            writer.Write((byte)0xFD);
            writer.Write(status);
            writer.Write((ushort)0);
            writer.Write(count);
        }
    }
}
