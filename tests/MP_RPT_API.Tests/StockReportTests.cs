/*
 * Checks the stock reports of the MaterialReport endpoint against a fixed set of posted store
 * transactions, comparing each returned row set with figures worked out by hand. The constructor
 * seeds two companies through Seed and raw SQL. Each test then posts a request type with
 * form-style keys through Post, and flattens the JSON rows with Lines or Seq so that a whole
 * report compares as one string or string array. Num normalises cells so that the scale of
 * returned decimals does not matter. Some tests first add current stock, reconciliation or expiry
 * rows through Stock, Recon or Expiry, and these must run before the report is posted.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace MP_RPT_API.Tests;

/// <summary>
/// The stock reports of MaterialReport against hand-checked figures. Every test gets company co
/// (Seed's masters plus major group MG2 "Beverages" over PG2, product P4 "Almond Flakes" in PG1,
/// store short names MAIN/BAR) with these posted lines (qty in base units NOS, P1 bought in BOX of 12):
///   S1 05/01 T1 receipt  P1 36 (3 BOX) 360, P2 10 50, P3 4 80     S1 06/01 T10 receipt P4 2 30
///   S1 10/01 09:00 T2 issue P1 12 120, P2 4 20                   S1 10/01 15:00 T3 return ('J') P1 -6 -60
///   S1 15/01 T4 transfer to S2 P1 12 (1 BOX) 120                 S2 15/01 T5 transfer from S1 P1 12 120
///   S2 08/01 T9 receipt P3 10 200    S2 18/01 T8 issue P1 6 60   S1 20/01 T6 other receipt P2 6 36
///   S1 01/02 T7 receipt P2 5 30 (after the reports' dates)
/// Stock at the end of 31/01 (opening + receipts - issues): S1 P1 36-12+6-12 = 18 (1.5 BOX) 180,
/// S1 P2 10-4+6 = 12 66, S1 P3 4 80, S1 P4 2 30, S2 P1 12-6 = 6 (0.5 BOX) 60, S2 P3 10 200; total 616.
/// Company other ("Zeta Hotel") has S1 12/01 T1 receipt P1 60 (5 BOX) 900, P2 100 700.
/// </summary>
public class StockReportTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets two fresh company ids and its
    /// own data. co is the company most reports are asked about. other only shows up where a
    /// request lists both companies, or where a test checks that its rows stay out.
    /// </summary>
    readonly string co = Seed.Company(), other = Seed.Company();

    /// <summary>
    /// Seeds the masters first, in one SQL batch, and then the postings listed in the class
    /// summary.
    /// </summary>
    public StockReportTests()
    {
        // Moving PG2 under MG2 makes P3 the only product of that major group, so MG2 filters give
        // P3 alone. The CA8 short names are what the item ledger prints, as in "Transfer to BAR".
        // The CASE has no ELSE, so any other store of co gets a NULL CA8.
        Api.Sql($@"INSERT INTO AAMSTM0061 (COMPANY_ID, MAJ_GRP_ID, MAJ_GRP_NM) VALUES ('{co}', 'MG2', 'Beverages');
UPDATE MST_PROD_GROUP SET MAJ_GRP_ID = 'MG2' WHERE COMPANY_ID = '{co}' AND PROD_GR_ID = 'PG2';
INSERT INTO MST_PROD (COMPANY_ID, PROD_ID, PROD_NM1, PROD_NM2, PROD_GR_ID, PROD_SUB_GR_ID, PROD_CAT_ID, PROD_UOM, ZB, SALE_IND)
  VALUES ('{co}', 'P4', 'Almond', 'Flakes', 'PG1', 'SG1', 'CAT1', 'NOS', 'NOS', 2);
UPDATE STR_STORE SET CA8 = CASE STORE_ID WHEN 'S1' THEN 'MAIN' WHEN 'S2' THEN 'BAR' END WHERE COMPANY_ID = '{co}';
UPDATE MST_COMPANY SET COMPANY_NM = 'Zeta Hotel' WHERE COMPANY_ID = '{other}';");
        // Per the class summary, each tuple reads product, unit, quantity in that unit, base units
        // per unit, and value. Here 3 BOX × 12 gives 36 NOS of P1, worth 360.
        Trn(co, "T1", 1, "S1", "Q", "Q1", "2024-01-05", "100000", "V1", ("P1", "BOX", 3, 12, 360), ("P2", "NOS", 10, 1, 50), ("P3", "NOS", 4, 1, 80));
        Trn(co, "T10", 10, "S1", "Q", "Q1", "2024-01-06", "100000", "V1", ("P4", "NOS", 2, 1, 30));
        // T2 at 09:00 and T3 at 15:00 fall on the same day. The cut-off tests rely on these two
        // times lying on either side of the 12:00 TOtime.
        Trn(co, "T2", 2, "S1", "I", "I1", "2024-01-10", "090000", "CC1", ("P1", "NOS", 12, 1, 120), ("P2", "NOS", 4, 1, 20));
        // Indicator J with a negative quantity and value is shown as "Issue Return". It lowers net
        // issues, for example S1 P1 goes 12 - 6 = 6.
        Trn(co, "T3", 3, "S1", "J", "J1", "2024-01-10", "150000", "CC1", ("P1", "NOS", -6, 1, -60));
        // T4, an issue whose cost field is S2, is the transfer out. T5, a receipt in S2 with cost
        // field S1, is its matching transfer in. The reports label them "Transfer to BAR" and
        // "Transfer from MAIN".
        Trn(co, "T4", 4, "S1", "I", "I2", "2024-01-15", "110000", "S2", ("P1", "BOX", 1, 12, 120));
        Trn(co, "T5", 5, "S2", "R", "R2", "2024-01-15", "110000", "S1", ("P1", "BOX", 1, 12, 120));
        // A receipt with an empty cost field is listed as "Other Receipt" in the item ledger.
        Trn(co, "T6", 6, "S1", "R", "R1", "2024-01-20", "120000", "", ("P2", "NOS", 6, 1, 36));
        // T7 falls after every as-on and to-date used below, so those reports exclude it. The
        // current stock row for S1 P2 in Stock() does include it: 12 + 5 = 17, worth 96.
        Trn(co, "T7", 7, "S1", "Q", "Q1", "2024-02-01", "100000", "V1", ("P2", "NOS", 5, 1, 30));
        Trn(co, "T8", 8, "S2", "I", "I1", "2024-01-18", "100000", "CC1", ("P1", "NOS", 6, 1, 60));
        Trn(co, "T9", 9, "S2", "Q", "Q1", "2024-01-08", "100000", "V1", ("P3", "NOS", 10, 1, 200));
        // The other company reuses the id T1. Trn prefixes ids with the company, so the two
        // postings stay distinct.
        Trn(other, "T1", 1, "S1", "Q", "Q1", "2024-01-12", "100000", "V1", ("P1", "BOX", 5, 12, 900), ("P2", "NOS", 100, 1, 700));
    }

    /// <summary>
    /// The transaction id passed to Seed is the company id followed by t. Lines strips co from
    /// cells, which turns it back into T1 and so on. Expiry addresses lines by the same prefixed id
    /// plus a line suffix.
    /// </summary>
    static void Trn(string c, string t, int sno, string store, string ind, string type, string date, string time, string cost,
        params (string, string, decimal, decimal, decimal)[] lines) => Seed.Trn(c, c + t, sno, store, ind, type, date, time, cost, lines);

    /// <summary>Current stock (STR_PROD_STOCK, S1 P2 after T7), reorder settings and store S1 also in group RG2.</summary>
    void Stock() => Api.Sql($@"INSERT INTO STR_PROD_STOCK (COMPANY_ID, STORE_ID, PROD_ID, STOCK_QTY, STOCK_VAL, AVG_RATE, REORDER_GR_ID, REORDER_LEVEL, MIN_REORDER_QTY, MAX_LEVEL) VALUES
  ('{co}', 'S1', 'P1', 18, 180, 10, 'RO1', 24, 0, 60), ('{co}', 'S1', 'P2', 17, 96, 5.647059, 'RO1', 10, 0, 0),
  ('{co}', 'S1', 'P3', 4, 80, 20, NULL, NULL, NULL, NULL), ('{co}', 'S1', 'P4', 2, 30, 15, NULL, NULL, NULL, NULL),
  ('{co}', 'S2', 'P1', 6, 60, 10, NULL, NULL, NULL, NULL), ('{co}', 'S2', 'P3', 10, 200, 20, NULL, NULL, NULL, NULL),
  ('{other}', 'S1', 'P1', 60, 900, 15, NULL, NULL, NULL, NULL), ('{other}', 'S1', 'P2', 100, 700, 7, NULL, NULL, NULL, NULL);
INSERT INTO AASTRM0101 (COMPANY_ID, REORDER_GR_ID, REORDER_GR_NM, SHRT_NM) VALUES ('{co}', 'RO1', 'Fast moving', 'FAST');
INSERT INTO AASTRM0041 (COMPANY_ID, STR_GR_ID, STR_GR_NM) VALUES ('{co}', 'RG2', 'Second Group');
INSERT INTO AASTRM0042 (COMPANY_ID, STORE_ID, STR_GR_ID) VALUES ('{co}', 'S1', 'RG2');");

    /// <summary>
    /// Builds the form body of one MaterialReport request and returns the parsed answer. It is null
    /// when a report fails, as the last test asserts.
    /// </summary>
    JsonNode Post(string reqType, params (string key, string value)[] keys)
    {
        // Every request carries REQTYPE, COMPID and USERID. The test's keys are applied after
        // these, in order, so a later key replaces an earlier one. Matrix uses this to send its
        // own COMPID, and StockSummaryFilters uses it to replace ddlnegativeStock.
        var body = new Dictionary<string, string> { ["REQTYPE"] = reqType, ["COMPID"] = co, ["USERID"] = "U1" };
        foreach (var (key, value) in keys) body[key] = value;
        return Api.Post("MaterialReport", body);
    }

    /// <summary>A cell as text, numbers without trailing zeros (1.5000 is 1.5).</summary>
    static string Num(JsonNode n)
    {
        // A missing column gives an empty cell, so it reads as nothing between two pipes.
        if (n == null) return "";
        // String values are taken raw, which avoids the quotes ToJsonString would add. Numbers and
        // other nodes are read as their JSON text.
        string s = n is JsonValue v && v.TryGetValue(out string t) ? t : n.ToJsonString();
        // Anything that parses as a decimal is printed with up to six decimals and no trailing
        // zeros: "120.00" becomes 120 and 5.647059 stays as it is. Names and dates such as
        // "25/01/2024" don't parse and pass through unchanged.
        return decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal d) ? d.ToString("0.######", CultureInfo.InvariantCulture) : s;
    }

    /// <summary>
    /// Joins the chosen columns of each row with '|'. Removing co turns a prefixed id such as co +
    /// "T5" into T5. The other company's prefix is not removed.
    /// </summary>
    string[] Lines(IEnumerable<JsonNode> rows, params string[] keys) =>
        rows.Select(r => string.Join("|", keys.Select(k => Num(r[k]))).Replace(co, "")).ToArray();

    /// <summary>Rows as "id:value" (data rows; only "id" when dataValue is false) or "label:value" (total rows).</summary>
    static string Seq(JsonNode rows, string idKey, string labelKey, string valKey, bool dataValue = true) =>
        string.Join(",", rows.AsArray().Select(r => Num(r[idKey]) != ""
            ? Num(r[idKey]) + (dataValue ? ":" + Num(r[valKey]) : "") : Num(r[labelKey]) + ":" + Num(r[valKey])));

    // ---- Stock summary: GET_STOCK_SUMMARY_GRID ----

    [Fact]
    public void StockSummaryAsOnADate()
    {
        // Report type 2 is stock as on FrmDate. Group 1 and sort 1 give rows by store name, then
        // by product id.
        JsonNode rows = Post("GET_STOCK_SUMMARY_GRID", ("FrmDate", "31/01/2024"), ("ddlReportType", "2"), ("ddlGroupBy", "1"),
            ("ddlSortBy", "1"), ("ddlnegativeStock", "0"), ("ddlIncludeZeroStock", "0"));
        // P1 is shown in BOX: 18 NOS / 12 = 1.5 at a rate of 180 / 1.5 = 120. P2's rate is 66 / 12
        // = 5.5. DISP_SRNO and TRN_QTY pair S1 P1 with T1 and its 36 NOS, even though T3 and T4
        // come later. They pair S2 P1 with the transfer in T5, not the issue T8.
        Assert.Equal(new[]
        {
            "Bar Store|Rice Basmati|Box|0.5|120|60|T5|12", "Bar Store|Apple Juice|Nos|10|20|200|T9|10",
            "Main Store|Rice Basmati|Box|1.5|120|180|T1|36", "Main Store|Sugar White|Nos|12|5.5|66|T6|6",
            "Main Store|Apple Juice|Nos|4|20|80|T1|4", "Main Store|Almond Flakes|Nos|2|15|30|T10|2", "|Gr.Total||||616||"
        }, Lines(rows.AsArray(), "STORE_NM", "CPRODNM", "CUOM", "SQTY", "SRATE", "SVAL", "DISP_SRNO", "TRN_QTY"));
    }

    // S1 P1 on 10/01: 36 before the day, -12 at 09:00, +6 at 15:00.
    [Theory]
    [InlineData("1", "2.5|300")] // no cut-off: the whole day
    [InlineData("2", "2.5|300")] // '999999': after the day's last posting
    [InlineData("3", "2|240")]   // up to TOtime 12:00
    [InlineData("4", "3|360")]   // '0': before the day's first posting
    public void StockSummaryReportTypeIsTheCutOff(string type, string expected)
    {
        // S1 P1 on the day of T2 and T3 only. TOtime matters for type 3 alone. That cut-off keeps
        // T2 but not T3: 36 - 12 = 24 NOS = 2 BOX, worth 360 - 120 = 240.
        JsonNode rows = Post("GET_STOCK_SUMMARY_GRID", ("FrmDate", "10/01/2024"), ("ddlReportType", type), ("TOtime", "12:00"),
            ("ddlGroupBy", "1"), ("ddlnegativeStock", "0"), ("ddlStoreCC", "S1"), ("chkprod", "P1"));
        // One data row comes back, followed by a total row whose only filled cell is SVAL. So the
        // expected total is "|" plus the value.
        Assert.Equal(new[] { expected, "|" + expected.Split('|')[1] }, Lines(rows.AsArray(), "SQTY", "SVAL"));
    }

    /// <summary>
    /// Group 1 is flat, 2 is by major group, 3 by product group, and 4 by sub-group inside product
    /// group, giving two total rows per group. Sort 1 orders by product id. Sort 2 orders by name:
    /// Almond, Apple, Rice, Sugar, which is P4, P3, P1, P2.
    /// </summary>
    [Theory]
    [InlineData("1", "1", "P1:180,P2:66,P3:80,P4:30,Gr.Total:356")]
    [InlineData("1", "2", "P4:30,P3:80,P1:180,P2:66,Gr.Total:356")]
    [InlineData("2", "1", "P3:80,Maj.Grp.Total:80,P1:180,P2:66,P4:30,Maj.Grp.Total:276,Gr.Total:356")]
    [InlineData("2", "2", "P3:80,Maj.Grp.Total:80,P4:30,P1:180,P2:66,Maj.Grp.Total:276,Gr.Total:356")]
    [InlineData("3", "1", "P3:80,Prod.Grp.Total:80,P1:180,P2:66,P4:30,Prod.Grp.Total:276,Gr.Total:356")]
    [InlineData("3", "2", "P3:80,Prod.Grp.Total:80,P4:30,P1:180,P2:66,Prod.Grp.Total:276,Gr.Total:356")]
    [InlineData("4", "1", "P3:80,Prod.Sub.Grp.Total:80,Prod.Grp.Total:80,P1:180,P2:66,P4:30,Prod.Sub.Grp.Total:276,Prod.Grp.Total:276,Gr.Total:356")]
    [InlineData("4", "2", "P3:80,Prod.Sub.Grp.Total:80,Prod.Grp.Total:80,P4:30,P1:180,P2:66,Prod.Sub.Grp.Total:276,Prod.Grp.Total:276,Gr.Total:356")]
    public void StockSummaryGroupingsAndSorts(string groupBy, string sortBy, string expected)
    {
        // Only store S1, so the grand total is 180 + 66 + 80 + 30 = 356. P3, the only S1 product
        // of MG2 and PG2, forms the first group at 80, and the rest total 276.
        JsonNode rows = Post("GET_STOCK_SUMMARY_GRID", ("FrmDate", "31/01/2024"), ("ddlReportType", "2"), ("ddlGroupBy", groupBy),
            ("ddlSortBy", sortBy), ("ddlnegativeStock", "0"), ("ddlStoreCC", "S1"));
        Assert.Equal(expected, Seq(rows, "PROD_ID", "CPRODNM", "SVAL"));
    }

    [Theory]
    [InlineData("ddlStoreCC1", "S2", "P1:60,P3:200,Gr.Total:260")]
    [InlineData("ddlGroupCCStore", "RG3", "P1:60,P3:200,Gr.Total:260")] // store group of S2 only
    [InlineData("ddlMajoreGroup", "MG2", "P3:200,P3:80,Gr.Total:280")]
    [InlineData("ddlproductGroup", "PG1", "P1:60,P1:180,P2:66,P4:30,Gr.Total:336")]
    [InlineData("ddlnegativeStock", "", "P1:60,P3:200,P1:180,P2:66,P3:80,P4:30,Gr.Total:616")] // blank: no negative-stock filter
    public void StockSummaryFilters(string key, string value, string expected)
    {
        // S2 alone is put into group RG3 for this test, so the store-group filter has a group
        // holding S2 only.
        Api.Sql($"INSERT INTO AASTRM0042 (COMPANY_ID, STORE_ID, STR_GR_ID) VALUES ('{co}', 'S2', 'RG3')");
        // The test's key comes last, so the blank ddlnegativeStock case replaces the "0" sent
        // before it. MG2 gives P3 in both stores, 200 + 80 = 280. PG1 gives 60 + 180 + 66 + 30 =
        // 336.
        JsonNode rows = Post("GET_STOCK_SUMMARY_GRID", ("FrmDate", "31/01/2024"), ("ddlReportType", "2"), ("ddlGroupBy", "1"),
            ("ddlSortBy", "1"), ("ddlnegativeStock", "0"), (key, value));
        Assert.Equal(expected, Seq(rows, "PROD_ID", "CPRODNM", "SVAL"));
    }

    // Type 5: reorder columns from STR_PROD_STOCK (P1: 18 at level 24, max 60; P2: 17 at level 10), items below level only.
    [Fact]
    public void StockSummaryReorderItemsInBoxesAndNos()
    {
        // Report type 5 reads its reorder columns from STR_PROD_STOCK, so Stock() must run first.
        Stock();
        // ddlReorderItems 2 keeps only the items below their level. ddlDecimalsBaseUnits 1 adds
        // the split into whole units and base units.
        JsonNode rows = Post("GET_STOCK_SUMMARY_GRID", ("FrmDate", "31/01/2024"), ("ddlReportType", "5"), ("ddlGroupBy", "1"),
            ("ddlnegativeStock", "0"), ("ddlStoreCC", "S1"), ("ddlDecimalsBaseUnits", "1"), ("ddlReorderItems", "2"));
        // 1.5 BOX splits into 1 BOX and 6 Nos. The reorder level is 24 / 12 = 2 BOX, the
        // difference is 1.5 - 2 = -0.5, the maximum is 60 / 12 = 5, and the order is 5 - 1.5 =
        // 3.5. The total row fills only REORDERSVAL.
        Assert.Equal(new[] { "P1|1.5|1|Nos|6|FAST|2|-0.5|5|3.5|red|180", "|||||||||||180" }, Lines(rows.AsArray(), "PROD_ID", "SQTY",
            "SQTYSTR1", "BUOM", "SQTYSTR2", "REORDERGROUP", "REORDERLVL", "REORDERDIFF", "MAXQTY", "ORDERQTY", "COLRE", "REORDERSVAL"));
        // By major group (2) and by product group (3), the group and grand totals are reorder values too.
        foreach (string groupBy in new[] { "2", "3" })
            Assert.Equal(new[] { "P1|180", "|180", "|180" }, Lines(Post("GET_STOCK_SUMMARY_GRID", ("FrmDate", "31/01/2024"), ("ddlReportType", "5"),
                ("ddlGroupBy", groupBy), ("ddlnegativeStock", "0"), ("ddlStoreCC", "S1"), ("ddlReorderItems", "2")).AsArray(), "PROD_ID", "REORDERSVAL"));
        // All items of the group: P2 is above its level (17 - 10), and P4, put in RO1 with no reorder level, is listed red.
        Api.Sql($"UPDATE STR_PROD_STOCK SET REORDER_GR_ID = 'RO1' WHERE COMPANY_ID = '{co}' AND STORE_ID = 'S1' AND PROD_ID = 'P4'");
        // P2's difference is 17 - 10 = 7, taken from STR_PROD_STOCK's current 17, while its value
        // of 66 is as on the date. With MAX_LEVEL 0 it gets no order quantity. P3 has no reorder
        // group and is left out, so the total is 180 + 66 + 30 = 276.
        Assert.Equal(new[] { "P1|2|-0.5|3.5|red|180", "P2|10|7||green|66", "P4||||red|30", "|||||276" }, Lines(Post("GET_STOCK_SUMMARY_GRID",
            ("FrmDate", "31/01/2024"), ("ddlReportType", "5"), ("ddlGroupBy", "1"), ("ddlnegativeStock", "0"), ("ddlStoreCC", "S1")).AsArray(),
            "PROD_ID", "REORDERLVL", "REORDERDIFF", "ORDERQTY", "COLRE", "REORDERSVAL"));
    }

    // ---- Stock ledger summary: GET_STOCK_LEDGERSUMMARY_GRID (10/01 to 31/01) ----

    [Fact]
    public void LedgerSummaryOpeningReceiptsIssuesClosing()
    {
        // TOTALRECEIPTS is the value received and TOTAL the net issue value. For S1 P1 that is 120
        // - 60 + 120 = 180. The grand totals are opening 360 + 50 + 200 + 80 + 30 = 720, receipts
        // 120 + 36 = 156, and issues 60 + 180 + 20 = 260. S2 P3's opening of 10 comes from T9,
        // which is before the from-date.
        JsonNode rows = Post("GET_STOCK_LEDGERSUMMARY_GRID", ("FrmDate", "10/01/2024"), ("ToDate", "31/01/2024"), ("ddlGroupBy", "1"),
            ("ddlSortBy", "1"), ("ddlStoreCC", "S1,S2"), ("TotalAmount", "2"));
        // P1 in S1: 3 BOX - (issue 1 - return 0.5 + transfer out 1) = 1.5; in S2: 0 + transfer in 1 - issue 0.5 = 0.5.
        Assert.Equal(new[]
        {
            "Rice Basmati|Bar Store||||1|0.5|||0.5|0.5|60|120|60", "Rice Basmati|Main Store|3|360|||1|0.5|1|1.5|1.5|180||180",
            "Sugar White|Main Store|10|50|6||4|||4|12|66|36|20", "Apple Juice|Bar Store|10|200|||||||10|200||",
            "Apple Juice|Main Store|4|80|||||||4|80||", "Almond Flakes|Main Store|2|30|||||||2|30||", "Gr.Total|||720||||||||616|156|260"
        }, Lines(rows.AsArray(), "CPRODNM", "STORE_NM", "SQTY", "SVAL", "RQ", "SIQ", "IQ", "ITQ", "SOQ", "TOTALISSUED", "C_QTY", "C_VAL",
            "TOTALRECEIPTS", "TOTAL"));
        // ddlStoreCC1 "ALL" is every store, and ddlGroupByMajore alone keeps its major group (MG2: P3).
        foreach (var (key, value, expected) in new[] { ("ddlStoreCC1", "ALL", "P1:60,P1:180,P2:66,P3:200,P3:80,P4:30,Gr.Total:616"),
            ("ddlGroupByMajore", "MG2", "P3:200,P3:80,Gr.Total:280") })
            Assert.Equal(expected, Seq(Post("GET_STOCK_LEDGERSUMMARY_GRID", ("FrmDate", "10/01/2024"), ("ToDate", "31/01/2024"), ("ddlGroupBy", "1"),
                ("ddlSortBy", "1"), ("TotalAmount", "2"), (key, value)), "PROD_ID", "CPRODNM", "C_VAL"));
    }

    /// <summary>
    /// Every group level here is labelled "Total", and group 4 writes one total per group rather
    /// than two. Under ddlGroupBy 3, the two sort keys give the orders that groups 2 and 4 give for
    /// the opposite key.
    /// </summary>
    [Theory]
    [InlineData("1", "1", "P1:180,P2:66,P3:80,P4:30,Gr.Total:356")]
    [InlineData("1", "2", "P4:30,P3:80,P1:180,P2:66,Gr.Total:356")]
    [InlineData("2", "1", "P3:80,Total:80,P1:180,P2:66,P4:30,Total:276,Gr.Total:356")]
    [InlineData("2", "2", "P3:80,Total:80,P4:30,P1:180,P2:66,Total:276,Gr.Total:356")]
    [InlineData("3", "1", "P3:80,Total:80,P4:30,P1:180,P2:66,Total:276,Gr.Total:356")]
    [InlineData("3", "2", "P3:80,Total:80,P1:180,P2:66,P4:30,Total:276,Gr.Total:356")]
    [InlineData("4", "1", "P3:80,Total:80,P1:180,P2:66,P4:30,Total:276,Gr.Total:356")]
    [InlineData("4", "2", "P3:80,Total:80,P4:30,P1:180,P2:66,Total:276,Gr.Total:356")]
    public void LedgerSummaryGroupingsAndSorts(string groupBy, string sortBy, string expected)
    {
        // Only S1, with closing values in C_VAL, so the grand total is 356.
        JsonNode rows = Post("GET_STOCK_LEDGERSUMMARY_GRID", ("FrmDate", "10/01/2024"), ("ToDate", "31/01/2024"), ("ddlGroupBy", groupBy),
            ("ddlSortBy", sortBy), ("ddlStoreCC", "S1"), ("TotalAmount", "2"));
        Assert.Equal(expected, Seq(rows, "PROD_ID", "CPRODNM", "C_VAL"));
    }

    // Report type 5 and 6 split quantities into whole BOX and a row of the remaining NOS.
    [Fact]
    public void LedgerSummaryWholeUnitsAndRemainder()
    {
        // Only S1 and P1. Type 6 writes whole BOX in one row and the leftover NOS in the next.
        JsonNode rows = Post("GET_STOCK_LEDGERSUMMARY_GRID", ("FrmDate", "10/01/2024"), ("ToDate", "31/01/2024"), ("ddlGroupBy", "1"),
            ("ddlSortBy", "1"), ("ddlStoreCC", "S1"), ("hddlchkprod_1", "P1"), ("ddlReportType", "6"));
        // Opening 36 NOS = 3 BOX. The issue is 1 BOX, and the 6 NOS return makes no whole BOX, so
        // ITQ is 0 with 6 in the Nos row. Net issued is 1 - 0.5 + 1 = 1.5, shown as 1 BOX plus 6
        // NOS, and closing is the same. Only the first two rows are compared.
        Assert.Equal(new[] { "Rice Basmati|Box|3|1|0|1|1|1", "|Nos|||6||6|6" },
            Lines(rows.AsArray().Take(2), "CPRODNM", "CUOM", "SQTY", "IQ", "ITQ", "SOQ", "TOTALISSUED", "C_QTY"));
    }

    // ---- Item stock ledger: GET_ITEM_STOCK_LEDGER ----

    [Fact]
    public void ItemLedgerRunningBalance()
    {
        // In this report TOtime carries the to-date. Rows with an empty PARTICULARS are dropped
        // before comparing. Balances run per product: P1 goes 3 → 2 → 2.5 → 1.5 BOX, and P2 goes
        // 10 → 6 → 12 with value 50 → 30 → 66. The summary gives opening 80 + 360 + 50 + 30 = 520,
        // receipts 36 (T6 only), issues 120 - 60 + 120 + 20 = 200, and closing 356.
        JsonNode rows = Post("GET_ITEM_STOCK_LEDGER", ("FrmDate", "10/01/2024"), ("TOtime", "31/01/2024"), ("ddlStoreCC", "S1"), ("ddlSortBy", "1"));
        Assert.Equal(new[]
        {
            "Opening Stock||||||4|80", "Closing Stock/Total||||||4|80",
            "Opening Stock||||||3|360", "Issue|T2|||1|120|2|240", "Issue Return|T3|||-0.5|-60|2.5|300",
            "Transfer to BAR|T4|||1|120|1.5|180", "Closing Stock/Total||||1.5|180|1.5|180",
            "Opening Stock||||||10|50", "Issue|T2|||4|20|6|30", "Other Receipt|T6|6|36|||12|66", "Closing Stock/Total||6|36|4|20|12|66",
            "Opening Stock||||||2|30", "Closing Stock/Total||||||2|30",
            "Summary :|||||||", "Opening Stock Total Value|||||||520", "Receipt Total Value|||36||||",
            "Issue Total Value|||||200||", "Closing Total Stock Value|||||||356"
        }, Lines(rows.AsArray().Where(r => Num(r["PARTICULARS"]) != ""), "PARTICULARS", "DISP_SRNO", "RECEIPT_QTY",
            "RECEPITEVALUE", "ISSUE_QTY", "ISSUEVALUE", "SQTY", "SVAL"));
    }

    // The opening is the stock before the from-date's first posting (cut-off '0'); that day's postings follow it.
    [Fact]
    public void ItemLedgerOpensBeforeTheFirstPostingOfTheDay()
    {
        // The from-date and to-date are both the day of T2 and T3. The filter keeps only the four
        // kinds of rows compared, leaving out the summary lines.
        JsonNode rows = Post("GET_ITEM_STOCK_LEDGER", ("FrmDate", "10/01/2024"), ("TOtime", "10/01/2024"), ("ddlStoreCC", "S1"),
            ("hddlchkprod_1", "P1"));
        Assert.Equal(new[] { "Opening Stock||3|360", "Issue|T2|2|240", "Issue Return|T3|2.5|300", "Closing Stock/Total||2.5|300" },
            Lines(rows.AsArray().Where(r => Num(r["PARTICULARS"]) is "Opening Stock" or "Issue" or "Issue Return" or "Closing Stock/Total"),
                "PARTICULARS", "DISP_SRNO", "SQTY", "SVAL"));
    }

    /// <summary>
    /// Each product has exactly one "Opening Stock" row, so the product order is read off those
    /// rows. MG2's P3 leads in both cases. Sort 2 then orders by name: P4 Almond, P1 Rice, P2
    /// Sugar.
    /// </summary>
    [Theory]
    [InlineData("1", "1", "P3,P1,P2,P4")] // by major group and product id
    [InlineData("2", "1", "P3,P4,P1,P2")] // by major group, group, sub-group, store and name
    public void ItemLedgerSortAndGrouping(string sortBy, string groupBy, string expected)
    {
        // ddlGroupBy is sent, but it is the same in both cases, so only ddlSortBy changes the
        // order.
        JsonNode rows = Post("GET_ITEM_STOCK_LEDGER", ("FrmDate", "10/01/2024"), ("TOtime", "31/01/2024"), ("ddlStoreCC", "S1"),
            ("ddlSortBy", sortBy), ("ddlGroupBy", groupBy));
        Assert.Equal(expected, string.Join(",", rows.AsArray().Where(r => Num(r["PARTICULARS"]) == "Opening Stock").Select(r => Num(r["PROD_ID"]))));
    }

    [Fact]
    public void ItemLedgerOfAllStores()
    {
        // Store order isn't fixed by the request, so the opening rows are sorted before comparing.
        // S2's opening is 0 because its only P1 receipt, T5, falls inside the period.
        JsonNode rows = Post("GET_ITEM_STOCK_LEDGER", ("FrmDate", "10/01/2024"), ("TOtime", "31/01/2024"), ("ddlStoreCC1", "ALL"),
            ("hddlchkprod_1", "P1"));
        Assert.Equal(new[] { "S1|3|360", "S2|0|0" }, Lines(rows.AsArray().Where(r => Num(r["PARTICULARS"]) == "Opening Stock"),
            "STORE_ID", "SQTY", "SVAL").OrderBy(x => x, StringComparer.Ordinal));
        // S2's postings, in order: T5 brings 1 BOX, and T8 takes 6 NOS = 0.5, leaving 0.5.
        Assert.Equal(new[] { "Transfer from MAIN|T5|1||1", "Issue|T8||0.5|0.5" }, Lines(rows.AsArray().Where(r => Num(r["STORE_ID"]) == "S2"
            && Num(r["DISP_SRNO"]) != ""), "PARTICULARS", "DISP_SRNO", "RECEIPT_QTY", "ISSUE_QTY", "SQTY"));
    }

    // ---- High-value stock: GET_HIGH_VALUE_STOCK_ITEMS (as on 31/01; TPV = value of the product over all rows) ----

    [Fact]
    public void HighValueItemsAboveTheThreshold()
    {
        // TPV sums a product over both stores: P1 180 + 60 = 240 and P3 200 + 80 = 280. P2 (66)
        // and P4 (30) fall under the threshold of 100. The property total is 240 + 280 = 520, and
        // P3 is listed before P1.
        JsonNode rows = Post("GET_HIGH_VALUE_STOCK_ITEMS", ("COMP_ID", co), ("FROM_DT", "2024-01-31"), ("GROUPBY", "0"),
            ("PROPERTYGROUP", "1"), ("HIGH_VALUE", "100"));
        // With dataValue false, data rows give only the product id, and total rows give their
        // label and SVAL.
        Assert.Equal("P3,P3,P1,P1,Property.Total:520,Gr.Total:520", Seq(rows, "PROD_ID", "CUOM", "SVAL", false));
        // The first four rows are sorted before comparing, so their order within a product doesn't
        // matter.
        Assert.Equal(new[] { "P1|Bar Store|0.5|60|240", "P1|Main Store|1.5|180|240", "P3|Bar Store|10|200|280", "P3|Main Store|4|80|280" },
            Lines(rows.AsArray().Take(4), "PROD_ID", "STORE_NM", "SQTY", "SVAL", "TPV").OrderBy(x => x, StringComparer.Ordinal));
    }

    // Two properties; TPV P1 180+60+900, P2 66+700, P3 280 (P4 30 is under 250).
    [Theory]
    [InlineData("0", "P1,P1,P2,P3,P3,Property.Total:586,P1,P2,Property.Total:1600,Gr.Total:2186",
        "P1,P1,P1,P2,P2,P3,P3,Gr.Total:2186")]
    [InlineData("1", "P3,P3,Prod.Grp.Total:280,P1,P1,P2,Prod.Grp.Total:306,Property.Total:586,P1,P2,Prod.Grp.Total:1600,Property.Total:1600,Gr.Total:2186",
        "P3,P3,Prod.Grp.Total:280,P1,P1,P2,P1,P2,Prod.Grp.Total:1906,Gr.Total:2186")]
    [InlineData("2", "P3,P3,Major.Grp.Total:280,P1,P1,P2,Major.Grp.Total:306,Property.Total:586,P1,P2,Major.Grp.Total:1600,Property.Total:1600,Gr.Total:2186",
        "P3,P3,Major.Grp.Total:280,P1,P1,P2,P1,P2,Major.Grp.Total:1906,Gr.Total:2186")]
    [InlineData("3", "P1,P3,CC Store.Total:260,P1,P2,P3,CC Store.Total:326,Property.Total:586,P1,P2,CC Store.Total:1600,Property.Total:1600,Gr.Total:2186",
        "P1,P3,CC Store.Total:260,P1,P2,P3,P1,P2,CC Store.Total:1926,Gr.Total:2186")]
    public void HighValueGroupingsPerProperty(string groupBy, string expected, string withoutPropertyGroup)
    {
        // The property totals are 180 + 60 + 66 + 200 + 80 = 586 for co and 900 + 700 = 1600 for
        // other, 2186 in all. By product group, co splits into PG2 280 and PG1 306. Without
        // property grouping, both companies' PG1 rows form one group of 306 + 1600 = 1906. Both
        // Main Store groups likewise merge into 326 + 1600 = 1926.
        JsonNode rows = Post("GET_HIGH_VALUE_STOCK_ITEMS", ("COMP_ID", co + "," + other), ("FROM_DT", "2024-01-31"), ("GROUPBY", groupBy),
            ("PROPERTYGROUP", "1"), ("HIGH_VALUE", "250"));
        Assert.Equal(expected, Seq(rows, "PROD_ID", "CUOM", "SVAL", false));
        // Without property grouping, rows are not sorted by company first and no property totals are written.
        Assert.Equal(withoutPropertyGroup, Seq(Post("GET_HIGH_VALUE_STOCK_ITEMS", ("COMP_ID", co + "," + other),
            ("FROM_DT", "2024-01-31"), ("GROUPBY", groupBy), ("HIGH_VALUE", "250")), "PROD_ID", "CUOM", "SVAL", false));
    }

    /// <summary>
    /// With no HIGH_VALUE key, P2 and P4 are listed too, so no threshold applies. A sub-group range
    /// is written "SG1-SG2" and here covers all stock, 616. STORE S2 gives 200 + 60 = 260.
    /// </summary>
    [Theory]
    [InlineData("PROD_MAJ_GROUP", "MG2", "P3,P3,Gr.Total:280")]
    [InlineData("PROD_GROUP", "PG1", "P1,P1,P2,P4,Gr.Total:336")]
    [InlineData("PROD_SUB_GROUP", "SG1-SG2", "P3,P3,P1,P1,P2,P4,Gr.Total:616")]
    [InlineData("STORE", "S2", "P3,P1,Gr.Total:260")]
    public void HighValueFilters(string key, string value, string expected)
    {
        JsonNode rows = Post("GET_HIGH_VALUE_STOCK_ITEMS", ("COMP_ID", co), ("FROM_DT", "2024-01-31"), ("GROUPBY", "0"), (key, value));
        Assert.Equal(expected, Seq(rows, "PROD_ID", "CUOM", "SVAL", false));
    }

    // ---- Stock queries by item and by store: current stock of STR_PROD_STOCK ----

    [Fact]
    public void ItemAndStoreQueriesOverTwoProperties()
    {
        // These queries read current stock, so Stock() runs first.
        Stock();
        // P1 is found by its full name. co holds 6 NOS = 0.5 BOX worth 60 in S2 and 1.5 BOX worth
        // 180 in S1, both at 120 per BOX. other holds 5 BOX worth 900 at 180. The property total
        // is 2 BOX worth 240, and the grand total is 7 worth 1140.
        JsonNode items = Post("GET_ITEMSTOREDQUERIES", ("COMP_ID", co + "," + other), ("ITEM_NM", "Rice Basmati"), ("STORE", "All"));
        Assert.Equal(new[]
        {
            "Box|Bar Store|0.5|120|60", "Box|Main Store|1.5|120|180", "Property.Total||2||240",
            "Box|Main Store|5|180|900", "Property.Total||5||900", "Gr.Total||7||1140"
        }, Lines(items.AsArray(), "CUOM", "STORE_NM", "SQTY", "SRATE", "STOCK_VAL"));
        // S1 is in two store groups and still counted once.
        JsonNode stores = Post("GET_STORESUMMARYDQUERIES", ("COMP_ID", co + "," + other));
        // Main Store sums to 180 + 96 + 80 + 30 = 386. It uses P2's current 96, which includes T7,
        // not the 66 it had as on the date. The grand total is 646 + 1600 = 2246.
        Assert.Equal(new[] { "Bar Store|260", "Main Store|386", "Property.Total|646", "Main Store|1600", "Property.Total|1600", "Grand.Total|2246" },
            Lines(stores.AsArray(), "STORE_NM", "STOCK_VAL"));
    }

    [Fact]
    public void ItemQueryOfAStoreAndStoreQueryOfAGroup()
    {
        // Stock() has to run before both queries, as they read current stock.
        Stock();
        // STORE S2 limits the item query to that store.
        Assert.Equal(new[] { "Box|Bar Store|0.5|120|60", "Gr.Total||0.5||60" }, Lines(Post("GET_ITEMSTOREDQUERIES", ("COMP_ID", co),
            ("ITEM_NM", "Rice Basmati"), ("STORE", "S2")).AsArray(), "CUOM", "STORE_NM", "SQTY", "SRATE", "STOCK_VAL"));
        // STORE_ID can name a store group. RG2 holds only S1, giving 386.
        Assert.Equal(new[] { "Main Store|386", "Grand.Total|386" }, Lines(Post("GET_STORESUMMARYDQUERIES", ("COMP_ID", co),
            ("STORE_ID", "RG2")).AsArray(), "STORE_NM", "STOCK_VAL"));
        // A product with no second name keeps its name and is found by it.
        Api.Sql($"UPDATE MST_PROD SET PROD_NM2 = NULL WHERE COMPANY_ID = '{co}' AND PROD_ID = 'P4'");
        // With PROD_NM2 NULL, P4's name is just "Almond", and the query finds it by that.
        Assert.Equal(new[] { "Almond|Nos|Main Store|30", "|Gr.Total||30" }, Lines(Post("GET_ITEMSTOREDQUERIES", ("COMP_ID", co),
            ("ITEM_NM", "Almond")).AsArray(), "CPRODNM", "CUOM", "STORE_NM", "STOCK_VAL"));
    }

    // ---- Stock value matrix: GET_STOCKSUMDYNAMIC (headers) and GET_STOCKVALUE; S2 holds only PG2 ----

    string[] Matrix(string companies, string dind, string date, string groupBy, out string headers)
    {
        // Both requests take the same keys, and this COMPID replaces the one Post adds. The header
        // rows decide the value columns.
        var keys = new[] { ("COMPID", companies), ("DIND", dind), ("SDATE", date), ("GROUP_BY", groupBy) };
        JsonArray head = Post("GET_STOCKSUMDYNAMIC", keys).AsArray();
        headers = string.Join(",", head.Select(h => Num(h["HEADER_ID"]) + "=" + Num(h["HEADER_NM"])));
        // Each HEADER_ID is also the key of a value column. STORE_NM comes first and TOTAL last.
        string[] cols = head.Select(h => Num(h["HEADER_ID"])).Prepend("STORE_NM").Append("TOTAL").ToArray();
        return Lines(Post("GET_STOCKVALUE", keys).AsArray(), cols);
    }

    [Fact]
    public void StockValueMatrixOfTwoProperties()
    {
        Stock();
        // DIND 0 reads current stock. The two companies are joined with "','" here, not with the
        // plain comma other reports take.
        string[] rows = Matrix(co + "','" + other, "0", "", "1", out string headers);
        Assert.Equal("PG2=Beverage,PG1=Food", headers);
        // co's Main Store has PG2 80, and PG1 180 + 96 + 30 = 306. other's Main Store has PG1 900
        // + 700 = 1600. The grand row is 280, 1906 and 2186.
        Assert.Equal(new[] { "Bar Store|200||200", "Main Store|80|306|386", "Prop Total|280|306|586", "Main Store||1600|1600",
            "Prop Total||1600|1600", "Gr Total|280|1906|2186" }, rows);
    }

    /// <summary>
    /// DIND 1 values stock as on SDATE. On the day of T2, S1's PG1 is P1 30 NOS worth 300, P2 worth
    /// 30, and P4 30, which makes 360. The PG3 column appears only once T11 has posted, and CC1
    /// shows as Kitchen.
    /// </summary>
    [Theory]
    [InlineData("0", "", "3", "MG2=Beverages,MG1=Consumables", "Bar Store|200||200,Main Store|80|306|386,Prop Total|280|306|586,Gr Total|280|306|586")]
    [InlineData("1", "2024-01-10", "1", "PG2=Beverage,PG1=Food", "Bar Store|200||200,Main Store|80|360|440,Prop Total|280|360|640,Gr Total|280|360|640")]
    [InlineData("1", "2024-01-12", "1", "PG3=Spices,PG2=Beverage,PG1=Food", "Bar Store||200||200,Kitchen|25|||25,Main Store||80|360|440,Prop Total|25|280|360|665,Gr Total|25|280|360|665")]
    public void StockValueMatrixByMajorGroupAndAsOnADate(string dind, string date, string groupBy, string headers, string expected)
    {
        // Current stock must be present before the matrix is read.
        Stock();
        // The kitchen got 10 pepper (PG3) worth 25 on 12/01 and has none today.
        Api.Sql($@"INSERT INTO MST_PROD_GROUP (COMPANY_ID, PROD_GR_ID, PROD_GR_NM, MAJ_GRP_ID) VALUES ('{co}', 'PG3', 'Spices', 'MG1');
INSERT INTO MST_PROD (COMPANY_ID, PROD_ID, PROD_NM1, PROD_GR_ID, PROD_UOM, ZB) VALUES ('{co}', 'P5', 'Pepper', 'PG3', 'NOS', 'NOS');
INSERT INTO STR_STORE_PROD_GROUP (COMPANY_ID, STORE_ID, APPL_PROD_GR_ID, A_IND) VALUES ('{co}', 'CC1', 'PG3', 1);
INSERT INTO STR_PROD_STOCK (COMPANY_ID, STORE_ID, PROD_ID, STOCK_QTY, STOCK_VAL) VALUES ('{co}', 'CC1', 'P5', 0, 0);");
        // T11 puts 10 P5 worth 25 into CC1. CC1's STR_PROD_STOCK row holds 0, so under DIND 0 the
        // major-group case shows no Kitchen row.
        Trn(co, "T11", 11, "CC1", "Q", "Q1", "2024-01-12", "100000", "V1", ("P5", "NOS", 10, 1, 25));
        Assert.Equal(expected.Split(','), Matrix(co, dind, date, groupBy, out string head));
        Assert.Equal(headers, head);
    }

    [Fact]
    public void StockValueMatrixWithoutStock()
    {
        // This company gets no postings or stock. Both requests must answer with an empty array,
        // not null.
        string empty = Seed.Company();
        Assert.Empty(Post("GET_STOCKSUMDYNAMIC", ("COMPID", empty), ("DIND", "0"), ("GROUP_BY", "1")).AsArray());
        Assert.Empty(Post("GET_STOCKVALUE", ("COMPID", empty), ("DIND", "0"), ("GROUP_BY", "1")).AsArray());
    }

    // ---- Physical stock reconciliation: GET_STOCKRECONRPOT ----

    void Recon() => Api.Sql($@"INSERT INTO STR_PHY_RECON (COMPANY_ID, STORE_ID, TRN_SNO, TRN_DT, PHY_STOCK_POST_DT) VALUES
  ('{co}', 'S1', 1, '2024-01-25', '2024-01-26'), ('{co}', 'S2', 2, '2024-01-27', '2024-01-27'), ('{co}', 'S1', 3, '2024-02-05', '2024-02-05'),
  ('{other}', 'S1', 1, '2024-01-25', '2024-01-26');
INSERT INTO STR_PHY_RECON_DET (COMPANY_ID, STORE_ID, TRN_SNO, PROD_ID, COMP_STOCK, PHY_STOCK, PHY_RATE) VALUES
  ('{co}', 'S1', 1, 'P1', 18, 15, 10), ('{co}', 'S1', 1, 'P2', 12, 13, 5.5), ('{co}', 'S1', 1, 'P3', 4, 4, 20),
  ('{co}', 'S2', 2, 'P3', 10, 8, 20), ('{co}', 'S1', 3, 'P2', 17, 16, 5.5), ('{other}', 'S1', 1, 'P1', 60, 50, 15);");

    [Fact]
    public void ReconciliationVarianceOfThePeriod()
    {
        // Stock and reconciliation rows are both seeded before the report.
        Stock();
        Recon();
        // Only co's reconciliations inside the period are listed, so S1's third one, which comes
        // after the to-date, is left out. VAR_QTY is system minus physical stock, and VAL is that
        // times PHY_RATE: 18 - 15 = 3 at 10 gives 30, and 12 - 13 = -1 at 5.5 gives -5.5.
        JsonNode rows = Post("GET_STOCKRECONRPOT", ("F_DATE", "01/01/2024"), ("T_DATE", "31/01/2024"));
        Assert.Equal(new[] { "S1|P1|18|15|3|30|25/01/2024", "S1|P2|12|13|-1|-5.5|25/01/2024", "S1|P3|4|4|0|0|25/01/2024",
            "S2|P3|10|8|2|40|27/01/2024" }, Lines(rows.AsArray(), "STORE_ID", "PROD_ID", "COMP_STOCK", "PHY_STOCK", "VAR_QTY", "VAL", "TRN_DT"));
    }

    /// <summary>
    /// Sort_On 2 orders by product name, and 1 by product id. PG2 holds only P3, and SG1 holds P1
    /// and P2 among the reconciled products.
    /// </summary>
    [Theory]
    [InlineData("CC_STORE", "S1", "2", "S1:P3,S1:P1,S1:P2")] // by name: Apple, Rice, Sugar
    [InlineData("Product_Group", "PG2", "1", "S1:P3,S2:P3")]
    [InlineData("ProductSubGroup", "SG1", "1", "S1:P1,S1:P2")]
    [InlineData("P_ID", "P1", "1", "S1:P1")]
    public void ReconciliationFiltersAndSort(string key, string value, string sortOn, string expected)
    {
        // Current stock is seeded before the reconciliation rows.
        Stock();
        Recon();
        // The filter key comes last, alongside the period and the sort.
        JsonNode rows = Post("GET_STOCKRECONRPOT", ("F_DATE", "01/01/2024"), ("T_DATE", "31/01/2024"), ("Sort_On", sortOn), (key, value));
        Assert.Equal(expected, string.Join(",", Lines(rows.AsArray(), "STORE_ID", "PROD_ID").Select(x => x.Replace('|', ':'))));
    }

    // ---- Expiry list: GET_STOREDATA (PRC_M_EXPITEMLIST), issues taken from the oldest receipts ----

    void Expiry() => Api.Sql($@"UPDATE STR_TRN_PROD SET EXPIRY_DT = CASE STR_PROD_UID WHEN '{co}T1-1' THEN '2024-03-01'::timestamp
  WHEN '{co}T1-2' THEN '2024-02-10' WHEN '{co}T1-3' THEN '2024-01-20' WHEN '{co}T6-1' THEN '2024-04-01' WHEN '{co}T9-1' THEN '2024-05-01' END
WHERE COMPANY_ID = '{co}'");

    [Fact]
    public void ExpiryListOfAStore()
    {
        // Only the listed lines get an expiry. The CASE has no ELSE, so T10's P4 line has none and
        // P4 isn't listed.
        Expiry();
        // P3's lot expired 11 days before C_DATE, so DAYDIF is -11. P1's 18 NOS left from T1 show
        // as 1.5 BOX at 120 with 30 days to go. P2 keeps 6 of T1's lot and 6 of T6's.
        JsonNode rows = Post("GET_STOREDATA", ("C_DATE", "31/01/2024"), ("CC_STORE", "S1"));
        // P2: 10 received 05/01, 4 issued from them, 6 received 20/01; rate 66 / 12.
        Assert.Equal(new[]
        {
            "P3|20/01/2024|4|20|80|-11", "|ProductGroup Total|||80|", "P2|10/02/2024|6|5.5|33|10", "P1|01/03/2024|1.5|120|180|30",
            "P2|01/04/2024|6|5.5|33|61", "|ProductGroup Total|||246|", "|Grand Total|||326|"
        }, Lines(rows.AsArray(), "PRODID", "EXPIRYDT", "STCKQTY", "AVGRATE", "VAL", "DAYDIF"));
    }

    /// <summary>
    /// groupwice 2 adds sub-group totals. ProductID narrows the list only when chkprod is 1. With
    /// chkprod 0 every product is listed.
    /// </summary>
    [Theory]
    [InlineData("2", "", "", "", "P3:80,Product Sub-Group Total:80,ProductGroup Total:80,P2:33,P1:180,P2:33,Product Sub-Group Total:246,ProductGroup Total:246,Grand Total:326")]
    [InlineData("", "PG1", "", "", "P2:33,P1:180,P2:33,ProductGroup Total:246,Grand Total:246")]
    [InlineData("", "", "P2", "1", "P2:33,P2:33,ProductGroup Total:66,Grand Total:66")]
    [InlineData("", "", "P2", "0", "P3:80,ProductGroup Total:80,P2:33,P1:180,P2:33,ProductGroup Total:246,Grand Total:326")]
    public void ExpiryListSubGroupsAndFilters(string groupwice, string group, string product, string chkprod, string expected)
    {
        // Expiry dates must be set before the list is read.
        Expiry();
        JsonNode rows = Post("GET_STOREDATA", ("C_DATE", "31/01/2024"), ("CC_STORE", "S1"), ("groupwice", groupwice),
            ("ProductGroup", group), ("ProductID", product), ("chkprod", chkprod));
        // Seq prints each data row as product and value, and each total row as its label and
        // value.
        Assert.Equal(expected, Seq(rows, "PRODID", "EXPIRYDT", "VAL"));
    }

    // ---- A key the report needs left out: the statement or parse fails, is logged, and the answer is "" ----

    [Theory]
    [InlineData("GET_STOCK_SUMMARY_GRID", "FrmDate=31/01/2024;ddlGroupBy=1", "fnStockSummaryMainGrid")] // no ddlReportType
    [InlineData("GET_STOCK_LEDGERSUMMARY_GRID", "FrmDate=10/01/2024;ToDate=31/01/2024;ddlGroupBy=4", "fnStockLedgerSummarProductGroup")] // no ddlSortBy
    [InlineData("GET_HIGH_VALUE_STOCK_ITEMS", "FROM_DT=2024-01-31;GROUPBY=0", "fnHighValueStockItems")] // no COMP_ID
    [InlineData("GET_STORESUMMARYDQUERIES", "STORE_ID=RG1", "fnGetStoreSummaryQueries")] // no COMP_ID
    [InlineData("GET_STOCKRECONRPOT", "T_DATE=31/01/2024", "fnStockReconReport")] // no F_DATE
    [InlineData("GET_STOREDATA", "CC_STORE=S1", "fnCCStoreData")] // no C_DATE
    public void MissingKeyAnswersEmptyAndIsLogged(string reqType, string keys, string method)
    {
        // The keys are split into name and value pairs. A report missing the key it needs answers
        // so that Post returns null.
        Assert.Null(Post(reqType, keys.Split(';').Select(k => (k.Split('=')[0], k.Split('=')[1])).ToArray()));
        // Exactly one ERROR_LOG row is counted, for co with a LOG_SOURCE ending in "." plus the
        // method name. It comes from this call alone, since co is a new company in each test.
        Assert.Equal(1L, Api.Scalar($"SELECT COUNT(*) FROM ERROR_LOG WHERE COMPANY_ID = '{co}' AND LOG_SOURCE LIKE '%.{method}'"));
    }
}
