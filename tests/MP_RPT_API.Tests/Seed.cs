namespace MP_RPT_API.Tests;

/// <summary>
/// Master rows of one company, under ids of the test's own: user U1 (department D1, active),
/// goods stores S1 "Main Store" and S2 "Bar Store" (stock stores, store group RG1, cost-centre
/// group CG1), service store S3 "Service Store", cost centre CC1 "Kitchen" (STR_CC_IND 2,
/// department D2), major group MG1 over product groups PG1 "Food" (sub-group SG1 "Dry") and
/// PG2 "Beverage" (sub-group SG2 "Juice"), category CAT1, units BOX (of 12 NOS) and NOS,
/// products P1 "Rice Basmati" (PG1, bought in BOX, base NOS), P2 "Sugar White" (PG1, NOS) and
/// P3 "Apple Juice" (PG2, NOS), supplier V1 "Alpha Traders", tax VAT.
/// </summary>
public static class Seed
{
    // MST_UOM has no company: its rows are loaded once for all tests.
    static readonly Lazy<bool> Units = new(() =>
    {
        Api.Sql(@"INSERT INTO MST_UOM (UOM_ID, UOM_NM, SHRT_NM, VAL_DECIM_LIMIT)
SELECT * FROM (VALUES ('BOX', 'Box', 'Box', 0), ('NOS', 'Numbers', 'Nos', 0)) V WHERE NOT EXISTS (SELECT 1 FROM MST_UOM)");
        return true;
    });

    public static void Masters(string co)
    {
        _ = Units.Value;
        Api.Sql($@"
INSERT INTO MST_COMPANY (COMPANY_ID, COMPANY_NM, SHRT_NM, DEF_DT_FORMAT, VAL_DECIM_LIMIT, BASE_CURRENCY_ID, CURRENCY_FORMAT, CURRENCY_DELIMIT, GL_VAT_IND, PROD_HIGH_GRP_APPL, MAT_MUL_IND)
  VALUES ('{co}', 'Company {co}', '{co}', '1', 2, 'INR', '1', ',', 0, 1, 1);
INSERT INTO MST_USER (USER_ID, COMPANY_ID, ACTIVE_ID, DEPART_ID, E1) VALUES ('U1', '{co}', 1, 'D1', 'User One');
INSERT INTO STR_CONTROL (COMPANY_ID, USER_PRIVLD_IND, CAT_HD_NM) VALUES ('{co}', 0, 'Category');
INSERT INTO MST_DEPART (COMPANY_ID, DEPART_ID, DEPART_NM, DEPART_SHRT_NM) VALUES ('{co}', 'D1', 'Stores Dept', 'STD'), ('{co}', 'D2', 'Kitchen Dept', 'KTD');
INSERT INTO STR_COST_CENTER_GROUP (COMPANY_ID, COST_GR_ID, COST_GR_NM) VALUES ('{co}', 'CG1', 'Food Outlets');
INSERT INTO STR_STORE (COMPANY_ID, STORE_ID, STORE_NM, APPL_GS_CAT, STOCK_IND, STR_CC_IND, DEPART_ID, COST_GR_ID, UNIT_ID, MR_VALIDATION_IND) VALUES
  ('{co}', 'S1', 'Main Store', 'G', 1, 0, 'D1', 'CG1', 1, 1),
  ('{co}', 'S2', 'Bar Store', 'G', 3, 0, 'D1', 'CG1', 1, 1),
  ('{co}', 'S3', 'Service Store', 'S', 1, 0, 'D1', NULL, 1, 1),
  ('{co}', 'CC1', 'Kitchen', 'G', 9, 2, 'D2', 'CG1', 1, 1);
INSERT INTO AASTRM0041 (COMPANY_ID, STR_GR_ID, STR_GR_NM) VALUES ('{co}', 'RG1', 'Report Group');
INSERT INTO AASTRM0042 (COMPANY_ID, STORE_ID, STR_GR_ID) VALUES ('{co}', 'S1', 'RG1'), ('{co}', 'S2', 'RG1');
INSERT INTO AAMSTM0061 (COMPANY_ID, MAJ_GRP_ID, MAJ_GRP_NM) VALUES ('{co}', 'MG1', 'Consumables');
INSERT INTO MST_PROD_GROUP (COMPANY_ID, PROD_GR_ID, PROD_GR_NM, MAJ_GRP_ID, SALE_IND) VALUES ('{co}', 'PG1', 'Food', 'MG1', 2), ('{co}', 'PG2', 'Beverage', 'MG1', 2);
INSERT INTO MST_PROD_SUBGROUP (COMPANY_ID, PROD_GR_ID, PROD_SUB_GR_ID, PROD_SUB_GR_NM) VALUES ('{co}', 'PG1', 'SG1', 'Dry'), ('{co}', 'PG2', 'SG2', 'Juice');
INSERT INTO STR_STORE_PROD_GROUP (COMPANY_ID, STORE_ID, APPL_PROD_GR_ID, A_IND) VALUES ('{co}', 'S1', 'PG1', 1), ('{co}', 'S1', 'PG2', 1), ('{co}', 'S2', 'PG2', 1);
INSERT INTO MST_PROD_CATEGORY (COMPANY_ID, PROD_CAT_ID, PROD_CAT_NM, A_IND) VALUES ('{co}', 'CAT1', 'Raw Material', 1);
INSERT INTO MST_PROD (COMPANY_ID, PROD_ID, PROD_NM1, PROD_NM2, PROD_GR_ID, PROD_SUB_GR_ID, PROD_CAT_ID, PROD_UOM, ZB, SALE_IND) VALUES
  ('{co}', 'P1', 'Rice', 'Basmati', 'PG1', 'SG1', 'CAT1', 'BOX', 'NOS', 2),
  ('{co}', 'P2', 'Sugar', 'White', 'PG1', 'SG1', 'CAT1', 'NOS', 'NOS', 2),
  ('{co}', 'P3', 'Apple', 'Juice', 'PG2', 'SG2', 'CAT1', 'NOS', 'NOS', 2);
INSERT INTO MST_UOM_ALTERNATIVE (COMPANY_ID, PROD_ID, FROM_UOM_ID, TO_UOM_ID, CONV_FACTOR) VALUES ('{co}', 'P1', 'BOX', 'NOS', 12);
INSERT INTO MST_PARTY (COMPANY_ID, PARTY_ID, PARTY_NM, SHRT_NM, PARTY_TY_ID, BLACK_LIST_IND) VALUES ('{co}', 'V1', 'Alpha Traders', 'ALPHA', 'S', 'A');
INSERT INTO STR_TRN_TYPE_V2 (COMPANY_ID, STR_TRN_TY_ID, STR_TRN_TY_NM, SHRT_NM, RECPT_ISSUE_IND, BASE_STR_TRN_TY_ID) VALUES
  ('{co}', 'L1', 'Goods Receipt Note', 'GRN', 'L', 'L1'), ('{co}', 'Q1', 'Store Receipt', 'SRN', 'Q', 'Q1'),
  ('{co}', 'R1', 'Other Receipt', 'ORC', 'R', 'R1'), ('{co}', 'R2', 'Transfer In', 'TRI', 'R', 'R2'),
  ('{co}', 'I1', 'Issue', 'ISS', 'I', 'I1'), ('{co}', 'I2', 'Transfer Out', 'TRO', 'I', 'I2'),
  ('{co}', 'J1', 'Issue Return', 'IRT', 'J', 'J1');
INSERT INTO PO_TAX (COMPANY_ID, TAX_ID, TAX_NM, T_IND, ACT_IND, COMPUTE_SEQ_NO) VALUES ('{co}', 'VAT', 'Value Added Tax', 1, 1, 1);
");
    }

    /// <summary>
    /// A posted transaction (STR_TRN header, STATUS 5, and its STR_TRN_PROD lines, STATUS_IND 5)
    /// of store on date (yyyy-MM-dd) at time (hhmmss): ind 'Q' / 'R' receipt, 'I' / 'J' issue,
    /// 'L' goods-receipt note, of type (STR_TRN_TY_ID, the base type too); party V1 for 'L' and
    /// 'Q', else cost centre or the other store (transfers) in costId. Each line is (product,
    /// unit, quantity, factor to base units, value).
    /// </summary>
    public static void Trn(string co, string uid, int sno, string store, string ind, string type, string date, string time,
        string costId, params (string prod, string uom, decimal qty, decimal factor, decimal value)[] lines)
    {
        bool supplier = ind == "L" || ind == "Q";
        string sub = supplier ? "'S', 'V1'" : (type == "I2" || type == "R2") ? $"'I', '{costId}'" : "NULL, NULL";
        string sql = $@"INSERT INTO STR_TRN (COMPANY_ID, STR_TRN_UID, STR_TRN_SNO, DISP_SRNO, STORE_ID, RECPT_ISSUE_IND, STR_TRN_TY_ID, STATUS,
  STOCK_POST_DT, STR_TRN_DT, TSDT, TRN_GS_CAT, SUB_AC_TY_IND, SUB_AC_CD, COST_ID, C_BY, C_DT, UPDATE_DT)
  VALUES ('{co}', '{uid}', {sno}, '{uid}', '{store}', '{ind}', '{type}', 5, '{date}', '{date}', '{date}', 'G', {sub}, '{costId}', 'U1', '{date}', '{date}');";
        for (int i = 0; i < lines.Length; i++)
        {
            var l = lines[i];
            sql += $@"INSERT INTO STR_TRN_PROD (COMPANY_ID, STR_TRN_UID, STR_PROD_UID, STR_TRN_SNO, PROD_SNO, DISP_SRNO, STORE_ID, RECPT_ISSUE_IND,
  DN_STR_TRN_TY_ID, BASE_STR_TRN_TY_ID, STATUS_IND, DN_STOCK_POST_DT, DN_STOCK_POST_TM, DN_STR_TRN_DT, DN_SUB_AC_TY_IND, DN_SUB_AC_CD,
  COST_ID, TRANSFER_STORE_ID, PROD_ID, PROD_CAT_ID, UOM_ID, RECPT_ISSUE_QTY, UOM_CONV_FACTOR_BASE, LAND_VAL_BASE, LAND_RATE_BASE, INP_ITEM_CAT)
  VALUES ('{co}', '{uid}', '{uid}-{i + 1}', {sno}, {i + 1}, '{uid}', '{store}', '{ind}', '{type}', '{type}', 5, '{date}', '{time}', '{date}', {sub},
  '{costId}', {(type == "I2" || type == "R2" ? $"'{costId}'" : "NULL")}, '{l.prod}', 'CAT1', '{l.uom}', {l.qty}, {l.factor}, {l.value},
  {(l.qty == 0 ? 0 : l.value / (l.qty * l.factor))}, 0);";
        }
        Api.Sql(sql);
    }

    /// <summary>A new company id with its masters loaded.</summary>
    public static string Company(string prefix = "C")
    {
        string co = Api.NewId(prefix);
        Masters(co);
        return co;
    }
}
