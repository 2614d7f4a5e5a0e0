/*
 * Builds a stock-ledger summary report, grouped by product subgroup, and returns it as a JSON
 * string. Filter values come from the request Hashtable, and list-valued filters are rewritten
 * into quoted SQL IN lists. Three queries then run: opening stock per store and product joined to
 * the product masters, which supplies one candidate row each; transaction sums for the period; and
 * stock at a second date. The last two are looked up per candidate row by store and product to
 * work out receipts, issues, closing quantity and closing value. A second pass copies the kept
 * rows into the output table, adds a subtotal row at each change of subgroup name, and ends with a
 * last subtotal and a grand total before serializing.
 */
using System;
using System.Collections;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Transactions;
using CommonFunction;
namespace MP_RPT_API.Controllers
{
    public partial class MaterialReportController : ApiController
    {
        /// <summary>
        /// Doubles every single quote so a value can sit inside a quoted SQL literal, for example
        /// a'b becomes a''b; null is returned unchanged.
        /// </summary>
        private static string fnSqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Returns the report as serialized JSON, or on an exception logs it and returns whatever
        /// returnjson already held, because the catch does not assign it.
        /// </summary>
        private string fnStockLedgerSummarySubGroup(Hashtable Param)
        {
            // Each Param value is read the same way: a missing key gives "", otherwise the trimmed
            // string. Values that are spliced into SQL literals or IN lists also pass through
            // fnSqlText.
            string FrmDt = Param["FrmDate"] != null ? Param["FrmDate"].ToString().Trim():"";
            string ToDt = Param["ToDate"] != null ? Param["ToDate"].ToString().Trim():"";
            // lev and ddlRptType are read here but not used again in this method.
            string lev = Param["ddlLedgerValue"] != null ? Param["ddlLedgerValue"].ToString().Trim():"";
            string ddlstore = Param["ddlStoreCC"] != null ? fnSqlText(Param["ddlStoreCC"].ToString().Trim()):"";
            string ddlstore1 = Param["ddlStoreCC1"] != null ? fnSqlText(Param["ddlStoreCC1"].ToString().Trim()):"";
            string ddlRptType = Param["ddlReportType"] != null ? Param["ddlReportType"].ToString().Trim():"";
            string ddlCCStore = Param["ddlGroupCCStore"] != null ? fnSqlText(Param["ddlGroupCCStore"].ToString().Trim()):"";
            string ProdGrpId2 = Param["ddlMajoreGroup"] != null ? fnSqlText(Param["ddlMajoreGroup"].ToString().Trim()):"";
            string Prodgrpid = Param["ddlproductGroup"] != null ? fnSqlText(Param["ddlproductGroup"].ToString().Trim()):"";
            string ProdSubgrpid = Param["ddlProductSubGroup"] != null ? fnSqlText(Param["ddlProductSubGroup"].ToString().Trim()):"";
            // Prodid is compared with PR.PROD_ID and K1.PROD_ID as a single value, not split into
            // a list.
            string Prodid = Param["hddlchkprod_1"] != null ? fnSqlText(Param["hddlchkprod_1"].ToString().Trim()):"";
            string ddlGroupBy = Param["ddlGroupBy"] != null ? Param["ddlGroupBy"].ToString().Trim():"";
            // Reads the same ddlGroupBy key as the line above. This copy is the one tested later
            // to decide whether an ORDER BY is appended.
            string ddlGroupBy1 = Param["ddlGroupBy"] != null ? Param["ddlGroupBy"].ToString().Trim():"";
            string ddlSortBy = Param["ddlSortBy"] != null ? Param["ddlSortBy"].ToString().Trim():"";
            string parentCC = Param["ddlParentCostCenter"] != null ? fnSqlText(Param["ddlParentCostCenter"].ToString().Trim()):"";
            string TotalAmount = Param["TotalAmount"] != null ? Param["TotalAmount"].ToString().Trim():"";
            // Collapses the selections "2", "2,1" and "1,2" into "2". Later this value is the only
            // test that decides whether subtotal and grand-total rows get a label in CPRODNM.
            if (TotalAmount == "2" || TotalAmount == "2,1" || TotalAmount == "1,2")
            {
                TotalAmount = "2";
            }

            // xpstore and xpsrow are reused as scratch variables by the four list-quoting blocks
            // below.
            string[] xpstore; int xpsrow;
            // Turns a comma-separated store list into an SQL IN list body, for example S1,S2
            // becomes 'S1','S2'. Split always returns at least one element, so the loop runs
            // whenever the string is non-empty.
            if (ddlstore != "")
            {
                xpstore = ddlstore.Split(',');
                ddlstore = "";
                if (xpstore.Length > 0)
                {
                    for (xpsrow = 0; xpsrow < xpstore.Length; xpsrow++)
                    {
                        if (ddlstore == "") ddlstore = "'" + xpstore[xpsrow] + "'"; else ddlstore = ddlstore + ",'" + xpstore[xpsrow] + "'";
                    }
                }
            }
            // Same quoting for product group ids, used later in PG.PROD_GR_ID IN (...).
            if (Prodgrpid != "")
            {
                xpstore = Prodgrpid.Split(',');
                Prodgrpid = "";
                if (xpstore.Length > 0)
                {
                    for (xpsrow = 0; xpsrow < xpstore.Length; xpsrow++)
                    {
                        if (Prodgrpid == "") Prodgrpid = "'" + xpstore[xpsrow] + "'"; else Prodgrpid = Prodgrpid + ",'" + xpstore[xpsrow] + "'";
                    }
                }
            }
            // Subgroup ids are split on hyphens, not commas: 10-20 becomes '10','20' for
            // SG.PROD_SUB_GR_ID IN (...).
            if (ProdSubgrpid != "")
            {
                xpstore = ProdSubgrpid.Split('-');
                ProdSubgrpid = "";
                if (xpstore.Length > 0)
                {
                    for (xpsrow = 0; xpsrow < xpstore.Length; xpsrow++)
                    {
                        if (ProdSubgrpid == "") ProdSubgrpid = "'" + xpstore[xpsrow] + "'"; else ProdSubgrpid = ProdSubgrpid + ",'" + xpstore[xpsrow] + "'";
                    }
                }
            }
            // Major group ids are comma-separated like stores and groups and feed MG.MAJ_GRP_ID IN
            // (...).
            if (ProdGrpId2 != "")
            {
                xpstore = ProdGrpId2.Split(',');
                ProdGrpId2 = "";
                if (xpstore.Length > 0)
                {
                    for (xpsrow = 0; xpsrow < xpstore.Length; xpsrow++)
                    {
                        if (ProdGrpId2 == "") ProdGrpId2 = "'" + xpstore[xpsrow] + "'"; else ProdGrpId2 = ProdGrpId2 + ",'" + xpstore[xpsrow] + "'";
                    }
                }
            }

            DataRow mrow = null;
            string Qry2;
            string Qry3;
            // cvat, Cqty, Cval, Cavg and Currfmt are declared but not read in this method. cqty is
            // assigned per row but not read afterwards.
            double cvat;
            double Cqty;
            double Cval;
            double Cavg;
            double cqty;
            // dec holds the company's value decimal limit. It stays 0 when the company row is
            // missing or the column is blank, and is written into COMAPNYDEC on every row.
            int dec = 0;
            double CF = 0;
            string Currfmt = "";
            // This schema is replaced wholesale further down when dt3 is reassigned to a clone of
            // the query result.
            DataTable dt3 = new DataTable();
            dt3.Columns.Add("STORE_NM");
            dt3.Columns.Add("PROD_ID");
            dt3.Columns.Add("MAJ_GRP_NM");
            dt3.Columns.Add("PROD_SUB_GR_NM");
            dt3.Columns.Add("PROD_GR_NM");
            dt3.Columns.Add("CPRODNM");
            dt3.Columns.Add("CUOM");
            dt3.Columns.Add("SRATE");
            dt3.Columns.Add("SQTY");
            dt3.Columns.Add("CF");
            dt3.Columns.Add("STORE_ID");
            dt3.Columns.Add("SAVGRATE");
            dt3.Columns.Add("SVAL");
            dt3.Columns.Add("CRATE");
            dt3.Columns.Add("CQTY");
            dt3.Columns.Add("CVAL");
            dt3.Columns.Add("CLR");
            dt3.Columns.Add("DISP_SRNO");
            dt3.Columns.Add("TRN_QTY");
            dt3.Columns.Add("STR_TRN_DT");
            dt3.Columns.Add("PARTY_SHRT_NM");
            dt3.Columns.Add("TOTAL_RECP_QTY");
            dt3.Columns.Add("VAL_DECIM_LIMIT",typeof(Int64));
            string companyId = fnSqlText(compId);
            mSql = "";
            // The company's DEF_DT_FORMAT decides how the incoming dates are handled.
            mSql = "SELECT DEF_DT_FORMAT FROM MST_COMPANY WHERE COMPANY_ID='" + companyId.Trim() + "'";
            string dtdefformat = objCon.Getstringvalue(mSql);
            // When the company's format flag is "1", both dates pass through fnDATEFORMAT;
            // otherwise they go into the queries as typed. In either case they are quote-escaped.
            string FDate = fnSqlText(dtdefformat.Trim() == "1" ? fnDATEFORMAT(FrmDt) : FrmDt);
            string TDate = fnSqlText(dtdefformat.Trim() == "1" ? fnDATEFORMAT(ToDt) : ToDt);


            // Reads the currency and decimal settings for the company. The results go into
            // controller-level members, and in this method only dec is used afterwards.
            mSql = "SELECT CURRENCY_FORMAT,VAL_DECIM_LIMIT,CURRENCY_DELIMIT,CURRENCY_FORMAT FROM MST_COMPANY WHERE  COMPANY_ID IN('" + companyId + "')";
            DataTable tbul = objCon.GetDatatable(mSql);
            if (tbul != null)
            {
                if (tbul.Rows.Count > 0)
                {
                    CURRENCY_FORMAT = tbul.Rows[0]["CURRENCY_FORMAT"].ToString().Trim();
                    CURRENCY_DELIMIT = tbul.Rows[0]["CURRENCY_DELIMIT"].ToString().Trim();
                    // Convert.ToInt32 runs before the try block, so a non-numeric VAL_DECIM_LIMIT
                    // throws to the caller instead of reaching the logging catch.
                    if (!string.IsNullOrEmpty(tbul.Rows[0]["VAL_DECIM_LIMIT"].ToString().Trim()))
                        dec = Convert.ToInt32(tbul.Rows[0]["VAL_DECIM_LIMIT"].ToString().Trim());
                    CurrFmt = tbul.Rows[0]["CURRENCY_FORMAT"].ToString().Trim();
                }
            }
            try
            {

                // Opening-stock query: each company store is cross-applied to STR_FN_DTSTOCKINFO_B
                // at FDate. Every (store, product) row it returns becomes one candidate report
                // row.
                MPSql = " WITH CTE1  AS(SELECT K1.COMPANY_ID,K1.STORE_ID,A.STORE_NM,K1.PROD_ID,K1.SQTY,K1.SVAL,K1.SAVGRATE,K1.CQTY,K1.CVAL,K1.CAVGRATE " +
    " FROM  STR_STORE A CROSS APPLY STR_FN_DTSTOCKINFO_B('" + companyId.Trim() + "','" + FDate + "','0','1',A.STORE_ID,NULL,NULL)  K1 WHERE A.COMPANY_ID='" + companyId.Trim() + "'";
                // CF is 1 when the product's unit equals PR.ZB, otherwise the MST_UOM_ALTERNATIVE
                // factor, defaulting to 1 if none exists. SAVGRATE is multiplied by the factor,
                // while CQTY, CVAL and CAVGRATE are divided by it. Those expressions use
                // AU.CONV_FACTOR without ISNULL, so when the units differ and no alternative row
                // matches they come out NULL even though CF shows 1.
                MPSql = MPSql + " )SELECT CTE1.STORE_ID, MG.MAJ_GRP_NM, PG.PROD_GR_NM, SG.PROD_SUB_GR_NM, PR.PROD_ID, isnull(PR.PROD_NM1,'')+' ' +isnull(PR.PROD_NM2,'') AS CPRODNM, CTE1.STORE_NM, CTE1.SQTY,  CTE1.SVAL,  " +
"         IIF(ISNULL(UM.SHRT_NM,'')='',UM.UOM_ID,UM.SHRT_NM) AS CUOM,IIF(PR.PROD_UOM=PR.ZB , 1 , (isnull(AU.CONV_FACTOR,1))) CF,  CONVERT(NUMERIC(17,6), CTE1.SAVGRATE * IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR))  SAVGRATE, " +
"         CONVERT(NUMERIC(17,6),CTE1.CQTY	/IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR)) CQTY,	  CONVERT(NUMERIC(17,6),CTE1.CVAL /IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR)) CVAL	,	  " +
"         CONVERT(NUMERIC(17,6),CTE1.CAVGRATE /IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR)) CAVGRATE	,UM.VAL_DECIM_LIMIT " +
"         FROM CTE1 LEFT OUTER JOIN  MST_PROD PR ON PR.COMPANY_ID=CTE1.COMPANY_ID AND PR.PROD_ID=CTE1.PROD_ID  LEFT JOIN MST_PROD_GROUP PG ON PG.COMPANY_ID=PR.COMPANY_ID AND PG.PROD_GR_ID=PR.PROD_GR_ID  " +
"         LEFT JOIN MST_PROD_SUBGROUP SG ON SG.COMPANY_ID=PG.COMPANY_ID " +
           "AND  SG.PROD_GR_ID=PG.PROD_GR_ID AND SG.PROD_SUB_GR_ID=PR.PROD_SUB_GR_ID  LEFT JOIN AAMSTM0061 MG ON MG.COMPANY_ID=PG.COMPANY_ID AND MG.MAJ_GRP_ID=PG.MAJ_GRP_ID  " +
"         LEFT OUTER JOIN MST_UOM_ALTERNATIVE AU ON AU.COMPANY_ID=PR.COMPANY_ID AND AU.PROD_ID=PR.PROD_ID AND AU.FROM_UOM_ID=PR.PROD_UOM AND AU.TO_UOM_ID=PR.ZB  LEFT JOIN MST_UOM UM ON UM.UOM_ID=PR.PROD_UOM  " +
"         left JOIN STR_STORE C ON C.COMPANY_ID=CTE1.COMPANY_ID AND C.STORE_ID=CTE1.STORE_ID  WHERE  CTE1.COMPANY_ID='" + companyId.Trim() + "'";

                // The product, group, subgroup, major-group, cost-group, store-group and store
                // filters apply only to this driving query. Qry2 and Qry3 are only ever read by
                // store and product of a driving row, so their extra rows are never used.
                if (Prodid != "")
                {
                    MPSql = MPSql + " AND PR.PROD_ID='" + Prodid.Trim() + "'";
                }
                if (Prodgrpid != "")
                {
                    MPSql = MPSql + " AND  PG.PROD_GR_ID IN (" + Prodgrpid.Trim() + ")";
                }
                if (ProdSubgrpid != "")
                {
                    MPSql = MPSql + " AND  SG.PROD_SUB_GR_ID IN (" + ProdSubgrpid.Trim() + ")";
                }
                if (ProdGrpId2 != "")
                {
                    MPSql = MPSql + " AND  MG.MAJ_GRP_ID IN (" + ProdGrpId2.Trim() + ")";
                }
                // parentCC is wrapped in a single quoted literal, so it matches one COST_GR_ID
                // value, not a list.
                if (parentCC != "")
                {
                    MPSql = MPSql + " AND CTE1.STORE_ID in (SELECT STORE_ID FROM STR_STORE WHERE COMPANY_ID='" + companyId + "' AND COST_GR_ID IN ('" + parentCC + "'))";
                }
                if (ddlCCStore != "")
                {
                    MPSql = MPSql + " and CTE1.STORE_ID in (SELECT STORE_ID FROM AASTRM0042 WHERE COMPANY_ID='" + companyId + "' AND STR_GR_ID= '" + ddlCCStore + "') ";
                }
                // ddlstore is already a quoted list at this point, so it goes into the IN (...)
                // without further quoting.
                if (ddlstore.Trim() != "")
                {
                    MPSql = MPSql + "AND CTE1.STORE_ID IN (" + ddlstore.Trim() + ")";
                }

                // Stock query at TDate (third argument '999999'). Its SVAL and CVAL are read per
                // row later, but closing value is only computed when a matching row exists here.
                Qry3 = "  WITH CTE3  AS(SELECT K1.COMPANY_ID,K1.STORE_ID,A.STORE_NM,K1.PROD_ID,K1.SQTY,K1.SVAL,K1.SAVGRATE,K1.CQTY,K1.CVAL,K1.CAVGRATE " +
    " FROM  STR_STORE A CROSS APPLY STR_FN_DTSTOCKINFO_B('" + companyId.Trim() + "','" + TDate + "','999999',1,A.STORE_ID,NULL,NULL)  K1  WHERE 	A.COMPANY_ID='" + companyId.Trim() + "'";
                if (ddlstore.Trim() != "")
                {
                    Qry3 = Qry3 + " AND A.STORE_ID IN (" + ddlstore.Trim() + ")";
                }
                if (Prodid != "")
                {
                    Qry3 = Qry3 + " AND K1.PROD_ID='" + Prodid.Trim() + "'";
                }
                Qry3 = Qry3 + ") SELECT * FROM CTE3";


                // Period transaction sums between FDate and TDate per store, giving receipt,
                // return, transfer-in, issue, issue-return and transfer-out quantities and values
                // for each product.
                Qry2 = " WITH CTE2   AS(SELECT K1.COMPANY_ID,K1.STORE_ID,K1.PROD_ID " +
                ",K1.RQ,K1.RTQ,K1.SIQ,K1.IQ,K1.ITQ,K1.SOQ,  K1.RV	,K1.RTV	,K1.SIV	,K1.IV	,K1.ITV	,K1.SOV	" +
                 "FROM STR_STORE A CROSS APPLY  DBO.STR_FN_STRTRNSUM_B(A.COMPANY_ID,'" + FDate + "','" + TDate + "',A.STORE_ID,NULL,NULL)  K1  WHERE A.COMPANY_ID='" + companyId.Trim() + "'";
                if (ddlstore.Trim() != "")
                {
                    Qry2 += " AND A.STORE_ID IN (" + ddlstore.Trim() + ")";
                }
                Qry2 += ")SELECT * FROM CTE2 ";
                // When a single store is chosen in ddlStoreCC1, all three queries are rebuilt for
                // that one store. The ddlStoreCC list filter is not carried into the rebuilt
                // MPSql, and the other filters are re-applied in the order that follows.
                if (ddlstore1.Trim() != "")
                {
                    // Same SELECT and unit conversion as the first MPSql, but the store
                    // restriction sits inside the CTE as a single quoted store id.
                    MPSql = @" WITH CTE1  AS(SELECT K1.COMPANY_ID,K1.STORE_ID,A.STORE_NM,K1.PROD_ID,K1.SQTY,K1.SVAL,K1.SAVGRATE,K1.CQTY,K1.CVAL,K1.CAVGRATE " +
      " FROM  STR_STORE A CROSS APPLY STR_FN_DTSTOCKINFO_B('" + companyId.Trim() + "','" + FDate + "','0','1',A.STORE_ID,NULL,NULL)  K1 WHERE A.COMPANY_ID='" + companyId.Trim() + @"'   
        AND A.STORE_ID IN ('" + ddlstore1.Trim() + @"'))  SELECT CTE1.STORE_ID, MG.MAJ_GRP_NM, PG.PROD_GR_NM, SG.PROD_SUB_GR_NM, PR.PROD_ID, isnull(PR.PROD_NM1,'')+' ' +isnull(PR.PROD_NM2,'') AS CPRODNM, 
        CTE1.STORE_NM,CTE1. SQTY,  CTE1.SVAL,  
        IIF(ISNULL(UM.SHRT_NM,'')='',UM.UOM_ID,UM.SHRT_NM) AS CUOM,IIF(PR.PROD_UOM=PR.ZB , 1 ,(isnull(AU.CONV_FACTOR,1))) CF,  CONVERT(NUMERIC(17,6), CTE1.SAVGRATE * IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR))  SAVGRATE,CONVERT(NUMERIC(17,6),CTE1.CQTY	/IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR)) CQTY,	 CONVERT(NUMERIC(17,6),CTE1.CVAL /IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR)) CVAL	,	 CONVERT(NUMERIC(17,6),CTE1.CAVGRATE /IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR)) CAVGRATE,UM.VAL_DECIM_LIMIT	
         FROM CTE1 LEFT OUTER JOIN  MST_PROD PR ON PR.COMPANY_ID=CTE1.COMPANY_ID 
         AND PR.PROD_ID=CTE1.PROD_ID  LEFT JOIN MST_PROD_GROUP PG ON PG.COMPANY_ID=PR.COMPANY_ID AND PG.PROD_GR_ID=PR.PROD_GR_ID  
         LEFT JOIN MST_PROD_SUBGROUP SG 
         ON SG.COMPANY_ID=PG.COMPANY_ID 
         AND  SG.PROD_GR_ID=PG.PROD_GR_ID 
         AND SG.PROD_SUB_GR_ID=PR.PROD_SUB_GR_ID  
         LEFT JOIN AAMSTM0061 MG ON MG.COMPANY_ID=PG.COMPANY_ID AND MG.MAJ_GRP_ID=PG.MAJ_GRP_ID  
          LEFT OUTER JOIN MST_UOM_ALTERNATIVE AU ON AU.COMPANY_ID=PR.COMPANY_ID AND AU.PROD_ID=PR.PROD_ID AND AU.FROM_UOM_ID=PR.PROD_UOM AND AU.TO_UOM_ID=PR.ZB  
          LEFT JOIN MST_UOM UM ON UM.UOM_ID=PR.PROD_UOM   left JOIN STR_STORE C ON C.COMPANY_ID=CTE1.COMPANY_ID AND C.STORE_ID=CTE1.STORE_ID 
          WHERE  CTE1.COMPANY_ID='" + companyId.Trim() + "' ";


                    // In this branch Qry3 is cross-applied at FDate rather than TDate.
                    Qry3 = " WITH CTE3  AS(SELECT K1.COMPANY_ID,K1.STORE_ID,A.STORE_NM,K1.PROD_ID" +
