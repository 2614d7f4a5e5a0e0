/*
 * Builds JSON report data for material requests, product lookups and cost-centre consumption. Each
 * method reads filters from a Hashtable, assembles SQL text in the shared mSql field, runs it
 * through objCon.GetDatatable, and reshapes the rows before serializing them with Json.NET into
 * returnjson or strResJson, which it then returns. Multi-value filters go through
 * fnSqlLiteralList, which throws on a malformed list. Inside the try blocks, that exception and
 * any other is passed to clsDbLog.fnCreateLogtoDB rather than propagated.
 * fnGetCcItemComsumptionCall chooses one consumption report from the GROUPBY and GROUPLVL2 values.
 */
using System;
using System.Net.Http;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Web.Mvc;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CommonFunction;
using System.Web;
using System.Web.Http;
using MP_RPT_API.DAL;

namespace MP_RPT_API.Controllers
{
    public partial class MaterialReportController:ApiController
    {
        /// <summary>
        /// Returns one grid row per material-request line, ordered by request and then by line.
        /// Header columns (issuing store, number, name, status, dates, creator) appear only on the
        /// first line of each request. Per-cell colours are carried in a $cellCss object for the
        /// client grid.
        /// </summary>
        private string fnGetGrdMetReqStatus(Hashtable parm)
        {
            // Single-value filters placed inside quoted SQL literals have their single quotes
            // doubled. The list filters below are kept raw and are checked by fnSqlLiteralList
            // instead.
            string mCompId = parm["COMPID"] == null ? "" : parm["COMPID"].ToString().Trim().Replace("'", "''");
            string mFromDt = parm["FromDt"] == null ? "" : parm["FromDt"].ToString().Trim().Replace("'", "''");
            string mToDt = parm["ToDt"] == null ? "" : parm["ToDt"].ToString().Trim().Replace("'", "''");
            // MrStatus and the other list filters must already be comma-separated SQL literal
            // lists, such as 'A','B' or 1,2, because they are spliced into IN (...) clauses.
            string mMrStatus = parm["MrStatus"] == null ? "" : parm["MrStatus"].ToString().Trim();
            string mCostGroup = parm["CCGroup"] == null ? "" : parm["CCGroup"].ToString().Trim();
            string mCostParent = parm["CCParent"] == null ? "" : parm["CCParent"].ToString().Trim();
            string mProdMajGrp = parm["MajGroup"] == null ? "" : parm["MajGroup"].ToString().Trim();
            string mProdGrp = parm["ProdGroup"] == null ? "" : parm["ProdGroup"].ToString().Trim();
            string mProdSubGrp = parm["SubGroup"] == null ? "" : parm["SubGroup"].ToString().Trim();
            string mProductId = parm["SwitchProd"] == null ? "" : parm["SwitchProd"].ToString().Trim().Replace("'", "''");
            string mDeptId = parm["Department"] == null ? "" : parm["Department"].ToString().Trim();
            string mFromCCStore = parm["issueStore"] == null ? "" : parm["issueStore"].ToString().Trim();
            string mToCCStore = parm["ReqStore"] == null ? "" : parm["ReqStore"].ToString().Trim();
            string mMrLinStatus = parm["MrLinStatus"] == null ? "" : parm["MrLinStatus"].ToString().Trim();

            // Every column is a string column except $cellCss. That column is typed object so it
            // can hold an anonymous style object, which Json.NET writes as nested JSON.
            DataTable dtMR = new DataTable();
            dtMR.Columns.Add("ISSUECCSTORE");
            dtMR.Columns.Add("MRNO");
            dtMR.Columns.Add("MRNAME");
            dtMR.Columns.Add("STATUS");
            dtMR.Columns.Add("MRDATE");
            dtMR.Columns.Add("DUEDATE");
            dtMR.Columns.Add("CREATEBY");
            dtMR.Columns.Add("CREATEDT");
            dtMR.Columns.Add("NARRATION");
            dtMR.Columns.Add("PRODUCTID");
            dtMR.Columns.Add("PRODUCTNM");
            dtMR.Columns.Add("UOM");
            dtMR.Columns.Add("RATE");
            dtMR.Columns.Add("ITEMVALUE");
            dtMR.Columns.Add("REQCCSTORE");
            dtMR.Columns.Add("REQUESTQTY");
            dtMR.Columns.Add("ISSUEQTY");
            dtMR.Columns.Add("BALQTY");
            dtMR.Columns.Add("ITEMSTATUS");
            dtMR.Columns.Add("AVAILABLESTATUS");
            dtMR.Columns.Add("CURRSTOCK");
            dtMR.Columns.Add("UOMDECIMALS");
            dtMR.Columns.Add("STATUSCOLOR");
            dtMR.Columns.Add("CANCELREASON");
            dtMR.Columns.Add("$cellCss", typeof(object));

            try
            {
                // MR_TRN_UID is selected only to detect request boundaries and for ordering. It is
                // not copied into the output table.
                mSql = "SELECT A.MR_TRN_UID,FCC.STORE_NM as ISSUECCSTORE,UM.VAL_DECIM_LIMIT AS UOMDECIMALS,NARRATION,A.DISP_NO as MRNO,";
                // One status function result is split into two parts: its first 20 characters
                // become the status text and its last 10 characters become STATUSCOLOR.
                mSql = mSql + " A.MR_NM as MRNAME, LEFT(DBO.PO_FN_STATUS_TXT(A.STATUS,'MR',A.HLD_IND,A.RET_IND),20) AS STATUS, ";
                mSql = mSql + " RIGHT(DBO.PO_FN_STATUS_TXT(A.STATUS,'MR',A.HLD_IND,A.RET_IND),10) AS STATUSCOLOR,convert(varchar ,A.MR_DT,103) as MRDATE,";
                mSql = mSql + " convert(varchar,A.MR_DUE_DT,103) as DUEDATE,A.CREATE_BY as CREATEBY,convert(varchar,A.C_DT,103) as CREATEDT, ";
                mSql = mSql + " TCC.STORE_NM as REQCCSTORE,B.PROD_ID as PRODUCTID,ISNULL(PR.PROD_NM1,'')+' ' +ISNULL(PR.PROD_NM2,'') as PRODUCTNM, ";
                mSql = mSql + " IIF(ISNULL(UM.SHRT_NM,'')<>'',UM.SHRT_NM,B.UOM_ID) as UOM,RATE,RATE * MR_QTY as ITEMVALUE , ";
                mSql = mSql + " MR_QTY as REQUESTQTY,ISSUE_QTY as ISSUEQTY, ";
                // BALQTY is non-zero only for lines with STATUS_IND 2 that are under-issued. For
                // example, MR_QTY 10 and ISSUE_QTY 4 give 6; MR_QTY 10 and ISSUE_QTY 12 give 0.
                mSql = mSql + "IIF(B.STATUS_IND=2 AND ISNULL(MR_QTY,0)>ISNULL(ISSUE_QTY,0),ISNULL(MR_QTY,0) - ISNULL(ISSUE_QTY,0),0) AS BALQTY, ";
                // Lines with STATUS_IND 1 and an approval level of at least 1 get the next level
                // appended. For example, apr_lvl 1 adds "(2)" after the status text.
                mSql = mSql + " LEFT(DBO.PO_FN_ITEMSTATUS_TXT(B.STATUS_IND,'MR',B.HLD_IND,B.RET_IND),20)+iif(b.status_ind=1 and isnull(b.apr_lvl,0)>=1,'('+cast(isnull(b.apr_lvl,0)+1 as varchar(2))+')','') AS ITEMSTATUS, ";
                mSql = mSql + " RIGHT(DBO.PO_FN_ITEMSTATUS_TXT(B.STATUS_IND,'MR',B.HLD_IND,B.RET_IND),10) AS ITEMSTATUSKOLOR, ";
                // The outstanding balance is scaled to base units before it is compared with
                // stock. Example: balance 6 with factor 12 is 72. Stock of 100 gives AVAILABLE, 50
                // gives PARTIALLY AVAILABLE, and 0 gives NO STOCK. Lines not in status 2, or lines
                // with no stock row, fall through to NULL, which becomes an empty string in the
                // grid.
                mSql = mSql + " CASE WHEN B.STATUS_IND=2 AND (ISNULL(MR_QTY,0) - ISNULL(ISSUE_QTY,0)) * B.UOM_CONV_FACTOR_BASE <=STK.STOCK_QTY THEN 'AVAILABLE' ";
                mSql = mSql + " WHEN B.STATUS_IND=2 AND (ISNULL(MR_QTY,0) - ISNULL(ISSUE_QTY,0)) * B.UOM_CONV_FACTOR_BASE >STK.STOCK_QTY AND STK.STOCK_QTY>0 THEN 'PARTIALLY AVAILABLE' ";
                mSql = mSql + " WHEN B.STATUS_IND=2 AND (ISNULL(MR_QTY,0) - ISNULL(ISSUE_QTY,0)) * B.UOM_CONV_FACTOR_BASE >STK.STOCK_QTY AND STK.STOCK_QTY=0 THEN 'NO STOCK' ";
                mSql = mSql + " END AS AVAILABLESTATUS,  ";
                // CURRSTOCK divides the base-unit stock back into the line's unit. Example: 72
                // base units with factor 12 shows 6.
                mSql = mSql + " STK.STOCK_QTY/B.UOM_CONV_FACTOR_BASE as CURRSTOCK,B.SC_REMARK as CANCELREASON ";
                mSql = mSql + " FROM STR_MR A INNER JOIN STR_MR_PROD B ON A.MR_TRN_UID=B.MR_TRN_UID  ";
                mSql = mSql + " INNER JOIN MST_PROD PR ON PR.COMPANY_ID=B.COMPANY_ID AND PR.PROD_ID=B.PROD_ID ";
                mSql = mSql + " INNER JOIN MST_UOM UM ON UM.UOM_ID=B.UOM_ID  ";
                mSql = mSql + " INNER JOIN STR_STORE FCC ON FCC.COMPANY_ID=A.COMPANY_ID AND FCC.STORE_ID=A.STORE_ID ";
                // TCC is the requesting store, matched through the line's COST_ID. FCC, joined
                // above, is the issuing store taken from the header's STORE_ID.
                mSql = mSql + " INNER JOIN STR_STORE TCC ON TCC.COMPANY_ID=B.COMPANY_ID ";
                mSql = mSql + " AND TCC.STORE_ID=B.COST_ID ";
                // This is a left join, so lines without a stock record are still listed, with a
                // NULL stock quantity.
                mSql = mSql + " LEFT OUTER JOIN STR_PROD_STOCK STK ON STK.COMPANY_ID=B.COMPANY_ID AND STK.STORE_ID=B.STORE_ID AND STK.PROD_ID=B.PROD_ID ";
                // BETWEEN includes both end dates. The date strings are passed to SQL Server as
                // literals for it to convert.
                mSql = mSql + " WHERE A.COMPANY_ID='" + mCompId + "' and a.mr_dt between '" + mFromDt + "' and '" + mToDt + "' ";

                // An empty value or "All" leaves the status filter off. Any other value must be a
                // literal list.
                if (mMrStatus != "" && mMrStatus != "All") mSql = mSql + " and A.STATUS in (" + fnSqlLiteralList(mMrStatus) + ") ";
                if (mMrLinStatus != "" && mMrLinStatus != "All") mSql = mSql + " and B.STATUS_IND in (" + fnSqlLiteralList(mMrLinStatus) + ") ";
                if (mFromCCStore != "") mSql = mSql + " and a.store_id in (" + fnSqlLiteralList(mFromCCStore) + ") ";
                if (mToCCStore != "") mSql = mSql + "and b.cost_id in (" + fnSqlLiteralList(mToCCStore) + ") ";
                // Cost group, parent, department and requesting-store filters all restrict
                // b.cost_id. When several are given they combine with AND, so only stores meeting
                // every one remain.
                if (mCostGroup != "")
                {
                    mSql = mSql + "and b.cost_id in (select store_id from aastrm0042 where company_id='" + mCompId + "' and str_gr_id in (" + fnSqlLiteralList(mCostGroup) + ")) ";
                }

                if (mCostParent != "")
                {
                    mSql = mSql + "and b.cost_id in (select store_id from str_store where company_id='" + mCompId + "' and cost_gr_id in (" + fnSqlLiteralList(mCostParent) + ")) ";
                }

                if (mProdMajGrp != "")
                {
                    mSql = mSql + "and pr.prod_gr_id in (select prod_gr_id from mst_prod_group where company_id='" + mCompId + "' and maj_grp_id in (" + fnSqlLiteralList(mProdMajGrp) + ") ) ";
                }

                if (mProdGrp != "") mSql = mSql + "and pr.prod_gr_id in (" + fnSqlLiteralList(mProdGrp) + ") ";
                // Sub-groups are matched on the combined text subgroup-group, so each list item
                // has the form 'SUB-GRP'.
                if (mProdSubGrp != "") mSql = mSql + "and pr.prod_sub_gr_id +'-'+pr.prod_gr_id in (" + fnSqlLiteralList(mProdSubGrp) + ")";
                // The product filter is a single exact id, not a list.
                if (mProductId != "") mSql = mSql + "and b.prod_id='" + mProductId + "' ";

                if (mDeptId != "")
                {
                    mSql = mSql + "and b.cost_id in (select STORE_ID from str_store where company_id = '" + mCompId + "' and depart_id in (" + fnSqlLiteralList(mDeptId) + "))";
                }
                // Ordering by request and line keeps every line of a request consecutive. The
                // header-blanking loop below depends on this.
                mSql = mSql + " ORDER BY A.MR_TRN_UID, B.MR_PROD_UID ";
                DataTable dtTable = objCon.GetDatatable(mSql);
                // mJoinMr holds the previous row's request id. It starts empty so that the first
                // row is always treated as a new request.
                String mPrMr = "", mJoinMr = "";
                bool mChkJoinMr = false;
                foreach (DataRow dtRow in dtTable.Rows)
                {
                   
                    DataRow dr;
                    dr = dtMR.NewRow();
                    mPrMr = dtRow["MR_TRN_UID"].ToString().Trim();
                    // Header fields (store, MR number, name, dates, creator) are filled only on
                    // the first row of each MR. Later lines of the same MR leave them blank.
                    mChkJoinMr = false;
                    if (mPrMr != mJoinMr)
                    {
                        dr["ISSUECCSTORE"] = dtRow["ISSUECCSTORE"].ToString().Trim();
                        dr["MRNO"] = dtRow["MRNO"].ToString().Trim();
                        dr["MRNAME"] = dtRow["MRNAME"].ToString().Trim();
                        dr["STATUS"] = dtRow["STATUS"].ToString().Trim();
                        dr["MRDATE"] = dtRow["MRDATE"].ToString().Trim();
                        dr["DUEDATE"] = dtRow["DUEDATE"].ToString().Trim();
                        dr["CREATEBY"] = dtRow["CREATEBY"].ToString().Trim();
                        dr["CREATEDT"] = dtRow["CREATEDT"].ToString().Trim();
                        mChkJoinMr = true;
                    }
                                        // Narration and all line-level fields are filled on every
                                        // row, including rows whose header fields are left blank.
                                        dr["NARRATION"] = dtRow["NARRATION"].ToString().Trim();
                    dr["PRODUCTID"] = dtRow["PRODUCTID"].ToString().Trim();
                    dr["PRODUCTNM"] = dtRow["PRODUCTNM"].ToString().Trim();
                    dr["UOM"] = dtRow["UOM"].ToString().Trim();
                    dr["RATE"] = dtRow["RATE"].ToString().Trim();
                    dr["ITEMVALUE"] = dtRow["ITEMVALUE"].ToString().Trim();
                    dr["REQCCSTORE"] = dtRow["REQCCSTORE"].ToString().Trim();
                    dr["REQUESTQTY"] = dtRow["REQUESTQTY"].ToString().Trim();
                    dr["ISSUEQTY"] = dtRow["ISSUEQTY"].ToString().Trim();
                    dr["BALQTY"] = dtRow["BALQTY"].ToString().Trim();
                    dr["ITEMSTATUS"] = dtRow["ITEMSTATUS"].ToString().Trim();
                    dr["AVAILABLESTATUS"] = dtRow["AVAILABLESTATUS"].ToString().Trim();
                    dr["CURRSTOCK"] = dtRow["CURRSTOCK"].ToString().Trim();
                    dr["UOMDECIMALS"] = dtRow["UOMDECIMALS"].ToString().Trim();
                    dr["STATUSCOLOR"] = dtRow["STATUSCOLOR"].ToString().Trim();
                    dr["CANCELREASON"] = dtRow["CANCELREASON"].ToString().Trim();
                    // Header rows colour both the STATUS and ITEMSTATUS cells with white text.
                    // Continuation rows blank the STATUS style and colour only ITEMSTATUS, using
                    // the ITEMSTATUSKOLOR part of the item status function.
                    if (mChkJoinMr)
                        dr["$cellCss"] = new { STATUS = new { backgroundColor = dtRow["STATUSCOLOR"].ToString().Trim() + "! important", color = " white ! important" }, ITEMSTATUS = new { backgroundColor = dtRow["ITEMSTATUSKOLOR"].ToString().Trim() + "! important", color = " white ! important" } };
                    else
                        dr["$cellCss"] = new { STATUS = new { backgroundColor = "", color = "" }, ITEMSTATUS = new { backgroundColor = dtRow["ITEMSTATUSKOLOR"].ToString().Trim() + "! important", color = " white ! important" } };

                    dtMR.Rows.Add(dr);
                    // The current request id is stored after the row is added, so the next
                    // iteration can tell whether it starts a new request.
                    mJoinMr = mPrMr;

                }

                returnjson = JsonConvert.SerializeObject(dtMR);
            }
            catch (Exception ex)
            {
                // The error is only logged here; returnjson is not assigned in this path.
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnGetGrdMetReqStatus", null, null, null, null, null);
            }
            return returnjson;

        }


