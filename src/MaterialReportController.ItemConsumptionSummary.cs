/*
 * Builds material consumption summaries as JSON from issue lines in the store transaction tables.
 * Each method reads comma-separated filters from the request Hashtable, turns them into quoted SQL
 * IN lists and appends them to one aggregate query, which it runs through fnGetParamDatatable. The
 * result rows are copied into a string-typed DataTable, with per-company subtotal rows placed
 * between companies and a closing "Gr.Total" row. The table is serialized with Newtonsoft.Json
 * into the shared returnjson member, and the method returns that member. The CC/STORE method
 * splits each item by cost-centre store, while the other method sums each item across all stores
 * of a company; both build their query text in the shared MPSql member.
 */
using System;
using System.Collections;
using System.Data;
using System.Web.Http;


namespace MP_RPT_API.Controllers
{
    public partial class MaterialReportController : ApiController
    {
        //Material Consumption summary based CC/STORE Section 
        private string fnGetItemConsumptionSummaryCCSTORE(System.Collections.Hashtable Param)
        {
            // Each filter is read from the request Hashtable, and a missing key becomes an empty
            // string meaning "no filter". Single quotes are doubled before the value is placed
            // inside SQL literals, so O'Brien becomes O''Brien. The method returns JSON rows per
            // company, per cost-centre store and per item.
            string COMP_ID = Param["COMP_ID"] == null ? "" : Param["COMP_ID"].ToString().Trim().Replace("'", "''");
            string FROM_DT = Param["FROM_DT"] == null ? "" : Param["FROM_DT"].ToString().Trim().Replace("'", "''");
            // The end date comes from the "TO_TM" key. Both dates are placed between quotes in a
            // BETWEEN clause, so their text must be a form the database accepts as a date.
            string TO_DT = Param["TO_TM"] == null ? "" : Param["TO_TM"].ToString().Trim().Replace("'", "''");
            // Despite the variable name, this holds an item display name. Further down it is
            // compared for exact equality with PROD_NM1 + ' ' + PROD_NM2.
            string ITEM_ID = Param["ITEM_NM"] == null ? "" : Param["ITEM_NM"].ToString().Trim().Replace("'", "''");
            string CC_GRP = Param["ddlCCParent"] == null ? "" : Param["ddlCCParent"].ToString().Trim().Replace("'", "''");
            string CC_SUB_GRP = Param["ddlCCGroup"] == null ? "" : Param["ddlCCGroup"].ToString().Trim().Replace("'", "''");
            string PROD_GRP = Param["ddlProdGroup"] == null ? "" : Param["ddlProdGroup"].ToString().Trim().Replace("'", "''");
            string PROD_SUB_GRP = Param["ddlProdSubGroup"] == null ? "" : Param["ddlProdSubGroup"].ToString().Trim().Replace("'", "''");
            string DEPARTMENT = Param["ddlDepartment"] == null ? "" : Param["ddlDepartment"].ToString().Trim().Replace("'", "''");
            string GROUPLVL1 = Param["ddlGroupLvl1"] == null ? "" : Param["ddlGroupLvl1"].ToString().Trim();
            string GROUPLVL2 = Param["ddlGroupLvl2"] == null ? "" : Param["ddlGroupLvl2"].ToString().Trim();
            string PROD_MAJ_GROUP = Param["ddlProdMajGroup"] == null ? "" : Param["ddlProdMajGroup"].ToString().Trim().Replace("'", "''");
            string sss = "";
            // Rewrites the raw company list as a quoted SQL IN list: "C1,C2" becomes "'C1','C2'".
            // Parts are not trimmed after the split, so "C1, C2" gives "'C1',' C2'", and a
            // trailing comma adds an empty ''. The later check for more than one company splits
            // this rewritten text again, and that still yields the company count.
            if (COMP_ID != "")
            {
                string[] sstr = COMP_ID.Split(',');
                COMP_ID = "";
                if (sstr.Length > 0)
                {
                    for (int i = 0; i < sstr.Length; i++)
                    {
                        if (sstr.Length > 1) {
                            sss = "1";
                        }
                        if (COMP_ID == "") COMP_ID = "'" + sstr[i] + "'";
                        else COMP_ID = COMP_ID + ",'" + sstr[i] + "'";
                    }
                }
            }
            // The cost-centre group list gets the same quoting and later limits A.COST_ID to
            // stores whose COST_GR_ID is in the list.
            if (CC_GRP != "")
            {
                string[] sstr = CC_GRP.Split(',');
                CC_GRP = "";
                if (sstr.Length > 0)
                {
                    for (int i = 0; i < sstr.Length; i++)
                    {
                        if (CC_GRP == "") CC_GRP = "'" + sstr[i] + "'";
                        else CC_GRP = CC_GRP + ",'" + sstr[i] + "'";
                    }
                }
            }
            // The sub group list limits A.COST_ID to stores listed in AASTRM0042 under one of the
            // given STR_GR_ID values for the same companies.
            if (CC_SUB_GRP != "")
            {
                string[] sstr = CC_SUB_GRP.Split(',');
                CC_SUB_GRP = "";
                if (sstr.Length > 0)
                {
                    for (int i = 0; i < sstr.Length; i++)
                    {
                        if (CC_SUB_GRP == "") CC_SUB_GRP = "'" + sstr[i] + "'";
                        else CC_SUB_GRP = CC_SUB_GRP + ",'" + sstr[i] + "'";
                    }
                }
            }
            // The product group list is matched directly against E.PROD_GR_ID.
            if (PROD_GRP != "")
            {
                string[] sstr = PROD_GRP.Split(',');
                PROD_GRP = "";
                if (sstr.Length > 0)
                {
                    for (int i = 0; i < sstr.Length; i++)
                    {
                        if (PROD_GRP == "") PROD_GRP = "'" + sstr[i] + "'";
                        else PROD_GRP = PROD_GRP + ",'" + sstr[i] + "'";
                    }
                }
            }
            // Each sub group entry must be written as "SUB-GROUP", for example "S1-G1", because
            // the filter compares it with PROD_SUB_GR_ID + '-' + PROD_GR_ID.
            if (PROD_SUB_GRP != "")
            {
                string[] sstr = PROD_SUB_GRP.Split(',');
                PROD_SUB_GRP = "";
                if (sstr.Length > 0)
                {
                    for (int i = 0; i < sstr.Length; i++)
                    {
                        if (PROD_SUB_GRP == "") PROD_SUB_GRP = "'" + sstr[i] + "'";
                        else PROD_SUB_GRP = PROD_SUB_GRP + ",'" + sstr[i] + "'";
                    }
                }
            }
            // The department list limits A.COST_ID to stores whose DEPART_ID is in the list.
            if (DEPARTMENT != "")
            {
                string[] sstr = DEPARTMENT.Split(',');
                DEPARTMENT = "";
                if (sstr.Length > 0)
                {
                    for (int i = 0; i < sstr.Length; i++)
                    {
                        if (DEPARTMENT == "") DEPARTMENT = "'" + sstr[i] + "'";
                        else DEPARTMENT = DEPARTMENT + ",'" + sstr[i] + "'";
                    }
                }
            }
            // The major group list is quoted here as well and is then passed in that quoted form
            // to fnSqlParamList when the query is built.
            if (PROD_MAJ_GROUP != "")
            {
                string[] sstr = PROD_MAJ_GROUP.Split(',');
                PROD_MAJ_GROUP = "";
                if (sstr.Length > 0)
                {
                    for (int i = 0; i < sstr.Length; i++)
                    {
                        if (PROD_MAJ_GROUP == "") PROD_MAJ_GROUP = "'" + sstr[i] + "'";
                        else PROD_MAJ_GROUP = PROD_MAJ_GROUP + ",'" + sstr[i] + "'";

                    }
                }
            }

            // These columns are added by name only, so they default to string type, and every
            // number, including the totals, reaches the JSON as text. QTYDEC carries the unit's
            // decimal limit on detail rows, and COMPVALDEC is set only on total rows.
            DataTable dt = new DataTable();
            dt.Columns.Add("COMPANY_NM");
            dt.Columns.Add("COMPANY_ID");
            dt.Columns.Add("CCSTORE");
            dt.Columns.Add("ITEMNAME");
            dt.Columns.Add("QTY");
            dt.Columns.Add("RATE");
            dt.Columns.Add("VALUE");
            dt.Columns.Add("UOM");
            dt.Columns.Add("PRODID");
            dt.Columns.Add("STORE_ID");
            dt.Columns.Add("QTYDEC");
            dt.Columns.Add("COMPVALDEC");
            DataRow dr;
            int MATVALDEC = 0;
            // Only the first returned company row is read. With several companies, the currency
            // settings and decimal limit come from whichever row the database returns first, and
            // they are stored in members the controller shares.
            mSql = "SELECT CURRENCY_FORMAT,VAL_DECIM_LIMIT,CURRENCY_DELIMIT,CURRENCY_FORMAT FROM MST_COMPANY WHERE  COMPANY_ID IN(" + COMP_ID + ")";
            DataTable DtCompInfo = objCon.GetDatatable(mSql);
            if (DtCompInfo != null)
            {
                if (DtCompInfo.Rows.Count > 0)
                {
                    CURRENCY_FORMAT = DtCompInfo.Rows[0]["CURRENCY_FORMAT"].ToString().Trim();
                    CURRENCY_DELIMIT = DtCompInfo.Rows[0]["CURRENCY_DELIMIT"].ToString().Trim();
                    // An empty VAL_DECIM_LIMIT leaves MATVALDEC at 0. A non-numeric value makes
                    // Convert.ToInt32 throw, and because this runs before the try block, that
                    // exception reaches the caller instead of the log.
                    if (!string.IsNullOrEmpty(DtCompInfo.Rows[0]["VAL_DECIM_LIMIT"].ToString().Trim()))
                        MATVALDEC = Convert.ToInt32(DtCompInfo.Rows[0]["VAL_DECIM_LIMIT"].ToString().Trim());
                    CurrFmt = DtCompInfo.Rows[0]["CURRENCY_FORMAT"].ToString().Trim();
                }
            }
            try
            {
                MPSql = "SELECT MAX(C1.COMPANY_ID) as COMPANY_ID,MAX(C1.COMPANY_NM) AS COMPANY_NM,ISNULL(A.INP_ITEM_CAT,0) AS INPITEMMCAT,A.COST_ID AS CCSTRID," +
                    "  MAX(CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN ISNULL(E.PROD_NM1,'')+' '+ISNULL(E.PROD_NM2,'') " +
                    "  WHEN 2 THEN O.PROD_CAT_NM END) as ITEMNAME , MAX(C.STORE_ID)as STORE_ID , MAX(C.STORE_NM) AS CCSTORE,MAX(C.CA8) AS CCSTRSHRT, SUM(LAND_VAL_BASE) VALUE," +
                    "SUM(RECPT_ISSUE_QTY*UOM_CONV_FACTOR_BASE)/ MAX(IIF(E.PROD_UOM<>E.ZB,AU.CONV_FACTOR,1)) AS QTY, " +
                    "CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN A.PROD_ID WHEN 2 THEN A.PROD_CAT_ID  END as PRODID ,  " +
                    "MAX(A.UOM_ID) AS UOM_ID, MAX(U.VAL_DECIM_LIMIT) AS QTYDEC , " +
                    " MAX(CASE LEN(ISNULL(U.SHRT_NM,'')) WHEN 0 THEN A.UOM_ID ELSE U.SHRT_NM END) UOM, " +
                    " SUM(LAND_VAL_BASE) as LAND_VAL_BASE, " +
                    " (SUM(LAND_RATE_BASE/IIF(ISNULL(UOM_CONV_FACTOR_BASE,0)<>0,UOM_CONV_FACTOR_BASE,1))* MAX(IIF(E.PROD_UOM<>E.ZB,AU.CONV_FACTOR,1))) AS RATE" +
                    " FROM STR_TRN_PROD A " +
                    " INNER JOIN STR_TRN B ON A.COMPANY_ID=B.COMPANY_ID AND   A.STORE_ID=B.STORE_ID AND A.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND AND A.STR_TRN_SNO=B.STR_TRN_SNO " +
                     " INNER JOIN STR_STORE C ON C.COMPANY_ID=A.COMPANY_ID AND C.STORE_ID=A.COST_ID " +
                    " LEFT OUTER  JOIN MST_PROD E  ON E.COMPANY_ID=A.COMPANY_ID AND E.PROD_ID=A.PROD_ID " +
                    " LEFT OUTER JOIN MST_UOM  U ON U.UOM_ID=A.UOM_ID " +
                    " LEFT OUTER JOIN MST_UOM_ALTERNATIVE  AU ON AU.COMPANY_ID=A.COMPANY_ID AND AU.PROD_ID=A.PROD_ID AND AU.FROM_UOM_ID=E.PROD_UOM AND AU.TO_UOM_ID=E.ZB " +
                    " LEFT OUTER  JOIN MST_PROD_CATEGORY O ON O.COMPANY_ID=A.COMPANY_ID AND O.PROD_CAT_ID=A.PROD_CAT_ID" +
                    " INNER JOIN MST_COMPANY C1 ON C1.COMPANY_ID=A.COMPANY_ID " +
                    " WHERE   A.COMPANY_ID IN(" + COMP_ID.Trim() + ")" +
                    " and B.STATUS=5 AND b.RECPT_ISSUE_IND in ('I','J') " +
                    " AND b.STOCK_POST_DT BETWEEN '" + FROM_DT + "' AND '" + TO_DT + "' " +
                    " AND C.APPL_GS_CAT IN('G','S')   AND ISNULL(A.BASE_STR_TRN_TY_ID,'')<>'I2' " +
                    " ";
                // Each optional filter starts with AND, so the filters can be appended in any
                // order, but all of them must come before the GROUP BY added below. If PROD_NM1 is
                // NULL, the concatenation on the left is NULL and the row never matches.
                if (ITEM_ID != "")
                {
                    MPSql = MPSql + " AND e.PROD_NM1+' ' +ISNULL(e.PROD_NM2,'')='" + ITEM_ID.Trim() + "'";
                }
                if (CC_GRP != "")
                {
                    // The company list is repeated inside this subquery so that store ids are
                    // looked up only within the requested companies.
                    MPSql = MPSql + " AND A.COST_ID IN (SELECT STORE_ID FROM STR_STORE WHERE COMPANY_ID in(" + COMP_ID + ") AND COST_GR_ID IN (" + CC_GRP + ")) ";
                }
                if (CC_SUB_GRP != "")
                {
                    MPSql = MPSql + " AND A.COST_ID IN (SELECT STORE_ID FROM AASTRM0042 WHERE COMPANY_ID in (" + COMP_ID + ") AND STR_GR_ID IN (" + CC_SUB_GRP + ")) ";
                }
                if (PROD_GRP != "")
                {
                    MPSql = MPSql + " AND E.PROD_GR_ID IN (" + PROD_GRP + ") ";
                }
                if (PROD_SUB_GRP != "")
                {
                    MPSql = MPSql + " AND E.PROD_SUB_GR_ID +'-'+E.PROD_GR_ID IN (" + PROD_SUB_GRP + ") ";
                }
                if (DEPARTMENT != "")
                {
                    MPSql = MPSql + "AND A.COST_ID IN (SELECT STORE_ID FROM STR_STORE WHERE COMPANY_ID  in(" + COMP_ID + ") AND DEPART_ID IN (" + DEPARTMENT + "))";
                }
                // The major group filter is the only one that uses SQL parameters. fnSqlParamList
                // fills MajGrpParams for the text it returns, so this same list is passed with the
                // finished query below. Without that filter the list stays empty.
                var MajGrpParams = new System.Collections.Generic.List<System.Data.SqlClient.SqlParameter>();
                if (PROD_MAJ_GROUP != "")
                {
                    MPSql = MPSql + " AND E.PROD_GR_ID IN (SELECT PROD_GR_ID FROM MST_PROD_GROUP WHERE COMPANY_ID = E.COMPANY_ID AND MAJ_GRP_ID IN (" + fnSqlParamList(PROD_MAJ_GROUP, MajGrpParams) + ")) ";
                }
                // ORDER BY COMPANY_NM keeps each company's rows together, which the subtotal logic
                // below depends on. Within a company, rows are sorted by category, item name,
                // product id and then store.
                MPSql = MPSql + "  GROUP BY A.COMPANY_ID, INP_ITEM_CAT, A.COST_ID, CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN A.PROD_ID WHEN 2 THEN A.PROD_CAT_ID END " +
                    " ORDER BY COMPANY_NM,INPITEMMCAT,ITEMNAME,PRODID,CCSTORE";


                DataTable oDataTable;
                oDataTable = fnGetParamDatatable(MPSql, MajGrpParams);
                DataRow objInfoReturn;
                string COMPNM1 = "", COMPNM = "";

                // TOT and TOTQTY hold the current company's value and quantity and are reset at
                // each company change. GrandTot and QTYTOT run across all rows for the closing
                // Gr.Total row.
                double TOT1 = 0; double TOT = 0;
                double TOTVALTOT1 = 0; double TOTVALTOT = 0;
                double TOTQTY1 = 0, TOTQTY = 0, GrandTot = 0, GrandQty = 0, QTYTOT = 0;

                string STRID = "", STRID1 = "";
                double fVal = 0;
                double fQty = 0;

                // A company change is detected by comparing the trimmed name with the previous
                // row's name, and the first row is excluded because COMPNM1 is still empty. Two
                // companies with the same name would therefore share one subtotal.
                foreach (DataRow oDORow in oDataTable.Rows)
                {
                    COMPNM = oDORow["COMPANY_NM"].ToString().Trim();
                    objInfoReturn = dt.NewRow();

                    // When the company changes, the finished company's Property.Total row is added
                    // before the new company's first row. For rows A 100, A 50, B 30 the output is
                    // A 100, A 50, Property.Total 150, B 30.
                    if (COMPNM != COMPNM1 && COMPNM1 != "")
                    {
                        objInfoReturn["UOM"] = "Property.Total";
                        objInfoReturn["VALUE"] = TOT;
                        objInfoReturn["QTY"] = TOTQTY;
                        objInfoReturn["COMPVALDEC"] = MATVALDEC;
                        dt.Rows.Add(objInfoReturn);

                        // The subtotal row is already in the table, so a fresh row is needed;
                        // writing detail values into the old one would change the subtotal.
                        objInfoReturn = dt.NewRow();
                        TOT = 0;
                        TOTQTY = 0;
                        TOTQTY1 = 0;
                    }
                    objInfoReturn["COMPANY_NM"] = oDORow["COMPANY_NM"].ToString().Trim();
                    objInfoReturn["COMPANY_ID"] = oDORow["COMPANY_ID"].ToString().Trim();
                    objInfoReturn["CCSTORE"] = oDORow["CCSTORE"].ToString().Trim();
                    objInfoReturn["ITEMNAME"] = oDORow["ITEMNAME"].ToString().Trim();
                    objInfoReturn["QTY"] = oDORow["QTY"].ToString().Trim();
                    objInfoReturn["RATE"] = oDORow["RATE"].ToString().Trim();
                    objInfoReturn["VALUE"] = oDORow["VALUE"].ToString().Trim();
                    objInfoReturn["UOM"] = oDORow["UOM"].ToString().Trim();
                    objInfoReturn["PRODID"] = oDORow["PRODID"].ToString().Trim();
                    objInfoReturn["STORE_ID"] = oDORow["STORE_ID"].ToString().Trim();
                    objInfoReturn["QTYDEC"] = oDORow["QTYDEC"].ToString().Trim();

                    fVal = oDORow["VALUE"] != null && oDORow["VALUE"].ToString().Trim() != "" ? Convert.ToDouble(oDORow["VALUE"].ToString().Trim()) : 0;
                    fQty = oDORow["QTY"] != null && oDORow["QTY"].ToString().Trim() != "" ? Convert.ToDouble(oDORow["QTY"].ToString().Trim()) : 0;

                    GrandTot = GrandTot + fVal;
                    QTYTOT = QTYTOT + fQty;

                    TOT = TOT + fVal;
                    TOTQTY = TOTQTY + fQty;
                    TOTVALTOT = TOTVALTOT + fVal;
                    TOTQTY1 = TOTQTY1 + fQty;
                    dt.Rows.Add(objInfoReturn);
                    COMPNM1 = COMPNM.Trim();
                }
                // Closing rows are added only when there is at least one detail row; an empty
                // result serializes as an empty JSON array.
                if (dt.Rows.Count > 0)
                {
                    // No later company change triggers the last company's subtotal, so it is added
                    // here, but only when more than one company was requested: "'A','B'" splits
                    // into 2. With a single company, the Gr.Total row alone carries its total.
                    if (COMP_ID.Split(',').Length > 1)
                    {
                        dr = dt.NewRow();
                        dr["UOM"] = "Property.Total";
                        dr["VALUE"] = TOT;
                        dr["QTY"] = TOTQTY;
                        dr["COMPVALDEC"] = MATVALDEC;
                        dt.Rows.Add(dr);
                    }

                    // In the A/B example, the Gr.Total row has value 180, the sum of every detail
                    // row across companies.
                    dr = dt.NewRow();
                    dr["UOM"] = "Gr.Total";
                    dr["VALUE"] = GrandTot;
                    dr["QTY"] = QTYTOT;
                    dr["COMPVALDEC"] = MATVALDEC;
                    dt.Rows.Add(dr);
                }


                // Serializing the DataTable gives one JSON object per row, with the column names
                // as keys.
                returnjson = Newtonsoft.Json.JsonConvert.SerializeObject(dt);
            }
            catch (Exception ex)
            {
                // Exceptions from building or running the query, or from converting numbers, are
                // logged with their message and this method's name. returnjson is not assigned in
                // that case, so the method returns whatever it already held.
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnGetItemConsumptionSummaryCCSTORE", null, null, null, null, null);
            }

            return returnjson;
        }


