/*
 * Builds two consumption reports from posted stock issue lines and returns each as a JSON array of
 * rows: one by department and cost group, the other by department and store. Each report method
 * reads optional filters from a Hashtable and turns comma-separated filter values into quoted SQL
 * IN lists through fnSqlInList. It assembles one aggregate query in the shared mSql field and runs
 * it through objCon. It then walks the ordered result once, inserting department, company and
 * grand total rows between the detail rows, and serializes the table into strResJson. On failure
 * it logs the error to the database and returns whatever strResJson holds at that point.
 */
using System;
using System.Collections;
using System.Data;
using System.Net.Http;
using System.Web.Http;
using CommonFunction;
using MP_RPT_API.DAL;
using Newtonsoft.Json;

namespace MP_RPT_API.Controllers
{
    public partial class MaterialAnalysisController : ApiController
    {
        /// <summary>
        /// Turns a comma-separated value list into a SQL IN list of quoted literals. Each item is
        /// trimmed of spaces, then of surrounding single quotes, and any quote left inside is
        /// doubled, so " A1, 'B2' ,C'D" becomes 'A1','B2','C''D'. Items are not deduplicated, and
        /// an empty item still yields a literal, so "A," gives 'A',''.
        /// </summary>
        private static string fnSqlInList(string values)
        {
            string[] items = values.Split(',');
            for (int i = 0; i < items.Length; i++)
                items[i] = "'" + items[i].Trim().Trim('\'').Replace("'", "''") + "'";
            return string.Join(",", items);
        }

