/*
 * Builds two department consumption reports for the MaterialReportController Web API as JSON
 * strings. Each method reads its filters from a Hashtable, appends SQL conditions to the shared
 * mSql field, and runs the query through objCon. It then copies the rows into a new DataTable,
 * inserting subtotal rows when the sort key changes and a grand total at the end.
 * fnSqlQuotedInList turns each comma-separated filter value into a SQL IN list. Errors are logged
 * through clsDbLog, and the method returns whatever strResJson then holds.
 */
using System;
using System.Web.Http;
using Newtonsoft.Json;
using System.Data;
using System.Collections;
using System.Web;
using System.Web.Mvc;
using System.Linq;
using System.Net.Http;
using MP_RPT_API.DAL;
using CommonFunction;

namespace MP_RPT_API.Controllers
{
    public partial class MaterialReportController : ApiController
    {

        //Group Report Start
        private string fnGeDepartmentProductGroup(Hashtable Param)
        {
            // Missing keys become "". COMPID, PRODUCT and the dates are placed inside one SQL
            // literal, so only they have single quotes doubled here. List filters are quoted later
            // by fnSqlQuotedInList.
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
            string STORE = Param["STORE"] == null ? "" : Param["STORE"].ToString().Trim();

            // prodgrpid and ppdepartid hold the current row's keys, and prpid and ppid hold the
            // previous row's. An empty previous key means no row has been seen yet, so no subtotal
            // is emitted before the first row. The three doubles accumulate the value per product
            // group, per department and overall.
            string prodgrpid = "";
            string ppid = "";
            string prpid = "";
            string ppdepartid = "";
            double grtotal = 0;
            double deparValtotal = 0;
            double pgrpvalTotal = 0;


            try
            {

                // Rows with INP_ITEM_CAT 0 (or null) take the product id and group. Rows with 2
                // take the product category id and fall under group '***'. Any other value gives a
                // null PRODID. QTY divides the base quantity by AU.CONV_FACTOR only when
                // E.PROD_UOM differs from E.ZB, for example 10 units at factor 2 and an AU factor
                // of 4 gives 20 / 4 = 5. RATE repeats the QTY expression.
                mSql = "SELECT ISNULL(A.INP_ITEM_CAT,0) AS INPITEMMCAT,IIF ( ISNULL(C.DEPART_ID,'')='', 'No Department',DP.DEPART_ID) AS DEPARTID,"
      + "  MAX(IIF (ISNULL(C.DEPART_ID,'')='', 'No Department',DP.DEPART_NM)) AS DEPARTNM,"
      + "   CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN J.PROD_GR_ID ELSE '***' END AS PRODGRPID,"
      + "    MAX(CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN J.PROD_GR_NM ELSE 'Product Category'  END)  AS PRODUCTGROUP , "
      + "   CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN A.PROD_ID WHEN 2 THEN A.PROD_CAT_ID END as PRODID,"
      + "    MAX(CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN ISNULL(E.PROD_NM1,'')+' '+ISNULL(E.PROD_NM2,'') WHEN 2 THEN O.PROD_CAT_NM END) as ITEMNAME ,"
      + "  SUM(RECPT_ISSUE_QTY*UOM_CONV_FACTOR_BASE)/ MAX(IIF(E.PROD_UOM<>E.ZB,AU.CONV_FACTOR,1))  AS QTY,"
      + "    MAX(CASE LEN(ISNULL(U.SHRT_NM,'')) WHEN 0 THEN A.UOM_ID ELSE U.SHRT_NM END) UOM, SUM(LAND_VAL_BASE)  VALUE, "
      + " MAX(DP.DEPART_SHRT_NM) AS DEPSHRTNM,MAX(U.VAL_DECIM_LIMIT) AS QTYDEC,"
      + "   SUM(LAND_VAL_BASE) as LAND_VAL_BASE , (SUM(RECPT_ISSUE_QTY*UOM_CONV_FACTOR_BASE)/ MAX(IIF(E.PROD_UOM<>E.ZB,AU.CONV_FACTOR,1))) AS RATE "
      + "   FROM STR_TRN_PROD A "
      + "   INNER JOIN STR_TRN B ON A.COMPANY_ID=B.COMPANY_ID AND "
      + "  A.STORE_ID=B.STORE_ID AND A.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND "
      + "  AND A.STR_TRN_SNO=B.STR_TRN_SNO "
      + "   INNER JOIN STR_STORE C ON C.COMPANY_ID=A.COMPANY_ID AND C.STORE_ID=A.COST_ID "
      + "   INNER JOIN STR_TRN_TYPE_V2 H ON H.COMPANY_ID=B.COMPANY_ID AND H.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND and H.str_trn_ty_id=B.Str_trn_ty_id "
      + "    LEFT OUTER  JOIN MST_PROD E ON E.COMPANY_ID=A.COMPANY_ID AND E.PROD_ID=A.PROD_ID "
      + "  LEFT OUTER JOIN MST_UOM  U ON U.UOM_ID=A.UOM_ID "
      + "    LEFT OUTER JOIN MST_UOM_ALTERNATIVE  AU ON AU.COMPANY_ID=A.COMPANY_ID AND AU.PROD_ID=A.PROD_ID AND AU.FROM_UOM_ID=E.PROD_UOM AND AU.TO_UOM_ID=E.ZB "
      + "    LEFT OUTER  JOIN MST_PROD_GROUP J ON J.COMPANY_ID=E.COMPANY_ID AND J.PROD_GR_ID=E.PROD_GR_ID "
      + "    LEFT OUTER  JOIN MST_PROD_category O ON O.COMPANY_ID=A.COMPANY_ID AND O.PROD_CAT_ID=A.PROD_CAT_ID "
      + "   LEFT OUTER JOIN MST_DEPART DP ON DP.COMPANY_ID=C.COMPANY_ID AND DP.DEPART_ID=C.DEPART_ID "
      + " WHERE  "
      + "  A.COMPANY_ID='" + COMPID + "' and B.STATUS=5 AND b.recpt_issue_ind in ('I','J') "
      + "   AND b.STOCK_POST_DT BETWEEN '" + FROM_DT + "' AND '" + TO_DT + "'   and C.APPL_GS_CAT IN('G','S')   AND ISNULL(A.BASE_STR_TRN_TY_ID,'')<>'I2'  ";


                // Only "G" or "S" narrow by transaction category. Any other BASIS, including "",
                // keeps both.
                if (BASIS == "G") mSql = mSql + " AND B.TRN_GS_CAT='G' "; else if (BASIS == "S") mSql = mSql + " AND B.TRN_GS_CAT='S' ";


                // Each optional filter below is added only when its parameter is non-empty, and
                // all of them are ANDed onto the WHERE clause.
                if (PARENT != "" && PARENT != null)
                {
                    mSql = mSql + " and a.cost_id in (select store_id from str_store where company_id='" + COMPID + "' and cost_gr_id in (" + fnSqlQuotedInList(PARENT) + ")) ";
                }

                if (GROUP != "" && GROUP != null)
                {
                    mSql = mSql + " and a.cost_id in (select store_id from aastrm0042 where company_id='" + COMPID + "' and str_gr_id in (" + fnSqlQuotedInList(GROUP) + ")) ";
                }

                if (PROD_MAJ_GROUP != "" && PROD_MAJ_GROUP != null)
                {
                    mSql = mSql + " and E.prod_gr_id in (select prod_gr_id from mst_prod_group where company_id='" + COMPID + "' and maj_grp_id in (" + fnSqlQuotedInList(PROD_MAJ_GROUP) + ") ) ";
                }

                if (PROD_GROUP != "" && PROD_GROUP != null)
                    mSql = mSql + " and E.prod_gr_id in (" + fnSqlQuotedInList(PROD_GROUP) + ") ";

                // The sub-group filter compares "subgroup-group", so list items must be given in
                // that combined form, for example S1-G1.
                if (PROD_SUB_GROUP != "" && PROD_SUB_GROUP != null)
                    mSql = mSql + " and E.prod_sub_gr_id +'-'+E.prod_gr_id in (" + fnSqlQuotedInList(PROD_SUB_GROUP) + ") ";

                if (PRODUCT != "" && PRODUCT != null)
                    mSql = mSql + "and E.prod_id='" + PRODUCT + "' ";

                if (DEPARTMENT != "" && DEPARTMENT != null)
                {
                    mSql = mSql + "and a.cost_id in (select STORE_ID from str_store where company_id = '" + COMPID + "' and depart_id in (" + fnSqlQuotedInList(DEPARTMENT) + "))";
                }

                if (PROD_CAT != "" && PROD_CAT != null)
                    mSql = mSql + " and O.PROD_CAT_ID in (" + fnSqlQuotedInList(PROD_CAT) + ") ";


                // GROUP BY repeats the SELECT expressions exactly. ORDER BY keeps each
                // department's rows together and, inside them, each product group together, which
                // the break logic in the loop depends on.
                mSql = mSql + " GROUP BY ISNULL(A.INP_ITEM_CAT,0),IIF ( ISNULL(C.DEPART_ID,'')='', 'No Department',DP.DEPART_ID),"
                 + "  CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN J.PROD_GR_ID ELSE '***' END,  "
                 + "  CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN A.PROD_ID WHEN 2 THEN A.PROD_CAT_ID END  "
                 + "  ORDER BY DEPARTNM,INPITEMMCAT,PRODUCTGROUP,ITEMNAME ";




                DataTable dt = objCon.GetDatatable(mSql);


                // The columns are added without a type, so each is a string column. Total rows set
                // CLR to "bgcolor", while detail rows leave CLR and their other unset columns
                // null.
                DataTable DtaI = new DataTable();
                DtaI.Columns.Add("INPITEMMCAT");
                DtaI.Columns.Add("DEPARTID");
                DtaI.Columns.Add("DEPARTNM");
                DtaI.Columns.Add("ITEMNAME");
                DtaI.Columns.Add("PRODGRPID");
                DtaI.Columns.Add("PRODUCTGROUP");
                DtaI.Columns.Add("PRODID");
                DtaI.Columns.Add("QTY");
                DtaI.Columns.Add("DEPSHRTNM");
                DtaI.Columns.Add("QTYDEC");
                DtaI.Columns.Add("RATE");
                DtaI.Columns.Add("VALUE");
                DtaI.Columns.Add("UOM");
                DtaI.Columns.Add("CLR");

                foreach (DataRow Drw in dt.Rows)
                {


                    ppdepartid = Drw["DEPARTID"].ToString().Trim();
                    prodgrpid = Drw["PRODGRPID"].ToString().Trim();



                    var DRow = DtaI.NewRow();


                    // A department change first closes the open product group and then the
                    // department. Example with rows D1/G1 10, D1/G2 5, D2/G1 7: at the third row
                    // this emits Prod Gr Total 5, then Department.Total 15.
                    if (ppdepartid != ppid && ppid != "")
                    {

                        DRow["ITEMNAME"] = "Prod Gr Total";
                        DRow["VALUE"] = pgrpvalTotal;

                        DRow["CLR"] = "bgcolor";
                        DtaI.Rows.Add(DRow);

                        DRow = DtaI.NewRow();

                        pgrpvalTotal = 0;

                        DRow["ITEMNAME"] = "Department.Total";
                        DRow["VALUE"] = deparValtotal;

                        DRow["CLR"] = "bgcolor";


                        DtaI.Rows.Add(DRow);
                        DRow = DtaI.NewRow();

                        deparValtotal = 0;
                        // Clearing prpid stops the group check below from emitting a second group
                        // total for the same break.
                        prpid = "";


                    }



                    // A group change within the same department emits only the group subtotal. In
                    // the example above, the second row emits Prod Gr Total 10.
                    if (prodgrpid != prpid && prpid != "")
                    {

                        DRow["ITEMNAME"] = "Prod Gr Total";
                        DRow["VALUE"] = pgrpvalTotal;

                        DRow["CLR"] = "bgcolor";
                        DtaI.Rows.Add(DRow);

                        DRow = DtaI.NewRow();

                        pgrpvalTotal = 0;

                    }


                    DRow["INPITEMMCAT"] = Drw["INPITEMMCAT"].ToString().Trim();
                    DRow["DEPARTID"] = Drw["DEPARTID"].ToString().Trim();
                    DRow["DEPARTNM"] = Drw["DEPARTNM"].ToString().Trim();
                    DRow["QTY"] = Drw["QTY"].ToString().Trim();
                    DRow["DEPSHRTNM"] = Drw["DEPSHRTNM"].ToString().Trim();
                    DRow["QTYDEC"] = Drw["QTYDEC"].ToString().Trim();

                    // DBNull turns into "" through ToString, so null values are read as 0 here.
                    double landvalbase = Drw["LAND_VAL_BASE"] != null && Drw["LAND_VAL_BASE"].ToString().Trim() != "" ? Convert.ToDouble(Drw["LAND_VAL_BASE"].ToString().Trim()) : 0;
                    double rate = Drw["RATE"] != null && Drw["RATE"].ToString().Trim() != "" ? Convert.ToDouble(Drw["RATE"].ToString().Trim()) : 0;


                    // The output rate is value divided by quantity, for example 500 / 20 = 25. A
                    // zero quantity stores the character '-', which the string column keeps as
                    // "-".
                    if (rate == 0)
                        DRow["RATE"] = '-';
                    else
                        DRow["RATE"] = landvalbase / rate;

                    DRow["VALUE"] = Drw["VALUE"].ToString().Trim();
                    DRow["ITEMNAME"] = Drw["ITEMNAME"].ToString().Trim();
                    DRow["UOM"] = Drw["UOM"].ToString().Trim();
                    DRow["PRODID"] = Drw["PRODID"].ToString().Trim();
                    DRow["PRODUCTGROUP"] = Drw["PRODUCTGROUP"].ToString().Trim();
                    DRow["PRODGRPID"] = Drw["PRODGRPID"].ToString().Trim();

                    // VALUE is parsed again as a double and added to all three running totals, so
                    // every detail row counts in its group, its department and the grand total.
                    double rslt = Drw["VALUE"] != null && Drw["VALUE"].ToString().Trim() != "" ? Convert.ToDouble(Drw["VALUE"].ToString().Trim()) : 0; ;


                    grtotal = grtotal + rslt;
                    pgrpvalTotal = pgrpvalTotal + rslt;
                    deparValtotal += rslt;


                    DtaI.Rows.Add(DRow);
                    // The keys are saved only after the detail row is added, so the next iteration
                    // compares against this row.
                    ppid = ppdepartid;
                    prpid = prodgrpid;


                }


                // These rows close the last group and department and add the grand total. In the
                // example they are Prod Gr Total 7, Department.Total 7 and Gr.Total 22. With no
                // query rows nothing is added and the JSON is "[]".
                if (DtaI.Rows.Count > 0)
                {

                    var DRow = DtaI.NewRow();

                    DRow["ITEMNAME"] = "Prod Gr Total";
                    DRow["VALUE"] = pgrpvalTotal;
                    DRow["CLR"] = "bgcolor";

                    DtaI.Rows.Add(DRow);
                    DRow = DtaI.NewRow();
                    DRow["ITEMNAME"] = "Department.Total";
                    DRow["VALUE"] = deparValtotal;
                    DRow["CLR"] = "bgcolor";


                    DtaI.Rows.Add(DRow);
                    DRow = DtaI.NewRow();
                    DRow["ITEMNAME"] = "Gr.Total";
                    DRow["VALUE"] = grtotal;
                    DRow["CLR"] = "bgcolor";

                    DtaI.Rows.Add(DRow);
                }


                // Json.NET serializes a DataTable as an array with one object per row, keyed by
                // column name.
                strResJson = JsonConvert.SerializeObject(DtaI);

            }
            catch (Exception e)
            {
                // Only the message is logged. The method then returns the strResJson field as it
                // stood before, since it is not reset here.
                clsDbLog.fnCreateLogtoDB(e.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnGeDepartmentProductGroup", null, null, null, null, null);

            }




            return strResJson;
        }


        /// <summary>
        /// Produces the same department report with the same filters as fnGeDepartmentProductGroup,
        /// but subtotals by cost-center store (A.COST_ID) within each department instead of by
        /// product group. Its subtotal rows are labelled "CC.Total". ccstrid and prpid hold the
        /// current and previous store id, and pgrpvalTotal holds the store subtotal.
        /// </summary>
        private string fnGetDepartmentCostCenter(Hashtable Param)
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
            string STORE = Param["STORE"] == null ? "" : Param["STORE"].ToString().Trim();

            string ccstrid = "";
            string ppid = "";
            string prpid = "";
            string ppdepartid = "";
            double grtotal = 0;
            double deparValtotal = 0;
            double pgrpvalTotal = 0;



            try
            {

                // The query is grouped by A.COST_ID rather than product group, returning the store
                // name and C.CA8 per store. There is no MST_PROD_GROUP join, so the output has no
                // group columns.
                mSql = "SELECT ISNULL(A.INP_ITEM_CAT,0) AS INPITEMMCAT,  IIF ( ISNULL(C.DEPART_ID,'')='', 'No Department',DP.DEPART_ID) AS DEPARTID,"
       + "   MAX(IIF (ISNULL(C.DEPART_ID,'')='', 'No Department',DP.DEPART_NM)) AS DEPARTNM, "
       + "   A.COST_ID AS CCSTRID, MAX(C.STORE_NM) AS CCSTORE,CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN A.PROD_ID WHEN 2 THEN A.PROD_CAT_ID END as PRODID,"
       + "  MAX(CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN ISNULL(E.PROD_NM1,'')+' '+ISNULL(E.PROD_NM2,'') WHEN 2 THEN O.PROD_CAT_NM END) as ITEMNAME ,  "
       + "  SUM(RECPT_ISSUE_QTY*UOM_CONV_FACTOR_BASE)/ MAX(IIF(E.PROD_UOM<>E.ZB,AU.CONV_FACTOR,1))  AS QTY,"
       + "   MAX(CASE LEN(ISNULL(U.SHRT_NM,'')) WHEN 0 THEN A.UOM_ID ELSE U.SHRT_NM END) UOM, SUM(LAND_VAL_BASE)  VALUE,  "
       + "  MAX(C.CA8) AS CCSTRSHRT,MAX(U.VAL_DECIM_LIMIT) AS QTYDEC,"
       + "  SUM(LAND_VAL_BASE) as LAND_VAL_BASE , (SUM(RECPT_ISSUE_QTY*UOM_CONV_FACTOR_BASE)/ MAX(IIF(E.PROD_UOM<>E.ZB,AU.CONV_FACTOR,1))) AS RATE "
       + "  FROM STR_TRN_PROD A  "
       + "  INNER JOIN STR_TRN B ON A.COMPANY_ID=B.COMPANY_ID AND "
       + " A.STORE_ID=B.STORE_ID AND A.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND "
       + " AND A.STR_TRN_SNO=B.STR_TRN_SNO  "
       + "  INNER JOIN STR_STORE C ON C.COMPANY_ID=A.COMPANY_ID AND C.STORE_ID=A.COST_ID  "
       + "  INNER JOIN STR_TRN_TYPE_V2 H ON H.COMPANY_ID=B.COMPANY_ID AND H.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND and H.str_trn_ty_id=B.Str_trn_ty_id  "
       + "   LEFT OUTER  JOIN MST_PROD E ON E.COMPANY_ID=A.COMPANY_ID AND E.PROD_ID=A.PROD_ID "
       + " LEFT OUTER JOIN MST_UOM  U ON U.UOM_ID=A.UOM_ID  "
       + "   LEFT OUTER JOIN MST_UOM_ALTERNATIVE  AU ON AU.COMPANY_ID=A.COMPANY_ID AND AU.PROD_ID=A.PROD_ID AND AU.FROM_UOM_ID=E.PROD_UOM AND AU.TO_UOM_ID=E.ZB "
       + "  LEFT OUTER  JOIN MST_PROD_category O ON O.COMPANY_ID=A.COMPANY_ID AND O.PROD_CAT_ID=A.PROD_CAT_ID "
       + "  LEFT OUTER JOIN MST_DEPART DP ON DP.COMPANY_ID=C.COMPANY_ID AND DP.DEPART_ID=C.DEPART_ID "
       + "WHERE  "
       + " A.COMPANY_ID='" + COMPID + "' and B.STATUS=5 AND b.recpt_issue_ind in ('I','J') "
       + "  AND b.STOCK_POST_DT BETWEEN '" + FROM_DT + "' AND '" + TO_DT + "'  and C.APPL_GS_CAT IN('G','S')   "
       + "  AND ISNULL(A.BASE_STR_TRN_TY_ID,'')<>'I2' ";


                if (BASIS == "G") mSql = mSql + " AND B.TRN_GS_CAT='G' "; else if (BASIS == "S") mSql = mSql + " AND B.TRN_GS_CAT='S' ";


                if (PARENT != "" && PARENT != null)
                {
                    mSql = mSql + " and a.cost_id in (select store_id from str_store where company_id='" + COMPID + "' and cost_gr_id in (" + fnSqlQuotedInList(PARENT) + ")) ";
                }

                if (GROUP != "" && GROUP != null)
                {
                    mSql = mSql + " and a.cost_id in (select store_id from aastrm0042 where company_id='" + COMPID + "' and str_gr_id in (" + fnSqlQuotedInList(GROUP) + ")) ";
                }

                if (PROD_MAJ_GROUP != "" && PROD_MAJ_GROUP != null)
                {
                    mSql = mSql + " and E.prod_gr_id in (select prod_gr_id from mst_prod_group where company_id='" + COMPID + "' and maj_grp_id in (" + fnSqlQuotedInList(PROD_MAJ_GROUP) + ") ) ";
                }

                if (PROD_GROUP != "" && PROD_GROUP != null)
                    mSql = mSql + " and E.prod_gr_id in (" + fnSqlQuotedInList(PROD_GROUP) + ") ";

                if (PROD_SUB_GROUP != "" && PROD_SUB_GROUP != null)
                    mSql = mSql + " and E.prod_sub_gr_id +'-'+E.prod_gr_id in (" + fnSqlQuotedInList(PROD_SUB_GROUP) + ") ";

                if (PRODUCT != "" && PRODUCT != null)
                    mSql = mSql + "and E.prod_id='" + PRODUCT + "' ";

                if (DEPARTMENT != "" && DEPARTMENT != null)
                {
                    mSql = mSql + "and a.cost_id in (select STORE_ID from str_store where company_id = '" + COMPID + "' and depart_id in (" + fnSqlQuotedInList(DEPARTMENT) + "))";
                }

                if (PROD_CAT != "" && PROD_CAT != null)
                    mSql = mSql + " and O.PROD_CAT_ID in (" + fnSqlQuotedInList(PROD_CAT) + ") ";



                // Sorting by department name and then store name keeps each store's rows together
                // inside its department, which the CC.Total breaks below rely on.
                mSql = mSql + " GROUP BY ISNULL(A.INP_ITEM_CAT,0),IIF ( ISNULL(C.DEPART_ID,'')='', 'No Department',DP.DEPART_ID), A.COST_ID,"
                 + "  CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN A.PROD_ID WHEN 2 THEN A.PROD_CAT_ID END  "
                 + " ORDER BY DEPARTNM,CCSTORE,INPITEMMCAT,ITEMNAME";

                // objCon runs the finished query text, and an exception from it lands in the catch
                // block below.
                DataTable dt = objCon.GetDatatable(mSql);



                DataTable DtaI = new DataTable();
                DtaI.Columns.Add("INPITEMMCAT");
                DtaI.Columns.Add("DEPARTID");
                DtaI.Columns.Add("DEPARTNM");
                DtaI.Columns.Add("ITEMNAME");
                DtaI.Columns.Add("CCSTRID");
                DtaI.Columns.Add("CCSTORE");
                DtaI.Columns.Add("PRODID");
                DtaI.Columns.Add("QTY");
                DtaI.Columns.Add("CCSTRSHRT");
                DtaI.Columns.Add("QTYDEC");
                DtaI.Columns.Add("RATE");
                DtaI.Columns.Add("VALUE");
                DtaI.Columns.Add("UOM");
                DtaI.Columns.Add("CLR");



                foreach (DataRow Drw in dt.Rows)
                {


                    ppdepartid = Drw["DEPARTID"].ToString().Trim();
                    ccstrid = Drw["CCSTRID"].ToString().Trim();

                    var DRow = DtaI.NewRow();

                    // A department change closes the open store and then the department, and then
                    // clears prpid so no duplicate store total follows.
                    if (ppdepartid != ppid && ppid != "")
                    {

                        DRow["ITEMNAME"] = "CC.Total";
                        DRow["VALUE"] = pgrpvalTotal;

                        DRow["CLR"] = "bgcolor";
                        DtaI.Rows.Add(DRow);

                        DRow = DtaI.NewRow();

                        pgrpvalTotal = 0;

                        DRow["ITEMNAME"] = "Department.Total";
                        DRow["VALUE"] = deparValtotal;

                        DRow["CLR"] = "bgcolor";


                        DtaI.Rows.Add(DRow);
                        DRow = DtaI.NewRow();

                        deparValtotal = 0;
                        prpid = "";

                    }


                    // A store change inside the same department emits only the CC.Total row and
                    // restarts the store subtotal.
                    if (ccstrid != prpid && prpid != "")
                    {

                        DRow["ITEMNAME"] = "CC.Total";
                        DRow["VALUE"] = pgrpvalTotal;

                        DRow["CLR"] = "bgcolor";
                        DtaI.Rows.Add(DRow);

                        DRow = DtaI.NewRow();

                        pgrpvalTotal = 0;

                    }



                    DRow["INPITEMMCAT"] = Drw["INPITEMMCAT"].ToString().Trim();
                    DRow["DEPARTID"] = Drw["DEPARTID"].ToString().Trim();
                    DRow["DEPARTNM"] = Drw["DEPARTNM"].ToString().Trim();
                    DRow["QTY"] = Drw["QTY"].ToString().Trim();
                    DRow["CCSTRSHRT"] = Drw["CCSTRSHRT"].ToString().Trim();
                    DRow["QTYDEC"] = Drw["QTYDEC"].ToString().Trim();

                    // DBNull gives "" through ToString, so null values count as 0.
                    double landvalbase = Drw["LAND_VAL_BASE"] != null && Drw["LAND_VAL_BASE"].ToString().Trim() != "" ? Convert.ToDouble(Drw["LAND_VAL_BASE"].ToString().Trim()) : 0;
                    double rate = Drw["RATE"] != null && Drw["RATE"].ToString().Trim() != "" ? Convert.ToDouble(Drw["RATE"].ToString().Trim()) : 0;


                    // The rate is value divided by quantity. A zero quantity stores "-" instead of
                    // dividing.
                    if (rate == 0)
                        DRow["RATE"] = '-';
                    else
                        DRow["RATE"] = landvalbase / rate;

                    DRow["VALUE"] = Drw["VALUE"].ToString().Trim();
                    DRow["ITEMNAME"] = Drw["ITEMNAME"].ToString().Trim();
                    DRow["UOM"] = Drw["UOM"].ToString().Trim();
                    DRow["PRODID"] = Drw["PRODID"].ToString().Trim();
                    DRow["CCSTORE"] = Drw["CCSTORE"].ToString().Trim();
                    DRow["CCSTRID"] = Drw["CCSTRID"].ToString().Trim();



                    // Each row's value feeds the store, department and grand totals alike.
                    double rslt = Drw["VALUE"] != null && Drw["VALUE"].ToString().Trim() != "" ? Convert.ToDouble(Drw["VALUE"].ToString().Trim()) : 0; ;

                    grtotal += rslt;
                    deparValtotal += rslt;
                    pgrpvalTotal += rslt;


                    DtaI.Rows.Add(DRow);

                    // The department and store keys are remembered only after the detail row is
                    // written.
                    ppid = ppdepartid;
                    prpid = ccstrid;


                }


                // These rows close the final store and department and add Gr.Total. An empty
                // result adds none of them.
                if (DtaI.Rows.Count > 0)
                {

                    var DRow = DtaI.NewRow();

                    DRow["ITEMNAME"] = "CC.Total";
                    DRow["VALUE"] = pgrpvalTotal;
                    DRow["CLR"] = "bgcolor";

                    DtaI.Rows.Add(DRow);
                    DRow = DtaI.NewRow();
                    DRow["ITEMNAME"] = "Department.Total";
                    DRow["VALUE"] = deparValtotal;
                    DRow["CLR"] = "bgcolor";


                    DtaI.Rows.Add(DRow);
                    DRow = DtaI.NewRow();
                    DRow["ITEMNAME"] = "Gr.Total";
                    DRow["VALUE"] = grtotal;
                    DRow["CLR"] = "bgcolor";

                    DtaI.Rows.Add(DRow);
                }

                strResJson = JsonConvert.SerializeObject(DtaI);


            }
            catch (Exception e)
            {

                // The exception message is written to the database log under this method's name.
                // strResJson is not reset, so its earlier value is returned.
                clsDbLog.fnCreateLogtoDB(e.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnGetDepartmentCostCenter", null, null, null, null, null);

            }


            return strResJson;

        }


        // Turns a comma-separated list (items quoted or not) into a list of SQL string literals.
        private static string fnSqlQuotedInList(string list)
        {
            // cur collects the current item and quoted tracks whether the scan is inside a quote.
            // For example, A, 'B,C', 'D''E' yields the items A, B,C and D'E, and the result is
            // 'A','B,C','D''E'.
            var items = new System.Collections.Generic.List<string>();
            var cur = new System.Text.StringBuilder();
            bool quoted = false;
            for (int i = 0; i < list.Length; i++)
            {
                char ch = list[i];
                if (ch == '\'')
                {
                    // Inside a quoted item, a doubled quote means one literal quote, and both
                    // characters are consumed. Outside quotes, a quote opens an item, and a single
                    // quote inside one closes it.
                    if (quoted && i + 1 < list.Length && list[i + 1] == '\'') { cur.Append('\''); i++; }
                    else quoted = !quoted;
                }
                else if (ch == ',' && !quoted) { items.Add(cur.ToString()); cur.Clear(); }
                else if (quoted || !char.IsWhiteSpace(ch)) cur.Append(ch);
            }
            // The last item is always added, so a trailing comma yields an empty literal and an
            // empty input yields ''.
            items.Add(cur.ToString());
            // Each item has its quotes doubled again and is wrapped in single quotes, so it lands
            // in SQL as one string literal.
            return string.Join(",", items.Select(s => "'" + s.Replace("'", "''") + "'"));
        }


        //Group Report End


    }

}
