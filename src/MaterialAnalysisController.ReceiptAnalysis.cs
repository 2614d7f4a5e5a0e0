/*
 * Builds two material-analysis reports as JSON: a receipt line listing with product subtotals and
 * a grand total, and a department consumption summary that dispatches on a grouping level. The
 * receipt report and the product-group consumption report each read filters from a Hashtable and
 * build SQL in the shared mSql field. Each runs that SQL through objCon.GetDatatable and copies
 * the rows into a new string-column DataTable, inserting labelled total rows as it goes. Each then
 * serialises the table into the shared strResJson field. Caller id lists pass through
 * fnSqlInListNumbersBare before they reach IN clauses, and errors are logged through clsDbLog.
 */
using System;
using System.Collections;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MP_RPT_API.DAL;
using CommonFunction;


namespace MP_RPT_API.Controllers
{
    public partial class MaterialAnalysisController : ApiController
    {
        #region Receipt Analysis
        /// <summary>
        /// Turns a comma-separated list into SQL IN-list text. Each item is either a single-quoted
        /// token, in which doubled quotes collapse to one, or bare text up to the next comma,
        /// trimmed. Bare items matching an optional minus, digits and an optional fraction are
        /// written as they are. Everything else is re-quoted with its quotes doubled. Example: "
        /// 10, 'ab''c' ,x y" gives 10,'ab''c','x y'.
        /// </summary>
        private static string fnSqlInListNumbersBare(string XLIST)
        {
            StringBuilder sb = new StringBuilder();
            int i = 0;
            // Each pass reads one item and leaves i just past its comma. A trailing comma
            // therefore ends the loop without an empty item, while a leading comma yields an empty
            // bare item written as ''. An empty list returns an empty string.
            while (i < XLIST.Length)
            {
                while (i < XLIST.Length && char.IsWhiteSpace(XLIST[i])) i++;
                string item;
                bool quoted = i < XLIST.Length && XLIST[i] == '\'';
                if (quoted)
                {
                    StringBuilder val = new StringBuilder();
                    i++;
                    while (i < XLIST.Length)
                    {
                        if (XLIST[i] == '\'')
                        {
                            // Two quotes in a row inside a quoted item stand for one literal
                            // quote; a lone quote closes the item.
                            if (i + 1 < XLIST.Length && XLIST[i + 1] == '\'') { val.Append('\''); i += 2; continue; }
                            i++; break;
                        }
                        val.Append(XLIST[i]); i++;
                    }
                    // Text after the closing quote, up to the next comma, is skipped, so 'a'b
                    // reads as a.
                    item = val.ToString();
                    while (i < XLIST.Length && XLIST[i] != ',') i++;
                }
                else
                {
                    int start = i;
                    while (i < XLIST.Length && XLIST[i] != ',') i++;
                    item = XLIST.Substring(start, i - start).Trim();
                }
                // Steps over the comma, or past the end, so the next pass starts on the following
                // item.
                i++;
                if (sb.Length > 0) sb.Append(",");
                // Only unquoted text can stay bare: 1e5 and .5 fail the pattern and become quoted,
                // and a quoted '5' stays quoted.
                if (!quoted && Regex.IsMatch(item, @"^-?[0-9]+(\.[0-9]+)?$")) sb.Append(item);
                else sb.Append("'").Append(item.Replace("'", "''")).Append("'");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Lists posted receipt lines for one company and stock-post date range, with Total rows
        /// between item groups and a Gr.Total row at the end. The loop compares each row's group
        /// key with the previous row's key to decide where totals go. That only works because the
        /// ORDER BY built from GROUPLVL1 brings the rows of one group together.
        /// </summary>
        private string fnGetReciptAnalysis(Hashtable Param)
        {
            // Single values are quote-doubled here because they go inside literal quotes below;
            // group id lists stay raw because fnSqlInListNumbersBare does their quoting.
            string XCOMPANYID = (Param["COMPID"] == null) ? "" : Param["COMPID"].ToString().Trim().Replace("'", "''");
            string XMAJGRPID = (Param["PROD_MAJ_GROUP"] == null) ? "" : Param["PROD_MAJ_GROUP"].ToString().Trim();
            string XGROUPID = (Param["PROD_GROUP"] == null) ? "" : Param["PROD_GROUP"].ToString().Trim();
            string XSUBGROUPID = (Param["PROD_SUB_GROUP"] == null) ? "" : Param["PROD_SUB_GROUP"].ToString().Trim();
            string XPRODUCTID = (Param["PRODUCT"] == null) ? "" : Param["PRODUCT"].ToString().Trim().Replace("'", "''");
            string XSUPPIDS = (Param["SUPPLIER"] == null) ? "" : Param["SUPPLIER"].ToString().Trim().Replace("'", "''");
            string XFROMDATE = (Param["FROM_DT"] == null) ? "" : Param["FROM_DT"].ToString().Trim().Replace("'", "''");
            string XTODATE = (Param["TO_DT"] == null) ? "" : Param["TO_DT"].ToString().Trim().Replace("'", "''");
            string XBASIS = (Param["BASIS"] == null) ? "" : Param["BASIS"].ToString().Trim();
            // GROUPLVL1 picks both the ORDER BY and the group key used for totals; only
            // PRODUCTGROUP and PRODID are recognised.
            string XGROUPLVL = (Param["GROUPLVL1"] == null) ? "" : Param["GROUPLVL1"].ToString().Trim();
            string XLEVEL2 = (Param["GROUPLVL2"] == null) ? "" : Param["GROUPLVL2"].ToString().Trim();
            string XSORTBY = (Param["SORTBY"] == null) ? "" : Param["SORTBY"].ToString().Trim();
            string CURGRP = ""; string PREVGRP = ""; string PREVITEM = ""; string CURITEM = "";
            // Labels used in place of product group id and name for lines whose INP_ITEM_CAT is
            // not 0.
            string XPRODCAT = "Product Category Item";
            string HEADERNAME = "Product Category";
            // The PG sums cover the current group and are reset after each Total row; the GTOT
            // sums run across every line for Gr.Total.
            double PGTOTVAL = 0; double PGTOTBILLVAL = 0; double GTOTVAL = 0; double GTOTBILLVAL = 0;
            try
            {
                // Lines with INP_ITEM_CAT 0 take group, item id and name from the product masters.
                // Category 2 takes PRODCATID from the category name and ITEMNAME from S_ITEM_NM;
                // other non-zero categories leave both NULL. For VALUE_BASIS F, QTY and the rates
                // are NULL and LANDVALUE comes from RECPT_VALUE. BILLAMT counts each NULL part as
                // 0: A_T 100, OX_T 10, B_T 18 and the rest NULL give 108.
                mSql = " SELECT ISNULL(A.INP_ITEM_CAT,0) AS INP_ITEM_CAT, CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN E.PROD_GR_ID ELSE " +
                       " '" + HEADERNAME + "' END AS GRID, " +
                       " CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN J.PROD_GR_NM ELSE " +
                       " '" + XPRODCAT + "' END AS PRODUCTGROUP," +
                       "A.PROD_ID AS PRODID, " +
                       " CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN A.PROD_ID WHEN 2 THEN O.PROD_CAT_NM END as PRODCATID, " +
                       " CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN ISNULL(E.PROD_NM1,'')+' '+ISNULL(E.PROD_NM2,'') WHEN 2 THEN S_ITEM_NM END as ITEMNAME, " +
                       " B.DISP_SRNO AS TRNNO, CONVERT(VARCHAR,B.STR_TRN_DT,103) AS TRNDT," +
                       "CONVERT(VARCHAR,B.STOCK_POST_DT,103) AS STOCKDT,H.SHRT_NM AS TRNTYPE,H.Str_trn_ty_nm AS TRNTYPENAME, " +
                       " CASE B.TRN_GS_CAT WHEN 'G' THEN 'Goods' WHEN 'S' Then 'Services' End BASIS,b.bill_no AS BILLNO,CONVERT(VARCHAR,b.bill_dt,103) as BILLDT,S.SHRT_NM AS SUPP_NM, " +
                       " CASE A.VALUE_BASIS WHEN 'Q' THEN 'Qty' When 'F' then 'Fixed Amt' End as VALUEBASIS, " +
                       " CASE LEN(ISNULL(U.SHRT_NM,'')) WHEN 0 THEN A.UOM_ID ELSE U.SHRT_NM END UOM,U.VAL_DECIM_LIMIT as UOMDEC,  " +
                       " CASE A.VALUE_BASIS WHEN 'Q' THEN A.RECPT_ISSUE_QTY When 'F' then null End as QTY, " +
                       " CASE A.VALUE_BASIS WHEN 'Q' THEN A.AX_AMT When 'F' then null End as BASICRATE, " +
                       " CASE A.VALUE_BASIS WHEN 'Q' THEN A.OX_AMT When 'F' then null End as DISCRATE, " +
                       " CASE A.VALUE_BASIS WHEN 'Q' THEN A.land_rate_base When 'F' then null End as LANDRATE, " +
                       " CASE A.VALUE_BASIS WHEN 'Q' THEN A.land_val_base When 'F' then A.RECPT_VALUE End as LANDVALUE, " +
                       " ISNULL(A_T,0)- isnull(OX_T,0) + isnull(B_T,0) +  isnull(B1_T,0) +isnull(tc1_amt,0)+isnull(tc2_amt,0)+isnull(tc3_amt,0)+isnuLL(tc4_amt,0) as BILLAMT, " +
                       " CASE ISNULL(A.CREATE_FROM_IND,0) WHEN 0 THEN 'Direct' WHEN 1 THEN 'PO' WHEN 2 then 'PR' WHEN 7 then 'Transfer' End VFROM " +
                       " FROM STR_TRN_PROD A " +
                       " INNER JOIN STR_TRN B ON A.COMPANY_ID=B.COMPANY_ID AND  " +
                       " A.STORE_ID=B.STORE_ID AND A.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND AND A.STR_TRN_SNO=B.STR_TRN_SNO " +
                       " INNER JOIN STR_TRN_TYPE_V2 H ON H.COMPANY_ID=B.COMPANY_ID AND " +
                       " H.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND and H.str_trn_ty_id=B.Str_trn_ty_id " +
                       " LEFT OUTER JOIN MST_UOM  U ON U.UOM_ID=A.UOM_ID " +
                       " LEFT OUTER  JOIN MST_PROD E ON E.COMPANY_ID=A.COMPANY_ID AND E.PROD_ID=A.PROD_ID " +
                       " LEFT OUTER  JOIN MST_PROD_GROUP J ON J.COMPANY_ID=E.COMPANY_ID AND " +
                       " J.PROD_GR_ID=E.PROD_GR_ID LEFT OUTER  JOIN MST_PROD_category O ON O.COMPANY_ID=A.COMPANY_ID AND" +
                       " O.PROD_CAT_ID=A.PROD_CAT_ID " +
                       " LEFT OUTER  JOIN STR_TRN TI ON TI.COMPANY_ID=A.COMPANY_ID AND" +
                       " TI.STR_TRN_UID=A.TRANSFER_STR_TRN_UID " +
                       " LEFT OUTER  JOIN MST_PARTY S ON S.COMPANY_ID=B.COMPANY_ID AND " +
                       " S.PARTY_TY_ID=B.SUB_AC_TY_IND AND S.PARTY_ID=B.SUB_AC_CD " +
                       " WHERE   A.COMPANY_ID='" + XCOMPANYID + "' and B.STATUS=5 AND b.recpt_issue_ind in ('L') " +
                       " AND b.STOCK_POST_DT BETWEEN '" + XFROMDATE + "' AND '" + XTODATE + "' ";
                // BASIS G or S narrows the lines to one TRN_GS_CAT; any other value keeps both.
                if (XBASIS == "G") mSql += " AND B.TRN_GS_CAT='G' "; else if (XBASIS == "S") mSql += " AND B.TRN_GS_CAT='S' ";
                // Major group ids are matched by expanding them to their product groups within the
                // same company.
                if (XMAJGRPID != "" && XMAJGRPID != null)
                    mSql = mSql + " and E.prod_gr_id in (select prod_gr_id from mst_prod_group where company_id='" + XCOMPANYID + "' and maj_grp_id in (" + fnSqlInListNumbersBare(XMAJGRPID) + ") ) ";
                if (XGROUPID != "" && XGROUPID != null) mSql = mSql + " and E.prod_gr_id in (" + fnSqlInListNumbersBare(XGROUPID) + ") ";
                // Sub groups are matched on sub group id and group id joined by a hyphen, so each
                // list item must take that form, for example 05-12 for sub group 05 of group 12.
                if (XSUBGROUPID != "" && XSUBGROUPID != null)
                    mSql = mSql + " and E.prod_sub_gr_id +'-'+E.prod_gr_id in (" + fnSqlInListNumbersBare(XSUBGROUPID) + ") ";
                // PRODUCT and SUPPLIER are single ids compared with equality, not lists.
                if (XPRODUCTID != "" && XPRODUCTID != null) mSql = mSql + "and E.prod_id='" + XPRODUCTID + "' ";
                if (XSUPPIDS != "" && XSUPPIDS != null) mSql = mSql + "  and S.PARTY_ID = '" + XSUPPIDS + "' ";
                // Ordering by INP_ITEM_CAT first puts product lines (category 0) ahead of category
                // lines, and the later keys follow the group key built in the loop.
                if (XGROUPLVL == "PRODUCTGROUP")
                    mSql += " ORDER BY INP_ITEM_CAT ASC,PRODUCTGROUP ASC,ITEMNAME  ASC";
                else if (XGROUPLVL == "PRODID")
                    mSql += " ORDER BY INP_ITEM_CAT ASC,ITEMNAME ASC ";
                // The stock-post date only adds a secondary key after the grouping order, so lines
                // within a group are listed by date.
                if (XSORTBY == "ASC")
                    mSql += " , B.STOCK_POST_DT ASC ";
                else if (XSORTBY == "DESC")
                    mSql += " , B.STOCK_POST_DT DESC ";

                DataTable dtData = objCon.GetDatatable(mSql);
                // Every output column is a string column, so totals assigned as doubles are stored
                // as text; CLR marks total rows for the caller.
                DataTable dt = new DataTable();
                dt.Columns.Add("INP_ITEM_CAT");
                dt.Columns.Add("GRID");
                dt.Columns.Add("BASIS");
                dt.Columns.Add("PRODUCTGROUP");
                dt.Columns.Add("PRODID");
                dt.Columns.Add("PRODCATID");
                dt.Columns.Add("ITEMNAME");
                dt.Columns.Add("TRNNO");
                dt.Columns.Add("TRNDT");
                dt.Columns.Add("STOCKDT");
                dt.Columns.Add("TRNTYPE");
                dt.Columns.Add("TRNTYPENAME");
                dt.Columns.Add("BILLNO");
                dt.Columns.Add("BILLDT");
                dt.Columns.Add("VFROM");
                dt.Columns.Add("VALUEBASIS");
                dt.Columns.Add("UOM");
                dt.Columns.Add("QTY");
                dt.Columns.Add("BASICRATE");
                dt.Columns.Add("DISCRATE");
                dt.Columns.Add("LANDRATE");
                dt.Columns.Add("LANDVALUE");
                dt.Columns.Add("BILLAMT");
                dt.Columns.Add("UOMDEC");
                dt.Columns.Add("CLR");
                // With no matching lines, no total rows are added and the empty table is
                // serialised.
                if (dtData.Rows.Count > 0)
                {
                    foreach (DataRow MyRow in dtData.Rows)
                    {
                        var row = dt.NewRow();
                        // The group key joins category and item name, plus group name for
                        // PRODUCTGROUP, with #$. When GROUPLVL1 is neither value, CURGRP stays
                        // empty and always equals PREVGRP. In that case no product columns and no
                        // in-between Total rows are written.
                        if (XGROUPLVL == "PRODUCTGROUP")
                            CURGRP = MyRow["INP_ITEM_CAT"].ToString().Trim() + "#$" + MyRow["ITEMNAME"].ToString().Trim() + "#$" + MyRow["PRODUCTGROUP"].ToString().Trim();
                        else if (XGROUPLVL == "PRODID")
                            CURGRP = MyRow["INP_ITEM_CAT"].ToString().Trim() + "#$" + MyRow["ITEMNAME"].ToString().Trim();

                        // CURITEM holds the item name alone; it decides whether a key change also
                        // closes the previous group with a Total row.
                        CURITEM = (MyRow["ITEMNAME"].ToString() == null) ? "" : MyRow["ITEMNAME"].ToString();
                        if (CURGRP != PREVGRP)
                        {

                            // A Total row for the previous group is inserted only when the item
                            // name also changed and a previous item exists, so the first line
                            // never gets one. The row variable is then replaced so the new line
                            // starts on a fresh row.
                            if (PREVITEM != CURITEM && PREVITEM != "")
                            {
                                row["UOM"] = "Total"; row["CLR"] = "bgcolor";
                                row["LANDVALUE"] = PGTOTVAL;
                                row["BILLAMT"] = PGTOTBILLVAL;
                                dt.Rows.Add(row); row = dt.NewRow();
                                PGTOTVAL = 0; PGTOTBILLVAL = 0;
                            }
                            // Product identity columns are filled only on the first line of a
                            // group; later lines of the same group leave them empty.
                            row["PRODUCTGROUP"] = MyRow["PRODUCTGROUP"].ToString().Trim();
                            row["PRODID"] = MyRow["PRODID"].ToString().Trim();
                            row["PRODCATID"] = MyRow["PRODCATID"].ToString().Trim();
                            row["ITEMNAME"] = MyRow["ITEMNAME"].ToString().Trim();
                        }
                        row["INP_ITEM_CAT"] = MyRow["INP_ITEM_CAT"].ToString().Trim();
                        row["GRID"] = MyRow["GRID"].ToString().Trim();
                        row["TRNNO"] = MyRow["TRNNO"].ToString().Trim();
                        row["TRNDT"] = MyRow["TRNDT"].ToString().Trim();
                        row["STOCKDT"] = MyRow["STOCKDT"].ToString().Trim();
                        row["TRNTYPE"] = MyRow["TRNTYPE"].ToString().Trim();
                        row["TRNTYPENAME"] = MyRow["TRNTYPENAME"].ToString().Trim();
                        row["BILLNO"] = MyRow["BILLNO"].ToString().Trim();
                        row["BILLDT"] = MyRow["BILLDT"].ToString().Trim();
                        row["VFROM"] = MyRow["VFROM"].ToString().Trim();
                        row["VALUEBASIS"] = MyRow["VALUEBASIS"].ToString().Trim();
                        row["UOM"] = MyRow["UOM"].ToString().Trim();
                        row["QTY"] = MyRow["QTY"].ToString().Trim();
                        row["BASICRATE"] = MyRow["BASICRATE"].ToString().Trim();
                        row["DISCRATE"] = MyRow["DISCRATE"].ToString().Trim();
                        row["LANDRATE"] = MyRow["LANDRATE"].ToString().Trim();
                        row["LANDVALUE"] = MyRow["LANDVALUE"].ToString().Trim();
                        row["BILLAMT"] = MyRow["BILLAMT"].ToString().Trim();
                        row["BASIS"] = MyRow["BASIS"].ToString().Trim();
                        row["UOMDEC"] = MyRow["UOMDEC"].ToString().Trim();


                        dt.Rows.Add(row);

                        PGTOTVAL = PGTOTVAL + ((MyRow["LANDVALUE"] != null && MyRow["LANDVALUE"].ToString().Trim() != "") ? Convert.ToDouble(MyRow["LANDVALUE"].ToString().Trim()) : 0);
                        PGTOTBILLVAL = PGTOTBILLVAL + ((MyRow["BILLAMT"] != null && MyRow["BILLAMT"].ToString().Trim() != "") ? Convert.ToDouble(MyRow["BILLAMT"].ToString().Trim()) : 0);

                        GTOTVAL = GTOTVAL + ((MyRow["LANDVALUE"] != null && MyRow["LANDVALUE"].ToString().Trim() != "") ? Convert.ToDouble(MyRow["LANDVALUE"].ToString().Trim()) : 0);
                        GTOTBILLVAL = GTOTBILLVAL + ((MyRow["BILLAMT"] != null && MyRow["BILLAMT"].ToString().Trim() != "") ? Convert.ToDouble(MyRow["BILLAMT"].ToString().Trim()) : 0);

                        // Saving both keys after the row is added lets the next line compare
                        // against this one.
                        PREVGRP = CURGRP;
                        PREVITEM = CURITEM;
                    }
                    // The last group never meets a key change, so its Total row is written here,
                    // followed by Gr.Total. Example with PRODID grouping: item X lines of 100 and
                    // 50 and an item Y line of 30 give Total 150 between them, Total 30 here and
                    // Gr.Total 180.
                    if (dt.Rows.Count > 0)
                    {
                        var row = dt.NewRow();
                        row["UOM"] = "Total"; row["CLR"] = "bgcolor";
                        row["LANDVALUE"] = PGTOTVAL;
                        row["BILLAMT"] = PGTOTBILLVAL;
                        dt.Rows.Add(row);
                        row = dt.NewRow();
                        row["UOM"] = "Gr.Total"; row["CLR"] = "bgcolor";
                        row["LANDVALUE"] = GTOTVAL;
                        row["BILLAMT"] = GTOTBILLVAL;
                        dt.Rows.Add(row);
                    }

                }
                // The table becomes a JSON array of row objects in strResJson.
                strResJson = JsonConvert.SerializeObject(dt, Newtonsoft.Json.Formatting.None);
            }
            catch (Exception ex)
            {
                // Only the exception message is logged. The method then returns strResJson as it
                // stood before this call, since serialisation did not run.
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialAnalysisController.fnGetReciptAnalysis", null, null, null, null, null);
            }
            return strResJson;
        }
        #endregion

        #region DepartmentConsumptionAnalysis
        /// <summary>
        /// Chooses the department consumption report by GROUPLVL2 and returns its JSON; an empty or
        /// unmatched level returns an empty string without querying the database.
        /// </summary>
        private string fnGetDepartmentConsumptionSummary(Hashtable Param)
        {
            string strRslt = "";
            string XCATHDNM = "";
            string XLEVEL = (Param["GROUPLVL2"] == null) ? "" : Param["GROUPLVL2"].ToString().Trim();
            if (XLEVEL != "" && XLEVEL != null)
            {
                // The category heading is read for the controller's compId, not for Param COMPID.
                // It is passed only to the product-group and major-group reports.
                mSql = "SELECT CAT_HD_NM FROM STR_CONTROL WHERE COMPANY_ID IN ('" + (compId + "").Replace("'", "''") + "')";
                XCATHDNM = objCon.Getstringvalue(mSql);

                // Each branch receives the same Param unchanged.
                if (XLEVEL == "0")
                    strRslt = fnGetDepConsumption(Param);
                else if (XLEVEL == "PRODUCTGROUP")
                    strRslt = fnGetProductGroupDeptConsumtion(Param, XCATHDNM);
                else if (XLEVEL == "COSTNM")
                    strRslt = fnGetCCDeptConsumtion(Param);
                else if (XLEVEL == "MAJGRPNM")
                    strRslt = fnGetMajorGroupDeptConsumtion(Param, XCATHDNM);
                else if (XLEVEL == "COSTGRNM")
                    strRslt = fnGetParentCCDeptConsumtion(Param);
            }
            return strRslt;
        }
        /// <summary>
        /// Department consumption summed by product group, ordered by company, department, category
        /// and group. It writes a "Department.Total" after each department, a "Department.Total" plus
        /// a "Property.Total" when the company changes, and a "Gr.Total" at the end.
        /// </summary>
        private string fnGetProductGroupDeptConsumtion(Hashtable Param, string XCATHDNM)
        {
            // A comma list of company ids becomes a quoted IN list: A,B turns into A','B, which
            // inside the surrounding quotes reads ('A','B').
            string XCOMPANYID = (Param["COMPID"] == null) ? "" : Param["COMPID"].ToString().Trim().Replace("'", "''").Replace(",", "','");
            string XPRODCAT = (Param["PROD_CAT"] == null) ? "" : Param["PROD_CAT"].ToString().Trim();
            string XGROUPID = (Param["GROUP"] == null) ? "" : Param["GROUP"].ToString().Trim();
            string XPARENT = (Param["PARENT"] == null) ? "" : Param["PARENT"].ToString().Trim();
            string XMAJGRPIDS = (Param["PROD_MAJ_GROUP"] == null) ? "" : Param["PROD_MAJ_GROUP"].ToString().Trim();
            string XGROUPIDS = (Param["PROD_GROUP"] == null) ? "" : Param["PROD_GROUP"].ToString().Trim();
            string XSUBGROUPIDS = (Param["PROD_SUB_GROUP"] == null) ? "" : Param["PROD_SUB_GROUP"].ToString().Trim();
            string XDEPARTMENTIDS = (Param["DEPARTMENT"] == null) ? "" : Param["DEPARTMENT"].ToString().Trim();
            string XFROMDATE = (Param["FROM_DT"] == null) ? "" : Param["FROM_DT"].ToString().Trim().Replace("'", "''");
            string XTODATE = (Param["TO_DT"] == null) ? "" : Param["TO_DT"].ToString().Trim().Replace("'", "''");
            string XBASIS = (Param["BASIS"] == null) ? "" : Param["BASIS"].ToString().Trim();
            string XSTOREID = (Param["STORE"] == null) ? "" : Param["STORE"].ToString().Trim();

            string CURGRP = ""; string PREVGRP = "";
            // PGTOTVAL sums one company, DEPTTOTVAL one department within that company, and
            // GTOTVAL every row.
            string CURDEPT = ""; string PREVDEPT = "";double PGTOTVAL = 0; double GTOTVAL = 0; double DEPTTOTVAL = 0;

            try
            {
                // Set only once a company change has been seen, so a single-company result ends
                // with Department.Total and Gr.Total but no Property.Total.
                bool PropertyTotal = false;
                // An empty heading falls back to Product Category, and it is quote-doubled because
                // it goes into a string literal.
                if (XCATHDNM == null || XCATHDNM == "") XCATHDNM = "Product Category";
                XCATHDNM = XCATHDNM.Replace("'", "''");
                mSql = "SELECT ISNULL(A.INP_ITEM_CAT,0) AS INPITEMMCAT,IIF ( ISNULL(C.DEPART_ID,'')='', 'No Department',DP.DEPART_ID) AS DEPARTID,COMP.COMPANY_ID,COMP.COMPANY_NM,  MAX(IIF (ISNULL(C.DEPART_ID,'')='', 'No Department',DP.DEPART_NM)) AS DEPARTNM,   CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN ISNULL(J.PROD_GR_ID,'') ELSE '***' END AS PRODGRPID,   MAX(CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN J.PROD_GR_NM ELSE '" + XCATHDNM + "'  END)  AS PRODUCTGROUP ,    SUM(LAND_VAL_BASE)  VALUE FROM STR_TRN_PROD A    INNER JOIN STR_TRN B ON A.COMPANY_ID=B.COMPANY_ID AND A.STORE_ID=B.STORE_ID AND A.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND AND A.STR_TRN_SNO=B.STR_TRN_SNO   INNER JOIN STR_STORE C ON C.COMPANY_ID=A.COMPANY_ID AND C.STORE_ID=A.COST_ID     LEFT OUTER  JOIN MST_PROD E ON E.COMPANY_ID=A.COMPANY_ID AND E.PROD_ID=A.PROD_ID    LEFT OUTER JOIN MST_UOM  U ON U.UOM_ID=A.UOM_ID     LEFT JOIN MST_COMPANY COMP ON COMP.COMPANY_ID = A.COMPANY_ID  LEFT OUTER  JOIN MST_PROD_GROUP J ON J.COMPANY_ID=E.COMPANY_ID AND J.PROD_GR_ID=E.PROD_GR_ID     LEFT OUTER  JOIN MST_PROD_category O ON O.COMPANY_ID=A.COMPANY_ID AND O.PROD_CAT_ID=A.PROD_CAT_ID     LEFT OUTER JOIN MST_DEPART DP ON DP.COMPANY_ID=C.COMPANY_ID AND DP.DEPART_ID=C.DEPART_ID  WHERE   A.COMPANY_ID IN ('" + XCOMPANYID + "') and B.STATUS=5 AND b.recpt_issue_ind in ('I','J')  AND b.STOCK_POST_DT BETWEEN '" + XFROMDATE + "' AND '" + XTODATE + "'   and C.APPL_GS_CAT IN('G','S')   AND ISNULL(A.BASE_STR_TRN_TY_ID,'')<>'I2'    ";
                // Each optional list filter goes through fnSqlInListNumbersBare; an empty value
                // adds no condition.
                if (XSTOREID != "" && XSTOREID != null) mSql += " and a.store_id in (" + fnSqlInListNumbersBare(XSTOREID) + ") ";
                if (XBASIS == "G") mSql += " AND B.TRN_GS_CAT='G' "; else if (XBASIS == "S") mSql += " AND B.TRN_GS_CAT='S' ";
                // PARENT, GROUP and DEPARTMENT all filter on the cost store named by COST_ID, each
                // through a different store lookup.
                if (XPARENT != "" && XPARENT != null)
                    mSql += " and a.cost_id in (select store_id from str_store where company_id IN ('" + XCOMPANYID + "') and cost_gr_id in (" + fnSqlInListNumbersBare(XPARENT) + ")) ";
                if (XGROUPID != "" && XGROUPID != null)
                    mSql += " and a.cost_id in (select store_id from aastrm0042 where company_id IN ('" + XCOMPANYID + "') and str_gr_id in (" + fnSqlInListNumbersBare(XGROUPID) + ")) ";
                if (XDEPARTMENTIDS != "" && XDEPARTMENTIDS != null)
                    mSql += "and a.cost_id in (select STORE_ID from str_store where company_id IN ('" + XCOMPANYID + "') and depart_id in (" + fnSqlInListNumbersBare(XDEPARTMENTIDS) + "))";
                if (XMAJGRPIDS != "" && XMAJGRPIDS != null)
                    mSql += " and E.prod_gr_id in (select prod_gr_id from mst_prod_group where company_id IN ('" + XCOMPANYID + "') and maj_grp_id in (" + fnSqlInListNumbersBare(XMAJGRPIDS) + ") ) ";
                if (XGROUPIDS != "" && XGROUPIDS != null) mSql = mSql + " and E.prod_gr_id in (" + fnSqlInListNumbersBare(XGROUPIDS) + ") ";
                if (XPRODCAT != "" && XPRODCAT != null) mSql = mSql + " and O.PROD_CAT_ID in (" + fnSqlInListNumbersBare(XPRODCAT) + ") ";
                // Ordering by company and then department is what lets the loop treat a change of
                // COMPANY_ID or DEPARTID as the end of a block.
                mSql += " GROUP BY ISNULL(INP_ITEM_CAT,0),  IIF ( ISNULL(C.DEPART_ID,'')='', 'No Department',DP.DEPART_ID),   CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN ISNULL(J.PROD_GR_ID,'') ELSE '***' END,COMP.COMPANY_ID,COMP.COMPANY_NM  ORDER BY COMP.COMPANY_ID,DEPARTNM,INPITEMMCAT,PRODGRPID ";
                DataTable dtData = objCon.GetDatatable(mSql);

                
                DataTable dt = new DataTable();
                dt.Columns.Add("INPITEMMCAT");
                dt.Columns.Add("DEPARTID");
                dt.Columns.Add("DEPARTNM");
                dt.Columns.Add("PRODGRPID");
                dt.Columns.Add("PRODUCTGROUP");
                dt.Columns.Add("VALUE");
                dt.Columns.Add("CLR");
                dt.Columns.Add("COMPANY_ID");
                dt.Columns.Add("COMPANY_NM");
                foreach (DataRow MyRow in dtData.Rows)
                {

                    var row = dt.NewRow();
             
                    // CURGRP here holds the company id, not a product group.
                    CURDEPT = MyRow["DEPARTID"].ToString().Trim();
                    CURGRP = MyRow["COMPANY_ID"].ToString().Trim();
                    // On a company change the last department's total comes first, then the
                    // company total. PREVDEPT is cleared so the department check below does
                    // not add that department total a second time.
                    if (CURGRP != PREVGRP && PREVGRP != "")
                    {
                        row["PRODUCTGROUP"] = "Department.Total"; row["CLR"] = "bgcolor";
                        row["VALUE"] = DEPTTOTVAL;
                        dt.Rows.Add(row); row = dt.NewRow();
                        DEPTTOTVAL = 0;
                        PREVDEPT = "";

                        row["PRODUCTGROUP"] = "Property.Total"; row["CLR"] = "bgcolor";
                        row["VALUE"] = PGTOTVAL;
                        dt.Rows.Add(row); row = dt.NewRow();
                        PGTOTVAL = 0;
                        PropertyTotal = true;
                    }
                    // Within one company, a new department id closes the previous department with
                    // its total.
                    if (CURDEPT != PREVDEPT && PREVDEPT != "")
                    {
                        row["PRODUCTGROUP"] = "Department.Total"; row["CLR"] = "bgcolor";
                        row["VALUE"] = DEPTTOTVAL;
                        dt.Rows.Add(row); row = dt.NewRow();
                        DEPTTOTVAL = 0;
                    }
                    row["INPITEMMCAT"] = MyRow["INPITEMMCAT"].ToString().Trim();
                    row["DEPARTID"] = MyRow["DEPARTID"].ToString().Trim();                    
                    row["DEPARTNM"] = MyRow["DEPARTNM"].ToString().Trim();
                    row["PRODGRPID"] = MyRow["PRODGRPID"].ToString().Trim();
                    row["PRODUCTGROUP"] = MyRow["PRODUCTGROUP"].ToString().Trim();
                    row["VALUE"] = MyRow["VALUE"].ToString().Trim();
                    row["COMPANY_ID"] = MyRow["COMPANY_ID"].ToString().Trim();
                    row["COMPANY_NM"] = MyRow["COMPANY_NM"].ToString().Trim();
                    // The same amount feeds all three running totals; blank values count as 0, and
                    // unparseable text throws into the catch.
                    double XAMT = ((MyRow["VALUE"] != null && MyRow["VALUE"].ToString().Trim() != "")
                                  ? Convert.ToDouble(MyRow["VALUE"].ToString().Trim()) : 0);
                    PGTOTVAL = PGTOTVAL + XAMT;
                    GTOTVAL = GTOTVAL + XAMT;
                    DEPTTOTVAL = DEPTTOTVAL + XAMT;
                    dt.Rows.Add(row);

                    PREVDEPT = CURDEPT;
                    PREVGRP = CURGRP;
                }
                // Closes the final department and, if more than one company appeared, the final
                // company, then writes Gr.Total. Example: rows C1/D1 10, C1/D2 5 and C2/D1 7 first
                // give Department.Total 10, Department.Total 5 and Property.Total 15. Here they
                // add Department.Total 7, Property.Total 7 and Gr.Total 22.
                if (dt.Rows.Count > 0)
                {
                    var row = dt.NewRow();
                    row["PRODUCTGROUP"] = "Department.Total"; row["VALUE"] = DEPTTOTVAL; row["CLR"] = "bgcolor";
                    dt.Rows.Add(row);
                    if (PropertyTotal)
                    {
                        row = dt.NewRow();
                        row["PRODUCTGROUP"] = "Property.Total"; row["CLR"] = "bgcolor";
                        row["VALUE"] = PGTOTVAL;
                        dt.Rows.Add(row);
                    }
                    row = dt.NewRow();
                    row["PRODUCTGROUP"] = "Gr.Total"; row["VALUE"] = GTOTVAL; row["CLR"] = "bgcolor";
                    dt.Rows.Add(row);
                }
                // Serialised into the shared strResJson. On an exception the log call below runs
                // and the earlier value is returned instead.
                strResJson = JsonConvert.SerializeObject(dt, Newtonsoft.Json.Formatting.None);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialAnalysisController.fnGetProductGroupDeptConsumtion", null, null, null, null, null);
            }
            return strResJson;
        }
        #endregion
    }
}
