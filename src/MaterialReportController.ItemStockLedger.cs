/*
 * Builds an item stock ledger report as JSON from the filters in a Hashtable. It first turns the
 * filter values into SQL literal lists and picks the date format from the company record. It then
 * builds three queries: opening balances per store and product, ledger transactions in the date
 * range, and a second stock-info call used for closing rows. A first in-memory pass writes one
 * block of rows per store and product (opening row, transactions with running quantity, value and
 * rate, closing row, blank separator) into dsTemp. A second pass copies that into the flat objDt,
 * adds per-product receipt and issue totals to each closing row, appends a report-wide summary,
 * and serializes objDt into the shared returnjson field.
 */
using CommonFunction;
using Newtonsoft.Json;
using System;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Web.Http;
using System.Collections;
namespace MP_RPT_API.Controllers
{
    public partial class MaterialReportController : ApiController
    {
        /// <summary>
        /// Reads all inputs from Param and uses the class fields compId, objCon, mSql, MPSql and
        /// returnjson, so it expects those to be set for the current company before it runs. It
        /// returns returnjson whether or not the work succeeds.
        /// </summary>
        private string fnItemStockLedger(Hashtable Param)
        {
            // Each filter falls back to an empty string when its key is missing, and an empty
            // value later means that filter adds no SQL condition. The two dates are not
            // quote-doubled here but after their format step below.
            string mFrdt = Param["FrmDate"] != null ? Param["FrmDate"].ToString().Trim() : "";
            string mTodt = Param["TOtime"] != null ? Param["TOtime"].ToString().Trim() : "";
            string mpprodgrp = Param["ddlLedgerValue"] != null ? Param["ddlLedgerValue"].ToString().Trim() : "";
            string mpstore = Param["ddlStoreCC"] != null ? Param["ddlStoreCC"].ToString().Trim() : "";
            // This value is used as one store id, not a list, and the text "ALL" disables it in
            // all three queries.
            string mpmajorgroup = Param["ddlStoreCC1"] != null ? Param["ddlStoreCC1"].ToString().Trim() : "";           
            string mpOrderBy = Param["ddlReportType"] != null ? Param["ddlReportType"].ToString().Trim() : "";
            string mpStrgrid = Param["ddlGroupCCStore"] != null ? Param["ddlGroupCCStore"].ToString().Trim() : "";
            string mpstoremajoregrp = Param["ddlMajoreGroup"] != null ? Param["ddlMajoreGroup"].ToString().Trim() : "";
            string mpprodgroup = Param["ddlproductGroup"] != null ? Param["ddlproductGroup"].ToString().Trim() : "";
            string mppsubgroup = Param["ddlProductSubGroup"] != null ? Param["ddlProductSubGroup"].ToString().Trim() : "";
            // A single product id; when set it narrows the opening, transaction and closing
            // queries to that product.
            string mpProd_ID = Param["hddlchkprod_1"] != null ? Param["hddlchkprod_1"].ToString().Trim() : "";
            // mpGroupBy and mpSortBy are only compared in the ORDER BY choice below, so they are
            // never placed inside SQL text.
            string mpGroupBy = Param["ddlGroupBy"] != null ? Param["ddlGroupBy"].ToString().Trim() : "";
            string mpCostCenter = Param["ddlParentCostCenter"] != null ? Param["ddlParentCostCenter"].ToString().Trim() : "";
            string mpSortBy = Param["ddlSortBy"] != null ? Param["ddlSortBy"].ToString().Trim() : "";
            string mpProdmajoregrp = Param["ddlGroupByMajore"] != null ? Param["ddlGroupByMajore"].ToString().Trim() : "";
            // Doubling single quotes keeps each value inside its SQL string literal; for example
            // the text O'Neil becomes O''Neil. Only values that are later concatenated into quoted
            // SQL are treated this way.
            mpstore = mpstore.Replace("'", "''");
            mpmajorgroup = mpmajorgroup.Replace("'", "''");
            mpStrgrid = mpStrgrid.Replace("'", "''");
            mpstoremajoregrp = mpstoremajoregrp.Replace("'", "''");
            mpprodgroup = mpprodgroup.Replace("'", "''");
            mppsubgroup = mppsubgroup.Replace("'", "''");
            mpProd_ID = mpProd_ID.Replace("'", "''");
            mpCostCenter = mpCostCenter.Replace("'", "''");
            mpProdmajoregrp = mpProdmajoregrp.Replace("'", "''");
            // arrStr and A are shared scratch for the five list conversions that follow.
            string[] arrStr;
            int A;
            // Turns a comma list into a quoted SQL IN list; for example "S1,S2" becomes
            // "'S1','S2'". Split always returns at least one piece, and "S1,,S2" yields
            // "'S1','','S2'" with an empty entry.
            if (mpstore != "")
            {
                arrStr = mpstore.Split(',');
                mpstore = "";
                if (arrStr.Length > 0)
                {
                    for (A = 0; A < (arrStr.Length); A++)
                    {
                        if (mpstore == "")
                            mpstore = "'" + arrStr[A] + "'";
                        else
                            mpstore = mpstore + ",'" + arrStr[A] + "'";
                    }
                }
            }
            // Same comma-to-quoted-list conversion, for the product group filter.
            if (mpprodgroup != "")
            {
                arrStr = mpprodgroup.Split(',');
                mpprodgroup = "";
                if (arrStr.Length > 0)
                {
                    for (A = 0; A < (arrStr.Length); A++)
                    {
                        if (mpprodgroup == "")
                            mpprodgroup = "'" + arrStr[A] + "'";
                        else
                            mpprodgroup = mpprodgroup + ",'" + arrStr[A] + "'";
                    }
                }
            }
            // Same conversion, for the product major group filter.
            if (mpProdmajoregrp != "")
            {
                arrStr = mpProdmajoregrp.Split(',');
                mpProdmajoregrp = "";
                if (arrStr.Length > 0)
                {
                    for (A = 0; A < (arrStr.Length); A++)
                    {
                        if (mpProdmajoregrp == "")
                            mpProdmajoregrp = "'" + arrStr[A] + "'";
                        else
                            mpProdmajoregrp = mpProdmajoregrp + ",'" + arrStr[A] + "'";
                    }
                }
            }
            // The sub-group list is split on hyphens instead of commas, so "G1-G2" becomes
            // "'G1','G2'" and a comma inside the value stays part of one entry.
            if (mppsubgroup != "")
            {
                arrStr = mppsubgroup.Split('-');
                mppsubgroup = "";
                if (arrStr.Length > 0)
                {
                    for (A = 0; A < (arrStr.Length); A++)
                    {
                        if (mppsubgroup == "")
                            mppsubgroup = "'" + arrStr[A] + "'";
                        else
                            mppsubgroup = mppsubgroup + ",'" + arrStr[A] + "'";
                    }
                }
            }
            // Same comma conversion, for the store-side major group filter.
            if (mpstoremajoregrp != "")
            {
                arrStr = mpstoremajoregrp.Split(',');
                mpstoremajoregrp = "";
                if (arrStr.Length > 0)
                {
                    for (A = 0; A < (arrStr.Length); A++)
                    {
                        if (mpstoremajoregrp == "")
                            mpstoremajoregrp = "'" + arrStr[A] + "'";
                        else
                            mpstoremajoregrp = mpstoremajoregrp + ",'" + arrStr[A] + "'";
                    }
                }
            }
            // _row is reused for every row created in both passes.
            DataRow _row = null;
            DataTable dsTemp = new DataTable();
            // objDt is the table that is serialized at the end; its columns are added only when
            // the opening query returns rows.
            DataTable objDt = new DataTable();
            dsTemp.Columns.Add("DISP_SRNO");
            dsTemp.Columns.Add("DN_STR_TRN_DT");
            dsTemp.Columns.Add("DN_STOCK_POST_DT");
            dsTemp.Columns.Add("RECPT_ISSUE_IND");
            dsTemp.Columns.Add("BASE_STR_TRN_TY_ID");
            dsTemp.Columns.Add("RECPT_ISSUE_QTY");
            dsTemp.Columns.Add("LAND_VAL_BASE");
            dsTemp.Columns.Add("LAND_RATE_BASE");
            dsTemp.Columns.Add("PRODNM");
            dsTemp.Columns.Add("UM");
            dsTemp.Columns.Add("CUOM");
            dsTemp.Columns.Add("SQTY");
            dsTemp.Columns.Add("CF");
            dsTemp.Columns.Add("VAL_DECIM_LIMIT");
            dsTemp.Columns.Add("SAVGRATE");
            dsTemp.Columns.Add("COMAPNYDEC");
            string mDataFormat = "";
            mSql = "";
            // The company's DEF_DT_FORMAT decides whether the incoming dates go through
            // fnDATEFORMAT before being placed in SQL.
            mSql = "SELECT DEF_DT_FORMAT FROM MST_COMPANY WHERE COMPANY_ID='" + compId.Trim() + "'";
            mDataFormat = objCon.Getstringvalue(mSql);
            // When the setting is anything other than "1", the dates are passed on exactly as
            // received.
            string mFromDate = mDataFormat.Trim() == "1" ? this.fnDATEFORMAT(mFrdt) : mFrdt;
            string mToDate = mDataFormat.Trim() == "1" ? this.fnDATEFORMAT(mTodt) : mTodt;
            // The null-coalescing guard keeps the quote doubling from failing if fnDATEFORMAT
            // returns null.
            mFromDate = (mFromDate ?? "").Replace("'", "''");
            mToDate = (mToDate ?? "").Replace("'", "''");
            // Stockvalue is scratch for the running quantity of one ledger row.
            double Stockvalue = 0;
            string mpqueryseelction = "";
            string mpquery = "";
            // Savgrate and SavgrateIssue live outside every loop, so when a row's quantity is zero
            // they keep the last rate computed, even from an earlier product.
            double Savgrate = 0;
            double SavgrateIssue = 0;
            try
            {
               
                    // CTE1 calls STR_FN_DTSTOCKINFO_B once per store with the from date, giving
                    // per store and product quantity, value and average rate. STRPRODID joins
                    // store and product ids with '$', for example "S1$P9".
                    this.MPSql = " WITH CTE1  AS(SELECT K1.COMPANY_ID,K1.STORE_ID,A.STORE_NM,K1.PROD_ID,K1.STORE_ID+'$'+K1.PROD_ID AS STRPRODID,K1.SQTY,K1.SVAL,K1.SAVGRATE,K1.CQTY,K1.CVAL,K1.CAVGRATE "
                        + " FROM  STR_STORE A CROSS APPLY STR_FN_DTSTOCKINFO_B('" + compId.Trim() + "','" + mFromDate + "','0','1',A.STORE_ID,NULL,NULL)  K1 WHERE A.COMPANY_ID='" + compId.Trim() + "'";

                    // Store list filter, already in quoted IN-list form.
                    if (mpstore != "")
                    {
                        this.MPSql = this.MPSql + "  AND A.STORE_ID IN (" + mpstore.Trim() + ") ";
                    }
                    // mpmajorgroup is wrapped in quotes here as a single id inside an IN list.
                    if (mpmajorgroup != "" && mpmajorgroup != "ALL")
                    {
                        this.MPSql = this.MPSql + "  AND A.STORE_ID IN ('" + mpmajorgroup.Trim() + "') ";
                    }
                    if (mpProd_ID != "")
                    {
                        this.MPSql = this.MPSql + " AND K1.PROD_ID='" + mpProd_ID.Trim() + "'";
                    }
                    // The outer select adds product, group, sub-group, major group, unit and
                    // company data. CF is 1 when PROD_UOM equals ZB, otherwise the
                    // alternative-unit factor, defaulting to 1 when no alternative row exists.
                    // SAVGRATE is multiplied by the raw factor, so it comes back NULL without an
                    // alternative row; the C# loop treats that as 0. The string ends in an open
                    // WHERE, so every later filter starts with AND.
                    this.MPSql = this.MPSql +" )   SELECT CMP.VAL_DECIM_LIMIT AS COMAPNYDEC,CTE1.STORE_ID, MG.MAJ_GRP_NM, PG.PROD_GR_NM, SG.PROD_SUB_GR_NM, PR.PROD_ID, PR.PROD_NM1+' ' +(isnull(PR.PROD_NM2, '')) AS CPRODNM,CTE1.STORE_NM, CTE1.SQTY,    CTE1.SVAL,  IIF(ISNULL(UM.SHRT_NM,'')='',UM.UOM_ID,UM.SHRT_NM) AS CUOM,IIF(PR.PROD_UOM=PR.ZB , 1 , (isnull(AU.CONV_FACTOR,1))) as CF,CONVERT(NUMERIC(17,6), CTE1.SAVGRATE * IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR))  SAVGRATE,     CONVERT(NUMERIC(17,6),CTE1.CQTY\t/IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR)) CQTY,\t\t  CONVERT(NUMERIC(17,6),CTE1.CVAL /IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR)) CVAL\t,\tCONVERT(NUMERIC(17,6),CTE1.CAVGRATE /IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR)) CAVGRATE\t  FROM CTE1 LEFT OUTER JOIN  MST_PROD PR ON PR.COMPANY_ID=CTE1.COMPANY_ID AND PR.PROD_ID=CTE1.PROD_ID  LEFT JOIN MST_PROD_GROUP PG ON PG.COMPANY_ID=PR.COMPANY_ID AND PG.PROD_GR_ID=PR.PROD_GR_ID  LEFT JOIN MST_PROD_SUBGROUP SG ON SG.COMPANY_ID=PG.COMPANY_ID AND  SG.PROD_GR_ID=PG.PROD_GR_ID AND SG.PROD_SUB_GR_ID=PR.PROD_SUB_GR_ID  LEFT JOIN AAMSTM0061 MG ON MG.COMPANY_ID=PG.COMPANY_ID AND MG.MAJ_GRP_ID=PG.MAJ_GRP_ID  LEFT OUTER JOIN MST_UOM_ALTERNATIVE AU ON AU.COMPANY_ID=PR.COMPANY_ID AND AU.PROD_ID=PR.PROD_ID AND AU.FROM_UOM_ID=PR.PROD_UOM AND AU.TO_UOM_ID=PR.ZB  LEFT JOIN MST_UOM UM ON UM.UOM_ID=PR.PROD_UOM  LEFT JOIN MST_COMPANY CMP on CTE1.COMPANY_ID =CMP.COMPANY_ID  WHERE  CTE1.COMPANY_ID='" + this.compId.Trim() + "' ";

                    // Transaction lines come from STR_TRN_PROD. QTY is the base quantity divided
                    // by the alternative factor when PROD_UOM differs from ZB. PARTICULARS picks
                    // the party short name for 'S' sub-account rows, "Transfer from" or "Transfer
                    // to" plus the other store's CA8 for R2 and I2, and otherwise the transaction
                    // type name.
                    mpqueryseelction =
                         " SELECT CMP.VAL_DECIM_LIMIT AS COMAPNYDEC,a.PROD_ID,PROD_NM1+' '+isnull(PROD_NM2,'') as PRODNM,CASE LEN(ISNULL(U.SHRT_NM,'')) WHEN 0 THEN PR.PROD_UOM ELSE U.SHRT_NM END UM,  B.SHRT_NM AS TRNTYPENM,DISP_SRNO,convert(varchar ,DN_STR_TRN_DT,103) as DN_STR_TRN_DT,convert(varchar ,DN_STOCK_POST_DT,103) as DN_STOCK_POST_DT" +
                        ",case when a.DN_sub_ac_ty_ind='S' then S.SHRT_NM  when a.base_str_trn_ty_id='R2' then 'Transfer from ' + tt.ca8 when a.base_str_trn_ty_id='I2' then 'Transfer to ' + tt.ca8  else b.str_trn_ty_nm end as PARTICULARS,A.STORE_ID,a.RECPT_ISSUE_IND,a.BASE_STR_TRN_TY_ID, " +
                        " RECPT_ISSUE_QTY*UOM_CONV_FACTOR_BASE/ IIF(pr.PROD_UOM<>pr.ZB,AU.CONV_FACTOR,1) AS QTY,LAND_VAL_BASE ,U.VAL_DECIM_LIMIT, " +
                        "  LAND_RATE_BASE ,U.VAL_DECIM_LIMIT AS QTYDEC,C.CA8 AS CCSTRSHRT,c.STORE_NM FROM STR_TRN_PROD  A  LEFT  JOIN STR_STORE C ON C.COMPANY_ID=A.COMPANY_ID AND C.STORE_ID=A.STORE_ID  " +
                        " LEFT  JOIN STR_STORE TT ON TT.COMPANY_ID=A.COMPANY_ID AND TT.STORE_ID=A.TRANSFER_STORE_ID " +
                        " LEFT  JOIN STR_TRN_TYPE_V2 B ON B.COMPANY_ID=A.COMPANY_ID AND A.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND AND A.DN_STR_TRN_TY_ID=B.STR_TRN_TY_ID " +
                        " LEFT OUTER JOIN MST_PARTY S ON S.COMPANY_ID=A.COMPANY_ID AND S.PARTY_TY_ID=A.DN_SUB_AC_TY_IND AND S.PARTY_ID=A.DN_SUB_AC_CD  "+
                        "LEFT OUTER JOIN MST_PROD PR ON PR.COMPANY_ID=A.COMPANY_ID AND PR.PROD_ID=A.PROD_ID LEFT JOIN MST_COMPANY CMP on a.COMPANY_ID =CMP.COMPANY_ID LEFT OUTER JOIN MST_UOM  U ON U.UOM_ID=A.UOM_ID  " +
                        " LEFT JOIN STR_STORE M ON M.COMPANY_ID=A.COMPANY_ID AND M.STORE_ID=A.STORE_ID  LEFT OUTER JOIN MST_UOM_ALTERNATIVE  AU ON AU.COMPANY_ID=PR.COMPANY_ID AND AU.PROD_ID=PR.PROD_ID AND AU.FROM_UOM_ID=PR.PROD_UOM AND AU.TO_UOM_ID=PR.ZB";
                    if (mpstore != "")
                    {
                        mpqueryseelction = mpqueryseelction + " AND A.STORE_ID IN ( " + mpstore.Trim() + ")";
                    }
                    // Only indicators Q, R (counted as receipts) and J, I (counted as issues) are
                    // fetched. The range is inclusive on the posting date, with the time part
                    // dropped by the DATE cast.
                    mpqueryseelction = mpqueryseelction + " WHERE  A.COMPANY_ID='" + compId.Trim() + "' AND A.RECPT_ISSUE_IND IN ('Q','I','R','J') AND CAST(A.DN_STOCK_POST_DT AS DATE) BETWEEN '" + mFromDate.Trim() + "' AND '" + mToDate + "' ";
                    // Same single product filter as the opening query.
                    if (mpProd_ID != "")
                    {
                        mpqueryseelction = mpqueryseelction + " AND a.PROD_ID='" + mpProd_ID.Trim() + "'";
                    }
                 
                    // Uses equality here, where the opening query uses IN with one quoted value;
                    // both match one store id.
                    if (mpmajorgroup != "" && mpmajorgroup != "ALL")
                    {
                        mpqueryseelction = mpqueryseelction + " AND A.STORE_ID = '" + mpmajorgroup.Trim() + "'";
                    }
                    // The running balance built below depends on this order: store, product,
                    // posting date, then posting time.
                    mpqueryseelction = mpqueryseelction + "ORDER BY A.STORE_ID,A.PROD_ID,A.DN_STOCK_POST_DT,A.DN_STOCK_POST_TM";

                    // CTE3 calls the same stock-info function with '999999' in place of '0' and
                    // the same from date, per store.
                    mpquery = "  WITH CTE3  AS(SELECT K1.COMPANY_ID,K1.STORE_ID,A.STORE_NM,K1.PROD_ID,K1.SQTY,K1.SVAL,K1.SAVGRATE,K1.CQTY,K1.CVAL,K1.CAVGRATE " +
                        " FROM  STR_STORE A CROSS APPLY STR_FN_DTSTOCKINFO_B('" + compId.Trim() + "','" + mFromDate + "','999999',1,A.STORE_ID,NULL,NULL)  K1  WHERE \tA.COMPANY_ID='" + compId.Trim() + "'";

                       // Store list filter, matching the one applied to the opening query.
                       if (mpstore != "")
                       {
                           mpquery = mpquery  + " AND A.STORE_ID IN ( " + mpstore.Trim() + ")";
                       }
                   
                    // Same single store restriction as the other two queries.
                    if (mpmajorgroup != "" && mpmajorgroup != "ALL")
                    {
                        mpquery = mpquery + " AND A.STORE_ID = '" + mpmajorgroup.Trim() + "'";
                    }
                    if (mpProd_ID != "")
                    {
                        mpquery = mpquery + " AND K1.PROD_ID='" + mpProd_ID.Trim() + "'";
                    }
                    // Returns the raw CTE3 columns, including CQTY, with no joins.
                    mpquery = mpquery + ") SELECT * FROM CTE3";
                    // These filters are appended to MPSql only now, after the other two queries
                    // are complete, because they use the PG, SG and MG aliases that exist only in
                    // the opening query's outer select.
                    if (mpprodgroup != "")
                    {
                        this.MPSql = this.MPSql + " AND  PG.PROD_GR_ID IN (" + mpprodgroup.Trim() + ")";
                    }
                    if (mppsubgroup != "")
                    {
                        this.MPSql = this.MPSql + " AND  SG.PROD_SUB_GR_ID IN (" + mppsubgroup.Trim() + ")";
                    }
                    // Both the store-side and product-side major group lists filter the same
                    // MG.MAJ_GRP_ID, so when both are given a row must be in both lists.
                    if (mpstoremajoregrp != "")
                    {
                        this.MPSql = this.MPSql + " AND  MG.MAJ_GRP_ID IN (" + mpstoremajoregrp.Trim() + ")";
                    }
                    if (mpProdmajoregrp != "")
                    {
                        this.MPSql = this.MPSql + " AND  MG.MAJ_GRP_ID IN (" + mpProdmajoregrp.Trim() + ")";
                    }
                    // The cost center value sits inside one pair of quotes, so it is matched as
                    // one COST_GR_ID, not as a list.
                    if (mpCostCenter != "")
                    {
                        this.MPSql = this.MPSql + " AND CTE1.STORE_ID in (SELECT STORE_ID FROM STR_STORE WHERE COMPANY_ID='" + compId + "' AND COST_GR_ID IN ('" + mpCostCenter + "'))";
                    }
                    // Keeps only stores that belong to the store group mpStrgrid in AASTRM0042.
                    if (mpStrgrid != "")
                    {
                        this.MPSql = this.MPSql + " and CTE1.STORE_ID in (SELECT STORE_ID FROM AASTRM0042 WHERE COMPANY_ID='" + compId + "' AND STR_GR_ID= '" + mpStrgrid + "') ";
                    }

                    // Sort option "1" orders by major group name and product id.
                    if (mpSortBy == "1")
                    {
                        this.MPSql = this.MPSql + "  order by MG.MAJ_GRP_NM,CTE1.PROD_ID";
                    }
                    // Sort option "2" appends nothing, so this branch adds no ORDER BY.
                    if (mpSortBy == "2")
                    {
                        this.MPSql = this.MPSql + "";
                    }
                    // The mpSortBy != "1" test keeps a second ORDER BY from being appended after
                    // option "1". With a group-by value and any other sort option, rows follow the
                    // group hierarchy, then store and product name.
                    if (mpGroupBy != "" && mpSortBy != "1")
                    {
                        this.MPSql = this.MPSql + " order by MG.MAJ_GRP_NM,PG.PROD_GR_NM,SG.PROD_SUB_GR_NM,STORE_NM,CPRODNM";
                    }

                    // All three statements run before any row is processed; only dt drives the
                    // loop, and the other two are searched per store and product.
                    DataTable dt = objCon.GetDatatable(this.MPSql);
                    DataTable dsqueryselction = objCon.GetDatatable(mpqueryseelction);
                    DataTable dsquery = objCon.GetDatatable(mpquery);
                    // Clone copies only the column structure of the opening query result, with no
                    // rows. dsTemp therefore has STORE_ID, SQTY, SVAL, CF, SAVGRATE, COMAPNYDEC
                    // and the other selected columns, with their database types.
                    dsTemp = dt.Clone();
                    string mproname = "";
                    int TTVALIDX = 0;
                    string mpMajoreGrp = "";
                    string mpproGrp = "";
                    string mpsbgrp = "";
                    DataRow[] TTVALDR = null;
                    double mTTVAL = 0;
                    DataRow[] TTVALDR1 = null;
                    double mTTVAL1 = 0;
                    double openingqty;
                    double savgopeningstk;
                    string mvarstore_id = "";
                    string mvarproname = "";
                    string mvarrsissuind = "";
                    // These two labels are written into PARTICULARS and compared as exact text in
                    // the second pass, so the literals there must match.
                    string Particulars = "Opening Stock";
                    string ClosingStock = "Closing Stock/Total";
                    int i = 0;
                    string prod_id;
                    string store_id;
                    string mvarStoreNm = "";
                    string mvarPProdNm = "";
                    string mvarUM = "";
                    double mvarqty = 0;
                    // Comapnydec is overwritten for each opening row and later stamped on every
                    // output row, including the summary, so the last opening row's company decimal
                    // limit is the one that remains.
                    int Comapnydec = 0;

                    double pqtysum = 0;
                    double iqtysum = 0;
                    double psumvalsum = 0;
                    double isumvalsum = 0;
                    double alformulavalue = 0;
                    double openingtotalsum = 0;
                    int j = 0;
                    double openingsclsumtotrcptval = 0;
                    double recptopening = 0;
                    double rccpysum = 0;
                    double issysum = 0;
                    double openingsclsumtotissval = 0;
                    double distopeningsumtotrissrval = 0;
                    double issopeningsum = 0;

                    double distopeningsumtotrissval = 0;
                    double rccpsysum = 0;
                    double openingsclsumtotrcptqty = 0;
                    double distopeningsumtotrcptval = 0;
                    double openingsclsumtotissqty = 0;
                    double distopeningsumtotrcptqty = 0;

                    double stockVal = 0;
                    double opsvalsum = 0;
                    // When the opening query returns nothing, objDt stays with no columns and no
                    // rows and serializes as an empty array.
                    if (dt.Rows.Count > 0)
                    {

                        // Adds the ledger-only columns, which are not in the opening query's
                        // result, so there is no name clash with the cloned columns.
                        dsTemp.Columns.Add("DISP_SRNO",typeof(string));
                        dsTemp.Columns.Add("DN_STR_TRN_DT", typeof(string));
                        dsTemp.Columns.Add("DN_STOCK_POST_DT", typeof(string));
                        dsTemp.Columns.Add("RECPT_ISSUE_IND", typeof(string));
                        dsTemp.Columns.Add("BASE_STR_TRN_TY_ID", typeof(string));
                        dsTemp.Columns.Add("QTY", typeof(string));
                        dsTemp.Columns.Add("LAND_VAL_BASE", typeof(string));
                        dsTemp.Columns.Add("LAND_RATE_BASE", typeof(string));
                        dsTemp.Columns.Add("TRNTYPENM", typeof(string));
                        // Receipt and issue values and quantities are typed Decimal, so the double
                        // values assigned to them are converted on assignment.
                        dsTemp.Columns.Add("RECEPITEVALUE", typeof(Decimal));
                        dsTemp.Columns.Add("ISSUEVALUE", typeof(Decimal));
                        dsTemp.Columns.Add("C_AVGRATE", typeof(Decimal));
                        dsTemp.Columns.Add("RECEIPT_QTY", typeof(Decimal));
                        dsTemp.Columns.Add("ISSUE_QTY", typeof(Decimal));
                        dsTemp.Columns.Add("PARTICULARS", typeof(string));
                        dsTemp.Columns.Add("PRODNM", typeof(string));
                        dsTemp.Columns.Add("UM", typeof(string));
                        dsTemp.Columns.Add("VAL_DECIM_LIMIT", typeof(long));
                        // Each opening row produces one block in dsTemp: an opening row, its
                        // transactions, one closing row and one blank row. The second pass relies
                        // on that order.
                        for (i = 0; i < (dt.Rows.Count); i++)
                        {
                            _row = dsTemp.NewRow();
                            mpMajoreGrp = dt.Rows[i]["MAJ_GRP_NM"].ToString().Trim();
                            mpproGrp = dt.Rows[i]["PROD_GR_NM"].ToString().Trim();
                            mpsbgrp = dt.Rows[i]["PROD_SUB_GR_NM"].ToString().Trim();
                            _row["PROD_ID"] = dt.Rows[i]["PROD_ID"].ToString();
                            _row["PRODNM"] = dt.Rows[i]["CPRODNM"].ToString();
                            // Opening quantity is divided by CF to put it in the alternative unit;
                            // for example SQTY 120 with CF 12 gives 10. That value seeds mvarqty,
                            // the running quantity.
                            openingqty = Convert.ToDouble(dt.Rows[i]["SQTY"]);
                            // opsvalsum is the running stock value for this store and product,
                            // starting from the opening value.
                            opsvalsum = Convert.ToDouble(dt.Rows[i]["SVAL"].ToString().Trim());
                            _row["SVAL"] = opsvalsum;
                            _row["CF"] = dt.Rows[i]["CF"];
                            mTTVAL = Convert.ToDouble(dt.Rows[i]["CF"]);
                            mvarqty = openingqty / mTTVAL;
                            _row["SQTY"] = mvarqty;
                            _row["CUOM"] = dt.Rows[i]["CUOM"];
                            _row["STORE_ID"] = dt.Rows[i]["STORE_ID"].ToString();
                            _row["STORE_NM"] = dt.Rows[i]["STORE_NM"].ToString();
                            _row["PROD_ID"] = dt.Rows[i]["PROD_ID"].ToString();
                            // A blank rate reads as 0, and a zero rate is left unset on the
                            // opening row.
                            savgopeningstk = Convert.ToDouble(dt.Rows[i]["SAVGRATE"].ToString() != "" ? dt.Rows[i]["SAVGRATE"].ToString() : "0");
                            if (savgopeningstk != 0)
                                _row["SAVGRATE"] = savgopeningstk;
                            _row["PARTICULARS"] = Particulars;
                            Comapnydec = Convert.ToInt32(dt.Rows[i]["COMAPNYDEC"].ToString());
                            _row["COMAPNYDEC"] = Comapnydec;
                            dsTemp.Rows.Add(_row);

                            DataRow[] stcokOpening;
                            stcokOpening = dsqueryselction.Select(" STORE_ID = '" + dt.Rows[i]["STORE_ID"].ToString().Trim() + "' and PROD_ID ='" + dt.Rows[i]["PROD_ID"].ToString().Trim() + "' ");

                            store_id = dt.Rows[i]["STORE_ID"].ToString().Trim();
                            prod_id = dt.Rows[i]["PROD_ID"].ToString().Trim();
                            // The filtered view has no Sort, so ToTable keeps the SQL order by
                            // posting date and time, which the running totals below depend on.
                            DataView dsldg = new DataView(dsqueryselction);
                            dsldg.RowFilter = " STORE_ID ='" + store_id.Trim() + "' and  PROD_ID ='" + prod_id.Trim() + "'";
                            DataTable dstablestockinfo = dsldg.ToTable();
                          int  j1 = 0;
                            double mpOpeningVal = Convert.ToDouble(dsTemp.Rows[j1]["SVAL"].ToString());
                            // Each transaction row updates the running quantity and value carried
                            // in mvarqty and opsvalsum.
                            for (int j2 = 0; j2 < (dstablestockinfo.Rows.Count); j2++)
                            {
                                _row = dsTemp.NewRow();
                                _row["MAJ_GRP_NM"] = mpMajoreGrp;
                                _row["PROD_GR_NM"] = mpproGrp;
                                _row["PROD_SUB_GR_NM"] = mpsbgrp;
                                _row["DISP_SRNO"] = dstablestockinfo.Rows[j2]["DISP_SRNO"].ToString().Trim() != "" ? dstablestockinfo.Rows[j2]["DISP_SRNO"] : null;
                                _row["DN_STR_TRN_DT"] = dstablestockinfo.Rows[j2]["DN_STR_TRN_DT"].ToString().Trim() != "" ? dstablestockinfo.Rows[j2]["DN_STR_TRN_DT"] : null;
                                _row["DN_STOCK_POST_DT"] = dstablestockinfo.Rows[j2]["DN_STOCK_POST_DT"].ToString().Trim() != "" ? dstablestockinfo.Rows[j2]["DN_STOCK_POST_DT"] : null;
                                _row["RECPT_ISSUE_IND"] = dstablestockinfo.Rows[j2]["RECPT_ISSUE_IND"].ToString().Trim() != "" ? dstablestockinfo.Rows[j2]["RECPT_ISSUE_IND"] : null;
                                _row["QTY"] = dstablestockinfo.Rows[j2]["QTY"].ToString().Trim() != "" ? dstablestockinfo.Rows[j2]["QTY"] : null;
                                _row["BASE_STR_TRN_TY_ID"] = dstablestockinfo.Rows[j2]["BASE_STR_TRN_TY_ID"].ToString().Trim() != "" ? dstablestockinfo.Rows[j2]["BASE_STR_TRN_TY_ID"] : null;
                              double   mpValue = Convert.ToDouble(dstablestockinfo.Rows[j2]["LAND_VAL_BASE"].ToString().Trim() != "" ? dstablestockinfo.Rows[j2]["LAND_VAL_BASE"] : null);
                                _row["LAND_RATE_BASE"] = dstablestockinfo.Rows[j2]["LAND_RATE_BASE"].ToString().Trim() != "" ? dstablestockinfo.Rows[j2]["LAND_RATE_BASE"] : null;
                                _row["PARTICULARS"] = dstablestockinfo.Rows[j2]["PARTICULARS"].ToString().Trim();
                                _row["TRNTYPENM"] = dstablestockinfo.Rows[j2]["TRNTYPENM"].ToString().Trim();
                                _row["PRODNM"] = dstablestockinfo.Rows[j2]["PRODNM"].ToString().Trim();
                                _row["UM"] = dstablestockinfo.Rows[j2]["UM"].ToString().Trim();
                                _row["PROD_ID"] = dstablestockinfo.Rows[j2]["PROD_ID"].ToString();
                                _row["STORE_ID"] = dstablestockinfo.Rows[j2]["STORE_ID"].ToString();
                                _row["VAL_DECIM_LIMIT"] = dstablestockinfo.Rows[j2]["VAL_DECIM_LIMIT"];
                                _row["STORE_NM"] = dstablestockinfo.Rows[j2]["STORE_NM"];
                                _row["COMAPNYDEC"] = Comapnydec;
                                // Q and R rows are receipts and add to stock.
                                if (dstablestockinfo.Rows[j2]["RECPT_ISSUE_IND"].ToString().Trim() == "Q" || dstablestockinfo.Rows[j2]["RECPT_ISSUE_IND"].ToString().Trim() == "R")
                                {
                                   // A blank quantity reads as 0.
                                   pqtysum = Convert.ToDouble(dstablestockinfo.Rows[j2]["QTY"].ToString().Trim() != "" ? dstablestockinfo.Rows[j2]["QTY"] : "0");
                                    _row["RECEIPT_QTY"] = pqtysum;
                                    _row["RECEPITEVALUE"] = mpValue;

                                    alformulavalue = 0;
                                    // The receipt value is added to the running value. For
                                    // example, an opening value of 500 plus a receipt worth 300
                                    // gives 800.
                                    alformulavalue = opsvalsum + mpValue;

                                    // The displayed SVAL is the absolute value, while opsvalsum
                                    // keeps the sign; a running value of -50 shows as 50 and the
                                    // next row continues from -50.
                                    _row["SVAL"] = Math.Abs(alformulavalue);

                                    opsvalsum = alformulavalue;

                                    Stockvalue = 0;
                                    // Running quantity grows by the receipt; for example 10 plus 5
                                    // gives 15.
                                    Stockvalue = pqtysum + mvarqty;
                                    mvarqty = Stockvalue;
                                    _row["SQTY"] = Stockvalue;
                                    // The rate is this receipt's value over its quantity, 300 / 5
                                    // = 60 in the example. With a zero quantity, the previous
                                    // Savgrate is written again.
                                    if (pqtysum>0)  
                                    {
                                        Savgrate = mpValue / pqtysum;
                                    }
                                    _row["SAVGRATE"] = Savgrate;
                                }
                                else if (dstablestockinfo.Rows[j2]["RECPT_ISSUE_IND"].ToString().Trim() == "J" || dstablestockinfo.Rows[j2]["RECPT_ISSUE_IND"].ToString().Trim() == "I")
                                {
                                   iqtysum = Convert.ToDouble(dstablestockinfo.Rows[j2]["QTY"].ToString().Trim() != "" ? dstablestockinfo.Rows[j2]["QTY"] : "0");
                                    _row["ISSUE_QTY"] = iqtysum;
                                    _row["ISSUEVALUE"] = mpValue;

                                    alformulavalue = 0;
                                    // The issue value is subtracted; for example 800 - 240 = 560.
                                    alformulavalue = opsvalsum - mpValue;

                                    _row["SVAL"] = Math.Abs(alformulavalue);

                                    opsvalsum = alformulavalue;

                                    // Running quantity drops by the issue; for example 15 - 4 =
                                    // 11.
                                    Stockvalue = mvarqty - iqtysum;
                                    _row["SQTY"] = Stockvalue;
                                    mvarqty = Stockvalue;
                                    // Issue rate is the issue value over its quantity, 240 / 4 =
                                    // 60 in the example, and is written only when it is nonzero.
                                    if (iqtysum > 0)
                                        SavgrateIssue = mpValue / iqtysum;

                                    if (SavgrateIssue != 0)
                                        _row["SAVGRATE"] = SavgrateIssue;
                                }
                                dsTemp.Rows.Add(_row);
                            }
                            // The loop starts at the last index, so it runs once when dsquery has
                            // any row and not at all when it is empty. It therefore adds at most
                            // one closing row per store and product.
                            for (int j3 = (dsquery.Rows.Count) - 1; j3 < (dsquery.Rows.Count); j3++)
                            {
                                TTVALDR1 = dsquery.Select(" STORE_ID = '" + dt.Rows[i]["STORE_ID"].ToString().Trim() + "' and PROD_ID ='" + dt.Rows[j]["PROD_ID"].ToString().Trim() + "' ");
                                DataView dsldg1 = new DataView(dsquery);
                                dsldg1.RowFilter = " STORE_ID ='" + store_id.Trim() + "' and  PROD_ID ='" + prod_id.Trim() + "'";
                                DataTable dstablestockinfo1 = dsldg1.ToTable();
                                mTTVAL1 = Convert.ToDouble(dsquery.Rows[TTVALIDX]["CQTY"].ToString());

                                // The closing row carries the final running quantity and signed
                                // running value from the transaction loop, labelled with the
                                // ClosingStock text.
                                _row = dsTemp.NewRow();
                                _row["SQTY"] = mvarqty;
                               
                                _row["PROD_ID"] = dt.Rows[i]["PROD_ID"].ToString();
                                _row["PRODNM"] = dt.Rows[i]["CPRODNM"].ToString();
                                _row["PARTICULARS"] = ClosingStock;
                               
                                _row["SVAL"] = opsvalsum;
                                dsTemp.Rows.Add(_row);
                                TTVALIDX++;

                                // A row with no values follows each block. Its empty PROD_ID is
                                // what the second pass detects as a product change.
                                _row = dsTemp.NewRow();
                                dsTemp.Rows.Add(_row);
                            }
                        }
                        // objDt columns are added without a type, so every value in the output is
                        // text.
                        objDt.Columns.Add("MAJ_GRP_NM");
                        objDt.Columns.Add("PROD_GR_NM");
                        objDt.Columns.Add("PROD_SUB_GR_NM");
                        objDt.Columns.Add("PROD_ID");
                        objDt.Columns.Add("PRODNM");
                        objDt.Columns.Add("STORE_NM");
                        objDt.Columns.Add("CUOM");
                        objDt.Columns.Add("TRNTYPENM");
                        objDt.Columns.Add("DISP_SRNO");
                        objDt.Columns.Add("DN_STR_TRN_DT");
                        objDt.Columns.Add("DN_STOCK_POST_DT");
                        objDt.Columns.Add("PARTICULARS");
                        objDt.Columns.Add("SAVGRATE");
                        objDt.Columns.Add("STORE_ID");
                        objDt.Columns.Add("RECEIPT_QTY");
                        objDt.Columns.Add("ISSUE_QTY");
                        objDt.Columns.Add("SQTY");
                        objDt.Columns.Add("RECEPITEVALUE");
                        objDt.Columns.Add("ISSUEVALUE");
                        objDt.Columns.Add("LAND_VAL_BASE");
                        objDt.Columns.Add("SVAL");
                        objDt.Columns.Add("VAL_DECIM_LIMIT");
                        objDt.Columns.Add("TOTAL");
                        objDt.Columns.Add("COMAPNYDEC");
                        // mvarproname1 holds the previous row's product id so the second pass can
                        // detect block boundaries.
                        DataRow _row1 = null; string mvarproname1 = "";
                        double porduom = 0;
                        double issueuom = 0;
                        double salagrat = 0;
                        double openingsqty = 0;
                        double openingsvalue = 0;
                        DataRow createrow = null;
                        string Controlrec = "";
                        double presume = 0;
                        double savgrateissue = 0;
                        double savgratepr = 0;
                        double opsvalsumtotal = 0;
                        double issysumtotal = 0;
                        double rccpysumtotal = 0;
                        double postatus = 0;
                        double isstatus = 0;
                        // Second pass: copies each dsTemp row into objDt as text, tracks
                        // per-product receipt and issue totals for the closing rows, and collects
                        // the report-wide totals for the summary.
                        foreach (DataRow _dr in dsTemp.Rows)
                        {
                            _row1 = objDt.NewRow();
                            mvarproname = _dr["PROD_ID"].ToString().Trim();
                            mvarStoreNm = _dr["STORE_NM"].ToString().Trim();
                            mvarrsissuind = _dr["PARTICULARS"].ToString().Trim();

                            // The blank separator row has an empty PROD_ID, which differs from the
                            // previous product. This adds an extra empty row and resets the
                            // per-product totals. The separator itself is then copied too, and the
                            // next product's opening row follows it without a further break
                            // because mvarproname1 is then empty.
                            if (mvarproname != mvarproname1 && mvarproname1 != "")
                            {
                                // _row1 is fresh and empty at this point, so the added row has no
                                // values.
                                objDt.Rows.Add(_row1);
                                _row1 = objDt.NewRow();
                                // Only the four per-product totals are reset; the report-wide
                                // totals keep running.
                                recptopening = 0;
                                distopeningsumtotrcptqty = 0;
                                psumvalsum = 0;
                                distopeningsumtotrcptval = 0;
                            }
                            _row1["MAJ_GRP_NM"] = _dr["MAJ_GRP_NM"].ToString().Trim();
                            _row1["PROD_GR_NM"] = _dr["PROD_GR_NM"].ToString().Trim();
                            _row1["PROD_SUB_GR_NM"] = _dr["PROD_SUB_GR_NM"].ToString().Trim();
                            _row1["PROD_ID"] = _dr["PROD_ID"].ToString().Trim();
                            _row1["PRODNM"] = _dr["PRODNM"].ToString().Trim();
                            _row1["STORE_NM"] = _dr["STORE_NM"].ToString().Trim();
                            _row1["CUOM"] = _dr["CUOM"].ToString().Trim();
                            _row1["TRNTYPENM"] = _dr["TRNTYPENM"].ToString().Trim();
                            _row1["DISP_SRNO"] = _dr["DISP_SRNO"].ToString().Trim();
                            _row1["DN_STR_TRN_DT"] = _dr["DN_STR_TRN_DT"].ToString().Trim();
                            _row1["DN_STOCK_POST_DT"] = _dr["DN_STOCK_POST_DT"].ToString().Trim();
                            _row1["PARTICULARS"] = _dr["PARTICULARS"].ToString().Trim();
                            _row1["STORE_ID"] = _dr["STORE_ID"].ToString().Trim();
                            _row1["SAVGRATE"] = _dr["SAVGRATE"].ToString().Trim();
                            // mvarPProdNm and mvarUM carry the receipt and issue quantity text, or
                            // an empty string when the row has none.
                            mvarPProdNm = Convert.ToString(_dr["RECEIPT_QTY"].ToString() != "" ? _dr["RECEIPT_QTY"] : "");
                            mvarUM = Convert.ToString(_dr["ISSUE_QTY"].ToString().Trim() != "" ? _dr["ISSUE_QTY"] : "");
                            string mvarSqty = _dr["SQTY"].ToString().Trim();
                            string mvarTotamt = Convert.ToString(_dr["RECEPITEVALUE"].ToString().Trim() != "" ? _dr["RECEPITEVALUE"] : "");
                            string mvarTotamt1 = Convert.ToString(_dr["ISSUEVALUE"].ToString().Trim() != "" ? _dr["ISSUEVALUE"] : "");
                            string mvarTotamtsval = _dr["SVAL"].ToString().Trim();
                            _row1["COMAPNYDEC"] = Comapnydec;
                            _row1["RECEIPT_QTY"] = mvarPProdNm;
                            _row1["ISSUE_QTY"] = mvarUM;
                            _row1["SQTY"] = mvarSqty;
                            _row1["VAL_DECIM_LIMIT"] = _dr["VAL_DECIM_LIMIT"].ToString().Trim();
                            _row1["ISSUEVALUE"] = mvarTotamt1;
                            _row1["RECEPITEVALUE"] = mvarTotamt;
                            _row1["SVAL"] = mvarTotamtsval;
                            _row1["LAND_VAL_BASE"] = Convert.ToDouble(_dr["LAND_VAL_BASE"].ToString().Trim() != "" ? _dr["LAND_VAL_BASE"] : null);

                            // On the closing row, the receipt and issue columns are replaced by
                            // this product's totals so far. For example, receipts of 5 and 3 give
                            // RECEIPT_QTY 8. A total is written only when it is above zero.
                            if (mvarrsissuind == "Closing Stock/Total")
                            {
                                if (recptopening > 0)
                                {
                                    _row1["RECEIPT_QTY"] = recptopening;
                                }
                                if (distopeningsumtotrcptqty > 0)
                                {
                                    _row1["ISSUE_QTY"] = distopeningsumtotrcptqty;
                                }
                                if (psumvalsum > 0)
                                {
                                    // psumvalsum holds this product's summed issue values, so it
                                    // goes into ISSUEVALUE.
                                    _row1["ISSUEVALUE"] = psumvalsum;
                                }
                                if (distopeningsumtotrcptval > 0)
                                {
                                    _row1["RECEPITEVALUE"] = distopeningsumtotrcptval;
                                }
                            }
                            // Totals are read from the dsTemp row, not from _row1. The closing row
                            // has no receipt or issue values there, so the totals just written
                            // onto it are not added a second time.
                            porduom = (_dr["RECEIPT_QTY"] != null && _dr["RECEIPT_QTY"].ToString().Trim() != "" ? Convert.ToDouble(_dr["RECEIPT_QTY"].ToString().Trim()) : 0);
                            issueuom = (_dr["ISSUE_QTY"] != null && _dr["ISSUE_QTY"].ToString().Trim() != "" ? Convert.ToDouble(_dr["ISSUE_QTY"].ToString().Trim()) : 0);
                            isstatus = (_dr["ISSUEVALUE"] != null && _dr["ISSUEVALUE"].ToString().Trim() != "" ? Convert.ToDouble(_dr["ISSUEVALUE"].ToString().Trim()) : 0);
                            postatus = (_dr["RECEPITEVALUE"] != null && _dr["RECEPITEVALUE"].ToString().Trim() != "" ? Convert.ToDouble(_dr["RECEPITEVALUE"].ToString().Trim()) : 0);
                            Particulars = _dr["PARTICULARS"].ToString().Trim();
                            // Only opening rows add to the report's opening total, using the
                            // signed SVAL from the opening query.
                            if (Particulars == "Opening Stock")
                            {
                                stockVal = (_dr["SVAL"] != null && _dr["SVAL"].ToString().Trim() != "" ? Convert.ToDouble(_dr["SVAL"].ToString().Trim()) : 0);
                                openingtotalsum += stockVal;

                            }
                            // recptopening, distopeningsumtotrcptqty, distopeningsumtotrcptval and
                            // psumvalsum are per product, cleared at each product change.
                            pqtysum += porduom;
                            recptopening += porduom;
                            distopeningsumtotrcptqty += issueuom;
                            iqtysum += issueuom;
                            distopeningsumtotrcptval += postatus;
                            // openingsclsumtotrcptval and distopeningsumtotrissrval run over the
                            // whole report and feed the summary rows.
                            openingsclsumtotrcptval += postatus;
                            distopeningsumtotrissrval += isstatus;
                            psumvalsum += isstatus;
                            objDt.Rows.Add(_row1);
                            // Remembering the product id here is what lets the next row detect a
                            // block boundary.
                            mvarproname1 = mvarproname.Trim();
                        }

                        // The summary rows are appended after every product block, in a fixed
                        // order: heading, opening, receipts, issues, closing.
                        if (objDt.Rows.Count > 0)
                        {
                            _row1 = objDt.NewRow();
                            _row1["PARTICULARS"] = "Summary :";
                            objDt.Rows.Add(_row1);
                            _row1 = objDt.NewRow();
                            _row1["COMAPNYDEC"] = Comapnydec;
                            _row1["PARTICULARS"] = "Opening Stock Total Value";
                            _row1["SVAL"] = openingtotalsum;
                            objDt.Rows.Add(_row1);
                            _row1 = objDt.NewRow();
                            _row1["COMAPNYDEC"] = Comapnydec;
                            _row1["PARTICULARS"] = "Receipt Total Value";
                            _row1["RECEPITEVALUE"] = openingsclsumtotrcptval;
                            objDt.Rows.Add(_row1);
                            _row1 = objDt.NewRow();
                            _row1["COMAPNYDEC"] = Comapnydec;
                            _row1["PARTICULARS"] = "Issue Total Value";
                            _row1["ISSUEVALUE"] = distopeningsumtotrissrval;
                            objDt.Rows.Add(_row1);
                            _row1 = objDt.NewRow();
                            _row1["COMAPNYDEC"] = Comapnydec;
                            _row1["PARTICULARS"] = "Closing Total Stock Value";
                            // Closing total is opening plus receipts minus issues; for example 500
                            // + 300 - 240 = 560.
                            _row1["SVAL"] = openingtotalsum + openingsclsumtotrcptval - distopeningsumtotrissrval;
                            objDt.Rows.Add(_row1);
                        }
                    }
                
                // Serializes objDt as an array of row objects into the shared returnjson field.
                returnjson = JsonConvert.SerializeObject(objDt);
            }
            catch (Exception ex)
            {
                // On any failure the exception message is logged with the company, user and method
                // name, and returnjson is not assigned in this call.
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnItemStockLedger", null, null, null, null, null);
            }
            // Returns returnjson, which this method sets only when every step above succeeds.
            return returnjson;
        }
    }
}
