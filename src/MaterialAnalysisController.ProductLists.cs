/*
 * Loads product groups, product categories and product subgroups for the current company (compId)
 * and returns each as a JSON array. Each loader builds SQL text into a shared field, runs it
 * through objCon.GetDatatable and serializes the resulting DataTable with Json.NET. Errors are
 * logged to the database through clsDbLog, and the shared result field is returned as it stands.
 * Helpers escape quotes, write a text log, swap date parts and query the current date with an
 * optional time offset.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Collections;
using System.Net.Mail;
using CommonFunction;
using System.IO;
using MP_RPT_API.DAL;
using System.Data;
using Newtonsoft.Json;


namespace MP_RPT_API.Controllers
{
    public partial class MaterialAnalysisController : ApiController
    {   
         private string fnProductGrpLoad(Hashtable Param)
         {
             try
             {
                 // The join with MST_PROD keeps only groups that have at least one product, and
                 // DISTINCT collapses them to one row per group; id/value aliases give each row
                 // the JSON keys id and value.
                 MPSql = "SELECT DISTINCT A.PROD_GR_ID AS id,A.PROD_GR_NM AS value" +
                         " FROM MST_PROD_GROUP A  ,MST_PROD B WHERE A.COMPANY_ID=B.COMPANY_ID AND A.PROD_GR_ID=B.PROD_GR_ID   AND A.SALE_IND=2 AND B.COMPANY_ID IN('"+ fnSqlText(compId) +"')";

                 DataTable dt = objCon.GetDatatable(MPSql.Trim());

                 strResJson = JsonConvert.SerializeObject(dt);
             }
             catch (Exception Ex)
             {
                 clsDbLog.fnCreateLogtoDB(Ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialAnalysisController.fnProductGrpLoad", null, null, null, null, null);
             }
             // When the query throws, strResJson is not reset, so the caller receives whatever
             // that field last held.
             return strResJson;
         }

         private string fnProductCategory(Hashtable Param)
         {
             try
             {
                                                        
                 // Only categories with A_IND = 1 are listed.
                 MPSql = " select prod_cat_id AS id ,prod_cat_nm as value from MST_PROD_category  WHERE COMPANY_ID IN ('"+ fnSqlText(compId) +"') and A_IND =1 " ;

                 DataTable dt = objCon.GetDatatable(MPSql.Trim());

                 returnjson = JsonConvert.SerializeObject(dt);
             }
             catch (Exception Ex)
             {
                 clsDbLog.fnCreateLogtoDB(Ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialAnalysisController.fnProductCategory", null, null, null, null, null);
             }
             return returnjson;
         }

         private string fnProductSubGrpLoad(Hashtable Param)
         {         
             // Turns a comma list into a quoted SQL IN list: "G1,G'2" becomes 'G1','G''2'. Items
             // are not trimmed, so a space after a comma stays inside the quotes.
             string strPrdGrpId = Param["PrdGrpID"] != null ? Param["PrdGrpID"].ToString().Trim() : "";
             if (strPrdGrpId != "")
             {
                 string[] arrList = strPrdGrpId.Split(',');
                 strPrdGrpId = "";

                 if (arrList.Length > 0)
                 {
                     for (int i = 0; i < arrList.Length; i++)
                     {
                         string strItem = arrList[i].Replace("'", "''");
                         if (strPrdGrpId == "")
                             strPrdGrpId = "'" + strItem + "'";
                         else
                             strPrdGrpId = strPrdGrpId + ",'" + strItem + "'";

                     }
                 }
             }
             try
             {
               
                 // Each subgroup keeps its own id column, while id is built by joining subgroup id
                 // and group id with '-', for example S1 and G1 give S1-G1.
                 MPSql = " SELECT PROD_SUB_GR_ID , PROD_SUB_GR_NM AS value ,prod_SUB_GR_ID+'-'+PROD_GR_ID as id from MST_PROD_SUBGROUP " +
                         " WHERE  COMPANY_ID ='" + fnSqlText(compId) + "' AND PROD_GR_ID IN(" + strPrdGrpId + ") ";

                 DataTable dt = objCon.GetDatatable(MPSql.Trim());

                 strResJson = JsonConvert.SerializeObject(dt);
             }
             catch (Exception Ex)
             {
                 clsDbLog.fnCreateLogtoDB(Ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialAnalysisController.fnProductSubGrpLoad", null, null, null, null, null);
             }
             return strResJson;
         }

         /// <summary>
         /// Doubles single quotes for embedding in a quoted SQL literal, so O'Neil becomes O''Neil.
         /// A null value becomes an empty string through Convert.ToString.
         /// </summary>
         private static string fnSqlText(object value)
         {
             return Convert.ToString(value).Replace("'", "''");
         }

         private void fnLogFile(string Logerrors)
         {
             // The log lives in a LogFile folder under the application base directory, and the
             // folder is created on first use.
             string folderPath = AppDomain.CurrentDomain.BaseDirectory + "\\LogFile";
             string filePath = AppDomain.CurrentDomain.BaseDirectory + "\\LogFile\\PURCHASEREPORT.txt";
             FileInfo file = new FileInfo((filePath));


             try
             {
                 lock (filePath)
                 {
                     //Check directory exist or not. If not create it.
                     if (!Directory.Exists(folderPath))
                     {
                         Directory.CreateDirectory(folderPath);
                     }

                     //Check file exist or not. If not create it
                     if (!File.Exists(filePath))
                     {
                         // A new file starts with its own last-write time and full path before the
                         // message. Later writes append "Date :" plus the file's last-write time
                         // and the message.
                         using (StreamWriter sw = File.CreateText(filePath))
                         {
                             sw.WriteLine( File.GetLastWriteTime(filePath) + System.Environment.NewLine + filePath + System.Environment.NewLine + Logerrors);
                         }
                     }
                     else
                     {
                         File.AppendAllText(filePath, "Date :" + File.GetLastWriteTime(filePath) + System.Environment.NewLine + Logerrors);
                     }
                 }
             }
             catch (Exception)
             {
                 // If writing fails, a permission notice is appended to the same path instead.
                 File.AppendAllText(filePath, "Date :" + File.GetLastWriteTime(filePath) + System.Environment.NewLine + "Give Access permission to LogFile");
             }
         }

         public String DateConvertion(String dat)
         {
             String str = String.Empty;

             // Swaps the first two slash-separated parts, so a/b/c becomes b/a/c. Input with fewer
             // than three parts throws IndexOutOfRangeException.
             String[] strValues = dat.Split('/');
             str = strValues[1] + "/" + strValues[0] + "/" + strValues[2];

             return str;
         }

         private string fnCurrentDate(Hashtable Param)
         {
             try
             {

                 // With no glbalTm the database server clock is used. Otherwise glbalTm is passed
                 // to SWITCHOFFSET as a time-zone offset string such as +05:30.
                 if (glbalTm.Trim() == "")
                 {
                     CurDts = "CONVERT(VARCHAR,GETDATE(),111)";
                     CurDts1 = "CONVERT(VARCHAR,GETDATE(),103)";
                 }
                 else
                 {
                     CurDts = "(CONVERT(VARCHAR,(SWITCHOFFSET(SYSDATETIMEOFFSET(),  '" + fnSqlText(glbalTm.Trim()) + "')) ,111))";
                     CurDts1 = "(CONVERT(VARCHAR,(SWITCHOFFSET(SYSDATETIMEOFFSET(),  '" + fnSqlText(glbalTm.Trim()) + "')) ,103))";
                 }

                 // Style 111 gives yyyy/mm/dd and style 103 gives dd/mm/yyyy, and DAYNM is the
                 // weekday name of the same date. One row is returned per FO_CONTROL row for the
                 // company.
                 PuSql = "SELECT "+ CurDts + " AS CURDT,"+ CurDts1 + "AS  CURDT1,DATENAME(WEEKDAY, "+ CurDts + ") AS DAYNM "+
                          "FROM FO_CONTROL WHERE COMPANY_ID = '"+ fnSqlText(compId) + "'";

                 DataTable dt = objCon.GetDatatable(PuSql);

                 returnjson = JsonConvert.SerializeObject(dt);
             }
             catch (Exception Ex)
             {
                 clsDbLog.fnCreateLogtoDB(Ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialAnalysisController.fnCurrentDate", null, null, null, null, null);
             }
             return returnjson;
         }

    }


}
