/*
 * Builds JSON stock-consumption reports from posted store issue transactions. Each report method
 * reads filters from a Hashtable and checks list filters with fnSqlValueListOrEmpty. It splices
 * them into one aggregate SQL query run through objCon, then walks the sorted result once. In that
 * pass it copies detail rows into a new DataTable and inserts subtotal and grand-total rows
 * wherever a grouping key changes. The SQL text goes through the shared mSql field and the result
 * through the shared strResJson field, so these calls write controller state.
 * fnGetCostCenterConsumption routes a request to one report method chosen by its GROUPBY and
 * GROUPLVL2 pair.
 */
using CommonFunction;
using MP_RPT_API.DAL;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Text.RegularExpressions;
using System.Web.Http;
using System.Data;

namespace MP_RPT_API.Controllers
{
    public partial class MaterialReportController : ApiController
   {

        #region Stock Consumption Report

        /// <summary>
        /// Parent cost-centre report broken down by major group: one row per parent, major group
        /// and product (or category), then major-group and parent subtotals and a final grand
        /// total. Returns the JSON array of rows; on any exception it logs the message and returns
        /// strResJson without having set it in this call.
        /// </summary>
        private string fnGetCcItemComsumptionParentCCMajorGrp(Hashtable Param)
        {
            // Only values this method splices inside quotes get their single quotes doubled; list
            // filters are instead checked whole by fnSqlValueListOrEmpty below.
            string COMPID = Param["COMPID"] == null ? "" : Param["COMPID"].ToString().Trim().Replace("'", "''");
            string PROD_CAT = Param["PROD_CAT"] == null ? "" : Param["PROD_CAT"].ToString().Trim();
            string GROUP = Param["GROUP"] == null ? "" : Param["GROUP"].ToString().Trim();

            string PARENT = Param["PARENT"] == null ? "" : Param["PARENT"].ToString().Trim();
            string PROD_MAJ_GROUP = Param["PROD_MAJ_GROUP"] == null ? "" : Param["PROD_MAJ_GROUP"].ToString().Trim();
            string PROD_GROUP = Param["PROD_GROUP"] == null ? "" : Param["PROD_GROUP"].ToString().Trim();
            string PROD_SUB_GROUP = Param["PROD_SUB_GROUP"] == null ? "" : Param["PROD_SUB_GROUP"].ToString().Trim();
            string PRODUCT = Param["PRODUCT"] == null ? "" : Param["PRODUCT"].ToString().Trim().Replace("'", "''");
            string DEPARTMENT = Param["DEPARTMENT"] == null ? "" : Param["DEPARTMENT"].ToString().Trim();
            string FROM_DT = Param["FROM_DT"] == null ? "" : Param["FROM_DT"].ToString().Trim().Replace("'", "''");
            string TO_DT = Param["TO_DT"] == null ? "" : Param["TO_DT"].ToString().Trim().Replace("'", "''");
            string BASIS = Param["BASIS"] == null ? "" : Param["BASIS"].ToString().Trim();
            string FORMAT = Param["FORMAT"] == null ? "" : Param["FORMAT"].ToString().Trim();
            string GROUPBY = Param["GROUPBY"] == null ? "" : Param["GROUPBY"].ToString().Trim();
            string STORE = Param["STORE"] == null ? "" : Param["STORE"].ToString().Trim();

            // Break-detection state for the single pass: pidold and mgrpidold hold the previous
            // row's keys, amt sums the open major group, retamt the open parent, grandtotral every
            // row.
            string pccid = "";
            string vid = "";
            string mgrpid = "";
            string pidold = "";
            string mgrpidold = "";
            double amt = 0;
            double retamt = 0;
            double grandtotral = 0;
            try
            {
                // Each list filter must already be SQL literals such as 'S01','S02' or 10,20. An
                // invalid list throws ArgumentException, which the catch below logs, so no report
                // query runs.
                STORE = fnSqlValueListOrEmpty(STORE);
                PARENT = fnSqlValueListOrEmpty(PARENT);
                GROUP = fnSqlValueListOrEmpty(GROUP);
                PROD_MAJ_GROUP = fnSqlValueListOrEmpty(PROD_MAJ_GROUP);
                PROD_GROUP = fnSqlValueListOrEmpty(PROD_GROUP);
                PROD_SUB_GROUP = fnSqlValueListOrEmpty(PROD_SUB_GROUP);
                DEPARTMENT = fnSqlValueListOrEmpty(DEPARTMENT);
                PROD_CAT = fnSqlValueListOrEmpty(PROD_CAT);
                // Heading used as the major-group name for category-level rows; falls back to
                // Product Category when the control row is missing or blank.
                mSql = "SELECT CAT_HD_NM FROM STR_CONTROL WHERE COMPANY_ID='" + COMPID + "'";
                string INP_ITEM_PNAME = objCon.Getstringvalue(mSql);
                if (INP_ITEM_PNAME == null || INP_ITEM_PNAME == "") INP_ITEM_PNAME = "Product Category";

                // Only issue-type transactions (I, J) with STATUS 5 in the stock-post date range
                // are summed. PCCID is the store's cost-centre group, or the cost id itself when
                // the store has no group, so ungrouped stores act as their own parent.
                // INP_ITEM_CAT 0 rows are listed per product under their major group. Rows with 2
                // are listed per product category under the fixed key *** and the heading above.
                // Any other value yields NULL PRODID and ITEMNAME. RATE repeats the QTY expression
                // (the converted quantity) and is turned into a unit value in C#.
                mSql = " SELECT ISNULL(A.INP_ITEM_CAT,0) AS INPITEMMCAT,IIF ( ISNULL(C.COST_GR_ID,'')='', A.COST_ID,CG.COST_GR_ID) AS PCCID,  " +
                       "  MAX(IIF ( ISNULL(C.COST_GR_ID,'')='', C.STORE_NM,CG.COST_GR_NM)) AS PARENTCCSTORE,  " +
                       "  CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN MG.MAJ_GRP_ID ELSE '***' END AS MGRPID,  " +
                       "  MAX(CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN MG.MAJ_GRP_NM ELSE '" + INP_ITEM_PNAME.Replace("'", "''") + "'  END)  AS MAJORGROUP ,  " +
                       "  CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN A.PROD_ID WHEN 2 THEN A.PROD_CAT_ID END as PRODID,  " +
                       "  MAX(CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN ISNULL(E.PROD_NM1,'')+' '+ISNULL(E.PROD_NM2,'') " +
                       "  WHEN 2 THEN O.PROD_CAT_NM END) as ITEMNAME ,  " +
                       "  SUM(RECPT_ISSUE_QTY*UOM_CONV_FACTOR_BASE)/   " +
                       "  MAX(IIF(E.PROD_UOM<>E.ZB,AU.CONV_FACTOR,1))  AS QTY,  " +
                       "  MAX(CASE LEN(ISNULL(U.SHRT_NM,'')) WHEN 0 THEN A.UOM_ID ELSE U.SHRT_NM END) UOM, " +
                       "  SUM(LAND_VAL_BASE)  VALUE,  " +
                       "  MAX(C.CA8) AS CCSTRSHRT,MAX(U.VAL_DECIM_LIMIT) AS QTYDEC,   " +
                       "  SUM(LAND_VAL_BASE) as LAND_VAL_BASE , " +
                       "(SUM(RECPT_ISSUE_QTY*UOM_CONV_FACTOR_BASE)/ " +
                       "  MAX(IIF(E.PROD_UOM<>E.ZB,AU.CONV_FACTOR,1))) AS RATE   " +
                       "  FROM STR_TRN_PROD A  " +
                       "  INNER JOIN STR_TRN B ON  " +
                       "  A.COMPANY_ID=B.COMPANY_ID AND  " +
                       "  A.STORE_ID=B.STORE_ID AND A.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND     " +
                       "  AND A.STR_TRN_SNO=B.STR_TRN_SNO  " +
                       "   INNER JOIN STR_STORE C ON C.COMPANY_ID=A.COMPANY_ID AND C.STORE_ID=A.COST_ID " +
                       "   INNER JOIN STR_TRN_TYPE_V2 H ON H.COMPANY_ID=B.COMPANY_ID AND H.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND  and H.str_trn_ty_id=B.Str_trn_ty_id   " +
                       "   LEFT OUTER  JOIN MST_PROD E ON E.COMPANY_ID=A.COMPANY_ID AND E.PROD_ID=A.PROD_ID " +
                       "   LEFT OUTER JOIN MST_UOM  U ON U.UOM_ID=A.UOM_ID   " +
                       "   LEFT OUTER JOIN MST_UOM_ALTERNATIVE  AU ON AU.COMPANY_ID=A.COMPANY_ID AND AU.PROD_ID=A.PROD_ID AND AU.FROM_UOM_ID=E.PROD_UOM " +
                       "   AND AU.TO_UOM_ID=E.ZB   " +
                       "   LEFT OUTER  JOIN MST_PROD_GROUP J ON J.COMPANY_ID=E.COMPANY_ID AND J.PROD_GR_ID=E.PROD_GR_ID   " +
                       "   LEFT OUTER JOIN AAMSTM0061	 MG ON MG.COMPANY_ID=J.COMPANY_ID AND MG.MAJ_GRP_ID=J.MAJ_GRP_ID   " +
                       "   LEFT OUTER  JOIN MST_PROD_category O ON O.COMPANY_ID=A.COMPANY_ID AND O.PROD_CAT_ID=A.PROD_CAT_ID   " +
                       "   LEFT OUTER JOIN STR_COST_CENTER_GROUP CG ON CG.COMPANY_ID=C.COMPANY_ID AND CG.COST_GR_ID=C.COST_GR_ID    " +
                       "   WHERE  " +
                       "   A.COMPANY_ID='" + COMPID + "' and B.STATUS=5 AND b.recpt_issue_ind in ('I','J')  " +
                       "   AND b.STOCK_POST_DT BETWEEN '" + FROM_DT + "' AND '" + TO_DT + "'  " +
                       "   and C.APPL_GS_CAT IN('G','S')  " +
                       "   AND ISNULL(A.BASE_STR_TRN_TY_ID,'')<>'I2'  "   ;

                // Filters are appended only when non-empty; each validated list is placed verbatim
                // inside IN (...).
                if (STORE != "" && STORE != null)
                    mSql += " and a.store_id in (" + STORE + ") ";



                // BASIS G or S limits the result to that transaction category; any other value,
                // including empty, keeps both.
                if (BASIS == "G") { mSql += " AND B.TRN_GS_CAT='G' "; }

                else if (BASIS == "S") { mSql += " AND B.TRN_GS_CAT='S' "; }



                // PARENT holds cost-centre group ids, turned into the set of stores that belong to
                // those groups.
                if (PARENT != "" && PARENT != null)
                    mSql += " and a.cost_id in (select store_id from str_store where company_id='" + COMPID + "' and cost_gr_id in (" + PARENT + ")) ";

                if (GROUP != "" && GROUP != null)
                    mSql += " and a.cost_id in (select store_id from aastrm0042 where company_id='" + COMPID + "' and str_gr_id in (" + GROUP + ")) ";

                if (PROD_MAJ_GROUP != "" && PROD_MAJ_GROUP != null)
                    mSql += " and E.prod_gr_id in (select prod_gr_id from mst_prod_group where company_id='" + COMPID + "' and maj_grp_id in (" + PROD_MAJ_GROUP + ") ) ";

                if (PROD_GROUP != "" && PROD_GROUP != null)
                    mSql += " and E.prod_gr_id in (" + PROD_GROUP + ") ";

                // Sub-groups are matched on sub group id, a hyphen, then group id, so list entries
                // must be combined keys such as 'S1-G2'.
                if (PROD_SUB_GROUP != "" && PROD_SUB_GROUP != null)
                    mSql += " and E.prod_sub_gr_id +'-'+E.prod_gr_id in (" + PROD_SUB_GROUP + ") ";

                // PRODUCT is a single id compared with =, protected by quote doubling instead of
                // list validation.
                if (PRODUCT != "" && PRODUCT != null)
                    mSql += "and E.prod_id='" + PRODUCT + "' ";

                if (DEPARTMENT != "" && DEPARTMENT != null)
                    mSql += "and a.cost_id in (select STORE_ID from str_store where company_id = '" + COMPID + "' and depart_id in (" + DEPARTMENT + "))";

                if (PROD_CAT != "" && PROD_CAT != null)
                    mSql += " and O.PROD_CAT_ID in (" + PROD_CAT + ") ";

                // GROUP BY repeats the computed key expressions. The ORDER BY keeps rows of one
                // parent and major group together, which the loop's change detection depends on: a
                // key that reappeared later would open a second subtotal block. Rows are sorted by
                // names but broken by ids.
                mSql += " GROUP BY INP_ITEM_CAT,  IIF (ISNULL(C.COST_GR_ID,'')='',A.COST_ID,CG.COST_GR_ID), " +
                        "   CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN MG.MAJ_GRP_ID ELSE '***' END,  " +
                        "   CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN A.PROD_ID WHEN 2 THEN A.PROD_CAT_ID END   " +
                        "   ORDER BY PARENTCCSTORE,INPITEMMCAT,MAJORGROUP,ITEMNAME ";

                // The output table uses default string columns. Subtotal rows fill only ITEMNAME,
                // VALUE and CLR and leave the other columns unset.
                DataTable DT = new DataTable();
                DT = objCon.GetDatatable(mSql);
                DataTable dt = new DataTable();
                dt.Columns.Add("INPITEMMCAT");
                dt.Columns.Add("PCCID");
                dt.Columns.Add("PARENTCCSTORE");
                dt.Columns.Add("MGRPID");
                dt.Columns.Add("MAJORGROUP");
                dt.Columns.Add("PRODID");
                dt.Columns.Add("ITEMNAME");
                dt.Columns.Add("QTY");
                dt.Columns.Add("CCSTRSHRT");
                dt.Columns.Add("QTYDEC");
                dt.Columns.Add("RATE");
                dt.Columns.Add("VALUE");
                dt.Columns.Add("UOM");
                // CLR is set to bgcolor on every subtotal and total row and left unset on detail
                // rows.
                dt.Columns.Add("CLR");

                DataRow dr;
                foreach (DataRow DR in DT.Rows)
                {
                    pccid = DR["PCCID"].ToString().Trim();
                    mgrpid = DR["MGRPID"].ToString().Trim();
                    // dr is created before the break checks; each subtotal that gets added
                    // replaces it with a fresh row, so the detail row always starts empty.
                    dr = dt.NewRow();

                    // Parent changed: close the open major group with Total, then the parent with
                    // Parent CC.Total, and clear mgrpidold so the check below emits no second
                    // Total. Example: rows P1/M1 100, P1/M1 50, P1/M2 30, P2/M1 20 give 100, 50,
                    // Total 150, 30, Total 30, Parent CC.Total 180, 20. The end adds Total 20,
                    // Parent CC.Total 20, Gr.Total 200.
                    if (pccid != pidold && pidold != "")
                    {
                        dr["ITEMNAME"] = "Total";
                        dr["VALUE"] = amt;
                        dr["CLR"] = "bgcolor";
                        dt.Rows.Add(dr);

                        dr = dt.NewRow();
                        amt = 0;
                        dr["ITEMNAME"] = "Parent CC.Total";
                        dr["VALUE"] = retamt;
                        dr["CLR"] = "bgcolor";
                        dt.Rows.Add(dr);

                        dr = dt.NewRow();
                        retamt = 0;
                        mgrpidold = "";
                    }

                    // Major group changed within the same parent: emit its Total and restart amt,
                    // while retamt keeps accumulating for the parent.
                    if (mgrpid != mgrpidold && mgrpidold != "")
                    {
                        dr["ITEMNAME"] = "Total";
                        dr["VALUE"] = amt;
                        dr["CLR"] = "bgcolor";
                        dt.Rows.Add(dr);

                        dr = dt.NewRow();
                        amt = 0;
                    }

                    dr["INPITEMMCAT"] =    DR["INPITEMMCAT"].ToString().Trim();
                    dr["PCCID"] =    DR["PCCID"].ToString().Trim();
                    dr["PARENTCCSTORE"] =    DR["PARENTCCSTORE"].ToString().Trim();
                    dr["MGRPID"] =    DR["MGRPID"].ToString().Trim();
                    dr["MAJORGROUP"] =    DR["MAJORGROUP"].ToString().Trim();
                    dr["PRODID"] =    DR["PRODID"].ToString().Trim();
                    dr["QTY"] =    DR["QTY"].ToString().Trim();
                    dr["CCSTRSHRT"] =    DR["CCSTRSHRT"].ToString().Trim();
                    dr["QTYDEC"] =    DR["QTYDEC"].ToString().Trim();
                    double LAND_VAL_BASE = DR["LAND_VAL_BASE"] != null && DR["LAND_VAL_BASE"].ToString().Trim() != "" ? Convert.ToDouble(DR["LAND_VAL_BASE"].ToString().Trim()) : 0;
                    double RATE = DR["RATE"] != null && DR["RATE"].ToString().Trim() != "" ? Convert.ToDouble(DR["RATE"].ToString().Trim()) : 0;
                    // The RATE column holds the converted quantity, so value divided by it gives
                    // value per unit: 500 over 20 gives 25. A zero or blank quantity stores '-'
                    // instead of dividing.
                    if (RATE == 0)
                        dr["RATE"] = '-';
                    else
                        dr["RATE"] = LAND_VAL_BASE / RATE;

                    dr["VALUE"] =    DR["VALUE"].ToString().Trim();
                    dr["ITEMNAME"] =    DR["ITEMNAME"].ToString().Trim();
                    dr["UOM"] =    DR["UOM"].ToString().Trim();

                    // The same value feeds all three running sums, so Gr.Total equals the sum of
                    // every Parent CC.Total.
                    double tempamt = DR["VALUE"] != null && DR["VALUE"].ToString().Trim() != "" ? Convert.ToDouble(DR["VALUE"].ToString().Trim()) : 0;
                    grandtotral += tempamt;
                    amt += tempamt;
                    retamt += tempamt;

                    dt.Rows.Add(dr);
                    // Keys are stored only after the detail row is added; the first row triggers
                    // no subtotal because both old keys are still empty.
                    pidold = pccid;
                    mgrpidold = mgrpid;
                }
                // Closing subtotals for the last group and the grand total are added only when
                // there was data; an empty result serialises as an empty array.
                if (dt.Rows.Count > 0)
                {
                    dr = dt.NewRow();
                    dr["ITEMNAME"] = "Total";
                    dr["VALUE"] = amt;
                    dr["CLR"] = "bgcolor";
                    dt.Rows.Add(dr);

                    dr = dt.NewRow();
                    dr["ITEMNAME"] = "Parent CC.Total";
                    dr["VALUE"] = retamt;
                    dr["CLR"] = "bgcolor";
                    dt.Rows.Add(dr);

                    dr = dt.NewRow();
                    dr["ITEMNAME"] = "Gr.Total";
                    dr["VALUE"] = grandtotral;
                    dr["CLR"] = "bgcolor";
                    dt.Rows.Add(dr);
                }

                // Serialised as an array of objects keyed by column name.
                strResJson = JsonConvert.SerializeObject(dt);

            }
            catch (Exception ex)
            {
                // Logs only the message, against the controller's compId and UserId rather than
                // the COMPID parameter.
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnGetCcItemComsumptionParentCCMajorGrp", null, null, null, null, null);
            }
            return strResJson;
        }

