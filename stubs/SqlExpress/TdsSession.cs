// Part of the SQL Server Express stand-in: one client connection, spoken in TDS 7.4 as Mono's
// SqlClient speaks it: PRELOGIN without encryption, LOGIN7 with SQL or integrated sign-in (the
// NTLM exchange is answered and not checked), SQL batches and RPC calls of stored procedures and
// of sp_executesql. SQLite errors go back as TDS errors, which the client raises as SqlException.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace SqlExpress
{
    class TdsSession
    {
        static readonly byte[] Collation = { 0x09, 0x04, 0xd0, 0x00, 0x34 };
        readonly Socket client;
        readonly Storage storage;
        Database database;

        public TdsSession(Socket client, Storage storage)
        {
            this.client = client;
            this.storage = storage;
        }

        public void Run()
        {
            try
            {
                if (Login())
                {
                    byte type;
                    byte[] message;
                    while ((message = Receive(out type)) != null)
                        Answer(type, message);
                }
            }
            catch (SocketException) { }
            finally
            {
                if (database != null)
                    database.Dispose();
                client.Close();
            }
        }

        byte[] ReceiveExactly(int count)
        {
            byte[] buffer = new byte[count];
            for (int got = 0, n; got < count; got += n)
                if ((n = client.Receive(buffer, got, count - got, SocketFlags.None)) == 0)
                    return null;
            return buffer;
        }

        // a message is one or more packets; the last has status bit 1
        byte[] Receive(out byte type)
        {
            MemoryStream message = new MemoryStream();
            type = 0;
            while (true)
            {
                byte[] header = ReceiveExactly(8);
                byte[] body = header == null ? null : ReceiveExactly(((header[2] << 8) | header[3]) - 8);
                if (body == null)
                    return null;
                type = header[0];
                message.Write(body, 0, body.Length);
                if ((header[1] & 1) != 0)
                    return message.ToArray();
            }
        }

        // a tabular result, in packets of 4096 bytes
        void Send(byte[] payload)
        {
            int offset = 0;
            do
            {
                int n = Math.Min(4088, payload.Length - offset);
                byte[] packet = new byte[8 + n];
                packet[0] = 4;
                packet[1] = (byte)(offset + n == payload.Length ? 1 : 0);
                packet[2] = (byte)((8 + n) >> 8);
                packet[3] = (byte)(8 + n);
                packet[6] = 1;
                Buffer.BlockCopy(payload, offset, packet, 8, n);
                client.Send(packet);
                offset += n;
            } while (offset < payload.Length);
        }

        static void BVarChar(BinaryWriter w, string s)
        {
            w.Write((byte)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }

        static void Token(BinaryWriter w, byte token, byte[] body)
        {
            w.Write(token);
            w.Write((ushort)body.Length);
            w.Write(body);
        }

        static byte[] Bytes(Action<BinaryWriter> write)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            write(w);
            w.Flush();
            return ms.ToArray();
        }

        static void EnvChange(BinaryWriter w, byte type, string newValue, string oldValue)
        {
            Token(w, 0xE3, Bytes(b => { b.Write(type); BVarChar(b, newValue); BVarChar(b, oldValue); }));
        }

        static void Done(BinaryWriter w, byte token, ushort status, long count)
        {
            w.Write(token);
            w.Write(status);
            w.Write((ushort)(token == 0xFD ? 0 : 0xC1));
            w.Write(count);
        }

        static void Error(BinaryWriter w, int number, string message)
        {
            Token(w, 0xAA, Bytes(b =>
            {
                b.Write(number);
                b.Write((byte)1);
                b.Write((byte)16);
                b.Write((ushort)message.Length);
                b.Write(Encoding.Unicode.GetBytes(message));
                BVarChar(b, Environment.MachineName);
                BVarChar(b, "");
                b.Write(1);
            }));
            Done(w, 0xFD, 2, 0);
        }

        bool Login()
        {
            byte type;
            if (Receive(out type) == null)
                return false;
            // PRELOGIN: VERSION 9.0, ENCRYPTION not supported
            Send(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 9, 0, 0, 0, 0, 0, 2 });

            byte[] login = Receive(out type);
            if (login == null)
                return false;
            // Only the database name is read from LOGIN7, and the user name and password are never
            // looked at, so any SQL sign-in succeeds in this stub, whereas SQL Server refuses a
            // wrong password with error 18456.
            string name = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), 2 * BitConverter.ToUInt16(login, 70));
            int ibSSPI = BitConverter.ToUInt16(login, 78), cbSSPI = BitConverter.ToUInt16(login, 80);
            if (cbSSPI > 0)
            {
                int ntlm = Encoding.ASCII.GetString(login, ibSSPI, cbSSPI).IndexOf("NTLMSSP\0", StringComparison.Ordinal);
                byte[] token = Ntlm.NegTokenResp(Ntlm.Challenge(BitConverter.ToUInt32(login, ibSSPI + ntlm + 12)));
                Send(Bytes(w => Token(w, 0xED, token)));
                if (Receive(out type) == null)
                    return false;
            }
            // An empty database name opens master here, where SQL Server opens the login's default
            // database.
            if (name == "")
                name = "master";

            try
            {
                database = storage.Open(name);
            }
            catch (Exception ex)
            {
                Send(Bytes(w => Error(w, 4060, ex.Message)));
                return false;
            }

            Send(Bytes(w =>
            {
                EnvChange(w, 1, name, "master");
                Token(w, 0xE3, Bytes(b => { b.Write((byte)7); b.Write((byte)5); b.Write(Collation); b.Write((byte)0); }));
                Token(w, 0xAD, Bytes(b =>
                {
                    b.Write((byte)1);
                    b.Write(new byte[] { 0x74, 0, 0, 4 });
                    BVarChar(b, "Microsoft SQL Server");
                    b.Write(new byte[] { 9, 0, 0x05, 0x77 });
                }));
                // The packet size is always reported as 4096, and Send always splits at that size,
                // where SQL Server agrees on the size the client asks for in LOGIN7.
                EnvChange(w, 4, "4096", "4096");
                Done(w, 0xFD, 0, 0);
            }));
            return true;
        }

        void Answer(byte type, byte[] message)
        {
            int i = BitConverter.ToInt32(message, 0);   // past ALL_HEADERS
            Send(Bytes(w =>
            {
                try
                {
                    // A request that is neither a SQL batch nor an RPC, such as an attention or a
                    // transaction manager request, gets only a DONE with the attention bit 0x20,
                    // while SQL Server acts on each type.
                    if (type == 1)
                        Write(w, database.Execute(Encoding.Unicode.GetString(message, i, message.Length - i), null), false);
                    else if (type == 3)
                        Call(w, message, i);
                    else
                        Done(w, 0xFD, 0x20, 0);
                }
                catch (Exception ex)
                {
                    // Every failure goes back as error 50000 at severity 16, where SQL Server
                    // sends the number and severity of the error that occurred.
                    Error(w, 50000, ex.Message);
                }
            }));
        }

        void Call(BinaryWriter w, byte[] d, int i)
        {
            string procedure;
            ushort length = BitConverter.ToUInt16(d, i);
            if (length == 0xFFFF)
            {
                procedure = BitConverter.ToUInt16(d, i + 2) == 10 ? "sp_executesql" : "#" + BitConverter.ToUInt16(d, i + 2);
                i += 4;
            }
            else
            {
                procedure = Encoding.Unicode.GetString(d, i + 2, 2 * length);
                i += 2 + 2 * length;
            }
            i += 2;   // option flags

            List<KeyValuePair<string, object>> values = new List<KeyValuePair<string, object>>();
            while (i < d.Length)
                values.Add(ReadParameter(d, ref i));

            Dictionary<string, object> parameters = new Dictionary<string, object>();
            if (procedure == "sp_executesql")
            {
                for (int p = 2; p < values.Count; p++)
                    parameters[values[p].Key] = values[p].Value;
                Write(w, database.Execute((string)values[0].Value, parameters), true);
            }
            else
            {
                foreach (KeyValuePair<string, object> p in values)
                    parameters[p.Key] = p.Value;
                Write(w, database.Call(procedure, parameters), true);
            }
        }

        static KeyValuePair<string, object> ReadParameter(byte[] d, ref int i)
        {
            string name = Encoding.Unicode.GetString(d, i + 1, 2 * d[i]);
            // The status byte is skipped, so output parameters are read as inputs and get no
            // RETURNVALUE back as they would from SQL Server.
            i += 1 + 2 * d[i] + 1;   // name, status
            byte type = d[i++];
            object value = null;
            // Only INTN, BITN, FLTN, NVARCHAR and NCHAR are read, and any other type throws and
            // comes back as error 50000, while SQL Server takes every RPC parameter type.
            if (type == 0x26 || type == 0x68 || type == 0x6D)   // INTN, BITN, FLTN
            {
                int length = d[i + 1];
                i += 2;
                if (length == 1)
                    value = type == 0x68 ? (d[i] != 0 ? 1L : 0L) : (long)d[i];
                else if (type == 0x6D)
                    value = length == 4 ? BitConverter.ToSingle(d, i) : BitConverter.ToDouble(d, i);
                else if (length > 0)
                    value = length == 2 ? BitConverter.ToInt16(d, i) : length == 4 ? BitConverter.ToInt32(d, i) : BitConverter.ToInt64(d, i);
                i += length;
            }
            else if (type == 0xE7 || type == 0xEF)   // NVARCHAR, NCHAR
            {
                ushort max = BitConverter.ToUInt16(d, i);
                i += 2 + 5;   // max length, collation
                if (max == 0xFFFF)   // PLP chunks
                {
                    ulong total = BitConverter.ToUInt64(d, i);
                    i += 8;
                    if (total != ulong.MaxValue)
                    {
                        MemoryStream text = new MemoryStream();
                        for (int chunk; (chunk = BitConverter.ToInt32(d, i)) != 0; i += chunk)
                            text.Write(d, i += 4, chunk);
                        i += 4;
                        value = Encoding.Unicode.GetString(text.ToArray());
                    }
                }
                else
                {
                    ushort length = BitConverter.ToUInt16(d, i);
                    i += 2;
                    if (length != 0xFFFF)
                    {
                        value = Encoding.Unicode.GetString(d, i, length);
                        i += length;
                    }
                }
            }
            else
                throw new NotSupportedException("Parameter " + name + " has a type this server does not take: 0x" + type.ToString("X2"));
            return new KeyValuePair<string, object>(name, value);
        }

        static void Write(BinaryWriter w, List<Result> results, bool rpc)
        {
            for (int r = 0; r < results.Count; r++)
            {
                Result result = results[r];
                bool last = r == results.Count - 1;
                if (result.Names.Count > 0)
                {
                    w.Write((byte)0x81);
                    w.Write((ushort)result.Names.Count);
                    for (int c = 0; c < result.Names.Count; c++)
                    {
                        w.Write(0);                 // user type
                        w.Write((ushort)0x0009);    // nullable
                        switch (result.Kinds[c])
                        {
                            case 'i': w.Write(new byte[] { 0x26, 8 }); break;
                            case 'f': w.Write(new byte[] { 0x6D, 8 }); break;
                            case 'b': w.Write(new byte[] { 0x68, 1 }); break;
                            default: w.Write((byte)0xE7); w.Write((ushort)8000); w.Write(Collation); break;
                        }
                        BVarChar(w, result.Names[c]);
                    }
                    foreach (object[] row in result.Rows)
                        WriteRow(w, row, result.Kinds);
                }
                Done(w, rpc ? (byte)0xFF : (byte)0xFD, (ushort)(0x10 | (last && !rpc ? 0 : 1)), result.RowCount);
            }
            if (rpc)
            {
                w.Write((byte)0x79);
                // The return status is always 0, where SQL Server returns the procedure's own
                // RETURN value.
                w.Write(0);
                Done(w, 0xFE, 0, 0);
            }
        }

        static void WriteRow(BinaryWriter w, object[] row, List<char> kinds)
        {
            w.Write((byte)0xD1);
            for (int c = 0; c < row.Length; c++)
            {
                object v = row[c] is DBNull ? null : row[c];
                char kind = kinds[c];
                if (v == null)
                    w.Write(kind == 's' ? new byte[] { 0xFF, 0xFF } : new byte[] { 0 });
                else if (kind == 'i')
                {
                    w.Write((byte)8);
                    w.Write(Convert.ToInt64(v));
                }
                else if (kind == 'f')
                {
                    w.Write((byte)8);
                    w.Write(Convert.ToDouble(v));
                }
                else if (kind == 'b')
                {
                    w.Write((byte)1);
                    w.Write((byte)(Convert.ToBoolean(v) ? 1 : 0));
                }
                else
                {
                    byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
                    w.Write((ushort)text.Length);
                    w.Write(text);
                }
            }
        }
    }
}
