/*
 * Serves material-report lookups and lists through one POST endpoint that takes a JSON object,
 * picks a query by its REQTYPE value and returns the result rows as a JSON string. GetMpJsonReq
 * copies the shared request values (company, user, connection string) into class fields, opens the
 * database helpers and then calls one private loader. Each loader builds a SQL string from those
 * fields and its own parameters, runs it through objCon and serializes the DataTable. Because the
 * loaders read and sometimes overwrite the same fields, GetMpJsonReq must run first, and a
 * loader's change to compId is what later logging sees.
 */
using CommonFunction;
using MP_RPT_API.DAL;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web.Http;

namespace MP_RPT_API.Controllers
{
    /// <summary>
    /// This controller contains all services related to material report
    /// </summary>
    public partial class MaterialReportController : ApiController
    {
        #region Global Variables
        /// <summary>
        /// Database helper created in GetMpJsonReq from the CONSTRING value; every loader queries
        /// through it, so it is only usable after the dispatcher has set it for the current
        /// request.
        /// </summary>
        DBCon objCon;
        #endregion
        #region Default Method
        /// <summary>
        /// Returns a fixed text and touches no database, so it answers even when no connection
        /// string has been supplied.
        /// </summary>
        public string get()
        {
            string strTestMsg = "Master API Loading....";
            return strTestMsg;
        }
        #endregion
        #region Request Method
        /// <summary>
        /// Single entry point: normalizes the body into a Hashtable, sets the per-request fields,
        /// resolves the company's current time, then dispatches on REQTYPE. Most branches store
        /// their result in returnjson and return it; GET_PROPERTYLOAD returns its loader's result
        /// directly. A REQTYPE matching no case calls no loader, so the current returnjson value is
        /// returned as is.
        /// </summary>
        [HttpPost]
        public string GetMpJsonReq([FromBody] Object json)
        {
            // The body arrives as an untyped object, so it is turned back into JSON text and read
            // into a Hashtable whose keys are the JSON property names, matched case-sensitively by
            // the default Hashtable comparer.
            Hashtable ht = JsonConvert.DeserializeObject<Hashtable>(json.ToString());
            List<string> markedForRemoval = new List<string>();

            // Keys are copied to a list first because assigning through the Hashtable indexer
            // while enumerating it changes its version and would make the enumerator throw.
            foreach (DictionaryEntry entry in ht)
                markedForRemoval.Add(entry.Key.ToString());

            foreach (string key in markedForRemoval)
            {
                // A JSON null becomes an empty string so loaders can call ToString on any present
                // key; for example {"STORE_ID":null} yields STORE_ID = "".
                if (ht[key] == null)
                    ht[key] = "";
            }
            // After the null replacement these checks only skip keys absent from the body; in that
            // case the field keeps whatever value it already held.
            if (ht["COMPID"] != null) { compId = ht["COMPID"].ToString().Trim(); }
            if (ht["REQTYPE"] != null) { ReqType = ht["REQTYPE"].ToString().Trim(); }
            if (ht["CONSTRING"] != null) { connString = ht["CONSTRING"].ToString().Trim(); }
            if (ht["USERID"] != null) { UserId = ht["USERID"].ToString().Trim(); }


            // Both connection objects are rebuilt from the request's connection string, so every
            // loader in this call works against the database the caller named.
            objCon = new DBCon(connString);
            objTrn = new DBConTrn(connString);

            // Looks up the company's time setting, then derives the current date and the current
            // date-time to the minute from it; these lookups run for every request type, before
            // the switch.
            glbalTm = clsGMT.fnGetGMTTime(compId.Trim(), connString, "1");
            GMTCurDt = clsGMT.fnGetGMT(GreenwichMeanTime.GmtFormat.CurDt, glbalTm.Trim(), ref Error);
            GMTCurDt1 = clsGMT.fnGetGMT(GreenwichMeanTime.GmtFormat.TodayDtTimeMin, glbalTm.Trim(), ref Error);

            // The case labels are exact, case-sensitive strings; a REQTYPE with different casing
            // or spacing beyond what Trim removes matches no case.
            switch (ReqType)
            {
                case "GET_STOCKRECONRPOT":
                    returnjson = fnStockReconReport(ht);
                    break;
                case "GET_STOREDATA":
                    returnjson = fnCCStoreData(ht);
                    break;
                case "GET_STOREIDS":
                    returnjson = fnStoredGet(ht);
                    break;
                case "GET_RECEVING_NOTE_SUMMARY_COLUMN":
                    returnjson = fnSummeryColum(ht);
                    break;
                case "GET_FNMULPROPERTY":
                    returnjson = fnMulProperty(ht);
                    break;
                case "GET_MSTCOMPANY":
                    returnjson = fnMstCompany(ht);
                    break;
                // This branch returns straight away because PrcfnPropertyLoad writes strResJson,
                // not returnjson.
                case "GET_PROPERTYLOAD":
                    return PrcfnPropertyLoad(ht);
                case "GET_CURRENTDT":
                    returnjson = fnCurrentDate(ht);
                    break;
                case "GET_STOREID":
                    returnjson = fnStoredCC(ht);
                    break;
                case "GET_STOREID_STOCK":
                    returnjson = fnStoredCCStock(ht);
                    break;
                case "GET_MPISSUELIST":
                    returnjson = fnIssueListMainGrid(ht);
                    break;
                case "GET_GROUPSTORE":
                    returnjson = fnGroup(ht);
                    break;
                case "GET_LOAD_REORDERGRP":
                    returnjson = fnReorderGroup(ht);
                    break;
                case "GET_CC_TRANSFER_STORE":
                    returnjson = fnccTransferstore(ht);
                    break;
                case "GET_LOADPRODGRP":
                    returnjson = fnProductGrpLoad(ht);
                    break;
                case "GET_LOADPRODSUBGRP":
                    returnjson = fnProductSubGrpLoad(ht);
                    break;
                case "GET_PRODUCT":
                    returnjson = fnProduct(ht);
                    break;
                case "GET_MAJOR_PRODUCT_GROUP":
                    returnjson = fnProductMajoreGrp(ht);
                    break;
                case "GET_TRANSCATION_TYPE":
                    returnjson = fnTranscationType(ht);
                    break;
                case "GET_DEPARTMENT":
                    returnjson = fnDepartment(ht);
                    break;
                case "GET_SUPPLIERLOAD":
                    returnjson = fnSupplierLoad(ht);
                    break;
                case "GET_TYPE_STORE":
                    returnjson = fntypestore(ht);
                    break;
                case "GET_PARENT_COSTCENTER":
                    returnjson = fnCostCenter(ht);
                    break;
                case "GET_PRODUCT_CATEGORY":
                    returnjson = fnProductCategory(ht);
                    break;
                case "GET_RECEPIT_LIST":
                    returnjson = fnRecepiteListGrid(ht);
                    break;
                case "GET_REPORT_GROUP":
                    returnjson = fnCCReportGroup(ht);
                    break;
                case "GET_STOCK_SUMMARY_GRID":
                    returnjson = fnStockSummaryMainGrid(ht);
                    break;
                case "GET_DYN_TAX":
                    returnjson = fnDynTax(ht);
                    break;
                case "GET_STOCK_LEDGERSUMMARY_GRID":
                    returnjson = fnStockLedgerSummary(ht);
                    break;
                case "GET_ITEM_STOCK_LEDGER":
                    returnjson = fnItemStockLedger(ht);
                    break;
                case "GET_RECEVING_NOTE_SUMMARY":
                    returnjson = fnReceiveNoteSummaryReceive(ht);
                    break;
                case "GET_CCSTOREWISE_RECEVING":
                    returnjson = fnCCStoreWiseReceving(ht);
                    break;
                case "GET_CCSTORETRANSFER_DEFAULT_RECEVING":
                    returnjson = fnCCStoreTransferdefaultReceving(ht);
                    break;
                case "GET_HIGH_VALUE_STOCK_ITEMS":
                    returnjson = fnHighValueStockItems(ht);
                    break;
                case "GET_CLEAR_FILED":
                    returnjson = fnCleareFiled(ht);
                    break;
                case "GET_STOREID_STOCK_MULTI":
                    returnjson = fnStoredCCStockMulti(ht);
                    break;
                case "GET_ITEMSTOREDQUERIES":
                    returnjson = fnGetItemStoreQueries(ht);
                    break;
                case "GET_STORESUMMARYDQUERIES":
                    returnjson = fnGetStoreSummaryQueries(ht);
                    break;
                case "GET_ITEMCONSUMPTION_SUMMARY":
                    returnjson = fnGetCcItemComsumptionGroupingCall(ht);
                    break;
                case "GET_GROUPSTOREQUERIES":
                    returnjson = fnGroupStore(ht);
                    break;
                case "GET_MSTFORMAT":
                    returnjson = fnGetDateFormat(ht);
                    break;
                case "GET_METERIALSTORE":
                    returnjson = fnGetStoreMeterialreqRes(ht);
                    break;
                case "GET_MATERIALSTATUSREQSTORE":
                    returnjson = fnGetReqCCStoreMetReqStatus(ht);
                    break;
                case "GET_GRDMETERIALREQSTATUS":
                    returnjson = fnGetGrdMetReqStatus(ht);
                    break;
                case "GET_FNPRODUCTSEARCH":
                    returnjson = fnProductSearch(ht);
                    break;
                case "GET_CCITEMCONSUMPTIONSUMMARY":
                    returnjson = fnGetCcItemComsumptionCall(ht);
                    break;
                case "GET_HIDEGRDCOLUMN":
                    returnjson = fnGetHideGrdColumn(ht);
                    break;
                case "GET_CCCONSUMPTIONSUMMARY":
                    returnjson = fnGetCostCenterConsumption(ht);
                    break;
                case "GET_DEPARTMENTITOMSUMMARY":
                    returnjson = fnDepartmentItemConsumtionSummary(ht);
                    break;
                case "GET_FNLOADCURRDTTM":
                    returnjson = fnLoadCurrDtTm(ht);
                    break;
                case "GET_STOCKSUMDYNAMIC":
                    returnjson = fnLoadDynamicStockSummary(ht);
                    break;
                case "GET_STOCKVALUE":
                    returnjson = fnGetStockValSummary(ht);
                    break;
                case "GET_RECIPTNOTESUMMARYPOPUP":
                    returnjson = fnRecevingNoteSummaryPopup(ht);
                    break;
                case "GET_RECPTNTSUMDYNCLM":
                    returnjson = fnReciptNoteDynamic(ht);
                    break;
                case "GET_POCONSOLIDATEGRD":
                    returnjson = fnGetConsolidatePo(ht);
                    break;
                case "GET_FILTERCONSOLIDATION":
                    returnjson = fnGetConsolidationFilter(ht);
                    break;
                case "GET_MRAUDITREPORTLIST":
                    returnjson = fnMRAuditReport(ht);
                    break;
                case "GET_USER":
                    returnjson = fnLoadUser(ht);
                    break;
                case "GET_STORE":
                    returnjson = fnstore(ht);
                    break;
                case "GET_RECIPTPOTYPE":
                    returnjson = fnGetPoTaxRecipt(ht);
                    break;
                case "GETMSTUNIT":
                    returnjson = fnMstUnitList(ht);
                    break;
            }
            // Holds the JSON written by the chosen loader, or its earlier value if that loader
            // failed or no case matched.
            return returnjson;
        }
        //Doubles the single quotes of a value that is written inside a SQL string literal.
        private static string fnEscapeSql(string value)
        {
            // Doubling quotes keeps a value inside its SQL literal: a'b becomes a''b. A null input
            // gives null back instead of throwing.
            return value == null ? null : value.Replace("'", "''");
        }
        //06-08-2019 This Function Is used to summery Greid Colums dynamioc
        private string fnSummeryColum(Hashtable Param)
        {
            // Lists the company's tax codes that have no reserve flag, as Id/Value pairs for
            // building summary grid columns.
            try
            {
                DataTable dt = new DataTable();
                string strSql = "\tselect tax_id as Id,tax_nm as Value from po_tax where company_id='" + fnEscapeSql(compId) + "' and reserve_ind is null";
                dt = objCon.GetDatatable(strSql);
                returnjson = JsonConvert.SerializeObject(dt);
            }
            catch (Exception ex)
            {

            }
            // The catch block is empty, so on any failure nothing is logged and the earlier
            // returnjson value is returned.
            return returnjson;
        }
        //06-05-2019 FOR LOAD multi property.
        private string fnMulProperty(Hashtable ht)
        {
            try
            {
                //company_id,user_id,active_id,Type
                MPSql = "SELECT 1 AS TYPE,A.COMPANY_NM AS value,A.COMPANY_ID as id, B.USER_ID,A.COMPANY_ID as ORGID, B.DEPART_ID,B.ACTIVE_ID,NULL AS SEQ_NO FROM MST_COMPANY A" +
                        "  LEFT JOIN MST_USER B ON A.COMPANY_ID=B.COMPANY_ID AND B.USER_ID='" + fnEscapeSql(UserId) + "' WHERE  B.ACTIVE_ID IN (1,5)";

                // Second half of the union: the groups the user is assigned to. The STUFF ... FOR
                // XML PATH subquery joins each group's distinct PR_ID values with commas and STUFF
                // removes the leading comma; for a group G1 with members P1 and P2, id becomes
                // "G1#P1,P2" and ORGID "P1,P2". Rows sort by TYPE so companies (1) come before
                // groups (2), then by SEQ_NO. In the first half, the WHERE on B.ACTIVE_ID drops
                // companies with no matching user row, so that LEFT JOIN keeps only the user's
                // companies whose ACTIVE_ID is 1 or 5.
                MPSql = MPSql + " Union SELECT 2 AS TYPE,GRP_NM AS value,RTRIM(A.GRP_ID) + '#' + stuff((select DISTINCT  ',' + RTRIM(PR_ID) from AAMSTM0652 C WHERE  C.GRP_ID=A.GRP_ID  FOR XML PATH('')),1,1,'')as id,c.USER_ID,stuff((select DISTINCT  ',' +  RTRIM(PR_ID) from AAMSTM0652 C WHERE  C.GRP_ID=A.GRP_ID  FOR XML PATH('')),1,1,'')as ORGID,  Null DEPART_ID,Null ACTIVE_ID,A.SEQ_NO FROM AAMSTM0650 A, AAMSTM0654 B  LEFT JOIN MST_USER c ON C.USER_ID=b.ur_id WHERE  c.ACTIVE_ID" +
                        " IN (1,5) and C.USER_ID='" + fnEscapeSql(UserId) + "' and a.grp_id=b.grp_id ORDER BY TYPE,SEQ_NO";
                // Both row types share one column list (TYPE, value, id, USER_ID, ORGID,
                // DEPART_ID, ACTIVE_ID, SEQ_NO) so the UNION lines up; a client can tell them
                // apart by TYPE.
                DataTable dt = objCon.GetDatatable(MPSql);
                returnjson = JsonConvert.SerializeObject(dt);
            }
            catch (Exception ex)
            {
                // Errors are written to the database log under the request's company and user; the
                // method then returns the previous returnjson value.
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnMulProperty", null, null, null, null, null);
            }
            return returnjson;
        }
        //06-05-2019 FOR LOAD the Proprty load.
        private string PrcfnPropertyLoad(Hashtable Param)
        {
            try
            {
                // Same company filter as the first half of fnMulProperty, but with names and ids
                // trimmed and no group rows, giving a plain value/id list.
                PuSql = "SELECT LTRIM(RTRIM(A.COMPANY_NM)) AS value,LTRIM(RTRIM(A.COMPANY_ID)) as id" +
                        " FROM MST_COMPANY A" +
                        "  LEFT JOIN MST_USER B ON A.COMPANY_ID=B.COMPANY_ID" +
                        " AND B.USER_ID='" + fnEscapeSql(UserId) + "' WHERE  B.ACTIVE_ID IN (1,5)";
                DataTable dt = objCon.GetDatatable(PuSql);
                strResJson = JsonConvert.SerializeObject(dt);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.PrcfnPropertyLoad", null, null, null, null, null);
            }
            // Result goes through strResJson, which the dispatcher returns directly for this
            // request type.
            return strResJson;
        }
        //28-05-2019 For load the stores of the company by basics.
        private string fnStoredCC(Hashtable Param)
        {
            // ddlBasics selects the store category: "G", "S", or anything else including a missing
            // key for both.
            string ddlBasics = Param["ddlBasics"] != null ? Param["ddlBasics"].ToString().Trim() : "";
            // Overwrites the compId field from this request's COMPID; a missing key leaves compId
            // as an empty string instead of its previous value.
            compId = Param["COMPID"] != null ? Param["COMPID"].ToString().Trim() : "";
            try
            {
                DataTable SportDt;

                // All three queries share one visibility rule: when the company's
                // STR_CONTROL.USER_PRIVLD_IND is null or 0 every store qualifies, otherwise only
                // stores with an STR_PRIVLD row for this user. The inner join to STR_CONTROL means
                // a company without a control row returns no stores.
                if (ddlBasics == "G")
                {
                    MPSql = " SELECT   A.STORE_ID AS id, A.STORE_NM AS value From STR_STORE A INNER JOIN STR_CONTROL T ON T.COMPANY_ID=A.COMPANY_ID " +
                        " LEFT OUTER JOIN STR_PRIVLD D ON D.COMPANY_ID=A.COMPANY_ID AND D.APPL_STORE_ID=A.STORE_ID AND D.USER_ID='" + fnEscapeSql(UserId.Trim()) + "'  WHERE " +
                        "(A.COMPANY_ID) IN ('" + fnEscapeSql(compId.Trim()) + "')  AND A.APPL_GS_CAT IN('G') AND\tA.STOCK_IND in \t(1,3) AND  A.INACTIVE_IND IS NULL AND (ISNULL(T.USER_PRIVLD_IND,0)=0 OR D.USER_ID='" + fnEscapeSql(UserId.Trim()) + "') ORDER BY A.STORE_NM ASC";
                }
                else if (ddlBasics == "S")
                {
                    MPSql = "SELECT  A.STORE_ID as id , A.STORE_NM AS value From STR_STORE A INNER JOIN STR_CONTROL T ON T.COMPANY_ID=A.COMPANY_ID " +
                        " LEFT OUTER JOIN STR_PRIVLD D ON D.COMPANY_ID=A.COMPANY_ID AND D.APPL_STORE_ID=A.STORE_ID AND D.USER_ID='" + fnEscapeSql(UserId.Trim()) + "' WHERE " +
                        "(A.COMPANY_ID) IN ('" + fnEscapeSql(compId.Trim()) + "') AND A.APPL_GS_CAT IN('S') AND\tA.STOCK_IND in \t(1,3)  AND A.INACTIVE_IND IS NULL AND (ISNULL(T.USER_PRIVLD_IND,0)=0 OR D.USER_ID='" + fnEscapeSql(UserId.Trim()) + "') ORDER BY A.STORE_NM ASC";
                }
                else
                {
                    // With no recognized basis, both categories are listed and STOCK_IND 9 is
                    // accepted in addition to 1 and 3.
                    MPSql = " SELECT   A.STORE_ID AS id, A.STORE_NM AS value From STR_STORE A INNER JOIN STR_CONTROL T ON T.COMPANY_ID=A.COMPANY_ID " +
                        " LEFT OUTER JOIN STR_PRIVLD D ON D.COMPANY_ID=A.COMPANY_ID AND D.APPL_STORE_ID=A.STORE_ID AND D.USER_ID='" + fnEscapeSql(UserId.Trim()) + "'  WHERE " +
                        "(A.COMPANY_ID) IN ('" + fnEscapeSql(compId.Trim()) + "') AND A.APPL_GS_CAT IN('G','S') and  A.INACTIVE_IND IS NULL AND (ISNULL(T.USER_PRIVLD_IND,0)=0 OR D.USER_ID='" + fnEscapeSql(UserId.Trim()) + "') AND A.STOCK_IND IN (1,3,9) ORDER BY A.STORE_NM ASC";
                }

                // Rows come back as id/value pairs sorted by store name, ready for a drop-down
                // list.
                SportDt = objCon.GetDatatable(MPSql);
                strResJson = JsonConvert.SerializeObject(SportDt);

            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnStoredCC", null, null, null, null, null);
            }
            return strResJson;
        }
        //07.05.2019 For load the noraml Store Getting the data
        private string fnStoredCCStock(Hashtable Param)
        {
            // The G and S branches build the same filter (categories S and G, STOCK_IND 1 or 3);
            // the other branch drops the category filter but keeps STOCK_IND 1 or 3. compId here
            // is the value the dispatcher set.
            string ddlBasics = Param["ddlBasics"] != null ? Param["ddlBasics"].ToString().Trim() : "";
            try
            {
                DataTable SportDt;
                if (ddlBasics == "G")
                {
                    MPSql = " SELECT   A.STORE_ID AS id, A.STORE_NM AS value From STR_STORE A INNER JOIN STR_CONTROL T ON T.COMPANY_ID=A.COMPANY_ID " +
                        " LEFT OUTER JOIN STR_PRIVLD D ON D.COMPANY_ID=A.COMPANY_ID AND D.APPL_STORE_ID=A.STORE_ID AND D.USER_ID='" + fnEscapeSql(UserId.Trim()) + "'  WHERE " +
                        "(A.COMPANY_ID) IN ('" + fnEscapeSql(compId.Trim()) + "')  AND A.APPL_GS_CAT IN('S','G') AND\tA.STOCK_IND in \t(1,3) AND  A.INACTIVE_IND IS NULL AND (ISNULL(T.USER_PRIVLD_IND,0)=0 OR D.USER_ID='" + fnEscapeSql(UserId.Trim()) + "') ORDER BY A.STORE_NM ASC";
                }
                else if (ddlBasics == "S")
                {
                    MPSql = "SELECT  A.STORE_ID as id , A.STORE_NM AS value From STR_STORE A INNER JOIN STR_CONTROL T ON T.COMPANY_ID=A.COMPANY_ID " +
                           " LEFT OUTER JOIN STR_PRIVLD D ON D.COMPANY_ID=A.COMPANY_ID AND D.APPL_STORE_ID=A.STORE_ID AND D.USER_ID='" + fnEscapeSql(UserId.Trim()) + "' WHERE " +
                           "(A.COMPANY_ID) IN ('" + fnEscapeSql(compId.Trim()) + "') AND A.APPL_GS_CAT IN('S','G') AND\tA.STOCK_IND in \t(1,3)  AND A.INACTIVE_IND IS NULL AND (ISNULL(T.USER_PRIVLD_IND,0)=0 OR D.USER_ID='" + fnEscapeSql(UserId.Trim()) + "') ORDER BY A.STORE_NM ASC";
                }
                else
                {
                    MPSql = " SELECT   A.STORE_ID AS id, A.STORE_NM AS value From STR_STORE A INNER JOIN STR_CONTROL T ON T.COMPANY_ID=A.COMPANY_ID " +
                        " LEFT OUTER JOIN STR_PRIVLD D ON D.COMPANY_ID=A.COMPANY_ID AND D.APPL_STORE_ID=A.STORE_ID AND D.USER_ID='" + fnEscapeSql(UserId.Trim()) + "'  WHERE " +
                        "(A.COMPANY_ID) IN ('" + fnEscapeSql(compId.Trim()) + "') and  A.INACTIVE_IND IS NULL AND (ISNULL(T.USER_PRIVLD_IND,0)=0 OR D.USER_ID='" + fnEscapeSql(UserId.Trim()) + "') AND A.STOCK_IND IN (1,3) ORDER BY A.STORE_NM ASC";
                }
                SportDt = objCon.GetDatatable(MPSql);
                strResJson = JsonConvert.SerializeObject(SportDt);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnStoredCCStock", null, null, null, null, null);
            }
            return strResJson;
        }
        //07.05.2019 For load the Issue Typ With Transferd With My cost Center With Party Own And Party Store
        private string fnStoredCCStockMulti(Hashtable Param)
        {
            // Company ids are read from the key "compId", which differs in case from the
            // dispatcher's "COMPID"; a missing key leaves compId empty.
            string ddlBasics = Param["ddlBasics"] != null ? Param["ddlBasics"].ToString().Trim() : "";
            compId = Param["compId"] != null ? Param["compId"].ToString().Trim() : "";
            if (compId != "")
            {
                // Turns a comma list into a quoted SQL list, for example "C1,C2" becomes
                // "'C1','C2'". compId then holds this quoted form for the rest of the request,
                // including the log call below.
                string[] MasterDt = compId.Split(',');
                compId = "";
                if (MasterDt.Length > 0)
                {
                    for (int i = 0; i < MasterDt.Length; i++)
                    {
                        if (compId == "")
                            compId = "'" + fnEscapeSql(MasterDt[i]) + "'";
                        else
                            compId = compId + "," + "'" + fnEscapeSql(MasterDt[i]) + "'";
                    }
                }

            }

            try
            {
                DataTable SportDt;
                // Same three store filters as fnStoredCCStock, applied to several companies
                // through an IN list built above.
                if (ddlBasics == "G")
                {
                    MPSql = " SELECT   A.STORE_ID AS id, A.STORE_NM AS value From STR_STORE A INNER JOIN STR_CONTROL T ON T.COMPANY_ID=A.COMPANY_ID " +
                        " LEFT OUTER JOIN STR_PRIVLD D ON D.COMPANY_ID=A.COMPANY_ID AND D.APPL_STORE_ID=A.STORE_ID AND D.USER_ID='" + fnEscapeSql(UserId.Trim()) + "'  WHERE " +
                        "(A.COMPANY_ID) IN (" + compId.Trim() + ")  AND A.APPL_GS_CAT IN('S','G') AND\tA.STOCK_IND in \t(1,3) AND  A.INACTIVE_IND IS NULL AND (ISNULL(T.USER_PRIVLD_IND,0)=0 OR D.USER_ID='" + fnEscapeSql(UserId.Trim()) + "') ORDER BY A.STORE_NM ASC";
                }
                else if (ddlBasics == "S")
                {
                    MPSql = "SELECT  A.STORE_ID as id , A.STORE_NM AS value From STR_STORE A INNER JOIN STR_CONTROL T ON T.COMPANY_ID=A.COMPANY_ID " +
                           " LEFT OUTER JOIN STR_PRIVLD D ON D.COMPANY_ID=A.COMPANY_ID AND D.APPL_STORE_ID=A.STORE_ID AND D.USER_ID='" + fnEscapeSql(UserId.Trim()) + "' WHERE " +
                           "(A.COMPANY_ID) IN (" + compId.Trim() + ") AND A.APPL_GS_CAT IN('S','G') AND\tA.STOCK_IND in \t(1,3)  AND A.INACTIVE_IND IS NULL AND (ISNULL(T.USER_PRIVLD_IND,0)=0 OR D.USER_ID='" + fnEscapeSql(UserId.Trim()) + "') ORDER BY A.STORE_NM ASC";
                }
                else
                {
                    MPSql = " SELECT   A.STORE_ID AS id, A.STORE_NM AS value From STR_STORE A INNER JOIN STR_CONTROL T ON T.COMPANY_ID=A.COMPANY_ID " +
                        " LEFT OUTER JOIN STR_PRIVLD D ON D.COMPANY_ID=A.COMPANY_ID AND D.APPL_STORE_ID=A.STORE_ID AND D.USER_ID='" + fnEscapeSql(UserId.Trim()) + "'  WHERE " +
                        "(A.COMPANY_ID) IN (" + compId.Trim() + ") and  A.INACTIVE_IND IS NULL AND (ISNULL(T.USER_PRIVLD_IND,0)=0 OR D.USER_ID='" + fnEscapeSql(UserId.Trim()) + "') AND A.STOCK_IND IN (1,3) ORDER BY A.STORE_NM ASC";
                }
                SportDt = objCon.GetDatatable(MPSql);
                strResJson = JsonConvert.SerializeObject(SportDt);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnStoredCCStock", null, null, null, null, null);
            }
            return strResJson;
        }
        //For load the store groups of the company
        private string fnGroup(Hashtable Param)
        {
            try
            {
                // Returns the company's store groups, trimmed, as id/value pairs sorted by group
                // name.
                MPSql = "SELECT  RTRIM(LTRIM(STR_GR_ID))AS id,  LTRIM(RTRIM(STR_GR_NM)) AS value " +
                    " FROM AASTRM0041 WHERE COMPANY_ID in ('" + fnEscapeSql(compId.Trim()) + "') ORDER BY STR_GR_NM ASC ";
                DataTable SportDt = objCon.GetDatatable(MPSql);
                strResJson = JsonConvert.SerializeObject(SportDt);
            }
            catch (Exception ex)
            {
                // Unlike most loaders, the log entry records only the method name.
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "fnGroup", null, null, null, null, null);
            }
            return strResJson;
        }
        //10.05.2019 for Load the Reoder group
        private string fnReorderGroup(Hashtable Param)
        {
            // Reads COMPID again and converts it to a quoted list, so one or several companies can
            // be queried; "C1" alone becomes "'C1'".
            compId = Param["COMPID"] != null ? Param["COMPID"].ToString().Trim() : "";
            if (compId != "")
            {
                string[] MasterDt = compId.Split(',');
                compId = "";
                if (MasterDt.Length > 0)
                {
                    for (int i = 0; i < MasterDt.Length; i++)
                    {
                        if (compId == "")
                            compId = "'" + fnEscapeSql(MasterDt[i]) + "'";
                        else
                            compId = compId + "," + "'" + fnEscapeSql(MasterDt[i]) + "'";
                    }
                }

            }
            try
            {
                // Lists reorder groups for every company in the quoted list, with no sorting
                // applied.
                MPSql = " SELECT REORDER_GR_ID as id, REORDER_GR_NM as value " +
                    " FROM AASTRM0101 WHERE COMPANY_ID in (" + compId.Trim() + ") ";
                DataTable SportDt = objCon.GetDatatable(MPSql);

                strResJson = JsonConvert.SerializeObject(SportDt);
            }
            catch (Exception ex)
            {
            }
            // The catch block is empty, so a failed query returns the previous strResJson value
            // without logging.
            return strResJson;
        }
        //27-08-2019 the product major group. 
        private string fnProductMajoreGrp(Hashtable Param)
        {
            // Both filters are optional comma lists; an empty value leaves its condition out of
            // the query entirely.
            string costGrId = Param["COST_GR_ID"] == null ? "" : Param["COST_GR_ID"].ToString().Trim();
            string storeId = Param["STORE_ID"] == null ? "" : Param["STORE_ID"].ToString().Trim();
            try
            {
                if (costGrId != "")
                {
                    // Each list is quoted item by item with quotes escaped, so "A,B" becomes
                    // "'A','B'" for use in an IN clause.
                    string[] MasterDt = (costGrId).Split(',');
                    if (MasterDt.Length > 0)
                    {
                        costGrId = "";
                        for (int i = 0; i < MasterDt.Length; i++)
                        {
                            if (costGrId == "")
                                costGrId = "'" + fnEscapeSql(MasterDt[i]) + "'";
                            else
                                costGrId = costGrId + "," + "'" + fnEscapeSql(MasterDt[i]) + "'";
                        }
                    }

                }
                if (storeId != "")
                {
                    string[] MasterDt = (storeId).Split(',');
                    if (MasterDt.Length > 0)
                    {
                        storeId = "";
                        for (int i = 0; i < MasterDt.Length; i++)
                        {
                            if (storeId == "")
                                storeId = "'" + fnEscapeSql(MasterDt[i]) + "'";
                            else
                                storeId = storeId + "," + "'" + fnEscapeSql(MasterDt[i]) + "'";
                        }
                    }

                }
                // Major groups are reached through product groups mapped to stores, so one major
                // group can appear once per store and product group; DISTINCT collapses these.
                // Unlike the store loaders, compId is used here as a single quoted value, not a
                // list.
                mSql = "SELECT DISTINCT MG.MAJ_GRP_ID as id,MG.MAJ_GRP_NM as value" +
                        " FROM MST_PROD_GROUP PG" +
                        "  INNER JOIN STR_STORE_PROD_GROUP b ON PG.COMPANY_ID=B.COMPANY_ID AND PG.PROD_GR_ID=B.APPL_PROD_GR_ID" +
                        "  INNER JOIN AAMSTM0061 MG ON PG.COMPANY_ID=MG.COMPANY_ID AND PG.MAJ_GRP_ID=MG.MAJ_GRP_ID" +
                        "  LEFT JOIN STR_STORE C ON C.COMPANY_ID=B.COMPANY_ID AND C.STORE_ID=B.STORE_ID" +
                        "  WHERE PG.COMPANY_ID IN ('" + fnEscapeSql(compId) + "') ";
                // STORE_ID narrows by the store-to-product-group mapping; COST_GR_ID narrows
                // through the left-joined store row, so when that filter is set rows without a
                // matching store drop out.
                if (storeId != "")
                    mSql = mSql + " AND B.STORE_ID IN (" + storeId + ") ";
                if (costGrId != "")
                    mSql = mSql + " AND C.COST_GR_ID IN  (" + costGrId + ") ";

                mSql += " ORDER BY MG.MAJ_GRP_NM ASC";

                // Result goes into returnjson, which the dispatcher returns after the switch.
                DataTable dt = objCon.GetDatatable(mSql);
                returnjson = JsonConvert.SerializeObject(dt);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnProductMajoreGrp", null, null, null, null, null);
            }
            return returnjson;
        }
        //12-09-2019 Load the tax list
        private string fnDynTax(Hashtable Param)
        {
            try
            {
                // Active, non-reserved taxes in display order: rows with T_IND unset first, then
                // B_IND set before unset, then by COMPUTE_SEQ_NO. The name is returned as
                // labelRight rather than value, matching what the client control expects.
                MPSql = " SELECT TAX_ID as id,TAX_NM as labelRight FROM PO_TAX WHERE COMPANY_ID='" + fnEscapeSql(compId.Trim()) + "' " +
                " AND ACT_IND IS NULL AND RESERVE_IND IS NULL ORDER BY ISNULL(T_IND\t,0), ISNULL(B_IND\t,0) DESC, COMPUTE_SEQ_NO ASC";
                DataTable SportDt = objCon.GetDatatable(MPSql);
                returnjson = JsonConvert.SerializeObject(SportDt);

            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "fnDynTax", null, null, null, null, null);
            }
            // On failure the error is logged under the name fnDynTax and the previous returnjson
            // value is returned.
            return returnjson;
        }
        #endregion
    }
}
