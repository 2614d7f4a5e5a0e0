/*
 * Builds two cost-centre item-consumption reports from stock issue transactions and returns each
 * as a JSON array of rows. Each report method filters issue lines by company, posting-date range
 * and optional lists, groups them by parent cost centre and item, then walks the sorted result,
 * inserting subtotal rows whenever the grouping key changes. The second method adds a
 * product-group level between parent cost centre and item. Every list-style filter is passed
 * through fnSqlValueList before it is joined into the SQL text, and any exception there or in the
 * query is caught and logged by the calling method.
 */
using MP_RPT_API.DAL;
using System;
using System.Collections;
using System.Data;
using System.Text.RegularExpressions;
using System.Web.Http;
using CommonFunction;
using Newtonsoft.Json;

namespace MP_RPT_API.Controllers
{
    /// <summary>
    /// To Show Material Management Reports
    /// </summary>
    public partial class MaterialReportController : ApiController
    {
        #region -----------Get_Costcentre_Item_Consumption (Sumarry)-----------

        #region Get_Costcentre_Item_Consumption_With_Parent_CostCenter_Subttoal
        /// <summary>
        /// To get Costcentre Wise Item-Comsuption with Parent-CostCenter
        /// </summary>
        /// <param name="COMPID">Company</param>
        /// <param name="PROD_CAT">Product Category</param>
        /// <param name="GROUP">Parent-CostCenter-Group</param>
        /// <param name="PARENT">Parent CostCenter</param>
        /// <param name="PROD_MAJ_GROUP">Product-Major-Group</param>
        /// <param name="PROD_GROUP">Product-Group</param>
        /// <param name="PROD_SUB_GROUP">Product Sub-Group</param>
        /// <param name="PRODUCT">Product</param>
        /// <param name="DEPARTMENT">Department</param>
        /// <param name="FROM_DT">From-Date</param>
        /// <param name="TO_DT">To-Date</param>
        /// <param name="BASIS">Basis</param>
        /// <param name="FORMAT">Format</param>
        /// <param name="GROUPBY">Group-By</param>
        /// <param name="STORE">CostCentre</param>
        /// <returns></returns>
        private string fnGetCcItemComsumptionParentCC(Hashtable Param)
        {
            #region VARIABLE_DECLARATION

            // Each Param entry becomes "" when absent and is trimmed; COMPID, PRODUCT and the two
            // dates have single quotes doubled because they are placed inside quoted SQL literals,
            // while list filters are left as typed and checked later by fnSqlValueList.
            string COMPID = (Param["COMPID"] == null) ? "" : Param["COMPID"].ToString().Trim().Replace("'", "''");
            // List filters such as PROD_CAT, GROUP, PARENT and STORE must arrive as ready-made SQL
            // literal lists, for example "'C1','C2'", since they are dropped straight into IN
            // (...).
            string PROD_CAT = (Param["PROD_CAT"] == null) ? "" : Param["PROD_CAT"].ToString().Trim();
            string GROUP = (Param["GROUP"] == null) ? "" : Param["GROUP"].ToString().Trim();
            string PARENT = (Param["PARENT"] == null) ? "" : Param["PARENT"].ToString().Trim();
            string PROD_MAJ_GROUP = (Param["PROD_MAJ_GROUP"] == null) ? "" : Param["PROD_MAJ_GROUP"].ToString().Trim();
            string PROD_GROUP = (Param["PROD_GROUP"] == null) ? "" : Param["PROD_GROUP"].ToString().Trim();
            string PROD_SUB_GROUP = (Param["PROD_SUB_GROUP"] == null) ? "" : Param["PROD_SUB_GROUP"].ToString().Trim();
            string PRODUCT = (Param["PRODUCT"] == null) ? "" : Param["PRODUCT"].ToString().Trim().Replace("'", "''");
            string DEPARTMENT = (Param["DEPARTMENT"] == null) ? "" : Param["DEPARTMENT"].ToString().Trim();
            string FROM_DT = (Param["FROM_DT"] == null) ? "" : Param["FROM_DT"].ToString().Trim().Replace("'", "''");
            string TO_DT = (Param["TO_DT"] == null) ? "" : Param["TO_DT"].ToString().Trim().Replace("'", "''");
            string BASIS = (Param["BASIS"] == null) ? "" : Param["BASIS"].ToString().Trim();
            string FORMAT = (Param["FORMAT"] == null) ? "" : Param["FORMAT"].ToString().Trim();
            string GROUPBY = (Param["GROUPBY"] == null) ? "" : Param["GROUPBY"].ToString().Trim();
            string STORE = (Param["STORE"] == null) ? "" : Param["STORE"].ToString().Trim();


            // STR1 holds the previous output row's PCCID; while it is "" no row has been written
            // yet, so no subtotal is emitted before the first row.
            string STR = "";
            string STR1 = "";
            string CCNAME = "";
            string CCIDCMP = "";

            // TOTVALGR collects every item value for the grand total, and TOTVALPARENT is reset
            // after each parent cost-centre subtotal.
            double TOTVALGR = 0.00, TOTVALPARENT = 0.00, TOTVALDEPART = 0.00;
            #endregion
            try
            {
                // PCCID is the cost centre's group id when it has one, otherwise the cost centre
                // itself, so centres without a group each stand as their own parent. PRODID and
                // ITEMNAME come from the product when INP_ITEM_CAT is 0 and from the product
                // category when it is 2. QTY is the summed issue quantity in base units divided by
                // the alternative conversion factor when PROD_UOM differs from ZB; RATE repeats
                // that quantity and is turned into a unit rate later.
                mSql = "SELECT ISNULL(A.INP_ITEM_CAT,0) AS INPITEMMCAT," +
                      " IIF ( ISNULL(C.COST_GR_ID,'')='', A.COST_ID,CG.COST_GR_ID) AS PCCID," +
                      "   MAX(IIF (ISNULL(C.COST_GR_ID,'')='', C.STORE_NM,CG.COST_GR_NM)) AS PARENTCCSTORE, " +
                      "   CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN A.PROD_ID WHEN 2 THEN A.PROD_CAT_ID END as PRODID, " +
                      "   MAX(CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0  " +
                      "   THEN ISNULL(E.PROD_NM1,'')+' '+ISNULL(E.PROD_NM2,'') WHEN 2 THEN O.PROD_CAT_NM END) as ITEMNAME ,  " +
                      "   SUM(RECPT_ISSUE_QTY*UOM_CONV_FACTOR_BASE)/ " +
                      "   MAX(IIF(E.PROD_UOM<>E.ZB,AU.CONV_FACTOR,1))  AS QTY,  " +
                      "   MAX(CASE LEN(ISNULL(U.SHRT_NM,'')) WHEN 0 THEN A.UOM_ID ELSE U.SHRT_NM END) UOM, SUM(LAND_VAL_BASE)  VALUE, " +
                      "   MAX(C.CA8) AS CCSTRSHRT,MAX(U.VAL_DECIM_LIMIT) AS QTYDEC, " +
                      "   SUM(LAND_VAL_BASE) as LAND_VAL_BASE , (SUM(RECPT_ISSUE_QTY*UOM_CONV_FACTOR_BASE)/ MAX(IIF(E.PROD_UOM<>E.ZB,AU.CONV_FACTOR,1))) AS RATE  " +
                      "   FROM STR_TRN_PROD A  " +
                      "   INNER JOIN STR_TRN B ON A.COMPANY_ID=B.COMPANY_ID AND  " +
                      "   A.STORE_ID=B.STORE_ID AND A.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND  " +
                      "   AND A.STR_TRN_SNO=B.STR_TRN_SNO  " +
                      "   INNER JOIN STR_STORE C ON C.COMPANY_ID=A.COMPANY_ID AND C.STORE_ID=A.COST_ID  " +
                      "   INNER JOIN STR_TRN_TYPE_V2 H ON H.COMPANY_ID=B.COMPANY_ID AND H.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND and H.str_trn_ty_id=B.Str_trn_ty_id   " +
                      "   LEFT OUTER  JOIN MST_PROD E ON E.COMPANY_ID=A.COMPANY_ID AND E.PROD_ID=A.PROD_ID   " +
                      "   LEFT OUTER JOIN MST_UOM  U ON U.UOM_ID=A.UOM_ID   " +
                      "   LEFT OUTER JOIN MST_UOM_ALTERNATIVE  AU ON AU.COMPANY_ID=A.COMPANY_ID AND AU.PROD_ID=A.PROD_ID AND AU.FROM_UOM_ID=E.PROD_UOM AND AU.TO_UOM_ID=E.ZB   " +
                      "   LEFT OUTER  JOIN MST_PROD_category O ON O.COMPANY_ID=A.COMPANY_ID AND O.PROD_CAT_ID=A.PROD_CAT_ID   " +
                      "   LEFT OUTER JOIN STR_COST_CENTER_GROUP CG ON CG.COMPANY_ID=C.COMPANY_ID AND CG.COST_GR_ID=C.COST_GR_ID " +
                      "   WHERE   A.COMPANY_ID='" + COMPID +
                      "' and  B.STATUS=5 AND b.recpt_issue_ind in ('I','J')   AND b.STOCK_POST_DT BETWEEN '" + FROM_DT + "' AND '" + TO_DT + "'   and C.APPL_GS_CAT IN('G','S')  " +
                      "   AND ISNULL(A.BASE_STR_TRN_TY_ID,'')<>'I2'  ";
                // Only issue lines from the listed stores are kept; an invalid list makes
                // fnSqlValueList throw, which ends the report through the catch block.
                if (STORE != "" && STORE != null)
                    mSql += " and a.store_id in (" + fnSqlValueList(STORE) + ") ";

                // BASIS "G" or "S" restricts the transaction category; any other value, including
                // "", adds no filter.
                if (BASIS == "G")
                    mSql += " AND B.TRN_GS_CAT='G' ";
                else if (BASIS == "S")
                    mSql += " AND B.TRN_GS_CAT='S' ";

                // PARENT lists cost-centre group ids; the cost centre must belong to one of them.
                if (PARENT != "" && PARENT != null)
                    mSql += " and a.cost_id in (select store_id from str_store where company_id='" + COMPID + "' and cost_gr_id in (" + fnSqlValueList(PARENT) + ")) ";
                // GROUP restricts cost centres through the aastrm0042 table by its str_gr_id.
                if (GROUP != "" && GROUP != null)
                    mSql += " and a.cost_id in (select store_id from aastrm0042 where company_id='" + COMPID + "' and str_gr_id in (" + fnSqlValueList(GROUP) + ")) ";
                if (PROD_MAJ_GROUP != "" && PROD_MAJ_GROUP != null)
                    mSql += " and E.prod_gr_id in (select prod_gr_id from mst_prod_group where company_id='" + COMPID + "' and maj_grp_id in (" + fnSqlValueList(PROD_MAJ_GROUP) + ") ) ";
                if (PROD_GROUP != "" && PROD_GROUP != null)
                    mSql += " and E.prod_gr_id in (" + fnSqlValueList(PROD_GROUP) + ") ";
                // Sub-groups are matched on sub-group id joined to group id with a dash, so a
                // value such as "'S1-G1'" selects sub-group S1 of group G1.
                if (PROD_SUB_GROUP != "" && PROD_SUB_GROUP != null)
                    mSql += " and E.prod_sub_gr_id +'-'+E.prod_gr_id in (" + fnSqlValueList(PROD_SUB_GROUP) + ") ";
                // PRODUCT is a single product id compared by equality, not a list.
                if (PRODUCT != "" && PRODUCT != null)
                    mSql += "and E.prod_id='" + PRODUCT + "' ";
                if (DEPARTMENT != "" && DEPARTMENT != null)
                    mSql += "and a.cost_id in (select STORE_ID from str_store where company_id = '" + COMPID + "' and depart_id in (" + fnSqlValueList(DEPARTMENT) + "))";
                if (PROD_CAT != "" && PROD_CAT != null)
                    mSql += " and O.PROD_CAT_ID in (" + fnSqlValueList(PROD_CAT) + ") ";

                // The GROUP BY repeats the PCCID and PRODID expressions so each output row is one
                // item within one parent cost centre. Sorting by parent name first keeps each
                // parent's rows together, which the subtotal loop below depends on.
                mSql += " GROUP BY INP_ITEM_CAT,  IIF (ISNULL(C.COST_GR_ID,'')='',A.COST_ID,CG.COST_GR_ID),   " +
                        "   CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN A.PROD_ID WHEN 2 THEN A.PROD_CAT_ID END " +
                        "   ORDER BY PARENTCCSTORE,INPITEMMCAT,ITEMNAME";
                DataTable data = new DataTable();
                // Runs the assembled SQL; the returned table is only read, never written back.
                data = objCon.GetDatatable(mSql);

                // Output columns are untyped, so they take string values; CLR is set only on
                // subtotal and total rows so the client can highlight them.
                DataTable Dtset = new DataTable();
                Dtset.Columns.Add("INPITEMMCAT");
                Dtset.Columns.Add("PCCID");
                Dtset.Columns.Add("PARENTCCSTORE");
                Dtset.Columns.Add("PRODID");
                Dtset.Columns.Add("ITEMNAME");
                Dtset.Columns.Add("QTY");
                Dtset.Columns.Add("CCSTRSHRT");
                Dtset.Columns.Add("QTYDEC");
                Dtset.Columns.Add("RATE");
                Dtset.Columns.Add("VALUE");
                Dtset.Columns.Add("UOM");
                Dtset.Columns.Add("CLR");

                DataRow dr;
                foreach (DataRow dtrow in data.Rows)
                {
                    // PCCID is the break key compared with the previous row's key in STR1.
                    CCIDCMP = dtrow["PCCID"].ToString().Trim();
                    dr = Dtset.NewRow();

                    // When the parent changes, a subtotal row for the previous parent is added
                    // first and a fresh row is started for the current item. Example: rows A=100,
                    // A=50, B=30 give A, A, "Parent CC.Total" 150, B, and the closing rows add
                    // "Parent CC.Total" 30 and "Gr.Total" 180.
                    if (CCIDCMP != STR1 && (STR1 != ""))
                    {
                        dr["ITEMNAME"] = "Parent CC.Total";
                        dr["VALUE"] = TOTVALPARENT;
                        dr["CLR"] = "bgcolor";
                        Dtset.Rows.Add(dr);
                        dr = Dtset.NewRow();
                        TOTVALPARENT = 0.00;
                    }

                    dr["INPITEMMCAT"] = dtrow["INPITEMMCAT"].ToString().Trim();
                    dr["PCCID"] = dtrow["PCCID"].ToString().Trim();
                    dr["PARENTCCSTORE"] = dtrow["PARENTCCSTORE"].ToString().Trim();
                    dr["PRODID"] = dtrow["PRODID"].ToString().Trim();
                    dr["QTY"] = dtrow["QTY"].ToString().Trim();
                    dr["CCSTRSHRT"] = dtrow["CCSTRSHRT"].ToString().Trim();
                    dr["QTYDEC"] = dtrow["QTYDEC"].ToString().Trim();

                    // LAND_VAL_BASE and RATE fall back to 0 when the cell text is empty, which
                    // covers NULL sums from the outer joins.
                    double LANDVALBASE = dtrow["LAND_VAL_BASE"] != null && dtrow["LAND_VAL_BASE"].ToString().Trim() != "" ? Convert.ToDouble(dtrow["LAND_VAL_BASE"].ToString().Trim()) : 0.00;
                    double RATE = dtrow["RATE"] != null && dtrow["RATE"].ToString().Trim() != "" ? Convert.ToDouble(dtrow["RATE"].ToString().Trim()) : 0.00;

                    // The stored rate is value divided by quantity, for example 500 / 20 = 25; a
                    // zero quantity stores a dash instead of dividing by zero.
                    if (RATE == 0.00)
                        dr["RATE"] = '-';
                    else
                        dr["RATE"] = LANDVALBASE / RATE;
                    dr["VALUE"] = dtrow["VALUE"].ToString().Trim();
                    dr["ITEMNAME"] = dtrow["ITEMNAME"].ToString().Trim();
                    dr["UOM"] = dtrow["UOM"].ToString().Trim();

                    // The same VALUE that is shown on the row is parsed again to feed the running
                    // totals, so subtotals always match the listed values.
                    double TOTVALTEMP = dtrow["VALUE"] != null && dtrow["VALUE"].ToString().Trim() != "" ? Convert.ToDouble(dtrow["VALUE"].ToString().Trim()) : 0.00;
                    TOTVALGR += TOTVALTEMP;
                    TOTVALPARENT += TOTVALTEMP;
                    TOTVALDEPART += TOTVALTEMP;

                    Dtset.Rows.Add(dr);
                    // Remembering this row's PCCID lets the next iteration detect the parent
                    // change.
                    STR1 = CCIDCMP;
                }
                // Closing totals are written only when at least one data row exists; for an empty
                // result the JSON is an empty array.
                if (Dtset.Rows.Count > 0)
                { 
                    dr = Dtset.NewRow();
                    dr["ITEMNAME"] = "Parent CC.Total";
                    dr["VALUE"] = TOTVALPARENT;
                    dr["CLR"] = "bgcolor";
                    Dtset.Rows.Add(dr);

                    dr = Dtset.NewRow();
                    dr["ITEMNAME"] = "Gr.Total";
                    dr["VALUE"] = TOTVALGR;
                    dr["CLR"] = "bgcolor";
                    Dtset.Rows.Add(dr);
                }

                // The whole table, subtotal rows included, is serialised in row order into the
                // shared strResJson field.
                strResJson = JsonConvert.SerializeObject(Dtset);
            }
            catch (Exception ex)
            {
                // Any failure, including a rejected filter list, is logged with the method's full
                // name and the "INV2" tag; strResJson is then not set by this call.
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnGetCcItemComsumptionParentCC");
            }
            // Returns strResJson as it stands, which after a caught exception is whatever value
            // the field already held.
            return strResJson;
        }
        #endregion

