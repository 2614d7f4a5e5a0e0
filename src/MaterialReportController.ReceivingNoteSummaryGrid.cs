/*
 * Builds the receiving-note summary report as JSON. The request filters are read from the
 * Hashtable, and the comma lists in them are turned into quoted SQL IN lists. An output table is
 * set up with fixed columns plus one column per tax id. One header row is queried per transaction,
 * with its product-line amounts summed. Each output row then gets its per-tax amounts from a query
 * for each tax, and its bill amount from a tax breakup table that is loaded once and filtered in
 * memory. After that the tax-id columns are renamed to tax names and a Grand.Total row is added.
 * compId, objCon, MPSql and returnjson are members this method reads or writes, and the result
 * returned is a serialized pair of the report table and the tax list.
 */
using System;
using System.Collections;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Http;
using CommonFunction;
using Newtonsoft.Json;
using System.Web.Hosting;


namespace MP_RPT_API.Controllers
{
    public partial class MaterialReportController : ApiController
    {
        /// <summary>
        /// Returns JSON for the receiving-note summary grid. When the query finds no transactions,
        /// the report table keeps its columns but has no rows, and its tax columns are still named
        /// by tax id.
        /// </summary>
        private string fnRecevingNoteSummary(Hashtable Param)
        {

            // Hashtable lookups match keys exactly, so "FrmDate" and "Todate" must arrive with
            // this casing. A missing key gives an empty string, which later means that no filter
            // is applied.
            string FDate = Param["FrmDate"] != null ? Param["FrmDate"].ToString().Trim() : "";
            string TDate = Param["Todate"] != null ? Param["Todate"].ToString().Trim() : "";
            string GS = Param["Basics"] != null ? Param["Basics"].ToString().Trim() : "";
            string CAT = Param["Category"] != null ? Param["Category"].ToString().Trim() : "";
            string type = Param["ddlType"] != null ? Param["ddlType"].ToString().Trim() : "";
            string prod = Param["chkprod"] != null ? Param["chkprod"].ToString().Trim() : "";
            string dept = Param["ddlDepartment"] != null ? Param["ddlDepartment"].ToString().Trim() : "";
            string supplier = Param["DDLSupplier"] != null ? Param["DDLSupplier"].ToString().Trim() : "";
            string Transcation = Param["ddlTranscationtype"] != null ? Param["ddlTranscationtype"].ToString().Trim() : "";
            string status = Param["ddlStatus"] != null ? Param["ddlStatus"].ToString().Trim() : "";
            string purchasetype = Param["ddlPurchase"] != null ? Param["ddlPurchase"].ToString().Trim() : "";
            string GroupBy = Param["DDLLGroupby"] != null ? Param["DDLLGroupby"].ToString().Trim() : "";
            string ddlLSort = Param["DDLLSort"] != null ? Param["DDLLSort"].ToString().Trim() : "";
            string ddlReportdate = Param["ddlReportdate"] != null ? Param["ddlReportdate"].ToString().Trim() : "";

            string Sql1 = string.Empty;

            #region Department
            // Each department id is quoted and has its single quotes doubled. For example, "D1,D2"
            // becomes 'D1','D2'. That list is later handed to fnSqlParamList together with
            // DeptParams.
            if (dept != "")
            {
                string[] list1 = dept.Split(',');
                dept = "";
                if (list1.Length > 0)
                {
                    for (int i = 0; i < list1.Length; i++)
                    {
                        if (dept == "")
                            dept = "'" + list1[i].Replace("'", "''") + "'";
                        else
                            dept = dept + ",'" + list1[i].Replace("'", "''") + "'";
                    }
                }
            }
            #endregion

            #region TransType
            // Transaction type ids get the same quoting, for example "3,7" becomes '3','7'. This
            // list is placed directly inside the IN clause on H.STR_TRN_TY_ID.
            if (Transcation != "")
            {
                string[] list1 = Transcation.Split(',');
                Transcation = "";
                if (list1.Length > 0)
                {
                    for (int i = 0; i < list1.Length; i++)
                    {
                        if (Transcation == "")
                            Transcation = "'" + list1[i].Replace("'", "''") + "'";
                        else
                            Transcation = Transcation + ",'" + list1[i].Replace("'", "''") + "'";
                    }
                }
            }
            #endregion


            // Columns added by name alone are string columns, so amounts and totals are stored as
            // text and are parsed back with Convert.ToDecimal when the totals are built.
            DataTable modifiedDT = new DataTable();
            DataRow modifiedDr = null;
            string M_Sql = "";
            modifiedDT.Columns.Add("STORE_ID");
            modifiedDT.Columns.Add("STORENM");
            modifiedDT.Columns.Add("STR_TRN_SNO");
            modifiedDT.Columns.Add("TRNNO");
            modifiedDT.Columns.Add("TRNDT");
            modifiedDT.Columns.Add("STOCKDT");
            modifiedDT.Columns.Add("TRNTYPE");
            modifiedDT.Columns.Add("TRN_GS_CAT");
            modifiedDT.Columns.Add("CREATE_BY");
            modifiedDT.Columns.Add("CREATE_DT");
            modifiedDT.Columns.Add("CREATE_TM");
            modifiedDT.Columns.Add("BILLNO");
            modifiedDT.Columns.Add("PUR_TYPE");
            modifiedDT.Columns.Add("TRNTYPENM");
            modifiedDT.Columns.Add("BILLDT");
            modifiedDT.Columns.Add("FROM");
            modifiedDT.Columns.Add("LAND_VALUE");
            modifiedDT.Columns.Add("DISCAMT");
            modifiedDT.Columns.Add("BILLAMT");
            modifiedDT.Columns.Add("BASICAMT");
            modifiedDT.Columns.Add("NARRATION");
            modifiedDT.Columns.Add("GS");
            modifiedDT.Columns.Add("STR_TRN_UID");
            modifiedDT.Columns.Add("LANDVALBASE");
            modifiedDT.Columns.Add("OTHERCHGS");
            modifiedDT.Columns.Add("TAXAMT");
            // Add new columns with dynamic names
            DataTable taxtype = new DataTable();

            // One column is added per non-reserved tax id, in COMPUTE_SEQ_NO order. The Contains
            // check skips an id that repeats or that matches a fixed column name, so no
            // duplicate-column exception is raised.
            string Gsql = "select tax_id,tax_nm from po_tax where company_id='" + compId + "' and reserve_ind is null Order by COMPUTE_SEQ_NO";
            taxtype = objCon.GetDatatable(Gsql);

            foreach (DataRow R in taxtype.Rows)
            {
                if (!modifiedDT.Columns.Contains(R["tax_id"].ToString().Trim()))
                {
                    modifiedDT.Columns.Add(R["tax_id"].ToString().Trim());
                }
            }
            // TAX_NM and TRN_STATUS are added after the tax columns, so they come after them in
            // the column order.
            modifiedDT.Columns.Add("TAX_NM");
            modifiedDT.Columns.Add("TRN_STATUS");

            DataTable taxinfo = new DataTable();
            string Sql3 = "SELECT TOP 1 TAX_ID FROM PO_TAX WHERE COMPANY_ID='" + compId + "' AND T_IND BETWEEN 1 AND 16 AND ACT_IND  IS NULL";
            taxinfo = objCon.GetDatatable(Sql3);
            if (taxinfo.Rows.Count > 0)
            {
                string TAX_ID = "";TAX_ID = taxinfo.Rows[0]["TAX_ID"].ToString().Trim();
            }
            // This holds the active, non-reserved taxes with their names. It is used only as a
            // lookup for a row's tax name.
            string Sql2 = "SELECT TAX_ID,TAX_NM FROM PO_TAX WHERE COMPANY_ID='" + compId + "' AND ACT_IND IS NULL AND RESERVE_IND IS NULL ORDER BY ISNULL(T_IND\t,0), ISNULL(B_IND\t,0) DESC, COMPUTE_SEQ_NO ASC";
            DataTable dsColumns = new DataTable();
            dsColumns = objCon.GetDatatable(Sql2);
            DataTable dt = new DataTable();
            try
            {
                // A null conversion result becomes an empty string, and quotes are doubled before
                // the dates are placed inside SQL literals.
                string FromDt = (fnDateConvertion(FDate) ?? "").Replace("'", "''");
                string ToDt = (fnDateConvertion(TDate) ?? "").Replace("'", "''");
                // OUTER APPLY sums the product lines of each transaction, and every amount except
                // LANDVALBASE is multiplied by CONV_RATE. On status text: status 5 with a NULL
                // PUR_POST_IND matches the first status-5 branch and reads "Final". Status 8 reads
                // "Deleted".
                MPSql = @"  SELECT CASE A.TRN_GS_CAT WHEN 'G'  THEN 'Goods' When 'S' Then 'Services' end as GS, A.STORE_ID ,C.STORE_NM as STORENM,A.STR_TRN_SNO , A.STR_TRN_UID,A.DISP_SRNO  AS TRNNO, CONVERT (VARCHAR, A.STR_TRN_DT,103) AS TRNDT,  CONVERT (VARCHAR,A.STR_TRN_DT,103) AS STOCKDT,H.STR_TRN_TY_NM AS TRNTYPENM,A.TRN_GS_CAT, H.SHRT_NM AS TRNTYPE,A.BILL_NO AS BILLNO, CONVERT (VARCHAR, a.bill_dt,103)  AS BILLDT,  CASE A.SUB_AC_TY_IND WHEN 'S' THEN R1.PARTY_NM WHEN 'I' THEN  R2.STORE_NM END AS [FROM],   CASE WHEN STATUS=1 THEN 'Draft' WHEN STATUS=5 AND ISNULL(PUR_POST_IND,0)=0 THEN 'Final'WHEN STATUS=5 AND ISNULL(PUR_POST_IND,1)=1 THEN 'Bill Passed' WHEN STATUS=8  THEN 'Deleted'  END AS TRN_STATUS, SUB_AC_TY_IND,SUB_AC_NM ,    A.C_BY AS CREATE_BY,CONVERT (VARCHAR,A.C_DT,103) AS CREATE_DT ,  CONVERT (VARCHAR,A.UPDATE_DT,103) AS UPDATE_DT , CONVERT (VARCHAR(5),A.UPDATE_DT,108) AS CREATE_TM ,CASE ISNULL(A.PUR_TYPE,0) WHEN 1 THEN 'CREDIT'  WHEN 2 THEN 'CASH'  END as PUR_TYPE  ,K.LANDVALBASE,K.BASICAMTF*CONV_RATE AS BASICAMT, K.DISCAMTF*CONV_RATE AS  DISCAMT,K.OCHGSF*CONV_RATE AS OTHERCHGS,K.TAXF*CONV_RATE AS TAXAMT,A.NARRATION FROM STR_TRN A OUTER APPLY (SELECT SUM(LAND_VAL_BASE) AS LANDVALBASE ,SUM(b.A_T) as  BASICAMTF ,SUM(OX_T) AS DISCAMTF ,SUM(ISNULL(B_T,0)+ISNULL(B1_T,0)) AS OCHGSF, SUM(ISNULL(TC1_AMT,0)+ISNULL(TC2_AMT,0)+ISNULL(TC3_AMT,0)+ISNULL(TC4_AMT,0)) AS TAXF  FROM STR_TRN_PROD B WHERE B.STR_TRN_UID=A.STR_TRN_UID) K  INNER JOIN STR_STORE C ON C.COMPANY_ID=A.COMPANY_ID AND C.STORE_ID=A.STORE_ID  INNER JOIN STR_TRN_TYPE_V2 H ON H.COMPANY_ID=A.COMPANY_ID AND H.RECPT_ISSUE_IND=A.RECPT_ISSUE_IND AND H.STR_TRN_TY_ID=A.STR_TRN_TY_ID  LEFT OUTER JOIN MST_PARTY R1 ON R1.COMPANY_ID=A.COMPANY_ID AND R1.PARTY_TY_ID=A.SUB_AC_TY_IND  AND R1.PARTY_ID=A.SUB_AC_CD  LEFT OUTER JOIN STR_STORE R2 ON R2.COMPANY_ID=A.COMPANY_ID AND A.SUB_AC_TY_IND='I'  AND R2.STORE_ID=A.SUB_AC_CD ";
                // The breakup query covers every 'L' transaction in the same status and date
                // window as the header query. It is loaded once and filtered per transaction in
                // memory.
                M_Sql = " SELECT B.*FROM STR_TRN A INNER JOIN AASTRT0045 B ON B.STR_TRN_UID=A.STR_TRN_UID  WHERE A.COMPANY_ID='" + compId.Trim() + "' AND " + (status == "1" ? "(A.STATUS=1 AND A.TSDT >='" + FromDt + "' AND A.TSDT <='" + ToDt + "')" : "(A.STATUS=5 AND A.STOCK_POST_DT  >='" + FromDt + "' AND A.STOCK_POST_DT <='" + ToDt + "')") + " AND A.RECPT_ISSUE_IND IN('L')  ORDER BY A.STR_TRN_UID";

                // Status "1" selects drafts by TSDT. Any other value, including empty, selects
                // status 5 by STOCK_POST_DT.
                if (status == "1")
                {
                    MPSql += "  WHERE A.COMPANY_ID='" + compId.Trim() + "' AND (A.STATUS=1 AND A.TSDT >='" + FromDt + "' AND A.TSDT <='" + ToDt + "')";
                }
                else
                {
                    MPSql += " WHERE A.COMPANY_ID='" + compId.Trim() + "' AND ( A.STATUS=5  AND A.STOCK_POST_DT >='" + FromDt + "' AND A.STOCK_POST_DT<='" + ToDt + "')";
                }
                // Only "S" or "G" narrows by goods or services category. Any other value keeps
                // both.
                if (GS == "S") { MPSql += " AND A.TRN_GS_CAT='S' "; }
                else if (GS == "G") { MPSql += " AND A.TRN_GS_CAT='G' "; }

                if (Transcation != "") MPSql += "  AND  H.STR_TRN_TY_ID IN(" + Transcation.Trim() + ")";
                if (supplier != "") MPSql += " and R1.PARTY_ID='" + supplier.Trim().Replace("'", "''") + "'";
                var DeptParams = new System.Collections.Generic.List<System.Data.SqlClient.SqlParameter>();
                // A transaction is kept when any one of its product lines has a COST_ID that is a
                // store in one of the chosen departments. The parameters gathered in DeptParams
                // are needed again at the fnGetParamDatatable call.
                if (dept != "") MPSql += " AND EXISTS (SELECT 1 FROM STR_TRN_PROD B WHERE B.STR_TRN_UID=A.STR_TRN_UID AND B.COST_ID IN (SELECT STORE_ID FROM STR_STORE WHERE COMPANY_ID = A.COMPANY_ID AND DEPART_ID IN (" + fnSqlParamList(dept, DeptParams) + ")))";
                // A purchase type filter is added only for "1" (credit) or "2" (cash).
                if (purchasetype == "1") MPSql += " AND A.PUR_TYPE ='" + purchasetype + "'";
                if (purchasetype == "2") MPSql += " AND A.PUR_TYPE ='" + purchasetype + "'";
                // Report date "1" keeps only transactions dated exactly FromDt, and "2" keeps only
                // those dated exactly ToDt. These apply on top of the status date range.
                if (ddlReportdate == "1") MPSql += " AND a.STR_TRN_DT ='" + FromDt.Trim() + "'";
                if (ddlReportdate == "2") MPSql += " AND a.STR_TRN_DT ='" + ToDt.Trim() + "'";
                if (type == "1") { MPSql += " AND A.RECPT_ISSUE_IND IN('L')"; }
                // ORDER BY starts here, so every WHERE condition must be appended before this
                // line. The lines after it only add sort keys.
                MPSql += " ORDER BY  A.STR_TRN_SNO";
                if (GroupBy == "2")
                {
                    MPSql += " ,R1.PARTY_ID";
                }

                // Sort "1" orders by serial number, TRNNO and then STOCK_POST_DT. Sort "2" adds
                // nothing. Any other value adds STOCK_POST_DT only.
                if (ddlLSort == "1") { MPSql += ",TRNNO "; }
                if (ddlLSort != "2") { MPSql += ",STOCK_POST_DT "; }
                dt = fnGetParamDatatable(MPSql, DeptParams);
                DataTable M_Dt = objCon.GetDatatable(M_Sql);

                // Decimal accumulators for the grand total. Each B_ value holds one row's parsed
                // cell and is reset to 0 after it is added.
                decimal B_Cost = 0, L_Cost = 0, SUP_Cost = 0, B_GStot = 0, B_DiscAmt = 0, B_BasCost = 0, B_LandCost = 0, B_OTHCost = 0, B_TAXAMT = 0, SUP_BOCost = 0, Sup_bTot = 0, Sup_bBTot = 0;
                if (dt.Rows.Count > 0)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        // A failure inside one transaction is logged and does not stop the loop. A
                        // row that was not yet added is still appended with whatever cells were
                        // filled before the exception.
                        try
                        {
                            modifiedDr = modifiedDT.NewRow();
                            string modifiedDr1 = dt.Rows[i]["STR_TRN_UID"].ToString();

                            modifiedDr["TRNNO"] = dt.Rows[i]["TRNNO"].ToString();
                            modifiedDr["TRNDT"] = dt.Rows[i]["TRNDT"].ToString();
                            modifiedDr["STOCKDT"] = dt.Rows[i]["STOCKDT"].ToString();
                            modifiedDr["TRNTYPE"] = dt.Rows[i]["TRNTYPE"].ToString();
                            modifiedDr["TRNTYPENM"] = dt.Rows[i]["TRNTYPENM"].ToString();
                            modifiedDr["PUR_TYPE"] = dt.Rows[i]["PUR_TYPE"].ToString();
                            modifiedDr["BILLNO"] = dt.Rows[i]["BILLNO"].ToString();
                            modifiedDr["BILLDT"] = dt.Rows[i]["BILLDT"].ToString();
                            modifiedDr["FROM"] = dt.Rows[i]["FROM"].ToString();
                            modifiedDr["BASICAMT"] = dt.Rows[i]["BASICAMT"].ToString();
                            modifiedDr["DISCAMT"] = dt.Rows[i]["DISCAMT"].ToString();
                            modifiedDr["TAXAMT"] = dt.Rows[i]["TAXAMT"].ToString();
                            modifiedDr["OTHERCHGS"] = dt.Rows[i]["OTHERCHGS"].ToString();
                            modifiedDr["LANDVALBASE"] = dt.Rows[i]["LANDVALBASE"].ToString();
                            modifiedDr["GS"] = dt.Rows[i]["GS"].ToString();

                            modifiedDr["CREATE_BY"] = dt.Rows[i]["CREATE_BY"].ToString();
                            modifiedDr["CREATE_DT"] = dt.Rows[i]["CREATE_DT"].ToString();
                            modifiedDr["CREATE_TM"] = dt.Rows[i]["CREATE_TM"].ToString();
                            modifiedDr["NARRATION"] = dt.Rows[i]["NARRATION"].ToString();
                            modifiedDr["TRN_STATUS"] = dt.Rows[i]["TRN_STATUS"].ToString();

                            // Set values for dynamic columns from masterdata
                            foreach (DataRow R in taxtype.Rows)
                            {
                                // This is one database query per tax per transaction. For example,
                                // 200 transactions and 5 taxes make 1000 round trips.
                                Sql1 = " SELECT  B.TAX_AMT  FROM STR_TRN A INNER JOIN AASTRT0045 B ON B.STR_TRN_UID=A.STR_TRN_UID  WHERE A.COMPANY_ID='" + compId + "' AND A.RECPT_ISSUE_IND IN('L')  and B.TAX_ID='" + R["tax_id"].ToString().Trim() + "' AND B.STR_TRN_UID='" + dt.Rows[i]["STR_TRN_UID"].ToString().Trim() + "' ORDER BY A.STR_TRN_UID ";
                                string taxAmt = objCon.Getstringvalue(Sql1);
                                modifiedDr[R["tax_id"].ToString().Trim()] = taxAmt.Trim();
                            }
                            DataRow[] dr2 = M_Dt.Select(" TAX_ID = 'AMT' AND   " + (Convert.ToString(M_Dt.Rows[0]["STR_TRN_UID"].ToString()) == dt.Rows[i]["STR_TRN_UID"].ToString()));

                            // Keeps only the breakup rows of the current transaction, matched on
                            // STR_TRN_UID.
                            DataTable dgvs1 = new DataView(M_Dt) { RowFilter = "STR_TRN_UID='" + modifiedDr1.Trim() + "'" }.ToTable();

                            string CA_TAX_ID = "AMT";
                            DataTable amtBrk1 = new DataTable();
                            for (int k = 0; k < dgvs1.Rows.Count; k++)
                            {

                                amtBrk1 = new DataView(dgvs1) { RowFilter = " TAX_ID ='" + CA_TAX_ID + "' AND   " + (Convert.ToString(dgvs1.Rows[k]["STR_TRN_UID"].ToString()) == dt.Rows[i]["STR_TRN_UID"].ToString()) }.ToTable();
                            }
                            double amount = 0;
                            // If the 'AMT' filter leaves no rows, Rows[0] throws, and the catch
                            // adds this row without BILLAMT or TAX_NM.
                            amount = Convert.ToDouble(amtBrk1.Rows[0]["TAX_AMT"].ToString());

                            // The absolute value is stored, so a breakup amount of -1500 is shown
                            // as 1500 and adds 1500 to the bill total.
                            modifiedDr["BILLAMT"] = Math.Abs(amount);

                            DataView selectedRows_1 = new DataView(dsColumns);
                            selectedRows_1.RowFilter = "TAX_ID='" + amtBrk1.Rows[0]["TAX_ID"].ToString().Trim() + "' and " + (Convert.ToString(amtBrk1.Rows[0]["STR_TRN_UID"].ToString()) == Convert.ToString(dt.Rows[i]["STR_TRN_UID"].ToString()));
                            DataTable tax_info1 = selectedRows_1.ToTable();
                            for (int k = 0; k < tax_info1.Rows.Count; k++)
                            {
                                selectedRows_1 = new DataView(dsColumns);
                                selectedRows_1.RowFilter = "TAX_ID='" + tax_info1.Rows[0]["TAX_ID"].ToString().Trim() + "' and " + (Convert.ToString(amtBrk1.Rows[0]["STR_TRN_UID"].ToString()) == Convert.ToString(dt.Rows[i]["STR_TRN_UID"].ToString()));
                                tax_info1 = selectedRows_1.ToTable();
                            }
                            // TAX_NM stays empty when no active tax matches the breakup row's
                            // TAX_ID.
                            if (tax_info1.Rows.Count > 0)
                            {
                                string Tax_Nm = Convert.ToString(tax_info1.Rows[0]["TAX_NM"].ToString());
                                modifiedDr["TAX_NM"] = Tax_Nm;
                            }
                            modifiedDT.Rows.Add(modifiedDr);
                        }
                        catch (Exception ex)
                        {
                            clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "PUV2", "MP_RPT_API.MaterialReportController.fnRecevingNoteSummary");
                            // RowState is Detached only when the exception came before Rows.Add,
                            // so a row is never added twice.
                            if (modifiedDr != null && modifiedDr.RowState == DataRowState.Detached)
                                modifiedDT.Rows.Add(modifiedDr);
                        }
                    }
                    #region Columnname
                    // Renaming happens only after all rows are filled, because the cells were
                    // written under the tax-id column names. A tax whose name already exists as a
                    // column keeps its id as the header.
                    foreach (DataRow R in taxtype.Rows)
                    {
                        if (!modifiedDT.Columns.Contains(R["tax_nm"].ToString().Trim()))
                        {
                            modifiedDT.Columns[R["tax_id"].ToString().Trim()].ColumnName = R["tax_nm"].ToString().Trim();
                        }
                    }
                    #endregion