        /// <summary>
        /// Returns consumption summed per company, department and cost group as JSON, with
        /// department, per-company ("Property") and grand total rows inserted. A store without a
        /// cost group is reported as its own line under its store id and name.
        /// </summary>
        private string fnGetParentCCDeptConsumtion(Hashtable Param)
        {
            // A missing key becomes an empty string, and each filter step below treats an empty
            // string as no filter; COMPID is the exception, since it is always placed into the IN
            // lists whatever its value.
            string strCompid = Param["COMPID"] == null ? "" : Param["COMPID"].ToString().Trim();
            string ProdCategory = Param["PROD_CAT"] == null ? "" : Param["PROD_CAT"].ToString().Trim();
            string Grp = Param["GROUP"] == null ? "" : Param["GROUP"].ToString().Trim();
            string CCParent = Param["PARENT"] == null ? "" : Param["PARENT"].ToString().Trim();
            string ProdMajGrp = Param["PROD_MAJ_GROUP"] == null ? "" : Param["PROD_MAJ_GROUP"].ToString().Trim();
            string ProdGrp = Param["PROD_GROUP"] == null ? "" : Param["PROD_GROUP"].ToString().Trim();
            string ProdSubGrp = Param["PROD_SUB_GROUP"] == null ? "" : Param["PROD_SUB_GROUP"].ToString().Trim();
            string Department = Param["DEPARTMENT"] == null ? "" : Param["DEPARTMENT"].ToString().Trim();
            // The dates are embedded as quoted literals, so their single quotes are doubled here;
            // their text is otherwise passed to the database unchanged.
            string frmDt = Param["FROM_DT"] == null ? "" : Param["FROM_DT"].ToString().Trim().Replace("'", "''");
            string toDt = Param["TO_DT"] == null ? "" : Param["TO_DT"].ToString().Trim().Replace("'", "''");
            string ViewBasis = Param["BASIS"] == null ? "" : Param["BASIS"].ToString().Trim();
            string costid = Param["STORE"] == null ? "" : Param["STORE"].ToString().Trim();

            // Running state for the single pass over the ordered rows: strCompid1 and CCParent1
            // hold the current and previous company id, Department1 and PrevDepartment the current
            // and previous department id, and the three sums accumulate per department, per
            // company and overall.
            string strCompid1 = "";
            string CCParent1 = "";
            string Department1 = "";
            string PrevDepartment = "";
            double CompTotalLocalAmt = 0;
            double TotCompTotalLocalAmt = 0;
            double DepartTotalLocalAmt = 0;

            try
            {
                // Set once any company change has been seen; it decides whether a final
                // Property.Total row is written, so a single-company result ends with only a
                // department total and the grand total.
                bool Subtotalshow = false;
                mSql = "SELECT IIF ( ISNULL(C.DEPART_ID,'')='', 'No Department',DP.DEPART_ID) AS DEPARTID,COMP.COMPANY_ID,COMP.COMPANY_NM,	 MAX(IIF (ISNULL(C.DEPART_ID,'')='', 'No Department',DP.DEPART_NM)) AS DEPARTNM,   CASE ISNULL(D.COST_GR_ID,'') WHEN '' THEN '0'+C.STORE_ID ELSE '1'+D.COST_GR_ID END AS COSTGRID,   MAX(CASE ISNULL(D.COST_GR_ID,'') WHEN '' THEN C.STORE_NM ELSE D.COST_GR_NM  END)  AS COSTGRNM ,    SUM(LAND_VAL_BASE)  VALUE FROM STR_TRN_PROD A    INNER JOIN STR_TRN B ON A.COMPANY_ID=B.COMPANY_ID AND   A.STORE_ID=B.STORE_ID AND A.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND   AND A.STR_TRN_SNO=B.STR_TRN_SNO    INNER JOIN STR_STORE C ON C.COMPANY_ID=A.COMPANY_ID AND C.STORE_ID=A.COST_ID    LEFT JOIN MST_COMPANY COMP ON COMP.COMPANY_ID = A.COMPANY_ID " +
                        " LEFT  JOIN STR_COST_CENTER_GROUP D ON D.COMPANY_ID=C.COMPANY_ID AND D.COST_GR_ID=C.COST_GR_ID  LEFT OUTER  JOIN MST_PROD E ON E.COMPANY_ID=A.COMPANY_ID AND E.PROD_ID=A.PROD_ID   LEFT OUTER JOIN MST_UOM  U ON U.UOM_ID=A.UOM_ID     LEFT OUTER  JOIN MST_PROD_GROUP J ON J.COMPANY_ID=E.COMPANY_ID AND J.PROD_GR_ID=E.PROD_GR_ID     LEFT OUTER  JOIN MST_PROD_category O ON O.COMPANY_ID=A.COMPANY_ID AND O.PROD_CAT_ID=A.PROD_CAT_ID     LEFT OUTER JOIN MST_DEPART DP ON DP.COMPANY_ID=C.COMPANY_ID AND DP.DEPART_ID=C.DEPART_ID " +
                        " WHERE   A.COMPANY_ID IN (" + fnSqlInList(strCompid) + ") and B.STATUS=5 AND b.recpt_issue_ind in ('I','J')  AND b.STOCK_POST_DT BETWEEN '" + frmDt + "' AND '" + toDt + "'" +
                        "   and C.APPL_GS_CAT IN('G','S')" +
                        "   AND ISNULL(A.BASE_STR_TRN_TY_ID,'')<>'I2'  ";
                // Each optional filter below narrows the same WHERE clause with AND, so filters
                // combine; STORE limits A.STORE_ID, while PARENT, GROUP and DEPARTMENT limit
                // A.COST_ID, the store joined as C.
                if (costid != "" && costid != null)
                    mSql = mSql + " and a.store_id in (" + fnSqlInList(costid) + ") ";

                // BASIS G or S restricts the transaction category; any other value, including
                // empty, keeps both.
                if (ViewBasis == "G")
                    mSql += " AND B.TRN_GS_CAT='G' ";
                else if (ViewBasis == "S")
                    mSql += " AND B.TRN_GS_CAT='S' ";

                // Keeps lines whose cost store belongs to one of the listed cost groups within the
                // selected companies.
                if (CCParent != "" && CCParent != null)
                    mSql = mSql + " and a.cost_id in (select store_id from str_store where company_id IN (" + fnSqlInList(strCompid) + ") and cost_gr_id in (" + fnSqlInList(CCParent) + ")) ";

                if (Grp != "" && Grp != null)
                {
                    // Same kind of restriction, through store group membership held in aastrm0042.
                    mSql = mSql + " and a.cost_id in (select store_id from aastrm0042 where company_id IN (" + fnSqlInList(strCompid) + ") and str_gr_id in (" + fnSqlInList(Grp) + ")) ";
                }

                if (Department != "" && Department != null)
                {
                    mSql = mSql + "and a.cost_id in (select STORE_ID from str_store where company_id IN (" + fnSqlInList(strCompid) + ") and depart_id in (" + fnSqlInList(Department) + "))";
                }

                // A major group is resolved to its product groups through mst_prod_group; if
                // PROD_GROUP is also given, a product must satisfy both lists.
                if (ProdMajGrp != "" && ProdMajGrp != null)
                {
                    mSql = mSql + " and E.prod_gr_id in (select prod_gr_id from mst_prod_group where company_id IN (" + fnSqlInList(strCompid) + ") and maj_grp_id in (" + fnSqlInList(ProdMajGrp) + ") ) ";
                }
                if (ProdGrp != "" && ProdGrp != null)
                    mSql = mSql + " and E.prod_gr_id in (" + fnSqlInList(ProdGrp) + ") ";

                // Category is matched on the category id stored on the transaction line, not on
                // the product record.
                if (ProdCategory != "" && ProdCategory != null)
                    mSql = mSql + " and O.PROD_CAT_ID in (" + fnSqlInList(ProdCategory) + ") ";

                // The loop below only compares each row with the one before it, so it depends on
                // this ordering. Rows come grouped by company and then ordered by department name,
                // and a department total is written whenever the department id differs between
                // neighbouring rows.
                mSql += "GROUP BY IIF ( ISNULL(C.DEPART_ID,'')='', 'No Department',DP.DEPART_ID),  " +
                        " CASE ISNULL(D.COST_GR_ID,'') WHEN '' THEN '0'+C.STORE_ID ELSE '1'+D.COST_GR_ID END,COMP.COMPANY_ID,COMP.COMPANY_NM " +
                        " ORDER BY COMP.COMPANY_ID,DEPARTNM,COSTGRID";
                 DataTable dt = objCon.GetDatatable(mSql);
                // Output columns are added without a type, so they hold strings; numeric totals
                // assigned below are stored in their string form, and cells not set on a row stay
                // DBNull, which is how total rows have no ids or names.
                DataTable dt1 = new DataTable();
                dt1.Columns.Add("DEPARTID");
                dt1.Columns.Add("DEPARTNM");
                dt1.Columns.Add("COSTGRID");
                dt1.Columns.Add("COSTGRNM");
                dt1.Columns.Add("VALUE");
                dt1.Columns.Add("CLR");
                dt1.Columns.Add("COMPANY_ID");
                dt1.Columns.Add("COMPANY_NM");

                DataRow dr1;
                // Worked example: company C1 with D1 rows of 10 and 5 and a D2 row of 7, then
                // company C2 with a D1 row of 3, gives D1 10, D1 5, Department.Total 15, D2 7,
                // Department.Total 7, Property.Total 22, D1 3, and after the loop Department.Total
                // 3, Property.Total 3 and Gr.Total 25.
                foreach (DataRow dr in dt.Rows)
                {
                    dr1 = dt1.NewRow();

                    Department1 = dr["DEPARTID"].ToString().Trim();
                    strCompid1 = dr["COMPANY_ID"].ToString().Trim();
                    // A change of company closes both the open department and the company, writing
                    // both total rows before the new detail row; the CCParent1 != "" test skips
                    // this on the first row.
                    if ((strCompid1 != CCParent1) && CCParent1 != "")
                    {
                        dr1["COSTGRNM"] = "Department.Total";
                        dr1["CLR"] = "bgcolor";
                        dr1["VALUE"] = DepartTotalLocalAmt;
                        dt1.Rows.Add(dr1);
                        dr1 = dt1.NewRow();
                        DepartTotalLocalAmt = 0;

                        dr1["COSTGRNM"] = "Property.Total";
                        dr1["CLR"] = "bgcolor";
                        dr1["VALUE"] = CompTotalLocalAmt;
                        dt1.Rows.Add(dr1);
                        dr1 = dt1.NewRow();
                        CompTotalLocalAmt = 0;
                        PrevDepartment = "";
                        Subtotalshow = true;
                    }
                    else if ((Department1 != PrevDepartment) && PrevDepartment != "")
                    {
                        // Within the same company, a change of department id writes only the
                        // department total and restarts that sum.
                        dr1["COSTGRNM"] = "Department.Total";
                        dr1["CLR"] = "bgcolor";
                        dr1["VALUE"] = DepartTotalLocalAmt;
                        dt1.Rows.Add(dr1);
                        dr1 = dt1.NewRow();
                        DepartTotalLocalAmt = 0;
                    }
                    dr1["DEPARTID"] = dr["DEPARTID"].ToString().Trim();
                    dr1["DEPARTNM"] = dr["DEPARTNM"].ToString().Trim();
                    dr1["COSTGRID"] = dr["COSTGRID"].ToString().Trim();
                    dr1["COSTGRNM"] = dr["COSTGRNM"].ToString().Trim();
                    dr1["VALUE"] = dr["VALUE"].ToString().Trim();
                    dr1["COMPANY_ID"] = dr["COMPANY_ID"].ToString().Trim();
                    dr1["COMPANY_NM"] = dr["COMPANY_NM"].ToString().Trim();
                    // A null SUM becomes an empty string through ToString and counts as 0;
                    // otherwise the trimmed text is parsed with the current culture. The same
                    // amount is then added to all three running sums.
                    double Amt = (dr["VALUE"] != null && dr["VALUE"].ToString().Trim() != "") ? Convert.ToDouble(dr["VALUE"].ToString().Trim()) : 0;
                    CompTotalLocalAmt += Amt;
                    TotCompTotalLocalAmt += Amt;
                    DepartTotalLocalAmt += Amt;

                    dt1.Rows.Add(dr1);
                    // Remembered for comparison with the next row; the totals for the last
                    // department and company are still open when the loop ends.
                    PrevDepartment = Department1;
                    CCParent1 = strCompid1;
                }
                // Closing totals are added only when the query returned rows, so an empty result
                // serializes to an empty array with no total rows.
                if (dt1.Rows.Count > 0)
                {
                    dr1 = dt1.NewRow();
                    dr1["COSTGRNM"] = "Department.Total";
                    dr1["VALUE"] = DepartTotalLocalAmt;
                    dr1["CLR"] = "bgcolor";
                    dt1.Rows.Add(dr1);
                    // Property.Total for the last company is written only if at least one company
                    // change occurred; with one company the grand total already equals that
                    // company's sum.
                    if (Subtotalshow == true)
                    {
                        dr1 = dt1.NewRow();
                        dr1["COSTGRNM"] = "Property.Total";
                        dr1["CLR"] = "bgcolor";
                        dr1["VALUE"] = CompTotalLocalAmt;
                        dt1.Rows.Add(dr1);
                    }
                    dr1 = dt1.NewRow();
                    dr1["COSTGRNM"] = "Gr.Total";
                    dr1["VALUE"] = TotCompTotalLocalAmt;
                    dr1["CLR"] = "bgcolor";
                    dt1.Rows.Add(dr1);
                }
                // Newtonsoft serializes the DataTable as an array of objects, one per row, keyed
                // by column name.
                strResJson = JsonConvert.SerializeObject(dt1);
            }
            catch (Exception ex)
            {
                // The exception message is logged to the database with this method's name and is
                // not rethrown. The method then returns strResJson as it stood before this call,
                // because the assignment above is the last step of the try block.
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialAnalysisController.fnGetParentCCDeptConsumtion",null,null,null,null,null);
            }
            return strResJson;
        }

