using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Npgsql;

namespace MP_RPT_API.Tests;

/// <summary>The started program (README's start command) and its database, as the tests reach them.</summary>
public static class Api
{
    static string Env(string name, string fallback) => Environment.GetEnvironmentVariable(name) ?? fallback;
    public static readonly string Url = "http://127.0.0.1:" + Env("API_PORT", "8080") + "/api/";
    public static readonly string ConString = "Data Source=127.0.0.1," + Env("SQL_PORT", "14330") + ";Initial Catalog=MP_RPT;User ID=sa;Password=sa";
    static readonly string PgString = "Host=127.0.0.1;Port=" + Env("PG_PORT", "54329") + ";Username=postgres;Database=MP_RPT";
    static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };

    public static string Get(string controller) => Http.GetStringAsync(Url + controller).Result;

    /// <summary>POSTs the request (CONSTRING added unless given) and returns the JSON string the action answers.</summary>
    public static string PostRaw(string controller, Dictionary<string, string> body)
    {
        if (!body.ContainsKey("CONSTRING")) body["CONSTRING"] = ConString;
        HttpResponseMessage res = Http.PostAsJsonAsync(Url + controller, body).Result;
        res.EnsureSuccessStatusCode();
        return JsonNode.Parse(res.Content.ReadAsStringAsync().Result).GetValue<string>();
    }

    /// <summary>The action's JSON text parsed; null when it answered "".</summary>
    public static JsonNode Post(string controller, Dictionary<string, string> body)
    {
        string json = PostRaw(controller, body);
        return json == "" ? null : JsonNode.Parse(json);
    }

    /// <summary>Runs SQL on the database the stand-in serves (rows a test loads).</summary>
    public static void Sql(string sql)
    {
        using var cn = new NpgsqlConnection(PgString);
        cn.Open();
        using var cmd = new NpgsqlCommand(sql, cn);
        cmd.ExecuteNonQuery();
    }

    public static object Scalar(string sql)
    {
        using var cn = new NpgsqlConnection(PgString);
        cn.Open();
        using var cmd = new NpgsqlCommand(sql, cn);
        return cmd.ExecuteScalar();
    }

    /// <summary>A company id of the test's own, so tests running side by side don't see each other's rows.</summary>
    public static string NewId(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
}