                    #region Grand.total
                    // A blank cell adds 0 because B_LandCost is reset after each row. For example,
                    // "100", "" and "50" total 150. A non-numeric cell throws and ends in the
                    // outer catch.
                    for (int i = 0; i < modifiedDT.Rows.Count; i++)
                    {
                        if (!string.IsNullOrEmpty(modifiedDT.Rows[i]["LANDVALBASE"].ToString()))
                            B_LandCost = Convert.ToDecimal(modifiedDT.Rows[i]["LANDVALBASE"].ToString());
                        L_Cost += B_LandCost;
                        B_LandCost = 0;
                    }
                    // BILLAMT cells hold absolute values, so this total is a sum of magnitudes.
                    for (int i = 0; i < modifiedDT.Rows.Count; i++)
                    {
                        if (!string.IsNullOrEmpty(modifiedDT.Rows[i]["BILLAMT"].ToString()))
                            B_Cost = Convert.ToDecimal(modifiedDT.Rows[i]["BILLAMT"].ToString());
                        SUP_Cost += B_Cost;
                        B_Cost = 0;
                    }
                    // The discount total accumulates in B_GStot.
                    for (int i = 0; i < modifiedDT.Rows.Count; i++)
                    {
                        if (!string.IsNullOrEmpty(modifiedDT.Rows[i]["DISCAMT"].ToString()))
                            B_DiscAmt = Convert.ToDecimal(modifiedDT.Rows[i]["DISCAMT"].ToString());
                        B_GStot += B_DiscAmt;
                        B_DiscAmt = 0;
                    }
                    for (int i = 0; i < modifiedDT.Rows.Count; i++)
                    {
                        if (!string.IsNullOrEmpty(modifiedDT.Rows[i]["OTHERCHGS"].ToString()))
                            B_OTHCost = Convert.ToDecimal(modifiedDT.Rows[i]["OTHERCHGS"].ToString());
                        SUP_BOCost += B_OTHCost;
                        B_OTHCost = 0;
                    }
                    for (int i = 0; i < modifiedDT.Rows.Count; i++)
                    {
                        if (!string.IsNullOrEmpty(modifiedDT.Rows[i]["BASICAMT"].ToString()))
                            B_BasCost = Convert.ToDecimal(modifiedDT.Rows[i]["BASICAMT"].ToString());
                        Sup_bTot += B_BasCost;
                        B_BasCost = 0;
                    }
                    // The Grand.Total row is added after these loops, so it is never counted in
                    // its own sums.
                    for (int i = 0; i < modifiedDT.Rows.Count; i++)
                    {
                        if (!string.IsNullOrEmpty(modifiedDT.Rows[i]["TAXAMT"].ToString()))
                            B_TAXAMT = Convert.ToDecimal(modifiedDT.Rows[i]["TAXAMT"].ToString());
                        Sup_bBTot += B_TAXAMT;
                        B_TAXAMT = 0;
                    }
                    // Only FROM and the six amount columns are set, so the tax columns and the
                    // text columns of the totals row stay empty.
                    DataRow lt = modifiedDT.NewRow();
                    lt["FROM"] = "Grand.Total";
                    lt["LANDVALBASE"] = L_Cost;
                    lt["BILLAMT"] = SUP_Cost;
                    lt["OTHERCHGS"] = SUP_BOCost;
                    lt["DISCAMT"] = B_GStot;
                    lt["BASICAMT"] = Sup_bTot;
                    lt["TAXAMT"] = Sup_bBTot;
                    modifiedDT.Rows.Add(lt);
                }
                #endregion
                // Json.NET writes the pair as Item1, the report table, and Item2, the raw tax_id
                // and tax_nm list, which lets a client map the renamed columns back to tax ids.
                Tuple<DataTable, DataTable> ErrMsg = new Tuple<DataTable, DataTable>(modifiedDT, taxtype);
                returnjson = JsonConvert.SerializeObject(ErrMsg);

            }
            catch (Exception Ex)
            {
                // On an outer failure the error is logged, and the method returns whatever
                // returnjson already held.
                clsDbLog.fnCreateLogtoDB(Ex.Message.ToString(), compId, UserId, connString, "PUV2", "MP_RPT_API.MaterialReportController.fnRecevingNoteSummary");
            }
            return returnjson;
        }
    }
}
