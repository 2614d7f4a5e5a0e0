// SQL Server stand-in: one client connection. TDS requests in, PostgreSQL statements out, results back as TDS.
using System.Net.Sockets;
using System.Text;
using Npgsql;

namespace SqlServer;

class Session
{
    static int lastId;
    readonly int id = Interlocked.Increment(ref lastId);
    readonly TcpClient client;
    readonly NetworkStream net;
    readonly int pgPort;
    NpgsqlConnection pg;
    int packetSize = 4096;
    byte packetId;
    bool inTran;
    long tranId;

    public Session(TcpClient client, int pgPort)
    {
        this.client = client;
        this.pgPort = pgPort;
        net = client.GetStream();
    }

    void Log(string s) => Console.WriteLine("[" + id + "] " + s);

    public void Run()
    {
        try
        {
            while (true)
            {
                var (type, status, payload) = Read();
                if (payload == null) break;
                // Only an open transaction is rolled back here, whereas SQL Server's connection
                // reset also clears other session state such as temporary tables and SET options.
                if ((status & 0x18) != 0 && inTran) Exec("ROLLBACK"); // reset connection
                switch (type)
                {
                    case Tds.PRELOGIN: Send(PreLogin()); break;
                    case Tds.LOGIN7: Send(Login(payload)); break;
                    case Tds.SQLBATCH: Send(Batch(payload)); break;
                    case Tds.RPC: Send(Rpc(payload)); break;
                    case Tds.TRANSMGR: Send(TransMgr(payload)); break;
                    case Tds.ATTENTION:
                        var w = new TdsWriter();
                        w.Done(Tds.DONE, Tds.DONE_ATTN, 0, 0);
                        Send(w.ToArray());
                        break;
                    default: Log("packet type " + type + " not handled"); return;
                }
            }
        }
        catch (Exception e) when (e is IOException or SocketException) { }
        catch (Exception e) { Log("connection ended: " + e); }
        finally
        {
            pg?.Dispose();
            client.Dispose();
        }
    }

    // One client message (its packets joined): type, status of the first packet, payload; null payload at end.
    (int, int, byte[]) Read()
    {
        var body = new MemoryStream();
        int type = 0, status = -1;
        var h = new byte[8];
        while (true)
        {
            if (!ReadExact(h)) return (0, 0, null);
            int len = (h[2] << 8) | h[3];
            var data = new byte[len - 8];
            if (!ReadExact(data)) return (0, 0, null);
            body.Write(data);
            type = h[0];
            if (status < 0) status = h[1];
            if ((h[1] & 1) != 0) return (type, status, body.ToArray());
        }
    }

    bool ReadExact(byte[] b)
    {
        int got = 0;
        while (got < b.Length)
        {
            int n = net.Read(b, got, b.Length - got);
            if (n == 0) return false;
            got += n;
        }
        return true;
    }

    void Send(byte[] msg)
    {
        int max = packetSize - 8, off = 0;
        do
        {
            int n = Math.Min(max, msg.Length - off);
            var p = new byte[n + 8];
            p[0] = Tds.REPLY;
            p[1] = (byte)(off + n >= msg.Length ? 1 : 0);
            p[2] = (byte)((n + 8) >> 8); p[3] = (byte)(n + 8);
            p[4] = 0; p[5] = (byte)(50 + id % 200);
            p[6] = ++packetId;
            Array.Copy(msg, off, p, 8, n);
            net.Write(p);
            off += n;
        } while (off < msg.Length);
    }

    /// <summary>
    /// The client's PRELOGIN options are not read: this stub always answers with the same fixed
    /// options, while SQL Server negotiates encryption from what the client asks.
    /// </summary>
    static byte[] PreLogin()
    {
        // VERSION 13.0.2000, ENCRYPTION NOT_SUP, INSTOPT ok, THREADID, MARS off.
        var opts = new (int token, byte[] data)[]
        {
            (0, new byte[] { 13, 0, 0x07, 0xD0, 0, 0 }), (1, new byte[] { 2 }), (2, new byte[] { 0 }),
            (3, new byte[4]), (4, new byte[] { 0 })
        };
        var w = new TdsWriter();
        int off = opts.Length * 5 + 1;
        foreach (var (token, data) in opts)
        {
            w.Byte(token); w.Byte(off >> 8); w.Byte(off); w.Byte(data.Length >> 8); w.Byte(data.Length);
            off += data.Length;
        }
        w.Byte(0xFF);
        foreach (var (_, data) in opts) w.Bytes(data);
        return w.ToArray();
    }

