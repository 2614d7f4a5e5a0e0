#region Using Directives

using System;
using System.Collections;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Http;
using Newtonsoft.Json;
using MP_RPT_API.DAL;
using CommonFunction;

#endregion

namespace MP_RPT_API.Controllers
{
    public partial class MaterialReportController : ApiController
    {
        #region ***********Main For Category Wise For Raw/WIP Tab ********************************************

        /// <summary>
        /// Turns a comma-separated filter value into a SQL IN-list body. Each piece is trimmed, and
        /// a piece with a leading or trailing single quote counts as already quoted. Numeric pieces
        /// stay bare unless xQuoteAll is set. Everything else is wrapped in single quotes with
        /// inner quotes doubled. For example, "1, 'A''B', x" gives 1,'A''B','x', or '1','A''B','x'
        /// when xQuoteAll is true. An empty list yields '' rather than an empty IN list, and a null
        /// list throws.
        /// </summary>
        private static string fnSqlList(string xList, bool xQuoteAll)
        {
            return string.Join(",", xList.Split(',').Select(xPart =>
            {
                string xItem = xPart.Trim();
                // Either quote on its own marks the piece as quoted, so "'A" and "A'" are both
                // treated as literals and both end up as 'A'.
                bool xQuoted = xItem.StartsWith("'") || xItem.EndsWith("'");
                // The pattern accepts an optional minus sign and optional decimals, so "-12.5"
                // stays bare but "1e3" or "12." is quoted.
                if (!xQuoted && !xQuoteAll && Regex.IsMatch(xItem, @"^-?\d+(\.\d+)?$"))
                    return xItem;
                // Strips the caller's outer quotes and undoes its doubling first, so the
                // re-escaping on the return line doesn't double the quotes a second time.
                if (xQuoted)
                    xItem = xItem.Trim('\'').Replace("''", "'");
                return "'" + xItem.Replace("'", "''") + "'";
            }));
        }

