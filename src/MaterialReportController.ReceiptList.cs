/*
 * Builds a material receipt, issue and transfer listing from a hashtable of filter values, runs
 * it, and returns the rows as a JSON grid that includes subtotal rows. The work runs in a fixed
 * order: normalise the filters, read the company's date format and decimal settings, compose the
 * SQL in MPSql, execute it through objCon, then regroup the rows. The regrouping adds a "Total"
 * row after each transaction and a "Gr.Total" row at the end. State shared with the rest of the
 * partial class includes compId, objCon, mSql, MPSql, returnjson, VAL_DECIM_LIMIT and the currency
 * fields. Those fields are written here and read back when the total rows are stamped.
 */
using System;
using System.Data;
using System.Collections;
using System.Web;
using System.Web.Http;
using CommonFunction;
using Newtonsoft.Json;

namespace MP_RPT_API.Controllers
{
    public partial class MaterialReportController : ApiController
    {
        /// <summary>
        /// Returns the JSON for the receipt list grid. ddlType picks the query and grouping key:
        /// "3" reads linked-product rows grouped by LNK_STR_TRN_UID, while "1", "2" and "ALL" read
        /// product rows grouped by STR_TRN_UID. On an exception the error is logged and returnjson
        /// is returned without being assigned in this call.
        /// </summary>
        private string fnRecepiteListGrid(Hashtable Param)
        {
            // Each filter is read as a trimmed string, and a missing key becomes "". Every later
            // check therefore compares against "" rather than null.
            string FrmDate = Param["FrmDate"] != null ? Param["FrmDate"].ToString().Trim() : "";
            string Todate = Param["Todate"] != null ? Param["Todate"].ToString().Trim() : "";
            string Basics = Param["Basics"] != null ? Param["Basics"].ToString().Trim() : "";
            string Category = Param["Category"] != null ? Param["Category"].ToString().Trim() : "";
            string ddlGroup = Param["ddlGroup"] != null ? Param["ddlGroup"].ToString().Trim() : "";
            string ddlStoreCC = Param["ddlStoreCC"] != null ? Param["ddlStoreCC"].ToString().Trim() : "";
            string ddlType = Param["ddlType"] != null ? Param["ddlType"].ToString().Trim() : "";
            string ddlStoreCCDDLL = Param["ddlStoreCCDDLL"] != null ? Param["ddlStoreCCDDLL"].ToString().Trim() : "";
            string ddlproductGroup = Param["ddlproductGroup"] != null ? Param["ddlproductGroup"].ToString().Trim() : "";
            string ddlProductSubGroup = Param["ddlProductSubGroup"] != null ? Param["ddlProductSubGroup"].ToString().Trim() : "";
            string chkprod = Param["chkprod"] != null ? Param["chkprod"].ToString().Trim() : "";
            string ddlDepartment = Param["ddlDepartment"] != null ? Param["ddlDepartment"].ToString().Trim() : "";
            string DDLSupplier = Param["DDLSupplier"] != null ? Param["DDLSupplier"].ToString().Trim() : "";
            string ddlMajoreGroup = Param["ddlMajoreGroup"] != null ? Param["ddlMajoreGroup"].ToString().Trim() : "";
            string ddlProductCategory = Param["ddlProductCategory"] != null ? Param["ddlProductCategory"].ToString().Trim() : "";
            string ddlTranscationtype = Param["ddlTranscationtype"] != null ? Param["ddlTranscationtype"].ToString().Trim() : "";
            string ddlStatus = Param["ddlStatus"] != null ? Param["ddlStatus"].ToString().Trim() : "";
            string ddlPurchase = Param["ddlPurchase"] != null ? Param["ddlPurchase"].ToString().Trim() : "";
            string ddlTransferfromstore = Param["ddlTransferfromstore"] != null ? Param["ddlTransferfromstore"].ToString().Trim() : "";
            string ddlSortBy = Param["ddlSortBy"] != null ? Param["ddlSortBy"].ToString().Trim() : "";
            string ddlIssueTRNType = Param["ddlIssueTRNType"] != null ? Param["ddlIssueTRNType"].ToString().Trim() : "";

            // These five values go inside single-quoted SQL literals. Doubling each apostrophe
            // keeps an embedded quote from ending the literal early, so O'Neil becomes O''Neil.
            FrmDate = FrmDate.Replace("'", "''");
            Todate = Todate.Replace("'", "''");
            ddlStoreCCDDLL = ddlStoreCCDDLL.Replace("'", "''");
            chkprod = chkprod.Replace("'", "''");
            DDLSupplier = DDLSupplier.Replace("'", "''");

            // Turns a comma-separated store list into a quoted IN-list. For example, "S1,S2"
            // becomes "'S1','S2'". Items are not trimmed, so "S1, S2" gives "'S1',' S2'", and an
            // empty item such as in "S1,,S2" becomes ''.
            if ((ddlStoreCC) != "")
            {
                // Split never returns an empty array for a non-empty string, so the loop always
                // runs at least once here.
                string[] arrStr = (ddlStoreCC).Split(',');
                ddlStoreCC = "";
                if (arrStr.Length > 0)
                {
                    for (int len = 0; len < arrStr.Length; len++)
                    {
                        // The first item is written without a leading comma and every later item
                        // is prefixed with one. This is how the list ends up comma-separated with
                        // no trailing comma.
                        if (ddlStoreCC == "")
                            ddlStoreCC = "'" + arrStr[len].Replace("'", "''") + "'";
                        else
                            ddlStoreCC = ddlStoreCC + ",'" + arrStr[len].Replace("'", "''") + "'";
                    }
                }
            }
            // Uses the same quoting pattern for product categories, feeding the B.PROD_CAT_ID IN
            // filter.
            if ((ddlProductCategory) != "")
            {
                string[] arrStr = (ddlProductCategory).Split(',');
                ddlProductCategory = "";
                if (arrStr.Length > 0)
                {
                    for (int len = 0; len < arrStr.Length; len++)
                    {
                        if (ddlProductCategory == "")
                            ddlProductCategory = "'" + arrStr[len].Replace("'", "''") + "'";
                        else
                            ddlProductCategory = ddlProductCategory + ",'" + arrStr[len].Replace("'", "''") + "'";
                    }
                }
            }
            // Quotes the department list, which later selects cost-centre stores by DEPART_ID.
            if ((ddlDepartment) != "")
            {
                string[] arrStr = (ddlDepartment).Split(',');
                ddlDepartment = "";
                if (arrStr.Length > 0)
                {
                    for (int len = 0; len < arrStr.Length; len++)
                    {
                        if (ddlDepartment == "")
                            ddlDepartment = "'" + arrStr[len].Replace("'", "''") + "'";
                        else
                            ddlDepartment = ddlDepartment + ",'" + arrStr[len].Replace("'", "''") + "'";
                    }
                }
            }
            // Quotes the product sub-group list used against SG.PROD_SUB_GR_ID.
            if ((ddlProductSubGroup) != "")
            {
                string[] arrStr = (ddlProductSubGroup).Split(',');
                ddlProductSubGroup = "";
                if (arrStr.Length > 0)
                {
                    for (int len = 0; len < arrStr.Length; len++)
                    {
                        if (ddlProductSubGroup == "")
                            ddlProductSubGroup = "'" + arrStr[len].Replace("'", "''") + "'";
                        else
                            ddlProductSubGroup = ddlProductSubGroup + ",'" + arrStr[len].Replace("'", "''") + "'";
                    }
                }
            }
            // Quotes the product group list used against PG.PROD_GR_ID.
            if ((ddlproductGroup) != "")
            {
                string[] arrStr = (ddlproductGroup).Split(',');
                ddlproductGroup = "";
                if (arrStr.Length > 0)
                {
                    for (int len = 0; len < arrStr.Length; len++)
                    {
                        if (ddlproductGroup == "")
                            ddlproductGroup = "'" + arrStr[len].Replace("'", "''") + "'";
                        else
                            ddlproductGroup = ddlproductGroup + ",'" + arrStr[len].Replace("'", "''") + "'";
                    }
                }
            }
            // Quotes the major group list used against MG.MAJ_GRP_ID.
            if ((ddlMajoreGroup) != "")
            {
                string[] arrStr = (ddlMajoreGroup).Split(',');
                ddlMajoreGroup = "";
                if (arrStr.Length > 0)
                {
                    for (int len = 0; len < arrStr.Length; len++)
                    {
                        if (ddlMajoreGroup == "")
                            ddlMajoreGroup = "'" + arrStr[len].Replace("'", "''") + "'";
                        else
                            ddlMajoreGroup = ddlMajoreGroup + ",'" + arrStr[len].Replace("'", "''") + "'";
                    }
                }
            }
            // Quotes the transaction type list used against H.STR_TRN_TY_ID.
            if ((ddlTranscationtype) != "")
            {
                string[] arrStr = (ddlTranscationtype).Split(',');
                ddlTranscationtype = "";
                if (arrStr.Length > 0)
                {
                    for (int len = 0; len < arrStr.Length; len++)
                    {
                        if (ddlTranscationtype == "")
                            ddlTranscationtype = "'" + arrStr[len].Replace("'", "''") + "'";
                        else
                            ddlTranscationtype = ddlTranscationtype + ",'" + arrStr[len].Replace("'", "''") + "'";
                    }
                }
            }
            // Quotes the source-store list used against A.STORE_ID.
            if ((ddlTransferfromstore) != "")
            {
                string[] arrStr = (ddlTransferfromstore).Split(',');
                ddlTransferfromstore = "";
                if (arrStr.Length > 0)
                {
                    for (int len = 0; len < arrStr.Length; len++)
                    {
                        if (ddlTransferfromstore == "")
                            ddlTransferfromstore = "'" + arrStr[len].Replace("'", "''") + "'";
                        else
                            ddlTransferfromstore = ddlTransferfromstore + ",'" + arrStr[len].Replace("'", "''") + "'";
                    }
                }
            }
            DataTable dt = new DataTable();
            dt.Columns.Add("STORENM");
            dt.Columns.Add("STR_TRN_SNO");
            dt.Columns.Add("STR_TRN_UID");
            dt.Columns.Add("TRNNO");
            dt.Columns.Add("TRNDT");
            dt.Columns.Add("TRNTYPENM");
            dt.Columns.Add("TRN_GS_CAT");
            dt.Columns.Add("TRNTYPE");
            dt.Columns.Add("BILLNO");
            dt.Columns.Add("BILLDT");
            dt.Columns.Add("SUB_AC_NM");
            dt.Columns.Add("UOM_ID");
            dt.Columns.Add("RECPT_ISSUE_QTY");
            dt.Columns.Add("ITEMNAME");
            dt.Columns.Add("UOM");
            dt.Columns.Add("LAND_RATE");
            dt.Columns.Add("BILLAMT");
            dt.Columns.Add("AX_AMT");
            dt.Columns.Add("CREATE_BY");
            dt.Columns.Add("UPDATE_dt");
            dt.Columns.Add("CREATE_TM");
            dt.Columns.Add("BASICRATE");
            dt.Columns.Add("STOCKDT");
            dt.Columns.Add("PRNO");
            dt.Columns.Add("PONO");
            dt.Columns.Add("LAND_VALUE");
            dt.Columns.Add("STORE_ID");
            dt.Columns.Add("PUR_TYPE");
            dt.Columns.Add("OX_T");
            dt.Columns.Add("Value");
            dt.Columns.Add("REF_NO");
            dt.Columns.Add("STORE_NM");
            dt.Columns.Add("PROD_SNO");
            dt.Columns.Add("CC_STORENM");
            dt.Columns.Add("STOREQTY");
            dt.Columns.Add("STOREVAL");
            dt.Columns.Add("STORERATE");
            dt.Columns.Add("STRTRNUID");
            dt.Columns.Add("STRPRODUID");
            dt.Columns.Add("PRODIDPRODCATNM");
            dt.Columns.Add("VAL_DECIM_LIMIT");
            dt.Columns.Add("UMDECIMAL");
            dt.Columns.Add("COMAPNYDEC");

            // Running sum of LAND_VALUE over every detail row, across all transactions. It becomes
            // the LAND_VALUE of the final "Gr.Total" row.
            double gtotlandrate = 0;
            mSql = "";
            // Reads the company's date format flag. Only the value "1" sends the dates through
            // fnDateConvertion before they are placed in the WHERE clause; any other value uses
            // the dates exactly as received.
            mSql = "SELECT DEF_DT_FORMAT FROM MST_COMPANY WHERE COMPANY_ID='" + compId.Trim() + "'";
            string DEF_DT_FORMAT = objCon.Getstringvalue(mSql);
            string Fdate = "";
            string TDate = "";
            if (DEF_DT_FORMAT.Trim() == "1")
            {
                Fdate = fnDateConvertion(FrmDate);
                TDate = fnDateConvertion(Todate);
            }
            else
            {

                Fdate = FrmDate;
                TDate = Todate;
            }
            //Get Decimal Limit
            mSql = "SELECT CURRENCY_FORMAT,VAL_DECIM_LIMIT,CURRENCY_DELIMIT,CURRENCY_FORMAT FROM MST_COMPANY WHERE  COMPANY_ID IN('" + compId + "')";
            // Loads the currency and decimal settings into class fields. These settings, and the
            // date-format lookup above, run before the try, so a failure in them reaches the
            // caller rather than the database log.
            DataTable dtPatHIS = objCon.GetDatatable(mSql);
            // If the company row is missing, the currency fields and VAL_DECIM_LIMIT keep whatever
            // values they already held.
            if (dtPatHIS != null)
            {
                if (dtPatHIS.Rows.Count > 0)
                {
                    CURRENCY_FORMAT = dtPatHIS.Rows[0]["CURRENCY_FORMAT"].ToString().Trim();
                    CURRENCY_DELIMIT = dtPatHIS.Rows[0]["CURRENCY_DELIMIT"].ToString().Trim();
                    // A blank VAL_DECIM_LIMIT leaves the field unchanged. A non-numeric value
                    // makes Convert.ToInt32 throw.
                    if (!string.IsNullOrEmpty(dtPatHIS.Rows[0]["VAL_DECIM_LIMIT"].ToString().Trim()))
                        VAL_DECIM_LIMIT = Convert.ToInt32(dtPatHIS.Rows[0]["VAL_DECIM_LIMIT"].ToString().Trim());
                    CurrFmt = dtPatHIS.Rows[0]["CURRENCY_FORMAT"].ToString().Trim();
                }
            }
            try
            {
                // For type "3", each row pairs a product line B with the product line L it links
                // to through LNK_STR_PROD_UID. L must have RECPT_ISSUE_IND 'L'. Quantity, landed
                // rate and basic rate come from L, and the PO/PR numbers are looked up from L's
                // STR_PROD_UID. B supplies STOREQTY, STORERATE and STOREVAL for the receiving
                // store.
                if (ddlType == "3")
                {
                    // The CROSS APPLY joins drop a row whenever their function returns no rows,
                    // and repeat it once for each row they do return. Only the LEFT joins leave
                    // missing lookups as NULL.
                    MPSql = "SELECT A.LNK_STR_TRN_UID AS STRTRNUID,B.LNK_STR_PROD_UID AS STRPRODUID,B.PROD_SNO,B.PROD_ID,  A.STORE_ID ,C.STORE_NM as STORENM,"
                         + "  L.DISP_SRNO  AS TRNNO,CASE ISNULL(b.VALUE_BASIS,'') WHEN 'Q' THEN 'QTY'  WHEN 'F' THEN 'FIXED'  END as Value,CONVERT (VARCHAR, A.STR_TRN_DT,103) AS TRNDT,"
                         + "  CONVERT (VARCHAR,A.STR_TRN_DT,103) AS STOCKDT,  H.STR_TRN_TY_NM AS TRNTYPENM,A.TRN_GS_CAT,H.SHRT_NM AS TRNTYPE, IIF(ISNULL(B.INP_ITEM_CAT,0)=0,B.PROD_ID,PC.PROD_CAT_NM) AS PRODIDPRODCATNM,"
                         + "  A.BILL_NO AS BILLNO,CONVERT (VARCHAR, a.bill_dt,103)  AS BILLDT,"
                         + "  CASE A.SUB_AC_TY_IND WHEN 'S' THEN R1.PARTY_NM WHEN 'I'  THEN  R2.STORE_NM END AS [FROM], SUB_AC_TY_IND,SUB_AC_NM ,B.UOM_ID,"
                         + "   L.RECPT_ISSUE_QTY,B.PROD_ID AS ITEM_ID,"
                         + "  CASE ISNULL(B.INP_ITEM_CAT,0) WHEN 0 THEN E.PROD_NM1+' '+(isnull (E.PROD_NM2,'' )) WHEN 2 THEN B.S_ITEM_NM END AS ITEMNAME,"
                         + "  CASE LEN(ISNULL(U.SHRT_NM,'')) WHEN 0 THEN B.UOM_ID ELSE U.SHRT_NM END UOM, B.OX_T, TX.TAX_AMT AS BILLAMT,"
                         + "  L. LAND_RATE_BASE AS LAND_RATE,B.LAND_VAL_BASE AS LAND_VALUE,L.AX_AMT AS BASICRATE, L.AX_AMT  AS BASICRATE,"
                         + "  MG.MAJ_GRP_NM, PG.PROD_GR_NM, SG.PROD_SUB_GR_NM,  "

                         + "  B.OX_AMT*ISNULL(CONV_RATE,0) AS DISCRATE,b.A_T*ISNULL(CONV_RATE,0) AS BASICAMT, B.OX_T*ISNULL(CONV_RATE,0) AS DISCAMT,"
                         + "KPO.PODISPNO AS PONO,KPO.PODT AS PODT,KPR.PRDISPNO AS PRNO,KPR.PRDT AS PRDT, "
                         + "  L.EXPIRY_DT AS EXPIRYDT,A.C_BY AS CREATE_BY,CONVERT (VARCHAR,A.UPDATE_DT,103) AS UPDATE_DT , CONVERT (VARCHAR(5),A.UPDATE_DT,108) AS CREATE_TM , "
                         + "  CONVERT (VARCHAR,A.C_DT,103) AS CREATE_DT ,B.REF_NO,CASE ISNULL(A.PUR_TYPE,0) WHEN 1 THEN 'Credit'  WHEN 2 THEN 'Cash'  END as PUR_TYPE , "
                         + "  C.STORE_NM AS CC_STORENM,B.RECPT_ISSUE_QTY AS STOREQTY,B.LAND_RATE_BASE AS STORERATE,B.LAND_VAL_BASE AS STOREVAL,U.VAL_DECIM_LIMIT as UMDECIMAL "
                         + "  FROM STR_TRN A  INNER JOIN STR_TRN_PROD B ON A.STR_TRN_UID=B.STR_TRN_UID   INNER  JOIN STR_STORE C ON C.COMPANY_ID=A.COMPANY_ID AND C.STORE_ID=A.STORE_ID    "
                         + " inner  JOIN STR_TRN_PROD L ON  L.STR_PROD_UID=B.LNK_STR_PROD_UID  AND L.RECPT_ISSUE_IND='L'   "
                         + " CROSS APPLY DBO.STR_FN_GET_GRNITEMPONOS_A(L.STR_PROD_UID)  KPO  "
                         + " CROSS APPLY DBO.STR_FN_GET_GRNITEMPRNOS_A(L.STR_PROD_UID)  KPR  "
                         + "  INNER JOIN STR_TRN_TYPE_V2 H ON H.COMPANY_ID=A.COMPANY_ID AND H.RECPT_ISSUE_IND=A.RECPT_ISSUE_IND AND H.STR_TRN_TY_ID=A.STR_TRN_TY_ID  "
                         + "  LEFT OUTER JOIN MST_UOM U ON U.UOM_ID=B.UOM_ID  "
                         + "  LEFT OUTER JOIN MST_PARTY R1 ON R1.COMPANY_ID=A.COMPANY_ID AND R1.PARTY_TY_ID=A.SUB_AC_TY_IND  AND R1.PARTY_ID=A.SUB_AC_CD   "
                         + "  LEFT OUTER JOIN STR_STORE R2 ON R2.COMPANY_ID=A.COMPANY_ID AND A.SUB_AC_TY_IND='I'  AND R2.STORE_ID=A.SUB_AC_CD   "
                         + "  LEFT OUTER JOIN MST_PROD E ON E.COMPANY_ID=A.COMPANY_ID AND E.PROD_ID=B.PROD_ID  "
                         + "  LEFT JOIN MST_PROD_GROUP PG ON PG.COMPANY_ID=e.COMPANY_ID AND PG.PROD_GR_ID=e.PROD_GR_ID  "
                         + "  LEFT OUTER JOIN MST_PROD_CATEGORY  PC ON  PC.COMPANY_ID=A.COMPANY_ID AND PC.PROD_CAT_ID=B.PROD_CAT_ID  "
                         + "  LEFT JOIN MST_PROD_SUBGROUP SG ON SG.COMPANY_ID=PG.COMPANY_ID AND  SG.PROD_GR_ID=PG.PROD_GR_ID AND SG.PROD_SUB_GR_ID=e.PROD_SUB_GR_ID "
                         + " LEFT JOIN AAMSTM0061 MG ON MG.COMPANY_ID=PG.COMPANY_ID AND MG.MAJ_GRP_ID=PG.MAJ_GRP_ID "
                         + " LEFT  JOIN AASTRT0045  TX ON  TX.TAX_ID='AMT' AND  TX.STR_TRN_UID=B.STR_TRN_UID  ";


                }
                else if (ddlType == "1" || ddlType == "2" || ddlType == "ALL")
                {


                    // For types "1", "2" and "ALL", rows come straight from the transaction's own
                    // product lines B, with PO/PR numbers looked up from B.STR_PROD_UID. This
                    // query selects STR_TRN_SNO and STR_TRN_UID, which the grouping loop below
                    // relies on. The extra CROSS APPLY on STR_FN_GRNTOPITEM_A also removes B rows
                    // for which that function returns nothing.
                    MPSql = " SELECT A.STORE_ID ,C.STORE_NM as STORENM,A.STR_TRN_SNO , A.STR_TRN_UID,A.DISP_SRNO  AS TRNNO,"
                         + "CASE ISNULL(b.VALUE_BASIS,'') WHEN 'Q' THEN 'QTY'  WHEN 'F' THEN 'FIXED'  END as Value,CONVERT (VARCHAR, A.STR_TRN_DT,103) AS TRNDT,"
                         + "  CONVERT (VARCHAR,A.STR_TRN_DT,103) AS STOCKDT,H.STR_TRN_TY_NM AS TRNTYPENM,A.TRN_GS_CAT,"
                         + "  H.SHRT_NM AS TRNTYPE,"
                         + "  A.BILL_NO AS BILLNO, IIF(ISNULL(B.INP_ITEM_CAT,0)=0,B.PROD_ID,PC.PROD_CAT_NM) AS PRODIDPRODCATNM, CONVERT (VARCHAR, a.bill_dt,103)  AS BILLDT,  "
                         + "CASE A.SUB_AC_TY_IND WHEN 'S' THEN R1.PARTY_NM WHEN 'I' THEN  R2.STORE_NM END AS [FROM],  SUB_AC_TY_IND,SUB_AC_NM , "
                         + " B.UOM_ID,B.RECPT_ISSUE_QTY, B.PROD_ID AS ITEM_ID,  CASE ISNULL(B.INP_ITEM_CAT,0) WHEN 0 THEN E.PROD_NM1+' '+(isnull (E.PROD_NM2,'' )) WHEN 2 THEN B.S_ITEM_NM END AS ITEMNAME,  "
                         + " CASE LEN(ISNULL(U.SHRT_NM,'')) WHEN 0 THEN B.UOM_ID ELSE U.SHRT_NM END UOM,b.OX_T, " +

                         " b. LAND_RATE_BASE AS LAND_RATE, " +
                         " B.LAND_VAL_BASE AS LAND_VALUE,B.AX_AMT  AS BASICRATE, TX.TAX_AMT AS BILLAMT,b.ax_amt*isnull(CONV_RATE,0) as BASICRATE, MG.MAJ_GRP_NM, PG.PROD_GR_NM, SG.PROD_SUB_GR_NM,  " +

                         " B.OX_AMT*ISNULL(CONV_RATE,0) AS DISCRATE,b.A_T*ISNULL(CONV_RATE,0) as  BASICAMT,B.OX_T*ISNULL(CONV_RATE,0) AS DISCAMT, B.EXPIRY_DT AS EXPIRYDT,A.C_BY AS CREATE_BY,"
                         + "CONVERT (VARCHAR,A.C_DT,103) AS CREATE_DT ,CONVERT (VARCHAR,A.UPDATE_DT,103) AS UPDATE_DT , CONVERT (VARCHAR(5),A.UPDATE_DT,108) AS CREATE_TM , "
                         + " B.REF_NO,CASE ISNULL(A.PUR_TYPE,0) WHEN 1 THEN 'CREDIT'  WHEN 2 THEN 'CASH'  END as PUR_TYPE,E.PROD_ID,B.PROD_SNO ,"

                         + "KPO.PODISPNO AS PONO,KPR.PRDISPNO AS PRNO,U.VAL_DECIM_LIMIT as UMDECIMAL "

                    + "  FROM STR_TRN A  INNER JOIN STR_TRN_PROD B ON A.STR_TRN_UID=B.STR_TRN_UID "
                    + " INNER JOIN STR_STORE C ON C.COMPANY_ID=A.COMPANY_ID AND C.STORE_ID=A.STORE_ID  "
                    + " CROSS APPLY DBO.STR_FN_GET_GRNITEMPONOS_A(B.STR_PROD_UID)  KPO "
                    + " CROSS APPLY DBO.STR_FN_GET_GRNITEMPRNOS_A(B.STR_PROD_UID)  KPR  "
                    + " CROSS APPLY STR_FN_GRNTOPITEM_A(b.STR_TRN_UID)  "
                    + " INNER JOIN STR_TRN_TYPE_V2 H ON H.COMPANY_ID=A.COMPANY_ID AND H.RECPT_ISSUE_IND=A.RECPT_ISSUE_IND AND H.STR_TRN_TY_ID=A.STR_TRN_TY_ID "
                    + " LEFT OUTER JOIN MST_UOM  U ON U.UOM_ID=B.UOM_ID "
                    + " LEFT OUTER JOIN MST_PARTY R1 ON R1.COMPANY_ID=A.COMPANY_ID AND R1.PARTY_TY_ID=A.SUB_AC_TY_IND  AND R1.PARTY_ID=A.SUB_AC_CD "
                    + " LEFT OUTER JOIN STR_STORE R2 ON R2.COMPANY_ID=A.COMPANY_ID AND A.SUB_AC_TY_IND='I'  AND R2.STORE_ID=A.SUB_AC_CD "
                    + " LEFT OUTER JOIN MST_PROD E ON E.COMPANY_ID=A.COMPANY_ID AND E.PROD_ID=B.PROD_ID " +

                    " LEFT JOIN MST_PROD_GROUP PG ON PG.COMPANY_ID=e.COMPANY_ID AND PG.PROD_GR_ID=e.PROD_GR_ID  " +
                    " LEFT JOIN MST_PROD_SUBGROUP SG ON SG.COMPANY_ID=PG.COMPANY_ID AND  SG.PROD_GR_ID=PG.PROD_GR_ID AND SG.PROD_SUB_GR_ID=e.PROD_SUB_GR_ID  " +


                    " LEFT OUTER JOIN MST_PROD_CATEGORY  PC ON  PC.COMPANY_ID=A.COMPANY_ID AND PC.PROD_CAT_ID=B.PROD_CAT_ID " +

                                             " LEFT JOIN AAMSTM0061 MG ON MG.COMPANY_ID=PG.COMPANY_ID AND MG.MAJ_GRP_ID=PG.MAJ_GRP_ID "

                                    + " LEFT  JOIN AASTRT0045  TX ON  TX.TAX_ID='AMT' AND  TX.STR_TRN_UID=B.STR_TRN_UID ";

                }
                // ddlStatus "1" selects status-1 transactions by TSDT. Any other value, including
                // "", selects status-5 transactions by STOCK_POST_DT. Both bounds are inclusive
                // string comparisons against the dates prepared above.
                if (ddlStatus == "1")
                {
                    MPSql = MPSql + "  WHERE A.COMPANY_ID='" + compId.Trim() + "' AND (A.STATUS=1 AND A.TSDT >='" + Fdate + "' AND A.TSDT <='" + TDate + "')";
                }
                else
                {
                    MPSql = MPSql + " WHERE A.COMPANY_ID='" + compId.Trim() + "' AND ( A.STATUS=5  AND A.STOCK_POST_DT >='" + Fdate + "' AND A.STOCK_POST_DT<='" + TDate + "')";
                }
                // Only "S" or "G" restricts TRN_GS_CAT; any other Basics value leaves both
                // categories in.
                if (Basics == "S")  // Stock wise(S) / Group wise(G)
                {
                    MPSql = MPSql + " AND A.TRN_GS_CAT='S' ";
                }
                else if (Basics == "G")
                {
                    MPSql = MPSql + " AND A.TRN_GS_CAT='G' ";
                }

                // ddlStoreCC is already a quoted list at this point, so it is placed inside IN
                // (...) without adding quotes.
                if (ddlStoreCC.Trim() != "")
                {
                    MPSql = MPSql + " AND C.STORE_ID IN (" + ddlStoreCC.Trim() + ")";
                }
                // A single store from the second store selector is applied unless the value is "",
                // "ALL" or "CR". The multi-select filter above can also apply, and the two combine
                // with AND.
                if (ddlStoreCCDDLL != "" && ddlStoreCCDDLL != "ALL" && ddlStoreCCDDLL != "CR")
                {
                    MPSql = MPSql + " AND C.STORE_ID  ='" + ddlStoreCCDDLL.Trim() + "'";
                }

                // PG, SG and MG are LEFT JOINed. An IN filter on them also removes rows whose
                // product has no matching group, because NULL never satisfies IN.
                if (ddlproductGroup != "")
                {
                    MPSql = MPSql + " AND  PG.PROD_GR_ID IN (" + ddlproductGroup.Trim() + ")";
                }
                if (ddlProductSubGroup != "")
                {
                    MPSql = MPSql + " AND  SG.PROD_SUB_GR_ID IN (" + ddlProductSubGroup.Trim() + ")";
                }
                if (ddlMajoreGroup != "")
                {
                    MPSql = MPSql + " AND  MG.MAJ_GRP_ID IN (" + ddlMajoreGroup.Trim() + ")";
                }

                if (ddlTranscationtype != "")
                {
                    MPSql = MPSql + "  AND  H.STR_TRN_TY_ID IN(" + ddlTranscationtype.Trim() + ")";
                }
                // Departments are not joined directly. The filter keeps product lines whose
                // COST_ID is a store of this company belonging to one of the chosen departments.
                if (ddlDepartment != "")
                {
                    MPSql = MPSql + "  AND b.COST_ID IN (SELECT STORE_ID FROM STR_STORE WHERE COMPANY_ID = '" + compId + "' AND DEPART_ID IN (" + ddlDepartment + "))";
                }
                if (ddlProductCategory != "")
                {
                    MPSql = MPSql + "  AND B.PROD_CAT_ID IN(" + ddlProductCategory.Trim() + ")";
                }
                // chkprod and DDLSupplier are single values compared with =. Their quotes were
                // doubled earlier, but they were not turned into lists.
                if (chkprod != "")
                {
                    MPSql = MPSql + " AND B.PROD_ID ='" + chkprod.Trim() + "'";
                }
                // R1 only joins when the party type equals SUB_AC_TY_IND, so a supplier filter
                // keeps only rows whose counterparty matched in MST_PARTY.
                if (DDLSupplier != "")
                {
                    MPSql = MPSql + " AND R1.PARTY_ID ='" + DDLSupplier.Trim() + "'";
                }

                //Purchase Type
                if (ddlPurchase == "1")
                {
                    // Only "1" or "2" adds a purchase-type filter. Other values, including "",
                    // leave both types in.
                    MPSql = MPSql + " AND A.PUR_TYPE ='" + ddlPurchase + "'";
                }
                if (ddlPurchase == "2")
                {
                    MPSql = MPSql + " AND A.PUR_TYPE ='" + ddlPurchase + "'";
                }
                //TRNFF from Store
                if (ddlTransferfromstore != "")
                {
                    // A.STORE_ID is the same column as C.STORE_ID through the inner join. This
                    // list therefore narrows the same store set as the store filters above.
                    MPSql = MPSql + " AND A.STORE_ID in  (" + ddlTransferfromstore + ")";

                }

                //Receipt/issue/TRSN Statement

                if (ddlType == "1")
                {
                    // Sets the RECPT_ISSUE_IND for each list type: "1" gives 'L', "2" gives 'R',
                    // "3" gives 'Q', and "ALL" gives both 'L' and 'R'.
                    MPSql = MPSql + " AND A.RECPT_ISSUE_IND IN('L') ";
                }
                if (ddlType == "2")
                {
                    MPSql = MPSql + " AND A.RECPT_ISSUE_IND IN('R') ";
                }
                if (ddlType == "3")
                {
                    MPSql = MPSql + " AND A.RECPT_ISSUE_IND IN('Q') ";
                }
                if (ddlType == "ALL")
                {
                    MPSql = MPSql + " AND A.RECPT_ISSUE_IND IN('L','R') ";
                }

                // ORDER BY is built from optional prefixes, each ending in a comma, followed by a
                // fixed key list for the type. For example, ddlSortBy "1", ddlIssueTRNType "2" and
                // ddlType "2" give ORDER BY A.BILL_DT, A.TSDT, A.STR_TRN_SNO, A.STR_TRN_UID,
                // B.PROD_SNO.
                MPSql = MPSql + " ORDER BY ";
                // BILL_DT, STOCK_POST_DT and TSDT are all transaction-header columns. Sorting by
                // them first still keeps one transaction's lines next to each other, which the
                // subtotal loop below needs.
                if (ddlSortBy == "1")  // Sort By
                {
                    MPSql = MPSql + " A.BILL_DT, ";
                }

                // Only "1" or "2" adds a date column; any other value goes straight to the type's
                // key columns.
                if (ddlIssueTRNType == "1")
                {
                    MPSql = MPSql + " A.STOCK_POST_DT,";
                }
                else if (ddlIssueTRNType == "2")
                {
                    MPSql = MPSql + " A.TSDT ,";
                }

                //Sort Order By 
                if (ddlType.Trim() == "3")
                {
                    // For type "3", the grouping key LNK_STR_TRN_UID appears in the sort, so rows
                    // linked to the same transaction tend to arrive together.
                    MPSql = MPSql + " L.STR_TRN_SNO,A.LNK_STR_TRN_UID,A.STR_TRN_SNO,B.PROD_SNO";
                }
                if (ddlType == "2")
                {
                    MPSql = MPSql + " A.STR_TRN_SNO,A.STR_TRN_UID,B.PROD_SNO";
                }
                // The key list ends every ORDER BY for types "1", "2", "3" and "ALL", so the comma
                // left by a prefix is always followed by a column.
                if (ddlType == "1" || ddlType == "ALL")
                {
                    MPSql = MPSql + "A.STR_TRN_SNO,A.STR_TRN_UID,B.PROD_SNO";
                }



                // Reads the company's non-reserved tax names, ordered by T_IND, then B_IND
                // descending, then COMPUTE_SEQ_NO descending.
                string taxsql = "SELECT TAX_NM FROM PO_TAX WHERE COMPANY_ID='" + compId.Trim() + "' AND RESERVE_IND IS NULL  ORDER BY ISNULL(T_IND\t,0), ISNULL(B_IND\t,0) DESC, COMPUTE_SEQ_NO desc";
                DataTable dtTaxhed = objCon.GetDatatable(taxsql);
                // Runs the composed report query. If it fails, execution moves to the catch below
                // and nothing is serialised.
                DataTable dtMAT_Rpt = objCon.GetDatatable(MPSql);
                // The output table takes its columns from the query result, so the column names
                // written in the loops below must match the aliases selected by the query for that
                // ddlType.
                dt = dtMAT_Rpt.Clone();
                dt.Columns.Add("TAX_1", typeof(string));
                dt.Columns.Add("TAX_2", typeof(string));
                dt.Columns.Add("TAX_3", typeof(string));
                // COMAPNYDEC carries the company decimal limit on rows. It is set on every total
                // row, and on detail rows only in the non-"3" loop.
                dt.Columns.Add("COMAPNYDEC");

                // drnew is reused. When a transaction ends, it first receives the "Total" row,
                // then a fresh row for the current detail line.
                DataRow drnew = null;

                // Landed value of the transaction currently being grouped. It is reset to 0 each
                // time a "Total" row is written.
                double LAND_VALUE_TOTALv = 0;

                string TRN_GS_CAT = "";

                // Despite its name, this holds the grouping key of the previous row, not a bill
                // number. The value "" marks that no row has been seen yet.
                string BILLNO = "";
                // BILLAMTTOT sums bill amounts for the current transaction and resets with each
                // "Total" row. BILLAMTGRANDTOT sums them across all transactions for the
                // "Gr.Total" row.
                double BILLAMTTOT = 0;
                double BILLAMTSUB = 0;
                double BILLAMTGRANDTOT = 0;

                // Worked example of the grouping. Keys U1, U1, U2 with land values 10, 20, 5 and
                // BILLAMT 100 on U1 and 50 on U2 produce these rows in order: U1 with header 10,
                // U1 without header 20, Total 30, U2 with header 5, Total 5, and Gr.Total 35 with
                // BILLAMT 150.
                if (ddlType == "3")
                {
                    foreach (DataRow dr in dtMAT_Rpt.Rows)
                    {
                        drnew = dt.NewRow();

                        // For type "3", rows are grouped on STRTRNUID, which is A.LNK_STR_TRN_UID,
                        // the transaction the lines are linked to.
                        TRN_GS_CAT = dr["STRTRNUID"].ToString().Trim();

                        // A key change after the first row closes the previous group. Its "Total"
                        // row is added before the current line, and the running transaction sums
                        // restart.
                        if (TRN_GS_CAT != BILLNO && BILLNO != "")
                        {
                            drnew["BILLNO"] = "Total";

                            // Total rows get 0 or "" in the key columns and only LAND_VALUE as an
                            // amount. The client can tell them apart by BILLNO being "Total" or
                            // "Gr.Total".
                            drnew["PROD_SNO"] = 0;
                            drnew["COMAPNYDEC"] = VAL_DECIM_LIMIT;
                            drnew["PROD_ID"] = "";
                            drnew["LAND_VALUE"] = LAND_VALUE_TOTALv;
                            drnew["STORE_ID"] = "";
                            drnew["ITEM_ID"] = "";
                            dt.Rows.Add(drnew);
                            drnew = dt.NewRow();
                            LAND_VALUE_TOTALv = 0;
                            BILLAMTTOT = 0;
                        }

                        // Header fields are copied only on the first line of each group, so later
                        // lines of the same transaction show blank headers in the grid. BILLAMT is
                        // read from that first line only, which counts each transaction's bill
                        // amount once.
                        if (BILLNO != TRN_GS_CAT)
                        {
                            drnew["TRNNO"] = dr["TRNNO"];
                            drnew["TRNDT"] = dr["TRNDT"];
                            drnew["STOCKDT"] = dr["STOCKDT"];
                            drnew["TRNTYPENM"] = dr["TRNTYPENM"];
                            drnew["TRNTYPE"] = dr["TRNTYPE"];
                            drnew["PUR_TYPE"] = dr["PUR_TYPE"];
                            drnew["BILLDT"] = dr["BILLDT"];
                            drnew["BILLAMT"] = dr["BILLAMT"];
                            drnew["FROM"] = dr["FROM"];
                            drnew["BILLNO"] = dr["BILLNO"];

                            BILLAMTSUB = dr["BILLAMT"] != null && dr["BILLAMT"].ToString().Trim() != "" ? Convert.ToDouble(dr["BILLAMT"].ToString().Trim()) : 0;
                            BILLAMTTOT = BILLAMTTOT + BILLAMTSUB;
                            BILLAMTGRANDTOT = BILLAMTGRANDTOT + BILLAMTSUB;
                        }
                        drnew["STRTRNUID"] = dr["STRTRNUID"].ToString().Trim();
                        drnew["STRPRODUID"] = dr["STRPRODUID"].ToString().Trim();
                        drnew["CC_STORENM"] = dr["CC_STORENM"].ToString().Trim();
                        drnew["STOREQTY"] = dr["STOREQTY"].ToString().Trim();
                        drnew["STORERATE"] = dr["STORERATE"].ToString().Trim();
                        drnew["STOREVAL"] = dr["STOREVAL"].ToString().Trim();

                        // A blank or DBNull PROD_SNO is stored as "0".
                        string PROD_SNO = Convert.ToString(dr["PROD_SNO"].ToString().Trim() != "" ? dr["PROD_SNO"] : "0");
                        if (PROD_SNO != "")
                            drnew["PROD_SNO"] = PROD_SNO;
                        drnew["PROD_ID"] = dr["PROD_ID"].ToString().Trim();
                        drnew["BASICRATE"] = dr["BASICRATE"];
                        drnew["BASICAMT"] = dr["BASICAMT"];
                        drnew["LAND_RATE"] = dr["LAND_RATE"];
                        drnew["LAND_VALUE"] = dr["LAND_VALUE"];
                        drnew["DISCRATE"] = dr["DISCRATE"];
                        drnew["DISCAMT"] = dr["DISCAMT"];
                        drnew["UMDECIMAL"] = dr["UMDECIMAL"];
                        drnew["STORENM"] = dr["STORENM"].ToString().Trim();
                        drnew["STORE_ID"] = dr["STORE_ID"];
                        drnew["TRN_GS_CAT"] = dr["TRN_GS_CAT"];
                        drnew["ITEM_ID"] = dr["ITEM_ID"];
                        drnew["SUB_AC_NM"] = dr["SUB_AC_NM"];
                        drnew["UOM_ID"] = dr["UOM_ID"];
                        drnew["RECPT_ISSUE_QTY"] = dr["RECPT_ISSUE_QTY"];
                        drnew["ITEMNAME"] = dr["ITEMNAME"].ToString().Trim();
                        drnew["Value"] = dr["Value"];
                        drnew["UOM"] = dr["UOM"].ToString().Trim();
                        drnew["CREATE_BY"] = dr["CREATE_BY"];
                        drnew["UPDATE_DT"] = dr["UPDATE_DT"];
                        drnew["CREATE_TM"] = dr["CREATE_TM"];
                        drnew["CREATE_DT"] = dr["CREATE_DT"].ToString().Trim();
                        drnew["REF_NO"] = dr["REF_NO"];
                        drnew["PONO"] = dr["PONO"];
                        drnew["PRNO"] = dr["PRNO"];
                        drnew["OX_T"] = dr["OX_T"];
                        drnew["PRODIDPRODCATNM"] = dr["PRODIDPRODCATNM"].ToString().Trim();
                        // LAND_VALUE feeds both the per-transaction and the grand landed totals,
                        // and a blank value adds 0.
                        double LAND_VALUE_SUB = (dr["LAND_VALUE"] != null && dr["LAND_VALUE"].ToString().Trim() != "") ? Convert.ToDouble(dr["LAND_VALUE"].ToString().Trim()) : 0;
                        double BASICAMT = (dr["BASICAMT"] != null && dr["BASICAMT"].ToString().Trim() != "") ? Convert.ToDouble(dr["BASICAMT"].ToString().Trim()) : 0;
                        gtotlandrate = gtotlandrate + LAND_VALUE_SUB;
                        LAND_VALUE_TOTALv = LAND_VALUE_TOTALv + LAND_VALUE_SUB;

                        dt.Rows.Add(drnew);
                        // The key is stored only after the row is added, so the next iteration
                        // compares against this row's transaction.
                        BILLNO = TRN_GS_CAT.Trim();

                    }
                    // With an empty result, no total rows are added and the JSON is an empty
                    // array. Otherwise the last group's "Total" row is written here, because the
                    // loop closes a group only when the next key appears.
                    if (dt.Rows.Count > 0)
                    {
                        drnew = dt.NewRow();
                        drnew["PROD_SNO"] = 0;
                        drnew["PROD_ID"] = "";
                        drnew["STORE_ID"] = "";
                        drnew["ITEM_ID"] = "";
                        drnew["BILLNO"] = "Total";
                        drnew["LAND_VALUE"] = LAND_VALUE_TOTALv;
                        drnew["COMAPNYDEC"] = VAL_DECIM_LIMIT;
                        dt.Rows.Add(drnew);
                        drnew = dt.NewRow();
                        drnew["PROD_SNO"] = 0;
                        drnew["COMAPNYDEC"] = VAL_DECIM_LIMIT;
                        drnew["PROD_ID"] = "";
                        drnew["STORE_ID"] = "";
                        drnew["ITEM_ID"] = "";
                        drnew["BILLNO"] = "Gr.Total";
                        drnew["LAND_VALUE"] = gtotlandrate;
                        // BILLAMT on the "Gr.Total" row stays empty when the summed bill amounts
                        // are 0.
                        if (BILLAMTGRANDTOT != 0)
                            drnew["BILLAMT"] = BILLAMTGRANDTOT;
                        dt.Rows.Add(drnew);
                    }
                }
                // Handles types "1", "2" and "ALL". Any other ddlType value besides "3" also runs
                // this loop over whatever the query returned.
                if (ddlType != "3")
                {


                    foreach (DataRow dr in dtMAT_Rpt.Rows)
                    {
                        drnew = dt.NewRow();
                        // Here the grouping key is the row's own STR_TRN_UID. The key is written
                        // back to each detail row so that its lines share that value.
                        TRN_GS_CAT = dr["STR_TRN_UID"].ToString().Trim();

                        if (TRN_GS_CAT != BILLNO && BILLNO != "")
                        {
                            drnew["BILLNO"] = "Total";
                            drnew["PROD_SNO"] = 0;
                            drnew["PROD_ID"] = "";
                            drnew["LAND_VALUE"] = LAND_VALUE_TOTALv;
                            drnew["COMAPNYDEC"] = VAL_DECIM_LIMIT;
                            // Total rows also zero STR_TRN_SNO and STR_TRN_UID, so they never
                            // carry a real transaction identifier.
                            drnew["STR_TRN_SNO"] = 0;
                            drnew["STR_TRN_UID"] = 0;
                            drnew["STORE_ID"] = "";
                            drnew["ITEM_ID"] = "";
                            dt.Rows.Add(drnew);
                            drnew = dt.NewRow();
                            LAND_VALUE_TOTALv = 0;
                            BILLAMTTOT = 0;
                        }
                        // PROD_SNO is set before the header check, unlike in the type "3" loop,
                        // but the resulting value is the same.
                        string PROD_SNO = Convert.ToString(dr["PROD_SNO"].ToString().Trim() != "" ? dr["PROD_SNO"] : "0");
                        if (PROD_SNO != "")
                            drnew["PROD_SNO"] = PROD_SNO;

                        // Copies header fields and counts BILLAMT only on the first line of the
                        // transaction, in the same way as the type "3" loop.
                        if (BILLNO != TRN_GS_CAT)
                        {


                            drnew["TRNNO"] = dr["TRNNO"];
                            drnew["TRNDT"] = dr["TRNDT"];
                            drnew["STOCKDT"] = dr["STOCKDT"];
                            drnew["TRNTYPENM"] = dr["TRNTYPENM"];
                            drnew["TRNTYPE"] = dr["TRNTYPE"];
                            drnew["PUR_TYPE"] = dr["PUR_TYPE"];
                            drnew["BILLDT"] = dr["BILLDT"];
                            drnew["BILLAMT"] = dr["BILLAMT"];
                            drnew["BILLNO"] = dr["BILLNO"];
                            drnew["FROM"] = dr["FROM"];
                            BILLAMTSUB = dr["BILLAMT"] != null && dr["BILLAMT"].ToString().Trim() != "" ? Convert.ToDouble(dr["BILLAMT"].ToString().Trim()) : 0;
                            BILLAMTTOT = BILLAMTTOT + BILLAMTSUB;
                            BILLAMTGRANDTOT = BILLAMTGRANDTOT + BILLAMTSUB;
                        }
                        // STR_TRN_SNO and STR_TRN_UID are copied on every line, unlike the header
                        // fields, so each detail row can be tied back to its transaction.
                        drnew["STR_TRN_UID"] = TRN_GS_CAT;
                        drnew["STR_TRN_SNO"] = dr["STR_TRN_SNO"];

                        drnew["PROD_ID"] = dr["PROD_ID"].ToString().Trim();
                        drnew["BASICRATE"] = dr["BASICRATE"];
                        drnew["BASICAMT"] = dr["BASICAMT"];
                        drnew["LAND_RATE"] = dr["LAND_RATE"];
                        drnew["LAND_VALUE"] = dr["LAND_VALUE"];
                        drnew["DISCRATE"] = dr["DISCRATE"];
                        drnew["DISCAMT"] = dr["DISCAMT"];
                        drnew["UMDECIMAL"] = dr["UMDECIMAL"];
                        drnew["STORENM"] = dr["STORENM"].ToString().Trim();
                        drnew["STORE_ID"] = dr["STORE_ID"];
                        drnew["TRN_GS_CAT"] = dr["TRN_GS_CAT"];

                        drnew["ITEM_ID"] = dr["ITEM_ID"];
                        drnew["SUB_AC_NM"] = dr["SUB_AC_NM"];
                        drnew["UOM_ID"] = dr["UOM_ID"];
                        drnew["RECPT_ISSUE_QTY"] = dr["RECPT_ISSUE_QTY"];
                        drnew["ITEMNAME"] = dr["ITEMNAME"].ToString().Trim();
                        drnew["Value"] = dr["Value"];
                        drnew["UOM"] = dr["UOM"].ToString().Trim();
                        drnew["CREATE_BY"] = dr["CREATE_BY"];
                        drnew["UPDATE_DT"] = dr["UPDATE_DT"];
                        drnew["CREATE_TM"] = dr["CREATE_TM"];
                        drnew["CREATE_DT"] = dr["CREATE_DT"].ToString().Trim();
                        drnew["REF_NO"] = dr["REF_NO"];
                        drnew["PONO"] = dr["PONO"];
                        drnew["PRNO"] = dr["PRNO"];
                        drnew["OX_T"] = dr["OX_T"];
                        drnew["PRODIDPRODCATNM"] = dr["PRODIDPRODCATNM"].ToString().Trim();
                        // In this loop every detail row also carries COMAPNYDEC, while in the type
                        // "3" loop only the total rows do.
                        drnew["COMAPNYDEC"] = VAL_DECIM_LIMIT;
                        double LAND_VALUE_SUB = (dr["LAND_VALUE"] != null && dr["LAND_VALUE"].ToString().Trim() != "") ? Convert.ToDouble(dr["LAND_VALUE"].ToString().Trim()) : 0;
                        double BASICAMT = (dr["BASICAMT"] != null && dr["BASICAMT"].ToString().Trim() != "") ? Convert.ToDouble(dr["BASICAMT"].ToString().Trim()) : 0;
                        gtotlandrate = gtotlandrate + LAND_VALUE_SUB;
                        LAND_VALUE_TOTALv = LAND_VALUE_TOTALv + LAND_VALUE_SUB;

                        dt.Rows.Add(drnew);
                        BILLNO = TRN_GS_CAT.Trim();

                    }
                    // Closes the last open transaction with its "Total" row, then appends
                    // "Gr.Total". The grand total holds the landed value summed across all rows
                    // and, when non-zero, the summed bill amounts.
                    if (dt.Rows.Count > 0)
                    {
                        drnew = dt.NewRow();
                        drnew["PROD_SNO"] = 0;
                        drnew["STR_TRN_SNO"] = 0;
                        drnew["PROD_ID"] = "";
                        drnew["STR_TRN_UID"] = 0;
                        drnew["STORE_ID"] = "";
                        drnew["ITEM_ID"] = "";
                        drnew["BILLNO"] = "Total";
                        drnew["LAND_VALUE"] = LAND_VALUE_TOTALv;
                        drnew["COMAPNYDEC"] = VAL_DECIM_LIMIT;
                        dt.Rows.Add(drnew);
                        drnew = dt.NewRow();
                        drnew["PROD_SNO"] = 0;
                        drnew["STR_TRN_SNO"] = 0;
                        drnew["PROD_ID"] = "";
                        drnew["STR_TRN_UID"] = 0;
                        drnew["COMAPNYDEC"] = VAL_DECIM_LIMIT;
                        drnew["STORE_ID"] = "";
                        drnew["ITEM_ID"] = "";
                        drnew["BILLNO"] = "Gr.Total";
                        drnew["LAND_VALUE"] = gtotlandrate;
                        // The grand bill amount counts each transaction's BILLAMT once, taken from
                        // its first line, not once per product line.
                        if (BILLAMTGRANDTOT != 0)
                            drnew["BILLAMT"] = BILLAMTGRANDTOT;
                        dt.Rows.Add(drnew);
                    }


                }
                // The table, including the subtotal rows, is serialised with Json.NET into the
                // class-level returnjson field.
                returnjson = JsonConvert.SerializeObject(dt);
            }
            catch (Exception ex)
            {

                // Only the exception message is logged, tagged with the company, the user, the
                // "INV2" module code and this method's full name. No rethrow follows.
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnRecepiteListGrid");
            }
            // On success this returns the grid JSON. After a logged exception, it returns
            // returnjson as it stood before the failure.
            return returnjson;

        }
    }
}
