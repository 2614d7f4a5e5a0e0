/*
 * Checks the analysis reports of the MaterialAnalysis endpoint end to end. Each test seeds
 * companies with Seed.Company, writes transactions and master rows through Seed.Trn and Api.Sql,
 * posts one REQTYPE with its filter keys through Post, and turns the JSON answer into a compact
 * string with Render and a per-report row formatter. Total rows are bracketed and the detail rows
 * between two totals can be sorted, so one Assert.Equal checks order, grouping and every value.
 * Numbers go through N so that formatting differences in the JSON don't change the text.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace MP_RPT_API.Tests;

/// <summary>The analysis reports of MaterialAnalysisController, each from rows loaded here.</summary>
public class AnalysisTests
{
    /// <summary>
    /// Builds the form body shared by every report. Extra keys are written after REQTYPE, COMPID
    /// and USERID, so a caller key with the same name replaces the base value.
    /// </summary>
    static JsonNode Post(string reqType, string co, params (string key, string value)[] keys)
    {
        var body = new Dictionary<string, string> { ["REQTYPE"] = reqType, ["COMPID"] = co, ["USERID"] = "U1" };
        // The indexer is used rather than Add, so a repeated key keeps its last value instead of
        // throwing.
        foreach (var (key, value) in keys) body[key] = value;
        return Api.Post("MaterialAnalysis", body);
    }

    /// <summary>
    /// Normalizes a numeric cell. A null or empty cell stays "", and anything else is parsed with
    /// the invariant culture and printed with at most four decimals and no trailing zeros. For
    /// example, "240.0000" gives "240" and "2.50" gives "2.5". Non-numeric text throws, so the
    /// cells passed here have to hold numbers.
    /// </summary>
    static string N(JsonNode v)
    {
        string s = v?.ToString() ?? "";
        return s == "" ? "" : double.Parse(s, CultureInfo.InvariantCulture).ToString("0.####", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Cell text as is. A missing property or a JSON null becomes "".
    /// </summary>
    static string S(JsonNode v) => v?.ToString() ?? "";

    // Rows as text, total rows in brackets; detail rows between two totals sorted (ties the report leaves unordered).
    static string Render(JsonNode rows, Func<JsonNode, bool> isTotal, Func<JsonNode, string> text, bool sort = true)
    {
        // A body of JSON null comes back as a null node, so these tests expect the literal text
        // "null".
        if (rows == null) return "null";
        // A scalar answer, such as the "FAILED" string some reports send, is returned as its own
        // text and not walked as rows.
        if (rows is JsonValue) return rows.ToString();
        var parts = new List<string>();
        var block = new List<string>();
        // Detail rows are buffered until the next total row. When sort is on, they are ordered by
        // ordinal comparison, which removes ties the report leaves in any order while keeping
        // where the totals sit.
        void Flush() { if (sort) block.Sort(StringComparer.Ordinal); parts.AddRange(block); block.Clear(); }
        // Each total row first flushes the detail rows above it and is then added in brackets. For
        // example, details "B", "A" followed by total "T" render as "A B [T]".
        foreach (var r in rows.AsArray())
            if (isTotal(r)) { Flush(); parts.Add("[" + text(r) + "]"); }
            else block.Add(text(r));
        // Flushes detail rows that come after the last total. An empty array renders as "".
        Flush();
        return string.Join(" ", parts);
    }

    // A posted issue (I1, or transfer I2 to store costId) of the lines (product, unit, quantity, factor, value).
    static void Issue(string co, string uid, int sno, string store, string date, string costId, params (string, string, decimal, decimal, decimal)[] lines) =>
        Seed.Trn(co, co + uid, sno, store, "I", costId.StartsWith("S") ? "I2" : "I1", date, "100000", costId, lines);

    // Goods-receipt notes from V1 (or V2) as the receipt analysis reads them: valued by quantity, bill = value + 10% tax.
    static void Grn(string co, string uid, int sno, string date, string supplier, params (string, string, decimal, decimal, decimal)[] lines)
    {
        // Receipt in store S1 with an empty cost id. The transaction uid is the company id
        // followed by the given uid, which is what the updates below match on.
        Seed.Trn(co, co + uid, sno, "S1", "L", "L1", date, "090000", "", lines);
        // Sets A_T to the landed value and B_T to a tenth of it, so the bill is value plus 10%.
        // For example, 240 gives a bill of 264. The supplier and bill number are written on the
        // header.
        Api.Sql($@"UPDATE STR_TRN_PROD SET VALUE_BASIS = 'Q', A_T = LAND_VAL_BASE, B_T = LAND_VAL_BASE / 10 WHERE STR_TRN_UID = '{co}{uid}';
UPDATE STR_TRN SET SUB_AC_CD = '{supplier}', BILL_NO = '{uid}' WHERE STR_TRN_UID = '{co}{uid}';");
    }

    /// <summary>
    /// Adds a second supplier, V2, to the given company only. Tests call this before recording any
    /// V2 receipt.
    /// </summary>
    static void Supplier2(string co) =>
        Api.Sql($"INSERT INTO MST_PARTY (COMPANY_ID, PARTY_ID, PARTY_NM, SHRT_NM, PARTY_TY_ID) VALUES ('{co}', 'V2', 'Beta Foods', 'BETA', 'S')");

    // ---- GET_MPISSUEANALYSIS ----

    static string IssueCompany()
    {
        // The second company receives an issue of 700 that must never appear in the report for co,
        // since only co is posted.
        string co = Seed.Company(), other = Seed.Company();
        Issue(co, "I1", 1, "S1", "2024-01-10", "CC1", ("P1", "BOX", 2, 12, 240), ("P2", "NOS", 5, 1, 50));
        Issue(co, "I2", 2, "S1", "2024-01-20", "CC1", ("P3", "NOS", 3, 1, 30));
        Issue(co, "I3", 3, "S2", "2024-01-15", "CC1", ("P3", "NOS", 4, 1, 40));
        // The cost id starts with "S", so Issue records this as an I2 transfer to store S2.
        Issue(co, "T1", 4, "S1", "2024-01-18", "S2", ("P2", "NOS", 1, 1, 10));
        // This issue falls after the January window that IssueRows sends, so its 120 is never
        // counted.
        Issue(co, "I5", 5, "S1", "2024-02-05", "CC1", ("P1", "BOX", 1, 12, 120));
        Issue(co, "D1", 6, "S1", "2024-01-12", "CC1", ("P2", "NOS", 2, 1, 20));
        // The status is set after seeding. By default this issue of 20 is left out, and it is the
        // only row when ddlstatus is "1".
        Api.Sql($"UPDATE STR_TRN SET STATUS = 1 WHERE STR_TRN_UID = '{co}D1'");
        Issue(other, "I1", 1, "S1", "2024-01-10", "CC1", ("P1", "BOX", 7, 12, 700));
        return co;
    }

    /// <summary>
    /// Appends a January FrmDate and Todate to the caller's keys. The report marks total rows with
    /// an empty STORE_NM and puts their label, such as Gr.Total, in the UM column. Detail rows
    /// render as store/product=value.
    /// </summary>
    static string IssueRows(string co, params (string, string)[] keys) =>
        Render(Post("GET_MPISSUEANALYSIS", co, keys.Concat(new[] { ("FrmDate", "01/01/2024"), ("Todate", "31/01/2024") }).ToArray()),
            r => S(r["STORE_NM"]) == "", r => S(r["STORE_NM"]) == "" ? S(r["UM"]) + "=" + N(r["LAND_VAL_BASE"])
                : S(r["STORE_NM"]) + "/" + S(r["Prod_Nmx"]) + "=" + N(r["LAND_VAL_BASE"]));

    /// <summary>
    /// Groups by product group. The grand total 370 is Bar Store's 40 plus Main Store's 330, which
    /// is 30 + 240 + 10 + 50. It leaves out the February issue, the status-1 issue and the other
    /// company's 700.
    /// </summary>
    [Fact]
    public void IssueAnalysisByStoreAndProductGroup()
    {
        string co = IssueCompany();
        Assert.Equal("Bar Store/Apple Juice=40 [Pr.Gr.SubTotal=40] [CC.Store.Total=40] Main Store/Apple Juice=30 [Pr.Gr.SubTotal=30] " +
            "Main Store/Rice Basmati=240 Main Store/Sugar White=10 Main Store/Sugar White=50 [Pr.Gr.SubTotal=300] [CC.Store.Total=330] [Gr.Total=370]",
            IssueRows(co, ("ddlGroupby", "1")));
    }

    /// <summary>
    /// Each case adds one or two keys on top of ddlGroupby "1". The ddlGroupby "3" case expects an
    /// empty array, which renders as "".
    /// </summary>
    [Theory]
    [InlineData("ddlGroupby", "2", "", "", "Bar Store/Apple Juice=40 [Prod.Total=40] [CC.Store.Total=40] Main Store/Apple Juice=30 [Prod.Total=30] " +
        "Main Store/Rice Basmati=240 [Prod.Total=240] Main Store/Sugar White=10 Main Store/Sugar White=50 [Prod.Total=60] [CC.Store.Total=330] [Gr.Total=370]")]
    [InlineData("ddlstatus", "1", "", "", "Main Store/Sugar White=20 [Pr.Gr.SubTotal=20] [CC.Store.Total=20] [Gr.Total=20]")]
    [InlineData("ddlStockTransfer", "3", "", "", "Main Store/Sugar White=10 [Pr.Gr.SubTotal=10] [CC.Store.Total=10] [Gr.Total=10]")]
    [InlineData("ddlProductSubGroup", "SG2-PG2,SG1-PG1", "ddlStoreCC", "S1", "Main Store/Apple Juice=30 [Pr.Gr.SubTotal=30] " +
        "Main Store/Rice Basmati=240 Main Store/Sugar White=10 Main Store/Sugar White=50 [Pr.Gr.SubTotal=300] [CC.Store.Total=330] [Gr.Total=330]")]
    [InlineData("ddlDepartment", "D1", "ddlTranscationtype", "I1,I2", "Main Store/Sugar White=10 [Pr.Gr.SubTotal=10] [CC.Store.Total=10] [Gr.Total=10]")]
    [InlineData("ddlGroupby", "3", "", "", "")]
    public void IssueAnalysisGroupingAndFilters(string k1, string v1, string k2, string v2, string expected)
    {
        string co = IssueCompany();
        // ddlGroupby "1" is the default, and a case key may replace it.
        var keys = new List<(string, string)> { ("ddlGroupby", "1"), (k1, v1) };
        if (k2 != "") keys.Add((k2, v2));
        // Keeps the last value for each key, so a case that sets ddlGroupby "2" replaces the
        // default "1" and Post gets each key once.
        keys = keys.GroupBy(k => k.Item1).Select(g => g.Last()).ToList();
        Assert.Equal(expected, IssueRows(co, keys.ToArray()));
    }

    // ---- GET_ABC_CONSUMPTION_ANALYSIS ----

    // Company a: Rice 700, Apple 200, Sugar 100 issued in January (a transfer and a February issue left out);
    // company b (sorted first, COMPANY_ID DESC): Rice 250, Sugar 50.
    static (string a, string b) AbcCompanies()
    {
        // The comment above says company b sorts first because of COMPANY_ID DESC, so the
        // two-company expectations list b's block first.
        string a = Seed.Company("A"), b = Seed.Company("B");
        Issue(a, "I1", 1, "S1", "2024-01-10", "CC1", ("P1", "BOX", 5, 12, 700), ("P2", "NOS", 10, 1, 100));
        Issue(a, "I2", 2, "S2", "2024-01-25", "CC1", ("P3", "NOS", 20, 1, 200));
        // The cost id starts with "S", so this is a transfer, and it is kept out of the class
        // totals below.
        Issue(a, "T1", 3, "S1", "2024-01-18", "S2", ("P2", "NOS", 90, 1, 900));
        Issue(a, "I3", 4, "S1", "2024-02-01", "CC1", ("P2", "NOS", 90, 1, 900));
        Issue(b, "I1", 1, "S1", "2024-01-05", "CC1", ("P1", "BOX", 2, 12, 250), ("P2", "NOS", 5, 1, 50));
        return (a, b);
    }

    /// <summary>
    /// COMPID takes the first id of the comma list and COMP_ID takes the whole list. The class
    /// shares are 70, 20 and 10 with BASIS "G". Caller keys are appended last, so in Post they
    /// replace these defaults, as BASIS "S" does in the empty-result test.
    /// </summary>
    static JsonNode Abc(string compIds, params (string, string)[] keys) =>
        Post("GET_ABC_CONSUMPTION_ANALYSIS", compIds.Split(',')[0], new[] { ("COMP_ID", compIds), ("FROM_DT", "01/01/2024"),
            ("TO_DT", "01/01/2024"), ("CLASS_ITEM_A", "70"), ("CLASS_ITEM_B", "20"), ("CLASS_ITEM_C", "10"), ("BASIS", "G") }.Concat(keys).ToArray());

    /// <summary>
    /// Totals have an empty COMPANY_ID and carry their label in UOM. Detail rows show item=value,
    /// class and quantity. Sorting is off, because the report's own order by value is part of what
    /// is checked. The value column can be changed so the XYZ report can show STOCK_VAL.
    /// </summary>
    static string AbcRows(JsonNode rows, string value = "LANDVALUE") => Render(rows, r => S(r["COMPANY_ID"]) == "",
        r => S(r["COMPANY_ID"]) == "" ? S(r["UOM"]) + "=" + N(r[value]) : S(r["ITEMNAME"]) + "=" + N(r[value]) + " " + S(r["CLSSVAL"]) + " q" + N(r["QTY"]), false);

    [Fact]
    public void AbcClassesByCumulativeIssueValue()
    {
        // Of the total 1000, Rice's 700 is exactly the 70% A share. Apple's 200 brings the running
        // sum to 900, or 90%, which is inside A plus B. Sugar's 100 falls into C.
        var (a, _) = AbcCompanies();
        string all = "Rice Basmati=700 A q5 [Total.A=700] Apple Juice=200 B q20 [Total.B=200] Sugar White=100 C q10 [Total.C=100] [Gr.Total=1000]";
        Assert.Equal(all, AbcRows(Abc(a, ("CLASSTOTAL", ""))));
        // Major group MG1 without Beverage (moved to Drinks): Rice and Sugar only, classed against their own 800.
        Api.Sql($"INSERT INTO AAMSTM0061 VALUES ('{a}', 'MG2', 'Drinks'); UPDATE MST_PROD_GROUP SET MAJ_GRP_ID = 'MG2' WHERE COMPANY_ID = '{a}' AND PROD_GR_ID = 'PG2'");
        // Against MG1's total of 800, Rice's 700 is 87.5%, above the 70% A share, and the report
        // places it in B.
        Assert.Equal("Rice Basmati=700 B q5 [Total.B=700] Sugar White=100 C q10 [Total.C=100] [Gr.Total=800]",
            AbcRows(Abc(a, ("CLASSTOTAL", ""), ("PROD_MAJ_GROUP", "MG1"))));
        // A company without a value-decimal limit reports as well.
        Api.Sql($"UPDATE MST_COMPANY SET VAL_DECIM_LIMIT = NULL WHERE COMPANY_ID = '{a}'");
        // The same classes and total come back as before VAL_DECIM_LIMIT was cleared.
        Assert.Equal(all, AbcRows(Abc(a, ("CLASSTOTAL", ""))));
        // A return of 150 leaves Sugar at -50, so MG1's total (650) is below Rice's 700 and still comes first.
        Seed.Trn(a, a + "J1", 5, "S1", "J", "J1", "2024-01-28", "100000", "CC1", ("P2", "NOS", -15, 1, -150));
        Assert.Equal("Rice Basmati=700 C q5 Sugar White=-50 C q-5 [Total.C=650] [Gr.Total=650]", AbcRows(Abc(a, ("CLASSTOTAL", ""), ("PROD_MAJ_GROUP", "MG1"))));
    }

    /// <summary>
    /// Two companies at once, each closed by a Property.Total. CLASSTOTAL limits the rows to one
    /// class. With "A", company b shows nothing because its Rice is only 250 of 300, about 83%. An
    /// unknown class such as "Q" gives an empty array.
    /// </summary>
    [Theory]
    [InlineData("", "Rice Basmati=250 B q2 [Total.B=250] Sugar White=50 C q5 [Total.C=50] [Property.Total=300] " +
        "Rice Basmati=700 A q5 [Total.A=700] Apple Juice=200 B q20 [Total.B=200] Sugar White=100 C q10 [Total.C=100] [Property.Total=1000] [Gr.Total=1300]")]
    [InlineData("A", "Rice Basmati=700 A q5 [Total.A=700] [Property.Total=700] [Gr.Total=700]")]
    [InlineData("C", "Sugar White=50 C q5 [Total.C=50] [Property.Total=50] Sugar White=100 C q10 [Total.C=100] [Property.Total=100] [Gr.Total=150]")]
    [InlineData("Q", "")]
    public void AbcOfTwoCompaniesByClass(string classTotal, string expected)
    {
        var (a, b) = AbcCompanies();
        Assert.Equal(expected, AbcRows(Abc(a + "," + b, ("CLASSTOTAL", classTotal))));
    }

    [Fact]
    public async Task AbcWithoutRowsAnswersEmptyAndWithoutCompIdFails()
    {
        var (a, _) = AbcCompanies();
        // BASIS "S" finds no rows and answers JSON null.
        Assert.Null(Abc(a, ("CLASSTOTAL", ""), ("BASIS", "S")));
        // This body is built by hand and has no COMP_ID key, unlike the bodies Abc builds.
        var body = new Dictionary<string, string> { ["REQTYPE"] = "GET_ABC_CONSUMPTION_ANALYSIS", ["COMPID"] = a, ["USERID"] = "U1",
            ["CONSTRING"] = Api.ConString, ["FROM_DT"] = "01/01/2024", ["TO_DT"] = "01/01/2024", ["CLASS_ITEM_A"] = "70", ["CLASS_ITEM_B"] = "20",
            ["CLASS_ITEM_C"] = "10", ["CLASSTOTAL"] = "" };
        using var http = new HttpClient();
        // Posted straight to the endpoint. Without COMP_ID the server answers with status 500 and
        // not a report body.
        Assert.Equal(HttpStatusCode.InternalServerError, (await http.PostAsJsonAsync(Api.Url + "MaterialAnalysis", body)).StatusCode);
    }

    // ---- GET_XYZ_CONSUMPTION_ANALYSIS ----

    [Theory]
    [InlineData("G", "", "", "Rice Basmati=360 X q3 [Total.X=360] Apple Juice=100 Y q10 [Total.Y=100] Sugar White=25 Z q2.5 [Total.Z=25] [Gr.Total=485]")]
    [InlineData("All", "Z", "", "Apple Juice=150 Z q15 Sugar White=25 Z q2.5 [Total.Z=175] [Gr.Total=175]")]
    [InlineData("G", "", "MG1", "Rice Basmati=360 Y q3 [Total.Y=360] Sugar White=25 Z q2.5 [Total.Z=25] [Gr.Total=385]")]
    [InlineData("G", "", "", "Rice Basmati=360 X q3 [Total.X=360] Apple Juice=100 Z q10 Sugar White=25 Z q2.5 [Total.Z=125] [Gr.Total=485]", "14.6")]
    // The other company's total (800, with a negative stock value) is below its item's 900.
    [InlineData("G", "", "", "Sugar White=900 Z q12 Apple Juice=-100 Z q-10 [Total.Z=800] [Gr.Total=800]", "15", true)]
    public void XyzClassesByStockValue(string basis, string classTotal, string majGroup, string expected, string classB = "15", bool ofOther = false)
    {
        // Stock is inserted directly into STR_PROD_STOCK. For co, Rice is 300 + 60 = 360, Sugar is
        // 25 + 0, and Apple is 100 in S1 plus 50 in S3. The expected strings show Apple at 100
        // with BASIS "G" and at 150 with "All".
        string co = Seed.Company(), other = Seed.Company();
        Api.Sql($@"INSERT INTO STR_PROD_STOCK (COMPANY_ID, STORE_ID, PROD_ID, STOCK_QTY, STOCK_VAL, AVG_RATE) VALUES
  ('{co}', 'S1', 'P1', 30, 300, 10), ('{co}', 'S2', 'P1', 6, 60, 10), ('{co}', 'S1', 'P2', 2.5, 25, 10), ('{co}', 'S1', 'P3', 10, 100, 10),
  ('{co}', 'S3', 'P3', 5, 50, 10), ('{co}', 'S2', 'P2', 0, 0, 0), ('{other}', 'S1', 'P2', 12, 900, 75), ('{other}', 'S1', 'P3', -10, -100, 10);
INSERT INTO AAMSTM0061 VALUES ('{co}', 'MG2', 'Drinks'); UPDATE MST_PROD_GROUP SET MAJ_GRP_ID = 'MG2' WHERE COMPANY_ID = '{co}' AND PROD_GR_ID = 'PG2'");
        // Switches to the other company only after seeding, so its Sugar 900 and negative Apple
        // -100 give a total of 800, which is below Sugar's own 900.
        if (ofOther) co = other;
        // Shares are 80, classB and 5. With a total of 485, Rice's 360 is 74.2%, inside 80, so it
        // is X. Adding Apple gives 460, or 94.8%, which is Y when A plus B is 95 (classB 15) and Z
        // when it is 94.6 (classB 14.6).
        var rows = Post("GET_XYZ_CONSUMPTION_ANALYSIS", co, ("COMP_ID", co), ("CLASS_ITEM_A", "80"), ("CLASS_ITEM_B", classB), ("CLASS_ITEM_C", "5"),
            ("BASIS", basis), ("CLASSTOTAL", classTotal), ("PROD_MAJ_GROUP", majGroup));
        Assert.Equal(expected, AbcRows(rows, "STOCK_VAL"));
    }

    // ---- GET_NONMOVING_LIST ----

    // Company b: receipts Dec 2023 and Feb 2024, issues Jan 2024; company a (name sorts first): one receipt Nov 2023.
    static (string a, string b) NonMovingCompanies()
    {
        string a = Seed.Company("A"), b = Seed.Company("B");
        // Company b's December receipts in S1. The February receipt below adds one box of Rice
        // after FromDt, so Rice still reports 600 and not 720.
        Seed.Trn(b, b + "R1", 1, "S1", "Q", "Q1", "2023-12-01", "090000", "", ("P1", "BOX", 5, 12, 600), ("P2", "NOS", 10, 1, 100), ("P3", "NOS", 8, 1, 80));
        Seed.Trn(b, b + "R2", 2, "S2", "Q", "Q1", "2023-12-10", "090000", "", ("P3", "NOS", 6, 1, 60));
        Issue(b, "I1", 3, "S1", "2024-01-11", "CC1", ("P2", "NOS", 4, 1, 40));
        Issue(b, "I2", 4, "S1", "2024-01-21", "CC1", ("P3", "NOS", 8, 1, 80));
        Seed.Trn(b, b + "R3", 5, "S1", "Q", "Q1", "2024-02-10", "090000", "", ("P1", "BOX", 1, 12, 120));
        Seed.Trn(a, a + "R1", 1, "S1", "Q", "Q1", "2023-11-01", "090000", "", ("P2", "NOS", 3, 1, 33));
        // Puts b's store S2 into store group RG2, which the ddlGroupCCStore filter selects.
        Api.Sql($"INSERT INTO AASTRM0042 (COMPANY_ID, STORE_ID, STR_GR_ID) VALUES ('{b}', 'S2', 'RG2')");
        return (a, b);
    }

    /// <summary>
    /// FromDt and ddlSortBy "1" are defaults, and caller keys replace them in Post. Detail rows
    /// render as store/product=value/days, and totals have an empty STORE_NM with the label in
    /// CUOM.
    /// </summary>
    static string NonMovingRows(string co, params (string, string)[] keys) =>
        Render(Post("GET_NONMOVING_LIST", co, new[] { ("FromDt", "31/01/2024"), ("ddlSortBy", "1") }.Concat(keys).ToArray()),
            r => S(r["STORE_NM"]) == "", r => S(r["STORE_NM"]) == "" ? S(r["CUOM"]) + "=" + N(r["SVAL"])
                : S(r["STORE_NM"]) + "/" + S(r["CPRODNM"]) + "=" + N(r["SVAL"]) + "/" + S(r["NONMOVINGDAYS"]) + "d");

    [Fact]
    public void NonMovingStockByPropertyAndProductGroup()
    {
        // The day counts match the gap from the last movement to FromDt. Company a's November
        // receipt is 91 days back, b's Rice 61, Apple in S2 52, and b's January issues 20 and 10.
        var (a, b) = NonMovingCompanies();
        Assert.Equal("Main Store/Sugar White=33/91d [Prod.Grp.Total=33] [Property.Total=33] Bar Store/Apple Juice=60/52d Main Store/Apple Juice=0/10d " +
            "[Prod.Grp.Total=60] Main Store/Rice Basmati=600/61d Main Store/Sugar White=60/20d [Prod.Grp.Total=660] [Property.Total=720] [Gr.Total=753]",
            NonMovingRows(a + "," + b, ("ddlReportType", "1"), ("ddlGroupBy", "3"), ("chkPropertyGroup", "1")));
        // Major groups (Beverage moved to Drinks in b) total once each, though the days sort interleaves them.
        Api.Sql($"INSERT INTO AAMSTM0061 VALUES ('{b}', 'MG2', 'Drinks'); UPDATE MST_PROD_GROUP SET MAJ_GRP_ID = 'MG2' WHERE COMPANY_ID = '{b}' AND PROD_GR_ID = 'PG2'");
        // Sorting by days (ddlSortBy "3") still gives each major group one total: 660 for Rice and
        // Sugar and 60 for Apple.
        Assert.Equal("Main Store/Sugar White=33/91d [Majore.Grp.Total=33] [Property.Total=33] Main Store/Rice Basmati=600/61d Main Store/Sugar White=60/20d " +
            "[Majore.Grp.Total=660] Bar Store/Apple Juice=60/52d Main Store/Apple Juice=0/10d [Majore.Grp.Total=60] [Property.Total=720] [Gr.Total=753]",
            NonMovingRows(a + "," + b, ("ddlReportType", "1"), ("ddlGroupBy", "2"), ("chkPropertyGroup", "1"), ("ddlSortBy", "3")));
    }

    /// <summary>
    /// The base keys are ddlReportType "2" and ddlIncludeZeroStock "0", and the case keys go on
    /// top. The ddlReportType "3" case answers JSON null.
    /// </summary>
    [Theory]
    [InlineData("ddlGroupBy", "1", "ddlGroupCCStore", "RG2", "Bar Store/Apple Juice=60/52d [Gr.Total=60]")]
    [InlineData("ddlGroupByMajore", "2", "txtNovMovingdays", "30", "Bar Store/Apple Juice=60/52d Main Store/Rice Basmati=600/61d [Majore.Grp.Total=660] [Gr.Total=660]")]
    [InlineData("ddlGroupBy", "4", "ddlProductSubGroup", "SG2-PG2", "Bar Store/Apple Juice=60/52d Main Store/Apple Juice=0/10d [Prod.Sub.Grp.Total=60] [Gr.Total=60]")]
    [InlineData("ddlGroupBy", "1", "ddlReportType", "3", "null")]
    public void NonMovingGroupingAndFilters(string k1, string v1, string k2, string v2, string expected)
    {
        var (_, b) = NonMovingCompanies();
        // The case keys are written last, so a case key with the same name, such as ddlReportType,
        // replaces the default.
        var keys = new Dictionary<string, string> { ["ddlReportType"] = "2", ["ddlIncludeZeroStock"] = "0", [k1] = v1, [k2] = v2 };
        // The zero-stock flag is kept only with the day threshold. That case drops Main Store's
        // zero-value Apple and the Sugar of 20 days, leaving 60 + 600 = 660.
        if (k2 != "txtNovMovingdays") keys.Remove("ddlIncludeZeroStock");
        Assert.Equal(expected, NonMovingRows(b, keys.Select(k => (k.Key, k.Value)).ToArray()));
    }

    // ---- GET_RECIPTANALYSIS ----

    static string ReceiptCompany()
    {
        string co = Seed.Company();
        Supplier2(co);
        // Receipts by supplier V1 and V2. The one to V2 and the one after TO_DT are left out of
        // the V1 and date-range totals below.
        Grn(co, "L1", 1, "2024-01-05", "V1", ("P1", "BOX", 2, 12, 240), ("P2", "NOS", 10, 1, 100));
        Grn(co, "L2", 2, "2024-02-07", "V1", ("P1", "BOX", 1, 12, 130));
        Grn(co, "L3", 3, "2024-01-25", "V2", ("P3", "NOS", 5, 1, 55));
        Grn(co, "L4", 4, "2024-03-25", "V1", ("P3", "NOS", 5, 1, 99));
        Grn(co, "L5", 5, "2024-01-28", "V1", ("P1", "BOX", 1, 12, 125));
        return co;
    }

    /// <summary>
    /// This report takes ISO dates. CLR marks the total rows, and sort is off so that the date
    /// order chosen by SORTBY is checked. Only the first receipt of an item carries ITEMNAME, so
    /// later ones render with a leading space.
    /// </summary>
    static string ReceiptRows(string co, params (string, string)[] keys) =>
        Render(Post("GET_RECIPTANALYSIS", co, keys.Concat(new[] { ("FROM_DT", "2024-01-01"), ("TO_DT", "2024-02-29"), ("BASIS", "G") }).ToArray()),
            r => S(r["CLR"]) != "", r => S(r["CLR"]) != "" ? S(r["UOM"]) + "=" + N(r["LANDVALUE"]) + "/" + N(r["BILLAMT"])
                : S(r["ITEMNAME"]) + " " + S(r["STOCKDT"]) + "=" + N(r["LANDVALUE"]) + "/" + N(r["BILLAMT"]), false);

    [Fact]
    public void ReceiptAnalysisByItemLatestFirst()
    {
        string co = ReceiptCompany();
        // DESC lists Rice's receipts latest first. The totals 495 and 544.5 are 240 + 130 + 125
        // and their bills. The grand total is 55 + 495 + 100 = 650.
        Assert.Equal("Apple Juice 25/01/2024=55/60.5 [Total=55/60.5] Rice Basmati 07/02/2024=130/143  28/01/2024=125/137.5  05/01/2024=240/264 " +
            "[Total=495/544.5] Sugar White 05/01/2024=100/110 [Total=100/110] [Gr.Total=650/715]",
            ReceiptRows(co, ("GROUPLVL1", "PRODID"), ("SORTBY", "DESC")));
    }

    /// <summary>
    /// The cases are: V1 only, which drops the V2 Apple (595 = 495 + 100); sub group SG2-PG2, which
    /// leaves Apple alone; and a filter on P3 with no grouping level, which answers JSON null.
    /// </summary>
    [Theory]
    [InlineData("PRODUCTGROUP", "ASC", "SUPPLIER", "V1", "Rice Basmati 05/01/2024=240/264  28/01/2024=125/137.5  07/02/2024=130/143 [Total=495/544.5] " +
        "Sugar White 05/01/2024=100/110 [Total=100/110] [Gr.Total=595/654.5]")]
    [InlineData("PRODID", "", "PROD_SUB_GROUP", "SG2-PG2", "Apple Juice 25/01/2024=55/60.5 [Total=55/60.5] [Gr.Total=55/60.5]")]
    [InlineData("", "ASC", "PRODUCT", "P3", "null")]
    public void ReceiptAnalysisGroupingAndFilters(string level, string sortBy, string key, string value, string expected)
    {
        string co = ReceiptCompany();
        Assert.Equal(expected, ReceiptRows(co, ("GROUPLVL1", level), ("SORTBY", sortBy), (key, value)));
    }

    // ---- GET_DEPARTCONSUMPTIONSUMMARY ----

    // Company a: Kitchen (CC1, department D2, cost-centre group CG1) gets Rice 120 + Apple 30 from S1 and Apple 45 from S2,
    // Service Store (S3, D1, no group) Sugar 20 (and 999 in February); company b: Kitchen gets Sugar 70.
    static (string a, string b) DepartmentCompanies()
    {
        string a = Seed.Company("A"), b = Seed.Company("B");
        Issue(a, "I1", 1, "S1", "2024-01-10", "CC1", ("P1", "BOX", 1, 12, 120), ("P3", "NOS", 3, 1, 30));
        Issue(a, "I2", 2, "S2", "2024-01-12", "CC1", ("P3", "NOS", 3, 1, 45));
        // Seeded with Seed.Trn and type I1, not through Issue, so the issue to S3 is not turned
        // into an I2 transfer.
        Seed.Trn(a, a + "I3", 3, "S1", "I", "I1", "2024-01-15", "100000", "S3", ("P2", "NOS", 2, 1, 20));
        // The 999 here falls outside the January range that DepartmentRows sends, so it never
        // reaches the totals.
        Seed.Trn(a, a + "I4", 4, "S1", "I", "I1", "2024-02-15", "100000", "S3", ("P2", "NOS", 2, 1, 999));
        Issue(b, "I1", 1, "S1", "2024-01-20", "CC1", ("P2", "NOS", 7, 1, 70));
        // Puts CC1 into group RG2, so the GROUP filter on RG2 keeps only Kitchen's 195.
        Api.Sql($"INSERT INTO AASTRM0042 (COMPANY_ID, STORE_ID, STR_GR_ID) VALUES ('{a}', 'CC1', 'RG2')");
        return (a, b);
    }

    static string DepartmentRows(string co, string level, params (string, string)[] keys)
    {
        // Level "0" means no second level, so the department name is the label. Otherwise the
        // level names the column that holds the label.
        string col = level == "0" ? "DEPARTNM" : level;
        // The caller keys are appended after the defaults, so a FROM_DT key replaces the default
        // FROM_DT in Post.
        return Render(Post("GET_DEPARTCONSUMPTIONSUMMARY", co, new[] { ("GROUPLVL2", level), ("FROM_DT", "2024-01-01"), ("TO_DT", "2024-01-31") }.Concat(keys).ToArray()),
            r => S(r["CLR"]) != "", r => S(r["CLR"]) != "" ? S(r[col]) + "=" + N(r["VALUE"])
                : S(r["DEPARTNM"]) + (level == "0" ? "" : "/" + S(r[col])) + "=" + N(r["VALUE"]));
    }

    /// <summary>
    /// For company a, Kitchen's 195 is 120 + 30 + 45 and Stores Dept's 20 leaves out the 999. That
    /// gives 215, b's Kitchen gives 70, and the grand total is 285. Each second level splits the
    /// same values.
    /// </summary>
    [Theory]
    [InlineData("0", "Kitchen Dept=195 Stores Dept=20 [Property.Total=215] Kitchen Dept=70 [Property.Total=70] [Gr.Total=285]")]
    [InlineData("PRODUCTGROUP", "Kitchen Dept/Beverage=75 Kitchen Dept/Food=120 [Department.Total=195] Stores Dept/Food=20 [Department.Total=20] " +
        "[Property.Total=215] Kitchen Dept/Food=70 [Department.Total=70] [Property.Total=70] [Gr.Total=285]")]
    [InlineData("COSTNM", "Kitchen Dept/Kitchen=195 [Department.Total=195] Stores Dept/Service Store=20 [Department.Total=20] [Property.Total=215] " +
        "Kitchen Dept/Kitchen=70 [Department.Total=70] [Property.Total=70] [Gr.Total=285]")]
    [InlineData("MAJGRPNM", "Stores Dept/Consumables=20 [Department.Total=20] Kitchen Dept/Consumables=195 [Department.Total=195] [Property.Total=215] " +
        "Kitchen Dept/Consumables=70 [Department.Total=70] [Property.Total=70] [Gr.Total=285]")]
    [InlineData("COSTGRNM", "Kitchen Dept/Food Outlets=195 [Department.Total=195] Stores Dept/Service Store=20 [Department.Total=20] [Property.Total=215] " +
        "Kitchen Dept/Food Outlets=70 [Department.Total=70] [Property.Total=70] [Gr.Total=285]")]
    public void DepartmentConsumptionOfTwoCompaniesByLevel(string level, string expected)
    {
        var (a, b) = DepartmentCompanies();
        Assert.Equal(expected, DepartmentRows(a + "," + b, level));
    }

    /// <summary>
    /// An impossible FROM_DT answers "FAILED" at level "0" but JSON null at MAJGRPNM. An unknown
    /// level "X" also answers null.
    /// </summary>
    [Theory]
    [InlineData("COSTNM", "STORE", "S2", "Kitchen Dept/Kitchen=45 [Department.Total=45] [Gr.Total=45]")]
    [InlineData("PRODUCTGROUP", "GROUP", "RG2", "Kitchen Dept/Beverage=75 Kitchen Dept/Food=120 [Department.Total=195] [Gr.Total=195]")]
    [InlineData("0", "DEPARTMENT", "D1", "Stores Dept=20 [Gr.Total=20]")]
    [InlineData("0", "GROUP", "RG1,RG2", "Kitchen Dept=195 [Gr.Total=195]")]
    [InlineData("0", "FROM_DT", "2024-13-01", "FAILED")]
    [InlineData("MAJGRPNM", "FROM_DT", "2024-13-01", "null")]
    [InlineData("X", "PROD_GROUP", "PG1", "null")]
    public void DepartmentConsumptionFilters(string level, string key, string value, string expected)
    {
        var (a, _) = DepartmentCompanies();
        Assert.Equal(expected, DepartmentRows(a, level, (key, value)));
    }

    // ---- GET_MONTWISEITEMCONC and GET_DWDATE ----

    static JsonNode Monthly(string co, params (string, string)[] keys) =>
        Post("GET_MONTWISEITEMCONC", co, keys.Concat(new[] { ("FROMDT", "01/01/2024"), ("TODT", "29/02/2024"), ("sFromDt", "2024-01-01"),
            ("sToDt", "2024-02-01") }).GroupBy(k => k.Item1).Select(g => g.First()).ToArray());

    /// <summary>
    /// This report answers an object with dtResult and dtColumn. A scalar answer passes through as
    /// text. Each row shows month quantity/amount pairs, 202401 and 202402, then TOTALVAL.
    /// </summary>
    static string MonthlyRows(JsonNode res, string label) =>
        res is JsonValue ? res.ToString() : Render(res["dtResult"], r => S(r["ITEMNAME"]) == "",
            r => (S(r["ITEMNAME"]) == "" ? S(r[label]) : S(r["ITEMNAME"]) + " " + S(r[label])) + ":" + N(r["202401"]) + "/" + N(r["202401AMT"]) + "," +
                N(r["202402"]) + "/" + N(r["202402AMT"]) + "=" + N(r["TOTALVAL"]));

    [Fact]
    public void MonthWiseConsumptionOfTwoCompanies()
    {
        var (a, b) = DepartmentCompanies();
        // Adds February issues so that each company has values in both month columns.
        Issue(a, "I5", 5, "S2", "2024-02-03", "CC1", ("P1", "BOX", 2, 12, 250));
        Issue(b, "I2", 2, "S1", "2024-02-20", "CC1", ("P1", "BOX", 1, 12, 130));
        // The company ids are joined with "','", unlike the comma lists sent to the other reports.
        var res = Monthly(a + "','" + b, ("FORMAT", "1"));
        Assert.Equal("Jan 2024=202401AMT;Feb 2024=202402AMT", string.Join(";", res["dtColumn"].AsArray().Select(c => S(c["MNTH_NM"]) + "=" + S(c["AMT"]))));
        // The grand total row sums only amounts. January is 75 + 120 + 20 + 70 = 285, February is
        // 250 + 130 + 999 = 1379, and 285 + 1379 = 1664.
        Assert.Equal("Apple Juice Kitchen:6/75,/=75 [Property Total:6/75,/=75] [Total:6/75,/=75] " +
            "Rice Basmati Kitchen:/,2/250=250 Rice Basmati Kitchen:1/120,/=120 [Property Total:1/120,2/250=370] Rice Basmati Kitchen:/,1/130=130 " +
            "[Property Total:/,1/130=130] [Total:1/120,3/380=500] Sugar White Service Store:/,2/999=999 Sugar White Service Store:2/20,/=20 " +
            "[Property Total:2/20,2/999=1019] Sugar White Kitchen:7/70,/=70 [Property Total:7/70,/=70] [Total:9/90,2/999=1089] [Gr Total:/285,/1379=1664]",
            MonthlyRows(res, "CCSTORE"));
        Assert.Equal("Nos Box", string.Join(" ", res["dtResult"].AsArray().Select(r => S(r["UOM"])).Where(u => u != "").Distinct()));
        // Without Rice's box factor its quantity comes back NULL: it counts as 0 and the report still answers.
        Api.Sql($"DELETE FROM MST_UOM_ALTERNATIVE WHERE COMPANY_ID = '{a}' AND PROD_ID = 'P1'");
        Assert.Equal("Apple Juice Kitchen:6/75,/=75 [Total:6/75,/=75] Rice Basmati Kitchen:/,0/250=250 Rice Basmati Kitchen:0/120,/=120 [Total:/120,/250=370] " +
            "Sugar White Service Store:/,2/999=999 Sugar White Service Store:2/20,/=20 [Total:2/20,2/999=1019] [Gr Total:/215,/1249=1464]",
            MonthlyRows(Monthly(a, ("FORMAT", "1")), "CCSTORE"));
    }

    [Theory]
    [InlineData("3", "", "Apple Juice Kitchen Dept:6/75,/=75 [Total:6/75,/=75] Rice Basmati Kitchen Dept:1/120,/=120 [Total:1/120,/=120] " +
        "Sugar White Stores Dept:/,2/999=999 Sugar White Stores Dept:2/20,/=20 [Total:2/20,2/999=1019] [Gr Total:/215,/999=1214]")]
    [InlineData("2", "1", "Apple Juice Food Outlets:6/75,/=75 [Total:6/75,/=75] Rice Basmati Food Outlets:1/120,/=120 [Total:1/120,/=120] " +
        "Sugar White Service Store:/,2/999=999 Sugar White Service Store:2/20,/=20 [Total:2/20,2/999=1019]")]
    public void MonthWiseConsumptionFormats(string format, string data, string expected)
    {
        var (a, _) = DepartmentCompanies();
        // Format "3" labels rows by department and the other formats by parent cost centre or
        // store.
        string label = format == "3" ? "DEPARTNM" : "PARENTCCSTORE";
        Assert.Equal(expected, MonthlyRows(Monthly(a, ("FORMAT", format), ("DATA", data), ("GROUPLVL", "PRODUCTGROUP")), label));
    }

    [Fact]
    public void MonthWiseConsumptionOutsideItsColumnsFails()
    {
        var (a, _) = DepartmentCompanies();
        // Monthly keeps the first value of each key and puts caller keys first, so this TODT
        // replaces the default. The month columns still run to February, and the answer is
        // "FAILED".
        Assert.Equal("FAILED", MonthlyRows(Monthly(a, ("FORMAT", "1"), ("TODT", "31/01/2024")), "CCSTORE"));
    }

    [Theory]
    [InlineData("15/11/2023", "02/02/2024", "Nov 2023=202311;Dec 2023=202312;Jan 2024=202401;Feb 2024=202402")]
    [InlineData("15/11/2023", "02/02/2023", "")]
    public void MonthsBetweenTwoDates(string from, string to, string expected)
    {
        // GET_DWDATE lists every month from FROMDT to TODT. A TODT before FROMDT gives an empty
        // list.
        var rows = Post("GET_DWDATE", Seed.Company(), ("FROMDT", from), ("TODT", to)).AsArray();
        Assert.Equal(expected, string.Join(";", rows.Select(r => S(r["MNTH_NM"]) + "=" + S(r["MNTH_ID"]))));
    }

    // ---- GET_SUPPLIOERRECEIPT ----

    [Theory]
    [InlineData("1", "1", true, "Alpha Traders=33/3 [Prop.Total=33/3] Alpha Traders=680/68 Beta Foods=60/ [Prop.Total=740/68] [Gr.Total=773/71]")]
    [InlineData("2", "1", true, "Alpha Traders=33/3 Alpha Traders=680/68 [Supplier.Total=713/71] Beta Foods=60/ [Supplier.Total=60/0] [Gr.Total=773/71]")]
    [InlineData("1", "2", false, "Alpha Traders=530/53 Beta Foods=60/ [Prop.Total=590/53] [Gr.Total=590/53]")]
    public void SupplierReceiptBillAndTax(string groupBy, string dateType, bool both, string expected)
    {
        string a = Seed.Company("A"), b = Seed.Company("B");
        Supplier2(b);
        Grn(b, "L1", 1, "2024-01-05", "V1", ("P1", "BOX", 2, 12, 240));
        Grn(b, "L2", 2, "2024-02-07", "V1", ("P1", "BOX", 1, 12, 130));
        Grn(b, "L3", 3, "2024-01-25", "V2", ("P3", "NOS", 5, 1, 55));
        Grn(b, "L4", 4, "2024-03-25", "V1", ("P3", "NOS", 5, 1, 99));
        Grn(a, "L1", 1, "2024-01-09", "V1", ("P2", "NOS", 3, 1, 30));
        // Moves L2's STR_TRN_DT past TO_DT and writes AMT and VAT tax rows. With DATE_TY "1", L2
        // still counts (680 = 530 + 150, tax 68 = 53 + 15). With "2", only L1's 530/53 is left.
        Api.Sql($@"UPDATE STR_TRN SET STR_TRN_DT = '2024-03-30' WHERE STR_TRN_UID = '{b}L2';
INSERT INTO AASTRT0045 (STR_TRN_UID, TAX_ID, TAX_AMT) VALUES ('{b}L1', 'AMT', 530), ('{b}L1', 'VAT', 53), ('{b}L2', 'AMT', 150), ('{b}L2', 'VAT', 15),
  ('{b}L3', 'AMT', 60), ('{b}L4', 'AMT', 99), ('{a}L1', 'AMT', 33), ('{a}L1', 'VAT', 3)");
        var rows = Post("GET_SUPPLIOERRECEIPT", both ? a + "," + b : b, ("FROM_DT", "2024-01-01"), ("TO_DT", "2024-02-29"),
            ("PROP_GRP_BY", groupBy), ("DATE_TY", dateType));
        // Totals are the rows that carry a $cellCss property. V2's receipt has no VAT row, so its
        // tax cell is empty on the detail row and 0 on its supplier total.
        Assert.Equal(expected, Render(rows, r => r["$cellCss"] != null,
            r => (S(r["PARTY_NM"]) == "" ? S(r["COMPANY_NM"]) : S(r["PARTY_NM"])) + "=" + N(r["BILLAMT"]) + "/" + N(r["TAXAMT"])));
    }

    // ---- GET_POITEMQUERY ----

    [Theory]
    [InlineData("", "Alpha Traders=360 u3 b2 Beta Foods=250 u2 b2 [Property Total=610 u5] Alpha Traders=100 u1 b1 [Property Total=100 u1] " +
        "[Item Total=710 u6] Alpha Traders=50 u5 b5 [Property Total=50 u5] [Item Total=50 u5] [Gr.Total=760 u]")]
    [InlineData("V2", "Beta Foods=250 u2 b2 [Property Total=250 u2] [Item Total=250 u2] [Gr.Total=250 u]")]
    public void PoItemQueryWithPropertyAndItemTotals(string party, string expected)
    {
        string a = Seed.Company("A"), b = Seed.Company("B");
        Supplier2(a);
        // Orders for both companies. PO3's date falls after TO_DT, so its 130 is left out.
        Api.Sql($@"INSERT INTO PO_PO (COMPANY_ID, UNIT_ID, PO_TY_ID, PO_NO, PO_TRN_UID, DISP_SR_NO, PO_DT, VEND_ID, TRN_GS_CAT, STATUS_IND) VALUES
  ('{a}', '1', 'T1', '1', '{a}PO1', 'PO/1', '2024-01-05', 'V1', 'G', 2), ('{a}', '1', 'T1', '2', '{a}PO2', 'PO/2', '2024-01-20', 'V2', 'G', 2),
  ('{a}', '1', 'T1', '3', '{a}PO3', 'PO/3', '2024-03-01', 'V1', 'G', 2), ('{b}', '1', 'T1', '1', '{b}PO1', 'PO/1', '2024-01-07', 'V1', 'G', 2);
INSERT INTO PO_PO_PROD (COMPANY_ID, UNIT_ID, PO_TY_ID, PO_NO, PO_PROD_UID, INP_ITEM_CAT, PROD_ID, PROD_CAT_ID, VALUE_BASIS, RATE, UOM_ID,
  UOM_CONV_FACTOR_BASE, TOT_PO_UNIT, TOT_PO_RECPT_UNIT, PROD_VAL, STATUS_IND) VALUES
  ('{a}', '1', 'T1', '1', '{a}PO1-1', 0, 'P1', 'CAT1', 'Q', 120, 'BOX', 12, 36, 12, 360, 2),
  ('{a}', '1', 'T1', '1', '{a}PO1-2', 0, 'P2', 'CAT1', 'Q', 10, 'NOS', 1, 5, 0, 50, 2),
  ('{a}', '1', 'T1', '2', '{a}PO2-1', 0, 'P1', 'CAT1', 'Q', 125, 'BOX', 12, 24, 0, 250, 2),
  ('{a}', '1', 'T1', '3', '{a}PO3-1', 0, 'P1', 'CAT1', 'Q', 130, 'BOX', 12, 12, 0, 130, 2),
  ('{b}', '1', 'T1', '1', '{b}PO1-1', 0, 'P1', 'CAT1', 'Q', 100, 'BOX', 12, 12, 0, 100, 2)");
        // The company ids are joined with "','". The unit counts match TOT_PO_UNIT over the
        // factor, so 36 / 12 = 3 boxes. The balance of 2 matches (36 - 12) / 12 for the receipt of
        // 12 base units.
        var rows = Post("GET_POITEMQUERY", party == "" ? a + "','" + b : a, ("BASIS", "G"), ("FROM_DT", "2024-01-01"), ("TO_DT", "2024-01-31"),
            ("PARTY_ID", party));
        // The first row carries the product name of the first item, even before any supplier line.
        Assert.Equal("Rice Basmati", S(rows[0]["PROD_NM"]));
        Assert.Equal(expected, Render(rows, r => S(r["CLR"]) != "",
            r => S(r["PARTY_NM"]) + "=" + N(r["PROD_VAL"]) + " u" + N(r["PO_UNIT"]) + (S(r["CLR"]) != "" ? "" : " b" + N(r["BALUNIT"]))));
        // Category lines (no product id) of two categories make an item each.
        Api.Sql($@"INSERT INTO MST_PROD_CATEGORY (COMPANY_ID, PROD_CAT_ID, PROD_CAT_NM, A_IND) VALUES ('{a}', 'CAT2', 'Spares', 1);
INSERT INTO PO_PO (COMPANY_ID, UNIT_ID, PO_TY_ID, PO_NO, PO_TRN_UID, DISP_SR_NO, PO_DT, VEND_ID, TRN_GS_CAT, STATUS_IND) VALUES
  ('{a}', '1', 'T1', '4', '{a}PO4', 'PO/4', '2024-01-09', 'V2', 'S', 2);
INSERT INTO PO_PO_PROD (COMPANY_ID, UNIT_ID, PO_TY_ID, PO_NO, PO_PROD_UID, INP_ITEM_CAT, PROD_CAT_ID, S_ITEM_NM, VALUE_BASIS, RATE, UOM_ID,
  UOM_CONV_FACTOR_BASE, TOT_PO_UNIT, TOT_PO_RECPT_UNIT, PROD_VAL, STATUS_IND) VALUES
  ('{a}', '1', 'T1', '4', '{a}PO4-1', 2, 'CAT1', 'Flour', 'Q', 10, 'NOS', 1, 4, 0, 40, 2), ('{a}', '1', 'T1', '4', '{a}PO4-2', 2, 'CAT2', 'Bearing', 'Q', 20, 'NOS', 1, 3, 0, 60, 2)");
        // BASIS "S" reports only the category lines, each category as its own item labelled in
        // PRODID, and the grand total is 40 + 60 = 100.
        rows = Post("GET_POITEMQUERY", party == "" ? a + "','" + b : a, ("BASIS", "S"), ("FROM_DT", "2024-01-01"), ("TO_DT", "2024-01-31"), ("PARTY_ID", party));
        Assert.Equal("Raw Material=40 u4 [Property Total=40 u4] [Item Total=40 u4] Spares=60 u3 [Property Total=60 u3] [Item Total=60 u3] [Gr.Total=100 u]",
            Render(rows, r => S(r["CLR"]) != "", r => S(r["CLR"]) != "" ? S(r["PARTY_NM"]) + "=" + N(r["PROD_VAL"]) + " u" + N(r["PO_UNIT"])
                : S(r["PRODID"]) + "=" + N(r["PROD_VAL"]) + " u" + N(r["PO_UNIT"])));
    }
}
