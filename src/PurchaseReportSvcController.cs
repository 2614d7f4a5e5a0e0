/*
 * Serves purchase and store report data through one POST action. GetMpJsonReq parses the JSON body
 * into a Hashtable, stores COMPID, REQTYPE, CONSTRING and USERID in fields, builds DBCon and
 * DBConTrn on the supplied connection string, and then dispatches on REQTYPE to one private
 * handler. Each handler reads its own keys from that Hashtable, assembles SQL Server query text,
 * passes it to objCon and returns the result as a Json.NET string; the report handlers also
 * reshape rows into new DataTables with header, separator and total rows. Handlers share fields
 * such as compId, PuSql, returnjson and strResJson, so a handler that rewrites compId or appends
 * to PuSql changes what later code in the same request sees. Exceptions inside handlers go to
 * clsDbLog.fnCreateLogtoDB, after which the handler returns whatever its result field already
 * held.
 */
using CommonFunction;
using MP_RPT_API.DAL;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Http;

namespace MP_RPT_API.Controllers
{
    /// <summary>
    /// Web API creates one controller instance per request, so the fields below live for a single
    /// call. GetMpJsonReq and the handlers use them as shared scratch space rather than passing
    /// values as parameters, which makes the order of assignments inside one request matter.
    /// </summary>
    public class PurchaseReportSvcController : ApiController
    {
        /// <summary>
        /// clsDbLog receives every caught handler exception, together with compId, UserId,
        /// connString, a module tag such as INV2 or PUV2 and a method label. Because compId is
        /// passed as it stands at that moment, handlers that rewrite compId log the rewritten,
        /// quoted form.
        /// </summary>
        CommonFunction.ClsDataBaseLog clsDbLog = new CommonFunction.ClsDataBaseLog();
        /// <summary>
        /// clsGMT provides the offset text stored in glbalTm for each request and, in
        /// fnGetDateFormat, the date expression strings that are spliced into that handler's SELECT
        /// list.
        /// </summary>
        CommonFunction.GreenwichMeanTime clsGMT = new CommonFunction.GreenwichMeanTime();
        /// <summary>
        /// objCon stays null until GetMpJsonReq builds it from CONSTRING. Every handler queries
        /// through it, so any new dispatch path must run after that assignment.
        /// </summary>
        DBCon objCon;
        /// <summary>
        /// objTrn starts with a default instance and is replaced in GetMpJsonReq by one built on
        /// the request connection string.
        /// </summary>
        DBConTrn objTrn = new DBConTrn();
        string ReqType = string.Empty;
        /// <summary>
        /// compId holds the trimmed COMPID text set by GetMpJsonReq. fnGetDateFormat,
        /// fnProductSubGrpLoad and fnProductGrpLoad overwrite it with a quoted, comma-separated
        /// list, so any code that runs after them in the same request, including the error-log
        /// calls, sees the quoted form instead of the raw id.
        /// </summary>
        string compId = string.Empty;
        /// <summary>
        /// UserId is spliced into privilege and company queries exactly as sent, after trimming in
        /// GetMpJsonReq.
        /// </summary>
        string UserId = string.Empty;
        /// <summary>
        /// connString comes straight from the request body and is used both for the database
        /// objects and for error logging.
        /// </summary>
        string connString = string.Empty;
        /// <summary>
        /// returnjson is what GetMpJsonReq returns for every case except GET_PROPERTYLOAD, and
        /// several handlers also return it. It starts empty for each request, so an unmatched
        /// REQTYPE, or a handler that fails before assigning it, yields an empty string.
        /// </summary>
        string returnjson = string.Empty;
        /// <summary>
        /// PuSql and mSql carry query text while it is built. fnSupplierwisePOStsReport appends to
        /// PuSql with += instead of assigning it, so it depends on PuSql still being empty when
        /// that method starts.
        /// </summary>
        string PuSql = string.Empty;
        /// <summary>
        /// strResJson is the result field for the remaining handlers. On a caught exception they
        /// return it unchanged, which for a fresh request is the empty initial value.
        /// </summary>
        string strResJson = string.Empty;
        /// <summary>
        /// glbalTm is the offset text read once per request in GetMpJsonReq. fnCurrentDate places
        /// it inside SWITCHOFFSET and falls back to GETDATE when it is empty.
        /// </summary>
        string glbalTm = string.Empty;
        string Error = "";
        string mSql = "";
        string StrQuery = "";
        /// <summary>
        /// GMTCurDt and GMTCurDt1 receive SQL date expressions in fnGetDateFormat, which splices
        /// them into its SELECT list, so they hold query text rather than finished dates.
        /// </summary>
        string GMTCurDt = "", GMTCurDt1 = "", GMTCurTmHHMM = "", GMTCurTmHHMMSS = "", GMTCurDtTm = "", GMTCurDateTime = "", GMTCurDtTm1 = "";
        /// <summary>
        /// CurDts and CurDts1 hold SQL expressions, not values: fnCurrentDate builds them as
        /// CONVERT calls so the database computes the date in styles 111 and 103.
        /// </summary>
        string CurDts = "";
        string CurDts1 = "";
        string GmtCurrentDT = "";
        /// <summary>
        /// The company display settings are loaded from MST_COMPANY by fnSupplierwisePOStsReport.
        /// Only VAL_DECIM_LIMIT is copied into that report's output rows.
        /// </summary>
        string CURRENCY_FORMAT = "";
        string CURRENCY_DELIMIT = "";
        string CurrFmt = "";
        /// <summary>
        /// VAL_DECIM_LIMIT stays 0 when no company row is found or the row's VAL_DECIM_LIMIT is
        /// empty, because it is parsed only when text is present.
        /// </summary>
        int VAL_DECIM_LIMIT = 0;