        /// <summary>
        /// Parent cost-centre report broken down by individual cost centre. It gives item totals
        /// per parent and cost centre, a CC.Total row after each cost centre, Parent CC.Total after
        /// each parent and a final Gr.Total. Filters, error handling and return path match the
        /// major-group variant above.
        /// </summary>
        private string fnGetCcItemComsumptionParentCCCostCenter(Hashtable Param)
        {
            string COMPID = Param["COMPID"] == null ? "" : Param["COMPID"].ToString().Trim().Replace("'", "''");
            string PROD_CAT = Param["PROD_CAT"] == null ? "" : Param["PROD_CAT"].ToString().Trim();
            string GROUP = Param["GROUP"] == null ? "" : Param["GROUP"].ToString().Trim();

            string PARENT = Param["PARENT"] == null ? "" : Param["PARENT"].ToString().Trim();
            string PROD_MAJ_GROUP = Param["PROD_MAJ_GROUP"] == null ? "" : Param["PROD_MAJ_GROUP"].ToString().Trim();
            string PROD_GROUP = Param["PROD_GROUP"] == null ? "" : Param["PROD_GROUP"].ToString().Trim();
            string PROD_SUB_GROUP = Param["PROD_SUB_GROUP"] == null ? "" : Param["PROD_SUB_GROUP"].ToString().Trim();
            string PRODUCT = Param["PRODUCT"] == null ? "" : Param["PRODUCT"].ToString().Trim().Replace("'", "''");
            string DEPARTMENT = Param["DEPARTMENT"] == null ? "" : Param["DEPARTMENT"].ToString().Trim();
            string FROM_DT = Param["FROM_DT"] == null ? "" : Param["FROM_DT"].ToString().Trim().Replace("'", "''");
            string TO_DT = Param["TO_DT"] == null ? "" : Param["TO_DT"].ToString().Trim().Replace("'", "''");
            string BASIS = Param["BASIS"] == null ? "" : Param["BASIS"].ToString().Trim();
            string FORMAT = Param["FORMAT"] == null ? "" : Param["FORMAT"].ToString().Trim();
            string GROUPBY = Param["GROUPBY"] == null ? "" : Param["GROUPBY"].ToString().Trim();
            string STORE = Param["STORE"] == null ? "" : Param["STORE"].ToString().Trim();

            string pccid = "";
            string cid = "";
            string ccid = "";
            string pidold = "";
            string ccidold = "";
            double amt = 0;
            double retamt = 0;
            double grandtotral = 0;
            try
            {
                STORE = fnSqlValueListOrEmpty(STORE);
                PARENT = fnSqlValueListOrEmpty(PARENT);
                GROUP = fnSqlValueListOrEmpty(GROUP);
                PROD_MAJ_GROUP = fnSqlValueListOrEmpty(PROD_MAJ_GROUP);
                PROD_GROUP = fnSqlValueListOrEmpty(PROD_GROUP);
                PROD_SUB_GROUP = fnSqlValueListOrEmpty(PROD_SUB_GROUP);
                DEPARTMENT = fnSqlValueListOrEmpty(DEPARTMENT);
                PROD_CAT = fnSqlValueListOrEmpty(PROD_CAT);
                mSql = "SELECT CAT_HD_NM FROM STR_CONTROL WHERE COMPANY_ID='" + COMPID + "'";
                string INP_ITEM_PNAME = objCon.Getstringvalue(mSql);
                if (INP_ITEM_PNAME == null || INP_ITEM_PNAME == "") INP_ITEM_PNAME = "Product Category";

                // Same posted-issue filter and parent key as the major-group query, but grouped by
                // the actual cost id (CCID) instead of major group, so the product group tables
                // are not joined. CCSTORE is that cost centre's own name.
                mSql = "SELECT ISNULL(A.INP_ITEM_CAT,0) AS INPITEMMCAT,IIF ( ISNULL(C.COST_GR_ID,'')='', A.COST_ID,CG.COST_GR_ID ) AS PCCID, " +
                       "  A.COST_ID AS CCID, MAX(IIF ( ISNULL(C.COST_GR_ID,'')='', C.STORE_NM,CG.COST_GR_NM )) AS PARENTCCSTORE, " +
                       "  MAX(C.STORE_NM) AS CCSTORE, " +
                       "  CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN A.PROD_ID WHEN 2 THEN A.PROD_CAT_ID END as PRODID, " +
                       "  MAX(CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN ISNULL(E.PROD_NM1,'')+' '+ISNULL(E.PROD_NM2,'') " +
                       "  WHEN 2 THEN O.PROD_CAT_NM END) as ITEMNAME , " +
                       "  SUM(RECPT_ISSUE_QTY*UOM_CONV_FACTOR_BASE)/ " +
                       "  MAX(IIF(E.PROD_UOM<>E.ZB,AU.CONV_FACTOR,1))  AS QTY, " +
                       "  MAX(CASE LEN(ISNULL(U.SHRT_NM,'')) WHEN 0 THEN A.UOM_ID ELSE U.SHRT_NM END) UOM, " +
                       "  SUM(LAND_VAL_BASE)  VALUE, " +
                       "  MAX(C.CA8) AS CCSTRSHRT,MAX(U.VAL_DECIM_LIMIT) AS QTYDEC,  " +
                       "  SUM(LAND_VAL_BASE) as LAND_VAL_BASE , " +
                       "(SUM(RECPT_ISSUE_QTY*UOM_CONV_FACTOR_BASE)/  " +
                       "  MAX(IIF(E.PROD_UOM<>E.ZB,AU.CONV_FACTOR,1))) AS RATE " +
                       "  FROM STR_TRN_PROD A " +
                       "  INNER JOIN STR_TRN B ON " +
                       "  A.COMPANY_ID=B.COMPANY_ID AND " +
                       "  A.STORE_ID=B.STORE_ID AND A.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND " +
                       "  AND A.STR_TRN_SNO=B.STR_TRN_SNO " +
                       "   INNER JOIN STR_STORE C ON C.COMPANY_ID=A.COMPANY_ID AND C.STORE_ID=A.COST_ID " +
                       "   INNER JOIN STR_TRN_TYPE_V2 H ON H.COMPANY_ID=B.COMPANY_ID AND H.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND  and H.str_trn_ty_id=B.Str_trn_ty_id  " +
                       "   LEFT OUTER  JOIN MST_PROD E ON E.COMPANY_ID=A.COMPANY_ID AND E.PROD_ID=A.PROD_ID " +
                       "   LEFT OUTER JOIN MST_UOM  U ON U.UOM_ID=A.UOM_ID  " +
                       "   LEFT OUTER JOIN MST_UOM_ALTERNATIVE  AU ON AU.COMPANY_ID=A.COMPANY_ID AND AU.PROD_ID=A.PROD_ID AND AU.FROM_UOM_ID=E.PROD_UOM " +
                       "   AND AU.TO_UOM_ID=E.ZB " +
                       "   LEFT OUTER  JOIN MST_PROD_category O ON O.COMPANY_ID=A.COMPANY_ID AND O.PROD_CAT_ID=A.PROD_CAT_ID " +
                       "   LEFT OUTER JOIN STR_COST_CENTER_GROUP CG ON CG.COMPANY_ID=C.COMPANY_ID AND CG.COST_GR_ID=C.COST_GR_ID  " +
                       "   WHERE " +
                       "   A.COMPANY_ID='" + COMPID + "' and B.STATUS=5 AND b.recpt_issue_ind in ('I','J')  " +
                       "   AND b.STOCK_POST_DT BETWEEN '" + FROM_DT + "' AND '" + TO_DT + "'  " +
                       "  and C.APPL_GS_CAT IN('G','S')  " +
                       "   AND ISNULL(A.BASE_STR_TRN_TY_ID,'')<>'I2' ";

                // Filters mirror the major-group report and are appended in the same order.
                if (STORE != "" && STORE != null)
                    mSql += " and a.store_id in (" + STORE + ") ";

                if (BASIS == "G") { mSql += " AND B.TRN_GS_CAT='G' "; }
                else if (BASIS == "S") { mSql += " AND B.TRN_GS_CAT='S' "; }

                if (PARENT != "" && PARENT != null)
                    mSql += " and a.cost_id in (select store_id from str_store where company_id='" + COMPID + "' and cost_gr_id in (" + PARENT + ")) ";

                if (GROUP != "" && GROUP != null)
                    mSql += " and a.cost_id in (select store_id from aastrm0042 where company_id='" + COMPID + "' and str_gr_id in (" + GROUP + ")) ";

                if (PROD_MAJ_GROUP != "" && PROD_MAJ_GROUP != null)
                    mSql += " and E.prod_gr_id in (select prod_gr_id from mst_prod_group where company_id='" + COMPID + "' and maj_grp_id in (" + PROD_MAJ_GROUP + ") ) ";

                if (PROD_GROUP != "" && PROD_GROUP != null)
                    mSql += " and E.prod_gr_id in (" + PROD_GROUP + ") ";

                if (PROD_SUB_GROUP != "" && PROD_SUB_GROUP != null)
                    mSql += " and E.prod_sub_gr_id +'-'+E.prod_gr_id in (" + PROD_SUB_GROUP + ") ";

                if (PRODUCT != "" && PRODUCT != null)
                    mSql += "and E.prod_id='" + PRODUCT + "' ";

                if (DEPARTMENT != "" && DEPARTMENT != null)
                    mSql += "and a.cost_id in (select STORE_ID from str_store where company_id = '" + COMPID + "' and depart_id in (" + DEPARTMENT + "))";

                if (PROD_CAT != "" && PROD_CAT != null)
                    mSql += " and O.PROD_CAT_ID in (" + PROD_CAT + ") ";

                // Ordering by parent name, then cost-centre name, keeps each cost centre's rows
                // together for the CC.Total breaks detected below.
                mSql += "GROUP BY INP_ITEM_CAT,  IIF (ISNULL(C.COST_GR_ID,'')='',A.COST_ID,CG.COST_GR_ID),  " +
                        "  A.COST_ID, " +
                        "  CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN A.PROD_ID WHEN 2 THEN A.PROD_CAT_ID END  " +
                        "  ORDER BY PARENTCCSTORE,CCSTORE,INPITEMMCAT,ITEMNAME";
                DataTable DT = new DataTable();
                DT = objCon.GetDatatable(mSql);
                DataTable dt = new DataTable();
                dt.Columns.Add("INPITEMMCAT");
                dt.Columns.Add("PCCID");
                dt.Columns.Add("PARENTCCSTORE");
                dt.Columns.Add("CCID");
                dt.Columns.Add("CCSTORE");
                dt.Columns.Add("PRODID");
                dt.Columns.Add("ITEMNAME");
                dt.Columns.Add("QTY");
                dt.Columns.Add("CCSTRSHRT");
                dt.Columns.Add("QTYDEC");
                dt.Columns.Add("RATE");
                dt.Columns.Add("VALUE");
                dt.Columns.Add("UOM");
                dt.Columns.Add("CLR");

                DataRow dr;
                foreach (DataRow DR in DT.Rows)
                {
                    pccid = DR["PCCID"].ToString().Trim();
                    ccid = DR["CCID"].ToString().Trim();
                    dr = dt.NewRow();

                    // Parent changed: close the running cost centre with CC.Total, then the
                    // parent, and reset both sums and ccidold so the cost-centre check below stays
                    // quiet for this row.
                    if (pccid != pidold && pidold != "")
                    {
                        dr["ITEMNAME"] = "CC.Total";
                        dr["VALUE"] = amt;
                        dr["CLR"] = "bgcolor";
                        dt.Rows.Add(dr);

                        dr = dt.NewRow();
                        amt = 0;
                        dr["ITEMNAME"] = "Parent CC.Total";
                        dr["VALUE"] = retamt;
                        dr["CLR"] = "bgcolor";
                        dt.Rows.Add(dr);

                        dr = dt.NewRow();
                        retamt = 0;
                        ccidold = "";
                    }

                    // Cost centre changed inside the same parent: emit its CC.Total. For an
                    // ungrouped store PCCID equals CCID, so moving to another such store is
                    // handled by the parent branch alone.
                    if (ccid != ccidold && ccidold != "")
                    {
                        dr["ITEMNAME"] = "CC.Total";
                        dr["VALUE"] = amt;
                        dr["CLR"] = "bgcolor";
                        dt.Rows.Add(dr);

                        dr = dt.NewRow();
                        amt = 0;
                    }

                    dr["INPITEMMCAT"] =    DR["INPITEMMCAT"].ToString().Trim();
                    dr["PCCID"] =    DR["PCCID"].ToString().Trim();
                    dr["PARENTCCSTORE"] =    DR["PARENTCCSTORE"].ToString().Trim();
                    dr["CCID"] =    DR["CCID"].ToString().Trim();
                    dr["CCSTORE"] =    DR["CCSTORE"].ToString().Trim();
                    dr["PRODID"] =    DR["PRODID"].ToString().Trim();
                    dr["QTY"] =    DR["QTY"].ToString().Trim();
                    dr["CCSTRSHRT"] =    DR["CCSTRSHRT"].ToString().Trim();
                    dr["QTYDEC"] =    DR["QTYDEC"].ToString().Trim();
                    double LAND_VAL_BASE = DR["LAND_VAL_BASE"] != null && DR["LAND_VAL_BASE"].ToString().Trim() != "" ? Convert.ToDouble(DR["LAND_VAL_BASE"].ToString().Trim()) : 0;
                    double RATE = DR["RATE"] != null && DR["RATE"].ToString().Trim() != "" ? Convert.ToDouble(DR["RATE"].ToString().Trim()) : 0;
                    // Same unit-value step as the major-group report: landed value over converted
                    // quantity, or '-' when the quantity is zero or blank.
                    if (RATE == 0)
                        dr["RATE"] = '-';
                    else
                        dr["RATE"] = LAND_VAL_BASE / RATE;
                    dr["VALUE"] =    DR["VALUE"].ToString().Trim();
                    dr["ITEMNAME"] =    DR["ITEMNAME"].ToString().Trim();
                    dr["UOM"] =    DR["UOM"].ToString().Trim();

                    double tempamt = DR["VALUE"] != null && DR["VALUE"].ToString().Trim() != "" ? Convert.ToDouble(DR["VALUE"].ToString().Trim()) : 0;
                    grandtotral += tempamt;
                    amt += tempamt;
                    retamt += tempamt;

                    dt.Rows.Add(dr);
                    pidold = pccid;
                    ccidold = ccid;
                }
                // Final CC.Total, Parent CC.Total and Gr.Total, added only when at least one
                // detail row exists.
                if (dt.Rows.Count > 0)
                {
                    dr = dt.NewRow();
                    dr["ITEMNAME"] = "CC.Total";
                    dr["VALUE"] = amt;
                    dr["CLR"] = "bgcolor";
                    dt.Rows.Add(dr);

                    dr = dt.NewRow();
                    dr["ITEMNAME"] = "Parent CC.Total";
                    dr["VALUE"] = retamt;
                    dr["CLR"] = "bgcolor";
                    dt.Rows.Add(dr);

                    dr = dt.NewRow();
                    dr["ITEMNAME"] = "Gr.Total";
                    dr["VALUE"] = grandtotral;
                    dr["CLR"] = "bgcolor";
                    dt.Rows.Add(dr);
                }

                strResJson = JsonConvert.SerializeObject(dt);

            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnGetCcItemComsumptionParentCCCostCenter", null, null, null, null, null);
            }
            return strResJson;
        }

