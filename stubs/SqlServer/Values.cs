// SQL Server stand-in: RPC parameter values in, PostgreSQL results out as COLMETADATA/ROW with SQL Server types.
using System.Globalization;
using System.Text;
using Npgsql;
using NpgsqlTypes;

namespace SqlServer;

static class Values
{
    // One RPC parameter value (TYPE_INFO then the value) at o.
    public static object Read(byte[] p, ref int o)
    {
        int type = p[o++];
        switch (type)
        {
            case 0x1F: return null;
            case 0x30: return (int)p[o++];
            case 0x32: return p[o++] != 0;
            case 0x34: o += 2; return (int)BitConverter.ToInt16(p, o - 2);
            case 0x38: o += 4; return BitConverter.ToInt32(p, o - 4);
            case 0x7F: o += 8; return BitConverter.ToInt64(p, o - 8);
            case 0x3B: o += 4; return (double)BitConverter.ToSingle(p, o - 4);
            case 0x3E: o += 8; return BitConverter.ToDouble(p, o - 8);
            case 0x3D: o += 8; return Tds.ReadDateTime(p, o - 8);
            case 0x3C: o += 8; return Money(p, o - 8);
            case 0x26 or 0x68 or 0x6D or 0x6E or 0x6F or 0x24:
                {
                    o++; // max length
                    int len = p[o++];
                    int at = o;
                    o += len;
                    if (len == 0) return null;
                    return type switch
                    {
                        0x26 => len switch { 1 => (int)p[at], 2 => (int)BitConverter.ToInt16(p, at), 4 => BitConverter.ToInt32(p, at), _ => BitConverter.ToInt64(p, at) },
                        0x68 => p[at] != 0,
                        0x6D => len == 4 ? BitConverter.ToSingle(p, at) : BitConverter.ToDouble(p, at),
                        0x6E => len == 4 ? BitConverter.ToInt32(p, at) / 10000m : Money(p, at),
                        0x6F => len == 4 ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(p, at)).AddMinutes(BitConverter.ToUInt16(p, at + 2)) : Tds.ReadDateTime(p, at),
                        _ => new Guid(p.AsSpan(at, 16)),
                    };
                }
            case Tds.DECIMALN or Tds.NUMERICN:
                {
                    o += 2; // max length, precision
                    int scale = p[o++];
                    int len = p[o++];
                    o += len;
                    return len == 0 ? null : Tds.ReadDecimal(p, o - len, len, scale);
                }
            case Tds.DATEN:
                {
                    int len = p[o++];
                    o += len;
                    return len == 0 ? null : Date(p, o - 3);
                }
            case Tds.TIMEN or Tds.DATETIME2N or Tds.DATETIMEOFFSETN:
                {
                    int scale = p[o++];
                    int len = p[o++];
                    int at = o;
                    o += len;
                    if (len == 0) return null;
                    int tlen = type == Tds.TIMEN ? len : type == Tds.DATETIME2N ? len - 3 : len - 5;
                    long units = 0;
                    for (int k = tlen - 1; k >= 0; k--) units = (units << 8) | p[at + k];
                    var time = TimeSpan.FromTicks(units * (long)Math.Pow(10, 7 - scale));
                    if (type == Tds.TIMEN) return time;
                    var d = Date(p, at + tlen) + time;
                    return type == Tds.DATETIME2N ? d : d.AddMinutes(BitConverter.ToInt16(p, at + tlen + 3));
                }
            case 0xA5 or 0xAD or 0xA7 or 0xAF or 0xE7 or 0xEF:
                {
                    int max = BitConverter.ToUInt16(p, o); o += 2;
                    // The parameter's collation is skipped, and Bytes then decodes char, varchar
                    // and text bytes as Latin-1, whereas SQL Server decodes them with the code
                    // page of the collation that was sent.
                    if (type is 0xA7 or 0xAF or 0xE7 or 0xEF) o += 5; // collation
                    byte[] data;
                    if (max == 0xFFFF)
                    {
                        ulong total = BitConverter.ToUInt64(p, o); o += 8;
                        if (total == ulong.MaxValue) return null;
                        var ms = new MemoryStream();
                        while (true)
                        {
                            int chunk = BitConverter.ToInt32(p, o); o += 4;
                            if (chunk == 0) break;
                            ms.Write(p, o, chunk); o += chunk;
                        }
                        data = ms.ToArray();
                    }
                    else
                    {
                        int len = BitConverter.ToUInt16(p, o); o += 2;
                        if (len == 0xFFFF) return null;
                        data = p[o..(o + len)]; o += len;
                    }
                    return Bytes(type, data);
                }
            case 0x23 or 0x63 or 0x22:
                {
                    o += 4; // max length
                    if (type != 0x22) o += 5;
                    int len = BitConverter.ToInt32(p, o); o += 4;
                    if (len < 0) return null;
                    o += len;
                    return Bytes(type, p[(o - len)..o]);
                }
            default:
                throw new NotSupportedException("parameter type 0x" + type.ToString("X2"));
        }
    }

    static object Bytes(int type, byte[] data) => type switch
    {
        0xE7 or 0xEF or 0x63 => Encoding.Unicode.GetString(data),
        0xA7 or 0xAF or 0x23 => Encoding.Latin1.GetString(data),
        _ => data,
    };

    static decimal Money(byte[] p, int at) =>
        (((long)BitConverter.ToInt32(p, at) << 32) | BitConverter.ToUInt32(p, at + 4)) / 10000m;

    static DateTime Date(byte[] p, int at) => DateTime.MinValue.AddDays(p[at] | (p[at + 1] << 8) | (p[at + 2] << 16));

    // Strings and NULLs go as PostgreSQL's unknown type, so that they take the type their place asks for, as
    // a quoted literal does.
    public static NpgsqlParameter Parameter(object v) => v switch
    {
        null => new NpgsqlParameter { Value = DBNull.Value, NpgsqlDbType = NpgsqlDbType.Unknown },
        string s => new NpgsqlParameter { Value = s, NpgsqlDbType = NpgsqlDbType.Unknown },
        DateTime d => new NpgsqlParameter { Value = d, NpgsqlDbType = NpgsqlDbType.Timestamp },
        _ => new NpgsqlParameter { Value = v },
    };

    enum T { Int, BigInt, SmallInt, Bit, Float, Real, Decimal, DateTime, Text, Binary }

    // A result set read whole, so that the column types can fit the values (decimal scale, int or bigint,
    // nvarchar(max) or not) before anything is sent.
    public class Result
    {
        public string[] PgNames;
        public List<object[]> Rows = new List<object[]>();
        T[] types;
        int[] scales;
        bool[] max;
        bool[] column;  // a table's column, not an expression: SQL Server lets the client write it (DataTable.Load)

        public static Result Load(NpgsqlDataReader r)
        {
            int n = r.FieldCount;
            var res = new Result { PgNames = new string[n], types = new T[n], scales = new int[n], max = new bool[n], column = new bool[n] };
            var oids = new uint[n];
            var schema = r.GetColumnSchema();
            for (int i = 0; i < n; i++)
            {
                res.PgNames[i] = r.GetName(i);
                oids[i] = r.GetDataTypeOID(i);
                res.column[i] = schema[i].TableOID != 0;
                res.types[i] = oids[i] switch
                {
                    16 => T.Bit, 20 => T.BigInt, 21 => T.SmallInt, 23 or 26 => T.Int, 700 => T.Real, 701 => T.Float,
                    1700 => T.Decimal, 1082 or 1114 or 1184 => T.DateTime, 17 => T.Binary, _ => T.Text,
                };
            }
            while (r.Read())
            {
                var row = new object[n];
                for (int i = 0; i < n; i++)
                    if (!r.IsDBNull(i)) row[i] = res.Get(r.GetFieldValue<string>(i), oids[i]);
                res.Rows.Add(row);
            }
            for (int i = 0; i < n; i++) res.Fit(i);
            return res;
        }

        // Values come as PostgreSQL's text (the command asks for no typed results), so numeric keeps all its
        // digits and is rounded to what decimal holds.
        object Get(string v, uint oid)
        {
            var inv = CultureInfo.InvariantCulture;
            switch (oid)
            {
                case 16: return v == "t";
                case 20: return long.Parse(v, inv);
                case 21: return short.Parse(v, inv);
                case 23: return int.Parse(v, inv);
                case 26: return (int)uint.Parse(v, inv);
                case 700: return float.Parse(v, inv);
                case 701: return double.Parse(v, inv);
                case 1700: return v == "NaN" ? 0m : decimal.Parse(v, NumberStyles.Float, inv);
                case 1082 or 1114: return DateTime.Parse(v, inv);
                case 1184: return DateTimeOffset.Parse(v, inv).DateTime;
                case 17: return System.Convert.FromHexString(v.AsSpan(2));
                default: return v;
            }
        }

        // COUNT and SUM of integers are bigint in PostgreSQL, int in SQL Server: bigint only when a value needs it.
        void Fit(int i)
        {
            var vals = Rows.Select(row => row[i]).Where(v => v != null);
            switch (types[i])
            {
                case T.BigInt:
                    if (vals.All(v => (long)v >= int.MinValue && (long)v <= int.MaxValue))
                    {
                        types[i] = T.Int;
                        foreach (var row in Rows) if (row[i] != null) row[i] = (int)(long)row[i];
                    }
                    break;
                case T.Decimal:
                    // PostgreSQL's numeric has no fixed scale: take the largest the values have, within what
                    // .NET's decimal (28 digits) holds.
                    int scale = 0, digits = 1;
                    foreach (decimal d in vals)
                    {
                        scale = Math.Max(scale, d.Scale);
                        digits = Math.Max(digits, Math.Truncate(Math.Abs(d)).ToString(CultureInfo.InvariantCulture).Length);
                    }
                    scales[i] = Math.Max(0, Math.Min(scale, 28 - digits));
                    break;
                case T.Text:
                    max[i] = vals.Any(v => ((string)v).Length > 4000);
                    break;
                case T.Binary:
                    max[i] = vals.Any(v => ((byte[])v).Length > 8000);
                    break;
            }
        }

        public void Write(TdsWriter w, string[] names)
        {
            w.Byte(Tds.COLMETADATA);
            w.UShort(types.Length);
            for (int i = 0; i < types.Length; i++)
            {
                w.Int(0);       // user type
                // Every column is flagged nullable, whatever its constraints. SQL Server instead
                // sets this flag from the column's actual nullability.
                w.UShort(column[i] ? 9 : 1);    // nullable, read/write or read-only
                switch (types[i])
                {
                    case T.Int: w.Byte(Tds.INTN); w.Byte(4); break;
                    case T.BigInt: w.Byte(Tds.INTN); w.Byte(8); break;
                    case T.SmallInt: w.Byte(Tds.INTN); w.Byte(2); break;
                    case T.Bit: w.Byte(Tds.BITN); w.Byte(1); break;
                    case T.Float: w.Byte(Tds.FLTN); w.Byte(8); break;
                    case T.Real: w.Byte(Tds.FLTN); w.Byte(4); break;
                    // Every numeric column goes out as NUMERIC(38, s), with s fitted to the values
                    // by Fit, whereas SQL Server sends the column's declared precision and scale.
                    case T.Decimal: w.Byte(Tds.NUMERICN); w.Byte(17); w.Byte(38); w.Byte(scales[i]); break;
                    // PostgreSQL date, timestamp and timestamptz columns all go out as an 8-byte
                    // DATETIME, and Get drops the timestamptz offset. SQL Server sends date
                    // columns as DATEN and offset columns as DATETIMEOFFSETN.
                    case T.DateTime: w.Byte(Tds.DATETIMN); w.Byte(8); break;
                    // Binary and text columns report a length of 8000 bytes, or max when some
                    // value needs it, not the declared length that SQL Server reports. Every
                    // PostgreSQL type without a case above goes out as nvarchar.
                    case T.Binary: w.Byte(Tds.BIGVARBIN); w.UShort(max[i] ? 0xFFFF : 8000); break;
                    default: w.Byte(Tds.NVARCHAR); w.UShort(max[i] ? 0xFFFF : 8000); w.Bytes(Tds.Collation); break;
                }
                w.BVarChar(names[i]);
            }
            foreach (var row in Rows)
            {
                w.Byte(Tds.ROW);
                for (int i = 0; i < types.Length; i++) Value(w, i, row[i]);
            }
        }

        void Value(TdsWriter w, int i, object v)
        {
            switch (types[i])
            {
                case T.Text or T.Binary:
                    byte[] b = v == null ? null : v is string s ? Encoding.Unicode.GetBytes(s) : (byte[])v;
                    if (max[i])
                    {
                        if (b == null) { w.Long(-1); return; }
                        w.Long(b.Length);
                        if (b.Length > 0) { w.Int(b.Length); w.Bytes(b); }
                        w.Int(0);
                    }
                    else if (b == null) w.UShort(0xFFFF);
                    else { w.UShort(b.Length); w.Bytes(b); }
                    return;
            }
            if (v == null) { w.Byte(0); return; }
            switch (types[i])
            {
                case T.Int: w.Byte(4); w.Int((int)v); break;
                case T.BigInt: w.Byte(8); w.Long((long)v); break;
                case T.SmallInt: w.Byte(2); w.UShort((short)v); break;
                case T.Bit: w.Byte(1); w.Byte((bool)v ? 1 : 0); break;
                case T.Float: w.Byte(8); w.Bytes(BitConverter.GetBytes((double)v)); break;
                case T.Real: w.Byte(4); w.Bytes(BitConverter.GetBytes((float)v)); break;
                case T.Decimal: w.Byte(17); w.Bytes(Tds.DecimalBytes((decimal)v, scales[i], 17)); break;
                case T.DateTime: w.Byte(8); Tds.WriteDateTime(w, (DateTime)v); break;
            }
        }
    }
}
