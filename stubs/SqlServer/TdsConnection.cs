// Stand-in for Microsoft SQL Server: one TDS 7.4 client connection — packets, PRELOGIN, LOGIN7, SQL batch,
// RPC (sp_executesql and procedures, typed and table-valued parameters), transaction manager requests, attention.
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn
{
    sealed class TdsConnection
    {
        static int lastSpid = 50;
        readonly TcpClient client;
        readonly NetworkStream net;
        readonly int spid = Interlocked.Increment(ref lastSpid);
        int packetSize = 4096;
        IEngineSession? session;
        long tranId;
        byte[] msg = Array.Empty<byte>();
        int pos;

        public TdsConnection(TcpClient client) { this.client = client; net = client.GetStream(); }

        public void Run()
        {
            try
            {
                while (ReadMessage(out byte type, out byte status)) Send(Handle(type, status));
            }
            catch (IOException) { }
            catch (Exception e) { Console.Error.WriteLine(e); }
            finally { session?.Dispose(); client.Dispose(); }
        }

        bool ReadMessage(out byte type, out byte status)
        {
            var all = new MemoryStream();
            var h = new byte[8];
            type = status = 0;
            for (bool first = true; ; first = false)
            {
                if (!ReadFull(h)) return false;
                if (first) { type = h[0]; status = h[1]; }
                var body = new byte[(h[2] << 8 | h[3]) - 8];
                if (!ReadFull(body)) return false;
                all.Write(body);
                if ((h[1] & 1) != 0) break;
            }
            msg = all.ToArray(); pos = 0;
            return true;
        }

        bool ReadFull(byte[] b)
        {
            for (int n = 0, r; n < b.Length; n += r)
                if ((r = net.Read(b, n, b.Length - n)) == 0) return false;
            return true;
        }

        void Send(byte[] data)
        {
            int max = packetSize - 8;
            var bs = new BufferedStream(net, packetSize);
            for (int off = 0, id = 1; ; off += max, id++)
            {
                int n = Math.Min(max, data.Length - off);
                bool last = off + n >= data.Length;
                bs.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), (byte)(spid >> 8), (byte)spid, (byte)id, 0 });
                bs.Write(data, off, n);
                if (last) break;
            }
            bs.Flush();
        }

        byte[] Handle(byte type, byte status)
        {
            var w = new TdsWriter();
            if (type == 0x12) Prelogin(w);
            else if (type == 0x10) Login(w);
            else if (type == 6) w.Done(0xFD, 0x20, 0);
            else
            {
                try
                {
                    if ((status & 0x18) != 0) { session!.Reset(); w.EnvChange(18, Array.Empty<byte>(), Array.Empty<byte>()); }
                    pos += BitConverter.ToInt32(msg, pos);   // ALL_HEADERS
                    if (type == 1) w.Results(session!.ExecuteBatch(Encoding.Unicode.GetString(msg, pos, msg.Length - pos)), false);
                    else if (type == 3) Rpc(w);
                    else if (type == 14) Transaction(w);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                    w = new TdsWriter();
                    // Any exception is sent as error 50000 carrying the exception's message, where
                    // SQL Server would send the specific error number.
                    w.Error(new EngineError { Number = 50000, Message = e.Message });
                    w.Done(0xFD, 2, 0);
                }
            }
            return w.ToArray();
        }

        void Prelogin(TdsWriter w)
        {
            // VERSION 15.0.2000, ENCRYPTION = NOT_SUP, INSTOPT = 0, THREADID (empty), MARS = off
            w.Bytes(0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF,
                15, 0, 0x07, 0xD0, 0, 0, 2, 0, 0);
        }

        /// <summary>
        /// The login name and password in LOGIN7 are never read, so every login succeeds, unlike
        /// SQL Server, which rejects bad credentials.
        /// </summary>
        void Login(TdsWriter w)
        {
            packetSize = Math.Clamp(BitConverter.ToInt32(msg, 8), 512, 32767);
            session = Engine.OpenSession();
            string db = Encoding.Unicode.GetString(msg, BitConverter.ToUInt16(msg, 68), BitConverter.ToUInt16(msg, 70) * 2);
            w.EnvChange(1, db != "" ? db : session.Database, "master");
            w.EnvChange(7, TdsWriter.Collation, Array.Empty<byte>());
            w.EnvChange(2, "us_english", "");
            w.LoginAck();
            w.EnvChange(4, packetSize.ToString(), "4096");
            w.Done(0xFD, 0, 0);
        }

        void Transaction(TdsWriter w)
        {
            int req = U16();
            if (req == 5) Begin(w);   // TM_BEGIN_XACT
            else if (req == 7 || req == 8)   // TM_COMMIT_XACT, TM_ROLLBACK_XACT
            {
                pos += 1 + 2 * msg[pos];
                bool beginNew = pos < msg.Length && (msg[pos] & 1) != 0;
                if (req == 7) session!.CommitTransaction(); else session!.RollbackTransaction();
                w.EnvChange((byte)(req == 7 ? 9 : 10), Array.Empty<byte>(), BitConverter.GetBytes(tranId));
                if (beginNew) Begin(w);
            }
            w.Done(0xFD, 0, 0);
        }

        void Begin(TdsWriter w)
        {
            session!.BeginTransaction();
            w.EnvChange(8, BitConverter.GetBytes(++tranId), Array.Empty<byte>());
        }

        void Rpc(TdsWriter w)
        {
            while (pos < msg.Length)
            {
                int n = U16();
                string name = n == 0xFFFF ? "#" + U16() : Str(n);
                pos += 2;   // option flags
                var ps = new List<RpcParameter>();
                while (pos < msg.Length && msg[pos] < 0x80)   // 0xFF/0x80/0xFE end one RPC of a batch
                {
                    string pn = Str(msg[pos++]);
                    byte flags = msg[pos++];
                    var v = ReadValue(ReadTypeInfo());
                    if ((flags & 2) == 0) ps.Add(new RpcParameter { Name = pn, Value = v });
                }
                if (pos < msg.Length) pos++;
                // For sp_executesql the second parameter, the parameter definition string, is
                // skipped, so values are used as sent without the conversion to declared types
                // that SQL Server performs.
                w.Results(name == "#10" || name.EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase)
                    ? session!.ExecuteSql((string)ps[0].Value!, ps.Skip(2).ToList())
                    : session!.ExecuteProcedure(name, ps), true);
            }
        }

        // TYPE_INFO of a parameter or a table-valued parameter's column.
        record struct TypeInfo(byte Type, int Max, byte Scale, string TableType);

        TypeInfo ReadTypeInfo()
        {
            byte t = msg[pos++];
            int max = 0; byte scale = 0; string table = "";
            switch (t)
            {
                case 0x6A: case 0x6C: max = msg[pos]; scale = msg[pos + 2]; pos += 3; break;   // DECIMALN, NUMERICN
                case 0x29: case 0x2A: case 0x2B: scale = msg[pos++]; break;                   // TIMEN, DATETIME2N, DATETIMEOFFSETN
                case 0x28: break;                                                              // DATEN
                case 0xA7: case 0xAF: case 0xE7: case 0xEF: max = U16(); pos += 5; break;      // (N)VARCHAR, (N)CHAR + collation
                case 0xA5: case 0xAD: max = U16(); break;                                      // VARBINARY, BINARY
                case 0xF3: Str(msg[pos++]); Str(msg[pos++]); table = Str(msg[pos++]); break;    // TVP: db, schema, type
                default: max = msg[pos++]; break;                                              // INTN, BITN, FLTN, DATETIMN
            }
            return new TypeInfo(t, max, scale, table);
        }

        object? ReadValue(TypeInfo ti)
        {
            byte t = ti.Type;
            byte[]? b;
            switch (t)
            {
                case 0xF3: return ReadTable(ti.TableType);
                case 0xA7: case 0xAF: case 0xE7: case 0xEF: case 0xA5: case 0xAD:
                    if (ti.Max == 0xFFFF) b = ReadPlp();
                    else { int n = U16(); b = n == 0xFFFF ? null : Take(n); }
                    break;
                default:
                    int len = msg[pos++];
                    if (len == 0) return null;
                    return Fixed(t, ti.Scale, Take(len));
            }
            if (b == null) return null;
            if (t == 0xA5 || t == 0xAD) return b;
            // Non-Unicode strings are decoded as Latin-1 whatever collation came with the type,
            // while SQL Server uses the collation's code page, for example Windows-1252, which
            // differs from Latin-1 in bytes 0x80 to 0x9F.
            return t == 0xE7 || t == 0xEF ? Encoding.Unicode.GetString(b) : Encoding.Latin1.GetString(b);
        }

        static object Fixed(byte t, byte scale, byte[] b)
        {
            int len = b.Length;
            switch (t)
            {
                case 0x26: return len == 1 ? b[0] : len == 2 ? BitConverter.ToInt16(b) : len == 4 ? BitConverter.ToInt32(b) : (object)BitConverter.ToInt64(b);
                case 0x68: return b[0] != 0;
                case 0x6D: return len == 4 ? BitConverter.ToSingle(b) : (object)BitConverter.ToDouble(b);
                case 0x6F:
                    return len == 4
                        ? TdsWriter.Base1900.AddDays(BitConverter.ToUInt16(b)).AddMinutes(BitConverter.ToUInt16(b, 2))
                        : TdsWriter.Base1900.AddDays(BitConverter.ToInt32(b)).AddMilliseconds((long)(BitConverter.ToUInt32(b, 4) / 0.3 + 0.5));
                case 0x28: return DateTime.MinValue.AddDays(Int(b, 0, 3));
                case 0x2A:
                    long time = Int(b, 0, len - 3);
                    for (int i = scale; i < 7; i++) time *= 10;
                    return DateTime.MinValue.AddDays(Int(b, len - 3, 3)).AddTicks(time);
                case 0x6A: case 0x6C:
                    var m = new byte[16];
                    Array.Copy(b, 1, m, 0, len - 1);
                    return new decimal(BitConverter.ToInt32(m), BitConverter.ToInt32(m, 4), BitConverter.ToInt32(m, 8), b[0] == 0, scale);
                // Parameter types such as TIMEN and DATETIMEOFFSETN pass ReadTypeInfo but throw
                // here, as do GUID and MONEY values, all of which SQL Server accepts.
                default: throw new NotSupportedException("TDS type 0x" + t.ToString("X2"));
            }
        }

        static long Int(byte[] b, int at, int n)
        {
            long v = 0;
            for (int i = n - 1; i >= 0; i--) v = v << 8 | b[at + i];
            return v;
        }

        TableValue ReadTable(string typeName)
        {
            var tv = new TableValue { TypeName = typeName };
            var cols = new List<TypeInfo?>();
            int count = U16();
            for (int i = 0; count != 0xFFFF && i < count; i++)
            {
                pos += 4;
                int flags = U16();
                var ti = ReadTypeInfo();
                tv.ColumnNames.Add(Str(msg[pos++]));
                cols.Add((flags & 0x200) != 0 ? null : ti);   // default columns send no values
            }
            for (byte tok; (tok = msg[pos++]) != 0; )   // TVP_ORDER_UNIQUE, TVP_COLUMN_ORDERING
                pos += 2 + U16At(pos) * (tok == 0x10 ? 3 : 2);
            while (msg[pos++] == 1)   // TVP_ROW ... TVP_END
                tv.Rows.Add(cols.Select(c => c == null ? null : ReadValue(c.Value)).ToArray());
            return tv;
        }

        byte[]? ReadPlp()
        {
            ulong total = BitConverter.ToUInt64(msg, pos);
            pos += 8;
            if (total == ulong.MaxValue) return null;
            var all = new MemoryStream();
            for (int n; (n = BitConverter.ToInt32(msg, pos)) != 0; ) { pos += 4; all.Write(Take(n)); }
            pos += 4;
            return all.ToArray();
        }

        byte[] Take(int n) { var b = msg.AsSpan(pos, n).ToArray(); pos += n; return b; }
        int U16At(int at) => BitConverter.ToUInt16(msg, at);
        int U16() { pos += 2; return U16At(pos - 2); }
        string Str(int chars) => Encoding.Unicode.GetString(Take(chars * 2));
    }
}
