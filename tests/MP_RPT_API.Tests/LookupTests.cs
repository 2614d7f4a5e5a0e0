/*
 * Checks the context and lookup requests behind the report filters. Each test seeds a company
 * through Company() or Seed.Company(), posts one REQTYPE to a controller, and compares a flattened
 * form of the answer with an expected string. Body turns a "KEY=value&KEY=value" string into the
 * posted dictionary, and Keys first swaps the {co} and {co2} placeholders for real company ids.
 * Rows flattens a JSON array into "a=b;c=d" form. A row present in the seed but missing from an
 * expected list, such as an inactive store or a black-listed supplier, shows that the request
 * filters it out. Requests that fail answer the empty string.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace MP_RPT_API.Tests;

/// <summary>The context and lookup requests that fill a report's filters, in the three controllers.</summary>
public class LookupTests
{
    /// <summary>
    /// These are constants because the InlineData attributes use them as arguments, and attribute
    /// arguments must be compile-time constants.
    /// </summary>
    const string MR = "MaterialReport", MA = "MaterialAnalysis", P = "PurchaseReportSvc";
    /// <summary>
    /// Formatting with the invariant culture keeps month names and date separators independent of
    /// the test machine's culture.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Seed.Company() and more: store S4 "Annex Store" (unit 2, no MR validation), inactive store S5
    /// "Closed Store", units 1 and 2, inactive store group RG2 and cost-centre group CG2, reorder groups,
    /// major group MG2 over group PG3 (SALE_IND 1, no store), inactive category CAT2, products P4 "Salt
    /// Rock" (NA1 set) and P5 "Soap Bar" (SALE_IND 1), suppliers V2 (approved), V3 (black-listed), a
    /// customer, taxes CESS, GST and reserved RND, PO control, categories and types.
    /// </summary>
    static string Company()
    {
        // Every inserted row is keyed by co, the id that Seed.Company returns, so each test reads
        // only the rows of its own company.
        string co = Seed.Company();
        // The extra rows are the cases the lists must drop or keep. Closed store S5 appears in
        // GET_STORE but not in GET_TYPE_STORE. Reserved tax RND never appears. Black-listed
        // supplier V3 is found only by the PO item supplier search. PO types T1 and T2 are granted
        // to U1 through AAPO0M0004.
        Api.Sql($@"
INSERT INTO STR_STORE (COMPANY_ID, STORE_ID, STORE_NM, APPL_GS_CAT, STOCK_IND, STR_CC_IND, UNIT_ID, MR_VALIDATION_IND, INACTIVE_IND) VALUES
  ('{co}', 'S4', 'Annex Store', 'G', 1, 0, 2, 0, NULL), ('{co}', 'S5', 'Closed Store', 'G', 1, 0, 1, 1, 1);
INSERT INTO MST_UNIT (COMPANY_ID, UNIT_ID, UNIT_NM) VALUES ('{co}', '1', 'Main Unit'), ('{co}', '2', 'Annex Unit');
INSERT INTO AASTRM0041 (COMPANY_ID, STR_GR_ID, STR_GR_NM, INACTIVE_IND) VALUES ('{co}', 'RG2', 'Old Group', 1);
INSERT INTO STR_COST_CENTER_GROUP (COMPANY_ID, COST_GR_ID, COST_GR_NM, INACTIVE_IND) VALUES ('{co}', 'CG2', 'Closed Outlets', 1);
INSERT INTO AASTRM0101 (COMPANY_ID, REORDER_GR_ID, REORDER_GR_NM) VALUES ('{co}', 'RO1', 'Fast Moving'), ('{co}', 'RO2', 'Slow Moving');
INSERT INTO AAMSTM0061 (COMPANY_ID, MAJ_GRP_ID, MAJ_GRP_NM) VALUES ('{co}', 'MG2', 'Cleaning');
INSERT INTO MST_PROD_GROUP (COMPANY_ID, PROD_GR_ID, PROD_GR_NM, MAJ_GRP_ID, SALE_IND) VALUES ('{co}', 'PG3', 'Housekeeping', 'MG2', 1);
INSERT INTO MST_PROD_CATEGORY (COMPANY_ID, PROD_CAT_ID, PROD_CAT_NM, A_IND) VALUES ('{co}', 'CAT2', 'Packing', 0);
INSERT INTO MST_PROD (COMPANY_ID, PROD_ID, PROD_NM1, PROD_NM2, PROD_GR_ID, PROD_SUB_GR_ID, SALE_IND, NA1) VALUES
  ('{co}', 'P4', 'Salt', 'Rock', 'PG1', 'SG1', 2, 'X'), ('{co}', 'P5', 'Soap', 'Bar', 'PG3', NULL, 1, NULL);
INSERT INTO MST_PARTY (COMPANY_ID, PARTY_ID, PARTY_NM, PARTY_TY_ID, BLACK_LIST_IND) VALUES
  ('{co}', 'V2', 'Beta Supplies', 'S', 'A'), ('{co}', 'V3', 'Gamma Black', 'S', 'B'), ('{co}', 'C1', 'Cash Customer', 'C', 'A');
INSERT INTO PO_VEND_PROD (COMPANY_ID, PARTY_ID) VALUES ('{co}', 'V2');
INSERT INTO PO_TAX (COMPANY_ID, TAX_ID, TAX_NM, COMPUTE_SEQ_NO, B_IND, RESERVE_IND) VALUES
  ('{co}', 'CESS', 'Cess', 2, NULL, NULL), ('{co}', 'GST', 'Goods Tax', 3, 1, NULL), ('{co}', 'RND', 'Round Off', 4, NULL, 1);
INSERT INTO PO_CONTROL (COMPANY_ID, NF1_IND, NG1_IND) VALUES ('{co}', 1, 0);
INSERT INTO PO_CATEGORY (COMPANY_ID, PO_CAT_ID, PO_CAT_NM) VALUES ('{co}', 'PC2', 'Services'), ('{co}', 'PC1', 'Local');
INSERT INTO PO_TYPE (COMPANY_ID, PO_TY_ID, PO_TY_NM, GS_IND, INDENT_APPL_IND, APPROVE_VEND_IND) VALUES
  ('{co}', 'T1', 'Local PO', NULL, 1, 1), ('{co}', 'T2', 'Service PO', 1, 2, 0), ('{co}', 'T3', 'Import PO', NULL, 0, NULL), ('{co}', 'T4', 'Cash PO', NULL, 2, 0);
INSERT INTO AAPO0M0004 (COMPANY_ID, PO_TY_ID, USER_ID) VALUES ('{co}', 'T1', 'U1'), ('{co}', 'T2', 'U1');");
        return co;
    }

    /// <summary>The request of reqType for company co; keys are "KEY=value" joined by '&amp;'.</summary>
    static Dictionary<string, string> Body(string reqType, string co, string keys, string user = "U1")
    {
        // REQTYPE, COMPID and USERID are always present. A later key of the same name overwrites
        // them, so "COMPID={co}-{co2}" replaces the company. Keys compare case-sensitively, so
        // "compId" is added as a separate entry beside COMPID.
        var body = new Dictionary<string, string> { ["REQTYPE"] = reqType, ["COMPID"] = co, ["USERID"] = user };
        // RemoveEmptyEntries lets an empty keys string add nothing. Splitting at the first '='
        // only keeps any later '=' inside the value, and "ddlBasics=" gives the value "". An entry
        // with no '=' throws IndexOutOfRangeException.
        foreach (string kv in keys.Split('&', StringSplitOptions.RemoveEmptyEntries))
            body[kv.Split('=', 2)[0]] = kv.Split('=', 2)[1];
        return body;
    }

    /// <summary>
    /// user defaults to U1, the user named by the seeded store privileges and PO type grants.
    /// </summary>
    static JsonNode Post(string controller, string reqType, string co, string keys = "", string user = "U1") =>
        Api.Post(controller, Body(reqType, co, keys, user));

    /// <summary>Each row's values of the columns cols joined by '=', rows joined by ';' (in ordinal order when sorted).</summary>
    static string Rows(JsonNode rows, string cols = "id,value", bool sorted = false)
    {
        // A column missing from a row gives null through ?., and string.Join writes null as
        // nothing, so a row with only an id renders as "S1=". For example, {id:"S1", value:"Main
        // Store"} renders as "S1=Main Store".
        var r = rows.AsArray().Select(x => string.Join("=", cols.Split(',').Select(c => x[c]?.ToString())));
        // Expectations passed with sorted false check the server's own order, which here is mostly
        // by name. Sorted ones use ordinal order, so "1=Main Unit" comes before "2=Annex Unit"
        // under any culture.
        return string.Join(";", sorted ? r.Order(StringComparer.Ordinal) : r);
    }

    /// <summary>
    /// For example, "COMPID={co}-{co2}" becomes the two ids joined by '-'. A keys string without
    /// placeholders passes through unchanged.
    /// </summary>
    static string Keys(string keys, string co, string co2) => keys.Replace("{co2}", co2).Replace("{co}", co);

    [Fact]
    public void SessionAndCompanyContext()
    {
        // A fresh user id ensures that the only MST_USER rows are the three inserted. The property
        // list is expected to hold c1 (ACTIVE_ID 1) and c2 (ACTIVE_ID 5) but not c3 (ACTIVE_ID 0).
        string c1 = Company(), c2 = Seed.Company(), c3 = Seed.Company(), user = Api.NewId("U");
        // Only c2 is changed. The asserts show c1 keeping its seeded date format "1" and
        // majgrpappl "1", while c2 answers "2" and "0".
        Api.Sql($@"UPDATE MST_COMPANY SET DEF_DT_FORMAT = '2', MAT_MUL_IND = 0, PROD_HIGH_GRP_APPL = NULL WHERE COMPANY_ID = '{c2}';
INSERT INTO MST_USER (USER_ID, COMPANY_ID, ACTIVE_ID) VALUES ('{user}', '{c1}', 1), ('{user}', '{c2}', 5), ('{user}', '{c3}', 0);");
        // Company ids are compared in ordinal order because the property rows are sorted the same
        // way before comparing.
        string both = string.Join(";", new[] { c1, c2 }.Order(StringComparer.Ordinal));
        foreach (string controller in new[] { MR, MA, P })
            Assert.Equal(both, Rows(Post(controller, "GET_PROPERTYLOAD", c1, "", user), "id", true));
        // Each GET_FNMULPROPERTY row carries TYPE 1 beside the id, so the expected "1=c1;1=c2" is
        // built from "c1;c2" by prefixing "1=" to every entry.
        Assert.Equal("1=" + both.Replace(";", ";1="), Rows(Post(P, "GET_FNMULPROPERTY", c1, "", user), "TYPE,id", true));
        Assert.Equal("2", Rows(Post(MR, "GET_MSTCOMPANY", c2), "DEF_DT_FORMAT"));
        Assert.Equal("2", (string)Post(MA, "GET_DEFDATEFORMAT", c2));
        Assert.Equal("1", (string)Post(P, "GET_DEFDATEFORMAT", c1));
        Assert.Equal("1", Rows(Post(MR, "GET_HIDEGRDCOLUMN", c1), "majgrpappl"));
        Assert.Equal("0", Rows(Post(MA, "GET_HIDEGRDCOLUMN", c2), "majgrpappl"));
        // COMP_ID picks c1 even though COMPID names c2, so the answer is c1's "1" and not c2's
        // "0".
        Assert.Equal("1", Rows(Post(P, "GET_HIDEGRDCOLUMN", c2, "COMP_ID=" + c1), "majgrpappl"));
        // Here COMPID carries a comma-separated list of two companies, and the answer is a single
        // value.
        Assert.Equal("1", (string)Post(MR, "GET_CLEAR_FILED", c1 + "," + c2));
        string month = DateTime.Now.ToString("MMM yyyy", Inv);
        // Each company gives the current month as "MMM yyyy", its date format and base currency.
        // The rows are sorted, so c1's format 1 comes before c2's format 2.
        Assert.Equal($"{month}=1=INR;{month}=2=INR", Rows(Post(MA, "GET_CURRET_MONTH_YEAR", c1 + "," + c2), "CURDT1,DEF_DT_FORMAT,BASE_CURRENCY_ID", true));
    }

    // Fields are "NAME=.NET date format", a trailing * comparing the start only; offset "" is server time.
    [Theory]
    [InlineData(MR, "GET_MSTFORMAT", "", "-11:00", "CURDT=dd/MM/yyyy HH:mm;CURDT1=yyyy-MM-dd;STARTDT=yyyy-MM-01;MNTHYEAR= MMM yyyy")]
    [InlineData(MA, "GET_MSTFORMAT", "", "-11:00", "CURDT=dd/MM/yyyy HH:mm;CURDT1=yyyy-MM")]
    [InlineData(P, "GET_MSTFORMAT", "compId={co}", "+04:00", "CURDT=dd/MM/yyyy;CURDT1=yyyy-MM-dd")]
    [InlineData(MA, "GET_CURRENTDT", "", "-11:00", "CURDT=yyyy/MM/dd;CURDT1=dd/MM/yyyy;DAYNM=dddd")]
    [InlineData(P, "GET_CURRENTDT", "", "", "CURDT=yyyy/MM/dd;CURDT1=dd/MM/yyyy;DAYNM=dddd")]
    [InlineData(MR, "GET_CURRENTDT", "COMPID={co},{co2}", "-11:00", "CURDT=yyyy/MM/dd;CurDtTMM=HH:mm")]
    [InlineData(MR, "GET_FNLOADCURRDTTM", "", "+04:00", "CURRDATE=dd/MM/yyyy HH:mm;CURRTM=HH:mm*;CURRTMHHSS=yyyy-MM-dd HH:mm*")]
    public void TodayAtTheCompanyOffset(string controller, string reqType, string keys, string offset, string fields)
    {
        // Both companies get an FO_CONTROL row, which the two-company GET_CURRENTDT case reads
        // through {co2}. Only co gets the offset.
        string co = Seed.Company(), co2 = Seed.Company();
        Api.Sql($"INSERT INTO FO_CONTROL (COMPANY_ID) VALUES ('{co}'), ('{co2}')");
        // With an empty offset, GMT_OFFSET keeps its seeded value and the expected time is the
        // test machine's local clock.
        if (offset != "") Api.Sql($"UPDATE MST_COMPANY SET GMT_OFFSET = '{offset}' WHERE COMPANY_ID = '{co}'");
        // TimeSpan.Parse does not accept a leading '+', so it is trimmed, while "-11:00" parses as
        // a negative span. For example, 10:30 UTC with "-11:00" gives 23:30 on the previous day.
        DateTime Now() => offset == "" ? DateTime.Now : DateTime.UtcNow + TimeSpan.Parse(offset.TrimStart('+'), Inv);
        // The times are taken before and after the request, so a value that rolls over to a new
        // minute or day during the call still matches one of them.
        DateTime before = Now();
        JsonNode answer = Post(controller, reqType, co, Keys(keys, co, co2));
        DateTime after = Now();
        // Some requests answer an array, whose first row is read, and others answer a single
        // object.
        JsonNode row = answer is JsonArray a ? a[0] : answer;
        foreach (string field in fields.Split(';'))
        {
            // The format is the text after the first '=' with any '*' removed. "yyyy-MM-01" writes
            // a literal 01, the first of the month, and the leading space in " MMM yyyy" is
            // expected in MNTHYEAR.
            string name = field.Split('=', 2)[0], format = field.Split('=', 2)[1].TrimEnd('*'), got = (string)row[name];
            bool start = field.EndsWith('*');
            // A '*' field only has to begin with the formatted time, so "HH:mm*" accepts
            // "14:05:33". A field without '*' must match exactly. The failure message names the
            // field and the value received.
            Assert.True(new[] { before, after }.Any(t => start ? got.StartsWith(t.ToString(format, Inv)) : got == t.ToString(format, Inv)), name + " = " + got);
        }
    }

    /// <summary>
    /// Multi-company requests list a store once for each company that has it. S4 exists only in co
    /// and appears once, while S1 appears for both co and co2. CC1 appears only where ddlBasics or
    /// the request type admits cost centres.
    /// </summary>
    [Theory]
    [InlineData(MA, "GET_STOREID", "COMPID={co}-{co2}&ddlBasics=0", false,
        "S4=Annex Store;S2=Bar Store;S2=Bar Store;CC1=Kitchen;CC1=Kitchen;S1=Main Store;S1=Main Store;S3=Service Store;S3=Service Store")]
    [InlineData(P, "GET_STOREID", "ddlBasics=G", false, "S4=Annex Store;S2=Bar Store;S1=Main Store")]
    [InlineData(MR, "GET_STOREID_STOCK", "ddlBasics=", false, "S4=Annex Store;S2=Bar Store;S1=Main Store;S3=Service Store")]
    [InlineData(MR, "GET_STOREID_STOCK_MULTI", "compId={co},{co2}&ddlBasics=S", false,
        "S4=Annex Store;S2=Bar Store;S2=Bar Store;S1=Main Store;S1=Main Store;S3=Service Store;S3=Service Store")]
    [InlineData(MR, "GET_STORE", "", false, "S4=Annex Store;S2=Bar Store;S5=Closed Store;CC1=Kitchen;S1=Main Store;S3=Service Store")]
    [InlineData(MR, "GET_TYPE_STORE", "", false, "S4=Annex Store;S2=Bar Store;CC1=Kitchen;S1=Main Store;S3=Service Store")]
    [InlineData(MR, "GET_CC_TRANSFER_STORE", "", false, "S4=Annex Store;S2=Bar Store;S1=Main Store;S3=Service Store")]
    [InlineData(MR, "GET_GROUPSTORE", "", false, "RG2=Old Group;RG1=Report Group")]
    [InlineData(MA, "GET_GROUPSTORE", "COMPID={co}-{co2}", false, "RG2=Old Group;RG1=Report Group;RG1=Report Group")]
    [InlineData(MR, "GET_GROUPSTOREQUERIES", "compId={co},{co2}", false, "RG1=Report Group;RG1=Report Group")]
    [InlineData(MR, "GET_REPORT_GROUP", "", false, "RG2=Old Group;RG1=Report Group")]
    [InlineData(MR, "GET_PARENT_COSTCENTER", "", false, "CG1=Food Outlets")]
    [InlineData(MA, "GET_DEPARTMENT", "COMPID={co}-{co2}", false, "D2=Kitchen Dept;D2=Kitchen Dept;D1=Stores Dept;D1=Stores Dept")]
    [InlineData(P, "GETSTOREID", "", false, "S4=Annex Store;S2=Bar Store;S5=Closed Store;CC1=Kitchen;S1=Main Store;S3=Service Store")]
    [InlineData(MR, "GETMSTUNIT", "", true, "1=Main Unit;2=Annex Unit")]
    [InlineData(P, "GETMSTUNIT", "", true, "1=Main Unit;2=Annex Unit")]
    public void StoreCostCentreUnitAndDepartmentLists(string controller, string reqType, string keys, bool sorted, string expected)
    {
        // co2 is a plain seeded company, so it repeats the seeded stores and groups but none of
        // Company()'s additions.
        string co = Company(), co2 = Seed.Company();
        Assert.Equal(expected, Rows(Post(controller, reqType, co, Keys(keys, co, co2)), "id,value", sorted));
    }

    // privileged: the company grants U1 stores S1 and CC1 only (STR_PRIVLD, PO_CONTROL.NG1_IND 1).
    [Theory]
    [InlineData(MA, "GET_STOREID", "ddlBasics=G&ddlCategory=1", false, "S4;S2;S1")]
    [InlineData(MA, "GET_STOREID", "ddlBasics=0&ddlCategory=2", false, "CC1")]
    [InlineData(MA, "GET_STOREID", "ddlBasics=S", false, "S3")]
    [InlineData(MA, "GET_STOREID", "ddlBasics=G", true, "CC1;S1")]
    [InlineData(P, "GET_STOREID", "ddlBasics=S", false, "S3")]
    [InlineData(P, "GET_STOREID", "ddlBasics=", false, "S4;S2;CC1;S1;S3")]
    [InlineData(MR, "GET_STOREID_STOCK", "ddlBasics=G", false, "S4;S2;S1;S3")]
    [InlineData(MR, "GET_TYPE_STORE", "", true, "CC1;S1")]
    [InlineData(MR, "GET_CC_TRANSFER_STORE", "", true, "S1")]
    [InlineData(P, "GETSTOREID", "UnitId=2", false, "S4")]
    [InlineData(P, "GETSTOREID", "vCaseId=1", false, "S4;S5;CC1;S1;S3")]
    [InlineData(P, "GETSTOREID", "vCaseId=1", true, "CC1;S1")]
    public void StoresByBasisCategoryUnitAndPrivilege(string controller, string reqType, string keys, bool privileged, string expected)
    {
        // These keys contain no placeholders, so they are posted as written.
        string co = Company();
        // With privileges switched on, U1 is granted S1 and CC1 only, and U2's S2 grant must not
        // reach U1's list. GET_TYPE_STORE then drops to "CC1;S1", while the ddlBasics=S case still
        // answers S3.
        if (privileged)
            Api.Sql($@"UPDATE STR_CONTROL SET USER_PRIVLD_IND = 1 WHERE COMPANY_ID = '{co}'; UPDATE PO_CONTROL SET NG1_IND = 1 WHERE COMPANY_ID = '{co}';
INSERT INTO STR_PRIVLD (COMPANY_ID, USER_ID, APPL_STORE_ID) VALUES ('{co}', 'U1', 'S1'), ('{co}', 'U1', 'CC1'), ('{co}', 'U2', 'S2');");
        Assert.Equal(expected, Rows(Post(controller, reqType, co, keys), "id"));
    }

    [Fact]
    public void RequisitionScreenListsWithStorePrivileges()
    {
        // U1 is granted S2 and U2 is granted S1. The full Store list still shows both stores, but
        // StoreResp shows only U1's S2.
        string co = Company();
        Api.Sql($@"UPDATE STR_CONTROL SET USER_PRIVLD_IND = 1 WHERE COMPANY_ID = '{co}';
INSERT INTO STR_PRIVLD_MR (COMPANY_ID, STORE_ID, USER_ID) VALUES ('{co}', 'S2', 'U1'), ('{co}', 'S1', 'U2');");
        // MR answers named members. P answers the same six lists as Item1 to Item6, in the same
        // order as names.
        JsonNode mr = Post(MR, "GET_METERIALSTORE", co), p = Post(P, "GET_METERIALSTORE", co);
        string[] names = { "Store", "StoreResp", "CCGroup", "Department", "Brand", "Category" };
        string[] expected = { "S2=Bar Store;S1=Main Store", "S2=Bar Store", "CG1=Food Outlets", "D1=Stores Dept;D2=Kitchen Dept",
            "RG1=Report Group;RG2=Old Group", "CAT1=Raw Material;CAT2=Packing" };
        for (int i = 0; i < names.Length; i++)
        {
            // The first two lists are checked in server order and the rest are sorted by id, for
            // example "D1=Stores Dept;D2=Kitchen Dept".
            Assert.Equal(expected[i], Rows(mr[names[i]], "id,value", i > 1));
            Assert.Equal(expected[i], Rows(p["Item" + (i + 1)], "id,value", i > 1));
        }
    }

    /// <summary>
    /// Sub-group ids combine the sub-group and its group, as in "SG1-PG1". The same "r" name search
    /// gives different product sets per controller: MA also lists P5 "Soap Bar", and MR's
    /// GET_FNPRODUCTSEARCH leaves out P4.
    /// </summary>
    [Theory]
    [InlineData(MR, "GET_LOADPRODGRP", "", "id,value", false, "PG2=Beverage;PG1=Food")]
    [InlineData(MA, "GET_LOADPRODGRP", "", "id,value", true, "PG1=Food;PG2=Beverage")]
    [InlineData(P, "GET_LOADPRODGRP", "COMPID={co},{co2}", "id,value", true, "PG1=Food;PG2=Beverage")]
    [InlineData(MR, "GET_LOADPRODSUBGRP", "PrdGrpID=PG1,PG2", "prod_SUB_GR_ID,value,id", false, "SG1=Dry=SG1-PG1;SG2=Juice=SG2-PG2")]
    [InlineData(MA, "GET_LOADPRODSUBGRP", "PrdGrpID=PG2", "PROD_SUB_GR_ID,value,id", true, "SG2=Juice=SG2-PG2")]
    [InlineData(P, "GET_LOADPRODSUBGRP", "COMPID={co},{co2}&PrdGrpID=PG1", "prod_SUB_GR_ID,value,id", false, "SG1=Dry=SG1-PG1;SG1=Dry=SG1-PG1")]
    [InlineData(MR, "GET_PRODUCT", "ProdNM=r", "id,value,PROD_NM2", false, "P1=Rice Basmati=Rice Basmati;P4=Salt Rock=Salt Rock;P2=Sugar White=Sugar White")]
    [InlineData(MA, "GET_PRODUCT", "ProdNM=r", "prod_id,id,PROD_NM2", true, "P1=Rice Basmati=Rice Basmati;P2=Sugar White=Sugar White;P4=Salt Rock=Salt Rock;P5=Soap Bar=Soap Bar")]
    [InlineData(P, "GET_PRODUCT", "ProdNM=r", "id,value", false, "P1=Rice Basmati;P4=Salt Rock;P2=Sugar White")]
    [InlineData(MR, "GET_FNPRODUCTSEARCH", "PRODNM=r&PAGE_NO=0&TOP=10", "id,value,PROD_NM", false, "P1=Rice Basmati=Rice Basmati;P2=Sugar White=Sugar White")]
    [InlineData(MA, "GET_FNPRODUCTSEARCH", "PRODNM=r&PAGE_NO=0&TOP=10", "id,value,PROD_NM", false, "P1=Rice Basmati=Rice Basmati;P2=Sugar White=Sugar White")]
    [InlineData(P, "GET_FNPRODUCTSEARCH", "PRODNM=r&PAGE_NO=0&TOP=10", "id,value,PROD_NM", false, "P1=Rice Basmati=Rice Basmati;P2=Sugar White=Sugar White")]
    [InlineData(P, "GET_SUPPLIERLOADS", "PRODNM=r&PAGE_NO=0&TOP=10", "id,value,PROD_NM", false, "P1=Rice Basmati=Rice Basmati;P2=Sugar White=Sugar White")]
    [InlineData(MR, "GET_MAJOR_PRODUCT_GROUP", "", "id,value", false, "MG1=Consumables")]
    [InlineData(MA, "GET_MAJOR_PRODUCT_GROUP", "", "id,value", false, "MG2=Cleaning;MG1=Consumables")]
    [InlineData(MR, "GET_PRODUCT_CATEGORY", "", "id,value", false, "CAT2=Packing;CAT1=Raw Material")]
    [InlineData(MA, "GET_PRODUCT_CATEGORY", "", "id,value", true, "CAT1=Raw Material")]
    [InlineData(MR, "GET_LOAD_REORDERGRP", "COMPID={co},{co2}", "id,value", true, "RO1=Fast Moving;RO2=Slow Moving")]
    [InlineData(MR, "GET_TRANSCATION_TYPE", "", "id,value", true, "I1=Issue;I2=Transfer Out;J1=Issue Return")]
    [InlineData(MA, "GET_PRODUCTFILTER", "PROD_NM=r", "id,value", false, "P1=Rice Basmati;P2=Sugar White")]
    [InlineData(P, "GET_LOADPRODNM", "ProdNM=r", "prod_id,id,value", true, "P1=Rice Basmati=Rice Basmati;P2=Sugar White=Sugar White;P4=Salt Rock=Salt Rock;P5=Soap Bar=Soap Bar")]
    public void ProductGroupCategoryAndTypeLists(string controller, string reqType, string keys, string cols, bool sorted, string expected)
    {
        // Keys substitutes the company placeholders before posting. The cols argument names the
        // columns compared, which differ per request.
        string co = Company(), co2 = Seed.Company();
        Assert.Equal(expected, Rows(Post(controller, reqType, co, Keys(keys, co, co2)), cols, sorted));
    }

    /// <summary>
    /// PAGE_NO counts from 0, so page 1 with TOP=1 returns the second match, P2. "SORTBY=id;x" is
    /// accepted by MA, which answers P3;P1;P2, while MR answers "" for the same keys in
    /// MistakeAnswersEmpty.
    /// </summary>
    [Theory]
    [InlineData(MR, "GET_FNPRODUCTSEARCH", "PRODNM=r&PAGE_NO=1&TOP=1", "P2")]
    [InlineData(MR, "GET_FNPRODUCTSEARCH", "PAGE_NO=0&TOP=5&SORTBY=id&DIR=desc", "P3;P2;P1")]
    [InlineData(MA, "GET_FNPRODUCTSEARCH", "PRODNM=s&BEGIN_SRCH=1&PAGE_NO=0&TOP=5", "P2")]
    [InlineData(MA, "GET_FNPRODUCTSEARCH", "PAGE_NO=0&TOP=5&SORTBY=id;x", "P3;P1;P2")]
    [InlineData(P, "GET_FNPRODUCTSEARCH", "PRODID=P3&PAGE_NO=0&TOP=5", "P3")]
    [InlineData(P, "GET_SUPPLIERLOADS", "PAGE_NO=0&TOP=2&SORTBY=PROD_NM&DIR=DESC", "P2;P1")]
    [InlineData(MR, "GET_LOADPRODGRP", "STORE_ID=S2", "PG2")]
    [InlineData(MR, "GET_LOADPRODGRP", "MAJ_GRP_ID=MG2", "")]
    [InlineData(MR, "GET_LOADPRODGRP", "COST_GR_ID=CG1&STORE_ID=S1,S2", "PG2;PG1")]
    [InlineData(MR, "GET_MAJOR_PRODUCT_GROUP", "STORE_ID=S3", "")]
    [InlineData(MR, "GET_MAJOR_PRODUCT_GROUP", "COST_GR_ID=CG1,CG2", "MG1")]
    public void ProductSearchPagesSortsAndStoreFilters(string controller, string reqType, string keys, string expected)
    {
        // A fresh company per case, with keys posted unchanged and only the id column compared.
        string co = Company();
        Assert.Equal(expected, Rows(Post(controller, reqType, co, keys), "id"));
    }

    /// <summary>
    /// GET_POTYPE lists only T2 for U1, while GETPOTYPE lists all four types. GET_DYN_TAX leaves
    /// out reserved RND. GET_RECIPTPOTYPE also lists the seeded VAT. GET_POTYPE_INDLOAD answers one
    /// Column1 value per PO type, sorted to "0;0;0;1".
    /// </summary>
    [Theory]
    [InlineData(MR, "GET_SUPPLIERLOAD", "", "id,value", false, "V1=Alpha Traders;V2=Beta Supplies")]
    [InlineData(P, "GET_SUPPLIERLOAD", "", "id,value", false, "V1=Alpha Traders;V2=Beta Supplies")]
    [InlineData(MR, "GET_DYN_TAX", "", "id,labelRight", false, "GST=Goods Tax;CESS=Cess")]
    [InlineData(MR, "GET_RECIPTPOTYPE", "", "TAX_ID,TAX_NM", false, "VAT=Value Added Tax;CESS=Cess;GST=Goods Tax")]
    [InlineData(MA, "GET_SUPPLIERPOITEMQERY", "COMPID={co},{co2}&PARTY_NM=a", "id,value", false, "V1=Alpha Traders;V1=Alpha Traders;V2=Beta Supplies;V3=Gamma Black")]
    [InlineData(P, "GET_SUPPLIERPOITEMQERY", "PARTY_NM=ET", "id,value", true, "V2=Beta Supplies")]
    [InlineData(P, "GET_POTYPE", "", "id,value", true, "T2=Service PO")]
    [InlineData(P, "GETPOTYPE", "", "id,value", true, "T1=Local PO;T2=Service PO;T3=Import PO;T4=Cash PO")]
    [InlineData(P, "GETPOCATEGORY", "", "id,value", false, "PC1=Local;PC2=Services")]
    [InlineData(P, "GET_POCONTROL", "", "Column1", false, "1")]
    [InlineData(P, "GET_POTYPE_INDLOAD", "", "Column1", true, "0;0;0;1")]
    public void SupplierPoSetupAndTaxLists(string controller, string reqType, string keys, string cols, bool sorted, string expected)
    {
        // co2 only matters where keys include {co2}, as in the two-company supplier search that
        // repeats V1.
        string co = Company(), co2 = Seed.Company();
        Assert.Equal(expected, Rows(Post(controller, reqType, co, Keys(keys, co, co2)), cols, sorted));
    }

    /// <summary>
    /// NFIND and Basis combine: NFIND=1 alone gives T2, Basis=1 alone gives T1;T4, and both
    /// together narrow to T1. APPROVE_VEND_IND=1 keeps only V2, the supplier with a PO_VEND_PROD
    /// row.
    /// </summary>
    [Theory]
    [InlineData(P, "GET_POTYPE", "NFIND=1&Basis=1", "T1")]
    [InlineData(P, "GET_POTYPE", "Basis=1", "T1;T4")]
    [InlineData(P, "GET_POTYPE", "NFIND=1", "T2")]
    [InlineData(MR, "GET_SUPPLIERLOAD", "APPROVE_VEND_IND=1", "V2")]
    [InlineData(P, "GET_SUPPLIERLOAD", "APPROVE_VEND_IND=1", "V2")]
    public void PoTypesByUserAndBasisAndApprovedSuppliers(string controller, string reqType, string keys, string expected)
    {
        // Rows are sorted by id, so only the set of ids is checked, not the server's order.
        string co = Company();
        Assert.Equal(expected, Rows(Post(controller, reqType, co, keys), "id", true));
    }

    // A list key left out or blank, or a value the code turns away: the handler logs the failed statement and answers "".
    [Theory]
    [InlineData(MR, "GET_CLEAR_FILED", "COMPID=")]
    [InlineData(P, "GET_MSTFORMAT", "")]
    [InlineData(MR, "GET_GROUPSTOREQUERIES", "")]
    [InlineData(MR, "GET_STOREID_STOCK_MULTI", "ddlBasics=G")]
    [InlineData(MA, "GET_STOREID", "ddlBasics=X")]
    [InlineData(MR, "GET_FNPRODUCTSEARCH", "PAGE_NO=0")]
    [InlineData(MR, "GET_FNPRODUCTSEARCH", "PAGE_NO=0&TOP=5&SORTBY=id;x")]
    [InlineData(P, "GET_LOADPRODSUBGRP", "PrdGrpID=")]
    public void MistakeAnswersEmpty(string controller, string reqType, string keys)
    {
        // PostRaw returns the unparsed body, so an empty answer compares as "" rather than failing
        // to parse as JSON.
        Assert.Equal("", Api.PostRaw(controller, Body(reqType, Company(), keys)));
    }
}
