/*
 * Serves the master lookup lists for the material reports as JSON. Each method builds a
 * company-scoped SQL query, runs it through objCon.GetDatatable and serializes the resulting
 * DataTable with Json.NET into an array of objects keyed "id" and "value". Results pass through
 * the shared returnjson field, and queries through the shared MPSql or PuSql field. If a step
 * throws, the error is logged to the database and the method returns whatever returnjson already
 * held.
 */
using System;
using System.Data;
using System.Collections;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using MP_RPT_API.DAL;
using CommonFunction;
using Newtonsoft.Json;
namespace MP_RPT_API.Controllers
{
    public partial class MaterialReportController : ApiController
    {
        /// <summary>
        /// Doubles each single quote so the value stays inside the quoted SQL literal; for example,
        /// O'Brien becomes O''Brien. Null comes back as null, which concatenation then turns into
        /// an empty literal.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
        private string fnDepartment(Hashtable Param)
        {
            try
            {
                // Rows are sorted by name, so the "value" strings come out in alphabetical order.
                MPSql = "SELECT DEPART_ID as id, DEPART_NM as value from MST_DEPART WHERE COMPANY_ID = '" + EscapeSqlLiteral(compId) + "' ORDER BY DEPART_NM";
                DataTable departDt = objCon.GetDatatable(MPSql);
                returnjson = JsonConvert.SerializeObject(departDt);
            }
            catch (Exception ex)
            {
                // The log call receives only the message text, not the stack trace, and returnjson
                // is not reset here.
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnDepartment", null, null, null, null, null);
            }
            return returnjson;
        }
        private string fntypestore(Hashtable Param)
        {
            try
            {
                // Lists active stores for the company and excludes STOCK_IND 10. When
                // STR_CONTROL's USER_PRIVLD_IND is null or 0, every such store qualifies.
                // Otherwise, only stores whose left-joined STR_PRIVLD row matches this user pass
                // the OR test. A null UserId or compId throws on Trim, and the catch below logs
                // it.
                MPSql = " SELECT   A.STORE_ID AS id, A.STORE_NM AS value From STR_STORE A INNER JOIN STR_CONTROL T ON T.COMPANY_ID=A.COMPANY_ID  LEFT OUTER JOIN STR_PRIVLD D ON D.COMPANY_ID=A.COMPANY_ID AND D.APPL_STORE_ID=A.STORE_ID AND D.USER_ID='" + EscapeSqlLiteral(UserId.Trim()) + "'  WHERE (A.COMPANY_ID) = '" + EscapeSqlLiteral(compId.Trim()) + "' and  A.INACTIVE_IND IS NULL AND (ISNULL(T.USER_PRIVLD_IND,0)=0 OR D.USER_ID='" + EscapeSqlLiteral(UserId.Trim()) + "') AND STOCK_IND<>10 ORDER BY A.STORE_NM ";
                DataTable storedt = objCon.GetDatatable(MPSql);
                returnjson = JsonConvert.SerializeObject(storedt);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fntypestore", null, null, null, null, null);
            }
            return returnjson;
        }
        private string fnMstUnitList(Hashtable Param)
        {
            try
            {
                // There is no ORDER BY clause, so the row order is whatever the database returns.
                PuSql = "SELECT UNIT_ID as id ,UNIT_NM as value  FROM MST_UNIT WHERE COMPANY_ID = '" + EscapeSqlLiteral(compId) + "'";
                DataTable MstUnitDt = objCon.GetDatatable(PuSql);
                returnjson = JsonConvert.SerializeObject(MstUnitDt);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnMstUnitList", null, null, null, null, null);
            }
            return returnjson;
        }
        private string fnProductCategory(Hashtable Param)
        {
            try
            {
                MPSql = " SELECT PROD_CAT_ID AS  id,PROD_CAT_NM  AS value  from MST_PROD_CATEGORY WHERE COMPANY_ID = '" + EscapeSqlLiteral(compId) + "' ORDER BY PROD_CAT_NM";
                DataTable Prodcat = objCon.GetDatatable(MPSql);
                returnjson = JsonConvert.SerializeObject(Prodcat);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnProductCategory", null, null, null, null, null);
            }
            return returnjson;
        }
        private string fnCostCenter(Hashtable Param)
        {
            try
            {
                // Only groups with a null INACTIVE_IND are listed.
                MPSql = " SELECT COST_GR_ID AS id ,COST_GR_NM AS value  FROM STR_COST_CENTER_GROUP WHERE COMPANY_ID = '" + EscapeSqlLiteral(compId) + "' and INACTIVE_IND is null ORDER BY COST_GR_NM ASC ";
                DataTable CostCenter = objCon.GetDatatable(MPSql);
                returnjson = JsonConvert.SerializeObject(CostCenter);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnCostCenter", null, null, null, null, null);
            }
            return returnjson;
        }
        
        private string fnCCReportGroup(Hashtable Param)
        {
            try
            {
                // Names are trimmed for display, but sorting still uses the untrimmed column, so
                // padded names can sort differently from how they appear.
                MPSql = "SELECT STR_GR_ID AS id,  LTRIM(RTRIM(STR_GR_NM )) AS value  FROM AASTRM0041 WHERE COMPANY_ID='" + EscapeSqlLiteral(compId.Trim()) + "'  ORDER BY STR_GR_NM ASC";
                // Trim only strips the leading and trailing spaces of the statement text.
                DataTable Reportcat = objCon.GetDatatable(MPSql.Trim());
                returnjson = JsonConvert.SerializeObject(Reportcat);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnCCReportGroup", null, null, null, null, null);
            }
            return returnjson;
        }
    }
}
