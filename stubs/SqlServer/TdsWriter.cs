// Stand-in for Microsoft SQL Server: writes TDS 7.4 response tokens (LOGINACK, ENVCHANGE, COLMETADATA, ROW,
// ERROR, RETURNSTATUS, DONE/DONEPROC/DONEINPROC) from the engine's results.
using System.Globalization;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn
{
    sealed class TdsWriter
    {
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };   // SQL_Latin1_General_CP1_CI_AS
        public static readonly DateTime Base1900 = new DateTime(1900, 1, 1);
        readonly MemoryStream ms = new MemoryStream();
        readonly BinaryWriter w;
        int lastDone = -1;

        public TdsWriter() { w = new BinaryWriter(ms, Encoding.Unicode); }

        /// <summary>The response; the last DONE loses DONE_MORE.</summary>
        public byte[] ToArray()
        {
            var b = ms.ToArray();
            if (lastDone >= 0) b[lastDone] &= 0xFE;
            return b;
        }

        public void Bytes(params byte[] b) => w.Write(b);
        void BVarChar(string s) { w.Write((byte)s.Length); w.Write(Encoding.Unicode.GetBytes(s)); }
        void USVarChar(string s) { w.Write((ushort)s.Length); w.Write(Encoding.Unicode.GetBytes(s)); }
        int BeginLen() { w.Write((ushort)0); return (int)ms.Position; }
        void EndLen(int at)
        {
            long end = ms.Position;
            ms.Position = at - 2; w.Write((ushort)(end - at)); ms.Position = end;
        }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            w.Write((byte)0xE3); int at = BeginLen(); w.Write(type); BVarChar(newValue); BVarChar(oldValue); EndLen(at);
        }

        public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            w.Write((byte)0xE3); int at = BeginLen(); w.Write(type);
            w.Write((byte)newValue.Length); w.Write(newValue); w.Write((byte)oldValue.Length); w.Write(oldValue); EndLen(at);
        }

        public void LoginAck()
        {
            w.Write((byte)0xAD); int at = BeginLen();
            // The acknowledgement always states TDS 7.4 and version 15.0.2000, whatever TDS
            // version the client asked for, where SQL Server answers with the version it
            // negotiates.
            w.Write((byte)1); Bytes(0x74, 0x00, 0x00, 0x04); BVarChar("Microsoft SQL Server"); Bytes(15, 0, 0x07, 0xD0);
            EndLen(at);
        }

        public void Done(byte token, ushort status, long count, ushort cmd = 0)
        {
            w.Write(token); lastDone = (int)ms.Position; w.Write(status); w.Write(cmd); w.Write(count);
        }

        public void Error(EngineError e)
        {
            w.Write((byte)(e.Class > 10 ? 0xAA : 0xAB)); int at = BeginLen();
            w.Write(e.Number); w.Write(e.State); w.Write(e.Class); USVarChar(e.Message);
            BVarChar(Environment.MachineName); BVarChar(e.ProcName); w.Write(e.Line);
            EndLen(at);
        }

        /// <summary>One batch's or RPC's results; DONEINPROC inside an RPC, then RETURNSTATUS and DONEPROC.</summary>
        public void Results(ExecResult r, bool rpc)
        {
            byte done = rpc ? (byte)0xFF : (byte)0xFD;
            ushort error = 0;
            foreach (var item in r.Items)
            {
                if (item is ResultSet rs) { Table(rs); Done(done, 0x11, rs.Rows.Count, 0xC1); }
                else if (item is int n) Done(done, 0x11, n, 0xC3);
                else if (item is EngineError e) { Error(e); error = e.Class > 10 ? (ushort)2 : (ushort)0; Done(done, (ushort)(1 | error), 0); }
            }
            if (rpc) { w.Write((byte)0x79); w.Write(r.ReturnStatus ?? 0); Done(0xFE, (ushort)(1 | error), 0); }
            else if (r.Items.Count == 0) Done(0xFD, 1, 0);
        }

        // Per column: TDS type, length, decimal scale, PLP (MAX) for long strings and binary.
        sealed record Col(Type Clr, byte Type, byte Len, byte Scale, bool Plp);

        void Table(ResultSet rs)
        {
            var cols = rs.Columns.Select((c, i) => Describe(c.ClrType, rs.Rows.Select(r => r[i]).Where(v => v != null).ToList())).ToArray();
            w.Write((byte)0x81); w.Write((ushort)cols.Length);
            for (int i = 0; i < cols.Length; i++)
            {
                var c = cols[i];
                w.Write(0); w.Write((ushort)1);
                if (c.Type == 0xE7 || c.Type == 0xA5) { w.Write(c.Type); w.Write((ushort)(c.Plp ? 0xFFFF : 8000)); }
                else { w.Write(c.Type); w.Write(c.Len); }
                if (c.Type == 0x6A) { w.Write((byte)38); w.Write(c.Scale); }
                if (c.Type == 0xE7) w.Write(Collation);
                BVarChar(rs.Columns[i].Name);
            }
            foreach (var row in rs.Rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < cols.Length; i++) Value(cols[i], row[i]);
            }
        }

        static Col Describe(Type t, List<object?> values)
        {
            if (t == typeof(int)) return new Col(t, 0x26, 4, 0, false);
            if (t == typeof(long)) return new Col(t, 0x26, 8, 0, false);
            if (t == typeof(short)) return new Col(t, 0x26, 2, 0, false);
            if (t == typeof(byte)) return new Col(t, 0x26, 1, 0, false);
            if (t == typeof(bool)) return new Col(t, 0x68, 1, 0, false);
            if (t == typeof(double)) return new Col(t, 0x6D, 8, 0, false);
            // Every DateTime column is sent as legacy DATETIME, rounded to 1/300 second, even
            // where SQL Server would describe the column as DATE or DATETIME2.
            if (t == typeof(DateTime)) return new Col(t, 0x6F, 8, 0, false);
            if (t == typeof(Guid)) return new Col(t, 0x24, 16, 0, false);
            if (t == typeof(byte[])) return new Col(t, 0xA5, 0, 0, true);
            // Decimal scale is derived from the values in this result, so the same column can be
            // described with different scales by different queries, whereas SQL Server's metadata
            // follows the declared column type.
            if (t == typeof(decimal))
            {
                var ds = values.Select(v => Convert.ToDecimal(v, CultureInfo.InvariantCulture)).ToList();
                int scale = ds.Select(d => (int)d.Scale).DefaultIfEmpty(0).Max();
                int digits = ds.Select(d => Math.Abs(decimal.Truncate(d)).ToString(CultureInfo.InvariantCulture).Length).DefaultIfEmpty(1).Max();
                return new Col(t, 0x6A, 17, (byte)Math.Min(scale, 38 - digits), false);
            }
            // Any other CLR type is sent as NVARCHAR text, and string columns are always NVARCHAR,
            // even for columns that SQL Server would send as VARCHAR or CHAR.
            return new Col(typeof(string), 0xE7, 0, 0, values.Any(v => Convert.ToString(v, CultureInfo.InvariantCulture)!.Length > 4000));
        }

        void Value(Col c, object? v)
        {
            if (c.Type == 0xE7 || c.Type == 0xA5)
            {
                byte[]? b = v == null ? null : c.Type == 0xA5 ? (byte[])v : Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture)!);
                if (!c.Plp) { w.Write((ushort)(b == null ? 0xFFFF : b.Length)); if (b != null) w.Write(b); }
                else if (b == null) w.Write(ulong.MaxValue);
                else { w.Write((ulong)b.Length); if (b.Length > 0) { w.Write(b.Length); w.Write(b); } w.Write(0); }
                return;
            }
            if (v == null) { w.Write((byte)0); return; }
            w.Write(c.Len);
            var inv = CultureInfo.InvariantCulture;
            switch (c.Type)
            {
                case 0x26:
                    if (c.Len == 1) w.Write(Convert.ToByte(v, inv));
                    else if (c.Len == 2) w.Write(Convert.ToInt16(v, inv));
                    else if (c.Len == 4) w.Write(Convert.ToInt32(v, inv));
                    else w.Write(Convert.ToInt64(v, inv));
                    break;
                case 0x68: w.Write(Convert.ToBoolean(v, inv)); break;
                case 0x6D: w.Write(Convert.ToDouble(v, inv)); break;
                case 0x24: w.Write((v is Guid g ? g : Guid.Parse(v.ToString()!)).ToByteArray()); break;
                case 0x6F:
                    var dt = Convert.ToDateTime(v, inv);
                    int days = (dt.Date - Base1900).Days, ticks = (int)(dt.TimeOfDay.Ticks / TimeSpan.TicksPerMillisecond * 0.3 + 0.5);
                    if (ticks >= 25920000) { days++; ticks = 0; }
                    w.Write(days); w.Write(ticks);
                    break;
                case 0x6A:
                    var d = Math.Round(Convert.ToDecimal(v, inv), c.Scale);
                    int[] bits = decimal.GetBits(d);
                    var m = new BigInteger(new[] { bits[0], bits[1], bits[2], 0 }.SelectMany(BitConverter.GetBytes).ToArray())
                        * BigInteger.Pow(10, c.Scale - d.Scale);
                    var mb = new byte[16];
                    m.ToByteArray(true).CopyTo(mb, 0);
                    w.Write((byte)(d < 0 ? 0 : 1)); w.Write(mb);
                    break;
            }
        }
    }
}
