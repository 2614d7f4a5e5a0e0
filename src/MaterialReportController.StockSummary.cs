/*
 * Builds a stock-summary report as a JSON array of rows from one dynamically assembled SQL query
 * and a control-break pass over its result. fnStockSummaryMainGrid reads its filters from a
 * Hashtable and turns comma lists into quoted IN lists with fnSqlQuote. It builds a CTE of
 * per-store stock figures, joins product, group, unit and company data, then appends filters and
 * an ORDER BY chosen by the grouping option. The returned rows are copied into a fixed-column
 * DataTable, with subtotal and grand-total rows inserted wherever the group key changes. The
 * method reads and writes shared instance members (Type, mSql, MPSql, compId, objCon, returnjson),
 * so these must be set before the call.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using Newtonsoft.Json;
using System.Net.Mail;

namespace MP_RPT_API.Controllers
{
    public partial class MaterialReportController : ApiController
    {
        /// <summary>
        /// Doubles every single quote so the value can sit inside a '...' SQL literal, for example
        /// O'Hara becomes O''Hara; a null value gives an empty string.
        /// </summary>
        private static string fnSqlQuote(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        /// <summary>
        /// Returns the report as JSON. On an exception it logs the message and returns returnjson,
        /// which this method assigns only on success.
        /// </summary>
        private string fnStockSummaryMainGrid(Hashtable Param)
         {
            // Each parameter is trimmed, and a missing key becomes "", so the checks below compare
            // against "" and never against null.
            string FrmDate = Param["FrmDate"] != null ? Param["FrmDate"].ToString().Trim() : "";
            string TOtime = Param["TOtime"] != null ? Param["TOtime"].ToString().Trim() : "";
            string ddlGroupCCStore = Param["ddlGroupCCStore"] != null ? Param["ddlGroupCCStore"].ToString().Trim() : ""; //str grp
            string ddlStoreCC = Param["ddlStoreCC"] != null ? Param["ddlStoreCC"].ToString().Trim() : ""; //store
            string ddlStoreCC1 = Param["ddlStoreCC1"] != null ? Param["ddlStoreCC1"].ToString().Trim() : ""; //store
            // Type is an instance member rather than a local, so the report type chosen here stays
            // visible to the rest of the class after the call.
            Type = Param["ddlReportType"] != null ? Param["ddlReportType"].ToString().Trim() : "";
            string ddlMajoreGroup = Param["ddlMajoreGroup"] != null ? Param["ddlMajoreGroup"].ToString().Trim() : "";
            string ddlproductGroup = Param["ddlproductGroup"] != null ? Param["ddlproductGroup"].ToString().Trim() : "";
            string ddlProductSubGroup = Param["ddlProductSubGroup"] != null ? Param["ddlProductSubGroup"].ToString().Trim() : "";
            string chkprod = Param["chkprod"] != null ? Param["chkprod"].ToString().Trim() : "";
            string ddlGroupBy = Param["ddlGroupBy"] != null ? Param["ddlGroupBy"].ToString().Trim() : "";
            string ddlParentCostCenter = Param["ddlParentCostCenter"] != null ? Param["ddlParentCostCenter"].ToString().Trim() : "";
            string ddlSubGroupby = Param["ddlGroupBy"] != null ? Param["ddlGroupBy"].ToString().Trim() : "";
            string ddlSortBy = Param["ddlSortBy"] != null ? Param["ddlSortBy"].ToString().Trim() : "";
            string ddlIncludeZeroStock = Param["ddlIncludeZeroStock"] != null ? Param["ddlIncludeZeroStock"].ToString().Trim() : "";
            string ddlnegativeStock = Param["ddlnegativeStock"] != null ? Param["ddlnegativeStock"].ToString().Trim() : "";
            string ddlGroupByMajore = Param["ddlGroupByMajore"] != null ? Param["ddlGroupByMajore"].ToString().Trim() : "";

            // When ddlDecimalsBaseUnits is "1", extra base-unit columns are selected and joined.
            // ddlReorderItems and ddlReorderGroup filter on the reorder data, which is joined only
            // when Type is "5".
            string ddlDecimalsBaseUnits = Param["ddlDecimalsBaseUnits"] != null ? Param["ddlDecimalsBaseUnits"].ToString().Trim() : "";
            string ddlReorderItems = Param["ddlReorderItems"] != null ? Param["ddlReorderItems"].ToString().Trim() : "";
            string ddlReorderGroup = Param["ddlReorderGroup"] != null ? Param["ddlReorderGroup"].ToString().Trim() : "";

            // Scratch array reused by each list conversion below; each conversion overwrites it.
            string[] arrStore;
            if (ddlStoreCC != "")
            {
                // Rewrites the comma list into a quoted IN list, for example "S1,S2" becomes
                // "'S1','S2'". An input such as "S1," yields a trailing empty item, which becomes
                // ''.
                arrStore = ddlStoreCC.Split(',');
                ddlStoreCC = "";
                if (arrStore.Length > 0)
                {
                    for (int i = 0; i < arrStore.Length; i++)
                    {
                        if (ddlStoreCC == "") ddlStoreCC = "'" + fnSqlQuote(arrStore[i]) + "'"; else ddlStoreCC = ddlStoreCC + ",'" + fnSqlQuote(arrStore[i]) + "'";
                    }
                }

            }
            // Same conversion for the major-group list used by the group-by filter.
            if (ddlGroupByMajore != "")
            {
                arrStore = ddlGroupByMajore.Split(',');
                ddlGroupByMajore = "";
                if (arrStore.Length > 0)
                {
                    for (int i = 0; i < arrStore.Length; i++)
                    {
                        if (ddlGroupByMajore == "") ddlGroupByMajore = "'" + fnSqlQuote(arrStore[i]) + "'"; else ddlGroupByMajore = ddlGroupByMajore + ",'" + fnSqlQuote(arrStore[i]) + "'";
                    }
                }

            }

            // Same conversion for the product-group list, later used as PG.PROD_GR_ID IN (...).
            if (ddlproductGroup != "")
            {
                arrStore = ddlproductGroup.Split(',');
                ddlproductGroup = "";
                if (arrStore.Length > 0)
                {
                    for (int i = 0; i < arrStore.Length; i++)
                    {
                        if (ddlproductGroup == "") ddlproductGroup = "'" + fnSqlQuote(arrStore[i]) + "'"; else ddlproductGroup = ddlproductGroup + ",'" + fnSqlQuote(arrStore[i]) + "'";
                    }
                }

            }
            if (ddlProductSubGroup != "")
            {
                // Splits on both ',' and '-', so "G1-S1,G2-S2" becomes "'G1','S1','G2','S2'".
                // Every piece, from either side of a dash, goes into the sub-group IN list.
                arrStore = ddlProductSubGroup.Split(',', '-');
                ddlProductSubGroup = "";
                if (arrStore.Length > 0)
                {
                    for (int i = 0; i < arrStore.Length; i++)
                    {
                        if (ddlProductSubGroup == "") ddlProductSubGroup = "'" + fnSqlQuote(arrStore[i]) + "'"; else ddlProductSubGroup = ddlProductSubGroup + ",'" + fnSqlQuote(arrStore[i]) + "'";
                    }
                }

            }
            // Same conversion for the major-group list, used against MG.MAJ_GRP_ID.
            if (ddlMajoreGroup != "")
            {
                arrStore = ddlMajoreGroup.Split(',');
                ddlMajoreGroup = "";
                if (arrStore.Length > 0)
                {
                    for (int i = 0; i < arrStore.Length; i++)
                    {
                        if (ddlMajoreGroup == "") ddlMajoreGroup = "'" + fnSqlQuote(arrStore[i]) + "'"; else ddlMajoreGroup = ddlMajoreGroup + ",'" + fnSqlQuote(arrStore[i]) + "'";
                    }
                }

            }
            // Columns added by name alone default to string, so numbers copied in later are stored
            // as their text form. COMAPNYDEC, CLR and COLRE are extra columns that the SQL result
            // does not fill directly.
            DataTable DT = new DataTable(); //Final Report table
            DataRow DR = null;

            DT.Columns.Add("STORE_NM");
            DT.Columns.Add("PROD_ID");
            DT.Columns.Add("MAJ_GRP_NM");
            DT.Columns.Add("PROD_SUB_GR_NM");
            DT.Columns.Add("PROD_GR_NM");
            DT.Columns.Add("CPRODNM");
            DT.Columns.Add("CUOM");
            DT.Columns.Add("SRATE");
            DT.Columns.Add("SQTY");
            DT.Columns.Add("SVAL");
            DT.Columns.Add("CRATE");
            DT.Columns.Add("CQTY");
            DT.Columns.Add("CVAL");
            DT.Columns.Add("DISP_SRNO");
            DT.Columns.Add("TRN_QTY");
            DT.Columns.Add("STR_TRN_DT");
            DT.Columns.Add("PARTY_SHRT_NM");
            DT.Columns.Add("VAL_DECIM_LIMIT");
            DT.Columns.Add("CLR", typeof(string));
            DT.Columns.Add("SQTYSTR");
            DT.Columns.Add("COMAPNYDEC");
            DT.Columns.Add("SQTYSTR1");
            DT.Columns.Add("BUOM");
            DT.Columns.Add("SQTYSTR2");
            DT.Columns.Add("SHRT_NM");
            DT.Columns.Add("REORDERLVL");
            DT.Columns.Add("REORDERDIFF");
            DT.Columns.Add("MINORDERQTY");
            DT.Columns.Add("MAXQTY");
            DT.Columns.Add("ORDERQTY");
            DT.Columns.Add("REORDRATE");
            DT.Columns.Add("REORDERSVAL");
            DT.Columns.Add("REORDERGROUP");
            DT.Columns.Add("COLRE");


            mSql = "";
            // The company's DEF_DT_FORMAT decides whether the incoming date is run through
            // fnDATEFORMAT before it is embedded in the query.
            mSql = "SELECT DEF_DT_FORMAT FROM MST_COMPANY WHERE COMPANY_ID='" + compId.Trim() + "'";

            string DT_Format = objCon.Getstringvalue(mSql);
            // fdate is quoted once here and then reused in both the CTE and the last-transaction
            // CROSS APPLY.
            string fdate = fnSqlQuote(DT_Format.Trim() == "1" ? fnDATEFORMAT(FrmDate) : FrmDate);

            string storeType = "";
            string CstorePrefix = "";
            // Deci is written into COMAPNYDEC on the closing total rows only; detail rows leave
            // that column empty.
            int Deci = 2;
            try
            {
                // CTE1 cross-applies the stock function to every STR_STORE row of the company,
                // giving one row per store and product with opening (S*) and closing (C*)
                // quantity, value and average rate.
                MPSql = " WITH CTE1   AS" +
   "(SELECT A.COMPANY_ID,A.STORE_ID,A.STORE_NM,K1.PROD_ID,K1.SQTY,K1.SVAL,K1.SAVGRATE,K1.CQTY,K1.CVAL,K1.CAVGRATE " +
   " FROM  STR_STORE A CROSS APPLY STR_FN_DTSTOCKINFO_B";

                // The third argument to the stock function depends on the report type: NULL for
                // "1" and "5", the literal '999999' for "2", the caller's TOtime for "3" and '0'
                // for "4". Any other type appends no argument list at all.
                if (Type == "1")
                {
                    MPSql = MPSql + "( A.COMPANY_ID,'" + fdate + "',NULL,'',A.STORE_ID,NULL,NULL)  K1 ";
                }
                else if (Type == "2")
                {
                    MPSql = MPSql + "( A.COMPANY_ID,'" + fdate + "','999999','',A.STORE_ID,NULL,NULL)  K1 ";
                }
                else if (Type == "3")
                {
                    MPSql = MPSql + "( A.COMPANY_ID,'" + fdate + "','" + fnSqlQuote(TOtime.Trim()) + "','',A.STORE_ID,NULL,NULL)  K1 ";
                }
                else if (Type == "4")
                {
                    MPSql = MPSql + "( A.COMPANY_ID,'" + fdate + "','0','',A.STORE_ID,NULL,NULL)  K1 ";
                }
                if (Type == "5")
                {
                    MPSql = MPSql + "( A.COMPANY_ID,'" + fdate + "',NULL,'',A.STORE_ID,NULL,NULL)  K1 ";
                }

                // This WHERE belongs inside the CTE. Each store branch below appends the ")" that
                // closes the CTE, and together the three branches cover every case.
                MPSql = MPSql + " WHERE A.COMPANY_ID='" + compId.Trim() + "' ";
                if (chkprod != "")
                {
                    MPSql = MPSql + " AND K1.PROD_ID='" + fnSqlQuote(chkprod.Trim()) + "'";
                }
                // A non-empty multi-store list wins over the single-store value. ddlStoreCC is
                // already a quoted list, so it is inserted without further quoting.
                if (ddlStoreCC != "")
                {
                    MPSql = MPSql + " AND A.STORE_ID IN ( " + ddlStoreCC.Trim() + "))";
                }
                else if (ddlStoreCC1 == "ALL" || ddlStoreCC1 == "")
                {
                    MPSql = MPSql + " )";
                }
                else if (ddlStoreCC1 != "ALL" && ddlStoreCC1 != "")
                {
                    MPSql = MPSql + " AND A.STORE_ID = '" + fnSqlQuote(ddlStoreCC1.Trim()) + "')";
                }

                // Type "1" and all other types build the same outer SELECT. Both use the same
                // conversion rule between the product unit PROD_UOM and PR.ZB.
                if (Type == "1")
                {

                    // When the units differ, quantities are divided and rates multiplied by
                    // AU.CONV_FACTOR, while values stay as they are. Example: SQTY 120 with factor
                    // 12 gives 10, and SAVGRATE 5 gives 60, so 10 × 60 keeps SVAL at 600. When the
                    // units are equal, the factor is 1.
                    MPSql = MPSql + " SELECT CTE1.STORE_NM,CTE1.PROD_ID, MG.MAJ_GRP_NM, PG.PROD_GR_NM, SG.PROD_SUB_GR_NM, " +
                     " PR.PROD_ID, CMP.VAL_DECIM_LIMIT AS COMAPNYDEC,  ISNULL(PR.PROD_NM1 ,'')+' ' + ISNULL(PR.PROD_NM2,'') AS CPRODNM," +
                     "UM.VAL_DECIM_LIMIT, IIF(ISNULL(UM.SHRT_NM,'')='',UM.UOM_ID,UM.SHRT_NM) AS CUOM,  " +
                     "CTE1.SAVGRATE*IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR) SRATE,CTE1.SQTY/IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR) SQTY,CTE1.SVAL,  " +
                     "CTE1.CAVGRATE*IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR) CRATE,CTE1.CQTY/IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR) CQTY,CTE1.CVAL," +
                     "K2.DISP_SRNO,K2.TRN_QTY,K2.STR_TRN_DT,K2.PARTY_SHRT_NM , " +
                     "dbo.STR_FN_DECIMALSTR(CTE1.SQTY/IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR),ISNULL(UM.VAL_DECIM_LIMIT,0),4) SQTYSTR   ";
                    // SQTYSTR1 holds the whole converted units and SQTYSTR2 the base-unit
                    // remainder. Example: SQTY 130 with factor 12 gives 10.833, so SQTYSTR1 is 10
                    // and SQTYSTR2 comes from 0.833 × 12 = 10. An exact division, or equal units,
                    // leaves SQTYSTR2 as ''.
                    if (ddlDecimalsBaseUnits == "1")
                    {
                        MPSql = MPSql + " , IIF(ISNULL(UMB.SHRT_NM,'')='',UMB.UOM_ID,UMB.SHRT_NM) AS BUOM,  " +
                             " CASE WHEN PR.PROD_UOM=PR.ZB  THEN  DBO.STR_FN_DECIMALSTR(CTE1.SQTY,ISNULL(UM.VAL_DECIM_LIMIT,0),4) " +
                             " WHEN PR.PROD_UOM<>PR.ZB THEN DBO.STR_FN_DECIMALSTR(CAST(CTE1.SQTY/AU.CONV_FACTOR AS INTEGER),0,0) END AS SQTYSTR1, " +
                             " CASE WHEN PR.PROD_UOM=PR.ZB OR  CTE1.SQTY/AU.CONV_FACTOR - CAST(CTE1.SQTY/AU.CONV_FACTOR AS INTEGER)=0 THEN ''  " +
                             " ELSE    DBO.STR_FN_DECIMALSTR((CTE1.SQTY/AU.CONV_FACTOR - CAST(CTE1.SQTY/AU.CONV_FACTOR AS INTEGER))*AU.CONV_FACTOR,3,4) END SQTYSTR2 ";
                    }

                    if (Type == "5")
                    {
                        MPSql = MPSql + " , RG.SHRT_NM,SPS.REORDER_LEVEL/IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR) REORDERLVL,(STOCK_QTY - SPS.REORDER_LEVEL)/IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR) REORDERDIFF," +
                            "SPS.MIN_REORDER_QTY/IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR) MINORDERQTY, SPS.MAX_LEVEL/IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR) MAXQTY," +
                            " IIF (STOCK_QTY<=SPS.REORDER_LEVEL,   CASE WHEN ISNULL(MIN_REORDER_QTY,0)=0 AND ISNULL(SPS.MAX_LEVEL,0)=0 THEN 0 " +
                            " WHEN ISNULL(MIN_REORDER_QTY,0)>0 THEN MIN_REORDER_QTY WHEN ISNULL(SPS.MAX_LEVEL,0)>0 THEN SPS.MAX_LEVEL - STOCK_QTY END / " +
                            " IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR) , 0) AS ORDERQTY ";
                    }

                    // All lookups are LEFT joins, so a product missing from a master table still
                    // appears, with null names. The CROSS APPLY to STR_FN_LASTTRNINFO_A, however,
                    // keeps only rows for which that function returns a row.
                    MPSql = MPSql + " FROM CTE1 " +

                    " LEFT JOIN MST_PROD PR ON PR.COMPANY_ID=CTE1.COMPANY_ID AND PR.PROD_ID=CTE1.PROD_ID " +

                    " LEFT JOIN MST_PROD_GROUP PG ON PG.COMPANY_ID=PR.COMPANY_ID AND PG.PROD_GR_ID=PR.PROD_GR_ID " +

                    " LEFT JOIN MST_PROD_SUBGROUP SG ON SG.COMPANY_ID=PG.COMPANY_ID AND  " +
                    " SG.PROD_GR_ID=PG.PROD_GR_ID AND SG.PROD_SUB_GR_ID=PR.PROD_SUB_GR_ID " +

                    " LEFT JOIN AAMSTM0061 MG ON MG.COMPANY_ID=PG.COMPANY_ID AND MG.MAJ_GRP_ID=PG.MAJ_GRP_ID " +

                    " LEFT OUTER JOIN MST_UOM_ALTERNATIVE AU ON AU.COMPANY_ID=PR.COMPANY_ID AND AU.PROD_ID=PR.PROD_ID AND AU.FROM_UOM_ID=PR.PROD_UOM AND AU.TO_UOM_ID=PR.ZB " +
                    " LEFT JOIN MST_UOM UM ON UM.UOM_ID=PR.PROD_UOM   " +

                    " left JOIN STR_STORE C ON C.COMPANY_ID=CTE1.COMPANY_ID AND C.STORE_ID=CTE1.STORE_ID   " +

                    " LEFT JOIN   MST_COMPANY CMP on CTE1.COMPANY_ID =CMP.COMPANY_ID   " +

                    " CROSS APPLY " +
                    "DBO.STR_FN_LASTTRNINFO_A(CTE1.COMPANY_ID,CTE1.STORE_ID,CTE1.PROD_ID,'R','" + fdate + "',NULL,NULL) k2 ";

                    if (Type == "5")
                    {
                        MPSql = " INNER JOIN STR_PROD_STOCK SPS ON SPS.COMPANY_ID=CTE1.COMPANY_ID AND SPS.PROD_ID=CTE1.PROD_ID AND SPS.STORE_ID=CTE1.STORE_ID " +
                        " INNER JOIN AASTRM0101 RG ON RG.COMPANY_ID=SPS.COMPANY_ID AND RG.REORDER_GR_ID=SPS.REORDER_GR_ID";
                    }
                    // The UMB alias is joined only when the BUOM column above refers to it, so
                    // these two flags must stay in step.
                    if (ddlDecimalsBaseUnits == "1")
                        MPSql = MPSql + "LEFT JOIN MST_UOM UMB ON UMB.UOM_ID=PR.ZB ";
                }
                // Non-"1" types, including "5", take this branch, where the reorder columns and
                // joins are appended to MPSql.
                if (Type != "1")
                {

                    MPSql = MPSql + " SELECT CTE1.STORE_NM,CTE1.PROD_ID, MG.MAJ_GRP_NM, PG.PROD_GR_NM, SG.PROD_SUB_GR_NM, " +
                        " PR.PROD_ID, CMP.VAL_DECIM_LIMIT AS COMAPNYDEC,  ISNULL(PR.PROD_NM1 ,'')+' ' + ISNULL(PR.PROD_NM2,'') AS CPRODNM," +
                        "UM.VAL_DECIM_LIMIT, IIF(ISNULL(UM.SHRT_NM,'')='',UM.UOM_ID,UM.SHRT_NM) AS CUOM,  " +
                        "CTE1.SAVGRATE*IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR) SRATE,CTE1.SQTY/IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR) SQTY,CTE1.SVAL,  " +
                        "CTE1.CAVGRATE*IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR) CRATE,CTE1.CQTY/IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR) CQTY,CTE1.CVAL," +
                        "K2.DISP_SRNO,K2.TRN_QTY,K2.STR_TRN_DT,K2.PARTY_SHRT_NM , " +
                        "dbo.STR_FN_DECIMALSTR(CTE1.SQTY/IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR),ISNULL(UM.VAL_DECIM_LIMIT,0),4) SQTYSTR   ";
                    // Same base-unit split as the Type "1" branch, for example 130 in base units
                    // with factor 12 gives 10 and a remainder of 10.
                    if (ddlDecimalsBaseUnits == "1")
                    {
                        MPSql = MPSql + " , IIF(ISNULL(UMB.SHRT_NM,'')='',UMB.UOM_ID,UMB.SHRT_NM) AS BUOM,  " +
                             " CASE WHEN PR.PROD_UOM=PR.ZB  THEN  DBO.STR_FN_DECIMALSTR(CTE1.SQTY,ISNULL(UM.VAL_DECIM_LIMIT,0),4) " +
                             " WHEN PR.PROD_UOM<>PR.ZB THEN DBO.STR_FN_DECIMALSTR(CAST(CTE1.SQTY/AU.CONV_FACTOR AS INTEGER),0,0) END AS SQTYSTR1, " +
                             " CASE WHEN PR.PROD_UOM=PR.ZB OR  CTE1.SQTY/AU.CONV_FACTOR - CAST(CTE1.SQTY/AU.CONV_FACTOR AS INTEGER)=0 THEN ''  " +
                             " ELSE   DBO.STR_FN_DECIMALSTR((CTE1.SQTY/AU.CONV_FACTOR - CAST(CTE1.SQTY/AU.CONV_FACTOR AS INTEGER))*AU.CONV_FACTOR,3,4) END SQTYSTR2 ";
                    }

                    // ORDERQTY is non-zero only when STOCK_QTY is at or below REORDER_LEVEL. Then
                    // it is MIN_REORDER_QTY if that is positive, otherwise MAX_LEVEL - STOCK_QTY
                    // if MAX_LEVEL is positive, otherwise 0, divided by the unit factor. Example:
                    // stock 40, level 50, no minimum, maximum 200 gives 160.
                    if (Type == "5")
                    {
                        MPSql = MPSql + "  , RG.SHRT_NM,SPS.REORDER_LEVEL/IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR) REORDERLVL,(STOCK_QTY - SPS.REORDER_LEVEL)/IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR) REORDERDIFF," +
                            "SPS.MIN_REORDER_QTY/IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR) MINORDERQTY, SPS.MAX_LEVEL/IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR) MAXQTY," +
                            " IIF (STOCK_QTY<=SPS.REORDER_LEVEL,   CASE WHEN ISNULL(MIN_REORDER_QTY,0)=0 AND ISNULL(SPS.MAX_LEVEL,0)=0 THEN 0 WHEN ISNULL(MIN_REORDER_QTY,0)>0 THEN MIN_REORDER_QTY " +
                            " WHEN ISNULL(SPS.MAX_LEVEL,0)>0 THEN SPS.MAX_LEVEL - STOCK_QTY END / IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR) , 0) AS ORDERQTY";
                    }

                    // This join list must match the Type "1" list, because both SELECT lists refer
                    // to the same aliases.
                    MPSql = MPSql + " FROM CTE1 " +

                    " LEFT JOIN MST_PROD PR ON PR.COMPANY_ID=CTE1.COMPANY_ID AND PR.PROD_ID=CTE1.PROD_ID " +

                    " LEFT JOIN MST_PROD_GROUP PG ON PG.COMPANY_ID=PR.COMPANY_ID AND PG.PROD_GR_ID=PR.PROD_GR_ID " +

                    " LEFT JOIN MST_PROD_SUBGROUP SG ON SG.COMPANY_ID=PG.COMPANY_ID AND  " +
                    " SG.PROD_GR_ID=PG.PROD_GR_ID AND SG.PROD_SUB_GR_ID=PR.PROD_SUB_GR_ID " +

                    " LEFT JOIN AAMSTM0061 MG ON MG.COMPANY_ID=PG.COMPANY_ID AND MG.MAJ_GRP_ID=PG.MAJ_GRP_ID " +

                 " LEFT OUTER JOIN MST_UOM_ALTERNATIVE AU ON AU.COMPANY_ID=PR.COMPANY_ID AND AU.PROD_ID=PR.PROD_ID AND AU.FROM_UOM_ID=PR.PROD_UOM AND AU.TO_UOM_ID=PR.ZB " +
                 " LEFT JOIN MST_UOM UM ON UM.UOM_ID=PR.PROD_UOM   " +

                 " LEFT JOIN STR_STORE C ON C.COMPANY_ID=CTE1.COMPANY_ID AND C.STORE_ID=CTE1.STORE_ID  " +

                 " LEFT JOIN MST_COMPANY CMP on CTE1.COMPANY_ID =CMP.COMPANY_ID   " +

                 " CROSS APPLY " +

                "DBO.STR_FN_LASTTRNINFO_A(CTE1.COMPANY_ID,CTE1.STORE_ID,CTE1.PROD_ID,'R','" + fdate + "',NULL,NULL) k2 ";

                    // The INNER joins to the store stock and reorder-group tables drop any product
                    // that has no stock-level row or reorder group in that store.
                    if (Type == "5")
                    {
                        MPSql = MPSql + " INNER JOIN STR_PROD_STOCK SPS ON SPS.COMPANY_ID=CTE1.COMPANY_ID AND SPS.PROD_ID=CTE1.PROD_ID AND SPS.STORE_ID=CTE1.STORE_ID " +
                        " INNER JOIN AASTRM0101 RG ON RG.COMPANY_ID=SPS.COMPANY_ID AND RG.REORDER_GR_ID=SPS.REORDER_GR_ID ";
                    }
                    if (ddlDecimalsBaseUnits == "1")
                        MPSql = MPSql + "LEFT JOIN MST_UOM UMB ON UMB.UOM_ID=PR.ZB ";
                }
                // From here on the WHERE clause applies to the outer query, after the CTE has been
                // closed.
                MPSql = MPSql + " WHERE  CTE1.COMPANY_ID='" + compId.Trim() + "'";

                // "0" removes rows whose opening quantity and value are both zero; a row with
                // either one non-zero stays.
                if (ddlIncludeZeroStock == "0")
                    MPSql = MPSql + "AND ( SQTY<>0 OR SVAL<>0 )";
                // Any other non-empty value keeps only rows whose opening quantity or value is
                // zero or below.
                if (ddlnegativeStock != "0" && ddlnegativeStock != "")
                    MPSql = MPSql + "AND ( SQTY<=0 OR SVAL<=0 )";

                // The product filter is applied here a second time, against PR, in addition to the
                // one inside the CTE.
                if (chkprod != "")
                    MPSql = MPSql + " AND PR.PROD_ID='" + fnSqlQuote(chkprod.Trim()) + "'";
                // The already-quoted lists from the start of the method are inserted as they are.
                if (ddlproductGroup != "")
                    MPSql = MPSql + " AND  PG.PROD_GR_ID IN (" + ddlproductGroup.Trim() + ")";
                if (ddlProductSubGroup != "")
                    MPSql = MPSql + " AND  SG.PROD_SUB_GR_ID IN (" + ddlProductSubGroup.Trim() + ")";
                // The cost-centre value is quoted as a single item, so it matches only one
                // COST_GR_ID even though it sits in an IN clause.
                if (ddlParentCostCenter != "")
                {
                    MPSql = MPSql + " AND CTE1.STORE_ID in (SELECT STORE_ID FROM STR_STORE WHERE COMPANY_ID='" + compId + "' AND COST_GR_ID IN ('" + fnSqlQuote(ddlParentCostCenter) + "'))";

                }

                // Limits stores to those listed in AASTRM0042 for the chosen store group.
                if (ddlGroupCCStore != "")
                {
                    MPSql = MPSql + " and CTE1.STORE_ID in (SELECT STORE_ID FROM AASTRM0042 WHERE COMPANY_ID='" + compId + "' AND STR_GR_ID= '" + fnSqlQuote(ddlGroupCCStore) + "') ";

                }

                // Both major-group lists filter the same column, so when both are given, a row
                // must appear in both lists.
                if (ddlMajoreGroup != "")
                    MPSql = MPSql + " AND  MG.MAJ_GRP_ID IN (" + ddlMajoreGroup.Trim() + ")";

                if (ddlGroupByMajore != "")
                    MPSql = MPSql + " AND  MG.MAJ_GRP_ID IN (" + ddlGroupByMajore.Trim() + ")";

                // RG exists only in the Type "5" joins, so this filter and the reorder-item
                // filters below depend on that type.
                if (ddlReorderGroup != "")
                    MPSql = MPSql + " and  RG.REORDER_GR_ID ='" + fnSqlQuote(ddlReorderGroup.Trim()) + "'";

                // "1" keeps products whose converted stock is above the reorder level and "2"
                // those below it; a product exactly at the level is kept by neither.
                if (ddlReorderItems == "1")
                {
                    MPSql = MPSql + " AND  (STOCK_QTY - SPS.REORDER_LEVEL)/IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR) >0 ";
                }

                if (ddlReorderItems == "2")
                {
                    MPSql = MPSql + " AND  (STOCK_QTY - SPS.REORDER_LEVEL)/IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR) <0 ";
                }


                // The sort order must begin with the same key the matching loop below breaks on:
                // product group for "3", product group then sub-group for "4", and major group for
                // "2". Otherwise subtotals would split a group. With ddlSortBy "2" rows sort by
                // product name, otherwise by product id.
                if (ddlGroupBy == "3")
                {
                    if (ddlSortBy == "2")
                    {
                        MPSql = MPSql + " ORDER BY  PG.PROD_GR_NM,STORE_NM,CPRODNM";
                    }
                    else
                    {
                        MPSql = MPSql + "ORDER BY PG.PROD_GR_NM,STORE_NM,PR.PROD_ID";
                    }

                }
                if (ddlGroupBy == "4")
                {
                    if (ddlSortBy == "2")
                    {
                        MPSql = MPSql + " ORDER BY PG.PROD_GR_NM,SG.PROD_SUB_GR_NM,CPRODNM,STORE_NM";
                    }
                    else
                    {
                        MPSql = MPSql + " ORDER BY PG.PROD_GR_NM,SG.PROD_SUB_GR_NM, PR.PROD_ID,STORE_NM";
                    }

                }
                if (ddlGroupBy == "1")
                {
                    if (ddlSortBy == "2")
                    {
                        MPSql = MPSql + " ORDER BY CPRODNM,STORE_NM";
                    }
                    else
                    {
                        MPSql = MPSql + "ORDER BY STORE_NM,PR.PROD_ID";
                    }

                }
                if (ddlGroupBy == "2")
                {
                    if (ddlSortBy == "2")
                    {
                        MPSql = MPSql + " ORDER BY MG.MAJ_GRP_NM,CPRODNM,STORE_NM";
                    }
                    else
                    {
                        MPSql = MPSql + " ORDER BY MG.MAJ_GRP_NM,PR.PROD_ID,STORE_NM";
                    }
                }

                // Process, Store and mStore hold the group key of the previous row. An empty value
                // means no row has been seen yet, so no subtotal is emitted before the first row.
                string PrDcd = "";
                string Process = "";
                double SVAL = 0;
                // SVAL is the running total for the innermost group, TSVAL for the product group
                // in mode "4", and GSVAL for the grand total.
                double TSVAL = 0;
                double GSVAL = 0;
                string Store = "", mStore = "", mCCstore = "", mCPrefix = "";
                double TRN_QTY = 0;
                double GTRN_QTY = 0;
                double TGTRN_QTY = 0;

                // Runs the finished query once; all grouping below works on this one result set in
                // memory.
                DataTable DT1 = objCon.GetDatatable(MPSql);

                if (ddlGroupBy == "3")
                {
                    foreach (DataRow ROW in DT1.Rows)
                    {

                        // A new row is created for each source row. If a subtotal is emitted
                        // first, that row is used for the subtotal and a fresh one replaces it.
                        DR = DT.NewRow();

                        PrDcd = ROW["PROD_GR_NM"].ToString().Trim();

                        // The product-group key changed, so the total for the group just finished
                        // is written out before the current row, and the running sum is reset.
                        if (PrDcd != Process && Process != "")
                        {
                            // These are two separate if statements on one line. Type "5" puts the
                            // subtotal in REORDERSVAL, and every other type puts it in SVAL.
                            if (Type == "5")
                                DR["REORDERSVAL"] = SVAL; if (Type != "5") DR["SVAL"] = SVAL;
                            DR["CPRODNM"] = "Prod.Grp.Total";
                            DT.Rows.Add(DR);
                            DR = DT.NewRow();
                            SVAL = 0;
                        }
                        // Detail fields are copied with text trimmed; numeric and date fields are
                        // copied as they are, but the string columns store them as text.
                        DR["STORE_NM"] = ROW["STORE_NM"].ToString().Trim();
                        DR["PROD_ID"] = ROW["PROD_ID"].ToString().Trim();
                        DR["PROD_ID"] = ROW["PROD_ID"].ToString().Trim();
                        DR["MAJ_GRP_NM"] = ROW["MAJ_GRP_NM"].ToString().Trim();
                        DR["PROD_SUB_GR_NM"] = ROW["PROD_SUB_GR_NM"].ToString().Trim();
                        DR["PROD_GR_NM"] = ROW["PROD_GR_NM"].ToString().Trim();
                        DR["CPRODNM"] = ROW["CPRODNM"].ToString().Trim();

                        DR["CUOM"] = ROW["CUOM"].ToString().Trim();
                        DR["SRATE"] = ROW["SRATE"];
                        DR["SQTY"] = ROW["SQTY"];
                        DR["SVAL"] = ROW["SVAL"];
                        DR["CRATE"] = ROW["CRATE"];
                        DR["CQTY"] = ROW["CQTY"];
                        DR["CVAL"] = ROW["CVAL"];
                        DR["DISP_SRNO"] = ROW["DISP_SRNO"];
                        DR["TRN_QTY"] = ROW["TRN_QTY"];
                        DR["STR_TRN_DT"] = ROW["STR_TRN_DT"];
                        DR["PARTY_SHRT_NM"] = ROW["PARTY_SHRT_NM"].ToString().Trim();
                        DR["VAL_DECIM_LIMIT"] = ROW["VAL_DECIM_LIMIT"];
                        DR["SQTYSTR"] = ROW["SQTYSTR"];
                        // Base-unit and reorder columns are read only when the query selected
                        // them; reading them otherwise would fail because those columns do not
                        // exist.
                        if (ddlDecimalsBaseUnits == "1")
                        {
                            DR["BUOM"] = ROW["BUOM"].ToString();
                            DR["SQTYSTR1"] = ROW["SQTYSTR1"];
                            DR["SQTYSTR2"] = ROW["SQTYSTR2"];
                        }
                        if (Type == "5")
                        {
                            DR["SHRT_NM"] = ROW["SHRT_NM"].ToString();
                            DR["REORDERLVL"] = ROW["REORDERLVL"];
                            DR["REORDERDIFF"] = ROW["REORDERDIFF"];
                            DR["MAXQTY"] = ROW["MAXQTY"].ToString();
                            DR["MINORDERQTY"] = ROW["MINORDERQTY"];
                            // A null or zero order quantity leaves ORDERQTY unset, so the cell
                            // stays empty instead of showing 0.
                            Double OrdrQty = ROW["ORDERQTY"] != DBNull.Value ? Convert.ToDouble(ROW["ORDERQTY"].ToString()) : 0;
                            if (OrdrQty != 0)
                                DR["ORDERQTY"] = ROW["ORDERQTY"];
                            DR["REORDRATE"] = ROW["SRATE"];
                            DR["REORDERSVAL"] = ROW["SVAL"];

                            DR["REORDERGROUP"] = ROW["SHRT_NM"].ToString().Trim();
                            // A null difference counts as 0, so it gets "red" along with products
                            // at or below their reorder level.
                            Double REORSVAL = ROW["REORDERDIFF"] != DBNull.Value ? Convert.ToDouble(ROW["REORDERDIFF"]) : 0;
                            if (REORSVAL > 0)
                            {
                                DR["COLRE"] = "green";
                            }
                            else
                            {
                                DR["COLRE"] = "red";
                            }
                        }
                        // A null or blank SVAL adds 0. Text that is not a number would throw here
                        // and end in the catch block.
                        Double sval = ROW["SVAL"] != null && ROW["SVAL"].ToString().Trim() != "" ? Convert.ToDouble(ROW["SVAL"].ToString().Trim()) : 0;
                        GSVAL = GSVAL + sval;
                        TSVAL = TSVAL + sval;
                        SVAL = SVAL + sval;

                        DT.Rows.Add(DR);

                        // The key is saved only after the row is added, so the next row is
                        // compared with this row's group.
                        Process = PrDcd.Trim();

                    }

                    // The closing totals are added only when at least one detail row exists. They
                    // hold the last group's subtotal and then the grand total, for example groups
                    // worth 10 and 5 give a last subtotal of 5 and a grand total of 15.
                    if (DT.Rows.Count > 0)
                    {
                        DR = DT.NewRow();
                        if (Type == "5")
                            DR["REORDERSVAL"] = SVAL; if (Type != "5") DR["SVAL"] = SVAL;
                        DR["CPRODNM"] = "Prod.Grp.Total";
                        DR["COMAPNYDEC"] = Deci;
                        DT.Rows.Add(DR);
                        DR = DT.NewRow();
                        // The grand total uses the same target rule: REORDERSVAL for Type "5",
                        // SVAL otherwise.
                        if (Type == "5")
                            DR["REORDERSVAL"] = GSVAL; if (Type != "5") DR["SVAL"] = GSVAL;
                        DR["CPRODNM"] = "Gr.Total";
                        DT.Rows.Add(DR);
                    }
                }
                else if (ddlGroupBy == "2")
                {
                    // Same control-break pass as mode "3", but keyed on the major-group name, with
                    // "Maj.Grp.Total" rows.
                    foreach (DataRow ROW in DT1.Rows)
                    {

                        DR = DT.NewRow();

                        PrDcd = ROW["MAJ_GRP_NM"].ToString().Trim();

                        // The subtotal is emitted only when the key changes after the first row. A
                        // null name becomes "" through ToString, so consecutive unnamed groups
                        // stay together.
                        if (PrDcd != Process && Process != "")
                        {
                            if (Type == "5")
                                DR["REORDERSVAL"] = SVAL; if (Type != "5") DR["SVAL"] = SVAL;
                            DR["CPRODNM"] = "Maj.Grp.Total";
                            DT.Rows.Add(DR);
                            DR = DT.NewRow();
                            SVAL = 0;

                        }
                        DR["STORE_NM"] = ROW["STORE_NM"].ToString().Trim();
                        DR["PROD_ID"] = ROW["PROD_ID"].ToString().Trim();
                        DR["PROD_ID"] = ROW["PROD_ID"].ToString().Trim();
                        DR["MAJ_GRP_NM"] = ROW["MAJ_GRP_NM"].ToString().Trim();
                        DR["PROD_SUB_GR_NM"] = ROW["PROD_SUB_GR_NM"].ToString().Trim();
                        DR["PROD_GR_NM"] = ROW["PROD_GR_NM"].ToString().Trim();
                        DR["CPRODNM"] = ROW["CPRODNM"].ToString().Trim();

                        DR["CUOM"] = ROW["CUOM"].ToString().Trim();
                        DR["SRATE"] = ROW["SRATE"];
                        DR["SQTY"] = ROW["SQTY"];
                        DR["SVAL"] = ROW["SVAL"];
                        DR["CRATE"] = ROW["CRATE"];
                        DR["CQTY"] = ROW["CQTY"];
                        DR["CVAL"] = ROW["CVAL"];
                        DR["DISP_SRNO"] = ROW["DISP_SRNO"];
                        DR["TRN_QTY"] = ROW["TRN_QTY"];
                        DR["STR_TRN_DT"] = ROW["STR_TRN_DT"];
                        DR["PARTY_SHRT_NM"] = ROW["PARTY_SHRT_NM"].ToString().Trim();
                        DR["VAL_DECIM_LIMIT"] = ROW["VAL_DECIM_LIMIT"];
                        DR["SQTYSTR"] = ROW["SQTYSTR"];
                        if (ddlDecimalsBaseUnits == "1")
                        {
                            DR["BUOM"] = ROW["BUOM"].ToString();
                            DR["SQTYSTR1"] = ROW["SQTYSTR1"];
                            DR["SQTYSTR2"] = ROW["SQTYSTR2"];
                        }
                        if (Type == "5")
                        {
                            DR["SHRT_NM"] = ROW["SHRT_NM"].ToString();
                            DR["REORDERLVL"] = ROW["REORDERLVL"];
                            DR["REORDERDIFF"] = ROW["REORDERDIFF"];
                            DR["MAXQTY"] = ROW["MAXQTY"].ToString();
                            DR["MINORDERQTY"] = ROW["MINORDERQTY"];
                            Double OrdrQty = ROW["ORDERQTY"] != DBNull.Value ? Convert.ToDouble(ROW["ORDERQTY"].ToString()) : 0;
                            if (OrdrQty != 0)
                                DR["ORDERQTY"] = ROW["ORDERQTY"];
                            DR["REORDRATE"] = ROW["SRATE"];
                            DR["REORDERSVAL"] = ROW["SVAL"];
                            DR["REORDERGROUP"] = ROW["SHRT_NM"].ToString().Trim();
                            Double REORSVAL = ROW["REORDERDIFF"] != DBNull.Value ? Convert.ToDouble(ROW["REORDERDIFF"]) : 0;
                            if (REORSVAL > 0)
                            {
                                DR["COLRE"] = "green";
                            }
                            else
                            {
                                DR["COLRE"] = "red";
                            }
                        }
                        Double sval = ROW["SVAL"] != null && ROW["SVAL"].ToString().Trim() != "" ? Convert.ToDouble(ROW["SVAL"].ToString().Trim()) : 0;
                        GSVAL = GSVAL + sval;
                        TSVAL = TSVAL + sval;
                        SVAL = SVAL + sval;

                        DT.Rows.Add(DR);

                        Process = PrDcd.Trim();

                    }

                    // The final major-group subtotal and the grand total come after the last
                    // detail row.
                    if (DT.Rows.Count > 0)
                    {
                        DR = DT.NewRow();

                        if (Type == "5")
                            DR["REORDERSVAL"] = SVAL; if (Type != "5") DR["SVAL"] = SVAL;
                        DR["CPRODNM"] = "Maj.Grp.Total";
                        DR["COMAPNYDEC"] = Deci;
                        DT.Rows.Add(DR);
                        DR = DT.NewRow();
                        if (Type == "5")
                            DR["REORDERSVAL"] = GSVAL; if (Type != "5") DR["SVAL"] = GSVAL;
                        DR["CPRODNM"] = "Gr.Total";
                        DT.Rows.Add(DR);
                    }
                }

                else if (ddlGroupBy == "1")
                {
                    // Mode "1" adds no subtotals; every result row is copied and only a grand
                    // total is appended.
                    foreach (DataRow ROW in DT1.Rows)
                    {

                        DR = DT.NewRow();

                        DR["STORE_NM"] = ROW["STORE_NM"].ToString().Trim();
                        DR["PROD_ID"] = ROW["PROD_ID"].ToString().Trim();
                        DR["PROD_ID"] = ROW["PROD_ID"].ToString().Trim();
                        DR["MAJ_GRP_NM"] = ROW["MAJ_GRP_NM"].ToString().Trim();
                        DR["PROD_SUB_GR_NM"] = ROW["PROD_SUB_GR_NM"].ToString().Trim();
                        DR["PROD_GR_NM"] = ROW["PROD_GR_NM"].ToString().Trim();
                        DR["CPRODNM"] = ROW["CPRODNM"].ToString().Trim();

                        DR["CUOM"] = ROW["CUOM"].ToString().Trim();
                        DR["SRATE"] = ROW["SRATE"];
                        DR["SQTY"] = ROW["SQTY"];
                        DR["SVAL"] = ROW["SVAL"];
                        DR["CRATE"] = ROW["CRATE"];
                        DR["CQTY"] = ROW["CQTY"];
                        DR["CVAL"] = ROW["CVAL"];
                        DR["DISP_SRNO"] = ROW["DISP_SRNO"];
                        DR["TRN_QTY"] = ROW["TRN_QTY"];
                        DR["STR_TRN_DT"] = ROW["STR_TRN_DT"];
                        DR["PARTY_SHRT_NM"] = ROW["PARTY_SHRT_NM"].ToString().Trim();
                        DR["VAL_DECIM_LIMIT"] = ROW["VAL_DECIM_LIMIT"];
                        DR["SQTYSTR"] = ROW["SQTYSTR"];
                        if (ddlDecimalsBaseUnits == "1")
                        {
                            DR["BUOM"] = ROW["BUOM"].ToString();
                            DR["SQTYSTR1"] = ROW["SQTYSTR1"];
                            DR["SQTYSTR2"] = ROW["SQTYSTR2"];
                        }
                        if (Type == "5")
                        {
                            DR["SHRT_NM"] = ROW["SHRT_NM"].ToString();
                            DR["REORDERLVL"] = ROW["REORDERLVL"];
                            DR["REORDERDIFF"] = ROW["REORDERDIFF"];
                            DR["MAXQTY"] = ROW["MAXQTY"].ToString();
                            DR["MINORDERQTY"] = ROW["MINORDERQTY"];
                            Double OrdrQty = ROW["ORDERQTY"] != DBNull.Value ? Convert.ToDouble(ROW["ORDERQTY"].ToString()) : 0;
                            if (OrdrQty != 0)
                                DR["ORDERQTY"] = ROW["ORDERQTY"];
                            DR["REORDRATE"] = ROW["SRATE"];
                            DR["REORDERSVAL"] = ROW["SVAL"];
                            DR["REORDERGROUP"] = ROW["SHRT_NM"].ToString().Trim();
                            Double REORSVAL = ROW["REORDERDIFF"] != DBNull.Value ? Convert.ToDouble(ROW["REORDERDIFF"]) : 0;
                            if (REORSVAL > 0)
                            {
                                DR["COLRE"] = "green";
                            }
                            else
                            {
                                DR["COLRE"] = "red";
                            }

                        }
                        Double sval = ROW["SVAL"] != null && ROW["SVAL"].ToString().Trim() != "" ? Convert.ToDouble(ROW["SVAL"].ToString().Trim()) : 0;
                        GSVAL = GSVAL + sval;
                        TSVAL = TSVAL + sval;
                        SVAL = SVAL + sval;

                        DT.Rows.Add(DR);

                    }
                    // With no rows, no grand-total row is added and the JSON array is empty.
                    if (DT.Rows.Count > 0)
                    {
                        DR = DT.NewRow();
                        if (Type == "5")
                            DR["REORDERSVAL"] = GSVAL; if (Type != "5") DR["SVAL"] = GSVAL;

                        DR["CPRODNM"] = "Gr.Total";
                        DT.Rows.Add(DR);
                    }

                }
                // Two-level control break: the sub-group total is checked before the product-group
                // total, so a change of both emits the sub-group line first. Example: rows
                // (G1,S1,10), (G1,S2,5) and (G2,S3,7) give sub-totals 10 and 5, group total 15,
                // then at the end 7, 7 and a grand total of 22.
                if (ddlGroupBy == "4")
                {
                    foreach (DataRow ROW in DT1.Rows)
                    {

                        DR = DT.NewRow();

                        // Only names are compared, not ids, so differently identified groups with
                        // the same name count as one group if they are adjacent.
                        PrDcd = ROW["PROD_GR_NM"].ToString().Trim();
                        string PrSubGrDcd = ROW["PROD_SUB_GR_NM"].ToString().Trim();

                        // Store holds the previous sub-group name here, not a store.
                        if (PrSubGrDcd != Store && Store != "")
                        {
                            DR["CPRODNM"] = "Prod.Sub.Grp.Total";
                            if (Type == "5")
                                DR["REORDERSVAL"] = SVAL; if (Type != "5") DR["SVAL"] = SVAL;
                            DT.Rows.Add(DR);
                            DR = DT.NewRow();
                            SVAL = 0;


                        }

                        // mStore holds the previous product-group name; TSVAL has collected every
                        // sub-group of that group.
                        if (PrDcd != mStore && mStore != "")
                        {
                            if (Type == "5")
                                DR["REORDERSVAL"] = TSVAL; if (Type != "5") DR["SVAL"] = TSVAL;
                            DR["CPRODNM"] = "Prod.Grp.Total";
                            DT.Rows.Add(DR);
                            DR = DT.NewRow();
                            TSVAL = 0;
                        }

                        DR["STORE_NM"] = ROW["STORE_NM"].ToString().Trim();
                        DR["PROD_ID"] = ROW["PROD_ID"].ToString().Trim();
                        DR["PROD_ID"] = ROW["PROD_ID"].ToString().Trim();
                        DR["MAJ_GRP_NM"] = ROW["MAJ_GRP_NM"].ToString().Trim();
                        DR["PROD_SUB_GR_NM"] = ROW["PROD_SUB_GR_NM"].ToString().Trim();
                        DR["PROD_GR_NM"] = ROW["PROD_GR_NM"].ToString().Trim();
                        DR["CPRODNM"] = ROW["CPRODNM"].ToString().Trim();

                        DR["CUOM"] = ROW["CUOM"].ToString().Trim();
                        DR["SRATE"] = ROW["SRATE"];
                        DR["SQTY"] = ROW["SQTY"];
                        DR["SVAL"] = ROW["SVAL"];
                        DR["CRATE"] = ROW["CRATE"];
                        DR["CQTY"] = ROW["CQTY"];
                        DR["CVAL"] = ROW["CVAL"];
                        DR["DISP_SRNO"] = ROW["DISP_SRNO"];
                        DR["TRN_QTY"] = ROW["TRN_QTY"];
                        DR["STR_TRN_DT"] = ROW["STR_TRN_DT"];
                        DR["PARTY_SHRT_NM"] = ROW["PARTY_SHRT_NM"].ToString().Trim();
                        DR["VAL_DECIM_LIMIT"] = ROW["VAL_DECIM_LIMIT"];
                        DR["SQTYSTR"] = ROW["SQTYSTR"];
                        if (ddlDecimalsBaseUnits == "1")
                        {
                            DR["BUOM"] = ROW["BUOM"].ToString();
                            DR["SQTYSTR1"] = ROW["SQTYSTR1"];
                            DR["SQTYSTR2"] = ROW["SQTYSTR2"];
                        }
                        if (Type == "5")
                        {
                            DR["SHRT_NM"] = ROW["SHRT_NM"].ToString();
                            DR["REORDERLVL"] = ROW["REORDERLVL"];
                            DR["REORDERDIFF"] = ROW["REORDERDIFF"];
                            DR["MAXQTY"] = ROW["MAXQTY"].ToString();
                            DR["MINORDERQTY"] = ROW["MINORDERQTY"];
                            Double OrdrQty = ROW["ORDERQTY"] != DBNull.Value ? Convert.ToDouble(ROW["ORDERQTY"].ToString()) : 0;
                            if (OrdrQty != 0)
                                DR["ORDERQTY"] = ROW["ORDERQTY"];
                            DR["REORDRATE"] = ROW["SRATE"];
                            DR["REORDERSVAL"] = ROW["SVAL"];
                            Double REORSVAL = ROW["REORDERDIFF"] != DBNull.Value ? Convert.ToDouble(ROW["REORDERDIFF"]) : 0;
                            DR["REORDERGROUP"] = ROW["SHRT_NM"].ToString().Trim();
                            if (REORSVAL > 0)
                            {
                                DR["COLRE"] = "green";
                            }
                            else
                            {
                                DR["COLRE"] = "red";
                            }

                        }
                        // SVAL, TSVAL and GSVAL all get the same amount, and each is reset only at
                        // its own break.
                        Double sval = ROW["SVAL"] != null && ROW["SVAL"].ToString().Trim() != "" ? Convert.ToDouble(ROW["SVAL"].ToString().Trim()) : 0;
                        Double ssval = ROW["SVAL"] != null && ROW["SVAL"].ToString().Trim() != "" ? Convert.ToDouble(ROW["SVAL"].ToString().Trim()) : 0;

                        GSVAL = GSVAL + sval;
                        TSVAL = TSVAL + sval;
                        SVAL = SVAL + sval;

                        TGTRN_QTY = TGTRN_QTY + ssval;
                        GTRN_QTY = GTRN_QTY + ssval;
                        TRN_QTY = TRN_QTY + ssval;

                        DT.Rows.Add(DR);
                        // Both keys are updated after the row is added, so the next row is
                        // compared with this row's sub-group and group.
                        Store = PrSubGrDcd.Trim();
                        mStore = PrDcd.Trim();

                    }
                    // The end of the data closes the last sub-group, then the last product group,
                    // then writes the grand total.
                    if (DT.Rows.Count > 0)
                    {
                        DR = DT.NewRow();
                        if (Type == "5")
                            DR["REORDERSVAL"] = SVAL; if (Type != "5") DR["SVAL"] = SVAL;
                        DR["CPRODNM"] = "Prod.Sub.Grp.Total";
                        DR["COMAPNYDEC"] = Deci;
                        DT.Rows.Add(DR);

                        DR = DT.NewRow();
                        if (Type == "5")
                            DR["REORDERSVAL"] = TSVAL; if (Type != "5") DR["SVAL"] = TSVAL;

                        DR["CPRODNM"] = "Prod.Grp.Total";
                        DR["COMAPNYDEC"] = Deci;
                        DT.Rows.Add(DR);
                        DR = DT.NewRow();
                        TSVAL = 0;


                        // This fresh row replaces the one created just above, so only this row is
                        // filled and added as the grand total.
                        DR = DT.NewRow();
                        if (Type == "5")
                            DR["REORDERSVAL"] = GSVAL; if (Type != "5") DR["SVAL"] = GSVAL;
                        DR["COMAPNYDEC"] = Deci;
                        DR["CPRODNM"] = "Gr.Total";
                        DT.Rows.Add(DR);
                    }
                }

                //Convert DataTable to Json

                returnjson = JsonConvert.SerializeObject(DT);
            }
            catch (Exception ex)
            {
                // Only the exception message and the method name are logged, and nothing is
                // rethrown to the caller.
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnStockSummaryMainGrid");
            }
            // The caller cannot tell a failed run from a successful one by the return value alone.
            return returnjson;
        }
    }
}
