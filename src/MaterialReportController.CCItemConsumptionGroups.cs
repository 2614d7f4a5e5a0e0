/*
 * Builds two cost-centre consumption reports, one broken down by product group and one by major
 * group. Each takes a Hashtable of filter values and builds one SQL query over issue transactions.
 * It runs the query through the shared objCon, then copies the result rows into a new DataTable,
 * adding subtotal and grand-total rows as it goes. Both report methods use fnCcConsSqlList to turn
 * comma-separated filter values into quoted SQL IN-lists. They write to the class-level mSql and
 * strResJson, and return strResJson as a JSON array of rows.
 */
using MP_RPT_API.DAL;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Data;
using System.Web;
using System.Web.Http;

namespace MP_RPT_API.Controllers
{
    public partial class MaterialReportController : ApiController
    {
        /// <summary>
        /// Returns the report as JSON. Rows are grouped by cost centre, then by product group, and
        /// a "Prod Gr Total" row closes each product group. A "CC.Total" row closes each cost
        /// centre, and a single "Gr.Total" row ends the report.
        /// </summary>
        private string fnGetCcItemComsumptionPrGroup(Hashtable Param)
        {
            // COMPID, PRODUCT, FROM_DT and TO_DT are pasted straight inside single-quoted SQL
            // literals, so their quotes are doubled here. List-valued filters are quoted later by
            // fnCcConsSqlList instead.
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
            // The m-prefixed ids hold the previous row's cost centre and group, and the n-prefixed
            // ids hold the current row's. An empty m value means there is no previous row yet, so
            // no subtotal is written before the first row.
            string mCCSTRID = "";
            string nCCSTRID = "";
            string mGR_ID = "";
            string nGR_ID = "";
            // These are running sums of VALUE. The group and cost-centre totals are reset at each
            // break, while the grand total is only ever added to.
            double iPrgrtotal = 0;
            double iGrandtotal = 0;
            double iCCStotal = 0;
            try
            {
                // The company's category heading label is used as the group name for rows that are
                // not plain products. If it is null or empty it falls back to "Product Category".
                mSql = " SELECT CAT_HD_NM FROM STR_CONTROL WHERE COMPANY_ID='" + COMPID + "'";
                string strcat_nm = objCon.Getstringvalue(mSql);
                if (strcat_nm == null || strcat_nm == "") strcat_nm = "Product Category";
                mSql = "SELECT ISNULL(A.INP_ITEM_CAT,0) AS INPITEMMCAT,A.COST_ID as CCSTRID,MAX(C.STORE_NM) AS CCSTORE," +
                    " CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN E.PROD_GR_ID ELSE '***' END AS GR_ID, " +
                    " MAX(CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN J.PROD_GR_NM ELSE '"+ strcat_nm.Replace("'", "''") + "'  END)  AS PRODUCTGROUP , " +
                    " CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN A.PROD_ID WHEN 2 THEN A.PROD_CAT_ID END as PRODID, " +
                    " MAX(CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN ISNULL(E.PROD_NM1,'')+' '+ISNULL(E.PROD_NM2,'') WHEN 2 THEN O.PROD_CAT_NM END) as ITEMNAME ," +
                    " SUM(RECPT_ISSUE_QTY*UOM_CONV_FACTOR_BASE)/ MAX(IIF(E.PROD_UOM<>E.ZB,AU.CONV_FACTOR,1))  AS QTY, " +
                    " MAX(CASE LEN(ISNULL(U.SHRT_NM,'')) WHEN 0 THEN A.UOM_ID ELSE U.SHRT_NM END) UOM, SUM(LAND_VAL_BASE)  VALUE, MAX(C.CA8) AS CCSTRSHRT, " +
                    " MAX(U.VAL_DECIM_LIMIT) AS QTYDEC,SUM(LAND_VAL_BASE) as LAND_VAL_BASE," +
                    " (SUM(RECPT_ISSUE_QTY*UOM_CONV_FACTOR_BASE)/ MAX(IIF(E.PROD_UOM<>E.ZB,AU.CONV_FACTOR,1))) AS RATE  FROM STR_TRN_PROD A " +
                    " INNER JOIN STR_TRN B ON A.COMPANY_ID=B.COMPANY_ID AND  A.STORE_ID=B.STORE_ID AND A.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND  AND A.STR_TRN_SNO=B.STR_TRN_SNO " +
                    " INNER JOIN STR_STORE C ON C.COMPANY_ID=A.COMPANY_ID AND C.STORE_ID=A.COST_ID   INNER JOIN STR_TRN_TYPE_V2 H ON H.COMPANY_ID=B.COMPANY_ID AND H.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND and H.str_trn_ty_id=B.Str_trn_ty_id " +
                    " LEFT OUTER  JOIN MST_PROD E ON E.COMPANY_ID=A.COMPANY_ID AND E.PROD_ID=A.PROD_ID  LEFT OUTER JOIN MST_UOM  U ON U.UOM_ID=A.UOM_ID  " +
                    " LEFT OUTER JOIN MST_UOM_ALTERNATIVE  AU ON AU.COMPANY_ID=A.COMPANY_ID AND AU.PROD_ID=A.PROD_ID AND AU.FROM_UOM_ID=E.PROD_UOM AND AU.TO_UOM_ID=E.ZB  " +
                    " LEFT OUTER  JOIN MST_PROD_GROUP J ON J.COMPANY_ID=E.COMPANY_ID AND J.PROD_GR_ID=E.PROD_GR_ID  " +
                    " LEFT OUTER  JOIN MST_PROD_category O ON O.COMPANY_ID=A.COMPANY_ID AND O.PROD_CAT_ID=A.PROD_CAT_ID  " +
                    " WHERE  A.COMPANY_ID='" + COMPID + "' and B.STATUS=5 AND b.recpt_issue_ind in ('I','J')  AND b.STOCK_POST_DT " +
                    " BETWEEN '" + FROM_DT + "' AND '" + TO_DT + "'  and C.APPL_GS_CAT IN('G','S')  " +
                    " AND ISNULL(A.BASE_STR_TRN_TY_ID,'')<>'I2' ";
                // Each optional filter is added only when non-empty. List-valued filters pass
                // through fnCcConsSqlList, so "S1,S2" becomes 'S1','S2' inside the IN.
                if (STORE != "" && STORE != null) mSql = mSql + " and a.store_id in (" + fnCcConsSqlList(STORE) + ") ";
                // BASIS limits rows to transaction category G or S. Any other value, including
                // empty, adds no condition.
                if (BASIS == "G") mSql += " AND B.TRN_GS_CAT='G' ";
                else if (BASIS == "S") mSql += " AND B.TRN_GS_CAT='S' ";
                // PARENT, GROUP and DEPARTMENT filter the cost centre (A.COST_ID) through
                // store-table subqueries, not the issuing store filtered by STORE.
                if (PARENT != "" && PARENT != null) mSql = mSql + " and a.cost_id in (select store_id from str_store where company_id='" + COMPID + "' and cost_gr_id in (" + fnCcConsSqlList(PARENT) + ")) ";
                if (GROUP != "" && GROUP != null) mSql = mSql + " and a.cost_id in (select store_id from aastrm0042 where company_id='" + COMPID + "' and str_gr_id in (" + fnCcConsSqlList(GROUP) + ")) ";
                // The product filters test columns of the left-joined MST_PROD (E). Category rows
                // have no E match, so their E columns are null, and any of these filters drops
                // them.
                if (PROD_MAJ_GROUP != "" && PROD_MAJ_GROUP != null) mSql = mSql + " and E.prod_gr_id in (select prod_gr_id from mst_prod_group where company_id='" + COMPID + "' and maj_grp_id in (" + fnCcConsSqlList(PROD_MAJ_GROUP) + ") ) ";
                if (PROD_GROUP != "" && PROD_GROUP != null) mSql = mSql + " and E.prod_gr_id in (" + fnCcConsSqlList(PROD_GROUP) + ") ";
                // Sub-group values must be given as "subgroup-group", because the comparison key
                // is built by joining the two ids with a dash, for example "S1-G1".
                if (PROD_SUB_GROUP != "" && PROD_SUB_GROUP != null) mSql = mSql + " and E.prod_sub_gr_id +'-'+E.prod_gr_id in (" + fnCcConsSqlList(PROD_SUB_GROUP) + ") ";
                // PRODUCT is a single id compared with =, not a list.
                if (PRODUCT != "" && PRODUCT != null) mSql = mSql + "and E.prod_id='" + PRODUCT + "' ";
                if (DEPARTMENT != "" && DEPARTMENT != null) mSql = mSql + "and a.cost_id in (select STORE_ID from str_store where company_id = '" + COMPID + "' and depart_id in (" + fnCcConsSqlList(DEPARTMENT) + "))";
                if (PROD_CAT != "" && PROD_CAT != null) mSql = mSql + " and O.PROD_CAT_ID in (" + fnCcConsSqlList(PROD_CAT) + ") ";
                // Grouping repeats the CASE expressions from the SELECT, so each output row is one
                // item within one group within one cost centre. Ordering by store name, category
                // flag, group name and item name puts equal cost-centre and group ids next to each
                // other, which the break logic below depends on.
                mSql = mSql + " GROUP BY " +
                    " INP_ITEM_CAT,  A.COST_ID,   CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN E.PROD_GR_ID ELSE '***' END,  CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN A.PROD_ID WHEN 2 THEN A.PROD_CAT_ID END  " +
                    " ORDER BY CCSTORE,INPITEMMCAT,PRODUCTGROUP,ITEMNAME";
                DataTable dt = objCon.GetDatatable(mSql);
                // The output columns are untyped, so they default to string. The extra CLR column
                // holds "bgcolor" on total rows and stays empty on data rows.
                DataTable dt1 = new DataTable();
                dt1.Columns.Add("INPITEMMCAT");
                dt1.Columns.Add("CCSTRID");
                dt1.Columns.Add("CCSTORE");
                dt1.Columns.Add("GR_ID");
                dt1.Columns.Add("PRODUCTGROUP");
                dt1.Columns.Add("PRODID");
                dt1.Columns.Add("ITEMNAME");
                dt1.Columns.Add("QTY");
                dt1.Columns.Add("CCSTRSHRT");
                dt1.Columns.Add("QTYDEC");
                dt1.Columns.Add("RATE");
                dt1.Columns.Add("VALUE");
                dt1.Columns.Add("UOM");
                dt1.Columns.Add("CLR");
                DataRow newrow1;
                // This is a single pass with control breaks: totals for the group that just ended
                // are written before the current row is added.
                foreach (DataRow dr in dt.Rows)
                {
                    nCCSTRID = dr["CCSTRID"].ToString().Trim();
                    nGR_ID = dr["GR_ID"].ToString().Trim();
                    newrow1 = dt1.NewRow();
                    // On a cost-centre change, the last group's total and then the cost-centre
                    // total are written. mGR_ID is cleared so the group check just below cannot
                    // write a second group total for the same break. For example, the rows
                    // (CC1,G1,10), (CC1,G2,5), (CC2,G1,7) produce: item, Prod Gr 10, item, Prod Gr
                    // 5, CC 15, item, then the closing rows Prod Gr 7, CC 7 and Gr 22.
                    if (nCCSTRID != mCCSTRID && mCCSTRID != "")
                    {
                        newrow1["ITEMNAME"] = "Prod Gr Total";
                        newrow1["VALUE"] = iPrgrtotal;
                        newrow1["CLR"] = "bgcolor";
                        dt1.Rows.Add(newrow1);
                        newrow1 = dt1.NewRow();
                        iPrgrtotal = 0;
                        newrow1["ITEMNAME"] = "CC.Total";
                        newrow1["VALUE"] = iCCStotal;
                        newrow1["CLR"] = "bgcolor";
                        dt1.Rows.Add(newrow1);
                        newrow1 = dt1.NewRow();
                        iCCStotal = 0;
                        mGR_ID = "";
                    }
                    // A group change within the same cost centre writes only that group's
                    // subtotal.
                    if (nGR_ID != mGR_ID && mGR_ID != "")
                    {
                        newrow1["ITEMNAME"] = "Prod Gr Total";
                        newrow1["VALUE"] = iPrgrtotal;
                        newrow1["CLR"] = "bgcolor";
                        dt1.Rows.Add(newrow1);
                        newrow1 = dt1.NewRow();
                        iPrgrtotal = 0;
                    }
                    newrow1["INPITEMMCAT"] = dr["INPITEMMCAT"].ToString().Trim();
                    newrow1["CCSTRID"] = dr["CCSTRID"].ToString().Trim();
                    newrow1["CCSTORE"] = dr["CCSTORE"].ToString().Trim();
                    newrow1["GR_ID"] = dr["GR_ID"].ToString().Trim();
                    newrow1["PRODUCTGROUP"] = dr["PRODUCTGROUP"].ToString().Trim();
                    newrow1["PRODID"] = dr["PRODID"].ToString().Trim();
                    newrow1["QTY"] = dr["QTY"].ToString().Trim();
                    newrow1["CCSTRSHRT"] = dr["CCSTRSHRT"].ToString().Trim();
                    newrow1["QTYDEC"] = dr["QTYDEC"].ToString().Trim();
                    var Valuebase = dr["LAND_VAL_BASE"] != null && dr["LAND_VAL_BASE"].ToString().Trim() != "" ? Convert.ToDouble(dr["LAND_VAL_BASE"].ToString().Trim()) : 0;
                    var Rate = dr["RATE"] != null && dr["RATE"].ToString().Trim() != "" ? Convert.ToDouble(dr["RATE"].ToString().Trim()) : 0;
                    // In the SQL, RATE is the same expression as QTY, so this divides landed value
                    // by quantity to get a unit rate. For example, a value of 250 over a quantity
                    // of 10 gives 25. A zero or missing quantity stores a dash instead, which also
                    // happens when the SQL quantity is null because no alternative UOM row exists
                    // while the UOM columns differ.
                    if (Rate == 0)
                        newrow1["RATE"] = '-';
                    else
                        newrow1["RATE"] = (Valuebase / Rate);
                    // VALUE keeps the SQL text, while the totals below use its parsed double.
                    newrow1["VALUE"] = dr["VALUE"].ToString().Trim();
                    newrow1["ITEMNAME"] = dr["ITEMNAME"].ToString().Trim();
                    newrow1["UOM"] = dr["UOM"].ToString().Trim();
                    var strDRVALUE = dr["VALUE"] != null && dr["VALUE"].ToString().Trim() != "" ? Convert.ToDouble(dr["VALUE"].ToString().Trim()) : 0;
                    iGrandtotal = iGrandtotal + strDRVALUE;
                    iPrgrtotal = iPrgrtotal + strDRVALUE;
                    iCCStotal = iCCStotal + strDRVALUE;
                    dt1.Rows.Add(newrow1);
                    // The current ids become the previous ids only after the row is written, so
                    // the next iteration compares against them.
                    mCCSTRID = nCCSTRID;
                    mGR_ID = nGR_ID;
                }
                // The closing totals are written only when at least one data row exists. An empty
                // result gives an empty JSON array with no total rows.
                if (dt1.Rows.Count > 0)
                {
                    newrow1 = dt1.NewRow();
                    newrow1["ITEMNAME"] = "Prod Gr Total";
                    newrow1["VALUE"] = iPrgrtotal;
                    newrow1["CLR"] = "bgcolor";
                    dt1.Rows.Add(newrow1);
                    newrow1 = dt1.NewRow();
                    newrow1["ITEMNAME"] = "CC.Total";
                    newrow1["VALUE"] = iCCStotal;
                    newrow1["CLR"] = "bgcolor";
                    dt1.Rows.Add(newrow1);
                    newrow1 = dt1.NewRow();
                    newrow1["ITEMNAME"] = "Gr.Total";
                    newrow1["VALUE"] = iGrandtotal;
                    newrow1["CLR"] = "bgcolor";
                    dt1.Rows.Add(newrow1);
                }
                // Serializes the DataTable as an array of objects keyed by column name. Numeric
                // totals were stored in string columns, so they come out as strings.
                strResJson = JsonConvert.SerializeObject(dt1);
            }
            catch (Exception e)
            {
                // On any exception the message is logged and nothing new is assigned. strResJson
                // is then returned as it stood before this call.
                clsDbLog.fnCreateLogtoDB(e.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnGetCcItemComsumptionPrGroup", null, null, null, null, null);
            }
            return strResJson;
        }

        /// <summary>
        /// Builds the same report as fnGetCcItemComsumptionPrGroup, but breaks on major group
        /// instead of product group. Each major-group subtotal row is labelled "Total". A
        /// "CC.Total" row closes each cost centre and a "Gr.Total" row ends the report.
        /// </summary>
        private string fnGetCcItemComsumptionMajGroup(Hashtable Param)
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
            string mCCSTRID = "";
            string nCCSTRID = "";
            // These hold the previous and current row's major group id. They play the same part as
            // the group ids in the product-group report, and the running totals are reused for
            // major groups.
            string mMGRPID = "";
            string nMGRPID = "";
            double iPrgrtotal = 0;
            double iGrandtotal = 0;
            double iCCStotal = 0;
            try
            {
                mSql = " SELECT CAT_HD_NM FROM STR_CONTROL WHERE COMPANY_ID='" + COMPID + "'";
                string strcat_nm = objCon.Getstringvalue(mSql);
                if (strcat_nm == null || strcat_nm == "") strcat_nm = "Product Category";
                // The major group is found through two joins: MST_PROD to MST_PROD_GROUP (J) to
                // AAMSTM0061 (MG). A product whose group has no major group gets a null MGRPID,
                // and all such rows share that empty id in the break logic.
                mSql = "SELECT ISNULL(A.INP_ITEM_CAT,0) AS INPITEMMCAT,A.COST_ID as CCSTRID,MAX(C.STORE_NM) AS CCSTORE, " +
                    "  CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN MG.MAJ_GRP_ID ELSE '***' END AS MGRPID, " +
                    " MAX(CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN MG.MAJ_GRP_NM ELSE '" + strcat_nm.Replace("'", "''") + "'  END)  AS MAJORGROUP , " +
                    " CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN A.PROD_ID WHEN 2 THEN A.PROD_CAT_ID END as PRODID, " +
                    " MAX(CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN ISNULL(E.PROD_NM1,'')+' '+ISNULL(E.PROD_NM2,'') WHEN 2 THEN O.PROD_CAT_NM END) as ITEMNAME ," +
                    " SUM(RECPT_ISSUE_QTY*UOM_CONV_FACTOR_BASE)/ MAX(IIF(E.PROD_UOM<>E.ZB,AU.CONV_FACTOR,1))  AS QTY, " +
                    " MAX(CASE LEN(ISNULL(U.SHRT_NM,'')) WHEN 0 THEN A.UOM_ID ELSE U.SHRT_NM END) UOM, SUM(LAND_VAL_BASE)  VALUE, " +
                    " MAX(C.CA8) AS CCSTRSHRT, MAX(U.VAL_DECIM_LIMIT) AS QTYDEC,SUM(LAND_VAL_BASE) as LAND_VAL_BASE , " +
                    " (SUM(RECPT_ISSUE_QTY*UOM_CONV_FACTOR_BASE)/ MAX(IIF(E.PROD_UOM<>E.ZB,AU.CONV_FACTOR,1))) AS RATE  " +
                    " FROM STR_TRN_PROD A  " +
                    " INNER JOIN STR_TRN B ON A.COMPANY_ID=B.COMPANY_ID AND  A.STORE_ID=B.STORE_ID AND A.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND  AND A.STR_TRN_SNO=B.STR_TRN_SNO " +
                    " INNER JOIN STR_STORE C ON C.COMPANY_ID=A.COMPANY_ID AND C.STORE_ID=A.COST_ID   " +
                    " INNER JOIN STR_TRN_TYPE_V2 H ON H.COMPANY_ID=B.COMPANY_ID AND H.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND and H.str_trn_ty_id=B.Str_trn_ty_id " +
                    " LEFT OUTER  JOIN MST_PROD E ON E.COMPANY_ID=A.COMPANY_ID AND E.PROD_ID=A.PROD_ID  LEFT OUTER JOIN MST_UOM  U ON U.UOM_ID=A.UOM_ID  " +
                    " LEFT OUTER JOIN MST_UOM_ALTERNATIVE  AU ON AU.COMPANY_ID=A.COMPANY_ID AND AU.PROD_ID=A.PROD_ID AND AU.FROM_UOM_ID=E.PROD_UOM AND AU.TO_UOM_ID=E.ZB " +
                    " LEFT OUTER  JOIN MST_PROD_GROUP J ON J.COMPANY_ID=E.COMPANY_ID AND J.PROD_GR_ID=E.PROD_GR_ID  " +
                    " LEFT OUTER JOIN	 AAMSTM0061	 MG ON MG.COMPANY_ID=J.COMPANY_ID AND MG.MAJ_GRP_ID=J.MAJ_GRP_ID " +
                    " LEFT OUTER  JOIN MST_PROD_category O ON O.COMPANY_ID=A.COMPANY_ID AND O.PROD_CAT_ID=A.PROD_CAT_ID   " +
                    " WHERE  A.COMPANY_ID='" + COMPID + "' and B.STATUS=5 AND b.recpt_issue_ind in ('I','J')  AND b.STOCK_POST_DT " +
                    " BETWEEN '" + FROM_DT + "' AND '" + TO_DT + "'  and C.APPL_GS_CAT IN('G','S')  " +
                    " AND ISNULL(A.BASE_STR_TRN_TY_ID,'')<>'I2' ";
                if (STORE != "" && STORE != null) mSql = mSql + " and a.store_id in (" + fnCcConsSqlList(STORE) + ") ";
                if (BASIS == "G") mSql += " AND B.TRN_GS_CAT='G' ";
                else if (BASIS == "S") mSql += " AND B.TRN_GS_CAT='S' ";
                if (PARENT != "" && PARENT != null) mSql = mSql + " and a.cost_id in (select store_id from str_store where company_id='" + COMPID + "' and cost_gr_id in (" + fnCcConsSqlList(PARENT) + ")) ";
                if (GROUP != "" && GROUP != null) mSql = mSql + " and a.cost_id in (select store_id from aastrm0042 where company_id='" + COMPID + "' and str_gr_id in (" + fnCcConsSqlList(GROUP) + ")) ";
                // This filter selects product groups whose major group is in the list. It does not
                // test MG directly, so the effect on the major-group column is the same.
                if (PROD_MAJ_GROUP != "" && PROD_MAJ_GROUP != null) mSql = mSql + " and E.prod_gr_id in (select prod_gr_id from mst_prod_group where company_id='" + COMPID + "' and maj_grp_id in (" + fnCcConsSqlList(PROD_MAJ_GROUP) + ") ) ";
                if (PROD_GROUP != "" && PROD_GROUP != null) mSql = mSql + " and E.prod_gr_id in (" + fnCcConsSqlList(PROD_GROUP) + ") ";
                if (PROD_SUB_GROUP != "" && PROD_SUB_GROUP != null) mSql = mSql + " and E.prod_sub_gr_id +'-'+E.prod_gr_id in (" + fnCcConsSqlList(PROD_SUB_GROUP) + ") ";
                if (PRODUCT != "" && PRODUCT != null) mSql = mSql + "and E.prod_id='" + PRODUCT + "' ";
                if (DEPARTMENT != "" && DEPARTMENT != null) mSql = mSql + "and a.cost_id in (select STORE_ID from str_store where company_id = '" + COMPID + "' and depart_id in (" + fnCcConsSqlList(DEPARTMENT) + "))";
                if (PROD_CAT != "" && PROD_CAT != null) mSql = mSql + " and O.PROD_CAT_ID in (" + fnCcConsSqlList(PROD_CAT) + ") ";
                // Ordering by the major group name keeps rows with the same MGRPID together within
                // each cost centre and category flag, as long as names and ids match one to one.
                mSql = mSql + " GROUP BY INP_ITEM_CAT,  A.COST_ID,   CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN MG.MAJ_GRP_ID ELSE '***' END, " +
                    "  CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN A.PROD_ID WHEN 2 THEN A.PROD_CAT_ID END   " +
                    " ORDER BY CCSTORE,INPITEMMCAT,MAJORGROUP,ITEMNAME ";
                DataTable dt = objCon.GetDatatable(mSql);
                DataTable dt1 = new DataTable();
                dt1.Columns.Add("INPITEMMCAT");
                dt1.Columns.Add("CCSTRID");
                dt1.Columns.Add("CCSTORE");
                dt1.Columns.Add("MGRPID");
                dt1.Columns.Add("MAJORGROUP");
                dt1.Columns.Add("PRODID");
                dt1.Columns.Add("ITEMNAME");
                dt1.Columns.Add("QTY");
                dt1.Columns.Add("CCSTRSHRT");
                dt1.Columns.Add("QTYDEC");
                dt1.Columns.Add("RATE");
                dt1.Columns.Add("VALUE");
                dt1.Columns.Add("UOM");
                dt1.Columns.Add("CLR");
                DataRow newrow1;
                foreach (DataRow dr in dt.Rows)
                {
                    nCCSTRID = dr["CCSTRID"].ToString().Trim();
                    nMGRPID = dr["MGRPID"].ToString().Trim();
                    newrow1 = dt1.NewRow();
                    // On a cost-centre change, the last major group's "Total" is written, then the
                    // cost-centre total. mMGRPID is cleared so the check below does not repeat the
                    // subtotal.
                    if (nCCSTRID != mCCSTRID && mCCSTRID != "")
                    {
                        newrow1["ITEMNAME"] = "Total";
                        newrow1["VALUE"] = iPrgrtotal;
                        newrow1["CLR"] = "bgcolor";
                        dt1.Rows.Add(newrow1);
                        newrow1 = dt1.NewRow();
                        iPrgrtotal = 0;
                        newrow1["ITEMNAME"] = "CC.Total";
                        newrow1["VALUE"] = iCCStotal;
                        newrow1["CLR"] = "bgcolor";
                        dt1.Rows.Add(newrow1);
                        newrow1 = dt1.NewRow();
                        iCCStotal = 0;
                        mMGRPID = "";
                    }
                    // A change of major group within the same cost centre writes only that major
                    // group's subtotal.
                    if (nMGRPID != mMGRPID && mMGRPID != "")
                    {
                        newrow1["ITEMNAME"] = "Total";
                        newrow1["VALUE"] = iPrgrtotal;
                        newrow1["CLR"] = "bgcolor";
                        dt1.Rows.Add(newrow1);
                        newrow1 = dt1.NewRow();
                        iPrgrtotal = 0;
                    }
                    newrow1["INPITEMMCAT"] = dr["INPITEMMCAT"].ToString().Trim();
                    newrow1["CCSTRID"] = dr["CCSTRID"].ToString().Trim();
                    newrow1["CCSTORE"] = dr["CCSTORE"].ToString().Trim();
                    newrow1["MGRPID"] = dr["MGRPID"].ToString().Trim();
                    newrow1["MAJORGROUP"] = dr["MAJORGROUP"].ToString().Trim();
                    newrow1["PRODID"] = dr["PRODID"].ToString().Trim();
                    newrow1["QTY"] = dr["QTY"].ToString().Trim();
                    newrow1["CCSTRSHRT"] = dr["CCSTRSHRT"].ToString().Trim();
                    newrow1["QTYDEC"] = dr["QTYDEC"].ToString().Trim();
                    var Valuebase = dr["LAND_VAL_BASE"] != null && dr["LAND_VAL_BASE"].ToString().Trim() != "" ? Convert.ToDouble(dr["LAND_VAL_BASE"].ToString().Trim()) : 0;
                    var Rate = dr["RATE"] != null && dr["RATE"].ToString().Trim() != "" ? Convert.ToDouble(dr["RATE"].ToString().Trim()) : 0;
                    // The quantity-to-rate handling is the same as in the product-group report:
                    // value divided by the SQL quantity, or a dash when the quantity is zero or
                    // missing.
                    if (Rate == 0)
                        newrow1["RATE"] = '-';
                    else
                        newrow1["RATE"] = (Valuebase / Rate);
                    newrow1["VALUE"] = dr["VALUE"].ToString().Trim();
                    newrow1["ITEMNAME"] = dr["ITEMNAME"].ToString().Trim();
                    newrow1["UOM"] = dr["UOM"].ToString().Trim();
                    var strDRVALUE = dr["VALUE"] != null && dr["VALUE"].ToString().Trim() != "" ? Convert.ToDouble(dr["VALUE"].ToString().Trim()) : 0;

                    iGrandtotal = iGrandtotal + strDRVALUE;
                    iPrgrtotal = iPrgrtotal + strDRVALUE;
                    iCCStotal = iCCStotal + strDRVALUE;
                    dt1.Rows.Add(newrow1);
                    mCCSTRID = nCCSTRID;
                    mMGRPID = nMGRPID;
                }
                // This closing block runs only if some data row was copied, just as in the
                // product-group report.
                if (dt1.Rows.Count > 0)
                {
                    newrow1 = dt1.NewRow();
                    newrow1["ITEMNAME"] = "Total";
                    newrow1["VALUE"] = iPrgrtotal;
                    newrow1["CLR"] = "bgcolor";
                    dt1.Rows.Add(newrow1);
                    newrow1 = dt1.NewRow();
                    newrow1["ITEMNAME"] = "CC.Total";
                    newrow1["VALUE"] = iCCStotal;
                    newrow1["CLR"] = "bgcolor";
                    dt1.Rows.Add(newrow1);
                    newrow1 = dt1.NewRow();
                    newrow1["ITEMNAME"] = "Gr.Total";
                    newrow1["VALUE"] = iGrandtotal;
                    newrow1["CLR"] = "bgcolor";
                    dt1.Rows.Add(newrow1);
                }
                strResJson = JsonConvert.SerializeObject(dt1);
            }
            catch (Exception e)
            {
                clsDbLog.fnCreateLogtoDB(e.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnGetCcItemComsumptionMajGroup", null, null, null, null, null);
            }
            return strResJson;
        }

        /// <summary>
        /// Turns a comma-separated string into a SQL list of quoted literals. Each item is trimmed.
        /// An item already wrapped in single quotes is unwrapped and its doubled quotes are
        /// un-doubled first, so input is not quoted twice. Then every quote is doubled and the item
        /// is wrapped again.
        /// </summary>
        private static string fnCcConsSqlList(string list)
        {
            // The split ignores quoting, so a comma inside a quoted value still splits it. An
            // empty input yields one item, which becomes ''.
            string[] items = list.Split(',');
            for (int i = 0; i < items.Length; i++)
            {
                string v = items[i].Trim();
                // For example, 'B''C' is unwrapped to B''C and then un-doubled to B'C. A lone
                // quote character is shorter than 2, so it is not unwrapped and becomes four quote
                // characters after the next step.
                if (v.Length >= 2 && v.StartsWith("'") && v.EndsWith("'"))
                    v = v.Substring(1, v.Length - 2).Replace("''", "'");
                // Quotes are doubled after any unwrapping, so B'C becomes 'B''C'. An input of "A,
                // 'B''C'" therefore gives 'A','B''C'.
                items[i] = "'" + v.Replace("'", "''") + "'";
            }
            // Items are rejoined with bare commas, ready to go directly inside an IN (...) clause.
            return string.Join(",", items);
        }
    }
}