",K1.SQTY,K1.SVAL,K1.SAVGRATE,K1.CQTY,K1.CVAL,K1.CAVGRATE  FROM  STR_STORE A CROSS APPLY STR_FN_DTSTOCKINFO_B('" + companyId.Trim() + "','" + FDate + "','999999',1,A.STORE_ID,NULL,NULL)  K1  WHERE 	A.COMPANY_ID='" + companyId.Trim() + "'";
                    if (ddlstore1 != "")
                    {
                        Qry3 = Qry3 + " AND A.STORE_ID IN ('" + ddlstore1.Trim() + "')";
                    }

                    // Qry2 is left open here, and its closing ")SELECT * FROM CTE2" is appended
                    // only after the MPSql filters below.
                    Qry2 = " WITH CTE2   AS(SELECT K1.COMPANY_ID,K1.STORE_ID,K1.PROD_ID " +
               ",K1.RQ,K1.RTQ,K1.SIQ,K1.IQ,K1.ITQ,K1.SOQ,  K1.RV	,K1.RTV	,K1.SIV	,K1.IV	,K1.ITV	,K1.SOV	" +
" FROM STR_STORE A CROSS APPLY  DBO.STR_FN_STRTRNSUM_B(A.COMPANY_ID,'" + FDate + "','" + TDate + "',A.STORE_ID,NULL,NULL)  K1  WHERE 	A.COMPANY_ID='" + companyId.Trim() + "' ";
                    if (ddlstore1 != "")
                    {
                        Qry2 = Qry2 + " AND A.STORE_ID IN ('" + ddlstore1.Trim() + "')";
                    }
                    if (Prodid != "")
                    {
                        Qry3 = Qry3 + " AND K1.PROD_ID='" + Prodid.Trim() + "'";
                    }
                    Qry3 = Qry3 + " )SELECT * FROM CTE3";
                    if (Prodgrpid != "")
                    {
                        MPSql = MPSql + " AND  PG.PROD_GR_ID IN (" + Prodgrpid.Trim() + ")";
                    }
                    if (ProdSubgrpid != "")
                    {
                        MPSql = MPSql + " AND  SG.PROD_SUB_GR_ID IN (" + ProdSubgrpid.Trim() + ")";
                    }
                    if (ProdGrpId2 != "")
                    {
                        MPSql = MPSql + " AND  MG.MAJ_GRP_ID IN (" + ProdGrpId2.Trim() + ")";
                    }
                    if (parentCC != "")
                    {
                        MPSql = MPSql + " AND CTE1.STORE_ID in (SELECT STORE_ID FROM STR_STORE WHERE COMPANY_ID='" + companyId + "' AND COST_GR_ID IN ('" + parentCC + "'))";
                    }
                    if (ddlCCStore != "")
                    {
                        MPSql = MPSql + " and CTE1.STORE_ID in (SELECT STORE_ID FROM AASTRM0042 WHERE COMPANY_ID='" + companyId + "' AND STR_GR_ID= '" + ddlCCStore + "') ";
                    }

                    // Product filter for the single-store branch. It is applied last, after the
                    // group and store-group filters.
                    if (Prodid != "")
                    {
                        MPSql = MPSql + " and pr.PROD_ID='" + Prodid.Trim() + "'";
                    }

                    Qry2 = Qry2 + " )SELECT * FROM CTE2";
                }
                // An ORDER BY is added only for group-by option "4". Sort "2" orders by group,
                // subgroup, product name and store; sort "1" uses product id in place of name.
                if (ddlGroupBy1 == "4")
                {
                    MPSql = MPSql + " ORDER BY";
                    // The subtotal pass further down starts a new group whenever PROD_SUB_GR_NM
                    // differs from the previous row, so subgroup totals are contiguous only when
                    // the rows arrive ordered by subgroup.
                    if (ddlSortBy == "2")
                    {
                        MPSql = MPSql + "  PG.PROD_GR_NM,SG.PROD_SUB_GR_NM,CPRODNM,CTE1.STORE_NM";
                    }
                    if (ddlSortBy == "1")
                    {
                        MPSql = MPSql + " PG.PROD_GR_NM,SG.PROD_SUB_GR_NM, PR.PROD_ID,CTE1.STORE_NM";
                    }
                }
                // All three queries run before any row is processed. If a call returns null, the
                // next dereference throws and control goes to the catch.
                DataTable dt1 = objCon.GetDatatable(MPSql);
                DataTable dt2 = objCon.GetDatatable(Qry2);
                DataTable dt3t = objCon.GetDatatable(Qry3);
                // dt3 takes dt1's column names and types with no rows, so the numeric columns keep
                // the database types when values are assigned below.
                dt3 = dt1.Clone();
                double RvValue = 0;
                string Prodgrup = "";
                double iQty = 0;
                double iVal = 0;
                double iRate = 0;
                int RQCommonCount = 0;
                int RTQCommonCount = 0;
                int SIQCommonCount = 0;
                double iOBVal = 0;
                int CvalCommonCount = 0;
                int detailCount = 0;
                double RTV = 0;
                // OBStore holds the subgroup name of the previous output row and drives the
                // subtotal breaks in the second pass.
                string OBStore = "";

                // The totalIssues, totalReceipts and Balance families are declared but never
                // updated.
                double totalIssues = 0.0;
                double totalIssuesSum = 0.0;
                double totalIssuesStore = 0;

                double totalReceipts = 0.0;
                double totalReceiptsSum = 0.0;
                double totalReceiptsStore = 0;

                double Balance = 0.0;
                double BalanceSum = 0.0;
                double BalanceStore = 0;

                double OBQty = 0;
                double OBRVal = 0;
                double OBVal = 0;
                double RVal = 0;
                double RTV1 = 0;
                double SIV = 0;
                double ITV = 0;
                double SOV = 0;

                double RQ = 0;
                double RTQ = 0;
                double SIQ = 0;
                double TOTAL_RECP_QTY = 0;
                double IQ = 0;
                double ITQ = 0;
                double SOQ = 0;
                double TOTALISSUED = 0;
                double RecV = 0;
                double RecRTV = 0;
                double IssPRV = 0;
                double TOTALRECEIPTS = 0;
                double IV = 0;
                double ITV1 = 0;
                double SOV1 = 0;

                double TOTAL = 0;
                double C_QTY = 0;
                string bom = "";
                double C_VAL = 0;

                // dt4 only gets columns and rows when dt1 has rows. An empty result therefore
                // serializes an empty table.
                DataTable dt4 = new DataTable();
                if (dt1.Rows.Count > 0)
                {
                    // These extra columns hold per-row movement figures and derived totals that
                    // the query result does not have. COMAPNYDEC receives the company decimal
                    // limit.
                    dt3.Columns.Add("CLR");
                    dt3.Columns.Add("RQ");
                    dt3.Columns.Add("RTQ");
                    dt3.Columns.Add("SIQ");
                    dt3.Columns.Add("IQ");
                    dt3.Columns.Add("ITQ");
                    dt3.Columns.Add("SOQ");
                    dt3.Columns.Add("RV");
                    dt3.Columns.Add("RTV");
                    dt3.Columns.Add("SIV");
                    dt3.Columns.Add("IV");
                    dt3.Columns.Add("ITV");
                    dt3.Columns.Add("SOV");
                    dt3.Columns.Add("C_QTY");
                    dt3.Columns.Add("C_VAL");
                    dt3.Columns.Add("TOTAL_RECP_QTY");
                    dt3.Columns.Add("TOTALISSUED");
                    dt3.Columns.Add("TOTALRECEIPTS");
                    dt3.Columns.Add("TOTAL");
                    dt3.Columns.Add("COMAPNYDEC");

                    string val = "";




                    if (dt1.Rows.Count > 0)
                    {
                        for (int i = 0; i < dt1.Rows.Count; i++)
                        {
                            // Every per-row figure is reset here. A product without a match in dt2
                            // or dt3t must show zeros, not the previous row's values.
                            RQCommonCount = 0;
                            RTQCommonCount = 0;
                            SIQCommonCount = 0;
                            CvalCommonCount = 0;
                            detailCount = 0;
                            RvValue = 0;
                            iQty = 0;
                            iVal = 0;
                            iRate = 0;
                            RQ = 0;
                            RTQ = 0;
                            SIQ = 0;
                            IQ = 0;
                            ITQ = 0;
                            SOQ = 0;
                            RecV = 0;
                            RecRTV = 0;
                            SIV = 0;
                            IV = 0;
                            ITV1 = 0;
                            SOV1 = 0;
                            TOTAL = 0;
                            OBVal = 0;
                            OBRVal = 0;
                            iOBVal = 0;
                            RVal = 0;
                            RTV = 0;
                            OBQty = 0;
                            IssPRV = 0;
                            C_QTY = 0;
                            C_VAL = 0;
                            TOTAL_RECP_QTY = 0;
                            cqty = 0;
                            TOTALRECEIPTS = 0;
                            TOTALISSUED = 0;

                            // Prodgrup, val and bom are captured per row, but only val is reused,
                            // and it is overwritten before the second pass reads it.
                            Prodgrup = dt1.Rows[i]["PROD_GR_NM"].ToString().Trim();
                            val = dt1.Rows[i]["PROD_SUB_GR_NM"].ToString().Trim();
                            bom = dt1.Rows[i]["MAJ_GRP_NM"].ToString().Trim();
                            mrow = dt3.NewRow();
                            mrow["MAJ_GRP_NM"] = dt1.Rows[i]["MAJ_GRP_NM"].ToString().Trim();
                            mrow["PROD_GR_NM"] = dt1.Rows[i]["PROD_GR_NM"].ToString().Trim();
                            mrow["PROD_SUB_GR_NM"] = dt1.Rows[i]["PROD_SUB_GR_NM"].ToString().Trim();
                            mrow["PROD_ID"] = dt1.Rows[i]["PROD_ID"].ToString().Trim();
                            mrow["CPRODNM"] = dt1.Rows[i]["CPRODNM"].ToString().Trim();
                            // A blank SQTY is treated as 0 before conversion.
                            OBQty = Convert.ToDouble(dt1.Rows[i]["SQTY"].ToString().Trim() != "" ? dt1.Rows[i]["SQTY"] : 0.ToString());
                            iOBVal = Convert.ToDouble(dt1.Rows[i]["SVAL"].ToString());
                            mrow["CF"] = dt1.Rows[i]["CF"];
                            mrow["STORE_ID"] = dt1.Rows[i]["STORE_ID"].ToString().Trim();
                            mrow["STORE_NM"] = dt1.Rows[i]["STORE_NM"].ToString().Trim();
                            mrow["CUOM"] = dt1.Rows[i]["CUOM"].ToString().Trim();
                            mrow["SAVGRATE"] = dt1.Rows[i]["SAVGRATE"];
                            mrow["VAL_DECIM_LIMIT"] = dt1.Rows[i]["VAL_DECIM_LIMIT"];
                            mrow["COMAPNYDEC"] = dec;
                            // Quantities from this point on are divided by CF. For example, SQTY
                            // 120 with CF 12 gives an opening quantity of 10, while values are
                            // left unscaled.
                            CF = Convert.ToDouble(dt1.Rows[i]["CF"].ToString());
                            cqty = Convert.ToDouble(dt1.Rows[i]["CQTY"].ToString() != "" ? dt1.Rows[i]["CQTY"] : 0.ToString()) / CF;
                            OBQty = OBQty / CF;
                            // Zero figures are never written, so those cells stay DBNull and
                            // appear blank in the output.
                            if (OBQty != 0) mrow["SQTY"] = OBQty;
                            if (iOBVal != 0) mrow["SVAL"] = iOBVal;
                            // Finds this store and product among the period sums. Only the first
                            // match (index 0) is used, and an id containing a quote would break
                            // the filter expression.
                            DataRow[] dr = dt2.Select(" STORE_ID = '" + dt1.Rows[i]["STORE_ID"].ToString().Trim() + "' and PROD_ID ='" + dt1.Rows[i]["PROD_ID"].ToString().Trim() + "'");
                            RQCommonCount = 0;
                            if (dr.Count() > 0)
                            {
                                // Each field defaults to 0 when blank. Quantity fields are divided
                                // by CF; value fields such as RV, RTV and SIV are not.
                                RQ = Convert.ToDouble(dr[RQCommonCount]["RQ"].ToString().Trim() != "" ? dr[RQCommonCount]["RQ"] : 0.ToString()) / CF;
                                RTQ = Convert.ToDouble(dr[RQCommonCount]["RTQ"].ToString().Trim() != "" ? dr[RQCommonCount]["RTQ"] : 0.ToString()) / CF;
                                SIQ = Convert.ToDouble(dr[RQCommonCount]["SIQ"].ToString().Trim() != "" ? dr[RQCommonCount]["SIQ"] : 0.ToString()) / CF;
                                IQ = Convert.ToDouble(dr[RQCommonCount]["IQ"].ToString().Trim() != "" ? dr[RQCommonCount]["IQ"] : 0.ToString()) / CF;
                                ITQ = Convert.ToDouble(dr[RQCommonCount]["ITQ"].ToString().Trim() != "" ? dr[RQCommonCount]["ITQ"] : 0.ToString()) / CF;
                                RecV = Convert.ToDouble(dr[RQCommonCount]["RV"].ToString().Trim() != "" ? dr[RQCommonCount]["RV"] : 0.ToString());
                                RecRTV = Convert.ToDouble(dr[RQCommonCount]["RTV"].ToString().Trim() != "" ? dr[RQCommonCount]["RTV"] : 0.ToString());
                                SIV = Convert.ToDouble(dr[RQCommonCount]["SIV"].ToString().Trim() != "" ? dr[RQCommonCount]["SIV"] : 0.ToString());
                                IV = Convert.ToDouble(dr[RQCommonCount]["IV"].ToString().Trim() != "" ? dr[RQCommonCount]["IV"] : 0.ToString());
                                ITV1 = Convert.ToDouble(dr[RQCommonCount]["ITV"].ToString().Trim() != "" ? dr[RQCommonCount]["ITV"] : 0.ToString());
                                SOV1 = Convert.ToDouble(dr[RQCommonCount]["SOV"].ToString().Trim() != "" ? dr[RQCommonCount]["SOV"] : 0.ToString());
                                SOQ = Convert.ToDouble(dr[RQCommonCount]["SOQ"].ToString().Trim() != "" ? dr[RQCommonCount]["SOQ"] : 0.ToString()) / CF;
                                if (RQ != 0) mrow["RQ"] = RQ;
                                if (RTQ != 0) mrow["RTQ"] = RTQ;
                                if (SIQ != 0) mrow["SIQ"] = SIQ;
                                // Net receipt quantity = receipts - returns + transfers in. For
                                // example, RQ 50, RTQ 5 and SIQ 10 give 55.
                                TOTAL_RECP_QTY = (RQ - RTQ) + SIQ;
                                if (TOTAL_RECP_QTY != 0) mrow["TOTAL_RECP_QTY"] = TOTAL_RECP_QTY;
                                if (IQ != 0) mrow["IQ"] = IQ;
                                if (ITQ != 0) mrow["ITQ"] = ITQ;
                                if (SOQ != 0) mrow["SOQ"] = SOQ;
                                // Net issue quantity = issues - issue returns + transfers out. For
                                // example, IQ 80, ITQ 10 and SOQ 0 give 70.
                                TOTALISSUED = (IQ - ITQ) + SOQ;
                                if (TOTALISSUED != 0) mrow["TOTALISSUED"] = TOTALISSUED;
                                if (RecV != 0) mrow["RV"] = RecV;
                                if (RecRTV != 0) mrow["RTV"] = RecRTV;
                                if (SIV != 0) mrow["SIV"] = SIV;
                                // Receipt value follows the same pattern with RV, RTV and SIV.
                                TOTALRECEIPTS = (RecV - RecRTV) + SIV;
                                if (TOTALRECEIPTS != 0) mrow["TOTALRECEIPTS"] = TOTALRECEIPTS;
                                if (IV != 0) mrow["IV"] = IV;
                                if (ITV1 != 0) mrow["ITV"] = ITV1;
                                if (SOV1 != 0) mrow["SOV"] = SOV1;
                                // Issue value is IV - ITV + SOV.
                                TOTAL = (IV - ITV1) + SOV1;
                                if (TOTAL != 0) mrow["TOTAL"] = TOTAL;
                                RQCommonCount++;
                            }

                            // Closing quantity = opening + net receipts - net issues, made
                            // positive. For example, 10 + 55 - 70 = -5 is stored as 5, so the sign
                            // is lost.
                            C_QTY = Math.Abs(OBQty + TOTAL_RECP_QTY - TOTALISSUED);
                            if (C_QTY != 0) mrow["C_QTY"] = C_QTY;

                            // The closing-value step runs only when the stock query has a row for
                            // this store and product. Without one, C_VAL stays 0 and the cell
                            // stays blank.
                            DataRow[] dr1 = dt3t.Select(" STORE_ID = '" + dt1.Rows[i]["STORE_ID"].ToString().Trim() + "' and PROD_ID ='" + dt1.Rows[i]["PROD_ID"].ToString().Trim() + "'");
                            RQCommonCount = 0;
                            if (dr1.Count() > 0)
                            {
                                OBRVal = Convert.ToDouble(dr1[RQCommonCount]["CVAL"].ToString().Trim() != "" ? dr1[RQCommonCount]["CVAL"] : 0.ToString());
                                OBVal = Convert.ToDouble(dr1[RQCommonCount]["SVAL"].ToString().Trim() != "" ? dr1[RQCommonCount]["SVAL"] : 0.ToString());
                                // Closing value is computed from opening value, receipts value and
                                // issue value, not from CVAL. For example, 1000 + 500 - 300 gives
                                // 1200; OBRVal and OBVal are read but not used.
                                C_VAL = iOBVal + TOTALRECEIPTS - TOTAL;
                                if (C_VAL != 0) mrow["C_VAL"] = C_VAL;
                                RQCommonCount++;
                            }
                            // Adds every opening, movement and closing figure of the row. A row is
                            // kept only when the sum is non-zero, which drops products with no
                            // stock and no movement.
                            RvValue = C_VAL + TOTAL + TOTALRECEIPTS + TOTALISSUED + TOTAL_RECP_QTY + SIV + RecRTV + RecV + SOQ + ITQ + IQ + SIQ + RTQ + RQ + OBQty + iOBVal;
                            if (RvValue != 0) dt3.Rows.Add(mrow);
                        }
                        // Second pass: running subgroup totals (plain names) reset at each
                        // subgroup change, while the names ending in 1 accumulate over the whole
                        // report for the grand total.
                        mrow = null;
                        double TSVAL = 0;
                        double TSVAL1 = 0;
                        double TC_VAL = 0;
                        double TC_VAL1 = 0;
                        double TTOTAL = 0;
                        double TTOTAL1 = 0;
                        double TTOTALRECEIPTS = 0;
                        double TTOTALRECEIPTS1 = 0;
                        double TRV = 0;
                        double TRTV = 0;
                        double TSIV = 0;
                        double TIV = 0;
                        double TITV = 0;
                        double TSOV = 0;
                        double TRV1 = 0;
                        double TRTV1 = 0;
                        double TSIV1 = 0;
                        double TIV1 = 0;
                        double TITV1 = 0;
                        double TSOV1 = 0;

                        // dt4 is the output shape. Its columns are added without a type, so every
                        // value is stored as a string.
                        dt4.Columns.Add("SVAL");
                        dt4.Columns.Add("RQ");
                        dt4.Columns.Add("RTQ");
                        dt4.Columns.Add("SIQ");
                        dt4.Columns.Add("IQ");
                        dt4.Columns.Add("ITQ");
                        dt4.Columns.Add("SOQ");
                        dt4.Columns.Add("RV");
                        dt4.Columns.Add("RTV");
                        dt4.Columns.Add("SIV");
                        dt4.Columns.Add("IV");
                        dt4.Columns.Add("ITV");
                        dt4.Columns.Add("SOV");
                        dt4.Columns.Add("C_QTY");
                        dt4.Columns.Add("C_VAL");
                        dt4.Columns.Add("TOTAL_RECP_QTY");
                        dt4.Columns.Add("TOTALISSUED");
                        dt4.Columns.Add("TOTALRECEIPTS");
                        dt4.Columns.Add("TOTAL");
                        dt4.Columns.Add("STORE_NM");
                        dt4.Columns.Add("PROD_ID");
                        dt4.Columns.Add("MAJ_GRP_NM");
                        dt4.Columns.Add("PROD_SUB_GR_NM");
                        dt4.Columns.Add("PROD_GR_NM");
                        dt4.Columns.Add("CPRODNM");
                        dt4.Columns.Add("CUOM");
                        dt4.Columns.Add("SRATE");
                        dt4.Columns.Add("SQTY");
                        dt4.Columns.Add("CF");
                        dt4.Columns.Add("STORE_ID");
                        dt4.Columns.Add("SAVGRATE");
                        dt4.Columns.Add("COMAPNYDEC");
                        dt4.Columns.Add("VAL_DECIM_LIMIT");
                        dt4.Columns.Add("BUOM");
                          // dt3 rows are read in the order they were added, which is dt1's order.
                          foreach (DataRow gsort in dt3.Rows)
                        {
                            val = gsort["PROD_SUB_GR_NM"].ToString().Trim();

                            mrow = dt4.NewRow();

                            // The first row never triggers a break because OBStore starts empty.
                            // On a change of subgroup, a subtotal row carrying only the value
                            // totals is emitted first, and the subgroup totals are reset.
                            if (OBStore != val && OBStore != "")
                            {
                                if (TSVAL != 0) mrow["SVAL"] = TSVAL;
                                if (TC_VAL != 0) mrow["C_VAL"] = TC_VAL;
                                if (TTOTAL != 0) mrow["TOTAL"] = TTOTAL;
                                if (TTOTALRECEIPTS != 0) mrow["TOTALRECEIPTS"] = TTOTALRECEIPTS;
                                if (TRV != 0) mrow["RV"] = TRV;
                                if (TRTV != 0) mrow["RTV"] = TRTV;
                                if (TSIV != 0) mrow["SIV"] = TSIV;
                                if (TIV != 0) mrow["IV"] = TIV;
                                if (TITV != 0) mrow["ITV"] = TITV;
                                if (TSOV != 0) mrow["SOV"] = TSOV;
                                mrow["COMAPNYDEC"] = dec;
                                // The subtotal row is labelled "Total" only when TotalAmount is
                                // "2"; otherwise its CPRODNM stays blank.
                                if (TotalAmount == "2")
                                    mrow["CPRODNM"] = "Total";
                                dt4.Rows.Add(mrow);
                                // A fresh row is needed because the previous one has just been
                                // added as the subtotal.
                                mrow = dt4.NewRow();
                                TC_VAL = 0;
                                TTOTAL = 0;
                                TTOTALRECEIPTS = 0;
                                TSVAL = 0;
                                TITV = 0;
                                TSIV = 0;
                                TRTV = 0;
                                TRV = 0;
                                TSOV = 0;
                                TIV = 0;
                            }
                       
                        // Copies the detail fields across. RV is copied as trimmed text, while the
                        // other figures keep their cell value, including DBNull for zeros that
                        // were left blank.
                        mrow["MAJ_GRP_NM"] = gsort["MAJ_GRP_NM"].ToString().Trim();
                        mrow["PROD_GR_NM"] = gsort["PROD_GR_NM"].ToString().Trim();
                        mrow["PROD_SUB_GR_NM"] = gsort["PROD_SUB_GR_NM"].ToString().Trim();
                        mrow["PROD_ID"] = gsort["PROD_ID"].ToString().Trim();
                        mrow["CPRODNM"] = gsort["CPRODNM"].ToString().Trim();
                        mrow["CUOM"] = gsort["CUOM"].ToString().Trim();
                        mrow["CPRODNM"] = gsort["CPRODNM"].ToString().Trim();
                        mrow["COMAPNYDEC"] = dec;
                        mrow["STORE_NM"] = gsort["STORE_NM"].ToString().Trim();
                        mrow["SQTY"] = gsort["SQTY"];
                        mrow["RQ"] = gsort["RQ"];
                        mrow["RTQ"] = gsort["RTQ"];
                        mrow["TOTAL_RECP_QTY"] = gsort["TOTAL_RECP_QTY"];
                        mrow["IQ"] = gsort["IQ"];
                        mrow["ITQ"] = gsort["ITQ"];
                        mrow["SOQ"] = gsort["SOQ"];
                        mrow["TOTALISSUED"] = gsort["TOTALISSUED"];
                        mrow["C_QTY"] = gsort["C_QTY"];
                        mrow["RV"] = gsort["RV"].ToString().Trim();
                        mrow["RTV"] = gsort["RTV"];
                        mrow["SIV"] = gsort["SIV"];
                        mrow["TOTALRECEIPTS"] = gsort["TOTALRECEIPTS"];
                        mrow["IV"] = gsort["IV"];
                        mrow["ITV"] = gsort["ITV"];
                        mrow["SOV"] = gsort["SOV"];
                        mrow["TOTAL"] = gsort["TOTAL"];
                        mrow["C_VAL"] = gsort["C_VAL"];
                        mrow["VAL_DECIM_LIMIT"] = gsort["VAL_DECIM_LIMIT"];
                        mrow["SVAL"] = gsort["SVAL"];
                        // Each value column is parsed back to a double, with blanks counting as 0,
                        // so it can be added to the totals. Quantity columns are copied but never
                        // totaled.
                        double SVAL = gsort["SVAL"] != null && gsort["SVAL"].ToString().Trim() != "" ? Convert.ToDouble(gsort["SVAL"].ToString().Trim()) : 0;
                        double RV = gsort["RV"] != null && gsort["RV"].ToString().Trim() != "" ? Convert.ToDouble(gsort["RV"].ToString().Trim()) : 0;
                        double RowRTV = gsort["RTV"] != null && gsort["RTV"].ToString().Trim() != "" ? Convert.ToDouble(gsort["RTV"].ToString().Trim()) : 0;
                        double SIV1 = gsort["SIV"] != null && gsort["SIV"].ToString().Trim() != "" ? Convert.ToDouble(gsort["SIV"].ToString().Trim()) : 0;
                        double RowIV = gsort["IV"] != null && gsort["IV"].ToString().Trim() != "" ? Convert.ToDouble(gsort["IV"].ToString().Trim()) : 0;
                        double RowSOV = gsort["SOV"] != null && gsort["SOV"].ToString().Trim() != "" ? Convert.ToDouble(gsort["SOV"].ToString().Trim()) : 0;
                        double RowITV = gsort["ITV"] != null && gsort["ITV"].ToString().Trim() != "" ? Convert.ToDouble(gsort["ITV"].ToString().Trim()) : 0;
                        double RowTOTALRECEIPTS = gsort["TOTALRECEIPTS"] != null && gsort["TOTALRECEIPTS"].ToString().Trim() != "" ? Convert.ToDouble(gsort["TOTALRECEIPTS"].ToString().Trim()) : 0;
                        double RowC_VAL = gsort["C_VAL"] != null && gsort["C_VAL"].ToString().Trim() != "" ? Convert.ToDouble(gsort["C_VAL"].ToString().Trim()) : 0;
                        double RowTOTAL = gsort["TOTAL"] != null && gsort["TOTAL"].ToString().Trim() != "" ? Convert.ToDouble(gsort["TOTAL"].ToString().Trim()) : 0;

                        // Every value goes into both the subgroup total and the matching grand
                        // total.
                        TSVAL += SVAL;
                        TSVAL1 += SVAL;
                        TTOTALRECEIPTS += RowTOTALRECEIPTS;
                        TTOTALRECEIPTS1 += RowTOTALRECEIPTS;
                        TTOTAL += RowTOTAL;
                        TTOTAL1 += RowTOTAL;
                        TC_VAL += RowC_VAL;
                        TC_VAL1 += RowC_VAL;
                        TRV += RV;
                        TRV1 += RV;
                        TRTV += RowRTV;
                        TRTV1 += RowRTV;
                        TSIV += SIV1;
                        TSIV1 += SIV1;
                        TIV += RowIV;
                        TIV1 += RowIV;
                        TITV += RowITV;
                        TITV1 += RowITV;
                        TSOV += RowSOV;
                        TSOV1 += RowSOV;
                        dt4.Rows.Add(mrow);
                        // Remembers this row's subgroup name for the break test on the next row.
                        OBStore = val.Trim();
                    }
                    // After the loop, the last subgroup never met a break, so its subtotal row is
                    // written here before the grand total.
                    if (dt4.Rows.Count > 0)
                    {
                        mrow = dt4.NewRow();
                        if (TSVAL != 0) mrow["SVAL"] = TSVAL;
                        if (TTOTAL != 0) mrow["TOTAL"] = TTOTAL;
                        if (TTOTALRECEIPTS != 0) mrow["TOTALRECEIPTS"] = TTOTALRECEIPTS;
                        if (TC_VAL != 0) mrow["C_VAL"] = TC_VAL;
                        if (TRV != 0) mrow["RV"] = TRV;
                        if (TRTV != 0) mrow["RTV"] = TRTV;
                        if (TSIV != 0) mrow["SIV"] = TSIV;
                        if (TIV != 0) mrow["IV"] = TIV;
                        if (TITV != 0) mrow["ITV"] = TITV;
                        if (TSOV != 0) mrow["SOV"] = TSOV;
                        if (TotalAmount == "2")
                            mrow["CPRODNM"] = "Total";
                        mrow["COMAPNYDEC"] = dec;
                        dt4.Rows.Add(mrow);

                        // Grand total row. SVAL, C_VAL, TOTAL and TOTALRECEIPTS are written even
                        // when zero, unlike the other columns.
                        mrow = dt4.NewRow();
                        mrow["TOTALRECEIPTS"] = TTOTALRECEIPTS1;
                        mrow["C_VAL"] = TC_VAL1;
                        mrow["TOTAL"] = TTOTAL1;
                        mrow["SVAL"] = TSVAL1;
                        if (TRV1 != 0) mrow["RV"] = TRV1;
                        if (TRTV1 != 0) mrow["RTV"] = TRTV1;
                        if (TSIV1 != 0) mrow["SIV"] = TSIV1;
                        if (TIV1 != 0) mrow["IV"] = TIV1;
                        if (TITV1 != 0) mrow["ITV"] = TITV1;
                        if (TSOV1 != 0) mrow["SOV"] = TSOV1;

                        // This "Total" label is overwritten by "Gr.Total" in the next check,
                        // because both test the same condition.
                        if (TotalAmount == "2")
                            mrow["CPRODNM"] = "Total";


                        if (TotalAmount == "2")
                            mrow["CPRODNM"] = "Gr.Total";
                        mrow["COMAPNYDEC"] = dec;
                        dt4.Rows.Add(mrow);
                    }
                    }
                }

                // Json.NET writes dt4 as an array with one object per row, keyed by column name.
                returnjson = JsonConvert.SerializeObject(dt4);
            }
            catch (Exception ex)
            {
                // Logs the exception message together with the company, user, connection string,
                // module code and method name. returnjson is then returned unchanged.
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnStockLedgerSummarySubGroup", null, null, null, null, null);

            }
            return returnjson;
        }

    }
}
