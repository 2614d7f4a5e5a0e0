/*
 * Serves report lookups over one POST endpoint, plus a GET health check that returns a fixed
 * string. GetMpJsonReq turns the posted JSON into a Hashtable and copies company id, request type,
 * connection string and user id into instance fields. It then opens the database helpers, fetches
 * the company's GMT time and picks a private handler by the REQTYPE text. Each handler builds a
 * SQL string from those fields and its own parameters, runs it through objCon and returns the
 * resulting DataTable as JSON. On failure a handler logs the message to the database and returns
 * whatever its result field holds, so the fields must be set by GetMpJsonReq before any handler
 * runs.
 */
#region Using Directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Web.Http;
using System.Web.Http.Description;
using MP_RPT_API.DAL;
using CommonFunction;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

#endregion


namespace MP_RPT_API.Controllers
{
    public partial class MaterialAnalysisController : ApiController
    {
        #region Fields

        /// <summary>
        /// Created anew on each POST from the posted connection string; every handler reads through
        /// it, so handlers cannot be called before GetMpJsonReq has set it.
        /// </summary>
        private DAL.DBCon objCon;

        #endregion

        /// <summary>
        /// Touches no database and reads no parameters, so it only shows that the controller can be
        /// reached and constructed.
        /// </summary>
        [HttpGet]
        public string HealthCheck()
        {
            string s = "Master API Loading....";
            return s;
        }

