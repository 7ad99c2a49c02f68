// Part of the SQL Server stand-in (see Program.cs): TDS packets, the requests it reads and the
// tokens it answers with (MS-TDS, TDS 7.2).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace SqlServer
{
    public static class Tds
    {
        public const int PacketSize = 4096;
        private static readonly byte[] CollationBytes = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        /// <summary>One message, put together from its packets; null when the client has gone.</summary>
        public static byte[] Read(Stream stream, out byte type, out byte status)
        {
            type = status = 0;
            var body = new MemoryStream();
            for (bool first = true; ; first = false)
            {
                byte[] header = ReadExactly(stream, 8);
                if (header == null)
                    return null;
                if (first)
                {
                    type = header[0];
                    status = header[1];
                }
                byte[] payload = ReadExactly(stream, (header[2] << 8 | header[3]) - 8);
                if (payload == null)
                    return null;
                body.Write(payload, 0, payload.Length);
                if ((header[1] & 0x01) != 0)
                    return body.ToArray();
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                n = stream.Read(buffer, read, count - read);
                if (n == 0)
                    return null;
            }
            return buffer;
        }

        /// <summary>Sends a reply as tabular-result packets of at most PacketSize bytes.</summary>
        public static void Send(Stream stream, byte[] message)
        {
            int offset = 0;
            byte id = 1;
            do
            {
                int chunk = Math.Min(PacketSize - 8, message.Length - offset);
                int length = chunk + 8;
                bool last = offset + chunk == message.Length;
                var packet = new byte[length];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)(length >> 8);
                packet[3] = (byte)length;
                packet[5] = 0x34;
                packet[6] = id++;
                Array.Copy(message, offset, packet, 8, chunk);
                stream.Write(packet, 0, length);
                offset += chunk;
            } while (offset < message.Length);
            stream.Flush();
        }

        /// <summary>VERSION, ENCRYPTION = ENCRYPT_NOT_SUP (so no TLS at all), INSTOPT ok, MARS off.</summary>
        public static byte[] PreLoginReply()
        {
            var options = new[]
            {
                new byte[] { 9, 0, 0x05, 0x77, 0, 0 },
                new byte[] { 0x02 },
                new byte[] { 0x00 },
                null,
                new byte[] { 0x00 },
            };
            var header = new List<byte>();
            var data = new List<byte>();
            int offset = 4 * 5 + 1;
            for (byte token = 0; token < options.Length; token++)
            {
                if (options[token] == null)
                    continue;
                header.AddRange(new[] { token, (byte)(offset >> 8), (byte)offset, (byte)0, (byte)options[token].Length });
                data.AddRange(options[token]);
                offset += options[token].Length;
            }
            header.Add(0xFF);
            return header.Concat(data).ToArray();
        }

        /// <summary>LOGIN7 variable field: offset and length in characters at position at.</summary>
        public static string LoginField(byte[] message, int at, bool obfuscated)
        {
            int offset = BitConverter.ToUInt16(message, at);
            int length = BitConverter.ToUInt16(message, at + 2) * 2;
            var bytes = new byte[length];
            Array.Copy(message, offset, bytes, 0, length);
            if (obfuscated)
            {
                for (int i = 0; i < length; i++)
                {
                    int b = bytes[i] ^ 0xA5;
                    bytes[i] = (byte)((b << 4 | b >> 4) & 0xFF);
                }
            }
            return Encoding.Unicode.GetString(bytes);
        }

        /// <summary>SQL batch: ALL_HEADERS, then the text.</summary>
        public static string BatchText(byte[] message)
        {
            int headers = BitConverter.ToInt32(message, 0);
            return Encoding.Unicode.GetString(message, headers, message.Length - headers);
        }

        /// <summary>
        /// RPC request of sp_executesql (ProcID 10, or by name): returns the statement, and the
        /// values after the parameter declarations, by name.
        /// </summary>
        public static string ExecuteSqlCall(byte[] message, out List<KeyValuePair<string, object>> parameters)
        {
            var reader = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
            reader.BaseStream.Position = reader.ReadInt32();
            int nameLength = reader.ReadUInt16();
            string procedure = nameLength == 0xFFFF ? (reader.ReadUInt16() == 10 ? "sp_executesql" : "#")
                : Encoding.Unicode.GetString(reader.ReadBytes(nameLength * 2));
            // Any procedure other than sp_executesql, whether named or given by ProcID, ends in
            // error 2812 here, where SQL Server runs the procedure that was named.
            if (!string.Equals(procedure, "sp_executesql", StringComparison.OrdinalIgnoreCase))
                throw new SqlError(2812, "Could not find stored procedure '" + procedure + "'.");
            reader.ReadUInt16();
            var values = new List<KeyValuePair<string, object>>();
            while (reader.BaseStream.Position < message.Length)
            {
                string name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
                reader.ReadByte();
                values.Add(new KeyValuePair<string, object>(name, ReadValue(reader)));
            }
            parameters = values.Skip(2).ToList();
            return values.Count > 0 ? (string)values[0].Value : "";
        }

        /// <summary>TYPE_INFO and value of one parameter: character types and INTN.</summary>
        private static object ReadValue(BinaryReader reader)
        {
            byte type = reader.ReadByte();
            switch (type)
            {
                case 0xE7:
                case 0xEF:
                case 0xA7:
                case 0xAF:
                    {
                        Encoding encoding = type >= 0xE7 ? Encoding.Unicode : Encoding.Latin1;
                        int maxLength = reader.ReadUInt16();
                        reader.ReadBytes(5);
                        if (maxLength != 0xFFFF)
                        {
                            int length = reader.ReadUInt16();
                            return length == 0xFFFF ? null : encoding.GetString(reader.ReadBytes(length));
                        }
                        if (reader.ReadUInt64() == ulong.MaxValue)
                            return null;
                        var bytes = new MemoryStream();
                        for (int chunk; (chunk = reader.ReadInt32()) != 0; )
                            bytes.Write(reader.ReadBytes(chunk), 0, chunk);
                        return encoding.GetString(bytes.ToArray());
                    }
                case 0x63:
                    {
                        reader.ReadInt32();
                        reader.ReadBytes(5);
                        int length = reader.ReadInt32();
                        return length == -1 ? null : Encoding.Unicode.GetString(reader.ReadBytes(length));
                    }
                case 0x26:
                    {
                        reader.ReadByte();
                        switch (reader.ReadByte())
                        {
                            case 0: return null;
                            case 1: return (long)reader.ReadByte();
                            case 2: return (long)reader.ReadInt16();
                            case 4: return (long)reader.ReadInt32();
                            default: return reader.ReadInt64();
                        }
                    }
                default:
                    // A parameter of any other type ends the whole request with error 8016, where
                    // SQL Server accepts every TDS data type.
                    throw new SqlError(8016, "The stand-in takes character and integer parameters only (type 0x" + type.ToString("X2") + ").");
            }
        }

        /// <summary>Writes reply tokens; ToArray gives the message for Send.</summary>
        public class Writer
        {
            private readonly MemoryStream buffer = new MemoryStream();
            private readonly BinaryWriter output;

            public Writer()
            {
                output = new BinaryWriter(buffer, Encoding.Unicode);
            }

            public byte[] ToArray()
            {
                output.Flush();
                return buffer.ToArray();
            }

            /// <summary>
            /// DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF); 0x10 in status: count valid;
            /// command 0xC1: the count is of a SELECT's rows, not of rows affected.
            /// </summary>
            public void Done(byte token, ushort status, long rows, ushort command = 0)
            {
                output.Write(token);
                output.Write(status);
                output.Write(command);
                output.Write((ulong)rows);
            }

            public void ReturnStatus(int value)
            {
                output.Write((byte)0x79);
                output.Write(value);
            }

            public void Error(SqlError error)
            {
                var body = new Writer();
                body.output.Write(error.Number);
                body.output.Write((byte)1);
                body.output.Write(error.Class);
                body.output.Write((ushort)error.Message.Length);
                body.output.Write(Encoding.Unicode.GetBytes(error.Message));
                body.BVarchar("");
                body.BVarchar("");
                body.output.Write(1);
                Token(0xAA, body);
            }

            /// <summary>LOGINACK for TDS 7.2 (SQL Server 2005) with the given version.</summary>
            public void LoginAck(string version)
            {
                string[] parts = version.Split('.');
                int build = int.Parse(parts[2]);
                var body = new Writer();
                // The TDS version acknowledged is 7.2 whatever the client asked for, where SQL
                // Server answers with the version it agrees with the client. The version string
                // needs at least three numeric parts: 11.00.2100.60 gives bytes 11 and 0, then
                // build 2100 as 8 and 52.
                body.output.Write(new byte[] { 1, 0x72, 0x09, 0x00, 0x02 });
                body.BVarchar("Microsoft SQL Server");
                body.output.Write(new[] { byte.Parse(parts[0]), byte.Parse(parts[1]), (byte)(build >> 8), (byte)build });
                Token(0xAD, body);
            }

            public void EnvChange(byte type, string value)
            {
                var body = new Writer();
                body.output.Write(type);
                body.BVarchar(value);
                body.BVarchar("");
                Token(0xE3, body);
            }

            /// <summary>ENVCHANGE of the SQL collation (Latin1_General, code page 1252, sort id 52).</summary>
            public void Collation()
            {
                var body = new Writer();
                body.output.Write((byte)7);
                body.output.Write((byte)CollationBytes.Length);
                body.output.Write(CollationBytes);
                body.output.Write((byte)0);
                Token(0xE3, body);
            }

            /// <summary>
            /// COLMETADATA and ROWs: a column whose values are all integers is bigint, all numbers
            /// float, anything else nvarchar(max).
            /// </summary>
            public void Columns(Result result)
            {
                // Column types come from the values in the result, not from declared types as in
                // SQL Server. A column with no non-null value, which includes every column of an
                // empty result, goes out as nvarchar(max), and a column mixing long and double
                // values goes out as float.
                int count = result.Names.Count;
                var kinds = new char[count];
                for (int i = 0; i < count; i++)
                {
                    var values = result.Rows.Select(row => row[i]).Where(value => value != null).ToList();
                    kinds[i] = values.All(value => value is long) && values.Count > 0 ? 'l'
                        : values.All(value => value is long || value is double) && values.Count > 0 ? 'd' : 's';
                }
                output.Write((byte)0x81);
                output.Write((ushort)count);
                for (int i = 0; i < count; i++)
                {
                    output.Write(0);
                    output.Write((ushort)0x0001);
                    if (kinds[i] == 's')
                    {
                        output.Write((byte)0xE7);
                        output.Write((ushort)0xFFFF);
                        output.Write(CollationBytes);
                    }
                    else
                    {
                        output.Write(new byte[] { kinds[i] == 'l' ? (byte)0x26 : (byte)0x6D, 8 });
                    }
                    BVarchar(result.Names[i]);
                }
                foreach (object[] row in result.Rows)
                {
                    output.Write((byte)0xD1);
                    for (int i = 0; i < count; i++)
                    {
                        if (kinds[i] == 's')
                        {
                            if (row[i] == null)
                            {
                                output.Write(ulong.MaxValue);
                                continue;
                            }
                            byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(row[i], CultureInfo.InvariantCulture));
                            output.Write((ulong)text.Length);
                            if (text.Length > 0)
                            {
                                output.Write(text.Length);
                                output.Write(text);
                            }
                            output.Write(0);
                        }
                        else if (row[i] == null)
                        {
                            output.Write((byte)0);
                        }
                        else
                        {
                            output.Write((byte)8);
                            if (kinds[i] == 'l')
                                output.Write((long)row[i]);
                            else
                                output.Write(Convert.ToDouble(row[i], CultureInfo.InvariantCulture));
                        }
                    }
                }
            }

            private void BVarchar(string value)
            {
                output.Write((byte)value.Length);
                output.Write(Encoding.Unicode.GetBytes(value));
            }

            private void Token(byte token, Writer body)
            {
                byte[] bytes = body.ToArray();
                output.Write(token);
                output.Write((ushort)bytes.Length);
                output.Write(bytes);
            }
        }
    }
}
