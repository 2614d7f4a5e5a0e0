/*
 * Builds department-level material consumption reports and small name lookups for the material
 * analysis API, and returns each result as JSON text. The two report methods read filters from a
 * Hashtable and build a SQL query, passing every list filter through fnSqlList. They load the rows
 * through objCon.GetDatatable, then walk them in company and department order, inserting subtotal
 * rows and a grand total before serializing. The lookup methods search products or suppliers by a
 * name fragment and serialize the matching id and value pairs. Every method writes its query into
 * the shared mSql field and its output into strResJson, and logs exceptions to the database
 * through clsDbLog instead of throwing.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http;

using Newtonsoft.Json;
using MP_RPT_API.DAL;
using CommonFunction;




namespace MP_RPT_API.Controllers
{
    public partial class MaterialAnalysisController : ApiController
    {
        /// <summary>
        /// Returns JSON rows of issued value per company, department and product major group, with
        /// department, property and grand total rows placed between them. XCATHDNM labels the rows
        /// whose input item category is non-zero; the query merges those rows into one pseudo major
        /// group per department with id '***'. After an exception the method returns whatever
        /// strResJson already held, because the catch assigns nothing.
        /// </summary>
        private string fnGetMajorGroupDeptConsumtion(Hashtable Param, string XCATHDNM)
        {

            // Each filter becomes an empty string when its key is absent, and an empty filter adds
            // no clause. COMPID differs: it always feeds the company IN list.
            string COMP_ID = Param["COMPID"] == null ? "" : Param["COMPID"].ToString().Trim();
            string PROD_CAT = Param["PROD_CAT"] == null ? "" : Param["PROD_CAT"].ToString().Trim();
            string GROUP = Param["GROUP"] == null ? "" : Param["GROUP"].ToString().Trim();
            string PARENT = Param["PARENT"] == null ? "" : Param["PARENT"].ToString().Trim();
            string PROD_MAJ_GROUP = Param["PROD_MAJ_GROUP"] == null ? "" : Param["PROD_MAJ_GROUP"].ToString().Trim();
            string PROD_GROUP = Param["PROD_GROUP"] == null ? "" : Param["PROD_GROUP"].ToString().Trim();
            string PROD_SUB_GROUP = Param["PROD_SUB_GROUP"] == null ? "" : Param["PROD_SUB_GROUP"].ToString().Trim();
            string DEPARTMENT = Param["DEPARTMENT"] == null ? "" : Param["DEPARTMENT"].ToString().Trim();
            string FROM_DT = Param["FROM_DT"] == null ? "" : Param["FROM_DT"].ToString().Trim();
            string TO_DT = Param["TO_DT"] == null ? "" : Param["TO_DT"].ToString().Trim();
            string BASIS = Param["BASIS"] == null ? "" : Param["BASIS"].ToString().Trim();
            string STORE = Param["STORE"] == null ? "" : Param["STORE"].ToString().Trim();
            // co and dpttot hold the company and department of the previous row for the
            // control-break loop. comtotamt, depttotamt and propgrtotamt hold the running
            // per-company, per-department and overall sums.
            string co = "";
            string ncoy = "";
            string comtot = "";
            string dpttot = "";
            double comtotamt = 0;
            double propgrtotamt = 0;
            double depttotamt = 0;

            try
            {
                if (XCATHDNM == null || XCATHDNM == "")
                    XCATHDNM = "Product Category";
                // This flag is set once a company change has been seen. The closing Property.Total
                // row is therefore written only when the result spans two or more companies.
                bool comtotchk = false;

                mSql = "SELECT ISNULL(A.INP_ITEM_CAT,0) AS INPITEMMCAT, IIF ( ISNULL(C.DEPART_ID,'')='', 'No Department',DP.DEPART_ID) AS DEPARTID, COMP.COMPANY_ID,COMP.COMPANY_NM,    MAX(IIF (ISNULL(C.DEPART_ID,'')='', 'No Department',DP.DEPART_NM)) AS DEPARTNM,   CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN ISNULL(MG.MAJ_GRP_ID,0) ELSE '***' END AS MAJGRPID,  MAX(CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN ISNULL(MG.MAJ_GRP_NM,'No Major Group') ELSE '" + XCATHDNM.Replace("'", "''") + "'  END)  AS MAJGRPNM ,    SUM(LAND_VAL_BASE)  VALUE FROM STR_TRN_PROD A    INNER JOIN STR_TRN B ON A.COMPANY_ID=B.COMPANY_ID AND   A.STORE_ID=B.STORE_ID AND A.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND   AND A.STR_TRN_SNO=B.STR_TRN_SNO    INNER JOIN STR_STORE C ON C.COMPANY_ID=A.COMPANY_ID AND C.STORE_ID=A.COST_ID    LEFT OUTER  JOIN MST_PROD E ON E.COMPANY_ID=A.COMPANY_ID AND E.PROD_ID=A.PROD_ID   LEFT OUTER JOIN MST_UOM  U ON U.UOM_ID=A.UOM_ID     LEFT OUTER  JOIN MST_PROD_GROUP J ON J.COMPANY_ID=E.COMPANY_ID AND J.PROD_GR_ID=E.PROD_GR_ID     LEFT JOIN MST_COMPANY COMP ON COMP.COMPANY_ID = A.COMPANY_ID  LEFT OUTER  JOIN AAMSTM0061 MG ON MG.COMPANY_ID=J.COMPANY_ID AND MG.MAJ_GRP_ID=J.MAJ_GRP_ID  LEFT OUTER  JOIN MST_PROD_category O ON O.COMPANY_ID=A.COMPANY_ID AND O.PROD_CAT_ID=A.PROD_CAT_ID     LEFT OUTER JOIN MST_DEPART DP ON DP.COMPANY_ID=C.COMPANY_ID AND DP.DEPART_ID=C.DEPART_ID  WHERE A.COMPANY_ID IN (" + fnSqlList(COMP_ID) + ") and B.STATUS=5 AND " +
                "b.recpt_issue_ind in ('I','J')  AND b.STOCK_POST_DT BETWEEN '" + FROM_DT.Replace("'", "''") + "' AND '" + TO_DT.Replace("'", "''") + "'   and C.APPL_GS_CAT IN('G','S')   AND ISNULL(A.BASE_STR_TRN_TY_ID,'')<>'I2'  ";

                // STORE narrows the issuing store. The PARENT, GROUP and DEPARTMENT filters below
                // narrow the consuming cost store (cost_id) instead.
                if (STORE != "" && STORE != null)                  
                mSql = mSql + " and a.store_id in (" + fnSqlList(STORE) + ") ";

                // Any BASIS other than G or S keeps both transaction categories.
                if (BASIS == "G")
                    mSql += " AND B.TRN_GS_CAT='G' ";
                else if (BASIS == "S")
                    mSql += " AND B.TRN_GS_CAT='S' ";

                if (PARENT != "" && PARENT != null)
                    mSql = mSql + " and a.cost_id in (select store_id from str_store where company_id IN ("+ fnSqlList(COMP_ID) + ") and cost_gr_id in (" + fnSqlList(PARENT) + ")) ";

                if (GROUP != "" && GROUP != null)
                    mSql = mSql + " and a.cost_id in (select store_id from aastrm0042 where company_id IN (" + fnSqlList(COMP_ID) + ") and str_gr_id in (" + fnSqlList(GROUP) + ")) ";

                if (DEPARTMENT != "" && DEPARTMENT != null)
                     mSql = mSql + "and a.cost_id in (select STORE_ID from str_store where company_id IN  (" + fnSqlList(COMP_ID) + ") and depart_id in (" + fnSqlList(DEPARTMENT) + "))";

                // A major group is matched through membership of the product's group in
                // mst_prod_group, not through a column on the product itself.
                if (PROD_MAJ_GROUP != "" && PROD_MAJ_GROUP != null)
                    mSql = mSql + " and E.prod_gr_id in (select prod_gr_id from mst_prod_group where company_id IN (" + fnSqlList(COMP_ID) + ") and maj_grp_id in (" + fnSqlList(PROD_MAJ_GROUP) + ") ) ";

                if (PROD_GROUP != "" && PROD_GROUP != null)
                    mSql = mSql + " and E.prod_gr_id in (" + fnSqlList(PROD_GROUP) + ") ";

                if (PROD_CAT != "" && PROD_CAT != null)
                    mSql = mSql + " and O.PROD_CAT_ID in (" + fnSqlList(PROD_CAT) + ") ";

                // The loop below depends on this ORDER BY, because it finds subtotal boundaries
                // only by comparing each row with the previous one. Rows of one company or
                // department that were not adjacent would produce split, repeated totals.
                mSql += "GROUP BY ISNULL(A.INP_ITEM_CAT,0),IIF ( ISNULL(C.DEPART_ID,'')='', 'No Department',DP.DEPART_ID),  CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN ISNULL(MG.MAJ_GRP_ID,0) ELSE '***' END , COMP.COMPANY_ID,COMP.COMPANY_NM  ORDER BY COMP.COMPANY_ID,DEPARTID,INPITEMMCAT,MAJGRPID";


                DataTable dt1 = objCon.GetDatatable(mSql);

                // Columns added by name alone are string typed, so the numeric totals stored in
                // VALUE become text. CLR is set only on total rows, which leave the id and company
                // columns empty.
                DataTable dt2 = new DataTable();
                dt2.Columns.Add("INPITEMMCAT");
                dt2.Columns.Add("DEPARTID");
                dt2.Columns.Add("DEPARTNM");
                dt2.Columns.Add("MAJGRPID");
                dt2.Columns.Add("MAJGRPNM");
                dt2.Columns.Add("VALUE");
                dt2.Columns.Add("CLR");
                dt2.Columns.Add("COMPANY_ID");
                dt2.Columns.Add("COMPANY_NM");

                DataRow dr2;

                foreach (DataRow drow in dt1.Rows)
                {
                    dr2 = dt2.NewRow();
                    comtot = drow["DEPARTID"].ToString().Trim();
                    ncoy = drow["COMPANY_ID"].ToString().Trim();

                    // A company change closes both the open department and the company. dpttot is
                    // then cleared so the department check below does not fire again for this row
                    // and add a second, zero-valued Department.Total.
                    if (ncoy != co && co != "")
                    {
                        dr2["MAJGRPNM"] = "Department.Total";
                        dr2["CLR"] = "bgcolor";
                        dr2["VALUE"] = depttotamt;
                        dt2.Rows.Add(dr2);
                        dr2 = dt2.NewRow();
                        depttotamt = 0;

                        dr2["MAJGRPNM"] = "Property.Total";
                        dr2["CLR"] = "bgcolor";
                        dr2["VALUE"] = comtotamt;
                        dt2.Rows.Add(dr2);
                        dr2 = dt2.NewRow();
                        comtotamt = 0;
                        dpttot = "";
                        comtotchk = true;
                    }

                    // A department change within the same company closes only the department sum.
                    if (comtot != dpttot && dpttot != "")
                    {
                        dr2["MAJGRPNM"] = "Department.Total";
                        dr2["CLR"] = "bgcolor";
                        dr2["VALUE"] = depttotamt;
                        dt2.Rows.Add(dr2);
                        dr2 = dt2.NewRow();
                        depttotamt = 0;
                    }

                    dr2["INPITEMMCAT"] = drow["INPITEMMCAT"].ToString().Trim();
                    dr2["DEPARTID"] = drow["DEPARTID"].ToString().Trim();
                    dr2["DEPARTNM"] = drow["DEPARTNM"].ToString().Trim();
                    dr2["MAJGRPID"] = drow["MAJGRPID"].ToString().Trim();
                    dr2["MAJGRPNM"] = drow["MAJGRPNM"].ToString().Trim();
                    dr2["VALUE"] = drow["VALUE"].ToString().Trim();
                    dr2["COMPANY_ID"] = drow["COMPANY_ID"].ToString().Trim();
                    dr2["COMPANY_NM"] = drow["COMPANY_NM"].ToString().Trim();
                    // A DBNull VALUE prints as an empty string, so a missing sum counts as zero.
                    double dec = drow["VALUE"] == null || drow["VALUE"].ToString().Trim() == "" ? 0 : Convert.ToDouble(drow["VALUE"].ToString().Trim());

                    propgrtotamt += dec;
                    depttotamt += dec;
                    comtotamt += dec;

                    dt2.Rows.Add(dr2);
                    // These values are remembered so the next row can detect a boundary.
                    dpttot = comtot;
                    co = ncoy;

                }

                // Trace with rows C1/D1 10, C1/D1 20, C1/D2 5, C2/D1 7. The loop outputs 10, 20,
                // Department.Total 30, 5, Department.Total 5, Property.Total 35, 7. This block
                // then adds Department.Total 7, Property.Total 7 and Gr.Total 42. With a single
                // company no Property.Total row appears at all.
                if (dt2.Rows.Count > 0)
                {
                    // The last department is still open when the loop ends, so its total is always
                    // written here.
                    dr2 = dt2.NewRow();
                    dr2["MAJGRPNM"] = "Department.Total";
                    dr2["VALUE"] = depttotamt;
                    dr2["CLR"] = "bgcolor";
                    dt2.Rows.Add(dr2);

                    if (comtotchk)
                    {
                        dr2 = dt2.NewRow();
                        dr2["MAJGRPNM"] = "Property.Total";
                        dr2["CLR"] = "bgcolor";
                        dr2["VALUE"] = comtotamt;
                        dt2.Rows.Add(dr2);
                    }

                    dr2 = dt2.NewRow();
                    dr2["MAJGRPNM"] = "Gr.Total";
                    dr2["VALUE"] = propgrtotamt;
                    dr2["CLR"] = "bgcolor";
                    dt2.Rows.Add(dr2);
                }

                // A DataTable serializes as an array of objects keyed by column name.
                strResJson = JsonConvert.SerializeObject(dt2);
            }
            catch (Exception ex)
            { clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialAnalysisController.fnGetMajorGroupDeptConsumtion", null, null, null, null, null); }


            return strResJson;
        }

        /// <summary>
        /// Returns JSON rows of issued value per company and department. Each detail row already is
        /// a department, so only Property.Total rows at company changes and a final Gr.Total are
        /// added. After an exception it returns the JSON string "FAILED".
        /// </summary>
        private string fnGetDepConsumption(Hashtable Param)
        {

            string COMP_ID = Param["COMPID"] == null ? "" : Param["COMPID"].ToString().Trim();
            string PROD_CAT = Param["PROD_CAT"] == null ? "" : Param["PROD_CAT"].ToString().Trim();
            string GROUP = Param["GROUP"] == null ? "" : Param["GROUP"].ToString().Trim();
            string PARENT = Param["PARENT"] == null ? "" : Param["PARENT"].ToString().Trim();
            string PROD_MAJ_GROUP = Param["PROD_MAJ_GROUP"] == null ? "" : Param["PROD_MAJ_GROUP"].ToString().Trim();
            string PROD_GROUP = Param["PROD_GROUP"] == null ? "" : Param["PROD_GROUP"].ToString().Trim();
            string PROD_SUB_GROUP = Param["PROD_SUB_GROUP"] == null ? "" : Param["PROD_SUB_GROUP"].ToString().Trim();
            string DEPARTMENT = Param["DEPARTMENT"] == null ? "" : Param["DEPARTMENT"].ToString().Trim();
            string FROM_DT = Param["FROM_DT"] == null ? "" : Param["FROM_DT"].ToString().Trim();
            string TO_DT = Param["TO_DT"] == null ? "" : Param["TO_DT"].ToString().Trim();
            string BASIS = Param["BASIS"] == null ? "" : Param["BASIS"].ToString().Trim();
            string STORE = Param["STORE"] == null ? "" : Param["STORE"].ToString().Trim();
            string co = "";
            string ncoy = "";
            string comtot = "";
            string dpttot = "";
            double comtotamt = 0;
            double propgrtotamt = 0;
            double depttotamt = 0;
                                                

            try
            {
                bool comtotchk = false;

                // Uses the same selection as the major-group report, but inner joins
                // STR_TRN_TYPE_V2, which drops transactions whose type has no row there. It also
                // groups only by department and company.
                mSql = "SELECT IIF ( ISNULL(C.DEPART_ID,'')='', 'No Department',DP.DEPART_ID) AS DEPARTID,MAX(IIF (ISNULL(C.DEPART_ID,'')='', 'No Department',DP.DEPART_NM)) AS DEPARTNM, COMP.COMPANY_ID,COMP.COMPANY_NM,   SUM(LAND_VAL_BASE)  VALUE FROM STR_TRN_PROD A    INNER JOIN STR_TRN B ON A.COMPANY_ID=B.COMPANY_ID AND   A.STORE_ID=B.STORE_ID AND A.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND   AND A.STR_TRN_SNO=B.STR_TRN_SNO    INNER JOIN STR_STORE C ON C.COMPANY_ID=A.COMPANY_ID AND C.STORE_ID=A.COST_ID    INNER JOIN STR_TRN_TYPE_V2 H ON H.COMPANY_ID=B.COMPANY_ID AND H.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND and H.str_trn_ty_id=B.Str_trn_ty_id     LEFT  JOIN STR_COST_CENTER_GROUP D ON D.COMPANY_ID=C.COMPANY_ID AND D.COST_GR_ID=C.COST_GR_ID  LEFT JOIN MST_COMPANY COMP ON COMP.COMPANY_ID = A.COMPANY_ID  LEFT OUTER  JOIN MST_PROD E ON E.COMPANY_ID=A.COMPANY_ID AND E.PROD_ID=A.PROD_ID   LEFT OUTER JOIN MST_UOM  U ON U.UOM_ID=A.UOM_ID     LEFT OUTER  JOIN MST_PROD_GROUP J ON J.COMPANY_ID=E.COMPANY_ID AND J.PROD_GR_ID=E.PROD_GR_ID     LEFT OUTER  JOIN MST_PROD_category O ON O.COMPANY_ID=A.COMPANY_ID AND O.PROD_CAT_ID=A.PROD_CAT_ID     LEFT OUTER JOIN MST_DEPART DP ON DP.COMPANY_ID=C.COMPANY_ID AND DP.DEPART_ID=C.DEPART_ID  WHERE   A.COMPANY_ID IN (" + fnSqlList(COMP_ID) + ") and B.STATUS=5 AND b.recpt_issue_ind in ('I','J')  AND b.STOCK_POST_DT BETWEEN '" + FROM_DT.Replace("'", "''") + "' AND '" + TO_DT.Replace("'", "''") + "'   and C.APPL_GS_CAT IN('G','S')   AND ISNULL(A.BASE_STR_TRN_TY_ID,'')<>'I2'   ";

                if (STORE != "" && STORE != null)
                    mSql = mSql + " and a.store_id in (" + fnSqlList(STORE) + ") ";


                if (BASIS == "G")
                    mSql += " AND B.TRN_GS_CAT='G' ";
                else if (BASIS == "S")
                    mSql += " AND B.TRN_GS_CAT='S' ";


                if (PARENT != "" && PARENT != null)
                    mSql = mSql + " and a.cost_id in (select store_id from str_store where company_id IN ("+fnSqlList(COMP_ID) + ") and cost_gr_id in (" + fnSqlList(PARENT) + ")) ";

                if (GROUP != "" && GROUP != null)
                    mSql = mSql + " and a.cost_id in (select store_id from aastrm0042 where company_id IN (" + fnSqlList(COMP_ID) + ") and str_gr_id in (" + fnSqlList(GROUP) + ")) ";

                if (DEPARTMENT != "" && DEPARTMENT != null)
                     mSql = mSql + "and a.cost_id in (select STORE_ID from str_store where company_id IN (" + fnSqlList(COMP_ID) + ") and depart_id in (" + fnSqlList(DEPARTMENT) + "))";

                if (PROD_MAJ_GROUP != "" && PROD_MAJ_GROUP != null)
                    mSql = mSql + " and E.prod_gr_id in (select prod_gr_id from mst_prod_group where company_id IN (" + fnSqlList(COMP_ID) + ") and maj_grp_id in (" + fnSqlList(PROD_MAJ_GROUP) + ") ) ";

                if (PROD_GROUP != "" && PROD_GROUP != null)
                    mSql = mSql + " and E.prod_gr_id in (" + fnSqlList(PROD_GROUP) + ") ";

                if (PROD_CAT != "" && PROD_CAT != null)
                    mSql = mSql + " and O.PROD_CAT_ID in (" + fnSqlList(PROD_CAT) + ") ";

                // Rows are sorted by department name within each company. The loop needs only
                // company adjacency to place its Property.Total rows.
                mSql += " GROUP BY IIF ( ISNULL(C.DEPART_ID,'')='', 'No Department',DP.DEPART_ID),COMP.COMPANY_ID,COMP.COMPANY_NM ORDER BY COMP.COMPANY_ID,DEPARTNM ";


                DataTable dt1 = objCon.GetDatatable(mSql);

                DataTable dt2 = new DataTable();
                dt2.Columns.Add("DEPARTID");
                dt2.Columns.Add("DEPARTNM");
                dt2.Columns.Add("VALUE");
                dt2.Columns.Add("CLR");
                dt2.Columns.Add("COMPANY_ID");
                dt2.Columns.Add("COMPANY_NM");

                DataRow dr2;

                foreach (DataRow drow in dt1.Rows)
                {
                    dr2 = dt2.NewRow();
                    comtot = drow["DEPARTID"].ToString().Trim();
                    ncoy = drow["COMPANY_ID"].ToString().Trim();





                    // The finished company's Property.Total goes before the new company's first
                    // row. comtotchk again limits the final Property.Total to results with more
                    // than one company.
                    if (ncoy != co && co != "")
                    {
                        dr2["DEPARTNM"] = "Property.Total";
                        dr2["VALUE"] = comtotamt;
                        dr2["CLR"] = "bgcolor";
                        dt2.Rows.Add(dr2);
                        dr2 = dt2.NewRow();
                        comtotamt = 0;
                        comtotchk = true;
                    }

                    dr2["DEPARTID"] = drow["DEPARTID"].ToString().Trim();
                    dr2["DEPARTNM"] = drow["DEPARTNM"].ToString().Trim();
                    dr2["VALUE"] = drow["VALUE"].ToString().Trim();
                    dr2["COMPANY_ID"] = drow["COMPANY_ID"].ToString().Trim();
                    dr2["COMPANY_NM"] = drow["COMPANY_NM"].ToString().Trim();


                    double dec = drow["VALUE"] == null || drow["VALUE"].ToString().Trim() == "" ? 0 : Convert.ToDouble(drow["VALUE"].ToString().Trim());

                    // depttotamt is never reset in this method, so it ends as the sum of all rows
                    // and becomes Gr.Total.
                    depttotamt += dec;
                    comtotamt += dec;

                    dt2.Rows.Add(dr2);
                    dpttot = comtot;
                    co = ncoy;

                    

                }

                // Trace with rows C1/D1 10, C1/D2 5, C2/D1 7. The output is 10, 5, Property.Total
                // 15, 7, then Property.Total 7 and Gr.Total 22 from this block.
                if (dt2.Rows.Count > 0)
                {
                    if (comtotchk)
                    {
                        dr2 = dt2.NewRow();
                        dr2["DEPARTNM"] = "Property.Total";
                        dr2["VALUE"] = comtotamt;
                        dr2["CLR"] = "bgcolor";
                        dt2.Rows.Add(dr2);
                    }

                    dr2 = dt2.NewRow();
                    dr2["DEPARTNM"] = "Gr.Total";
                    dr2["VALUE"] = depttotamt;
                    dr2["CLR"] = "bgcolor";
                    dt2.Rows.Add(dr2);
                }

                

                strResJson = JsonConvert.SerializeObject(dt2);
            }
            catch (Exception ex)
            {
                // Serializing a plain string yields a quoted JSON string, not an array, so callers
                // see a different shape on failure.
                strResJson = JsonConvert.SerializeObject("FAILED");

            clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialAnalysisController.fnGetDepConsumption",null,null,null,null,null); }


            return strResJson;
        }

        /// <summary>
        /// Splits the value on '/', reverses its first three parts and joins them with no
        /// separator, so "a/b/c" becomes "cba". Fewer than three parts makes the index access
        /// throw, parts past the third are dropped, and a null input throws on Split.
        /// </summary>
        public string fnDATEFORMAT(string dat)
        {
            string ret = string.Empty;
            string[] vardat = dat.Split('/');
            ret = vardat[2] + vardat[1] + vardat[0];
            return ret;
        }

        /// <summary>
        /// Turns a comma-separated list into the body of a SQL IN list. Each item is trimmed of
        /// spaces and surrounding single quotes, any quote left inside is doubled, and the item is
        /// wrapped in quotes. For example, " A,'B',C'D" becomes 'A','B','C''D'. A null list throws,
        /// which the callers here avoid by defaulting missing parameters to an empty string.
        /// </summary>
        private static string fnSqlList(string list)
        {
            return string.Join(",", list.Split(',').Select(s => "'" + s.Trim().Trim('\'').Replace("'", "''") + "'"));
        }

        /// <summary>
        /// Returns id and value pairs for products whose two trimmed name parts, joined by one
        /// space, contain PROD_NM. Results are limited to SALE_IND 2 and rows where NA1 is null,
        /// and are ordered by the joined name.
        /// </summary>
        private string fnGetItemPOItemQuery(Hashtable Param)
        {
            string COMPID = Param["COMPID"] == null ? "" : Param["COMPID"].ToString().Trim();
            string PROD_NM = Param["PROD_NM"] == null ? "" : Param["PROD_NM"].ToString().Trim();
            

            try
            {
                // Quotes in PROD_NM are doubled, but % and _ in it still act as LIKE wildcards.
                mSql = "SELECT RTRIM(PROD_ID) AS id ,CONCAT(LTRIM(RTRIM(PROD_NM1)),' ',LTRIM(RTRIM(PROD_NM2))) AS 'value' FROM MST_PROD  WHERE COMPANY_ID IN (" + fnSqlList(COMPID) + ") AND " +
                       "SALE_IND = 2 AND " +
                       " (NA1 IS NULL) AND " +
                       "CONCAT(LTRIM(RTRIM(PROD_NM1)),' ',LTRIM(RTRIM(PROD_NM2))) LIKE '%" + PROD_NM.Replace("'", "''") + "%' ORDER BY value ASC";
                
                DataTable dtSldq = objCon.GetDatatable(mSql);
                // On success this is a JSON array of objects with id and value properties. After
                // an exception the previous strResJson is returned.
                strResJson = JsonConvert.SerializeObject(dtSldq);
            }
            catch (Exception ex)
            { clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialAnalysisController.PrcfnPropertyLoad", null, null, null, null, null); }


            return strResJson;
        }

        /// <summary>
        /// Returns id and value pairs of suppliers (PARTY_TY_ID 'S') in the given companies whose
        /// name contains PARTY_NM, ordered by name.
        /// </summary>
        private string fnGetSupplierPoItemQuery(Hashtable Param)
        {
            string COMPID = Param["COMPID"] == null ? "" : Param["COMPID"].ToString().Trim();
            string PARTY_NM = Param["PARTY_NM"] == null ? "" : Param["PARTY_NM"].ToString().Trim();
            
            try
            {
                // As in the product lookup, doubled quotes keep PARTY_NM inside the string
                // literal, while % and _ stay wildcards.
                mSql = "SELECT RTRIM(PARTY_ID) AS id , RTRIM(PARTY_NM) AS value FROM MST_PARTY WHERE PARTY_TY_ID = 'S' AND COMPANY_ID IN (" + fnSqlList(COMPID) + ") AND PARTY_NM LIKE '%" + PARTY_NM.Replace("'", "''") + "%' ORDER BY PARTY_NM ";

                DataTable dtSldq = objCon.GetDatatable(mSql);
                // After an exception nothing is assigned here, so the method returns whatever
                // strResJson already held.
                strResJson = JsonConvert.SerializeObject(dtSldq);
            }
            catch (Exception ex)
            { clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialAnalysisController.fnGetSupplier", null, null, null, null, null); }


            return strResJson;
        }

    }
}