        #endregion
        #region Store Consumption Internal Met

        /// <summary>
        /// Routes a cost-centre consumption request to one report method by its GROUPBY and
        /// GROUPLVL2 pair. Any pair not listed, including an empty GROUPLVL2, returns an empty
        /// string.
        /// </summary>
        private string fnGetCostCenterConsumption(Hashtable Param)
        {
            string INP_ITEM_PNAME = "";
           
            string strResult = "";
          
            string GROUPBY = Param["GROUPBY"] == null ? "" : Param["GROUPBY"].ToString().Trim();
            string GROUPLVL2 = Param["GROUPLVL2"] == null ? "" : Param["GROUPLVL2"].ToString().Trim();

            // The category heading is fetched only for second-level groupings, using the
            // controller's compId rather than a parameter. For GROUPLVL2 0 it stays empty and the
            // routed calls do not take it.
            if (GROUPLVL2 != "0" && GROUPLVL2 != "")
            {
                mSql = "SELECT CAT_HD_NM FROM STR_CONTROL WHERE COMPANY_ID IN ('" + (compId ?? "").Replace("'", "''") + "')";
                INP_ITEM_PNAME = objCon.Getstringvalue(mSql);
            }

            if (GROUPBY == "CCSTORE" && GROUPLVL2 == "0")
                strResult = fnGetCostCenter(Param);
            else if (GROUPBY == "CCSTORE" && GROUPLVL2 == "PRODUCTGROUP")
                strResult = fnGetCostCenterProdGroup(Param, INP_ITEM_PNAME);
            else if (GROUPBY == "CCSTORE" && GROUPLVL2 == "MAJORGROUP")
                strResult = fnGetCostCenterMajorGroup(Param, INP_ITEM_PNAME);
            else if (GROUPBY == "PARENTCCSTORE" && GROUPLVL2 == "0")
                strResult = fnGetParentCostCenter(Param);
            else if (GROUPBY == "PARENTCCSTORE" && GROUPLVL2 == "PRODUCTGROUP")
                strResult = fnGetParentCostCenterProductGrop(Param, INP_ITEM_PNAME);
            else if (GROUPBY == "PARENTCCSTORE" && GROUPLVL2 == "MAJORGROUP")
                strResult = fnGetParentCostCenterMajorGroup(Param, INP_ITEM_PNAME);
            else if (GROUPBY == "PARENTCCSTORE" && GROUPLVL2 == "CCSTORE")
                strResult = fnGetParentCostCenterCostCenter(Param, INP_ITEM_PNAME);
           
            return strResult;
        }
        #endregion

        /// <summary>
        /// Checks that a filter value is a comma-separated list of SQL literals before it is
        /// spliced into IN (...). Null or empty comes back unchanged so callers can skip that
        /// filter.
        /// </summary>
        private static string fnSqlValueListOrEmpty(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            // One literal: a single-quoted string in which any embedded quote is doubled, or an
            // optional minus sign, digits and an optional fraction. So 'A', 'O''B', -3, 2.5
            // passes; 'A';x, 1e5 and .5 do not.
            const string item = @"(?:'(?:[^']|'')*'|-?[0-9]+(?:\.[0-9]+)?)";
            // Anchored by ^ and \z so the whole string must match; whitespace is allowed only at
            // the ends and around commas.
            if (!Regex.IsMatch(value, @"^\s*" + item + @"(?:\s*,\s*" + item + @")*\s*\z"))
                throw new ArgumentException("Invalid value list: " + value);
            return value;
        }

    }
}