    /// <summary>
    /// No credentials are checked: the login's user name and password are ignored and every login
    /// opens PostgreSQL as postgres, where SQL Server refuses a wrong login with error 18456.
    /// </summary>
    byte[] Login(byte[] p)
    {
        packetSize = Math.Clamp(BitConverter.ToInt32(p, 8), 512, 32767);
        string db = Encoding.Unicode.GetString(p, BitConverter.ToUInt16(p, 68), BitConverter.ToUInt16(p, 70) * 2);
        var w = new TdsWriter();
        try
        {
            pg = new NpgsqlConnection("Host=127.0.0.1;Port=" + pgPort + ";Username=postgres;Database=" + db +
                ";Search Path=tsql,pg_catalog,public,dbo");
            pg.Open();
        }
        catch (Exception e)
        {
            Log("login to " + db + " failed: " + e.Message);
            w.Error(4060, 11, "Cannot open database \"" + db + "\" requested by the login. " + e.Message);
            w.Done(Tds.DONE, Tds.DONE_ERROR, 0, 0);
            return w.ToArray();
        }
        w.EnvChange(1, db, "master");
        w.EnvChangeBytes(7, Tds.Collation, Array.Empty<byte>());
        w.EnvChange(2, "us_english", "");
        w.Sized(Tds.LOGINACK, t =>
        {
            t.Byte(1); t.Bytes(new byte[] { 0x74, 0, 0, 4 });
            t.BVarChar("Microsoft SQL Server"); t.Bytes(new byte[] { 13, 0, 0x07, 0xD0 });
        });
        w.EnvChange(4, packetSize.ToString(), "4096");
        w.Done(Tds.DONE, 0, 0, 0);
        return w.ToArray();
    }

    static int SkipHeaders(byte[] p) =>
        p.Length >= 4 && BitConverter.ToInt32(p, 0) is int n && n >= 4 && n <= p.Length ? n : 0;

    byte[] Batch(byte[] p)
    {
        int h = SkipHeaders(p);
        var w = new TdsWriter();
        Run(Encoding.Unicode.GetString(p, h, p.Length - h), null, false, w);
        return w.ToArray();
    }

    byte[] Rpc(byte[] p)
    {
        int o = SkipHeaders(p);
        string proc;
        int nameLen = BitConverter.ToUInt16(p, o); o += 2;
        if (nameLen == 0xFFFF) { int procId = BitConverter.ToUInt16(p, o); o += 2; proc = procId == 10 ? "sp_executesql" : "#" + procId; }
        else { proc = Encoding.Unicode.GetString(p, o, nameLen * 2); o += nameLen * 2; }
        o += 2; // option flags
        var prms = new List<(string name, object value)>();
        var w = new TdsWriter();
        try
        {
            while (o < p.Length && p[o] != 0xFF && p[o] != 0x80 && p[o] != 0xFE)
            {
                int nl = p[o++];
                string name = Encoding.Unicode.GetString(p, o, nl * 2);
                o += nl * 2 + 1; // name, status flags
                prms.Add((name, Values.Read(p, ref o)));
            }
        }
        catch (Exception e)
        {
            Log("RPC " + proc + ": " + e.Message);
            w.Error(50000, 16, "RPC parameters not understood: " + e.Message);
            w.Done(Tds.DONEPROC, Tds.DONE_ERROR, 0, 0);
            return w.ToArray();
        }
        string bare = proc.Replace("[", "").Replace("]", "");
        if (bare.StartsWith("dbo.", StringComparison.OrdinalIgnoreCase)) bare = bare[4..];
        if (bare.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            var named = new Dictionary<string, object>();
            foreach (var (name, value) in prms.Skip(2)) named[name.ToUpperInvariant()] = value;
            Run(prms.Count > 0 ? prms[0].value as string ?? "" : "", named, true, w);
        }
        else if (bare.StartsWith('#') || bare.StartsWith("sp_", StringComparison.OrdinalIgnoreCase))
        {
            w.Error(2812, 16, "Could not find stored procedure '" + proc + "'.");
            w.Done(Tds.DONEPROC, Tds.DONE_ERROR, 0, 0);
        }
        else
        {
            // A procedure is a PostgreSQL set-returning function with the parameter names in lower case.
            var args = prms.Select((a, k) => a.name.TrimStart('@').ToLowerInvariant() + " => $" + (k + 1));
            string sql = "SELECT * FROM " + bare.ToLowerInvariant() + "(" + string.Join(", ", args) + ")";
            if (Statement(sql, prms.Select(a => a.value).ToList(), pgNames => pgNames.Select(n => n.ToUpperInvariant()).ToArray(), true, 0, w))
            {
                // The return status is always 0 and no output parameter values are sent back,
                // whereas SQL Server returns the procedure's RETURN value and its OUTPUT
                // parameters.
                w.Byte(Tds.RETURNSTATUS); w.Int(0);
                w.Done(Tds.DONEPROC, 0, 0xE0, 0);
            }
            else w.Done(Tds.DONEPROC, Tds.DONE_ERROR, 0xE0, 0);
        }
        return w.ToArray();
    }