        #region cost-Center wise
        /// <summary>
        /// Builds the cost-center consumption report as JSON. It sums LAND_VAL_BASE per cost center
        /// and company for posted issue lines in the date range, after applying the optional
        /// filters. Between companies it inserts "Property.Total" rows, and it finishes with a
        /// "Gr.Total" row. The SQL text goes into the shared mSql member and the result into
        /// strResJson.
        /// </summary>
        private string fnGetCostCenter(Hashtable Param)
        {
            // Every missing key becomes an empty string, and an empty value means "no filter".
            // COMPID is the exception: it always goes into the IN list, so an empty COMPID gives
            // IN ('') and no rows.
            string xComp_Id = Param["COMPID"] == null ? "" : Param["COMPID"].ToString().Trim();
            string xProd_Cat = Param["PROD_CAT"] == null ? "" : Param["PROD_CAT"].ToString().Trim();
            string xGroup = Param["GROUP"] == null ? "" : Param["GROUP"].ToString().Trim();
            string xParent = Param["PARENT"] == null ? "" : Param["PARENT"].ToString().Trim();
            string xProd_Maj_Group = Param["PROD_MAJ_GROUP"] == null ? "" : Param["PROD_MAJ_GROUP"].ToString().Trim();
            string xProd_Group = Param["PROD_GROUP"] == null ? "" : Param["PROD_GROUP"].ToString().Trim();
            string Prod_Sub_Gr_Id = Param["PROD_SUB_GROUP"] == null ? "" : Param["PROD_SUB_GROUP"].ToString().Trim();
            string Prod_Id = Param["PRODUCT"] == null ? "" : Param["PRODUCT"].ToString().Trim();
            string xDepart_Id = Param["DEPARTMENT"] == null ? "" : Param["DEPARTMENT"].ToString().Trim();
            string xFrom_Dt = Param["FROM_DT"] == null ? "" : Param["FROM_DT"].ToString().Trim();
            string xTo_Dt = Param["TO_DT"] == null ? "" : Param["TO_DT"].ToString().Trim();
            string xBasis = Param["BASIS"] == null ? "" : Param["BASIS"].ToString().Trim();
            string xStoreId = Param["STORE"] == null ? "" : Param["STORE"].ToString().Trim();

            // accC/accCOld hold the current and previous company and drive the subtotal breaks.
            // accCode/accCodeOld are tracked but don't affect the output of this method.
            string accC = "", accCOld = "", accCode = "", accCodeOld = "";
            // AccCtotal is the running total for the current company and is reset at each company
            // break. AccBtotal is never reset, so it ends as the grand total.
            double AccCtotal = 0, AccGtotal = 0, AccBtotal = 0;
            try
            {
                // Each result row is one cost center (A.COST_ID joined to STR_STORE) within one
                // company. VALUE is the summed LAND_VAL_BASE.
                mSql = "SELECT A.COST_ID as CCSTRID,MAX(C.STORE_NM) AS CCSTORE,COMP.COMPANY_ID,COMP.COMPANY_NM,   MAX(C.CA8) AS CCSTRSHRT,SUM(LAND_VAL_BASE)  VALUE FROM STR_TRN_PROD A   INNER JOIN STR_TRN B ON A.COMPANY_ID=B.COMPANY_ID AND A.STORE_ID=B.STORE_ID AND A.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND AND A.STR_TRN_SNO=B.STR_TRN_SNO  INNER JOIN STR_STORE C ON C.COMPANY_ID=A.COMPANY_ID AND C.STORE_ID=A.COST_ID   INNER JOIN STR_TRN_TYPE_V2 H ON H.COMPANY_ID=B.COMPANY_ID AND H.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND and H.str_trn_ty_id=B.Str_trn_ty_id   LEFT OUTER  JOIN MST_PROD E ON E.COMPANY_ID=A.COMPANY_ID AND E.PROD_ID=A.PROD_ID   LEFT OUTER  JOIN MST_PROD_GROUP J ON J.COMPANY_ID=E.COMPANY_ID AND J.PROD_GR_ID=E.PROD_GR_ID   LEFT OUTER JOIN\t AAMSTM0061\t MG ON MG.COMPANY_ID=J.COMPANY_ID AND MG.MAJ_GRP_ID=J.PROD_GR_ID   LEFT JOIN MST_COMPANY COMP ON COMP.COMPANY_ID = A.COMPANY_ID  LEFT OUTER  JOIN MST_PROD_category O ON O.COMPANY_ID=A.COMPANY_ID AND O.PROD_CAT_ID=A.PROD_CAT_ID";

                // Dates are embedded as quoted literals with quotes doubled, and BETWEEN includes
                // both end dates. The other fixed conditions restrict the rows to the listed
                // status, issue indicators, store categories and transaction types.
                mSql += "   WHERE   A.COMPANY_ID IN (" + fnSqlList(xComp_Id, true) + ") and B.STATUS=5 AND b.recpt_issue_ind in ('I','J')  AND b.STOCK_POST_DT BETWEEN '" + xFrom_Dt.Replace("'", "''") + "' AND '" + xTo_Dt.Replace("'", "''") + "'    and C.APPL_GS_CAT IN('G','S')   AND ISNULL(A.BASE_STR_TRN_TY_ID,'')<>'I2' ";

                // Store, parent, group, department and product filters accept comma lists through
                // fnSqlList, so numeric ids are left unquoted and text ids are quoted.
                if (xStoreId != "" && xStoreId != null) mSql += " and a.store_id in (" + fnSqlList(xStoreId, false) + ") ";

                // Only "G" or "S" narrows TRN_GS_CAT; any other BASIS value, including empty, adds
                // no condition.
                if (xBasis == "G")
                    mSql += " AND B.TRN_GS_CAT='G' ";
                else if (xBasis == "S")
                    mSql += " AND B.TRN_GS_CAT='S' ";

                // Parent, group and department filters all narrow by cost center: they map the
                // given ids to store ids within the selected companies.
                if (xParent != "" && xParent != null)
                    mSql += " and a.cost_id in (select store_id from str_store where company_id IN (" + fnSqlList(xComp_Id, true) + ") and cost_gr_id in (" + fnSqlList(xParent, false) + ")) ";

                if (xGroup != "" && xGroup != null)
                    mSql += " and a.cost_id in (select store_id from aastrm0042 where company_id IN (" + fnSqlList(xComp_Id, true) + ") and str_gr_id in (" + fnSqlList(xGroup, false) + ")) ";

                if (xProd_Maj_Group != "" && xProd_Maj_Group != null)
                    mSql += " and E.prod_gr_id in (select prod_gr_id from mst_prod_group where company_id IN (" + fnSqlList(xComp_Id, true) + ") and maj_grp_id in (" + fnSqlList(xProd_Maj_Group, false) + ") ) ";

                if (xProd_Group != "" && xProd_Group != null)
                    mSql += " and E.prod_gr_id in (" + fnSqlList(xProd_Group, false) + ") ";

                // The sub-group filter matches the text prod_sub_gr_id + '-' + prod_gr_id, so
                // callers must pass entries in that combined form, such as S1-G1.
                if (Prod_Sub_Gr_Id != "" && Prod_Sub_Gr_Id != null)
                    mSql += " and E.prod_sub_gr_id +'-'+E.prod_gr_id in (" + fnSqlList(Prod_Sub_Gr_Id, false) + ") ";

                // Only a single product id is supported here. It is compared with = after doubling
                // its quotes, so a comma list would never match.
                if (Prod_Id != "" && Prod_Id != null)
                    mSql += "and E.prod_id='" + Prod_Id.Replace("'", "''") + "' ";

                if (xDepart_Id != "" && xDepart_Id != null)
                    mSql += "and a.cost_id in (select STORE_ID from str_store where company_id IN (" + fnSqlList(xComp_Id, true) + ") and depart_id in (" + fnSqlList(xDepart_Id, false) + "))";

                if (xProd_Cat != "" && xProd_Cat != null)
                    mSql += " and O.PROD_CAT_ID in (" + fnSqlList(xProd_Cat, false) + ") ";

                // Ordering by company first is required: the loop below emits a company subtotal
                // whenever COMPANY_ID changes, so unsorted companies would split their totals.
                mSql += " GROUP BY A.COST_ID,COMP.COMPANY_ID,COMP.COMPANY_NM  ORDER BY COMP.COMPANY_ID,CCSTORE";

                DataTable dtGrid = objCon.GetDatatable(mSql);

                // Columns added without a type are string columns, so numeric totals assigned
                // below are stored as their text.
                DataTable dtChange = new DataTable();
                dtChange.Columns.Add("CCSTRID");
                dtChange.Columns.Add("CCSTORE");
                dtChange.Columns.Add("CCSTRSHRT");
                dtChange.Columns.Add("VALUE");
                dtChange.Columns.Add("CLR");
                dtChange.Columns.Add("COMPANY_ID");
                dtChange.Columns.Add("COMPANY_NM");

                DataRow Nd;
                foreach (DataRow ld in dtGrid.Rows)
                {
                    Nd = dtChange.NewRow();
                    accC = ld["COMPANY_ID"].ToString().Trim();
                    accCode = ld["CCSTRID"].ToString().Trim();
                    // A company break appends the previous company's subtotal before the current
                    // row. The first row is skipped because accCOld is still empty. For example,
                    // rows C1:100, C1:50, C2:30 produce 100, 50, Property.Total 150, 30.
                    if (accC != accCOld && accCOld != "")
                    {
                        Nd["CCSTORE"] = "Property.Total";
                        Nd["VALUE"] = AccCtotal;
                        Nd["CLR"] = "bgcolor";
                        dtChange.Rows.Add(Nd);
                        //Resetting Nd
                        Nd = dtChange.NewRow();
                        AccCtotal = 0;
                        accCodeOld = "";
                    }

                    Nd["CCSTRID"] = ld["CCSTRID"].ToString().Trim();
                    Nd["CCSTORE"] = ld["CCSTORE"].ToString().Trim();
                    Nd["CCSTRSHRT"] = ld["CCSTRSHRT"].ToString().Trim();
                    Nd["VALUE"] = ld["VALUE"].ToString().Trim();
                    Nd["COMPANY_ID"] = ld["COMPANY_ID"].ToString().Trim();
                    Nd["COMPANY_NM"] = ld["COMPANY_NM"].ToString().Trim();

                    // A database null turns into an empty string through ToString, so it is
                    // counted as 0. Otherwise the text is parsed as a double.
                    double xVal = (ld["VALUE"] == null || ld["VALUE"].ToString().Trim() == "") ? 0 : Convert.ToDouble(ld["VALUE"].ToString().Trim());


                    AccBtotal += xVal;
                    AccGtotal += xVal;
                    AccCtotal += xVal;

                    dtChange.Rows.Add(Nd);
                    accCOld = accC;
                    accCodeOld = accCode;
                }

                // Totals are only added when at least one data row exists, so an empty result
                // serializes as an empty array.
                if (dtChange.Rows.Count > 0)
                {

                    // The last company's subtotal is written only when the COMPID parameter lists
                    // more than one entry. This counts the entries supplied, not the companies
                    // actually returned. Continuing the example, this adds Property.Total 30.
                    if (xComp_Id.Split(',').Length > 1)
                    {
                        Nd = dtChange.NewRow();
                        Nd["CCSTORE"] = "Property.Total";
                        Nd["VALUE"] = AccCtotal;
                        Nd["CLR"] = "bgcolor";
                        dtChange.Rows.Add(Nd);
                    }
                    // The grand total uses AccBtotal, which spans all companies: 180 in the
                    // example.
                    Nd = dtChange.NewRow();

                    Nd["CCSTORE"] = "Gr.Total";
                    Nd["VALUE"] = AccBtotal;
                    Nd["CLR"] = "bgcolor";
                    dtChange.Rows.Add(Nd);
                }

                // Json.NET writes the DataTable as an array of row objects. Total rows leave the
                // id and name fields null and carry CLR "bgcolor" as their marker.
                strResJson = JsonConvert.SerializeObject(dtChange);
            }
            catch (Exception Ex)
            {
                // On failure only the exception message is logged. strResJson is not assigned
                // here, so the caller gets whatever it already held.
                clsDbLog.fnCreateLogtoDB(Ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnGetCostCenter");
            }

            return strResJson;
        }

        #endregion

        #region --By Major Group--

        /// <summary>
        /// Builds the same consumption report, broken down within each cost center by product major
        /// group. Lines whose INP_ITEM_CAT is set are put in a separate bucket labelled XCATHDNM.
        /// Cost-center subtotals ("CC.Total"), company subtotals ("Property.Total") and a final
        /// "Gr.Total" are interleaved, and the table is returned as JSON through strResJson.
        /// </summary>
        private string fnGetCostCenterMajorGroup(Hashtable Param, string XCATHDNM)
        {
            string xComp_Id = Param["COMPID"] == null ? "" : Param["COMPID"].ToString().Trim();
            string xProd_Cat = Param["PROD_CAT"] == null ? "" : Param["PROD_CAT"].ToString().Trim();
            string xGroup = Param["GROUP"] == null ? "" : Param["GROUP"].ToString().Trim();
            string xParent = Param["PARENT"] == null ? "" : Param["PARENT"].ToString().Trim();
            string xProd_Maj_Group = Param["PROD_MAJ_GROUP"] == null ? "" : Param["PROD_MAJ_GROUP"].ToString().Trim();
            string xProd_Group = Param["PROD_GROUP"] == null ? "" : Param["PROD_GROUP"].ToString().Trim();
            string Prod_Sub_Gr_Id = Param["PROD_SUB_GROUP"] == null ? "" : Param["PROD_SUB_GROUP"].ToString().Trim();
            string Prod_Id = Param["PRODUCT"] == null ? "" : Param["PRODUCT"].ToString().Trim();
            string xDepart_Id = Param["DEPARTMENT"] == null ? "" : Param["DEPARTMENT"].ToString().Trim();
            string xFrom_Dt = Param["FROM_DT"] == null ? "" : Param["FROM_DT"].ToString().Trim();
            string xTo_Dt = Param["TO_DT"] == null ? "" : Param["TO_DT"].ToString().Trim();
            string xBasis = Param["BASIS"] == null ? "" : Param["BASIS"].ToString().Trim();
            string xFormat = Param["FORMAT"] == null ? "" : Param["FORMAT"].ToString().Trim();
            string xGroupBy = Param["GROUPBY"] == null ? "" : Param["GROUPBY"].ToString().Trim();
            string xStoreId = Param["STORE"] == null ? "" : Param["STORE"].ToString().Trim();

            string accC = "", accCOld = "", accCode = "", accCodeOld = "", accGroup = "", accGroupaccGroupOld = "";
            double AccCtotal = 0, AccGtotal = 0, AccBtotal = 0;

            #region Master

            // The label is used only for the rows of the INP_ITEM_CAT bucket.
            if (XCATHDNM == null || XCATHDNM == "")
                XCATHDNM = "Product Category";

            // Rows with INP_ITEM_CAT null or 0 take their major group id and name from MG. Other
            // rows get id '***' and the escaped XCATHDNM label. Because the raw category value is
            // also grouped, each distinct non-zero INP_ITEM_CAT becomes its own '***' row per cost
            // center.
            mSql = "SELECT ISNULL(A.INP_ITEM_CAT,0) AS INPITEMMCAT,A.COST_ID as CCSTRID,MAX(C.STORE_NM) AS CCSTORE,COMP.COMPANY_ID,COMP.COMPANY_NM,   CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN MG.MAJ_GRP_ID ELSE '***' END AS MGRPID,  MAX(CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN MG.MAJ_GRP_NM ELSE '" + XCATHDNM.Replace("'", "''") + "'  END)  AS MAJORGROUP,  MAX(C.CA8) AS CCSTRSHRT,SUM(LAND_VAL_BASE)  VALUE FROM STR_TRN_PROD A";

            mSql += "  INNER JOIN STR_TRN B ON A.COMPANY_ID=B.COMPANY_ID AND   A.STORE_ID=B.STORE_ID AND A.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND   AND A.STR_TRN_SNO=B.STR_TRN_SNO  INNER JOIN STR_STORE C ON C.COMPANY_ID=A.COMPANY_ID AND C.STORE_ID=A.COST_ID  INNER JOIN STR_TRN_TYPE_V2 H ON H.COMPANY_ID=B.COMPANY_ID AND H.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND and H.str_trn_ty_id=B.Str_trn_ty_id  LEFT OUTER  JOIN MST_PROD E ON E.COMPANY_ID=A.COMPANY_ID AND E.PROD_ID=A.PROD_ID  LEFT OUTER  JOIN MST_PROD_GROUP J ON J.COMPANY_ID=E.COMPANY_ID AND J.PROD_GR_ID=E.PROD_GR_ID  LEFT JOIN MST_COMPANY COMP ON COMP.COMPANY_ID = A.COMPANY_ID  LEFT OUTER JOIN\t AAMSTM0061\t MG ON MG.COMPANY_ID=J.COMPANY_ID AND MG.MAJ_GRP_ID=J.MAJ_GRP_ID  LEFT OUTER  JOIN MST_PROD_category O ON O.COMPANY_ID=A.COMPANY_ID AND O.PROD_CAT_ID=A.PROD_CAT_ID";

            mSql += "  WHERE   A.COMPANY_ID IN (" + fnSqlList(xComp_Id, true) + ") and B.STATUS=5 AND b.recpt_issue_ind in ('I','J')  AND b.STOCK_POST_DT BETWEEN '" + xFrom_Dt.Replace("'", "''") + "' AND '" + xTo_Dt.Replace("'", "''") + "'  and C.APPL_GS_CAT IN('G','S')   AND ISNULL(A.BASE_STR_TRN_TY_ID,'')<>'I2'";

            if (xStoreId != "" && xStoreId != null) mSql += " and a.store_id in (" + fnSqlList(xStoreId, false) + ") ";

            if (xBasis == "G")
                mSql += " AND B.TRN_GS_CAT='G' ";
            else if (xBasis == "S")
                mSql += " AND B.TRN_GS_CAT='S' ";

            if (xParent != "" && xParent != null)
                mSql += " and a.cost_id in (select store_id from str_store where company_id IN (" + fnSqlList(xComp_Id, true) + ") and cost_gr_id in (" + fnSqlList(xParent, false) + ")) ";

            if (xGroup != "" && xGroup != null)
                mSql += " and a.cost_id in (select store_id from aastrm0042 where company_id IN (" + fnSqlList(xComp_Id, true) + ") and str_gr_id in (" + fnSqlList(xGroup, false) + ")) ";

            if (xProd_Maj_Group != "" && xProd_Maj_Group != null)
                mSql += " and E.prod_gr_id in (select prod_gr_id from mst_prod_group where company_id IN (" + fnSqlList(xComp_Id, true) + ") and maj_grp_id in (" + fnSqlList(xProd_Maj_Group, false) + ") ) ";

            if (xProd_Group != "" && xProd_Group != null)
                mSql += " and E.prod_gr_id in (" + fnSqlList(xProd_Group, false) + ") ";

            if (Prod_Sub_Gr_Id != "" && Prod_Sub_Gr_Id != null)
                mSql += " and E.prod_sub_gr_id +'-'+E.prod_gr_id in (" + fnSqlList(Prod_Sub_Gr_Id, false) + ") ";

            if (Prod_Id != "" && Prod_Id != null)
                mSql += "and E.prod_id='" + Prod_Id.Replace("'", "''") + "' ";

            if (xDepart_Id != "" && xDepart_Id != null)
                mSql += "and a.cost_id in (select STORE_ID from str_store where company_id IN (" + fnSqlList(xComp_Id, true) + ") and depart_id in (" + fnSqlList(xDepart_Id, false) + "))";

            if (xProd_Cat != "" && xProd_Cat != null)
                mSql += " and O.PROD_CAT_ID in (" + fnSqlList(xProd_Cat, false) + ") ";

            // The sort order (company, cost center, category flag, group id) is what lets the loop
            // detect cost-center and company breaks by comparing each row with the previous one.
            // Category-0 major groups come before rows with larger flag values.
            mSql += " GROUP BY ISNULL(A.INP_ITEM_CAT,0),A.COST_ID, CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN MG.MAJ_GRP_ID ELSE '***' END,COMP.COMPANY_ID,COMP.COMPANY_NM   ORDER BY COMP.COMPANY_ID,CCSTRID,INPITEMMCAT,MGRPID ";

            #endregion

            // The SQL text is built before this try block, so only query execution and table
            // shaping are covered by the logging catch.
            try
            {
                DataTable dtGrid = objCon.GetDatatable(mSql);

                DataTable dtChange = new DataTable();
                dtChange.Columns.Add("INPITEMMCAT");
                dtChange.Columns.Add("CCSTRID");
                dtChange.Columns.Add("CCSTORE");
                dtChange.Columns.Add("MGRPID");
                dtChange.Columns.Add("MAJORGROUP");
                dtChange.Columns.Add("CCSTRSHRT");
                dtChange.Columns.Add("VALUE");
                dtChange.Columns.Add("CLR");
                dtChange.Columns.Add("COMPANY_ID");
                dtChange.Columns.Add("COMPANY_NM");

                DataRow Nd;
                foreach (DataRow ld in dtGrid.Rows)
                {
                    accC = ld["COMPANY_ID"].ToString().Trim();
                    accCode = ld["CCSTRID"].ToString().Trim();
                    accGroup = ld["MGRPID"].ToString().Trim();

                    Nd = dtChange.NewRow();

                    // On a company change, the previous cost center's CC.Total is written, then
                    // that company's Property.Total, and both totals are reset. accCodeOld is
                    // cleared so the cost-center check below doesn't emit a second CC.Total for
                    // the same break.
                    if (accC != accCOld && accCOld != "")
                    {
                        Nd["MAJORGROUP"] = "CC.Total";
                        Nd["VALUE"] = AccCtotal;
                        Nd["CLR"] = "bgcolor";
                        dtChange.Rows.Add(Nd);
                        //Resetting Nd
                        Nd = dtChange.NewRow();
                        AccCtotal = 0;
                        // AccBtotal is reset per company in this method, which is why the grand
                        // total relies on AccGtotal instead.
                        Nd["MAJORGROUP"] = "Property.Total";
                        Nd["VALUE"] = AccBtotal;
                        Nd["CLR"] = "bgcolor";
                        dtChange.Rows.Add(Nd);
                        //Resetting Nd
                        Nd = dtChange.NewRow();
                        AccBtotal = 0;
                        accGroupaccGroupOld = "";
                        accCodeOld = "";
                    }
                    // Within one company, a change of cost center closes the previous one with its
                    // CC.Total before the current group row is added.
                    if (accCode != accCodeOld && accCodeOld != "")
                    {
                        Nd["MAJORGROUP"] = "CC.Total";
                        Nd["VALUE"] = AccCtotal;
                        Nd["CLR"] = "bgcolor";
                        dtChange.Rows.Add(Nd);
                        //Resetting Nd
                        Nd = dtChange.NewRow();
                        AccCtotal = 0;
                        accGroupaccGroupOld = "";
                    }

                    Nd["COMPANY_ID"] = ld["COMPANY_ID"].ToString().Trim();
                    Nd["COMPANY_NM"] = ld["COMPANY_NM"].ToString().Trim();
                    Nd["INPITEMMCAT"] = ld["INPITEMMCAT"].ToString().Trim();
                    Nd["CCSTRID"] = ld["CCSTRID"].ToString().Trim();
                    Nd["CCSTORE"] = ld["CCSTORE"].ToString().Trim();
                    Nd["MGRPID"] = ld["MGRPID"].ToString().Trim();
                    Nd["MAJORGROUP"] = ld["MAJORGROUP"].ToString().Trim();
                    Nd["CCSTRSHRT"] = ld["CCSTRSHRT"].ToString().Trim();
                    Nd["VALUE"] = ld["VALUE"].ToString().Trim();

                    // Null or blank values count as 0. Every row adds to all three totals: cost
                    // center, company and overall.
                    double xVal = (ld["VALUE"] == null || ld["VALUE"].ToString().Trim() == "") ? 0 : Convert.ToDouble(ld["VALUE"].ToString().Trim());

                    AccBtotal += xVal;
                    AccGtotal += xVal;
                    AccCtotal += xVal;

                    dtChange.Rows.Add(Nd);
                    accCOld = accC;
                    accCodeOld = accCode;
                    accGroupaccGroupOld = accGroup;
                }

                // For example, C1/CC1: 10 and 20, C1/CC2: 5, and C2/CC3: 7 produce 10, 20,
                // CC.Total 30, 5, CC.Total 5, Property.Total 35, 7. The tail then adds CC.Total 7,
                // Property.Total 7 when several companies were requested, and Gr.Total 42.
                if (dtChange.Rows.Count > 0)
                {
                    #region grtotal decl

                    // The last cost center is always closed here because no later row triggers its
                    // break.
                    Nd = dtChange.NewRow();
                    Nd["MAJORGROUP"] = "CC.Total";
                    Nd["VALUE"] = AccCtotal;
                    Nd["CLR"] = "bgcolor";
                    dtChange.Rows.Add(Nd);

                    // As in the plain cost-center report, the final company subtotal depends on
                    // how many entries COMPID lists, not on how many companies returned data.
                    if (xComp_Id.Split(',').Length > 1)
                    {
                        Nd = dtChange.NewRow();
                        Nd["MAJORGROUP"] = "Property.Total";
                        Nd["VALUE"] = AccBtotal;
                        Nd["CLR"] = "bgcolor";
                        dtChange.Rows.Add(Nd);
                        Nd = dtChange.NewRow();
                    }

                    Nd = dtChange.NewRow();

                    // AccGtotal was never reset, so it holds the sum of every data row across all
                    // companies.
                    Nd["MAJORGROUP"] = "Gr.Total";
                    Nd["VALUE"] = AccGtotal;
                    Nd["CLR"] = "bgcolor";
                    dtChange.Rows.Add(Nd);

                    #endregion
                }

                strResJson = JsonConvert.SerializeObject(dtChange);
            }
            catch (Exception Ex)
            {
                // Only the message is logged, and strResJson keeps its earlier contents when the
                // query or shaping fails.
                clsDbLog.fnCreateLogtoDB(Ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnGetCostCenterMajorGroup");
            }

            return strResJson;
        }

        #endregion

        #endregion

    }
}