        /// <summary>
        /// Same report as fnGetParentCCDeptConsumtion, but each detail row is one consuming store
        /// (COSTID, COSTNM) rather than a cost group. The cost-center-group join is therefore
        /// absent, and the total labels go into COSTNM.
        /// </summary>
        private string fnGetCCDeptConsumtion(Hashtable Param)
        {
            string strCompid = Param["COMPID"] == null ? "" : Param["COMPID"].ToString().Trim();
            string ProdCategory = Param["PROD_CAT"] == null ? "" : Param["PROD_CAT"].ToString().Trim();
            string Grp = Param["GROUP"] == null ? "" : Param["GROUP"].ToString().Trim();
            string CCParent = Param["PARENT"] == null ? "" : Param["PARENT"].ToString().Trim();
            string ProdMajGrp = Param["PROD_MAJ_GROUP"] == null ? "" : Param["PROD_MAJ_GROUP"].ToString().Trim();
            string ProdGrp = Param["PROD_GROUP"] == null ? "" : Param["PROD_GROUP"].ToString().Trim();
            string ProdSubGrp = Param["PROD_SUB_GROUP"] == null ? "" : Param["PROD_SUB_GROUP"].ToString().Trim();
            string Department = Param["DEPARTMENT"] == null ? "" : Param["DEPARTMENT"].ToString().Trim();
            string frmDt = Param["FROM_DT"] == null ? "" : Param["FROM_DT"].ToString().Trim().Replace("'", "''");
            string toDt = Param["TO_DT"] == null ? "" : Param["TO_DT"].ToString().Trim().Replace("'", "''");
            string ViewBasis = Param["BASIS"] == null ? "" : Param["BASIS"].ToString().Trim();
            string costid = Param["STORE"] == null ? "" : Param["STORE"].ToString().Trim();

            string strCompid1 = "";
            string CCParent1 = "";
            string Department1 = "";
            string PrevDepartment = "";
            double CompTotalLocalAmt = 0;
            double TotCompTotalLocalAmt = 0;
            double DepartTotalLocalAmt = 0;
            try
            {
                bool Subtotalshow = false;
                // The fixed conditions are the same as in the cost-group report; STORE_NM is taken
                // through MAX because only STORE_ID is in the GROUP BY.
                mSql = "SELECT IIF ( ISNULL(C.DEPART_ID,'')='', 'No Department',DP.DEPART_ID) AS DEPARTID, MAX(IIF (ISNULL(C.DEPART_ID,'')='', 'No Department',DP.DEPART_NM)) AS DEPARTNM, COMP.COMPANY_ID,COMP.COMPANY_NM," +
                        "   C.STORE_ID  AS COSTID,MAX(C.STORE_NM)  AS COSTNM ,SUM(LAND_VAL_BASE)  VALUE FROM STR_TRN_PROD A    INNER JOIN STR_TRN B ON A.COMPANY_ID=B.COMPANY_ID AND   A.STORE_ID=B.STORE_ID AND A.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND   AND A.STR_TRN_SNO=B.STR_TRN_SNO    INNER JOIN STR_STORE C ON C.COMPANY_ID=A.COMPANY_ID AND C.STORE_ID=A.COST_ID   " +
                        " LEFT OUTER  JOIN MST_PROD E ON E.COMPANY_ID=A.COMPANY_ID AND E.PROD_ID=A.PROD_ID   LEFT OUTER JOIN MST_UOM  U ON U.UOM_ID=A.UOM_ID      LEFT OUTER  JOIN MST_PROD_GROUP J ON J.COMPANY_ID=E.COMPANY_ID AND J.PROD_GR_ID=E.PROD_GR_ID     LEFT JOIN MST_COMPANY COMP ON COMP.COMPANY_ID = A.COMPANY_ID" +
                        "  LEFT OUTER  JOIN MST_PROD_category O ON O.COMPANY_ID=A.COMPANY_ID AND O.PROD_CAT_ID=A.PROD_CAT_ID     LEFT OUTER JOIN MST_DEPART DP ON DP.COMPANY_ID=C.COMPANY_ID AND DP.DEPART_ID=C.DEPART_ID " +
                        " WHERE   A.COMPANY_ID IN (" + fnSqlInList(strCompid) + ") and B.STATUS=5 AND b.recpt_issue_ind in ('I','J')  AND b.STOCK_POST_DT BETWEEN '" + frmDt + "' AND '" + toDt + "'" +
                        "   and C.APPL_GS_CAT IN('G','S')" +
                        "   AND ISNULL(A.BASE_STR_TRN_TY_ID,'')<>'I2'   ";
                if (costid != "" && costid != null)
                    mSql = mSql + " and a.store_id in (" + fnSqlInList(costid) + ") ";

                if (ViewBasis == "G")
                    mSql += " AND B.TRN_GS_CAT='G' ";
                else if (ViewBasis == "S")
                    mSql += " AND B.TRN_GS_CAT='S' ";

                if (CCParent != "" && CCParent != null)
                    mSql = mSql + " and a.cost_id in (select store_id from str_store where company_id IN (" + fnSqlInList(strCompid) + ") and cost_gr_id in (" + fnSqlInList(CCParent) + ")) ";

                if (Grp != "" && Grp != null)
                {
                    mSql = mSql + " and a.cost_id in (select store_id from aastrm0042 where company_id IN (" + fnSqlInList(strCompid) + ") and str_gr_id in (" + fnSqlInList(Grp) + ")) ";
                }

                if (Department != "" && Department != null)
                {
                    mSql = mSql + "and a.cost_id in (select STORE_ID from str_store where company_id IN (" + fnSqlInList(strCompid) + ") and depart_id in (" + fnSqlInList(Department) + "))";
                }

                if (ProdMajGrp != "" && ProdMajGrp != null)
                {
                    mSql = mSql + " and E.prod_gr_id in (select prod_gr_id from mst_prod_group where company_id IN (" + fnSqlInList(strCompid) + ") and maj_grp_id in (" + fnSqlInList(ProdMajGrp) + ") ) ";
                }
                if (ProdGrp != "" && ProdGrp != null)
                    mSql = mSql + " and E.prod_gr_id in (" + fnSqlInList(ProdGrp) + ") ";

                if (ProdCategory != "" && ProdCategory != null)
                    mSql = mSql + " and O.PROD_CAT_ID in (" + fnSqlInList(ProdCategory) + ") ";

                // Ordering by company, department name and store id gives the loop the same
                // neighbouring-row grouping as in the cost-group report.
                mSql += " GROUP BY IIF ( ISNULL(C.DEPART_ID,'')='', 'No Department',DP.DEPART_ID)," +
                        "C.STORE_ID, COMP.COMPANY_ID,COMP.COMPANY_NM " +
                        " ORDER BY  COMP.COMPANY_ID,DEPARTNM,COSTID ";
                DataTable dt = objCon.GetDatatable(mSql);
                DataTable dt1 = new DataTable();
                dt1.Columns.Add("DEPARTID");
                dt1.Columns.Add("DEPARTNM");
                dt1.Columns.Add("COSTID");
                dt1.Columns.Add("COSTNM");
                dt1.Columns.Add("VALUE");
                dt1.Columns.Add("CLR");
                dt1.Columns.Add("COMPANY_ID");
                dt1.Columns.Add("COMPANY_NM");

                DataRow dr1;
                // The subtotal pass matches the cost-group report except for the label column, so
                // a change to the total logic has to be made in both methods to keep the two
                // reports consistent.
                foreach (DataRow dr in dt.Rows)
                {
                    dr1 = dt1.NewRow();

                    Department1 = dr["DEPARTID"].ToString().Trim();
                    strCompid1 = dr["COMPANY_ID"].ToString().Trim();
                    if ((strCompid1 != CCParent1) && CCParent1 != "")
                    {
                        dr1["COSTNM"] = "Department.Total";
                        dr1["CLR"] = "bgcolor";
                        dr1["VALUE"] = DepartTotalLocalAmt;
                        dt1.Rows.Add(dr1);
                        dr1 = dt1.NewRow();
                        DepartTotalLocalAmt = 0;

                        dr1["COSTNM"] = "Property.Total";
                        dr1["CLR"] = "bgcolor";
                        dr1["VALUE"] = CompTotalLocalAmt;
                        dt1.Rows.Add(dr1);
                        dr1 = dt1.NewRow();
                        CompTotalLocalAmt = 0;
                        PrevDepartment = "";
                        Subtotalshow = true;
                    }
                    else if ((Department1 != PrevDepartment) && PrevDepartment != "")
                    {
                        dr1["COSTNM"] = "Department.Total";
                        dr1["CLR"] = "bgcolor";
                        dr1["VALUE"] = DepartTotalLocalAmt;
                        dt1.Rows.Add(dr1);
                        dr1 = dt1.NewRow();
                        DepartTotalLocalAmt = 0;
                    }
                    dr1["DEPARTID"] = dr["DEPARTID"].ToString().Trim();
                    dr1["DEPARTNM"] = dr["DEPARTNM"].ToString().Trim();
                    dr1["COSTID"] = dr["COSTID"].ToString().Trim();
                    dr1["COSTNM"] = dr["COSTNM"].ToString().Trim();
                    dr1["VALUE"] = dr["VALUE"].ToString().Trim();
                    dr1["COMPANY_ID"] = dr["COMPANY_ID"].ToString().Trim();
                    dr1["COMPANY_NM"] = dr["COMPANY_NM"].ToString().Trim();
                    // The amount is added to the grand, department and company sums; the order of
                    // the three additions does not affect the results.
                    double Amt = (dr["VALUE"] != null && dr["VALUE"].ToString().Trim() != "") ? Convert.ToDouble(dr["VALUE"].ToString().Trim()) : 0;
                    TotCompTotalLocalAmt += Amt;
                    DepartTotalLocalAmt += Amt;
                    CompTotalLocalAmt += Amt;

                    dt1.Rows.Add(dr1);
                    PrevDepartment = Department1;
                    CCParent1 = strCompid1;
                }
                // The closing rows follow the same rule as before: Department.Total always,
                // Property.Total only after a company change, then Gr.Total.
                if (dt1.Rows.Count > 0)
                {
                    dr1 = dt1.NewRow();
                    dr1["COSTNM"] = "Department.Total";
                    dr1["VALUE"] = DepartTotalLocalAmt;
                    dr1["CLR"] = "bgcolor";
                    dt1.Rows.Add(dr1);
                    if (Subtotalshow == true)
                    {
                        dr1 = dt1.NewRow();
                        dr1["COSTNM"] = "Property.Total";
                        dr1["CLR"] = "bgcolor";
                        dr1["VALUE"] = CompTotalLocalAmt;
                        dt1.Rows.Add(dr1);
                    }
                    dr1 = dt1.NewRow();
                    dr1["COSTNM"] = "Gr.Total";
                    dr1["VALUE"] = TotCompTotalLocalAmt;
                    dr1["CLR"] = "bgcolor";
                    dt1.Rows.Add(dr1);
                }
                strResJson = JsonConvert.SerializeObject(dt1);
            }
            catch (Exception ex)
            {
                // Logged under this method's name; as in the other report, the exception is not
                // rethrown and the earlier strResJson value is returned.
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialAnalysisController.fnGetCCDeptConsumtion",null,null,null,null,null);
            }
            return strResJson;
        }
    }
}
