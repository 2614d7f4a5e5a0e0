/*
 * Builds report data for a material reporting API and returns each result as a JSON string. The
 * main report reads material request audit rows filtered by company, store, date range and user.
 * For each row it runs further single-value queries for user, store, request, product, cost centre
 * and department names, and turns operation, approval and status codes into readable labels in a
 * string-column DataTable. Smaller helpers return a tax list, the current database date and time,
 * store groups for a comma-separated company list, and a number-formatting string. Queries and
 * results pass through class-level fields such as MPSql, mSql, returnjson, strResJson, compId and
 * objCon. On an exception each method logs through clsDbLog and returns whatever its result field
 * holds at that moment.
 */
using System;
using System.Collections;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Data;
using MP_RPT_API.DAL;
using Newtonsoft.Json;
using System.Web;
using CommonFunction;

namespace MP_RPT_API.Controllers
{
    public partial class MaterialReportController : ApiController
    {
        /// <summary>
        /// Doubles every single quote so the value can sit inside a quoted SQL literal; for example
        /// O'Neil becomes O''Neil. A null input is returned as null.
        /// </summary>
        private string fnSqlEscape(string value)
        {
            return value == null ? value : value.Replace("'", "''");
        }

        /// <summary>
        /// Produces the audit report as a JSON array with one object per audit row. The filters
        /// come from the Param keys FrmDate, Todate, StoreId, User, SortOn and SrchUser, while the
        /// company comes from the compId field. Every column is filled from the audit row, either
        /// directly or through a lookup.
        /// </summary>
        private string fnMRAuditReport(Hashtable Param)
        {          
            try
            {
                #region Variable

                // Any key missing from Param becomes an empty string, which switches off the
                // matching filter below.
                string strDate = Param["FrmDate"] == null ? "" : Param["FrmDate"].ToString().Trim();
                string strTdate = Param["Todate"] == null ? "" : Param["Todate"].ToString().Trim();
                string strStore = Param["StoreId"] == null ? "" : Param["StoreId"].ToString().Trim();
                string strUser = Param["User"] == null ? "" : Param["User"].ToString().Trim();
                string strType = Param["SortOn"] == null ? "" : Param["SortOn"].ToString().Trim();
                string SrchUser = Param["SrchUser"] == null ? "" : Param["SrchUser"].ToString().Trim();
                // Columns added without a type hold strings, so every report value is stored and
                // serialized as text.
                DataTable dt = new DataTable();
                DataRow dr = null;
                // Holds the product name for the current audit row and is cleared at the start of
                // each row.
                string prductnm = "";
                #endregion

                #region Build table Columns

                // The order in which columns are added fixes the property order in each serialized
                // JSON object.
                dt.Columns.Add("StoreNm");
                dt.Columns.Add("MRNo");
                dt.Columns.Add("Date");
                dt.Columns.Add("Time");
                dt.Columns.Add("UserNm");
                dt.Columns.Add("OperType");
                dt.Columns.Add("OperSubType");
                dt.Columns.Add("RefPrd");
                dt.Columns.Add("DataField");
                dt.Columns.Add("NewVal");
                dt.Columns.Add("OldVal");
                dt.Columns.Add("Remarks");
                #endregion

                // The company filter always applies; the store, date and user filters are appended
                // only when their inputs ask for them.
                MPSql = "select * from AASTRT0010 where company_id='" + compId.Trim() + "' ";

                // The exact, case-sensitive value ALL skips the store filter. Any other value,
                // including an empty string, is matched against store_id.
                if (strStore.Trim() != "ALL")
                    MPSql = MPSql + "AND store_id ='" + fnSqlEscape(strStore.Trim()) + "'";

                // Both date bounds are inclusive. Each is passed through fnDateConvertion before
                // it is placed in the query.
                if (strDate.Trim() != "")
                    MPSql = MPSql + " AND c_DT >= '" + fnDateConvertion(strDate) + "' ";

                if (strTdate.Trim() != "")
                    MPSql = MPSql + " AND c_DT <='" + fnDateConvertion(strTdate) + "'";

                // Users are filtered only when User is "0" and SrchUser is not empty; fnSqlInList
                // turns SrchUser into the IN list. Any other User value leaves users unfiltered.
                if (strUser.Trim() == "0")
                {
                    if (SrchUser.Trim() != "")
                        MPSql = MPSql + "  AND C_BY IN (" + fnSqlInList(SrchUser.Trim()) + ")";
                }

                // SortOn 1 sorts by date ascending, 2 by date descending and 3 by MR_SNO, with
                // oper_no breaking ties in each case. Any other value adds no ORDER BY, so the
                // database decides the row order.
                if (strType.Trim() == "1")
                    MPSql += "order by c_dt asc , oper_no ";
                else if (strType.Trim() == "2")
                    MPSql += "order by c_dt desc, oper_no ";
                else if (strType.Trim() == "3")
                    MPSql += "order by mr_sno , oper_no ";


                // A single query fetches all matching audit rows. Each row then triggers at least
                // three more queries, plus product, cost-centre and department lookups when those
                // values are present.
                DataTable dsmn = objCon.GetDatatable(MPSql);

                if (dsmn.Rows.Count > 0)
                {
                    for (int i = 0; i < dsmn.Rows.Count; i++)
                    {
                        // The user's display name is column E1 of mst_User, looked up by the audit
                        // row's C_BY.
                        MPSql = " SELECT E1 FROM mst_User WHERE user_id ='" + dsmn.Rows[i]["C_BY"].ToString().Trim() + "'";
                        string usrname = objCon.Getstringvalue(MPSql);

                        // The store's display name is column CA8 of STR_STORE for this company and
                        // the row's STORE_ID.
                        MPSql = " SELECT CA8 FROM STR_STORE WHERE COMPANY_ID='" + compId.Trim() + "' AND STORE_ID ='" + dsmn.Rows[i]["STORE_ID"].ToString().Trim() + "' ";
                        string str = objCon.Getstringvalue(MPSql);

                        // MR_SNO is re-read from STR_MR rather than copied from the audit row.
                        // When a store filter is active, the lookup is also limited to that store.
                        MPSql = " select MR_SNO from STR_MR where company_id='" + compId.Trim() + "' AND MR_SNO ='" + dsmn.Rows[i]["MR_SNO"].ToString().Trim() + "'";
                        if (strStore.Trim() != "ALL")
                            MPSql = MPSql + " and STORE_ID ='" + fnSqlEscape(strStore.Trim()) + "'";

                        string MRno = objCon.Getstringvalue(MPSql);

                        // Each audit row yields exactly one report row. The blocks below fill the
                        // same row in sequence, so a later block can overwrite a column set by an
                        // earlier one.
                        dr = dt.NewRow();
                        dr["StoreNm"] = str;
                        dr["MRNo"] = MRno;
                        dr["Date"] = dsmn.Rows[i]["C_DT"].ToString().Trim();
                        dr["Time"] = dsmn.Rows[i]["C_TM"].ToString().Trim();
                        dr["UserNm"] = usrname;

                        // Eight OPER_TY codes map to labels, and N is shown as lowercase "cancel".
                        // For any other code, OperType is left unset and serializes as null.
                        if (dsmn.Rows[i]["OPER_TY"].ToString().Trim() == "A")
                            dr["OperType"] = "Amend";
                        else if (dsmn.Rows[i]["OPER_TY"].ToString().Trim() == "D")
                            dr["OperType"] = "Delete";
                        else if (dsmn.Rows[i]["OPER_TY"].ToString().Trim() == "N")
                            dr["OperType"] = "cancel";
                        else if (dsmn.Rows[i]["OPER_TY"].ToString().Trim() == "S")
                            dr["OperType"] = "Short Closed";
                        else if (dsmn.Rows[i]["OPER_TY"].ToString().Trim() == "R")
                            dr["OperType"] = "Approval";
                        else if (dsmn.Rows[i]["OPER_TY"].ToString().Trim() == "U")
                            dr["OperType"] = "Modify";
                        else if (dsmn.Rows[i]["OPER_TY"].ToString().Trim() == "C")
                            dr["OperType"] = "Create";
                        else if (dsmn.Rows[i]["OPER_TY"].ToString().Trim() == "V")
                            dr["OperType"] = "Reinstate Short Closed";

                        // For approval rows, Remarks is built by a series of independent checks on
                        // apr_fnl and apr_lvl1 to apr_lvl5. Every matching check overwrites
                        // Remarks, so the last match wins. Example: lvl1=1, lvl2=1, the rest
                        // empty. The check at 154 sets "Level 1 & 2 Approval", and no later
                        // condition matches, so that label stays.
                        if (dsmn.Rows[i]["oper_ty"].ToString().Trim() == "R")
                        {
                            // Only the final flag set, with levels 1 to 3 empty, gives "Approved".
                            if (dsmn.Rows[i]["apr_lvl1"].ToString().Trim() == "" && dsmn.Rows[i]["apr_lvl2"].ToString().Trim() == "" && dsmn.Rows[i]["apr_lvl3"].ToString().Trim() == "")
                            {
                                if (dsmn.Rows[i]["apr_fnl"].ToString().Trim() == "1")
                                    dr["Remarks"] = "Approved";
                            }
                            if (dsmn.Rows[i]["apr_fnl"].ToString().Trim() == "" && dsmn.Rows[i]["apr_lvl2"].ToString().Trim() == "" && dsmn.Rows[i]["apr_lvl3"].ToString().Trim() == "")
                            {
                                if (dsmn.Rows[i]["apr_lvl1"].ToString().Trim() == "1")
                                    dr["Remarks"] = "Level 1 Approval";                              
                            }
                            if (dsmn.Rows[i]["apr_fnl"].ToString().Trim() == "" && dsmn.Rows[i]["apr_lvl1"].ToString().Trim() == "" && dsmn.Rows[i]["apr_lvl3"].ToString().Trim() == "")
                            {
                                if (dsmn.Rows[i]["apr_lvl2"].ToString().Trim() == "1")
                                    dr["Remarks"] = "Level 2 Approval";
                            }
                            if (dsmn.Rows[i]["apr_fnl"].ToString().Trim() == "" && dsmn.Rows[i]["apr_lvl2"].ToString().Trim() == "" && dsmn.Rows[i]["apr_lvl1"].ToString().Trim() == "")
                            {
                                if (dsmn.Rows[i]["apr_lvl3"].ToString().Trim() == "1")
                                    dr["Remarks"] = "Level 3 Approval";
                            }
                            // Levels 4 and 5 need only final, level 1 and level 2 to be empty;
                            // level 3 is not checked here.
                            if (dsmn.Rows[i]["apr_fnl"].ToString().Trim() == "" && dsmn.Rows[i]["apr_lvl2"].ToString().Trim() == "" && dsmn.Rows[i]["apr_lvl1"].ToString().Trim() == "")
                            {
                                if (dsmn.Rows[i]["apr_lvl4"].ToString().Trim() == "1")
                                    dr["Remarks"] = "Level 4 Approval";
                            }
                            if (dsmn.Rows[i]["apr_fnl"].ToString().Trim() == "" && dsmn.Rows[i]["apr_lvl2"].ToString().Trim() == "" && dsmn.Rows[i]["apr_lvl1"].ToString().Trim() == "")
                            {
                                if (dsmn.Rows[i]["apr_lvl5"].ToString().Trim() == "1")
                                    dr["Remarks"] = "Level 5 Approval";
                            }
                            // The two-level combinations need the remaining level from 1 to 3 to
                            // be empty and final to be unset.
                            if (dsmn.Rows[i]["apr_fnl"].ToString().Trim() == "" && dsmn.Rows[i]["apr_lvl3"].ToString().Trim() == "")
                            {
                                if (dsmn.Rows[i]["apr_lvl2"].ToString().Trim() == "1" && dsmn.Rows[i]["apr_lvl1"].ToString().Trim() == "1")
                                    dr["Remarks"] = "Level 1 & 2 Approval";
                            }
                            if (dsmn.Rows[i]["apr_fnl"].ToString().Trim() == "" && dsmn.Rows[i]["apr_lvl2"].ToString().Trim() == "")
                            {
                                if (dsmn.Rows[i]["apr_lvl1"].ToString().Trim() == "1" && dsmn.Rows[i]["apr_lvl3"].ToString().Trim() == "1")
                                    dr["Remarks"] = "Level 1 & 3 Approval";
                            }
                            if (dsmn.Rows[i]["apr_fnl"].ToString().Trim() == "" && dsmn.Rows[i]["apr_lvl1"].ToString().Trim() == "")
                            {
                                if (dsmn.Rows[i]["apr_lvl2"].ToString().Trim() == "1" && dsmn.Rows[i]["apr_lvl3"].ToString().Trim() == "1")
                                    dr["Remarks"] = "Level 2 & 3 Approval";
                            }
                            if (dsmn.Rows[i]["apr_fnl"].ToString().Trim() == "")
                            {
                                if (dsmn.Rows[i]["apr_lvl1"].ToString().Trim() == "1" && dsmn.Rows[i]["apr_lvl2"].ToString().Trim() == "1" && dsmn.Rows[i]["apr_lvl3"].ToString().Trim() == "1")
                                    dr["Remarks"] = "Level 1, 2 & 3 Approval";
                            }
                            // When final and levels 1 to 3 are all "1", this sets "Final Level"
                            // and the next check replaces it with "Final Approval". The later
                            // checks each need an empty level, so "Final Approval" stands.
                            if (dsmn.Rows[i]["apr_fnl"].ToString().Trim() == "1")
                            {
                                if (dsmn.Rows[i]["apr_lvl1"].ToString().Trim() == "1" && dsmn.Rows[i]["apr_lvl2"].ToString().Trim() == "1" && dsmn.Rows[i]["apr_lvl3"].ToString().Trim() == "1")
                                    dr["Remarks"] = "Final Level";
                            }
                            if (dsmn.Rows[i]["apr_fnl"].ToString().Trim() == "1" && dsmn.Rows[i]["apr_lvl1"].ToString().Trim() == "1" && dsmn.Rows[i]["apr_lvl2"].ToString().Trim() == "1" && dsmn.Rows[i]["apr_lvl3"].ToString().Trim() == "1")
                            {
                                if (dsmn.Rows[i]["apr_lvl1"].ToString().Trim() == "1" && dsmn.Rows[i]["apr_lvl2"].ToString().Trim() == "1" && dsmn.Rows[i]["apr_lvl3"].ToString().Trim() == "1")
                                    dr["Remarks"] = "Final Approval";
                            }
                            // Final plus a subset of levels gives " Final Approval" with a leading
                            // space. Example: fnl=1, lvl1=1, lvl2 and lvl3 empty. The checks at
                            // 184, 204 and 209 all match, and each writes the same label.
                            if (dsmn.Rows[i]["apr_lvl2"].ToString().Trim() == "" && dsmn.Rows[i]["apr_lvl2"].ToString().Trim() == "")
                            {
                                if (dsmn.Rows[i]["apr_fnl"].ToString().Trim() == "1" && dsmn.Rows[i]["apr_lvl1"].ToString().Trim() == "1")
                                    dr["Remarks"] = " Final Approval";
                            }
                            if (dsmn.Rows[i]["apr_lvl1"].ToString().Trim() == "" && dsmn.Rows[i]["apr_lvl3"].ToString().Trim() == "")
                            {
                                if (dsmn.Rows[i]["apr_fnl"].ToString().Trim() == "1" && dsmn.Rows[i]["apr_lvl2"].ToString().Trim() == "1")
                                    dr["Remarks"] = " Final Approval";
                            }
                            if (dsmn.Rows[i]["apr_lvl1"].ToString().Trim() == "" && dsmn.Rows[i]["apr_lvl2"].ToString().Trim() == "")
                            {
                                if (dsmn.Rows[i]["apr_fnl"].ToString().Trim() == "1" && dsmn.Rows[i]["apr_lvl3"].ToString().Trim() == "1")
                                    dr["Remarks"] = " Final Approval";
                            }
                            if (dsmn.Rows[i]["apr_lvl1"].ToString().Trim() == "")
                            {
                                if (dsmn.Rows[i]["apr_fnl"].ToString().Trim() == "1" && dsmn.Rows[i]["apr_lvl2"].ToString().Trim() == "1" && dsmn.Rows[i]["apr_lvl3"].ToString().Trim() == "")
                                    dr["Remarks"] = " Final Approval";
                            }
                            if (dsmn.Rows[i]["apr_lvl2"].ToString().Trim() == "")
                            {
                                if (dsmn.Rows[i]["apr_fnl"].ToString().Trim() == "1" && dsmn.Rows[i]["apr_lvl1"].ToString().Trim() == "1" && dsmn.Rows[i]["apr_lvl3"].ToString().Trim() == "")
                                    dr["Remarks"] = " Final Approval";
                            }
                            if (dsmn.Rows[i]["apr_lvl3"].ToString().Trim() == "")
                            {
                                if (dsmn.Rows[i]["apr_fnl"].ToString().Trim() == "1" && dsmn.Rows[i]["apr_lvl1"].ToString().Trim() == "1" && dsmn.Rows[i]["apr_lvl3"].ToString().Trim() == "")
                                    dr["Remarks"] = " Final Approval";
                            }
                        }
                        // An approval row with sub-operation U records a status change. NewVal
                        // comes from status_ind and OldVal from PREV_STATUS_IND, each mapped from
                        // codes 9, 5, 2 and 1.
                        if (dsmn.Rows[i]["OPER_TY"].ToString().Trim() == "R" && dsmn.Rows[i]["sub_oper_ty"].ToString().Trim() == "U")
                        {
                            if (dsmn.Rows[i]["status_ind"].ToString().Trim() != "")
                            {
                                dr["OperSubType"] = "Modify";
                                dr["RefPrd"] = "";
                                dr["DataField"] = "Status";
                                // Here code 9 is labelled "Delete", whereas the header-level
                                // mapping further down labels it "Cancelled".
                                if (dsmn.Rows[i]["status_ind"].ToString().Trim() == "9")
                                    dr["NewVal"] = "Delete";
                                else if (dsmn.Rows[i]["status_ind"].ToString().Trim() == "5")
                                    dr["NewVal"] = "Completed";
                                else if (dsmn.Rows[i]["status_ind"].ToString().Trim() == "2")
                                    dr["NewVal"] = "Approved";
                                else if (dsmn.Rows[i]["status_ind"].ToString().Trim() == "1")
                                    dr["NewVal"] = "UnApproved";
                                // OldVal is cleared so that, if PREV_STATUS_IND is empty or
                                // unmapped, the old value shows as blank.
                                dr["OldVal"] = "";
                            }
                            if (dsmn.Rows[i]["PREV_STATUS_IND"].ToString().Trim() != "")
                            {
                                dr["OperSubType"] = "Modify";
                                dr["RefPrd"] = "";
                                dr["DataField"] = "Status";
                                if (dsmn.Rows[i]["PREV_STATUS_IND"].ToString().Trim() == "9")
                                    dr["OldVal"] = "Delete";
                                else if (dsmn.Rows[i]["PREV_STATUS_IND"].ToString().Trim() == "5")
                                    dr["OldVal"] = "Completed";
                                else if (dsmn.Rows[i]["PREV_STATUS_IND"].ToString().Trim() == "2")
                                    dr["OldVal"] = "Approved";
                                else if (dsmn.Rows[i]["PREV_STATUS_IND"].ToString().Trim() == "1")
                                    dr["OldVal"] = "UnApproved";
                            }
                        }

                        // The product name is looked up once per row and later copied into RefPrd
                        // by whichever change block matches.
                        string prodid = dsmn.Rows[i]["prod_id"].ToString().Trim();
                        prductnm = "";
                        if (prodid != "")
                        {
                            MPSql = "select  prod_nm1,PROD_ID from mst_prod where company_id='" + compId.Trim() + "' AND prod_id='" + prodid.Trim() + "'";
                            DataTable productname = objCon.GetDatatable(MPSql);
                            prductnm = productname.Rows[0]["prod_nm1"].ToString().Trim();

                        }

                        // SUB_OPER_TBL_IND "1" marks a change to the request header. Only
                        // sub-operation U fills the field and the values; any other type leaves
                        // newval and OldVal empty.
                        if (dsmn.Rows[i]["SUB_OPER_TBL_IND"].ToString().Trim() == "1")
                        {
                            string newval = "";
                            string OldVal = "";
                            if (dsmn.Rows[i]["SUB_OPER_TY"].ToString().Trim() == "U")
                            {
                                dr["OperSubType"] = "Modify";
                                dr["RefPrd"] = "";
                                dr["DataField"] = dsmn.Rows[i]["sub_oper_tbl_col"].ToString().Trim();

                                // Spaces are removed before comparing, so only the new value
                                // depends on the column being Status. The previous status below is
                                // mapped for every updated header column.
                                if (dsmn.Rows[i]["SUB_OPER_TBL_COL"].ToString().Trim().Replace(" ", "") == "Status")
                                {

                                    string stsind = dsmn.Rows[i]["STATUS_IND"].ToString().Trim();

                                    // Status codes map as 0 Hold, 1 UnApproved, 2 Approved, 5
                                    // Completed, 6 Short Closed and 9 Cancelled; any other code
                                    // leaves the value empty.
                                    if (stsind == "0")
                                        newval = "Hold";
                                    else if (stsind == "1")
                                        newval = "UnApproved";
                                    else if (stsind == "2")
                                        newval = "Approved";
                                    else if (stsind == "6")
                                        newval = "Short Closed";
                                    else if (stsind == "9")
                                        newval = "Cancelled";
                                    else if (stsind == "5")
                                        newval = "Completed";

                                }
                                string prvstsind = dsmn.Rows[i]["PREV_STATUS_IND"].ToString().Trim();

                                if (prvstsind == "0")
                                    OldVal = "Hold";
                                else if (prvstsind == "1")
                                    OldVal = "UnApproved";
                                else if (prvstsind == "2")
                                    OldVal = "Approved";
                                else if (prvstsind == "6")
                                    OldVal = "Short Closed";
                                else if (prvstsind == "9")
                                    OldVal = "Cancelled";
                                else if (prvstsind == "5")
                                    OldVal = "Completed";

                            }

                            // These assignments run for every header-level row. They replace any
                            // status values and approval Remarks set above, and Remarks is
                            // restored only by the REM handling at the end.
                            dr["NewVal"] = newval;

                            dr["OldVal"] = OldVal;
                            dr["Remarks"] = "";
                        }
                        // These column-name checks run whatever the table indicator is. Each
                        // copies the raw current and previous values and clears Remarks. The names
                        // are matched exactly, spaces included.
                        if (dsmn.Rows[i]["SUB_OPER_TBL_COL"].ToString().Trim() == "MR DT")
                        {
                            dr["RefPrd"] = prductnm;
                            dr["DataField"] = dsmn.Rows[i]["SUB_OPER_TBL_COL"].ToString().Trim();
                            dr["NewVal"] = dsmn.Rows[i]["MR_DT"].ToString().Trim();
                            dr["OldVal"] = dsmn.Rows[i]["PREV_MR_DT"].ToString().Trim();
                            dr["Remarks"] = "";
                        }

                        if (dsmn.Rows[i]["SUB_OPER_TBL_COL"].ToString().Trim() == "MR DUE DT")
                        {
                            dr["RefPrd"] = prductnm;
                            dr["DataField"] = dsmn.Rows[i]["SUB_OPER_TBL_COL"].ToString().Trim();
                            dr["NewVal"] = dsmn.Rows[i]["MR_DUE_DT"].ToString().Trim();
                            dr["OldVal"] = dsmn.Rows[i]["PREV_MR_DUE_DT"].ToString().Trim();
                            dr["Remarks"] = "";
                        }

                        if (dsmn.Rows[i]["SUB_OPER_TBL_COL"].ToString().Trim() == "ISSUE TO")
                        {
                            dr["RefPrd"] = prductnm;
                            dr["DataField"] = dsmn.Rows[i]["SUB_OPER_TBL_COL"].ToString().Trim();
                            dr["NewVal"] = dsmn.Rows[i]["ISSUE_TO"].ToString().Trim();
                            dr["OldVal"] = dsmn.Rows[i]["PREV_ISSUE_TO"].ToString().Trim();
                            dr["Remarks"] = "";
                        }

                        // SUB_OPER_TBL_IND "2" marks an item-level change. C becomes "Item Add", D
                        // becomes "Item Delete" and U becomes "Item Modified"; any other sub-type,
                        // including empty, becomes "Item Short Close".
                        if (dsmn.Rows[i]["SUB_OPER_TBL_IND"].ToString().Trim() == "2")
                        {
                            if (dsmn.Rows[i]["SUB_OPER_TY"].ToString().Trim() == "C" || dsmn.Rows[i]["SUB_OPER_TY"].ToString().Trim() == "D")
                            {

                                if (dsmn.Rows[i]["SUB_OPER_TY"].ToString().Trim() == "D")
                                    dr["OperSubType"] = "Item Delete";
                                else if (dsmn.Rows[i]["SUB_OPER_TY"].ToString().Trim() == "C")
                                    dr["OperSubType"] = "Item Add";

                                dr["RefPrd"] = prductnm;
                            }

                            if (dsmn.Rows[i]["SUB_OPER_TY"].ToString().Trim() == "U")
                                dr["OperSubType"] = "Item Modified";
                            else if (dsmn.Rows[i]["SUB_OPER_TY"].ToString().Trim() != "C" && dsmn.Rows[i]["SUB_OPER_TY"].ToString().Trim() != "D")
                                dr["OperSubType"] = "Item Short Close";

                            // Quantities are copied as stored, with no formatting.
                            if (dsmn.Rows[i]["SUB_OPER_TBL_COL"].ToString().Trim() == "MR QTY")
                            {
                                dr["RefPrd"] = prductnm;
                                dr["DataField"] = dsmn.Rows[i]["SUB_OPER_TBL_COL"].ToString().Trim();
                                dr["NewVal"] = dsmn.Rows[i]["MR_QTY"].ToString().Trim();
                                dr["OldVal"] = dsmn.Rows[i]["PREV_MR_QTY"].ToString().Trim();
                                dr["Remarks"] = "";
                            }

                            // The unit change shows the raw UOM ids under the field name "UOM",
                            // not names.
                            if (dsmn.Rows[i]["SUB_OPER_TBL_COL"].ToString().Trim() == "UOM ID")
                            {
                                dr["RefPrd"] = prductnm;
                                dr["DataField"] = "UOM";
                                dr["NewVal"] = dsmn.Rows[i]["UOM_ID"].ToString().Trim();
                                dr["OldVal"] = dsmn.Rows[i]["PREV_UOM_ID"].ToString().Trim();
                                dr["Remarks"] = "";
                            }

                            // The short-close flag is matched with spaces removed. A value of "1"
                            // shows as Yes, and anything else, including empty, shows as No.
                            if (dsmn.Rows[i]["SUB_OPER_TBL_COL"].ToString().Trim().Replace(" ", "") == "SCIND")
                            {
                                dr["RefPrd"] = prductnm;
                                dr["DataField"] = "Item Short Closed";
                                if (dsmn.Rows[i]["SC_IND"].ToString().Trim() == "1")
                                    dr["NewVal"] = "Yes";
                                else
                                    dr["NewVal"] = "No";

                                if (dsmn.Rows[i]["PREV_SC_IND"].ToString().Trim() == "1")
                                    dr["OldVal"] = "Yes";
                                else
                                    dr["OldVal"] = "No";
                            }

                            // These are reset for every row so that a cost-centre name from one
                            // row cannot appear in the next.
                            string costnm = "";
                            string prevcostnm = "";
                            string CostId = "";
                            string PrevCostId = "";

                            if (dsmn.Rows[i]["SUB_OPER_TBL_COL"].ToString().Trim() == "COST ID")
                            {

                                // Both ternaries give the trimmed id either way, so an empty id
                                // stays empty and skips its lookup.
                                CostId = (dsmn.Rows[i]["COST_ID"].ToString().Trim() == "" ? "" : dsmn.Rows[i]["COST_ID"].ToString().Trim());
                                PrevCostId = (dsmn.Rows[i]["PREV_COST_ID"].ToString().Trim() == "" ? "" : dsmn.Rows[i]["PREV_COST_ID"].ToString().Trim());

                                if (CostId != "")
                                {
                                    // When no cost-centre row matches, the name stays empty and
                                    // the report shows a blank value rather than the id.
                                    MPSql = "SELECT COST_NM FROM STR_COST_CENTER WHERE COMPANY_ID = '" + compId.Trim() + "'  AND COST_ID = '" + CostId.Trim() + "'";
                                    DataTable dtname = objCon.GetDatatable(MPSql);
                                    if (dtname.Rows.Count > 0)
                                        costnm = (dtname.Rows[0]["COST_NM"].ToString().Trim() == "" ? "" : dtname.Rows[0]["COST_NM"].ToString().Trim());
                                }

                                if (PrevCostId != "")
                                {
                                    MPSql = "SELECT COST_NM FROM STR_COST_CENTER WHERE COMPANY_ID = '" + compId.Trim() + "'  AND COST_ID = '" + PrevCostId.Trim() + "'";
                                    DataTable dtname1 = objCon.GetDatatable(MPSql);
                                    if (dtname1.Rows.Count > 0)
                                        prevcostnm = (dtname1.Rows[0]["COST_NM"].ToString().Trim() == "" ? "" : dtname1.Rows[0]["COST_NM"].ToString().Trim());
                                }


                                dr["RefPrd"] = prductnm;
                                dr["DataField"] = "COST CENTER";
                                dr["NewVal"] = costnm;
                                dr["OldVal"] = prevcostnm;
                                dr["Remarks"] = "";

                            }

                            // Department changes follow the same pattern as cost centres: each id
                            // is resolved to its name in MST_DEPART, and an unmatched or empty id
                            // shows as blank under "DEPT".
                            if (dsmn.Rows[i]["SUB_OPER_TBL_COL"].ToString().Trim() == "DEPART ID")
                            {
                                string dpt = "";
                                string prevdpt = "";
                                string deptnm = "";
                                string prevdeptnm = "";
                                dpt = (dsmn.Rows[i]["DEPART_ID"].ToString().Trim() == "" ? "" : dsmn.Rows[i]["DEPART_ID"].ToString().Trim());
                                prevdpt = (dsmn.Rows[i]["PREV_DEPART_ID"].ToString().Trim() == "" ? "" : dsmn.Rows[i]["PREV_DEPART_ID"].ToString().Trim());
                                if (dpt != "")
                                {
                                    MPSql = "SELECT DEPART_NM FROM MST_DEPART WHERE COMPANY_ID = '" + compId.Trim() + "' AND DEPART_ID = '" + dpt.Trim() + "'";
                                    DataTable dtname = objCon.GetDatatable(MPSql);
                                    if (dtname.Rows.Count > 0)
                                    {
                                        deptnm = dtname.Rows[0]["DEPART_NM"].ToString().Trim() == "" ? "" : dtname.Rows[0]["DEPART_NM"].ToString().Trim();
                                    }
                                }
                                if (prevdpt != "")
                                {
                                    MPSql = "SELECT DEPART_NM FROM MST_DEPART  WHERE COMPANY_ID= '" + compId.Trim() + "' AND  DEPART_ID = '" + prevdpt.Trim() + "'";
                                    DataTable dtname1 = objCon.GetDatatable(MPSql);
                                    if (dtname1.Rows.Count > 0)
                                    {
                                        prevdeptnm = dtname1.Rows[0]["DEPART_NM"].ToString().Trim() == "" ? "" : dtname1.Rows[0]["DEPART_NM"].ToString().Trim();
                                    }
                                }

                                dr["RefPrd"] = prductnm;
                                dr["DataField"] = "DEPT";
                                dr["NewVal"] = deptnm;
                                dr["OldVal"] = prevdeptnm;
                                dr["Remarks"] = "";
                            }
                        }
                        // For cancel rows, Remarks always takes REM, even when REM is empty. For
                        // approval rows, a non-empty REM replaces the computed approval label.
                        if (dsmn.Rows[i]["OPER_TY"].ToString().Trim() == "N")
                        {                            
                            dr["Remarks"] = dsmn.Rows[i]["REM"].ToString().Trim();
                        }
                        else if (dsmn.Rows[i]["OPER_TY"].ToString().Trim() == "R")
                        {
                            if (dsmn.Rows[i]["REM"].ToString().Trim() != "")
                                dr["Remarks"] = dsmn.Rows[i]["REM"].ToString().Trim();
                        }

                        // The row is added only after every block has run, so the last assignment
                        // to each column is the value that is reported.
                        dt.Rows.Add(dr);
                    }

                }
               // A table with no rows serializes as an empty JSON array.
               returnjson = JsonConvert.SerializeObject(dt);
            }
            catch (Exception ce)
            {
                // After logging, the method returns whatever returnjson already held, because this
                // call did not reach the serialization step.
                clsDbLog.fnCreateLogtoDB(ce.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnMRAuditReport", null, null, null, null, null);
            }
            return returnjson;
        }

        /// <summary>
        /// Returns the PO_TAX rows whose RESERVE_IND is null for the company given in Param COMPID,
        /// as id and name pairs ordered by COMPUTE_SEQ_NO. It uses the mSql field rather than
        /// MPSql.
        /// </summary>
        private string fnGetPoTaxRecipt(Hashtable Param)
        {
            string ReportComp = Param["COMPID"] == null ? "" : Param["COMPID"].ToString().Trim();
            try
            {
                mSql = "SELECT TAX_ID,TAX_NM FROM PO_TAX WHERE COMPANY_ID='" + fnSqlEscape(ReportComp) + "' AND RESERVE_IND IS NULL ORDER BY COMPUTE_SEQ_NO";
                DataTable DtAA = objCon.GetDatatable(mSql);

                returnjson = Newtonsoft.Json.JsonConvert.SerializeObject(DtAA);

            }
            catch (Exception ce)
            {
                clsDbLog.fnCreateLogtoDB(ce.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnGetPoTaxRecipt", null, null, null, null, null);
            }
            return returnjson;
        }

        /// <summary>
        /// Returns the database's current date, time and full timestamp as a JSON object with the
        /// keys CURRDATE, CURRTM and CURRTMHHSS.
        /// </summary>
        private string fnLoadCurrDtTm(Hashtable ht)
        {
            string strtdate = "";
            string strttime = "";
            string strtdatetime = "";
            DataTable dsTmp = new DataTable();

            // These calls build SQL expressions for the configured time zone. They run before the
            // try block, so an exception here reaches the caller instead of being logged.
            GMTCurTmHHMM = clsGMT.fnGetGMT(GreenwichMeanTime.GmtFormat.TIME, glbalTm.Trim(), ref Error);
            GMTCurDtTm = clsGMT.fnGetGMT(GreenwichMeanTime.GmtFormat.DATETIME, glbalTm.Trim(), ref Error);

            try
            {
                // The GMT fields are inserted as expressions, not quoted values, so the database
                // evaluates them. Style 121 formats the timestamp as yyyy-mm-dd hh:mi:ss.mmm.
                string sql = "SELECT  " + GMTCurDt1 + " as CURRDATE," + GMTCurTmHHMM + " as CURRTM, convert(varchar,CAST(" + GMTCurDtTm + " AS DATETIME) ,121) as CURRTMHHSS ";
                dsTmp = objCon.GetDatatable(sql);
                // If no row comes back, all three values stay empty strings, and the JSON object
                // still has all three keys.
                if (dsTmp.Rows.Count > 0)
                {
                    strtdate = dsTmp.Rows[0]["CURRDATE"].ToString().Trim();
                    strttime = dsTmp.Rows[0]["CURRTM"].ToString().Trim();
                    strtdatetime = dsTmp.Rows[0]["CURRTMHHSS"].ToString().Trim();
                }

                var data = new
                {
                    CURRDATE = strtdate,
                    CURRTM = strttime,
                    CURRTMHHSS = strtdatetime
                };

                strResJson = JsonConvert.SerializeObject(data);
            }
            catch (Exception ce)
            {
                clsDbLog.fnCreateLogtoDB(ce.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnLoadCurrDtTm", null, null, null, null, null);
            }
            return strResJson;
        }

        /// <summary>
        /// Returns the active store groups (INACTIVE_IND null) for one or more companies, as id and
        /// value pairs sorted by group name.
        /// </summary>
        private string fnGroupStore(Hashtable Param)
        {
            
           // The compId key holds a comma-separated company list, which is rebuilt as a quoted SQL
           // list. For example, "C1,C2" becomes 'C1','C2'. Items are not trimmed, so "C1, C2"
           // keeps the space inside ' C2'.
           string CompId = Param["compId"] == null ? "" : Param["compId"].ToString().Trim();
           if (CompId!="")
            {
                string[] strCompSessionVal = CompId.Split(',');
                CompId = "";
                if (strCompSessionVal.Length > 0)
                {
                    for (int i = 0; i < strCompSessionVal.Length; i++)
                    {
                        if (CompId == "")
                            CompId = "'" + fnSqlEscape(strCompSessionVal[i]) + "'";
                        else
                            CompId = CompId + "," + "'" + fnSqlEscape(strCompSessionVal[i]) + "'";
                    }
                }   
            }
            try
            {
                // The aliases id and value become the property names in each JSON object.
                MPSql = "select STR_GR_ID AS id,  STR_GR_NM  AS value  from AASTRM0041 WHERE COMPANY_ID in(" + CompId.Trim() + ") AND INACTIVE_IND IS NULL ORDER BY STR_GR_NM ASC ";
                DataTable dtRecord = objCon.GetDatatable(MPSql.Trim());
                strResJson = Newtonsoft.Json.JsonConvert.SerializeObject(dtRecord);
            }
            catch (Exception ce)
            {
                // The log entry carries the quoted company list built above and names
                // MaterialAnalysisController as the source.
                clsDbLog.fnCreateLogtoDB(ce.Message.ToString(), CompId, UserId, connString, "INV2", "MP_RPT_API.MaterialAnalysisController.fnGroupStore", null, null, null, null, null);
            }
            return strResJson;
        }

        /// <summary>
        /// Formats AVal as a string. If the value has no more than SDEC decimals (SDEC from 0 to
        /// 4), it is written with exactly SDEC places. For example, 7 with SDEC 2 becomes "7.00",
        /// and 7 with SDEC 0 becomes "7". Otherwise MDEC sets the number of places.
        /// </summary>
        private string fnDecimalStr(double AVal, int SDEC, int MDEC)
        {
            string aVal = ""; double bVal = 0;
            decimal cVal = 0; decimal dVal = 0; decimal eVal = 0; decimal fVal = 0; decimal gVal = 0; decimal hVal = 0; decimal iVal = 0; decimal jVal = 0; decimal kVal = 0;
            int Integer;
            try
            {
                // When SDEC is 0, a whole number goes through Int32. A value outside that range,
                // such as 3e10, throws OverflowException, which is swallowed, so the result is "".
                if (AVal == Math.Truncate(AVal) && SDEC == 0)
                {
                    Integer = Convert.ToInt32(AVal);
                    aVal = Integer.ToString().Trim();
                }
                else if (AVal * 10 == Math.Truncate(AVal * 10) && SDEC == 1)
                {
                    // Formatting and then parsing as decimal keeps trailing zeros, because the
                    // parsed decimal keeps its scale. So 2.5 with SDEC 1 stays "2.5", and with
                    // SDEC 2 it becomes "2.50".
                    jVal = Convert.ToDecimal(AVal.ToString("0.0"));
                    aVal = jVal.ToString().Trim();
                }
                else if (AVal * 100 == Math.Truncate(AVal * 100) && SDEC == 2)
                {
                    cVal = Convert.ToDecimal(AVal.ToString("0.00"));
                    aVal = cVal.ToString().Trim();
                }
                else if (AVal * 1000 == Math.Truncate(AVal * 1000) && SDEC == 3)
                {
                    dVal = Convert.ToDecimal(AVal.ToString("0.000"));
                    aVal = dVal.ToString().Trim();
                }
                else if (AVal * 10000 == Math.Truncate(AVal * 10000) && SDEC == 4)
                {
                    eVal = Convert.ToDecimal(AVal.ToString("0.0000"));
                    aVal = eVal.ToString().Trim();
                }
                else
                {
                    // kVal acts as a flag meaning no SDEC branch applied. This happens when SDEC
                    // is outside 0 to 4, or when the value has more decimals than SDEC allows.
                    kVal = 1;
                }
                if (kVal == 1)
                {
                    // MDEC 0 uses the default double formatting. Each other condition compares a
                    // product with the same product, so in practice the MDEC value alone picks the
                    // branch. Example: 1.25 with SDEC 1 gives 12.5, which is not whole, so with
                    // MDEC 2 the result is "1.25".
                    if (MDEC == 0)
                    {
                        bVal = AVal;
                        aVal = bVal.ToString().Trim();
                    }
                    else if (AVal * 10 == Convert.ToDouble(AVal * 10) && MDEC == 1)
                    {
                        hVal = Convert.ToDecimal(AVal.ToString("0.0"));
                        aVal = hVal.ToString().Trim();
                    }
                    else if (AVal * 100 == Convert.ToDouble(AVal * 100) && MDEC == 2)
                    {
                        fVal = Convert.ToDecimal(AVal.ToString("0.00"));
                        aVal = fVal.ToString().Trim();
                    }
                    else if (AVal * 1000 == (AVal * 1000) && MDEC == 3)
                    {
                        gVal = Convert.ToDecimal(AVal.ToString("0.000"));
                        aVal = gVal.ToString().Trim();
                    }
                    else if (AVal * 10000 == (AVal * 10000) && MDEC == 4)
                    {
                        iVal = Convert.ToDecimal(AVal.ToString("0.0000"));
                        aVal = iVal.ToString().Trim();
                    }
                }
            }
            catch (Exception)
            {
 
            }
            // An empty string is returned when MDEC is outside 0 to 4 after the SDEC branches
            // fail, and also when any exception occurs.
            return aVal;
        }
    }
}
