/*
 * Seeds one or two companies with January 2024 issues from stores to cost centres and posts the
 * four MaterialReport consumption requests with different layouts and filters. Each answer is then
 * compared as a flattened string. Company() and Second() build their data on top of Masters().
 * Post() turns "KEY=value" strings into the request body, and Rows(), Cell() and Total() reduce
 * the JSON answer to text with numbers normalised. The expected figures all come from the same
 * seeded lines, so changing a quantity or value in Company() shifts most expected strings. In the
 * expectations P1 reads Rice Basmati, P2 Sugar White, P3 Apple Juice, CC1 Kitchen and CC2 Banquet.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace MP_RPT_API.Tests;

/// <summary>The consumption reports of MaterialReport: posted issues ('I', 'J') of stores to cost centres, summed per item.</summary>
public class ConsumptionTests
{
    /// <summary>
    /// Every report is asked for January 2024 only, which keeps Company()'s February issue out of
    /// all figures.
    /// </summary>
    const string From = "2024-01-01", To = "2024-01-31";

    /// <summary>
    /// Seed's masters plus cost centre CC2 "Banquet" (department D1, no cost-centre group, store
    /// group RG2; CC1 joins RG1) and major group MG2 "Drinks" over PG2.
    /// </summary>
    static string Masters(string prefix)
    {
        string co = Seed.Company(prefix);
        // CC2 goes into department D1 and store group RG2, and PG2 moves under major group MG2.
        // The expectations show D1 as Stores Dept and PG2's Apple Juice under Drinks. CC2 has no
        // parent cost centre, so layouts grouped by parent list it under its own name, Banquet.
        Api.Sql($@"INSERT INTO STR_STORE (COMPANY_ID, STORE_ID, STORE_NM, APPL_GS_CAT, STOCK_IND, STR_CC_IND, DEPART_ID, COST_GR_ID, UNIT_ID, MR_VALIDATION_IND)
  VALUES ('{co}', 'CC2', 'Banquet', 'G', 9, 2, 'D1', NULL, 1, 1);
INSERT INTO AASTRM0041 (COMPANY_ID, STR_GR_ID, STR_GR_NM) VALUES ('{co}', 'RG2', 'Second Group');
INSERT INTO AASTRM0042 (COMPANY_ID, STORE_ID, STR_GR_ID) VALUES ('{co}', 'CC1', 'RG1'), ('{co}', 'CC2', 'RG2');
INSERT INTO AAMSTM0061 (COMPANY_ID, MAJ_GRP_ID, MAJ_GRP_NM) VALUES ('{co}', 'MG2', 'Drinks');
UPDATE MST_PROD_GROUP SET MAJ_GRP_ID = 'MG2' WHERE COMPANY_ID = '{co}' AND PROD_GR_ID = 'PG2';");
        return co;
    }

    /// <summary>
    /// January 2024: S1 issues CC1 2 BOX P1 (240) and 5 P2 (50), S2 issues CC1 4 P3 (80), S1
    /// issues CC2 1 BOX P1 (120) and 2 P3 (40), CC1 returns 1 P2 (-10, a 'J' line); left out: a
    /// transfer S1 to S2, a February issue and a receipt. So CC1 takes 360, CC2 160.
    /// </summary>
    static string Company(string prefix = "A")
    {
        string co = Masters(prefix);
        // P1 is issued in boxes with factor 12, and the reports show it with quantity 2 and unit
        // Box. Rates therefore come out per box: 240 / 2 = 120.
        Seed.Trn(co, co + "-1", 1, "S1", "I", "I1", "2024-01-10", "100000", "CC1", ("P1", "BOX", 2, 12, 240), ("P2", "NOS", 5, 1, 50));
        Seed.Trn(co, co + "-2", 2, "S2", "I", "I1", "2024-01-15", "100000", "CC1", ("P3", "NOS", 4, 1, 80));
        Seed.Trn(co, co + "-3", 3, "S1", "I", "I1", "2024-01-20", "100000", "CC2", ("P1", "BOX", 1, 12, 120), ("P3", "NOS", 2, 1, 40));
        // The 'J' return of one P2 nets against CC1's issue of five: 5 − 1 = 4 and 50 − 10 = 40,
        // which is the Kitchen Sugar White row of the expectations.
        Seed.Trn(co, co + "-4", 4, "S1", "J", "J1", "2024-01-25", "100000", "CC1", ("P2", "NOS", -1, 1, -10));
        // An 'I' issue whose receiving side is store S2, not a cost centre. Its 30 is outside the
        // 360 and 160, so every report must leave it out.
        Seed.Trn(co, co + "-5", 5, "S1", "I", "I2", "2024-01-12", "100000", "S2", ("P2", "NOS", 3, 1, 30));
        Seed.Trn(co, co + "-6", 6, "S1", "I", "I1", "2024-02-05", "100000", "CC1", ("P2", "NOS", 7, 1, 70));
        // A 'Q' receipt of 1200 from V1, which no consumption figure includes.
        Seed.Trn(co, co + "-7", 7, "S1", "Q", "Q1", "2024-01-05", "100000", "V1", ("P1", "BOX", 10, 12, 1200));
        return co;
    }

    /// <summary>A second property, sorting after Company()'s: S1 issues CC1 1 BOX P1 (150) and 3 P3 (36).</summary>
    static string Second()
    {
        // Reuses Masters() under prefix B, so the same cost centres, groups and item names appear
        // in a second company. That company's one issue gives 4 units and 186.
        string co = Masters("B");
        Seed.Trn(co, co + "-1", 1, "S1", "I", "I1", "2024-01-18", "100000", "CC1", ("P1", "BOX", 1, 12, 150), ("P3", "NOS", 3, 1, 36));
        return co;
    }

    /// <summary>
    /// Builds the MaterialReport body with REQTYPE, COMPID and USERID first, then each "KEY=value"
    /// argument. A later key replaces an earlier one of the same name, so an argument could even
    /// override COMPID.
    /// </summary>
    static JsonNode Post(string reqType, string co, params string[] keys)
    {
        var body = new Dictionary<string, string> { ["REQTYPE"] = reqType, ["COMPID"] = co, ["USERID"] = "U1" };
        // Empty strings are skipped, which lets theories pass "" where a layout needs no second
        // key.
        foreach (string kv in keys.Where(k => k != ""))
        {
            // Splits at the first '=' only, so a value may itself hold commas or '=' (as in
            // "COMP_ID=a,b"). Every non-empty argument must contain '=': otherwise eq is -1 and
            // the range below throws.
            int eq = kv.IndexOf('=');
            body[kv[..eq]] = kv[(eq + 1)..];
        }
        // Returns whatever the API answered, null included; several tests assert exactly that
        // null.
        return Api.Post("MaterialReport", body);
    }

    /// <summary>The rows as "a|b|..;" of the given columns, numbers without trailing zeros.</summary>
    static string Rows(JsonNode rows, string columns) =>
        string.Join(";", rows.AsArray().Select(r => string.Join("|", columns.Split(',').Select(c => Cell(r[c])))));

    /// <summary>
    /// A missing or JSON-null cell becomes "". Anything that parses as a decimal is rounded to four
    /// places and printed without trailing zeros (120.0000 gives "120", 19.50 gives "19.5"). Labels
    /// such as "Gr.Total" pass through unchanged.
    /// </summary>
    static string Cell(JsonNode v)
    {
        string s = v == null ? "" : v.ToString();
        return decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal d)
            ? Math.Round(d, 4).ToString("0.####", CultureInfo.InvariantCulture) : s;
    }

    /// <summary>
    /// Reads VALUE from the last row, which these reports fill with the grand total. Last() throws
    /// on an empty array, so Total only suits requests that return rows.
    /// </summary>
    static string Total(JsonNode rows) => Cell(rows.AsArray().Last()["VALUE"]);

    [Fact]
    public void ItemConsumptionByCostCentreAndProperty()
    {
        string a = Company(), b = Second();
        // COMPID names company A while COMP_ID lists both, and this request takes its end date as
        // TO_TM. Quantities are summed across units: A's 13 is 2 + 4 + 1 + 2 + 4 boxes and pieces
        // together, and 706 = 520 + 186.
        JsonNode rows = Post("GET_ITEMCONSUMPTION_SUMMARY", a, "GROUPLEVEL_1=1", $"COMP_ID={a},{b}", "FROM_DT=" + From, "TO_TM=" + To);
        Assert.Equal($"{a}|Banquet|Apple Juice|2|40|Nos;{a}|Kitchen|Apple Juice|4|80|Nos;{a}|Banquet|Rice Basmati|1|120|Box;" +
            $"{a}|Kitchen|Rice Basmati|2|240|Box;{a}|Kitchen|Sugar White|4|40|Nos;|||13|520|Property.Total;" +
            $"{b}|Kitchen|Apple Juice|3|36|Nos;{b}|Kitchen|Rice Basmati|1|150|Box;|||4|186|Property.Total;|||17|706|Gr.Total",
            Rows(rows, "COMPANY_ID,CCSTORE,ITEMNAME,QTY,VALUE,UOM"));
    }

    [Fact]
    public void CostCentreItemConsumption()
    {
        string co = Company();
        // RATE is value over quantity: Rice Basmati 240 / 2 = 120, Apple Juice 80 / 4 = 20, Sugar
        // White 40 / 4 = 10. Each cost centre closes with CC.Total, and an all-empty row separates
        // it from the next.
        JsonNode rows = Post("GET_CCITEMCONSUMPTIONSUMMARY", co, "GROUPBY=CCSTORE", "GROUPLVL2=0", "FROM_DT=" + From, "TO_DT=" + To);
        Assert.Equal("Banquet|Apple Juice|2|20|40|Nos;Banquet|Rice Basmati|1|120|120|Box;|CC.Total|||160|;|||||;" +
            "Kitchen|Apple Juice|4|20|80|Nos;Kitchen|Rice Basmati|2|120|240|Box;Kitchen|Sugar White|4|10|40|Nos;|CC.Total|||360|;|Gr.Total|||520|",
            Rows(rows, "CCSTORE,ITEMNAME,QTY,RATE,VALUE,UOM"));
    }

    [Fact]
    public void CostCentreConsumptionValueAcrossProperties()
    {
        string a = Company(), b = Second();
        // COMPID is the two ids joined by ',' with quotes between them, not a single id. Each
        // company gets its own Property.Total, and Gr.Total adds them: 520 + 186 = 706.
        JsonNode rows = Post("GET_CCCONSUMPTIONSUMMARY", $"{a}','{b}", "GROUPBY=CCSTORE", "GROUPLVL2=0", "FROM_DT=" + From, "TO_DT=" + To);
        Assert.Equal($"{a}|Banquet|160;{a}|Kitchen|360;|Property.Total|520;{b}|Kitchen|186;|Property.Total|186;|Gr.Total|706",
            Rows(rows, "COMPANY_ID,CCSTORE,VALUE"));
    }

    [Fact]
    public void DepartmentItemConsumption()
    {
        string co = Company();
        // CC1 reports under Kitchen Dept (360) and CC2 under Stores Dept (160). An all-empty row
        // separates the two departments, each closed by Department.Total.
        JsonNode rows = Post("GET_DEPARTMENTITOMSUMMARY", co, "GROUPLVL1=DEPARTNM", "GROUPLVL2=0", "FROM_DT=" + From, "TO_DT=" + To);
        Assert.Equal("Kitchen Dept|Apple Juice|4|20|80;Kitchen Dept|Rice Basmati|2|120|240;Kitchen Dept|Sugar White|4|10|40;" +
            "|Department.Total|||360;||||;Stores Dept|Apple Juice|2|20|40;Stores Dept|Rice Basmati|1|120|120;|Department.Total|||160;|Gr.Total|||520",
            Rows(rows, "DEPARTNM,ITEMNAME,QTY,RATE,VALUE"));
    }

    // The department layout orders only by company and item, so its rows of one item come in any order.
    [Theory]
    [InlineData("0", "COMPANY_ID,ITEMNAME,QTY,VALUE,UOM,COMPVALDEC", true,
        "A|Apple Juice|6|120|Nos|;A|Rice Basmati|3|360|Box|;A|Sugar White|4|40|Nos|;||13|520||2;||13|520|Property.Total|2;" +
        "B|Apple Juice|3|36|Nos|;B|Rice Basmati|1|150|Box|;||4|186||2;||4|186|Property.Total|2;||17|706|Gr.Total|2")]
    [InlineData("2", "COMPANY_ID,CCSTORE,ITEMNAME,VALUE,UOM", true,
        "A|Banquet|Apple Juice|40|Nos;A|Food Outlets|Apple Juice|80|Nos;A|Banquet|Rice Basmati|120|Box;A|Food Outlets|Rice Basmati|240|Box;" +
        "A|Food Outlets|Sugar White|40|Nos;|||520|Property.Total;B|Food Outlets|Apple Juice|36|Nos;B|Food Outlets|Rice Basmati|150|Box;" +
        "|||186|Property.Total;|||706|Gr.Total")]
    [InlineData("3", "COMPANY_ID,DEPARTNM,ITEMNAME,VALUE,UOM", false,
        "A|Kitchen Dept|Apple Juice|80|Nos;A|Stores Dept|Apple Juice|40|Nos;A|Kitchen Dept|Rice Basmati|240|Box;A|Stores Dept|Rice Basmati|120|Box;" +
        "A|Kitchen Dept|Sugar White|40|Nos;|||520|Property.Total;B|Kitchen Dept|Apple Juice|36|Nos;B|Kitchen Dept|Rice Basmati|150|Box;" +
        "|||186|Property.Total;|||706|Gr.Total")]
    public void ItemConsumptionLayouts(string level, string columns, bool ordered, string expected)
    {
        // Level 0 sums each item over all cost centres (Apple Juice 2 + 4 = 6 and 40 + 80 = 120)
        // and closes each company with two total rows. Level 2 groups by parent, showing CC1 as
        // Food Outlets and CC2 as Banquet. Level 3 groups by department.
        string a = Company(), b = Second();
        JsonNode rows = Post("GET_ITEMCONSUMPTION_SUMMARY", a, "GROUPLEVEL_1=" + level, $"COMP_ID={a},{b}", "FROM_DT=" + From, "TO_TM=" + To);
        // Replacing the two ids with A and B lets the InlineData strings stay fixed whatever ids
        // Company() and Second() return.
        string actual = Rows(rows, columns).Replace(a, "A").Replace(b, "B");
        if (!ordered)
        {
            // Sorting both sides compares the rows as sets. Layout 3's free order within an item
            // then cannot fail the test, while every row must still match exactly.
            expected = string.Join(";", expected.Split(';').Order(StringComparer.Ordinal));
            actual = string.Join(";", actual.Split(';').Order(StringComparer.Ordinal));
        }
        Assert.Equal(expected, actual);
    }

    [Theory]
    [InlineData("CCSTORE", "PRODUCTGROUP", "CCSTORE,PRODUCTGROUP,ITEMNAME,VALUE",
        "Banquet|Beverage|Apple Juice|40;||Prod Gr Total|40;Banquet|Food|Rice Basmati|120;||Prod Gr Total|120;||CC.Total|160;" +
        "Kitchen|Beverage|Apple Juice|80;||Prod Gr Total|80;Kitchen|Food|Rice Basmati|240;Kitchen|Food|Sugar White|40;||Prod Gr Total|280;||CC.Total|360;||Gr.Total|520")]
    [InlineData("CCSTORE", "MAJORGROUP", "CCSTORE,MAJORGROUP,ITEMNAME,VALUE",
        "Banquet|Consumables|Rice Basmati|120;||Total|120;Banquet|Drinks|Apple Juice|40;||Total|40;||CC.Total|160;" +
        "Kitchen|Consumables|Rice Basmati|240;Kitchen|Consumables|Sugar White|40;||Total|280;Kitchen|Drinks|Apple Juice|80;||Total|80;||CC.Total|360;||Gr.Total|520")]
    [InlineData("PARENTCCSTORE", "0", "PARENTCCSTORE,ITEMNAME,QTY,VALUE",
        "Banquet|Apple Juice|2|40;Banquet|Rice Basmati|1|120;|Parent CC.Total||160;" +
        "Food Outlets|Apple Juice|4|80;Food Outlets|Rice Basmati|2|240;Food Outlets|Sugar White|4|40;|Parent CC.Total||360;|Gr.Total||520")]
    [InlineData("PARENTCCSTORE", "PRODUCTGROUP", "PARENTCCSTORE,PRODUCTGROUP,ITEMNAME,VALUE",
        "Banquet|Beverage|Apple Juice|40;||Prod Gr Total|40;Banquet|Food|Rice Basmati|120;||Prod Gr Total|120;||Parent CC.Total|160;" +
        "Food Outlets|Beverage|Apple Juice|80;||Prod Gr Total|80;Food Outlets|Food|Rice Basmati|240;Food Outlets|Food|Sugar White|40;||Prod Gr Total|280;" +
        "||Parent CC.Total|360;||Gr.Total|520")]
    [InlineData("PARENTCCSTORE", "MAJORGROUP", "PARENTCCSTORE,MAJORGROUP,ITEMNAME,VALUE",
        "Banquet|Consumables|Rice Basmati|120;||Total|120;Banquet|Drinks|Apple Juice|40;||Total|40;||Parent CC.Total|160;" +
        "Food Outlets|Consumables|Rice Basmati|240;Food Outlets|Consumables|Sugar White|40;||Total|280;Food Outlets|Drinks|Apple Juice|80;||Total|80;" +
        "||Parent CC.Total|360;||Gr.Total|520")]
    [InlineData("PARENTCCSTORE", "CCSTORE", "PARENTCCSTORE,CCSTORE,ITEMNAME,VALUE",
        "Banquet|Banquet|Apple Juice|40;Banquet|Banquet|Rice Basmati|120;||CC.Total|160;||Parent CC.Total|160;" +
        "Food Outlets|Kitchen|Apple Juice|80;Food Outlets|Kitchen|Rice Basmati|240;Food Outlets|Kitchen|Sugar White|40;||CC.Total|360;||Parent CC.Total|360;||Gr.Total|520")]
    public void CostCentreItemConsumptionLayouts(string groupBy, string level2, string columns, string expected)
    {
        string co = Company();
        // Rice Basmati and Sugar White sit in Food and Apple Juice in Beverage, so Kitchen's Food
        // subtotal is 240 + 40 = 280. With MAJORGROUP the same items split into Consumables and
        // Drinks. Under PARENTCCSTORE with CCSTORE, the CC.Total row comes before the Parent
        // CC.Total row even where a parent holds only one cost centre.
        JsonNode rows = Post("GET_CCITEMCONSUMPTIONSUMMARY", co, "GROUPBY=" + groupBy, "GROUPLVL2=" + level2, "FROM_DT=" + From, "TO_DT=" + To);
        Assert.Equal(expected, Rows(rows, columns));
    }

    [Theory]
    [InlineData("CCSTORE", "PRODUCTGROUP", "COMPANY_ID,CCSTORE,PRODUCTGROUP,VALUE",
        "A|Kitchen|Food|280;A|Kitchen|Beverage|80;||CC.Total|360;A|Banquet|Food|120;A|Banquet|Beverage|40;||CC.Total|160;||Property.Total|520;" +
        "B|Kitchen|Food|150;B|Kitchen|Beverage|36;||CC.Total|186;||Property.Total|186;||Gr.Total|706")]
    [InlineData("CCSTORE", "MAJORGROUP", "COMPANY_ID,CCSTORE,MAJORGROUP,VALUE",
        "A|Kitchen|Consumables|280;A|Kitchen|Drinks|80;||CC.Total|360;A|Banquet|Consumables|120;A|Banquet|Drinks|40;||CC.Total|160;||Property.Total|520;" +
        "B|Kitchen|Consumables|150;B|Kitchen|Drinks|36;||CC.Total|186;||Property.Total|186;||Gr.Total|706")]
    [InlineData("PARENTCCSTORE", "0", "COMPANY_ID,PARENTCCSTORE,VALUE",
        "A|Banquet|160;A|Food Outlets|360;|Property.Total|520;B|Food Outlets|186;|Property.Total|186;|Gr.Total|706")]
    [InlineData("PARENTCCSTORE", "PRODUCTGROUP", "COMPANY_ID,PARENTCCSTORE,PRODUCTGROUP,VALUE",
        "A|Banquet|Food|120;A|Banquet|Beverage|40;||ParentCC.Total|160;A|Food Outlets|Food|280;A|Food Outlets|Beverage|80;||ParentCC.Total|360;" +
        "||Property.Total|520;B|Food Outlets|Food|150;B|Food Outlets|Beverage|36;||ParentCC.Total|186;||Property.Total|186;||Gr.Total|706")]
    [InlineData("PARENTCCSTORE", "MAJORGROUP", "COMPANY_ID,PARENTCCSTORE,MAJORGROUP,VALUE",
        "A|Banquet|Consumables|120;A|Banquet|Drinks|40;||ParentCC.Total|160;A|Food Outlets|Consumables|280;A|Food Outlets|Drinks|80;||ParentCC.Total|360;" +
        "||Property.Total|520;B|Food Outlets|Consumables|150;B|Food Outlets|Drinks|36;||ParentCC.Total|186;||Property.Total|186;||Gr.Total|706")]
    [InlineData("PARENTCCSTORE", "CCSTORE", "COMPANY_ID,PARENTCCSTORE,CCSTORE,VALUE",
        "A|Banquet|Banquet|160;||ParentCC.Total|160;A|Food Outlets|Kitchen|360;||ParentCC.Total|360;||Property.Total|520;" +
        "B|Food Outlets|Kitchen|186;||ParentCC.Total|186;||Property.Total|186;||Gr.Total|706")]
    public void CostCentreConsumptionValueLayouts(string groupBy, string level2, string columns, string expected)
    {
        string a = Company(), b = Second();
        // These value layouts list Kitchen before Banquet and Food before Beverage, unlike the
        // alphabetical item layouts. Their parent total reads ParentCC.Total, with no space, and
        // the strings must match exactly.
        JsonNode rows = Post("GET_CCCONSUMPTIONSUMMARY", $"{a}','{b}", "GROUPBY=" + groupBy, "GROUPLVL2=" + level2, "FROM_DT=" + From, "TO_DT=" + To);
        Assert.Equal(expected, Rows(rows, columns).Replace(a, "A").Replace(b, "B"));
    }

    [Theory]
    [InlineData("PRODUCTGROUP", "DEPARTNM,PRODUCTGROUP,ITEMNAME,VALUE",
        "Kitchen Dept|Beverage|Apple Juice|80;||Prod Gr Total|80;Kitchen Dept|Food|Rice Basmati|240;Kitchen Dept|Food|Sugar White|40;||Prod Gr Total|280;" +
        "||Department.Total|360;Stores Dept|Beverage|Apple Juice|40;||Prod Gr Total|40;Stores Dept|Food|Rice Basmati|120;||Prod Gr Total|120;" +
        "||Department.Total|160;||Gr.Total|520")]
    [InlineData("CCSTORE", "DEPARTNM,CCSTORE,ITEMNAME,VALUE",
        "Kitchen Dept|Kitchen|Apple Juice|80;Kitchen Dept|Kitchen|Rice Basmati|240;Kitchen Dept|Kitchen|Sugar White|40;||CC.Total|360;||Department.Total|360;" +
        "Stores Dept|Banquet|Apple Juice|40;Stores Dept|Banquet|Rice Basmati|120;||CC.Total|160;||Department.Total|160;||Gr.Total|520")]
    [InlineData("PARENTCCSTORE", "DEPARTNM,PARENTCCSTORE,ITEMNAME,VALUE",
        "Kitchen Dept|Food Outlets|Apple Juice|80;Kitchen Dept|Food Outlets|Rice Basmati|240;Kitchen Dept|Food Outlets|Sugar White|40;||ParentCC.Total|360;" +
        "||Department.Total|360;Stores Dept|Banquet|Apple Juice|40;Stores Dept|Banquet|Rice Basmati|120;||ParentCC.Total|160;||Department.Total|160;||Gr.Total|520")]
    [InlineData("MAJORGROUP", "DEPARTNM,MAJORGROUP,ITEMNAME,VALUE",
        "Kitchen Dept|Consumables|Rice Basmati|240;Kitchen Dept|Consumables|Sugar White|40;||Total|280;Kitchen Dept|Drinks|Apple Juice|80;||Total|80;" +
        "||Department.Total|360;Stores Dept|Consumables|Rice Basmati|120;||Total|120;Stores Dept|Drinks|Apple Juice|40;||Total|40;" +
        "||Department.Total|160;||Gr.Total|520")]
    public void DepartmentItemConsumptionLayouts(string level2, string columns, string expected)
    {
        string co = Company();
        // Department is the first level throughout. The second level adds its own subtotal inside
        // each Department.Total: Prod Gr Total, CC.Total, ParentCC.Total, or Total for major
        // groups.
        JsonNode rows = Post("GET_DEPARTMENTITOMSUMMARY", co, "GROUPLVL1=DEPARTNM", "GROUPLVL2=" + level2, "FROM_DT=" + From, "TO_DT=" + To);
        Assert.Equal(expected, Rows(rows, columns));
    }

    // Store groups are a multi-select: RG2 holds CC2 (160), RG1 and RG2 both cost centres (520).
    [Theory]
    [InlineData("GET_ITEMCONSUMPTION_SUMMARY", "GROUPLEVEL_1=0", "", "ddlCCGroup", "RG2", "RG1,RG2")]
    [InlineData("GET_ITEMCONSUMPTION_SUMMARY", "GROUPLEVEL_1=1", "", "ddlCCGroup", "RG2", "RG1,RG2")]
    [InlineData("GET_ITEMCONSUMPTION_SUMMARY", "GROUPLEVEL_1=2", "", "ddlCCGroup", "RG2", "RG1,RG2")]
    [InlineData("GET_ITEMCONSUMPTION_SUMMARY", "GROUPLEVEL_1=3", "", "ddlCCGroup", "RG2", "RG1,RG2")]
    [InlineData("GET_CCITEMCONSUMPTIONSUMMARY", "GROUPBY=CCSTORE", "GROUPLVL2=0", "GROUP", "'RG2'", "'RG1','RG2'")]
    [InlineData("GET_CCITEMCONSUMPTIONSUMMARY", "GROUPBY=CCSTORE", "GROUPLVL2=PRODUCTGROUP", "GROUP", "RG2", "RG1,RG2")]
    [InlineData("GET_CCITEMCONSUMPTIONSUMMARY", "GROUPBY=CCSTORE", "GROUPLVL2=MAJORGROUP", "GROUP", "'RG2'", "'RG1','RG2'")]
    [InlineData("GET_CCITEMCONSUMPTIONSUMMARY", "GROUPBY=PARENTCCSTORE", "GROUPLVL2=0", "GROUP", "'RG2'", "'RG1','RG2'")]
    [InlineData("GET_CCITEMCONSUMPTIONSUMMARY", "GROUPBY=PARENTCCSTORE", "GROUPLVL2=PRODUCTGROUP", "GROUP", "'RG2'", "'RG1','RG2'")]
    [InlineData("GET_CCITEMCONSUMPTIONSUMMARY", "GROUPBY=PARENTCCSTORE", "GROUPLVL2=MAJORGROUP", "GROUP", "'RG2'", "'RG1','RG2'")]
    [InlineData("GET_CCITEMCONSUMPTIONSUMMARY", "GROUPBY=PARENTCCSTORE", "GROUPLVL2=CCSTORE", "GROUP", "'RG2'", "'RG1','RG2'")]
    [InlineData("GET_CCCONSUMPTIONSUMMARY", "GROUPBY=CCSTORE", "GROUPLVL2=0", "GROUP", "RG2", "RG1,RG2")]
    [InlineData("GET_CCCONSUMPTIONSUMMARY", "GROUPBY=CCSTORE", "GROUPLVL2=PRODUCTGROUP", "GROUP", "'RG2'", "'RG1','RG2'")]
    [InlineData("GET_CCCONSUMPTIONSUMMARY", "GROUPBY=CCSTORE", "GROUPLVL2=MAJORGROUP", "GROUP", "'RG2'", "'RG1','RG2'")]
    [InlineData("GET_CCCONSUMPTIONSUMMARY", "GROUPBY=PARENTCCSTORE", "GROUPLVL2=0", "GROUP", "'RG2'", "'RG1','RG2'")]
    [InlineData("GET_CCCONSUMPTIONSUMMARY", "GROUPBY=PARENTCCSTORE", "GROUPLVL2=PRODUCTGROUP", "GROUP", "'RG2'", "'RG1','RG2'")]
    [InlineData("GET_CCCONSUMPTIONSUMMARY", "GROUPBY=PARENTCCSTORE", "GROUPLVL2=MAJORGROUP", "GROUP", "'RG2'", "'RG1','RG2'")]
    [InlineData("GET_CCCONSUMPTIONSUMMARY", "GROUPBY=PARENTCCSTORE", "GROUPLVL2=CCSTORE", "GROUP", "'RG2'", "'RG1','RG2'")]
    [InlineData("GET_DEPARTMENTITOMSUMMARY", "GROUPLVL1=DEPARTNM", "GROUPLVL2=0", "GROUP", "'RG2'", "'RG1','RG2'")]
    [InlineData("GET_DEPARTMENTITOMSUMMARY", "GROUPLVL1=DEPARTNM", "GROUPLVL2=PRODUCTGROUP", "GROUP", "RG2", "RG1,RG2")]
    [InlineData("GET_DEPARTMENTITOMSUMMARY", "GROUPLVL1=DEPARTNM", "GROUPLVL2=CCSTORE", "GROUP", "RG2", "RG1,RG2")]
    [InlineData("GET_DEPARTMENTITOMSUMMARY", "GROUPLVL1=DEPARTNM", "GROUPLVL2=PARENTCCSTORE", "GROUP", "'RG2'", "'RG1','RG2'")]
    [InlineData("GET_DEPARTMENTITOMSUMMARY", "GROUPLVL1=DEPARTNM", "GROUPLVL2=MAJORGROUP", "GROUP", "'RG2'", "'RG1','RG2'")]
    public void StoreGroupFilterTakesOneOrMoreGroups(string reqType, string layout1, string layout2, string key, string one, string both)
    {
        string co = Company();
        // One key set serves all four request types. FROM_DT, TO_DT and TO_TM are all sent so each
        // report finds its end date, COMP_ID feeds the item report, and Post drops an empty
        // layout2.
        string[] keys = { layout1, layout2, "COMP_ID=" + co, "FROM_DT=" + From, "TO_DT=" + To, "TO_TM=" + To };
        // Each layout gets its group list under its own key and in its own form, bare or quoted,
        // as the InlineData gives it.
        Assert.Equal("160", Total(Post(reqType, co, keys.Append(key + "=" + one).ToArray())));
        Assert.Equal("520", Total(Post(reqType, co, keys.Append(key + "=" + both).ToArray())));
    }

    [Theory]
    [InlineData("STORE='S2'", "80")]
    [InlineData("BASIS=G", "520")]
    [InlineData("PARENT='CG1'", "360")]
    [InlineData("PROD_MAJ_GROUP='MG2'", "120")]
    [InlineData("PROD_GROUP='PG1'", "400")]
    [InlineData("PROD_SUB_GROUP='SG2-PG2'", "120")]
    [InlineData("PRODUCT=P2", "40")]
    [InlineData("DEPARTMENT='D1'", "160")]
    [InlineData("PROD_CAT='CAT1'", "520")]
    [InlineData("GROUP=", "520")]
    public void CostCentreItemConsumptionFilters(string filter, string total)
    {
        string co = Company();
        // Each filter cuts into the 520 of Company(). Store S2 issued only Apple Juice (80) and
        // parent CG1 holds Kitchen (360). PG1 is Rice Basmati and Sugar White, 360 + 40 = 400; P2
        // is Sugar White (40) and D1 is Banquet (160). BASIS=G, category CAT1 and an empty GROUP
        // keep all 520.
        Assert.Equal(total, Total(Post("GET_CCITEMCONSUMPTIONSUMMARY", co, "GROUPBY=CCSTORE", "GROUPLVL2=0", "FROM_DT=" + From, "TO_DT=" + To, filter)));
    }

    // These layouts take the company and filter ids as values, so an id holding a quote is found like any other.
    [Theory]
    [InlineData("GET_CCCONSUMPTIONSUMMARY", "GROUPBY=PARENTCCSTORE", "GROUPLVL2=CCSTORE", "PARENT='CG1'")]
    [InlineData("GET_DEPARTMENTITOMSUMMARY", "GROUPLVL1=DEPARTNM", "GROUPLVL2=0", "DEPARTMENT='D2'")]
    public void CompanyIdWithAQuote(string reqType, string layout1, string layout2, string filter)
    {
        // The id ends in 'S, so it contains a quote. sqlCo doubles that quote for the SQL literals
        // used in seeding, while the API receives co unchanged.
        string co = Api.NewId("Q") + "'S", sqlCo = co.Replace("'", "''");
        Seed.Masters(sqlCo);
        // A single issue of 5 P2 worth 50 to CC1. It passes both the CG1 parent filter and the D2
        // department filter, so each case totals 50.
        Seed.Trn(sqlCo, sqlCo + "-1", 1, "S1", "I", "I1", "2024-01-10", "100000", "CC1", ("P2", "NOS", 5, 1, 50));
        Assert.Equal("50", Total(Post(reqType, co, layout1, layout2, "FROM_DT=" + From, "TO_DT=" + To, filter)));
    }

    // P3 has no second name here ("Apple").
    [Theory]
    [InlineData("1", "ITEM_NM=Sugar White", "40")]
    [InlineData("0", "ITEM_NM=Apple", "120")]
    [InlineData("1", "ITEM_NM=Apple", "120")]
    [InlineData("2", "ITEM_NM=Apple", "120")]
    [InlineData("3", "ITEM_NM=Apple", "120")]
    [InlineData("1", "ddlCCParent=CG1", "360")]
    [InlineData("1", "ddlProdGroup=PG2", "120")]
    [InlineData("1", "ddlProdSubGroup=SG1-PG1", "400")]
    [InlineData("1", "ddlDepartment=D1", "160")]
    [InlineData("0", "ddlProdMajGroup=MG2", "120")]
    [InlineData("1", "ddlProdMajGroup=MG2", "120")]
    [InlineData("2", "ddlProdMajGroup=MG2", "120")]
    [InlineData("3", "ddlProdMajGroup=MG2", "120")]
    public void ItemConsumptionFilters(string level, string filter, string total)
    {
        string co = Company();
        // With P3's second name cleared, ITEM_NM=Apple can only match Apple Juice through its
        // first name. At every level the result is 40 + 80 = 120.
        Api.Sql($"UPDATE MST_PROD SET PROD_NM2 = NULL WHERE COMPANY_ID = '{co}' AND PROD_ID = 'P3'");
        // ddlProdSubGroup SG1-PG1 takes Rice Basmati and Sugar White (400), and ddlDepartment D1
        // takes Banquet (160). The major-group filter is tried at each of the four levels.
        Assert.Equal(total, Total(Post("GET_ITEMCONSUMPTION_SUMMARY", co, "GROUPLEVEL_1=" + level, "COMP_ID=" + co, "FROM_DT=" + From, "TO_TM=" + To, filter)));
    }

    [Fact]
    public void CategoryItemsAndCostCentresWithoutDepartment()
    {
        string co = Masters("C");
        // A fresh company C gets one issue to CC1: 1 box of P1 worth 100 and 2 P3 worth 30.
        Seed.Trn(co, co + "-1", 1, "S1", "I", "I1", "2024-01-10", "100000", "CC1", ("P1", "BOX", 1, 12, 100), ("P3", "NOS", 2, 1, 30));
        // INP_ITEM_CAT = 2 makes P3's line a category line, and clearing CC1's department sends
        // its rows to No Department.
        Api.Sql($@"UPDATE STR_TRN_PROD SET INP_ITEM_CAT = 2 WHERE COMPANY_ID = '{co}' AND PROD_ID = 'P3';
UPDATE STR_STORE SET DEPART_ID = NULL WHERE COMPANY_ID = '{co}' AND STORE_ID = 'CC1';");
        // Here the category line appears as Product Category, with ITEMNAME Raw Material and
        // PRODID CAT1. It gets its own Prod Gr Total beside Food's, and 100 + 30 = 130.
        JsonNode dept = Post("GET_DEPARTMENTITOMSUMMARY", co, "GROUPLVL1=DEPARTNM", "GROUPLVL2=PRODUCTGROUP", "FROM_DT=" + From, "TO_DT=" + To);
        Assert.Equal("No Department|Food|Rice Basmati|P1|100;||Prod Gr Total||100;No Department|Product Category|Raw Material|CAT1|30;||Prod Gr Total||30;" +
            "||Department.Total||130;||Gr.Total||130", Rows(dept, "DEPARTNM,PRODUCTGROUP,ITEMNAME,PRODID,VALUE"));
        // The other layouts head category rows with STR_CONTROL.CAT_HD_NM.
        JsonNode cc = Post("GET_CCCONSUMPTIONSUMMARY", co, "GROUPBY=CCSTORE", "GROUPLVL2=MAJORGROUP", "FROM_DT=" + From, "TO_DT=" + To);
        // The category row gets *** as its major-group id, beside Consumables for Rice Basmati.
        Assert.Equal("Kitchen|MG1|Consumables|100;Kitchen|***|Category|30;||CC.Total|130;||Gr.Total|130", Rows(cc, "CCSTORE,MGRPID,MAJORGROUP,VALUE"));
        // Category lines of two product groups (P2 in PG1, P3 in PG2) make one category row of the parent cost centre.
        Seed.Trn(co, co + "-2", 2, "S1", "I", "I1", "2024-01-10", "100000", "CC1", ("P2", "NOS", 4, 1, 20));
        Api.Sql($"UPDATE STR_TRN_PROD SET INP_ITEM_CAT = 2 WHERE COMPANY_ID = '{co}' AND PROD_ID = 'P2'");
        // The two category lines, 30 + 20, give one *** row of 50, and the parent total is 100 +
        // 50 = 150.
        JsonNode parent = Post("GET_CCCONSUMPTIONSUMMARY", co, "GROUPBY=PARENTCCSTORE", "GROUPLVL2=PRODUCTGROUP", "FROM_DT=" + From, "TO_DT=" + To);
        Assert.Equal("Food Outlets|PG1|Food|100;Food Outlets|***|Category|50;||ParentCC.Total|150;||Gr.Total|150",
            Rows(parent, "PARENTCCSTORE,GR_ID,PRODUCTGROUP,VALUE"));
    }

    [Theory]
    [InlineData("GET_ITEMCONSUMPTION_SUMMARY", "GROUPLEVEL_1=4", "")]
    [InlineData("GET_CCITEMCONSUMPTIONSUMMARY", "GROUPBY=CCSTORE", "GROUPLVL2=CCSTORE")]
    [InlineData("GET_CCCONSUMPTIONSUMMARY", "GROUPBY=DEPARTNM", "GROUPLVL2=0")]
    [InlineData("GET_DEPARTMENTITOMSUMMARY", "GROUPLVL1=CCSTORE", "GROUPLVL2=0")]
    public void UnknownLayoutAnswersEmpty(string reqType, string layout1, string layout2)
    {
        string co = Company();
        // Each pair names a layout its report lacks: level 4, CCSTORE under CCSTORE, DEPARTNM as
        // cost-centre grouping, or CCSTORE as department level. Post then returns null rather than
        // an empty array.
        Assert.Null(Post(reqType, co, layout1, layout2, "COMP_ID=" + co, "FROM_DT=" + From, "TO_DT=" + To, "TO_TM=" + To));
    }

    [Fact]
    public void NoIssuesInTheRangeGiveNoRows()
    {
        string co = Company();
        // A range with no issues gives an empty array, whereas unknown layouts give null.
        Assert.Empty(Post("GET_CCCONSUMPTIONSUMMARY", co, "GROUPBY=PARENTCCSTORE", "GROUPLVL2=0", "FROM_DT=2023-01-01", "TO_DT=2023-12-31").AsArray());
    }

    // The cost-centre layout takes lists of quoted ids only; the product-group layout quotes bare ids itself.
    [Fact]
    public void UnquotedListIsRefusedWhereOnlyQuotedListsAreTaken()
    {
        string co = Company();
        Assert.Null(Post("GET_CCITEMCONSUMPTIONSUMMARY", co, "GROUPBY=CCSTORE", "GROUPLVL2=0", "FROM_DT=" + From, "TO_DT=" + To, "STORE=S2"));
        // Exactly one log row is expected for this company from the cost-centre function, so any
        // further failure logged for it would change the count.
        Assert.Equal(1L, Api.Scalar($"SELECT COUNT(*) FROM ERROR_LOG WHERE COMPANY_ID = '{co}' AND LOG_SOURCE LIKE '%fnGetCcItemComsumptionCCStore'"));
        Assert.Equal("80", Total(Post("GET_CCITEMCONSUMPTIONSUMMARY", co, "GROUPBY=CCSTORE", "GROUPLVL2=PRODUCTGROUP", "FROM_DT=" + From, "TO_DT=" + To, "STORE=S2")));
    }
}
