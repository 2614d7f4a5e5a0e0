/*
 * Builds a month-by-month consumption report from stock transactions and returns it as JSON.
 * fnGetMonth reads filter values from a Hashtable and builds one grouped SQL query, using
 * fnSqlInListBody to escape each quoted list of values, then runs it through objCon. It then asks
 * fnGetMonthBwDate for the month columns and pivots each query row into a wide table that has one
 * quantity column and one value column per month. As it walks the sorted rows it inserts
 * per-company, per-item and optional grand-total rows, each summed from rows already added. The
 * query text is kept in the shared mSql, and any exception is logged and returned as the JSON
 * string FAILED.
 */
using System;
using System.Collections;
using System.Data;
using System.Web;
using System.Web.Http;
using System.Web.Configuration;
using System.Linq;
using Newtonsoft.Json;

namespace MP_RPT_API.Controllers
{
    public partial class MaterialAnalysisController : ApiController
    {
        /// <summary>
        /// Returns a serialized object with dtResult, the pivoted rows and their subtotals, and
        /// dtColumn, the month list from fnGetMonthBwDate. If any step throws, it returns the
        /// serialized string FAILED instead.
        /// </summary>
        private string fnGetMonth(Hashtable parm)
        {
            // A missing key becomes an empty string, so every filter below can be tested against
            // "" without a null check. FROMDT and TODT only build the month column list, while the
            // query date range comes from the separate sFromDt and sToDt keys.
            string sFromDt = parm["FROMDT"] == null ? "" : parm["FROMDT"].ToString().Trim();
            string sToDt = parm["TODT"] == null ? "" : parm["TODT"].ToString().Trim();
            // Several companies are passed joined by quote-comma-quote, which fnSqlInListBody
            // keeps intact for the IN lists and which the comma split at the subtotal steps
            // counts.
            string sComp = parm["COMPID"] == null ? "" : parm["COMPID"].ToString().Trim();
            // FORMAT picks one extra grouping column: 1 is the store, 2 is the parent cost group
            // (or the store when it has none), and 3 is the department. Any other value adds no
            // grouping column.
            string flag = parm["FORMAT"] == null ? "" : parm["FORMAT"].ToString().Trim();
            string supp = parm["SUPPLIER"] == null ? "" : parm["SUPPLIER"].ToString().Trim();
            // sToDt is replaced by the month end below, while sFromDt is used exactly as given.
            string sDate = parm["sToDt"] == null ? "" : parm["sToDt"].ToString().Trim();
            string fDate = parm["sFromDt"] == null ? "" : parm["sFromDt"].ToString().Trim();
            string parent = parm["PARENT"] == null ? "" : parm["PARENT"].ToString().Trim();
            string group = parm["GROUP"] == null ? "" : parm["GROUP"].ToString().Trim();
            string majGrp = parm["PROD_MAJ_GROUP"] == null ? "" : parm["PROD_MAJ_GROUP"].ToString().Trim();
            string prodGrp = parm["PROD_GROUP"] == null ? "" : parm["PROD_GROUP"].ToString().Trim();
            string subProd = parm["PROD_SUB_GROUP"] == null ? "" : parm["PROD_SUB_GROUP"].ToString().Trim();
            string prod = parm["PRODUCT"] == null ? "" : parm["PRODUCT"].ToString().Trim();
            string dept = parm["DEPARTMENT"] == null ? "" : parm["DEPARTMENT"].ToString().Trim();
            string cat = parm["PROD_CAT"] == null ? "" : parm["PROD_CAT"].ToString().Trim();
            string groupLvl = parm["GROUPLVL"] == null ? "" : parm["GROUPLVL"].ToString().Trim(); //SHOW PRODUCT GROUP OR MAJOR GROUP OR NEITHER OF THEM
            // When DATA equals "1", the closing Gr Total row is left out.
            string columnheadtype = parm["DATA"] == null ? "" : parm["DATA"].ToString().Trim();


            // mnth and amtId hold the names of the quantity column and the value column for the
            // current row's month.
            string mnth = "";
            string amtId = "";
            // prevProp, prevItem and prevQtyDec remember the last detail row, so the loop can tell
            // when the company or the item changes and label the subtotal rows for the group just
            // closed.
            string prevProp = "";
            string prevItem = "";
            string item = "";
            string prevQtyDec = "";
            // pUom is filled from COMPANY_ID, not from a unit, and is compared with prevProp to
            // detect a company change.
            string pUom = "";
            string pQtyDec = "";
            string catHead = "";
            string ccat = "";
            // totalVal and totalQty are scratch sums that are reset before each row's
            // across-months total.
            double totalVal = 0;
            double totalQty = 0;
            try
            {
                // The query wraps each list body in ('...'). For example, 01','02 stays 01','02
                // and gives IN ('01','02'), and a quote inside a value is doubled. An empty input
                // gives IN ('').
                string compList = fnSqlInListBody(sComp);
                string parentList = fnSqlInListBody(parent);
                string majGrpList = fnSqlInListBody(majGrp);
                string prodGrpList = fnSqlInListBody(prodGrp);
                string subProdList = fnSqlInListBody(subProd);
                string deptList = fnSqlInListBody(dept);
                string catList = fnSqlInListBody(cat);
                // EOMONTH moves the end date to the last day of its month, and style 23 formats it
                // as yyyy-mm-dd, so the BETWEEN filter covers the whole final month. sDate is
                // overwritten with the database's answer.
                mSql = "SELECT CONVERT(VARCHAR,EOMONTH('" + sDate.Replace("'", "''") + "'),23)";
                sDate = objCon.Getstringvalue(mSql);
                // Only these two grouping levels need the category heading label and the extra
                // ORDER BY key in ccat.
                if (groupLvl == "PRODUCTGROUP" || groupLvl == "MAJORGROUP")
                {
                    // This label is shown instead of a group name for rows whose INP_ITEM_CAT is
                    // not 0. When it comes back null or empty, the fixed text Product Category is
                    // used.
                    mSql = "SELECT CAT_HD_NM FROM STR_CONTROL WHERE COMPANY_ID IN ('" + compList + "')";
                    catHead = objCon.Getstringvalue(mSql);
                    if (catHead == null || catHead == "") catHead = "Product Category";
                    // ccat ends in a comma because it is spliced directly in front of the next
                    // ORDER BY column.
                    if (groupLvl == "PRODUCTGROUP")
                        ccat = "PRODUCTGROUP,";
                    else if (groupLvl == "MAJORGROUP")
                        ccat = "MAJORGROUP,";                    
                }
                // ISNULL maps a missing INP_ITEM_CAT to 0, so such rows are treated like product
                // rows in every CASE below.
                mSql = "SELECT A.COMPANY_ID,MAX(CO.COMPANY_NM) AS COMPANY_NM,ISNULL(A.INP_ITEM_CAT,0) AS INPITEMMCAT, ";
                // Each FORMAT branch here must match the GROUP BY branch and the ORDER BY branch
                // further down, because SQL Server rejects a selected expression that is neither
                // grouped nor aggregated.
                if (flag == "1")
                    mSql = mSql + " A.COST_ID AS CCSTRID,MAX(C.STORE_NM) AS CCSTORE,  ";
                else if (flag == "2")
                    mSql = mSql + " IIF ( ISNULL(C.COST_GR_ID,'')='', A.COST_ID,CG.COST_GR_ID) AS PCCID, MAX(IIF (ISNULL(C.COST_GR_ID,'')='', C.STORE_NM,CG.COST_GR_NM)) AS PARENTCCSTORE,   ";
                else if (flag == "3")
                    mSql = mSql + " IIF ( ISNULL(C.DEPART_ID,'')='', 'No Department',DP.DEPART_ID) AS DEPARTID,MAX(IIF (ISNULL(C.DEPART_ID,'')='', 'No Department',DP.DEPART_NM)) AS DEPARTNM,";
                // Rows with a non-zero INP_ITEM_CAT all fall into one group with id '***',
                // labelled with catHead, instead of a product group.
                if (groupLvl == "PRODUCTGROUP")
                    mSql = mSql + " CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN E.PROD_GR_ID ELSE '***' END AS GR_ID,MAX(CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN J.PROD_GR_NM ELSE '"+ catHead.Replace("'", "''") + "'  END)  AS PRODUCTGROUP,";
                else if (groupLvl == "MAJORGROUP")
                    mSql = mSql + " CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN MG.MAJ_GRP_ID ELSE '***' END AS MGRPID,MAX(CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN MG.MAJ_GRP_NM ELSE '" + catHead.Replace("'", "''") + "'  END)  AS MAJORGROUP ,";
                // For INP_ITEM_CAT 0 the item name is the two product name parts joined by a
                // space, and for 2 it is the category name. Any other value yields NULL because
                // the CASE has no ELSE.
                mSql += " MAX(CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN ISNULL(E.PROD_NM1,'')+' '+ISNULL(E.PROD_NM2,'') WHEN 2   THEN O.PROD_CAT_NM END) AS ITEMNAME ,";
                // QTY first converts each line to base units and then divides by the alternative
                // factor whenever PROD_UOM differs from ZB. For example, lines of 10 and 5 with
                // base factor 1 and alternative factor 5 give 15/5 = 3. MM is two-digit month text
                // and YY is the year, and together they later name the month columns. The inner
                // joins drop transactions with no matching store, type or company row.
                mSql = mSql + "    MAX(C.CA8) AS CCSTRSHRT,SUM(LAND_VAL_BASE) VALUE,    SUM(RECPT_ISSUE_QTY*UOM_CONV_FACTOR_BASE)/ MAX(IIF(E.PROD_UOM<>E.ZB,AU.CONV_FACTOR,1)) AS QTY,    FORMAT(B.STOCK_POST_DT,'MM') MM,  DATEPART(YEAR,B.STOCK_POST_DT) YY,   CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN A.PROD_ID WHEN 2 THEN A.PROD_CAT_ID END AS PRODID  ,    MAX(A.UOM_ID) AS UOM_ID, MAX(U.VAL_DECIM_LIMIT) AS QTYDEC ,    MAX(CASE LEN(ISNULL(U.SHRT_NM,'')) WHEN 0 THEN A.UOM_ID ELSE U.SHRT_NM END) UOM  FROM STR_TRN_PROD A    INNER JOIN STR_TRN B ON A.COMPANY_ID=B.COMPANY_ID AND   A.STORE_ID=B.STORE_ID AND A.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND "+
                    "AND A.STR_TRN_SNO=B.STR_TRN_SNO    INNER JOIN STR_STORE C ON C.COMPANY_ID=A.COMPANY_ID AND C.STORE_ID=A.COST_ID   " +
                    "INNER JOIN STR_TRN_TYPE_V2 H ON H.COMPANY_ID=B.COMPANY_ID AND H.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND AND H.STR_TRN_TY_ID=B.STR_TRN_TY_ID    "+
                    "INNER JOIN MST_COMPANY CO ON CO.COMPANY_ID=B.COMPANY_ID AND H.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND AND H.STR_TRN_TY_ID=B.STR_TRN_TY_ID    "+
                    "LEFT OUTER  JOIN MST_PROD E ON E.COMPANY_ID=A.COMPANY_ID AND E.PROD_ID=A.PROD_ID    " +
                    "LEFT OUTER JOIN MST_UOM  U ON U.UOM_ID=A.UOM_ID    " +
                    "LEFT OUTER JOIN MST_UOM_ALTERNATIVE  AU ON AU.COMPANY_ID=A.COMPANY_ID AND AU.PROD_ID=A.PROD_ID AND AU.FROM_UOM_ID=E.PROD_UOM AND AU.TO_UOM_ID=E.ZB    " +
                    "LEFT OUTER  JOIN MST_PARTY S ON S.COMPANY_ID=B.COMPANY_ID AND S.PARTY_TY_ID=B.SUB_AC_TY_IND AND S.PARTY_ID=B.SUB_AC_CD  " +
                    "LEFT OUTER  JOIN MST_PROD_CATEGORY O ON O.COMPANY_ID=A.COMPANY_ID AND O.PROD_CAT_ID=A.PROD_CAT_ID   ";
                // These joins add the CG and DP aliases only when the chosen FORMAT refers to
                // them.
                if (flag == "2")
                    mSql = mSql + " LEFT OUTER JOIN STR_COST_CENTER_GROUP CG ON CG.COMPANY_ID=C.COMPANY_ID AND CG.COST_GR_ID=C.COST_GR_ID ";
                else if (flag == "3")
                    mSql = mSql + " LEFT OUTER JOIN MST_DEPART DP ON DP.COMPANY_ID=C.COMPANY_ID AND DP.DEPART_ID=C.DEPART_ID ";
                // J is joined for both levels because the MAJORGROUP join reaches MG through
                // J.MAJ_GRP_ID.
                if (groupLvl == "PRODUCTGROUP" || groupLvl == "MAJORGROUP")
                    mSql = mSql + " LEFT OUTER  JOIN MST_PROD_GROUP J ON J.COMPANY_ID=E.COMPANY_ID AND J.PROD_GR_ID=E.PROD_GR_ID  ";
                if (groupLvl == "MAJORGROUP")
                    mSql = mSql + " LEFT OUTER JOIN\t AAMSTM0061\t MG ON MG.COMPANY_ID=J.COMPANY_ID AND MG.MAJ_GRP_ID=J.MAJ_GRP_ID ";
                mSql = mSql + " WHERE   A.COMPANY_ID IN ('"+compList+"') AND B.STATUS=5 AND B.RECPT_ISSUE_IND IN ('I','J')  AND B.STOCK_POST_DT BETWEEN '"+fDate.Replace("'", "''")+"' AND '"+sDate+"'  AND C.APPL_GS_CAT IN('G','S') AND ISNULL(A.BASE_STR_TRN_TY_ID,'')<>'I2'   ";
                // Limits cost ids to stores whose cost group appears in the PARENT list.
                if (parent != "" && parent != null)
                {
                    mSql = mSql + " and a.cost_id in (select store_id from str_store where company_id IN ('" + compList + "') and cost_gr_id in ('" + parentList + "')) ";
                }
                if (group != "" && group != null)
                {
                    // GROUP is compared as a single value, not as a list.
                    mSql = mSql + " and a.cost_id in (select store_id from aastrm0042 where company_id in ('" + compList + "') and str_gr_id= '" + group.Replace("'", "''") + "') ";
                }
                if (majGrp != "" && majGrp != null)
                {
                    // The major group filter works by allowing every product group that belongs to
                    // the listed major groups.
                    mSql = mSql + " and E.prod_gr_id in (select prod_gr_id from mst_prod_group where company_id in ('" + compList + "') and maj_grp_id in ('" + majGrpList + "') ) ";
                }
                if (prodGrp != "" && prodGrp != null)
                    mSql = mSql + " and E.prod_gr_id in ('" + prodGrpList + "') ";
                // Each value must be a sub group and a group joined by a dash. For example, sub
                // group 01 of group A is matched by 01-A.
                if (subProd != "" && subProd != null)   
                    mSql = mSql + " and E.prod_sub_gr_id +'-'+E.prod_gr_id in ('" + subProdList + "') ";
                // PRODUCT is a single product id. Because E is joined on PROD_ID, this leaves only
                // product rows.
                if (prod != "" && prod != null)
                    mSql = mSql + "and E.prod_id='" + prod.Replace("'", "''") + "' ";
                if (dept != "" && dept != null)
                    mSql = mSql + "and a.cost_id in (select STORE_ID from str_store where company_id IN ('" + compList + "') and depart_id in ('" + deptList + "'))";
                if (cat != "" && cat != null)
                    mSql = mSql + " and O.PROD_CAT_ID in ('" + catList + "') ";
                // The supplier is matched against the party on the transaction header, through the
                // S join.
                if (supp != "" && supp != null)
                    mSql = mSql + "  and S.PARTY_ID = '" + supp.Replace("'", "''") + "' ";
                // E.PROD_UOM is grouped so that the QTY division uses one unit per group. The
                // result is one row per company, item, month and any optional grouping column.
                mSql = mSql + " GROUP BY A.COMPANY_ID,CO.COMPANY_NM,ISNULL(A.INP_ITEM_CAT,0),CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN A.PROD_ID WHEN 2 THEN A.PROD_CAT_ID END ,FORMAT(B.STOCK_POST_DT,'MM'),DATEPART(YEAR,B.STOCK_POST_DT),E.PROD_UOM ";
                if (flag == "1")
                    mSql = mSql + " ,A.COST_ID ";
                else if (flag == "2")
                    mSql = mSql + " ,IIF ( ISNULL(C.COST_GR_ID,'')='', A.COST_ID,CG.COST_GR_ID) ";
                else if (flag == "3")
                    mSql = mSql + " ,IIF ( ISNULL(C.DEPART_ID,'')='', 'No Department',DP.DEPART_ID) ";
                if (groupLvl == "PRODUCTGROUP")
                    mSql = mSql + " ,CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN E.PROD_GR_ID ELSE '***' END ";
                else if (groupLvl == "MAJORGROUP")
                    mSql = mSql + " ,CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN MG.MAJ_GRP_ID ELSE '***' END";
                // The sort keeps each item's rows together and, within an item, each company's
                // rows together, which the break checks in the loop depend on. YY and MM come last
                // so months appear in order.
                if (flag == "1")
                    mSql = mSql + " ORDER BY INPITEMMCAT,ITEMNAME,PRODID,CO.COMPANY_NM,"+ccat+"CCSTORE,YY,MM";
                else if (flag == "2")
                    mSql = mSql + " ORDER BY INPITEMMCAT,ITEMNAME,PRODID,CO.COMPANY_NM,"+ccat+"PARENTCCSTORE,YY,MM ";
                else if (flag == "3")
                    mSql = mSql + " ORDER BY INPITEMMCAT,ITEMNAME,PRODID,CO.COMPANY_NM,"+ccat+"DEPARTNM,YY,MM";
                else
                    mSql = mSql + " ORDER BY INPITEMMCAT,ITEMNAME,PRODID,CO.COMPANY_NM,"+ccat+"YY,MM";
                DataTable dt = objCon.GetDatatable(mSql);

                // fnGetMonthBwDate receives only FROMDT and TODT. Its JSON result is read as a
                // table whose MNTH_ID and AMT fields name the quantity and value column for each
                // month, in column order.
                Hashtable ht1 = new Hashtable();
                ht1.Add("FROMDT", sFromDt);
                ht1.Add("TODT", sToDt);
                string s1 = fnGetMonthBwDate(ht1);
                DataTable dt2 = JsonConvert.DeserializeObject<DataTable>(s1.ToString());
                DataTable dtFinal = new DataTable();
                dtFinal.Columns.Add("COMPANY_ID");
                dtFinal.Columns.Add("COMPANY_NM");
                dtFinal.Columns.Add("ITEMNAME");                
                dtFinal.Columns.Add("UOM");
                if (flag == "1")
                    dtFinal.Columns.Add("CCSTORE");
                else if (flag == "2")
                    dtFinal.Columns.Add("PARENTCCSTORE");
                else if (flag == "3")
                    dtFinal.Columns.Add("DEPARTNM");
                if (groupLvl == "PRODUCTGROUP")
                    dtFinal.Columns.Add("PRODUCTGROUP");
                else if (groupLvl == "MAJORGROUP")
                    dtFinal.Columns.Add("MAJORGROUP");
                // CLR is set to bgcolor on subtotal rows and stays empty on detail rows.
                dtFinal.Columns.Add("QTYDEC");
                dtFinal.Columns.Add("TOTALVAL");
                dtFinal.Columns.Add("TQTY");
                dtFinal.Columns.Add("CLR");
                // Each month adds its quantity column and then its value column. The names must
                // equal the query's YY+MM and YY+MM+AMT, or the cell assignment in the loop throws
                // and the catch returns FAILED. A repeated month name would throw here as a
                // duplicate column.
                foreach (DataRow row in dt2.Rows)
                {

                    dtFinal.Columns.Add(row["MNTH_ID"].ToString().Trim());//Qty
                    dtFinal.Columns.Add(row["AMT"].ToString().Trim());//Value
                }

                int mainCount = 0;
                // Each query row becomes its own output row with only its month filled, so an item
                // bought in three months produces three detail rows rather than one merged row.
                foreach (DataRow row in dt.Rows)
                {
                    mnth = row["YY"].ToString().Trim() + row["MM"].ToString().Trim();
                    amtId = row["YY"].ToString().Trim() + row["MM"].ToString().Trim() + "AMT";
                    pUom = row["COMPANY_ID"].ToString().Trim();
                    item = row["ITEMNAME"].ToString().Trim();
                    // An empty QTYDEC becomes "0" here. This value travels through prevQtyDec to
                    // the subtotal rows.
                    pQtyDec = row["QTYDEC"] != null && row["QTYDEC"].ToString().Trim() != "" ? row["QTYDEC"].ToString().Trim() : "0";
                    // An item break is detected by ITEMNAME changing. On the first row prevItem is
                    // empty, so nothing is emitted before the first detail row.
                    if (item != prevItem && prevItem != "")
                    {
                        // A single company has no comma, so the split has length 1 and no Property
                        // Total row is added. The quote-comma-quote separator makes it greater
                        // than 1.
                        if (sComp.ToString().Trim().Split(',').Length > 1)
                        {
                            // This Property Total closes the last company of the previous item
                            // before that item's Total row is written.
                            DataRow rowP = dtFinal.NewRow();
                            if (flag == "1")
                                rowP["CCSTORE"] = "Property Total";
                            else if (flag == "2")
                                rowP["PARENTCCSTORE"] = "Property Total";
                            else if (flag == "3")
                                rowP["DEPARTNM"] = "Property Total";
                            rowP["CLR"] = "bgcolor";
                            rowP["QTYDEC"] = prevQtyDec;
                            foreach (DataRow r in dt2.Rows)
                            {
                                DataRow r2 = r;
                                double amtTot = 0;
                                string amount = r2["AMT"].ToString().Trim();
                                // Sums this month's value over detail rows of the previous company
                                // and item. Subtotal rows leave COMPANY_ID and ITEMNAME null, so
                                // they never match and are not counted twice.
                                amtTot = dtFinal.AsEnumerable().Where(a => a.Field<string>("COMPANY_ID") == prevProp && a.Field<string>("ITEMNAME") == prevItem && a.Field<string>(amount) != null).Sum(g => Convert.ToDouble(g.Field<string>(amount)));
                                // A zero sum is stored as null, so months with no movement stay
                                // blank.
                                if (Convert.ToDouble(amtTot) != 0)
                                    rowP[amount] = amtTot.ToString().Trim();
                                else
                                    rowP[amount] = null;
                                double qtyTot = 0;
                                string qty = r2["MNTH_ID"].ToString().Trim();
                                qtyTot = dtFinal.AsEnumerable().Where(a => a.Field<string>("COMPANY_ID") == prevProp && a.Field<string>("ITEMNAME") == prevItem && a.Field<string>(qty) != null).Sum(g => Convert.ToDouble(g.Field<string>(qty)));
                                if (Convert.ToDouble(qtyTot) != 0)
                                    rowP[qty] = qtyTot.ToString().Trim();
                                else
                                    rowP[qty] = null;
                            }
                            // The row total is the sum of this subtotal row's own month cells,
                            // with blank cells counted as 0.
                            totalVal = 0;
                            totalQty = 0;
                            foreach (DataRow r in dt2.Rows)
                            {
                                DataRow r2 = r;
                                string amntId = r2["AMT"].ToString().Trim();
                                double valsum = rowP[amntId] != null && rowP[amntId].ToString().Trim() != "" ? Convert.ToDouble(rowP[amntId].ToString().Trim()) : 0;
                                totalVal = totalVal + valsum;
                                string qtyId = r2["MNTH_ID"].ToString().Trim();
                                double qtysum = rowP[qtyId] != null && rowP[qtyId].ToString().Trim() != "" ? Convert.ToDouble(rowP[qtyId].ToString().Trim()) : 0;
                                totalQty = totalQty + qtysum;
                            }
                            if (Convert.ToDouble(totalVal) != 0)
                                rowP["TOTALVAL"] = totalVal;
                            else
                                rowP["TOTALVAL"] = null;
                            if (Convert.ToDouble(totalQty) != 0)
                                rowP["TQTY"] = totalQty;
                            else
                                rowP["TQTY"] = null;
                            dtFinal.Rows.Add(rowP);
                        }

                        // Total sums by ITEMNAME alone, so it covers every company of the item.
                        // For example, 100 in one company and 50 in another for a month give
                        // Property Totals of 100 and 50 and a Total of 150.
                        DataRow rowT = dtFinal.NewRow();
                        if (flag == "1")
                            rowT["CCSTORE"] = "Total";
                        else if (flag == "2")
                            rowT["PARENTCCSTORE"] = "Total";
                        else if (flag == "3")
                            rowT["DEPARTNM"] = "Total";
                        rowT["CLR"] = "bgcolor";
                        rowT["QTYDEC"] = prevQtyDec;
                        foreach (DataRow r in dt2.Rows)
                        {
                            DataRow r2 = r;
                            double amtTot = 0;
                            string amount = r2["AMT"].ToString().Trim();
                            amtTot = dtFinal.AsEnumerable().Where(a => a.Field<string>("ITEMNAME") == prevItem && a.Field<string>(amount) != null).Sum(g => Convert.ToDouble(g.Field<string>(amount)));
                            if (Convert.ToDouble(amtTot) != 0)
                                rowT[amount] = amtTot.ToString().Trim();
                            else
                                rowT[amount] = null;
                            double qtyTot = 0;
                            string qty = r2["MNTH_ID"].ToString().Trim();
                            qtyTot = dtFinal.AsEnumerable().Where(a => a.Field<string>("ITEMNAME") == prevItem && a.Field<string>(qty) != null).Sum(g => Convert.ToDouble(g.Field<string>(qty)));
                            if (Convert.ToDouble(qtyTot) != 0)
                                rowT[qty] = qtyTot.ToString().Trim();
                            else
                                rowT[qty] = null;
                        }
                        totalVal = 0;
                        totalQty = 0;
                        foreach (DataRow r in dt2.Rows)
                        {
                            DataRow r2 = r;
                            string amntId = r2["AMT"].ToString().Trim();
                            double valsum = rowT[amntId] != null && rowT[amntId].ToString().Trim() != "" ? Convert.ToDouble(rowT[amntId].ToString().Trim()) : 0;
                            totalVal = totalVal + valsum;
                            string qtyId = r2["MNTH_ID"].ToString().Trim();
                            double qtysum = rowT[qtyId] != null && rowT[qtyId].ToString().Trim() != "" ? Convert.ToDouble(rowT[qtyId].ToString().Trim()) : 0;
                            totalQty = totalQty + qtysum;
                        }
                        if (Convert.ToDouble(totalVal) != 0)
                            rowT["TOTALVAL"] = totalVal;
                        else
                            rowT["TOTALVAL"] = null;
                        if (Convert.ToDouble(totalQty) != 0)
                            rowT["TQTY"] = totalQty;
                        else
                            rowT["TQTY"] = null;
                        dtFinal.Rows.Add(rowT);
                        // prevProp is cleared so the company check below does not add a second
                        // Property Total for the same break.
                        prevProp = "";
                    }

                    // A company change inside the same item closes the previous company's block.
                    // It is skipped right after an item break because prevProp is empty then.
                    if (pUom != prevProp && prevProp != "")
                    {
                        DataRow rowP = dtFinal.NewRow();
                        if (flag == "1")
                            rowP["CCSTORE"] = "Property Total";
                        else if (flag == "2")
                            rowP["PARENTCCSTORE"] = "Property Total";
                        else if (flag == "3")
                            rowP["DEPARTNM"] = "Property Total";
                        rowP["CLR"] = "bgcolor";
                        rowP["QTYDEC"] = prevQtyDec;
                        foreach (DataRow r in dt2.Rows)
                        {
                            DataRow r2 = r;
                            double amtTot = 0;
                            string amount = r2["AMT"].ToString().Trim();
                            amtTot = dtFinal.AsEnumerable().Where(a => a.Field<string>("COMPANY_ID") == prevProp && a.Field<string>("ITEMNAME") == prevItem && a.Field<string>(amount) != null).Sum(g => Convert.ToDouble(g.Field<string>(amount)));
                            if (Convert.ToDouble(amtTot) != 0)
                                rowP[amount] = amtTot.ToString().Trim();
                            else
                                rowP[amount] = null;
                            double qtyTot = 0;
                            string qty = r2["MNTH_ID"].ToString().Trim();
                            qtyTot = dtFinal.AsEnumerable().Where(a => a.Field<string>("COMPANY_ID") == prevProp && a.Field<string>("ITEMNAME") == prevItem && a.Field<string>(qty) != null).Sum(g => Convert.ToDouble(g.Field<string>(qty)));
                            if (Convert.ToDouble(qtyTot) != 0)
                                rowP[qty] = qtyTot.ToString().Trim();
                            else
                                rowP[qty] = null;
                        }
                        totalVal = 0;
                        totalQty = 0;
                        foreach (DataRow r in dt2.Rows)
                        {
                            DataRow r2 = r;
                            string amntId = r2["AMT"].ToString().Trim();
                            double valsum = rowP[amntId] != null && rowP[amntId].ToString().Trim() != "" ? Convert.ToDouble(rowP[amntId].ToString().Trim()) : 0;
                            totalVal = totalVal + valsum;
                            string qtyId = r2["MNTH_ID"].ToString().Trim();
                            double qtysum = rowP[qtyId] != null && rowP[qtyId].ToString().Trim() != "" ? Convert.ToDouble(rowP[qtyId].ToString().Trim()) : 0;
                            totalQty = totalQty + qtysum;
                        }
                        if (Convert.ToDouble(totalVal) != 0)
                            rowP["TOTALVAL"] = totalVal;
                        else
                            rowP["TOTALVAL"] = null;
                        if (Convert.ToDouble(totalQty) != 0)
                            rowP["TQTY"] = totalQty;
                        else
                            rowP["TQTY"] = null;
                        dtFinal.Rows.Add(rowP);
                    }

                    // The new detail row gets only this row's month, and its other month cells
                    // stay null, which the sums treat as 0.
                    DataRow _r = dtFinal.NewRow();
                    // An empty QTY or VALUE is written as the string "0".
                    _r[mnth] = (row["QTY"] != null && row["QTY"].ToString().Trim() != "") ? row["QTY"].ToString().Trim() : "0";
                    _r[amtId] = (row["VALUE"] != null && row["VALUE"].ToString().Trim() != "") ? row["VALUE"].ToString().Trim() : "0";
                    _r["COMPANY_ID"] = row["COMPANY_ID"].ToString().Trim();
                    _r["COMPANY_NM"] = row["COMPANY_NM"].ToString().Trim();
                    _r["ITEMNAME"] = row["ITEMNAME"].ToString().Trim();
                    _r["UOM"] = row["UOM"].ToString().Trim();
                    if (flag == "1")
                        _r["CCSTORE"] = row["CCSTORE"].ToString().Trim();
                    else if (flag == "2")
                        _r["PARENTCCSTORE"] = row["PARENTCCSTORE"].ToString().Trim();
                    else if (flag == "3")
                        _r["DEPARTNM"] = row["DEPARTNM"].ToString().Trim();
                    if (groupLvl == "PRODUCTGROUP")
                        _r["PRODUCTGROUP"] = row["PRODUCTGROUP"].ToString().Trim();
                    else if (groupLvl == "MAJORGROUP")
                        _r["MAJORGROUP"] = row["MAJORGROUP"].ToString().Trim();
                    // QTYDEC is copied as it comes here, without the "0" default that pQtyDec
                    // uses.
                    _r["QTYDEC"] = row["QTYDEC"].ToString().Trim();
                    totalVal = 0;
                    totalQty = 0;
                    // For a detail row only one month is filled, so TOTALVAL equals VALUE. For
                    // example, VALUE 250 gives 250, and VALUE 0 gives null.
                    foreach (DataRow r in dt2.Rows)
                    {
                        DataRow r2 = r;
                        string amntId = r2["AMT"].ToString().Trim();
                        double valsum = _r[amntId] != null && _r[amntId].ToString().Trim() != "" ? Convert.ToDouble(_r[amntId].ToString().Trim()) : 0;
                        totalVal = totalVal + valsum;
                        string qtyId = r2["MNTH_ID"].ToString().Trim();
                        double qtysum = _r[qtyId] != null && _r[qtyId].ToString().Trim() != "" ? Convert.ToDouble(_r[qtyId].ToString().Trim()) : 0;
                        totalQty = totalQty + qtysum;
                    }
                    if (Convert.ToDouble(totalVal) != 0)
                        _r["TOTALVAL"] = totalVal;
                    else
                        _r["TOTALVAL"] = null;
                    if (Convert.ToDouble(totalQty) != 0)
                        _r["TQTY"] = totalQty;
                    else
                        _r["TQTY"] = null;

                    dtFinal.Rows.Add(_r);
                    // These values are saved after the row is added, so the next iteration
                    // compares against this row.
                    prevProp = pUom;
                    prevItem = item;
                    prevQtyDec = pQtyDec;
                    mainCount++;
                }

                // The loop emits totals only when the next item begins, so the last item's totals
                // are added here. With no query rows nothing is added and the table stays empty.
                if (dtFinal.Rows.Count > 0)
                {
                    if (sComp.ToString().Trim().Split(',').Length > 1)
                    {
                        DataRow rowP = dtFinal.NewRow();
                        if (flag == "1")
                            rowP["CCSTORE"] = "Property Total";
                        else if (flag == "2")
                            rowP["PARENTCCSTORE"] = "Property Total";
                        else if (flag == "3")
                            rowP["DEPARTNM"] = "Property Total";
                        rowP["CLR"] = "bgcolor";
                        rowP["QTYDEC"] = prevQtyDec;
                        foreach (DataRow r in dt2.Rows)
                        {
                            DataRow r2 = r;
                            double amtTot = 0;
                            string amount = r2["AMT"].ToString().Trim();
                            amtTot = dtFinal.AsEnumerable().Where(a => a.Field<string>("COMPANY_ID") == prevProp && a.Field<string>("ITEMNAME") == prevItem && a.Field<string>(amount) != null).Sum(g => Convert.ToDouble(g.Field<string>(amount)));
                            if (Convert.ToDouble(amtTot) != 0)
                                rowP[amount] = amtTot.ToString().Trim();
                            else
                                rowP[amount] = null;
                            double qtyTot = 0;
                            string qty = r2["MNTH_ID"].ToString().Trim();
                            qtyTot = dtFinal.AsEnumerable().Where(a => a.Field<string>("COMPANY_ID") == prevProp && a.Field<string>("ITEMNAME") == prevItem && a.Field<string>(qty) != null).Sum(g => Convert.ToDouble(g.Field<string>(qty)));
                            if (Convert.ToDouble(qtyTot) != 0)
                                rowP[qty] = qtyTot.ToString().Trim();
                            else
                                rowP[qty] = null;
                        }
                        totalVal = 0;
                        totalQty = 0;
                        foreach (DataRow r in dt2.Rows)
                        {
                            DataRow r2 = r;
                            string amntId = r2["AMT"].ToString().Trim();
                            double valsum = rowP[amntId] != null && rowP[amntId].ToString().Trim() != "" ? Convert.ToDouble(rowP[amntId].ToString().Trim()) : 0;
                            totalVal = totalVal + valsum;
                            string qtyId = r2["MNTH_ID"].ToString().Trim();
                            double qtysum = rowP[qtyId] != null && rowP[qtyId].ToString().Trim() != "" ? Convert.ToDouble(rowP[qtyId].ToString().Trim()) : 0;
                            totalQty = totalQty + qtysum;
                        }
                        if (Convert.ToDouble(totalVal) != 0)
                            rowP["TOTALVAL"] = totalVal;
                        else
                            rowP["TOTALVAL"] = null;
                        if (Convert.ToDouble(totalQty) != 0)
                            rowP["TQTY"] = totalQty;
                        else
                            rowP["TQTY"] = null;
                        dtFinal.Rows.Add(rowP);
                    }
                    // This final Total row closes the last item, summing its rows across all
                    // companies.
                    DataRow rowT = dtFinal.NewRow();
                    if (flag == "1")
                        rowT["CCSTORE"] = "Total";
                    else if (flag == "2")
                        rowT["PARENTCCSTORE"] = "Total";
                    else if (flag == "3")
                        rowT["DEPARTNM"] = "Total";
                    rowT["CLR"] = "bgcolor";
                    rowT["QTYDEC"] = prevQtyDec;
                    foreach (DataRow r in dt2.Rows)
                    {
                        DataRow r2 = r;
                        double amtTot = 0;
                        string amount = r2["AMT"].ToString().Trim();
                        amtTot = dtFinal.AsEnumerable().Where(a => a.Field<string>("ITEMNAME") == prevItem && a.Field<string>(amount) != null).Sum(g => Convert.ToDouble(g.Field<string>(amount)));
                        if (Convert.ToDouble(amtTot) != 0)
                            rowT[amount] = amtTot.ToString().Trim();
                        else
                            rowT[amount] = null;
                        double qtyTot = 0;
                        string qty = r2["MNTH_ID"].ToString().Trim();
                        qtyTot = dtFinal.AsEnumerable().Where(a => a.Field<string>("ITEMNAME") == prevItem && a.Field<string>(qty) != null).Sum(g => Convert.ToDouble(g.Field<string>(qty)));
                        if (Convert.ToDouble(qtyTot) != 0)
                            rowT[qty] = qtyTot.ToString().Trim();
                        else
                            rowT[qty] = null;
                    }
                    totalVal = 0;
                    totalQty = 0;
                    foreach (DataRow r in dt2.Rows)
                    {
                        DataRow r2 = r;
                        string amntId = r2["AMT"].ToString().Trim();
                        double valsum = rowT[amntId] != null && rowT[amntId].ToString().Trim() != "" ? Convert.ToDouble(rowT[amntId].ToString().Trim()) : 0;
                        totalVal = totalVal + valsum;
                        string qtyId = r2["MNTH_ID"].ToString().Trim();
                        double qtysum = rowT[qtyId] != null && rowT[qtyId].ToString().Trim() != "" ? Convert.ToDouble(rowT[qtyId].ToString().Trim()) : 0; 
                        totalQty = totalQty + qtysum;
                    }
                    if (Convert.ToDouble(totalVal) != 0)
                        rowT["TOTALVAL"] = totalVal;
                    else
                        rowT["TOTALVAL"] = null;
                    if (Convert.ToDouble(totalQty) != 0)
                        rowT["TQTY"] = totalQty;
                    else
                        rowT["TQTY"] = null;
                    dtFinal.Rows.Add(rowT);

                    // The grand total row holds values only. Its quantities and QTYDEC are left
                    // empty.
                    if (columnheadtype != "1")
                    {
                        DataRow rowTt = dtFinal.NewRow();
                        if (flag == "1")
                            rowTt["CCSTORE"] = "Gr Total";
                        else if (flag == "2")
                            rowTt["PARENTCCSTORE"] = "Gr Total";
                        else if (flag == "3")
                            rowTt["DEPARTNM"] = "Gr Total";
                        rowTt["CLR"] = "bgcolor";
                        
                        foreach (DataRow r in dt2.Rows)
                        {
                            DataRow r2 = r;
                            double amtTot = 0;
                            string amount = r2["AMT"].ToString().Trim();
                            // The non-null COMPANY_ID test keeps only detail rows, so the grand
                            // total skips every Property Total and Total row.
                            amtTot = dtFinal.AsEnumerable().Where(a => a.Field<string>("COMPANY_ID") != null && a.Field<string>(amount) != null).Sum(g => Convert.ToDouble(g.Field<string>(amount)));
                            if (Convert.ToDouble(amtTot) != 0)
                                rowTt[amount] = amtTot.ToString().Trim();
                            else
                                rowTt[amount] = null;
                        }
                        totalVal = 0;
                        foreach (DataRow r in dt2.Rows)
                        {
                            DataRow r2 = r;
                            string amntId = r2["AMT"].ToString().Trim();
                            double valsum = rowTt[amntId] != null && rowTt[amntId].ToString().Trim() != "" ? Convert.ToDouble(rowTt[amntId].ToString().Trim()) : 0;
                            totalVal = totalVal + valsum;
                        }
                        if (Convert.ToDouble(totalVal) != 0)
                            rowTt["TOTALVAL"] = totalVal;
                        else
                            rowTt["TOTALVAL"] = null;
                        dtFinal.Rows.Add(rowTt);
                    }
                }

                // dt2 is returned next to the rows, so each MNTH_ID and AMT column in dtResult can
                // be matched to its month.
                var result = new { dtResult = dtFinal, dtColumn = dt2 };
                returnjson = JsonConvert.SerializeObject(result);
            }
            catch(Exception ex)
            {
                // Any failure, such as a query error, a bad number conversion or a missing month
                // column, is logged with the exception message and the shared company, user and
                // connection values.
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnGetMonth",null, null, null, null, null);
                returnjson = JsonConvert.SerializeObject("FAILED");
            }
            return returnjson;
        }

        /// <summary>
        /// Escapes a quote-comma-quote separated list so it can sit inside ('...'). It splits on
        /// the separator, doubles the single quotes in each part and rejoins the parts. For
        /// example, A','O'B becomes A','O''B.
        /// </summary>
        private static string fnSqlInListBody(string value)
        {
            // Splitting on the three-character separator keeps it out of the escaping, so only
            // quotes inside values are doubled. A null value would throw, but fnGetMonth always
            // passes at least an empty string.
            string[] parts = value.Split(new string[] { "','" }, StringSplitOptions.None);
            for (int i = 0; i < parts.Length; i++)
                parts[i] = parts[i].Replace("'", "''");
            return string.Join("','", parts);
        }
    }
}