        [HttpPost]
        public string GetMpJsonReq([FromBody] Object json)
        {
            // The body is re-serialized with ToString and parsed into a Hashtable, so keys are
            // exactly the JSON property names and lookups with a different letter case find
            // nothing.
            Hashtable Param = JsonConvert.DeserializeObject<Hashtable>(json.ToString());

            List<string> ind = new List<string>();
            // Keys are copied to a separate list first because assigning to the Hashtable while
            // enumerating it would make the enumerator throw.
            foreach (DictionaryEntry de in Param) { ind.Add(de.Key.ToString()); }

            // A JSON null becomes "" here, so later null checks on Param only catch keys that were
            // absent from the body, and a present but null numeric field reaches Convert as "" and
            // throws.
            foreach (string key in ind) { if (Param[key] == null) Param[key] = ""; }
            if (Param["COMPID"] != null) this.compId = Param["COMPID"].ToString().Trim();
            if (Param["REQTYPE"] != null) this.ReqType = Param["REQTYPE"].ToString().Trim();
            if (Param["CONSTRING"] != null) this.connString = Param["CONSTRING"].ToString().Trim();
            if (Param["USERID"] != null) this.UserId = Param["USERID"].ToString().Trim();

            this.objCon = new DAL.DBCon(this.connString);
            this.objTrn = new DAL.DBConTrn(this.connString);

            // glbalTm must be set before the switch because fnGetDateFormat builds its date
            // expressions from it; compId is still the raw, unquoted value at this point.
            this.glbalTm = this.clsGMT.fnGetGMTTime(this.compId.Trim(), this.connString, "1");

            // Matching is exact and case-sensitive; an unknown REQTYPE runs no handler and returns
            // the current value of returnjson.
            switch (ReqType)
            {
                // Returns directly, bypassing returnjson, because this handler writes its result
                // to strResJson.
                case "GET_PROPERTYLOAD":
                    return PrcfnPropertyLoad(Param);
                case "GET_CURRENTDT":
                    returnjson = fnCurrentDate(Param);
                    break;
                case "GET_STOREID":
                    returnjson = fnStoredCC(Param);
                    break;
                case "GET_GROUPSTORE":
                    returnjson = fnGroupStore(Param);
                    break;
                case "GET_LOADPRODGRP":
                    returnjson = fnProductGrpLoad(Param);
                    break;
                case "GET_FNPRODUCTSEARCH":
                    returnjson = fnProductSearch(Param);
                    break;
                case "GET_LOADPRODSUBGRP":
                    returnjson = fnProductSubGrpLoad(Param);
                    break;
                case "GET_PRODUCT":
                    returnjson = fnProduct(Param);
                    break;

                case "GET_MPISSUEANALYSIS":
                    returnjson = fnIssueAnalysisMainGrid(Param);
                    break;
                case "GET_DEPARTMENT":
                    returnjson = fnDepartment(Param);
                    break;
                case "GET_MSTFORMAT":
                    returnjson = fnGetDateFormat(Param);
                    break;

                case "GET_PRODUCT_CATEGORY":
                    returnjson = fnProductCategory(Param);
                    break;
                case "GET_MAJOR_PRODUCT_GROUP":
                    returnjson = fnProductMajoreGrp(Param);
                    break;
                case "GET_ABC_CONSUMPTION_ANALYSIS":
                    returnjson = fnABConsumptionAnalysis(Param);
                    break;
                case "GET_XYZ_CONSUMPTION_ANALYSIS":
                    returnjson = fnXYZConsumptionAnalysis(Param);
                    break;
                case "GET_CURRET_MONTH_YEAR":
                    returnjson = fnCurrentMonthYear(Param);
                    break;
                case "GET_NONMOVING_LIST":
                    returnjson = fnStockNonMovingList(Param);
                    break;
                case "GET_HIDEGRDCOLUMN":
                    returnjson = fnGetHideGrdColumn(Param);
                    break;
                case "GET_RECIPTANALYSIS":
                    returnjson = fnGetReciptAnalysis(Param);
                    break;
                case "GET_DEPARTCONSUMPTIONSUMMARY":
                    returnjson = fnGetDepartmentConsumptionSummary(Param);
                    break;
                case "GET_PRODUCTFILTER":
                    returnjson = fnGetItemPOItemQuery(Param);
                    break;
                case "GET_SUPPLIERPOITEMQERY":
                    returnjson = fnGetSupplierPoItemQuery(Param);
                    break;
                case "GET_POITEMQUERY":
                    returnjson = fnGetPoItemQuery(Param);
                    break;
                case "GET_DWDATE":
                    returnjson = fnGetMonthBwDate(Param);
                    break;
                case "GET_MONTWISEITEMCONC":
                    returnjson = fnGetMonth(Param);
                    break;
                case "GET_SUPPLIOERRECEIPT":
                    returnjson = fnGetSupplierReceipt(Param);
                    break;
                case "GET_DEFDATEFORMAT":
                    returnjson = fnGetDefDateFormat(Param);
                    break;
            }

            return returnjson;
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a '...' SQL literal, e.g. O'Neil
        /// becomes O''Neil; null is returned unchanged, and LIKE wildcards such as % and _ are left
        /// as they are.
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            return value == null ? value : value.Replace("'", "''");
        }

