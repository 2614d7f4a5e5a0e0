/*
 * Checks the purchase reports of the PurchaseReportSvc controller against one seeded company whose
 * POs, requests, agreements and receipts are described in the Company() summary. Post builds the
 * form from "KEY=value;KEY=value" text and can leave REQTYPE out altogether. Rows, Pos and ItemRow
 * reduce the answer rows to strings, keeping the report's blank separator rows and its Total,
 * Property.Total and Gr.Total rows. Most tests post the March range and then check one filter or
 * one branch of a report.
 */
using System.Text.Json.Nodes;

namespace MP_RPT_API.Tests;

/// <summary>The purchase reports of PurchaseReportSvcController: rate variance, supplier-wise PO status, requisition status, rate agreements, item-wise POs.</summary>
public class PurchaseTests
{
    /// <summary>
    /// Seed.Company() and its purchases: customer V2 "Cafe Customer" besides supplier V2 "Beta Supplies", PO types PT1 and PT2 (service).
    /// PO/1 05/03/2024 V1 approved, value 8000: P1 10 BOX (120 NOS, 24 received, request line R1) 6000 at 600; P2 50 NOS 2000 at 40.
    /// PO/2 20/03/2024 V2 unapproved, value 4050: P1 5 BOX at 660 (R2, line at approval level 2); P3 30 NOS all received 750 at 25.
    /// PO/3 10/04/2024 V1: P1 2 BOX 1240. PO/4 12/03/2024 V1 service order: "Cleaning Service" of CAT1, fixed 1500.
    /// Agreement dates (start-end): PO/1 P1 01/03-30/06, P2 01/03-31/03; PO/2 P1 01/04-31/05, P3 15/03-15/04; PO/3 10/04-31/07.
    /// Requests: PR/1 01/03 approved (class N, cost centre store S1): R1 P1 15 BOX (180 NOS; 120 ordered, 12 received without
    /// PO, 24 through POs), R3 P2 40 NOS consolidated into PR/4 25/03 (its line R5); PR/2 18/03 unapproved (R): R2 P1 5 BOX;
    /// PR/3 05/04 (D, required 20/04): R4 P3 10 NOS. Goods receipts GRN/1, GRN/2 of PO/1's P1 line, GRN/3 of PO/2's P3 line.
    /// </summary>
    static string Company()
    {
        // Every row below is keyed by co, so two calls give two independent companies with the
        // same purchases.
        string co = Seed.Company();
        // V2 appears twice, once as supplier 'S' and once as customer 'C', so the reports must
        // pick the supplier ("Beta Supplies"). CURRENCY_ID is co itself, and each PO points at it,
        // so "Indian Rupee" is found through the company's own currency row. Units are stored in
        // base units: PO/1's P1 line is 120 at conversion factor 12, that is 10 BOX, with 24
        // received, that is 2 BOX. PO/2's value 4050 is 3300 + 750.
        Api.Sql($@"
INSERT INTO MST_PARTY (COMPANY_ID, PARTY_ID, PARTY_NM, SHRT_NM, PARTY_TY_ID, BLACK_LIST_IND) VALUES
  ('{co}', 'V2', 'Beta Supplies', 'BETA', 'S', 'A'), ('{co}', 'V2', 'Cafe Customer', 'CAFE', 'C', 'A');
INSERT INTO MST_CURRENCY (CURRENCY_ID, CURRENCY_NM) VALUES ('{co}', 'Indian Rupee');
INSERT INTO PO_TYPE (COMPANY_ID, PO_TY_ID, PO_TY_NM, INDENT_APPL_IND) VALUES ('{co}', 'PT1', 'Local Purchase', 1), ('{co}', 'PT2', 'Service Order', 1);
INSERT INTO PO_PO (COMPANY_ID, UNIT_ID, PO_TY_ID, PO_NO, PO_TRN_UID, DISP_SR_NO, PO_DT, VEND_ID, STATUS_IND, HLD_IND, RET_IND, TRN_GS_CAT, CURRENCY_ID, PO_TRN_IND) VALUES
  ('{co}', '1', 'PT1', '1', '{co}-PO1', 'PO/1', '2024-03-05', 'V1', 2, 0, 0, 'G', '{co}', 1),
  ('{co}', '1', 'PT1', '2', '{co}-PO2', 'PO/2', '2024-03-20', 'V2', 1, 0, 0, 'G', '{co}', 1),
  ('{co}', '1', 'PT1', '3', '{co}-PO3', 'PO/3', '2024-04-10', 'V1', 2, 0, 0, 'G', '{co}', 1),
  ('{co}', '1', 'PT2', '4', '{co}-PO4', 'PO/4', '2024-03-12', 'V1', 2, 0, 0, 'S', '{co}', 1);
INSERT INTO PO_PO_PROD (COMPANY_ID, UNIT_ID, PO_TY_ID, PO_NO, PO_PROD_UID, SR_NO, PROD_ID, PROD_CAT_ID, INP_ITEM_CAT, S_ITEM_NM, UOM_ID,
  UOM_CONV_FACTOR_BASE, TOT_PO_UNIT, TOT_PO_RECPT_UNIT, RATE, PROD_VAL, VALUE_BASIS, STATUS_IND, HLD_IND, RET_IND, APR_LVL, INDENT_PROD_UID,
  VEND_ID, DN_VEND_ID, DN_STATUS_IND, DN_PO_DT, DN_DISP_SR_NO, DN_START_DELIV_DT, DN_LAST_DELIV_DT, STR_ID) VALUES
  ('{co}', '1', 'PT1', '1', '{co}-L1', '1', 'P1', 'CAT1', 0, NULL, 'BOX', 12, 120, 24, 600, 6000, 'Q', 2, 0, 0, 0, '{co}-R1', 'V1', 'V1', 2, '2024-03-05', 'PO/1', '2024-03-01', '2024-06-30', 'S1'),
  ('{co}', '1', 'PT1', '1', '{co}-L2', '2', 'P2', 'CAT1', 0, NULL, 'NOS', 1, 50, 0, 40, 2000, 'Q', 2, 0, 0, 0, NULL, 'V1', 'V1', 2, '2024-03-05', 'PO/1', '2024-03-01', '2024-03-31', 'S1'),
  ('{co}', '1', 'PT1', '2', '{co}-L3', '1', 'P1', 'CAT1', 0, NULL, 'BOX', 12, 60, 0, 660, 3300, 'Q', 1, 0, 0, 1, '{co}-R2', 'V2', 'V2', 1, '2024-03-20', 'PO/2', '2024-04-01', '2024-05-31', 'S1'),
  ('{co}', '1', 'PT1', '2', '{co}-L4', '2', 'P3', 'CAT1', 0, NULL, 'NOS', 1, 30, 30, 25, 750, 'Q', 5, 0, 0, 0, NULL, 'V2', 'V2', 5, '2024-03-20', 'PO/2', '2024-03-15', '2024-04-15', 'S1'),
  ('{co}', '1', 'PT1', '3', '{co}-L5', '1', 'P1', 'CAT1', 0, NULL, 'BOX', 12, 24, 0, 620, 1240, 'Q', 2, 0, 0, 0, NULL, 'V1', 'V1', 2, '2024-04-10', 'PO/3', '2024-04-10', '2024-07-31', 'S1'),
  ('{co}', '1', 'PT2', '4', '{co}-L6', '1', NULL, 'CAT1', 2, 'Cleaning Service', 'NOS', 1, 1, 0, 1500, 1500, 'F', 2, 0, 0, 0, NULL, 'V1', 'V1', 2, '2024-03-12', 'PO/4', '2024-03-12', '2024-03-31', 'S3');
INSERT INTO PO_PO_DET (PO_TRN_UID, TAX_ID, TAX_AMT) VALUES
  ('{co}-PO1', 'AMT', 8000), ('{co}-PO1', 'VAT', 400), ('{co}-PO2', 'AMT', 4050), ('{co}-PO3', 'AMT', 1240), ('{co}-PO4', 'AMT', 1500);
INSERT INTO PO_INDENT (COMPANY_ID, INDENT_TRN_UID, INDENT_NO, DISP_NO, INDENT_DT, APPROVE_DT, APPROVE_BY, REQUIRE_DT, STATUS_IND, HLD_IND, RET_IND, INDENT_CLASS_ID, PO_TY_ID, TRN_GS_CAT, COST_ID) VALUES
  ('{co}', '{co}-PR1', '1', 'PR/1', '2024-03-01', '2024-03-02', 'U1', '2024-03-15', '2', '0', 0, 'N', 'PT1', 'G', 'CC1'),
  ('{co}', '{co}-PR2', '2', 'PR/2', '2024-03-18', NULL, NULL, '2024-04-01', '1', '0', 0, 'R', 'PT1', 'G', 'CC1'),
  ('{co}', '{co}-PR3', '3', 'PR/3', '2024-04-05', NULL, NULL, '2024-04-20', '1', '0', 0, 'D', 'PT1', 'G', 'CC1'),
  ('{co}', '{co}-PR4', '4', 'PR/4', '2024-03-25', '2024-03-25', 'U1', '2024-04-05', '2', '0', 0, 'N', 'PT1', 'G', 'CC1');
INSERT INTO PO_INDENT_PROD_V2 (COMPANY_ID, INDENT_TRN_UID, INDENT_PROD_UID, PROD_ID, PROD_CAT_ID, INP_ITEM_CAT, STORE_ID, UOM_ID, UOM_CONV_FACTOR_BASE,
  QTY, TOT_REQ_UNIT, TOT_PO_UNIT, TOT_RECPT_UNIT, TOT_PO_RECPT_UNIT, REQ_VALUE, VALUE_BASIS, STATUS_IND, APR_LVL, K_INDENT, K_INDENT_PROD_UID) VALUES
  ('{co}', '{co}-PR1', '{co}-R1', 'P1', 'CAT1', 0, 'S1', 'BOX', 12, 15, 180, 120, 12, 24, 9000, 'Q', 2, 0, NULL, NULL),
  ('{co}', '{co}-PR1', '{co}-R3', 'P2', 'CAT1', 0, 'S1', 'NOS', 1, 40, 40, 0, 0, 0, 1600, 'Q', 2, 0, NULL, '{co}-R5'),
  ('{co}', '{co}-PR2', '{co}-R2', 'P1', 'CAT1', 0, 'S2', 'BOX', 12, 5, 60, 60, 0, 0, 3300, 'Q', 1, 0, NULL, NULL),
  ('{co}', '{co}-PR3', '{co}-R4', 'P3', 'CAT1', 0, 'S2', 'NOS', 1, 10, 10, 0, 0, 0, 250, 'Q', 1, 0, NULL, NULL),
  ('{co}', '{co}-PR4', '{co}-R5', 'P2', 'CAT1', 0, 'S1', 'NOS', 1, 40, 40, 0, 0, 0, 1600, 'Q', 2, 0, 'Y', NULL);
INSERT INTO STR_TRN_PROD (COMPANY_ID, STR_TRN_UID, STR_PROD_UID, DISP_SRNO, RECPT_ISSUE_IND, STATUS_IND, STORE_ID, PROD_ID, PO_PROD_UID, RECPT_ISSUE_QTY, UOM_CONV_FACTOR_BASE, DN_STOCK_POST_DT) VALUES
  ('{co}', '{co}-G1', '{co}-G1-1', 'GRN/1', 'L', 5, 'S1', 'P1', '{co}-L1', 1, 12, '2024-03-08'),
  ('{co}', '{co}-G2', '{co}-G2-1', 'GRN/2', 'L', 5, 'S1', 'P1', '{co}-L1', 1, 12, '2024-03-09'),
  ('{co}', '{co}-G2', '{co}-G2-2', 'GRN/2', 'Q', 5, 'S1', 'P1', '{co}-L1', 1, 12, '2024-03-09'),
  ('{co}', '{co}-G3', '{co}-G3-1', 'GRN/3', 'L', 5, 'S1', 'P3', '{co}-L4', 30, 1, '2024-03-22');");
        return co;
    }

    /// <summary>
    /// A null reqType sends no REQTYPE key at all, while "" sends an empty one;
    /// EmptyReqTypeGivesPoStatusWithEachPosValue tests both.
    /// </summary>
    static JsonNode Post(string co, string reqType, string keys)
    {
        var body = new Dictionary<string, string> { ["COMPID"] = co, ["USERID"] = "U1" };
        if (reqType != null) body["REQTYPE"] = reqType;
        // The split is at the first '=' of each ';'-separated entry, and an entry without '='
        // throws. A later key overwrites an earlier one, so "TO_DT=30/04/2024" appended after the
        // March range moves the end date.
        foreach (string kv in keys.Split(';', StringSplitOptions.RemoveEmptyEntries))
            body[kv[..kv.IndexOf('=')]] = kv[(kv.IndexOf('=') + 1)..];
        return Api.Post("PurchaseReportSvc", body);
    }

    /// <summary>
    /// A missing column and a JSON null both read as "", so blank report cells compare as empty.
    /// </summary>
    static string Cell(JsonNode row, string col) => row[col]?.ToString() ?? "";

    // Each row as its columns joined by '|', rows joined by ';'.
    static string Rows(JsonNode rows, params string[] cols) =>
        string.Join(";", rows.AsArray().Select(r => string.Join("|", cols.Select(c => Cell(r, c)))));

    // A PO status report's POs: each PO's header cells, then its lines in name order (their order within a PO is not set).
    static string Pos(IEnumerable<JsonNode> rows, string[] head, string[] line)
    {
        // A row with a POno starts a new PO, and every row, including that first one, adds a line
        // to the latest PO. The first row must therefore carry a POno, or pos[^1] throws. For
        // example, the rows [PO/1 Rice, "" Sugar, PO/2 Apple] give "PO/1…: Rice…, Sugar… / PO/2…:
        // Apple…".
        var pos = new List<(string head, List<string> lines)>();
        foreach (var r in rows)
        {
            if (Cell(r, "POno") != "") pos.Add((string.Join("|", head.Select(c => Cell(r, c))), new List<string>()));
            pos[^1].lines.Add(string.Join("|", line.Select(c => Cell(r, c))));
        }
        return string.Join(" / ", pos.Select(p => p.head + ": " + string.Join(", ", p.lines.OrderBy(x => x, StringComparer.Ordinal))));
    }

    /// <summary>
    /// The trailing ';' lets more keys be appended directly.
    /// </summary>
    const string March = "FrmDate=01/03/2024;Todate=31/03/2024;";

    [Fact]
    public void RateVarianceListsEachItemsPoLinesWithTheirRequestsAndReceipts()
    {
        string co = Company();
        // The report groups lines by item name with a blank row between items and ends with
        // Gr.Total 13550 = 1500 + 750 + 6000 + 3300 + 2000. PO/3 is outside March. PO/4's service
        // line shows its category name "Raw Material" where goods show a product id. GRN/2 is
        // listed once even though it has two lines on L1.
        JsonNode rows = Post(co, "GET_POITEMRATE_VARIANCE", "FROM_DT=01/03/2024;TO_DT=31/03/2024");
        Assert.Equal("PO/4|Cleaning Service||1|1500|1500|Raw Material|Alpha Traders||;" +
            "PO/2|Apple|Numbers|30|25|750|P3|Beta Supplies|GRN/3|;" +
            "|||||||||;" +
            "PO/1|Rice|Box|10|600|6000|P1|Alpha Traders|GRN/1, GRN/2|PR/1;" +
            "PO/2|Rice|Box|5|660|3300|P1|Beta Supplies||PR/2;" +
            "|||||||||;" +
            "PO/1|Sugar|Numbers|50|40|2000|P2|Alpha Traders||;" +
            "||Gr.Total|||13550||||",
            Rows(rows, "DISP_SR_NO", "PROD_NM1", "UOM_ID", "TOT_PO_UNIT", "RATE", "PROD_VAL", "PRODIDPRODCATNM", "PARTY_NM", "GRNNOS", "PRNNOS"));
    }

    /// <summary>
    /// Totals follow the filtered lines: SG1-PG1 gives 6000 + 3300 + 2000 = 11300, and adding
    /// SG2-PG2 adds Apple's 750 for 12050. Extending TO_DT to April adds PO/3's 1240, giving 6000 +
    /// 3300 + 1240 = 10540.
    /// </summary>
    [Theory]
    [InlineData("GROUP=PG2", "Apple|Numbers|750;|Gr.Total|750")]
    [InlineData("STORESUBGRP=SG1-PG1", "Rice|Box|6000;Rice|Box|3300;||;Sugar|Numbers|2000;|Gr.Total|11300")]
    [InlineData("STORESUBGRP=SG1-PG1,SG2-PG2", "Apple|Numbers|750;||;Rice|Box|6000;Rice|Box|3300;||;Sugar|Numbers|2000;|Gr.Total|12050")]
    [InlineData("SUPPLIER=Beta Supplies", "Apple|Numbers|750;||;Rice|Box|3300;|Gr.Total|4050")]
    [InlineData("ITEM=Sugar", "Sugar|Numbers|2000;|Gr.Total|2000")]
    [InlineData("TO_DT=30/04/2024;ITEM=Rice", "Rice|Box|6000;Rice|Box|3300;Rice|Box|1240;|Gr.Total|10540")]
    public void RateVarianceFilters(string keys, string expected)
    {
        string co = Company();
        JsonNode rows = Post(co, "GET_POITEMRATE_VARIANCE", "FROM_DT=01/03/2024;TO_DT=31/03/2024;" + keys);
        Assert.Equal(expected, Rows(rows, "PROD_NM1", "UOM_ID", "PROD_VAL"));
    }

    [Fact]
    public void RateVarianceTotalsEachCompany()
    {
        // The two ids are sorted in ordinal order, so the expected per-company blocks line up with
        // the report's order.
        string[] cos = { Company(), Company() };
        Array.Sort(cos, StringComparer.Ordinal);
        JsonNode rows = Post(cos[0] + "," + cos[1], "GET_POITEMRATE_VARIANCE", "FROM_DT=01/03/2024;TO_DT=31/03/2024;GROUP=PG1;ITEM=Rice");
        // Each company closes with a Property.Total of 6000 + 3300 = 9300, and the Gr.Total is
        // their sum, 18600.
        Assert.Equal($"{cos[0]}|Box|6000;{cos[0]}|Box|3300;|Property.Total|9300;{cos[1]}|Box|6000;{cos[1]}|Box|3300;|Property.Total|9300;|Gr.Total|18600",
            Rows(rows, "COMPANY_ID", "UOM_ID", "PROD_VAL"));
        // With FROM_DT left out, the answer parses to null, not to an empty array.
        Assert.Null(Post(cos[0], "GET_POITEMRATE_VARIANCE", "TO_DT=31/03/2024"));
    }

    static readonly string[] PoHead = { "POno", "PoDt", "PARTY_NMX", "PotrnType", "PoValue" };
    static readonly string[] PoLine = { "ProdNM", "uom_id", "PoUnits", "ReceiptUnit", "Balunit", "ShortClsUnit", "PrItmSts", "PRNo", "grnnos", "currency" };

    [Fact]
    public void SupplierWisePoStatusWithValuesRequestsAndReceipts()
    {
        string co = Company();
        // Clearing P2's second name shows that an absent second part leaves just "Sugar White",
        // while P1 shows as its two names joined, "Rice Basmati".
        Api.Sql($"UPDATE MST_PROD SET PROD_NM1 = 'Sugar White', PROD_NM2 = NULL WHERE COMPANY_ID = '{co}' AND PROD_ID = 'P2'"); // no second name
        // The last row is the grand total, so only the rows before it are grouped into POs.
        JsonArray rows = Post(co, "GET_PUSUPPLIERWISE", March + "ddlArrangeBy=1;chkPoValue=1;chkPRNo=1;chkGRNNDT=1").AsArray();
        // Default basis lists only goods POs in March: PO/1 and PO/2. PO/1's Rice line, in BOX:
        // ordered 10, received 24/12 = 2, balance 8. PO/2's Rice line is at approval level 2,
        // shown as "UnApproved          (2)". Apple is fully received, so its balance cell is
        // blank.
        Assert.Equal("PO/1|05/03/2024|Alpha Traders|Regular|8000: " +
            "Rice Basmati|BOX|10|2|8|8|Approved|PR/1|GRN/1, GRN/2|Indian Rupee, Sugar White|NOS|50|0|50|50|Approved|||Indian Rupee / " +
            "PO/2|20/03/2024|Beta Supplies|Regular|4050: " +
            "Apple Juice|NOS|30|30||0|UnApproved||GRN/3|Indian Rupee, Rice Basmati|BOX|5|0||5|UnApproved          (2)|PR/2||Indian Rupee",
            Pos(rows.Take(rows.Count - 1), PoHead, PoLine));
        // DeepClone is needed because a node that already belongs to rows cannot be added to
        // another JsonArray. 12050 = 8000 + 4050.
        Assert.Equal("Gr.Total|12050", Rows(new JsonArray(rows[^1].DeepClone()), "PARTY_NMX", "PoValue"));
    }

    // Without chkPoValue no value and a blank last row; each line's Category shows its product (or service item).
    [Theory]
    [InlineData("", "P1,P1,P2,P3")]
    [InlineData("ProductId=P1", "P1,P1")]
    [InlineData("mulProdGrp=PG1", "P1,P1,P2")]
    [InlineData("mulProdGrp=PG1,PG2;mulProdSubGrp=SG2-PG2", "P3")]
    [InlineData("ddlSupplier=V2", "P1,P3")]
    [InlineData("ddlPoStatus=2", "P1,P2")]
    [InlineData("Basis=2", "Cleaning Service")]
    [InlineData("ddlPoType=PT1;ddlPoTrnType=1", "P1,P1,P2,P3")]
    public void SupplierWisePoStatusFilters(string keys, string expected)
    {
        string co = Company();
        // chkPoValue=0 is sent every time. Category holds the product id per line, or the item
        // name for a service line, which only Basis=2 lists.
        JsonArray rows = Post(co, "GET_PUSUPPLIERWISE", March + "ddlArrangeBy=1;chkPoValue=0;" + keys).AsArray();
        Assert.Equal(expected, string.Join(",", rows.Take(rows.Count - 1).Select(r => Cell(r, "Category")).OrderBy(x => x, StringComparer.Ordinal)));
        // With chkPoValue 0, the final row still exists but is blank in these cells.
        Assert.All(new[] { "PARTY_NMX", "PoValue", "POno" }, c => Assert.Equal("", Cell(rows[^1], c)));
    }

    [Theory]
    [InlineData("1", "PO/2,PO/1")]
    [InlineData("2", "PO/1,PO/2")]
    public void SupplierWisePoStatusBySupplierOrPoNumber(string arrangeBy, string expected)
    {
        string co = Company();
        // Only V2's supplier row is renamed, leaving the customer row as it was.
        Api.Sql($"UPDATE MST_PARTY SET PARTY_NM = 'Aaron Supplies' WHERE COMPANY_ID = '{co}' AND PARTY_ID = 'V2' AND PARTY_TY_ID = 'S'");
        // Arranged by supplier (1), "Aaron Supplies" now sorts PO/2 before PO/1. Arranged by PO
        // number (2), the order stays PO/1, PO/2.
        JsonArray rows = Post(co, "GET_PUSUPPLIERWISE", March + "chkPoValue=0;ddlArrangeBy=" + arrangeBy).AsArray();
        Assert.Equal(expected, string.Join(",", rows.Select(r => Cell(r, "POno")).Where(x => x != "")));
    }

    [Fact]
    public void EmptyReqTypeGivesPoStatusWithEachPosValue()
    {
        string co = Company();
        // The expected groups show PO_TRN_IND 4 as "Central Main", next to "Regular" for the
        // unchanged PO/1.
        Api.Sql($"UPDATE PO_PO SET PO_TRN_IND = 4 WHERE PO_TRN_UID = '{co}-PO2'"); // a consolidated PO
        // With an empty REQTYPE, ddlPoType=ALL and chkPoValue=1, the answer is the PO status
        // report in which each PO is closed by a row whose PoDt reads "Total".
        var rows = Post(co, "", March + "ddlPoType=ALL;chkPoValue=1").AsArray();
        // Each PO's lines, then a Total row with the PO's value.
        var groups = new List<string>();
        var lines = new List<string>();
        // Lines collect until a Total row closes a group and records that row's PoValue. Every
        // line also carries its whole PO's value, for example 8000 on both of PO/1's lines.
        foreach (var r in rows)
        {
            if (Cell(r, "PoDt") != "Total") { lines.Add(string.Join("|", new[] { "POno", "ProdNM", "ProdNm", "PoUnits", "ShortClsUnit", "PoValue", "PotrnType", "PARTY_NM" }.Select(c => Cell(r, c)))); continue; }
            groups.Add(string.Join(", ", lines.OrderBy(x => x, StringComparer.Ordinal)) + " = " + Cell(r, "PoValue"));
            lines.Clear();
        }
        Assert.Equal(new[]
        {
            "PO/1|Rice Basmati|Rice Basmati|10|8|8000|Regular|Alpha Traders, PO/1|Sugar White|Sugar White|50|50|8000|Regular|Alpha Traders = 8000",
            "PO/2|Apple Juice|Apple Juice|30|0|4050|Central Main|Beta Supplies, PO/2|Rice Basmati|Rice Basmati|5|5|4050|Central Main|Beta Supplies = 4050"
        }, groups);
        // An empty remainder shows that the report ends on a Total row, with no lines left outside
        // a group.
        Assert.Empty(lines);
        // No REQTYPE at all and chkPoValue 0: the supplier-wise report; chkPoValue missing: nothing.
        JsonArray plain = Post(co, null, March + "chkPoValue=0;ddlArrangeBy=2").AsArray();
        Assert.Equal("PO/1,PO/2", string.Join(",", plain.Select(r => Cell(r, "POno")).Where(x => x != "")));
        // Without chkPoValue, the empty-REQTYPE form answers null.
        Assert.Null(Post(co, "", March + "ddlPoType=ALL"));
    }

    static readonly string[] PrCols = { "Prno", "PoDt", "ProdNM", "Uom", "P.R.Qty", "OrdQty", "ReceiptQty", "PenIndentQt", "PendPoUnits",
        "ponos", "grnnos", "POstatus1", "POstatusclr", "POstatus", "LinepoCLR", "PRStatus", "Approvedt", "CostNM", "ConsPrno" };

    [Fact]
    public void RequisitionStatusOfEachRequestLine()
    {
        // R3 becomes short-closed with null order and receipt figures, so the report must print 0
        // for ordered and received quantities and "Short Closed" in grey.
        string co = Company();
        // The last line short-closed, with no order or receipt figures.
        Api.Sql($"UPDATE PO_INDENT_PROD_V2 SET STATUS_IND = 6, TOT_PO_UNIT = NULL, TOT_RECPT_UNIT = NULL, TOT_PO_RECPT_UNIT = NULL WHERE INDENT_PROD_UID = '{co}-R3'");
        // SortBy=1 and consreqs=0 list March's request lines; PR/3 from April and the
        // consolidating PR/4 line are not among them.
        JsonNode rows = Post(co, "GET_LOADREQSITION", March + "SortBy=1;consreqs=0;ReportType=PRStatus");
        // PR/1's Rice line, in Box: ordered 120/12 = 10, received (12 + 24)/12 = 3, pending
        // request 15 − 10 − 12/12 = 4, pending order 10 − 24/12 = 8. R3 shows PR/4 as its
        // consolidated request number.
        Assert.Equal("PR/1|01/03/2024|Rice Basmati|Box|15|10|3|4|8|PO/1|GRN/1, GRN/2|Approved|#90EE90|Approved|#90EE90|Approved|U1-02/03/2024|Main Store|;" +
            "PR/2|18/03/2024|Rice Basmati|Box|5|5|0||5|PO/2||UnApproved|#FFFF00|UnApproved|#FFFF00|UnApproved|-|Bar Store|;" +
            "PR/1|01/03/2024|Sugar White|Nos|40|0|0|40|0|||||Short Closed|#D3D3D3|Approved|U1-02/03/2024|Main Store|PR/4",
            Rows(rows, PrCols));
    }

    /// <summary>
    /// consreqs=1 lists only the consolidated line. ItemStatus with SortBy=3 adds a "Head" row per
    /// product group. mulReqType=2 alone gives only PR/3's Apple line, and PrStatus=M4 keeps only
    /// unapproved PR/2.
    /// </summary>
    [Theory]
    [InlineData("SortBy=1;consreqs=1;ReportType=PRStatus", "1:Sugar White:PR/4 25/03/2024")]
    [InlineData("SortBy=3;Todate=30/04/2024;consreqs=0;ReportType=ItemStatus;mulReqType=2,5,6",
        "Head:Beverage:,3:Apple Juice:,Head:Food:,1:Rice Basmati:,2:Rice Basmati:,1:Sugar White:PR/4 25/03/2024")]
    [InlineData("consreqs=0;ReportType=PRStatus;mulReqType=2", "3:Apple Juice:")]
    [InlineData("SortBy=2;consreqs=0;ReportType=PRStatus", "1:Rice Basmati:,1:Sugar White:PR/4 25/03/2024")]
    [InlineData("consreqs=0;ReportType=PRStatus;PrStatus=M4", "2:Rice Basmati:")]
    [InlineData("consreqs=0;ReportType=PRStatus;PoStatus=M1;ProductId=P2", "1:Sugar White:PR/4 25/03/2024")]
    [InlineData("consreqs=0;ReportType=PRStatus;ProdSubGrpId=SG1-PG1", "1:Rice Basmati:,2:Rice Basmati:,1:Sugar White:PR/4 25/03/2024")]
    public void RequisitionStatusBranches(string keys, string expected)
    {
        string co = Company();
        JsonNode rows = Post(co, "GET_LOADREQSITION", March + keys);
        // Each row is tagged as request number:product, plus the consolidated request's number and
        // date when there is one.
        Assert.Equal(expected, string.Join(",", rows.AsArray().Select(r =>
            Cell(r, "vIndNo") + ":" + Cell(r, "ProdNM") + ":" + (Cell(r, "ConsPrno") + " " + Cell(r, "CnsPrDt")).Trim())));
    }

    static readonly string[] AgrCols = { "PARTY_NM", "prodnm", "DN_DISP_SR_NO", "DN_START_DELIV_DT", "DN_last_DELIV_DT" };

    [Fact]
    public void RateAgreementsOfTheCompanysSuppliers()
    {
        // The second company's V1 is renamed "Gamma Other". Its absence from the expected rows
        // shows the report reads only co's suppliers. PO/4's service line has no agreement row.
        string co = Company(), other = Company();
        Api.Sql($"UPDATE MST_PARTY SET PARTY_NM = 'Gamma Other' WHERE COMPANY_ID = '{other}' AND PARTY_ID = 'V1'");
        JsonNode rows = Post(co, "GET_LOADSUPPLIERGRD", "PoType=ALL");
        Assert.Equal("Alpha Traders|Rice|PO/1|01/03/2024|30/06/2024;Alpha Traders|Sugar|PO/1|01/03/2024|31/03/2024;" +
            "Alpha Traders|Rice|PO/3|10/04/2024|31/07/2024;Beta Supplies|Apple|PO/2|15/03/2024|15/04/2024;" +
            "Beta Supplies|Rice|PO/2|01/04/2024|31/05/2024", Rows(rows, AgrCols));
    }

    /// <summary>
    /// chkAct keeps agreements running on FrmDate. Sugar's agreement ended in March and drops out,
    /// while Apple's agreement ends on that very day and stays in. chkExpir with March keeps only
    /// Sugar, whose agreement ends in March. A blank PoType gives no rows.
    /// </summary>
    [Theory]
    [InlineData("PoType=ALL;chkAct=1;FrmDate=15/04/2024", "Rice PO/1;Rice PO/3;Apple PO/2;Rice PO/2")]
    [InlineData("PoType=ALL;chkExpir=1;" + March, "Sugar PO/1")]
    [InlineData("PoType=PT1;chkpendApp=1;" + March, "Rice PO/1;Sugar PO/1;Apple PO/2;Rice PO/2")]
    [InlineData("PoType=ALL;ReportType=ItmWiseAgrment", "Apple PO/2;Rice PO/1;Rice PO/2;Rice PO/3;Sugar PO/1")]
    [InlineData("PoType=ALL;hdnPartyID=V2", "Apple PO/2;Rice PO/2")]
    [InlineData("PoType=ALL;ddlSupplier=Alpha Traders;ProdGrpId=PG1;ProdSubGrpId=SG1-PG1", "Rice PO/1;Sugar PO/1;Rice PO/3")]
    [InlineData("PoType=ALL;ProdGrpId=PG2", "Apple PO/2")]
    [InlineData("PoType=ALL;chkprod=P2", "Sugar PO/1")]
    [InlineData("PoType=", "")]
    public void RateAgreementBranches(string keys, string expected)
    {
        string co = Company();
        JsonNode rows = Post(co, "GET_LOADSUPPLIERGRD", keys);
        // Each row is reduced to its product name and agreement PO number.
        Assert.Equal(expected, string.Join(";", rows.AsArray().Select(r => Cell(r, "prodnm") + " " + Cell(r, "DN_DISP_SR_NO"))));
    }

    // An item-wise row: "PO product", "Total=units" or "-" for the blank row between product groups.
    static string ItemRow(JsonNode r) => Cell(r, "UOM_ID") == "Total" ? "Total=" + Cell(r, "TOT_PO_UNIT")
        : Cell(r, "PROD_ID") == "" ? "-" : Cell(r, "DISP_SR_NO") + " " + Cell(r, "PROD_ID");

    [Fact]
    public void ItemWisePoLinesWithTotalsPerItem()
    {
        string co = Company();
        Api.Sql($"UPDATE MST_PROD SET PROD_NM1 = 'Sugar White', PROD_NM2 = NULL WHERE COMPANY_ID = '{co}' AND PROD_ID = 'P2'"); // no second name
        // Lines are grouped by item name. Each group is followed by a Total row of PO units, for
        // example Rice 10 + 5 = 15, and by a blank row before the next group. PO/3 lies outside
        // March. PO/2's Rice line shows a blank balance.
        JsonNode rows = Post(co, "GET_ITEMWISE_PURCHASE_REQUEST", March + "ddlPoType=ALL;chkGRNNo=1;chkPRNo=1");
        Assert.Equal("PO/2|Apple Juice|Beverage|NOS|30|30||Beta Supplies|GRN/3||UnApproved|Indian Rupee|Raw Material;" +
            "|||Total|30||||||||;" +
            "||||||||||||;" +
            "PO/1|Rice Basmati|Food|BOX|10|2|8|Alpha Traders|GRN/1, GRN/2|PR/1|Approved|Indian Rupee|Raw Material;" +
            "PO/2|Rice Basmati|Food|BOX|5|0||Beta Supplies||PR/2|UnApproved|Indian Rupee|Raw Material;" +
            "|||Total|15||||||||;" +
            "PO/1|Sugar White|Food|NOS|50|0|50|Alpha Traders|||Approved|Indian Rupee|Raw Material;" +
            "|||Total|50||||||||",
            Rows(rows, "DISP_SR_NO", "PROD_NM1", "PROD_GR_NM", "UOM_ID", "TOT_PO_UNIT", "TOT_PO_RECPT_UNIT", "BALANCE_UNIT", "PARTY_NM",
                "GRNNOS", "PRNNOS", "PO_ITM_STATUS", "CURRENCY_NM", "CATEGORY"));
    }

    /// <summary>
    /// Filtering by approved status (ddlPoStatus=2) leaves only PO/1, so Rice totals 10. A blank
    /// ddlPoType gives no rows. Only the supplier and basis case shows the blank "-" row between
    /// its two groups.
    /// </summary>
    [Theory]
    [InlineData("ddlPoType=ALL;mulProdGrp=PG1", "PO/1 P1,PO/2 P1,Total=15,PO/1 P2,Total=50")]
    [InlineData("ddlPoType=ALL;mulProdSubGrp=SG2-PG2", "PO/2 P3,Total=30")]
    [InlineData("ddlPoType=PT1;chkprod=P2", "PO/1 P2,Total=50")]
    [InlineData("ddlPoType=ALL;ddlSupplier=V2;Basis=1", "PO/2 P3,Total=30,-,PO/2 P1,Total=5")]
    [InlineData("ddlPoType=ALL;ddlPoStatus=2", "PO/1 P1,Total=10,PO/1 P2,Total=50")]
    [InlineData("ddlPoType=", "")]
    public void ItemWisePoFilters(string keys, string expected)
    {
        string co = Company();
        // ItemRow turns each row into "PO product", "Total=units" or "-", which keeps the grouping
        // visible in one string.
        JsonNode rows = Post(co, "GET_ITEMWISE_PURCHASE_REQUEST", March + keys);
        Assert.Equal(expected, string.Join(",", rows.AsArray().Select(ItemRow)));
    }
}
