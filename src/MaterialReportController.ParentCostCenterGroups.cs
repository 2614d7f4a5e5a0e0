using System;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using MP_RPT_API.DAL;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using System.Collections;
using CommonFunction;

namespace MP_RPT_API.Controllers
{
    public partial class MaterialReportController : ApiController
    {  
        /// <summary>
        /// Builds the major-group report: one row per company, parent cost centre, item category
        /// and major group, with total rows between groups. XCATHDNM is the label shown for rows
        /// whose item category is not 0.
        /// </summary>
        private string fnGetParentCostCenterMajorGroup(Hashtable Param, string XCATHDNM)
        {
            // A key missing from Param becomes an empty string, and an empty filter value adds no
            // condition to the query below.
            string COMPANY_ID = Param["COMPID"] == null ? "" : Param["COMPID"].ToString().Trim();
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

            // PARENTCCREF and PARENTCCREF1 hold the company and parent cost centre of the previous
            // row; empty means there is no previous row yet, so the first row never emits a total.
            string PARENTCCID = "";
            string PARENTCCID1 = "";
            string PARENTCCREF = "";
            string PARENTCCREF1 = "";
            string MJGROUP = "";
            string MAJORGRPREF = "";
            // parentot sums the current parent cost centre, propertot the current company and
            // grantot every row; each is reset only at its own break.
            double partot = 0;
            double grantot = 0;
            double parentot = 0;
            double propertot = 0;

            try
            {
                // This fallback label is used in MAJORGROUP for every non-zero item category; its
                // quotes are doubled before it is spliced into the SQL text.
                if (XCATHDNM == null || XCATHDNM == "")
                    XCATHDNM = "Product Category";

                // COMPANY_ID is wrapped in quotes so that a value such as C1','C2 is checked as
                // the list 'C1','C2', the same shape it takes inside IN ('...') below. A failed
                // check throws ArgumentException, the catch logs it, and no query runs.
                fnCheckSqlList("'" + COMPANY_ID + "'");
                fnCheckSqlList(STORE);
                fnCheckSqlList(PARENT);
                fnCheckSqlList(GROUP);
                fnCheckSqlList(PROD_MAJ_GROUP);
                fnCheckSqlList(PROD_GROUP);
                fnCheckSqlList(PROD_SUB_GROUP);
                fnCheckSqlList(DEPARTMENT);
                fnCheckSqlList(PROD_CAT);

                // PCCID is the store's cost centre group when it has one, else the cost id itself.
                // Category 0 rows are keyed by major group, while every other category becomes
                // '***' with the XCATHDNM label, so each non-zero category folds into one row per
                // parent cost centre. The dates are spliced as text with quotes doubled, and
                // BETWEEN includes both end dates.
                mSql = "SELECT ISNULL(A.INP_ITEM_CAT,0) AS INPITEMMCAT, IIF ( ISNULL(C.COST_GR_ID,'')='', A.COST_ID,CG.COST_GR_ID) AS PCCID"+
                ",COMP.COMPANY_ID,COMP.COMPANY_NM,"+
                "  MAX(IIF (ISNULL(C.COST_GR_ID,'')='', C.STORE_NM,CG.COST_GR_NM)) AS PARENTCCSTORE,"+
                " CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN MG.MAJ_GRP_ID ELSE '***' END AS MGRPID,"+
                " MAX(CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN MG.MAJ_GRP_NM ELSE '" + XCATHDNM.Replace("'", "''") + "'" +
                " END)"+
                "  AS MAJORGROUP ,"+
                " MAX(C.CA8) AS CCSTRSHRT,SUM(LAND_VAL_BASE)  VALUE"+
                " FROM STR_TRN_PROD A"+
                " INNER JOIN STR_TRN B"+
                " ON A.COMPANY_ID=B.COMPANY_ID AND "+
                "  A.STORE_ID=B.STORE_ID AND A.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND" +
                "  AND A.STR_TRN_SNO=B.STR_TRN_SNO"+
                " INNER JOIN STR_STORE C ON C.COMPANY_ID=A.COMPANY_ID AND C.STORE_ID=A.COST_ID"+
                " INNER JOIN STR_TRN_TYPE_V2 H ON H.COMPANY_ID=B.COMPANY_ID AND H.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND " +
                " and H.str_trn_ty_id=B.Str_trn_ty_id " +
                " LEFT OUTER "+
                " JOIN MST_PROD E ON E.COMPANY_ID=A.COMPANY_ID AND E.PROD_ID=A.PROD_ID"+
                " LEFT JOIN MST_COMPANY COMP ON COMP.COMPANY_ID = A.COMPANY_ID" +
                " LEFT OUTER "+
                " JOIN MST_PROD_GROUP J ON J.COMPANY_ID=E.COMPANY_ID AND J.PROD_GR_ID=E.PROD_GR_ID"+
                " LEFT OUTER JOIN"+
                "	AAMSTM0061"+
                "	MG ON MG.COMPANY_ID=J.COMPANY_ID AND MG.MAJ_GRP_ID=J.MAJ_GRP_ID"+
                " LEFT OUTER "+
                " JOIN MST_PROD_category O ON O.COMPANY_ID=A.COMPANY_ID AND O.PROD_CAT_ID=A.PROD_CAT_ID"+
                " LEFT OUTER JOIN STR_COST_CENTER_GROUP CG ON CG.COMPANY_ID=C.COMPANY_ID AND CG.COST_GR_ID=C.COST_GR_ID"+
                " WHERE "+
                "  A.COMPANY_ID IN ('"+COMPANY_ID+"')" +
                " and B.STATUS=5 AND b.recpt_issue_ind in ('I','J')" +
                " AND b.STOCK_POST_DT BETWEEN '" + FROM_DT.Replace("'", "''") + "' AND '" + TO_DT.Replace("'", "''") + "'" +
                "  and C.APPL_GS_CAT IN('G','S') "+
                "  AND ISNULL(A.BASE_STR_TRN_TY_ID,'')<>'I2' ";

                // The list filters are inserted exactly as given; each one has already passed
                // fnCheckSqlList above.
                if (STORE != "" && STORE != null) mSql = mSql + " and a.store_id in (" + STORE + ") ";

                // BASIS G or S keeps only that TRN_GS_CAT; any other value, including empty, keeps
                // both.
                if (BASIS == "G")
                    mSql += " AND B.TRN_GS_CAT='G' ";
                else if (BASIS == "S")
                    mSql += " AND B.TRN_GS_CAT='S' ";
                // PARENT matches cost centre group ids, GROUP matches store groups in aastrm0042
                // and DEPARTMENT matches depart_id. Each resolves to A.COST_ID through a subquery
                // limited to the same companies.
                if (PARENT != "" && PARENT != null) mSql = mSql + " and a.cost_id in (select store_id from str_store where company_id IN ('" + COMPANY_ID + "') and cost_gr_id in (" + PARENT + ")) ";
                if (GROUP != "" && GROUP != null) mSql = mSql + " and a.cost_id in (select store_id from aastrm0042 where company_id IN ('" + COMPANY_ID + "') and str_gr_id in (" + GROUP + ")) ";
                if (PROD_MAJ_GROUP != "" && PROD_MAJ_GROUP != null) mSql = mSql + " and E.prod_gr_id in (select prod_gr_id from mst_prod_group where company_id IN ('" + COMPANY_ID + "') and maj_grp_id in (" + PROD_MAJ_GROUP + ") ) ";
                if (PROD_GROUP != "" && PROD_GROUP != null) mSql = mSql + " and E.prod_gr_id in (" + PROD_GROUP + ") ";
                // Each PROD_SUB_GROUP entry must be a sub-group and its group joined by a dash,
                // e.g. 'S1-G1', to match E.prod_sub_gr_id+'-'+E.prod_gr_id.
                if (PROD_SUB_GROUP != "" && PROD_SUB_GROUP != null) mSql = mSql + " and E.prod_sub_gr_id +'-'+E.prod_gr_id in (" + PROD_SUB_GROUP + ") ";
                // PRODUCT is a single id rather than a list, so it is quoted here with quotes
                // doubled instead of going through fnCheckSqlList.
                if (PRODUCT != "" && PRODUCT != null) mSql = mSql + "and E.prod_id='" + PRODUCT.Replace("'", "''") + "' ";
                if (DEPARTMENT != "" && DEPARTMENT != null) mSql = mSql + "and a.cost_id in (select STORE_ID from str_store where company_id IN ('" + COMPANY_ID + "') and depart_id in (" + DEPARTMENT + "))";
                if (PROD_CAT != "" && PROD_CAT != null) mSql = mSql + " and O.PROD_CAT_ID in (" + PROD_CAT + ") ";

                // The GROUP BY repeats the SELECT expressions for PCCID and MGRPID. The ORDER BY
                // must keep company first and PCCID second, because the loop emits a total
                // whenever either one differs from the previous row; other orderings would split
                // one group's total into several.
                mSql += " GROUP BY ISNULL(A.INP_ITEM_CAT,0),IIF ( ISNULL(C.COST_GR_ID,'')='', A.COST_ID,CG.COST_GR_ID),CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN MG.MAJ_GRP_ID ELSE '***' END ,COMP.COMPANY_ID,COMP.COMPANY_NM";
                mSql += "  ORDER BY COMP.COMPANY_ID,PCCID,INPITEMMCAT,MGRPID";

                DataTable data = objCon.GetDatatable(mSql);

                // Columns added by name only are string typed, so the double totals assigned below
                // are stored as text. CLR holds "bgcolor" only on total rows.
                DataTable dtFinal = new DataTable();
                dtFinal.Columns.Add("INPITEMMCAT");
                dtFinal.Columns.Add("PCCID");
                dtFinal.Columns.Add("PARENTCCSTORE");
                dtFinal.Columns.Add("MGRPID");
                dtFinal.Columns.Add("MAJORGROUP");
                dtFinal.Columns.Add("CCSTRSHRT");
                dtFinal.Columns.Add("VALUE");
                dtFinal.Columns.Add("CLR");
                dtFinal.Columns.Add("COMPANY_ID");
                dtFinal.Columns.Add("COMPANY_NM");

                foreach (DataRow dr in data.Rows)
                {
                    // PARENTCCID holds the company id and PARENTCCID1 the parent cost centre id of
                    // the current row.
                    PARENTCCID = dr["COMPANY_ID"].ToString().Trim();
                    PARENTCCID1 = dr["PCCID"].ToString().Trim();
                    MJGROUP = dr["MGRPID"].ToString().Trim();
                    DataRow dr1 = dtFinal.NewRow();

                    // On a company change, both the previous parent cost centre and the previous
                    // company are closed with total rows and both sums are reset. PARENTCCREF1 is
                    // cleared so that the next check does not emit a second ParentCC.Total for the
                    // same break.
                    if (PARENTCCID != PARENTCCREF && PARENTCCREF != "")
                    {
                        dr1["MAJORGROUP"] = "ParentCC.Total";
                        dr1["VALUE"] = parentot;
                        dr1["CLR"] = "bgcolor";
                        dtFinal.Rows.Add(dr1);
                        dr1 = dtFinal.NewRow();
                        parentot = 0;
                        dr1["MAJORGROUP"] = "Property.Total";
                        dr1["VALUE"] = propertot;
                        dr1["CLR"] = "bgcolor";
                        dtFinal.Rows.Add(dr1);
                        dr1 = dtFinal.NewRow();
                        propertot = 0;
                        PARENTCCREF1 = "";
                        MAJORGRPREF = "";
                    }
                    // Same company but a new parent cost centre emits only its ParentCC.Total.
                    // Rows (C1,P1,100), (C1,P1,50), (C1,P2,30) and (C2,P3,20) give 100, 50,
                    // ParentCC 150, 30, ParentCC 30, Property 180, 20, and then the closing rows.
                    if (PARENTCCID1 != PARENTCCREF1 && PARENTCCREF1 != "")
                    {
                        dr1["MAJORGROUP"] = "ParentCC.Total";
                        dr1["VALUE"] = parentot;
                        dr1["CLR"] = "bgcolor";
                        dtFinal.Rows.Add(dr1);
                        dr1 = dtFinal.NewRow();
                        parentot = 0;
                        MAJORGRPREF = "";
                    }

                    // The data row is written into dr1, which at this point is either the row
                    // created at the top or the fresh row left by a break block.
                    dr1["INPITEMMCAT"] = dr["INPITEMMCAT"].ToString().Trim();
                    dr1["PCCID"] = dr["PCCID"].ToString().Trim();
                    dr1["PARENTCCSTORE"] = dr["PARENTCCSTORE"].ToString().Trim();
                    dr1["MGRPID"] = dr["MGRPID"].ToString().Trim();
                    dr1["MAJORGROUP"] = dr["MAJORGROUP"].ToString().Trim();
                    dr1["CCSTRSHRT"] = dr["CCSTRSHRT"].ToString().Trim();
                    dr1["VALUE"] = dr["VALUE"].ToString().Trim();
                    dr1["COMPANY_ID"] = dr["COMPANY_ID"].ToString().Trim();
                    dr1["COMPANY_NM"] = dr["COMPANY_NM"].ToString().Trim();

                    // A NULL sum arrives as DBNull, whose text is empty; it counts as 0 here,
                    // while the VALUE column keeps the empty text.
                    double tt = (dr["VALUE"] == null || dr["VALUE"].ToString().Trim() == "") ? 0 : Convert.ToDouble(dr["VALUE"].ToString().Trim());
                    partot += tt;
                    grantot += tt;
                    parentot += tt;
                    propertot += tt;

                    dtFinal.Rows.Add(dr1);

                    // This row's keys become the reference for the next row's break checks.
                    PARENTCCREF = PARENTCCID;
                    PARENTCCREF1 = PARENTCCID1;
                    MAJORGRPREF = MJGROUP;

                }

                // Closing rows are added only if some row was written; with no rows the JSON is an
                // empty array. The last parent cost centre always gets its ParentCC.Total, but the
                // last company gets its Property.Total only when COMPANY_ID splits on commas into
                // more than one part, e.g. C1','C2 gives 2. The example above ends with ParentCC
                // 20, Property 20 and Gr.Total 200.
                if (dtFinal.Rows.Count > 0)
                {
                    DataRow dravl = dtFinal.NewRow();
                    dravl["MAJORGROUP"] = "ParentCC.Total";
                    dravl["VALUE"] = parentot;
                    dravl["CLR"] = "bgcolor";
                    dtFinal.Rows.Add(dravl);
                    if (COMPANY_ID.Split(',').Length > 1)
                    {
                        DataRow dravl1 = dtFinal.NewRow();
                        dravl1["MAJORGROUP"] = "Property.Total";
                        dravl1["VALUE"] = propertot;
                        dravl1["CLR"] = "bgcolor";
                        dtFinal.Rows.Add(dravl1);
                    }
                    DataRow dragtot = dtFinal.NewRow();
                    
                    dragtot["MAJORGROUP"] = "Gr.Total";
                    dragtot["VALUE"] = grantot;
                    dragtot["CLR"] = "bgcolor";
                    dtFinal.Rows.Add(dragtot);


                }


                // Newtonsoft writes the DataTable as an array of objects keyed by column name; the
                // unset columns of total rows come out as null.
                strResJson = JsonConvert.SerializeObject(dtFinal);

            }
            catch (Exception ex)
            {
                // Any exception is logged with its message only, whether it comes from
                // fnCheckSqlList, the query or value conversion; strResJson then keeps whatever it
                // held before this call.
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString,"INV2", "MP_RPT_API.MaterialReportController.fnGetParentCostCenterMajorGroup", null, null, null, null, null);
            }

