// SQL Server stand-in: TDS 7.4 packets, tokens and value encodings (MS-TDS), as SqlClient reads them.
using System.Numerics;
using System.Text;

namespace SqlServer;

// Builds a server message (token stream) in memory, then sends it in packets.
class TdsWriter
{
    readonly MemoryStream buf = new MemoryStream();

    public void Byte(int b) => buf.WriteByte((byte)b);
    public void Bytes(byte[] b) => buf.Write(b, 0, b.Length);
    public void UShort(int v) { Byte(v); Byte(v >> 8); }
    public void Int(int v) => Bytes(BitConverter.GetBytes(v));
    public void Long(long v) => Bytes(BitConverter.GetBytes(v));
    public void BVarChar(string s) { Byte(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public void UsVarChar(string s) { UShort(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public long Length => buf.Length;

    // A token with a USHORT length after its type byte.
    public void Sized(int token, Action<TdsWriter> body)
    {
        var t = new TdsWriter();
        body(t);
        Byte(token);
        UShort((int)t.Length);
        Bytes(t.ToArray());
    }

    public byte[] ToArray() => buf.ToArray();

    public void EnvChange(int type, string newValue, string oldValue) =>
        Sized(Tds.ENVCHANGE, t => { t.Byte(type); t.BVarChar(newValue); t.BVarChar(oldValue); });

    public void EnvChangeBytes(int type, byte[] newValue, byte[] oldValue) =>
        Sized(Tds.ENVCHANGE, t =>
        {
            t.Byte(type);
            t.Byte(newValue.Length); t.Bytes(newValue);
            t.Byte(oldValue.Length); t.Bytes(oldValue);
        });

    public void Done(int token, int status, int curCmd, long rows)
    {
        Byte(token); UShort(status); UShort(curCmd); Long(rows);
    }

    public void Error(int number, int cls, string message) =>
        Sized(Tds.ERROR, t =>
        {
            // State and line number are always 1, the server name is fixed and the procedure name
            // is empty, whereas SQL Server sends each error's own state, its line in the batch and
            // the procedure it came from.
            t.Int(number); t.Byte(1); t.Byte(cls);
            t.UsVarChar(message.Length > 4000 ? message[..4000] : message);
            t.BVarChar("sqlserver-standin"); t.BVarChar(""); t.Int(1);
        });
}

static class Tds
{
    // Packet types
    public const int SQLBATCH = 1, RPC = 3, REPLY = 4, ATTENTION = 6, TRANSMGR = 14, LOGIN7 = 16, PRELOGIN = 18;
    // Tokens
    public const int COLMETADATA = 0x81, ERROR = 0xAA, LOGINACK = 0xAD, ROW = 0xD1, ENVCHANGE = 0xE3,
        DONE = 0xFD, DONEPROC = 0xFE, DONEINPROC = 0xFF, RETURNSTATUS = 0x79;
    // DONE status bits
    public const int DONE_MORE = 1, DONE_ERROR = 2, DONE_COUNT = 0x10, DONE_ATTN = 0x20;
    // Data types
    public const int INTN = 0x26, BITN = 0x68, FLTN = 0x6D, DECIMALN = 0x6A, NUMERICN = 0x6C, DATETIMN = 0x6F,
        NVARCHAR = 0xE7, BIGVARBIN = 0xA5, DATEN = 0x28, TIMEN = 0x29,
        DATETIME2N = 0x2A, DATETIMEOFFSETN = 0x2B;

    // SQL_Latin1_General_CP1_CI_AS
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static readonly DateTime Base1900 = new DateTime(1900, 1, 1);

    // DATETIME: days since 1900-01-01 and 1/300 seconds since midnight.
    public static void WriteDateTime(TdsWriter w, DateTime d)
    {
        long ticks = (long)Math.Round(d.TimeOfDay.Ticks / (TimeSpan.TicksPerSecond / 300.0));
        int days = (int)(d.Date - Base1900).TotalDays;
        if (ticks >= 300L * 86400) { ticks = 0; days++; }
        w.Int(days); w.Int((int)ticks);
    }

    public static DateTime ReadDateTime(byte[] b, int o) =>
        Base1900.AddDays(BitConverter.ToInt32(b, o)).AddTicks((long)Math.Round(BitConverter.ToUInt32(b, o + 4) * (TimeSpan.TicksPerSecond / 300.0)));

    // DECIMAL/NUMERIC value bytes: sign (1 = positive) then the magnitude, little-endian, scaled by 10^scale.
    public static byte[] DecimalBytes(decimal v, int scale, int length)
    {
        var r = new byte[length];
        var m = BigInteger.Abs(new BigInteger(Math.Round(v, scale, MidpointRounding.AwayFromZero) * Pow10(scale)));
        r[0] = (byte)(v < 0 ? 0 : 1);
        var mb = m.ToByteArray();
        Array.Copy(mb, 0, r, 1, Math.Min(mb.Length, length - 1));
        return r;
    }

    static decimal Pow10(int n) { decimal p = 1; for (int i = 0; i < n; i++) p *= 10; return p; }

    public static decimal ReadDecimal(byte[] b, int o, int len, int scale)
    {
        var mag = new byte[len];
        Array.Copy(b, o + 1, mag, 0, len - 1);
        var m = new BigInteger(mag, isUnsigned: true);
        var bits = m.ToByteArray(isUnsigned: true);
        Array.Resize(ref bits, Math.Max(bits.Length, 12));
        return new decimal(BitConverter.ToInt32(bits, 0), BitConverter.ToInt32(bits, 4), BitConverter.ToInt32(bits, 8), b[o] == 0, (byte)scale);
    }
}
