// Sustituto de SQL Server (stubs/SqlServer): el lado servidor del protocolo TDS 7.4 que usa SqlClient:
// PRELOGIN sin cifrado, LOGIN7 (acepta cualquier usuario), SQLBatch, RPC sp_executesql, ATTENTION;
// responde con COLMETADATA/ROW/DONE y con ERROR cuando la ejecución falla.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn
{
    public class TdsConnection
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };   // SQL_Latin1_General_CP1_CI_AS
        private readonly TcpClient client;
        private readonly Stream stream;
        private readonly Database database;

        public TdsConnection(TcpClient client, Database database)
        {
            this.client = client;
            this.stream = client.GetStream();
            this.database = database;
        }

        public void Run()
        {
            using (client)
            {
                try
                {
                    byte type;
                    byte[] message;
                    while (ReadMessage(out type, out message))
                    {
                        switch (type)
                        {
                            case 0x12: Send(PreLogin()); break;
                            case 0x10: Send(LoginAck()); break;
                            case 0x01: Send(Execute(Encoding.Unicode.GetString(message, AllHeadersLength(message), message.Length - AllHeadersLength(message)), new Dictionary<string, object>())); break;
                            case 0x03: Send(Rpc(message)); break;
                            case 0x06: Send(Done(0x20, 0, 0)); break;
                        }
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        // Un mensaje puede venir en varios paquetes; el último lleva el bit EOM (0x01) en el estado
        private bool ReadMessage(out byte type, out byte[] message)
        {
            MemoryStream payload = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadExactly(header))
                {
                    message = null;
                    return false;
                }
                type = header[0];
                byte[] data = new byte[((header[2] << 8) | header[3]) - 8];
                ReadExactly(data);
                payload.Write(data, 0, data.Length);
            } while ((header[1] & 0x01) == 0);
            message = payload.ToArray();
            return true;
        }

        private bool ReadExactly(byte[] buffer)
        {
            for (int read = 0; read < buffer.Length;)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n == 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }

        // Respuesta en paquetes de hasta 4096 bytes; el último lleva EOM
        private void Send(byte[] payload)
        {
            int offset = 0;
            byte packet = 1;
            do
            {
                int length = Math.Min(4096 - 8, payload.Length - offset);
                byte status = (byte)(offset + length == payload.Length ? 0x01 : 0x00);
                byte[] header = { 0x04, status, (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packet++, 0 };
                stream.Write(header, 0, 8);
                stream.Write(payload, offset, length);
                offset += length;
            } while (offset < payload.Length);
            stream.Flush();
        }

        private static int AllHeadersLength(byte[] message)
        {
            return BitConverter.ToInt32(message, 0);
        }

        private static byte[] PreLogin()
        {
            // VERSION (6 bytes) y ENCRYPTION = 0x02: sin cifrado
            return new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 0x02 };
        }

        private static byte[] LoginAck()
        {
            TokenWriter w = new TokenWriter();
            w.Byte(0xE3);
            w.UShort(8);
            w.Byte(7);
            w.Byte(5);
            w.Bytes(Collation);
            w.Byte(0);
            string program = "SQL Server stand-in";
            w.Byte(0xAD);
            w.UShort((ushort)(1 + 4 + 1 + program.Length * 2 + 4));
            w.Byte(1);
            w.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            w.BVarChar(program);
            w.Bytes(new byte[] { 16, 0, 0, 0 });
            w.Bytes(Done(0, 0, 0));
            return w.ToArray();
        }

        private static byte[] Done(ushort status, ushort command, long count)
        {
            TokenWriter w = new TokenWriter();
            w.Byte(0xFD);
            w.UShort(status);
            w.UShort(command);
            w.Long(count);
            return w.ToArray();
        }

        // RPC: sólo sp_executesql (id 10): @stmt, @params y los valores con nombre
        private byte[] Rpc(byte[] message)
        {
            TokenReader r = new TokenReader(message, AllHeadersLength(message));
            string statement = null;
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            try
            {
                if (r.UShort() == 0xFFFF)
                {
                    r.UShort();
                }
                r.UShort();
                for (int index = 0; !r.End; index++)
                {
                    string name = r.BVarChar();
                    byte status = r.Byte();
                    object value = r.Value();
                    if (index == 0)
                    {
                        statement = (string)value;
                    }
                    else if (index > 1 && (status & 0x02) == 0)
                    {
                        parameters[name] = value;
                    }
                }
            }
            catch (NotSupportedException ex)
            {
                return Error(ex.Message);
            }
            return Execute(statement, parameters);
        }

        // ERROR (clase 16: SqlClient lanza SqlException) y DONE con el bit de error
        private static byte[] Error(string text)
        {
            TokenWriter w = new TokenWriter();
            string server = "127.0.0.1";
            w.Byte(0xAA);
            w.UShort((ushort)(4 + 1 + 1 + 2 + text.Length * 2 + 1 + server.Length * 2 + 1 + 4));
            w.Int(50000);
            w.Byte(1);
            w.Byte(16);
            w.UShort((ushort)text.Length);
            w.Bytes(Encoding.Unicode.GetBytes(text));
            w.BVarChar(server);
            w.BVarChar("");
            w.Int(1);
            w.Bytes(Done(0x02, 0, 0));
            return w.ToArray();
        }

        private byte[] Execute(string sql, Dictionary<string, object> parameters)
        {
            TokenWriter w = new TokenWriter();
            List<Result> results;
            try
            {
                results = database.Execute(sql, parameters);
            }
            catch (Exception ex)
            {
                return Error(ex.Message);
            }
            for (int i = 0; i < results.Count; i++)
            {
                ushort more = (ushort)(i < results.Count - 1 ? 0x01 : 0x00);
                if (results[i].Columns == null)
                {
                    w.Bytes(Done((ushort)(0x10 | more), 0xC3, results[i].RecordsAffected));
                }
                else
                {
                    WriteResultSet(w, results[i]);
                    w.Bytes(Done((ushort)(0x10 | more), 0xC1, results[i].Rows.Count));
                }
            }
            if (results.Count == 0)
            {
                w.Bytes(Done(0, 0, 0));
            }
            return w.ToArray();
        }

        // Tipos de las columnas: datetime (DATETIMN), enteros (INTN 4 u 8), reales (FLTN 8), el resto NVARCHAR(max)
        private static void WriteResultSet(TokenWriter w, Result result)
        {
            int count = result.Columns.Length;
            char[] kinds = new char[count];
            for (int c = 0; c < count; c++)
            {
                IEnumerable<object> values = result.Rows.Select(row => row[c]).Where(v => !(v is DBNull));
                if (result.DeclaredTypes[c] == "datetime" && values.All(v => IsDate(v)))
                {
                    kinds[c] = 'D';
                }
                else if (values.Any() && values.All(v => v is long))
                {
                    kinds[c] = result.DeclaredTypes[c].StartsWith("int") ? 'I' : 'L';
                }
                else if (values.Any() && values.All(v => v is long || v is double))
                {
                    kinds[c] = 'F';
                }
                else
                {
                    kinds[c] = 'S';
                }
            }

            w.Byte(0x81);
            w.UShort((ushort)count);
            for (int c = 0; c < count; c++)
            {
                w.Int(0);
                w.UShort(0x0001);
                switch (kinds[c])
                {
                    case 'D': w.Byte(0x6F); w.Byte(8); break;
                    case 'I': w.Byte(0x26); w.Byte(4); break;
                    case 'L': w.Byte(0x26); w.Byte(8); break;
                    case 'F': w.Byte(0x6D); w.Byte(8); break;
                    default: w.Byte(0xE7); w.UShort(0xFFFF); w.Bytes(Collation); break;
                }
                w.BVarChar(result.Columns[c]);
            }

            foreach (object[] row in result.Rows)
            {
                w.Byte(0xD1);
                for (int c = 0; c < count; c++)
                {
                    object value = row[c];
                    if (kinds[c] == 'S')
                    {
                        if (value is DBNull)
                        {
                            w.Long(-1);
                            continue;
                        }
                        byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
                        w.Long(text.Length);
                        if (text.Length > 0)
                        {
                            w.Int(text.Length);
                            w.Bytes(text);
                        }
                        w.Int(0);
                    }
                    else if (value is DBNull)
                    {
                        w.Byte(0);
                    }
                    else if (kinds[c] == 'D')
                    {
                        DateTime date = Database.ToDateTime(value);
                        w.Byte(8);
                        w.Int((date.Date - new DateTime(1900, 1, 1)).Days);
                        w.Int((int)Math.Round(date.TimeOfDay.TotalMilliseconds * 300 / 1000));
                    }
                    else if (kinds[c] == 'I')
                    {
                        w.Byte(4);
                        w.Int((int)(long)value);
                    }
                    else if (kinds[c] == 'L')
                    {
                        w.Byte(8);
                        w.Long((long)value);
                    }
                    else
                    {
                        w.Byte(8);
                        w.Bytes(BitConverter.GetBytes(Convert.ToDouble(value)));
                    }
                }
            }
        }

        private static bool IsDate(object value)
        {
            try
            {
                Database.ToDateTime(value);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }

    public class TokenWriter
    {
        private readonly MemoryStream buffer = new MemoryStream();

        public void Byte(byte value) { buffer.WriteByte(value); }
        public void Bytes(byte[] value) { buffer.Write(value, 0, value.Length); }
        public void UShort(ushort value) { Bytes(BitConverter.GetBytes(value)); }
        public void Int(int value) { Bytes(BitConverter.GetBytes(value)); }
        public void Long(long value) { Bytes(BitConverter.GetBytes(value)); }

        public void BVarChar(string value)
        {
            Byte((byte)value.Length);
            Bytes(Encoding.Unicode.GetBytes(value));
        }

        public byte[] ToArray() { return buffer.ToArray(); }
    }

    public class TokenReader
    {
        private readonly byte[] data;
        private int position;

        public TokenReader(byte[] data, int position)
        {
            this.data = data;
            this.position = position;
        }

        public bool End { get { return position >= data.Length; } }
        public byte Byte() { return data[position++]; }
        public ushort UShort() { position += 2; return BitConverter.ToUInt16(data, position - 2); }
        public int Int() { position += 4; return BitConverter.ToInt32(data, position - 4); }
        public long Long() { position += 8; return BitConverter.ToInt64(data, position - 8); }

        public byte[] Bytes(int count)
        {
            byte[] value = new byte[count];
            Array.Copy(data, position, value, 0, count);
            position += count;
            return value;
        }

        public string BVarChar()
        {
            return Encoding.Unicode.GetString(Bytes(Byte() * 2));
        }

        // TYPE_INFO y valor de un parámetro RPC, en los tipos que SqlClient usa para string, int, DateTime, decimal y DBNull
        public object Value()
        {
            byte type = Byte();
            switch (type)
            {
                case 0xE7:   // NVARCHAR: hasta 4000 caracteres, o (max) en trozos PLP
                    {
                        ushort maxLength = UShort();
                        Bytes(5);
                        if (maxLength == 0xFFFF)
                        {
                            long total = Long();
                            if (total == -1)
                            {
                                return null;
                            }
                            MemoryStream plp = new MemoryStream();
                            for (int chunk = Int(); chunk > 0; chunk = Int())
                            {
                                plp.Write(Bytes(chunk), 0, chunk);
                            }
                            return Encoding.Unicode.GetString(plp.ToArray());
                        }
                        ushort length = UShort();
                        return length == 0xFFFF ? null : Encoding.Unicode.GetString(Bytes(length));
                    }
                case 0x63:   // NTEXT: sentencias de más de 4000 caracteres
                    {
                        Int();
                        Bytes(5);
                        int length = Int();
                        return length == -1 ? null : Encoding.Unicode.GetString(Bytes(length));
                    }
                case 0x26:   // INTN
                    {
                        Byte();
                        switch (Byte())
                        {
                            case 0: return null;
                            case 1: return (int)Byte();
                            case 2: return (int)BitConverter.ToInt16(Bytes(2), 0);
                            case 4: return Int();
                            default: return Long();
                        }
                    }
                case 0x6F:   // DATETIMN: días desde 1900 y 1/300 de segundo
                    {
                        Byte();
                        if (Byte() == 0)
                        {
                            return null;
                        }
                        int days = Int();
                        int ticks = Int();
                        return new DateTime(1900, 1, 1).AddDays(days).AddMilliseconds(Math.Round(ticks * 1000.0 / 300));
                    }
                case 0x6C:   // NUMERICN: signo y magnitud de 16 bytes
                case 0x6A:
                    {
                        Byte();
                        Byte();
                        byte scale = Byte();
                        int length = Byte();
                        if (length == 0)
                        {
                            return null;
                        }
                        bool positive = Byte() == 1;
                        byte[] magnitude = Bytes(length - 1);
                        int[] bits = new int[4];
                        Buffer.BlockCopy(magnitude, 0, bits, 0, Math.Min(12, magnitude.Length));
                        return new decimal(bits[0], bits[1], bits[2], !positive, scale);
                    }
                default:
                    throw new NotSupportedException("TDS type 0x" + type.ToString("X2"));
            }
        }
    }
}
