/*
 * Builds an issue analysis report of store transactions: filter values are read from the
 * hashtable, and comma lists are turned into quoted IN lists. One SQL query is built in the shared
 * MPSql field over issue lines joined to store, transaction type, unit, product, group, category,
 * party and MR tables, then run through objCon. Result rows are copied into a flat table, and
 * marker rows with running LAND_VAL_BASE totals are inserted wherever the store or the second
 * grouping key changes; each marker is labelled in the UM column. The table is serialized to JSON
 * in the shared strResJson field, which is returned.
 */
using CommonFunction;
using MP_RPT_API.DAL;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.UI;

namespace MP_RPT_API.Controllers
{
    public partial class MaterialAnalysisController : ApiController
    {
        /// <summary>
        /// Param carries the screen's filter values by key. ddlGroupby chooses both the sort order
        /// and the totals layout: 1 groups by store then product group, and 2 groups by store then
        /// product name. With any other value no ORDER BY is added and no rows are copied, so the
        /// JSON is an empty array.
        /// </summary>
        private string fnIssueAnalysisMainGrid(Hashtable Param)
        {
            // A key missing from the hashtable becomes an empty string. An empty value switches
            // its filter off further down, and every value is trimmed at both ends.
            string FrmDate = Param["FrmDate"] != null ? Param["FrmDate"].ToString().Trim() : "";
            string Todate = Param["Todate"] != null ? Param["Todate"].ToString().Trim() : "";
            string Basics = Param["Basics"] != null ? Param["Basics"].ToString().Trim() : "";
            string ddlCategory = Param["ddlCategory"] != null ? Param["ddlCategory"].ToString().Trim() : "";
            string ddlGroup = Param["ddlGroup"] != null ? Param["ddlGroup"].ToString().Trim() : "";
            string ddlStoreCC = Param["ddlStoreCC"] != null ? Param["ddlStoreCC"].ToString().Trim() : "";
            string DDLccStore = Param["DDLccStore"] != null ? Param["DDLccStore"].ToString().Trim() : "";
            string Type = Param["Type"] != null ? Param["Type"].ToString().Trim() : "";
            string ddlGroupby = Param["ddlGroupby"] != null ? Param["ddlGroupby"].ToString().Trim() : "";
            string ddlproductGroup = Param["ddlproductGroup"] != null ? Param["ddlproductGroup"].ToString().Trim() : "";
            string ddlProductSubGroup = Param["ddlProductSubGroup"] != null ? Param["ddlProductSubGroup"].ToString().Trim() : "";
            string hddlchkprod_1 = Param["hddlchkprod_1"] != null ? Param["hddlchkprod_1"].ToString().Trim() : "";
            string ddlDepartment = Param["ddlDepartment"] != null ? Param["ddlDepartment"].ToString().Trim() : "";
            string chkCostCentre = Param["chkCostCentre"] != null ? Param["chkCostCentre"].ToString().Trim() : "";
            string ddlDateType = Param["ddlDateType"] != null ? Param["ddlDateType"].ToString().Trim() : "";
            string ddlIssueTRNType = Param["ddlIssueTRNType"] != null ? Param["ddlIssueTRNType"].ToString().Trim() : "";
            string ddlstatus = Param["ddlstatus"] != null ? Param["ddlstatus"].ToString().Trim() : "";
            string ddlParent = Param["ddlParent"] != null ? Param["ddlParent"].ToString().Trim() : "";
            string ddlTranscationtype = Param["ddlTranscationtype"] != null ? Param["ddlTranscationtype"].ToString().Trim() : "";
            string ddlStockTransfer = Param["ddlStockTransfer"] != null ? Param["ddlStockTransfer"].ToString().Trim() : "";

             // Turns a comma list such as S1,O'B into 'S1','O''B' for an IN clause: each part is
             // wrapped in single quotes with its own quotes doubled. Parts are not trimmed, so
             // "S1, S2" keeps the space inside the second literal.
             if (ddlStoreCC != "")
            {
                string[] strarr = ddlStoreCC.Split(',');
                ddlStoreCC = "";
                if (strarr.Length > 0)
                {
                    for (int i = 0; i < strarr.Length; i++)
                    {
                        if (ddlStoreCC == "")
                            ddlStoreCC = "'" + strarr[i].Replace("'", "''") + "'";
                        else
                            ddlStoreCC = ddlStoreCC + "," + "'" + strarr[i].Replace("'", "''") + "'";
                    }
                }
            }
            // Same quoting as the store list; the result is matched against E.PROD_GR_ID.
            if (ddlproductGroup != "")
            {
                string[] strarr = ddlproductGroup.Split(',');
                ddlproductGroup = "";
                if (strarr.Length > 0)
                {
                    for (int i = 0; i < strarr.Length; i++)
                    {
                        if (ddlproductGroup == "")
                            ddlproductGroup = "'" + strarr[i].Replace("'", "''") + "'";
                        else
                            ddlproductGroup = ddlproductGroup + "," + "'" + strarr[i].Replace("'", "''") + "'";
                    }
                }
            }
             // Same quoting; the result is matched against H.STR_TRN_TY_ID.
             if (ddlTranscationtype != "")
            {
                string[] strarr = ddlTranscationtype.Split(',');
                ddlTranscationtype = "";
                if (strarr.Length > 0)
                {
                    for (int i = 0; i < strarr.Length; i++)
                    {
                        if (ddlTranscationtype == "")
                            ddlTranscationtype = "'" + strarr[i].Replace("'", "''") + "'";
                        else
                            ddlTranscationtype = ddlTranscationtype + "," + "'" + strarr[i].Replace("'", "''") + "'";
                    }
                }
            }
            if (ddlProductSubGroup != "")
            {
                // The subgroup ids arrive as SUB-GRP joined by ',', and each part is quoted here. The
                // pass after this one splits again on ',' and adds no extra quoting, so the quotes
                // added here are kept.
                string[] strarr = ddlProductSubGroup.Split('-', ',');
                ddlProductSubGroup = "";
                if (strarr.Length > 0)
                {
                    for (int i = 0; i < strarr.Length; i++)
                    {
                        if (ddlProductSubGroup == "")
                            ddlProductSubGroup = "'" + strarr[i].Replace("'", "''") + "'";
                        else
                            ddlProductSubGroup = ddlProductSubGroup + "," + "'" + strarr[i].Replace("'", "''") + "'";
                    }
                }
            }

             if (ddlProductSubGroup != "")
            {
                string[] strarr = ddlProductSubGroup.Split(',');
                ddlProductSubGroup = "";
                if (strarr.Length > 0)
                {
                    for (int i = 0; i < strarr.Length; i++)
                    {
                        if (ddlProductSubGroup == "")
                            ddlProductSubGroup = "" + strarr[i] + "";
                        else
                            ddlProductSubGroup = ddlProductSubGroup + "," + "" + strarr[i] + "";
                    }
                }
            }

            // Same quoting; the list is used inside the department subquery on STR_STORE.
            if (ddlDepartment != "")
            {
                string[] strarr = ddlDepartment.Split(',');
                ddlDepartment = "";
                if (strarr.Length > 0)
                {
                    for (int i = 0; i < strarr.Length; i++)
                    {
                        if (ddlDepartment == "")
                            ddlDepartment = "'" + strarr[i].Replace("'", "''") + "'";
                        else
                            ddlDepartment = ddlDepartment + "," + "'" + strarr[i].Replace("'", "''") + "'";
                    }
                }
            }

            // Columns are added by name only, so each one holds text. The double totals written
            // into marker rows are stored in their string form, and the grid reads cells by these
            // names.
            DataTable dtTotal = new DataTable();
            dtTotal.Columns.Add("C_C");
            dtTotal.Columns.Add("G_S");
            dtTotal.Columns.Add("Transcation");
            dtTotal.Columns.Add("CA8");
            dtTotal.Columns.Add("DISP_SRNO");
            dtTotal.Columns.Add("CA81");
            dtTotal.Columns.Add("STR_TRN_DT");
            dtTotal.Columns.Add("STOCK_POST_DT");
            dtTotal.Columns.Add("Str_trn_ty_nm");
            dtTotal.Columns.Add("SHRT_NM");
            dtTotal.Columns.Add("Total");
            dtTotal.Columns.Add("PROD_ID");
            dtTotal.Columns.Add("INP_ITEM_CAT");
            dtTotal.Columns.Add("Prod_Nmx");
            dtTotal.Columns.Add("UOM_ID");
            dtTotal.Columns.Add("LAND_RATE_BASE");
            dtTotal.Columns.Add("LAND_VAL_BASE");
            dtTotal.Columns.Add("UPDATE_BY");
            dtTotal.Columns.Add("UPDATE_DT");
            dtTotal.Columns.Add("STR_TRN_UID");
            dtTotal.Columns.Add("VAL_DECIM_LIMIT");
            dtTotal.Columns.Add("CREATE_TM");
            dtTotal.Columns.Add("ITEM_NARRATION");
            dtTotal.Columns.Add("Recpt_Issue_Qty");
            dtTotal.Columns.Add("ISSUE_NARRATION");
            dtTotal.Columns.Add("sub_ac_nm");
            dtTotal.Columns.Add("UM");
            dtTotal.Columns.Add("GRID");
            dtTotal.Columns.Add("SUPP_NM");
            dtTotal.Columns.Add("STORE_NM");
            dtTotal.Columns.Add("GRNM");
            dtTotal.Columns.Add("REF_NO");
            dtTotal.Columns.Add("FROM");
            dtTotal.Columns.Add("UOMDECIMAL");
            dtTotal.Columns.Add("TRANSFERTOSTORENM");
            dtTotal.Columns.Add("DISP_NO");
            dtTotal.Columns.Add("BILLNO");
            dtTotal.Columns.Add("SUB_AC_NM");

            // A single row variable is reused for every output row, whether a copied data row or a
            // total marker. It gets a fresh NewRow after each Add.
            DataRow drTotal = null;

            // Despite its name, PROD_ID holds the store name of the previous data row, and product
            // holds the previous second key (group name or product name). LASTROW and LASTROW1
            // hold the current row's values. An empty string means no row has been seen yet.
            String LASTROW = "", PROD_ID = "";
            String LASTROW1 = "", product = "";
            // TotSubtot is the grand total over all rows. Tot_LAND_VAL_BASE is the store total,
            // reset at each store change. Tot_LAND_VAL_BASE1 is the inner group total, reset
            // whenever the group or the store changes.
            double TotSubtot = 0, Tot_LAND_VAL_BASE = 0, Tot_LAND_VAL_BASE1 = 0;

            try
            {
                MPSql = " SELECT CONVERT (VARCHAR,a.DN_STR_TRN_DT,103) AS DN_STR_TRN_DT, E.PROD_ID,ISNULL(A.INP_ITEM_CAT,0) AS INP_ITEM_CAT, CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN E.PROD_GR_ID ELSE O.PROD_CAT_ID END AS GRID, " +
                "CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN J.PROD_GR_NM ELSE O.PROD_CAT_NM END AS GRNM, " +
                "CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN E.PROD_NM1+' '+E.PROD_NM2 WHEN 2 THEN S_ITEM_NM END as Prod_Nmx ,  " +
                "C.STORE_NM,B.DISP_SRNO, CONVERT (VARCHAR,B.STR_TRN_DT,103) AS STR_TRN_DT,convert (VARCHAR,B.STOCK_POST_DT,103) as STOCK_POST_DT,F.DISP_NO,H.Str_trn_ty_nm, " +
                " B.SUB_AC_NM,  " +
                "IIF(H.BASE_STR_TRN_TY_ID='I2',TIS.STORE_NM,'') AS TRANSFERTOSTORENM,BILL_NO as BILLNO, " +
                " CASE  b.SUB_AC_TY_IND WHEN 'S'THEN R1.PARTY_NM WHEN 'I'  THEN  TIS.STORE_NM END AS [FROM],   " +
                " A.UOM_ID, A.LAND_RATE_BASE,A.LAND_VAL_BASE, A.prod_desc as ITEM_NARRATION,B.Narration AS ISSUE_NARRATION,a.Recpt_Issue_Qty,convert (VARCHAR(5),B.UPDATE_DT,108) AS CREATE_TM , b.UPDATE_BY,convert (VARCHAR,B.UPDATE_DT,103) AS UPDATE_DT, " +
                " B.STR_TRN_UID ,U.VAL_DECIM_LIMIT AS UOMDECIMAL,  " +
                " CASE LEN(ISNULL(U.SHRT_NM,'')) WHEN 0 THEN A.UOM_ID ELSE U.SHRT_NM END UM ,C.CA8 ,TIS.CA8 AS CA81,H.SHRT_NM " +

                " FROM STR_TRN_PROD A " +
                "  INNER JOIN STR_TRN B ON A.COMPANY_ID=B.COMPANY_ID AND  " +
                "  A.STORE_ID=B.STORE_ID AND A.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND AND A.STR_TRN_SNO=B.STR_TRN_SNO " +

                " INNER JOIN STR_STORE C ON C.COMPANY_ID=A.COMPANY_ID AND C.STORE_ID=A.STORE_ID  " +

                " INNER JOIN STR_TRN_TYPE_V2 H ON H.COMPANY_ID=B.COMPANY_ID AND H.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND and H.str_trn_ty_id=B.Str_trn_ty_id  " +

                " LEFT OUTER JOIN MST_UOM  U ON U.UOM_ID=A.UOM_ID " +
                " LEFT OUTER  JOIN MST_PROD E ON E.COMPANY_ID=A.COMPANY_ID AND E.PROD_ID=A.PROD_ID " +
                " LEFT OUTER  JOIN MST_PROD_GROUP J ON J.COMPANY_ID=E.COMPANY_ID AND J.PROD_GR_ID=E.PROD_GR_ID " +
                " LEFT OUTER  JOIN MST_PROD_category O ON O.COMPANY_ID=A.COMPANY_ID AND O.PROD_CAT_ID=A.PROD_CAT_ID  " +

                " LEFT OUTER JOIN STR_STORE TIS ON TIS.COMPANY_ID=a.COMPANY_ID AND TIS.STORE_ID=A.TRANSFER_STORE_ID " +

                " LEFT OUTER JOIN MST_PARTY R1 ON R1.COMPANY_ID=A.COMPANY_ID AND R1.PARTY_TY_ID=b.SUB_AC_TY_IND  " +
                " AND R1.PARTY_ID=b.SUB_AC_CD " +

                " LEFT OUTER JOIN STR_MR F ON   F.MR_TRN_UID=A.MR_TRN_UID  " +

                " WHERE   A.COMPANY_ID='" + compId.Trim() + "' and B.STATUS=" + (ddlstatus == "1" ? "1" : "5") + " AND " +
                "  b.RECPT_ISSUE_IND in ('I','J')       " +
                "  AND b.STOCK_POST_DT BETWEEN '" + Convert.ToString(DateConvertion(FrmDate)).Replace("'", "''") + "' AND '" + Convert.ToString(DateConvertion(Todate)).Replace("'", "''") + "'";

                // Category 1 keeps stores whose STR_CC_IND is 0 or null, and 2 keeps those with 2.
                // Any other value adds no store-type filter.
                if (ddlCategory.Trim() == "1")
                    MPSql = MPSql + " AND ISNULL(c.STR_CC_IND,0) = 0";
                if (ddlCategory.Trim() == "2")
                    MPSql = MPSql + " AND ISNULL(c.STR_CC_IND,0) =2";
                // Basics G or S limits stores by APPL_GS_CAT; any other value leaves both kinds
                // in.
                if (Basics.Trim() == "G")
                    MPSql = MPSql + " AND C.APPL_GS_CAT IN('G')    ";
                if (Basics.Trim() == "S")
                    MPSql = MPSql + " AND C.APPL_GS_CAT IN('S')";
                // The quoted store list and the single store DDLccStore are ANDed when both are
                // given, so a row must match both.
                if (ddlStoreCC.Trim() != "")
                    MPSql = MPSql + " AND C.STORE_ID IN (" + ddlStoreCC.Trim() + ")";
                if (DDLccStore.Trim() != "")
                    MPSql = MPSql + " AND C.STORE_ID  ='" + DDLccStore.Trim().Replace("'", "''") + "'";

                // ddlproductGroup is already quoted above, so it is inserted as is.
                if (ddlproductGroup != "")
                    MPSql = MPSql + "  AND  E.PROD_GR_ID IN(" + ddlproductGroup.Trim() + ")";
                if (hddlchkprod_1 != "")
                    MPSql = MPSql + " AND A.PROD_ID ='" + hddlchkprod_1.Trim().Replace("'", "''") + "'";

                // A group value limits A.COST_ID to the stores listed in AASTRM0042 for that group
                // in this company.
                if (ddlGroup != "")
                {
                    MPSql = MPSql + " AND A.COST_ID IN (SELECT STORE_ID FROM AASTRM0042 WHERE COMPANY_ID='" + compId + "' AND STR_GR_ID= '" + ddlGroup.Replace("'", "''") + "')";
                }
                // A parent value limits A.STORE_ID to stores whose COST_GR_ID matches it.
                if (ddlParent != "")
                {
                    MPSql = MPSql + "AND A.STORE_ID IN (SELECT STORE_ID FROM STR_STORE WHERE COMPANY_ID='" + compId + "' AND COST_GR_ID  ='" + ddlParent.Replace("'", "''") + "') ";
                }
                // The department list limits A.COST_ID to stores whose DEPART_ID is in the quoted
                // list.
                if (ddlDepartment != "")
                {
                    MPSql = MPSql + " AND A.COST_ID IN (SELECT STORE_ID FROM STR_STORE WHERE COMPANY_ID = '" + compId + "' AND DEPART_ID IN (" + ddlDepartment + "))";
                }
                // The subgroup list carries its quotes from the first pass above.
                if (ddlProductSubGroup != "")
                    MPSql = MPSql + "  AND  E.PROD_SUB_GR_ID IN( " + ddlProductSubGroup.Trim() + " )";
                if (ddlTranscationtype != "")
                {
                    MPSql = MPSql + " AND H.STR_TRN_TY_ID IN(" + ddlTranscationtype.Trim() + ")";
                }
                // Stock transfer 2 drops transfers (type I2), and 3 keeps only transfers. Any
                // other value leaves both in.
                if (ddlStockTransfer == "2")
                    MPSql += " AND H.STR_TRN_TY_ID <>'I2' ";
                if (ddlStockTransfer == "3")
                    MPSql += " AND H.STR_TRN_TY_ID ='I2' ";
                // The totals loops below emit a marker only when a key differs from the previous
                // row's key, so rows must arrive sorted by store and then by that key. Unsorted
                // rows would split one group into several subtotals.
                if (ddlGroupby == "1")
                    MPSql += " ORDER BY STORE_NM,GRNM,INP_ITEM_CAT";
                if (ddlGroupby == "2")
                    MPSql += "ORDER BY STORE_NM,PROD_NMX,INP_ITEM_CAT";
                

                DataTable dtStudent = objCon.GetDatatable(MPSql);

                // Worked example of this mode. Store A has group G1 with values 10 and 20 and
                // group G2 with 5, and store B has G1 with 7. The output is: 10, 20, SubTotal 30,
                // 5, SubTotal 5, Store Total 35, 7. It ends with SubTotal 7, Store Total 7,
                // Gr.Total 42.
                if (ddlGroupby == "1")
                {
                    foreach (DataRow dr in dtStudent.Rows)
                    {
                        drTotal = dtTotal.NewRow();

                        // The store name and the group name are the two break keys for this mode.
                        LASTROW = dr["STORE_NM"].ToString().Trim();
                        LASTROW1 = dr["GRNM"].ToString().Trim();
                        // When the group or the store changes, the inner subtotal for the finished
                        // group is written first and then reset. The product != "" test skips the
                        // first row. If leading rows have an empty group name, no subtotal is
                        // written until a non-empty name has been seen.
                        if ((LASTROW1 != product || LASTROW != PROD_ID) && product != "")
                        {
                            drTotal["LAND_VAL_BASE"] = Tot_LAND_VAL_BASE1;
                            drTotal["UM"] = "Pr.Gr.SubTotal";
                            dtTotal.Rows.Add(drTotal);

                            drTotal = dtTotal.NewRow();
                            Tot_LAND_VAL_BASE1 = 0;
                        }
                        // The store total is written after the inner subtotal, so the last group's
                        // subtotal comes before its store's total. A new store always also closes
                        // the inner group through the test above.
                        if (LASTROW != PROD_ID && PROD_ID != "")
                        {
                            drTotal["UM"] = "CC.Store.Total";
                            drTotal["LAND_VAL_BASE"] = Tot_LAND_VAL_BASE;
                            dtTotal.Rows.Add(drTotal);

                            drTotal = dtTotal.NewRow();
                            Tot_LAND_VAL_BASE = 0;
                        }
                        // Every field is copied as trimmed text except DISP_NO, which keeps its
                        // raw value, so a database null stays null in the JSON.
                        drTotal["CA8"] = dr["CA8"].ToString().Trim();
                        drTotal["DISP_SRNO"] = dr["DISP_SRNO"].ToString().Trim();
                        drTotal["STOCK_POST_DT"] = dr["STOCK_POST_DT"].ToString().Trim();
                        drTotal["Str_trn_ty_nm"] = dr["Str_trn_ty_nm"].ToString().Trim();
                        drTotal["PROD_ID"] = dr["PROD_ID"].ToString().Trim();
                        drTotal["Prod_Nmx"] = dr["Prod_Nmx"].ToString().Trim();
                        drTotal["LAND_RATE_BASE"] = dr["LAND_RATE_BASE"].ToString().Trim();
                        drTotal["UOMDECIMAL"] = dr["UOMDECIMAL"].ToString().Trim();
                        drTotal["DISP_NO"] = dr["DISP_NO"];
                        drTotal["ISSUE_NARRATION"] = dr["ISSUE_NARRATION"].ToString().Trim();
                        drTotal["SHRT_NM"] = dr["SHRT_NM"].ToString().Trim();
                        drTotal["CREATE_TM"] = dr["CREATE_TM"].ToString().Trim();
                        drTotal["UM"] = dr["UM"].ToString().Trim();
                        drTotal["UPDATE_BY"] = dr["UPDATE_BY"].ToString().Trim();
                        drTotal["UPDATE_DT"] = dr["UPDATE_DT"].ToString().Trim();


                        drTotal["STR_TRN_UID"] = dr["STR_TRN_UID"].ToString().Trim();
                        // The LAND_VAL_BASE cell shows the line's own value; the parsed number
                        // below feeds the totals.
                        drTotal["LAND_VAL_BASE"] = dr["LAND_VAL_BASE"].ToString().Trim();
                        drTotal["Recpt_Issue_Qty"] = dr["Recpt_Issue_Qty"].ToString().Trim();
                        drTotal["sub_ac_nm"] = dr["sub_ac_nm"].ToString().Trim();
                        drTotal["FROM"] = dr["FROM"].ToString().Trim();
                        drTotal["CA81"] = dr["CA81"].ToString().Trim();
                        drTotal["STORE_NM"] = dr["STORE_NM"].ToString().Trim();
                        drTotal["INP_ITEM_CAT"] = dr["INP_ITEM_CAT"].ToString().Trim();
                        drTotal["GRID"] = dr["GRID"].ToString().Trim();
                        drTotal["GRNM"] = dr["GRNM"].ToString().Trim();
                        drTotal["TRANSFERTOSTORENM"] = dr["TRANSFERTOSTORENM"].ToString().Trim();
                        drTotal["BILLNO"] = dr["BILLNO"].ToString().Trim();
                        drTotal["SUB_AC_NM"] = dr["SUB_AC_NM"].ToString().Trim();
                        // The grid's STR_TRN_DT is filled from the line date DN_STR_TRN_DT, not
                        // from the header's STR_TRN_DT column.
                        drTotal["STR_TRN_DT"] = dr["DN_STR_TRN_DT"].ToString().Trim();
                        double TLAND_VAL_BASE = dr["LAND_VAL_BASE"] != null && dr["LAND_VAL_BASE"].ToString().Trim() != "" ? Convert.ToDouble(dr["LAND_VAL_BASE"].ToString().Trim()) : 0;

                        // Each line value is added to all three running totals before the data row
                        // is added.
                        Tot_LAND_VAL_BASE = Tot_LAND_VAL_BASE + TLAND_VAL_BASE;
                        TotSubtot = TotSubtot + TLAND_VAL_BASE;
                        Tot_LAND_VAL_BASE1 = Tot_LAND_VAL_BASE1 + TLAND_VAL_BASE;
                        dtTotal.Rows.Add(drTotal);

                        // The current keys are remembered so the next row can detect a break.
                        PROD_ID = LASTROW.Trim();
                        product = LASTROW1.Trim();
                    }
                    // The closing markers are written only when at least one data row was added,
                    // so an empty result carries no total rows. The final subtotal and store total
                    // close the last group and store, and Gr.Total carries the sum of every line.
                    if (dtTotal.Rows.Count > 0)
                    {
                        drTotal = dtTotal.NewRow();
                        drTotal["LAND_VAL_BASE"] = Tot_LAND_VAL_BASE1;
                        drTotal["UM"] = "Pr.Gr.SubTotal";
                        dtTotal.Rows.Add(drTotal);

                        drTotal = dtTotal.NewRow();
                        drTotal["LAND_VAL_BASE"] = Tot_LAND_VAL_BASE;
                        drTotal["UM"] = "CC.Store.Total";
                        dtTotal.Rows.Add(drTotal);

                        drTotal = dtTotal.NewRow();
                        drTotal["LAND_VAL_BASE"] = TotSubtot;
                        drTotal["UM"] = "Gr.Total";
                        dtTotal.Rows.Add(drTotal);
                    }

                }
                // This mode works the same way, but the inner key is the product name and the
                // inner marker is labelled Prod.Total. The query sorts on PROD_NMX for this mode.
                if (ddlGroupby == "2")
                {
                    foreach (DataRow dr in dtStudent.Rows)
                    {
                        drTotal = dtTotal.NewRow();

                        LASTROW = dr["STORE_NM"].ToString().Trim();
                        // PROD_NMX finds the Prod_Nmx column because DataRow name lookup falls
                        // back to a case-insensitive match.
                        LASTROW1 = dr["PROD_NMX"].ToString().Trim();
                        if ((LASTROW1 != product || LASTROW != PROD_ID) && product != "")
                        {
                            drTotal["LAND_VAL_BASE"] = Tot_LAND_VAL_BASE1;
                            drTotal["UM"] = "Prod.Total";
                            dtTotal.Rows.Add(drTotal);

                            drTotal = dtTotal.NewRow();
                            Tot_LAND_VAL_BASE1 = 0;
                        }
                        if (LASTROW != PROD_ID && PROD_ID != "")
                        {
                            drTotal["UM"] = "CC.Store.Total";
                            drTotal["LAND_VAL_BASE"] = Tot_LAND_VAL_BASE;
                            dtTotal.Rows.Add(drTotal);

                            drTotal = dtTotal.NewRow();
                            Tot_LAND_VAL_BASE = 0;
                        }
                        drTotal["CA8"] = dr["CA8"].ToString().Trim();
                        drTotal["DISP_SRNO"] = dr["DISP_SRNO"].ToString().Trim();
                        drTotal["STOCK_POST_DT"] = dr["STOCK_POST_DT"].ToString().Trim();
                        drTotal["Str_trn_ty_nm"] = dr["Str_trn_ty_nm"].ToString().Trim();
                        drTotal["PROD_ID"] = dr["PROD_ID"].ToString().Trim();
                        drTotal["Prod_Nmx"] = dr["Prod_Nmx"].ToString().Trim();
                        drTotal["LAND_RATE_BASE"] = dr["LAND_RATE_BASE"].ToString().Trim();
                        drTotal["UOMDECIMAL"] = dr["UOMDECIMAL"].ToString().Trim();
                        drTotal["DISP_NO"] = dr["DISP_NO"];
                        drTotal["ISSUE_NARRATION"] = dr["ISSUE_NARRATION"].ToString().Trim();
                        drTotal["SHRT_NM"] = dr["SHRT_NM"].ToString().Trim();
                        drTotal["CREATE_TM"] = dr["CREATE_TM"].ToString().Trim();
                        drTotal["UM"] = dr["UM"].ToString().Trim();
                        drTotal["UPDATE_BY"] = dr["UPDATE_BY"].ToString().Trim();
                        drTotal["UPDATE_DT"] = dr["UPDATE_DT"].ToString().Trim();

                        drTotal["STR_TRN_UID"] = dr["STR_TRN_UID"].ToString().Trim();
                        drTotal["LAND_VAL_BASE"] = dr["LAND_VAL_BASE"].ToString().Trim();
                        drTotal["Recpt_Issue_Qty"] = dr["Recpt_Issue_Qty"].ToString().Trim();
                        drTotal["sub_ac_nm"] = dr["sub_ac_nm"].ToString().Trim();
                        drTotal["FROM"] = dr["FROM"].ToString().Trim();
                        drTotal["CA81"] = dr["CA81"].ToString().Trim();
                        drTotal["STORE_NM"] = dr["STORE_NM"].ToString().Trim();
                        drTotal["INP_ITEM_CAT"] = dr["INP_ITEM_CAT"].ToString().Trim();
                        drTotal["GRID"] = dr["GRID"].ToString().Trim();
                        drTotal["GRNM"] = dr["GRNM"].ToString().Trim();
                        drTotal["TRANSFERTOSTORENM"] = dr["TRANSFERTOSTORENM"].ToString().Trim();
                        drTotal["BILLNO"] = dr["BILLNO"].ToString().Trim();
                        drTotal["SUB_AC_NM"] = dr["SUB_AC_NM"].ToString().Trim();

                        double TLAND_VAL_BASE = dr["LAND_VAL_BASE"] != null && dr["LAND_VAL_BASE"].ToString().Trim() != "" ? Convert.ToDouble(dr["LAND_VAL_BASE"].ToString().Trim()) : 0;

                        Tot_LAND_VAL_BASE = Tot_LAND_VAL_BASE + TLAND_VAL_BASE;
                        TotSubtot = TotSubtot + TLAND_VAL_BASE;
                        Tot_LAND_VAL_BASE1 = Tot_LAND_VAL_BASE1 + TLAND_VAL_BASE;
                        dtTotal.Rows.Add(drTotal);

                        PROD_ID = LASTROW.Trim();
                        product = LASTROW1.Trim();

                    }
                    // Closing markers for this mode, in the same order: last product, last store,
                    // then the grand total.
                    if (dtTotal.Rows.Count > 0)
                    {
                        drTotal = dtTotal.NewRow();
                        drTotal["LAND_VAL_BASE"] = Tot_LAND_VAL_BASE1;
                        drTotal["UM"] = "Prod.Total";
                        dtTotal.Rows.Add(drTotal);

                        Tot_LAND_VAL_BASE1 = 0;
                        drTotal = dtTotal.NewRow();
                        drTotal["LAND_VAL_BASE"] = Tot_LAND_VAL_BASE;
                        drTotal["UM"] = "CC.Store.Total";
                        dtTotal.Rows.Add(drTotal);


                        drTotal = dtTotal.NewRow();
                        drTotal["LAND_VAL_BASE"] = TotSubtot;
                        drTotal["UM"] = "Gr.Total";
                        dtTotal.Rows.Add(drTotal);
                    }
                }
                // Newtonsoft writes the DataTable as an array of objects, one per row, keyed by
                // column name. Cells left unset in marker rows come out as null.
                strResJson = JsonConvert.SerializeObject(dtTotal);
            }
            catch (Exception ex)
            {
                // On any failure the message is logged with compId and UserId. The JSON built here
                // is not assigned, so strResJson is returned as it already stood.
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialAnalysisController.fnGetDepartmentMajorGroup", null, null, null, null, null);
            }
            return strResJson;
        }
    }
}