        /// <summary>
        /// Returns one page of products that match an id prefix and/or a name. Each row carries id,
        /// value and PROD_NM, with value and PROD_NM holding the same trimmed full name.
        /// </summary>
        private String fnProductSearch(System.Collections.Hashtable Param)
        {
            string mProd = Param["PRODNM"] != null ? Param["PRODNM"].ToString().Trim().Replace("'", "''") : "";
            string mProdId = Param["PRODID"] != null ? Param["PRODID"].ToString().Trim().Replace("'", "''") : "";
            string mSortBy = Param["SORTBY"] != null ? Param["SORTBY"].ToString().Trim() : "";
            string mDir = Param["DIR"] != null ? Param["DIR"].ToString().Trim() : "";
            string mBeginSrch = Param["BEGIN_SRCH"] != null ? Param["BEGIN_SRCH"].ToString().Trim() : "";
            // PAGE_NO and TOP are converted before the try block. A non-numeric value therefore
            // throws to the caller rather than being logged here.
            Int32 mPageNo = Param["PAGE_NO"] == null ? 0 : Convert.ToInt32(Param["PAGE_NO"].ToString().Trim());
            Int64 mTop = Param["TOP"] == null ? 0 : Convert.ToInt64(Param["TOP"].ToString().Trim());
            try
            {
                // Only products of the current compId with SALE_IND 2 and a NULL NA1 are searched.
                mSql = " select prod_id as id ,CONCAT(LTRIM(RTRIM(PROD_NM1)),' ',LTRIM(RTRIM(PROD_NM2))) AS value, CONCAT(LTRIM(RTRIM(PROD_NM1)),' ',LTRIM(RTRIM(PROD_NM2))) AS PROD_NM from MST_PROD "+
                    " where company_id IN ('" + compId.Trim().Replace("'", "''") + "') AND SALE_IND = 2 AND  (NA1 IS NULL)";
                if (mProdId != "")
                {
                    // The product id is matched as a prefix. For example, "AB" finds AB100 and
                    // ABX.
                    mSql = mSql + " AND ISNULL(PROD_ID,'') like '" + mProdId + "%'";
                }
                if (mProd != "")
                {
                    // BEGIN_SRCH "1" matches names that start with the text. Any other value
                    // matches the text anywhere in the combined name.
                    if (mBeginSrch == "1")
                        mSql = mSql + " AND RTRIM(ISNULL(PROD_NM1,'')) + ' ' + RTRIM(ISNULL(PROD_NM2,'')) like '" + mProd + "%'";
                    else
                        mSql = mSql + " AND RTRIM(ISNULL(PROD_NM1,'')) + ' ' + RTRIM(ISNULL(PROD_NM2,'')) like '%" + mProd + "%'";
                }
                if (mSortBy == "")
                    mSql += " ORDER BY PROD_NM ASC ";
                else
                {
                    // Because the sort column and direction are spliced in unquoted, they must
                    // pass these patterns first. The column must be an identifier with an optional
                    // single qualifier, such as PROD_NM or a.prod_id. The direction must be empty,
                    // asc or desc in any case. Anything else throws and is logged.
                    if (!Regex.IsMatch(mSortBy, @"^[A-Za-z_]\w*(\.[A-Za-z_]\w*)?\z") || !Regex.IsMatch(mDir, @"^(?i:asc|desc)?\z"))
                        throw new ArgumentException("Invalid sort order.");
                    mSql += " ORDER BY " + mSortBy + "  " + mDir;
                }
                // PAGE_NO is zero-based. For example, page 2 with TOP 25 skips 50 rows and returns
                // rows 51 to 75.
                mSql += " OFFSET " + (mPageNo * mTop) + " ROWS FETCH NEXT " + mTop + " ROWS ONLY";
                DataTable dtTable = objCon.GetDatatable(mSql);

                strResJson = JsonConvert.SerializeObject(dtTable);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnProductSearch", null, null, null, null, null);
            }
            return strResJson;
        }
        /// <summary>
        /// Reads the company's prod_high_grp_appl flag as majgrpappl, with NULL returned as 0. The
        /// flag is returned as a JSON row array.
        /// </summary>
        private string fnGetHideGrdColumn(Hashtable parm)
        {
            string mCompId = parm["COMPID"] == null ? "" : parm["COMPID"].ToString().Trim().Replace("'", "''");
            try
            {

                mSql = "select isnull(prod_high_grp_appl,0) as majgrpappl from mst_company ";
                mSql = mSql + "where company_id='" + mCompId + "'";
                DataTable dtTable = objCon.GetDatatable(mSql);
                returnjson = JsonConvert.SerializeObject(dtTable);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnGetHideGrdColumn", null, null, null, null, null);
                // On failure the result is the JSON string "FAILED" rather than a row array.
                returnjson = JsonConvert.SerializeObject("FAILED");
            }
            return returnjson;
        }