        private string fnGetItemConsumptionSummaryNone(System.Collections.Hashtable Param)
        {
            // Reads the same filters as the CC/STORE method. The result is grouped per company and
            // item only, with no split by cost-centre store.
            string COMP_ID = Param["COMP_ID"] == null ? "" : Param["COMP_ID"].ToString().Trim().Replace("'", "''");
            string FROM_DT = Param["FROM_DT"] == null ? "" : Param["FROM_DT"].ToString().Trim().Replace("'", "''");
            string TO_DT = Param["TO_TM"] == null ? "" : Param["TO_TM"].ToString().Trim().Replace("'", "''");
            string ITEM_ID = Param["ITEM_NM"] == null ? "" : Param["ITEM_NM"].ToString().Trim().Replace("'", "''");
            string CC_GRP = Param["ddlCCParent"] == null ? "" : Param["ddlCCParent"].ToString().Trim().Replace("'", "''");
            string CC_SUB_GRP = Param["ddlCCGroup"] == null ? "" : Param["ddlCCGroup"].ToString().Trim().Replace("'", "''");
            string PROD_GRP = Param["ddlProdGroup"] == null ? "" : Param["ddlProdGroup"].ToString().Trim().Replace("'", "''");
            string PROD_SUB_GRP = Param["ddlProdSubGroup"] == null ? "" : Param["ddlProdSubGroup"].ToString().Trim().Replace("'", "''");
            string DEPARTMENT = Param["ddlDepartment"] == null ? "" : Param["ddlDepartment"].ToString().Trim().Replace("'", "''");
            string GROUPLVL1 = Param["ddlGroupLvl1"] == null ? "" : Param["ddlGroupLvl1"].ToString().Trim();
            string GROUPLVL2 = Param["ddlGroupLvl2"] == null ? "" : Param["ddlGroupLvl2"].ToString().Trim();
            string PROD_MAJ_GROUP = Param["ddlProdMajGroup"] == null ? "" : Param["ddlProdMajGroup"].ToString().Trim().Replace("'", "''");
            string SummaryType = Param["PropertyTotal"] == null ? "" : Param["PropertyTotal"].ToString().Trim();
            
            // Quotes the company list the same way: "C1,C2" becomes "'C1','C2'", and its comma
            // count later decides whether a final Property.Total row is written.
            if (COMP_ID != "")
            {
                string[] sstr = COMP_ID.Split(',');
                COMP_ID = "";
                if (sstr.Length > 0)
                {
                    if (sstr.Length > 1) {
                        SummaryType = "1";
                    }
                    for (int i = 0; i < sstr.Length; i++)
                    {

                        if (COMP_ID == "") COMP_ID = "'" + sstr[i] + "'";
                        else COMP_ID = COMP_ID + ",'" + sstr[i] + "'";
                    }
                }
            }
            // The cost-centre group, sub group, product group, sub group and department lists
            // below are quoted exactly as in the CC/STORE method.
            if (CC_GRP != "")
            {
                string[] sstr = CC_GRP.Split(',');
                CC_GRP = "";
                if (sstr.Length > 0)
                {
                    for (int i = 0; i < sstr.Length; i++)
                    {
                        if (CC_GRP == "") CC_GRP = "'" + sstr[i] + "'";
                        else CC_GRP = CC_GRP + ",'" + sstr[i] + "'";
                    }
                }
            }
            if (CC_SUB_GRP != "")
            {
                string[] sstr = CC_SUB_GRP.Split(',');
                CC_SUB_GRP = "";
                if (sstr.Length > 0)
                {
                    for (int i = 0; i < sstr.Length; i++)
                    {
                        if (CC_SUB_GRP == "") CC_SUB_GRP = "'" + sstr[i] + "'";
                        else CC_SUB_GRP = CC_SUB_GRP + ",'" + sstr[i] + "'";
                    }
                }
            }
            if (PROD_GRP != "")
            {
                string[] sstr = PROD_GRP.Split(',');
                PROD_GRP = "";
                if (sstr.Length > 0)
                {
                    for (int i = 0; i < sstr.Length; i++)
                    {
                        if (PROD_GRP == "") PROD_GRP = "'" + sstr[i] + "'";
                        else PROD_GRP = PROD_GRP + ",'" + sstr[i] + "'";
                    }
                }
            }
            if (PROD_SUB_GRP != "")
            {
                string[] sstr = PROD_SUB_GRP.Split(',');
                PROD_SUB_GRP = "";
                if (sstr.Length > 0)
                {
                    for (int i = 0; i < sstr.Length; i++)
                    {
                        if (PROD_SUB_GRP == "") PROD_SUB_GRP = "'" + sstr[i] + "'";
                        else PROD_SUB_GRP = PROD_SUB_GRP + ",'" + sstr[i] + "'";
                    }
                }
            }
            if (DEPARTMENT != "")
            {
                string[] sstr = DEPARTMENT.Split(',');
                DEPARTMENT = "";
                if (sstr.Length > 0)
                {
                    for (int i = 0; i < sstr.Length; i++)
                    {
                        if (DEPARTMENT == "") DEPARTMENT = "'" + sstr[i] + "'";
                        else DEPARTMENT = DEPARTMENT + ",'" + sstr[i] + "'";
                    }
                }
            }
            // The major group list is quoted here and then passed in that quoted form to
            // fnSqlParamList.
            if (PROD_MAJ_GROUP != "")
            {
                string[] sstr = PROD_MAJ_GROUP.Split(',');
                PROD_MAJ_GROUP = "";
                if (sstr.Length > 0)
                {
                    for (int i = 0; i < sstr.Length; i++)
                    {
                        if (PROD_MAJ_GROUP == "") PROD_MAJ_GROUP = "'" + sstr[i] + "'";
                        else PROD_MAJ_GROUP = PROD_MAJ_GROUP + ",'" + sstr[i] + "'";

                    }
                }
            }

            // The columns match the CC/STORE method so that both reports share one JSON row shape;
            // all columns are string-typed.
            DataTable dt = new DataTable();
            DataRow dr = null;
            dt.Columns.Add("COMPANY_NM");
            dt.Columns.Add("COMPANY_ID");
            dt.Columns.Add("CCSTORE");
            dt.Columns.Add("ITEMNAME");
            dt.Columns.Add("QTY");
            dt.Columns.Add("RATE");
            dt.Columns.Add("VALUE");
            dt.Columns.Add("UOM");
            dt.Columns.Add("PRODID");
            dt.Columns.Add("STORE_ID");
            dt.Columns.Add("QTYDEC");
            dt.Columns.Add("COMPVALDEC");
            string COMPNM1 = "", COMPNM = "";

            // TOT with QtyTot, and TOTVALTOT with TOTQTY1, both track the current company and are
            // reset together at a company change. GrandTot and TOTQTY run across all rows.
            double TOT1 = 0; double TOT = 0;
            double TOTVALTOT1 = 0; double TOTVALTOT = 0;
            double TOTQTY1 = 0, TOTQTY = 0, GrandTot = 0, GrandQty = 0, QTYTOT = 0;
            double QtyTot = 0;

            string STRID = "";
            int MATVALDEC = 0;
            double fVal = 0;
            double fQty = 0;
           

            try
            {
                // The company lookup is parameterized from the raw COMP_ID text rather than the
                // quoted list: "C1,C2" gives @COMP0 = "C1" and @COMP1 = "C2", and the query reads
                // IN(@COMP0,@COMP1). Parts keep any spaces.
                var CompParams = new System.Collections.Generic.List<System.Data.SqlClient.SqlParameter>();
                foreach (string sComp in Convert.ToString(Param["COMP_ID"]).Trim().Split(','))
                    CompParams.Add(new System.Data.SqlClient.SqlParameter("@COMP" + CompParams.Count, sComp));
                DataTable DtCompInfo = fnGetParamDatatable("SELECT VAL_DECIM_LIMIT FROM MST_COMPANY WHERE COMPANY_ID IN(" + string.Join(",", CompParams.ConvertAll(p => p.ParameterName)) + ")", CompParams);
                // Only the first company row sets MATVALDEC, and currency settings are not read
                // here. Because this runs inside the try block, a non-numeric limit is logged
                // rather than thrown to the caller.
                if (DtCompInfo.Rows.Count > 0 && !string.IsNullOrEmpty(DtCompInfo.Rows[0]["VAL_DECIM_LIMIT"].ToString().Trim()))
                    MATVALDEC = Convert.ToInt32(DtCompInfo.Rows[0]["VAL_DECIM_LIMIT"].ToString().Trim());
                // The aggregate is the same as in the CC/STORE method, but COST_ID is not in the
                // GROUP BY. Each row therefore sums an item over all stores of a company, and
                // CCSTORE and STORE_ID show only the MAX store name and id among those stores.
                MPSql = "SELECT MAX(C1.COMPANY_NM) AS COMPANY_NM,max(c1.COMPANY_ID) as COMPANY_ID,MAX(C.STORE_NM) AS CCSTORE, " +
                    "MAX(C.STORE_ID) AS STORE_ID,ISNULL(A.INP_ITEM_CAT,0) AS INPITEMMCAT,  " +
                    "MAX(CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN ISNULL(E.PROD_NM1,'')+' '+ISNULL(E.PROD_NM2,'') " +
                    "WHEN 2 THEN O.PROD_CAT_NM END) as ITEMNAME ,  " +
                    "SUM(LAND_VAL_BASE) VALUE,SUM(RECPT_ISSUE_QTY*UOM_CONV_FACTOR_BASE)/ " +

                    "MAX(IIF(E.PROD_UOM<>E.ZB,AU.CONV_FACTOR,1)) AS QTY,  " +

                    "CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN A.PROD_ID WHEN 2 THEN A.PROD_CAT_ID END as PRODID  ,  " +
                    "MAX(A.UOM_ID) AS UOM_ID, MAX(U.VAL_DECIM_LIMIT) AS QTYDEC ,  " +
                    "MAX(CASE LEN(ISNULL(U.SHRT_NM,'')) WHEN 0 THEN A.UOM_ID ELSE U.SHRT_NM END) UOM,SUM(LAND_VAL_BASE) as LAND_VAL_BASE,  " +

                    "(SUM(LAND_RATE_BASE/IIF(ISNULL(UOM_CONV_FACTOR_BASE,0)<>0,UOM_CONV_FACTOR_BASE,1))* " +
                    "MAX(IIF(E.PROD_UOM<>E.ZB,AU.CONV_FACTOR,1))) AS RATE" +

                    " FROM STR_TRN_PROD A  " +
                    "INNER JOIN STR_TRN B ON A.COMPANY_ID=B.COMPANY_ID AND   A.STORE_ID=B.STORE_ID AND A.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND AND A.STR_TRN_SNO=B.STR_TRN_SNO " +
                    " INNER JOIN STR_STORE C ON C.COMPANY_ID=A.COMPANY_ID AND C.STORE_ID=A.COST_ID " +
                    " LEFT OUTER  JOIN MST_PROD E  ON E.COMPANY_ID=A.COMPANY_ID AND E.PROD_ID=A.PROD_ID " +
                    " LEFT OUTER JOIN MST_UOM  U ON U.UOM_ID=A.UOM_ID " +
                    "LEFT OUTER JOIN MST_UOM_ALTERNATIVE  AU ON AU.COMPANY_ID=A.COMPANY_ID AND AU.PROD_ID=A.PROD_ID AND AU.FROM_UOM_ID=E.PROD_UOM AND AU.TO_UOM_ID=E.ZB " +
                    "LEFT OUTER  JOIN MST_PROD_category O ON O.COMPANY_ID=A.COMPANY_ID AND O.PROD_CAT_ID=A.PROD_CAT_ID" +
                    " INNER JOIN MST_COMPANY C1 ON C1.COMPANY_ID=A.COMPANY_ID " +
                    " WHERE   A.COMPANY_ID IN(" + COMP_ID.Trim() + ")" +
                    " and B.STATUS=5 AND b.RECPT_ISSUE_IND in ('I','J') " +
                    " AND b.STOCK_POST_DT BETWEEN '" + FROM_DT + "' AND '" + TO_DT + "'" +
                    " AND C.APPL_GS_CAT IN('G','S')   AND ISNULL(A.BASE_STR_TRN_TY_ID,'')<>'I2' " +
                    " ";

                if (ITEM_ID != "")
                {
                    MPSql = MPSql + " AND e.PROD_NM1+' ' +ISNULL(e.PROD_NM2,'')='" + ITEM_ID.Trim() + "'";
                }
                if (CC_GRP != "")
                {
                    MPSql = MPSql + " AND A.COST_ID IN (SELECT STORE_ID FROM STR_STORE WHERE COMPANY_ID in(" + COMP_ID + ") AND COST_GR_ID IN (" + CC_GRP + ")) ";
                }
                if (CC_SUB_GRP != "")
                {
                    MPSql = MPSql + " AND A.COST_ID IN (SELECT STORE_ID FROM AASTRM0042 WHERE COMPANY_ID in (" + COMP_ID + ") AND STR_GR_ID IN (" + CC_SUB_GRP + ")) ";
                }
                if (PROD_GRP != "")
                {
                    MPSql = MPSql + " AND E.PROD_GR_ID IN (" + PROD_GRP + ") ";
                }
                if (PROD_SUB_GRP != "")
                {
                    MPSql = MPSql + " AND E.PROD_SUB_GR_ID +'-'+E.PROD_GR_ID IN (" + PROD_SUB_GRP + ") ";
                }
                if (DEPARTMENT != "")
                {
                    MPSql = MPSql + "AND A.COST_ID IN (SELECT STORE_ID FROM STR_STORE WHERE COMPANY_ID in(" + COMP_ID + ") AND DEPART_ID IN (" + DEPARTMENT + "))";
                }
                var MajGrpParams = new System.Collections.Generic.List<System.Data.SqlClient.SqlParameter>();
                if (PROD_MAJ_GROUP != "")
                {
                    MPSql = MPSql + " AND E.PROD_GR_ID IN (SELECT PROD_GR_ID FROM MST_PROD_GROUP WHERE COMPANY_ID = E.COMPANY_ID AND MAJ_GRP_ID IN (" + fnSqlParamList(PROD_MAJ_GROUP, MajGrpParams) + ")) ";
                }
                // ORDER BY COMPANY_NM keeps each company's rows together so that the change check
                // below produces one subtotal block per company.
                MPSql = MPSql + "  GROUP BY A.COMPANY_ID, INP_ITEM_CAT, CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN A.PROD_ID WHEN 2 THEN A.PROD_CAT_ID END " +
                    " ORDER BY COMPANY_NM,INPITEMMCAT,ITEMNAME,PRODID";


                DataTable oDataTable;
                oDataTable = fnGetParamDatatable(MPSql, MajGrpParams);
                DataRow objInfoReturn = null;
                foreach (DataRow oDORow in oDataTable.Rows)
                {
                    COMPNM = oDORow["COMPANY_NM"].ToString().Trim();
                    objInfoReturn = dt.NewRow();

                    // When the company changes, this method adds two rows: an unlabeled one (UOM
                    // empty) with TOT and QtyTot, then a Property.Total row with TOTVALTOT and
                    // TOTQTY1. Both pairs collect the same values and are reset together, so for A
                    // 100, A 50, B 30 the output is A 100, A 50, blank 150, Property.Total 150, B
                    // 30.
                    if (COMPNM != COMPNM1 && COMPNM1 != "")
                    {

                        objInfoReturn["VALUE"] = TOT;
                        objInfoReturn["QTY"] = QtyTot;
                        objInfoReturn["COMPVALDEC"] = MATVALDEC;
                        dt.Rows.Add(objInfoReturn);

                        objInfoReturn = dt.NewRow();
                        // TOT is cleared only after it has been written to the unlabeled row, so
                        // the next company starts from 0.
                        TOT = 0;
                        objInfoReturn["UOM"] = "Property.Total";
                        objInfoReturn["VALUE"] = TOTVALTOT;
                        objInfoReturn["QTY"] = TOTQTY1;
                        objInfoReturn["COMPVALDEC"] = MATVALDEC;
                        dt.Rows.Add(objInfoReturn);
                        objInfoReturn = dt.NewRow();
                        TOTVALTOT = 0;
                        TOTQTY1 = 0;
                        QtyTot = 0;
                    }
                    objInfoReturn["COMPANY_NM"] = oDORow["COMPANY_NM"].ToString().Trim();
                    objInfoReturn["COMPANY_ID"] = oDORow["COMPANY_ID"].ToString().Trim();
                    objInfoReturn["CCSTORE"] = oDORow["CCSTORE"].ToString().Trim();
                    objInfoReturn["ITEMNAME"] = oDORow["ITEMNAME"].ToString().Trim();
                    objInfoReturn["QTY"] = oDORow["QTY"].ToString().Trim();
                    objInfoReturn["RATE"] = oDORow["RATE"].ToString().Trim();
                    objInfoReturn["VALUE"] = oDORow["VALUE"].ToString().Trim();
                    objInfoReturn["UOM"] = oDORow["UOM"].ToString().Trim();
                    objInfoReturn["PRODID"] = oDORow["PRODID"].ToString().Trim();
                    objInfoReturn["STORE_ID"] = oDORow["STORE_ID"].ToString().Trim();
                    objInfoReturn["QTYDEC"] = oDORow["QTYDEC"].ToString().Trim();

                    fVal = oDORow["VALUE"] != null && oDORow["VALUE"].ToString().Trim() != "" ? Convert.ToDouble(oDORow["VALUE"].ToString().Trim()) : 0;
                    fQty = oDORow["QTY"] != null && oDORow["QTY"].ToString().Trim() != "" ? Convert.ToDouble(oDORow["QTY"].ToString().Trim()) : 0;

                    GrandTot = GrandTot + fVal;
                    TOTQTY = TOTQTY + fQty;
                    TOT = TOT + fVal;
                    QtyTot = QtyTot + fQty;
                    TOTVALTOT = TOTVALTOT + fVal;
                    TOTQTY1 = TOTQTY1 + fQty;
                    dt.Rows.Add(objInfoReturn);
                    COMPNM1 = COMPNM.Trim();
                }
                // After the loop, the last company always gets its unlabeled subtotal. A
                // Property.Total row follows only for multiple companies, and the Gr.Total row
                // closes the table. With one company the output is the detail rows, a blank
                // subtotal and Gr.Total.
                if (dt.Rows.Count > 0)
                {
                    objInfoReturn = dt.NewRow();
                    objInfoReturn["VALUE"] = TOT;
                    objInfoReturn["QTY"] = QtyTot;
                    objInfoReturn["COMPVALDEC"] = MATVALDEC;
                    dt.Rows.Add(objInfoReturn);

                    // Splitting the quoted list "'A','B'" on commas gives 2, which adds the last
                    // company's Property.Total row to match the ones written between companies.
                    if (COMP_ID.Split(',').Length > 1)
                    {
                        objInfoReturn = dt.NewRow();
                        objInfoReturn["UOM"] = "Property.Total";
                        objInfoReturn["VALUE"] = TOTVALTOT;
                        objInfoReturn["QTY"] = TOTQTY1;
                        objInfoReturn["COMPVALDEC"] = MATVALDEC;
                        dt.Rows.Add(objInfoReturn);
                    }

                    // TOTQTY is never reset inside the loop, so here it is the quantity across all
                    // companies, paired with GrandTot.
                    objInfoReturn = dt.NewRow();
                    objInfoReturn["UOM"] = "Gr.Total";
                    objInfoReturn["VALUE"] = GrandTot;
                    objInfoReturn["QTY"] = TOTQTY;
                    objInfoReturn["COMPVALDEC"] = MATVALDEC;
                    dt.Rows.Add(objInfoReturn);
                }



                // Serializes the table, with its detail rows and total rows, into the shared
                // returnjson member, which is also the return value.
                returnjson = Newtonsoft.Json.JsonConvert.SerializeObject(dt);
            }
            catch (Exception ex)
            {
                // Failures are logged under this method's name. returnjson is not assigned then,
                // so the method returns whatever it already held.
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnGetItemConsumptionSummaryNone", null, null, null, null, null);
            }

            return returnjson;
        }
    }
}