    // Runs each statement of a T-SQL batch; rpc: inside sp_executesql.
    void Run(string tsql, Dictionary<string, object> prms, bool rpc, TdsWriter w)
    {
        List<List<Node>> stmts;
        try { stmts = Lexer.Statements(tsql); }
        catch (Exception e) { stmts = null; Log("lexer: " + e.Message); }
        bool ok = stmts != null;
        if (stmts != null)
            for (int k = 0; k < stmts.Count && ok; k++)
            {
                var spell = new Dictionary<string, string>();
                var rw = new Rewriter(prms);
                string sql;
                List<string> items;
                try
                {
                    sql = rw.Statement(stmts[k]).Trim();
                    items = Names.Outer(stmts[k], spell);
                }
                catch (Exception e)
                {
                    Log("rewrite failed: " + e + "\n" + Lexer.Emit(stmts[k]));
                    w.Error(50000, 16, "SQL Server stand-in could not rewrite the statement: " + e.Message);
                    ok = false;
                    break;
                }
                ok = Statement(sql, rw.Used, pgNames => Names.Assign(items, pgNames, spell), rpc, k < stmts.Count - 1 ? Tds.DONE_MORE : 0, w);
            }
        else w.Error(50000, 16, "SQL Server stand-in could not read the statement.");
        if (rpc)
        {
            if (ok) { w.Byte(Tds.RETURNSTATUS); w.Int(0); }
            w.Done(Tds.DONEPROC, ok ? 0 : Tds.DONE_ERROR, 0xE0, 0);
        }
        else if (!ok) w.Done(Tds.DONE, Tds.DONE_ERROR, 0, 0);
        else if (stmts.Count == 0) w.Done(Tds.DONE, 0, 0, 0);
    }

    // Runs one PostgreSQL statement and writes its result and DONE/DONEINPROC; false (ERROR written) on failure.
    bool Statement(string sql, List<object> prms, Func<string[], string[]> names, bool rpc, int more, TdsWriter w)
    {
        Log(sql);
        if (inTran) Exec("SAVEPOINT tds_stmt");
        try
        {
            using var cmd = new NpgsqlCommand(sql, pg) { AllResultTypesAreUnknown = true };
            foreach (var v in prms) cmd.Parameters.Add(Values.Parameter(v));
            using var r = cmd.ExecuteReader();
            int token = rpc ? Tds.DONEINPROC : Tds.DONE;
            if (r.FieldCount == 0)
            {
                string verb = sql.Split(' ', 2)[0].ToUpperInvariant();
                int cur = verb switch { "INSERT" => 0xC3, "UPDATE" => 0xC5, "DELETE" => 0xC4, "SELECT" => 0xC1, _ => 0 };
                w.Done(token, more | (r.RecordsAffected >= 0 ? Tds.DONE_COUNT : 0), cur, Math.Max(r.RecordsAffected, 0));
                return true;
            }
            var result = Values.Result.Load(r);
            result.Write(w, names(result.PgNames));
            w.Done(token, more | Tds.DONE_COUNT, 0xC1, result.Rows.Count);
            return true;
        }
        catch (Exception e)
        {
            string msg = e is PostgresException pe ? pe.MessageText : e.Message;
            Log("ERROR: " + msg + (e is PostgresException px && px.Position > 0 ? " at " + px.Position : ""));
            // Every failure is reported as error 50000 at severity 16 with PostgreSQL's message
            // text, not with the number and severity SQL Server would give.
            w.Error(50000, 16, msg);
            if (inTran) Exec("ROLLBACK TO SAVEPOINT tds_stmt");
            return false;
        }
    }

    void Exec(string sql)
    {
        using var cmd = new NpgsqlCommand(sql, pg);
        cmd.ExecuteNonQuery();
    }

    byte[] TransMgr(byte[] p)
    {
        int o = SkipHeaders(p);
        int req = BitConverter.ToUInt16(p, o);
        var w = new TdsWriter();
        var desc = BitConverter.GetBytes(tranId);
        try
        {
            // Only begin, commit and rollback act here, and the isolation level and name sent with
            // begin are ignored; any other request still gets a plain DONE, where SQL Server
            // carries it out.
            switch (req)
            {
                case 5: // begin
                    Exec("BEGIN");
                    inTran = true;
                    desc = BitConverter.GetBytes(++tranId);
                    w.EnvChangeBytes(8, desc, Array.Empty<byte>());
                    break;
                case 7: // commit
                    Exec("COMMIT");
                    inTran = false;
                    w.EnvChangeBytes(9, Array.Empty<byte>(), desc);
                    break;
                case 8: // rollback
                    Exec("ROLLBACK");
                    inTran = false;
                    w.EnvChangeBytes(10, Array.Empty<byte>(), desc);
                    break;
            }
        }
        catch (Exception e)
        {
            Log("transaction request " + req + ": " + e.Message);
            w.Error(50000, 16, e.Message);
            w.Done(Tds.DONE, Tds.DONE_ERROR, 0, 0);
            return w.ToArray();
        }
        w.Done(Tds.DONE, 0, 0, 0);
        return w.ToArray();
    }
}