        /// <summary>
        /// Returns the list unchanged if it is a well-formed SQL literal list, and throws
        /// ArgumentException otherwise. Callers splice the result directly into IN (...) clauses.
        /// </summary>
        private static string fnSqlLiteralList(string mList)
        {
            // Accepted items are single-quoted strings, with embedded quotes doubled, or
            // optionally negative decimal numbers, separated by commas and optional spaces.
            // "'A','O''B'" and "1, -2.5" pass. "A,B", "'A" and an empty string fail, since at
            // least one item is required.
            if (!Regex.IsMatch(mList, @"^\s*(?:'(?:[^']|'')*'|-?\d+(?:\.\d+)?)(?:\s*,\s*(?:'(?:[^']|'')*'|-?\d+(?:\.\d+)?))*\s*\z"))
                throw new ArgumentException("Invalid value list.");
            return mList;
        }



        /// <summary>
        /// Chooses the consumption report from GROUPBY (CCSTORE or PARENTCCSTORE) and GROUPLVL2 (0,
        /// PRODUCTGROUP, MAJORGROUP, or CCSTORE for the parent case). The whole Hashtable is passed
        /// to the chosen method.
        /// </summary>
        private string fnGetCcItemComsumptionCall(System.Collections.Hashtable Param)
        {
            string mMnReportQryJson = "";
            string mReportBy = Param["GROUPBY"] == null ? "" : Param["GROUPBY"].ToString().Trim();
            string mReportBySplit = Param["GROUPLVL2"] == null ? "" : Param["GROUPLVL2"].ToString().Trim();
            if (mReportBy == "CCSTORE" && mReportBySplit == "0")
                mMnReportQryJson = fnGetCcItemComsumptionCCStore(Param);
            else if (mReportBy == "CCSTORE" && mReportBySplit == "PRODUCTGROUP")
                mMnReportQryJson = fnGetCcItemComsumptionPrGroup(Param);
            else if (mReportBy == "CCSTORE" && mReportBySplit == "MAJORGROUP")
                mMnReportQryJson = fnGetCcItemComsumptionMajGroup(Param);
            else if (mReportBy == "PARENTCCSTORE" && mReportBySplit == "0")
                mMnReportQryJson = fnGetCcItemComsumptionParentCC(Param);
            else if (mReportBy == "PARENTCCSTORE" && mReportBySplit == "PRODUCTGROUP")
                mMnReportQryJson = fnGetCcItemComsumptionParentCCProdGroup(Param);
            else if (mReportBy == "PARENTCCSTORE" && mReportBySplit == "MAJORGROUP")
                mMnReportQryJson = fnGetCcItemComsumptionParentCCMajorGrp(Param);
            else if (mReportBy == "PARENTCCSTORE" && mReportBySplit == "CCSTORE")
                mMnReportQryJson = fnGetCcItemComsumptionParentCCCostCenter(Param);
            // A combination matching no branch returns an empty string.
            return mMnReportQryJson;
        }

