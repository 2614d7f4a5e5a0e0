/*
 * Builds a store-wise receiving report as JSON from optional filters in a Hashtable.
 * Comma-separated filter lists are turned into quoted SQL lists, and a SELECT on STR_TRN is built
 * with a WHERE clause that grows one condition per filter, then run through objCon. The rows,
 * already ordered by store name, are copied into a fixed-column DataTable. After each store's rows
 * a "Total" row is added that sums LANDVALBASE for that store, and a final "Grand.Total" row sums
 * those totals. Any exception is logged, and the method returns returnjson as it stands.
 */
using System;
using System.Web.Http;
using CommonFunction;
using Newtonsoft.Json;
using System.Data;
using System.Net.Http;
using System.Collections;
using MP_RPT_API.DAL;

namespace MP_RPT_API.Controllers
{
    public partial class MaterialReportController : ApiController
    {
        /// <summary>
        /// Reads every filter from Param, treating a missing key as an empty string that switches
        /// its filter off, then builds and runs the query and returns the serialized result table.
        /// </summary>
        string fnCCStoreWiseReceving(Hashtable Param)
        {

            string StrFrmDt = Param["FrmDate"] != null ? Param["FrmDate"].ToString().Trim() : "";
            string strTodt = Param["Todate"] != null ? Param["Todate"].ToString().Trim() : "";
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
            string ddlStatus = Param["ddlStatus"] != null ? Param["ddlStatus"].ToString().Trim() : "";
            string ddlPurchase = Param["ddlPurchase"] != null ? Param["ddlPurchase"].ToString().Trim() : "";
            string ddlTranscationtype = Param["ddlTranscationtype"] != null ? Param["ddlTranscationtype"].ToString().Trim() : "";
            string DDLLGroupby = Param["DDLLGroupby"] != null ? Param["DDLLGroupby"].ToString().Trim() : "";
            string DDLLSort = Param["DDLLSort"] != null ? Param["DDLLSort"].ToString().Trim() : "";
            string ddlReportdate = Param["ddlReportdate"] != null ? Param["ddlReportdate"].ToString().Trim() : "";

            // Holds the store filter, first as the raw comma-separated list and then as a quoted
            // SQL list such as 'S1','S2'.
            string StrStoreID = "";
             
            if (ddlStoreCC != "")
            {
                StrStoreID = ddlStoreCC;
            }
            // Checked second, so when both keys are present ddlStoreCCDDLL replaces ddlStoreCC.
            if (ddlStoreCCDDLL != "")
            {
                StrStoreID = ddlStoreCCDDLL;
            }

            if (StrStoreID.Trim() != "")
            {
                // Each item's single quotes are doubled so it stays inside its SQL string literal;
                // "S1,S2" becomes 'S1','S2' and is later placed inside IN(...).
                string[] arrCostCentre = StrStoreID.Split(',');

                StrStoreID = "";

                if (arrCostCentre.Length > 0)
                {

                    for (int i = 0; i < arrCostCentre.Length; i++)
                    {
                        if (StrStoreID == "")

                            StrStoreID = "'" + arrCostCentre[i].Replace("'", "''") + "'";
                        else
                            StrStoreID = StrStoreID + ",'" + arrCostCentre[i].Replace("'", "''") + "'";
                    }
                }
            }
            // Same list conversion as for stores: "D1,D2" becomes 'D1','D2' for the DEPART_ID IN
            // clause added later. Items are not trimmed here, so a space after a comma stays
            // inside the quotes.
            if (ddlDepartment != "")
            {
                string[] arrCostDepart = ddlDepartment.Split(',');

                ddlDepartment = "";

                if (arrCostDepart.Length > 0)
                {

                    for (int i = 0; i < arrCostDepart.Length; i++)
                    {
                        if (ddlDepartment == "")

                            ddlDepartment = "'" + arrCostDepart[i].Replace("'", "''") + "'";
                        else
                            ddlDepartment = ddlDepartment + ",'" + arrCostDepart[i].Replace("'", "''") + "'";
                    }
                }
            }
             //**************************************Trans Type**************************//
            if (ddlTranscationtype != "")
            {
                // Transaction types become a quoted list for H.STR_TRN_TY_ID IN(...), for example
                // "3,7" becomes '3','7'.
                string[] arrTransDep = ddlTranscationtype.Split(',');

                ddlTranscationtype = "";

                if (arrTransDep.Length > 0)
                {

                    for (int i = 0; i < arrTransDep.Length; i++)
                    {
                        if (ddlTranscationtype == "")

                            ddlTranscationtype = "'" + arrTransDep[i].Replace("'", "''") + "'";
                        else
                            ddlTranscationtype = ddlTranscationtype + ",'" + arrTransDep[i].Replace("'", "''") + "'";
                    }
                }
            }
            // Unlike the other lists, each parent group item is trimmed before quoting, so "G1,
            // G2" becomes 'G1','G2'.
            if (DDLParentCCGroup != "")
            {
                string[] arrParentGroup = DDLParentCCGroup.Split(',');

                DDLParentCCGroup = "";

                for (int i = 0; i < arrParentGroup.Length; i++)
                {
                    if (DDLParentCCGroup == "")
                        DDLParentCCGroup = "'" + arrParentGroup[i].Trim().Replace("'", "''") + "'";
                    else
                        DDLParentCCGroup = DDLParentCCGroup + ",'" + arrParentGroup[i].Trim().Replace("'", "''") + "'";
                }
            }

            // Output schema for the report. DataTable column names are matched without regard to
            // case, so the later "NARRATION" assignment fills the "Narration" column.
            DataTable Outputdt = new DataTable();

            DataRow drOutput = null;
            Outputdt.Columns.Add("STORE_ID");
            Outputdt.Columns.Add("CC_STORENM");
            Outputdt.Columns.Add("STR_TRN_SNO");
            Outputdt.Columns.Add("TRNNO");
            Outputdt.Columns.Add("TRNDT");
            Outputdt.Columns.Add("STOCKDT");
            Outputdt.Columns.Add("TRNTYPE");
            Outputdt.Columns.Add("TRN_GS_CAT");
            Outputdt.Columns.Add("CREATE_BY");
            Outputdt.Columns.Add("CREATE_DT");
            Outputdt.Columns.Add("CREATE_TM");
            Outputdt.Columns.Add("BILLNO");
            Outputdt.Columns.Add("BASICAMT");
            Outputdt.Columns.Add("Narration");
            Outputdt.Columns.Add("GS");
            Outputdt.Columns.Add("STR_TRN_UID");
            Outputdt.Columns.Add("PUR_TYPE");
            Outputdt.Columns.Add("TRNTYPENM");
            Outputdt.Columns.Add("BILLDT");
            Outputdt.Columns.Add("FROM");
            Outputdt.Columns.Add("LANDVALBASE");
            Outputdt.Columns.Add("BILLAMT");
            Outputdt.Columns.Add("TRN_STATUS");
            Outputdt.Columns.Add("SUB_AC_NM");
            try
            {
                 
                   // Base query. Row A is the transaction shown, and Q is a linked row with
                   // RECPT_ISSUE_IND 'Q' whose STR_TRN_UID matches A; the store and the land value
                   // total come from Q, so A appears once for each linked Q row. Status 5 with
                   // PUR_POST_IND null or 0 is tested first and reads "Final", and 1 reads "Bill
                   // Passed". FROM is the party name for sub-account type 'S' and the store name
                   // for 'I'. LANDVALBASE is NULL when Q has no product rows.
                   MPSql = @"  SELECT  CASE A.TRN_GS_CAT WHEN 'G'  THEN 'Goods' When 'S' Then 'Services' end as GS, C.STORE_ID ,C.STORE_NM as CC_STORENM,A.STR_TRN_SNO , A.STR_TRN_UID,A.DISP_SRNO  AS TRNNO,  CONVERT (VARCHAR, A.STR_TRN_DT,103) AS TRNDT,  CONVERT (VARCHAR,A.STR_TRN_DT,103) AS STOCKDT, H.STR_TRN_TY_NM AS TRNTYPENM,A.TRN_GS_CAT, CASE WHEN a.STATUS=1 THEN 'Draft' WHEN a.STATUS=5 AND ISNULL(a.PUR_POST_IND,0)=0 THEN 'Final'WHEN  a.STATUS=5 AND ISNULL(a.PUR_POST_IND,1)=1 THEN 'Bill Passed' WHEN a.STATUS=8  THEN 'Deleted'  END AS TRN_STATUS ,  H.SHRT_NM AS TRNTYPE,A.BILL_NO AS BILLNO,  CONVERT (VARCHAR, a.bill_dt,103)  AS BILLDT,  CASE A.SUB_AC_TY_IND WHEN 'S'  THEN R1.PARTY_NM WHEN 'I' THEN  R2.STORE_NM END AS [FROM],  A.SUB_AC_TY_IND,A.SUB_AC_NM ,   A.C_BY AS CREATE_BY,CONVERT (VARCHAR,A.C_DT,103) AS CREATE_DT ,  CONVERT (VARCHAR,A.UPDATE_DT,103) AS UPDATE_DT , CONVERT (VARCHAR(5),A.UPDATE_DT,108) AS CREATE_TM ,CASE ISNULL(A.PUR_TYPE,0)   WHEN 1 THEN 'CREDIT'  WHEN 2 THEN 'CASH'  END as PUR_TYPE  ,KQ.LANDVALBASE,A.NARRATION FROM STR_TRN A  INNER JOIN STR_TRN Q ON Q.LNK_STR_TRN_UID=A.STR_TRN_UID AND Q.RECPT_ISSUE_IND='Q'"+
 @"  OUTER APPLY (SELECT SUM(LAND_VAL_BASE) AS LANDVALBASE FROM STR_TRN_PROD B WHERE B.STR_TRN_UID=Q.STR_TRN_UID) KQ  INNER JOIN STR_STORE C ON C.COMPANY_ID=Q.COMPANY_ID AND C.STORE_ID=Q.STORE_ID  INNER JOIN STR_TRN_TYPE_V2 H ON H.COMPANY_ID=A.COMPANY_ID AND H.RECPT_ISSUE_IND=A.RECPT_ISSUE_IND AND H.STR_TRN_TY_ID=A.STR_TRN_TY_ID  LEFT OUTER JOIN MST_PARTY R1 ON R1.COMPANY_ID=A.COMPANY_ID AND R1.PARTY_TY_ID=A.SUB_AC_TY_IND  AND R1.PARTY_ID=A.SUB_AC_CD   LEFT OUTER JOIN STR_STORE R2 ON R2.COMPANY_ID=A.COMPANY_ID AND A.SUB_AC_TY_IND='I'  AND R2.STORE_ID=A.SUB_AC_CD";

                /************************Status*************/
                if (ddlStatus == "1")
                {
                   
                    // Status "1" selects drafts (STATUS=1) by TSDT within the date range, and only
                    // goods (TRN_GS_CAT='G').
                    MPSql = MPSql +
@"  WHERE A.COMPANY_ID='" + compId.Trim() + "' AND (A.STATUS=1 AND A.TSDT >='" + fnDateConvertion(StrFrmDt) + "' AND A.TSDT <='" + fnDateConvertion(strTodt) + "' AND A.TRN_GS_CAT='G'"+
"AND A.RECPT_ISSUE_IND IN('L'))";

                    
                    
                }

                else
                {
                    // Any other status value selects STATUS=5 rows by STOCK_POST_DT within the
                    // date range. Both branches keep only RECPT_ISSUE_IND 'L'.
                    MPSql = MPSql +
 

@" WHERE A.COMPANY_ID='" + compId.Trim() + "' AND ( A.STATUS=5  AND A.STOCK_POST_DT >='" + fnDateConvertion(StrFrmDt) + "' AND A.STOCK_POST_DT<='" + fnDateConvertion(strTodt) + "' AND A.RECPT_ISSUE_IND IN('L'))";
                    
                }

                // Report group restricts A.COST_ID to the stores listed for that group in
                // AASTRM0042.
                if (DDLReportCCGroup != "")
                {
                    MPSql = MPSql +
          @" AND A.COST_ID IN (SELECT STORE_ID FROM AASTRM0042 WHERE COMPANY_ID IN ('" + compId + "') AND STR_GR_ID= '" + DDLReportCCGroup.Replace("'", "''") + "') ";

                }
                if (DDLParentCCGroup != "")
                {
                    // Parent group restricts A.COST_ID to stores whose COST_GR_ID is in the quoted
                    // list built earlier.
                    MPSql = MPSql +
                         @"AND A.COST_ID IN (SELECT STORE_ID FROM STR_STORE WHERE COMPANY_ID IN ('" + compId + "') AND COST_GR_ID IN (" + DDLParentCCGroup + "))";

                }
                // Only "S" and "G" narrow the goods/services category; any other Basics value
                // leaves it open.
                if (Basics == "S")
                {
                    MPSql += @" AND A.TRN_GS_CAT='S'";
                }
                if (Basics == "G")
                {
                    MPSql += @" AND A.TRN_GS_CAT='G'";
                }

                if (StrStoreID != "")
                {
                    // Filters on the Q-side store (C) with the quoted list built from ddlStoreCC
                    // or ddlStoreCCDDLL.
                    MPSql = MPSql + @" AND C.STORE_ID IN(" + StrStoreID.Trim() + ")";
                }
                if (chkprod != "")
                {
                    // Keeps a transaction only if its linked Q row has a product line for the
                    // given product.
                    MPSql = MPSql + @" AND EXISTS (SELECT 1 FROM STR_TRN_PROD B WHERE B.STR_TRN_UID=Q.STR_TRN_UID AND B.PROD_ID ='" + chkprod.Trim().Replace("'", "''") + "')";
                }
                if (DDLSupplier != "")
                {
                    // R1 is a left join, so this condition also drops rows whose sub-account is a
                    // store ('I'), since R1.PARTY_ID is NULL for them.
                    MPSql = MPSql + @" AND R1.PARTY_ID ='" + DDLSupplier.Trim().Replace("'", "''") + "'";
                }
                if (ddlDepartment != "")
                {
                    // Keeps a transaction when any product line on Q has a cost centre belonging
                    // to one of the chosen departments.
                    MPSql = MPSql + @"AND EXISTS (SELECT 1 FROM STR_TRN_PROD B WHERE B.STR_TRN_UID=Q.STR_TRN_UID AND B.COST_ID IN (SELECT STORE_ID FROM STR_STORE WHERE COMPANY_ID = '" + compId.Trim() + "' AND DEPART_ID IN (" + ddlDepartment + ")))";
                }
 
                // Only purchase types "1" and "2" add a filter; any other value includes all
                // purchase types.
                if (ddlPurchase == "1")
                {
                    MPSql = MPSql + @" AND A.PUR_TYPE ='" + ddlPurchase + "'";

                }
                if (ddlPurchase == "2")
                {
                    MPSql = MPSql + @" AND A.PUR_TYPE ='" + ddlPurchase + "'";

                }
                if (ddlTranscationtype != "")
                {
                    MPSql = MPSql + @"  AND  H.STR_TRN_TY_ID IN(" + ddlTranscationtype.Trim() + ")";
                }


                // Sorting by store name is needed by the subtotal loop below, which starts a new
                // store group whenever the name differs from the previous row's.
                MPSql = MPSql + @"ORDER BY C.STORE_NM,A.STR_TRN_SNO";

                DataTable dtCustom = objCon.GetDatatable(MPSql);


                // Name of the store group in progress; empty before the first row.
                string cost = "";
                // Running sum used for each store total and for the grand total; yCount holds one
                // row's parsed value.
                double xCount=0;
                double yCount=0;
                DataTable dtStatus = new DataTable();
                DataRow drTotal = null;
                if (dtCustom.Rows.Count > 0)
                {

                    string ostnm = "";

                   
                    // Copies each query row, then inserts a store total whenever the store name
                    // changes. Example: rows A(100), A(50), B(20) produce A, A, Total 150, B, then
                    // after the loop Total 20 and Grand.Total 170.
                    for (int i = 0; i < dtCustom.Rows.Count; i++)
                    {
                        drOutput = Outputdt.NewRow();
                        ostnm = dtCustom.Rows[i]["CC_STORENM"].ToString().Trim();
                        drOutput["GS"] = dtCustom.Rows[i]["GS"].ToString();
                       
                        drOutput["CC_STORENM"] = dtCustom.Rows[i]["CC_STORENM"].ToString().Trim();

                        drOutput["TRNNO"] = dtCustom.Rows[i]["TRNNO"].ToString();
                        drOutput["TRNDT"] = dtCustom.Rows[i]["TRNDT"].ToString();
                        drOutput["STOCKDT"] = dtCustom.Rows[i]["STOCKDT"].ToString();
                        drOutput["TRNTYPENM"] = dtCustom.Rows[i]["TRNTYPENM"].ToString();
                        drOutput["TRNTYPE"] = dtCustom.Rows[i]["TRNTYPE"].ToString();

                        drOutput["PUR_TYPE"] = dtCustom.Rows[i]["PUR_TYPE"].ToString();


                        drOutput["BILLNO"] = dtCustom.Rows[i]["BILLNO"].ToString();

                        drOutput["BILLDT"] = dtCustom.Rows[i]["BILLDT"].ToString();

                        drOutput["FROM"] = dtCustom.Rows[i]["FROM"].ToString();
                        
                        drOutput["LANDVALBASE"] = dtCustom.Rows[i]["LANDVALBASE"].ToString();
                        drOutput["TRN_STATUS"] = dtCustom.Rows[i]["TRN_STATUS"].ToString();
                        drOutput["NARRATION"] = dtCustom.Rows[i]["NARRATION"].ToString();

                        drOutput["CREATE_BY"] = dtCustom.Rows[i]["CREATE_BY"].ToString();
                        drOutput["CREATE_DT"] = dtCustom.Rows[i]["CREATE_DT"].ToString();
                        drOutput["CREATE_TM"] = dtCustom.Rows[i]["CREATE_TM"].ToString();

                        drOutput["STORE_ID"] = dtCustom.Rows[i]["STORE_ID"].ToString();
                        drOutput["STR_TRN_SNO"] = dtCustom.Rows[i]["STR_TRN_SNO"].ToString();
                        

                        drOutput["STR_TRN_UID"] = dtCustom.Rows[i]["STR_TRN_UID"].ToString();

                      
                        // The store name differs from the previous row's, so the previous group is
                        // closed before this row is added.
                        if (ostnm != cost)
                        {

                            // Skipped for the first row, when no group exists yet.
                            if (cost != "")
                            {
                                // Filters the rows added so far to the previous store. Total rows
                                // leave CC_STORENM empty, so earlier totals are not counted again.
                                dtStatus = new DataView(Outputdt, "CC_STORENM='" + cost.Trim().Replace("'", "''") + "'", "", DataViewRowState.CurrentRows).ToTable();
                                xCount=0;
                                yCount=0;
                                 for (int j = 0; j < dtStatus.Rows.Count; j++)
                                 {
                                     yCount = 0;
                                     if (!string.IsNullOrEmpty(dtStatus.Rows[j]["LANDVALBASE"].ToString())) yCount = Convert.ToDouble(dtStatus.Rows[j]["LANDVALBASE"].ToString());
                                     xCount = xCount + yCount;
                                 }
                                // The subtotal row carries only LANDVALBASE and the "Total" label
                                // in FROM; every other column stays empty.
                                drTotal = Outputdt.NewRow();
                                drTotal["LANDVALBASE"] = xCount;
                                drTotal["FROM"] = "Total";
                                Outputdt.Rows.Add(drTotal);
                            }
                            

                           
                            // The current row is added after the previous store's total so that it
                            // starts the new group.
                            Outputdt.Rows.Add(drOutput);

                        }
                        else
                        {

                          
                            Outputdt.Rows.Add(drOutput);

                        }

                        // Trimmed to match ostnm, which was already trimmed, so consecutive rows
                        // of the same store compare equal.
                        cost = ostnm.Trim();

                       
                    }
                    // Closes the last store group, which the loop never reaches because no row
                    // follows it with a different name.
                    dtStatus = new DataView(Outputdt, "CC_STORENM='" + cost.Trim().Replace("'", "''") + "'", "", DataViewRowState.CurrentRows).ToTable();
                    xCount = 0;
                    yCount=0;
                     for (int j = 0; j < dtStatus.Rows.Count; j++)
                     {
                         yCount = 0;
                         if (!string.IsNullOrEmpty(dtStatus.Rows[j]["LANDVALBASE"].ToString())) yCount = Convert.ToDouble(dtStatus.Rows[j]["LANDVALBASE"].ToString());
                         xCount = xCount + yCount;
                     }
                    drTotal = Outputdt.NewRow();
                    drTotal["LANDVALBASE"] = xCount;
                    drTotal["FROM"] = "Total";
                    Outputdt.Rows.Add(drTotal);
                    string FromWhere = "Total";
                    // Selects every store total by its FROM label; these are summed into the grand
                    // total.
                    DataTable dtbillAmts =  new DataView(Outputdt, "FROM='" + FromWhere.Trim() + "'", "", DataViewRowState.CurrentRows).ToTable();
                    xCount = 0;
                    yCount = 0;
                  for (int k = 0; k < dtbillAmts.Rows.Count; k++)
                    {
                        yCount = 0;
                        if (!string.IsNullOrEmpty(dtbillAmts.Rows[k]["LANDVALBASE"].ToString())) yCount = Convert.ToDouble(dtbillAmts.Rows[k]["LANDVALBASE"].ToString());
                        xCount = xCount + yCount;
                   }

                    drTotal = Outputdt.NewRow();
                    // Grand total row, added last; for the example above it carries 170.
                    drTotal["FROM"] = "Grand.Total";
                    
                    drTotal["LANDVALBASE"] = xCount;

                    Outputdt.Rows.Add(drTotal);
                    
               }
                // Serialized whether or not rows were found; with no rows the table has columns
                // but no rows, so it becomes an empty JSON array.
                returnjson = JsonConvert.SerializeObject(Outputdt);

             }

            catch (Exception ex)
            {
                // Logs the exception message with the company, user and method name. Nothing is
                // assigned to returnjson in this path, so the method returns whatever value it
                // already held.
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnCCStoreWiseReceving", null, null, null, null, null);
            }

            return returnjson;
        }
        
    }
}
