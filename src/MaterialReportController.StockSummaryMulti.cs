/*
 * Builds a multi-store stock summary grid and returns it as JSON text. fnStockSummaryMainGridMulti
 * reads string filters from a Hashtable and turns comma lists into quoted SQL IN lists through
 * SqlEscape. It then assembles one T-SQL statement: a CTE that cross-applies a stock function to
 * each store, followed by a SELECT that joins the product, group, unit and company masters and the
 * last transaction of each product. The rows come back sorted by the chosen grouping. A single
 * pass copies them into a fixed-column DataTable and inserts labelled group, company and grand
 * total rows whenever the group key changes. The method reads compId and objCon from the
 * controller and writes its SQL and result into the shared members mSql, MPSql, Type and
 * returnjson.
 */
using System;
using System.Collections;
using System.Data;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Web.Http;
using System.Web.Http.Results;
using System.Windows;
using Newtonsoft.Json;

namespace MP_RPT_API.Controllers
{
    public partial class MaterialReportController : ApiController
    {
        /// <summary>
        /// Doubles every single quote so a value can sit inside a '...' SQL literal; for example
        /// A'B becomes A''B. A null input is returned as null. Each quoted value in the queries
        /// below passes through this, and list items are escaped one by one before they are joined.
        /// </summary>
        private static string SqlEscape(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Returns the report as JSON text. A key missing from Param becomes an empty string, and
        /// an empty string means the matching filter is left out of the SQL.
        /// </summary>
        private string fnStockSummaryMainGridMulti(Hashtable Param)
        {
            // TOtime is only read when Type is "3", where it becomes the third argument of the
            // stock function.
            string FrmDate = Param["FrmDate"] != null ? Param["FrmDate"].ToString().Trim() : "";
            string TOtime = Param["TOtime"] != null ? Param["TOtime"].ToString().Trim() : "";
            string ddlGroupCCStore = Param["ddlGroupCCStore"] != null ? Param["ddlGroupCCStore"].ToString().Trim() : "";
            string ddlStoreCC = Param["ddlStoreCC"] != null ? Param["ddlStoreCC"].ToString().Trim() : "";
            string ddlStoreCC1 = Param["ddlStoreCC1"] != null ? Param["ddlStoreCC1"].ToString().Trim() : "";
            // Type is a controller member rather than a local. It later picks both the third
            // argument of the stock function and which of the two SELECT texts is appended.
            Type = Param["ddlReportType"] != null ? Param["ddlReportType"].ToString().Trim() : "";
            string ddlMajoreGroup = Param["ddlMajoreGroup"] != null ? Param["ddlMajoreGroup"].ToString().Trim() : "";
            string ddlproductGroup = Param["ddlproductGroup"] != null ? Param["ddlproductGroup"].ToString().Trim() : "";
            string ddlProductSubGroup = Param["ddlProductSubGroup"] != null ? Param["ddlProductSubGroup"].ToString().Trim() : "";
            string chkprod = Param["chkprod"] != null ? Param["chkprod"].ToString().Trim() : "";
            string ddlGroupBy = Param["ddlGroupBy"] != null ? Param["ddlGroupBy"].ToString().Trim() : "";
            string ddlParentCostCenter = Param["ddlParentCostCenter"] != null ? Param["ddlParentCostCenter"].ToString().Trim() : "";
            // GroupBy holds the same ddlGroupBy value, and it alone drives the ORDER BY and the
            // row-building branch. Only the values "1" to "4" produce rows. Any other value leaves
            // the output table with its columns but no rows, so it serializes as an empty array.
            string GroupBy = Param["ddlGroupBy"] != null ? Param["ddlGroupBy"].ToString().Trim() : "";
            string ddlSortBy = Param["ddlSortBy"] != null ? Param["ddlSortBy"].ToString().Trim() : "";
            // The value "0" adds a filter that drops rows whose stock quantity and value are both
            // zero. Any other value, including empty, keeps those rows.
            string ddlIncludeZeroStock = Param["ddlIncludeZeroStock"] != null ? Param["ddlIncludeZeroStock"].ToString().Trim() : "";
            // Any value other than "0" or empty restricts the result to rows whose quantity or
            // value is at or below zero.
            string ddlnegativeStock = Param["ddlnegativeStock"] != null ? Param["ddlnegativeStock"].ToString().Trim() : "";
            // Turns a comma list into a quoted IN list and escapes each item, so "S1,S2" becomes
            // 'S1','S2'. Empty items stay as '' entries: "S1,,S2" gives 'S1','','S2'. The first
            // item starts the list and each later one is appended after a comma.
            if (ddlStoreCC != "")
            {
                string[] sttr = ddlStoreCC.Split(',');
                ddlStoreCC = "";
                if (sttr.Length > 0)
                {
                    for (int i = 0; i < sttr.Length; i++)
                    {
                        if (ddlStoreCC == "")
                            ddlStoreCC = "'" + SqlEscape(sttr[i]) + "'";
                        else ddlStoreCC = ddlStoreCC + ",'" + SqlEscape(sttr[i]) + "'";
                    }
                }
            }
            // Product group IDs are quoted the same way and later matched against PG.PROD_GR_ID in
            // the outer WHERE.
            if (ddlproductGroup != "")
            {
                string[] sttr = ddlproductGroup.Split(',');
                ddlproductGroup = "";
                if (sttr.Length > 0)
                {
                    for (int i = 0; i < sttr.Length; i++)
                    {
                        if (ddlproductGroup == "")
                            ddlproductGroup = "'" + SqlEscape(sttr[i]) + "'";
                        else ddlproductGroup = ddlproductGroup + ",'" + SqlEscape(sttr[i]) + "'";
                    }
                }
            }
            // Sub group values are split on both commas and hyphens, so "A-B,C" yields
            // 'A','B','C'. Every piece is compared against SG.PROD_SUB_GR_ID.
            if (ddlProductSubGroup != "")
            {
                string[] sttr = ddlProductSubGroup.Split(',', '-');
                ddlProductSubGroup = "";
                if (sttr.Length > 0)
                {
                    for (int i = 0; i < sttr.Length; i++)
                    {
                        if (ddlProductSubGroup == "")
                            ddlProductSubGroup = "'" + SqlEscape(sttr[i]) + "'";
                        else ddlProductSubGroup = ddlProductSubGroup + ",'" + SqlEscape(sttr[i]) + "'";
                    }
                }
            }
            // Major group IDs become a quoted list that is later matched against MG.MAJ_GRP_ID.
            if (ddlMajoreGroup != "")
            {
                string[] sttr = ddlMajoreGroup.Split(',');
                ddlMajoreGroup = "";
                if (sttr.Length > 0)
                {
                    for (int i = 0; i < sttr.Length; i++)
                    {
                        if (ddlMajoreGroup == "")
                            ddlMajoreGroup = "'" + SqlEscape(sttr[i]) + "'";
                        else ddlMajoreGroup = ddlMajoreGroup + ",'" + SqlEscape(sttr[i]) + "'";
                    }
                }
            }
            // The output table has fixed columns, and each one added without a type holds strings,
            // so numeric totals assigned later are stored as their text form. Total rows fill only
            // CUOM, which carries the label, and SVAL, which carries the amount; their other
            // columns stay null.
            DataTable dt = new DataTable();
            dt.Columns.Add("STORE_NM");
            dt.Columns.Add("PROD_ID");
            dt.Columns.Add("MAJ_GRP_NM");
            dt.Columns.Add("PROD_SUB_GR_NM");
            dt.Columns.Add("PROD_GR_NM");
            dt.Columns.Add("CPRODNM");
            dt.Columns.Add("CUOM");
            dt.Columns.Add("SRATE");
            dt.Columns.Add("SQTY");
            dt.Columns.Add("SVAL");
            dt.Columns.Add("CRATE");
            dt.Columns.Add("CQTY");
            dt.Columns.Add("CVAL");
            dt.Columns.Add("DISP_SRNO");
            dt.Columns.Add("TRN_QTY");
            dt.Columns.Add("STR_TRN_DT");
            dt.Columns.Add("PARTY_SHRT_NM");
            dt.Columns.Add("VAL_DECIM_LIMIT");
            dt.Columns.Add("CLR", typeof(string));
            dt.Columns.Add("SQTYSTR");
            dt.Columns.Add("COMPANY_NM");
            dt.Columns.Add("COMPANY_ID");
            mSql = "";
            // The company's DEF_DT_FORMAT decides the date text. The value "1" sends FrmDate
            // through fnDATEFORMAT, and any other value uses FrmDate unchanged. The resulting
            // string is passed to both SQL functions as the report date.
            mSql = "SELECT DEF_DT_FORMAT FROM MST_COMPANY WHERE COMPANY_ID='" + SqlEscape(compId.Trim()) + "'";
            string mDtFormat = objCon.Getstringvalue(mSql);
            string mStr_Rep_Date = (mDtFormat.Trim() == "1") ? fnDATEFORMAT(FrmDate) : FrmDate;

            // This state is carried across rows in the grouping loops. pvprop and pvpg hold the
            // previous row's company and group key. Sum1 sums SVAL per company, Sum2 sums it per
            // group, and gsum sums it over all rows.
            string pvprop = "";
            double Sum1 = 0;
            string pvpg = "";
            string curGrp = "";
            string curProp = "";
            double Sum2 = 0;
            double gsum = 0;
            int subflag1 = 0;
            try
            {
                // The CTE cross-applies STR_FN_DTSTOCKINFO_B to each STR_STORE row and takes
                // PROD_ID, quantity, value and average rate columns from the function. CROSS APPLY
                // drops stores for which the function returns nothing. The parenthesis opened
                // after AS is only closed by the store-filter step further down, so any new filter
                // inside the CTE must be appended before that step.
                MPSql = " WITH CTE1 "
                   + "  AS(SELECT A.COMPANY_ID,A.STORE_ID,A.STORE_NM,K1.PROD_ID,K1.SQTY,K1.SVAL,K1.SAVGRATE,K1.CQTY,K1.CVAL,K1.CAVGRATE "
                   + " FROM  STR_STORE A CROSS APPLY STR_FN_DTSTOCKINFO_B";
                // Type chooses the third argument of the stock function: NULL for "1", '999999'
                // for "2", the trimmed TOtime text for "3" and '0' for "4". Only these four values
                // append the argument list and the K1 alias.
                if (Type == "1")
                {
                    MPSql += "( A.COMPANY_ID,'" + SqlEscape(mStr_Rep_Date) + "',NULL,'',A.STORE_ID,NULL,NULL)  K1 ";
                }
                else if (Type == "2")
                {
                    MPSql += "( A.COMPANY_ID,'" + SqlEscape(mStr_Rep_Date) + "','999999','',A.STORE_ID,NULL,NULL)  K1 ";
                }
                else if (Type == "3")
                {
                    MPSql += "( A.COMPANY_ID,'" + SqlEscape(mStr_Rep_Date) + "','" + SqlEscape(TOtime.Trim()) + "','',A.STORE_ID,NULL,NULL)  K1 ";
                }
                else if (Type == "4")
                {
                    MPSql += "( A.COMPANY_ID,'" + SqlEscape(mStr_Rep_Date) + "','0','',A.STORE_ID,NULL,NULL)  K1 ";
                }
                // The company filter always applies to STR_STORE. The conditions that follow
                // narrow the store set inside the CTE.
                MPSql = MPSql + " WHERE A.COMPANY_ID='" + SqlEscape(compId.Trim()) + "' ";

                // A store group limits the stores to those listed for it in AASTRM0042. The outer
                // query repeats this test on CTE1.STORE_ID.
                if (ddlGroupCCStore != "")
                {
                    MPSql = MPSql + "AND A.STORE_ID IN (SELECT STORE_ID FROM AASTRM0042 WHERE COMPANY_ID='" + SqlEscape(compId.Trim()) + "' AND STR_GR_ID='" + SqlEscape(ddlGroupCCStore) + "') ";
                }

                // A single product ID narrows the stock rows inside the CTE. The same ID is tested
                // again on PR.PROD_ID in the outer WHERE.
                if (chkprod != "")
                {
                    MPSql = MPSql + " AND K1.PROD_ID='" + SqlEscape(chkprod.Trim()) + "'";
                }
                // Exactly one of these three branches runs, and each one ends with ")" to close
                // the CTE. A store list takes precedence over ddlStoreCC1. A ddlStoreCC1 of "ALL"
                // or empty means no store filter, and any other value is matched as one store ID.
                // The list was escaped item by item, so it is inserted as is.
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
                    MPSql = MPSql + " AND A.STORE_ID = '" + SqlEscape(ddlStoreCC1.Trim()) + "')";
                }
                // Type "1" and the other types build the same SELECT. They differ only in where
                // VAL_DECIM_LIMIT sits in the column list, which has no effect because rows are
                // read by column name.
                if (Type == "1")
                {
                    // Quantities and rates are restated in the product's ZB unit. The factor is 1
                    // when PROD_UOM equals ZB and AU.CONV_FACTOR otherwise. With a factor of 12,
                    // SQTY 24 becomes 2 and a rate of 5 becomes 60, while SVAL is unchanged. CROSS
                    // APPLY on STR_FN_LASTTRNINFO_A keeps only the rows for which that function
                    // returns a last-transaction row.
                    MPSql = MPSql + " SELECT  CTE1.COMPANY_ID,CMP.COMPANY_NM,CTE1.STORE_NM,CTE1.PROD_ID,"
                    + " MG.MAJ_GRP_NM, PG.PROD_GR_NM, SG.PROD_SUB_GR_NM,"
                    + " PR.PROD_ID,  "
                    + "  ISNULL(PR.PROD_NM1 ,'')+' '"
                    + " + ISNULL(PR.PROD_NM2,'') AS CPRODNM,UM.VAL_DECIM_LIMIT,"
                    + " IIF(ISNULL(UM.SHRT_NM,'')='',UM.UOM_ID,UM.SHRT_NM) AS CUOM,  CTE1.SAVGRATE*IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR) SRATE,"
                    + " CTE1.SQTY/IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR) SQTY,CTE1.SVAL,"
                    + "  CTE1.CAVGRATE*IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR) CRATE,CTE1.CQTY/IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR) CQTY,CTE1.CVAL,"
                    + " K2.DISP_SRNO,K2.TRN_QTY,K2.STR_TRN_DT, K2.PARTY_SHRT_NM , dbo.STR_FN_DECIMALSTR(CTE1.SQTY/IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR),ISNULL(UM.VAL_DECIM_LIMIT,0),4) SQTYSTR"
                    + " FROM CTE1 "
                    + "  INNER JOIN MST_COMPANY CMP "
                    + "  ON CMP.COMPANY_ID=CTE1.COMPANY_ID "
                    + "  LEFT JOIN MST_PROD PR"
                    + " ON PR.COMPANY_ID=CTE1.COMPANY_ID"
                    + " AND PR.PROD_ID=CTE1.PROD_ID "
                    + "  LEFT JOIN MST_PROD_GROUP PG"
                    + "  ON PG.COMPANY_ID=PR.COMPANY_ID"
                    + " AND PG.PROD_GR_ID=PR.PROD_GR_ID "
                    + "  LEFT JOIN MST_PROD_SUBGROUP SG"
                    + " ON SG.COMPANY_ID=PG.COMPANY_ID"
                    + " AND  SG.PROD_GR_ID=PG.PROD_GR_ID"
                    + " AND SG.PROD_SUB_GR_ID=PR.PROD_SUB_GR_ID "
                    + " LEFT JOIN AAMSTM0061 MG"
                    + " ON MG.COMPANY_ID=PG.COMPANY_ID"
                    + " AND MG.MAJ_GRP_ID=PG.MAJ_GRP_ID "
                    + "  LEFT OUTER JOIN MST_UOM_ALTERNATIVE AU"
                    + "  ON AU.COMPANY_ID=PR.COMPANY_ID"
                    + "  AND AU.PROD_ID=PR.PROD_ID"
                    + "  AND AU.FROM_UOM_ID=PR.PROD_UOM"
                    + "  AND AU.TO_UOM_ID=PR.ZB "
                    + "  LEFT JOIN MST_UOM UM"
                    + "  ON UM.UOM_ID=PR.PROD_UOM "
                    + "  left JOIN STR_STORE C"
                    + "  ON C.COMPANY_ID=CTE1.COMPANY_ID"
                    + "  AND C.STORE_ID=CTE1.STORE_ID"
                    + " CROSS APPLY DBO.STR_FN_LASTTRNINFO_A(CTE1.COMPANY_ID,CTE1.STORE_ID,CTE1.PROD_ID,"
                    + "'R','" + SqlEscape(mStr_Rep_Date) + "',NULL,NULL) k2 "
                    + "  WHERE  CTE1.COMPANY_ID='" + SqlEscape(compId.Trim()) + "'";
                }
                // The column derivations match those above. CPRODNM joins PROD_NM1 and PROD_NM2
                // with a space and treats nulls as empty. CUOM shows the unit short name, or
                // UOM_ID when the short name is null or empty. SQTYSTR is the converted quantity
                // passed through dbo.STR_FN_DECIMALSTR with the unit's decimal limit, or 0 when
                // that limit is absent.
                if (Type != "1")
                {
                    MPSql = MPSql + " SELECT CTE1.COMPANY_ID,CMP.COMPANY_NM,CTE1.STORE_NM,CTE1.PROD_ID,"
                        + " MG.MAJ_GRP_NM, PG.PROD_GR_NM, SG.PROD_SUB_GR_NM,"
                        + " PR.PROD_ID,  "
                        + "  ISNULL(PR.PROD_NM1 ,'')+' '"
                        + " + ISNULL(PR.PROD_NM2,'') AS CPRODNM,"
                        + " IIF(ISNULL(UM.SHRT_NM,'')='',UM.UOM_ID,UM.SHRT_NM) AS CUOM,  CTE1.SAVGRATE*IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR) SRATE,"
                        + " CTE1.SQTY/IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR) SQTY,CTE1.SVAL,"
                        + "  CTE1.CAVGRATE*IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR) CRATE,UM.VAL_DECIM_LIMIT,CTE1.CQTY/IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR) CQTY,CTE1.CVAL,"
                        + " K2.DISP_SRNO,K2.TRN_QTY,K2.STR_TRN_DT, K2.PARTY_SHRT_NM, dbo.STR_FN_DECIMALSTR(CTE1.SQTY/IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR),ISNULL(UM.VAL_DECIM_LIMIT,0),4) SQTYSTR "
                        + " FROM CTE1 "
                        + "  INNER JOIN MST_COMPANY CMP "
                        + "  ON CMP.COMPANY_ID=CTE1.COMPANY_ID "
                        + "  LEFT JOIN MST_PROD PR"
                        + " ON PR.COMPANY_ID=CTE1.COMPANY_ID"
                        + " AND PR.PROD_ID=CTE1.PROD_ID "
                        + "  LEFT JOIN MST_PROD_GROUP PG"
                        + "  ON PG.COMPANY_ID=PR.COMPANY_ID"
                        + " AND PG.PROD_GR_ID=PR.PROD_GR_ID "
                        + "  LEFT JOIN MST_PROD_SUBGROUP SG"
                        + " ON SG.COMPANY_ID=PG.COMPANY_ID"
                        + " AND  SG.PROD_GR_ID=PG.PROD_GR_ID"
                        + " AND SG.PROD_SUB_GR_ID=PR.PROD_SUB_GR_ID "
                        + " LEFT JOIN AAMSTM0061 MG"
                        + " ON MG.COMPANY_ID=PG.COMPANY_ID"
                        + " AND MG.MAJ_GRP_ID=PG.MAJ_GRP_ID "
                        + "  LEFT OUTER JOIN MST_UOM_ALTERNATIVE AU"
                        + "  ON AU.COMPANY_ID=PR.COMPANY_ID"
                        + "  AND AU.PROD_ID=PR.PROD_ID"
                        + "  AND AU.FROM_UOM_ID=PR.PROD_UOM"
                        + "  AND AU.TO_UOM_ID=PR.ZB "
                        + "  LEFT JOIN MST_UOM UM"
                        + "  ON UM.UOM_ID=PR.PROD_UOM "
                        + "  left JOIN STR_STORE C"
                        + "  ON C.COMPANY_ID=CTE1.COMPANY_ID"
                        + "  AND C.STORE_ID=CTE1.STORE_ID"
                        + " CROSS APPLY DBO.STR_FN_LASTTRNINFO_A(CTE1.COMPANY_ID,CTE1.STORE_ID,CTE1.PROD_ID,"
                        + "'R','" + SqlEscape(mStr_Rep_Date) + "',NULL,NULL) k2 "
                        + "  WHERE  CTE1.COMPANY_ID='" + SqlEscape(compId.Trim()) + "'";
                }
                // This and the filters that follow add AND terms to the outer WHERE, so they test
                // joined master columns and the CTE result rather than the raw stores.
                if (ddlIncludeZeroStock == "0")
                {
                    MPSql = MPSql + "AND ( SQTY<>0 OR SVAL<>0 )";
                }

                // This filter can combine with the zero-stock filter. A row with quantity 0 and
                // value 0 passes this test but is dropped when ddlIncludeZeroStock is "0".
                if (ddlnegativeStock != "0" && ddlnegativeStock != "")
                {
                    MPSql = MPSql + "AND ( SQTY<=0 OR SVAL<=0 )";
                }
                // Because PR comes through a LEFT JOIN, this test also drops rows whose product
                // has no MST_PROD match.
                if (chkprod != "")
                {
                    MPSql = MPSql + " AND PR.PROD_ID='" + SqlEscape(chkprod.Trim()) + "'";
                }
                // The pre-quoted list is inserted directly. PG comes through a LEFT JOIN, so rows
                // without a matching product group drop out whenever this filter is set.
                if (ddlproductGroup != "")
                {
                    MPSql = MPSql + " AND  PG.PROD_GR_ID IN (" + ddlproductGroup.Trim() + ")";
                }
                if (ddlProductSubGroup != "")
                {
                    MPSql = MPSql + " AND  SG.PROD_SUB_GR_ID IN (" + ddlProductSubGroup.Trim() + ")";
                }
                // The parent cost center is a single value wrapped in IN (...) and matched against
                // STR_STORE.COST_GR_ID.
                if (ddlParentCostCenter != "")
                {

                    MPSql = MPSql + " AND CTE1.STORE_ID in (SELECT STORE_ID FROM STR_STORE "
                        + "WHERE COMPANY_ID='" + SqlEscape(compId) + "' AND COST_GR_ID IN ('" + SqlEscape(ddlParentCostCenter.Trim()) + "'))";
                }
                if (ddlGroupCCStore != "")
                {
                    MPSql = MPSql + " and CTE1.STORE_ID in (SELECT STORE_ID FROM AASTRM0042 "
                       + "WHERE COMPANY_ID='" + SqlEscape(compId) + "' AND STR_GR_ID= '" + SqlEscape(ddlGroupCCStore) + "') ";
                }
                if (ddlMajoreGroup != "")
                {
                    MPSql = MPSql + " AND  MG.MAJ_GRP_ID IN (" + ddlMajoreGroup.Trim() + ")";
                }
                // The ORDER BY must place the rows of one group next to each other, because the
                // loop below writes a subtotal every time the group key differs from the previous
                // row. The leading sort column matches the key the loop reads: PROD_GR_NM for "3",
                // PROD_SUB_GR_NM after PROD_GR_NM for "4", and MAJ_GRP_NM for "2". Sort "2" then
                // orders products by CPRODNM, and any other value orders them by PROD_ID.
                if (GroupBy == "3")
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
                if (GroupBy == "4")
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
                if (GroupBy == "1")
                {
                    if (ddlSortBy == "2")
                    {
                        MPSql = MPSql + " ORDER BY STORE_NM,CPRODNM";
                    }
                    else
                    {
                        MPSql = MPSql + "ORDER BY STORE_NM,PR.PROD_ID";
                    }
                }
                if (GroupBy == "2")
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
                // Runs the finished statement. An exception thrown here or in the loops below is
                // handled by the catch block.
                DataTable dt1 = objCon.GetDatatable(MPSql);
                // Groups by product group. Take one company with rows A 10, A 5 and B 7. The third
                // row sees B differ from A and writes Prod.Grp.Total 15 ahead of itself. The end
                // block then writes Prod.Grp.Total 7, Property.Total 22 and Grand.Total 22.
                if (GroupBy == "3")
                {
                    foreach (DataRow dr1 in dt1.Rows)
                    {
                        DataRow dr = dt.NewRow();
                        // A null group name reads as "", so products without a group form their
                        // own run and get their own subtotal.
                        curGrp = dr1["PROD_GR_NM"].ToString().Trim();
                        curProp = dr1["COMPANY_ID"].ToString().Trim();
                        // A company change closes both levels. The company total is written first,
                        // then the pending group total. pvpg is cleared so that the next check
                        // does not write the group total a second time.
                        if (curProp != pvprop && pvprop != "")
                        {
                            dr["CUOM"] = "Property.Total";
                            dr["SVAL"] = Sum1;
                            dt.Rows.Add(dr);
                            dr = dt.NewRow();
                            Sum1 = 0;
                            dr["CUOM"] = "Prod.Grp.Total";
                            dr["SVAL"] = Sum2;
                            dt.Rows.Add(dr);
                            dr = dt.NewRow();
                            Sum2 = 0;
                            pvpg = "";
                            subflag1 = 1;
                        }
                        // pvpg is empty only before the first row or right after a company break,
                        // so no subtotal is written ahead of the first group.
                        if (curGrp != pvpg && pvpg != "")
                        {
                            dr["CUOM"] = "Prod.Grp.Total";
                            dr["SVAL"] = Sum2;
                            dt.Rows.Add(dr);
                            dr = dt.NewRow();
                            Sum2 = 0;
                        }
                        // Detail rows copy every column as trimmed text. A SQL NULL becomes an
                        // empty string because DBNull converts to "".
                        dr["STORE_NM"] = dr1["STORE_NM"].ToString().Trim();
                        dr["PROD_ID"] = dr1["PROD_ID"].ToString().Trim();
                        dr["MAJ_GRP_NM"] = dr1["MAJ_GRP_NM"].ToString().Trim();
                        dr["PROD_SUB_GR_NM"] = dr1["PROD_SUB_GR_NM"].ToString().Trim();
                        dr["PROD_GR_NM"] = dr1["PROD_GR_NM"].ToString().Trim();
                        dr["CPRODNM"] = dr1["CPRODNM"].ToString().Trim();
                        dr["CUOM"] = dr1["CUOM"].ToString().Trim();
                        dr["SRATE"] = dr1["SRATE"].ToString().Trim();
                        dr["SQTY"] = dr1["SQTY"].ToString().Trim();
                        dr["SVAL"] = dr1["SVAL"].ToString().Trim();
                        dr["CRATE"] = dr1["CRATE"].ToString().Trim();
                        dr["CQTY"] = dr1["CQTY"].ToString().Trim();
                        dr["CVAL"] = dr1["CVAL"].ToString().Trim();
                        dr["DISP_SRNO"] = dr1["DISP_SRNO"].ToString().Trim();
                        dr["TRN_QTY"] = dr1["TRN_QTY"].ToString().Trim();
                        dr["STR_TRN_DT"] = dr1["STR_TRN_DT"].ToString().Trim();
                        dr["PARTY_SHRT_NM"] = dr1["PARTY_SHRT_NM"].ToString().Trim();
                        dr["VAL_DECIM_LIMIT"] = dr1["VAL_DECIM_LIMIT"].ToString().Trim();
                        dr["COMPANY_NM"] = dr1["COMPANY_NM"].ToString().Trim();
                        dr["COMPANY_ID"] = dr1["COMPANY_ID"].ToString().Trim();
                        dr["SQTYSTR"] = dr1["SQTYSTR"].ToString().Trim();
                        double vaare = (dr1["SVAL"] != null && dr1["SVAL"].ToString().Trim() != "") ? Convert.ToDouble(dr1["SVAL"].ToString().Trim()) : 0;
                        Sum1 = Sum1 + vaare;
                        gsum = gsum + vaare;
                        Sum2 = Sum2 + vaare;
                        dt.Rows.Add(dr);
                        // Stores this row's keys for the break test on the next row.
                        pvpg = curGrp;
                        pvprop = curProp;
                    }

                    // The trailer rows are added only when the query returned at least one row,
                    // because dt starts empty. They come in a fixed order: group total, company
                    // total, grand total.
                    if (dt.Rows.Count > 0)
                    {
                        DataRow dr = dt.NewRow();
                        dr["CUOM"] = "Prod.Grp.Total";
                        dr["SVAL"] = Sum2;
                        dt.Rows.Add(dr);
                        // subflag1 is set just before it is tested, so the company total row is
                        // always written here.
                        subflag1 = 1;
                        if (subflag1 == 1)
                        {
                            dr = dt.NewRow();
                            dr["CUOM"] = "Property.Total";
                            dr["SVAL"] = Sum1;
                            dt.Rows.Add(dr);
                        }
                        // gsum is never reset, so the grand total covers every detail row across
                        // all companies and groups.
                        dr = dt.NewRow();
                        dr["CUOM"] = "Grand.Total";
                        dr["SVAL"] = gsum;
                        dt.Rows.Add(dr);
                    }
                }
                else if (GroupBy == "2")
                {
                    // Follows the same pattern keyed on MAJ_GRP_NM, with Major.Grp.Total labels.
                    // The ORDER BY puts MAJ_GRP_NM first, so each major group arrives as one
                    // contiguous run.
                    foreach (DataRow dr1 in dt1.Rows)
                    {
                        DataRow dr = dt.NewRow();
                        curGrp = dr1["MAJ_GRP_NM"].ToString().Trim();
                        curProp = dr1["COMPANY_ID"].ToString().Trim();
                        if (curProp != pvprop && pvprop != "")
                        {
                            dr["CUOM"] = "Property.Total";
                            dr["SVAL"] = Sum1;
                            dt.Rows.Add(dr);
                            dr = dt.NewRow();
                            Sum1 = 0;
                            dr["CUOM"] = "Major.Grp.Total";
                            dr["SVAL"] = Sum2;
                            dt.Rows.Add(dr);
                            dr = dt.NewRow();
                            Sum2 = 0;
                            pvpg = "";
                            subflag1 = 1;
                        }
                        if (curGrp != pvpg && pvpg != "")
                        {
                            dr["CUOM"] = "Major.Grp.Total";
                            dr["SVAL"] = Sum2;
                            dt.Rows.Add(dr);
                            dr = dt.NewRow();
                            Sum2 = 0;
                        }
                        dr["STORE_NM"] = dr1["STORE_NM"].ToString().Trim();
                        dr["PROD_ID"] = dr1["PROD_ID"].ToString().Trim();
                        dr["MAJ_GRP_NM"] = dr1["MAJ_GRP_NM"].ToString().Trim();
                        dr["PROD_SUB_GR_NM"] = dr1["PROD_SUB_GR_NM"].ToString().Trim();
                        dr["PROD_GR_NM"] = dr1["PROD_GR_NM"].ToString().Trim();
                        dr["CPRODNM"] = dr1["CPRODNM"].ToString().Trim();
                        dr["CUOM"] = dr1["CUOM"].ToString().Trim();
                        dr["SRATE"] = dr1["SRATE"].ToString().Trim();
                        dr["SQTY"] = dr1["SQTY"].ToString().Trim();
                        dr["SVAL"] = dr1["SVAL"].ToString().Trim();
                        dr["CRATE"] = dr1["CRATE"].ToString().Trim();
                        dr["CQTY"] = dr1["CQTY"].ToString().Trim();
                        dr["CVAL"] = dr1["CVAL"].ToString().Trim();
                        dr["DISP_SRNO"] = dr1["DISP_SRNO"].ToString().Trim();
                        dr["TRN_QTY"] = dr1["TRN_QTY"].ToString().Trim();
                        dr["STR_TRN_DT"] = dr1["STR_TRN_DT"].ToString().Trim();
                        dr["PARTY_SHRT_NM"] = dr1["PARTY_SHRT_NM"].ToString().Trim();
                        dr["VAL_DECIM_LIMIT"] = dr1["VAL_DECIM_LIMIT"].ToString().Trim();
                        dr["COMPANY_NM"] = dr1["COMPANY_NM"].ToString().Trim();
                        dr["COMPANY_ID"] = dr1["COMPANY_ID"].ToString().Trim();
                        dr["SQTYSTR"] = dr1["SQTYSTR"].ToString().Trim();
                        double vaare = (dr1["SVAL"] != null && dr1["SVAL"].ToString().Trim() != "") ? Convert.ToDouble(dr1["SVAL"].ToString().Trim()) : 0;
                        Sum1 = Sum1 + vaare;
                        gsum = gsum + vaare;
                        Sum2 = Sum2 + vaare;
                        dt.Rows.Add(dr);
                        pvpg = curGrp;
                        pvprop = curProp;
                    }

                    if (dt.Rows.Count > 0)
                    {
                        DataRow dr = dt.NewRow();
                        dr["CUOM"] = "Major.Grp.Total";
                        dr["SVAL"] = Sum2;
                        dt.Rows.Add(dr);
                        subflag1 = 1;
                        if (subflag1 == 1)
                        {
                            dr = dt.NewRow();
                            dr["CUOM"] = "Property.Total";
                            dr["SVAL"] = Sum1;
                            dt.Rows.Add(dr);
                        }
                        dr = dt.NewRow();
                        dr["CUOM"] = "Grand.Total";
                        dr["SVAL"] = gsum;
                        dt.Rows.Add(dr);
                    }
                }
                else if (GroupBy == "1")
                {
                    // There is no inner group key here; only the company break is checked. Sum1
                    // and Sum2 reset together, so the Total and Property.Total rows always carry
                    // the same amount.
                    foreach (DataRow dr1 in dt1.Rows)
                    {
                        DataRow dr = dt.NewRow();
                        curProp = dr1["COMPANY_ID"].ToString().Trim();
                        if (curProp != pvprop && pvprop != "")
                        {
                            dr["CUOM"] = "Property.Total";
                            dr["SVAL"] = Sum1;
                            dt.Rows.Add(dr);
                            dr = dt.NewRow();
                            Sum1 = 0;
                            dr["CUOM"] = "Total";
                            dr["SVAL"] = Sum2;
                            dt.Rows.Add(dr);
                            dr = dt.NewRow();
                            Sum2 = 0;
                            pvpg = "";
                            subflag1 = 1;
                        }
                        dr["STORE_NM"] = dr1["STORE_NM"].ToString().Trim();
                        dr["PROD_ID"] = dr1["PROD_ID"].ToString().Trim();
                        dr["MAJ_GRP_NM"] = dr1["MAJ_GRP_NM"].ToString().Trim();
                        dr["PROD_SUB_GR_NM"] = dr1["PROD_SUB_GR_NM"].ToString().Trim();
                        dr["PROD_GR_NM"] = dr1["PROD_GR_NM"].ToString().Trim();
                        dr["CPRODNM"] = dr1["CPRODNM"].ToString().Trim();
                        dr["CUOM"] = dr1["CUOM"].ToString().Trim();
                        dr["SRATE"] = dr1["SRATE"].ToString().Trim();
                        dr["SQTY"] = dr1["SQTY"].ToString().Trim();
                        dr["SVAL"] = dr1["SVAL"].ToString().Trim();
                        dr["CRATE"] = dr1["CRATE"].ToString().Trim();
                        dr["CQTY"] = dr1["CQTY"].ToString().Trim();
                        dr["CVAL"] = dr1["CVAL"].ToString().Trim();
                        dr["DISP_SRNO"] = dr1["DISP_SRNO"].ToString().Trim();
                        dr["TRN_QTY"] = dr1["TRN_QTY"].ToString().Trim();
                        dr["STR_TRN_DT"] = dr1["STR_TRN_DT"].ToString().Trim();
                        dr["PARTY_SHRT_NM"] = dr1["PARTY_SHRT_NM"].ToString().Trim();
                        dr["VAL_DECIM_LIMIT"] = dr1["VAL_DECIM_LIMIT"].ToString().Trim();
                        dr["COMPANY_NM"] = dr1["COMPANY_NM"].ToString().Trim();
                        dr["COMPANY_ID"] = dr1["COMPANY_ID"].ToString().Trim();
                        dr["SQTYSTR"] = dr1["SQTYSTR"].ToString().Trim();
                        double vaare = (dr1["SVAL"] != null && dr1["SVAL"].ToString().Trim() != "") ? Convert.ToDouble(dr1["SVAL"].ToString().Trim()) : 0;
                        Sum1 = Sum1 + vaare;
                        gsum = gsum + vaare;
                        Sum2 = Sum2 + vaare;
                        dt.Rows.Add(dr);
                        pvprop = curProp;
                    }
                    if (dt.Rows.Count > 0)
                    {
                        DataRow dr = dt.NewRow();
                        dr["CUOM"] = "Total";
                        dr["SVAL"] = Sum2;
                        dt.Rows.Add(dr);
                        subflag1 = 1;
                        if (subflag1 == 1)
                        {
                            dr = dt.NewRow();
                            dr["CUOM"] = "Property.Total";
                            dr["SVAL"] = Sum1;
                            dt.Rows.Add(dr);
                        }
                        dr = dt.NewRow();
                        dr["CUOM"] = "Grand.Total";
                        dr["SVAL"] = gsum;
                        dt.Rows.Add(dr);
                    }
                }
                else if (GroupBy == "4")
                {
                    // Follows the same pattern keyed on PROD_SUB_GR_NM, with Prod.Sub.Grp.Total
                    // labels. Rows arrive sorted by product group name and then sub group name.
                    foreach (DataRow dr1 in dt1.Rows)
                    {
                        DataRow dr = dt.NewRow();
                        curGrp = dr1["PROD_SUB_GR_NM"].ToString().Trim();
                        curProp = dr1["COMPANY_ID"].ToString().Trim();
                        if (curProp != pvprop && pvprop != "")
                        {
                            dr["CUOM"] = "Property.Total";
                            dr["SVAL"] = Sum1;
                            dt.Rows.Add(dr);
                            dr = dt.NewRow();
                            Sum1 = 0;
                            dr["CUOM"] = "Prod.Sub.Grp.Total";
                            dr["SVAL"] = Sum2;
                            dt.Rows.Add(dr);
                            dr = dt.NewRow();
                            Sum2 = 0;
                            pvpg = "";
                            subflag1 = 1;
                        }
                        if (curGrp != pvpg && pvpg != "")
                        {
                            dr["CUOM"] = "Prod.Sub.Grp.Total";
                            dr["SVAL"] = Sum2;
                            dt.Rows.Add(dr);
                            dr = dt.NewRow();
                            Sum2 = 0;
                        }
                        dr["STORE_NM"] = dr1["STORE_NM"].ToString().Trim();
                        dr["PROD_ID"] = dr1["PROD_ID"].ToString().Trim();
                        dr["MAJ_GRP_NM"] = dr1["MAJ_GRP_NM"].ToString().Trim();
                        dr["PROD_SUB_GR_NM"] = dr1["PROD_SUB_GR_NM"].ToString().Trim();
                        dr["PROD_GR_NM"] = dr1["PROD_GR_NM"].ToString().Trim();
                        dr["CPRODNM"] = dr1["CPRODNM"].ToString().Trim();
                        dr["CUOM"] = dr1["CUOM"].ToString().Trim();
                        dr["SRATE"] = dr1["SRATE"].ToString().Trim();
                        dr["SQTY"] = dr1["SQTY"].ToString().Trim();
                        dr["SVAL"] = dr1["SVAL"].ToString().Trim();
                        dr["CRATE"] = dr1["CRATE"].ToString().Trim();
                        dr["CQTY"] = dr1["CQTY"].ToString().Trim();
                        dr["CVAL"] = dr1["CVAL"].ToString().Trim();
                        dr["DISP_SRNO"] = dr1["DISP_SRNO"].ToString().Trim();
                        dr["TRN_QTY"] = dr1["TRN_QTY"].ToString().Trim();
                        dr["STR_TRN_DT"] = dr1["STR_TRN_DT"].ToString().Trim();
                        dr["PARTY_SHRT_NM"] = dr1["PARTY_SHRT_NM"].ToString().Trim();
                        dr["VAL_DECIM_LIMIT"] = dr1["VAL_DECIM_LIMIT"].ToString().Trim();
                        dr["COMPANY_NM"] = dr1["COMPANY_NM"].ToString().Trim();
                        dr["COMPANY_ID"] = dr1["COMPANY_ID"].ToString().Trim();
                        dr["SQTYSTR"] = dr1["SQTYSTR"].ToString().Trim();
                        double vaare = (dr1["SVAL"] != null && dr1["SVAL"].ToString().Trim() != "") ? Convert.ToDouble(dr1["SVAL"].ToString().Trim()) : 0;
                        Sum1 = Sum1 + vaare;
                        gsum = gsum + vaare;
                        Sum2 = Sum2 + vaare;
                        dt.Rows.Add(dr);
                        pvpg = curGrp;
                        pvprop = curProp;
                    }

                    if (dt.Rows.Count > 0)
                    {
                        DataRow dr = dt.NewRow();
                        dr["CUOM"] = "Prod.Sub.Grp.Total";
                        dr["SVAL"] = Sum2;
                        dt.Rows.Add(dr);
                        subflag1 = 1;
                        if (subflag1 == 1)
                        {
                            dr = dt.NewRow();
                            dr["CUOM"] = "Property.Total";
                            dr["SVAL"] = Sum1;
                            dt.Rows.Add(dr);
                        }
                        dr = dt.NewRow();
                        dr["CUOM"] = "Grand.Total";
                        dr["SVAL"] = gsum;
                        dt.Rows.Add(dr);
                    }
                }


                // Newtonsoft writes the DataTable as a JSON array with one object per row, keyed
                // by column name. Null cells in total rows appear as null.
                returnjson = JsonConvert.SerializeObject(dt);
            }
            catch (Exception ex)
            {
                // The exception message is logged to the database with the company and user. The
                // method then returns returnjson, which has not been assigned on this path, so the
                // caller gets whatever value the field already held.
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnStockSummaryMainGrid", null, null, null, null, null);
            }
            return returnjson;
        }

    }

}