        /// <summary>
        /// Returns a constant message without reading the request, the fields or the database.
        /// </summary>
        public string get()
        {
            string StrResult = "Master API Loading....";
            return StrResult;
        }
        /// <summary>
        /// This is the single POST entry point. REQTYPE chooses the handler, and every result is
        /// JSON text. The body must be a flat JSON object whose keys are the parameter names.
        /// Hashtable lookups are case-sensitive, so COMPID and compId are different keys, and
        /// handlers that read COMP_ID, compId or PrdGrpID need exactly those spellings from the
        /// client.
        /// </summary>
        [System.Web.Http.HttpPost]
        public string GetMpJsonReq([FromBody] Object json)
        {
            // The body is bound as object, and its ToString must produce JSON text, which is
            // parsed again into a Hashtable of top-level keys and values.
            Hashtable Param = JsonConvert.DeserializeObject<Hashtable>(json.ToString());
            // The keys are copied into a list first because assigning into the Hashtable while
            // enumerating it would invalidate the enumerator and throw.
            List<string> TstLst = new List<string>();
            foreach (DictionaryEntry rec in Param)
                TstLst.Add(rec.Key.ToString());
            foreach (string StrLstRec in TstLst)
            {
                // JSON nulls become empty strings here. Later "Param[key] != null" checks are
                // therefore true for every key that was present, and only keys missing from the
                // body still read as null and take the defaults.
                if (Param[StrLstRec] == null) Param[StrLstRec] = "";
            }

            // Each of these four fields keeps its empty default when its key is absent. An absent
            // REQTYPE therefore leaves ReqType empty and routes to the case "" branch below, and
            // an absent CONSTRING gives the connection objects an empty string.
            if (Param["COMPID"] != null) compId = Param["COMPID"].ToString().Trim();
            if (Param["REQTYPE"] != null) ReqType = Param["REQTYPE"].ToString().Trim();
            if (Param["CONSTRING"] != null) connString = Param["CONSTRING"].ToString().Trim();
            if (Param["USERID"] != null) UserId = Param["USERID"].ToString().Trim();
            // Both connection objects are built before the switch, so every handler can rely on
            // objCon regardless of which REQTYPE was sent.
            objCon = new DBCon(connString);
            objTrn = new DBConTrn(connString);
            // The offset text is fetched for every request, even for handlers that never use it.
            // Only fnCurrentDate and fnGetDateFormat read glbalTm.
            glbalTm = clsGMT.fnGetGMTTime(compId.Trim(), connString, "1");
            // Matching is exact and case-sensitive. A REQTYPE with no matching case leaves
            // returnjson empty, so the action returns an empty string. GETPOTYPE and GET_POTYPE
            // are separate cases that lead to fnPoType and fnLoadPoType.
            switch (ReqType)
            {
                // GET_PROPERTYLOAD returns the handler's value directly. All other cases store
                // their result in returnjson and return it after the switch.
                case "GET_PROPERTYLOAD":
                    return PrcfnPropertyLoad(Param);
                case "GET_CURRENTDT":
                    returnjson = fnCurrentDate(Param);
                    break;
                case "GET_POCONTROL":
                    returnjson = fnPocontrolInd(Param);
                    break;
                case "GETPOTYPE":
                    returnjson = fnPoType(Param);
                    break;
                case "GETMSTUNIT":
                    returnjson = fnMstUnitList(Param);
                    break;
                case "GETPOCATEGORY":
                    returnjson = fnPoCategory(Param);
                    break;
                case "GETSTOREID":
                    returnjson = fnStoreIdLst(Param);
                    break;
                case "GET_DEFDATEFORMAT":
                    returnjson = fnGetDefDateFormat(Param);
                    break;
                case "GET_POTYPE":
                    returnjson = fnLoadPoType(Param);
                    break;
                case "GET_LOADPRODGRP":
                    returnjson = fnProductGrpLoad(Param);
                    break;
                case "GET_LOADPRODNM":
                    returnjson = fnProductLoad(Param);
                    break;
                case "GET_LOADPRODSUBGRP":
                    returnjson = fnProductSubGrpLoad(Param);
                    break;
               case "GET_POTYPE_INDLOAD":
                    returnjson = fnPoType_IND_LOAD(Param);
                    break;
                case "GET_SUPPLIERLOAD":
                    returnjson = fnSupplierLoad(Param);
                    break;
                case "GET_FNPRODUCTSEARCH":
                    returnjson = fnProductSearch(Param);
                    break;
                case "GET_PRODUCT":
                    returnjson = fnProduct(Param);
                    break;
                case "GET_SUPPLIERPOITEMQERY":
                    returnjson = fnGetSupplierPoItemrate(Param);
                    break;
                case "GET_PUSUPPLIERWISE":
                    returnjson = fnSupplierwisePOStsReport(Param);
                    break;
                case "GET_LOADREQSITION":
                    returnjson = LoadRequsitionGrd(Param);
                    break;
                case "GET_LOADSUPPLIERGRD":
                    returnjson = fnSuprateAgrmentLoad(Param);
                    break;
                case "GET_ITEMWISE_PURCHASE_REQUEST":
                    returnjson = fnItemWisePurchaseRequest(Param);
                    break;
                case "GET_MSTFORMAT":
                    returnjson = fnGetDateFormat(Param);
                    break;
                case "GET_FNMULPROPERTY":
                    returnjson = fnMulProperty(Param);
                    break;
                case "GET_METERIALSTORE":
                    returnjson = fnGetStoreMeterialreqRes(Param);
                    break;
                case "GET_STOREID":
                    returnjson = fnStoredCC(Param);
                    break;
                case "GET_HIDEGRDCOLUMN":
                    returnjson = fnGetHideGrdColumn(Param);
                    break;
                case "GET_POITEMRATE_VARIANCE":
                    returnjson = fnGetPoItemRateVariance(Param);
                    break;
                case "GET_SUPPLIERLOADS":
                    returnjson = fnSupplierSearch(Param);
                    break;
                // An empty or missing REQTYPE runs the supplier-wise PO report, whose variant is
                // chosen by the chkPoValue key.
                case "":
                    returnjson = fnSupplierwisePOStsReportcall(Param);
                    break;

            }
            return returnjson;
        }
        /// <summary>
        /// Returns one page of saleable products (SALE_IND 2 and NA1 null) as id/value pairs for a
        /// lookup, filtered by a code prefix and by name. compId is placed inside one pair of
        /// quotes, so only a single company id can match here; fnProductSearch splits COMPID into a
        /// quoted list instead.
        /// </summary>
        private string fnSupplierSearch(Hashtable Param)
        {
            string SortColumn = Param["SORTBY"] != null ? Param["SORTBY"].ToString().Trim() : "";
            string SortType = Param["DIR"] != null ? Param["DIR"].ToString().Trim() : "";
            string SearchMode = Param["BEGIN_SRCH"] != null ? Param["BEGIN_SRCH"].ToString().Trim() : "";
            // PAGE_NO and TOP default to 0 when absent. A present but non-numeric value makes
            // Convert throw before the try block, so the exception is not logged here and leaves
            // the action.
            int intPageNo = Param["PAGE_NO"] == null ? 0 : Convert.ToInt32(Param["PAGE_NO"].ToString().Trim());
            long intTop = Param["TOP"] == null ? 0 : Convert.ToInt64(Param["TOP"].ToString().Trim());
            string ProductName = Param["PRODNM"] != null ? Param["PRODNM"].ToString().Trim() : "";
            string ProductCode = Param["PRODID"] != null ? Param["PRODID"].ToString().Trim() : "";
            try
            {
                // CONCAT treats a NULL PROD_NM2 as empty, so such a product's name ends with a
                // single trailing space. The combined name is returned both as value and as
                // PROD_NM, the alias used by the default sort.
                mSql = " select prod_id as id ,CONCAT(LTRIM(RTRIM(PROD_NM1)),' ',LTRIM(RTRIM(PROD_NM2))) AS value, CONCAT(LTRIM(RTRIM(PROD_NM1)),' ',LTRIM(RTRIM(PROD_NM2))) AS PROD_NM from MST_PROD  where company_id IN ('"+ compId.Trim() + "') AND SALE_IND = 2 AND  (NA1 IS NULL)";
                if (ProductCode != "")
                {
                    // The code filter is a prefix match: PRODID AB matches AB1 and ABC but not
                    // XAB.
                    mSql = mSql + " AND ISNULL(PROD_ID,'') like '" + ProductCode + "%'";
                }
                if (ProductName != "")
                {
                    // BEGIN_SRCH "1" anchors the name text at the start of the combined name. Any
                    // other value, including empty, matches the text anywhere in the name.
                    if (SearchMode == "1")
                        mSql = mSql + " AND RTRIM(ISNULL(PROD_NM1,'')) + ' ' + RTRIM(ISNULL(PROD_NM2,'')) like '" + ProductName + "%'";
                    else
                        mSql = mSql + " AND RTRIM(ISNULL(PROD_NM1,'')) + ' ' + RTRIM(ISNULL(PROD_NM2,'')) like '%" + ProductName + "%'";
                }
                // A SORTBY value is used verbatim as the ORDER BY expression, with DIR appended.
                // It must name a column or alias of this SELECT, such as id, value or PROD_NM, and
                // DIR must be empty, ASC or DESC.
                if (SortColumn == "")
                    mSql += " ORDER BY PROD_NM ASC ";
                else
                    mSql += " ORDER BY " + SortColumn + "  " + SortType;
                // OFFSET is page number times page size: PAGE_NO 2 with TOP 20 skips 40 rows and
                // returns rows 41 to 60. SQL Server requires a positive FETCH count, so an absent
                // TOP, which becomes 0, makes the query fail, and the catch returns strResJson
                // unchanged.
                mSql += " OFFSET " + (intPageNo * intTop) + " ROWS FETCH NEXT " + intTop + " ROWS ONLY";
                DataTable dt1 = objCon.GetDatatable(mSql);
                strResJson = JsonConvert.SerializeObject(dt1);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnProductSearch", null, null, null, null, null);
            }
            return strResJson;
        }
        /// <summary>
        /// Name lookup for saleable products across one or more companies. The key is ProdNM with
        /// exactly that casing, the text is matched anywhere in the combined trimmed name, and the
        /// results are sorted by PROD_NM1.
        /// </summary>
        private string fnProduct(Hashtable Param)
        {
            string ProdNM = Param["ProdNM"] != null ? Param["ProdNM"].ToString().Trim() : "";
            string strCompId = Param["COMPID"] != null ? Param["COMPID"].ToString().Trim() : "";
            if (strCompId != "")
            {
                // COMPID "C1,C2" becomes 'C1','C2' for the IN list. An empty COMPID stays empty
                // and produces IN(), which SQL Server rejects, so the catch logs the error and the
                // method returns strResJson as it was.
                string[] strarray = strCompId.Split(',');
                strCompId = "";
                if (strarray.Length > 0)
                {
                    for (int i = 0; i < strarray.Length; i++)
                    {
                        if (strCompId == "")
                            strCompId = "'" + strarray[i] + "'";
                        else
                            strCompId = strCompId + ",'" + strarray[i] + "'";
                    }
                }
            }
            try
            {
                // id carries PROD_ID, while value and the alias PROD_NM2 both carry the combined
                // trimmed name.
                PuSql = " SELECT PROD_ID AS id ,CONCAT(LTRIM(RTRIM(PROD_NM1)),' ',LTRIM(RTRIM(PROD_NM2))) AS value,CONCAT(LTRIM(RTRIM(PROD_NM1)),' ',LTRIM(RTRIM(PROD_NM2))) AS PROD_NM2 from MST_PROD  where company_id in("+ strCompId.Trim() + ")"; 
                PuSql = PuSql + " AND SALE_IND = 2  AND CONCAT(LTRIM(RTRIM(PROD_NM1)),' ',LTRIM(RTRIM(PROD_NM2))) LIKE '%" + ProdNM + "%' ORDER BY PROD_NM1 ASC ";
                DataTable dt1 = objCon.GetDatatable(PuSql);
                strResJson = JsonConvert.SerializeObject(dt1);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnProduct", null, null, null, null, null);
            }
            return strResJson;
        }
        /// <summary>
        /// Supplier lookup: returns parties of type S in the requested companies whose PARTY_NM
        /// contains the request's PARTY_NM text, as trimmed id/value pairs.
        /// </summary>
        private string fnGetSupplierPoItemrate(Hashtable Param)
        {
            string strCompId = Param["COMPID"] == null ? "" : Param["COMPID"].ToString().Trim();
            string Supplier = Param["PARTY_NM"] == null ? "" : Param["PARTY_NM"].ToString().Trim();
            string strCompanyID = "";
            // The non-empty check reads the request's COMPID, but the split uses the compId field,
            // which GetMpJsonReq filled from the same key. Both hold the same trimmed text at this
            // point.
            if (strCompId != "")
            {
                string[] strarray = compId.Split(',');
                strCompId = "";
                if (strarray.Length > 0)
                {
                    for (int i = 0; i < strarray.Length; i++)
                    {
                        if (strarray.Length > 1)
                        {
                            strCompanyID = "1";
                        }
                        if (strCompId == "")
                            strCompId = "'" + strarray[i] + "'";
                        else
                            strCompId = strCompId + ",'" + strarray[i] + "'";
                    }
                }
            }
            try
            {
                // An empty PARTY_NM gives LIKE '%%', which matches every supplier with a non-NULL
                // name. An empty COMPID leaves IN () in the query, which SQL Server rejects.
                mSql = "SELECT RTRIM(PARTY_ID) AS id , RTRIM(PARTY_NM) AS value FROM MST_PARTY WHERE PARTY_TY_ID = 'S' AND COMPANY_ID in (" + strCompId + ") AND PARTY_NM LIKE '%" + Supplier + "%'";
                DataTable dt1 = objCon.GetDatatable(mSql);
                strResJson = JsonConvert.SerializeObject(dt1);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialAnalysisController.fnGetSupplier", null, null, null, null, null);
            }
            return strResJson;
        }
        /// <summary>
        /// Builds a PO line listing ordered by company, item and PO date. It inserts a blank row
        /// between items, a Property.Total row per company when several companies were requested,
        /// and a closing Gr.Total of PROD_VAL. Filter lists arrive comma-separated and become
        /// quoted IN lists. The supplier and item filters compare names (PARTY_NM, PROD_NM1), not
        /// ids.
        /// </summary>
        private string fnGetPoItemRateVariance(Hashtable Param)
        {
            string strCompId = Param["COMPID"] == null ? "" : Param["COMPID"].ToString().Trim();
            // FROM_DT and TO_DT must be day-first slash dates. DateConvertion throws on an empty
            // value, so without both dates the query never runs and the catch only logs the error.
            string FromDt = Param["FROM_DT"] == null ? "" : Param["FROM_DT"].ToString().Trim();
            string ToDt = Param["TO_DT"] == null ? "" : Param["TO_DT"].ToString().Trim();
            string Store_Sub_Group = Param["STORESUBGRP"] == null ? "" : Param["STORESUBGRP"].ToString().Trim();
            string Group_ID = Param["GROUP"] == null ? "" : Param["GROUP"].ToString().Trim();
            string SupplierID = Param["SUPPLIER"] == null ? "" : Param["SUPPLIER"].ToString().Trim();
            string Item_id = Param["ITEM"] == null ? "" : Param["ITEM"].ToString().Trim();
            DataTable dt = new DataTable();
            string strCompanyID = "";
            if (strCompId != "")
            {
                string[] strarray = strCompId.Split(',');
                strCompId = "";
                if (strarray.Length > 0)
                {
                    for (int i = 0; i < strarray.Length; i++)
                    {
                        // strCompanyID becomes "1" when more than one company id is sent. It turns
                        // on the per-company Property.Total rows in the loop below.
                        if (strarray.Length > 1)
                        {
                            strCompanyID = "1";
                        }
                        if (strCompId == "")
                            strCompId = "'" + strarray[i] + "'";
                        else
                            strCompId = strCompId + ",'" + strarray[i] + "'";
                    }
                }
            }
            // Group ids "G1,G2" become 'G1','G2'; the same quoting is applied to suppliers and
            // items further down.
            if (Group_ID != "")
            {
                string[] strarray = Group_ID.Split(',');
                Group_ID = "";
                if (strarray.Length > 0)
                {
                    for (int i = 0; i < strarray.Length; i++)
                    {
                        if (Group_ID == "")
                            Group_ID = "'" + strarray[i] + "'";
                        else
                            Group_ID = Group_ID + ",'" + strarray[i] + "'";
                    }
                }
            }
            // Subgroup entries come in the SUBGROUP-GROUP form that fnProductSubGrpLoad returns as
            // id. Only the part before the first '-' is kept, so "S1-G1,S2-G1" yields 'S1','S2',
            // and the group half is ignored.
            if (Store_Sub_Group != "")
            {
                string[] strarray = Store_Sub_Group.Split(',');
                Store_Sub_Group = "";
                if (strarray.Length > 0)
                {
                    for (int i = 0; i < strarray.Length; i++)
                    {
                        if (Store_Sub_Group == "")
                            Store_Sub_Group = "'" + strarray[i].Split('-')[0] + "'";
                        else
                            Store_Sub_Group = Store_Sub_Group + ",'" + strarray[i].Split('-')[0] + "'";
                    }
                }
            }
            // Supplier entries are quoted as sent and later compared with F.PARTY_NM, so the
            // client must send supplier names here, not party ids.
            if (SupplierID != "")
            {
                string[] strarray = SupplierID.Split(',');
                SupplierID = "";
                if (strarray.Length > 0)
                {
                    for (int i = 0; i < strarray.Length; i++)
                    {
                        if (SupplierID == "")
                            SupplierID = "'" + strarray[i] + "'";
                        else
                            SupplierID = SupplierID + ",'" + strarray[i] + "'";
                    }
                }
            }
            // Item entries are compared with C.PROD_NM1 only, so they must be the first name part
            // exactly, not the combined name or the product id.
            if (Item_id != "")
            {
                string[] strarray = Item_id.Split(',');
                Item_id = "";
                if (strarray.Length > 0)
                {
                    for (int i = 0; i < strarray.Length; i++)
                    {
                        if (Item_id == "")
                            Item_id = "'" + strarray[i] + "'";
                        else
                            Item_id = Item_id + ",'" + strarray[i] + "'";
                    }
                }
            }

            DataTable Str_dt = new DataTable();
            // Every column is added without a type, so each is a string column. Numbers assigned
            // later, such as the divided TOT_PO_UNIT or the PROD_VAL totals, are stored in their
            // text form.
            dt.Columns.Add("COMPANY_NM");
            dt.Columns.Add("COMPANY_ID");
            dt.Columns.Add("DISP_SR_NO");
            dt.Columns.Add("PO_DT");
            dt.Columns.Add("CURRENCY_ID");
            dt.Columns.Add("CENTRL_PO_DT");
            dt.Columns.Add("INP_ITEM_CAT");
            dt.Columns.Add("S_ITEM_NM");
            dt.Columns.Add("ITEMNAME");
            dt.Columns.Add("UOM_ID");
            dt.Columns.Add("TOT_PO_UNIT");
            dt.Columns.Add("UOM_CONV_FACTOR_BASE");
            dt.Columns.Add("TOT_PO_RECPT_UNIT");
            dt.Columns.Add("VALUEBASIS");
            dt.Columns.Add("PROD_ID");
            dt.Columns.Add("STATUS_IND");
            dt.Columns.Add("RATE");
            dt.Columns.Add("GRNNOS");
            dt.Columns.Add("PRNNOS");
            dt.Columns.Add("PO_STATUS");
            dt.Columns.Add("PO_ITM_STATUS");
            dt.Columns.Add("BALANCE_UNIT");
            dt.Columns.Add("CATEGORY");
            dt.Columns.Add("PROD_NM1");
            dt.Columns.Add("CURRENCY_NM");
            dt.Columns.Add("PROD_GR_NM");
            dt.Columns.Add("VAL_DECIM_LIMIT");
            dt.Columns.Add("PROD_VAL");
            dt.Columns.Add("PARTY_NM");
            dt.Columns.Add("PRODIDPRODCATNM");
            dt.Columns.Add("PO_TY_NM");
            // TotProd_val accumulates per company and GrandAmount over the whole report.
            // CompanyNameCol and ProdNameCole1 remember the previous row's company and item so the
            // loop can detect where groups change.
            string strProdClr = "";
            double PoUnits = 0;
            DataTable StoreNM_DT = null;
            string Ixstatus = "";
            string MinorGrpCol = "";
            string MajorGrpCol = "";
            double TotPoUnit = 0;
            double UomConFactor = 0;
            double TotPoreceUnit = 0;
            double BalUnit = 0;
            string mNarrationFlg = "";
            string strbalunit = "";
            double clspoUnit = 0;
            double GrandAmount = 0;
            string CompanyName = "";
            string CompanyNameCol = "";
            string ProdNameCole1 = "";
            string ProdName1 = "";
            double Prod_val = 0; double TotProd_val = 0; double GrandTotProd_val = 0;
            DataRow Row = null;

            try
            {
                // PO_DT is returned as dd/mm/yyyy text through CONVERT style 103. PRODIDPRODCATNM
                // gives the product id for ordinary lines and the category name for lines whose
                // INP_ITEM_CAT is set.
                PuSql = "SELECT C1.COMPANY_ID,C1.COMPANY_NM, C.PROD_NM1,B.PROD_VAL,A.DISP_SR_NO,CONVERT(VARCHAR(10), A.PO_DT,103) AS PO_DT,";
                PuSql = PuSql + "A.CURRENCY_ID,A.PO_TRN_UID,E.DISP_SR_NO AS CENTRLPO_NO,E.PO_DT AS CENTRL_PO_DT,G.PROD_ID,PG.PROD_GR_NM,C.PROD_NM2,";
                PuSql = PuSql + "B.INP_ITEM_CAT, B.S_ITEM_NM,B.PROD_CAT_ID,IIF(ISNULL(b.INP_ITEM_CAT,0)=0,b.PROD_ID,d.PROD_CAT_NM) AS PRODIDPRODCATNM, ";
                PuSql = PuSql + "UM.UOM_NM as UOM_ID,ISNULL(b.TOT_PO_RECPT_UNIT,0) as  TOT_PO_RECPT_UNIT,b.TOT_PO_UNIT,B.UOM_CONV_FACTOR_BASE,B.TOT_PO_RECPT_UNIT, ";
                // VALUE_BASIS codes Q and F become QTY and FIXED. Any other code, including NULL,
                // gives a NULL VALUEBASIS, which the loop leaves undivided.
                PuSql = PuSql + "CASE ISNULL(b.VALUE_BASIS,'') WHEN 'Q' THEN 'QTY' ";
                PuSql = PuSql + " WHEN 'F' THEN 'FIXED' ";
                PuSql = PuSql + " END as VALUEBASIS, ";
                PuSql = PuSql + " B.STATUS_IND,B.RATE,F.PARTY_NM, ";
                PuSql = PuSql + " B.STATUS_IND, ";
                // GRN and PR numbers come from the scalar functions PO_FN_GET_POITEMGRNOS_A and
                // PO_FN_GET_POITEMPRNOS_A, which are evaluated for every returned line.
                PuSql = PuSql + " DBO.PO_FN_GET_POITEMGRNOS_A (B.PO_PROD_UID) AS GRNNOS, ";
                PuSql = PuSql + " PT.PO_TY_NM, ";
                PuSql = PuSql + " DBO.PO_FN_GET_POITEMPRNOS_A (B.PO_PROD_UID) AS PRNNOS, ";
                // Each status function's text is cut into a label, its left 20 characters, and the
                // right 10 characters used for the ...CLR columns.
                PuSql = PuSql + " LEFT(DBO.PO_FN_ITEMSTATUS_TXT(B.STATUS_IND,'PO',B.HLD_IND,B.RET_IND),20) AS PO_STATUS,";
                PuSql = PuSql + "LEFT(DBO.PO_FN_ITEMSTATUS_TXT(A.STATUS_IND,'PO',A.HLD_IND,A.RET_IND),20)   AS LINESTATUS,  ";
                PuSql = PuSql + " RIGHT(DBO.PO_FN_ITEMSTATUS_TXT(A.STATUS_IND,'PO',A.HLD_IND,A.RET_IND),10) AS LINESTSCLR,   ";
                PuSql = PuSql + " LEFT(DBO.PO_FN_STATUS_TXT(A.STATUS_IND,'PO',A.HLD_IND,A.RET_IND),20) AS STATUS1,    ";
                PuSql = PuSql + " RIGHT(DBO.PO_FN_STATUS_TXT(A.STATUS_IND,'PO',A.HLD_IND,A.RET_IND),10) 	AS PRSTATUSCLR ";
                PuSql = PuSql + ", LEFT(DBO.PO_FN_ITEMSTATUS_TXT(B.STATUS_IND,'PO',B.HLD_IND,B.RET_IND),20) AS PO_ITM_STATUS  ";
                PuSql = PuSql + ", 	CASE WHEN B.INP_ITEM_CAT='2'THEN D.PROD_CAT_NM ELSE '' END  AS X_PROD_CAT_NM ";
                PuSql = PuSql + ",UM.VAL_DECIM_LIMIT";
                // PO_PO A is the header and PO_PO_PROD B its lines, joined on company, unit, PO
                // type and PO number. E is the optional parent PO, reached through K_PO_TRN_UID.
                PuSql = PuSql + "	FROM PO_PO A";
                PuSql = PuSql + "	INNER JOIN  PO_PO_PROD B ON A.COMPANY_ID =B.COMPANY_ID AND A.UNIT_ID=B.UNIT_ID AND A.PO_TY_ID=B.PO_TY_ID AND A.PO_NO=B.PO_NO ";
                PuSql = PuSql + "	 LEFT OUTER JOIN MST_PROD C ON B.COMPANY_ID=C.COMPANY_ID AND B.PROD_ID=C.PROD_ID LEFT OUTER JOIN  MST_PROD_CATEGORY D ON B.COMPANY_ID=D.COMPANY_ID ";
                PuSql = PuSql + "	 AND B.PROD_CAT_ID=D.PROD_CAT_ID LEFT JOIN PO_PO E ON A.COMPANY_ID=E.COMPANY_ID ";
                PuSql = PuSql + "	 AND A.K_PO_TRN_UID=E.PO_TRN_UID ";
                PuSql = PuSql + "	 LEFT OUTER JOIN MST_PARTY F ON A.COMPANY_ID=F.COMPANY_ID AND A.VEND_ID=F.PARTY_ID  AND  F.PARTY_TY_ID='S' ";
                // G repeats the product join made by C; the loop takes PROD_ID from G and the
                // names from C.
                PuSql = PuSql + " LEFT OUTER JOIN MST_PROD G ON G.COMPANY_ID=B.COMPANY_ID AND G.PROD_ID=B.PROD_ID  AND G.PROD_ID=B.PROD_ID ";
                PuSql = PuSql + "	 LEFT OUTER JOIN MST_PROD_GROUP PG ON PG.COMPANY_ID=C.COMPANY_ID AND PG.PROD_GR_ID=C.PROD_GR_ID ";
                PuSql = PuSql + "	LEFT JOIN MST_PROD_SUBGROUP SG ON SG.COMPANY_ID=c.COMPANY_ID ";
                PuSql = PuSql + " AND  SG.PROD_GR_ID=PG.PROD_GR_ID AND SG.PROD_SUB_GR_ID=c.PROD_SUB_GR_ID";
                // MST_UOM is joined only when the line UOM equals the product's own UOM, so
                // VAL_DECIM_LIMIT is NULL for lines bought in any other unit.
                PuSql = PuSql + " LEFT JOIN MST_UOM UM ON UM.UOM_ID=G.PROD_UOM";
                PuSql = PuSql + " AND UM.UOM_ID=B.UOM_ID ";


                // The inner joins to MST_COMPANY and PO_TYPE drop lines whose company or PO type
                // has no master row.
                PuSql = PuSql + "  INNER JOIN MST_COMPANY C1 ON C1.COMPANY_ID=A.COMPANY_ID";
                PuSql = PuSql + "	  INNER JOIN PO_TYPE PT ON PT.COMPANY_ID=A.COMPANY_ID";
                PuSql = PuSql + "	 AND PT.PO_TY_ID =A.PO_TY_ID";


                PuSql = PuSql + "	  WHERE A.COMPANY_ID in(" + strCompId.Trim() + ") AND B.TOT_PO_UNIT<>0";

                if (Group_ID != "")
                {
                    PuSql = PuSql + " AND PG.PROD_GR_ID IN(" + Group_ID.Trim() + ") ";
                }
                if (Store_Sub_Group != "")
                {
                    PuSql = PuSql + " AND SG.PROD_SUB_GR_ID IN(" + Store_Sub_Group.Trim() + ") ";
                }
                // F is an outer join, but this IN condition on F.PARTY_NM drops every line whose
                // supplier has no matching party row.
                if (SupplierID != "")
                {
                    PuSql = PuSql + " AND F.PARTY_NM IN(" + SupplierID.Trim() + ")";
                }
                if (Item_id != "")
                {
                    PuSql = PuSql + " AND C.PROD_NM1 IN(" + Item_id.Trim() + ")";
                }
                // Both ends are converted from dd/MM/yyyy to MM/dd/yyyy text, and BETWEEN includes
                // both end values.
                PuSql = PuSql + " AND A.PO_DT BETWEEN '" + DateConvertion(FromDt) + "' AND '" + DateConvertion(ToDt) + "'";
                PuSql += " ORDER BY  C1.COMPANY_NM,C.PROD_NM1,A.PO_DT ";
                // PO_DT holds one row per PO line in company, item and date order. The grouping in
                // the loop depends on that order, because each row is compared only with the row
                // before it.
                DataTable PO_DT = objCon.GetDatatable(PuSql);
                PuSql = "SELECT PROD_CAT_ID,PROD_CAT_NM FROM MST_PROD_CATEGORY WHERE COMPANY_ID in (" + strCompId.Trim() + ")";
                DataTable Category_DT = objCon.GetDatatable(PuSql);
                PuSql = "SELECT STORE_ID,STORE_NM FROM STR_STORE WHERE COMPANY_ID in (" + strCompId.Trim() + ")";
                DataTable StoreNM = objCon.GetDatatable(PuSql);
                PuSql = "SELECT CURRENCY_ID,CURRENCY_NM FROM MST_CURRENCY";
                DataTable currency_DT = objCon.GetDatatable(PuSql);
                // The loop walks the lines in query order and writes group rows when the company
                // or item changes. Example with companies X and Y, where X has items P and Q: P
                // lines, a blank row, Q lines, Property.Total for X, Y lines, Property.Total for
                // Y, then Gr.Total.
                foreach (DataRow dr in PO_DT.Rows)
                {
                    Row = dt.NewRow();
                    ProdName1 = dr["PROD_NM1"].ToString().Trim();
                    CompanyName = dr["COMPANY_NM"].ToString().Trim();
                    // A company change is detected only after the first row. It clears the item
                    // memory so no blank item separator is added at that boundary. With several
                    // companies, it first writes the previous company's Property.Total from
                    // TotProd_val and restarts that sum.
                    if (CompanyName != CompanyNameCol && CompanyNameCol != "")
                    {
                        Row = dt.NewRow();
                        GrandTotProd_val = 0;
                        ProdNameCole1 = "";
                        if (strCompanyID == "1")
                        {
                            Row["UOM_ID"] = "Property.Total";
                            Row["PROD_VAL"] = TotProd_val;
                            dt.Rows.Add(Row);
                            Row = dt.NewRow();
                            TotProd_val = 0;
                        }
                    }
                    // When the item changes within the same company, the still-empty Row is added
                    // as a blank separator, and a fresh row is started for the new item.
                    if (ProdName1 != ProdNameCole1 && ProdNameCole1 != "")
                    {
                        dt.Rows.Add(Row);
                        Row = dt.NewRow();
                        GrandTotProd_val = 0;
                    }
                    // The fields are copied as trimmed text. TOT_PO_UNIT and PROD_NM1 may be
                    // replaced further down according to value basis and item category.
                    Row["COMPANY_NM"] = dr["COMPANY_NM"].ToString().Trim();
                    Row["COMPANY_ID"] = dr["COMPANY_ID"].ToString().Trim();
                    Row["DISP_SR_NO"] = dr["DISP_SR_NO"].ToString().Trim();
                    Row["PO_DT"] = dr["PO_DT"].ToString().Trim();
                    Row["CURRENCY_ID"] = dr["CURRENCY_ID"].ToString().Trim();
                    Row["CENTRL_PO_DT"] = dr["CENTRL_PO_DT"].ToString().Trim();
                    Row["PROD_GR_NM"] = dr["PROD_GR_NM"].ToString().Trim();
                    Row["INP_ITEM_CAT"] = dr["INP_ITEM_CAT"].ToString().Trim();
                    Row["S_ITEM_NM"] = dr["S_ITEM_NM"].ToString().Trim();
                    Row["UOM_ID"] = dr["UOM_ID"].ToString().Trim();
                    Row["TOT_PO_UNIT"] = dr["TOT_PO_UNIT"].ToString().Trim();
                    
                    Row["UOM_CONV_FACTOR_BASE"] = dr["UOM_CONV_FACTOR_BASE"].ToString().Trim();
                    Row["TOT_PO_RECPT_UNIT"] = dr["TOT_PO_RECPT_UNIT"].ToString().Trim();
                    TotPoreceUnit = Convert.ToDouble(dr["TOT_PO_RECPT_UNIT"].ToString().Trim());
                    TotPoUnit = Convert.ToDouble(dr["TOT_PO_UNIT"]);
                    Row["VALUEBASIS"] = dr["VALUEBASIS"].ToString().Trim();
                    Row["PROD_ID"] = dr["PROD_ID"].ToString().Trim();
                    Row["STATUS_IND"] = dr["STATUS_IND"].ToString().Trim();
                    Row["RATE"] = dr["RATE"].ToString().Trim();
                    Row["GRNNOS"] = dr["GRNNOS"].ToString().Trim();
                    Row["PRNNOS"] = dr["PRNNOS"].ToString().Trim();
                    Row["PO_STATUS"] = dr["PO_STATUS"].ToString().Trim();
                    Row["PO_ITM_STATUS"] = dr["PO_ITM_STATUS"].ToString().Trim();
                    Row["VAL_DECIM_LIMIT"] = dr["VAL_DECIM_LIMIT"].ToString().Trim();
                    Row["PRODIDPRODCATNM"] = dr["PRODIDPRODCATNM"].ToString().Trim();
                    // PROD_VAL is copied as the raw cell, so a NULL stays NULL in the output,
                    // while the totals below count it as 0.
                    Row["PROD_VAL"] = dr["PROD_VAL"];
                    Row["PO_TY_NM"] = dr["PO_TY_NM"].ToString().Trim();


                    Row["PARTY_NM"] = dr["PARTY_NM"].ToString().Trim();
                    UomConFactor = Convert.ToDouble(dr["UOM_CONV_FACTOR_BASE"]);
                    Row["UOM_ID"] = dr["UOM_ID"].ToString().Trim();
                    DataRow[] CategoryRows = currency_DT.Select(" CURRENCY_ID='" + dr["CURRENCY_ID"].ToString().Trim() + "'");
                    // For the QTY basis, the displayed ordered quantity is base units divided by
                    // the factor; for example, 120 with factor 12 shows 10. For other bases, Row
                    // keeps the undivided value copied earlier. The division is done in double, so
                    // a factor of 0 gives Infinity or NaN rather than an exception.
                    if (dr["VALUEBASIS"].ToString().Trim() == "QTY")
                    {
                        Row["TOT_PO_UNIT"] = TotPoUnit / UomConFactor;
                    }
                    else if (dr["VALUEBASIS"].ToString().Trim() == "FIXED")
                    {
                        dr["TOT_PO_UNIT"] = TotPoUnit;
                    }
                    // The line status is read here; status 2 computes clspoUnit, ordered minus
                    // received, in base units.
                    strbalunit = dr["STATUS_IND"].ToString().Trim();
                    if (strbalunit == "2")
                    {
                        clspoUnit = (TotPoUnit - TotPoreceUnit);
                    }
                    // Service lines (INP_ITEM_CAT 2) show S_ITEM_NM as the item name, and other
                    // lines show PROD_NM1. The item-change test above still compares PROD_NM1
                    // values, not the displayed name.
                    if(dr["INP_ITEM_CAT"].ToString().Trim() == "2")
                        Row["PROD_NM1"] = dr["S_ITEM_NM"].ToString().Trim();
                    else
                        Row["PROD_NM1"] = dr["PROD_NM1"].ToString().Trim();
                    // A NULL PROD_VAL converts to an empty string and counts as 0. The value is
                    // added to the company total, the grand total and the per-item running sum.
                    Prod_val = dr["PROD_VAL"] != null && dr["PROD_VAL"].ToString().Trim() != "" ? Convert.ToDouble(dr["PROD_VAL"].ToString().Trim()) : 0;
                    TotProd_val += Prod_val;
                    GrandAmount += Prod_val;
                    GrandTotProd_val += Prod_val;
                    // The group memories are updated only after the row is added, so the next
                    // iteration compares against this row.
                    dt.Rows.Add(Row);
                    ProdNameCole1 = ProdName1;
                    CompanyNameCol = CompanyName;
                }
                if (dt.Rows.Count > 0)
                {
                    int i = 1;
                    if (i > 0)
                    {
                        // After the loop, the last company's Property.Total is written here,
                        // because the in-loop total is written only when a following company
                        // appears.
                        if (strCompanyID == "1")
                        {
                            Row = dt.NewRow();
                            Row["UOM_ID"] = "Property.Total";
                            Row["PROD_VAL"] = TotProd_val;
                            dt.Rows.Add(Row);
                        }
                    }
                    // Gr.Total sums PROD_VAL over all lines of all companies. It is added only
                    // when at least one row was produced, so an empty result serializes as an
                    // empty array.
                    Row = dt.NewRow();
                    Row["UOM_ID"] = "Gr.Total";
                    Row["PROD_VAL"] = GrandAmount;
                    dt.Rows.Add(Row);
                }
                // Total and separator rows serialize as objects whose other fields are null,
                // because their unset cells are DBNull.
                returnjson = JsonConvert.SerializeObject(dt);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnGetPoItemRateVariance", null, null, null, null, null);
            }

            return returnjson;
        }
        /// <summary>
        /// Returns one row per matching company with majgrpappl, the company's prod_high_grp_appl
        /// flag, which defaults to 0. It reads the key COMP_ID, not COMPID. On an exception it
        /// returns the JSON string "FAILED" instead of an empty result.
        /// </summary>
        private string fnGetHideGrdColumn(Hashtable parm)
        {
            string strCompId = parm["COMP_ID"] == null ? "" : parm["COMP_ID"].ToString().Trim();
            try
            {

                mSql = "select isnull(prod_high_grp_appl,0) as majgrpappl from mst_company where company_id='" + strCompId + "'";
                DataTable dtval = objCon.GetDatatable(mSql);
                returnjson = JsonConvert.SerializeObject(dtval);
                
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnGetHideGrdColumn", null, null, null, null, null);
                returnjson = JsonConvert.SerializeObject("FAILED");
            }
            return returnjson;
        }
        /// <summary>
        /// Store list for one company, chosen by ddlBasics. G or S limits APPL_GS_CAT to that
        /// category and STOCK_IND to 1 or 3. Any other value allows both categories and also
        /// STOCK_IND 9. Inactive stores are excluded in every branch, and the result is sorted by
        /// store name.
        /// </summary>
        private string fnStoredCC(Hashtable Param)
        {
            string ddlBasics = Param["ddlBasics"] != null ? Param["ddlBasics"].ToString().Trim() : "";
            try
            {
                if (ddlBasics == "G")
                {
                    // The privilege test passes every store when STR_CONTROL.USER_PRIVLD_IND is
                    // NULL or 0. Otherwise a store appears only when STR_PRIVLD has a row linking
                    // it to this UserId, found through the outer join D.
                    PuSql = " SELECT   A.STORE_ID AS id, A.STORE_NM AS value From STR_STORE A INNER JOIN STR_CONTROL T ON T.COMPANY_ID=A.COMPANY_ID " +
                    "  LEFT OUTER JOIN STR_PRIVLD D ON D.COMPANY_ID=A.COMPANY_ID AND D.APPL_STORE_ID=A.STORE_ID AND D.USER_ID='" + UserId.Trim() + "' " +
                    " WHERE (A.COMPANY_ID) IN ('" + compId.Trim() + "') " +
                    " AND A.APPL_GS_CAT IN('G') AND" +
                    "	A.STOCK_IND in " +
                    "	(1,3) AND  A.INACTIVE_IND IS NULL AND (ISNULL(T.USER_PRIVLD_IND,0)=0 OR D.USER_ID='" + UserId.Trim() + "') ORDER BY A.STORE_NM ASC";
                }
                else if (ddlBasics == "S")
                {
                    // This branch is the same as the G branch except that APPL_GS_CAT must be S.
                    PuSql = "SELECT  A.STORE_ID as id , A.STORE_NM AS value From STR_STORE A INNER JOIN STR_CONTROL T ON T.COMPANY_ID=A.COMPANY_ID " +
                    " LEFT OUTER JOIN STR_PRIVLD D ON D.COMPANY_ID=A.COMPANY_ID AND D.APPL_STORE_ID=A.STORE_ID AND D.USER_ID='" + UserId.Trim() + "'" +
                    " WHERE (A.COMPANY_ID) IN ('" + compId.Trim() + "') AND A.APPL_GS_CAT IN('S') AND" +
                    "	A.STOCK_IND in " +
                    "	(1,3)  AND A.INACTIVE_IND IS NULL AND (ISNULL(T.USER_PRIVLD_IND,0)=0 OR D.USER_ID='" + UserId.Trim() + "') ORDER BY A.STORE_NM ASC";
                }
                else
                {
                    // This fallback accepts both G and S stores and widens the stock types to 1, 3
                    // and 9, keeping the same privilege rule.
                    PuSql = " SELECT   A.STORE_ID AS id, A.STORE_NM AS value From STR_STORE A INNER JOIN STR_CONTROL T ON T.COMPANY_ID=A.COMPANY_ID " +
                    "  LEFT OUTER JOIN STR_PRIVLD D ON D.COMPANY_ID=A.COMPANY_ID AND D.APPL_STORE_ID=A.STORE_ID AND D.USER_ID='" + UserId.Trim() + "' " +
                    " WHERE (A.COMPANY_ID) IN ('" + compId.Trim() + "') " +
                    " AND A.APPL_GS_CAT IN('G','S') and " +
                    " A.INACTIVE_IND IS NULL AND (ISNULL(T.USER_PRIVLD_IND,0)=0 OR D.USER_ID='" + UserId.Trim() + "') AND A.STOCK_IND IN (1,3,9) ORDER BY A.STORE_NM ASC";
                }

                DataTable dt1 = objCon.GetDatatable(PuSql);
                strResJson = JsonConvert.SerializeObject(dt1);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnStoredCC", null, null, null, null, null);
            }
            return strResJson;
        }
        /// <summary>
        /// Returns the companies and company groups a user may choose from. TYPE 1 rows are single
        /// companies; TYPE 2 rows are groups whose id packs the group id together with its member
        /// ids. ORDER BY TYPE, SEQ_NO lists all companies before the groups, and groups by their
        /// SEQ_NO.
        /// </summary>
        private string fnMulProperty(Hashtable ht)
        {
            try
            {
                // The WHERE on B.ACTIVE_ID makes the left join behave as an inner one. Companies
                // where this user has no MST_USER row, or has a status other than 1 or 5, are
                // dropped.
                PuSql = " SELECT 1 AS TYPE,A.COMPANY_NM AS value,A.COMPANY_ID as id, B.USER_ID,A.COMPANY_ID as ORGID, B.DEPART_ID,B.ACTIVE_ID,NULL AS SEQ_NO " +
               "	FROM MST_COMPANY A  " +
               "	LEFT JOIN MST_USER B ON A.COMPANY_ID=B.COMPANY_ID " +
               "	AND B.USER_ID='" + UserId + "' " +
               " WHERE  B.ACTIVE_ID IN (1,5) ";
                // STUFF over FOR XML PATH joins the distinct PR_ID values of a group with commas
                // and removes the leading comma, so group G with members A and B yields id "G#A,B"
                // and ORGID "A,B". A group with no AAMSTM0652 rows gets a NULL id, because + with
                // NULL yields NULL under the default setting. UNION also removes duplicate rows
                // across both parts.
                PuSql = PuSql + " Union SELECT 2 AS TYPE,GRP_NM AS value,RTRIM(A.GRP_ID) + '#' + stuff((select DISTINCT  ',' + RTRIM(PR_ID) " +
                    " from AAMSTM0652 C WHERE  C.GRP_ID=A.GRP_ID " +
                    " FOR XML PATH('')),1,1,'')as id,c.USER_ID, " +
                    " stuff((select DISTINCT  ',' +  RTRIM(PR_ID) from AAMSTM0652 C WHERE  C.GRP_ID=A.GRP_ID " +
                    " FOR XML PATH('')),1,1,'')as ORGID,  " +
                    " Null DEPART_ID,Null ACTIVE_ID,A.SEQ_NO FROM AAMSTM0650 A, AAMSTM0654 B " +
                    " LEFT JOIN MST_USER c ON C.USER_ID=b.ur_id WHERE  c.ACTIVE_ID IN (1,5) and C.USER_ID='" + UserId + "' and a.grp_id=b.grp_id ORDER BY TYPE,SEQ_NO";
                DataTable dt1 = objCon.GetDatatable(PuSql);
                returnjson = JsonConvert.SerializeObject(dt1);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnMulProperty", null, null, null, null, null);
            }
            return returnjson;
        }
        /// <summary>
        /// Returns per-company formatting settings together with the current date in two forms. It
        /// reads the lowercase key compId and overwrites the compId field with the quoted list,
        /// which the error log then also receives.
        /// </summary>
        private string fnGetDateFormat(Hashtable parm)
        {
            compId = parm["compId"] == null ? "" : parm["compId"].ToString().Trim();
            // The strings from fnGetGMT are spliced into the SELECT list, so they must be SQL
            // expressions. The WGD format feeds CURDT1 and the WDMY format feeds CURDT.
            GMTCurDt = clsGMT.fnGetGMT(GreenwichMeanTime.GmtFormat.WGD, glbalTm.Trim(), ref Error);
            GMTCurDt1 = clsGMT.fnGetGMT(GreenwichMeanTime.GmtFormat.WDMY, glbalTm.Trim(), ref Error);
            // "C1,C2" becomes 'C1','C2'. An empty compId key leaves IN( ), which SQL Server
            // rejects, and the catch logs the failure.
            if (compId != "")
            {
                string[] strarray = compId.Split(',');
                compId = "";
                if (strarray.Length > 0)
                {
                    for (int i = 0; i < strarray.Length; i++)
                    {
                        if (compId == "")
                            compId = "'" + strarray[i] + "'";
                        else
                            compId = compId + ",'" + strarray[i] + "'";
                    }
                }
            }

            try
            {
                // CURDT1 casts the WGD expression to DATE and formats it with style 23
                // (yyyy-mm-dd); CURDT uses the WDMY expression as given. GL_VAT_IND defaults to 0,
                // and one row is returned per listed company.
                mSql = "SELECT ISNULL(GL_VAT_IND,0) GL_VAT_IND,DEF_DT_FORMAT,BASE_CURRENCY_ID,VAL_DECIM_LIMIT,CURRENCY_FORMAT,CURRENCY_DELIMIT,"+GMTCurDt1+" CURDT,  CONVERT(VARCHAR,CAST("+GMTCurDt+" AS DATE),23) CURDT1 FROM MST_COMPANY WHERE COMPANY_ID  in( "+compId+")";
                DataTable dt1 = objCon.GetDatatable(mSql);
                returnjson = JsonConvert.SerializeObject(dt1);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnGetDateFormat", null, null, null, null, null);
            }
            return returnjson;
        }
        /// <summary>
        /// Loads six lookup lists for material requisition screens and returns them as one
        /// Json.NET-serialized Tuple. The client receives an object with Item1 to Item6 and must
        /// read the lists by position.
        /// </summary>
        private string fnGetStoreMeterialreqRes(Hashtable parm)
        {
            string strCompId = parm["COMPID"] == null ? "" : parm["COMPID"].ToString().Trim();
            try
            {
                // Item1 lists unit-1 stores with stock type 1 or 3, MR_VALIDATION_IND 1 or 2 and
                // category G or GS, without any user restriction.
                mSql = "SELECT A.STORE_NM as value,RTRIM(A.STORE_ID ) as id, A.UNIT_ID,A.STOCK_IND FROM STR_STORE A " +
                    " INNER JOIN STR_CONTROL B ON A.COMPANY_ID=B.COMPANY_ID " +
                    " WHERE (A.COMPANY_ID) IN ('"+strCompId+"') And " +
                    " A.UNIT_ID=1 AND A.stock_ind in (1,3) AND " +
                    " (A.MR_VALIDATION_IND = 1 OR A.MR_VALIDATION_IND = 2) " +
                    "  AND A.APPL_GS_CAT IN('G','GS') " +
                    "  AND A.INACTIVE_IND IS NULL " +
                    " ORDER BY A.STORE_NM";
                DataTable dt1 = objCon.GetDatatable(mSql);

                 // Item2 lists unit-1 stores with stock type 1, 3 or 9 that the user may use. When
                 // STR_CONTROL enables privileges, a row in STR_PRIVLD_MR for this UserId is
                 // required. DISTINCT collapses duplicates produced by the joins.
                 mSql = "SELECT  DISTINCT RTRIM(A.STORE_ID) as id, A.STORE_NM as value From STR_STORE A " +
                        " INNER JOIN STR_CONTROL T ON T.COMPANY_ID=A.COMPANY_ID " +
                        "	LEFT OUTER JOIN STR_PRIVLD_MR D ON D.COMPANY_ID=A.COMPANY_ID AND " +
                        "		D.STORE_ID=A.STORE_ID AND D.USER_ID='" + UserId + "' " +
                        " WHERE (A.COMPANY_ID) IN ('" + strCompId + "') And " +
                        " A.UNIT_ID=1 AND " +
                        "	A.stock_ind in " +
                        "	(1,3,9) AND A.APPL_GS_CAT IN('G','GS') " +
                        "	AND A.INACTIVE_IND IS NULL " +
                        "	AND (ISNULL(T.USER_PRIVLD_IND,0)=0 OR D.USER_ID='" + UserId + "') " +
                        " ORDER BY A.STORE_NM";
                DataTable dt2 = objCon.GetDatatable(mSql);

                // Item3 lists the active cost center groups of the company as id/value pairs.
                mSql = " select cost_gr_id as id ,cost_gr_nm as value " +
                    " from STR_COST_CENTER_GROUP WHERE COMPANY_ID IN ('" + strCompId + "') and INACTIVE_IND is null ";
                DataTable CCGroup = objCon.GetDatatable(mSql);

                // Item4 lists departments and Item5 the AASTRM0041 entries, both as id/value pairs
                // for the same company.
                mSql = " select DEPART_ID as id, DEPART_NM as value from MST_DEPART " +
                    "  WHERE COMPANY_ID IN ('"+strCompId+"')";
                DataTable mDepart = objCon.GetDatatable(mSql);

                mSql = "SELECT STR_GR_ID AS id,  STR_GR_NM  AS value " +
                    " FROM AASTRM0041 WHERE COMPANY_ID IN ('" + strCompId + "')";
                DataTable str_gr = objCon.GetDatatable(mSql);

                // Item6 lists product categories; it uses the compId field, which holds the same
                // trimmed COMPID text as strCompId.
                mSql = " select PROD_CAT_ID as  id,PROD_CAT_NM  as value  from MST_PROD_category WHERE COMPANY_ID IN ('" + compId + "')";
                DataTable gr_category = objCon.GetDatatable(mSql);

                Tuple<DataTable, DataTable, DataTable, DataTable, DataTable, DataTable> Storeinfo = new Tuple<DataTable, DataTable, DataTable, DataTable, DataTable, DataTable>(dt1, dt2, CCGroup, mDepart, str_gr, gr_category);
                returnjson = JsonConvert.SerializeObject(Storeinfo);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnGetStoreMeterialreqRes", null, null, null, null, null);
            }
            return returnjson;
        }
        /// <summary>
        /// Lists supplier rate agreement lines (the DN_ fields of PO_PO_PROD) for one company with
        /// a non-zero DN_status_ind. Filters cover PO type, supplier id or name, goods or services
        /// basis, product, group or subgroup, plus one date rule chosen by the agreement-state
        /// checkboxes. The sort order depends on ReportType.
        /// </summary>
        private string fnSuprateAgrmentLoad(Hashtable Param)
        {
            string FrmDate = Param["FrmDate"] != null ? Param["FrmDate"].ToString().Trim() : "";
            string Todate = Param["Todate"] != null ? Param["Todate"].ToString().Trim() : "";
            string PoType = Param["PoType"] != null ? Param["PoType"].ToString().Trim() : "";
            string SupplierID = Param["hdnPartyID"] != null ? Param["hdnPartyID"].ToString().Trim() : "";
            string Basis = Param["Basis"] != null ? Param["Basis"].ToString().Trim() : "";
            string ActiveAgrement = Param["chkAct"] != null ? Param["chkAct"].ToString().Trim() : "";
            string Expiredsuppagrement = Param["chkExpir"] != null ? Param["chkExpir"].ToString().Trim() : "";
            string InPendingApltn = Param["chkpendApp"] != null ? Param["chkpendApp"].ToString().Trim() : "";
            string Reporttype = Param["ReportType"] != null ? Param["ReportType"].ToString().Trim() : "";
            string ProdGrpId = Param["ProdGrpId"] != null ? Param["ProdGrpId"].ToString().Trim() : "";
            string ProductName = Param["chkprod"] != null ? Param["chkprod"].ToString().Trim() : "";
            string ProdSubGrpId = Param["ProdSubGrpId"] != null ? Param["ProdSubGrpId"].ToString().Trim() : "";
            string Supplier = Param["ddlSupplier"] != null ? Param["ddlSupplier"].ToString().Trim() : "";
            try
            {
                // Product group ids "G1,G2" become 'G1','G2' for the IN list.
                if (ProdGrpId != "")
                {
                    string[] StrArray = ProdGrpId.Split(',');
                    ProdGrpId = "";
                    if (StrArray.Length > 0)
                    {
                        for (int i = 0; i < StrArray.Length; i++)
                        {
                            if (ProdGrpId == "")
                                ProdGrpId = "'" + StrArray[i] + "'";
                            else
                                ProdGrpId = ProdGrpId + ",'" + StrArray[i] + "'";
                        }
                    }
                }
                string SubGrpID = "";
                string GrpID = "";
                // Each ProdSubGrpId entry has the form SUBGROUP-GROUP, and the two parts go into
                // separate quoted lists: "S1-G1,S2-G2" gives SubGrpID 'S1','S2' and GrpID
                // 'G1','G2'. An entry without '-' makes StrArray2[1] throw, which the catch logs.
                if (ProdSubGrpId != "")
                {
                    string[] StrArray = ProdSubGrpId.Split(',');
                    ProdSubGrpId = "";
                    if (StrArray.Length > 0)
                    {
                        for (int i = 0; i < StrArray.Length; i++)
                        {
                            // ProdSubGrpId is overwritten with each raw entry and keeps the last
                            // one, so it stays non-empty after the loop. The group and subgroup
                            // checks below depend on that.
                            ProdSubGrpId = StrArray[i];
                            string[] StrArray2 = ProdSubGrpId.Split('-');
                            if (SubGrpID == "")
                                SubGrpID = "'" + StrArray2[0] + "'";
                            else
                                SubGrpID = SubGrpID + ",'" + StrArray2[0] + "'";
                            if (GrpID == "")
                                GrpID = "'" + StrArray2[1] + "'";
                            else
                                GrpID = GrpID + ",'" + StrArray2[1] + "'";
                        }
                    }
                }
                // Agreement dates come back as dd/mm/yyyy text (style 103). The inner join to
                // MST_PARTY keeps only agreements whose DN_VEND_ID is a type S party of the same
                // company. The company is compared as a single quoted value.
                PuSql = "SELECT DISTINCT A.UNIT_ID,A.STR_ID,A.PO_TY_ID,A.PO_NO,f.PARTY_NM " +
                "	,  " +
                "	A.PROD_ID as prodid,C.PROD_ID,DN_status_ind,DN_RATE_NOT_APPL_IND,A.SR_NO, " +
                "	convert(varchar ,A.DN_PO_DT,103) as DN_PO_DT,  " +
                "	convert(varchar ,A.DN_last_DELIV_DT,103) as DN_last_DELIV_DT,convert(varchar ,A.DN_START_DELIV_DT,103) as DN_START_DELIV_DT,DN_PO_CAT_ID,DN_VEND_ID,A.UOM_ID,LAND_RATE_OC,  " +
                "	c.PROD_GR_ID,c.PROD_nm1 as prodnm,a.Rate , a.Rate_Per_Qty,PREFIX, DN_DISP_SR_NO,  " +
                "	DN_Amend_no,a.RET_IND,a.HLD_IND,YOUR_REF,OUR_REF  " +
                "	from PO_PO_PROD A  " +
                "	INNER JOIN PO_PO B ON  " +
                "	UPPER(A.COMPANY_ID) = UPPER(B.COMPANY_ID)  " +
                "	AND UPPER(A.UNIT_ID) = UPPER(B.UNIT_ID)  " +
                "	AND UPPER(A.PO_TY_ID) = UPPER(B.PO_TY_ID)  " +
                "	AND (A.PO_NO) = (B.PO_NO) " +
                "	INNER JOIN MST_PROD C ON  " +
                "	UPPER(A.COMPANY_ID) = UPPER(C.COMPANY_ID)  " +
                "	AND UPPER(A.PROD_ID) = UPPER(C.PROD_ID)  " +
                "   inner join  MST_PARTY f on f.PARTY_ID=a.DN_VEND_ID and f.COMPANY_ID=a.COMPANY_ID and f.PARTY_TY_ID='S' " +
                " WHERE  " +
                "	UPPER(A.COMPANY_ID) = '" + compId + "' and DN_status_ind <>0 ";
                // Only the literal ALL skips the PO type filter; an empty PoType filters on an
                // empty id.
                if (PoType != "ALL")
                    PuSql = PuSql + " AND UPPER(A.PO_TY_ID) = '" + PoType + "'";
                if (SupplierID != "")
                    PuSql = PuSql + " AND UPPER(DN_VEND_ID) = '" + SupplierID.Trim() + "'";
                // Basis 2 selects service headers (TRN_GS_CAT 'S'); any other value, including
                // empty, selects goods.
                if (Basis == "2")
                {
                    PuSql += " AND b.TRN_GS_CAT='S' ";
                }
                else
                    PuSql += " AND b.TRN_GS_CAT='G' ";

                // ddlSupplier is compared with the party name by equality, while hdnPartyID above
                // filters on the supplier id; both can apply together.
                if (Supplier != "")
                    PuSql = PuSql + " AND F.PARTY_NM ='" + Supplier.Trim() + "'";
                // chkprod is wrapped in one pair of quotes, so it matches a single product id
                // exactly.
                if (ProductName != "")
                    PuSql = PuSql + " AND a.PROD_ID IN('"+ProductName+"')";
                // The group list is used on its own only when no subgroups were sent. With
                // subgroups, the group and subgroup ids are tested as two independent IN lists, so
                // any listed subgroup id combined with any listed group id passes.
                if (ProdGrpId != "" && ProdSubGrpId == "")
                    PuSql = PuSql + " AND c.PROD_GR_ID IN(" + ProdGrpId + ")";
                if (ProdSubGrpId != "")
                {
                    PuSql = PuSql + " AND c.PROD_GR_ID IN(" + GrpID + ") AND c.prod_SUB_GR_ID IN(" + SubGrpID + ")";
            }
                // Only the first flag set applies, in the order active, expired, pending approval.
                // Active tests whether the From date lies between the agreement's start and last
                // delivery dates. Expired tests the last delivery date against the From-to-To
                // range, and pending tests DN_PO_DT against it. With no flag set there is no date
                // filter at all.
                if (ActiveAgrement == "1")
                {
                    PuSql = PuSql + " AND '" + DateConvertion(FrmDate) + "' BETWEEN DN_START_DELIV_DT AND DN_last_DELIV_DT " +
                    "  ";
                }
                else if (Expiredsuppagrement == "1")
                {
                   PuSql = PuSql + " and a.DN_Last_deLIv_dt between '" + DateConvertion(FrmDate) + "' AND '" + DateConvertion(Todate) + "' ";
                }
                else if (InPendingApltn == "1")
                {
                    PuSql = PuSql + " and a.DN_PO_DT between '" + DateConvertion(FrmDate) + "' " +
                    "	AND '" + DateConvertion(Todate) + "' " +
                    "	 ";
                }
                // ItmWiseAgrment sorts by item, then agreement number and supplier; any other
                // report type sorts by supplier first, then agreement number and item.
                if (Reporttype == "ItmWiseAgrment")
                {
                    PuSql += " order by c.PROD_nm1,A.PROD_ID,DN_DISP_SR_NO, DN_VEND_ID,DN_Start_delIv_dt, " +
                    "	DN_Last_deLIv_dt ";
                }
                else
                    PuSql += " ORDER BY DN_VEND_ID,DN_DISP_SR_NO,c.PROD_nm1, " +
                    "	A.PROD_ID,DN_Start_delIv_dt,DN_Last_deLIv_dt";
                DataTable dt1 = objCon.GetDatatable(PuSql);
                strResJson = JsonConvert.SerializeObject(dt1);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "PUV2", "MP_RPT_API.PurchaseReportSvcController.fnSuprateAgrmentLoad", null, null, null, null, null);
            }
            return strResJson;
        }
        /// <summary>
        /// Subgroup lookup for the given groups. The id column is PROD_SUB_GR_ID + '-' +
        /// PROD_GR_ID, the form that other handlers either split on '-' or compare with
        /// PR.PROD_SUB_GR_ID + '-' + PR.PROD_GR_ID.
        /// </summary>
        private string fnProductSubGrpLoad(Hashtable Param)
        {
            // The key is PrdGrpID with exactly this casing, and its comma list is quoted for the
            // IN clause.
            string PrdGrpID = Param["PrdGrpID"] != null ? Param["PrdGrpID"].ToString().Trim() : "";
            if (PrdGrpID != "")
            {
                string[] strarray = PrdGrpID.Split(',');
                PrdGrpID = "";
                if (strarray.Length > 0)
                {
                    for (int i = 0; i < strarray.Length; i++)
                    {
                        if (PrdGrpID == "")
                            PrdGrpID = "'" + strarray[i] + "'";
                        else
                            PrdGrpID = PrdGrpID + ",'" + strarray[i] + "'";
                    }
                }
            }
            // This rewrites the shared compId field into a quoted list, so the error log below
            // receives the quoted form. An empty PrdGrpID leaves IN() in the query, which SQL
            // Server rejects.
            if (compId != "")
            {
                string[] strarray = compId.Split(',');
                compId = "";
                if (strarray.Length > 0)
                {
                    for (int i = 0; i < strarray.Length; i++)
                    {
                        if (compId == "")
                            compId = "'" + strarray[i] + "'";
                        else
                            compId = compId + ",'" + strarray[i] + "'";
                    }
                }
            }
            try
            {
                PuSql = " select prod_SUB_GR_ID , prod_SUB_GR_NM AS value ,prod_SUB_GR_ID+'-'+PROD_GR_ID as id from MST_PROD_SUBGROUP  where  company_id  in (" + compId + ") and PROD_GR_ID IN(" + PrdGrpID + ")";
                PuSql += " ORDER BY PROD_SUB_GR_NM";
                DataTable dt1 = objCon.GetDatatable(PuSql);
                strResJson = JsonConvert.SerializeObject(dt1);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "PUV2", "MP_RPT_API.PurchaseReportSvcController.fnProductSubGrpLoad", null, null, null, null, null);
            }
            return strResJson;
        }
        /// <summary>
        /// Returns the company's suppliers (PARTY_TY_ID 'S') whose BLACK_LIST_IND is 'A', sorted by
        /// name, as value/id pairs with a trimmed id.
        /// </summary>
        private string fnSupplierLoad(Hashtable Param)
        {

            string Supplier = Param["supplier"] != null ? Param["supplier"].ToString().Trim() : "";
            string APPROVE_VEND_IND = Param["APPROVE_VEND_IND"] != null ? Param["APPROVE_VEND_IND"].ToString().Trim() : "";
            try
            {
                // compId is placed inside one pair of quotes, so only a single company is matched.
                PuSql = "SELECT A.PARTY_NM AS value, RTRIM(LTRIM(A.PARTY_ID)) AS id FROM MST_PARTY A WHERE A.PARTY_TY_ID = 'S' AND COMPANY_ID='" + compId + "'";
                // APPROVE_VEND_IND "1" further limits the list to parties that appear in
                // PO_VEND_PROD for the same company.
                if (APPROVE_VEND_IND == "1")
                {
                    PuSql = PuSql + "AND A.PARTY_ID IN (SELECT DISTINCT PARTY_ID FROM PO_VEND_PROD B WHERE B.COMPANY_ID = '" + compId + "')";
                }
                PuSql += "AND A.BLACK_LIST_IND='A' ORDER BY A.PARTY_NM ";
                DataTable SLdt1 = objCon.GetDatatable(PuSql.Trim());
                strResJson = JsonConvert.SerializeObject(SLdt1);

            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "PUV2", "MP_RPT_API.PurchaseReportSvcController.fnSupplierLoad", null, null, null, null, null);
            }
            return strResJson;

        }
        /// <summary>
        /// Returns product groups with SALE_IND 2 that have at least one product in the listed
        /// companies. The join to MST_PROD produces a row per product, which DISTINCT collapses.
        /// Like fnProductSubGrpLoad, it rewrites the compId field into a quoted list.
        /// </summary>
        private string fnProductGrpLoad(Hashtable Param)
        {
            if (compId != "")
            {
                string[] strarray = compId.Split(',');
                compId = "";
                if (strarray.Length > 0)
                {
                    for (int i = 0; i < strarray.Length; i++)
                    {
                        if (compId == "")
                            compId = "'" + strarray[i] + "'";
                        else
                            compId = compId + ",'" + strarray[i] + "'";
                    }
                }
            }
            try
            {
                PuSql = "SELECT DISTINCT A.PROD_GR_ID AS id,A.PROD_GR_NM AS value FROM MST_PROD_GROUP A " +
                    " ,MST_PROD B WHERE A.COMPANY_ID=B.COMPANY_ID AND A.PROD_GR_ID=B.PROD_GR_ID " +
                    "  AND A.SALE_IND=2 AND B.COMPANY_ID in(" + compId + ")"; 
                DataTable dt1 = objCon.GetDatatable(PuSql);
                strResJson = JsonConvert.SerializeObject(dt1);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "PUV2", "fnProductGrpLoad", null, null, null, null, null);
            }
            return strResJson;
        }
        /// <summary>
        /// Product name search for one company. Both id and value hold the combined trimmed name,
        /// while the product code is in prod_id. ProdNM may occur anywhere in the name; no SALE_IND
        /// filter or ordering is applied.
        /// </summary>
        private string fnProductLoad(Hashtable Param)
        {
            string ProdNM = Param["ProdNM"] != null ? Param["ProdNM"].ToString().Trim() : "";
            try
            {
                PuSql = " select prod_id,CONCAT(LTRIM(RTRIM(PROD_NM1)),' ',LTRIM(RTRIM(PROD_NM2))) AS id,CONCAT(LTRIM(RTRIM(PROD_NM1)),' ',LTRIM(RTRIM(PROD_NM2))) AS value" +
                    " from MST_PROD  where company_id='" + compId.Trim() + "'";
                PuSql = PuSql + " AND CONCAT(LTRIM(RTRIM(PROD_NM1)),' ',LTRIM(RTRIM(PROD_NM2))) LIKE '%" + ProdNM + "%'";
                DataTable dt1 = objCon.GetDatatable(PuSql);
                strResJson = JsonConvert.SerializeObject(dt1);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "PUV2", "fnProductLoad", null, null, null, null, null);
            }
            return strResJson;
        }
        /// <summary>
        /// Returns the PO types that allow indents (INDENT_APPL_IND 1 or 2) for one company. NFIND
        /// "1" further limits them to types listed for this user in AAPO0M0004. Basis "1" keeps
        /// types with a NULL gs_ind, and any other value keeps types that have a gs_ind set.
        /// </summary>
        private string fnLoadPoType(Hashtable Param)
        {
            string NFIND = Param["NFIND"] != null ? Param["NFIND"].ToString().Trim() : "";
            string Basis = Param["Basis"] != null ? Param["Basis"].ToString().Trim() : "";
            try
            {
                // The user check compares UPPER(USER_ID) with UserId exactly as sent.
                if (NFIND == "1")
                {
                    PuSql = "Select   PO_TY_ID   as id,PO_TY_NM as value FROM PO_TYPE " +
                        " WHERE (INDENT_APPL_IND = 2 or INDENT_APPL_IND = 1) and  " +
                        " PO_TY_ID IN (SELECT PO_TY_ID FROM AAPO0M0004 WHERE COMPANY_ID = '" + compId.Trim() + "' AND upper(USER_ID) = '" + UserId + "') and UPPER(COMPANY_ID) = '" + compId.Trim() + "'";

                    if (Basis == "1")
                        PuSql += " And gs_ind is null ";
                    else
                        PuSql += "And gs_ind is not null ";
                }
                else
                {
                    PuSql = "Select PO_TY_ID  as id,PO_TY_NM as value FROM PO_TYPE " +
                        " WHERE (INDENT_APPL_IND = 2 or INDENT_APPL_IND = 1)  and " +
                        " UPPER(COMPANY_ID) = '" + compId.Trim() + "'";
                    if (Basis == "1")
                        PuSql += " And gs_ind is null ";
                    else
                        PuSql += "And gs_ind is not null ";
                }
                DataTable dt1 = objCon.GetDatatable(PuSql);
                strResJson = JsonConvert.SerializeObject(dt1);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "PUV2", "MP_RPT_API.PurchaseReportSvcController.fnLoadPoType", null, null, null, null, null);
            }
            return strResJson;

        }
        /// <summary>
        /// Returns PO_CONTROL.NF1_IND for the company, as 0 when NULL, in a single unaliased
        /// column.
        /// </summary>
        private string fnPocontrolInd(Hashtable Param)
        {
            try
            {
                PuSql = " select isnull(NF1_IND,0) from po_control " +
                "	 where company_id='" + compId.Trim() + "'";
                DataTable dt1 = objCon.GetDatatable(PuSql);
                strResJson = JsonConvert.SerializeObject(dt1);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "PUV2", "MP_RPT_API.PurchaseReportSvcController.fnPocontrolInd", null, null, null, null, null);
            }
            return strResJson;
        }
        /// <summary>
        /// Returns APPROVE_VEND_IND for every PO type row of the company, as 0 when NULL, so the
        /// caller receives one row per type rather than a single flag.
        /// </summary>
        private string fnPoType_IND_LOAD(Hashtable Param)
        {
            try
            {
                PuSql = " select isnull(APPROVE_VEND_IND,0) from po_type " +
                "	 where company_id='" + compId.Trim() + "'";
                DataTable dt1 = objCon.GetDatatable(PuSql);
                strResJson = JsonConvert.SerializeObject(dt1);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "PUV2", "MP_RPT_API.PurchaseReportSvcController.fnPoType_IND_LOAD", null, null, null, null, null);
            }
            return strResJson;
        }
        /// <summary>
        /// Uses the same company query as the TYPE 1 part of fnMulProperty and returns trimmed
        /// value/id pairs. Only companies where this UserId has an MST_USER row with ACTIVE_ID 1 or
        /// 5 are listed.
        /// </summary>
        private string PrcfnPropertyLoad(Hashtable Param)
        {
            try
            {
                PuSql = "SELECT LTRIM(RTRIM(A.COMPANY_NM)) AS value,LTRIM(RTRIM(A.COMPANY_ID)) as id" +
               "	FROM MST_COMPANY A " +
               "	LEFT JOIN MST_USER B ON A.COMPANY_ID=B.COMPANY_ID " +
               "	AND B.USER_ID='" + UserId + "' " +
               " WHERE  B.ACTIVE_ID IN (1,5) ";
                DataTable dt1 = objCon.GetDatatable(PuSql);
                strResJson = JsonConvert.SerializeObject(dt1);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "PUV2", "MP_RPT_API.PurchaseReportSvcController.PrcfnPropertyLoad", null, null, null, null, null);
            }
            return strResJson;
        }
        /// <summary>
        /// chkPoValue "0" runs the report without PO values, and "1" runs the variant that adds a
        /// Total row after each PO. Any other value runs neither.
        /// </summary>
        private string fnSupplierwisePOStsReportcall(Hashtable Param)
        {
            string strValue = "";
            string chkpovalue = Param["chkPoValue"] != null ? Param["chkPoValue"].ToString().Trim() : "";
            if (chkpovalue == "0")
                strValue = fnSupplierwisePOStsReport(Param);
            if (chkpovalue == "1")
                strValue = fnSupplierwisePOStsReportPovalue(Param);
            // Both report variants assign returnjson, and that shared field is what this method
            // returns; with neither run it is still the request's empty initial value.
            return returnjson;
        }
        /// <summary>
        /// Lists the PO lines of one company in PO number order and, after the lines of each PO,
        /// adds a Total row carrying that PO's amount from PO_PO_DET (TAX_ID 'AMT'). The query
        /// applies basis, line status, PO type and date filters.
        /// </summary>
        private string fnSupplierwisePOStsReportPovalue(Hashtable Param)
        {
            string FrmDate = Param["FrmDate"] != null ? Param["FrmDate"].ToString().Trim() : "";
            string Todate = Param["Todate"] != null ? Param["Todate"].ToString().Trim() : "";
            string PoType = Param["ddlPoType"] != null ? Param["ddlPoType"].ToString().Trim() : "";
            string SortBy = Param["SortBy"] != null ? Param["SortBy"].ToString().Trim() : "";
            string consreqs = Param["consreqs"] != null ? Param["consreqs"].ToString().Trim() : "";
            string mulReqType = Param["mulReqType"] != null ? Param["mulReqType"].ToString().Trim() : "";
            string ProdGrpId = Param["ProdGrpId"] != null ? Param["ProdGrpId"].ToString().Trim() : "";
            string ProductId = Param["ProductId"] != null ? Param["ProductId"].ToString().Trim() : "";
            string ProdSubGrpId = Param["ProdSubGrpId"] != null ? Param["ProdSubGrpId"].ToString().Trim() : "";
            string Costcenter = Param["Costcenter"] != null ? Param["Costcenter"].ToString().Trim() : "";
            string Basis = Param["Basis"] != null ? Param["Basis"].ToString().Trim() : "";
            string PoStatus = Param["ddlPoStatus"] != null ? Param["ddlPoStatus"].ToString().Trim() : "";
            string PrStatus = Param["PrStatus"] != null ? Param["PrStatus"].ToString().Trim() : "";
            string ReportType = Param["ReportType"] != null ? Param["ReportType"].ToString().Trim() : "";
            string DDLSupplier = Param["DDLSupplier"] != null ? Param["DDLSupplier"].ToString().Trim() : "";
            DataTable dtdisplay = new DataTable();
            DataRow dr = null;
            string chkMrno = "";
            string chkIXNO = "";
            string chkPONO = "";
            if (mulReqType != "")
            {
                string[] strarray = mulReqType.Split(',');
                if (strarray.Length > 0)
                {
                    for (int i = 0; i < strarray.Length; i++)
                    {
                        if (strarray[i] == "2")
                            chkMrno = "Click";
                        else if (strarray[i] == "5")
                            chkIXNO = "Click";
                        else if (strarray[i] == "6")
                            chkPONO = "Click";
                    }
                }
            }
            // Group, product and cost center lists are turned into quoted, comma-separated text;
            // subgroups are split into id and group lists.
            if (ProdGrpId != "")
            {
                string[] strarray = ProdGrpId.Split(',');
                ProdGrpId = "";
                if (strarray.Length > 0)
                {
                    for (int i = 0; i < strarray.Length; i++)
                    {
                        if (ProdGrpId == "")
                            ProdGrpId = "'" + strarray[i] + "'";
                        else
                            ProdGrpId = ProdGrpId + ",'" + strarray[i] + "'";
                    }
                }
            }
            if (ProductId != "")
            {
                string[] strarray = ProductId.Split(',');
                ProductId = "";
                if (strarray.Length > 0)
                {
                    for (int i = 0; i < strarray.Length; i++)
                    {
                        if (ProductId == "")
                            ProductId = "'" + strarray[i] + "'";
                        else
                            ProductId = ProductId + ",'" + strarray[i] + "'";
                    }
                }
            }
            string SubGrpID = "";
            string GrpID = "";
            // Each subgroup entry must contain '-'; a missing second part makes StrArray2[1] throw
            // before the try block, so that exception leaves the action unlogged.
            if (ProdSubGrpId != "")
            {
                string[] strarray = ProdSubGrpId.Split(',');
                ProdSubGrpId = "";
                if (strarray.Length > 0)
                {
                    for (int i = 0; i < strarray.Length; i++)
                    {
                        ProdSubGrpId = strarray[i];
                        string[] StrArray2 = ProdSubGrpId.Split('-');
                        if (SubGrpID == "")
                            SubGrpID = "'" + StrArray2[0] + "'";
                        else
                            SubGrpID = SubGrpID + ",'" + StrArray2[0] + "'";
                        if (GrpID == "")
                            GrpID = "'" + StrArray2[1] + "'";
                        else
                            GrpID = GrpID + ",'" + StrArray2[1] + "'";
                    }
                }
            }
            if (Costcenter != "")
            {
                string[] strarray = Costcenter.Split(',');
                Costcenter = "";
                if (strarray.Length > 0)
                {
                    for (int i = 0; i < strarray.Length; i++)
                    {
                        if (Costcenter == "")
                            Costcenter = "'" + strarray[i] + "'";
                        else
                            Costcenter = Costcenter + ",'" + strarray[i] + "'";
                    }
                }
            }
            // All display columns are untyped and therefore hold strings.
            dtdisplay.Columns.Add("DecimLen");
            dtdisplay.Columns.Add("vIndNo");
            dtdisplay.Columns.Add("PoTyId");
            dtdisplay.Columns.Add("UnitId");
            dtdisplay.Columns.Add("IXCOLINDNO");
            dtdisplay.Columns.Add("Prno");
            dtdisplay.Columns.Add("PoDt");
            dtdisplay.Columns.Add("ConsPrno");
            dtdisplay.Columns.Add("CnsPrDt");
            dtdisplay.Columns.Add("Prod_id");
            dtdisplay.Columns.Add("ProdNM");
            dtdisplay.Columns.Add("Uom");
            dtdisplay.Columns.Add("ixStatus");
            dtdisplay.Columns.Add("ixAby");
            dtdisplay.Columns.Add("ixADt");
            dtdisplay.Columns.Add("Remarks");
            dtdisplay.Columns.Add("P.R.Qty");
            dtdisplay.Columns.Add("ReceiptQty");
            dtdisplay.Columns.Add("PenIndentQt");
            dtdisplay.Columns.Add("shortclqty");
            dtdisplay.Columns.Add("Categry");
            dtdisplay.Columns.Add("Approvedt");
            dtdisplay.Columns.Add("PRStatus");
            dtdisplay.Columns.Add("Value");
            dtdisplay.Columns.Add("CostNM");
            dtdisplay.Columns.Add("ReqDate");
            dtdisplay.Columns.Add("POno");
            dtdisplay.Columns.Add("POSts");
            dtdisplay.Columns.Add("LstPoSuplier");
            dtdisplay.Columns.Add("GRNNo_Dt");
            dtdisplay.Columns.Add("JustfyRes");
            dtdisplay.Columns.Add("ReqInst");
            dtdisplay.Columns.Add("PRStsClr");
            dtdisplay.Columns.Add("PrItemClr");
            dtdisplay.Columns.Add("PrItmSts");
            dtdisplay.Columns.Add("PendPoUnits");
            dtdisplay.Columns.Add("PotrnType");
            dtdisplay.Columns.Add("Centrlpono");
            dtdisplay.Columns.Add("CntrlPoDt");
            dtdisplay.Columns.Add("ProdNm");
            dtdisplay.Columns.Add("uom_id");
            dtdisplay.Columns.Add("currency_id");
            dtdisplay.Columns.Add("ITEMSTATUS");
            dtdisplay.Columns.Add("value_basis");
            dtdisplay.Columns.Add("fPrNo");
            dtdisplay.Columns.Add("POStatus");
            dtdisplay.Columns.Add("ReceiptUnit");
            dtdisplay.Columns.Add("Category");
            dtdisplay.Columns.Add("grnnos");
            dtdisplay.Columns.Add("currency");
            dtdisplay.Columns.Add("PRNo");
            dtdisplay.Columns.Add("PoUnits");
            dtdisplay.Columns.Add("status_ind");
            dtdisplay.Columns.Add("Balunit");
            dtdisplay.Columns.Add("ShortClsUnit");
            dtdisplay.Columns.Add("po_trn_uid");
            dtdisplay.Columns.Add("rate");
            dtdisplay.Columns.Add("PARTY_NM");
            dtdisplay.Columns.Add("PROD_ID");
            dtdisplay.Columns.Add("PoValue");
            try
            {
                // The join to PO_PO_DET on TAX_ID 'AMT' is made at header level, so every line of
                // a PO carries the same POVALUE. ISNULL(E.PO_TRN_IND,0)<>3 keeps lines without a
                // parent PO and drops those whose parent has PO_TRN_IND 3. Status texts append the
                // next approval level when a line is at status 1 with apr_lvl at least 1: apr_lvl
                // 1 adds "(2)".
                PuSql = "SELECT  a.disp_sr_no,convert(varchar ,a.po_dt,103) as po_dt,a.currency_id,a.po_trn_uid,a.po_trn_ind, " +
                    "   e.disp_sr_no as centrlPO_No,e.po_dt as centrl_po_dt,c.prod_nm1,c.prod_nm2,c.PROD_ID, " +
                    "	 b.INP_ITEM_CAT,b.s_item_nm,b.prod_cat_id,  b.uom_id,b.tot_po_unit,b.uom_conv_factor_base,b.TOT_PO_RECPT_UNIT, " +
                    "	isnull(b.value_basis,'Q') as valueBasis,b.status_ind,b.rate,f.PARTY_NM,  " +
                    "	 dbo.PO_FN_GET_POITEMGRNOS_A (b.po_prod_uid) as grnnos,  " +
                    "	 dbo.PO_FN_GET_POITEMprNOS_A (b.po_prod_uid) as prnnos,  " +
                    "	LEFT(dbo.PO_FN_ITEMSTATUS_TXT(a.status_ind,'PO',a.HLD_ind,a.RET_IND),20) " +
                    "	+iif(b.status_ind=1 and isnull(b.apr_lvl,0)>=1,'('+cast(isnull(b.apr_lvl,0)+1 as varchar(2))+')','') as POLineStatus , " +
                    " RIGHT(dbo.PO_FN_ITEMSTATUS_TXT(a.status_ind,'PO',a.HLD_ind,a.RET_IND),10) as POLineStsClr,  " +
                    "	 LEFT(dbo.PO_FN_STATUS_TXT(a.status_ind,'PO',a.HLD_ind,a.RET_IND),20) +iif(b.status_ind=1 and isnull(b.apr_lvl,0)>=1,'('+cast(isnull(b.apr_lvl,0)+1 as varchar(2))+')','') as Po_Status,  " +
                    "	 RIGHT(dbo.PO_FN_STATUS_TXT(a.status_ind,'PO',a.HLD_ind,a.RET_IND),10) as PoStatusClr ," +
                    "   G.TAX_AMT AS POVALUE " +
                    "	 from po_po a " +
                    "	 inner join  " +
                    "	 PO_PO_PROD B " +
                    "	 ON a.company_id =b.company_id " +
                    "	 and a.unit_id=b.unit_id " +
                    "	 and a.po_ty_id=b.po_ty_id " +
                    "	 and a.po_no=b.po_no " +
                    "	 LEFT OUTER JOIN MST_PROD C " +
                    "	 ON b.company_id=C.company_id " +
                    "	 and b.prod_id=c.prod_id " +
                    "	 left outer join  " +
                    "	 MST_PROD_CATEGORY D " +
                    "	 on b.company_id=d.company_id " +
                    "	 and b.prod_cat_id=d.prod_cat_id " +
                    "	 LEFT JOIN PO_PO E ON a.k_po_trn_uid=e.po_trn_uid " +
                    "	 LEFT OUTER JOIN MST_PARTY f " +
                    "	 ON A.COMPANY_ID=F.COMPANY_ID AND A.VEND_ID=f.PARTY_ID " +
                    "	 AND  F.PARTY_TY_ID='S' " +
                    "LEFT OUTER JOIN PO_PO_DET G ON G.PO_TRN_UID=A.PO_TRN_UID AND G.TAX_ID='AMT'" +
                    "	 WHERE  a.company_id='" + compId.Trim() + "' and ISNULL(E.PO_TRN_IND,0)<>3";
                // Basis "2" keeps service headers; any other value keeps goods.
                if (Basis == "2")
                {
                    PuSql += " and a.TRN_GS_CAT='S' ";
                }
                else
                    PuSql += " and a.TRN_GS_CAT='G' ";

                // ddlPoStatus filters the line status; empty means all statuses.
                if (PoStatus != "")
                {
                    PuSql = PuSql + " and b.status_ind='" + PoStatus + "' ";
                }
                // Only ALL skips the PO type filter here, while fnSupplierwisePOStsReport skips it
                // for an empty value instead.
                if (PoType != "ALL")
                {
                    PuSql = PuSql + " and a.po_ty_id='" + PoType.Trim() + "'  ";
                }
                // The dates must be day-first slash text; an empty From or To date makes
                // DateConvertion throw, which the catch logs.
                PuSql = PuSql + " and A.PO_DT    BETWEEN '" + DateConvertion(FrmDate) + "' AND '" + DateConvertion(Todate) + "'";

                PuSql += "order by disp_sr_no ";

                // The category and currency tables are loaded once, so each line's names can be
                // looked up in memory instead of by a further query per line.
                DataTable PO_DT = objCon.GetDatatable(PuSql);
                PuSql = "select prod_cat_id,prod_cat_nm from mst_prod_category where COMPANY_ID='" + compId.Trim() + "'";
                DataTable Category_DT = objCon.GetDatatable(PuSql);
                PuSql = "select store_id,store_nm from str_store where COMPANY_ID='" + compId.Trim() + "'";
                DataTable StoreNM = objCon.GetDatatable(PuSql);
                PuSql = "select currency_id,currency_nm from mst_currency";
                DataTable currency_DT = objCon.GetDatatable(PuSql);

                // An empty or null result skips all rows, including the closing Total, and
                // serializes as an empty array.
                if (PO_DT != null && PO_DT.Rows.Count > 0)
                {
                    string strStatus = "", MajorGrpCol = "", strbalunit = "";
                    double subTotal = 0, PoValue = 0;
                    string mNarrationFlg = "", PreStatus = "";
                    double TotPoUnit = 0, UomConFactor = 0, TotPoreceUnit = 0, BalUnit = 0;
                    dr = dtdisplay.NewRow();
                    bool mProductNMCol = false;
                    string ProdClr = "";
                    for (int i = 0; i < PO_DT.Rows.Count; i++)
                    {
                        // po_trn_uid identifies the PO. PreStatus holds the previous row's value
                        // so the loop can tell where a new PO starts.
                        string PoTrans = PO_DT.Rows[i]["po_trn_uid"].ToString().Trim();
                        dr = dtdisplay.NewRow();
                        MajorGrpCol = PO_DT.Rows[i]["po_trn_uid"].ToString().Trim();
                        dr["PONo"] = PO_DT.Rows[i]["disp_sr_no"].ToString().Trim();
                        dr["PoDt"] = PO_DT.Rows[i]["po_dt"].ToString().Trim();

                        // po_trn_ind 4 and 5 get the labels Central Main and Central Sub; every
                        // other value, including empty, is labelled Regular.
                        if (PO_DT.Rows[i]["po_trn_ind"].ToString().Trim() == "4")
                        {
                            dr["PotrnType"] = "Central Main";
                        }
                        else if (PO_DT.Rows[i]["po_trn_ind"].ToString().Trim() == "5")
                        {
                            dr["PotrnType"] = "Central Sub";
                        }
                        else
                        {
                            dr["PotrnType"] = "Regular";
                        }
                        dr["po_trn_uid"] = MajorGrpCol;
                        dr["POStatus"] = PO_DT.Rows[i]["Po_Status"].ToString().Trim();
                        dr["Centrlpono"] = PO_DT.Rows[i]["centrlPO_No"].ToString().Trim();
                        dr["CntrlPoDt"] = PO_DT.Rows[i]["centrl_po_dt"].ToString().Trim();
                        dr["grnnos"] = PO_DT.Rows[i]["grnnos"].ToString().Trim();
                        dr["PROD_ID"] = PO_DT.Rows[i]["PROD_ID"].ToString().Trim();
                        dr["PrItmSts"] = PO_DT.Rows[i]["POLineStatus"].ToString().Trim();
                        dr["PrItemClr"] = PO_DT.Rows[i]["POLineStsClr"].ToString().Trim();
                        dr["PRNo"] = PO_DT.Rows[i]["prnnos"].ToString().Trim();
                        dr["PrItmSts"] = PO_DT.Rows[i]["POLineStatus"].ToString().Trim();
                        dr["grnnos"] = PO_DT.Rows[i]["grnnos"].ToString().Trim();
                        dr["PoValue"] = PO_DT.Rows[i]["PoValue"].ToString().Trim();
                        dr["PARTY_NM"] = PO_DT.Rows[i]["PARTY_NM"].ToString().Trim();
                        dr["ProdNm"] = PO_DT.Rows[i]["prod_nm1"].ToString().Trim() + " " + PO_DT.Rows[i]["prod_nm2"].ToString().Trim();
                        // Category and currency names are looked up in the preloaded tables by id;
                        // when there is no match, the cell stays empty.
                        DataRow[] CategoryRows = Category_DT.Select(" prod_cat_id = '" + PO_DT.Rows[i]["prod_cat_id"].ToString().Trim() + "'");
                        if (CategoryRows.Count() > 0)
                            dr["Category"] = CategoryRows[0].ItemArray[1].ToString().Trim();
                        dr["uom_id"] = PO_DT.Rows[i]["uom_id"].ToString().Trim();
                        DataRow[] requrows = currency_DT.Select(" currency_id='" + PO_DT.Rows[i]["currency_id"].ToString().Trim() + "'");
                        if (requrows.Count() > 0)
                            dr["currency"] = requrows[0].ItemArray[1].ToString().Trim();
                        dr["uom_id"] = PO_DT.Rows[i]["uom_id"].ToString().Trim();
                        dr["rate"] = PO_DT.Rows[i]["rate"].ToString().Trim();
                        // For service lines (INP_ITEM_CAT 2), ProdNM shows S_ITEM_NM; for other
                        // lines it shows both product name parts.
                        if (PO_DT.Rows[i]["INP_ITEM_CAT"].ToString().Trim() == "2")
                            dr["ProdNM"] = PO_DT.Rows[i]["s_item_nm"].ToString().Trim(); else
                            dr["ProdNM"] = PO_DT.Rows[i]["prod_nm1"].ToString().Trim() + " " + PO_DT.Rows[i]["prod_nm2"].ToString().Trim();

                        // These three values are assigned only when the column has text, so an
                        // empty column keeps the number from the previous row, or 0 on the first
                        // row.
                        if (PO_DT.Rows[i]["tot_po_unit"].ToString().Trim() != "") TotPoUnit = Convert.ToDouble(PO_DT.Rows[i]["tot_po_unit"].ToString().Trim());
                        if (PO_DT.Rows[i]["uom_conv_factor_base"].ToString().Trim() != "") UomConFactor = Convert.ToDouble(PO_DT.Rows[i]["uom_conv_factor_base"].ToString().Trim());
                        if (PO_DT.Rows[i]["tot_po_recpt_unit"].ToString().Trim() != "") TotPoreceUnit = Convert.ToDouble(PO_DT.Rows[i]["tot_po_recpt_unit"].ToString().Trim());
                        // Q lines are shown in purchase units by dividing base units by the
                        // factor: 240 ordered and 24 received with factor 12 give 20 and 2. F
                        // lines keep raw amounts, and other codes leave these cells empty. The
                        // query maps a NULL basis to Q.
                        if (PO_DT.Rows[i]["valuebasis"].ToString().Trim() == "Q")
                        {
                            dr["Value"] = "Qty";
                            dr["PoUnits"] = TotPoUnit / UomConFactor;
                            dr["ReceiptUnit"] = TotPoreceUnit / UomConFactor;
                        }
                        else if (PO_DT.Rows[i]["valuebasis"].ToString().Trim() == "F")
                        {
                            dr["PoUnits"] = TotPoUnit;
                            dr["ReceiptUnit"] = TotPoreceUnit;
                            dr["Value"] = "Fixed Amt";
                        }
                        // Balunit is filled only for line status 2.
                        strbalunit = PO_DT.Rows[i]["status_ind"].ToString().Trim();
                        if (strbalunit == "2")
                        {
                            BalUnit = (TotPoUnit - TotPoreceUnit);
                            dr["Balunit"] = BalUnit / UomConFactor;
                        }
                        // ShortClsUnit is computed for every line as ordered minus received,
                        // divided by the factor.
                        dr["ShortClsUnit"] = (TotPoUnit - TotPoreceUnit) / UomConFactor;
                        string deppri = PO_DT.Rows[i]["disp_sr_no"].ToString().Trim();
                        // When a new PO starts, the previous PO's Total row is inserted before the
                        // new PO's first line. Total rows have no po_trn_uid, so the RowFilter
                        // picks up only that PO's lines.
                        if (PreStatus != PoTrans)
                        {
                            if (PreStatus != "")
                            {
                                DataTable dtPoRows = new DataView(dtdisplay) { RowFilter = "po_trn_uid='" + PreStatus.Trim() + "'" }.ToTable();
                                subTotal = 0;
                                // The loop keeps the last non-empty PoValue rather than summing,
                                // which yields the PO amount once because all lines of one PO
                                // share it. A PO worth 500 with three lines gets a Total of 500,
                                // not 1500.
                                for (int k = 0; k < dtPoRows.Rows.Count; k++)
                                {
                                    if (!string.IsNullOrEmpty(dtPoRows.Rows[k]["PoValue"].ToString()))
                                        subTotal = Convert.ToDouble(dtPoRows.Rows[k]["PoValue"].ToString());
                                }
                                // The Total label goes in the PoDt column, and the amount goes in
                                // PoValue.
                                DataRow drTotal = dtdisplay.NewRow();
                                drTotal["PoDt"] = "Total";
                                drTotal["PoValue"] = subTotal;
                                dtdisplay.Rows.Add(drTotal);
                            }
                            dtdisplay.Rows.Add(dr);
                        }
                        else
                        {
                            dtdisplay.Rows.Add(dr);
                        }
                        PreStatus = PoTrans.Trim();
                    }
                    // The last PO has no following PO to trigger its Total, so that Total is added
                    // here, after the loop.
                    DataTable dtLastPo = new DataView(dtdisplay) { RowFilter = "po_trn_uid='" + PreStatus.Trim() + "'" }.ToTable();
                    subTotal = 0;
                    for (int k = 0; k < dtLastPo.Rows.Count; k++)
                    {
                        if (!string.IsNullOrEmpty(dtLastPo.Rows[k]["PoValue"].ToString()))
                            subTotal = Convert.ToDouble(dtLastPo.Rows[k]["PoValue"].ToString());
                    }
                    dr = dtdisplay.NewRow();
                    dr["PoDt"] = "Total";
                    dr["PoValue"] = subTotal;
                    dtdisplay.Rows.Add(dr);
                }
                // On an exception, returnjson keeps its previous value, normally empty for the
                // request.
                returnjson = JsonConvert.SerializeObject(dtdisplay);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "PUV2", "MP_RPT_API.PurchaseReportSvcController.fnSupplierwisePOStsReport", null, null, null, null, null);
            }
            return returnjson;
        }
        /// <summary>
        /// This is the main supplier-wise PO status report. It lists the PO lines of one company in
        /// a date range, writes header fields (PO number, date, supplier, type and optionally
        /// value) only on the first line of each PO, and ends with a grand total row. The GRN
        /// number, PR number and PO value columns are fetched only when requested, by wrapping the
        /// base query.
        /// </summary>
        private string fnSupplierwisePOStsReport(Hashtable Param)
        {
            string FrmDate = Param["FrmDate"] != null ? Param["FrmDate"].ToString().Trim() : "";
            string Todate = Param["Todate"] != null ? Param["Todate"].ToString().Trim() : "";
            string PoType = Param["ddlPoType"] != null ? Param["ddlPoType"].ToString().Trim() : "";
            string SortBy = Param["SortBy"] != null ? Param["SortBy"].ToString().Trim() : "";
            string consreqs = Param["consreqs"] != null ? Param["consreqs"].ToString().Trim() : "";
            string mulReqType = Param["mulReqType"] != null ? Param["mulReqType"].ToString().Trim() : "";
            string ProdGrpId = Param["mulProdGrp"] != null ? Param["mulProdGrp"].ToString().Trim() : "";
            string ProductId = Param["ProductId"] != null ? Param["ProductId"].ToString().Trim() : "";
            string ProdSubGrpId = Param["mulProdSubGrp"] != null ? Param["mulProdSubGrp"].ToString().Trim() : "";
            string Costcenter = Param["Costcenter"] != null ? Param["Costcenter"].ToString().Trim() : "";
            string Basis = Param["Basis"] != null ? Param["Basis"].ToString().Trim() : "";
            string PoStatus = Param["ddlPoStatus"] != null ? Param["ddlPoStatus"].ToString().Trim() : "";
            string PrStatus = Param["PrStatus"] != null ? Param["PrStatus"].ToString().Trim() : "";
            string ReportType = Param["ReportType"] != null ? Param["ReportType"].ToString().Trim() : "";
            string chkPoValue = Param["chkPoValue"] != null ? Param["chkPoValue"].ToString().Trim() : "";
            string DDLSupplier = Param["ddlSupplier"] != null ? Param["ddlSupplier"].ToString().Trim() : "";
            string chkPRNo = Param["chkPRNo"] != null ? Param["chkPRNo"].ToString().Trim() : "";
            string chkGRNNDT = Param["chkGRNNDT"] != null ? Param["chkGRNNDT"].ToString().Trim() : "";
            string PoStsType = Param["ddlPoTrnType"] != null ? Param["ddlPoTrnType"].ToString().Trim() : "";
            string ArrngBY = Param["ddlArrangeBy"] != null ? Param["ddlArrangeBy"].ToString().Trim() : "";
            string ProdCat = "";
            string mRemarks = "";

            // ProdCat marks that a product filter was sent, which adds the MST_PROD join. mRemarks
            // marks that PR numbers, GRN numbers or the PO value were requested, which wraps the
            // query.
            if (ProdGrpId != "") ProdCat = "1";
            if (ProdSubGrpId != "") ProdCat = "1";
            if (ProductId != "") ProdCat = "1";
            if (chkPRNo == "1") mRemarks = "2";
            if (chkGRNNDT == "1") mRemarks = "2";
            if (chkPoValue == "1") mRemarks = "2";
        
            DataTable dtdisplay = new DataTable();
            DataRow dr = null;
            string chkMrno = "";
            string chkIXNO = "";
            string chkPONO = "";
            // mulReqType codes 2, 5 and 6 set chkMrno, chkIXNO and chkPONO.
            if (mulReqType != "")
            {
                string[] strarray = mulReqType.Split(',');
                if (strarray.Length > 0)
                {
                    for (int i = 0; i < strarray.Length; i++)
                    {
                        if (strarray[i] == "2")
                            chkMrno = "Click";
                        else if (strarray[i] == "5")
                            chkIXNO = "Click";
                        else if( strarray[i] == "6")
                            chkPONO = "Click";
                    }
                }
            }
           
            if (ProdGrpId != "")
            {
                string[] strarray = ProdGrpId.Split(',');
                ProdGrpId = "";
                if (strarray.Length > 0)
                {
                    for (int i = 0; i < strarray.Length; i++)
                    {
                        if (ProdGrpId == "")
                            ProdGrpId = "'" + strarray[i] + "'";
                        else
                            ProdGrpId = ProdGrpId + ",'" + strarray[i] + "'";
                    }
                }
            }
            if (ProductId != "")
            {
                string[] strarray = ProductId.Split(',');
                ProductId = "";
                if (strarray.Length > 0)
                {
                    for (int i = 0; i < strarray.Length; i++)
                    {
                        if (ProductId == "")
                            ProductId = "'" + strarray[i] + "'";
                        else
                            ProductId = ProductId + ",'" + strarray[i] + "'";
                    }
                }
            }
            // Subgroup entries are quoted whole: "S1-G1" stays 'S1-G1'. The query compares them
            // with PR.PROD_SUB_GR_ID + '-' + PR.PROD_GR_ID, so each pair must match exactly.
            if (ProdSubGrpId != "")
            {
                string[] strarray = ProdSubGrpId.Split(',');
                ProdSubGrpId = "";
                if (strarray.Length > 0)
                {
                    for (int i = 0; i < strarray.Length; i++)
                    {
                        if (ProdSubGrpId == "")
                            ProdSubGrpId = "'" + strarray[i] + "'";
                        else
                            ProdSubGrpId = ProdSubGrpId + ",'" + strarray[i] + "'";
                    }
                }
            }
            if (Costcenter != "")
            {
                string[] strarray = Costcenter.Split(',');
                Costcenter = "";
                if (strarray.Length > 0)
                {
                    for (int i = 0; i < strarray.Length; i++)
                    {
                        if (Costcenter == "")
                            Costcenter = "'" + strarray[i] + "'";
                        else
                            Costcenter = Costcenter + ",'" + strarray[i] + "'";
                    }
                }
            }
            // The supplier column is named PARTY_NMX to match the alias the query returns.
            dtdisplay.Columns.Add("DecimLen");
            dtdisplay.Columns.Add("vIndNo");
            dtdisplay.Columns.Add("PoTyId");
            dtdisplay.Columns.Add("UnitId");
            dtdisplay.Columns.Add("IXCOLINDNO");
            dtdisplay.Columns.Add("Prno");
            dtdisplay.Columns.Add("PoDt");
            dtdisplay.Columns.Add("ConsPrno");
            dtdisplay.Columns.Add("CnsPrDt");
            dtdisplay.Columns.Add("Prod_id");
            dtdisplay.Columns.Add("ProdNM");
            dtdisplay.Columns.Add("Uom");
            dtdisplay.Columns.Add("ixStatus");
            dtdisplay.Columns.Add("ixAby");
            dtdisplay.Columns.Add("ixADt");
            dtdisplay.Columns.Add("Remarks");
            dtdisplay.Columns.Add("P.R.Qty");
            dtdisplay.Columns.Add("ReceiptQty");
            dtdisplay.Columns.Add("PenIndentQt");
            dtdisplay.Columns.Add("shortclqty");
            dtdisplay.Columns.Add("Categry");
            dtdisplay.Columns.Add("Approvedt");
            dtdisplay.Columns.Add("PRStatus");
            dtdisplay.Columns.Add("Value");
            dtdisplay.Columns.Add("CostNM");
            dtdisplay.Columns.Add("ReqDate");
            dtdisplay.Columns.Add("POno");
            dtdisplay.Columns.Add("POSts");
            dtdisplay.Columns.Add("LstPoSuplier");
            dtdisplay.Columns.Add("GRNNo_Dt");
            dtdisplay.Columns.Add("JustfyRes");
            dtdisplay.Columns.Add("ReqInst");
            dtdisplay.Columns.Add("PRStsClr");
            dtdisplay.Columns.Add("PrItemClr");
            dtdisplay.Columns.Add("PrItmSts");
            dtdisplay.Columns.Add("PendPoUnits");
            dtdisplay.Columns.Add("PotrnType");
            dtdisplay.Columns.Add("Centrlpono");
            dtdisplay.Columns.Add("CntrlPoDt");
            dtdisplay.Columns.Add("uom_id");
            dtdisplay.Columns.Add("currency_id");
            dtdisplay.Columns.Add("ITEMSTATUS");
            dtdisplay.Columns.Add("value_basis");
            dtdisplay.Columns.Add("fPrNo");
            dtdisplay.Columns.Add("POStatus");
            dtdisplay.Columns.Add("ReceiptUnit");
            dtdisplay.Columns.Add("Category");
            dtdisplay.Columns.Add("grnnos");
            dtdisplay.Columns.Add("currency");
            dtdisplay.Columns.Add("PRNo");
            dtdisplay.Columns.Add("VAL_DECIM_LIMIT");
            dtdisplay.Columns.Add("PoUnits");
            dtdisplay.Columns.Add("status_ind");
            dtdisplay.Columns.Add("Balunit");
            dtdisplay.Columns.Add("ShortClsUnit");
            dtdisplay.Columns.Add("po_trn_uid");
            dtdisplay.Columns.Add("rate");
            dtdisplay.Columns.Add("PARTY_NMX");
            dtdisplay.Columns.Add("PROD_ID");
            dtdisplay.Columns.Add("PoValue");

            // Company formatting settings are read before the try block, so an exception from this
            // query is not logged here and leaves the action. compId sits inside one pair of
            // quotes, and when no row is found the fields keep their defaults.
            mSql = "SELECT CURRENCY_FORMAT,VAL_DECIM_LIMIT,CURRENCY_DELIMIT,CURRENCY_FORMAT FROM MST_COMPANY WHERE  COMPANY_ID IN('" + compId + "')";
            DataTable dtCurDelim = objCon.GetDatatable(mSql);
            if (dtCurDelim != null)
            {
                if (dtCurDelim.Rows.Count > 0)
                {
                    CURRENCY_FORMAT = dtCurDelim.Rows[0]["CURRENCY_FORMAT"].ToString().Trim();
                    CURRENCY_DELIMIT = dtCurDelim.Rows[0]["CURRENCY_DELIMIT"].ToString().Trim();
                    // VAL_DECIM_LIMIT is parsed only when present, and the result is written into
                    // every output line.
                    if (!string.IsNullOrEmpty(dtCurDelim.Rows[0]["VAL_DECIM_LIMIT"].ToString().Trim())) VAL_DECIM_LIMIT = Convert.ToInt32(dtCurDelim.Rows[0]["VAL_DECIM_LIMIT"].ToString().Trim());
                    CurrFmt = dtCurDelim.Rows[0]["CURRENCY_FORMAT"].ToString().Trim();
                }
            }
            try
            {
                // With mRemarks "2", the base query becomes the derived table f1, so the GRN and
                // PR number functions and the PO value lookup run over its rows. The text is
                // appended with +=, which assumes PuSql is still empty at this point of the
                // request.
                if(mRemarks == "2")
                {
                    PuSql += "select *,dbo.PO_FN_GET_POITEMGRNOS_A (po_prod_uid) as grnnos , dbo.PO_FN_GET_POITEMprNOS_A (po_prod_uid) as prnnos from ( ";
                }
                // DS_DISP_SR_NO falls back to DISP_SR_NO when empty. Product and party names come
                // from correlated subqueries, so ProdNm is NULL for products not flagged SALE_IND
                // 2. The status texts append the next approval level for status 1 lines with
                // apr_lvl at least 1: apr_lvl 2 adds "(3)".
                PuSql += "  SELECT A.COMPANY_ID,a.po_trn_ind,case ISNULL(A.DS_DISP_SR_NO,'') when '' then cast(A.DISP_SR_NO as varchar(20)) else a.DS_DISP_SR_NO End as DS_DISP_SR_NO, a.disp_sr_no,convert(varchar ,a.po_dt,103) as po_dt,a.currency_id,a.po_trn_uid,a.vend_id,po_prod_uid,  " +
                    "	(select prod_nm1 +' ' +isnull(prod_nm2,'') from mst_prod where company_id=b.company_id and prod_id=b.prod_id and sale_ind=2) as ProdNm,   " +
                    "	iif(b.inp_item_cat=2,(select prod_cat_nm from mst_prod_category where company_id=b.company_id and prod_cat_id=b.prod_cat_id),'') as prod_cat_nm,b.PROD_ID, " +
                    "	 b.INP_ITEM_CAT,b.s_item_nm,b.prod_cat_id, b.uom_id,b.tot_po_unit,b.uom_conv_factor_base,b.TOT_PO_RECPT_UNIT,  " +
                    "	 isnull(b.value_basis,'Q') as valueBasis,b.status_ind,b.rate,  " +
                    "	 (select party_nm from mst_party where COMPANY_ID=a.COMPANY_ID AND PARTY_ID=a.vend_id  AND  PARTY_TY_ID='S') AS PARTY_NMX,  " +
                    "	LEFT(dbo.PO_FN_ITEMSTATUS_TXT(a.status_ind,'PO',a.HLD_ind,a.RET_IND),20)  " +
                    "	+iif(b.status_ind=1 and isnull(b.apr_lvl,0)>=1,  " +
                    "	'('+cast(isnull(b.apr_lvl,0)+1 as varchar(2))+')','') as POLineStatus ,    " +
                    "	 RIGHT(dbo.PO_FN_ITEMSTATUS_TXT(a.status_ind,'PO',a.HLD_ind,a.RET_IND),10) as POLineStsClr,     " +
                    "	 LEFT(dbo.PO_FN_STATUS_TXT(a.status_ind,'PO',a.HLD_ind,a.RET_IND),20)  " +
                    "	+iif(b.status_ind=1 and isnull(b.apr_lvl,0)>=1,  " +
                    "	'('+cast(isnull(b.apr_lvl,0)+1 as varchar(2))+')','') as Po_Status,   " +
                    "	 RIGHT(dbo.PO_FN_STATUS_TXT(a.status_ind,'PO',   " +
                    "	a.HLD_ind,a.RET_IND),10) as PoStatusClr " +
                    "	 from po_po a  " +
                    "	  " +
                    "	 inner join  " +
                    "	 PO_PO_PROD B " +
                    "	 ON a.company_id =b.company_id " +
                    "	 and a.unit_id=b.unit_id " +
                    "	 and a.po_ty_id=b.po_ty_id " +
                    "	 and a.po_no=b.po_no ";

                // The MST_PROD join is inner and carries the filters in its ON clause, so with any
                // product filter a line is kept only if its product matches them.
                if (ProdCat != "")
                {
                    PuSql = PuSql + "  INNER JOIN MST_PROD PR ON PR.COMPANY_ID = a.COMPANY_ID AND PR.PROD_ID = b.PROD_ID ";
                    if (ProdGrpId != "")
                        PuSql = PuSql + " AND PR.PROD_GR_ID IN(" + ProdGrpId.Trim() + ")";
                    if (ProdSubGrpId != "")
                    {
                        PuSql = PuSql + " AND PR.PROD_SUB_GR_ID +'-'+PR.PROD_GR_ID IN(" + ProdSubGrpId.Trim() + ")";
                    }
                    if (ProductId != "")
                    {
                        PuSql = PuSql + " and PR.PROD_ID IN(" + ProductId.Trim() + ")";
                    }
                }

                // An empty From or To date makes DateConvertion throw inside the try, and the
                // catch logs it.
                PuSql = PuSql + "  WHERE A.COMPANY_ID ='" + compId.Trim() + "' AND A.PO_DT    BETWEEN '" + DateConvertion(FrmDate) + "' AND '" + DateConvertion(Todate) + "'";
                if (Basis == "2")
                {
                    PuSql += " and a.TRN_GS_CAT='S' ";
                }
                else
                    PuSql += " and a.TRN_GS_CAT='G' ";
                // ddlSupplier is compared with the line's VEND_ID, so it must be a party id, not a
                // name.
                if (DDLSupplier != "")
                    PuSql = PuSql + "AND b.VEND_ID='" + DDLSupplier.Trim() + "'";
                if (PoStatus != "")
                {
                    PuSql = PuSql + " and b.status_ind='" + PoStatus + "' ";
                }
                // Unlike the PO-value variant, an empty PoType skips the filter here, and any
                // non-empty value, including ALL, is compared with po_ty_id.
                if (PoType != "")
                {
                    PuSql = PuSql + " and a.po_ty_id='" + PoType.Trim() + "'  ";
                }
                // ddlPoTrnType filters on po_trn_ind, with NULL treated as 0.
                if (PoStsType != "")
                {
                    PuSql = PuSql + " and isnull(a.po_trn_ind,0)= '" + PoStsType.Trim() + "'";
                }
                // This closes the derived table f1; it must match the opening added when mRemarks
                // is "2".
                if (mRemarks == "2")
                {
                    PuSql += " ) f1";
                }
                // CROSS APPLY keeps only POs that have a PO_PO_DET row with TAX_ID 'AMT', and
                // repeats a line for each such row. Without mRemarks "2" there is no POVALUE
                // column. The loop reads POVALUE only when chkPoValue is "1", which always sets
                // mRemarks.
                if (mRemarks == "2")
                {
                    PuSql += " CROSS APPLY (SELECT TAX_AMT as POVALUE FROM PO_PO_DET  WHERE PO_TRN_UID=f1.PO_TRN_UID AND TAX_ID='AMT') K1";
                }

                // ddlArrangeBy "1" orders by supplier name and then PO number, and "2" by PO
                // number and then supplier. Other values add no ORDER BY, and the first-line
                // detection below only compares each row with the previous one.
                if (ArrngBY == "1")
                {
                    PuSql += " ORDER BY PARTY_NMX,VEND_ID,DISP_SR_NO";
                }
                if (ArrngBY == "2")
                {
                    PuSql += " ORDER BY DISP_SR_NO,PARTY_NMX,VEND_ID";
                }

                // The category and currency tables are loaded once, for in-memory lookups per
                // line.
                DataTable PO_DT = objCon.GetDatatable(PuSql);
                PuSql = "select prod_cat_id,prod_cat_nm from mst_prod_category where COMPANY_ID='" + compId.Trim() + "'";
                DataTable Category_DT = objCon.GetDatatable(PuSql);
                PuSql = "select store_id,store_nm from str_store where COMPANY_ID='" + compId.Trim() + "'";
                DataTable StoreNM = objCon.GetDatatable(PuSql);
                PuSql = "select currency_id,currency_nm from mst_currency";
                DataTable currency_DT = objCon.GetDatatable(PuSql);

                // PreStatus remembers the previous line's PO, PoValue carries the current PO's
                // amount into GrandTotal, and GrandTotal sums the PO values.
                dr = null;
                string PreStatus = "";
                double PoValue = 0;
                string strbalunit = "";
                double GrandTotal = 0, TotPoUnit = 0, UomConFactor = 0, TotPoreceUnit = 0, BalUnit = 0;
                for (int i = 0; i < PO_DT.Rows.Count; i++)
                {
                    dr = dtdisplay.NewRow();
                    string PO_TRN_UID = PO_DT.Rows[i]["po_trn_uid"].ToString().Trim();
                    string po_trn_ind = PO_DT.Rows[i]["po_trn_ind"].ToString().Trim();
                    // Header fields are written only on the first line of a PO. Later lines of the
                    // same PO leave them empty, which produces the grouped layout.
                    if (PreStatus != PO_TRN_UID)
                    {
                        dr["PONo"] = PO_DT.Rows[i]["DS_DISP_SR_NO"].ToString().Trim();
                        dr["PoDt"] = PO_DT.Rows[i]["po_dt"].ToString().Trim();
                        dr["PARTY_NMX"] = PO_DT.Rows[i]["PARTY_NMX"].ToString().Trim();
                        // po_trn_ind 4 and 5 are labelled "Consolidated Po" and "Distribute
                        // Property Po" here; other values are labelled Regular.
                        if (po_trn_ind == "4")
                        {
                            dr["PotrnType"] = "Consolidated Po";
                        }
                        else if (po_trn_ind == "5")
                        {
                            dr["PotrnType"] = "Distribute  Property Po";
                        }
                        else
                        {
                            dr["PotrnType"] = "Regular";
                        }
                      
                        // The PO value is taken from the first line only, so GrandTotal counts
                        // each PO once. A PO worth 500 with three lines adds 500, then 0 and 0,
                        // because PoValue is reset after every line.
                        if (chkPoValue == "1")
                        {
                            dr["PoValue"] = PO_DT.Rows[i]["POVALUE"].ToString().Trim();
                            PoValue = PO_DT.Rows[i]["POVALUE"] != null && PO_DT.Rows[i]["POVALUE"].ToString().Trim() != "" ? Convert.ToDouble(PO_DT.Rows[i]["POVALUE"].ToString().Trim()) : 0;
                        }
                    }
                    // Every line carries the company's VAL_DECIM_LIMIT, read before the query.
                    dr["VAL_DECIM_LIMIT"] = VAL_DECIM_LIMIT;
                    dr["po_trn_uid"] = PO_DT.Rows[i]["po_trn_uid"].ToString().Trim();
                    dr["POStatus"] = PO_DT.Rows[i]["Po_Status"].ToString().Trim();
                   
                    // grnnos and prnnos exist in the result only when mRemarks "2" added them, and
                    // these same flags are what set mRemarks.
                    if (chkGRNNDT == "1") dr["grnnos"] = PO_DT.Rows[i]["grnnos"].ToString().Trim();
                    if (chkPRNo == "1") dr["PRNo"] = PO_DT.Rows[i]["prnnos"].ToString().Trim();
                    dr["PROD_ID"] = PO_DT.Rows[i]["PROD_ID"].ToString().Trim();
                    dr["PrItmSts"] = PO_DT.Rows[i]["POLineStatus"].ToString().Trim();
                    dr["PrItemClr"] = PO_DT.Rows[i]["POLineStsClr"].ToString().Trim();
                    dr["PrItmSts"] = PO_DT.Rows[i]["POLineStatus"].ToString().Trim();
                    dr["ProdNm"] = PO_DT.Rows[i]["ProdNm"].ToString().Trim();
                    // The category name looked up here is replaced a few lines below.
                    DataRow[] CategoryRows = Category_DT.Select(" prod_cat_id = '" + PO_DT.Rows[i]["prod_cat_id"].ToString().Trim() + "'");
                    if (CategoryRows.Count() > 0)
                        dr["Category"] = CategoryRows[0].ItemArray[1].ToString().Trim();
                    dr["uom_id"] = PO_DT.Rows[i]["uom_id"].ToString().Trim();
                    DataRow[] requrows = currency_DT.Select(" currency_id='" + PO_DT.Rows[i]["currency_id"].ToString().Trim() + "'");
                    if (requrows.Count() > 0)
                        dr["currency"] = requrows[0].ItemArray[1].ToString().Trim();
                    dr["uom_id"] = PO_DT.Rows[i]["uom_id"].ToString().Trim();
                    dr["rate"] = PO_DT.Rows[i]["rate"].ToString().Trim();
                    // This overwrites the category name looked up above. The Category column ends
                    // up holding S_ITEM_NM for service lines and PROD_ID for all others.
                    if (PO_DT.Rows[i]["INP_ITEM_CAT"].ToString().Trim() == "2") dr["Category"] = PO_DT.Rows[i]["s_item_nm"].ToString().Trim(); else dr["Category"] = PO_DT.Rows[i]["PROD_ID"].ToString().Trim();

                    // As in the PO-value variant, empty quantity columns leave the previous line's
                    // numbers in place.
                    if (PO_DT.Rows[i]["tot_po_unit"].ToString().Trim() != "") TotPoUnit = Convert.ToDouble(PO_DT.Rows[i]["tot_po_unit"].ToString().Trim());
                    if (PO_DT.Rows[i]["uom_conv_factor_base"].ToString().Trim() != "") UomConFactor = Convert.ToDouble(PO_DT.Rows[i]["uom_conv_factor_base"].ToString().Trim());
                    if (PO_DT.Rows[i]["tot_po_recpt_unit"].ToString().Trim() != "") TotPoreceUnit = Convert.ToDouble(PO_DT.Rows[i]["tot_po_recpt_unit"].ToString().Trim());

                    // Q divides by the conversion factor to give purchase units, and F keeps raw
                    // amounts. The query maps a NULL basis to Q.
                    if (PO_DT.Rows[i]["valuebasis"].ToString().Trim() == "Q")
                    {
                        dr["Value"] = "Qty";
                        dr["PoUnits"] = TotPoUnit / UomConFactor;
                        dr["ReceiptUnit"] = TotPoreceUnit / UomConFactor;
                    }
                    else if (PO_DT.Rows[i]["valuebasis"].ToString().Trim() == "F")
                    {
                        dr["PoUnits"] = TotPoUnit;
                        dr["ReceiptUnit"] = TotPoreceUnit;
                        dr["Value"] = "Fixed Amt";
                    }
                    strbalunit = PO_DT.Rows[i]["status_ind"].ToString().Trim();
                    // Balunit is filled only for line status 2, while ShortClsUnit below is filled
                    // for every line.
                    if (strbalunit == "2")
                    {
                        BalUnit = (TotPoUnit - TotPoreceUnit);
                        dr["Balunit"] = BalUnit / UomConFactor;
                    }
                    dr["ShortClsUnit"] = (TotPoUnit - TotPoreceUnit) / UomConFactor;
                    string deppri = PO_DT.Rows[i]["disp_sr_no"].ToString().Trim();
                    // GrandTotal adds PoValue, which is non-zero only on a PO's first line when
                    // values were requested.
                    GrandTotal += PoValue;
                    dtdisplay.Rows.Add(dr);
                    PoValue = 0;
                    PreStatus = PO_TRN_UID.Trim();
                }
                // The closing row is added whenever lines exist. Its PoValue and Gr.Total label
                // are filled only when PO values were requested; otherwise it is an empty row.
                if (dtdisplay.Rows.Count > 0)
                {
                    dr = dtdisplay.NewRow();
                    if (chkPoValue == "1") dr["PoValue"] = GrandTotal;
                    if (chkPoValue == "1") dr["PARTY_NMX"] = "Gr.Total";
                    dtdisplay.Rows.Add(dr);
                }
                // On an exception, returnjson keeps its previous value.
                returnjson = JsonConvert.SerializeObject(dtdisplay);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "PUV2", "MP_RPT_API.PurchaseReportSvcController.fnSupplierwisePOStsReport", null, null, null, null, null);
            }
            return returnjson;
        }
        /// <summary>
        /// Indent line report for one company, built from po_indent and po_indent_prod_v2. It
        /// selects each line with its linked indent, PO, GRN and status texts, and applies date,
        /// status, class and product filters. For ItemStatus it inserts heading rows for each
        /// product group and service item. Only the first row of each INDENT_PROD_UID is kept.
        /// </summary>
        private string LoadRequsitionGrd(Hashtable Param)
        {
            string FrmDate = Param["FrmDate"] != null ? Param["FrmDate"].ToString().Trim() : "";
            string Todate = Param["Todate"] != null ? Param["Todate"].ToString().Trim() : "";
            string PoType = Param["PoType"] != null ? Param["PoType"].ToString().Trim() : "";
            string SortBy = Param["SortBy"] != null ? Param["SortBy"].ToString().Trim() : "";
            string consreqs = Param["consreqs"] != null ? Param["consreqs"].ToString().Trim() : "";
            string mulReqType = Param["mulReqType"] != null ? Param["mulReqType"].ToString().Trim() : "";
            string ProdGrpId = Param["ProdGrpId"] != null ? Param["ProdGrpId"].ToString().Trim() : "";
            string ProductId = Param["ProductId"] != null ? Param["ProductId"].ToString().Trim() : "";
            string ProdSubGrpId = Param["ProdSubGrpId"] != null ? Param["ProdSubGrpId"].ToString().Trim() : "";
            string Costcenter = Param["Costcenter"] != null ? Param["Costcenter"].ToString().Trim() : "";
            string Basis = Param["Basis"] != null ? Param["Basis"].ToString().Trim() : "";
            string PoStatus = Param["PoStatus"] != null ? Param["PoStatus"].ToString().Trim() : "";
            string PrStatus = Param["PrStatus"] != null ? Param["PrStatus"].ToString().Trim() : "";
            string ReportType = Param["ReportType"] != null ? Param["ReportType"].ToString().Trim() : "";
            string DDLSupplier = Param["DDLSupplier"] != null ? Param["DDLSupplier"].ToString().Trim() : "";
            DataTable dtdisplay = new DataTable();
            DataRow dr = null;
            string chkMrno = "";
            string chkIXNO = "";
            string chkPONO = "";
            // mulReqType codes 2, 5 and 6 set chkMrno, chkIXNO and chkPONO, which choose the
            // INDENT_CLASS_ID filter further down.
            if (mulReqType != "")
            {
                string[] strarray = mulReqType.Split(',');
                if (strarray.Length > 0)
                {
                    for (int i = 0; i < strarray.Length; i++)
                    {
                        if (strarray[i] == "2")
                            chkMrno = "Click";
                        else if (strarray[i] == "5")
                            chkIXNO = "Click";
                        else if (strarray[i] == "6")
                            chkPONO = "Click";
                    }
                }
            }
            // Group and product id lists are quoted for the IN clauses.
            if (ProdGrpId != "")
            {
                string[] strarray = ProdGrpId.Split(',');
                ProdGrpId = "";
                if (strarray.Length > 0)
                {
                    for (int i = 0; i < strarray.Length; i++)
                    {
                        if (ProdGrpId == "")
                            ProdGrpId = "'" + strarray[i] + "'";
                        else
                            ProdGrpId = ProdGrpId + ",'" + strarray[i] + "'";
                    }
                }
            }
            if (ProductId != "")
            {
                string[] strarray = ProductId.Split(',');
                ProductId = "";
                if (strarray.Length > 0)
                {
                    for (int i = 0; i < strarray.Length; i++)
                    {
                        if (ProductId == "")
                            ProductId = "'" + strarray[i] + "'";
                        else
                            ProductId = ProductId + ",'" + strarray[i] + "'";
                    }
                }
            }
            string SubGrpID = "";
            string GrpID = "";
            // Subgroup entries are split into separate subgroup and group lists, as in
            // fnSuprateAgrmentLoad, and ProdSubGrpId keeps the last raw entry so the checks below
            // still see it as non-empty.
            if (ProdSubGrpId != "")
            {
                string[] strarray = ProdSubGrpId.Split(',');
                ProdSubGrpId = "";
                if (strarray.Length > 0)
                {
                    for (int i = 0; i < strarray.Length; i++)
                    {
                        ProdSubGrpId = strarray[i];
                        string[] StrArray2 = ProdSubGrpId.Split('-');
                        if (SubGrpID == "")
                            SubGrpID = "'" + StrArray2[0] + "'";
                        else
                            SubGrpID = SubGrpID + ",'" + StrArray2[0] + "'";
                        if (GrpID == "")
                            GrpID = "'" + StrArray2[1] + "'";
                        else
                            GrpID = GrpID + ",'" + StrArray2[1] + "'";
                    }
                }
            }
            if (Costcenter != "")
            {
                string[] strarray = Costcenter.Split(',');
                Costcenter = "";
                if (strarray.Length > 0)
                {
                    for (int i = 0; i < strarray.Length; i++)
                    {
                        if (Costcenter == "")
                            Costcenter = "'" + strarray[i] + "'";
                        else
                            Costcenter = Costcenter + ",'" + strarray[i] + "'";
                    }
                }
            }
            dtdisplay.Columns.Add("DecimLen");
            dtdisplay.Columns.Add("vIndNo");
            dtdisplay.Columns.Add("PoTyId");
            dtdisplay.Columns.Add("UnitId");
            dtdisplay.Columns.Add("IXCOLINDNO");
            dtdisplay.Columns.Add("Prno");
            dtdisplay.Columns.Add("PoDt");
            dtdisplay.Columns.Add("ConsPrno");
            dtdisplay.Columns.Add("CnsPrDt");
            dtdisplay.Columns.Add("Prod_id");
            dtdisplay.Columns.Add("ProdNM");
            dtdisplay.Columns.Add("Uom");
            dtdisplay.Columns.Add("ixStatus");
            dtdisplay.Columns.Add("ixAby");
            dtdisplay.Columns.Add("ixADt");
            dtdisplay.Columns.Add("Remarks");
            dtdisplay.Columns.Add("P.R.Qty");
            dtdisplay.Columns.Add("ReceiptQty");
            dtdisplay.Columns.Add("PenIndentQt");
            dtdisplay.Columns.Add("shortclqty");
            dtdisplay.Columns.Add("Categry");
            dtdisplay.Columns.Add("Approvedt");
            dtdisplay.Columns.Add("PRStatus");
            dtdisplay.Columns.Add("Value");
            dtdisplay.Columns.Add("CostNM");
            dtdisplay.Columns.Add("ReqDate");
            dtdisplay.Columns.Add("ponos");
            dtdisplay.Columns.Add("POSTATUS");
            dtdisplay.Columns.Add("LstPoSuplier");
            dtdisplay.Columns.Add("grnnos");
            dtdisplay.Columns.Add("JustfyRes");
            dtdisplay.Columns.Add("ReqInst");
            dtdisplay.Columns.Add("PRStsClr");
            dtdisplay.Columns.Add("PrItemClr");
            dtdisplay.Columns.Add("PrItmSts");
            dtdisplay.Columns.Add("PendPoUnits");
            dtdisplay.Columns.Add("POstatus");
            dtdisplay.Columns.Add("LinepoCLR");
            dtdisplay.Columns.Add("OrdQty");
            dtdisplay.Columns.Add("P.R.Units");
            dtdisplay.Columns.Add("status_po");
            dtdisplay.Columns.Add("POstatus1");
            dtdisplay.Columns.Add("POstatusclr");

            try
            {
               
                // consolidated_no and consolidated_date come from the indent k1 that holds the
                // line referenced by b.k_indent_prod_uid. ITEMNAME uses the product names for
                // category 0 and S_ITEM_NM for 2. Uom falls back to B.UOM_ID when MST_UOM has no
                // short name.
                PuSql = "select  b.INDENT_PROD_UID,A.INDENT_NO,A.COMPANY_ID,A.NARRATION,b.store_id,A.STATUS_IND,A.COST_ID,A.HLD_IND,A.RET_IND,A.DISP_NO,A.APPROVE_BY,  " +
                    "	 " +
                    "	b.STATUS_IND as status_po,b.UOM_ID,B.PO_TY_ID,B.QTY,B.uom_conv_factor_base,B.value_basis,B.prod_cat_id,B.req_value,B.tot_req_unit as tot_req_unit,B.tot_po_unit,B.tot_recpt_unit,B.tot_po_recpt_unit, " +
                    "	b.APPROVE_REMARK,  " +
                    "	b.item_narration,b.po_rem,C.prod_id,convert(varchar ,A.INDENT_DT,103) as PrDt,   " +
                    "	convert(varchar ,A.approve_dt,103) as ApproveDt,   " +
                    "	k1.disp_no as consolidated_no,   " +
                    "	CASE ISNULL(B.INP_ITEM_CAT,0)  " +
                    "	 WHEN 0 THEN c.PROD_NM1+' '+c.PROD_NM2  " +
                    "	 WHEN 2 THEN B.S_ITEM_NM END  " +
                    "	AS ITEMNAME,   " +
                    "	CASE LEN(ISNULL(U.SHRT_NM,'')) " +
                    "	 WHEN 0 THEN B.UOM_ID " +
                    "	 ELSE U.SHRT_NM " +
                    "	 END Uom, " +
                    "	convert(varchar ,k1.indent_dt,103) as consolidated_date, " +
                    "	convert(varchar ,a.require_dt,103) as RequireDt,    " +
                    "	left(dbo.PO_FN_ITEMSTATUS_TXT(a.status_ind,'PR',a.HLD_ind,a.RET_IND),20)+iif(b.status_ind=1 and isnull(b.apr_lvl,0)>=1,'('+cast(isnull(b.apr_lvl,0)+1 as varchar(2))+')','') as LineStatus,     " +
                    "	 RIGHT(dbo.PO_FN_ITEMSTATUS_TXT(a.status_ind,'PR',a.HLD_ind,a.RET_IND),10) as LineStsClr,  " +
                    "	left(dbo.PO_FN_STATUS_TXT(a.status_ind,'PR',a.HLD_ind,a.RET_IND),20) as Status1,    " +
                    "	Right(dbo.PO_FN_STATUS_TXT(a.status_ind,'PR',a.HLD_ind,a.RET_IND),10) as PRStatusClr,  " +
                    "	c.prod_nm1,c.prod_nm2 ,dbo.PO_FN_GET_PRITEMPONOS_A(b.indent_prod_uid) as ponos,   " +
                    "	left(dbo.PO_FN_STATUS_TXT(b.status_ind,'PR',a.HLD_ind,a.RET_IND),20) as POstatus,  " +
                    "	Right(dbo.PO_FN_STATUS_TXT(b.status_ind,'PR',a.HLD_ind,a.RET_IND),10) as LinepoCLR, " +
                    "	DBO.PO_FN_GET_PRITEMGRNOS_A(B.indent_prod_uid) as grnnos,  " +
                    "	DBO.PO_FN_GET_PRITEMPOSTATUS_A(B.indent_prod_uid) as POSTATUS1,";
                // For ItemStatus, the SELECT also returns x_prod_cat_nm and prod_gr_nm, and the
                // joins to d and e are added below. The loop reads prod_gr_nm only for that report
                // type, so these parts must change together.
                if (ReportType == "ItemStatus")
                    PuSql += " Case when b.inp_item_cat='2'then d.prod_cat_nm else '' end  as x_prod_cat_nm,e.prod_gr_nm, ";
                // PO_FN_PR_PENDPOQTY gives each line's pending PO quantity in base units; the loop
                // divides it by the factor.
                PuSql += " dbo.PO_FN_PR_PENDPOQTY (b.indent_prod_uid) as totpendingqty," +
                    "	b.INP_ITEM_CAT,b.S_ITEM_NM from po_indent a inner join po_indent_prod_v2 b on a.indent_trn_uid=b.indent_trn_uid " +
                    "	 left outer join mst_prod c on c.company_id=b.company_id and c.prod_id=b.prod_id " +
                    "	 left outer join po_indent_prod_v2 k2 on k2.indent_prod_uid=b.k_indent_prod_uid  " +
                    "	 left outer join po_indent k1 on k1.indent_trn_uid=k2.indent_trn_uid  " +
                    " 	 LEFT OUTER JOIN MST_UOM  U ON U.UOM_ID=B.UOM_ID";
                if (ReportType == "ItemStatus")
                {
                    PuSql += " left outer join mst_prod_category d on d.company_id=b.company_id and d.prod_cat_id=b.prod_cat_id  " +
                        " left outer join mst_prod_group e on e.company_id=c.company_id and e.prod_gr_id=c.prod_gr_id";
                }
                PuSql = PuSql + " where A.COMPANY_ID='" + compId.Trim() + "'";
                // Basis "2" keeps service headers; any other value keeps goods.
                if (Basis == "2")
                {
                    PuSql += " and a.TRN_GS_CAT='S' ";
                } else
                PuSql += " and a.TRN_GS_CAT='G' "; 

                // consreqs "0" keeps lines not marked with k_indent. Any other value keeps only
                // lines linked to another line through k_indent_prod_uid, and filters on that
                // linked indent's date.
                if (consreqs == "0")
                {
                    PuSql = PuSql + " and b.k_indent is null ";
                }
                else
                {
                    PuSql = PuSql + " and b.k_indent is null and b.k_indent_prod_uid is not null " +
                     " and k1.indent_dt between '" + DateConvertion(FrmDate) + "' " +
                        "	AND '" + DateConvertion(Todate) + "' ";
                }
                // An empty PoType skips the filter.
                if (PoType != "")
                {
                    PuSql = PuSql + " and a.po_ty_id='" + PoType.Trim() + "'  ";
                }
                if (ProdGrpId != "" && ProdSubGrpId == "")
                    PuSql = PuSql + " AND c.PROD_GR_ID IN(" + ProdGrpId + ")";
                if (ProductId != "")
                    PuSql = PuSql + " AND c.PROD_ID IN(" + ProductId + ")";
                if (ProdSubGrpId != "")
                {
                    PuSql = PuSql + " AND c.PROD_GR_ID IN(" + GrpID + ") AND c.prod_SUB_GR_ID IN(" + SubGrpID + ")";
                }
                if (Costcenter != "") PuSql = PuSql + " AND a.COST_ID  IN(" + Costcenter + ")";
                // SortBy chooses which date the range applies to: 1 the indent date, 2 the
                // approval date, 3 the required date. Other values add no date filter.
                if (SortBy == "1")
                {
                    PuSql = PuSql + " and A.INDENT_DT   BETWEEN '" + DateConvertion(FrmDate) + "' AND '" + DateConvertion(Todate) + "'";
                }
                else if (SortBy == "2")
                {
                    PuSql = PuSql + " and A.APPROVE_DT   BETWEEN '" + DateConvertion(FrmDate) + "' AND '" + DateConvertion(Todate) + "'";
                }
                else if (SortBy == "3")
                {
                    PuSql = PuSql + " and A.REQUIRE_DT    BETWEEN '" + DateConvertion(FrmDate) + "' AND '" + DateConvertion(Todate) + "'";
                }
                // PrStatus codes map to header status_ind values. M7 means status 1 and held, and
                // M1 filters on the line status instead. An unknown code adds nothing.
                if (PrStatus == "M0")
                    PuSql += " and a.status_ind is null ";
                else if (PrStatus == "M4")
                    PuSql += " and a.status_ind ='1' ";
                else if (PrStatus == "M8")
                    PuSql += " and (a.status_ind ='2' or a.status_ind ='2' or a.status_ind ='6')";
                else if (PrStatus == "M3")
                    PuSql += " and a.status_ind ='5' ";
                else if (PrStatus == "M6")
                    PuSql += " and a.status_ind ='9' ";
                else if (PrStatus == "M9")
                    PuSql += " and a.status_ind ='8' ";
                else if (PrStatus == "M5")
                    PuSql += " and a.status_ind ='6' ";
                else if (PrStatus == "M7")
                    PuSql += " and a.status_ind ='1' and a.HLD_ind='1' ";
                else if (PrStatus == "M1")
                    PuSql += " and b.status_ind ='2' ";


                // PoStatus codes filter the line status_ind: M0 NULL, M3 1, M1 any of 2, 5 or 6,
                // M2 5, M4 9 and M5 6.
                if (PoStatus == "M0")
                    PuSql += " and b.status_ind is null ";
                else if (PoStatus == "M3")
                    PuSql += " and b.status_ind ='1' ";
                else if (PoStatus == "M1")
                    PuSql += " and (b.status_ind='2' or b.status_ind ='5' or b.status_ind ='6') ";
                else if (PoStatus == "M2")
                    PuSql += " and b.status_ind ='5' ";
                else if (PoStatus == "M4")
                    PuSql += " and b.status_ind ='9' ";
                else if (PoStatus == "M5")
                    PuSql += " and b.status_ind ='6' ";

                // The class filter follows the three request-type flags. One flag alone gives D, N
                // or R, and two flags give their pair. No flag gives N and R. With all three set
                // none of these conditions hold, so no class filter is added.
                if (chkMrno != "" && chkIXNO == "" && chkPONO == "")
                {
                    PuSql += " and a.INDENT_CLASS_ID='D'  ";
                }
                if (chkMrno == "" && chkIXNO != "" && chkPONO == "")
                {
                    PuSql += " and a.INDENT_CLASS_ID='N'  ";
                }
                if (chkMrno == "" && chkIXNO == "" && chkPONO != "")
                {
                    PuSql += " and a.INDENT_CLASS_ID='R'  ";
                }
                if (chkMrno != "" && chkIXNO != "" && chkPONO == "")
                {
                    PuSql += "  and a.INDENT_CLASS_ID IN ('D','N')  ";
                }
                if (chkMrno != "" && chkIXNO == "" && chkPONO != "")
                {
                    PuSql += "  and a.INDENT_CLASS_ID IN ('D','R')";
                }
                if (chkMrno == "" && chkIXNO != "" && chkPONO != "")
                {
                    PuSql += "  and a.INDENT_CLASS_ID IN ('N','R')";
                }
                if (chkMrno == "" && chkIXNO == "" && chkPONO == "")
                {
                    PuSql += "  and a.INDENT_CLASS_ID IN ('N','R')";
                }

                // ItemStatus sorts by item category, group name and product, so the heading logic
                // below sees each group contiguously. PRStatus sorts by line id, and other report
                // types add no ORDER BY.
                if (ReportType == "ItemStatus")
                {
                    PuSql += " order by b.inp_item_cat, e.prod_gr_nm,c.prod_nm1,c.prod_id,x_prod_cat_nm,a.indent_trn_uid ";
                }
                if (ReportType == "PRStatus")
                {
                    PuSql += "order by indent_prod_uid";
                }

                // The category and store tables are loaded once, for in-memory name lookups per
                // line.
                DataTable PO_DT = objCon.GetDatatable(PuSql);
                PuSql = "select prod_cat_id,prod_cat_nm from mst_prod_category where COMPANY_ID='" + compId.Trim() + "'";
                DataTable Category_DT = objCon.GetDatatable(PuSql);
                PuSql = "select store_id,store_nm from str_store where COMPANY_ID='" + compId.Trim() + "'";
                DataTable StoreNM = objCon.GetDatatable(PuSql);

                if (PO_DT != null && PO_DT.Rows.Count > 0)
                {
                    string decimlen = "", strIX = "", strIX1 = "", strIXYN = "";
                    string mIXcol = "";
                    double TotPoUnit = 0, UomConFactor = 0, TotPoreceUnit = 0, PoUnits = 0, reqUnit = 0, reqValue = 0, ClsUnit = 0;
                    string PendposStatus = "";
                    dr = dtdisplay.NewRow();
                    string POGroup = "", POGroup1 = "";
                    bool mIXDenom = false;
                    string PreStatus = "", IndentProdUid = "";
                    // For ItemStatus, a heading row is inserted before the first row of each
                    // group, and the same source row is then processed again by stepping i back
                    // one and continuing.
                    for (int i = 0; i < PO_DT.Rows.Count; i++)
                    {
                        dr = dtdisplay.NewRow();
                        // All quantities are reset for each row, so empty columns count as 0
                        // instead of carrying over.
                        TotPoUnit = 0; UomConFactor = 0; TotPoreceUnit = 0; PoUnits = 0; reqUnit = 0; reqValue = 0;
                        IndentProdUid = PO_DT.Rows[i]["INDENT_PROD_UID"].ToString().Trim();
                        if (ReportType == "ItemStatus")
                        {
                            if (PO_DT.Rows[i]["prod_gr_nm"].ToString().Trim() != "")
                            {
                                POGroup = PO_DT.Rows[i]["prod_gr_nm"].ToString().Trim();
                                // A new group name adds a heading row with vIndNo "Head" and the
                                // group name as ProdNM. On the repeat pass POGroup1 already equals
                                // that name, so the row falls through to normal processing.
                                if (POGroup != POGroup1 || (i == 0 && POGroup1 == ""))
                                {
                                    dr["ProdNM"] = PO_DT.Rows[i]["prod_gr_nm"].ToString().Trim();
                                    POGroup1 = PO_DT.Rows[i]["prod_gr_nm"].ToString().Trim();
                                    dr["vIndNo"] = "Head";
                                    dtdisplay.Rows.Add(dr);
                                    i = i - 1;
                                    continue;
                                }
                            }
                            else if (PO_DT.Rows[i]["INP_ITEM_CAT"].ToString().Trim() == "2" && mIXDenom == false)
                            {
                                dr["ProdNM"] = PO_DT.Rows[i]["S_ITEM_NM"].ToString().Trim();
                                dr["vIndNo"] = "Head";
                                dtdisplay.Rows.Add(dr);
                                mIXDenom = true;
                                i = i - 1;
                                continue;
                            }
                        }

                        if (PO_DT.Rows[i]["UOM_ID"].ToString().Trim() != "")
                        {
                            dr["DecimLen"] = decimlen;
                        }
                        // vIndNo is left empty when INDENT_NO is empty, which keeps it distinct
                        // from heading rows marked "Head".
                        if (PO_DT.Rows[i]["INDENT_NO"].ToString().Trim() != "")
                        {
                            strIX = PO_DT.Rows[i]["INDENT_NO"].ToString().Trim();
                            dr["vIndNo"] = PO_DT.Rows[i]["INDENT_NO"].ToString().Trim();
                        }
                        if (PO_DT.Rows[i]["PO_TY_ID"].ToString().Trim() != "")
                        {
                            dr["PoTyId"] = PO_DT.Rows[i]["PO_TY_ID"].ToString().Trim();
                        }
                        dr["IXCOLINDNO"] = PO_DT.Rows[i]["INDENT_NO"].ToString().Trim();
                        dr["Prno"] = PO_DT.Rows[i]["disp_no"].ToString().Trim();
                        dr["PoDt"] = PO_DT.Rows[i]["PrDt"].ToString().Trim();
                        dr["PRStatus"] = PO_DT.Rows[i]["Status1"].ToString().Trim();
                        // Approvedt joins approver and approval date with a hyphen, giving a lone
                        // "-" when both are empty.
                        dr["Approvedt"] = PO_DT.Rows[i]["APPROVE_BY"].ToString().Trim() + "-" + PO_DT.Rows[i]["ApproveDt"].ToString().Trim();
                        // The header status, hold flag and return flag are kept for the quantity
                        // and remark rules below.
                        strIX1 = PO_DT.Rows[i]["status_ind"].ToString().Trim();
                        strIXYN = PO_DT.Rows[i]["HLD_ind"].ToString().Trim();
                        mIXcol = PO_DT.Rows[i]["RET_IND"].ToString().Trim();
                        dr["ConsPrno"] = PO_DT.Rows[i]["consolidated_no"].ToString().Trim();
                        dr["CnsPrDt"] = PO_DT.Rows[i]["consolidated_date"].ToString().Trim();
                        dr["Prod_id"] = PO_DT.Rows[i]["prod_id"].ToString().Trim();
                        // ProdNM shows S_ITEM_NM for service lines and both product name parts
                        // otherwise.
                        if (PO_DT.Rows[i]["INP_ITEM_CAT"].ToString().Trim() == "2")
                            dr["ProdNM"] = PO_DT.Rows[i]["S_ITEM_NM"].ToString().Trim(); else
                            dr["ProdNM"] = PO_DT.Rows[i]["prod_nm1"].ToString().Trim() + " " + PO_DT.Rows[i]["prod_nm2"].ToString().Trim();
                        dr["Uom"] = PO_DT.Rows[i]["Uom"].ToString().Trim();
                        dr["ReqDate"] = PO_DT.Rows[i]["RequireDt"].ToString().Trim();
                        dr["ponos"] = PO_DT.Rows[i]["ponos"].ToString().Trim();
                        dr["POSTATUS"] = PO_DT.Rows[i]["POSTATUS"].ToString().Trim();
                        dr["grnnos"] = PO_DT.Rows[i]["grnnos"].ToString().Trim();
                        dr["PrItemClr"] = PO_DT.Rows[i]["LineStsClr"].ToString().Trim();
                        dr["PrItmSts"] = PO_DT.Rows[i]["LineStatus"].ToString().Trim();
                        dr["LinepoCLR"] = PO_DT.Rows[i]["LinepoCLR"].ToString().Trim();
                        // POSTATUS1 is split into a label, which is everything except its last 8
                        // characters, and the token after its last whitespace run.
                        string strpoSTs = PO_DT.Rows[i]["POSTATUS1"].ToString().Trim();
                        string strpopstkr = "";
                        string poSts = string.Empty;
                        if (strpoSTs != "")
                        {
                            // A trimmed value shorter than 8 characters makes Remove throw, which
                            // the catch logs, ending the report.
                            poSts = strpoSTs.Remove(strpoSTs.Length - 8).ToString().Trim();
                            // An empty separator array makes Split break on whitespace, so Last()
                            // takes the final word.
                            strpopstkr = strpoSTs.Split(new char[0]).Last().ToString().Trim();
                        }
                        
                        dr["POstatus1"] = poSts;
                        dr["POstatusclr"] = strpopstkr;
                        dr["POstatus"] = PO_DT.Rows[i]["POstatus"].ToString().Trim();
                        dr["status_po"] = PO_DT.Rows[i]["status_po"].ToString().Trim();
                        dr["JustfyRes"] = PO_DT.Rows[i]["item_narration"].ToString().Trim();
                        dr["ReqInst"] = PO_DT.Rows[i]["po_rem"].ToString().Trim();
                        dr["PRStsClr"] = PO_DT.Rows[i]["PRStatusClr"].ToString().Trim();
                        dr["P.R.Units"] = PO_DT.Rows[i]["QTY"].ToString().Trim();
                        // Category is looked up by prod_cat_id, and an unmatched id leaves the
                        // cell empty.
                        DataRow[] CategoryRows = Category_DT.Select(" prod_cat_id = '" + PO_DT.Rows[i]["prod_cat_id"].ToString().Trim() + "'");
                        if (CategoryRows.Count() > 0)
                            dr["Categry"] = CategoryRows[0].ItemArray[1].ToString().Trim();
                        // CostNM shows the store name for the line's store_id.
                        DataRow[] requrows = StoreNM.Select(" store_id='" + PO_DT.Rows[i]["store_id"].ToString().Trim() + "'");
                        if (requrows.Count() > 0)
                            dr["CostNM"] = requrows[0].ItemArray[1].ToString().Trim();
                        // A line with an empty factor keeps UomConFactor at 0, so the divisions
                        // below give Infinity or NaN rather than throwing.
                        if (PO_DT.Rows[i]["tot_po_unit"].ToString().Trim() != "") TotPoUnit = Convert.ToDouble(PO_DT.Rows[i]["tot_po_unit"].ToString().Trim());
                        if (PO_DT.Rows[i]["uom_conv_factor_base"].ToString().Trim() != "") UomConFactor = Convert.ToDouble(PO_DT.Rows[i]["uom_conv_factor_base"].ToString().Trim());
                        if (PO_DT.Rows[i]["tot_recpt_unit"].ToString().Trim() != "") TotPoreceUnit = Convert.ToDouble(PO_DT.Rows[i]["tot_recpt_unit"].ToString().Trim());
                        if (PO_DT.Rows[i]["tot_po_recpt_unit"].ToString().Trim() != "") PoUnits = Convert.ToDouble(PO_DT.Rows[i]["tot_po_recpt_unit"].ToString().Trim());
                        if (PO_DT.Rows[i]["tot_req_unit"].ToString().Trim() != "") reqUnit = Convert.ToDouble(PO_DT.Rows[i]["tot_req_unit"].ToString().Trim());
                        if (PO_DT.Rows[i]["req_value"].ToString().Trim() != "") reqValue = Convert.ToDouble(PO_DT.Rows[i]["req_value"].ToString().Trim());
                        // Q shows requested, received and ordered quantities in purchase units:
                        // 240 requested base units with factor 12 show 20. The received figure is
                        // tot_recpt_unit plus tot_po_recpt_unit.
                        if (PO_DT.Rows[i]["value_basis"].ToString().Trim() == "Q")
                        {
                            dr["Value"] = "Qty";
                            dr["P.R.Qty"] = reqUnit / UomConFactor;
                            dr["ReceiptQty"] = (TotPoreceUnit + PoUnits) / UomConFactor;
                            dr["OrdQty"] = (TotPoUnit / UomConFactor);
                        }
                        else if (PO_DT.Rows[i]["value_basis"].ToString().Trim() == "F")
                        {
                            // F shows only the raw ordered amount.
                            dr["OrdQty"] = TotPoUnit;
                        }
                        else if (PO_DT.Rows[i]["value_basis"].ToString().Trim() == "A")
                        {
                            // A shows raw requested and received amounts and is labelled Fixed
                            // Amt.
                            dr["P.R.Qty"] = PO_DT.Rows[i]["tot_req_unit"].ToString().Trim();
                            dr["ReceiptQty"] = (TotPoreceUnit + PoUnits);
                            dr["Value"] = "Fixed Amt";
                        }                            
                        if (strIX1 == "2")
                        {
                            dr["PenIndentQt"] = (TotPoUnit - reqUnit - TotPoreceUnit / UomConFactor);
                            // For header status 2, PenIndentQt ends as (requested − ordered −
                            // received) divided by the factor: 240, 120 and 24 with factor 12 give
                            // 8.
                            ClsUnit = reqUnit - TotPoUnit - TotPoreceUnit;
                            dr["PenIndentQt"] = ClsUnit / UomConFactor;
                        }
                        if (strIX1 == "6")
                        {
                            dr["shortclqty"] = (reqUnit - reqValue - TotPoreceUnit / UomConFactor);
                        }
                        // The pending PO quantity is converted with the same factor and left empty
                        // when the function returns NULL.
                        if (PO_DT.Rows[i]["totpendingqty"].ToString().Trim() != "")
                        {
                            PendposStatus = PO_DT.Rows[i]["totpendingqty"].ToString().Trim();
                            dr["PendPoUnits"] = Convert.ToDouble(PendposStatus) / UomConFactor;
                        }

                        // The approval remark is shown for status 1 lines that are held or
                        // returned, and for status 2 lines.
                        if (strIX1 == "1" && strIXYN == "1")
                        {
                            dr["Remarks"] = PO_DT.Rows[i]["APPROVE_REMARK"].ToString().Trim();
                        }
                        else if (strIX1 == "1" && mIXcol == "1")
                        {
                            dr["Remarks"] = PO_DT.Rows[i]["APPROVE_REMARK"].ToString().Trim();
                        }
                        else if (strIX1 == "2")
                        {
                            dr["Remarks"] = PO_DT.Rows[i]["APPROVE_REMARK"].ToString().Trim();
                        }
                        // Only the first row for each INDENT_PROD_UID is added; an identical uid
                        // on the next row is skipped. mIXDenom is cleared only when a row is
                        // added.
                        if (PreStatus != IndentProdUid.Trim())
                        {
                            dtdisplay.Rows.Add(dr);
                            mIXDenom = false;
                        }
                        PreStatus = IndentProdUid.Trim();
                    }
                }
                // On an exception, strResJson keeps its previous value, normally empty.
                strResJson = JsonConvert.SerializeObject(dtdisplay);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "PUV2", "MP_RPT_API.PurchaseReportSvcController.LoadRequsitionGrd", null, null, null, null, null);
            }
            return strResJson;
        }
        /// <summary>
        /// Item-wise PO report. It lists PO lines by item category and product name, inserts a
        /// blank row at each change of product group name, and then copies everything into dts,
        /// adding a Total row of TOT_PO_UNIT after each product. Only dts is returned.
        /// </summary>
        private string fnItemWisePurchaseRequest(Hashtable Param)
        {
            string FrmDate = Param["FrmDate"] != null ? Param["FrmDate"].ToString().Trim() : "";
            string Todate = Param["Todate"] != null ? Param["Todate"].ToString().Trim() : "";
            string PoType = Param["ddlPoType"] != null ? Param["ddlPoType"].ToString().Trim() : "";
            string SortBy = Param["SortBy"] != null ? Param["SortBy"].ToString().Trim() : "";
            string consreqs = Param["ddlPOCategor"] != null ? Param["ddlPOCategor"].ToString().Trim() : "";
            string mulReqType = Param["mulReqType"] != null ? Param["mulReqType"].ToString().Trim() : "";
            string ProdGrpId = Param["mulProdGrp"] != null ? Param["mulProdGrp"].ToString().Trim() : "";
            string ProductId = Param["chkprod"] != null ? Param["chkprod"].ToString().Trim() : "";
            string ProdSubGrpId = Param["mulProdSubGrp"] != null ? Param["mulProdSubGrp"].ToString().Trim() : "";
            string Costcenter = Param["mulcostcenter"] != null ? Param["mulcostcenter"].ToString().Trim() : "";
            string Basis = Param["Basis"] != null ? Param["Basis"].ToString().Trim() : "";
            string PoStatus = Param["ddlPoStatus"] != null ? Param["ddlPoStatus"].ToString().Trim() : "";
            string PrStatus = Param["PrStatus"] != null ? Param["PrStatus"].ToString().Trim() : "";
            string ReportType = Param["ReportType"] != null ? Param["ReportType"].ToString().Trim() : "";
            string chksuplier = Param["chksuplier"] != null ? Param["chksuplier"].ToString().Trim() : "";
            string DDLSupplier = Param["ddlSupplier"] != null ? Param["ddlSupplier"].ToString().Trim() : "";
            string chkGRNNo = Param["chkGRNNo"] != null ? Param["chkGRNNo"].ToString().Trim() : "";
            string chkPRNo = Param["chkPRNo"] != null ? Param["chkPRNo"].ToString().Trim() : "";
            DataTable dtdisplay = new DataTable();
            DataRow dr = null;
            string chkMrno = "";
            string chkIXNO = "";
            string chkPONO = "";
            string MajorGrpCol = "";
            string mGrNos = "";

            // MajorGrpCol "2" adds the GRN and PR number columns to the query, and mGrNos "3"
            // turns on the product filters.
            if (chkGRNNo == "1") MajorGrpCol = "2";
            if (chkPRNo == "1") MajorGrpCol = "2";
            if (ProdGrpId != "") mGrNos = "3";
            if (ProductId != "") mGrNos = "3";
            if (ProdSubGrpId != "") mGrNos = "3";
            if (mulReqType != "")
            {
                string[] strarray = mulReqType.Split(',');
                if (strarray.Length > 0)
                {
                    for (int i = 0; i < strarray.Length; i++)
                    {
                        if (strarray[i] == "2")
                            chkMrno = "Click";
                        else if (strarray[i] == "5")
                            chkIXNO = "Click";
                        else if (strarray[i] == "6")
                            chkPONO = "Click";
                    }
                }
            }
            if (ProdGrpId != "")
            {
                string[] strarray = ProdGrpId.Split(',');
                ProdGrpId = "";
                if (strarray.Length > 0)
                {
                    for (int i = 0; i < strarray.Length; i++)
                    {
                        if (ProdGrpId == "")
                            ProdGrpId = "'" + strarray[i] + "'";
                        else
                            ProdGrpId = ProdGrpId + ",'" + strarray[i] + "'";
                    }
                }
            }
            // Subgroup entries stay whole, as SUBGROUP-GROUP pairs, for exact matching in the
            // query.
            if (ProdSubGrpId != "")
            {
                string[] strarray = ProdSubGrpId.Split(',');
                ProdSubGrpId = "";
                if (strarray.Length > 0)
                {
                    for (int i = 0; i < strarray.Length; i++)
                    {
                        if (ProdSubGrpId == "")
                            ProdSubGrpId = "'" + strarray[i] + "'";
                        else
                            ProdSubGrpId = ProdSubGrpId + ",'" + strarray[i] + "'";
                    }
                }
            }
            if (Costcenter != "")
            {
                string[] strarray = Costcenter.Split(',');
                Costcenter = "";
                if (strarray.Length > 0)
                {
                    for (int i = 0; i < strarray.Length; i++)
                    {
                        if (Costcenter == "")
                            Costcenter = "'" + strarray[i] + "'";
                        else
                            Costcenter = Costcenter + ",'" + strarray[i] + "'";
                    }
                }
            }
            // dtdisplay holds the first pass with group separators; dts, with the same columns,
            // receives the rows a second time with per-product totals.
            DataTable dts = new DataTable();
            dtdisplay.Columns.Add("DISP_SR_NO");
            dtdisplay.Columns.Add("PO_DT");
            dtdisplay.Columns.Add("CURRENCY_ID");
            dtdisplay.Columns.Add("CENTRL_PO_DT");
            dtdisplay.Columns.Add("INP_ITEM_CAT");
            dtdisplay.Columns.Add("S_ITEM_NM");
            dtdisplay.Columns.Add("ITEMNAME");
            dtdisplay.Columns.Add("UOM_ID");
            dtdisplay.Columns.Add("TOT_PO_UNIT");
            dtdisplay.Columns.Add("UOM_CONV_FACTOR_BASE");
            dtdisplay.Columns.Add("TOT_PO_RECPT_UNIT");
            dtdisplay.Columns.Add("DS_DISP_SR_NO");
            dtdisplay.Columns.Add("VALUEBASIS");
            dtdisplay.Columns.Add("PROD_ID");
            dtdisplay.Columns.Add("STATUS_IND");
            dtdisplay.Columns.Add("RATE");
            dtdisplay.Columns.Add("GRNNOS");
            dtdisplay.Columns.Add("PRNNOS");
            dtdisplay.Columns.Add("POSTATUSCLR");
            dtdisplay.Columns.Add("PO_ITM_STATUS");
            dtdisplay.Columns.Add("BALANCE_UNIT");
            dtdisplay.Columns.Add("CATEGORY");
            dtdisplay.Columns.Add("PROD_NM1");
            dtdisplay.Columns.Add("CURRENCY_NM");
            dtdisplay.Columns.Add("PROD_GR_NM");
            dtdisplay.Columns.Add("VAL_DECIM_LIMIT");
            dtdisplay.Columns.Add("PARTY_NM");
            dtdisplay.Columns.Add("PRODIDPRODCATNM");
            dtdisplay.Columns.Add("PRSTATUSCLR");

            dts.Columns.Add("DISP_SR_NO");
            dts.Columns.Add("PO_DT");
            dts.Columns.Add("CURRENCY_ID");
            dts.Columns.Add("CENTRL_PO_DT");
            dts.Columns.Add("ITEMNAME");
            dts.Columns.Add("INP_ITEM_CAT");
            dts.Columns.Add("S_ITEM_NM");
            dts.Columns.Add("UOM_ID");
            dts.Columns.Add("TOT_PO_UNIT");
            dts.Columns.Add("UOM_CONV_FACTOR_BASE");
            dts.Columns.Add("TOT_PO_RECPT_UNIT");
            dts.Columns.Add("VALUEBASIS");
            dts.Columns.Add("PROD_ID");
            dts.Columns.Add("STATUS_IND");
            dts.Columns.Add("RATE");
            dts.Columns.Add("GRNNOS");
            dts.Columns.Add("PRNNOS");
            dts.Columns.Add("POSTATUSCLR");
            dts.Columns.Add("PO_ITM_STATUS");
            dts.Columns.Add("BALANCE_UNIT");
            dts.Columns.Add("CATEGORY");
            dts.Columns.Add("PROD_NM1");
            dts.Columns.Add("CURRENCY_NM");
            dts.Columns.Add("PROD_GR_NM");
            dts.Columns.Add("VAL_DECIM_LIMIT");
            dts.Columns.Add("PARTY_NM");
            dts.Columns.Add("PRODIDPRODCATNM");
            dts.Columns.Add("PRSTATUSCLR");

            string CategoryCol = "";
            double PoUnits = 0; DataTable DTORS = null;
            string Ixstatus = "";          
           
            try
            {
                // Product and party names come from correlated subqueries. PRODNM is NULL when the
                // product is not SALE_IND 2, which also leaves PROD_NM1 empty in the output.
                PuSql = " SELECT  A.COMPANY_ID,case ISNULL(A.DS_DISP_SR_NO,'') when '' then cast(A.DISP_SR_NO as varchar(20)) else a.DS_DISP_SR_NO End as DS_DISP_SR_NO,A.DISP_SR_NO,CONVERT(VARCHAR ,A.PO_DT,103) AS PO_DT,A.CURRENCY_ID,A.PO_TRN_UID,pg.PROD_GR_NM,  (SELECT PROD_NM1 +' ' +ISNULL(PROD_NM2,'') FROM MST_PROD WHERE COMPANY_ID=B.COMPANY_ID AND PROD_ID=B.PROD_ID AND SALE_IND=2) AS PRODNM, " +
                    "	 B.PROD_ID,(SELECT PARTY_NM FROM MST_PARTY WHERE COMPANY_ID=A.COMPANY_ID AND PARTY_ID=A.VEND_ID AND  PARTY_TY_ID='S') AS PARTY_NM, " +
                    "	 B.INP_ITEM_CAT, B.S_ITEM_NM,B.PROD_CAT_ID,B. UOM_ID,ISNULL(b.TOT_PO_RECPT_UNIT,0) as  TOT_PO_RECPT_UNIT,b.TOT_PO_UNIT,B.UOM_CONV_FACTOR_BASE,  B.TOT_PO_RECPT_UNIT, " +
                    "	CASE ISNULL(b.VALUE_BASIS,'') " +
                    "	 WHEN 'Q' THEN 'QTY'  " +
                    "	 WHEN 'F' THEN 'FIXED' " +
                    "	 END " +
                    "	 as VALUEBASIS,  " +
                    "	B.STATUS_IND,B.RATE, B.STATUS_IND,   " +                   
                    "	 LEFT(DBO.PO_FN_ITEMSTATUS_TXT(A.STATUS_IND,'PO',A.HLD_IND,A.RET_IND),20) AS POLINESTATUS, " +
                    "	 RIGHT(DBO.PO_FN_ITEMSTATUS_TXT(A.STATUS_IND,'PO',A.HLD_IND,A.RET_IND),10) AS POLINESTSCLR,  " +
                    "	LEFT(DBO.PO_FN_STATUS_TXT(A.STATUS_IND,'PO',A.HLD_IND,A.RET_IND),20) AS PO_ITM_STATUS,  " +
                    "	 RIGHT(DBO.PO_FN_STATUS_TXT(A.STATUS_IND,'PO',A.HLD_IND,A.RET_IND),10) AS POSTATUSCLR" +
                    " ,UM.VAL_DECIM_LIMIT ";
                // GRNNOS and PRNNOS exist only when MajorGrpCol is "2", and the loop reads them
                // under the same checkbox flags.
                if (MajorGrpCol == "2")
                {
                    PuSql += " ,DBO.PO_FN_GET_POITEMGRNOS_A (B.PO_PROD_UID) AS GRNNOS " +
                    " ,DBO.PO_FN_GET_POITEMPRNOS_A (B.PO_PROD_UID) AS PRNNOS";
                }
                // E joins the parent PO through K_PO_TRN_UID and adds no columns.
                PuSql += " FROM PO_PO A" +
                    "	 INNER JOIN  PO_PO_PROD B ON A.COMPANY_ID =B.COMPANY_ID AND A.UNIT_ID=B.UNIT_ID AND A.PO_TY_ID=B.PO_TY_ID AND A.PO_NO=B.PO_NO " +
                    "	 LEFT JOIN PO_PO E ON A.COMPANY_ID=E.COMPANY_ID AND A.K_PO_TRN_UID=E.PO_TRN_UID " +
                    "		";
                // MST_PROD PR is an inner join, so lines without a product master row are always
                // dropped.
                PuSql += "INNER JOIN MST_PROD PR ON PR.COMPANY_ID = a.COMPANY_ID AND PR.PROD_ID = b.PROD_ID" +
                    " LEFT OUTER JOIN MST_PROD_GROUP PG ON PG.COMPANY_ID=PR.COMPANY_ID AND PG.PROD_GR_ID=PR.PROD_GR_ID";
                // VAL_DECIM_LIMIT is found only when the line UOM is the product's own UOM.
                PuSql += " LEFT JOIN MST_UOM UM ON UM.UOM_ID=pr.PROD_UOM" +
                    " AND UM.UOM_ID=B.UOM_ID ";
                PuSql = PuSql + "   WHERE A.COMPANY_ID ='" + compId.Trim() + "' and A.PO_DT    BETWEEN '" + DateConvertion(FrmDate) + "' AND '" + DateConvertion(Todate) + "'";
                // Basis "2" selects services and "1" goods; any other value leaves both in.
                if (Basis == "2")
                {
                    PuSql += " AND A.TRN_GS_CAT='S' ";
                } if (Basis == "1")
                {
                    PuSql += " AND A.TRN_GS_CAT='G' ";
                }

                // Only ALL skips the PO type filter.
                if (PoType != "ALL")
                {
                    PuSql = PuSql + " AND A.PO_TY_ID='" + PoType.Trim() + "'  ";
                }
                if (mGrNos == "3")
                {
                    if (ProdGrpId != "")
                        PuSql += " AND PR.PROD_GR_ID IN(" + ProdGrpId.Trim() + ")";
                    // chkprod is compared with = as one product id.
                    if (ProductId != "")
                        PuSql += " AND PR.PROD_ID ='" + ProductId.Trim() + "'";
                    // Subgroups are matched as whole SUBGROUP-GROUP pairs.
                    if (ProdSubGrpId != "")
                        PuSql += " AND PR.PROD_SUB_GR_ID +'-'+PR.PROD_GR_ID IN(" + ProdSubGrpId.Trim() + ") ";
                }
                if (DDLSupplier != "")
                {
                    PuSql = PuSql + " AND A.VEND_ID ='" + DDLSupplier.Trim() + "'";
                }
                if (PoStatus != "")
                {
                    PuSql = PuSql + " AND  B.STATUS_IND ='" + PoStatus.Trim() + "'";
                }

                // Rows arrive ordered by item category, product name, product id and PO. Both
                // grouping passes compare each row only with the previous one, so they rely on
                // this order.
                PuSql += "  ORDER BY  B.INP_ITEM_CAT,PRODNM,b.PROD_ID,A.PO_TRN_UID";
                DataTable PO_DT = objCon.GetDatatable(PuSql);
                
                PuSql = "SELECT PROD_CAT_ID,PROD_CAT_NM FROM MST_PROD_CATEGORY WHERE COMPANY_ID='" + compId.Trim() + "'";
                DataTable Category_DT = objCon.GetDatatable(PuSql);
                PuSql = "SELECT STORE_ID,STORE_NM FROM STR_STORE WHERE COMPANY_ID='" + compId.Trim() + "'";
                DataTable StoreNM = objCon.GetDatatable(PuSql);
                PuSql = "SELECT CURRENCY_ID,CURRENCY_NM FROM MST_CURRENCY";
                DataTable currency_DT = objCon.GetDatatable(PuSql);
                // This row is replaced at the start of each iteration.
                dr = dtdisplay.NewRow();
                if (PO_DT != null && PO_DT.Rows.Count > 0)
                {
                    for (int i = 0; i < PO_DT.Rows.Count; i++)
                    {
                        dr = dtdisplay.NewRow();
                        string mProno = PO_DT.Rows[i]["PROD_GR_NM"].ToString().Trim();
                        dr["DISP_SR_NO"] = PO_DT.Rows[i]["DS_DISP_SR_NO"].ToString().Trim();
                        dr["PO_DT"] = PO_DT.Rows[i]["PO_DT"].ToString().Trim();
                        dr["CURRENCY_ID"] = PO_DT.Rows[i]["CURRENCY_ID"].ToString().Trim();
                        dr["PROD_GR_NM"] =PO_DT.Rows[i]["PROD_GR_NM"].ToString().Trim();                         
                        dr["INP_ITEM_CAT"] = PO_DT.Rows[i]["INP_ITEM_CAT"].ToString().Trim();
                        dr["S_ITEM_NM"] = PO_DT.Rows[i]["S_ITEM_NM"].ToString().Trim();
                        dr["UOM_ID"] = PO_DT.Rows[i]["UOM_ID"].ToString().Trim();
                        dr["TOT_PO_UNIT"] = PO_DT.Rows[i]["TOT_PO_UNIT"].ToString().Trim();

                        dr["UOM_CONV_FACTOR_BASE"] = PO_DT.Rows[i]["UOM_CONV_FACTOR_BASE"].ToString().Trim();
                        dr["TOT_PO_RECPT_UNIT"] = PO_DT.Rows[i]["TOT_PO_RECPT_UNIT"].ToString().Trim();
                        double TotPoreceUnit = Convert.ToDouble(PO_DT.Rows[i]["TOT_PO_RECPT_UNIT"].ToString().Trim());
                        double TotPoUnit = Convert.ToDouble(PO_DT.Rows[i]["TOT_PO_UNIT"]);
                        dr["VALUEBASIS"] = PO_DT.Rows[i]["VALUEBASIS"].ToString().Trim();
                        dr["PROD_ID"] = PO_DT.Rows[i]["PROD_ID"].ToString().Trim();
                        dr["STATUS_IND"] = PO_DT.Rows[i]["STATUS_IND"].ToString().Trim();                      
                        dr["RATE"] = PO_DT.Rows[i]["RATE"].ToString().Trim();
                        if (chkGRNNo == "1") dr["GRNNOS"] = PO_DT.Rows[i]["GRNNOS"].ToString().Trim();
                        if (chkPRNo == "1") dr["PRNNOS"] = PO_DT.Rows[i]["PRNNOS"].ToString().Trim();
                        dr["POSTATUSCLR"] = PO_DT.Rows[i]["POSTATUSCLR"].ToString().Trim();
                        dr["PO_ITM_STATUS"] = PO_DT.Rows[i]["PO_ITM_STATUS"].ToString().Trim();
                        dr["VAL_DECIM_LIMIT"] = PO_DT.Rows[i]["VAL_DECIM_LIMIT"];
                        double UomConFactor = Convert.ToDouble(PO_DT.Rows[i]["UOM_CONV_FACTOR_BASE"]);
                        dr["PARTY_NM"] = PO_DT.Rows[i]["PARTY_NM"].ToString().Trim();
                        dr["PROD_NM1"] = PO_DT.Rows[i]["PRODNM"].ToString().Trim();
                        DataRow[] CategoryRows = Category_DT.Select(" PROD_CAT_ID = '" + PO_DT.Rows[i]["PROD_CAT_ID"].ToString().Trim() + "'");
                        if (CategoryRows.Count() > 0)
                            dr["CATEGORY"] = CategoryRows[0].ItemArray[1].ToString().Trim();
                        dr["UOM_ID"] = PO_DT.Rows[i]["UOM_ID"].ToString().Trim();
                        DataRow[] requrows = currency_DT.Select(" CURRENCY_ID='" + PO_DT.Rows[i]["CURRENCY_ID"].ToString().Trim() + "'");
                        if (requrows.Count() > 0)
                            dr["CURRENCY_NM"] = requrows[0].ItemArray[1].ToString().Trim();
                        dr["UOM_ID"] = PO_DT.Rows[i]["UOM_ID"].ToString().Trim();
                        // PRODIDPRODCATNM is S_ITEM_NM for service lines and PROD_ID otherwise.
                        if (PO_DT.Rows[i]["INP_ITEM_CAT"].ToString().Trim() == "2") dr["PRODIDPRODCATNM"] = PO_DT.Rows[i]["S_ITEM_NM"].ToString().Trim(); else dr["PRODIDPRODCATNM"] = PO_DT.Rows[i]["PROD_ID"].ToString().Trim();
                        // QTY lines are shown in purchase units (120 base units with factor 12
                        // show 10), and FIXED lines raw. These displayed values are what the Total
                        // rows later add up.
                        if (PO_DT.Rows[i]["VALUEBASIS"].ToString().Trim() == "QTY")
                        {
                            dr["TOT_PO_UNIT"] = TotPoUnit / UomConFactor;
                            dr["TOT_PO_RECPT_UNIT"] = TotPoreceUnit / UomConFactor;
                        }
                        else if (PO_DT.Rows[i]["VALUEBASIS"].ToString().Trim() == "FIXED")
                        {
                            dr["TOT_PO_UNIT"] = TotPoUnit;
                            dr["TOT_PO_RECPT_UNIT"] = TotPoreceUnit;
                        }
                        string strbalunit = PO_DT.Rows[i]["STATUS_IND"].ToString().Trim();
                        // BALANCE_UNIT is filled only for line status 2, as ordered minus received
                        // in purchase units.
                        if (strbalunit == "2")
                        {
                            double BalUnit = (TotPoUnit - TotPoreceUnit);
                            dr["BALANCE_UNIT"] = BalUnit / UomConFactor;
                        }
                        // When the product group name changes after the first row, an empty row is
                        // added before the new group's first line.
                        if (CategoryCol != mProno)
                        {
                            if (CategoryCol != "")
                            {
                                int k = 0;
                                DataRow smHead = dtdisplay.NewRow();
                                DTORS = new DataView(dtdisplay) { RowFilter = "PROD_GR_NM='" + CategoryCol.Trim() + "'" }.ToTable();
                                PoUnits = 0;
                                DataRow sm1 = null;
                                sm1 = dtdisplay.NewRow();
                                
                                dtdisplay.Rows.Add(sm1);
                                PoUnits = 0;
                            }
                            dtdisplay.Rows.Add(dr);

                        }
                        else
                        {
                            dtdisplay.Rows.Add(dr);
                        }
                        
                        // CategoryCol remembers this row's group name for the next comparison.
                        CategoryCol = mProno.Trim();
                    }
                    // Second pass: each dtdisplay row, separators included, is copied to dts, and
                    // a Total row is inserted whenever PROD_ID changes from a non-empty value. A
                    // blank separator has an empty PROD_ID, so the product before it gets its
                    // Total, and nothing is totalled for the blank itself.
                    for (int j = 0; j < dtdisplay.Rows.Count; j++)
                    {
                        DataRow drs = dts.NewRow();
                        string strArrangeBy = dtdisplay.Rows[j]["PROD_ID"].ToString().Trim();
                        drs["PROD_ID"] = strArrangeBy;
                        drs["DISP_SR_NO"] = dtdisplay.Rows[j]["DISP_SR_NO"].ToString().Trim();
                        drs["PO_DT"] = dtdisplay.Rows[j]["PO_DT"].ToString().Trim();
                        drs["CURRENCY_ID"] = dtdisplay.Rows[j]["CURRENCY_ID"].ToString().Trim();
                        drs["CENTRL_PO_DT"] = dtdisplay.Rows[j]["CENTRL_PO_DT"].ToString().Trim();
                        drs["PROD_GR_NM"] = dtdisplay.Rows[j]["PROD_GR_NM"].ToString().Trim();
                        drs["INP_ITEM_CAT"] = dtdisplay.Rows[j]["INP_ITEM_CAT"].ToString().Trim();
                        drs["S_ITEM_NM"] = dtdisplay.Rows[j]["S_ITEM_NM"].ToString().Trim();
                        drs["UOM_ID"] = dtdisplay.Rows[j]["UOM_ID"].ToString().Trim();
                        drs["TOT_PO_UNIT"] = dtdisplay.Rows[j]["TOT_PO_UNIT"].ToString().Trim();
                        drs["UOM_CONV_FACTOR_BASE"] = dtdisplay.Rows[j]["UOM_CONV_FACTOR_BASE"].ToString().Trim();
                        drs["TOT_PO_RECPT_UNIT"] = dtdisplay.Rows[j]["TOT_PO_RECPT_UNIT"].ToString().Trim();
                        drs["VALUEBASIS"] = dtdisplay.Rows[j]["VALUEBASIS"].ToString().Trim();
                        drs["PROD_ID"] = dtdisplay.Rows[j]["PROD_ID"].ToString().Trim();
                        drs["STATUS_IND"] = dtdisplay.Rows[j]["STATUS_IND"].ToString().Trim();
                        drs["RATE"] = dtdisplay.Rows[j]["RATE"].ToString().Trim();
                        if (chkGRNNo == "1") drs["GRNNOS"] = dtdisplay.Rows[j]["GRNNOS"].ToString().Trim();
                        if (chkPRNo == "1") drs["PRNNOS"] = dtdisplay.Rows[j]["PRNNOS"].ToString().Trim();
                        drs["POSTATUSCLR"] = dtdisplay.Rows[j]["POSTATUSCLR"].ToString().Trim();
                        drs["PO_ITM_STATUS"] = dtdisplay.Rows[j]["PO_ITM_STATUS"].ToString().Trim();
                        drs["PROD_NM1"] = dtdisplay.Rows[j]["PROD_NM1"].ToString().Trim();
                        drs["CATEGORY"] = dtdisplay.Rows[j]["CATEGORY"].ToString().Trim();
                        drs["UOM_ID"] = dtdisplay.Rows[j]["UOM_ID"].ToString().Trim();
                        drs["CURRENCY_NM"] = dtdisplay.Rows[j]["CURRENCY_NM"].ToString().Trim();
                        drs["VAL_DECIM_LIMIT"] = dtdisplay.Rows[j]["VAL_DECIM_LIMIT"];
                        drs["PARTY_NM"] = dtdisplay.Rows[j]["PARTY_NM"].ToString().Trim();
                        drs["PRODIDPRODCATNM"] = dtdisplay.Rows[j]["PRODIDPRODCATNM"];
                        drs["BALANCE_UNIT"] = dtdisplay.Rows[j]["BALANCE_UNIT"];
                        if (Ixstatus != strArrangeBy)
                        {
                            if (Ixstatus != "")
                            {
                                DataTable dt1 = new DataTable();
                                // The previous product's total is read back from dtdisplay by
                                // PROD_ID. PonosSubTmount is reset each time, so an empty
                                // TOT_PO_UNIT adds 0; lines of 10 and 5 give a Total of 15.
                                dt1 = new DataView(dtdisplay) { RowFilter = "PROD_ID='" + Ixstatus.Trim() + "'" }.ToTable();
                                PoUnits = 0;
                                double PonosSubTmount = 0;
                                for (int k = 0; k < dt1.Rows.Count; k++)
                                {
                                    if (!string.IsNullOrEmpty(dt1.Rows[k]["TOT_PO_UNIT"].ToString()))
                                        PonosSubTmount = Convert.ToDouble(dt1.Rows[k]["TOT_PO_UNIT"].ToString());
                                    PoUnits = PoUnits + PonosSubTmount;
                                    PonosSubTmount = 0;
                                }
                                DataRow sm1 = null;
                                sm1 = dts.NewRow();
                                sm1["UOM_ID"] = "Total";
                                sm1["TOT_PO_UNIT"] = PoUnits;
                                dts.Rows.Add(sm1);
                                PoUnits = 0;
                            }
                            // The current row is added after any Total, so each Total directly
                            // follows its product's lines.
                            dts.Rows.Add(drs);
                        }
                        else
                        {                           
                            dts.Rows.Add(drs);
                        }                      
                        // Ixstatus remembers this row's PROD_ID, which is empty for separator
                        // rows.
                        Ixstatus = strArrangeBy.Trim();                        
                    }
                    // The last product gets its Total here, summed from its copies already in dts,
                    // since no following product triggers it inside the loop.
                    DataTable DTP1 = new DataView(dts) { RowFilter = "PROD_ID='" + Ixstatus.Trim() + "'" }.ToTable();
                    PoUnits = 0;
                    double subSubTtotal = 0;
                    for (int k = 0; k < DTP1.Rows.Count; k++)
                    {
                        if (!string.IsNullOrEmpty(DTP1.Rows[k]["TOT_PO_UNIT"].ToString()))
                            subSubTtotal = Convert.ToDouble(DTP1.Rows[k]["TOT_PO_UNIT"].ToString());
                        PoUnits = PoUnits + subSubTtotal;
                    }
                    DataRow sm = dts.NewRow();
                    sm["UOM_ID"] = "Total";
                    sm["TOT_PO_UNIT"] = PoUnits;
                    dts.Rows.Add(sm);
                }
                // Only dts is serialized; with no PO rows it has no rows and serializes as an
                // empty array.
                strResJson = JsonConvert.SerializeObject(dts);
            }
         
            catch(Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "PUV2", "MP_RPT_API.PurchaseReportSvcController.fnItemWisePurchaseRequest", null, null, null, null, null);
            }
            return strResJson;
        }
        /// <summary>
        /// Returns the units of one company as id/value pairs.
        /// </summary>
        private string fnMstUnitList(Hashtable Param)
        {
            try
            {
                PuSql = "SELECT UNIT_ID as id ,UNIT_NM as value  FROM MST_UNIT WHERE COMPANY_ID = '" + compId + "'";
                DataTable dt1 = objCon.GetDatatable(PuSql);
                returnjson = JsonConvert.SerializeObject(dt1);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "PUV2", "MP_RPT_API.PurchaseReportSvcController.fnMstUnitList", null, null, null, null, null);
            }
            return returnjson;
        }
        /// <summary>
        /// Returns all PO types of the company as id/value pairs. NF1_IND is read from PO_CONTROL
        /// first, and a non-numeric value there makes Convert.ToInt32 throw into the catch.
        /// </summary>
        private string fnPoType(Hashtable Param)
        {
            try
            {
                string vCaseId = Param["vCaseId"] != null ? Param["vCaseId"].ToString().Trim() : "";
                string PoTyId = Param["PoTyId"] != null ? Param["PoTyId"].ToString().Trim() : "";
                string StrPo = "SELECT ISNULL(NF1_IND,0)AS NF1_IND FROM PO_CONTROL WHERE COMPANY_ID='" + compId + "'";
                string Str = objCon.Getstringvalue(StrPo);
                int intCnt = Str.Trim() != "" ? Convert.ToInt32(Str) : 0;
                PuSql = "select po_ty_id as id, po_ty_nm as value from PO_TYPE WHERE COMPANY_ID='" + compId + "' ";

                DataTable dt1 = objCon.GetDatatable(PuSql);
                returnjson = JsonConvert.SerializeObject(dt1);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "PUV2", "MP_RPT_API.PurchaseReportSvcController.fnPoType", null, null, null, null, null);
            }
            return returnjson;
        }
        /// <summary>
        /// Stores of the company, optionally for one UnitId, sorted by name. vCaseId "1" limits the
        /// stock type to 1 or 9 and, when PO_CONTROL.NG1_IND is 1, to the stores granted to this
        /// user in STR_PRIVLD.
        /// </summary>
        private string fnStoreIdLst(Hashtable Param)
        {
            try
            {
                string vCaseId = Param["vCaseId"] != null ? Param["vCaseId"].ToString().Trim() : "";
                string UnitId = Param["UnitId"] != null ? Param["UnitId"].ToString().Trim() : "";
                PuSql = "SELECT STORE_ID as id ,STORE_NM as value FROM STR_STORE WHERE COMPANY_ID='" + compId.Trim() + "' ";
                if (UnitId.Trim() != "")
                    PuSql = PuSql + " AND UNIT_ID = '" + UnitId.Trim() + "' ";
                if (vCaseId.Trim() == "1")
                {
                    string Str = "SELECT ISNULL(NG1_IND,0)AS NG1_IND FROM PO_CONTROL WHERE COMPANY_ID='" + compId + "'";
                    // Convert.ToInt32 needs numeric text; ISNULL in the query turns a NULL flag
                    // into 0.
                    int Intcnt = Convert.ToInt32(objCon.Getstringvalue(Str));
                    PuSql += " AND STOCK_IND IN(1,9) ";
                    if (Intcnt == 1)
                        PuSql += " AND  STORE_ID IN ( SELECT APPL_STORE_ID FROM STR_PRIVLD WHERE COMPANY_ID='" + compId.Trim() + "' AND USER_ID='" + UserId.Trim() + "')";
                }
                PuSql += " ORDER BY STORE_NM";
                DataTable dt1 = objCon.GetDatatable(PuSql);
                returnjson = JsonConvert.SerializeObject(dt1);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "PUV2", "MP_RPT_API.PurchaseReportSvcController.fnStoreIdLst", null, null, null, null, null);
            }
            return returnjson;
        }
        /// <summary>
        /// Returns the company's PO categories as id/value pairs, sorted by name.
        /// </summary>
        private string fnPoCategory(Hashtable Param)
        {
            try
            {
                PuSql = "SELECT PO_CAT_ID as id ,PO_CAT_NM as value FROM PO_CATEGORY " +
                "WHERE COMPANY_ID='" + compId.Trim() + "' " +
                 " ORDER BY PO_CAT_NM";
                DataTable dt1 = objCon.GetDatatable(PuSql);
                returnjson = JsonConvert.SerializeObject(dt1);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "PUV2", "MP_RPT_API.PurchaseReportSvcController.fnPoCategory", null, null, null, null, null);
            }
            return returnjson;
        }
        /// <summary>
        /// Returns DEF_DT_FORMAT serialized as a single JSON string value rather than a table.
        /// strResJson is cleared first, so a failure returns an empty string.
        /// </summary>
        private string fnGetDefDateFormat(Hashtable Param)
        {
            strResJson = "";
            try
            {
                PuSql = "select DEF_DT_FORMAT from MST_COMPANY where company_id = '" + compId + "'";
                string reurnvalue = objCon.Getstringvalue(PuSql);
                strResJson = JsonConvert.SerializeObject(reurnvalue);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "PUV2", "MP_RPT_API.PurchaseReportSvcController.fnGetDefDateFormat", null, null, null, null, null);
            }
            return strResJson;
        }
        /// <summary>
        /// Paged product search like fnSupplierSearch, but COMPID is split into a quoted IN list so
        /// several companies can be searched at once. Ordering, prefix and contains matching, and
        /// OFFSET paging work the same way, including the failure when TOP is absent.
        /// </summary>
        private string fnProductSearch(Hashtable Param)
        {
            string ProductName = Param["PRODNM"] != null ? Param["PRODNM"].ToString().Trim() : "";
            string ProductCode = Param["PRODID"] != null ? Param["PRODID"].ToString().Trim() : "";
            string SortColumn = Param["SORTBY"] != null ? Param["SORTBY"].ToString().Trim() : "";
            string SortType = Param["DIR"] != null ? Param["DIR"].ToString().Trim() : "";
            string SearchMode = Param["BEGIN_SRCH"] != null ? Param["BEGIN_SRCH"].ToString().Trim() : "";
            int intPageNo = Param["PAGE_NO"] == null ? 0 : Convert.ToInt32(Param["PAGE_NO"].ToString().Trim());
            long intTop = Param["TOP"] == null ? 0 : Convert.ToInt64(Param["TOP"].ToString().Trim());
            string strCompId = Param["COMPID"] != null ? Param["COMPID"].ToString().Trim() : "";
            // "C1,C2" becomes 'C1','C2'. An empty COMPID yields IN (), which SQL Server rejects,
            // and the catch logs it.
            if (strCompId != "")
            {
                string[] strarray = strCompId.Split(',');
                strCompId = "";
                if (strarray.Length > 0)
                {
                    for (int i = 0; i < strarray.Length; i++)
                    {
                        if (strCompId == "")
                            strCompId = "'" + strarray[i] + "'";
                        else
                            strCompId = strCompId + ",'" + strarray[i] + "'";
                    }
                }
            }
            try
            {
                mSql = " select prod_id as id ,CONCAT(LTRIM(RTRIM(PROD_NM1)),' ',LTRIM(RTRIM(PROD_NM2))) AS value, CONCAT(LTRIM(RTRIM(PROD_NM1)),' ',LTRIM(RTRIM(PROD_NM2))) AS PROD_NM from MST_PROD  where company_id IN (" + strCompId.Trim() + ") AND SALE_IND = 2 AND  (NA1 IS NULL)";
                if (ProductCode != "")
                {
                    mSql = mSql + " AND ISNULL(PROD_ID,'') like '" + ProductCode + "%'";
                }
                if (ProductName != "")
                {
                    if (SearchMode == "1")
                        mSql = mSql + " AND RTRIM(ISNULL(PROD_NM1,'')) + ' ' + RTRIM(ISNULL(PROD_NM2,'')) like '" + ProductName + "%'";
                    else
                        mSql = mSql + " AND RTRIM(ISNULL(PROD_NM1,'')) + ' ' + RTRIM(ISNULL(PROD_NM2,'')) like '%" + ProductName + "%'";
                }
                if (SortColumn == "")
                    mSql += " ORDER BY PROD_NM ASC ";
                else
                    mSql += " ORDER BY " + SortColumn + "  " + SortType;
                mSql += " OFFSET " + (intPageNo * intTop) + " ROWS FETCH NEXT " + intTop + " ROWS ONLY";
                DataTable dt1 = objCon.GetDatatable(mSql);
                strResJson = JsonConvert.SerializeObject(dt1);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnProductSearch", null, null, null, null, null);
            }
            return strResJson;
        }
        /// <summary>
        /// Swaps the first two slash-separated parts, so day-first dd/MM/yyyy text becomes
        /// MM/dd/yyyy. Parts are not validated or padded, and anything after a third slash is
        /// dropped. Input with fewer than two slashes, including an empty string, throws
        /// IndexOutOfRangeException, which reaches the calling handler's catch.
        /// </summary>
        public string DateConvertion(string dat)
        {
            string sql = string.Empty;
            string[] dsdate = dat.Split('/');
            sql = dsdate[1] + "/" + dsdate[0] + "/" + dsdate[2];
            return sql;
        }
        /// <summary>
        /// Returns the current date as yyyy/mm/dd (CURDT, style 111), as dd/mm/yyyy (CURDT1, style
        /// 103), and the weekday name, all computed by the database. FROM FO_CONTROL supplies one
        /// output row per matching company row, so a company without an FO_CONTROL row gets an
        /// empty result.
        /// </summary>
        private string fnCurrentDate(Hashtable Param)
        {
            try
            {

                // Without an offset, the server's local GETDATE is used. Otherwise
                // SYSDATETIMEOFFSET is shifted to glbalTm, which must be an offset string that
                // SWITCHOFFSET accepts, such as +05:30.
                if (glbalTm.Trim() == "")
                {
                    CurDts = "CONVERT(VARCHAR,GETDATE(),111)";
                    CurDts1 = "CONVERT(VARCHAR,GETDATE(),103)";
                }
                else
                {
                    CurDts = "(CONVERT(VARCHAR,(SWITCHOFFSET(SYSDATETIMEOFFSET(),  '" + glbalTm.Trim() + "')) ,111))";
                    CurDts1 = "(CONVERT(VARCHAR,(SWITCHOFFSET(SYSDATETIMEOFFSET(),  '" + glbalTm.Trim() + "')) ,103))";
                }
                // DATENAME returns the weekday name in the session's language, computed from the
                // same expression as CURDT.
                PuSql = "SELECT " + CurDts + " AS CURDT," + CurDts1 + "AS  CURDT1,DATENAME(WEEKDAY, " + CurDts + ") AS DAYNM FROM FO_CONTROL WHERE COMPANY_ID = '" + compId + "'";
                DataTable dt1 = objCon.GetDatatable(PuSql);
                returnjson = JsonConvert.SerializeObject(dt1);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "PUV2", "MP_RPT_API.PurchaseReportSvcController.fnCurrentDate", null, null, null, null, null);
            }
            return returnjson;
        }
    }
}
