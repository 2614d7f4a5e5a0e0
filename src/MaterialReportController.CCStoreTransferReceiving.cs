/*
 * Produces the goods-received report as JSON. Filter values are read from the hashtable, and each
 * comma-separated list is turned into a quoted SQL list. The method then builds one SELECT over
 * STR_TRN and runs it through objCon.GetDatatable. Each result row is copied into dtDss, with a
 * subtotal row inserted whenever the store changes and a grand total at the end. The SQL text, the
 * company id and the JSON result are held in the shared members MPSql, compId and returnjson
 * rather than in locals.
 */
using System;
using System.Data;
using System.Collections;
using System.Net.Http;
using System.Web.Http;
using System.Web.SessionState;
using Newtonsoft.Json;
using MP_RPT_API.DAL;


namespace MP_RPT_API.Controllers
{
    public partial class MaterialReportController : ApiController
    {
        /// <summary>
        /// Builds the goods-received report. Only goods (TRN_GS_CAT = 'G') and receipts
        /// (RECPT_ISSUE_IND = 'R') are included. The result is JSON rows by store, then transaction
        /// serial, a "Total" row with the landed-value subtotal after each store, and a
        /// final "Grand.Total" row. Every parameter is optional, and a missing key is treated as an
        /// empty string.
        /// </summary>
        private string fnCCStoreTransferdefaultReceving(Hashtable Param)
        {
            // Each value is trimmed before use, so a value made only of spaces behaves the same as
            // a missing key and adds no filter below.
            string FrmDate = Param["FrmDate"] != null ? Param["FrmDate"].ToString().Trim() : "";
            string Todate = Param["Todate"] != null ? Param["Todate"].ToString().Trim() : "";
            string Basics = Param["Basics"] != null ? Param["Basics"].ToString().Trim() : "";
            string Category = Param["Category"] != null ? Param["Category"].ToString().Trim() : "";
            string DDLReportCCGroup = Param["DDLReportCCGroup"] != null ? Param["DDLReportCCGroup"].ToString().Trim() : "";
            string DDLParentCCGroup = Param["DDLParentCCGroup"] != null ? Param["DDLParentCCGroup"].ToString().Trim() : "";
            string ddlStoreCC = Param["ddlStoreCC"] != null ? Param["ddlStoreCC"].ToString().Trim() : "";
            string ddlType = Param["ddlType"] != null ? Param["ddlType"].ToString().Trim() : "";
            string ddlStoreCCDDLL = Param["ddlStoreCCDDLL"] != null ? Param["ddlStoreCCDDLL"].ToString().Trim() : "";

            string chkprod = Param["chkprod"] != null ? Param["chkprod"].ToString().Trim() : "";
            string ddlDepartment = Param["ddlDepartment"] != null ? Param["ddlDepartment"].ToString().Trim() : "";
            string DDLSupplier = Param["DDLSupplier"] != null ? Param["DDLSupplier"].ToString().Trim() : "";
            string ddlTranscationtype = Param["ddlTranscationtype"] != null ? Param["ddlTranscationtype"].ToString().Trim() : "";
            string ddlStatus = Param["ddlStatus"] != null ? Param["ddlStatus"].ToString().Trim() : "";
            string ddlPurchase = Param["ddlPurchase"] != null ? Param["ddlPurchase"].ToString().Trim() : "";
            string ddlTransferfromstore = Param["ddlTransferfromstore"] != null ? Param["ddlTransferfromstore"].ToString().Trim() : "";
            string ddlReportdate = Param["ddlReportdate"] != null ? Param["ddlReportdate"].ToString().Trim() : "";
            string DDLLGroupby = Param["DDLLGroupby"] != null ? Param["DDLLGroupby"].ToString().Trim() : "";
            string DDLLSort = Param["DDLLSort"] != null ? Param["DDLLSort"].ToString().Trim() : "";
            // ddlStoreCC takes precedence: ddlStoreCCDDLL is used only when ddlStoreCC is empty,
            // and the two lists are never merged.
            string CCSTORE = "";
            if (ddlStoreCC != "")
            {
                CCSTORE = ddlStoreCC;
            }
            else if (ddlStoreCCDDLL != "")
            {
                CCSTORE = ddlStoreCCDDLL;
            }
            if (CCSTORE != "")
            {
                // The list is rebuilt into a quoted, escaped SQL list, for example "S1,S2" becomes
                // 'S1','S2'. Items are not trimmed, so "S1, S2" yields ' S2' with the space kept.
                // Split always returns at least one item, and an empty item becomes ''.
                string[] Count9 = CCSTORE.Split(',');
                CCSTORE = "";
                if (Count9.Length > 0)
                {
                    for (int i = 0; i < Count9.Length; i++)
                    {
                        if (CCSTORE == "")
                            CCSTORE = "'" + EscapeSqlLiteral(Count9[i]) + "'";
                        else
                            CCSTORE = CCSTORE + ",'" + EscapeSqlLiteral(Count9[i]) + "'";
                    }
                }
            }
            // Department ids get the same quoting as the store list; the result is used inside the
            // DEPART_ID IN (...) subquery below.
            if (ddlDepartment != "")
            {
                string[] arrdepatment = ddlDepartment.Split(',');
                ddlDepartment = "";
                if (arrdepatment.Length > 0)
                {
                    for (int i = 0; i < arrdepatment.Length; i++)
                    {
                        if (ddlDepartment == "")
                            ddlDepartment = "'" + EscapeSqlLiteral(arrdepatment[i]) + "'";
                        else
                            ddlDepartment = ddlDepartment + ",'" + EscapeSqlLiteral(arrdepatment[i]) + "'";
                    }
                }
            }
            // The transfer-from store list is quoted the same way; its filter is applied to
            // A.STORE_ID further down.
            if (ddlTransferfromstore != "")
            {
                string[] Aarrddlstore = ddlTransferfromstore.Split(',');
                ddlTransferfromstore = "";
                if (Aarrddlstore.Length > 0)
                {
                    for (int i = 0; i < Aarrddlstore.Length; i++)
                    {
                        if (ddlTransferfromstore == "")
                            ddlTransferfromstore = "'" + EscapeSqlLiteral(Aarrddlstore[i]) + "'";
                        else
                            ddlTransferfromstore = ddlTransferfromstore + ",'" + EscapeSqlLiteral(Aarrddlstore[i]) + "'";
                    }
                }
            }
            // Transaction type ids are quoted the same way and later matched against
            // H.STR_TRN_TY_ID.
            if (ddlTranscationtype != "")
            {
                string[] ArrddlType = ddlTranscationtype.Split(',');
                ddlTranscationtype = "";
                if (ArrddlType.Length > 0)
                {
                    for (int i = 0; i < ArrddlType.Length; i++)
                    {
                        if (ddlTranscationtype == "")
                            ddlTranscationtype = "'" + EscapeSqlLiteral(ArrddlType[i]) + "'";
                        else
                            ddlTranscationtype = ddlTranscationtype + ",'" + EscapeSqlLiteral(ArrddlType[i]) + "'";
                    }
                }
            }
            // Columns are added without a type, so every column holds text, including the numeric
            // LANDVALBASE totals. Columns that the loop below never fills stay DBNull and
            // serialize as null.
            DataTable dtDss = new DataTable();
            DataRow nrDssrow = null;
            dtDss.Columns.Add("STORE_ID");
            dtDss.Columns.Add("CC_STORENM");
            dtDss.Columns.Add("STR_TRN_SNO");
            dtDss.Columns.Add("TRNNO");
            dtDss.Columns.Add("TRNDT");
            dtDss.Columns.Add("STOCKDT");
            dtDss.Columns.Add("TRNTYPE");
            dtDss.Columns.Add("TRN_GS_CAT");

            dtDss.Columns.Add("CREATE_BY");
            dtDss.Columns.Add("CREATE_DT");
            dtDss.Columns.Add("CREATE_TM");
            dtDss.Columns.Add("BILLNO");
            dtDss.Columns.Add("BASICAMT");
            dtDss.Columns.Add("Narration");

            dtDss.Columns.Add("GS");
            dtDss.Columns.Add("STR_TRN_UID");
            dtDss.Columns.Add("PUR_TYPE");
            dtDss.Columns.Add("TRNTYPENM");
            dtDss.Columns.Add("BILLDT");
            dtDss.Columns.Add("FROM");
            dtDss.Columns.Add("LANDVALBASE");
            dtDss.Columns.Add("BILLAMT");
            dtDss.Columns.Add("TRN_STATUS");
            dtDss.Columns.Add("SUB_AC_NM");
            DataTable dtDetails = new DataTable();
            try
            {

                // The OUTER APPLY sums LAND_VAL_BASE over the transaction's product lines, so each
                // transaction stays one row; a transaction with no lines gets a NULL sum. FROM is
                // the party name when SUB_AC_TY_IND is 'S' and the source store name when it is
                // 'I'. Dates use style 103 (dd/mm/yyyy), and CREATE_TM is the hh:mm part of
                // UPDATE_DT. PUR_TYPE maps 1 to CREDIT and 2 to CASH; any other value gives NULL.
                MPSql = " SELECT CASE A.TRN_GS_CAT WHEN 'G'  THEN 'Goods' When 'S' Then 'Services' end as GS,c.STORE_ID ,C.STORE_NM as CC_STORENM,A.STR_TRN_SNO , A.STR_TRN_UID,A.DISP_SRNO  AS TRNNO, CONVERT (VARCHAR, A.STR_TRN_DT,103) AS TRNDT,  CONVERT (VARCHAR,A.STR_TRN_DT,103) AS STOCKDT,H.STR_TRN_TY_NM AS TRNTYPENM,A.TRN_GS_CAT,  H.SHRT_NM AS TRNTYPE, A.BILL_NO AS BILLNO,  CONVERT (VARCHAR, a.bill_dt,103)  AS BILLDT,  CASE A.SUB_AC_TY_IND WHEN 'S' THEN R1.PARTY_NM WHEN 'I' THEN  R2.STORE_NM END AS [FROM],  SUB_AC_TY_IND,SUB_AC_NM ,   A.C_BY AS CREATE_BY,CONVERT (VARCHAR,A.C_DT,103) AS CREATE_DT , CONVERT (VARCHAR,A.UPDATE_DT,103) AS UPDATE_DT , CONVERT (VARCHAR(5),A.UPDATE_DT,108) AS CREATE_TM ,CASE ISNULL(A.PUR_TYPE,0) WHEN 1 THEN 'CREDIT'  WHEN 2 THEN 'CASH'  END as PUR_TYPE  ,K.LANDVALBASE FROM STR_TRN A OUTER APPLY (SELECT SUM(LAND_VAL_BASE) AS LANDVALBASE  FROM STR_TRN_PROD B WHERE B.STR_TRN_UID=A.STR_TRN_UID) K INNER JOIN STR_STORE C ON C.COMPANY_ID=A.COMPANY_ID AND C.STORE_ID=A.STORE_ID INNER JOIN STR_TRN_TYPE_V2 H ON H.COMPANY_ID=A.COMPANY_ID AND H.RECPT_ISSUE_IND=A.RECPT_ISSUE_IND AND H.STR_TRN_TY_ID=A.STR_TRN_TY_ID LEFT OUTER JOIN MST_PARTY R1 ON R1.COMPANY_ID=A.COMPANY_ID AND R1.PARTY_TY_ID=A.SUB_AC_TY_IND  AND R1.PARTY_ID=A.SUB_AC_CD LEFT OUTER JOIN STR_STORE R2 ON R2.COMPANY_ID=A.COMPANY_ID AND A.SUB_AC_TY_IND='I'  AND R2.STORE_ID=A.SUB_AC_CD";
                // Only the value "1" selects status 1 filtered on TSDT. Any other value, including
                // empty, selects status 5 filtered on STOCK_POST_DT. Both date bounds are
                // inclusive.
                if (ddlStatus == "1")
                {
                    MPSql = MPSql + "  WHERE A.COMPANY_ID='" + compId.Trim() + "' AND (A.STATUS=1 AND A.TSDT >='" + EscapeSqlLiteral(fnDateConvertion(FrmDate)) + "' AND A.TSDT <='" + EscapeSqlLiteral(fnDateConvertion(Todate)) + "')";
                }
                else
                {
                    MPSql = MPSql + " WHERE A.COMPANY_ID='" + compId.Trim() + "' AND ( A.STATUS=5  AND A.STOCK_POST_DT >='" + EscapeSqlLiteral(fnDateConvertion(FrmDate)) + "' AND A.STOCK_POST_DT<='" + EscapeSqlLiteral(fnDateConvertion(Todate)) + "')";
                }
                // The whole group value is escaped and quoted as a single literal and is not
                // split, so a comma-separated value is matched as one id.
                if (DDLReportCCGroup != "")
                {
                    MPSql = MPSql + "AND A.STORE_ID in (SELECT STORE_ID FROM AASTRM0042 WHERE COMPANY_ID='" + compId + "' AND STR_GR_ID IN('" + EscapeSqlLiteral(DDLReportCCGroup) + "'))";
                }
                // CCSTORE was already quoted and escaped above, so it is inserted as is.
                if (CCSTORE != "")
                {
                    MPSql = MPSql + " AND C.STORE_ID IN(" + CCSTORE.Trim() + ")";
                }
                // This filter and the product and department filters below keep the transactions
                // with a product line B that matches.
                if (DDLParentCCGroup != "")
                {
                    MPSql = MPSql + " AND EXISTS (SELECT 1 FROM STR_TRN_PROD B WHERE B.STR_TRN_UID=A.STR_TRN_UID AND B.COST_ID IN (SELECT STORE_ID FROM STR_STORE WHERE COMPANY_ID='" + compId.Trim() + "' AND COST_GR_ID IN ('" + EscapeSqlLiteral(DDLParentCCGroup) + "')))";
                }
                if (chkprod != "")
                    MPSql = MPSql + " AND EXISTS (SELECT 1 FROM STR_TRN_PROD B WHERE B.STR_TRN_UID=A.STR_TRN_UID AND B.PROD_ID ='" + EscapeSqlLiteral(chkprod.Trim()) + "')";

                // R1 comes from a LEFT JOIN, so this filter also drops transactions with no
                // matching party row, such as those whose source is a store ('I').
                if (DDLSupplier != "")
                    MPSql = MPSql + " AND R1.PARTY_ID ='" + EscapeSqlLiteral(DDLSupplier.Trim()) + "'";
                // This list and the store list both filter the same store id (C.STORE_ID equals
                // A.STORE_ID through the join), so when both are given, a store must appear in
                // both lists.
                if (ddlTransferfromstore != "")
                    MPSql = MPSql + " AND A.STORE_ID in(" + ddlTransferfromstore + ")";
                if (ddlDepartment != "")
                {
                    MPSql = MPSql + "AND EXISTS (SELECT 1 FROM STR_TRN_PROD B WHERE B.STR_TRN_UID=A.STR_TRN_UID AND B.COST_ID IN (SELECT STORE_ID FROM STR_STORE WHERE COMPANY_ID = '" + compId.Trim() + "' AND DEPART_ID IN (" + ddlDepartment + ")))";
                }
                // Only "1" and "2" add a purchase-type filter; any other value leaves cash and
                // credit together.
                if (ddlPurchase == "1")
                    MPSql = MPSql + " AND A.PUR_TYPE ='" + ddlPurchase + "'";
                if (ddlPurchase == "2")
                    MPSql = MPSql + " AND A.PUR_TYPE ='" + ddlPurchase + "'";
                if (ddlTranscationtype != "")
                    MPSql = MPSql + "  AND  H.STR_TRN_TY_ID IN(" + ddlTranscationtype.Trim() + ")";
                // The fixed filters for goods and receipts are appended last. The ORDER BY on
                // store name matters because the subtotal logic below assumes each store's rows
                // are contiguous.
                MPSql = MPSql + " AND A.TRN_GS_CAT='G'AND A.RECPT_ISSUE_IND IN('R') ORDER BY C.STORE_NM,A.STR_TRN_SNO ";
                dtDetails = objCon.GetDatatable(MPSql);
                // Fromval holds the trimmed store name of the previous row; it starts empty so the
                // first row opens a block without emitting a total.
                string Fromval = "";
                double tot1 = 0;

                DataRow dr = null;
                if (dtDetails.Rows.Count > 0)
                {
                    for (int i = 0; i < dtDetails.Rows.Count; i++)
                    {
                        nrDssrow = dtDss.NewRow();
                        // The trimmed store name is the block key and is compared with Fromval to
                        // detect a store change.
                        string Tofromval = dtDetails.Rows[i]["CC_STORENM"].ToString().Trim();
                        nrDssrow["GS"] = dtDetails.Rows[i]["GS"].ToString();
                        nrDssrow["CC_STORENM"] = dtDetails.Rows[i]["CC_STORENM"].ToString().Trim();
                        nrDssrow["TRNNO"] = dtDetails.Rows[i]["TRNNO"].ToString();
                        nrDssrow["TRNDT"] = dtDetails.Rows[i]["TRNDT"].ToString();
                        nrDssrow["STOCKDT"] = dtDetails.Rows[i]["STOCKDT"].ToString();
                        nrDssrow["TRNTYPENM"] = dtDetails.Rows[i]["TRNTYPENM"].ToString();
                        nrDssrow["TRNTYPE"] = dtDetails.Rows[i]["TRNTYPE"].ToString();
                        nrDssrow["PUR_TYPE"] = dtDetails.Rows[i]["PUR_TYPE"].ToString();
                        nrDssrow["BILLNO"] = dtDetails.Rows[i]["BILLNO"].ToString();
                        nrDssrow["BILLDT"] = dtDetails.Rows[i]["BILLDT"].ToString();
                        nrDssrow["FROM"] = dtDetails.Rows[i]["FROM"].ToString();
                        nrDssrow["LANDVALBASE"] = dtDetails.Rows[i]["LANDVALBASE"].ToString();
                        nrDssrow["CREATE_BY"] = dtDetails.Rows[i]["CREATE_BY"].ToString();
                        nrDssrow["CREATE_DT"] = dtDetails.Rows[i]["CREATE_DT"].ToString();
                        nrDssrow["CREATE_TM"] = dtDetails.Rows[i]["CREATE_TM"].ToString();
                        nrDssrow["STORE_ID"] = dtDetails.Rows[i]["STORE_ID"].ToString();
                        nrDssrow["STR_TRN_SNO"] = dtDetails.Rows[i]["STR_TRN_SNO"].ToString();
                        nrDssrow["STR_TRN_UID"] = dtDetails.Rows[i]["STR_TRN_UID"].ToString();

                        // Rows arrive ordered by store, so each store is one block.
                        if (Fromval != Tofromval)
                        {
                            // This is false only on the first row, so no Total row is placed
                            // before the first store.
                            if (Fromval != "")
                            {


                                // Subtotal for the store block just closed: every row with that
                                // store name.
                                DataTable dt2 = new DataView(dtDss, "CC_STORENM='" + EscapeSqlLiteral(Fromval.Trim()) + "'", "", DataViewRowState.CurrentRows).ToTable();
                                tot1 = 0;
                                double tot2 = 0;
                                for (int k = 0; k < dt2.Rows.Count; k++)
                                {
                                    tot2 = 0;
                                    // A NULL sum from the query arrives as an empty string and
                                    // counts as 0. A non-empty value that is not numeric would
                                    // throw and end up in the catch.
                                    if (!string.IsNullOrEmpty(dt2.Rows[k]["LANDVALBASE"].ToString()))
                                        tot2 = Convert.ToDouble(dt2.Rows[k]["LANDVALBASE"].ToString());

                                    tot1 = tot1 + tot2; ;
                                }
                                ///**************TOTAL COST CENTER ROW LEVEL ***********
                                dr = dtDss.NewRow();
                                dr["LANDVALBASE"] = tot1;
                                dr["FROM"] = "Total";
                                dtDss.Rows.Add(dr);

                            }
                            // The new store's first row is added after the previous store's Total,
                            // so each Total sits directly under its own block.
                            dtDss.Rows.Add(nrDssrow);
                        }
                        else
                        {
                            dtDss.Rows.Add(nrDssrow);
                        }
                        // Fromval is updated only after the comparison, so the next row is
                        // compared with this row's store.
                        Fromval = Tofromval.Trim();
                    }
                    ///**************TOTAL COST CENTER ROW LEVEL ***********

                    DataTable dt2l = new DataView(dtDss, "CC_STORENM='" + EscapeSqlLiteral(Fromval.Trim()) + "'", "", DataViewRowState.CurrentRows).ToTable();
                    tot1 = 0;
                    double tot3 = 0;
                    for (int k = 0; k < dt2l.Rows.Count; k++)
                    {
                        tot3 = 0;
                        if (!string.IsNullOrEmpty(dt2l.Rows[k]["LANDVALBASE"].ToString()))
                            tot3 = Convert.ToDouble(dt2l.Rows[k]["LANDVALBASE"].ToString());

                        tot1 = tot1 + tot3; ;
                    }
                    ///**************TOTAL COST CENTER ROW LEVEL ***********
                    nrDssrow = dtDss.NewRow();
                    nrDssrow["LANDVALBASE"] = tot1;
                    nrDssrow["FROM"] = "Total";
                    dtDss.Rows.Add(nrDssrow);
                    ///**************GRAND TOTAL ROW LEVEL *******************
                    string FromvalGRAND = "Total";
                    // The grand total adds every row whose FROM is "Total", which means the store
                    // subtotals. A detail row whose party or store name is exactly "Total" would
                    // also be counted. For example, subtotals of 350.5 and 120 give a Grand.Total
                    // of 470.5.
                    DataTable dt2k = new DataView(dtDss, "FROM='" + FromvalGRAND.Trim() + "'", "", DataViewRowState.CurrentRows).ToTable();
                    tot1 = 0;
                    double tFrontLine = 0;
                    for (int k = 0; k < dt2k.Rows.Count; k++)
                    {
                        tFrontLine = 0;
                        if (!string.IsNullOrEmpty(dt2k.Rows[k]["LANDVALBASE"].ToString()))
                            tFrontLine = Convert.ToDouble(dt2k.Rows[k]["LANDVALBASE"].ToString());
                        tot1 = tot1 + tFrontLine; ;
                    }
                    ///**************GRAND TOTAL ROW LEVEL *******************
                    nrDssrow = dtDss.NewRow();
                    nrDssrow["FROM"] = "Grand.Total";
                    nrDssrow["LANDVALBASE"] = tot1;
                    dtDss.Rows.Add(nrDssrow);
                }
                // The table serializes as an array of row objects. When the query returns no rows,
                // no totals are added and the JSON is an empty array.
                returnjson = JsonConvert.SerializeObject(dtDss);
            }
            catch (Exception ex)
            {
                // The exception message is logged together with the company, the user and the
                // method name. returnjson is not assigned on this path, so the method returns
                // whatever value it already held.
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnCCStoreTransferdefaultReceving");
            }
            return returnjson;
        }
    }
}
