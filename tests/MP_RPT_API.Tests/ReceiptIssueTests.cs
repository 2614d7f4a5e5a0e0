/*
 * Seeds companies with store transactions, material requests, audit rows and purchase orders, then
 * posts each MaterialReport request and compares the answer rows reduced to short strings. The
 * requests cover issues, receipts, receiving notes, store receiving, request status, request audit
 * and PO consolidation. Trn() and StoreReceipt() wrap Seed.Trn and patch the created rows with
 * SQL, and each section's data builder composes them into one scenario. A row formatter per
 * section keeps only ids, labels and figures, and tests vary one key at a time. In the issue,
 * receipt and note reports, the second company's rows stay out of the answer. PO consolidation
 * instead shows them as lines that company requested.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace MP_RPT_API.Tests;

/// <summary>
/// Issue, receipt and material-request reports of MaterialReportController: issue list, receipt list,
/// receiving-note summary, store-wise and default receiving, request status, request audit trail,
/// PO consolidation. Figures are worked out by hand from the rows each test loads.
/// </summary>
public class ReceiptIssueTests
{
    /// <summary>
    /// Builds the same body as the consumption tests but from (key, value) pairs; a repeated key
    /// keeps its last value.
    /// </summary>
    static JsonNode Post(string co, string reqType, params (string key, string value)[] keys)
    {
        var body = new Dictionary<string, string> { ["REQTYPE"] = reqType, ["COMPID"] = co, ["USERID"] = "U1" };
        foreach (var (key, value) in keys) body[key] = value;
        return Api.Post("MaterialReport", body);
    }

    /// <summary>
    /// Turns a missing or JSON-null cell into "" and trims surrounding spaces.
    /// </summary>
    static string S(JsonNode n) => n == null ? "" : n.ToString().Trim();

    // A figure as text without trailing zeros, whether the JSON holds a number or a string.
    static string N(JsonNode n) => S(n) == "" ? "" : decimal.Parse(S(n), NumberStyles.Float, CultureInfo.InvariantCulture).ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Joins one string per row with ';'. An empty array gives "", while a null answer would throw
    /// in AsArray(), so an expected "" also checks that the report answered with an array.
    /// </summary>
    static string Join(JsonNode rows, Func<JsonNode, string> row) => string.Join(";", rows.AsArray().Select(row));

    // A transaction's header and lines as Seed.Trn makes them, then the changes given (SET list of STR_TRN).
    static void Trn(string co, string id, int sno, string store, string ind, string type, string date, string costId,
        string set, params (string prod, string uom, decimal qty, decimal factor, decimal value)[] lines)
    {
        // Every transaction gets uid co-id and the fixed "100000" argument. Its lines are then
        // addressed as co-id-1, co-id-2 and so on by StoreReceipt and the data builders.
        Seed.Trn(co, co + "-" + id, sno, store, ind, type, date, "100000", costId, lines);
        // set goes into the SQL verbatim, so callers write quoted literals themselves; null leaves
        // the seeded header as it is.
        if (set != null) Api.Sql($"UPDATE STR_TRN SET {set} WHERE STR_TRN_UID = '{co}-{id}'");
    }

    // A store receipt ('Q') of a goods-receipt note's lines: line i of the receipt names line links[i] of the note.
    static void StoreReceipt(string co, string id, int sno, string store, string grn, string date, string costId, int[] links,
        params (string prod, string uom, decimal qty, decimal factor, decimal value)[] lines)
    {
        // The receipt's header points at the note through LNK_STR_TRN_UID.
        Trn(co, id, sno, store, "Q", "Q1", date, costId, $"LNK_STR_TRN_UID = '{co}-{grn}'", lines);
        // Receipt line i + 1 is linked to note line links[i], and receipt lines beyond the end of
        // links stay unlinked. For example, links {1, 2} ties Q1-1 to L1-1 and Q1-2 to L1-2.
        for (int i = 0; i < links.Length; i++)
            Api.Sql($"UPDATE STR_TRN_PROD SET LNK_STR_PROD_UID = '{co}-{grn}-{links[i]}' WHERE STR_PROD_UID = '{co}-{id}-{i + 1}'");
    }

    // ---- Issue list ----

    static string IssueData()
    {
        // other gets an issue inside the range, so the totals show the report keeping to one
        // company.
        string co = Seed.Company(), other = Seed.Company();
        Trn(co, "I1", 1, "S1", "I", "I1", "2024-01-15", "CC1", null, ("P1", "BOX", 2, 12, 240), ("P2", "NOS", 5, 1, 50));
        // I2 is posted in February but dated 5 January. The sort tests place it last by posting
        // date and first by transaction date.
        Trn(co, "I2", 2, "S1", "I", "I1", "2024-02-03", "CC1", "STR_TRN_DT = '2024-01-05'", ("P3", "NOS", 1, 1, 30));
        // T1 moves stock from S2 to store S1, which makes it a transfer that ddlStockTransfer
        // separates.
        Trn(co, "T1", 1, "S2", "I", "I2", "2024-01-20", "S1", null, ("P3", "NOS", 4, 1, 120));
        Trn(co, "J1", 1, "S1", "J", "J1", "2024-01-25", "CC1", null, ("P2", "NOS", -1, 1, -10));
        // I9 in March and the 'R' receipt R1 stay out of the issue list.
        Trn(co, "I9", 3, "S1", "I", "I1", "2024-03-05", "CC1", null, ("P2", "NOS", 9, 1, 90));
        Trn(co, "R1", 1, "S1", "R", "R1", "2024-01-12", "CC1", null, ("P3", "NOS", 3, 1, 90));
        Trn(other, "I1", 1, "S1", "I", "I1", "2024-01-16", "CC1", null, ("P1", "NOS", 1, 1, 7));
        return co;
    }

    /// <summary>
    /// Total rows carry their label in UM. Other rows show the number without the company prefix
    /// (empty on a transaction's later lines), the product and LAND_VAL_BASE.
    /// </summary>
    static string IssueRows(string co, JsonNode rows) => Join(rows, r => S(r["UM"]) is "Total" or "Gr.Total"
        ? S(r["UM"]) + ":" + N(r["LAND_VAL_BASE"])
        : S(r["DISP_SRNO"]).Replace(co + "-", "") + "/" + S(r["PROD_ID"]) + ":" + N(r["LAND_VAL_BASE"]));

    [Fact]
    public void IssueListByPostingDateWithTransactionAndGrandTotals()
    {
        string co = IssueData();
        // Dates are day-first. Sort type 1 orders transactions by posting date, so I2 comes last,
        // and Gr.Total = 290 + 120 − 10 + 30 = 430 includes the negative return.
        JsonNode rows = Post(co, "GET_MPISSUELIST", ("FrmDate", "01/01/2024"), ("Todate", "29/02/2024"), ("ddlIssueTRNType", "1"));
        Assert.Equal("I1/P1:240;/P2:50;Total:290;T1/P3:120;Total:120;J1/P2:-10;Total:-10;I2/P3:30;Total:30;Gr.Total:430", IssueRows(co, rows));
        // The first row is I1's P1 line: day-first posting date, store S1 by name, and a quantity
        // of 2 boxes.
        JsonNode first = rows[0];
        Assert.Equal("15/01/2024", S(first["STOCK_POST_DT"]));
        Assert.Equal("Main Store", S(first["STORE_NM"]));
        Assert.Equal("Issue", S(first["STR_TRN_TY_NM"]));
        Assert.Equal("Rice Basmati", S(first["PROD_NM"]));
        Assert.Equal("Box", S(first["UM"]));
        Assert.Equal("2", N(first["RECPT_ISSUE_QTY"]));
    }

    [Theory]
    [InlineData("ddlIssueTRNType", "2", "I2/P3:30;Total:30;I1/P1:240;/P2:50;Total:290;T1/P3:120;Total:120;J1/P2:-10;Total:-10;Gr.Total:430")]
    [InlineData("ddlIssueTRNType", "", "T1/P3:120;Total:120;I1/P1:240;/P2:50;Total:290;I2/P3:30;Total:30;J1/P2:-10;Total:-10;Gr.Total:430")]
    [InlineData("ddlStockTransfer", "3", "T1/P3:120;Total:120;Gr.Total:120")]
    [InlineData("ddlStockTransfer", "2", "I1/P1:240;/P2:50;Total:290;J1/P2:-10;Total:-10;I2/P3:30;Total:30;Gr.Total:310")]
    [InlineData("ddlStoreCC", "S2,S3", "T1/P3:120;Total:120;Gr.Total:120")]
    [InlineData("ddlTranscationtype", "J1", "J1/P2:-10;Total:-10;Gr.Total:-10")]
    [InlineData("hddlchkprod_1", "P2", "I1/P2:50;Total:50;J1/P2:-10;Total:-10;Gr.Total:40")]
    [InlineData("ddlDepartment", "D1", "T1/P3:120;Total:120;Gr.Total:120")]
    [InlineData("Category", "2", "")]
    public void IssueListSortsAndFilters(string key, string value, string expected)
    {
        // Totals follow the seeded lines: without the transfer 430 − 120 = 310, and P2 alone gives
        // 50 − 10 = 40. Category 2 matches nothing and answers an empty array.
        string co = IssueData();
        var keys = new List<(string, string)> { ("FrmDate", "01/01/2024"), ("Todate", "29/02/2024") };
        // The posting-date sort is added unless the theory tests the sort key itself, so every
        // filter case keeps a known order.
        if (key != "ddlIssueTRNType") keys.Add(("ddlIssueTRNType", "1"));
        keys.Add((key, value));
        Assert.Equal(expected, IssueRows(co, Post(co, "GET_MPISSUELIST", keys.ToArray())));
    }

    [Fact]
    public void IssueListWithoutDatesAnswersEmpty()
    {
        string co = IssueData();
        // Without FrmDate the report answers null instead of rows.
        Assert.Null(Post(co, "GET_MPISSUELIST", ("Todate", "29/02/2024")));
    }

    // ---- Receipt list ----

    static string ReceiptData()
    {
        string co = Seed.Company(), other = Seed.Company();
        // L1 is a PUR_TYPE 1 note with bill B-100, and L2 has PUR_TYPE 2. L9, dated February,
        // stays out of the January lists.
        Trn(co, "L1", 1, "S1", "L", "L1", "2024-01-10", "S1", "BILL_NO = 'B-100', BILL_DT = '2024-01-09', PUR_TYPE = 1",
            ("P1", "BOX", 10, 12, 1200), ("P2", "NOS", 20, 1, 200));
        Trn(co, "L2", 1, "S2", "L", "L1", "2024-01-11", "S2", "BILL_NO = 'B-200', PUR_TYPE = 2", ("P3", "NOS", 5, 1, 150));
        Trn(co, "L9", 2, "S1", "L", "L1", "2024-02-10", "S1", null, ("P1", "NOS", 1, 1, 11));
        // The AMT tax rows hold each note's bill amount, 1470 and 160, which BILLAMT reports.
        Api.Sql($"INSERT INTO AASTRT0045 (STR_TRN_UID, TAX_ID, TAX_AMT) VALUES ('{co}-L1', 'AMT', 1470), ('{co}-L2', 'AMT', 160)");
        // Ties L1's first line to a PO line that came from an indent, so that line alone shows
        // PO/25/017 and PR/25/009.
        Api.Sql($@"INSERT INTO PO_PO (COMPANY_ID, UNIT_ID, PO_TY_ID, PO_NO, DISP_SR_NO, PO_DT) VALUES ('{co}', '1', 'T1', '17', 'PO/25/017', '2024-01-05');
INSERT INTO PO_PO_PROD (COMPANY_ID, UNIT_ID, PO_TY_ID, PO_NO, PO_PROD_UID, INDENT_PROD_UID) VALUES ('{co}', '1', 'T1', '17', '{co}-PO-1', '{co}-PR-1');
INSERT INTO PO_INDENT_PROD_V2 (INDENT_PROD_UID, INDENT_TRN_UID) VALUES ('{co}-PR-1', '{co}-PR');
INSERT INTO PO_INDENT (INDENT_TRN_UID, DISP_NO, INDENT_DT) VALUES ('{co}-PR', 'PR/25/009', '2024-01-02');
UPDATE STR_TRN_PROD SET PO_PROD_UID = '{co}-PO-1' WHERE STR_PROD_UID = '{co}-L1-1'");
        // S1 receives 6 of L1's 10 boxes of P1 and all 20 P2, and S2 the other 4 boxes: 720 + 480
        // = 1200.
        StoreReceipt(co, "Q1", 1, "S1", "L1", "2024-01-10", "S1", new[] { 1, 2 }, ("P1", "BOX", 6, 12, 720), ("P2", "NOS", 20, 1, 200));
        StoreReceipt(co, "Q2", 2, "S2", "L1", "2024-01-10", "S2", new[] { 1 }, ("P1", "BOX", 4, 12, 480));
        // R1 and R2 are 'R' receipts into S1, from CC1 and from store S2. I1 and the other
        // company's note never appear in the receipt list.
        Trn(co, "R1", 1, "S1", "R", "R1", "2024-01-12", "CC1", null, ("P3", "NOS", 3, 1, 90));
        Trn(co, "R2", 2, "S1", "R", "R2", "2024-01-20", "S2", null, ("P3", "NOS", 4, 1, 120));
        Trn(co, "I1", 1, "S1", "I", "I1", "2024-01-15", "CC1", null, ("P2", "NOS", 2, 1, 20));
        Trn(other, "L1", 1, "S1", "L", "L1", "2024-01-10", "S1", null, ("P1", "NOS", 1, 1, 5));
        return co;
    }

    /// <summary>
    /// BILLNO carries the Total or Gr.Total label on total rows. Other rows show TRNNO without the
    /// prefix, the product, the receiving store and LAND_VALUE.
    /// </summary>
    static string ReceiptRows(string co, JsonNode rows) => Join(rows, r => S(r["BILLNO"]) is "Total" or "Gr.Total"
        ? S(r["BILLNO"]) + ":" + N(r["LAND_VALUE"])
        : S(r["TRNNO"]).Replace(co + "-", "") + "/" + S(r["PROD_ID"]) + "@" + S(r["STORE_ID"]) + ":" + N(r["LAND_VALUE"]));

    /// <summary>
    /// All receipt-list calls cover January 2024 day-first; extra keys come after, so a later
    /// Todate overrides this one.
    /// </summary>
    static JsonNode Receipts(string co, params (string, string)[] keys) =>
        Post(co, "GET_RECEPIT_LIST", new[] { ("FrmDate", "01/01/2024"), ("Todate", "31/01/2024") }.Concat(keys).ToArray());

    [Theory]
    [InlineData("1", "L1/P1@S1:1200;/P2@S1:200;Total:1400;L2/P3@S2:150;Total:150;Gr.Total:1550")]
    [InlineData("2", "R1/P3@S1:90;Total:90;R2/P3@S1:120;Total:120;Gr.Total:210")]
    [InlineData("3", "L1/P1@S1:720;/P2@S1:200;/P1@S2:480;Total:1400;Gr.Total:1400")]
    [InlineData("ALL", "L1/P1@S1:1200;/P2@S1:200;Total:1400;L2/P3@S2:150;Total:150;R1/P3@S1:90;Total:90;R2/P3@S1:120;Total:120;Gr.Total:1760")]
    public void ReceiptListOfEachTypeWithTransactionAndGrandTotals(string type, string expected)
    {
        string co = ReceiptData();
        // Type 1 lists notes, and type 2 lists 'R' receipts: 90 + 120 = 210. Type 3 lists each
        // note's split to receiving stores, still totalled per note: 720 + 200 + 480 = 1400. ALL
        // lists notes plus receipts: 1550 + 210 = 1760.
        JsonNode rows = Receipts(co, ("ddlType", type));
        Assert.Equal(expected, ReceiptRows(co, rows));
        // PO and request numbers show on L1's first line only. For type 3 they reach Q1's first
        // line through its link to that note line.
        if (type != "2") Assert.Equal("PO/25/017|PR/25/009;|", string.Join(";", rows.AsArray().Take(2).Select(r => S(r["PONO"]) + "|" + S(r["PRNO"]))));
        if (type == "1")
        {
            // The first row carries the bill number, the AMT tax as bill amount, the supplier as
            // FROM and PUR_TYPE 1 as CREDIT. The last row adds both bills: 1470 + 160 = 1630.
            Assert.Equal("B-100", S(rows[0]["BILLNO"]));
            Assert.Equal("1470", N(rows[0]["BILLAMT"]));
            Assert.Equal("Alpha Traders", S(rows[0]["FROM"]));
            Assert.Equal("CREDIT", S(rows[0]["PUR_TYPE"]));
            Assert.Equal("1630", N(rows.AsArray().Last()["BILLAMT"]));
            // A company whose date format is not 1 (here 2, month first) has its dates used as sent.
            Api.Sql($"UPDATE MST_COMPANY SET DEF_DT_FORMAT = '2' WHERE COMPANY_ID = '{co}'");
            Assert.Equal(expected, ReceiptRows(co, Receipts(co, ("ddlType", type), ("Todate", "01/31/2024"))));
        }
        // For an 'R' receipt FROM names the sending store; rows[2] is R2's line, received from S2.
        if (type == "2") Assert.Equal("Bar Store", S(rows[2]["FROM"]));
        if (type != "3") return;
        // The first three type-3 rows are Q1's P1 at S1, Q1's P2 and Q2's P1 at S2. Quantities
        // stay in receipt units: 6 boxes and 4 boxes.
        Assert.Equal("Main Store:6;Sugar White:20;Bar Store:4",
            string.Join(";", rows.AsArray().Take(3).Select((r, i) => (i == 1 ? S(r["ITEMNAME"]) : S(r["CC_STORENM"])) + ":" + N(r["STOREQTY"]))));
        // A second note, distributed before and after the first one's distributions: each note's lines stay together.
        Trn(co, "L3", 3, "S1", "L", "L1", "2024-01-12", "S1", null, ("P2", "NOS", 5, 1, 50));
        StoreReceipt(co, "Q3", 0, "S1", "L3", "2024-01-12", "S1", new[] { 1 }, ("P2", "NOS", 2, 1, 20));
        StoreReceipt(co, "Q4", 3, "S2", "L3", "2024-01-12", "S2", new[] { 1 }, ("P2", "NOS", 3, 1, 30));
        // Q3 is marked as coming from store S2, which then shows as FROM on L3's first row,
        // rows[4].
        Api.Sql($"UPDATE STR_TRN SET SUB_AC_TY_IND = 'I', SUB_AC_CD = 'S2' WHERE STR_TRN_UID = '{co}-Q3'");
        rows = Receipts(co, ("ddlType", "3"));
        Assert.Equal("L1/P1@S1:720;/P2@S1:200;/P1@S2:480;Total:1400;L3/P2@S1:20;/P2@S2:30;Total:50;Gr.Total:1450", ReceiptRows(co, rows));
        Assert.Equal("Bar Store", S(rows[4]["FROM"]));
    }

    [Theory]
    [InlineData("chkprod", "P2", "L1/P2@S1:200;Total:200;Gr.Total:200")]
    [InlineData("ddlStoreCC", "S2", "L2/P3@S2:150;Total:150;Gr.Total:150")]
    [InlineData("ddlStoreCCDDLL", "ALL", "L1/P1@S1:1200;/P2@S1:200;Total:1400;L2/P3@S2:150;Total:150;Gr.Total:1550")]
    [InlineData("ddlPurchase", "2", "L2/P3@S2:150;Total:150;Gr.Total:150")]
    [InlineData("ddlProductSubGroup", "SG2", "L2/P3@S2:150;Total:150;Gr.Total:150")]
    [InlineData("ddlStatus", "1", "D1/P2@S1:40;Total:40;Gr.Total:40")]
    public void ReceiptListFilters(string key, string value, string expected)
    {
        string co = ReceiptData();
        // D1 is an unposted draft note (STATUS 1) dated in range. Only ddlStatus=1 brings it in,
        // so every other filter's rows match the plain type-1 list.
        Trn(co, "D1", 3, "S1", "L", "L1", "2024-01-18", "S1", "STATUS = 1, STOCK_POST_DT = NULL", ("P2", "NOS", 4, 1, 40));
        Assert.Equal(expected, ReceiptRows(co, Receipts(co, ("ddlType", "1"), (key, value))));
    }

    [Fact]
    public void ReceiptListWithoutTypeAnswersEmpty()
    {
        string co = ReceiptData();
        // Without ddlType the receipt list answers null.
        Assert.Null(Receipts(co));
    }

    // ---- Receiving-note summary ----

    static string NoteData(out string other)
    {
        string co = Seed.Company();
        other = Seed.Company();
        // This company's GST has no T_IND, while the other company's CST has T_IND 3; the
        // dynamic-column request below reports BASIS 0 and 1 for them.
        Api.Sql($@"INSERT INTO PO_TAX (COMPANY_ID, TAX_ID, TAX_NM, T_IND, ACT_IND, COMPUTE_SEQ_NO) VALUES ('{co}', 'GST', 'Goods Tax', NULL, NULL, 2),
  ('{other}', 'CST', 'Central Tax', 3, NULL, 1);
INSERT INTO AASTRT0045 (STR_TRN_UID, TAX_ID, TAX_AMT) VALUES ('{co}-G1', 'AMT', 1470), ('{co}-G1', 'GST', 70), ('{co}-G2', 'AMT', 330),
  ('{co}-G2', 'GST', 30), ('{co}-G3', 'AMT', 100)");
        // G1 has 1400 in lines, a 1470 bill (AMT) and 70 GST.
        Trn(co, "G1", 1, "S1", "L", "L1", "2024-01-10", "S1", "BILL_NO = 'B-1'", ("P1", "BOX", 10, 12, 1200), ("P2", "NOS", 20, 1, 200));
        // G2 is posted on 1 February but dated 31 January, so only the transaction-date basis
        // takes it.
        Trn(co, "G2", 2, "S2", "L", "L1", "2024-02-01", "S2", "STR_TRN_DT = '2024-01-31'", ("P3", "NOS", 10, 1, 300));
        // G3 is a draft with no posting date, and G9 falls in December.
        Trn(co, "G3", 3, "S1", "L", "L1", "2024-01-15", "S1", "STATUS = 1, STOCK_POST_DT = NULL", ("P2", "NOS", 10, 1, 100));
        Trn(co, "G9", 4, "S1", "L", "L1", "2023-12-20", "S1", null, ("P2", "NOS", 1, 1, 9));
        Trn(other, "G1", 1, "S1", "L", "L1", "2024-01-10", "S1", null, ("P1", "NOS", 1, 1, 5));
        return co;
    }

    /// <summary>
    /// The grand-total row carries Grand.Total in FROM. Each row gives land value, bill amount and
    /// the GST column, which is empty where a note has no GST.
    /// </summary>
    static string NoteRows(string co, JsonNode rows) => Join(rows, r =>
        (S(r["FROM"]) == "Grand.Total" ? "Grand.Total" : S(r["TRNNO"]).Replace(co + "-", "") + "/" + S(r["TRN_STATUS"]))
        + ":" + N(r["LANDVALBASE"]) + "/" + N(r["BILLAMT"]) + "/" + N(r["GST"]));

    [Fact]
    public void ReceivingNoteSummaryByPostingDateWithTaxColumns()
    {
        string co = NoteData(out string other);
        // RPT_DT 1 selects by posting date and leaves G1 alone: G2 was posted in February, G3
        // never, and G9 before the range.
        JsonNode rows = Post(co, "GET_RECEVING_NOTE_SUMMARY", ("FROM_DT", "2024-01-01"), ("TO_DT", "2024-01-31"), ("RPT_DT", "1"));
        Assert.Equal("G1/Final:1400/1470/70;Grand.Total:1400/1470/70", NoteRows(co, rows));
        Assert.Equal("Alpha Traders", S(rows[0]["FROM"]));
        Assert.Equal("B-1", S(rows[0]["BILLNO"]));

        // GET_RECPTNTSUMDYNCLM lists the company's tax columns, and the other company's CST gives
        // BASIS 1.
        JsonNode dyn = Post(co, "GET_RECPTNTSUMDYNCLM");
        Assert.Equal("GST=Goods Tax", Join(dyn["dtDynClm"], r => S(r["TAX_ID"]) + "=" + S(r["TAX_NM"])));
        Assert.Equal("0", S(dyn["BASIS"]));
        Assert.Equal("1", S(Post(other, "GET_RECPTNTSUMDYNCLM")["BASIS"]));
        // The column list holds VAT from the seeded masters next to GST; sorting keeps the check
        // independent of the report's order.
        Assert.Equal("GST;VAT", string.Join(";", Post(co, "GET_RECEVING_NOTE_SUMMARY_COLUMN").AsArray().Select(r => S(r["Id"])).Order()));

        // The popup lists are compared in the order returned, except transaction types, which are
        // sorted first.
        JsonNode popup = Post(co, "GET_RECIPTNOTESUMMARYPOPUP");
        Assert.Equal("RG1", Join(popup["dtGrp"], r => S(r["id"])));
        Assert.Equal("CG1", Join(popup["dtRtg"], r => S(r["id"])));
        Assert.Equal("S2;S1;S3", Join(popup["dtStore"], r => S(r["id"])));
        Assert.Equal("V1", Join(popup["dtSupp"], r => S(r["id"])));
        Assert.Equal("D2;D1", Join(popup["dtDept"], r => S(r["id"])));
        Assert.Equal("L1", string.Join(";", popup["dtTrnType"].AsArray().Select(r => S(r["id"])).Order()));
    }

    [Theory]
    [InlineData("2", "5", "G1/Final:1400/1470/70;G2/Final:300/330/30;Grand.Total:1700/1800/100")]
    [InlineData("2", "1", "G3/Draft:100/100/;Grand.Total:100/100/")]
    [InlineData("1", "1", "")]
    public void ReceivingNoteSummaryByDateAndStatus(string rptDt, string status, string expected)
    {
        string co = NoteData(out _);
        // Basis 2 is the transaction date. Status 5 gives G1 and G2: 1400 + 300 = 1700, bills 1470
        // + 330 = 1800 and GST 70 + 30 = 100. Status 1 gives the draft G3 with no GST, and posting
        // date with status 1 gives no rows, since G3 was never posted.
        JsonNode rows = Post(co, "GET_RECEVING_NOTE_SUMMARY", ("FROM_DT", "2024-01-01"), ("TO_DT", "2024-01-31"), ("RPT_DT", rptDt), ("STATUS", status));
        Assert.Equal(expected, NoteRows(co, rows));
    }

    // Two more notes in January: G0 numbered G8, and G4 numbered G5, from a store (no supplier).
    [Theory]
    [InlineData("SRT_BY", "2", "G1;G8;G5;")]
    [InlineData("SRT_BY", "1", "G1;G5;G8;")]
    [InlineData("GRP_BY", "2", "G5;G1;G8;")]
    public void ReceivingNoteSummarySortsAndGroupsBeforeTheNoteId(string key, string value, string expected)
    {
        string co = NoteData(out _);
        // TRNNO shows DISP_SRNO, so G0 appears as G8 and G4 as G5.
        Trn(co, "G0", 5, "S1", "L", "L1", "2024-01-15", "S1", $"DISP_SRNO = '{co}-G8'", ("P1", "NOS", 1, 1, 10));
        Trn(co, "G4", 6, "S1", "L", "L1", "2024-01-20", "S1", $"DISP_SRNO = '{co}-G5', SUB_AC_TY_IND = 'I', SUB_AC_CD = 'S2'", ("P3", "NOS", 1, 1, 20));
        // SRT_BY 2 orders by date (G1 on the 10th, G8 the 15th, G5 the 20th), SRT_BY 1 by number,
        // and GRP_BY 2 puts G5 first. The trailing empty entry is the grand-total row.
        JsonNode rows = Post(co, "GET_RECEVING_NOTE_SUMMARY", ("FROM_DT", "2024-01-01"), ("TO_DT", "2024-01-31"), ("RPT_DT", "1"), (key, value));
        Assert.Equal(expected, Join(rows, r => S(r["TRNNO"]).Replace(co + "-", "")));
        // For G5, FROM names the source store rather than a supplier.
        Assert.Equal("Bar Store", S(rows.AsArray().Single(r => S(r["TRNNO"]) == co + "-G5")["FROM"]));
    }

    [Fact]
    public void ReceivingNoteSummaryWithDayFirstDateAnswersEmptyString()
    {
        string co = NoteData(out _);
        // Day-first dates make this request answer nothing usable. The check accepts either a null
        // answer or an empty JSON string, since S() renders both as "".
        Assert.Equal("", S(Post(co, "GET_RECEVING_NOTE_SUMMARY", ("FROM_DT", "01/01/2024"), ("TO_DT", "31/01/2024"))));
    }

    // ---- Store-wise receiving (notes split by receiving store) ----

    static string StoreWiseData()
    {
        string co = Seed.Company();
        // G1 is split between stores: S1 receives 720 + 200 = 920 and S2 receives 480. G2's 300
        // all goes to S2, while G9 and its receipt fall in February.
        Trn(co, "G1", 1, "S1", "L", "L1", "2024-01-10", "S1", "BILL_NO = 'B-1'", ("P1", "BOX", 10, 12, 1200), ("P2", "NOS", 20, 1, 200));
        StoreReceipt(co, "Q1", 1, "S1", "G1", "2024-01-10", "S1", new[] { 1, 2 }, ("P1", "BOX", 6, 12, 720), ("P2", "NOS", 20, 1, 200));
        StoreReceipt(co, "Q2", 1, "S2", "G1", "2024-01-10", "S2", new[] { 1 }, ("P1", "BOX", 4, 12, 480));
        Trn(co, "G2", 2, "S1", "L", "L1", "2024-01-20", "S1", null, ("P3", "NOS", 10, 1, 300));
        StoreReceipt(co, "Q3", 2, "S2", "G2", "2024-01-20", "CC1", new[] { 1 }, ("P3", "NOS", 10, 1, 300));
        Trn(co, "G9", 3, "S1", "L", "L1", "2024-02-05", "S1", null, ("P2", "NOS", 1, 1, 9));
        StoreReceipt(co, "Q9", 3, "S1", "G9", "2024-02-05", "S1", new[] { 1 }, ("P2", "NOS", 1, 1, 9));
        return co;
    }

    static string StoreRows(string co, JsonNode rows) => Join(rows, r => (S(r["FROM"]) is "Total" or "Grand.Total"
        ? S(r["FROM"]) : S(r["TRNNO"]).Replace(co + "-", "") + "@" + S(r["STORE_ID"])) + ":" + N(r["LANDVALBASE"]));

    [Fact]
    public void StoreWiseReceivingTotalsEachReceivingStore()
    {
        string co = StoreWiseData();
        // G2's source becomes store S3, which its row shows in FROM as Service Store.
        Api.Sql($"UPDATE STR_TRN SET SUB_AC_TY_IND = 'I', SUB_AC_CD = 'S3' WHERE STR_TRN_UID = '{co}-G2'");
        JsonNode rows = Post(co, "GET_CCSTOREWISE_RECEVING", ("FrmDate", "01/01/2024"), ("Todate", "31/01/2024"));
        // Rows group by receiving store, S2 first: 480 + 300 = 780, then S1's 920, for a grand
        // total of 1700.
        Assert.Equal("G1@S2:480;G2@S2:300;Total:780;G1@S1:920;Total:920;Grand.Total:1700", StoreRows(co, rows));
        // A row shows the receiving store by name together with the note's supplier, bill number
        // and status.
        Assert.Equal("Bar Store|Alpha Traders|B-1|Final", S(rows[0]["CC_STORENM"]) + "|" + S(rows[0]["FROM"]) + "|" + S(rows[0]["BILLNO"]) + "|" + S(rows[0]["TRN_STATUS"]));
        Assert.Equal("Service Store", S(rows[1]["FROM"]));
    }

    [Theory]
    [InlineData("chkprod", "P3", "G2@S2:300;Total:300;Grand.Total:300")]
    [InlineData("ddlDepartment", "D2", "G2@S2:300;Total:300;Grand.Total:300")]
    [InlineData("ddlStoreCC", "S1", "G1@S1:920;Total:920;Grand.Total:920")]
    [InlineData("DDLSupplier", "V9", "")]
    public void StoreWiseReceivingFilters(string key, string value, string expected)
    {
        // Product P3 and department D2 keep only G2's receipt at S2, and store S1 keeps 920.
        // Supplier V9 has no notes and answers an empty array.
        string co = StoreWiseData();
        Assert.Equal(expected, StoreRows(co, Post(co, "GET_CCSTOREWISE_RECEVING", ("FrmDate", "01/01/2024"), ("Todate", "31/01/2024"), (key, value))));
    }

    // ---- Store-transfer and default receiving ----

    static string DefaultReceivingData()
    {
        string co = Seed.Company();
        // Only January 'R' receipts count here: Q1 is a store receipt, and R9 falls in February.
        Trn(co, "R1", 1, "S1", "R", "R1", "2024-01-10", "CC1", null, ("P1", "NOS", 1, 1, 100));
        // R2 receives into S2 from store S3.
        Trn(co, "R2", 2, "S2", "R", "R2", "2024-01-11", "S3", null, ("P3", "NOS", 1, 1, 10));
        Trn(co, "R3", 3, "S1", "R", "R1", "2024-01-12", "CC1", null, ("P2", "NOS", 1, 1, 1000));
        Trn(co, "Q1", 4, "S1", "Q", "Q1", "2024-01-12", "S1", null, ("P2", "NOS", 1, 1, 55));
        Trn(co, "R9", 5, "S1", "R", "R1", "2024-02-12", "CC1", null, ("P2", "NOS", 1, 1, 77));
        return co;
    }

    [Fact]
    public void DefaultReceivingTotalsEachStoreOnce()
    {
        string co = DefaultReceivingData();
        JsonNode rows = Post(co, "GET_CCSTORETRANSFER_DEFAULT_RECEVING", ("FrmDate", "01/01/2024"), ("Todate", "31/01/2024"));
        // Totals per receiving store, S2 first: 10, then S1's 100 + 1000 = 1100, for a grand total
        // of 1110.
        Assert.Equal("R2@S2:10;Total:10;R1@S1:100;R3@S1:1000;Total:1100;Grand.Total:1110", StoreRows(co, rows));
        // R2's row names its sending store S3 (Service Store) and its type as Transfer In.
        Assert.Equal("Service Store|Transfer In", S(rows[0]["FROM"]) + "|" + S(rows[0]["TRNTYPENM"]));
    }

    [Theory]
    [InlineData("chkprod", "P2", "R3@S1:1000;Total:1000;Grand.Total:1000")]
    [InlineData("ddlDepartment", "D1", "R2@S2:10;Total:10;Grand.Total:10")]
    [InlineData("DDLParentCCGroup", "CG1", "R1@S1:100;R3@S1:1000;Total:1100;Grand.Total:1100")]
    [InlineData("ddlStoreCC", "S2", "R2@S2:10;Total:10;Grand.Total:10")]
    public void DefaultReceivingFilters(string key, string value, string expected)
    {
        string co = DefaultReceivingData();
        // Product P2 keeps only R3, and parent group CG1 keeps both receipts from CC1, 1100.
        // Department D1 and store S2 each keep R2.
        Assert.Equal(expected, StoreRows(co, Post(co, "GET_CCSTORETRANSFER_DEFAULT_RECEVING", ("FrmDate", "01/01/2024"), ("Todate", "31/01/2024"), (key, value))));
    }

    // ---- Material-request status ----

    static string RequestData()
    {
        string co = Seed.Company();
        // M1 (status 2) has CC1 asking S1 for 10 boxes of P1, 4 already issued, and 5 P2. M2
        // (status 1) has S1 asking S2 for 3 P3, and M3 is dated December. S1 holds 144 base units
        // of P1 and 2 of P2.
        Api.Sql($@"
INSERT INTO STR_MR (COMPANY_ID, MR_TRN_UID, STORE_ID, DISP_NO, MR_NM, STATUS, MR_DT, MR_DUE_DT, CREATE_BY, C_DT, NARRATION, MR_SNO) VALUES
  ('{co}', '{co}-M1', 'S1', 'MR/1', 'Kitchen need', 2, '2024-01-10', '2024-01-12', 'U1', '2024-01-10', 'urgent', '1'),
  ('{co}', '{co}-M2', 'S2', 'MR/2', 'Bar need', 1, '2024-01-20', '2024-01-22', 'U1', '2024-01-20', NULL, '2'),
  ('{co}', '{co}-M3', 'S1', 'MR/3', 'Old', 2, '2023-12-20', '2023-12-22', 'U1', '2023-12-20', NULL, '3');
INSERT INTO STR_MR_PROD (COMPANY_ID, MR_TRN_UID, MR_PROD_UID, PROD_ID, UOM_ID, COST_ID, STORE_ID, MR_QTY, ISSUE_QTY, RATE, STATUS_IND, UOM_CONV_FACTOR_BASE, APR_LVL) VALUES
  ('{co}', '{co}-M1', '{co}-M1-1', 'P1', 'BOX', 'CC1', 'S1', 10, 4, 120, 2, 12, 0),
  ('{co}', '{co}-M1', '{co}-M1-2', 'P2', 'NOS', 'CC1', 'S1', 5, 0, 10, 2, 1, 0),
  ('{co}', '{co}-M2', '{co}-M2-1', 'P3', 'NOS', 'S1', 'S2', 3, 0, 30, 1, 1, 1),
  ('{co}', '{co}-M3', '{co}-M3-1', 'P3', 'NOS', 'CC1', 'S1', 3, 0, 30, 2, 1, 0);
INSERT INTO STR_PROD_STOCK (COMPANY_ID, STORE_ID, PROD_ID, STOCK_QTY, STOCK_VAL) VALUES ('{co}', 'S1', 'P1', 144, 1440), ('{co}', 'S1', 'P2', 2, 20);");
        return co;
    }

    // The requests (their number on their first line only) and the products, each sorted.
    static string RequestLines(JsonNode rows) =>
        string.Join(",", rows.AsArray().Select(r => S(r["MRNO"])).Where(m => m != "").Order()) + ":"
        + string.Join(",", rows.AsArray().Select(r => S(r["PRODUCTID"])).Order());

    [Fact]
    public void RequestStatusLinesWithBalanceAndAvailability()
    {
        string co = RequestData();
        // These request dates are ISO, unlike the day-first dates of the issue and receipt lists.
        JsonNode rows = Post(co, "GET_GRDMETERIALREQSTATUS", ("FromDt", "2024-01-01"), ("ToDt", "2024-01-31"));
        Assert.Equal("MR/1,MR/2:P1,P2,P3", RequestLines(rows));
        // Balance is request minus issue (10 − 4 = 6), and value is request quantity times rate
        // (10 × 120 = 1200, 3 × 30 = 90). Stock is S1's base stock in the line's unit, 144 / 12 =
        // 12 boxes. Two in stock against 5 asked reads PARTIALLY AVAILABLE; M2's unapproved line
        // shows balance 0 and no availability or stock.
        Assert.Equal("P1:10-4=6,1200,Approved,AVAILABLE,12;P2:5-0=5,50,Approved,PARTIALLY AVAILABLE,2;P3:3-0=0,90,UnApproved          (2),,",
            string.Join(";", rows.AsArray().OrderBy(r => S(r["PRODUCTID"])).Select(r => S(r["PRODUCTID"]) + ":" + N(r["REQUESTQTY"]) + "-" + N(r["ISSUEQTY"])
                + "=" + N(r["BALQTY"]) + "," + N(r["ITEMVALUE"]) + "," + S(r["ITEMSTATUS"]) + "," + S(r["AVAILABLESTATUS"]) + "," + N(r["CURRSTOCK"]))));
        // The issue store is the line's STORE_ID (S1) and the requesting side its COST_ID (CC1).
        // The approved status comes with a colour code, and MRDATE is day-first.
        JsonNode m1 = rows.AsArray().Single(r => S(r["MRNO"]) == "MR/1");
        Assert.Equal("Main Store|Kitchen|Approved|#90EE90|10/01/2024", S(m1["ISSUECCSTORE"]) + "|" + S(m1["REQCCSTORE"]) + "|" + S(m1["STATUS"]) + "|" + S(m1["STATUSCOLOR"]) + "|" + S(m1["MRDATE"]));
        // A request's lines stay together, in line order, whatever order the rows come in.
        Api.Sql($@"INSERT INTO STR_MR_PROD (COMPANY_ID, MR_TRN_UID, MR_PROD_UID, PROD_ID, UOM_ID, COST_ID, STORE_ID, MR_QTY, ISSUE_QTY, RATE, STATUS_IND, UOM_CONV_FACTOR_BASE)
  VALUES ('{co}', '{co}-M2', '{co}-M2-2', 'P1', 'BOX', 'S1', 'S2', 1, 0, 120, 1, 12)");
        // The new M2-2 line for P1 would sort before P3 by product but follows M2-1. MRNO shows
        // only on each request's first line.
        Assert.Equal("MR/1|P1;|P2;MR/2|P3;|P1", Join(Post(co, "GET_GRDMETERIALREQSTATUS", ("FromDt", "2024-01-01"), ("ToDt", "2024-01-31")), r => S(r["MRNO"]) + "|" + S(r["PRODUCTID"])));

        // The stores that share a product group with the requesting store: CC1 takes PG1 only.
        Api.Sql($@"UPDATE STR_STORE_PROD_GROUP SET A_IND = NULL WHERE COMPANY_ID = '{co}';
INSERT INTO STR_STORE_PROD_GROUP (COMPANY_ID, STORE_ID, APPL_PROD_GR_ID) VALUES ('{co}', 'CC1', 'PG1'), ('{co}', 'S3', 'PG1')");
        // A_IND is cleared on every existing mapping before CC1 and S3 get PG1. CC1 then yields
        // only S1, and the list CC1,S1 yields S2.
        Assert.Equal("S1=Main Store", Join(Post(co, "GET_MATERIALSTATUSREQSTORE", ("reqStore", "CC1")), r => S(r["id"]) + "=" + S(r["value"])));
        Assert.Equal("S2=Bar Store", Join(Post(co, "GET_MATERIALSTATUSREQSTORE", ("reqStore", "CC1,S1")), r => S(r["id"]) + "=" + S(r["value"])));
    }

    [Theory]
    [InlineData("MrStatus", "1", "MR/2:P3")]
    [InlineData("MrLinStatus", "All", "MR/1,MR/2:P1,P2,P3")]
    [InlineData("ReqStore", "'S1'", "MR/2:P3")]
    [InlineData("issueStore", "'S1'", "MR/1:P1,P2")]
    [InlineData("SwitchProd", "P2", "MR/1:P2")]
    [InlineData("ProdGroup", "'PG2'", "MR/2:P3")]
    [InlineData("SubGroup", "'SG1-PG1'", "MR/1:P1,P2")]
    [InlineData("Department", "'D2'", "MR/1:P1,P2")]
    [InlineData("CCGroup", "'RG1','RG9'", "MR/2:P3")]
    public void RequestStatusFilters(string key, string value, string expected)
    {
        string co = RequestData();
        // ReqStore matches a line's COST_ID (M2's S1) and issueStore its STORE_ID (M1's S1).
        // MrStatus 1 keeps the unapproved M2, and list values here are quoted ids.
        JsonNode rows = Post(co, "GET_GRDMETERIALREQSTATUS", ("FromDt", "2024-01-01"), ("ToDt", "2024-01-31"), (key, value));
        Assert.Equal(expected, RequestLines(rows));
    }

    [Fact]
    public void RequestStatusWithUnquotedStoreAnswersEmpty()
    {
        string co = RequestData();
        // An unquoted store id makes the request answer null.
        Assert.Null(Post(co, "GET_GRDMETERIALREQSTATUS", ("FromDt", "2024-01-01"), ("ToDt", "2024-01-31"), ("ReqStore", "S1")));
    }

    // ---- Material-request audit trail ----

    static string AuditData(out string user)
    {
        string co = Seed.Company();
        user = Api.NewId("U");
        // Each store's CA8 becomes 'Audit ' plus its name, which the report shows as StoreNm. The
        // new user's E1, Auditor, is the name shown on that user's row.
        Api.Sql($@"UPDATE STR_STORE SET CA8 = 'Audit ' || STORE_NM WHERE COMPANY_ID = '{co}';
INSERT INTO MST_USER (USER_ID, COMPANY_ID, ACTIVE_ID, E1) VALUES ('{user}', '{co}', 1, 'Auditor');
INSERT INTO AASTRT0010 (COMPANY_ID, STORE_ID, MR_SNO, OPER_NO, OPER_TY, SUB_OPER_TY, SUB_OPER_TBL_IND, SUB_OPER_TBL_COL, C_BY, C_DT, C_TM,
  PROD_ID, MR_QTY, PREV_MR_QTY, ISSUE_TO, PREV_ISSUE_TO, STATUS_IND, PREV_STATUS_IND, REM) VALUES
  ('{co}', 'S1', 1, '1', 'C', NULL, NULL, NULL, 'U1', '2024-01-10', '10:00', NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL),
  ('{co}', 'S1', 1, '2', 'A', 'U', '2', 'MR QTY', 'U1', '2024-01-11', '11:00', 'P1', 10, 8, NULL, NULL, NULL, NULL, NULL),
  ('{co}', 'S1', 1, '3', 'A', 'U', '1', 'ISSUE TO', '{user}', '2024-01-12', '12:00', NULL, NULL, NULL, 'Chef', 'Cook', NULL, NULL, NULL),
  ('{co}', 'S1', 1, '4', 'R', 'U', '1', 'Status', 'U1', '2024-01-13', '13:00', NULL, NULL, NULL, NULL, NULL, 2, 1, 'ok'),
  ('{co}', 'S2', 2, '1', 'C', NULL, NULL, NULL, 'U1', '2024-01-20', '09:00', NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL),
  ('{co}', 'S1', 3, '1', 'C', NULL, NULL, NULL, 'U1', '2023-12-20', '09:00', NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL);
INSERT INTO STR_MR (COMPANY_ID, MR_TRN_UID, STORE_ID, MR_SNO) VALUES ('{co}', '{co}-M1', 'S1', '1'), ('{co}', '{co}-M2', 'S2', '2')");
        return co;
    }

    static string AuditRows(JsonNode rows) => Join(rows, r => string.Join("|", new[] { "StoreNm", "MRNo", "UserNm", "OperType", "OperSubType",
        "RefPrd", "DataField", "NewVal", "OldVal", "Remarks" }.Select(k => S(r[k]))));

    [Fact]
    public void RequestAuditTrailOfAllStoresInDateOrder()
    {
        string co = AuditData(out _);
        // With all stores and SortOn 1, rows come in date order and request 3's December row stays
        // out. Codes become words: C Create, A Amend, R Approval; U on table 2 reads Item Modified
        // and on table 1 Modify. RefPrd shows Rice for P1, and statuses 2 and 1 read Approved and
        // UnApproved.
        JsonNode rows = Post(co, "GET_MRAUDITREPORTLIST", ("StoreId", "ALL"), ("FrmDate", "01/01/2024"), ("Todate", "31/01/2024"), ("SortOn", "1"));
        Assert.Equal(string.Join(";",
            "Audit Main Store|1|User One|Create||||||",
            "Audit Main Store|1|User One|Amend|Item Modified|Rice|MR QTY|10|8|",
            "Audit Main Store|1|Auditor|Amend|Modify||ISSUE TO|Chef|Cook|",
            "Audit Main Store|1|User One|Approval|Modify||Status|Approved|UnApproved|ok",
            "Audit Bar Store|2|User One|Create||||||"), AuditRows(rows));
        // Time comes from C_TM.
        Assert.Equal("10:00", S(rows[0]["Time"]));
        // An operation A with sub-type C on table 2 for P3 reads Item Add with product Apple.
        Api.Sql($@"INSERT INTO AASTRT0010 (COMPANY_ID, STORE_ID, MR_SNO, OPER_NO, OPER_TY, SUB_OPER_TY, SUB_OPER_TBL_IND, C_BY, C_DT, C_TM, PROD_ID)
  VALUES ('{co}', 'S2', 2, '2', 'A', 'C', '2', 'U1', '2024-01-21', '10:00', 'P3')");
        // Store S2 alone gives only request 2's two rows.
        rows = Post(co, "GET_MRAUDITREPORTLIST", ("StoreId", "S2"), ("FrmDate", "01/01/2024"), ("Todate", "31/01/2024"), ("SortOn", "1"));
        Assert.Equal("Audit Bar Store|2|User One|Create||||||;Audit Bar Store|2|User One|Amend|Item Add|Apple||||", AuditRows(rows));
    }

    [Theory]
    [InlineData("S2", "", "1", "2|Create")]
    [InlineData("S1", "", "2", "1|Approval;1|Amend;1|Amend;1|Create")]
    [InlineData("ALL", "", "3", "1|Create;1|Amend;1|Amend;1|Approval;2|Create")]
    [InlineData("ALL", "user", "1", "1|Amend")]
    [InlineData("", "", "1", "")]
    public void RequestAuditTrailByStoreUserAndSort(string store, string user, string sortOn, string expected)
    {
        string co = AuditData(out string auditor);
        // SortOn 2 reverses the date order, and SortOn 3 puts request 1's rows before request 2's.
        // User 0 with SrchUser keeps only that user's rows, here the Auditor's one amendment,
        // while User 1 shows all users. An empty store gives no rows.
        JsonNode rows = Post(co, "GET_MRAUDITREPORTLIST", ("StoreId", store), ("FrmDate", "01/01/2024"), ("Todate", "31/01/2024"),
            ("SortOn", sortOn), ("User", user == "" ? "1" : "0"), ("SrchUser", auditor));
        Assert.Equal(expected, Join(rows, r => S(r["MRNo"]) + "|" + S(r["OperType"])));
    }

    // ---- PO consolidation ----

    static string PoData(out string other)
    {
        string co = Seed.Company();
        other = Seed.Company();
        // The currency id is built from the company id, so each company gets its own currency row.
        string cur = co + "$";
        // PO1 (supplier V2) and PO2 (V1) are January POs with PO_TRN_IND 4; PO3 falls in February,
        // and PO4 lacks PO_TRN_IND. The other company requested PO1's P1 line for 60 units, tied
        // to its own PO line, which has received 24 through GRN/7. The tax rows give PO1 50 for
        // this company and 7200 for the other.
        Api.Sql($@"
INSERT INTO MST_PROD (COMPANY_ID, PROD_ID, PROD_NM1, PROD_NM2, PROD_GR_ID, PROD_SUB_GR_ID, PROD_CAT_ID, PROD_UOM, ZB, SALE_IND, PROD_DETAILS) VALUES
  ('{co}', 'P4', 'Salt', NULL, 'PG1', 'SG1', 'CAT1', 'NOS', 'NOS', 2, 'iodised');
INSERT INTO MST_CURRENCY (CURRENCY_ID, CURRENCY_NM) VALUES ('{cur}', 'Rupee');
INSERT INTO MST_PARTY (COMPANY_ID, PARTY_ID, PARTY_NM, PARTY_TY_ID, BLACK_LIST_IND) VALUES ('{co}', 'V2', 'Beta Foods', 'S', 'A');
INSERT INTO PO_PO (COMPANY_ID, UNIT_ID, PO_TY_ID, PO_NO, PO_TRN_UID, DISP_SR_NO, PO_DT, CURRENCY_ID, VEND_ID, PO_TRN_IND, TRN_GS_CAT, STATUS_IND) VALUES
  ('{co}', '1', 'T1', '1', '{co}-PO1', 'CPO/1', '2024-01-05', '{cur}', 'V2', 4, 'G', 2),
  ('{co}', '1', 'T1', '2', '{co}-PO2', 'CPO/2', '2024-01-06', '{cur}', 'V1', 4, 'G', 2),
  ('{co}', '1', 'T1', '3', '{co}-PO3', 'CPO/3', '2024-02-05', '{cur}', 'V1', 4, 'G', 2),
  ('{co}', '1', 'T1', '4', '{co}-PO4', 'PO/4', '2024-01-07', '{cur}', 'V1', NULL, 'G', 2);
INSERT INTO PO_PO_PROD (COMPANY_ID, UNIT_ID, PO_TY_ID, PO_NO, PO_PROD_UID, SR_NO, PROD_ID, UOM_ID, UOM_CONV_FACTOR_BASE, RATE, STATUS_IND, TOT_PO_RECPT_UNIT) VALUES
  ('{co}', '1', 'T1', '1', '{co}-PO1-1', '1', 'P1', 'BOX', 12, 120, 2, NULL),
  ('{co}', '1', 'T1', '1', '{co}-PO1-2', '2', 'P4', 'NOS', 1, 10, 5, NULL),
  ('{co}', '1', 'T1', '2', '{co}-PO2-1', '1', 'P3', 'NOS', 1, 30, 2, NULL),
  ('{co}', '1', 'T1', '3', '{co}-PO3-1', '1', 'P3', 'NOS', 1, 30, 2, NULL),
  ('{co}', '1', 'T1', '4', '{co}-PO4-1', '1', 'P3', 'NOS', 1, 30, 2, NULL),
  ('{other}', '1', 'T1', '7', '{other}-RPO-1', '1', 'P1', 'BOX', 12, 120, 2, 24);
INSERT INTO PO_PO_PROD_H2 (PO_TRN_UID, PO_PROD_UID, PO_UNITS, R_COMP_ID, R_PO_PROD_UID) VALUES
  ('{co}-PO1', '{co}-PO1-1', 60, '{other}', '{other}-RPO-1'), ('{co}-PO1', '{co}-PO1-2', 5, '{co}', NULL),
  ('{co}-PO2', '{co}-PO2-1', 3, '{co}', NULL), ('{co}-PO3', '{co}-PO3-1', 3, '{co}', NULL), ('{co}-PO4', '{co}-PO4-1', 3, '{co}', NULL);
INSERT INTO PO_PO_DET_H3 (COMPANY_ID, PO_TRN_UID, TAX_AMT, TAX_ID) VALUES ('{co}', '{co}-PO1', 50, 'AMT'), ('{other}', '{co}-PO1', 7200, 'AMT'),
  ('{co}', '{co}-PO2', 90, 'AMT');
INSERT INTO STR_TRN_PROD (COMPANY_ID, STR_TRN_UID, STR_PROD_UID, DISP_SRNO, RECPT_ISSUE_IND, STATUS_IND, PO_PROD_UID, PROD_ID) VALUES
  ('{other}', '{other}-G1', '{other}-G1-1', 'GRN/7', 'L', 5, '{other}-RPO-1', 'P1');");
        return co;
    }

    /// <summary>
    /// POVALUE prints only where present. Quantities read ordered − received = balance, followed by
    /// the line status and GRN numbers.
    /// </summary>
    static string PoRows(JsonNode rows) => Join(rows, r => S(r["disp_sr_no"]) + "|" + S(r["PARTY_NM"]) + "|" + N(r["POVALUE"]) + "|"
        + S(r["prod_nm"]) + "|" + N(r["po_units"]) + "-" + N(r["TOT_PO_RECPT_UNIT"]) + "=" + N(r["Balunit"]) + "|" + S(r["POLineStatus"]) + "|" + S(r["grnnos"]));

    [Fact]
    public void ConsolidatedPoLinesWithBalanceAndFilterLists()
    {
        string co = PoData(out string other);
        JsonNode rows = Post(co, "GET_POCONSOLIDATEGRD", ("FROM_DT", "2024-01-01"), ("TO_DT", "2024-01-31"), ("BASIS", "G"), ("GR_NO", "1"));
        // PO 1's lines come by requesting company: the other company's (Rice) and its own (Salt).
        bool otherFirst = string.CompareOrdinal(other, co) < 0;
        // Rice's balance of 3 equals (60 − 24) / 12, the BOX factor. PO1's first row carries the
        // value of its requesting company: 7200 for the other company, or 50 for this one.
        string rice = "Rice Basmati|60-24=3|Approved|GRN/7", salt = "Salt|5-0=5|Approved|";
        Assert.Equal((otherFirst ? "CPO/1|Beta Foods|7200|" + rice + ";|||" + salt : "CPO/1|Beta Foods|50|" + salt + ";|||" + rice)
            + ";CPO/2|Alpha Traders|90|Apple Juice|3-0=3|Approved|", PoRows(rows));
        // COMP_SHRT_NM follows each line's requesting company, and PO2's line belongs to this
        // company.
        Assert.Equal((otherFirst ? other + ";" + co : co + ";" + other) + ";" + co, Join(rows, r => S(r["COMP_SHRT_NM"])));
        // The row shows the PO date day-first, the currency name from the per-company currency
        // and, for Salt, Remarks from P4's PROD_DETAILS.
        Assert.Equal("05/01/2024|Rupee|iodised", S(rows[0]["po_dt"]) + "|" + S(rows[0]["CURRENCY_NM"]) + "|"
            + S(rows.AsArray().Single(r => S(r["prod_nm"]) == "Salt")["Remarks"]));

        // Adds four PO types with different INDENT_APPL_IND and GS_IND values, and allows user U1
        // only T1.
        Api.Sql($@"INSERT INTO PO_TYPE (COMPANY_ID, PO_TY_ID, PO_TY_NM, INDENT_APPL_IND, GS_IND) VALUES
  ('{co}', 'T1', 'Goods PO', 1, NULL), ('{co}', 'T2', 'Service PO', 2, 1), ('{co}', 'T3', 'Direct PO', 0, NULL), ('{co}', 'T4', 'Stock PO', 2, NULL);
INSERT INTO AAPO0M0004 (COMPANY_ID, PO_TY_ID, USER_ID) VALUES ('{co}', 'T1', 'U1')");
        // For basis G the type list gives T1 and T4, leaving out T3 (INDENT_APPL_IND 0) and T2
        // (GS_IND 1). NFIND 1 narrows it to U1's T1, and basis S gives T2. STORE_ID S2 narrows the
        // product groups to PG2.
        JsonNode lists = Post(co, "GET_FILTERCONSOLIDATION", ("Basis", "G"));
        Assert.Equal("PG2=Beverage;PG1=Food", Join(lists["Prod"], r => S(r["id"]) + "=" + S(r["value"])));
        Assert.Equal("T1;T4", string.Join(";", lists["Pty"].AsArray().Select(r => S(r["id"])).Order()));
        Assert.Equal("MG1=Consumables", Join(lists["MajGr"], r => S(r["id"]) + "=" + S(r["value"])));
        Assert.Equal("T1", Join(Post(co, "GET_FILTERCONSOLIDATION", ("Basis", "G"), ("NFIND", "1"))["Pty"], r => S(r["id"])));
        Assert.Equal("T2", Join(Post(co, "GET_FILTERCONSOLIDATION", ("Basis", "S"))["Pty"], r => S(r["id"])));
        Assert.Equal("PG2", Join(Post(co, "GET_FILTERCONSOLIDATION", ("STORE_ID", "S2"))["Prod"], r => S(r["id"])));
    }

    [Theory]
    [InlineData("ORD_BY", "1", "CPO/2;CPO/1;")]
    [InlineData("SUPPLIER", "V2", "CPO/1;")]
    [InlineData("PO_STATUS", "5", "CPO/1")]
    [InlineData("PO_TY_ID", "T2", "")]
    [InlineData("PROD_GR_ID", "PG2", "CPO/2")]
    [InlineData("PROD_SUB_GR_ID", "SG1-PG1", "CPO/1;")]
    [InlineData("BASIS", "", "")]
    public void ConsolidatedPoOrderAndFilters(string key, string value, string expected)
    {
        string co = PoData(out _);
        var keys = new List<(string, string)> { ("FROM_DT", "2024-01-01"), ("TO_DT", "2024-01-31") };
        // BASIS G is added unless BASIS itself is under test, and an empty basis answers an empty
        // array. ORD_BY 1 puts CPO/2 first, and the trailing empty entry is PO1's second line,
        // which has no number. PO_STATUS 5 keeps only the Salt line, whose status is 5.
        if (key != "BASIS") keys.Add(("BASIS", "G"));
        keys.Add((key, value));
        Assert.Equal(expected, Join(Post(co, "GET_POCONSOLIDATEGRD", keys.ToArray()), r => S(r["disp_sr_no"])));
    }
}