        #region Get_Costcentre_Item_Consumption_With_Parent_Prod_Group_cc_subttoal
        /// <summary>
        /// To Cost Wise Item-Comsuption with Parent-Product-Group CostCenter
        /// </summary>
        /// <param name="COMPID">Company</param>
        /// <param name="PROD_CAT">Product Category</param>
        /// <param name="GROUP">Parent CostCenter Group</param>
        /// <param name="PARENT">Parent-Costcenter</param>
        /// <param name="PROD_MAJ_GROUP">Product-Major-Group</param>
        /// <param name="PROD_GROUP">Product Group</param>
        /// <param name="PROD_SUB_GROUP">Product Sub-Group</param>
        /// <param name="PRODUCT">Product Category</param>
        /// <param name="DEPARTMENT">Department</param>
        /// <param name="FROM_DT">From-Date</param>
        /// <param name="TO_DT">To-Date</param>
        /// <param name="BASIS">Basis</param>
        /// <param name="FORMAT">Format</param>
        /// <param name="GROUPBY">Group by</param>
        /// <param name="STORE">CostCenter</param>
        /// <returns></returns>
        private string fnGetCcItemComsumptionParentCCProdGroup(Hashtable Param)
        {
            #region VARIABLE_DECLARATION

            // Input handling matches the parent cost-centre report: missing keys become "", and
            // only COMPID, PRODUCT and the dates have quotes doubled.
            string COMPID = (Param["COMPID"] == null) ? "" : Param["COMPID"].ToString().Trim().Replace("'", "''");
            string PROD_CAT = (Param["PROD_CAT"] == null) ? "" : Param["PROD_CAT"].ToString().Trim();
            string GROUP = (Param["GROUP"] == null) ? "" : Param["GROUP"].ToString().Trim();
            string PARENT = (Param["PARENT"] == null) ? "" : Param["PARENT"].ToString().Trim();
            string PROD_MAJ_GROUP = (Param["PROD_MAJ_GROUP"] == null) ? "" : Param["PROD_MAJ_GROUP"].ToString().Trim();
            string PROD_GROUP = (Param["PROD_GROUP"] == null) ? "" : Param["PROD_GROUP"].ToString().Trim();
            string PROD_SUB_GROUP = (Param["PROD_SUB_GROUP"] == null) ? "" : Param["PROD_SUB_GROUP"].ToString().Trim();
            string PRODUCT = (Param["PRODUCT"] == null) ? "" : Param["PRODUCT"].ToString().Trim().Replace("'", "''");
            string DEPARTMENT = (Param["DEPARTMENT"] == null) ? "" : Param["DEPARTMENT"].ToString().Trim();
            string FROM_DT = (Param["FROM_DT"] == null) ? "" : Param["FROM_DT"].ToString().Trim().Replace("'", "''");
            string TO_DT = (Param["TO_DT"] == null) ? "" : Param["TO_DT"].ToString().Trim().Replace("'", "''");
            string BASIS = (Param["BASIS"] == null) ? "" : Param["BASIS"].ToString().Trim();
            string FORMAT = (Param["FORMAT"] == null) ? "" : Param["FORMAT"].ToString().Trim();
            string GROUPBY = (Param["GROUPBY"] == null) ? "" : Param["GROUPBY"].ToString().Trim();
            string STORE = (Param["STORE"] == null) ? "" : Param["STORE"].ToString().Trim();

            // STR and STR3 hold the current row's parent and product-group keys, while STR1 and
            // STR2 hold the previous row's; an empty previous key means there is nothing to
            // subtotal yet.
            string STR = "";
            string STR1 = "";
            string STR2 = "";
            string STR3 = "";
            // TOTVALPRODGRP resets at each product-group or parent break, TOTVALPARENT only at
            // each parent break, and TOTVALGR never.
            double TOTVALGR = 0.00, TOTVALPRODGRP = 0.00, TOTVALPARENT = 0.00;
            #endregion
            try
            {
                // The label for category-level rows is read from STR_CONTROL for the company,
                // falling back to "Product Category" when the lookup yields null or "".
                mSql = "SELECT CAT_HD_NM FROM STR_CONTROL WHERE COMPANY_ID='" + COMPID + "'";
                string strProdCategory1 = objCon.Getstringvalue(mSql);
                if (strProdCategory1 == null || strProdCategory1 == "")
                    strProdCategory1 = "Product Category";

                // Same query as the parent cost-centre report plus the product group: product
                // lines (INP_ITEM_CAT 0) take their group id and name, while all other lines share
                // the key "***" and the category label, so category rows form a single group per
                // parent.
                mSql = "SELECT ISNULL(A.INP_ITEM_CAT,0) AS INPITEMMCAT," +
                       " IIF ( ISNULL(C.COST_GR_ID,'')='', A.COST_ID,CG.COST_GR_ID) AS PCCID," +
                       "   MAX(IIF (ISNULL(C.COST_GR_ID,'')='', C.STORE_NM,CG.COST_GR_NM)) AS PARENTCCSTORE, " +
                       "   CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN J.PROD_GR_ID ELSE '***' END AS PRODGRPID, " +
                       "   MAX(CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN J.PROD_GR_NM ELSE '" + strProdCategory1.Replace("'", "''") + "'  END)  AS PRODUCTGROUP , " +
                       "   CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN A.PROD_ID WHEN 2 THEN A.PROD_CAT_ID END as PRODID, " +
                       "   MAX(CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 " +
                       "   THEN ISNULL(E.PROD_NM1,'')+' '+ISNULL(E.PROD_NM2,'') WHEN 2 THEN O.PROD_CAT_NM END) as ITEMNAME ,  " +
                       "   SUM(RECPT_ISSUE_QTY*UOM_CONV_FACTOR_BASE)/ " +
                       "   MAX(IIF(E.PROD_UOM<>E.ZB,AU.CONV_FACTOR,1))  AS QTY,  " +
                       "   MAX(CASE LEN(ISNULL(U.SHRT_NM,'')) WHEN 0 THEN A.UOM_ID ELSE U.SHRT_NM END) UOM, SUM(LAND_VAL_BASE)  VALUE, " +
                       "  MAX(C.CA8) AS CCSTRSHRT,MAX(U.VAL_DECIM_LIMIT) AS QTYDEC, " +
                       "  SUM(LAND_VAL_BASE) as LAND_VAL_BASE , (SUM(RECPT_ISSUE_QTY*UOM_CONV_FACTOR_BASE)/ MAX(IIF(E.PROD_UOM<>E.ZB,AU.CONV_FACTOR,1))) AS RATE  " +
                       "   FROM STR_TRN_PROD A  " +
                       "   INNER JOIN STR_TRN B ON A.COMPANY_ID=B.COMPANY_ID AND  " +
                       "   A.STORE_ID=B.STORE_ID AND A.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND  " +
                       "   AND A.STR_TRN_SNO=B.STR_TRN_SNO  " +
                       "   INNER JOIN STR_STORE C ON C.COMPANY_ID=A.COMPANY_ID AND C.STORE_ID=A.COST_ID  " +
                       "   INNER JOIN STR_TRN_TYPE_V2 H ON H.COMPANY_ID=B.COMPANY_ID AND H.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND and H.str_trn_ty_id=B.Str_trn_ty_id   " +
                       "   LEFT OUTER  JOIN MST_PROD E ON E.COMPANY_ID=A.COMPANY_ID AND E.PROD_ID=A.PROD_ID   " +
                       "   LEFT OUTER JOIN MST_UOM  U ON U.UOM_ID=A.UOM_ID   " +
                       "   LEFT OUTER JOIN MST_UOM_ALTERNATIVE  AU ON AU.COMPANY_ID=A.COMPANY_ID AND AU.PROD_ID=A.PROD_ID AND AU.FROM_UOM_ID=E.PROD_UOM AND AU.TO_UOM_ID=E.ZB   " +
                       "   LEFT OUTER  JOIN MST_PROD_GROUP J ON J.COMPANY_ID=E.COMPANY_ID AND J.PROD_GR_ID=E.PROD_GR_ID   " +
                       "   LEFT OUTER  JOIN MST_PROD_category O ON O.COMPANY_ID=A.COMPANY_ID AND O.PROD_CAT_ID=A.PROD_CAT_ID   " +
                       "   LEFT OUTER JOIN STR_COST_CENTER_GROUP CG ON CG.COMPANY_ID=C.COMPANY_ID AND CG.COST_GR_ID=C.COST_GR_ID " +
                       "   WHERE   A.COMPANY_ID='" + COMPID + "' and B.STATUS=5 AND b.recpt_issue_ind in ('I','J')  AND b.STOCK_POST_DT BETWEEN '" + FROM_DT + "' AND '" + TO_DT + "'   and C.APPL_GS_CAT IN('G','S')  " +
                       "   AND ISNULL(A.BASE_STR_TRN_TY_ID,'')<>'I2'  ";

                // Filters below mirror the first report exactly, so a change to one filter usually
                // needs the same change in both methods.
                if (STORE != "" && STORE != null)
                    mSql += " and a.store_id in (" + fnSqlValueList(STORE) + ") ";

                if (BASIS == "G")
                    mSql += " AND B.TRN_GS_CAT='G' ";
                else if (BASIS == "S")
                    mSql += " AND B.TRN_GS_CAT='S' ";


                if (PARENT != "" && PARENT != null)
                    mSql += " and a.cost_id in (select store_id from str_store where company_id='" + COMPID + "' and cost_gr_id in (" + fnSqlValueList(PARENT) + ")) ";
                if (GROUP != "" && GROUP != null)
                    mSql += " and a.cost_id in (select store_id from aastrm0042 where company_id='" + COMPID + "' and str_gr_id in (" + fnSqlValueList(GROUP) + ")) ";
                if (PROD_MAJ_GROUP != "" && PROD_MAJ_GROUP != null)
                    mSql += " and E.prod_gr_id in (select prod_gr_id from mst_prod_group where company_id='" + COMPID + "' and maj_grp_id in (" + fnSqlValueList(PROD_MAJ_GROUP) + ") ) ";
                if (PROD_GROUP != "" && PROD_GROUP != null)
                    mSql += " and E.prod_gr_id in (" + fnSqlValueList(PROD_GROUP) + ") ";
                if (PROD_SUB_GROUP != "" && PROD_SUB_GROUP != null)
                    mSql += " and E.prod_sub_gr_id +'-'+E.prod_gr_id in (" + fnSqlValueList(PROD_SUB_GROUP) + ") ";
                if (PRODUCT != "" && PRODUCT != null)
                    mSql += "and E.prod_id='" + PRODUCT + "' ";
                if (DEPARTMENT != "" && DEPARTMENT != null)
                    mSql += "and a.cost_id in (select STORE_ID from str_store where company_id = '" + COMPID + "' and depart_id in (" + fnSqlValueList(DEPARTMENT) + "))";
                if (PROD_CAT != "" && PROD_CAT != null)
                    mSql += " and O.PROD_CAT_ID in (" + fnSqlValueList(PROD_CAT) + ") ";

                // Grouping adds the product-group key, and sorting by parent name, item kind,
                // group name and item name keeps each group contiguous inside its parent for the
                // two-level subtotal loop.
                mSql += " GROUP BY INP_ITEM_CAT,  IIF (ISNULL(C.COST_GR_ID,'')='',A.COST_ID,CG.COST_GR_ID),   " +
                        "   CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN J.PROD_GR_ID ELSE '***' END,  " +
                        "   CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN A.PROD_ID WHEN 2 THEN A.PROD_CAT_ID END " +
                        "   ORDER BY PARENTCCSTORE,INPITEMMCAT,PRODUCTGROUP,ITEMNAME";
                DataTable data = new DataTable();
                data = objCon.GetDatatable(mSql);

                DataTable Dtset = new DataTable();
                Dtset.Columns.Add("INPITEMMCAT");
                Dtset.Columns.Add("PCCID");
                Dtset.Columns.Add("PARENTCCSTORE");
                Dtset.Columns.Add("PRODGRPID");
                Dtset.Columns.Add("PRODUCTGROUP");
                Dtset.Columns.Add("PRODID");
                Dtset.Columns.Add("ITEMNAME");
                Dtset.Columns.Add("QTY");
                Dtset.Columns.Add("CCSTRSHRT");
                Dtset.Columns.Add("QTYDEC");
                Dtset.Columns.Add("RATE");
                Dtset.Columns.Add("VALUE");
                Dtset.Columns.Add("UOM");
                Dtset.Columns.Add("CLR");
                DataRow dr;

                // Each source row may be preceded by subtotal rows for the group and parent that
                // have just ended.
                foreach (DataRow dtrow in data.Rows)
                {
                    STR = dtrow["PCCID"].ToString().Trim();
                    STR3 = dtrow["PRODGRPID"].ToString().Trim();
                    dr = Dtset.NewRow();

                    // On a parent change both the open product-group subtotal and the parent
                    // subtotal are written, in that order, before the new parent's first item.
                    if (STR != STR1 && (STR1 != ""))
                    {
                        dr["ITEMNAME"] = "Prod Gr Total";
                        dr["VALUE"] = TOTVALPRODGRP;
                        dr["CLR"] = "bgcolor";
                        Dtset.Rows.Add(dr);
                        dr = Dtset.NewRow();
                        TOTVALPRODGRP = 0.00;

                        dr["ITEMNAME"] = "Parent CC.Total";
                        dr["VALUE"] = TOTVALPARENT;
                        dr["CLR"] = "bgcolor";
                        Dtset.Rows.Add(dr);
                        dr = Dtset.NewRow();
                        TOTVALPARENT = 0.00;
                        // Clearing STR2 stops the product-group check below from emitting a second
                        // group subtotal for the same break.
                        STR2 = "";
                    }

                    // Within one parent, a change of product group writes only the group subtotal.
                    // Example: parent P with group G1 = 40, group G2 = 60, then parent Q = 10
                    // gives G1 row, "Prod Gr Total" 40, G2 row, "Prod Gr Total" 60, "Parent
                    // CC.Total" 100, Q row, then closing totals 10, 10 and "Gr.Total" 110.
                    if (STR3 != STR2 && (STR2 != ""))
                    {
                        dr["ITEMNAME"] = "Prod Gr Total";
                        dr["VALUE"] = TOTVALPRODGRP;
                        dr["CLR"] = "bgcolor";
                        Dtset.Rows.Add(dr);
                        dr = Dtset.NewRow();
                        TOTVALPRODGRP = 0.00;
                    }

                    dr["INPITEMMCAT"] = dtrow["INPITEMMCAT"].ToString().Trim();
                    dr["PCCID"] = dtrow["PCCID"].ToString().Trim();
                    dr["PARENTCCSTORE"] = dtrow["PARENTCCSTORE"].ToString().Trim();
                    dr["PRODGRPID"] = dtrow["PRODGRPID"].ToString().Trim();
                    dr["PRODUCTGROUP"] = dtrow["PRODUCTGROUP"].ToString().Trim();
                    dr["PRODID"] = dtrow["PRODID"].ToString().Trim();
                    dr["QTY"] = dtrow["QTY"].ToString().Trim();
                    dr["CCSTRSHRT"] = dtrow["CCSTRSHRT"].ToString().Trim();
                    dr["QTYDEC"] = dtrow["QTYDEC"].ToString().Trim();

                    double LANDVALBASE = dtrow["LAND_VAL_BASE"] != null && dtrow["LAND_VAL_BASE"].ToString().Trim() != "" ? Convert.ToDouble(dtrow["LAND_VAL_BASE"].ToString().Trim()) : 0.00;
                    double RATE = dtrow["RATE"] != null && dtrow["RATE"].ToString().Trim() != "" ? Convert.ToDouble(dtrow["RATE"].ToString().Trim()) : 0.00;

                    if (RATE == 0.00)
                        dr["RATE"] = '-';
                    else
                        dr["RATE"] = LANDVALBASE / RATE;
                    dr["VALUE"] = dtrow["VALUE"].ToString().Trim();
                    dr["ITEMNAME"] = dtrow["ITEMNAME"].ToString().Trim();
                    dr["UOM"] = dtrow["UOM"].ToString().Trim();

                    double TOTVALTEMP = dtrow["VALUE"] != null && dtrow["VALUE"].ToString().Trim() != "" ? Convert.ToDouble(dtrow["VALUE"].ToString().Trim()) : 0.00;
                    TOTVALGR += TOTVALTEMP;
                    TOTVALPARENT += TOTVALTEMP;
                    // All three totals grow by the same row value, so each level's subtotal equals
                    // the sum of its listed item values.
                    TOTVALPRODGRP += TOTVALTEMP;

                    Dtset.Rows.Add(dr);
                    STR1 = STR;
                    // Both previous keys are updated only after the row is added, so the break
                    // checks always compare against the last written item row.
                    STR2 = STR3;
                }
                // Closing rows follow the same nesting as inside the loop: the last group, then
                // the last parent, then the grand total.
                if (Dtset.Rows.Count > 0)
                {
                    dr = Dtset.NewRow();
                    dr["ITEMNAME"] = "Prod Gr Total";
                    dr["VALUE"] = TOTVALPRODGRP;
                    dr["CLR"] = "bgcolor";
                    Dtset.Rows.Add(dr);

                    dr = Dtset.NewRow();
                    dr["ITEMNAME"] = "Parent CC.Total";
                    dr["VALUE"] = TOTVALPARENT;
                    dr["CLR"] = "bgcolor";
                    Dtset.Rows.Add(dr);

                    dr = Dtset.NewRow();
                    dr["ITEMNAME"] = "Gr.Total";
                    dr["VALUE"] = TOTVALGR;
                    dr["CLR"] = "bgcolor";
                    Dtset.Rows.Add(dr);
                }

                // Serialises the table with its subtotal rows into the shared strResJson field.
                strResJson = JsonConvert.SerializeObject(Dtset);
            }
            catch (Exception ex)
            {
                // Exceptions are logged under this method's name; strResJson is not set by this
                // call in that case.
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnGetCcItemComsumptionParentCCProdGroup");
            }
            // Returns strResJson as it stands after either the serialisation or a caught
            // exception.
            return strResJson;
        }
        #endregion

        #endregion

        /// <summary>
        /// Accepts a comma-separated list of SQL string literals or numbers, as used in an IN (...) filter.
        /// </summary>
        private static string fnSqlValueList(string value)
        {
            // One list item is either a single-quoted string with embedded quotes doubled,
            // optionally prefixed with N, or a signed integer or decimal such as -2.5.
            const string item = @"(?:N?'(?:[^']|'')*'|[+-]?[0-9]+(?:\.[0-9]+)?)";
            // The whole value must be one or more items separated by commas with optional spaces,
            // anchored at both ends; "'A','B''C'" and "1, -2.5" pass, while a bare word such as A
            // or an empty string fails and throws ArgumentException.
            if (!Regex.IsMatch(value, @"\A\s*" + item + @"(?:\s*,\s*" + item + @")*\s*\z", RegexOptions.CultureInvariant))
                throw new ArgumentException("Invalid filter value list.");
            // A matching list is returned unchanged, so callers embed exactly what they passed in.
            return value;
        }
    }
}
