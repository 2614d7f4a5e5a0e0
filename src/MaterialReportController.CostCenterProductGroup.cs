/*
 * Builds two stock-issue value reports as JSON, for one or more companies over a posting-date
 * range: one by cost center and product group, one by parent cost center. Each method reads its
 * filters from the request Hashtable and builds a SQL query in mSql, adding an optional clause for
 * each filter that is present. It runs the query through objCon, then walks the sorted rows,
 * copying them into a new DataTable and inserting subtotal rows marked CLR = "bgcolor" whenever
 * the company or cost center changes. Every list-valued filter, and the company list, is passed
 * through fnSqlLiteralListNormalized, which re-emits only quoted literals and plain numbers and
 * throws on anything else.
 */
using System;
using System.Web;
using System.Web.Http;
using System.Data;
using System.Data.SqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Collections;
using System.Net.Http.Headers;
using System.Data.OleDb;


namespace MP_RPT_API.Controllers
{
    public partial class MaterialReportController : ApiController
    {
        /// <summary>
        /// Returns a JSON array holding data rows per company, cost center and product group, with
        /// "CC.Total", "Property.Total" and "Gr.Total" rows between them. Those total rows set only
        /// PRODUCTGROUP, VALUE and CLR. XCATHDNM is the label shown for rows whose input item
        /// category is nonzero; all such rows share the group id '***'.
        /// </summary>
        private string fnGetCostCenterProdGroup(System.Collections.Hashtable Param, string XCATHDNM)
        {
            // A missing key becomes "" and every value is trimmed. An empty value means its filter
            // is left out of the query below.
            string COMPID = Param["COMPID"] == null ? "" : Param["COMPID"].ToString().Trim();
            string PROD_CAT = Param["PROD_CAT"] == null ? "" : Param["PROD_CAT"].ToString().Trim();
            string GROUP = Param["GROUP"] == null ? "" : Param["GROUP"].ToString().Trim();
            string PARENT = Param["PARENT"] == null ? "" : Param["PARENT"].ToString().Trim();
            string PROD_MAJ_GROUP = Param["PROD_MAJ_GROUP"] == null ? "" : Param["PROD_MAJ_GROUP"].ToString().Trim();
            string PROD_GROUP = Param["PROD_GROUP"] == null ? "" : Param["PROD_GROUP"].ToString().Trim();
            string PROD_SUB_GROUP = Param["PROD_SUB_GROUP"] == null ? "" : Param["PROD_SUB_GROUP"].ToString().Trim();
            string PRODUCT = Param["PRODUCT"] == null ? "" : Param["PRODUCT"].ToString().Trim();
            string DEPARTMENT = Param["DEPARTMENT"] == null ? "" : Param["DEPARTMENT"].ToString().Trim();
            string FROM_DT = Param["FROM_DT"] == null ? "" : Param["FROM_DT"].ToString().Trim();
            string TO_DT = Param["TO_DT"] == null ? "" : Param["TO_DT"].ToString().Trim();
            string BASIS = Param["BASIS"] == null ? "" : Param["BASIS"].ToString().Trim();
            string FORMAT = Param["FORMAT"] == null ? "" : Param["FORMAT"].ToString().Trim();
            string GROUPBY = Param["GROUPBY"] == null ? "" : Param["GROUPBY"].ToString().Trim();
            string STORE = Param["STORE"] == null ? "" : Param["STORE"].ToString().Trim();

            // State carried from one row to the next: sMAJGRP holds the previous row's company id,
            // and sPARCCSTR holds its cost center. fPCCTotal, fPropTotal and fGrTotal are the
            // running cost-center, company and grand sums.
            string scompid = ""; string sGRID = ""; string spcc = ""; string sMAJGRP = ""; string sPARCCSTR = ""; string sPrevGRID = "";
            double Total = 0; double fGrTotal = 0; double fPCCTotal = 0; double fPropTotal = 0;

            try
            {
                // A null or empty header falls back to "Product Category"; quotes in it are
                // doubled before it goes into the SQL text.
                if (XCATHDNM == null || XCATHDNM == "")
                {
                    XCATHDNM = "Product Category";
                }
                // COMPID is wrapped in quotes before it is normalized. To pass several companies,
                // the caller must already separate them with quote-comma-quote, e.g. A','B becomes
                // 'A','B'.
                string sCompIds = fnSqlLiteralListNormalized("'" + COMPID + "'");
                mSql = " SELECT ISNULL(A.INP_ITEM_CAT,0) AS INPITEMMCAT, A.COST_ID as CCSTRID, MAX(C.STORE_NM) AS CCSTORE,COMP.COMPANY_ID,COMP.COMPANY_NM, " +
                        " CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN E.PROD_GR_ID ELSE '***' END AS GR_ID,"+
                        " MAX(CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN J.PROD_GR_NM ELSE  '" + XCATHDNM.Replace("'", "''") + "'  END) " +
                        " AS PRODUCTGROUP, SUM(LAND_VAL_BASE) VALUE, " +
                        " MAX(C.CA8) AS CCSTRSHRT FROM STR_TRN_PROD A "+
                        " INNER JOIN STR_TRN B ON A.COMPANY_ID=B.COMPANY_ID AND " +
                        " A.STORE_ID=B.STORE_ID AND A.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND AND A.STR_TRN_SNO=B.STR_TRN_SNO " +
                        " INNER JOIN STR_STORE C ON C.COMPANY_ID=A.COMPANY_ID AND C.STORE_ID=A.COST_ID " +
                        " INNER JOIN STR_TRN_TYPE_V2 H ON H.COMPANY_ID=B.COMPANY_ID AND H.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND and H.str_trn_ty_id=B.Str_trn_ty_id " +
                        " LEFT OUTER " +
                        " JOIN MST_PROD E ON E.COMPANY_ID=A.COMPANY_ID AND E.PROD_ID=A.PROD_ID " +
                        " LEFT OUTER " +
                        " JOIN MST_PROD_GROUP J ON J.COMPANY_ID=E.COMPANY_ID AND J.PROD_GR_ID=E.PROD_GR_ID "+
                        " LEFT JOIN MST_COMPANY COMP ON COMP.COMPANY_ID = A.COMPANY_ID" +
                        " LEFT OUTER " +
                        " JOIN MST_PROD_category O ON O.COMPANY_ID=A.COMPANY_ID AND O.PROD_CAT_ID=A.PROD_CAT_ID " +
                        " WHERE  " +
                        " A.COMPANY_ID IN (" + sCompIds + ") and B.STATUS=5 AND b.recpt_issue_ind in ('I','J') "+
                        " AND b.STOCK_POST_DT BETWEEN '" + FROM_DT.Replace("'", "''") + "' AND '" + TO_DT.Replace("'", "''") + "' "+
                        " and C.APPL_GS_CAT IN('G','S') "+
                        " AND ISNULL(A.BASE_STR_TRN_TY_ID,'')<>'I2' ";

                // STORE filters the issuing store A.STORE_ID. PARENT, GROUP and DEPARTMENT below
                // filter the cost center A.COST_ID instead.
                if (STORE != "" && STORE != null)
                    mSql = mSql + " and a.store_id in (" + fnSqlLiteralListNormalized(STORE) + ") ";

                // BASIS limits transactions to category G or S; any other value adds no condition.
                if (BASIS == "G")
                    mSql = mSql + " AND B.TRN_GS_CAT='G' ";
                else if (BASIS=="S")
                    mSql = mSql + " AND B.TRN_GS_CAT='S' ";

                // PARENT selects cost centers whose store row has one of the listed cost group
                // ids.
                if (PARENT != "" && PARENT != null) mSql = mSql + " and a.cost_id in (select store_id from str_store where company_id IN (" + sCompIds + ") and cost_gr_id in (" + fnSqlLiteralListNormalized(PARENT) + ")) ";

                if (GROUP != "" && GROUP != null) mSql = mSql + " and a.cost_id in (select store_id from aastrm0042 where company_id IN (" + sCompIds + ") and str_gr_id in (" + fnSqlLiteralListNormalized(GROUP) + ")) ";
                // E is a LEFT JOIN, so any product filter on E drops rows with no MST_PROD match,
                // because a NULL never satisfies IN.
                if (PROD_MAJ_GROUP != "" && PROD_MAJ_GROUP != null) mSql = mSql + " and E.prod_gr_id in (select prod_gr_id from mst_prod_group where company_id IN (" + sCompIds + ") and maj_grp_id in (" + fnSqlLiteralListNormalized(PROD_MAJ_GROUP) + ") ) ";
                if (PROD_GROUP != "" && PROD_GROUP != null) mSql = mSql + " and E.prod_gr_id in (" + fnSqlLiteralListNormalized(PROD_GROUP) + ") ";
                // Sub-group items are compared against sub-group id, a dash, then group id, so a
                // caller must pass values in that combined form, e.g. '03-12'.
                if (PROD_SUB_GROUP != "" && PROD_SUB_GROUP != null) mSql = mSql + " and E.prod_sub_gr_id +'-'+E.prod_gr_id in (" + fnSqlLiteralListNormalized(PROD_SUB_GROUP) + ") ";
                // PRODUCT is one id, not a list, and is quoted with its quotes doubled.
                if (PRODUCT != "" && PRODUCT != null) mSql = mSql + "and E.prod_id='" + PRODUCT.Replace("'", "''") + "' ";
                if (DEPARTMENT != "" && DEPARTMENT != null) mSql = mSql + "and a.cost_id in (select STORE_ID from str_store where company_id IN (" + sCompIds + ") and depart_id in (" + fnSqlLiteralListNormalized(DEPARTMENT) + "))";
                if (PROD_CAT != "" && PROD_CAT != null) mSql = mSql + " and O.PROD_CAT_ID in (" + fnSqlLiteralListNormalized(PROD_CAT) + ") ";

                // The loop below depends on this ORDER BY. Subtotals are emitted only when the
                // company or cost center changes, so rows for one company and one cost center must
                // arrive next to each other.
                mSql = mSql + " GROUP BY ISNULL(A.INP_ITEM_CAT,0), " +
                        " A.COST_ID, " +
                        " CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN E.PROD_GR_ID ELSE '***' END ," +
                        "COMP.COMPANY_ID,COMP.COMPANY_NM" +
                        " ORDER BY COMP.COMPANY_ID,CCSTRID, INPITEMMCAT, GR_ID";


                // dtm holds the raw query result; dt is the table that gets serialized.
                DataTable dtm = objCon.GetDatatable(mSql);
                DataTable dt = new DataTable();

                // Columns added without a type are strings, so both VALUE and the totals are
                // written to JSON as text.
                dt.Columns.Add("INPITEMMCAT");
                dt.Columns.Add("CCSTRID");
                dt.Columns.Add("CCSTORE");
                dt.Columns.Add("GR_ID");
                dt.Columns.Add("PRODUCTGROUP");
                dt.Columns.Add("CCSTRSHRT");
                dt.Columns.Add("VALUE");
                dt.Columns.Add("CLR");
                dt.Columns.Add("COMPANY_ID");
                dt.Columns.Add("COMPANY_NM");

                // Trace: rows (C1,CC1,10), (C1,CC1,5), (C1,CC2,3), (C2,CC9,7) produce 10, 5,
                // CC.Total 15, 3, CC.Total 3, Property.Total 18, 7. The closing block then adds
                // CC.Total 7, Property.Total 7 when several companies were asked for, and Gr.Total
                // 25.
                foreach (DataRow dr in dtm.Rows)
                {
                    scompid = dr["COMPANY_ID"].ToString().Trim();
                    spcc = dr["CCSTRID"].ToString().Trim();
                    sGRID = dr["GR_ID"].ToString().Trim();

                    DataRow drow = dt.NewRow();
                    // On a company change this closes both the cost-center and the company
                    // subtotal. It clears sPARCCSTR so the check below cannot add a second
                    // CC.Total for the same break.
                    if (scompid != sMAJGRP && sMAJGRP != "")
                    {
                        drow["PRODUCTGROUP"] = "CC.Total";
                        drow["VALUE"] = fPCCTotal;
                        drow["CLR"] = "bgcolor";
                        dt.Rows.Add(drow);

                        drow = dt.NewRow();
                        fPCCTotal = 0;

                        drow["PRODUCTGROUP"] = "Property.Total";
                        drow["VALUE"] = fPropTotal;
                        drow["CLR"] = "bgcolor";
                        dt.Rows.Add(drow);

                        drow = dt.NewRow();
                        fPropTotal = 0;

                        sPrevGRID = "";
                        sPARCCSTR = "";
                    }
                    // A new cost center within the same company closes only the cost-center
                    // subtotal. A row with an empty cost id never triggers a break.
                    if (spcc != sPARCCSTR && spcc != "" && sPARCCSTR != "")
                    {
                        drow["PRODUCTGROUP"] = "CC.Total";
                        drow["VALUE"] = fPCCTotal;
                        drow["CLR"] = "bgcolor";
                        dt.Rows.Add(drow);

                        drow = dt.NewRow();
                        fPCCTotal = 0;
                        sPrevGRID = "";
                    }

                    // A database NULL arrives as DBNull, whose ToString is empty, so it is stored
                    // as "".
                    drow["INPITEMMCAT"] = (dr["INPITEMMCAT"] == null || dr["INPITEMMCAT"].ToString().Trim() == "") ? "" : dr["INPITEMMCAT"].ToString().Trim();
                    drow["CCSTRID"] = (dr["CCSTRID"] == null || dr["CCSTRID"].ToString().Trim() == "") ? "" : dr["CCSTRID"].ToString().Trim();
                    drow["CCSTORE"] = (dr["CCSTORE"] == null || dr["CCSTORE"].ToString().Trim() == "") ? "" : dr["CCSTORE"].ToString().Trim();
                    drow["GR_ID"] = (dr["GR_ID"] == null || dr["GR_ID"].ToString().Trim() == "") ? "" : dr["GR_ID"].ToString().Trim();
                    drow["PRODUCTGROUP"] = (dr["PRODUCTGROUP"] == null || dr["PRODUCTGROUP"].ToString().Trim() == "") ? "" : dr["PRODUCTGROUP"].ToString().Trim();
                    drow["CCSTRSHRT"] = (dr["CCSTRSHRT"] == null || dr["CCSTRSHRT"].ToString().Trim() == "") ? "" : dr["CCSTRSHRT"].ToString().Trim();
                    drow["VALUE"] = (dr["VALUE"] == null || dr["VALUE"].ToString().Trim() == "") ? "" : dr["VALUE"].ToString().Trim();
                    drow["COMPANY_ID"] = (dr["COMPANY_ID"] == null || dr["COMPANY_ID"].ToString().Trim() == "") ? "" : dr["COMPANY_ID"].ToString().Trim();
                    drow["COMPANY_NM"] = (dr["COMPANY_NM"] == null || dr["COMPANY_NM"].ToString().Trim() == "") ? "" : dr["COMPANY_NM"].ToString().Trim();

                    // An empty or NULL VALUE counts as 0 in every running total.
                    Total = (dr["VALUE"] == null || dr["VALUE"].ToString().Trim() == "") ? 0 : Convert.ToDouble(dr["VALUE"].ToString().Trim());

                    fGrTotal = fGrTotal + Total;
                    fPCCTotal = fPCCTotal + Total;
                    fPropTotal = fPropTotal + Total;

                    dt.Rows.Add(drow);
                    // The previous-row keys are updated only after the row is added, so the next
                    // iteration compares against this row.
                    sMAJGRP = scompid;
                    sPARCCSTR = spcc;
                    sPrevGRID = sGRID;
                }

                // With no data rows no totals are added, and the serialized result is an empty
                // JSON array.
                if (dt.Rows.Count > 0)
                {
                    DataRow drow = dt.NewRow();

                    drow["PRODUCTGROUP"] = "CC.Total";
                    drow["VALUE"] = fPCCTotal;
                    drow["CLR"] = "bgcolor";
                    dt.Rows.Add(drow);

                    // The closing Property.Total is added only when COMPID has a comma. For a
                    // single company it would equal Gr.Total.
                    if (COMPID.Split(',').Length > 1)
                    {
                        drow = dt.NewRow();

                        drow["PRODUCTGROUP"] = "Property.Total";
                        drow["VALUE"] = fPropTotal;
                        drow["CLR"] = "bgcolor";
                        dt.Rows.Add(drow);
                    }
                    drow = dt.NewRow();

                    drow["PRODUCTGROUP"] = "Gr.Total";
                    drow["VALUE"] = fGrTotal;
                    drow["CLR"] = "bgcolor";
                    dt.Rows.Add(drow);
                }

                // DataTable serializes as an array of objects keyed by column name.
                strResJson = JsonConvert.SerializeObject(dt);
            }
            catch (Exception ex)
            {
                // On failure, strResJson is not set in this method. The caller gets the "" it
                // starts with in each request's controller, the API's answer for a failed request.
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnGetCostCenterProdGroup", null, null, null, null, null);
            }
            return strResJson;
        }