            return strResJson;
        }

        /// <summary>
        /// Builds the product-group report by the same steps as fnGetParentCostCenterMajorGroup,
        /// but keys category 0 rows by E.PROD_GR_ID with the J.PROD_GR_NM name and writes them to
        /// GR_ID and PRODUCTGROUP.
        /// </summary>
        private string fnGetParentCostCenterProductGrop(Hashtable Param, string XCATHDNM)
        {
            // A key missing from Param becomes an empty string, and an empty filter value adds no
            // condition.
            string COMPANY_ID = Param["COMPID"] == null ? "" : Param["COMPID"].ToString().Trim();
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

            // The two reference ids start empty so that the first row emits no total; the three
            // sums cover the parent cost centre, the company and all rows.
            string PARENTCCID = "";
            string PARENTCCID1 = "";
            string PARENTCCREF = "";
            string PARENTCCREF1 = "";
            string MJGROUP = "";
            string GROUPREF = "";
            double partot = 0;
            double grantot = 0;
            double parentot = 0;
            double propertot = 0;

            try
            {
                if (XCATHDNM == null || XCATHDNM == "")
                    XCATHDNM = "Product Category";

                // COMPANY_ID is checked in quoted form because it is spliced inside IN ('...'); a
                // rejected list throws into the catch before any SQL runs.
                fnCheckSqlList("'" + COMPANY_ID + "'");
                fnCheckSqlList(STORE);
                fnCheckSqlList(PARENT);
                fnCheckSqlList(GROUP);
                fnCheckSqlList(PROD_MAJ_GROUP);
                fnCheckSqlList(PROD_GROUP);
                fnCheckSqlList(PROD_SUB_GROUP);
                fnCheckSqlList(DEPARTMENT);
                fnCheckSqlList(PROD_CAT);

                // Non-zero item categories collapse into '***' with the XCATHDNM label, giving one
                // row per category value for each parent cost centre. The date text is quoted with
                // quotes doubled, and both end dates are included.
                mSql = "SELECT ISNULL(A.INP_ITEM_CAT,0) AS INPITEMMCAT, IIF ( ISNULL(C.COST_GR_ID,'')='', A.COST_ID,CG.COST_GR_ID) AS PCCID," +
                " COMP.COMPANY_ID,COMP.COMPANY_NM,"+
                "  MAX(IIF (ISNULL(C.COST_GR_ID,'')='', C.STORE_NM,CG.COST_GR_NM)) AS PARENTCCSTORE,"+
                "  CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN E.PROD_GR_ID ELSE '***' END AS GR_ID,"+
                "  MAX(CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN J.PROD_GR_NM ELSE " +
                "  '" + XCATHDNM.Replace("'", "''") + "'" +
                "  END) " +
                " AS PRODUCTGROUP," +
                "  MAX(C.CA8) AS CCSTRSHRT,SUM(LAND_VAL_BASE)  VALUE" +
                " FROM STR_TRN_PROD A" +
                " INNER JOIN STR_TRN B" +
                " ON A.COMPANY_ID=B.COMPANY_ID AND " +
                "   A.STORE_ID=B.STORE_ID AND A.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND" +
                "  AND A.STR_TRN_SNO=B.STR_TRN_SNO" +
                " INNER JOIN STR_STORE C ON C.COMPANY_ID=A.COMPANY_ID AND C.STORE_ID=A.COST_ID" +
                " INNER JOIN STR_TRN_TYPE_V2 H ON H.COMPANY_ID=B.COMPANY_ID AND H.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND " +
                " and H.str_trn_ty_id=B.Str_trn_ty_id " +
                " LEFT OUTER " +
                " JOIN MST_PROD E ON E.COMPANY_ID=A.COMPANY_ID AND E.PROD_ID=A.PROD_ID" +
                " LEFT OUTER " +
                " JOIN MST_PROD_GROUP J ON J.COMPANY_ID=E.COMPANY_ID AND J.PROD_GR_ID=E.PROD_GR_ID" +
                " LEFT JOIN MST_COMPANY COMP ON COMP.COMPANY_ID = A.COMPANY_ID"+
                " LEFT OUTER JOIN"+
                "	AAMSTM0061" +
                "	MG ON MG.COMPANY_ID=J.COMPANY_ID AND MG.MAJ_GRP_ID=J.PROD_GR_ID" +
                " LEFT OUTER " +
                " JOIN MST_PROD_category O ON O.COMPANY_ID=A.COMPANY_ID AND O.PROD_CAT_ID=A.PROD_CAT_ID" +
                " LEFT OUTER JOIN STR_COST_CENTER_GROUP CG ON CG.COMPANY_ID=C.COMPANY_ID AND CG.COST_GR_ID=C.COST_GR_ID" +
                " WHERE " +
                "  A.COMPANY_ID IN ('" + COMPANY_ID + "')" +
                " and B.STATUS=5 AND b.recpt_issue_ind in ('I','J')" +
                " AND b.STOCK_POST_DT BETWEEN '" + FROM_DT.Replace("'", "''") + "' AND '" + TO_DT.Replace("'", "''") + "'" +
                "  and C.APPL_GS_CAT IN('G','S') " +
                "  AND ISNULL(A.BASE_STR_TRN_TY_ID,'')<>'I2' ";

                // These filters are inserted as given after passing fnCheckSqlList; BASIS G or S
                // narrows TRN_GS_CAT, and any other value keeps both.
                if (STORE != "" && STORE != null) mSql = mSql + " and a.store_id in (" + STORE + ") ";

                if (BASIS == "G")
                    mSql += " AND B.TRN_GS_CAT='G' ";
                else if (BASIS == "S")
                    mSql += " AND B.TRN_GS_CAT='S' ";
                if (PARENT != "" && PARENT != null) mSql = mSql + " and a.cost_id in (select store_id from str_store where company_id IN ('" + COMPANY_ID + "') and cost_gr_id in (" + PARENT + ")) ";
                if (GROUP != "" && GROUP != null) mSql = mSql + " and a.cost_id in (select store_id from aastrm0042 where company_id IN ('" + COMPANY_ID + "') and str_gr_id in (" + GROUP + ")) ";
                if (PROD_MAJ_GROUP != "" && PROD_MAJ_GROUP != null) mSql = mSql + " and E.prod_gr_id in (select prod_gr_id from mst_prod_group where company_id IN ('" + COMPANY_ID + "') and maj_grp_id in (" + PROD_MAJ_GROUP + ") ) ";
                if (PROD_GROUP != "" && PROD_GROUP != null) mSql = mSql + " and E.prod_gr_id in (" + PROD_GROUP + ") ";
                if (PROD_SUB_GROUP != "" && PROD_SUB_GROUP != null) mSql = mSql + " and E.prod_sub_gr_id +'-'+E.prod_gr_id in (" + PROD_SUB_GROUP + ") ";
                // PRODUCT is a single id and is quoted here with quotes doubled.
                if (PRODUCT != "" && PRODUCT != null) mSql = mSql + "and E.prod_id='" + PRODUCT.Replace("'", "''") + "' ";
                if (DEPARTMENT != "" && DEPARTMENT != null) mSql = mSql + "and a.cost_id in (select STORE_ID from str_store where company_id IN ('" + COMPANY_ID + "') and depart_id in (" + DEPARTMENT + "))";
                if (PROD_CAT != "" && PROD_CAT != null) mSql = mSql + " and O.PROD_CAT_ID in (" + PROD_CAT + ") ";

                // GR_ID is grouped by the same CASE as in the SELECT, so rows with category 0 are
                // kept apart by product group. The ORDER BY below must keep company, then PCCID
                // first, for the break logic to work.
                mSql += " GROUP BY ISNULL(A.INP_ITEM_CAT,0),IIF ( ISNULL(C.COST_GR_ID,'')='', A.COST_ID,CG.COST_GR_ID),CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN E.PROD_GR_ID ELSE '***' END,COMP.COMPANY_ID,COMP.COMPANY_NM";
                // GR_ID comes last, so within one company, parent cost centre and category the
                // groups are listed in id order.
                mSql += "  ORDER BY COMP.COMPANY_ID,PCCID,INPITEMMCAT,GR_ID";

                DataTable data = objCon.GetDatatable(mSql);

                // These string-typed columns take both the copied values and the numeric totals as
                // text.
                DataTable dtFinal = new DataTable();
                dtFinal.Columns.Add("INPITEMMCAT");
                dtFinal.Columns.Add("PCCID");
                dtFinal.Columns.Add("PARENTCCSTORE");
                dtFinal.Columns.Add("GR_ID");
                dtFinal.Columns.Add("PRODUCTGROUP");
                dtFinal.Columns.Add("CCSTRSHRT");
                dtFinal.Columns.Add("VALUE");
                dtFinal.Columns.Add("CLR");
                dtFinal.Columns.Add("COMPANY_ID");
                dtFinal.Columns.Add("COMPANY_NM");

                // The break logic matches the major-group report: a company change emits
                // ParentCC.Total and Property.Total, and a parent cost centre change emits
                // ParentCC.Total only.
                foreach (DataRow dr in data.Rows)
                {
                    PARENTCCID = dr["COMPANY_ID"].ToString().Trim();
                    PARENTCCID1 = dr["PCCID"].ToString().Trim();
                    MJGROUP = dr["GR_ID"].ToString().Trim();
                    DataRow dr1 = dtFinal.NewRow();

                    // PARENTCCREF1 is cleared here so that the following check does not emit a
                    // second total for the same break.
                    if (PARENTCCID != PARENTCCREF && PARENTCCREF != "")
                    {
                        dr1["PRODUCTGROUP"] = "ParentCC.Total";
                        dr1["VALUE"] = parentot;
                        dr1["CLR"] = "bgcolor";
                        dtFinal.Rows.Add(dr1);
                        dr1 = dtFinal.NewRow();
                        parentot = 0;
                        dr1["PRODUCTGROUP"] = "Property.Total";
                        dr1["VALUE"] = propertot;
                        dr1["CLR"] = "bgcolor";
                        dtFinal.Rows.Add(dr1);
                        dr1 = dtFinal.NewRow();
                        propertot = 0;
                        GROUPREF = "";
                        PARENTCCREF1 = "";
                    }
                    // If the parent cost centre changed within one company, its running sum is
                    // closed and restarted at 0.
                    if (PARENTCCID1 != PARENTCCREF1 && PARENTCCREF1 != "")
                    {
                        dr1["PRODUCTGROUP"] = "ParentCC.Total";
                        dr1["VALUE"] = parentot;
                        dr1["CLR"] = "bgcolor";
                        dtFinal.Rows.Add(dr1);
                        dr1 = dtFinal.NewRow();
                        parentot = 0;
                        GROUPREF = "";
                    }

                    dr1["INPITEMMCAT"] = dr["INPITEMMCAT"].ToString().Trim();
                    dr1["PCCID"] = dr["PCCID"].ToString().Trim();
                    dr1["PARENTCCSTORE"] = dr["PARENTCCSTORE"].ToString().Trim();
                    dr1["GR_ID"] = dr["GR_ID"].ToString().Trim();
                    dr1["PRODUCTGROUP"] = dr["PRODUCTGROUP"].ToString().Trim();
                    dr1["CCSTRSHRT"] = dr["CCSTRSHRT"].ToString().Trim();
                    dr1["VALUE"] = dr["VALUE"].ToString().Trim();
                    dr1["COMPANY_ID"] = dr["COMPANY_ID"].ToString().Trim();
                    dr1["COMPANY_NM"] = dr["COMPANY_NM"].ToString().Trim();

                    // An empty or NULL VALUE counts as 0 in every sum, while the copied VALUE cell
                    // stays empty.
                    double tt = (dr["VALUE"] == null || dr["VALUE"].ToString().Trim() == "") ? 0 : Convert.ToDouble(dr["VALUE"].ToString().Trim());
                    partot += tt;
                    grantot += tt;
                    parentot += tt;
                    propertot += tt;

                    dtFinal.Rows.Add(dr1);

                    // These keys become the reference for the next row's break checks.
                    PARENTCCREF = PARENTCCID;
                    PARENTCCREF1 = PARENTCCID1;
                    GROUPREF = MJGROUP;

                }

                // The closing ParentCC.Total is always added when any row exists; Property.Total
                // is added only when COMPANY_ID splits on commas into two or more parts; Gr.Total
                // follows last.
                if (dtFinal.Rows.Count > 0)
                {
                    DataRow dravl = dtFinal.NewRow();
                    dravl["PRODUCTGROUP"] = "ParentCC.Total";
                    dravl["VALUE"] = parentot;
                    dravl["CLR"] = "bgcolor";
                    dtFinal.Rows.Add(dravl);
                    if (COMPANY_ID.Split(',').Length > 1)
                    {
                        DataRow dravl1 = dtFinal.NewRow();
                        dravl1["PRODUCTGROUP"] = "Property.Total";
                        dravl1["VALUE"] = propertot;
                        dravl1["CLR"] = "bgcolor";
                        dtFinal.Rows.Add(dravl1);
                    }
                    DataRow dragtot = dtFinal.NewRow();

                    dragtot["PRODUCTGROUP"] = "Gr.Total";
                    dragtot["VALUE"] = grantot;
                    dragtot["CLR"] = "bgcolor";
                    dtFinal.Rows.Add(dragtot);
                }


                // The table is serialized as a JSON array of row objects, with null in the unset
                // cells of total rows.
                strResJson = JsonConvert.SerializeObject(dtFinal);

            }
            catch (Exception ex)
            {
                // The exception message is logged and strResJson is returned unchanged from before
                // this call.
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnGetParentCostCenterProductGrop", null, null, null, null, null);
            }

            return strResJson;
        }

