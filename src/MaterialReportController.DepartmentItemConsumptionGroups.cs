/*
 * Builds two department-wise material consumption reports as JSON: one groups issued items under
 * parent cost centres, the other under major groups. Each report method reads its filters from a
 * Hashtable and assembles SQL in the class-level mSql. Every non-empty list filter is added only
 * after fnSqlValueListNoCase has accepted its text as a list of SQL literals. objCon returns the
 * grouped rows in an order that lets one pass insert a subtotal whenever the department or inner
 * group id changes, then department and grand totals. The table is serialized into the class-level
 * strResJson and returned; any exception, including a rejected filter list, is logged instead.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Collections;
using System.Data;
using System.Text.RegularExpressions;
using MP_RPT_API.DAL;
using CommonFunction;
using Newtonsoft.Json;
namespace MP_RPT_API.Controllers
{
    public partial class MaterialReportController : ApiController
    {
        #region MaterialConsumption DepartmentWise - Department Level
        /// <summary>
        /// Returns consumption per item for each department and parent cost centre. The parent cost
        /// centre is the cost store's cost group when it has one, otherwise the cost store id
        /// itself, so an ungrouped store forms its own block.
        /// </summary>
        private string fnGetDepartmentParentCC(Hashtable Param)
        {
            // A key missing from Param becomes an empty string, which switches its filter off.
            // Only the company id, product id and dates have single quotes doubled, because they
            // go inside quoted literals. The list-valued keys are checked by fnSqlValueListNoCase
            // instead and must carry their own quotes, e.g. DEPARTMENT = "'D01','D02'".
            string strCompId = Param["COMPID"] == null ? "" : Param["COMPID"].ToString().Trim().Replace("'", "''");
            string strInvCat = Param["PROD_CAT"] == null ? "" : Param["PROD_CAT"].ToString().Trim();
            string strSource = Param["GROUP"] == null ? "" : Param["GROUP"].ToString().Trim();
            string strPrntCC = Param["PARENT"] == null ? "" : Param["PARENT"].ToString().Trim();
            string strMajGrp = Param["PROD_MAJ_GROUP"] == null ? "" : Param["PROD_MAJ_GROUP"].ToString().Trim();
            string strProdGrp = Param["PROD_GROUP"] == null ? "" : Param["PROD_GROUP"].ToString().Trim();
            string strProdSubGrp = Param["PROD_SUB_GROUP"] == null ? "" : Param["PROD_SUB_GROUP"].ToString().Trim();
            string strProduct = Param["PRODUCT"] == null ? "" : Param["PRODUCT"].ToString().Trim().Replace("'", "''");
            string strDepart = Param["DEPARTMENT"] == null ? "" : Param["DEPARTMENT"].ToString().Trim();
            string strFrom_Dt = Param["FROM_DT"] == null ? "" : Param["FROM_DT"].ToString().Trim().Replace("'", "''");
            string strTo_Dt = Param["TO_DT"] == null ? "" : Param["TO_DT"].ToString().Trim().Replace("'", "''");
            string strBasis = Param["BASIS"] == null ? "" : Param["BASIS"].ToString().Trim();
            string strStore = Param["STORE"] == null ? "" : Param["STORE"].ToString().Trim();
            // prntcc and department hold the current row's break keys, and prntcc1 and department1
            // hold the previous row's; an empty previous value means no block is open yet.
            string prntcc = "";
            string prntcc1 = "";
            string department = "";
            string department1 = "";
            // Running sums of VALUE: totparcc resets at each parent cost centre change, totdept at
            // each department change, and totgrnd never resets.
            double totparcc = 0;
            double totdept = 0;
            double totgrnd = 0;
            try
            {
                mSql = " SELECT ISNULL(A.INP_ITEM_CAT,0) AS INPITEMMCAT,IIF ( ISNULL(C.DEPART_ID,'')='', 'No Department',DP.DEPART_ID) AS DEPARTID," +
                       " MAX(IIF (ISNULL(C.DEPART_ID,'')='', 'No Department',DP.DEPART_NM)) AS DEPARTNM, " +
                       " IIF (ISNULL(C.COST_GR_ID,'')='', A.COST_ID,CG.COST_GR_ID) AS PCCID, " +
                       " MAX(IIF (ISNULL(C.COST_GR_ID,'')='', C.STORE_NM,CG.COST_GR_NM)) AS PARENTCCSTORE, " +
                       " CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN A.PROD_ID WHEN 2 THEN A.PROD_CAT_ID END as PRODID,  " +
                       "  MAX(CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN ISNULL(E.PROD_NM1,'')+' '+ISNULL(E.PROD_NM2,'') WHEN 2 THEN O.PROD_CAT_NM END) as ITEMNAME , " +
                       "  SUM(RECPT_ISSUE_QTY*UOM_CONV_FACTOR_BASE)/ MAX(IIF(E.PROD_UOM<>E.ZB,AU.CONV_FACTOR,1))  AS QTY, " +
                       "  MAX(CASE LEN(ISNULL(U.SHRT_NM,'')) WHEN 0 THEN A.UOM_ID ELSE U.SHRT_NM END) UOM, SUM(LAND_VAL_BASE)  VALUE, " +
                       "  MAX(C.CA8) AS CCSTRSHRT,MAX(U.VAL_DECIM_LIMIT) AS QTYDEC, " +
                       "  SUM(LAND_VAL_BASE) as LAND_VAL_BASE , (SUM(RECPT_ISSUE_QTY*UOM_CONV_FACTOR_BASE)/ MAX(IIF(E.PROD_UOM<>E.ZB,AU.CONV_FACTOR,1))) AS RATE  " +
                       " FROM STR_TRN_PROD A   " +
                       "  INNER JOIN STR_TRN B ON A.COMPANY_ID=B.COMPANY_ID AND  " +
                       "  A.STORE_ID=B.STORE_ID AND A.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND  " +
                       "  AND A.STR_TRN_SNO=B.STR_TRN_SNO   " +
                       "  INNER JOIN STR_STORE C ON C.COMPANY_ID=A.COMPANY_ID AND C.STORE_ID=A.COST_ID   " +
                       "  INNER JOIN STR_TRN_TYPE_V2 H ON H.COMPANY_ID=B.COMPANY_ID AND H.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND and H.str_trn_ty_id=B.Str_trn_ty_id  " +
                       "  LEFT OUTER  JOIN MST_PROD E ON E.COMPANY_ID=A.COMPANY_ID AND E.PROD_ID=A.PROD_ID  " +
                       "  LEFT OUTER JOIN MST_UOM  U ON U.UOM_ID=A.UOM_ID " +
                       "  LEFT OUTER JOIN MST_UOM_ALTERNATIVE  AU ON AU.COMPANY_ID=A.COMPANY_ID AND AU.PROD_ID=A.PROD_ID AND AU.FROM_UOM_ID=E.PROD_UOM AND AU.TO_UOM_ID=E.ZB  " +
                       "  LEFT OUTER  JOIN MST_PROD_category O ON O.COMPANY_ID=A.COMPANY_ID AND O.PROD_CAT_ID=A.PROD_CAT_ID  " +
                       "  LEFT OUTER JOIN MST_DEPART DP ON DP.COMPANY_ID=C.COMPANY_ID AND DP.DEPART_ID=C.DEPART_ID " +
                       " LEFT OUTER JOIN STR_COST_CENTER_GROUP CG ON CG.COMPANY_ID=C.COMPANY_ID AND CG.COST_GR_ID=C.COST_GR_ID " +
                       " WHERE  " +
                       " A.COMPANY_ID='" + strCompId + "' and B.STATUS=5 AND b.recpt_issue_ind in ('I','J')  " +
                       "  AND b.STOCK_POST_DT BETWEEN '" + strFrom_Dt + "' AND '" + strTo_Dt + "' " +
                       " and C.APPL_GS_CAT IN('G','S') AND ISNULL(A.BASE_STR_TRN_TY_ID,'')<>'I2' ";

                // BASIS G or S narrows the query to that transaction category; any other value,
                // including empty, keeps both.
                if (strBasis == "G")
                    mSql += " AND B.TRN_GS_CAT='G' ";
                else if (strBasis == "S")
                    mSql += " AND B.TRN_GS_CAT='S' ";

                // PARENT keeps only cost stores in the listed cost groups, the same groups that
                // feed the PCCID grouping.
                if (strPrntCC != "" && strPrntCC != null)
                    mSql += " and a.cost_id in (select store_id from str_store where company_id='" + strCompId + "' and cost_gr_id in (" + fnSqlValueListNoCase(strPrntCC) + ")) ";

                // GROUP keeps only cost stores that belong to the listed store groups in
                // aastrm0042.
                if (strSource != "" && strSource != null)
                    mSql += " and a.cost_id in (select store_id from aastrm0042 where company_id='" + strCompId + "' and str_gr_id in (" + fnSqlValueListNoCase(strSource) + ")) ";

                // These conditions test columns of E, which is outer-joined, so a line with no
                // matching MST_PROD row has NULL there and drops out whenever one of these product
                // filters is set.
                if (strMajGrp != "" && strMajGrp != null)
                    mSql += " and E.prod_gr_id in (select prod_gr_id from mst_prod_group where company_id='" + strCompId + "' and maj_grp_id in (" + fnSqlValueListNoCase(strMajGrp) + ") ) ";

                if (strProdGrp != "" && strProdGrp != null)
                    mSql += " and E.prod_gr_id in (" + fnSqlValueListNoCase(strProdGrp) + ") ";

                // Each value must be written as sub group id, hyphen, group id, e.g. 'S1-G1',
                // because that concatenation is what is compared.
                if (strProdSubGrp != "" && strProdSubGrp != null)
                    mSql += " and E.prod_sub_gr_id +'-'+E.prod_gr_id in (" + fnSqlValueListNoCase(strProdSubGrp) + ") ";

                // PRODUCT is a single id compared by equality, so it is quoted here rather than
                // passed through the list check.
                if (strProduct != "" && strProduct != null)
                    mSql += "and E.prod_id='" + strProduct + "' ";

                // DEPARTMENT keeps only cost stores whose own department id is listed.
                if (strDepart != "" && strDepart != null)
                    mSql += "and a.cost_id in (select STORE_ID from str_store where company_id = '" + strCompId + "' and depart_id in (" + fnSqlValueListNoCase(strDepart) + "))";

                // PROD_CAT tests O, which is matched on A.PROD_CAT_ID, so even product lines are
                // kept only when their own PROD_CAT_ID is listed.
                if (strInvCat != "" && strInvCat != null)
                    mSql += " and O.PROD_CAT_ID in (" + fnSqlValueListNoCase(strInvCat) + ") ";

                // The GROUP BY repeats the SELECT expressions, so each result row is one item in
                // one parent cost centre of one department. The loop below finds blocks by
                // DEPARTID and PCCID and relies on this ORDER BY keeping each block's rows
                // together.
                mSql += " GROUP BY ISNULL(A.INP_ITEM_CAT,0),IIF ( ISNULL(C.DEPART_ID,'')='', 'No Department',DP.DEPART_ID),  " +
                   " IIF (ISNULL(C.COST_GR_ID,'')='', A.COST_ID,CG.COST_GR_ID) , " +
                   " CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN A.PROD_ID WHEN 2 THEN A.PROD_CAT_ID END " +
                   " ORDER BY DEPARTNM,PARENTCCSTORE,INPITEMMCAT,ITEMNAME";

                // mSql is class-level and each report call overwrites it, so it is rebuilt in full
                // before every query.
                DataTable dtb = objCon.GetDatatable(mSql);
                // Columns added without a type hold strings, so numbers and the '-' placeholder
                // are stored and serialized as text. CLR is set to "bgcolor" only on total rows
                // and left unset on item rows.
                DataTable dtbnew = new DataTable();
                dtbnew.Columns.Add("INPITEMMCAT");
                dtbnew.Columns.Add("DEPARTID");
                dtbnew.Columns.Add("DEPARTNM");
                dtbnew.Columns.Add("ITEMNAME");
                dtbnew.Columns.Add("PCCID");
                dtbnew.Columns.Add("PARENTCCSTORE");
                dtbnew.Columns.Add("PRODID");
                dtbnew.Columns.Add("QTY");
                dtbnew.Columns.Add("CCSTRSHRT");
                dtbnew.Columns.Add("QTYDEC");
                dtbnew.Columns.Add("RATE");
                dtbnew.Columns.Add("VALUE");
                dtbnew.Columns.Add("UOM");
                dtbnew.Columns.Add("CLR");
                // Walks the sorted rows once and inserts subtotal rows before the first row of
                // each new block. For rows (D1,P1,100), (D1,P2,50), (D2,P3,30) it writes item 100,
                // ParentCC.Total 100, item 50, ParentCC.Total 50, Department.Total 150 and item
                // 30. After the loop it adds ParentCC.Total 30, Department.Total 30 and Gr.Total
                // 180.
                foreach (DataRow dr in dtb.Rows)
                {
                    department = dr["DEPARTID"].ToString().Trim();
                    prntcc = dr["PCCID"].ToString().Trim();
                    DataRow row1 = dtbnew.NewRow();
                    // A department change closes both the open parent block and the department.
                    // The parent total is written first so it sits inside its department.
                    if (department != department1 && department1 != "")
                    {
                        row1["ITEMNAME"] = "ParentCC.Total";
                        row1["VALUE"] = totparcc;
                        row1["CLR"] = "bgcolor";
                        dtbnew.Rows.Add(row1);
                        // A fresh row is taken after each Add because a DataRow can belong to the
                        // table only once.
                        row1 = dtbnew.NewRow();
                        totparcc = 0;

                        row1["ITEMNAME"] = "Department.Total";
                        row1["VALUE"] = totdept;
                        row1["CLR"] = "bgcolor";
                        dtbnew.Rows.Add(row1);
                        row1 = dtbnew.NewRow();
                        totdept = 0;

                        // Clearing prntcc1 stops the next check from writing a second parent total
                        // for the block just closed.
                        prntcc1 = "";
                    }
                    // The parent cost centre changed within the same department, so only the
                    // parent block is closed.
                    if (prntcc != prntcc1 && prntcc1 != "")
                    {
                        row1["ITEMNAME"] = "ParentCC.Total";
                        row1["VALUE"] = totparcc;
                        row1["CLR"] = "bgcolor";
                        dtbnew.Rows.Add(row1);
                        row1 = dtbnew.NewRow();
                        totparcc = 0;
                    }
                    // Item fields are copied as trimmed text; NULL columns become empty strings.
                    row1["INPITEMMCAT"] = dr["INPITEMMCAT"].ToString().Trim();
                    row1["DEPARTID"] = dr["DEPARTID"].ToString().Trim();
                    row1["DEPARTNM"] = dr["DEPARTNM"].ToString().Trim();
                    row1["QTY"] = dr["QTY"].ToString().Trim();
                    row1["CCSTRSHRT"] = dr["CCSTRSHRT"].ToString().Trim();
                    row1["QTYDEC"] = dr["QTYDEC"].ToString().Trim();
                    // Empty or NULL values count as 0. The query's RATE holds the same quantity as
                    // QTY, so LAND_VAL_BASE / RATE is the value per unit: 500 over 20 gives 25.
                    double LAND_VAL_BASE = (dr["LAND_VAL_BASE"] != null && dr["LAND_VAL_BASE"].ToString().Trim() != "") ? Convert.ToDouble(dr["LAND_VAL_BASE"].ToString().Trim()) : 0;
                    double RATE = (dr["RATE"] != null && dr["RATE"].ToString().Trim() != "") ? Convert.ToDouble(dr["RATE"].ToString().Trim()) : 0;

                    // Dividing by a zero quantity would give an infinite or NaN rate, so the rate
                    // shows '-' instead.
                    if (RATE == 0)
                        row1["RATE"] = '-';
                    else
                        row1["RATE"] = LAND_VAL_BASE / RATE;

                    row1["VALUE"] = dr["VALUE"].ToString().Trim();
                    row1["ITEMNAME"] = dr["ITEMNAME"].ToString().Trim();
                    row1["UOM"] = dr["UOM"].ToString().Trim();
                    row1["PRODID"] = dr["PRODID"].ToString().Trim();
                    row1["PARENTCCSTORE"] = dr["PARENTCCSTORE"].ToString().Trim();
                    row1["PCCID"] = dr["PCCID"].ToString().Trim();
                    // VALUE is parsed again as a number for the three running totals, because the
                    // copy stored in the row is text.
                    double Value = (dr["VALUE"] != null && dr["VALUE"].ToString().Trim() != "") ? Convert.ToDouble(dr["VALUE"].ToString().Trim()) : 0;
                    totgrnd = totgrnd + Value;
                    totdept = totdept + Value;
                    totparcc = totparcc + Value;
                    dtbnew.Rows.Add(row1);
                    // The keys are kept for comparison with the next row.
                    department1 = department;
                    prntcc1 = prntcc;
                }
                // After the last row, the still-open parent and department blocks are closed and
                // the grand total is added. With no data rows no totals are written, and the JSON
                // is an empty array.
                if (dtbnew.Rows.Count > 0)
                {
                    DataRow row1 = dtbnew.NewRow();
                    row1["ITEMNAME"] = "ParentCC.Total";
                    row1["VALUE"] = totparcc;
                    row1["CLR"] = "bgcolor";
                    dtbnew.Rows.Add(row1);
                    row1 = dtbnew.NewRow();

                    row1["ITEMNAME"] = "Department.Total";
                    row1["VALUE"] = totdept;
                    row1["CLR"] = "bgcolor";
                    dtbnew.Rows.Add(row1);
                    row1 = dtbnew.NewRow();

                    row1["ITEMNAME"] = "Gr.Total";
                    row1["VALUE"] = totgrnd;
                    row1["CLR"] = "bgcolor";
                    dtbnew.Rows.Add(row1);
                }
                // Newtonsoft writes the DataTable as an array of objects keyed by column name.
                strResJson = JsonConvert.SerializeObject(dtbnew);
            }
            catch (Exception ex)
            {
                // Errors are logged with the class-level compId, UserId and connString, not the
                // COMPID parameter; strResJson is not assigned by this call in that case.
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2",
                        "MP_RPT_API.MaterialReportController.fnGetDepartmentParentCC", null, null, null, null, null);
            }

            // Holds this call's JSON on success; otherwise it holds whatever strResJson held
            // before.
            return strResJson;
        }
        #endregion

        #region MaterialConsumption DepartmentWise-Majorgroup
        /// <summary>
        /// Builds the same report shape as fnGetDepartmentParentCC, but the inner block is the
        /// major group reached through MST_PROD_GROUP and AAMSTM0061. Product lines take their
        /// product's major group. Every other item category is gathered under the id '***', named
        /// 'Product Category', so a department's category lines form one block.
        /// </summary>
        private string fnGetDepartmentMajorGroup(Hashtable Param)
        {
            // These keys and their quoting follow the same rules as in fnGetDepartmentParentCC.
            string strCompId = Param["COMPID"] == null ? "" : Param["COMPID"].ToString().Trim().Replace("'", "''");
            string strInvCat = Param["PROD_CAT"] == null ? "" : Param["PROD_CAT"].ToString().Trim();
            string strSource = Param["GROUP"] == null ? "" : Param["GROUP"].ToString().Trim();
            string strPrntCC = Param["PARENT"] == null ? "" : Param["PARENT"].ToString().Trim();
            string strMajGrp = Param["PROD_MAJ_GROUP"] == null ? "" : Param["PROD_MAJ_GROUP"].ToString().Trim();
            string strProdGrp = Param["PROD_GROUP"] == null ? "" : Param["PROD_GROUP"].ToString().Trim();
            string strProdSubGrp = Param["PROD_SUB_GROUP"] == null ? "" : Param["PROD_SUB_GROUP"].ToString().Trim();
            string strProduct = Param["PRODUCT"] == null ? "" : Param["PRODUCT"].ToString().Trim().Replace("'", "''");
            string strDepart = Param["DEPARTMENT"] == null ? "" : Param["DEPARTMENT"].ToString().Trim();
            string strFrom_Dt = Param["FROM_DT"] == null ? "" : Param["FROM_DT"].ToString().Trim().Replace("'", "''");
            string strTo_Dt = Param["TO_DT"] == null ? "" : Param["TO_DT"].ToString().Trim().Replace("'", "''");
            string strBasis = Param["BASIS"] == null ? "" : Param["BASIS"].ToString().Trim();
            string strStore = Param["STORE"] == null ? "" : Param["STORE"].ToString().Trim();

            // mgrp and mgrp1 are the current and previous major group ids; totmgrp is the subtotal
            // that resets when mgrp changes.
            string mgrp = "";
            string mgrp1 = "";
            string department = "";
            string department1 = "";
            double totmgrp = 0;
            double totdept = 0;
            double totgrnd = 0;

            try
            {
                // Uses the same filters and measures as the parent cost centre query; the extra
                // joins only supply the major group id and name.
                mSql = " SELECT ISNULL(A.INP_ITEM_CAT,0) AS INPITEMMCAT,IIF ( ISNULL(C.DEPART_ID,'')='', 'No Department',DP.DEPART_ID) AS DEPARTID," +
                      " MAX(IIF (ISNULL(C.DEPART_ID,'')='', 'No Department',DP.DEPART_NM)) AS DEPARTNM, " +
                      "  CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN MG.MAJ_GRP_ID ELSE '***' END AS MGRPID,  " +
                      " MAX(CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN MG.MAJ_GRP_NM ELSE 'Product Category' END)  AS MAJORGROUP , " +
                      " CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN A.PROD_ID WHEN 2 THEN A.PROD_CAT_ID END as PRODID, " +
                       " MAX(CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN ISNULL(E.PROD_NM1,'')+' '+ISNULL(E.PROD_NM2,'') WHEN 2 THEN O.PROD_CAT_NM END) as ITEMNAME , " +
                       "  SUM(RECPT_ISSUE_QTY*UOM_CONV_FACTOR_BASE)/ MAX(IIF(E.PROD_UOM<>E.ZB,AU.CONV_FACTOR,1))  AS QTY, " +
                       "  MAX(CASE LEN(ISNULL(U.SHRT_NM,'')) WHEN 0 THEN A.UOM_ID ELSE U.SHRT_NM END) UOM, SUM(LAND_VAL_BASE)  VALUE, " +
                       " MAX(C.CA8) AS CCSTRSHRT,MAX(U.VAL_DECIM_LIMIT) AS QTYDEC, " +
                       "  SUM(LAND_VAL_BASE) as LAND_VAL_BASE , (SUM(RECPT_ISSUE_QTY*UOM_CONV_FACTOR_BASE)/ MAX(IIF(E.PROD_UOM<>E.ZB,AU.CONV_FACTOR,1))) AS RATE " +
                       " FROM STR_TRN_PROD A   " +
                       " INNER JOIN STR_TRN B ON A.COMPANY_ID=B.COMPANY_ID AND  " +
                       " A.STORE_ID=B.STORE_ID AND A.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND   " +
                       " AND A.STR_TRN_SNO=B.STR_TRN_SNO   " +
                       " INNER JOIN STR_STORE C ON C.COMPANY_ID=A.COMPANY_ID AND C.STORE_ID=A.COST_ID   " +
                       "	INNER JOIN STR_TRN_TYPE_V2 H ON H.COMPANY_ID=B.COMPANY_ID AND H.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND and H.str_trn_ty_id=B.Str_trn_ty_id " +
                       " LEFT OUTER  JOIN MST_PROD E ON E.COMPANY_ID=A.COMPANY_ID AND E.PROD_ID=A.PROD_ID  " +
                       "	LEFT OUTER JOIN MST_UOM  U ON U.UOM_ID=A.UOM_ID  " +
                       "	LEFT OUTER JOIN MST_UOM_ALTERNATIVE  AU ON AU.COMPANY_ID=A.COMPANY_ID AND AU.PROD_ID=A.PROD_ID AND AU.FROM_UOM_ID=E.PROD_UOM AND AU.TO_UOM_ID=E.ZB   " +
                       "   LEFT OUTER  JOIN MST_PROD_GROUP J ON J.COMPANY_ID=E.COMPANY_ID AND J.PROD_GR_ID=E.PROD_GR_ID " +
                       "   LEFT OUTER JOIN	AAMSTM0061	MG ON MG.COMPANY_ID=J.COMPANY_ID AND MG.MAJ_GRP_ID=J.MAJ_GRP_ID " +
                       "   LEFT OUTER  JOIN MST_PROD_category O ON O.COMPANY_ID=A.COMPANY_ID AND O.PROD_CAT_ID=A.PROD_CAT_ID   " +
                      " LEFT OUTER JOIN MST_DEPART DP ON DP.COMPANY_ID=C.COMPANY_ID AND DP.DEPART_ID=C.DEPART_ID  " +
                      " LEFT OUTER JOIN STR_COST_CENTER_GROUP CG ON CG.COMPANY_ID=C.COMPANY_ID AND CG.COST_GR_ID=C.COST_GR_ID  " +
                      " WHERE  " +
                      " A.COMPANY_ID='" + strCompId + "' and B.STATUS=5 AND b.recpt_issue_ind in ('I','J')  " +
                      " AND b.STOCK_POST_DT BETWEEN '" + strFrom_Dt + "' AND '" + strTo_Dt + "'" +
                      " and C.APPL_GS_CAT IN('G','S') AND ISNULL(A.BASE_STR_TRN_TY_ID,'')<>'I2' ";


                if (strBasis == "G")
                    mSql += " AND B.TRN_GS_CAT='G' ";
                else if (strBasis == "S")
                    mSql += " AND B.TRN_GS_CAT='S' ";

                if (strPrntCC != "" && strPrntCC != null)
                    mSql += " and a.cost_id in (select store_id from str_store where company_id='" + strCompId + "' and cost_gr_id in (" + fnSqlValueListNoCase(strPrntCC) + ")) ";

                if (strSource != "" && strSource != null)
                    mSql += " and a.cost_id in (select store_id from aastrm0042 where company_id='" + strCompId + "' and str_gr_id in (" + fnSqlValueListNoCase(strSource) + ")) ";

                if (strMajGrp != "" && strMajGrp != null)
                    mSql += " and E.prod_gr_id in (select prod_gr_id from mst_prod_group where company_id='" + strCompId + "' and maj_grp_id in (" + fnSqlValueListNoCase(strMajGrp) + ") ) ";

                if (strProdGrp != "" && strProdGrp != null)
                    mSql += " and E.prod_gr_id in (" + fnSqlValueListNoCase(strProdGrp) + ") ";

                if (strProdSubGrp != "" && strProdSubGrp != null)
                    mSql += " and E.prod_sub_gr_id +'-'+E.prod_gr_id in (" + fnSqlValueListNoCase(strProdSubGrp) + ") ";

                if (strProduct != "" && strProduct != null)
                    mSql += "and E.prod_id='" + strProduct + "' ";

                if (strDepart != "" && strDepart != null)
                    mSql += "and a.cost_id in (select STORE_ID from str_store where company_id = '" + strCompId + "' and depart_id in (" + fnSqlValueListNoCase(strDepart) + "))";

                if (strInvCat != "" && strInvCat != null)
                    mSql += " and O.PROD_CAT_ID in (" + fnSqlValueListNoCase(strInvCat) + ") ";


                // The group key has no cost store in it, so a product's lines from all cost stores
                // of a department merge into one row.
                mSql += " GROUP BY ISNULL(A.INP_ITEM_CAT,0),IIF ( ISNULL(C.DEPART_ID,'')='', 'No Department',DP.DEPART_ID),  " +
                   " CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN MG.MAJ_GRP_ID ELSE '***' END, " +
                   " CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN A.PROD_ID WHEN 2 THEN A.PROD_CAT_ID END  " +
                   " ORDER BY DEPARTNM,MAJORGROUP,INPITEMMCAT,ITEMNAME";

                DataTable dtb = objCon.GetDatatable(mSql);
                DataTable dtbnew = new DataTable();
                dtbnew.Columns.Add("INPITEMMCAT");
                dtbnew.Columns.Add("DEPARTID");
                dtbnew.Columns.Add("DEPARTNM");
                dtbnew.Columns.Add("ITEMNAME");
                dtbnew.Columns.Add("MGRPID");
                dtbnew.Columns.Add("MAJORGROUP");
                dtbnew.Columns.Add("PRODID");
                dtbnew.Columns.Add("QTY");
                dtbnew.Columns.Add("CCSTRSHRT");
                dtbnew.Columns.Add("QTYDEC");
                dtbnew.Columns.Add("RATE");
                dtbnew.Columns.Add("VALUE");
                dtbnew.Columns.Add("UOM");
                dtbnew.Columns.Add("CLR");
                // Uses the same single-pass break logic with the subtotal labelled Total. Rows
                // (D1,M1,40), (D1,***,10) give item 40, Total 40 and item 10, then Total 10,
                // Department.Total 50 and Gr.Total 50 at the end.
                foreach (DataRow dr in dtb.Rows)
                {
                    department = dr["DEPARTID"].ToString().Trim();
                    mgrp = dr["MGRPID"].ToString().Trim();
                    DataRow row1 = dtbnew.NewRow();
                    // A department change closes the open major group block first, then the
                    // department.
                    if (department != department1 && department1 != "")
                    {
                        row1["ITEMNAME"] = "Total";
                        row1["VALUE"] = totmgrp;
                        row1["CLR"] = "bgcolor";
                        dtbnew.Rows.Add(row1);
                        row1 = dtbnew.NewRow();
                        totmgrp = 0;

                        row1["ITEMNAME"] = "Department.Total";
                        row1["VALUE"] = totdept;
                        row1["CLR"] = "bgcolor";
                        dtbnew.Rows.Add(row1);
                        row1 = dtbnew.NewRow();
                        totdept = 0;

                        // Clearing mgrp1 stops a second Total row from being written for the group
                        // just closed.
                        mgrp1 = "";
                    }
                    // The major group changed within the same department, so only its Total is
                    // written.
                    if (mgrp != mgrp1 && mgrp1 != "")
                    {
                        row1["ITEMNAME"] = "Total";
                        row1["VALUE"] = totmgrp;
                        row1["CLR"] = "bgcolor";
                        dtbnew.Rows.Add(row1);
                        row1 = dtbnew.NewRow();
                        totmgrp = 0;
                    }
                    row1["INPITEMMCAT"] = dr["INPITEMMCAT"].ToString().Trim();
                    row1["DEPARTID"] = dr["DEPARTID"].ToString().Trim();
                    row1["DEPARTNM"] = dr["DEPARTNM"].ToString().Trim();
                    row1["QTY"] = dr["QTY"].ToString().Trim();
                    row1["CCSTRSHRT"] = dr["CCSTRSHRT"].ToString().Trim();
                    row1["QTYDEC"] = dr["QTYDEC"].ToString().Trim();

                    // A missing value counts as 0; RATE here is the quantity, so the division
                    // below gives value per unit.
                    double LAND_VAL_BASE = (dr["LAND_VAL_BASE"] != null && dr["LAND_VAL_BASE"].ToString().Trim() != "") ? Convert.ToDouble(dr["LAND_VAL_BASE"].ToString().Trim()) : 0;
                    double RATE = (dr["RATE"] != null && dr["RATE"].ToString().Trim() != "") ? Convert.ToDouble(dr["RATE"].ToString().Trim()) : 0;

                    // A zero quantity gets '-' rather than an infinite or NaN rate.
                    if (RATE == 0)
                        row1["RATE"] = '-';
                    else
                        row1["RATE"] = LAND_VAL_BASE / RATE;

                    row1["VALUE"] = dr["VALUE"].ToString().Trim();
                    row1["ITEMNAME"] = dr["ITEMNAME"].ToString().Trim();
                    row1["UOM"] = dr["UOM"].ToString().Trim();
                    row1["PRODID"] = dr["PRODID"].ToString().Trim();
                    row1["MAJORGROUP"] = dr["MAJORGROUP"].ToString().Trim();
                    row1["MGRPID"] = dr["MGRPID"].ToString().Trim();
                    // The running totals use the parsed number, not the text copy stored in the
                    // row.
                    double Value = (dr["VALUE"] != null && dr["VALUE"].ToString().Trim() != "") ? Convert.ToDouble(dr["VALUE"].ToString().Trim()) : 0;
                    totgrnd = totgrnd + Value;
                    totdept = totdept + Value;
                    totmgrp = totmgrp + Value;
                    dtbnew.Rows.Add(row1);
                    department1 = department;
                    mgrp1 = mgrp;
                }
                // Closes the last group and department and adds the grand total, but only when at
                // least one item row was written.
                if (dtbnew.Rows.Count > 0)
                {
                    DataRow row1 = dtbnew.NewRow();
                    row1["ITEMNAME"] = "Total";
                    row1["VALUE"] = totmgrp;
                    row1["CLR"] = "bgcolor";
                    dtbnew.Rows.Add(row1);
                    row1 = dtbnew.NewRow();

                    row1["ITEMNAME"] = "Department.Total";
                    row1["VALUE"] = totdept;
                    row1["CLR"] = "bgcolor";
                    dtbnew.Rows.Add(row1);
                    row1 = dtbnew.NewRow();

                    row1["ITEMNAME"] = "Gr.Total";
                    row1["VALUE"] = totgrnd;
                    row1["CLR"] = "bgcolor";
                    dtbnew.Rows.Add(row1);
                }
                strResJson = JsonConvert.SerializeObject(dtbnew);
            }
            catch (Exception ex)
            {
                // Any exception, including a rejected filter list, ends up here and leaves
                // strResJson unassigned by this call.
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2",
                        "MP_RPT_API.MaterialReportController.fnGetDepartmentMajorGroup", null, null, null, null, null);
            }

            return strResJson;
        }
        #endregion

        // Accepts only a comma-separated list of quoted string literals or numbers.
        private static string fnSqlValueListNoCase(string strValues)
        {
            // One list item is either a single-quoted string with any inner quotes doubled and an
            // optional N prefix, or a signed integer or decimal such as -3 or 2.5.
            const string item = @"(?:N?'(?:[^']|'')*'|[-+]?[0-9]+(?:\.[0-9]+)?)";
            // The whole input must be one or more items separated by commas, with optional
            // whitespace. IgnoreCase lets the prefix also be n. "'A', N'B'" and "1, 2.5" pass,
            // while unquoted A01, an empty string or a trailing comma throw ArgumentException,
            // which the calling report catches and logs.
            if (!Regex.IsMatch(strValues, @"^\s*" + item + @"(?:\s*,\s*" + item + @")*\s*\z", RegexOptions.IgnoreCase))
                throw new ArgumentException("Invalid list of values.");
            // The text is returned unchanged and pasted into an IN (...) clause, so each value
            // keeps the quoting the caller gave it.
            return strValues;
        }
    }
}
