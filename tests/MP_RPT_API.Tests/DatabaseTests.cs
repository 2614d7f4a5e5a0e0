/*
 * Sends MaterialReport requests, each with its own REQTYPE, for company ids made fresh per test,
 * and checks the rows the action answers. Extra rows are written straight into PostgreSQL through
 * Api.Sql before the request. Because each test uses its own company ids, tests running side by
 * side don't see each other's rows. Pairs flattens an answer to "id=value" entries joined by ";",
 * so one comparison checks both the list's contents and its order.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace MP_RPT_API.Tests;

/// <summary>Requests whose SQL takes the stand-in's paths: lists, UNION with FOR XML, date functions, parameters, a failing statement.</summary>
public class DatabaseTests
{
    /// <summary>
    /// Fills REQTYPE, COMPID and USERID first, then the extra pairs. An extra pair with one of
    /// those names is set later, so it overwrites the fixed value.
    /// </summary>
    static JsonNode Post(string co, string reqType, string user = "U1", params (string key, string value)[] keys)
    {
        var body = new Dictionary<string, string> { ["REQTYPE"] = reqType, ["COMPID"] = co, ["USERID"] = user };
        foreach (var (key, value) in keys) body[key] = value;
        return Api.Post("MaterialReport", body);
    }

    /// <summary>
    /// Keeps the array's order. For example, rows {id:D2, value:Kitchen Dept} and {id:D1,
    /// value:Stores Dept} give "D2=Kitchen Dept;D1=Stores Dept".
    /// </summary>
    static string Pairs(JsonNode rows, string a = "id", string b = "value") =>
        string.Join(";", rows.AsArray().Select(r => r[a] + "=" + r[b]));

    [Fact]
    public void DepartmentsOfTheCompanyByName()
    {
        string co = Seed.Company(), other = Seed.Company();
        // The other company's department must not show up. The expected answer lists only co's
        // departments, sorted by name (Kitchen before Stores) rather than by id.
        Api.Sql($"INSERT INTO MST_DEPART (COMPANY_ID, DEPART_ID, DEPART_NM) VALUES ('{other}', 'D9', 'Other Dept')");
        Assert.Equal("D2=Kitchen Dept;D1=Stores Dept", Pairs(Post(co, "GET_DEPARTMENT")));
    }

    /// <summary>
    /// "G" and "S" each select one group of stores. An empty value lists all stores, CC1 included,
    /// in name order.
    /// </summary>
    [Theory]
    [InlineData("G", "S2=Bar Store;S1=Main Store")]
    [InlineData("S", "S3=Service Store")]
    [InlineData("", "S2=Bar Store;CC1=Kitchen;S1=Main Store;S3=Service Store")]
    public void StoresByGoodsOrServices(string basics, string expected)
    {
        string co = Seed.Company();
        Assert.Equal(expected, Pairs(Post(co, "GET_STOREID", "U1", ("ddlBasics", basics))));
    }

    [Fact]
    public void PropertiesAndPropertyGroupsOfTheUser()
    {
        string c1 = Seed.Company(), c2 = Seed.Company(), user = Api.NewId("U"), grp = Api.NewId("G");
        Api.Sql($@"INSERT INTO MST_USER (USER_ID, COMPANY_ID, ACTIVE_ID, DEPART_ID) VALUES ('{user}', '{c1}', 1, 'D1'), ('{user}', '{c2}', 5, 'D2');
INSERT INTO AAMSTM0650 (GRP_ID, GRP_NM, SEQ_NO) VALUES ('{grp}', 'Both', 1);
INSERT INTO AAMSTM0652 (GRP_ID, PR_ID) VALUES ('{grp}', '{c2}'), ('{grp}', '{c1}');
INSERT INTO AAMSTM0654 (GRP_ID, UR_ID) VALUES ('{grp}', '{user}');");
        JsonArray rows = Post(c1, "GET_FNMULPROPERTY", user).AsArray();
        string[] ordered = { c1, c2 };
        // c1 and c2 are random, so ordinal sorting gives the order in which the group id is
        // expected to list them. The company rows are sorted the same way because their order is
        // not checked.
        Array.Sort(ordered, StringComparer.Ordinal);
        var companies = rows.Where(r => (int)r["TYPE"] == 1).Select(r => (string)r["id"]).OrderBy(x => x, StringComparer.Ordinal);
        Assert.Equal(ordered, companies);
        // TYPE 1 rows are single companies and TYPE 2 rows are groups. Exactly one group row is
        // expected, with an id made of the group id, "#", then its member companies in ordinal
        // order, comma-separated.
        JsonNode group = Assert.Single(rows, r => (int)r["TYPE"] == 2);
        Assert.Equal(grp + "#" + string.Join(",", ordered), (string)group["id"]);
        Assert.Equal("Both", (string)group["value"]);
    }

    [Fact]
    public void CurrentDateAtTheCompanyOffset()
    {
        string co = Seed.Company();
        Api.Sql($"UPDATE MST_COMPANY SET GMT_OFFSET = '-11:00' WHERE COMPANY_ID = '{co}'; INSERT INTO FO_CONTROL (COMPANY_ID) VALUES ('{co}')");
        DateTime there = DateTime.UtcNow.AddHours(-11);
        JsonNode row = Assert.Single(Post(co, "GET_CURRENTDT").AsArray());
        // The same date is checked in two formats, and the weekday name is checked in the
        // invariant culture under Column1.
        Assert.Equal(there.ToString("yyyy/MM/dd"), (string)row["CURDT"]);
        Assert.Equal(there.ToString("dd/MM/yyyy"), (string)row["CURDT1"]);
        Assert.Equal(there.ToString("dddd", CultureInfo.InvariantCulture), (string)row["Column1"]);
    }

    [Fact]
    public void ParameterisedListsOfStoresAndUsers()
    {
        string co = Seed.Company();
        // With USER_PRIVLD_IND set to 1, GET_STOREIDS is expected to answer only S1, although CC1
        // is also granted to U1. U3, whose ACTIVE_ID is 5, is expected to be left out of the user
        // list.
        Api.Sql($@"UPDATE STR_CONTROL SET USER_PRIVLD_IND = 1 WHERE COMPANY_ID = '{co}';
INSERT INTO STR_PRIVLD (COMPANY_ID, USER_ID, APPL_STORE_ID) VALUES ('{co}', 'U1', 'S1'), ('{co}', 'U1', 'CC1');
INSERT INTO MST_USER (USER_ID, COMPANY_ID, ACTIVE_ID, E1) VALUES ('U2', '{co}', 1, 'User Two'), ('U3', '{co}', 5, 'User Three');");
        Assert.Equal("S1=Main Store", Pairs(Post(co, "GET_STOREIDS")));
        // The user list has no ORDER BY.
        Assert.Equal("U1=User One;U2=User Two", string.Join(";", Pairs(Post(co, "GET_USER"), "UserId", "UserNm").Split(';').Order()));
    }

    [Fact]
    public void FailingStatementIsLoggedAndAnswersEmpty()
    {
        string co = Seed.Company();
        // The request is expected to fail in its SQL. The action then answers "", which Post turns
        // into null.
        Assert.Null(Post(co, "GET_LOADPRODSUBGRP", "U1", ("PrdGrpID", "")));
        // COUNT(*) is bigint in PostgreSQL, so Npgsql's scalar is a long, and the test compares it
        // with 1L, not 1.
        Assert.Equal(1L, Api.Scalar($"SELECT COUNT(*) FROM ERROR_LOG WHERE COMPANY_ID = '{co}' AND LOG_SOURCE LIKE '%fnProductSubGrpLoad'"));
    }
}
