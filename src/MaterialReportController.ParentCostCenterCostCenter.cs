/*
 * Builds material-issue value reports against SQL Server and returns each one as a JSON table that
 * includes subtotal rows. One query totals landed value per company, parent cost centre and cost
 * centre. Another, reached through the department dispatcher, totals value and quantity per
 * department and item. Each reads optional filters from a Hashtable and turns list filters into
 * numbered SqlParameters through fnSqlParamList, which appends to one parameter list per query. It
 * then walks the sorted rows and inserts a total row whenever a key changes. Both write the mSql
 * and strResJson fields and log any exception instead of throwing it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Web.Routing;
using System.Web.Http;
using System.Web.Http.Description;

using CommonFunction;

using MP_RPT_API.DAL;

using Newtonsoft.Json;

namespace MP_RPT_API.Controllers
{
    public partial class MaterialReportController : ApiController
    {
        /// <summary>
        /// Returns the landed value per company, parent cost centre and cost centre as JSON, with
        /// ParentCC, Property and grand totals. If anything throws, the catch only logs, and
        /// strResJson is returned without being assigned here.
        /// </summary>
        private string fnGetParentCostCenterCostCenter(Hashtable Param, string XCATHDNM)
        {
            string COMPID = (Param["COMPID"] == null) ? "" : Param["COMPID"].ToString().Trim();
            string PROD_CAT = (Param["PROD_CAT"] == null) ? "" : Param["PROD_CAT"].ToString().Trim();
            string GROUP = (Param["GROUP"] == null) ? "" : Param["GROUP"].ToString().Trim();
            string PARENT = (Param["PARENT"] == null) ? "" : Param["PARENT"].ToString().Trim();
            string PROD_MAJ_GROUP = (Param["PROD_MAJ_GROUP"] == null) ? "" : Param["PROD_MAJ_GROUP"].ToString().Trim();
            string PROD_GROUP = (Param["PROD_GROUP"] == null) ? "" : Param["PROD_GROUP"].ToString().Trim();
            string PROD_SUB_GROUP = (Param["PROD_SUB_GROUP"] == null) ? "" : Param["PROD_SUB_GROUP"].ToString().Trim();
            string PRODUCT = (Param["PRODUCT"] == null) ? "" : Param["PRODUCT"].ToString().Trim();
            string DEPARTMENT = (Param["DEPARTMENT"] == null) ? "" : Param["DEPARTMENT"].ToString().Trim();
            string FROM_DT = (Param["FROM_DT"] == null) ? "" : Param["FROM_DT"].ToString().Trim();
            string TO_DT = (Param["TO_DT"] == null) ? "" : Param["TO_DT"].ToString().Trim();
            string BASIS = (Param["BASIS"] == null) ? "" : Param["BASIS"].ToString().Trim();
            string FORMAT = (Param["FORMAT"] == null) ? "" : Param["FORMAT"].ToString().Trim();
            string GROUPBY = (Param["GROUPBY"] == null) ? "" : Param["GROUPBY"].ToString().Trim();
            string STORE = (Param["STORE"] == null) ? "" : Param["STORE"].ToString().Trim();

            string ccName = "";
            string LCCName = "";
            string ccId="";
            string pccId="";
            string strCompId = "";
            string strCompRepId = "";
            double ccTot=0;
            double pccTot=0;
            double grTot=0;
            double prTot=0;

            try
            {
                if (XCATHDNM == null || XCATHDNM == "") { XCATHDNM = "Product Category"; }
                // Every fnSqlParamList call in this method appends to this one list. Parameter
                // names come from the list's count, so the order of the calls below decides which
                // @P name each value gets.
                List<SqlParameter> sqlParams = new List<SqlParameter>();
                // COMPID may hold several companies joined as A','B; quoted, it splits like the filter lists.
                string compIn = fnSqlParamList("'" + COMPID + "'", sqlParams);

                mSql = " SELECT IIF ( ISNULL(C.COST_GR_ID,'')='', A.COST_ID,CG.COST_GR_ID) AS PCCID," +
                        " A.COST_ID AS CCID, COMP.COMPANY_ID,COMP.COMPANY_NM," +
                        " MAX(IIF (ISNULL(C.COST_GR_ID,'')='', C.STORE_NM,CG.COST_GR_NM)) AS PARENTCCSTORE," +
                        " MAX(C.STORE_NM) AS CCSTORE," +
                        "  MAX(C.CA8) AS CCSTRSHRT," +
                        "SUM(LAND_VAL_BASE)  VALUE" +
                 " FROM STR_TRN_PROD A  INNER JOIN STR_TRN B ON A.COMPANY_ID=B.COMPANY_ID AND " +
                 " A.STORE_ID=B.STORE_ID AND A.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND " +
                 " AND A.STR_TRN_SNO=B.STR_TRN_SNO" +
                 " INNER JOIN STR_STORE C ON C.COMPANY_ID=A.COMPANY_ID AND C.STORE_ID=A.COST_ID" +
                 " INNER JOIN STR_TRN_TYPE_V2 H ON H.COMPANY_ID=B.COMPANY_ID AND H.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND and H.str_trn_ty_id=B.Str_trn_ty_id" +
                 " LEFT OUTER " +
                 " JOIN MST_PROD E ON E.COMPANY_ID=A.COMPANY_ID AND E.PROD_ID=A.PROD_ID " +
                 " LEFT OUTER " +
                 " JOIN MST_PROD_GROUP J ON J.COMPANY_ID=E.COMPANY_ID AND J.PROD_GR_ID=E.PROD_GR_ID " +
                 " LEFT JOIN MST_COMPANY COMP ON COMP.COMPANY_ID = A.COMPANY_ID" +
                 " LEFT OUTER JOIN" +
                 "	 AAMSTM0061	 MG ON MG.COMPANY_ID=J.COMPANY_ID AND MG.MAJ_GRP_ID=J.PROD_GR_ID " +
                 " LEFT OUTER " +
                 " JOIN MST_PROD_category O ON O.COMPANY_ID=A.COMPANY_ID AND O.PROD_CAT_ID=A.PROD_CAT_ID " +
                 " LEFT OUTER " +
                 " JOIN STR_COST_CENTER_GROUP CG ON CG.COMPANY_ID=C.COMPANY_ID AND CG.COST_GR_ID=C.COST_GR_ID " +
                 " WHERE " +
                 "   A.COMPANY_ID IN (" + compIn + ") and B.STATUS=5 AND b.recpt_issue_ind in ('I','J') " +
                 " AND b.STOCK_POST_DT BETWEEN '" + FROM_DT.Replace("'", "''") + "' AND '" + TO_DT.Replace("'", "''") + "' " +
                 " and C.APPL_GS_CAT IN('G','S') " +
                 "  AND ISNULL(A.BASE_STR_TRN_TY_ID,'')<>'I2' ";

                // STORE is a comma-separated list of literals. Each item becomes its own parameter
                // in the IN list.
                if (STORE != "" && STORE != null) { mSql = mSql + " and a.store_id in (" + fnSqlParamList(STORE, sqlParams) + ") "; }

                // Any BASIS value other than G or S adds no filter, so both G and S transactions
                // are kept.
                if (BASIS == "G") { mSql += " AND B.TRN_GS_CAT='G' "; }
                else if (BASIS == "S") { mSql += " AND B.TRN_GS_CAT='S' "; }

                // The subqueries reuse the compIn parameter names, so the same @P values limit the
                // inner store lookup to the requested companies.
                if (PARENT != "" && PARENT != null) { mSql = mSql + " and a.cost_id in (select store_id from str_store where company_id IN (" + compIn + ") and cost_gr_id in (" + fnSqlParamList(PARENT, sqlParams) + ")) "; }
                if (GROUP != "" && GROUP != null) { mSql = mSql + " and a.cost_id in (select store_id from aastrm0042 where company_id IN (" + compIn + ") and str_gr_id in (" + fnSqlParamList(GROUP, sqlParams) + ")) "; }
                if (PROD_MAJ_GROUP != "" && PROD_MAJ_GROUP != null) { mSql = mSql + " and E.prod_gr_id in (select prod_gr_id from mst_prod_group where company_id IN (" + compIn + ") and maj_grp_id in (" + fnSqlParamList(PROD_MAJ_GROUP, sqlParams) + ") ) "; }
                if (PROD_GROUP != "" && PROD_GROUP != null) { mSql = mSql + " and E.prod_gr_id in (" + fnSqlParamList(PROD_GROUP, sqlParams) + ") "; }
                // Values must have the form subgroup-group, because the column compared here is
                // the two ids joined with a dash.
                if (PROD_SUB_GROUP != "" && PROD_SUB_GROUP != null) { mSql = mSql + " and E.prod_sub_gr_id +'-'+E.prod_gr_id in (" + fnSqlParamList(PROD_SUB_GROUP, sqlParams) + ") "; }
                // PRODUCT is a single value, not a list. It is placed inline with its quotes
                // doubled instead of being passed as a parameter.
                if (PRODUCT != "" && PRODUCT != null) { mSql = mSql + "and E.prod_id='" + PRODUCT.Replace("'", "''") + "' "; }
                if (DEPARTMENT != "" && DEPARTMENT != null) { mSql = mSql + "and a.cost_id in (select STORE_ID from str_store where company_id IN (" + compIn + ") and depart_id in (" + fnSqlParamList(DEPARTMENT, sqlParams) + "))"; }
                if (PROD_CAT != "" && PROD_CAT != null) { mSql = mSql + " and O.PROD_CAT_ID in (" + fnSqlParamList(PROD_CAT, sqlParams) + ") "; }

                // The loop below needs company first and then PCCID. With any other order, a
                // parent or company total would be split into several rows.
                mSql += " GROUP BY A.COST_ID,C.COST_GR_ID,CG.COST_GR_ID,COMP.COMPANY_ID,COMP.COMPANY_NM " +
                " ORDER BY COMP.COMPANY_ID,PCCID, CCID ";

                DataTable dtb = fnGetParamDatatable(mSql, sqlParams);
                // The output table has only untyped columns, so both data rows and total rows can
                // carry text or numbers.
                DataTable dt = new DataTable();

                dt.Columns.Add("PCCID");
                dt.Columns.Add("PARENTCCSTORE");
                dt.Columns.Add("CCID");
                dt.Columns.Add("CCSTORE");
                dt.Columns.Add("CCSTRSHRT");
                dt.Columns.Add("VALUE");
                dt.Columns.Add("CLR");
                dt.Columns.Add("COMPANY_ID");
                dt.Columns.Add("COMPANY_NM");
                // Example: company X has P1/C1 10, P1/C2 4 and P2/C3 6, and company Y has P1/C4 3.
                // The output is 10, 4, ParentCC 14, 6, ParentCC 6, Property 20, 3, ParentCC 3,
                // Property 3, Gr.Total 23.
                foreach (DataRow dr in dtb.Rows)
                {

                    strCompId = dr["COMPANY_ID"].ToString().Trim();
                    pccId = dr["PCCID"].ToString().Trim();
                    ccId = dr["CCID"].ToString().Trim();
                    DataRow newrow = dt.NewRow();

                    // A company change closes the open parent total first and then the company
                    // total, and adds both rows before the data row.
                    if (strCompRepId != strCompId && strCompRepId != "")
                    {
                        newrow["CCSTORE"] = "ParentCC.Total";
                        newrow["VALUE"] = pccTot;
                        newrow["CLR"] = "bgcolor";

                        dt.Rows.Add(newrow); newrow = dt.NewRow();

                        pccTot = 0;

                        newrow["CCSTORE"] = "Property.Total";
                        newrow["VALUE"] = prTot;
                        newrow["CLR"] = "bgcolor";

                        dt.Rows.Add(newrow); newrow = dt.NewRow();

                        prTot = 0;

                        // Clearing LCCName keeps the parent check below from adding a second
                        // ParentCC row for the same break.
                        ccName = "";
                        LCCName = "";
                    }

                    // LCCName holds the previous row's PCCID, so a change within the same company
                    // closes only the parent total.
                    if (LCCName != pccId && LCCName != "")
                    {

                        newrow["CCSTORE"] = "ParentCC.Total";
                        newrow["VALUE"] = pccTot;
                        newrow["CLR"] = "bgcolor";

                        dt.Rows.Add(newrow); newrow = dt.NewRow();

                        pccTot = 0;

                        ccName = "";
                    }

                    newrow["PCCID"] = dr["PCCID"].ToString().Trim();
                    newrow["PARENTCCSTORE"] = dr["PARENTCCSTORE"].ToString().Trim();
                    newrow["CCID"] = dr["CCID"].ToString().Trim();
                    newrow["CCSTORE"] = dr["CCSTORE"].ToString().Trim();
                    newrow["CCSTRSHRT"] = dr["CCSTRSHRT"].ToString().Trim();

                    newrow["VALUE"] = dr["VALUE"].ToString().Trim();
                    newrow["COMPANY_ID"] = dr["COMPANY_ID"].ToString().Trim();
                    newrow["COMPANY_NM"] = dr["COMPANY_NM"].ToString().Trim();

                    // An empty SUM arrives as DBNull, whose ToString is "", so it counts as 0.
                    // Text that does not parse throws and goes to the catch.
                    double value = (dr["VALUE"] != null && dr["VALUE"].ToString().Trim() != "") ? Convert.ToDouble(dr["VALUE"].ToString().Trim()) : 0;

                    grTot +=  value;
                    pccTot += value;
                    ccTot +=  value;
                    prTot += value;

                    dt.Rows.Add(newrow);

                    // The references are updated only after the row is added, so each break check
                    // compares against the previous data row.
                    ccName = ccId; 
                    LCCName = pccId;
                    strCompRepId = strCompId;
                }

                // When the query returns no rows, no totals are added and the JSON is an empty
                // array.
                if (dt.Rows.Count > 0)
                {
                    DataRow newrow1 = dt.NewRow();

                    newrow1["CCSTORE"] = "ParentCC.Total";
                    newrow1["VALUE"] = pccTot;
                    newrow1["CLR"] = "bgcolor";
                    dt.Rows.Add(newrow1);

                    // COMPID joined as A','B splits into more than one part, so the last company
                    // total is written only when several companies were asked for. A single
                    // company would get a Property.Total equal to Gr.Total.
                    if (COMPID.Split(',').Length > 1)
                    {
                        newrow1 = dt.NewRow();

                        newrow1["CCSTORE"] = "Property.Total";
                        newrow1["VALUE"] = prTot;
                        newrow1["CLR"] = "bgcolor";
                        dt.Rows.Add(newrow1);
                    }


                    newrow1 = dt.NewRow();

                    newrow1["CCSTORE"] = "Gr.Total";
                    newrow1["VALUE"] = grTot;
                    newrow1["CLR"] = "bgcolor";
                    dt.Rows.Add(newrow1);

                }
                strResJson = JsonConvert.SerializeObject(dt);
            }
            catch (Exception ex)
            {
                // The message is logged against the controller's compId, UserId and connString
                // fields, not against the COMPID parameter.
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnGetParentCostCenterCostCenter");
            }
           return strResJson;
        }

        /// <summary>
        /// Chooses the department report variant from GROUPLVL1 and GROUPLVL2. Only DEPARTNM with
        /// 0, PRODUCTGROUP, CCSTORE, PARENTCCSTORE or MAJORGROUP is matched. Any other pair,
        /// including missing keys, returns an empty string.
        /// </summary>
        private string fnDepartmentItemConsumtionSummary(Hashtable Param)
        {
            string strData = "";
            string GROUPLVL1 = (Param["GROUPLVL1"] == null) ? "" : Param["GROUPLVL1"].ToString().Trim();
            string GROUPLVL2 = (Param["GROUPLVL2"] == null) ? "" : Param["GROUPLVL2"].ToString().Trim();
            if ((GROUPLVL1 == "DEPARTNM") && (GROUPLVL2 == "0"))
            {
                strData = fnGetDepartment(Param);
            }
            else if ((GROUPLVL1 == "DEPARTNM") && (GROUPLVL2 == "PRODUCTGROUP"))
            {
                strData = fnGeDepartmentProductGroup(Param);
            }
            else if ((GROUPLVL1 == "DEPARTNM") && (GROUPLVL2 == "CCSTORE"))
            {
                strData = fnGetDepartmentCostCenter(Param);
            }
            else if ((GROUPLVL1 == "DEPARTNM") && (GROUPLVL2 == "PARENTCCSTORE"))
            {
                strData = fnGetDepartmentParentCC(Param);
            }
            else if ((GROUPLVL1 == "DEPARTNM") && (GROUPLVL2 == "MAJORGROUP"))
            {
                strData = fnGetDepartmentMajorGroup(Param);
            }
            return strData;
        }

        /// <summary>
        /// Returns quantity, value and value per unit for each department and item as JSON, with a
        /// Department.Total row after each department and a Gr.Total row at the end.
        /// </summary>
        private string fnGetDepartment(Hashtable Param)
        {
            string COMPID = (Param["COMPID"] == null) ? "" : Param["COMPID"].ToString().Trim();
            string PROD_CAT = (Param["PROD_CAT"] == null) ? "" : Param["PROD_CAT"].ToString().Trim();
            string GROUP = (Param["GROUP"] == null) ? "" : Param["GROUP"].ToString().Trim();
            string PARENT = (Param["PARENT"] == null) ? "" : Param["PARENT"].ToString().Trim();
            string PROD_MAJ_GROUP = (Param["PROD_MAJ_GROUP"] == null) ? "" : Param["PROD_MAJ_GROUP"].ToString().Trim();
            string PROD_GROUP = (Param["PROD_GROUP"] == null) ? "" : Param["PROD_GROUP"].ToString().Trim();
            string PROD_SUB_GROUP = (Param["PROD_SUB_GROUP"] == null) ? "" : Param["PROD_SUB_GROUP"].ToString().Trim();
            string PRODUCT = (Param["PRODUCT"] == null) ? "" : Param["PRODUCT"].ToString().Trim();
            string DEPARTMENT = (Param["DEPARTMENT"] == null) ? "" : Param["DEPARTMENT"].ToString().Trim();
            string FROM_DT = (Param["FROM_DT"] == null) ? "" : Param["FROM_DT"].ToString().Trim();
            string TO_DT = (Param["TO_DT"] == null) ? "" : Param["TO_DT"].ToString().Trim();
            string BASIS = (Param["BASIS"] == null) ? "" : Param["BASIS"].ToString().Trim();
            string STORE = (Param["STORE"] == null) ? "" : Param["STORE"].ToString().Trim();

            string dptName = "";
            string dptId="";
            double depTot=0;
            double grTot=0;

            try
            {
                // Here the company is a single @COMPID parameter compared with equality. It takes
                // index 0, so the first list item added by fnSqlParamList is named @P1.
                List<SqlParameter> sqlParams = new List<SqlParameter> { new SqlParameter("@COMPID", COMPID) };
                // Category 0 rows report the product, and category 2 rows report the product
                // category. Any other category has no CASE branch, so PRODID and ITEMNAME come
                // back NULL. QTY is the base quantity divided by the alternative conversion factor
                // when PROD_UOM differs from ZB, and by 1 otherwise.
                mSql = " SELECT ISNULL(A.INP_ITEM_CAT,0) AS INPITEMMCAT,IIF ( ISNULL(C.DEPART_ID,'')='', 'No Department',DP.DEPART_ID) AS DEPARTID," +
                    "    MAX(IIF (ISNULL(C.DEPART_ID,'')='', 'No Department',DP.DEPART_NM)) AS DEPARTNM," +
                    "    CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN A.PROD_ID WHEN 2 THEN A.PROD_CAT_ID END as PRODID," +
                    "  MAX(CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN ISNULL(E.PROD_NM1,'')+' '+ISNULL(E.PROD_NM2,'')" +
                    " WHEN 2 THEN O.PROD_CAT_NM END) as ITEMNAME ," +
                    " SUM(RECPT_ISSUE_QTY*UOM_CONV_FACTOR_BASE)/ MAX(IIF(E.PROD_UOM<>E.ZB,AU.CONV_FACTOR,1))" +
                    " AS QTY,    " +
                    " MAX(CASE LEN(ISNULL(U.SHRT_NM,'')) WHEN 0 THEN A.UOM_ID ELSE U.SHRT_NM END) UOM," +
                    "SUM(LAND_VAL_BASE)  VALUE," +
                    "MAX(DP.DEPART_SHRT_NM) AS DEPSHRTNM,MAX(U.VAL_DECIM_LIMIT) AS QTYDEC,  " +
                    "  SUM(LAND_VAL_BASE) as LAND_VAL_BASE , (SUM(RECPT_ISSUE_QTY*UOM_CONV_FACTOR_BASE)/ " +
                    "  MAX(IIF(E.PROD_UOM<>E.ZB,AU.CONV_FACTOR,1))) AS RATE  " +
                 "  FROM STR_TRN_PROD A   " +
                 " INNER JOIN STR_TRN B ON A.COMPANY_ID=B.COMPANY_ID AND " +
                 " A.STORE_ID=B.STORE_ID AND A.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND " +
                 " AND A.STR_TRN_SNO=B.STR_TRN_SNO   " +
                 " INNER JOIN STR_STORE C ON C.COMPANY_ID=A.COMPANY_ID AND C.STORE_ID=A.COST_ID   " +
                 " INNER JOIN STR_TRN_TYPE_V2 H ON H.COMPANY_ID=B.COMPANY_ID AND H.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND and H.str_trn_ty_id=B.Str_trn_ty_id    " +
                 " LEFT OUTER " +
                 " JOIN MST_PROD E ON E.COMPANY_ID=A.COMPANY_ID AND E.PROD_ID=A.PROD_ID  " +
                 " LEFT OUTER JOIN " +
                 " MST_UOM  U ON U.UOM_ID=A.UOM_ID    " +
                 " LEFT OUTER JOIN" +
                 " MST_UOM_ALTERNATIVE  AU ON AU.COMPANY_ID=A.COMPANY_ID AND AU.PROD_ID=A.PROD_ID AND AU.FROM_UOM_ID=E.PROD_UOM AND AU.TO_UOM_ID=E.ZB    " +
                 " LEFT OUTER " +
                 " JOIN MST_PROD_category O ON O.COMPANY_ID=A.COMPANY_ID AND O.PROD_CAT_ID=A.PROD_CAT_ID    " +
                 " LEFT OUTER JOIN" +
                 " MST_DEPART DP ON DP.COMPANY_ID=C.COMPANY_ID AND DP.DEPART_ID=C.DEPART_ID " +
                 " WHERE   A.COMPANY_ID=@COMPID and B.STATUS=5 AND b.recpt_issue_ind in ('I','J') " +
                 " AND b.STOCK_POST_DT BETWEEN '" + FROM_DT.Replace("'", "''") + "' AND '" + TO_DT.Replace("'", "''") + "' " +
                 "  and C.APPL_GS_CAT IN('G','S')  " +
                 "  AND ISNULL(A.BASE_STR_TRN_TY_ID,'')<>'I2' ";

                if (BASIS == "G") { mSql += " AND B.TRN_GS_CAT='G' "; }
                else if (BASIS == "S") { mSql += " AND B.TRN_GS_CAT='S' "; }

                // Each subquery filters on @COMPID, so store, group and department lookups stay
                // within the one requested company.
                if (PARENT != "" && PARENT != null) { mSql = mSql + " and a.cost_id in (select store_id from str_store where company_id=@COMPID and cost_gr_id in (" + fnSqlParamList(PARENT, sqlParams) + ")) "; }
                if (GROUP != "" && GROUP != null) { mSql = mSql + " and a.cost_id in (select store_id from aastrm0042 where company_id=@COMPID and str_gr_id in (" + fnSqlParamList(GROUP, sqlParams) + ")) "; }
                if (PROD_MAJ_GROUP != "" && PROD_MAJ_GROUP != null) { mSql = mSql + " and E.prod_gr_id in (select prod_gr_id from mst_prod_group where company_id=@COMPID and maj_grp_id in (" + fnSqlParamList(PROD_MAJ_GROUP, sqlParams) + ") ) "; }
                if (PROD_GROUP != "" && PROD_GROUP != null) { mSql = mSql + " and E.prod_gr_id in (" + fnSqlParamList(PROD_GROUP, sqlParams) + ") "; }
                if (PROD_SUB_GROUP != "" && PROD_SUB_GROUP != null) { mSql = mSql + " and E.prod_sub_gr_id +'-'+E.prod_gr_id in (" + fnSqlParamList(PROD_SUB_GROUP, sqlParams) + ") "; }
                if (PRODUCT != "" && PRODUCT != null) { mSql = mSql + "and E.prod_id='" + PRODUCT.Replace("'", "''") + "' "; }
                if (DEPARTMENT != "" && DEPARTMENT != null) { mSql = mSql + "and a.cost_id in (select STORE_ID from str_store where company_id = @COMPID and depart_id in (" + fnSqlParamList(DEPARTMENT, sqlParams) + "))"; }
                if (PROD_CAT != "" && PROD_CAT != null) { mSql = mSql + " and O.PROD_CAT_ID in (" + fnSqlParamList(PROD_CAT, sqlParams) + ") "; }

                // Rows are ordered by department name, while the loop breaks on DEPARTID. A
                // department total appears once only if equal names belong to one id.
                mSql += " GROUP BY ISNULL(A.INP_ITEM_CAT,0),IIF ( ISNULL(C.DEPART_ID,'')='', 'No Department',DP.DEPART_ID)," +
                    "  CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN A.PROD_ID WHEN 2 THEN A.PROD_CAT_ID END ," +
                    "  CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN A.PROD_ID WHEN 2 THEN A.PROD_CAT_ID END  " +
                    "  ORDER BY DEPARTNM,INPITEMMCAT,ITEMNAME";

                DataTable dtb = fnGetParamDatatable(mSql, sqlParams);
                DataTable dt = new DataTable();

                dt.Columns.Add("INPITEMMCAT");
                dt.Columns.Add("DEPARTID");
                dt.Columns.Add("DEPARTNM");
                dt.Columns.Add("ITEMNAME");
                dt.Columns.Add("QTY");
                dt.Columns.Add("DEPSHRTNM");
                dt.Columns.Add("QTYDEC");
                dt.Columns.Add("RATE");
                dt.Columns.Add("VALUE");
                dt.Columns.Add("UOM");
                dt.Columns.Add("CLR");
                dt.Columns.Add("PRODID");
                // For example, departments D1 with values 5 and 3, and D2 with 4, give 5, 3,
                // Department.Total 8, a blank row, 4, Department.Total 4, Gr.Total 12.
                foreach (DataRow dr in dtb.Rows)
                {
                    dptId = dr["DEPARTID"].ToString().Trim();
                    DataRow newrow = dt.NewRow();

                    // dptName holds the previous row's department id. On a change, the total row
                    // is followed by an empty spacer row.
                    if (dptId != dptName && dptName != "")
                    {
                        newrow["ITEMNAME"] = "Department.Total";
                        newrow["VALUE"] = depTot;
                        newrow["CLR"] = "bgcolor";

                        dt.Rows.Add(newrow);
                        newrow = dt.NewRow();

                        dt.Rows.Add(newrow);
                        newrow = dt.NewRow();

                        depTot = 0;
                    }
                    newrow["INPITEMMCAT"] = dr["INPITEMMCAT"].ToString().Trim();

                    newrow["DEPARTID"] = dr["DEPARTID"].ToString().Trim();
                    newrow["DEPARTNM"] = dr["DEPARTNM"].ToString().Trim();
                    newrow["QTY"] = dr["QTY"].ToString().Trim();
                    newrow["DEPSHRTNM"] = dr["DEPSHRTNM"].ToString().Trim();
                    newrow["QTYDEC"] = dr["QTYDEC"].ToString().Trim();

                    double landValue = (dr["LAND_VAL_BASE"] != null && dr["LAND_VAL_BASE"].ToString().Trim() != "") ? Convert.ToDouble(dr["LAND_VAL_BASE"].ToString().Trim()) : 0;
                    // The RATE column is the same quantity expression as QTY, so the output rate
                    // is value per unit. For example, a landed value of 500 over a quantity of 20
                    // gives 25.
                    double rate = (dr["RATE"] != null && dr["RATE"].ToString().Trim() != "") ? Convert.ToDouble(dr["RATE"].ToString().Trim()) : 0;

                    // A zero quantity would divide by zero, so the character '-' is stored instead
                    // of a number.
                    if(rate==0)
                    {
                        newrow["RATE"] = '-';
                    }else {
                        newrow["RATE"] = (landValue / rate) ;
                    }

                    newrow["VALUE"] = dr["VALUE"].ToString().Trim();
                    newrow["ITEMNAME"] = dr["ITEMNAME"].ToString().Trim();
                    newrow["UOM"] = dr["UOM"].ToString().Trim();
                    newrow["PRODID"] = dr["PRODID"].ToString().Trim();
                    double value = (dr["VALUE"] != null && dr["VALUE"].ToString().Trim() != "") ? Convert.ToDouble(dr["VALUE"].ToString().Trim()) : 0;


                    grTot += value;
                    depTot += value;

                    dt.Rows.Add(newrow);
                    dptName = dptId;
                }

                // The final department total gets no spacer row before Gr.Total.
                if (dt.Rows.Count > 0)
                {
                    DataRow newrow1 = dt.NewRow();

                    newrow1["ITEMNAME"] = "Department.Total";
                    newrow1["VALUE"] = depTot;
                    newrow1["CLR"] = "bgcolor";
                    dt.Rows.Add(newrow1);

                    newrow1 = dt.NewRow();
                    newrow1["ITEMNAME"] = "Gr.Total";
                    newrow1["VALUE"] = grTot;
                    newrow1["CLR"] = "bgcolor";
                    dt.Rows.Add(newrow1);
                }

                // JsonConvert writes the DataTable as an array of objects, one per row, with the
                // total rows in place.
                strResJson = JsonConvert.SerializeObject(dt);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnGetDepartment");
            }
            return strResJson;
        }

        /// <summary>
        /// Adds each item of a comma-separated filter list, such as 'S1','S2', to sqlParams as a
        /// parameter (outer quotes removed, doubled quotes undone) and returns the parameter names
        /// for an IN (...) list, such as @P0,@P1.
        /// </summary>
        private static string fnSqlParamList(string list, List<SqlParameter> sqlParams)
        {
            // Splitting on commas means an empty item, as in "1,,2", becomes an empty-string
            // parameter. Commas inside quoted values are split as well.
            return string.Join(",", list.Split(',').Select(item =>
            {
                string value = item.Trim();
                // The length check leaves a lone quote character unchanged instead of stripping it
                // to an empty value.
                if (value.Length > 1 && value.StartsWith("'") && value.EndsWith("'"))
                    value = value.Substring(1, value.Length - 2).Replace("''", "'");
                // The name uses the count before the add. If the list already holds two
                // parameters, this value becomes @P2, and the returned name matches it.
                sqlParams.Add(new SqlParameter("@P" + sqlParams.Count, value));
                return "@P" + (sqlParams.Count - 1);
            }));
        }
    }
}