        private string PrcfnPropertyLoad(Hashtable Param)
        {
            try
            {
                // The WHERE test on B.ACTIVE_ID turns the LEFT JOIN into a filter: only companies
                // with a user row for this user and ACTIVE_ID 1 or 5 are returned, as value/id
                // pairs with surrounding spaces trimmed.
                this.PuSql = "SELECT LTRIM(RTRIM(A.COMPANY_NM)) AS value,LTRIM(RTRIM(A.COMPANY_ID)) as id FROM MST_COMPANY A " +
                             " LEFT JOIN MST_USER B ON A.COMPANY_ID=B.COMPANY_ID AND B.USER_ID='" + EscapeSqlValue(this.UserId) + "' " +
                             "WHERE  B.ACTIVE_ID IN (1,5)";

                DataTable dt2 = objCon.GetDatatable(this.PuSql.Trim());

                this.strResJson = JsonConvert.SerializeObject(dt2);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), this.compId, this.UserId, connString, "INV2", "MP_RPT_API.MaterialAnalysisController.PrcfnPropertyLoad", null, null, null, null, null);
            }
            return this.strResJson;
        }

        private string fnGetDefDateFormat(Hashtable Param)
        {
            // Reset first so a failed query returns an empty string rather than a value from
            // earlier in the request.
            strResJson = "";
            try
            {
                PuSql = "select DEF_DT_FORMAT from MST_COMPANY where company_id = '" + EscapeSqlValue(this.compId) + "'";
                // A single scalar serialized as a JSON string, so a format text arrives quoted,
                // not inside a table array.
                string strVal = objCon.Getstringvalue(PuSql.Trim());
                this.strResJson = JsonConvert.SerializeObject(strVal);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), this.compId, this.UserId, connString, "INV2", "MP_RPT_API.MaterialAnalysisController.fnGetDefDateFormat", null, null, null, null, null);
            }
            return this.strResJson;
        }

        private string fnGetDateFormat(Hashtable parm)
        {
            string strcompId = (parm["compId"] == null) ? "" : parm["compId"].ToString().Trim();
            // Both results are pasted into the SELECT list as they are, so fnGetGMT must return
            // text that is a valid SQL expression; the first gives the date alone, the second adds
            // hours and minutes.
            GMTCurDt = clsGMT.fnGetGMT(GreenwichMeanTime.GmtFormat.GMT_DD_MM_YYYY, this.glbalTm.Trim(), ref this.Error);
            GMTCurDt1 = clsGMT.fnGetGMT(GreenwichMeanTime.GmtFormat.GMT_DD_MM_YYYY_HH_MM, this.glbalTm.Trim(), ref this.Error);
            try
            {
                // Style 23 is the ISO yyyy-mm-dd form, and VARCHAR(7) keeps only its first seven
                // characters, so CURDT1 holds year and month; GL_VAT_IND is reported as 0 when
                // null.
                mSql = "SELECT ISNULL(GL_VAT_IND,0) GL_VAT_IND,DEF_DT_FORMAT,BASE_CURRENCY_ID,VAL_DECIM_LIMIT,CURRENCY_FORMAT,CURRENCY_DELIMIT," + GMTCurDt1 + " CURDT, " +
                       " CONVERT(VARCHAR(7),CAST(" + GMTCurDt + " AS DATE),23) CURDT1 FROM MST_COMPANY WHERE COMPANY_ID = '" + EscapeSqlValue(compId) + "'";


                DataTable dt5 = objCon.GetDatatable(mSql);

                returnjson = JsonConvert.SerializeObject(dt5);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), this.compId, this.UserId, connString, "INV2", "MP_RPT_API.MaterialAnalysisController.fnGetDateFormat", null, null, null, null, null);
            }
            return returnjson;
        }

        private string fnCurrentMonthYear(Hashtable parm)
        {
            // Unlike most handlers, this reads COMPID from the request and splits on commas, e.g.
            // "A,B" becomes 'A','B' for the IN list.
            string strcompId = (parm["COMPID"] == null) ? "" : parm["COMPID"].ToString().Trim();
            if (strcompId != "")
            {
                string[] strArry = strcompId.Split(',');
                strcompId = "";
                // String.Split always returns at least one element, so this test always passes
                // once the string is non-empty.
                if (strArry.Length > 0)
                {
                    for (int i = 0; i < strArry.Length; i++)
                    {
                        if (strcompId == "") strcompId = "'" + EscapeSqlValue(strArry[i]) + "'"; else strcompId = strcompId + ",'" + EscapeSqlValue(strArry[i]) + "'";
                    }
                }
            }

            try
            {
                // The month and year come from the database clock via GETDATE formatted as 'MMM
                // yyyy', not from the GMT time fetched for the company; one row is returned per
                // listed company.
                mSql = "SELECT FORMAT (GETDATE(), 'MMM yyyy') as CURDT1,DEF_DT_FORMAT,BASE_CURRENCY_ID,VAL_DECIM_LIMIT,CURRENCY_FORMAT,CURRENCY_DELIMIT " +
                     "  FROM MST_COMPANY WHERE COMPANY_ID  in(" + strcompId + ")";


                DataTable dt5 = objCon.GetDatatable(mSql);

                returnjson = JsonConvert.SerializeObject(dt5);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), strcompId, this.UserId, connString, "INV2", "MP_RPT_API.MaterialAnalysisController.fnGetDateFormat", null, null, null, null, null);
            }
            return returnjson;
        }

        private string fnStoredCC(Hashtable Param)
        {
            string ddlBasics = Param["ddlBasics"] != null ? Param["ddlBasics"].ToString().Trim() : "";
            string ddlCategory = Param["ddlCategory"] != null ? Param["ddlCategory"].ToString().Trim() : "";

            // Splits the shared compId on '-' and overwrites the field with the quoted list, e.g.
            // C1-C2 becomes 'C1','C2'; anything later in the same request sees the quoted form.
            if (compId != "")
            {
                string[] strArry = compId.Split('-');
                compId = "";
                if (strArry.Length > 0)
                {
                    for (int i = 0; i < strArry.Length; i++)
                    {
                        if (compId == "") compId = "'" + EscapeSqlValue(strArry[i]) + "'"; else compId = compId + ",'" + EscapeSqlValue(strArry[i]) + "'";
                    }
                }
            }
            try
            {
                if (ddlBasics == "G")
                {
                    // A store passes the privilege test when its company control has
                    // USER_PRIVLD_IND null or 0, or when a STR_PRIVLD row grants it to this user;
                    // STOCK_IND<>10 also drops rows whose STOCK_IND is null.
                    MPSql = " SELECT   A.STORE_ID AS id, A.STORE_NM AS value From STR_STORE A INNER JOIN STR_CONTROL T ON T.COMPANY_ID=A.COMPANY_ID " +
                            " LEFT OUTER JOIN STR_PRIVLD D ON D.COMPANY_ID=A.COMPANY_ID AND D.APPL_STORE_ID=A.STORE_ID AND D.USER_ID='" + EscapeSqlValue(UserId.Trim()) + "' " +
                            " WHERE (A.COMPANY_ID) in(" + compId.Trim() + ") AND A.APPL_GS_CAT IN('G') and  A.INACTIVE_IND IS NULL AND  STOCK_IND<>10" +
                            " AND (ISNULL(T.USER_PRIVLD_IND,0)=0 OR D.USER_ID='" + EscapeSqlValue(UserId.Trim()) + "')";

                }
                if (ddlBasics == "S")
                {
                    MPSql = "SELECT  A.STORE_ID as id , A.STORE_NM AS value From STR_STORE A INNER JOIN STR_CONTROL T ON T.COMPANY_ID=A.COMPANY_ID " +
                            " LEFT OUTER JOIN STR_PRIVLD D ON D.COMPANY_ID=A.COMPANY_ID AND D.APPL_STORE_ID=A.STORE_ID AND D.USER_ID='" + EscapeSqlValue(UserId.Trim()) + "' " +
                            "WHERE (A.COMPANY_ID) in(" + compId.Trim() + ")  AND A.APPL_GS_CAT IN('S') AND A.INACTIVE_IND IS NULL AND STOCK_IND<>10 AND (ISNULL(T.USER_PRIVLD_IND,0)=0 OR D.USER_ID='" + EscapeSqlValue(UserId.Trim()) + "') ";
                }
                if (ddlBasics == "0")
                {
                    MPSql = "SELECT  A.STORE_ID as id , A.STORE_NM AS value From STR_STORE A INNER JOIN STR_CONTROL T ON T.COMPANY_ID=A.COMPANY_ID " +
                            " LEFT OUTER JOIN STR_PRIVLD D ON D.COMPANY_ID=A.COMPANY_ID AND D.APPL_STORE_ID=A.STORE_ID AND D.USER_ID='" + EscapeSqlValue(UserId.Trim()) + "' " +
                            "WHERE (A.COMPANY_ID) in(" + compId.Trim() + ")  AND A.INACTIVE_IND IS NULL AND STOCK_IND<>10 AND (ISNULL(T.USER_PRIVLD_IND,0)=0 OR D.USER_ID='" + EscapeSqlValue(UserId.Trim()) + "') ";
                }
                if (ddlBasics == "0") { MPSql += " AND  A.APPL_GS_CAT IN('G','S')"; }

                // Category "1" keeps stores whose STR_CC_IND is null or 0, and "2" keeps those
                // equal to 2; any other value adds no filter.
                if (ddlCategory.Trim() == "1")
                {
                    MPSql += " AND ISNULL(a.STR_CC_IND,0) = 0";
                }
                if (ddlCategory.Trim() == "2")
                {
                    MPSql += " AND ISNULL(a.STR_CC_IND,0) = 2";
                }
                // Appended last so that all WHERE conditions precede the ORDER BY.
                MPSql += "  ORDER BY A.STORE_NM ASC";


                DataTable dt2 = objCon.GetDatatable(MPSql.Trim());

                strResJson = JsonConvert.SerializeObject(dt2);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, this.UserId, connString, "INV2", "MP_RPT_API.MaterialAnalysisController.fnStoredCC", null, null, null, null, null);
            }
            return strResJson;
        }

        private string fnProductSearch(Hashtable Param)
        {
            string ProdNM = Param["PRODNM"] != null ? Param["PRODNM"].ToString().Trim() : "";
            string ProdID = Param["PRODID"] != null ? Param["PRODID"].ToString().Trim() : "";

            string SORT_BY = Param["SORTBY"] != null ? Param["SORTBY"].ToString().Trim() : "";
            string DIR = Param["DIR"] != null ? Param["DIR"].ToString().Trim() : "";
            string BEGIN_SRCH = Param["BEGIN_SRCH"] == null ? "" : Param["BEGIN_SRCH"].ToString().Trim();
            // Conversion runs outside the try block, so a non-numeric or empty PAGE_NO or TOP
            // throws out of the action instead of being logged.
            int PAGE_NO = Param["PAGE_NO"] == null ? 0 : Convert.ToInt32(Param["PAGE_NO"].ToString().Trim());
            Int64 TOP = Param["TOP"] == null ? 0 : Convert.ToInt64(Param["TOP"].ToString().Trim());

            // SORT_BY and DIR are pasted unquoted into ORDER BY, so they are cleared unless they
            // hold only letters, digits, underscores and dots, or exactly ASC/DESC in any case; a
            // cleared SORT_BY falls back to name order.
            if (!Regex.IsMatch(SORT_BY, @"^[A-Za-z0-9_\.]*$")) SORT_BY = "";
            if (!Regex.IsMatch(DIR, @"^(?i:ASC|DESC)?$")) DIR = "";

            // This handler rebuilds compId from the request and splits on commas, while the store,
            // group, product and department handlers split on '-'.
            compId = Param["COMPID"] != null ? Param["COMPID"].ToString().Trim() : "";
            if (compId != "")
            {
                string[] strArry = compId.Split(',');
                compId = "";
                if (strArry.Length > 0)
                {
                    for (int i = 0; i < strArry.Length; i++)
                    {
                        if (compId == "") compId = "'" + EscapeSqlValue(strArry[i]) + "'"; else compId = compId + ",'" + EscapeSqlValue(strArry[i]) + "'";
                    }
                }
            }
            try
            {
                // Only products with SALE_IND 2 and a null NA1 are listed; the trimmed names are
                // joined with one space and returned twice, as value and as PROD_NM.
                this.mSql = " select prod_id as id ,CONCAT(LTRIM(RTRIM(PROD_NM1)),' ',LTRIM(RTRIM(PROD_NM2))) AS value, "
                            + "CONCAT(LTRIM(RTRIM(PROD_NM1)),' ',LTRIM(RTRIM(PROD_NM2))) AS PROD_NM from MST_PROD " +
                            " where company_id IN (" + compId.Trim() + ") AND SALE_IND = 2 AND  (NA1 IS NULL)";
                if (ProdID != "")
                {
                    // Prefix match on the product id, e.g. "AB" finds AB01 and AB99.
                    mSql = mSql + " AND ISNULL(PROD_ID,'') like '" + EscapeSqlValue(ProdID) + "%'";
                }

                if (ProdNM != "")
                {
                    // BEGIN_SRCH "1" anchors the name at its start; any other value matches the
                    // text anywhere in the right-trimmed, space-joined name.
                    if (BEGIN_SRCH == "1")
                        mSql = mSql + " AND RTRIM(ISNULL(PROD_NM1,'')) + ' ' + " +
                                     "RTRIM(ISNULL(PROD_NM2,'')) like '" + EscapeSqlValue(ProdNM) + "%'";
                    else
                        mSql = mSql + " AND RTRIM(ISNULL(PROD_NM1,'')) + ' ' + " +
                                        "RTRIM(ISNULL(PROD_NM2,'')) like '%" + EscapeSqlValue(ProdNM) + "%'";
                }

                if (SORT_BY == "")
                    this.mSql += " ORDER BY PROD_NM ASC ";
                else
                    this.mSql += " ORDER BY " + SORT_BY + "  " + DIR;

                // PAGE_NO is zero-based and int times Int64 gives an Int64, e.g. PAGE_NO 2 and TOP
                // 50 skip 100 rows and return rows 101 to 150; SQL Server rejects FETCH NEXT 0
                // ROWS, so a missing TOP ends in the catch block.
                this.mSql += " OFFSET " + PAGE_NO * TOP + " ROWS FETCH NEXT " + TOP + " ROWS ONLY";

                DataTable dt2 = objCon.GetDatatable(this.mSql);

                strResJson = JsonConvert.SerializeObject(dt2);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, this.UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnProductSearch", null, null, null, null, null);
            }

            return this.strResJson;
        }

        private string fnGroupStore(Hashtable Param)
        {

            // Uses the '-' separated compId field and overwrites it with a quoted list such as
            // 'C1','C2'.
            if (compId != "")
            {
                string[] strArry = compId.Split('-');
                compId = "";
                if (strArry.Length > 0)
                {
                    for (int i = 0; i < strArry.Length; i++)
                    {
                        if (compId == "") compId = "'" + EscapeSqlValue(strArry[i]) + "'"; else compId = compId + ",'" + EscapeSqlValue(strArry[i]) + "'";
                    }
                }
            }
            try
            {
                // Returns store groups for all listed companies as id/value pairs sorted by group
                // name.
                MPSql = "select STR_GR_ID AS id,  STR_GR_NM  AS value  from AASTRM0041 WHERE COMPANY_ID in(" + compId.Trim() + ")  ORDER BY STR_GR_NM ASC ";

                DataTable dt2 = objCon.GetDatatable(MPSql.Trim());

                strResJson = JsonConvert.SerializeObject(dt2);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, this.UserId, connString, "INV2", "MP_RPT_API.MaterialAnalysisController.fnGroupStore", null, null, null, null, null);
            }
            return strResJson;
        }

        private string fnProduct(Hashtable Param)
        {
            // The key is "ProdNM" here, unlike "PRODNM" in fnProductSearch, and Hashtable lookups
            // are case-sensitive.
            string ProdNM = Param["ProdNM"] != null ? Param["ProdNM"].ToString().Trim() : "";
            if (compId != "")
            {
                string[] strArry = compId.Split('-');
                compId = "";
                if (strArry.Length > 0)
                {
                    for (int i = 0; i < strArry.Length; i++)
                    {
                        if (compId == "") compId = "'" + EscapeSqlValue(strArry[i]) + "'"; else compId = compId + ",'" + EscapeSqlValue(strArry[i]) + "'";
                    }
                }
            }
            try
            {
                // The id column holds the display name, and the product code comes back separately
                // as prod_id.
                PuSql = " select prod_id,CONCAT(LTRIM(RTRIM(PROD_NM1)),' ',LTRIM(RTRIM(PROD_NM2))) AS id,CONCAT(LTRIM(RTRIM(PROD_NM1)),' ',LTRIM(RTRIM(PROD_NM2))) as PROD_NM2 from MST_PROD  where company_id in(" + compId.Trim() + ")";
                // CONCAT treats null parts as empty, so an empty ProdNM gives LIKE '%%' and
                // returns every product of the listed companies.
                PuSql = PuSql + " AND CONCAT(LTRIM(RTRIM(PROD_NM1)),' ',LTRIM(RTRIM(PROD_NM2))) LIKE '%" + EscapeSqlValue(ProdNM) + "%'";

                DataTable dt2 = objCon.GetDatatable(PuSql.Trim());

                strResJson = JsonConvert.SerializeObject(dt2);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, this.UserId, connString, "INV2", "MP_RPT_API.MaterialAnalysisController.fnProduct", null, null, null, null, null);
            }
            return strResJson;
        }


        private string fnDepartment(Hashtable Param)
        {
            // Same '-' split and quoting as the store handlers, so compId holds the quoted list
            // afterwards.
            if (compId != "")
            {
                string[] strArry = compId.Split('-');
                compId = "";
                if (strArry.Length > 0)
                {
                    for (int i = 0; i < strArry.Length; i++)
                    {
                        if (compId == "") compId = "'" + EscapeSqlValue(strArry[i]) + "'"; else compId = compId + ",'" + EscapeSqlValue(strArry[i]) + "'";
                    }
                }
            }
            try
            {
                // Departments for every listed company come back as id/value pairs sorted by name.
                MPSql = " SELECT DEPART_ID as id, DEPART_NM as value from MST_DEPART WHERE COMPANY_ID  in(" + compId + ") ORDER BY DEPART_NM ASC ";

                DataTable dt5 = objCon.GetDatatable(MPSql.Trim());

                returnjson = JsonConvert.SerializeObject(dt5);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, this.UserId, connString, "INV2", "MP_RPT_API.MaterialAnalysisController.fnDepartment", null, null, null, null, null);
            }
            return returnjson;
        }

        private string fnProductMajoreGrp(Hashtable Para)
        {
            try
            {
                // compId is compared with '=' as one escaped value, so only a single company id
                // sent without separators matches.
                MPSql = " select MAJ_GRP_ID AS id ,MAJ_GRP_NM AS value from AAMSTM0061  WHERE COMPANY_ID = '" + EscapeSqlValue(compId) + "'  ORDER BY MAJ_GRP_NM ASC  ";

                DataTable dt4 = objCon.GetDatatable(MPSql.Trim());

                returnjson = JsonConvert.SerializeObject(dt4);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, this.UserId, connString, "INV2", "MP_RPT_API.MaterialAnalysisController.fnProductMajoreGrp", null, null, null, null, null);
            }
            return returnjson;
        }

        private string fnGetHideGrdColumn(Hashtable parm)
        {
            string strcompId = (parm["COMPID"] == null) ? "" : parm["COMPID"].ToString().Trim();
            try
            {
                // Returns one row with the majgrpappl flag, 0 when the company's
                // prod_high_grp_appl column is null.
                mSql = "select isnull(prod_high_grp_appl,0) as majgrpappl from mst_company where company_id='" + EscapeSqlValue(strcompId) + "'";


                DataTable dt = objCon.GetDatatable(mSql);

                returnjson = JsonConvert.SerializeObject(dt);
            }
            catch (Exception ex)
            {
                // On failure the caller receives the JSON string "FAILED" rather than a table
                // array or an empty result.
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, this.UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnGetHideGrdColumn", null, null, null, null, null); returnjson = JsonConvert.SerializeObject("FAILED");
            }
            return returnjson;
        }

    }
}