        /// <summary>
        /// Returns a JSON array of value totals per company and parent cost center, with
        /// "Property.Total" and "Gr.Total" rows. Those total rows set only PARENTCCSTORE, VALUE and
        /// CLR. It applies the same filters and the same row conditions as
        /// fnGetCostCenterProdGroup.
        /// </summary>
        private string fnGetParentCostCenter(System.Collections.Hashtable Param)
        {
            string COMPID = Param["COMPID"] == null ? "" : Param["COMPID"].ToString().Trim();
            string PROD_CAT = Param["PROD_CAT"] == null ? "" : Param["PROD_CAT"].ToString().Trim();
            string GROUP = Param["GROUP"] == null ? "" : Param["GROUP"].ToString().Trim();
            string PARENT = Param["PARENT"] == null ? "" : Param["PARENT"].ToString().Trim();
            string PROD_MAJ_GROUP = Param["PROD_MAJ_GROUP"] == null ? "" : Param["PROD_MAJ_GROUP"].ToString().Trim();
            string PROD_GROUP = Param["PROD_GROUP"] == null ? "" : Param["PROD_GROUP"].ToString().Trim();
            string PROD_SUB_GROUP = Param["PROD_SUB_GROUP"] == null ? "" : Param["PROD_SUB_GROUP"].ToString().Trim();
            string PRODUCT = Param["PRODUCT"] == null ? "" : Param["PRODUCT"].ToString().Trim();
            string DEPARTMENT = Param["DEPARTMENT"] == null ? "" : Param["DEPARTMENT"].ToString().Trim();
            string FROM_DT = Param["FROM_DT"] == null ? "" : Param["FROM_DT"].ToString().Trim();
            string TO_DT = Param["TO_DT"] == null ? "" : Param["TO_DT"].ToString().Trim();
            string BASIS = Param["BASIS"] == null ? "" : Param["BASIS"].ToString().Trim();
            string STORE = Param["STORE"] == null ? "" : Param["STORE"].ToString().Trim();

            // spar holds the previous row's company id and decides when a company subtotal is due;
            // fPropTotal and fGrTotal are the running sums.
            string scompid = "";
            string spar = "";
            string sparcc = "";
            string sparccshrt = "";
            double fVal = 0;
            double fGrTotal = 0;
            double fPropTotal = 0;

            try
            {
                // The company list is built the same way as in fnGetCostCenterProdGroup, so
                // several companies must be passed as A','B.
                string sCompIds = fnSqlLiteralListNormalized("'" + COMPID + "'");
                // The parent id is the store's cost group when it has one, else the cost center
                // itself; the name follows the same rule. Example: CC1 and CC2 in cost group G1
                // give a single G1 row, while CC3 with no group gives its own CC3 row. CCSTRSHRT
                // is the MAX over the members.
                mSql = " SELECT IIF (ISNULL(C.COST_GR_ID,'')='', A.COST_ID,CG.COST_GR_ID) AS PCCID,COMP.COMPANY_ID,COMP.COMPANY_NM, "+
                      " MAX(IIF (ISNULL(C.COST_GR_ID,'')='', C.STORE_NM,CG.COST_GR_NM)) AS PARENTCCSTORE, "+
                      " MAX(C.CA8) AS CCSTRSHRT,SUM(LAND_VAL_BASE)  VALUE FROM STR_TRN_PROD A "+
                      "  INNER JOIN STR_TRN B ON A.COMPANY_ID=B.COMPANY_ID AND " +
                      "  A.STORE_ID=B.STORE_ID AND A.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND " +
                      "  AND A.STR_TRN_SNO=B.STR_TRN_SNO " +
                      "  INNER JOIN STR_STORE C ON C.COMPANY_ID=A.COMPANY_ID AND C.STORE_ID=A.COST_ID " +
                      "  LEFT JOIN MST_COMPANY COMP ON COMP.COMPANY_ID = A.COMPANY_ID"+
                      " INNER JOIN STR_TRN_TYPE_V2 H ON H.COMPANY_ID=B.COMPANY_ID AND H.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND and H.str_trn_ty_id=B.Str_trn_ty_id " +
                      " LEFT OUTER " +
                      " JOIN MST_PROD E ON E.COMPANY_ID=A.COMPANY_ID AND E.PROD_ID=A.PROD_ID " +
                      " LEFT OUTER " +
                      " JOIN MST_PROD_GROUP J ON J.COMPANY_ID=E.COMPANY_ID AND J.PROD_GR_ID=E.PROD_GR_ID " +
                      " LEFT OUTER  " +
                      "  JOIN\t AAMSTM0061\t MG ON MG.COMPANY_ID=J.COMPANY_ID AND MG.MAJ_GRP_ID=J.PROD_GR_ID " +
                      " LEFT OUTER " +
                      " JOIN MST_PROD_category O ON O.COMPANY_ID=A.COMPANY_ID AND O.PROD_CAT_ID=A.PROD_CAT_ID " +
                      " LEFT OUTER JOIN STR_COST_CENTER_GROUP CG ON CG.COMPANY_ID=C.COMPANY_ID AND CG.COST_GR_ID=C.COST_GR_ID " +
                      " WHERE " +
                      " A.COMPANY_ID IN (" + sCompIds + ") and B.STATUS=5 AND b.recpt_issue_ind in ('I','J') " +
                      " AND b.STOCK_POST_DT BETWEEN '" + FROM_DT.Replace("'", "''") + "' AND '" + TO_DT.Replace("'", "''") + "' " +
                      " and C.APPL_GS_CAT IN('G','S') "+
                      " AND ISNULL(A.BASE_STR_TRN_TY_ID,'')<>'I2' ";

                // These filters match fnGetCostCenterProdGroup's clause for clause; the two
                // reports only stay consistent if changes are made in both places.
                if (STORE != "" && STORE != null)
                    mSql = mSql + " and a.store_id in (" + fnSqlLiteralListNormalized(STORE) + ") ";

                if (BASIS == "G")
                    mSql = mSql + " AND B.TRN_GS_CAT='G' ";
                else if (BASIS == "S")
                    mSql = mSql + " AND B.TRN_GS_CAT='S' ";

                if (PARENT != "" && PARENT != null) mSql = mSql + " and a.cost_id in (select store_id from str_store where company_id IN (" + sCompIds + ") and cost_gr_id in (" + fnSqlLiteralListNormalized(PARENT) + ")) ";
                if (GROUP != "" && GROUP != null) mSql = mSql + " and a.cost_id in (select store_id from aastrm0042 where company_id IN (" + sCompIds + ") and str_gr_id in (" + fnSqlLiteralListNormalized(GROUP) + ")) ";
                if (PROD_MAJ_GROUP != "" && PROD_MAJ_GROUP != null) mSql = mSql + " and E.prod_gr_id in (select prod_gr_id from mst_prod_group where company_id IN (" + sCompIds + ") and maj_grp_id in (" + fnSqlLiteralListNormalized(PROD_MAJ_GROUP) + ") ) ";
                if (PROD_GROUP != "" && PROD_GROUP != null) mSql = mSql + " and E.prod_gr_id in (" + fnSqlLiteralListNormalized(PROD_GROUP) + ") ";
                if (PROD_SUB_GROUP != "" && PROD_SUB_GROUP != null) mSql = mSql + " and E.prod_sub_gr_id +'-'+E.prod_gr_id in (" + fnSqlLiteralListNormalized(PROD_SUB_GROUP) + ") ";
                if (PRODUCT != "" && PRODUCT != null) mSql = mSql + "and E.prod_id='" + PRODUCT.Replace("'", "''") + "' ";
                if (DEPARTMENT != "" && DEPARTMENT != null) mSql = mSql + "and a.cost_id in (select STORE_ID from str_store where company_id IN (" + sCompIds + ") and depart_id in (" + fnSqlLiteralListNormalized(DEPARTMENT) + "))";
                if (PROD_CAT != "" && PROD_CAT != null) mSql = mSql + " and O.PROD_CAT_ID in (" + fnSqlLiteralListNormalized(PROD_CAT) + ") ";

                // The GROUP BY repeats the PCCID expression. Ordering by company is what the
                // company-break logic in the loop relies on.
                mSql = mSql + " GROUP BY IIF ( ISNULL(C.COST_GR_ID,'')='', A.COST_ID,CG.COST_GR_ID),COMP.COMPANY_ID,COMP.COMPANY_NM" +
                        " ORDER BY COMP.COMPANY_ID,PCCID ";


                DataTable dtm = objCon.GetDatatable(mSql);
                DataTable dt = new DataTable();

                dt.Columns.Add("PCCID");
                dt.Columns.Add("PARENTCCSTORE");
                dt.Columns.Add("CCSTRSHRT");
                dt.Columns.Add("VALUE");
                dt.Columns.Add("CLR");
                dt.Columns.Add("COMPANY_ID");
                dt.Columns.Add("COMPANY_NM");

                // No per-cost-center subtotal is emitted here, because each row already is one
                // parent cost center.
                foreach (DataRow dr in dtm.Rows)
                {
                    DataRow drow = dt.NewRow();
                    scompid = dr["COMPANY_ID"].ToString().Trim();
                    sparcc = dr["PCCID"].ToString().Trim();

                    // Trace: rows (C1,P1,10), (C1,P2,4), (C2,P1,6) produce 10, 4, Property.Total
                    // 14, 6. The closing block then adds Property.Total 6 when several companies
                    // were asked for, and Gr.Total 20.
                    if (scompid != spar && spar != "")
                    {
                        drow["PARENTCCSTORE"] = "Property.Total";
                        drow["VALUE"] = fPropTotal;
                        drow["CLR"] = "bgcolor";
                        dt.Rows.Add(drow);
                        drow = dt.NewRow();

                        fPropTotal = 0;
                        sparccshrt = "";
                    }

                    drow["PCCID"] = (dr["PCCID"] == null || dr["PCCID"].ToString().Trim() == "") ? "" : dr["PCCID"].ToString().Trim();
                    drow["PARENTCCSTORE"] = (dr["PARENTCCSTORE"] == null || dr["PARENTCCSTORE"].ToString().Trim() == "") ? "" : dr["PARENTCCSTORE"].ToString().Trim();
                    drow["CCSTRSHRT"] = (dr["CCSTRSHRT"] == null || dr["CCSTRSHRT"].ToString().Trim() == "") ? "" : dr["CCSTRSHRT"].ToString().Trim();
                    drow["VALUE"] = (dr["VALUE"] == null || dr["VALUE"].ToString().Trim() == "") ? "" : dr["VALUE"].ToString().Trim();
                    drow["COMPANY_ID"] = (dr["COMPANY_ID"] == null || dr["COMPANY_ID"].ToString().Trim() == "") ? "" : dr["COMPANY_ID"].ToString().Trim();
                    drow["COMPANY_NM"] = (dr["COMPANY_NM"] == null || dr["COMPANY_NM"].ToString().Trim() == "") ? "" : dr["COMPANY_NM"].ToString().Trim();

                    // An empty or NULL VALUE adds 0 to both totals.
                    fVal = (dr["VALUE"] == null || dr["VALUE"].ToString().Trim() == "") ? 0 : Convert.ToDouble(dr["VALUE"].ToString().Trim());
                    fGrTotal = fGrTotal + fVal;
                    fPropTotal = fPropTotal + fVal;

                    dt.Rows.Add(drow);
                    spar = scompid;
                    sparccshrt = sparcc;
                }


                // Closing totals are added only when at least one data row exists; the last
                // company's Property.Total is added only for a comma-separated COMPID.
                if (dt.Rows.Count > 0)
                {
                    if (COMPID.Split(',').Length > 1)
                    {
                        DataRow drow = dt.NewRow();

                        drow["PARENTCCSTORE"] = "Property.Total";
                        drow["VALUE"] = fPropTotal;
                        drow["CLR"] = "bgcolor";
                        dt.Rows.Add(drow);
                    }

                    DataRow drw = dt.NewRow();

                    drw["PARENTCCSTORE"] = "Gr.Total";
                    drw["VALUE"] = fGrTotal;
                    drw["CLR"] = "bgcolor";
                    dt.Rows.Add(drw);
                }

                strResJson = JsonConvert.SerializeObject(dt);
            }
            catch (Exception ex)
            {
                // An ArgumentException from fnSqlLiteralListNormalized, raised by a malformed
                // filter list, ends up here like any database error; it is logged under this
                // method's name and strResJson is returned as it stands.
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnGetParentCostCenter", null, null, null, null, null);
            }
            return strResJson;
        }