        // Accepts a comma-separated list of SQL string literals ('..', N'..') or plain numbers.
        private static void fnCheckSqlList(string list)
        {
            // A null or empty list passes, matching the callers, which add no condition for empty
            // values.
            if (string.IsNullOrEmpty(list)) return;
            // i moves forward only; each pass of the outer loop reads one item, the whitespace
            // after it and its comma.
            int i = 0, n = list.Length;
            while (true)
            {
                while (i < n && char.IsWhiteSpace(list[i])) i++;
                // An N or n directly before a quote is skipped so that N'x' is read as a quoted
                // literal; an N followed by anything else falls into the number branch and is
                // rejected.
                if (i + 1 < n && (list[i] == 'N' || list[i] == 'n') && list[i + 1] == '\'') i++;
                // A quoted item runs to its closing quote, and a doubled quote stays inside the
                // literal, so 'a''b' counts as one item.
                if (i < n && list[i] == '\'')
                {
                    i++;
                    while (true)
                    {
                        // Reaching the end of the string before the closing quote rejects the
                        // list.
                        if (i >= n) throw new ArgumentException("Invalid list value.");
                        if (list[i] == '\'')
                        {
                            if (i + 1 < n && list[i + 1] == '\'') { i += 2; continue; }
                            i++;
                            break;
                        }
                        i++;
                    }
                }
                else
                {
                    // An unquoted item is an optional sign followed by digits and dots. At least
                    // one such character is required, so an empty item as in 1,,2 or a trailing
                    // comma as in 1, is rejected.
                    if (i < n && (list[i] == '-' || list[i] == '+')) i++;
                    int digits = i;
                    while (i < n && ((list[i] >= '0' && list[i] <= '9') || list[i] == '.')) i++;
                    if (i == digits) throw new ArgumentException("Invalid list value.");
                }
                while (i < n && char.IsWhiteSpace(list[i])) i++;
                // Reaching the end right after an item and its trailing whitespace means the whole
                // list was accepted.
                if (i == n) return;
                // Any other character after an item is rejected, e.g. the X in 'A' X; only a comma
                // starts the next item.
                if (list[i] != ',') throw new ArgumentException("Invalid list value.");
                i++;
            }
        }
    }
}