        /// <summary>
        /// Lists issue consumption per cost store and item, with a subtotal row after each store
        /// and a grand total at the end, serialized as one flat table.
        /// </summary>
        private string fnGetCcItemComsumptionCCStore(System.Collections.Hashtable Param)
        {
            string mCompId = Param["COMPID"] == null ? "" : Param["COMPID"].ToString().Trim().Replace("'", "''");
            string mProdCategory = Param["PROD_CAT"] == null ? "" : Param["PROD_CAT"].ToString().Trim();
            string mGroup = Param["GROUP"] == null ? "" : Param["GROUP"].ToString().Trim();
            string mParent = Param["PARENT"] == null ? "" : Param["PARENT"].ToString().Trim();
            string mProdGroupMajor = Param["PROD_MAJ_GROUP"] == null ? "" : Param["PROD_MAJ_GROUP"].ToString().Trim();
            string mProdGroup = Param["PROD_GROUP"] == null ? "" : Param["PROD_GROUP"].ToString().Trim();
            string mProdSubgroup = Param["PROD_SUB_GROUP"] == null ? "" : Param["PROD_SUB_GROUP"].ToString().Trim();
            string mProduct = Param["PRODUCT"] == null ? "" : Param["PRODUCT"].ToString().Trim().Replace("'", "''");
            string mDepartment = Param["DEPARTMENT"] == null ? "" : Param["DEPARTMENT"].ToString().Trim();
            string mFromDt = Param["FROM_DT"] == null ? "" : Param["FROM_DT"].ToString().Trim().Replace("'", "''");
            string mToDt = Param["TO_DT"] == null ? "" : Param["TO_DT"].ToString().Trim().Replace("'", "''");
            string mReportOnBasis = Param["BASIS"] == null ? "" : Param["BASIS"].ToString().Trim();
            string mCCStore = Param["STORE"] == null ? "" : Param["STORE"].ToString().Trim();
            // mChkCCStr holds the previous row's cost store, and mTotCCVal and mTotGrVal
            // accumulate VALUE per store and overall. These feed the subtotal rows.
            string mChkCCStr = "", mChkNewCCStr = "";
            double mTotGrVal = 0d, mTotCCVal = 0d;
            try
            {
                // INP_ITEM_CAT decides the item key. For 0 or NULL, rows group by product id with
                // the product name. For 2, they group by category id with the category name. Any
                // other value leaves ITEMNAME and PRODID NULL.
                mSql = " SELECT ISNULL(A.INP_ITEM_CAT,0) AS INPITEMMCAT,A.COST_ID AS CCSTRID,  ";
                mSql = mSql + "MAX(CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN ISNULL(E.PROD_NM1,'')+' '+ISNULL(E.PROD_NM2,'') WHEN 2 THEN O.PROD_CAT_NM END) as ITEMNAME , ";
                mSql = mSql + " MAX(C.STORE_NM) AS CCSTORE,MAX(C.CA8) AS CCSTRSHRT,SUM(LAND_VAL_BASE) VALUE, ";
                // QTY converts issued quantity to base units. When the product's PROD_UOM differs
                // from ZB, it then divides by the alternative conversion factor; otherwise it
                // divides by 1.
                mSql = mSql + " SUM(RECPT_ISSUE_QTY*UOM_CONV_FACTOR_BASE)/ MAX(IIF(E.PROD_UOM<>E.ZB,AU.CONV_FACTOR,1)) AS QTY, ";
                mSql = mSql + " CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN A.PROD_ID WHEN 2 THEN A.PROD_CAT_ID END as PRODID  , ";
                mSql = mSql + " MAX(A.UOM_ID) AS UOM_ID, MAX(U.VAL_DECIM_LIMIT) AS QTYDEC , ";
                mSql = mSql + "MAX(CASE LEN(ISNULL(U.SHRT_NM,'')) WHEN 0 THEN A.UOM_ID ELSE U.SHRT_NM END) UOM, ";
                // The column named RATE repeats the QTY expression. The loop below divides the
                // landed value by it to get the actual rate.
                mSql = mSql + " SUM(LAND_VAL_BASE) as LAND_VAL_BASE, (SUM(RECPT_ISSUE_QTY*UOM_CONV_FACTOR_BASE)/ MAX(IIF(E.PROD_UOM<>E.ZB,AU.CONV_FACTOR,1))) AS RATE ";
                mSql = mSql + " FROM STR_TRN_PROD A  ";
                mSql = mSql + " INNER JOIN STR_TRN B ON A.COMPANY_ID=B.COMPANY_ID AND  ";
                mSql = mSql + " A.STORE_ID=B.STORE_ID AND A.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND AND A.STR_TRN_SNO=B.STR_TRN_SNO ";
                mSql = mSql + " INNER JOIN STR_STORE C ON C.COMPANY_ID=A.COMPANY_ID AND C.STORE_ID=A.COST_ID ";
                mSql = mSql + " INNER JOIN STR_TRN_TYPE_V2 H ON H.COMPANY_ID=B.COMPANY_ID AND H.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND and H.str_trn_ty_id=B.Str_trn_ty_id ";
                mSql = mSql + " LEFT OUTER  JOIN MST_PROD E ON E.COMPANY_ID=A.COMPANY_ID AND E.PROD_ID=A.PROD_ID ";
                mSql = mSql + " LEFT OUTER JOIN MST_UOM  U ON U.UOM_ID=A.UOM_ID ";
                mSql = mSql + "LEFT OUTER JOIN MST_UOM_ALTERNATIVE  AU ON AU.COMPANY_ID=A.COMPANY_ID AND AU.PROD_ID=A.PROD_ID AND AU.FROM_UOM_ID=E.PROD_UOM AND AU.TO_UOM_ID=E.ZB ";
                mSql = mSql + " LEFT OUTER  JOIN MST_PROD_category O ON O.COMPANY_ID=A.COMPANY_ID AND O.PROD_CAT_ID=A.PROD_CAT_ID ";
                mSql = mSql + " WHERE  ";
                mSql = mSql + " A.COMPANY_ID='" + mCompId + "' and B.STATUS=5 AND b.recpt_issue_ind in ('I','J') "+" AND b.STOCK_POST_DT BETWEEN '" + mFromDt + "' AND '" + mToDt + "' "+
                    " and C.APPL_GS_CAT IN('G','S')   AND ISNULL(A.BASE_STR_TRN_TY_ID,'')<>'I2' ";
                // STORE restricts the issuing store (a.store_id). The cost-store filters that
                // follow restrict a.cost_id.
                if (mCCStore != "" && mCCStore != null) mSql = mSql + " and a.store_id in (" + fnSqlLiteralList(mCCStore) + ") ";
                // BASIS G or S limits transactions to that category. Any other value includes
                // both.
                if (mReportOnBasis == "G") mSql = mSql + " AND B.TRN_GS_CAT='G' ";
                else if (mReportOnBasis == "S") mSql = mSql + " AND B.TRN_GS_CAT='S' ";
                if (mParent != "" && mParent != null) mSql = mSql + " and a.cost_id in (select store_id from str_store where company_id='" + mCompId + "' and cost_gr_id in (" + fnSqlLiteralList(mParent) + ")) ";
                if (mGroup != "" && mGroup != null) mSql = mSql + " and a.cost_id in (select store_id from aastrm0042 where company_id='" + mCompId + "' and str_gr_id in (" + fnSqlLiteralList(mGroup) + ")) ";
                if (mProdGroupMajor != "" && mProdGroupMajor != null) mSql = mSql + " and E.prod_gr_id in (select prod_gr_id from mst_prod_group where company_id='" + mCompId + "' and maj_grp_id in (" + fnSqlLiteralList(mProdGroupMajor) + ") ) ";
                if (mProdGroup != "" && mProdGroup != null) mSql = mSql + " and E.prod_gr_id in (" + fnSqlLiteralList(mProdGroup) + ") ";
                if (mProdSubgroup != "" && mProdSubgroup != null) mSql = mSql + " and E.prod_sub_gr_id +'-'+E.prod_gr_id in (" + fnSqlLiteralList(mProdSubgroup) + ") ";
                if (mProduct != "" && mProduct != null) mSql = mSql + "and E.prod_id='" + mProduct + "' ";
                if (mDepartment != "" && mDepartment != null) mSql = mSql + "and a.cost_id in (select STORE_ID from str_store where company_id = '" + mCompId + "' and depart_id in (" + fnSqlLiteralList(mDepartment) + "))";
                if (mProdCategory != "" && mProdCategory != null) mSql = mSql + " and O.PROD_CAT_ID in (" + fnSqlLiteralList(mProdCategory) + ") ";
                      mSql = mSql + " GROUP BY INP_ITEM_CAT, A.COST_ID,  CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN A.PROD_ID WHEN 2 THEN A.PROD_CAT_ID END ";
                // Rows are sorted by store name so that each cost store's rows arrive together for
                // the subtotal break in the loop.
                mSql = mSql + " ORDER BY CCSTORE,INPITEMMCAT,ITEMNAME";

                DataTable dtTable = objCon.GetDatatable(mSql);
                DataTable dttable = new DataTable();
                DataRow dr;
                dttable.Columns.Add("INPITEMMCAT");
                dttable.Columns.Add("CCSTRID");
                dttable.Columns.Add("CCSTORE");
                dttable.Columns.Add("PRODID");
                dttable.Columns.Add("ITEMNAME");
                dttable.Columns.Add("QTY");
                dttable.Columns.Add("CCSTRSHRT");
                dttable.Columns.Add("QTYDEC");
                dttable.Columns.Add("RATE");
                dttable.Columns.Add("VALUE");
                dttable.Columns.Add("UOM");
                dttable.Columns.Add("CLR");
                foreach (DataRow dtRow in dtTable.Rows)
                {
                    mChkNewCCStr = dtRow["CCSTRID"].ToString().Trim();
                    dr = dttable.NewRow();
                    // When the cost store changes, and it is not the first row, the loop inserts a
                    // CC.Total row for the previous store, then a blank spacer row, then starts a
                    // fresh row. Example: S1 values 100 and 50, then S2 value 30, produce 100, 50,
                    // CC.Total 150, blank, 30.
                    if (mChkNewCCStr != mChkCCStr && mChkCCStr != "")
                    {
                        dr["ITEMNAME"] = "CC.Total";
                        dr["VALUE"] = mTotCCVal;
                        dr["CLR"] = "bgcolor";
                        dttable.Rows.Add(dr);
                        dr = dttable.NewRow();
                        dttable.Rows.Add(dr);
                        dr = dttable.NewRow();
                        mTotCCVal = 0;
                    }
                    dr["INPITEMMCAT"] = dtRow["INPITEMMCAT"].ToString().Trim();
                    dr["CCSTRID"] = dtRow["CCSTRID"].ToString().Trim();
                    dr["CCSTORE"] = dtRow["CCSTORE"].ToString().Trim();
                    dr["PRODID"] = dtRow["PRODID"].ToString().Trim();
                    dr["QTY"] = dtRow["QTY"].ToString().Trim();
                    dr["CCSTRSHRT"] = dtRow["CCSTRSHRT"].ToString().Trim();
                    dr["QTYDEC"] = dtRow["QTYDEC"].ToString().Trim();
                    // Empty or missing numeric cells are treated as 0, so they do not break the
                    // division or the totals.
                    double ld_LAND_VAL_BASE = (dtRow["LAND_VAL_BASE"] != null && dtRow["LAND_VAL_BASE"].ToString().Trim() != "") ? Convert.ToDouble(dtRow["LAND_VAL_BASE"].ToString().Trim()) : 0d;
                    double ld_RATE_VAL = (dtRow["RATE"] != null && dtRow["RATE"].ToString().Trim() != "") ? Convert.ToDouble(dtRow["RATE"].ToString().Trim()) : 0d;
                       
                    // The rate is landed value per base quantity; for example, 500 over 20 gives
                    // 25. A zero quantity shows "-" instead of dividing.
                    if (ld_RATE_VAL == 0)
                        dr["RATE"] = '-';
                    else
                        dr["RATE"] = ld_LAND_VAL_BASE/ld_RATE_VAL;
                    dr["VALUE"] = dtRow["VALUE"].ToString().Trim();
                    dr["ITEMNAME"] = dtRow["ITEMNAME"].ToString().Trim();
                    dr["UOM"] = dtRow["UOM"].ToString().Trim();
                    // ldQty holds the row's VALUE, not a quantity. It is added to both the store
                    // and grand totals.
                    double ldQty = (dtRow["VALUE"] != null && dtRow["VALUE"].ToString().Trim() != "") ? Convert.ToDouble(dtRow["VALUE"].ToString().Trim()) : 0d;
                    mTotGrVal = mTotGrVal + ldQty;
                    mTotCCVal = mTotCCVal + ldQty;
                    dttable.Rows.Add(dr);
                    mChkCCStr = mChkNewCCStr;
                }

                //for total Group Val Row..
                if (dttable.Rows.Count > 0)
                {
                    // After the loop, the last store's subtotal and the grand total are appended,
                    // but only if any row was produced. Continuing the example, this adds CC.Total
                    // 30 and Gr.Total 180.
                    dr = dttable.NewRow();
                    dr["ITEMNAME"] = "CC.Total";
                    dr["VALUE"] = mTotCCVal;
                    dr["CLR"] = "bgcolor";
                    dttable.Rows.Add(dr);
                    dr = dttable.NewRow();
                    dr["ITEMNAME"] = "Gr.Total";
                    dr["VALUE"] = mTotGrVal;
                    dr["CLR"] = "bgcolor";
                    dttable.Rows.Add(dr);

                }
                strResJson = JsonConvert.SerializeObject(dttable);

            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnGetCcItemComsumptionCCStore", null, null, null, null, null);
            }
            return strResJson;
        }
    }
}