        /// <summary>
        /// Rebuilds a comma-separated list for a SQL IN clause. Each item must be either a
        /// single-quoted literal, in which '' stands for an embedded quote, or an unquoted decimal
        /// number. Whitespace around items is dropped, and any other input throws
        /// ArgumentException. An empty list, and a trailing comma, also throw, because they yield
        /// an empty number item.
        /// </summary>
        private static string fnSqlLiteralListNormalized(string sList)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            int i = 0;
            while (true)
            {
                while (i < sList.Length && char.IsWhiteSpace(sList[i])) i++;
                int start = i;
                // Quoted branch: scans to the closing quote.
                if (i < sList.Length && sList[i] == '\'')
                {
                    i++;
                    while (true)
                    {
                        // Reaching the end before a closing quote throws.
                        if (i >= sList.Length) throw new ArgumentException("Unterminated value in list.");
                        if (sList[i] == '\'')
                        {
                            // A doubled quote is kept inside the literal and the scan continues.
                            // For example, 'O''Hara' is read as one item.
                            if (i + 1 < sList.Length && sList[i + 1] == '\'') i += 2;
                            else { i++; break; }
                        }
                        else i++;
                    }
                    // The literal is copied verbatim, quotes included; only the whitespace after
                    // it is skipped.
                    sb.Append(sList, start, i - start);
                    while (i < sList.Length && char.IsWhiteSpace(sList[i])) i++;
                }
                else
                {
                    while (i < sList.Length && sList[i] != ',') i++;
                    // Unquoted branch: the item runs up to the next comma and is trimmed.
                    string sNum = sList.Substring(start, i - start).Trim();
                    decimal dNum;
                    // Only an optional sign, digits and a decimal point, read with the invariant
                    // culture, are accepted. So -12 and 3.5 pass, while 1e3, abc and an empty item
                    // throw.
                    if (!decimal.TryParse(sNum, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out dNum))
                        throw new ArgumentException("Invalid value in list.");
                    sb.Append(sNum);
                }
                if (i >= sList.Length) break;
                // After a quoted literal only a comma may follow. For example, 'A'B throws.
                if (sList[i] != ',') throw new ArgumentException("Invalid value in list.");
                sb.Append(',');
                i++;
            }
            // For example, " 'A' , 12" returns 'A',12 with no spaces.
            return sb.ToString();
        }
    }
}
