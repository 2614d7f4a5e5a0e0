/*
 * Builds a stock ledger summary for a period and returns it as a JSON string, taking its filters
 * from a hashtable of form parameters. The method runs three SQL queries, each over every store of
 * the company through CROSS APPLY on a table-valued function: stock at the from-date, stock at the
 * to-date, and transaction sums between the two dates. It then walks the from-date rows in their
 * query order and merges in the matching transaction sums by store and product, building the
 * working table dtCon. When the report type resolves to 7 and a product's two units differ, that
 * product row is also split into whole converted units plus a remainder row in the base unit. A
 * final pass copies dtCon into dtChk, inserting subtotal and grand-total value rows for the chosen
 * grouping, and dtChk is serialized.
 */
using System;
using System.Collections;
using System.Data;
using System.Linq;
using System.Web.Http;
using Newtonsoft.Json;

namespace MP_RPT_API.Controllers
{
    public partial class MaterialReportController : ApiController
    {
        /// <summary>
        /// Every filter is read from Param by a fixed key, and a missing key becomes an empty
        /// string, which later means that filter is left out of the SQL. Besides Param, the method
        /// uses class members that are not declared locally (compId, objCon, mSql, MPSql,
        /// returnjson, UserId, connString). On success the JSON of dtChk is returned. If an
        /// exception is caught, this call never reaches the assignment to returnjson, so the method
        /// returns whatever returnjson held before.
        /// </summary>
        private string fnStockLedgerSummary(Hashtable Param)
        {
            // The dates are only trimmed here. They are converted to the company's date format
            // further below, once that format has been read.
            string FrmDate = Param["FrmDate"] != null ? Param["FrmDate"].ToString().Trim() : "";
            string ToDate = Param["ToDate"] != null ? Param["ToDate"].ToString().Trim() : "";

            // Values that end up inside quoted SQL literals have every single quote doubled, so
            // "A'B" becomes "A''B" and the literal is not closed early. StoreValue may be a comma
            // list, while StoreValue1 names one store and is used only by the single-store branch.
            string StoreValue = Param["ddlStoreCC"] != null ? Param["ddlStoreCC"].ToString().Trim().Replace("'", "''") : "";
            string StoreValue1 = Param["ddlStoreCC1"] != null ? Param["ddlStoreCC1"].ToString().Trim().Replace("'", "''") : "";
            // The report type, group-by and sort-by values are only compared with constants in C#,
            // never embedded in SQL text, so no quote doubling is applied to them.
            string RprtType = Param["ddlReportType"] != null ? Param["ddlReportType"].ToString().Trim() : "";
            string StoreGroup = Param["ddlGroupCCStore"] != null ? Param["ddlGroupCCStore"].ToString().Trim().Replace("'", "''") : "";
            string MajorGrpId = Param["ddlMajoreGroup"] != null ? Param["ddlMajoreGroup"].ToString().Trim().Replace("'", "''") : "";

            // The product group, sub-group and major-group lists are turned into quoted IN lists
            // below, after their quotes have been doubled here.
            string prodGrpId = Param["ddlproductGroup"] != null ? Param["ddlproductGroup"].ToString().Trim().Replace("'", "''") : "";            
            string prodSubGrpId = Param["ddlProductSubGroup"] != null ? Param["ddlProductSubGroup"].ToString().Trim().Replace("'", "''") : "";
            // The hddlchkprod_1 key holds a single product id. It is compared with "=" in all
            // three queries, not with IN.
            string prodId = Param["hddlchkprod_1"] != null ? Param["hddlchkprod_1"].ToString().Trim().Replace("'", "''") : "";
            string GroupBy = Param["ddlGroupBy"] != null ? Param["ddlGroupBy"].ToString().Trim() : "";
            // GroupBy1 reads the same key as GroupBy, so the two always hold equal values. The
            // grouping passes at the end test one or the other interchangeably.
            string GroupBy1 = Param["ddlGroupBy"] != null ? Param["ddlGroupBy"].ToString().Trim() : "";
            string SortBy = Param["ddlSortBy"] != null ? Param["ddlSortBy"].ToString().Trim() : "";

            string ParentCC = Param["ddlParentCostCenter"] != null ? Param["ddlParentCostCenter"].ToString().Trim().Replace("'", "''") : "";
            // IncludeZero comes from the TotalAmount key. In the code shown, it only decides
            // whether subtotal and grand-total rows get a Total or Gr.Total label in CPRODNM.
            string IncludeZero = Param["TotalAmount"] != null ? Param["TotalAmount"].ToString().Trim() : "";
            string MajorGrpBy = Param["ddlGroupByMajore"] != null ? Param["ddlGroupByMajore"].ToString().Trim().Replace("'", "''") : "";
            // Any of the three spellings that contain 2 collapses to "2", the only value the
            // grouping passes test. For example "1,2" becomes "2", while "1" stays "1" and leaves
            // the total rows unlabelled.
            if (IncludeZero == "2" || IncludeZero == "2,1" || IncludeZero == "1,2")
            {
                IncludeZero = "2";
            }

            // Report types 5 and 6 are both handled as 7. Type 7 is the only value that triggers
            // splitting a product row into whole converted units plus a base-unit remainder row.
            if (RprtType == "5") RprtType = "7";
            if (RprtType == "6") RprtType = "7";

            // strArr is reused as scratch space by each of the list-quoting loops below. Each loop
            // overwrites it before reading it.
            string[] strArr;

            // Turns a comma list into a quoted SQL IN list, so "S1,S2" becomes "'S1','S2'" and a
            // single "S1" becomes "'S1'". The first element is written without a leading comma,
            // which is why the loop tests for an empty accumulator. Spaces around commas are kept
            // inside the quotes.
            if (StoreValue != "")
            {
                strArr = StoreValue.Split(',');
                StoreValue = "";
                for (int s = 0; s < strArr.Length; s++)
                {
                    if (StoreValue == "") StoreValue = "'" + strArr[s] + "'"; else StoreValue = StoreValue + ",'" + strArr[s] + "'";
                }
            }

            // Product group ids get the same comma-to-quoted-list treatment as stores. The result
            // is inserted into MPSql without further quoting.
            if (prodGrpId != "")
            {
                strArr = prodGrpId.Split(',');
                prodGrpId = "";
                for (int s = 0; s < strArr.Length; s++)
                {
                    if (prodGrpId == "") prodGrpId = "'" + strArr[s] + "'"; else prodGrpId = prodGrpId + ",'" + strArr[s] + "'";
                }
            }

            // Sub-group ids are split on hyphens rather than commas, so "A-B" becomes "'A','B'". A
            // value containing commas stays one quoted element.
            if (prodSubGrpId != "")
            {
                strArr = prodSubGrpId.Split('-');
                prodSubGrpId = "";
                for (int s = 0; s < strArr.Length; s++)
                {
                    if (prodSubGrpId == "") prodSubGrpId = "'" + strArr[s] + "'"; else prodSubGrpId = prodSubGrpId + ",'" + strArr[s] + "'";
                }
            }

            // Major group ids are quoted the same way as stores and product groups.
            if (MajorGrpId != "")
            {
                strArr = MajorGrpId.Split(',');
                MajorGrpId = "";
                for (int s = 0; s < strArr.Length; s++)
                {
                    if (MajorGrpId == "") MajorGrpId = "'" + strArr[s] + "'"; else MajorGrpId = MajorGrpId + ",'" + strArr[s] + "'";
                }
            }

            // MajorGrpBy is quoted like MajorGrpId and later narrows the same MAJ_GRP_ID column.
            // When both are given, a row must appear in both lists.
            if (MajorGrpBy != "")
            {
                strArr = MajorGrpBy.Split(',');
                MajorGrpBy = "";
                for (int s = 0; s < strArr.Length; s++)
                {
                    if (MajorGrpBy == "") MajorGrpBy = "'" + strArr[s] + "'"; else MajorGrpBy = MajorGrpBy + ",'" + strArr[s] + "'";
                }
            }

            // dRow is reused throughout the method. It first holds each new dtCon row in the merge
            // loop, then each detail, subtotal and total row of dtChk in the grouping passes.
            DataRow dRow = null;
            // mSql1 holds the to-date stock query and mSql2 holds the period transaction-sum
            // query. MPSql, the from-date query that drives the report, is a class member rather
            // than a local.
            string mSql1 = "";
            string mSql2 = "";

            DataTable dtCon = new DataTable();

            dtCon.Columns.Add("STORE_NM");
            dtCon.Columns.Add("PROD_ID");
            dtCon.Columns.Add("MAJ_GRP_NM");
            dtCon.Columns.Add("PROD_SUB_GR_NM");
            dtCon.Columns.Add("PROD_GR_NM");
            dtCon.Columns.Add("CPRODNM");
            dtCon.Columns.Add("CUOM");
            dtCon.Columns.Add("SRATE");
            dtCon.Columns.Add("SQTY");
            dtCon.Columns.Add("CF");
            dtCon.Columns.Add("STORE_ID");
            dtCon.Columns.Add("SAVGRATE");
            dtCon.Columns.Add("SVAL");
            dtCon.Columns.Add("CRATE");
            dtCon.Columns.Add("CVAL");
            dtCon.Columns.Add("CLR");
            dtCon.Columns.Add("DISP_SRNO");
            dtCon.Columns.Add("TRN_QTY");
            dtCon.Columns.Add("STR_TRN_DT");
            dtCon.Columns.Add("PARTY_SHRT_NM");
            dtCon.Columns.Add("TOTAL_RECP_QTY");
            // VAL_DECIM_LIMIT is the only typed column here. A string such as "0" assigned to it
            // is converted to long by the DataTable.
            dtCon.Columns.Add("VAL_DECIM_LIMIT", typeof(long));         
            dtCon.Columns.Add("COMAPNYDEC");
            dtCon.Columns.Add("BUOM");

            dtCon.AcceptChanges();

            // The company's date format flag is read through the shared mSql member before any
            // report query is built. The report dates depend on this flag.
            mSql = "";
            mSql = "SELECT DEF_DT_FORMAT FROM MST_COMPANY WHERE COMPANY_ID='" + compId.Trim() + "'";
            string strFormate = objCon.Getstringvalue(mSql);

            // When the company's DEF_DT_FORMAT is "1", both dates pass through fnDATEFORMAT; any
            // other value leaves them as received. The ?? turns a null result into an empty
            // string, and quotes are doubled because the dates are embedded as SQL literals.
            string mFDt = (strFormate.Trim() == "1" ? fnDATEFORMAT(FrmDate) : FrmDate);
            string mTDt = (strFormate.Trim() == "1" ? fnDATEFORMAT(ToDate) : ToDate);
            mFDt = (mFDt ?? "").Replace("'", "''");
            mTDt = (mTDt ?? "").Replace("'", "''");

            // All query execution, table building and cell parsing sit inside the try block. A
            // failure in any of the three queries, or in converting a cell to a number, goes to
            // the catch block and is logged.
            try
            {
                // From-date query: every store of the company is passed to STR_FN_DTSTOCKINFO_B
                // with the from-date, giving CTE1 rows keyed by store and product. The '0' and '1'
                // arguments are passed exactly as written, as are the two NULLs.
                MPSql = " WITH CTE1  AS(SELECT K1.COMPANY_ID,K1.STORE_ID,A.STORE_NM,K1.PROD_ID,K1.SQTY,K1.SVAL,K1.SAVGRATE,K1.CQTY,K1.CVAL,K1.CAVGRATE " +
                       " FROM  STR_STORE A CROSS APPLY STR_FN_DTSTOCKINFO_B('" + compId.Trim() + "','" + mFDt + "','0','1',A.STORE_ID,NULL,NULL)" +
                       "  K1 WHERE A.COMPANY_ID='" + compId.Trim() + "'";
                // The outer select joins the product, group, sub-group, major-group,
                // alternative-unit, unit and company tables onto CTE1. CF is 1 when PROD_UOM
                // equals ZB; otherwise it is the alternative unit's CONV_FACTOR, defaulting to 1
                // if no alternative-unit row exists. SAVGRATE is multiplied by the factor, while
                // CQTY, CVAL and CAVGRATE are divided by it. LEFT joins keep a stock row even when
                // a master row is absent, leaving its names null. VAL_DECIM_LIMIT falls back to 0.
                MPSql = MPSql + " )SELECT CMP.VAL_DECIM_LIMIT AS COMAPNYDEC,CTE1.STORE_ID, "
                    + " MG.MAJ_GRP_NM , PG.PROD_GR_NM , SG.PROD_SUB_GR_NM, PR.PROD_ID , "
                    + "isnull(PR.PROD_NM1,'')+' ' +isnull(PR.PROD_NM2,'') AS CPRODNM,"
                    + "CTE1.STORE_NM, CTE1.SQTY,  CTE1.SVAL, "
                    + " IIF(ISNULL(UM.SHRT_NM,'')='',UM.UOM_ID,UM.SHRT_NM) AS CUOM,IIF(ISNULL(UMB.SHRT_NM,'')='',UMB.UOM_ID,UMB.SHRT_NM) AS BUOM,IIF(PR.PROD_UOM=PR.ZB , 1 , (isnull(AU.CONV_FACTOR,1))) CF, "
                    + " CONVERT(NUMERIC(17,6), CTE1.SAVGRATE * IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR))  SAVGRATE, CONVERT(NUMERIC(17,6),CTE1.CQTY	/IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR)) CQTY,"
                    + "   CONVERT(NUMERIC(17,6),CTE1.CVAL /IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR)) CVAL	,"
                    + "  CONVERT(NUMERIC(17,6),CTE1.CAVGRATE /IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR)) CAVGRATE		,ISNULL(UM.VAL_DECIM_LIMIT ,0) AS VAL_DECIM_LIMIT"
                    + " FROM CTE1 LEFT OUTER JOIN "
                    + " MST_PROD PR ON PR.COMPANY_ID=CTE1.COMPANY_ID AND PR.PROD_ID=CTE1.PROD_ID "
                    + " LEFT JOIN MST_PROD_GROUP PG ON PG.COMPANY_ID=PR.COMPANY_ID AND PG.PROD_GR_ID=PR.PROD_GR_ID "
                    + " LEFT JOIN MST_PROD_SUBGROUP SG ON SG.COMPANY_ID=PG.COMPANY_ID AND "
                    + " SG.PROD_GR_ID=PG.PROD_GR_ID AND SG.PROD_SUB_GR_ID=PR.PROD_SUB_GR_ID "
                    + " LEFT JOIN AAMSTM0061 MG ON MG.COMPANY_ID=PG.COMPANY_ID AND MG.MAJ_GRP_ID=PG.MAJ_GRP_ID "
                    + " LEFT OUTER JOIN MST_UOM_ALTERNATIVE AU ON AU.COMPANY_ID=PR.COMPANY_ID AND AU.PROD_ID=PR.PROD_ID AND "
                    + " AU.FROM_UOM_ID=PR.PROD_UOM AND AU.TO_UOM_ID=PR.ZB "
                    + " LEFT JOIN MST_UOM UM ON UM.UOM_ID=PR.PROD_UOM LEFT JOIN MST_UOM UMB ON UMB.UOM_ID=PR.ZB "+
                    "  left JOIN STR_STORE C ON C.COMPANY_ID=CTE1.COMPANY_ID AND C.STORE_ID=CTE1.STORE_ID " +
                    " LEFT JOIN MST_COMPANY CMP on CTE1.COMPANY_ID =CMP.COMPANY_ID " +
                    " WHERE  CTE1.COMPANY_ID='" + compId.Trim() + "'";
                // Each optional filter is appended only when its parameter is non-empty; an empty
                // parameter means no restriction on that column. These conditions apply in the
                // outer WHERE, after the function has already run for every store.
                if (prodId != "") MPSql = MPSql + " AND PR.PROD_ID='" + prodId.Trim() + "'";
                if (prodGrpId != "") MPSql = MPSql + " AND  PG.PROD_GR_ID IN (" + prodGrpId.Trim() + ")";
                if (prodSubGrpId != "")
                    MPSql = MPSql + " AND  SG.PROD_SUB_GR_ID IN (" + prodSubGrpId.Trim() + ")";
                if (MajorGrpId != "") MPSql = MPSql + " AND  MG.MAJ_GRP_ID IN (" + MajorGrpId.Trim() + ")";
                // MajorGrpBy filters the same column as MajorGrpId, so when both are given the two
                // IN conditions must both hold.
                if (MajorGrpBy != "") MPSql = MPSql + " AND  MG.MAJ_GRP_ID IN (" + MajorGrpBy.Trim() + ")";

                // ParentCC is wrapped in quotes as one literal, so although IN is used it matches
                // a single COST_GR_ID value. Stores are limited to those whose cost group matches.
                if (ParentCC != "")
                {
                    MPSql = MPSql + " AND CTE1.STORE_ID in (SELECT STORE_ID FROM STR_STORE WHERE COMPANY_ID='" +
                        compId + "' AND COST_GR_ID IN ('" + ParentCC + "'))";
                }

                // A store group keeps only the stores that STR_GR_ID maps to in AASTRM0042 for
                // this company.
                if (StoreGroup != "")
                {
                    MPSql = MPSql + " and CTE1.STORE_ID in (SELECT STORE_ID FROM AASTRM0042 WHERE COMPANY_ID='" +
                        compId + "' AND STR_GR_ID= '" + StoreGroup + "') ";
                }

                // StoreValue was already turned into a quoted list above, so it is inserted here
                // without further quotes.
                if (StoreValue.Trim() != "")
                    MPSql = MPSql + "AND CTE1.STORE_ID IN (" + StoreValue.Trim() + ")";

                // To-date query: the same stock function is called with the to-date and the
                // arguments '999999' and 1, passed as written. Only the store list and product id
                // narrow it, not the group filters. Its rows are used only by lookup on store and
                // product, so rows that MPSql excludes are simply never matched.
                mSql1 = "  WITH CTE3 "
                                + " AS(SELECT K1.COMPANY_ID,K1.STORE_ID,A.STORE_NM,K1.PROD_ID,K1.SQTY,K1.SVAL,K1.SAVGRATE,K1.CQTY,K1.CVAL,K1.CAVGRATE " +
                " FROM  STR_STORE A CROSS APPLY STR_FN_DTSTOCKINFO_B('" + compId.Trim() + "','" + mTDt + "','999999',1,A.STORE_ID,NULL,NULL)" +
                "  K1  WHERE \tA.COMPANY_ID='" + compId.Trim() + "'";
                // The store list goes into CTE3's own WHERE, so the function is evaluated only for
                // the listed stores.
                if (StoreValue.Trim() != "") {
                    mSql1 =  mSql1 + " AND A.STORE_ID IN (" + StoreValue.Trim() + ")";
                }

                if (prodId != "") {
                    mSql1 = mSql1 + " AND K1.PROD_ID='" + prodId.Trim() + "'";
                }

                // The CTE is closed and all its columns are selected, although the merge loop only
                // checks whether a matching row exists.
                mSql1 =mSql1 +") SELECT * FROM CTE3";

                // Transaction query: STR_FN_STRTRNSUM_B returns, for each store and product
                // between the two dates, the six quantity columns RQ, RTQ, SIQ, IQ, ITQ and SOQ
                // and the six matching value columns. As with mSql1, only the store list and
                // product id narrow it.
                mSql2 = @" WITH CTE2   AS(SELECT K1.COMPANY_ID,K1.STORE_ID,K1.PROD_ID " +
                    " ,K1.RQ,K1.RTQ,K1.SIQ,K1.IQ,K1.ITQ,K1.SOQ,  K1.RV	,K1.RTV	,K1.SIV	,K1.IV	,K1.ITV	,K1.SOV	" +
                    "FROM STR_STORE A CROSS APPLY  DBO.STR_FN_STRTRNSUM_B(A.COMPANY_ID,'" + mFDt + "','" + mTDt + "',A.STORE_ID,NULL,NULL)  K1" +
                    "  WHERE A.COMPANY_ID='" + compId.Trim() + "'";
                
                  if (StoreValue.Trim() != "") {
                    mSql2 = mSql2 + " AND A.STORE_ID IN (" + StoreValue.Trim() + ")";
                }

                if (prodId != "")
                {
                    mSql2 = mSql2 + " AND K1.PROD_ID='" + prodId.Trim() + "'";
                }

                // The CTE is closed after the optional filters, because they belong inside CTE2's
                // WHERE clause.
                mSql2 = mSql2 +")SELECT * FROM CTE2 ";


                #region MultiNew
                // Single-store mode applies when StoreValue1 is neither empty nor "ALL". It
                // rebuilds all three queries from scratch, discarding every filter appended above.
                // The group, cost-centre, store-group and product filters are then re-applied to
                // MPSql, but the StoreValue list is not; the store comes only from StoreValue1,
                // wrapped in quotes as one literal.
                if (StoreValue1.Trim() != "" && StoreValue1.Trim() != "ALL")
                {
                    // Here the store condition sits inside CTE1 rather than in the outer WHERE, so
                    // the stock function runs only for that one store. The outer select is
                    // otherwise the same as in the multi-store query.
                    MPSql = " WITH CTE1  AS(SELECT K1.COMPANY_ID,K1.STORE_ID,A.STORE_NM,K1.PROD_ID,K1.SQTY,K1.SVAL,K1.SAVGRATE,K1.CQTY,K1.CVAL,K1.CAVGRATE " +
                       " FROM  STR_STORE A CROSS APPLY STR_FN_DTSTOCKINFO_B('" + compId.Trim() + "','" + mFDt + "','0','1',A.STORE_ID,NULL,NULL)" +
                       "  K1 WHERE A.COMPANY_ID='" + compId.Trim() + "'"+
                    "   AND A.STORE_ID IN ('" + StoreValue1.Trim() + "'))" +
                        "  SELECT CMP.VAL_DECIM_LIMIT AS COMAPNYDEC,CTE1.STORE_ID, "
                    + " MG.MAJ_GRP_NM , PG.PROD_GR_NM , SG.PROD_SUB_GR_NM, PR.PROD_ID , "
                    + "isnull(PR.PROD_NM1,'')+' ' +isnull(PR.PROD_NM2,'') AS CPRODNM,"
                    + "CTE1.STORE_NM, CTE1. SQTY,  CTE1.SVAL, "
                    + " IIF(ISNULL(UM.SHRT_NM,'')='',UM.UOM_ID,UM.SHRT_NM) AS CUOM,IIF(ISNULL(UMB.SHRT_NM,'')='',UMB.UOM_ID,UMB.SHRT_NM) AS BUOM,IIF(PR.PROD_UOM=PR.ZB , 1 ,(isnull(AU.CONV_FACTOR,1))) CF, "
                    + "CONVERT(NUMERIC(17,6), CTE1.SAVGRATE * IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR))  SAVGRATE, CONVERT(NUMERIC(17,6),CTE1.CQTY	/IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR)) CQTY,"
                    + "   CONVERT(NUMERIC(17,6),CTE1.CVAL /IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR)) CVAL	,"
                    + "  CONVERT(NUMERIC(17,6),CTE1.CAVGRATE /IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR)) CAVGRATE	,ISNULL(UM.VAL_DECIM_LIMIT ,0) AS VAL_DECIM_LIMIT\t" +
                    " FROM CTE1 LEFT OUTER JOIN "
                    + " MST_PROD PR ON PR.COMPANY_ID=CTE1.COMPANY_ID AND PR.PROD_ID=CTE1.PROD_ID "
                    + " LEFT JOIN MST_PROD_GROUP PG ON PG.COMPANY_ID=PR.COMPANY_ID AND PG.PROD_GR_ID=PR.PROD_GR_ID "
                    + " LEFT JOIN MST_PROD_SUBGROUP SG ON SG.COMPANY_ID=PG.COMPANY_ID AND "
                    + " SG.PROD_GR_ID=PG.PROD_GR_ID AND SG.PROD_SUB_GR_ID=PR.PROD_SUB_GR_ID "
                    + " LEFT JOIN AAMSTM0061 MG ON MG.COMPANY_ID=PG.COMPANY_ID AND MG.MAJ_GRP_ID=PG.MAJ_GRP_ID "
                    + " LEFT OUTER JOIN MST_UOM_ALTERNATIVE AU ON AU.COMPANY_ID=PR.COMPANY_ID AND AU.PROD_ID=PR.PROD_ID AND "
                    + " AU.FROM_UOM_ID=PR.PROD_UOM AND AU.TO_UOM_ID=PR.ZB "
                    + " LEFT JOIN MST_UOM UM ON UM.UOM_ID=PR.PROD_UOM LEFT JOIN MST_UOM UMB ON UMB.UOM_ID=PR.ZB " +
                    "  LEFT JOIN MST_COMPANY CMP on CTE1.COMPANY_ID =CMP.COMPANY_ID left JOIN STR_STORE C ON C.COMPANY_ID=CTE1." +
                    "COMPANY_ID AND C.STORE_ID=CTE1.STORE_ID"+
                    " WHERE  CTE1.COMPANY_ID='" + compId.Trim() + "' ";
                    // The to-date query is rebuilt for the single store. Its product filter is
                    // added further down, before the CTE is closed.
                    mSql1 = " WITH CTE3 "
                        + " AS(SELECT K1.COMPANY_ID,K1.STORE_ID,A.STORE_NM,K1.PROD_ID,K1.SQTY,K1.SVAL,K1.SAVGRATE,K1.CQTY,K1.CVAL,K1.CAVGRATE " +
                            " FROM  STR_STORE A CROSS APPLY STR_FN_DTSTOCKINFO_B('" + compId.Trim() + "','" + mTDt + "','999999',1,A.STORE_ID,NULL,NULL)" +
                            "  K1  WHERE \tA.COMPANY_ID='" + compId.Trim() + "'";
                    // This test always passes inside this branch, because the branch is entered
                    // only when StoreValue1 is non-empty.
                    if (StoreValue1 != "")
                    {
                        mSql1 = mSql1 + " AND A.STORE_ID IN ('" + StoreValue1.Trim() + "')";
                    }

                    // The transaction query is rebuilt for the single store in the same way.
                    mSql2 = @" WITH CTE2   AS(SELECT K1.COMPANY_ID,K1.STORE_ID,K1.PROD_ID " +
                        " ,K1.RQ,K1.RTQ,K1.SIQ,K1.IQ,K1.ITQ,K1.SOQ,  K1.RV	,K1.RTV	,K1.SIV	,K1.IV	,K1.ITV	,K1.SOV	" +
                        "FROM STR_STORE A CROSS APPLY  DBO.STR_FN_STRTRNSUM_B(A.COMPANY_ID,'" + mFDt + "','" + mTDt + "',A.STORE_ID,NULL,NULL)  K1" +
                        "  WHERE \tA.COMPANY_ID='" + compId.Trim() + "' ";
                    if (StoreValue1 != "")
                    {
                        mSql2 = mSql2 + " AND A.STORE_ID IN ('" + StoreValue1.Trim() + "')";
                    }

                    // The product filter is applied to both rebuilt side queries, as in the
                    // multi-store path.
                    if (prodId != "")
                    {
                        mSql2 = mSql2 + " AND K1.PROD_ID='" + prodId.Trim() + "'";
                    }

                    if (prodId != "")
                    {
                        mSql1 = mSql1 + " AND K1.PROD_ID='" + prodId.Trim() + "'";
                    }

                    // The to-date CTE is closed only after every condition inside it has been
                    // appended.
                    mSql1 = mSql1 + " )SELECT * FROM CTE3";

                    // The group filters go on the rebuilt MPSql's outer WHERE, in the same order
                    // as in the multi-store path.
                    if (prodGrpId != "")
                        MPSql = MPSql + " AND  PG.PROD_GR_ID IN (" + prodGrpId.Trim() + ")";

                    if (prodSubGrpId != "")
                        MPSql = MPSql + " AND  SG.PROD_SUB_GR_ID IN (" + prodSubGrpId.Trim() + ")";

                    if (MajorGrpId != "")
                        MPSql = MPSql + " AND  MG.MAJ_GRP_ID IN (" + MajorGrpId.Trim() + ")";

                    if (MajorGrpBy != "")
                        MPSql = MPSql + " AND  MG.MAJ_GRP_ID IN (" + MajorGrpBy.Trim() + ")";

                    // The cost-centre and store-group conditions are the same as in the
                    // multi-store path, but here they combine with the single store already fixed
                    // inside CTE1.
                    if (ParentCC != "")
                    {
                        MPSql = MPSql + " AND CTE1.STORE_ID in (SELECT STORE_ID FROM STR_STORE WHERE COMPANY_ID='" +
                            compId + "' AND COST_GR_ID IN ('" + ParentCC + "'))";
                    }

                    if (StoreGroup != "")
                    {
                        MPSql = MPSql + " and CTE1.STORE_ID in (SELECT STORE_ID FROM AASTRM0042 WHERE COMPANY_ID='" +
                            compId + "' AND STR_GR_ID= '" + StoreGroup + "') ";
                    }

                    // The product filter on MPSql is appended last here, whereas in the
                    // multi-store path it comes first. The lower-case pr alias still refers to
                    // MST_PROD PR, since SQL Server aliases ignore case under the usual
                    // collations.
                    if (prodId != "")
                        MPSql = MPSql + " and pr.PROD_ID='" + prodId.Trim() + "'";

                    // The transaction CTE is closed last, after its product condition.
                    mSql2 = mSql2 + " )SELECT * FROM CTE2";
                }

            #endregion


                #region GroupBy_SortBy
                // ORDER BY is appended after every WHERE filter. The grouping passes insert a
                // subtotal whenever the group name changes between consecutive rows, so this sort
                // is what keeps each group's rows together. A new group-by value needs a matching
                // branch here as well as a pass below.
                if (GroupBy == "3") // Based on Goods GR
                {
                    MPSql = MPSql + " order by";
                    // For product-group grouping, SortBy "2" orders products inside each group by
                    // PROD_ID and "1" orders them by the combined name CPRODNM. Store name is the
                    // final key.
                    if (SortBy == "2")
                    {
                        MPSql = MPSql + " PG.PROD_GR_NM,PR.PROD_ID,STORE_NM,CPRODNM";
                    }
                    if (SortBy == "1")
                    {
                        MPSql = MPSql + " PG.PROD_GR_NM,CPRODNM,STORE_NM ";
                    }
                }

                // For sub-group grouping, rows are ordered by group and then sub-group name. Here
                // SortBy "2" sorts products by name and "1" by PROD_ID, the reverse of the
                // product-group branch.
                if (GroupBy == "4") //Based on Goods Sub GR
                {
                    MPSql = MPSql + " order by  ";
                    if (SortBy == "2")
                    {
                        MPSql = MPSql + "PG.PROD_GR_NM,SG.PROD_SUB_GR_NM,CPRODNM,CTE1.STORE_NM";
                    }
                    if (SortBy == "1")
                    {
                        MPSql = MPSql + "PG.PROD_GR_NM,SG.PROD_SUB_GR_NM, PR.PROD_ID,CTE1.STORE_NM";

                    }

                }

                // For major-group grouping, SortBy "2" sorts by product name within each major
                // group, and any other value sorts by PROD_ID.
                if (GroupBy == "2") // Based On Major Group
                {
                    if (SortBy == "2")
                    {
                        MPSql = MPSql + " ORDER BY MG.MAJ_GRP_NM,CPRODNM,CTE1.STORE_NM";

                    }
                    else
                    {
                        MPSql = MPSql + " ORDER BY MG.MAJ_GRP_NM,PR.PROD_ID,CTE1.STORE_NM";

                    }

                }

                // For plain product listing with no subtotals, SortBy "2" sorts by name and any
                // other value sorts by PROD_ID, with store name as the tiebreaker.
                if (GroupBy == "1") // Based on Goods
                {
                    if (SortBy == "2")
                    {
                        MPSql = MPSql + " ORDER BY CPRODNM ,CTE1.STORE_NM";

                    }
                    else
                    {
                        MPSql = MPSql + "ORDER BY PR.PROD_ID,CTE1.STORE_NM";

                    }

                }


                #endregion


                // All three queries run before any merging. dt drives the loop, while dtTran and
                // dtRTran are only searched by STORE_ID and PROD_ID.
                DataTable dt = objCon.GetDatatable(MPSql);
                DataTable dtTran = objCon.GetDatatable(mSql2);

                DataTable dtRTran = objCon.GetDatatable(mSql1);

                // Every column of the fetched table and of dtCon is made writable before any rows
                // are built.
                foreach (DataColumn dc in dt.Columns)
                {
                    dc.ReadOnly = false;
                }
                foreach (DataColumn dc in dtCon.Columns)
                {
                    dc.ReadOnly = false;
                }
                // Per-row working values, reset at the top of each merge iteration. openQtyBase,
                // RQTY through SOQty, newRCQ, newISQ and ocloseqty hold quantities as the queries
                // returned them. openqty, Toper, TRQ, TSI, TI, TIT, SOQ, newRCQq, TTQI and
                // ocloseqq hold the same figures divided by the row's CF.
                double openqty = 0;
                double openAmt = 0;
                double ocloseAmt = 0;
                double ocloseqty = 0;
                double ocloseqq = 0;
                double openQtyBase = 0;

                double RQTY = 0;
                double RTQTY = 0;
                double SIQTY = 0;
                double IISSUEDQTY = 0;
                double ITQTY = 0;
                double SOQty = 0;

                double RVALUE = 0;
                double RTVALUE = 0;
                double SIVALUE = 0;
                double IISSUEDVALUE = 0;
                double ITVALUE = 0;
                double SOVALUE = 0;

                double Toper = 0;
                double TRQ = 0;
                double TSI = 0;
                double TI = 0;
                double TIT = 0;
                double SOQ = 0;

                double newRCQ = 0;
                double newRCQq = 0;
                double newISQ = 0;
                double TTQI = 0;
                double RecVal = 0;
                double IssuedVal = 0;

                // TranUOM takes the row's BUOM and TranCUOM its CUOM. Comparing the two decides
                // whether split mode applies to the product.
                String TranUOM = "";
                String TranCUOM = "";
                string prod_group = "";
                string prod_GRP = "";
                string Maj_Grp_NM = "";
                int compDeem = 0;

                // The group accumulators (the ...Gr variables plus RV, RTV, SIV, IV, ITV and SOV)
                // are cleared each time a subtotal row is written. The grand-total accumulators
                // (...Cn and ...ITOT) are never cleared, so they run over the whole table.
                double openAmtGr = 0;
                double RecValGr = 0;
                double IssuedValGr = 0;
                double ocloseAmtGr = 0;
                double RV = 0;
                double RTV = 0;
                double SIV = 0;
                double IV = 0;
                double ITV = 0;
                double SOV = 0;

                double openAmtCn = 0;
                double RecValCn = 0;
                double IssuedVaITOT = 0;
                double ocloseAmtCn = 0;
                double RVITOT = 0;
                double RTVITOT = 0;
                double SIVITOT = 0;
                double IVITOT = 0;
                double ITVITOT = 0;
                double SOVITOT = 0;

                // dtChk is the table that is finally serialized. It receives columns only when the
                // from-date query returned rows, so with no data it is serialized with neither
                // columns nor rows.
                DataTable dtChk = new DataTable();

                // CQty is not a quantity. It is a sum used only to decide whether the current
                // product row holds any figure at all.
                double CQty = 0;

                // The movement, closing and total columns are added to dtCon only when there is
                // data, since they are filled only inside this branch.
                if (dt.Rows.Count > 0)
                {

                    dtCon.Columns.Add("RQ", typeof(string));
                    dtCon.Columns.Add("RTQ", typeof(string));
                    dtCon.Columns.Add("SIQ", typeof(string));

                    dtCon.Columns.Add("IQ", typeof(string));
                    dtCon.Columns.Add("ITQ", typeof(string));
                    dtCon.Columns.Add("SOQ", typeof(string));

                    dtCon.Columns.Add("RV", typeof(string));
                    dtCon.Columns.Add("RTV", typeof(string));
                    dtCon.Columns.Add("SIV", typeof(string));

                    dtCon.Columns.Add("IV", typeof(string));
                    dtCon.Columns.Add("ITV", typeof(string));
                    dtCon.Columns.Add("SOV", typeof(string));
                    dtCon.Columns.Add("C_QTY", typeof(string));
                    dtCon.Columns.Add("C_VAL", typeof(string));
                    dtCon.Columns.Add("TOTALISSUED", typeof(string));
                    dtCon.Columns.Add("TOTALRECEIPTS", typeof(string));


                    dtCon.Columns.Add("TOTAL", typeof(string));

                    dtCon.AcceptChanges();

                    // The merge loop makes one pass over the from-date rows in query order. That
                    // order carries the ORDER BY through to dtCon and then to the grouping passes.
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        // Every per-row figure goes back to zero, so a product with no transaction
                        // row does not inherit the previous product's receipt or issue figures.
                        CQty = 0;
                        ocloseAmt = IssuedVal = RecVal = newISQ = newRCQ = SOQty = SOVALUE = ITVALUE = IISSUEDVALUE = SIVALUE = RTVALUE = RVALUE = 0;
                        ITQTY = IISSUEDQTY = SIQTY = RTQTY = RQTY = openQtyBase = openAmt = ocloseqty = 0;
                        openqty = SOQ = TIT = TI = TSI = TRQ = Toper = TTQI = newRCQq = 0;
                        TranUOM = dt.Rows[i]["BUOM"].ToString().Trim();
                        TranCUOM = dt.Rows[i]["CUOM"].ToString().Trim();
                      
                        prod_group = dt.Rows[i]["PROD_GR_NM"].ToString().Trim();                    
                        // The new row is filled from the query row but added to dtCon only after
                        // the presence test further down.
                        dRow = dtCon.NewRow();
                        dRow["MAJ_GRP_NM"] = dt.Rows[i]["MAJ_GRP_NM"].ToString().Trim();
                        dRow["PROD_GR_NM"] = dt.Rows[i]["PROD_GR_NM"].ToString().Trim();
                        dRow["PROD_SUB_GR_NM"] = dt.Rows[i]["PROD_SUB_GR_NM"].ToString().Trim();
                        dRow["PROD_ID"] = dt.Rows[i]["PROD_ID"].ToString().Trim();
                      
                        dRow["CPRODNM"] = dt.Rows[i]["CPRODNM"].ToString().Trim();
                    
                        // An empty SQTY cell, including a database null whose ToString is empty,
                        // counts as 0.
                        openQtyBase = Convert.ToDouble(dt.Rows[i]["SQTY"].ToString().Trim() != "" ?
                            dt.Rows[i]["SQTY"] : 0);
                        openAmt = Convert.ToDouble(dt.Rows[i]["SVAL"].ToString());
                        // CF is copied unconverted, so the client can see the factor behind the
                        // converted quantities.
                        dRow["CF"] = dt.Rows[i]["CF"];
                        dRow["STORE_ID"] = dt.Rows[i]["STORE_ID"].ToString().Trim();
                        dRow["STORE_NM"] = dt.Rows[i]["STORE_NM"].ToString().Trim();
                        dRow["CUOM"] = dt.Rows[i]["CUOM"].ToString().Trim();
                        dRow["SAVGRATE"] = dt.Rows[i]["SAVGRATE"];

                        // The query already supplies 0 when the product has no unit row, so
                        // deemLimit is the unit's decimal setting or 0.
                        int deemLimit = Convert.ToInt32(dt.Rows[i]["VAL_DECIM_LIMIT"] != "" ? dt.Rows[i]["VAL_DECIM_LIMIT"] : 0);
                        dRow["VAL_DECIM_LIMIT"] = deemLimit;

                       // compDeem keeps the value of the last row processed. The product-group,
                       // sub-group and major-group passes stamp that value on their subtotal and
                       // total rows.
                       compDeem = Convert.ToInt32(dt.Rows[i]["COMAPNYDEC"]);
                       dRow["COMAPNYDEC"] = compDeem;

                        
                        // bCF is the divisor for every converted quantity of this row. It is 1
                        // when the product's two units are the same.
                        double bCF = Convert.ToDouble(dt.Rows[i]["CF"].ToString());
                        
                         // openqty is the base quantity divided by CF, passed through fnDecimalStr
                         // with the product's decimal limit and read back as a double. For
                         // example, 120 with CF 12 gives 10.
                         openqty = openQtyBase / bCF;
                        openqty = Convert.ToDouble(fnDecimalStr(openqty, deemLimit, 4));
                          
                         // Cells are written only for non-zero figures, so zero shows as an empty
                         // cell. The grouping passes read empty cells back as 0.
                         if (openQtyBase != 0)
                        dRow["SQTY"] = openqty;
                        
                         if (openAmt != 0)
                             dRow["SVAL"] = openAmt;

                        // The transaction sums for this store and product are found with
                        // DataTable.Select. Only the first match, at index j (zero), is read.
                        DataRow[] foundrows = dtTran.Select(" STORE_ID = '" + dt.Rows[i]["STORE_ID"].ToString().Trim() + "' and PROD_ID ='" +
                            dt.Rows[i]["PROD_ID"].ToString().Trim() + "'");

                        int j = 0;

                        if ((foundrows.Count()) > 0)
                        {
                            // As with SQTY, an empty cell counts as 0 for each quantity.
                            RQTY    = Convert.ToDouble(foundrows[j]["RQ"].ToString().Trim()   != "" ? foundrows[j]["RQ"] : 0);
                            RTQTY   = Convert.ToDouble(foundrows[j]["RTQ"].ToString().Trim()  != "" ? foundrows[j]["RTQ"] : 0);
                            SIQTY   = Convert.ToDouble(foundrows[j]["SIQ"].ToString().Trim()  != "" ? foundrows[j]["SIQ"] : 0);
                            IISSUEDQTY = Convert.ToDouble(foundrows[j]["IQ"].ToString().Trim()    != "" ? foundrows[j]["IQ"] : 0);
                            ITQTY = Convert.ToDouble(foundrows[j]["ITQ"].ToString().Trim()    != "" ? foundrows[j]["ITQ"] : 0);
                            SOQty = Convert.ToDouble(foundrows[j]["SOQ"].ToString().Trim()    != "" ? foundrows[j]["SOQ"] : 0);

                            // The six value columns are read the same way but are never divided by
                            // CF.
                            RVALUE      = Convert.ToDouble(foundrows[j]["RV"].ToString().Trim()   != "" ? foundrows[j]["RV"] : 0);
                            RTVALUE     = Convert.ToDouble(foundrows[j]["RTV"].ToString().Trim()  != "" ? foundrows[j]["RTV"] : 0);
                            SIVALUE     = Convert.ToDouble(foundrows[j]["SIV"].ToString().Trim()  != "" ? foundrows[j]["SIV"] : 0);
                            IISSUEDVALUE = Convert.ToDouble(foundrows[j]["IV"].ToString().Trim()    != "" ? foundrows[j]["IV"] : 0);
                            ITVALUE = Convert.ToDouble(foundrows[j]["ITV"].ToString().Trim()    != "" ? foundrows[j]["ITV"] : 0);
                            SOVALUE = Convert.ToDouble(foundrows[j]["SOV"].ToString().Trim()    != "" ? foundrows[j]["SOV"] : 0);
                            // Each of the six quantities is divided by CF and passed through
                            // fnDecimalStr with the product's decimal limit, as was done for the
                            // from-date quantity.
                            Toper = (RQTY/bCF);
                            Toper = Convert.ToDouble(fnDecimalStr(Toper, deemLimit, 4));

                        TRQ = (RTQTY/bCF);
                        TRQ = Convert.ToDouble(fnDecimalStr(TRQ, deemLimit, 4));

                        TSI = (SIQTY/bCF);
                        TSI = Convert.ToDouble(fnDecimalStr(TSI, deemLimit, 4));

                        TI = (IISSUEDQTY/bCF);
                        TI = Convert.ToDouble(fnDecimalStr(TI, deemLimit, 4));

                        TIT = (ITQTY/bCF);
                        TIT = Convert.ToDouble(fnDecimalStr(TIT, deemLimit, 4));

                        SOQ = (SOQty/bCF);
                        SOQ = Convert.ToDouble(fnDecimalStr(SOQ, deemLimit, 4));



                        // RQ is tested on its converted value, while RTQ and SIQ are tested on
                        // their raw values. In each case a zero leaves the cell empty.
                        if (Toper != 0) dRow["RQ"] = Toper;
                        if (RTQTY != 0) dRow["RTQ"] = TRQ;
                        if (SIQTY != 0) dRow["SIQ"] = TSI;

                        // Net receipts are computed in base units as RQ - RTQ + SIQ, for example
                        // 40 - 5 + 0 = 35. The converted form goes to TOTAL_RECP_QTY.
                        newRCQ = RQTY - RTQTY + SIQTY;

                        newRCQq = (newRCQ / bCF);
                        newRCQq = Convert.ToDouble(fnDecimalStr(newRCQq, deemLimit, 4));


                        if (newRCQq != 0) dRow["TOTAL_RECP_QTY"] = newRCQq;
                        if (TI != 0) dRow["IQ"] = TI;
                        if (TIT != 0) dRow["ITQ"] = TIT;
                        if (SOQ != 0) dRow["SOQ"] = SOQ;

                        // Net issues are computed in base units as IQ - ITQ + SOQ, for example 30
                        // - 0 + 10 = 40. The converted form goes to TOTALISSUED.
                        newISQ = IISSUEDQTY - ITQTY + SOQty;
                        TTQI = newISQ / bCF;
                        TTQI = Convert.ToDouble(fnDecimalStr(TTQI, deemLimit, 4));


                        if (TTQI != 0) dRow["TOTALISSUED"] = TTQI;

                        // Values are written unconverted, since only quantities depend on the
                        // unit.
                        if (RVALUE != 0) dRow["RV"] = RVALUE;
                        if (RTVALUE != 0) dRow["RTV"] = RTVALUE;
                        if (SIVALUE != 0) dRow["SIV"] = SIVALUE;

                            // The receipt value is RV - RTV + SIV, for example 3500 - 500 + 0 =
                            // 3000, and is stored in TOTALRECEIPTS.
                            RecVal = RVALUE - RTVALUE + SIVALUE;
                            if (RecVal != 0) dRow["TOTALRECEIPTS"] = RecVal;

                            if (IISSUEDVALUE != 0) dRow["IV"] = IISSUEDVALUE;
                            if (ITVALUE != 0) dRow["ITV"] = ITVALUE;
                            if (SOVALUE != 0) dRow["SOV"] = SOVALUE;


                            // The issue value is IV - ITV + SOV, stored in the column named TOTAL,
                            // for example 3000 - 0 + 1000 = 4000.
                            IssuedVal = IISSUEDVALUE - ITVALUE + SOVALUE;
                            if (IssuedVal != 0) dRow["TOTAL"] = IssuedVal;

                            j = j + 1;

                        }
                        // The quantity at the to-date is computed in base units before conversion:
                        // from-date quantity plus net receipts minus net issues. For example, 100
                        // + 35 - 40 = 95, and with CF 5 the C_QTY cell gets 19. When no
                        // transaction row was found, both nets are still 0, so the result equals
                        // the from-date quantity.
                        ocloseqty = openQtyBase + newRCQ - newISQ;
                        
                        ocloseqq = ocloseqty / bCF;
                        ocloseqq = Convert.ToDouble(fnDecimalStr(ocloseqq, deemLimit, 4));
                        if (ocloseqq != 0)  dRow["C_QTY"] = ocloseqq;


                        // dtvTran is another reference to dtRTran, not a copy.
                        DataTable dtvTran = dtRTran;

                        DataRow[] dtvrows = dtvTran.Select(" STORE_ID = '" + dt.Rows[i]["STORE_ID"].ToString().Trim() + "' and PROD_ID ='" +
                           dt.Rows[i]["PROD_ID"].ToString().Trim() + "'");

                        // C_VAL is written only when the to-date query also returned this store
                        // and product. Its value is derived from the from-date value and the net
                        // receipt and issue values, not read from that query. For example, 10000 +
                        // 3000 - 4000 = 9000.
                        if ((dtvrows.Count()) > 0)
                        {                           
                            ocloseAmt = openAmt + RecVal - IssuedVal;
                            if (ocloseAmt != 0) dRow["C_VAL"] = ocloseAmt;
                        }

                        // CQty adds values and converted quantities together purely as a presence
                        // test. The row enters dtCon only when the sum is non-zero, so a product
                        // with no from-date, movement or to-date figures is left out.
                        CQty = ocloseAmt + IssuedVal + RecVal + SIVALUE + RTVALUE + RVALUE + openAmt + IISSUEDVALUE + ITVALUE + SOVALUE + Toper + TRQ + TSI + TI + TIT + SOQ
                                        + openqty + newRCQq + TTQI;
                        if (CQty != 0) dtCon.Rows.Add(dRow);


                        // Split mode applies only when BUOM differs from CUOM and CQty is
                        // non-zero. The CQty check means the row was just added, so dtCon's last
                        // row is this product's row.
                        if ( RprtType == "7")
                        {

                            if (TranUOM != TranCUOM && CQty != 0)
                            {
                                // Whole-unit counts are held as int, so each base quantity divided
                                // by CF is truncated toward zero before the remainder is taken.
                                int RTopQty1 = 0;
                                int RQF = 0;
                                int RTRQYQty2 = 0;
                                int RTSIQty3  = 0;
                                int RTIIQty4 =0;
                                int RTITQty5 = 0;
                                int RTSOQty6 = 0;
                                int RTTRECQty8 = 0;
                                int RTTIQty9 = 0;
                                int RTOCQty10 = 0;

                                double RTopVal1 = 0;
                                double RTRQYVal2 = 0;
                                double RTSIVal3 =0;
                                double RTSIQVal = 0;
                                double RTIIVal4 =0;
                                double RTITVal5 =0;
                                double RTSOVal6 =0;
                                double RTTRECVal8 = 0;
                                double RTTIVal9  =0;
                                double RTOCVal10 = 0;

                                // Each base quantity is split into whole converted units and a
                                // base-unit remainder. For example, with CF 12, a from-date
                                // quantity of 25 gives 2 whole units and a remainder of 25 - 24 =
                                // 1, and receipts of 30 give 2 units and 6.
                                RTopQty1 = Convert.ToInt32(Math.Truncate(openQtyBase / bCF));
                                RQF = Convert.ToInt32(Math.Truncate(RQTY / bCF));
                                RTRQYQty2  = Convert.ToInt32(Math.Truncate(RTQTY / bCF));
                                RTSIQty3   = Convert.ToInt32(Math.Truncate(SIQTY / bCF));
                                RTIIQty4    = Convert.ToInt32(Math.Truncate(IISSUEDQTY / bCF));
                                RTSOQty6 = Convert.ToInt32(Math.Truncate(SOQty / bCF));
                                RTITQty5 = Convert.ToInt32(Math.Truncate(ITQTY / bCF));
                                RTTRECQty8 = Convert.ToInt32(Math.Truncate(newRCQ / bCF));
                                RTTIQty9 = Convert.ToInt32(Math.Truncate(newISQ / bCF));
                                RTOCQty10 = Convert.ToInt32(Math.Truncate(ocloseqty / bCF));

                                RTopVal1 = openQtyBase - RTopQty1 * bCF;
                                RTRQYVal2 = RQTY - RQF * bCF;
                                RTSIVal3 = RTQTY - RTRQYQty2 * bCF;
                                RTSIQVal = SIQTY - RTSIQty3 * bCF;
                                RTIIVal4 = IISSUEDQTY - RTIIQty4 * bCF;
                                RTSOVal6 = SOQty - RTSOQty6 * bCF;
                                RTITVal5 = ITQTY - RTITQty5 * bCF;
                                RTTRECVal8 = newRCQ - RTTRECQty8 * bCF;
                                RTTIVal9 = newISQ - RTTIQty9 * bCF;
                                RTOCVal10 = ocloseqty - RTOCQty10 * bCF;

                                // The whole counts pass through fnDecimalStr with zero decimals
                                // and are converted back. RTOCQty10 skips this step and is written
                                // just as it was truncated.
                                RTopQty1 = Convert.ToInt32( fnDecimalStr(RTopQty1, 0, 4));
                                RQF = Convert.ToInt32(fnDecimalStr(RQF, 0, 4));
                                RTRQYQty2  = Convert.ToInt32(fnDecimalStr(RTRQYQty2, 0, 4));
                                RTSIQty3 = Convert.ToInt32(fnDecimalStr(RTSIQty3, 0, 4));
                                RTIIQty4 = Convert.ToInt32(fnDecimalStr(RTIIQty4, 0, 4));
                                RTSOQty6 = Convert.ToInt32(fnDecimalStr(RTSOQty6, 0, 4));
                                RTITQty5 = Convert.ToInt32(fnDecimalStr(RTITQty5, 0, 4));
                                RTTRECQty8 = Convert.ToInt32(fnDecimalStr(RTTRECQty8, 0, 4));
                                RTTIQty9 = Convert.ToInt32(fnDecimalStr(RTTIQty9, 0, 4));

                                // The remainders also pass through fnDecimalStr with zero decimals
                                // before being stored.
                                RTopVal1 = Convert.ToDouble(fnDecimalStr(RTopVal1, 0, 4));
                                RTRQYVal2 = Convert.ToDouble(fnDecimalStr(RTRQYVal2, 0, 4));
                                RTSIVal3 = Convert.ToDouble(fnDecimalStr(RTSIVal3, 0, 4));
                                RTSIQVal = Convert.ToDouble(fnDecimalStr(RTSIQVal, 0, 4));
                                RTIIVal4 = Convert.ToDouble(fnDecimalStr(RTIIVal4, 0, 4));
                                RTSOVal6 = Convert.ToDouble(fnDecimalStr(RTSOVal6, 0, 4));
                                RTITVal5 = Convert.ToDouble(fnDecimalStr(RTITVal5, 0, 4));
                                RTTRECVal8 = Convert.ToDouble(fnDecimalStr(RTTRECVal8, 0, 4));
                                RTTIVal9 = Convert.ToDouble(fnDecimalStr(RTTIVal9, 0, 4));
                                RTOCVal10 = Convert.ToDouble(fnDecimalStr(RTOCVal10, 0, 4));

                                // The whole-unit counts overwrite the converted figures already on
                                // the product's row. Cells that were left empty for zero figures
                                // now hold 0.
                                dtCon.Rows[dtCon.Rows.Count -1]["SQTY"] = RTopQty1;
                                dtCon.Rows[dtCon.Rows.Count -1]["RQ"] = RQF;
                                dtCon.Rows[dtCon.Rows.Count -1]["RTQ"] =  RTRQYQty2;
                                dtCon.Rows[dtCon.Rows.Count -1]["SIQ"] =  RTSIQty3;
                                dtCon.Rows[dtCon.Rows.Count -1]["IQ"] =  RTIIQty4;
                                dtCon.Rows[dtCon.Rows.Count -1]["SOQ"] = RTSOQty6;
                                dtCon.Rows[dtCon.Rows.Count - 1]["ITQ"] = RTITQty5;
                                dtCon.Rows[dtCon.Rows.Count - 1]["TOTAL_RECP_QTY"] = RTTRECQty8;
                                dtCon.Rows[dtCon.Rows.Count -1]["TOTALISSUED"] = RTTIQty9;
                                dtCon.Rows[dtCon.Rows.Count -1]["C_QTY"] = RTOCQty10;



                                // dRow1 carries the remainders in the base unit, since its CUOM is
                                // set to the product's BUOM. It copies the major-group, group and
                                // sub-group names so the grouping passes keep it inside the
                                // product's group. It has a blank product name and no STORE_ID or
                                // PROD_ID.
                                DataRow dRow1 = dtCon.NewRow();

                                if (RTopVal1 != 0) dRow1["SQTY"] = RTopVal1;
                                
                                if (RTRQYVal2 != 0)  dRow1["RQ"] = RTRQYVal2;
                                
                                if (RTSIVal3 != 0) dRow1["RTQ"] = RTSIVal3;

                                if (RTSIQVal != 0) dRow1["SIQ"] = RTSIQVal;
                                
                                if (RTIIVal4 != 0) dRow1["IQ"] = RTIIVal4;

                                if (RTSOVal6 != 0) dRow1["SOQ"] = RTSOVal6;

                                if (RTITVal5 != 0) dRow1["ITQ"] = RTITVal5;

                                if (RTTRECVal8 != 0) dRow1["TOTAL_RECP_QTY"] = RTTRECVal8;

                                if (RTTIVal9 != 0) dRow1["TOTALISSUED"] = RTTIVal9;

                                if (RTOCVal10 != 0) dRow1["C_QTY"] = RTOCVal10;

                                dRow1["CPRODNM"] = "";
                                dRow1["VAL_DECIM_LIMIT"] = "0";
                                dRow1["MAJ_GRP_NM"] = dt.Rows[i]["MAJ_GRP_NM"].ToString().Trim();
                                dRow1["PROD_GR_NM"] = dt.Rows[i]["PROD_GR_NM"].ToString().Trim();
                                dRow1["PROD_SUB_GR_NM"] = dt.Rows[i]["PROD_SUB_GR_NM"].ToString().Trim();
                                dRow1["CUOM"] = dt.Rows[i]["BUOM"].ToString().Trim();

                               // The remainder row is added only if one of the seven opening and
                               // movement remainders is non-zero. Non-zero net-total or closing
                               // remainders alone do not add it.
                               if (RTopVal1 != 0 || RTRQYVal2 != 0 || RTSIVal3 != 0 || RTSIQVal != 0
                                    || RTIIVal4 != 0 || RTSOVal6 != 0 || RTITVal5 != 0)
                                  dtCon.Rows.Add(dRow1);
                            }

                        }


                    }

                    // Every dtChk column is untyped, so copied and summed figures are stored as
                    // strings. dtChk carries fewer columns than dtCon, and only the listed columns
                    // reach the JSON.
                    dtChk.Columns.Add("SVAL");
                    dtChk.Columns.Add("RQ");
                    dtChk.Columns.Add("RTQ");
                    dtChk.Columns.Add("SIQ");
                    dtChk.Columns.Add("IQ");
                    dtChk.Columns.Add("ITQ");
                    dtChk.Columns.Add("SOQ");
                    dtChk.Columns.Add("RV");
                    dtChk.Columns.Add("RTV");
                    dtChk.Columns.Add("SIV");
                    dtChk.Columns.Add("IV");
                    dtChk.Columns.Add("ITV");
                    dtChk.Columns.Add("SOV");
                    dtChk.Columns.Add("C_QTY");
                    dtChk.Columns.Add("C_VAL");
                    dtChk.Columns.Add("TOTAL_RECP_QTY");
                    dtChk.Columns.Add("TOTALISSUED");
                    dtChk.Columns.Add("TOTALRECEIPTS");
                    dtChk.Columns.Add("TOTAL");
                    dtChk.Columns.Add("STORE_NM");
                    dtChk.Columns.Add("PROD_ID");
                    dtChk.Columns.Add("MAJ_GRP_NM");
                    dtChk.Columns.Add("PROD_SUB_GR_NM");
                    dtChk.Columns.Add("PROD_GR_NM");
                    dtChk.Columns.Add("CPRODNM");
                    dtChk.Columns.Add("CUOM");
                    dtChk.Columns.Add("SRATE");
                    dtChk.Columns.Add("SQTY");
                    dtChk.Columns.Add("CF");
                    dtChk.Columns.Add("STORE_ID");
                    dtChk.Columns.Add("SAVGRATE");
                    dtChk.Columns.Add("COMAPNYDEC");
                    dtChk.Columns.Add("VAL_DECIM_LIMIT");
                    dtChk.Columns.Add("BUOM");

                    // The product-group pass expects rows sorted by group and inserts a subtotal
                    // before the first row of each new PROD_GR_NM. prod_GRP starts empty, so no
                    // subtotal precedes the first group, and the last group's subtotal is written
                    // after the loop.
                    if (GroupBy == "3")
                    {
                        foreach (DataRow dtrow in dtCon.Rows)
                        {
                            prod_group = dtrow["PROD_GR_NM"].ToString().Trim();
                            dRow = dtChk.NewRow();
                          
                            // A subtotal row carries only value columns and COMAPNYDEC, with no
                            // quantities. Its C_VAL is recomputed as the group's from-date value
                            // plus receipts minus issues, for example 9000 + 3000 - 4000 = 8000.
                            // It is written only when the summed C_VAL is non-zero.
                            if (prod_GRP != prod_group && prod_GRP != "")
                            {
                                if (openAmtGr != 0) dRow["SVAL"] = openAmtGr;
                                if (ocloseAmtGr != 0) dRow["C_VAL"] = openAmtGr + RecValGr - IssuedValGr;
                                if (IssuedValGr != 0) dRow["TOTAL"] = IssuedValGr;
                                if (RecValGr != 0) dRow["TOTALRECEIPTS"] = RecValGr;

                                if (RV != 0) dRow["RV"] = RV;
                                if (RTV != 0) dRow["RTV"] = RTV;
                                if (SIV != 0) dRow["SIV"] = SIV;
                                if (IV != 0) dRow["IV"] = IV;
                                if (ITV != 0) dRow["ITV"] = ITV;
                                if (SOV != 0) dRow["SOV"] = SOV;
                                dRow["COMAPNYDEC"] = compDeem;
                                if (IncludeZero == "2") dRow["CPRODNM"] = "Total";
                                dtChk.Rows.Add(dRow);

                                // A fresh row replaces the one just added as a subtotal, so the
                                // current detail row starts empty. All group accumulators then
                                // restart at zero.
                                dRow = dtChk.NewRow();
                                openAmtGr = 0; IssuedValGr = 0; RecValGr = 0;  ocloseAmtGr = 0;
                                SOV = 0; ITV = 0; RTV = 0; RV = 0; SIV = 0; IV = 0;
                            }

                            // Detail rows copy dtCon's text and figures as they stand; figures
                            // that were empty stay empty.
                            dRow["MAJ_GRP_NM"] = dtrow["MAJ_GRP_NM"].ToString().Trim();
                            dRow["PROD_GR_NM"] = dtrow["PROD_GR_NM"].ToString().Trim();
                            dRow["PROD_SUB_GR_NM"] = dtrow["PROD_SUB_GR_NM"].ToString().Trim();
                            dRow["PROD_ID"] = dtrow["PROD_ID"].ToString().Trim();
                            dRow["CPRODNM"] = dtrow["CPRODNM"].ToString().Trim();
                            dRow["CUOM"] = dtrow["CUOM"].ToString().Trim();
                            dRow["BUOM"] = dtrow["BUOM"].ToString().Trim();           
                            dRow["CPRODNM"] = dtrow["CPRODNM"].ToString().Trim();
                            dRow["STORE_NM"] = dtrow["STORE_NM"].ToString().Trim();
                            dRow["SQTY"] = dtrow["SQTY"];
                            dRow["RQ"] = dtrow["RQ"];
                            dRow["RTQ"] = dtrow["RTQ"];
                            dRow["SIQ"] = dtrow["SIQ"];
                            dRow["TOTAL_RECP_QTY"] = dtrow["TOTAL_RECP_QTY"];
                            dRow["IQ"] = dtrow["IQ"];
                            dRow["ITQ"] = dtrow["ITQ"];
                            dRow["SOQ"] = dtrow["SOQ"];
                            dRow["TOTALISSUED"] = dtrow["TOTALISSUED"];
                            dRow["C_QTY"] = dtrow["C_QTY"];

                            dRow["RV"] = dtrow["RV"].ToString().Trim();
                            dRow["RTV"] = dtrow["RTV"];
                            dRow["SIV"] = dtrow["SIV"];
                            dRow["TOTALRECEIPTS"] = dtrow["TOTALRECEIPTS"];
                            dRow["IV"] = dtrow["IV"];
                            dRow["ITV"] = dtrow["ITV"];
                            dRow["SOV"] = dtrow["SOV"];
                            dRow["TOTAL"] = dtrow["TOTAL"];
                            dRow["C_VAL"] = dtrow["C_VAL"];
                            dRow["VAL_DECIM_LIMIT"] = dtrow["VAL_DECIM_LIMIT"];

                            dRow["SVAL"] = dtrow["SVAL"];

                            // Each figure is read back from its string cell, and an empty cell
                            // counts as 0. A row without C_VAL, because it had no match in the
                            // to-date query, adds 0 to the closing sums.
                            double openAmt1 = dtrow["SVAL"] == null ? 0 :
                                (dtrow["SVAL"].ToString().Trim() != "" ? Convert.ToDouble(dtrow["SVAL"].ToString().Trim()) : 0);
                            double RV1 = dtrow["RV"] == null ? 0 :
                          (dtrow["RV"].ToString().Trim() != "" ? Convert.ToDouble(dtrow["RV"].ToString().Trim()) : 0);
                            double RTV1 = dtrow["RTV"] == null ? 0 :
                           (dtrow["RTV"].ToString().Trim() != "" ? Convert.ToDouble(dtrow["RTV"].ToString().Trim()) : 0);
                            double SIV1 = dtrow["SIV"] == null ? 0 :
                           (dtrow["SIV"].ToString().Trim() != "" ? Convert.ToDouble(dtrow["SIV"].ToString().Trim()) : 0);
                            double IV1 = dtrow["IV"] == null ? 0 :
                               (dtrow["IV"].ToString().Trim() != "" ? Convert.ToDouble(dtrow["IV"].ToString().Trim()) : 0);
                            double SOV1 = dtrow["SOV"] == null ? 0 :
                           (dtrow["SOV"].ToString().Trim() != "" ? Convert.ToDouble(dtrow["SOV"].ToString().Trim()) : 0);
                            double ITV1 = dtrow["ITV"] == null ? 0 :
                           (dtrow["ITV"].ToString().Trim() != "" ? Convert.ToDouble(dtrow["ITV"].ToString().Trim()) : 0);
                            double RecVal1 = dtrow["TOTALRECEIPTS"] == null ? 0 :
                           (dtrow["TOTALRECEIPTS"].ToString().Trim() != "" ? Convert.ToDouble(dtrow["TOTALRECEIPTS"].ToString().Trim()) : 0);
                            double ocloseAmt1 = dtrow["C_VAL"] == null ? 0 :
                           (dtrow["C_VAL"].ToString().Trim() != "" ? Convert.ToDouble(dtrow["C_VAL"].ToString().Trim()) : 0);
                            double IssuedVal1 = dtrow["TOTAL"] == null ? 0 :
                           (dtrow["TOTAL"].ToString().Trim() != "" ? Convert.ToDouble(dtrow["TOTAL"].ToString().Trim()) : 0);

                            // Every figure feeds both the group accumulator and the grand-total
                            // accumulator, so subtotals and the grand total come from the same
                            // pass.
                            openAmtGr = openAmtGr + openAmt1;
                            openAmtCn = openAmtCn + openAmt1;

                            RecValGr = RecValGr + RecVal1;
                            RecValCn = RecValCn + RecVal1;

                            IssuedValGr = IssuedValGr + IssuedVal1;
                            IssuedVaITOT = IssuedVaITOT + IssuedVal1;
                            ocloseAmtGr = ocloseAmtGr + ocloseAmt1;
                            ocloseAmtCn = ocloseAmtCn + ocloseAmt1;

                            RV = RV + RV1;
                            RVITOT = RVITOT + RV1;

                            RTV = RTV + RTV1;
                            RTVITOT = RTVITOT + RTV1;

                            SIV = SIV + SIV1;
                            SIVITOT = SIVITOT + SIV1;

                            IV = IV + IV1;
                            IVITOT = IVITOT + IV1;

                            ITV = ITV + ITV1;
                            ITVITOT = ITVITOT + ITV1;

                            SOV = SOV + SOV1;
                            // The detail row is added only after its figures are accumulated, so
                            // it comes after any subtotal written for the previous group.
                            SOVITOT = SOVITOT + SOV1;  dtChk.Rows.Add(dRow);

                            // The current group name is remembered for the change test on the next
                            // row.
                            prod_GRP = prod_group.Trim();
                        }

                        // After the loop, the last group's subtotal is appended and then the grand
                        // total. dtChk has rows here whenever dtCon has rows.
                        if (dtChk.Rows.Count > 0)
                        {
                            dRow = dtChk.NewRow();
                            if (openAmtGr != 0) dRow["SVAL"] = openAmtGr;

                            if (IssuedValGr != 0) dRow["TOTAL"] = IssuedValGr;
                            if (RecValGr != 0) dRow["TOTALRECEIPTS"] = RecValGr;
                            if (ocloseAmtGr != 0) dRow["C_VAL"] = openAmtGr + RecValGr - IssuedValGr;

                            if (RV != 0) dRow["RV"] = RV;
                            if (RTV != 0) dRow["RTV"] = RTV;
                            if (SIV != 0) dRow["SIV"] = SIV;
                            if (IV != 0) dRow["IV"] = IV;
                            if (ITV != 0) dRow["ITV"] = ITV;
                            if (SOV != 0) dRow["SOV"] = SOV;
                            if (IncludeZero == "2") dRow["CPRODNM"] = "Total";
                            dRow["COMAPNYDEC"] = compDeem;
                            dtChk.Rows.Add(dRow);

                            // The grand total writes receipts, closing value, issues and from-date
                            // value unconditionally, zeros included, while the six movement values
                            // are written only when non-zero. Its closing value is recomputed
                            // across all rows as from-date value plus receipts minus issues.
                            dRow = dtChk.NewRow();

                            dRow["TOTALRECEIPTS"] = RecValCn;
                            dRow["C_VAL"] = openAmtCn + RecValCn - IssuedVaITOT;
                            dRow["TOTAL"] = IssuedVaITOT;
                            dRow["SVAL"] = openAmtCn;

                            if (RVITOT != 0) dRow["RV"] = RVITOT;
                            if (RTVITOT != 0) dRow["RTV"] = RTVITOT;
                            if (SIVITOT != 0) dRow["SIV"] = SIVITOT;
                            if (IVITOT != 0) dRow["IV"] = IVITOT;
                            if (ITVITOT != 0) dRow["ITV"] = ITVITOT;
                            if (SOVITOT != 0) dRow["SOV"] = SOVITOT;
                            // With IncludeZero "2", the label is first set to Total and then
                            // overwritten, leaving Gr.Total. Otherwise the grand-total row has no
                            // label.
                            if (IncludeZero == "2") dRow["CPRODNM"] = "Total";
                            if (IncludeZero == "2") dRow["CPRODNM"] = "Gr.Total";
                            dRow["COMAPNYDEC"] = compDeem;
                            dtChk.Rows.Add(dRow);
                        }

                    }

                    // The plain product pass copies each row with no subtotals and adds only a
                    // grand total at the end. The group accumulators are summed here but never
                    // written.
                    if (GroupBy == "1")
                    {
                        foreach (DataRow dtrow in dtCon.Rows)
                        {                                
                            dRow = dtChk.NewRow();
                            dRow["MAJ_GRP_NM"] = dtrow["MAJ_GRP_NM"].ToString().Trim();
                            dRow["PROD_GR_NM"] = dtrow["PROD_GR_NM"].ToString().Trim();
                            dRow["PROD_SUB_GR_NM"] = dtrow["PROD_SUB_GR_NM"].ToString().Trim();
                            dRow["PROD_ID"] = dtrow["PROD_ID"].ToString().Trim();
                            dRow["CPRODNM"] = dtrow["CPRODNM"].ToString().Trim();
                            dRow["CUOM"] = dtrow["CUOM"].ToString().Trim();
                            dRow["BUOM"] = dtrow["BUOM"].ToString().Trim();
                            dRow["CPRODNM"] = dtrow["CPRODNM"].ToString().Trim();
                            // Unlike the other passes, this pass re-reads compDeem from each row,
                            // with an empty COMAPNYDEC becoming 0. The grand-total row therefore
                            // gets the last row's value.
                            compDeem = Convert.ToInt32(dtrow["COMAPNYDEC"].ToString().Trim()!="" ? Convert.ToInt32(dtrow["COMAPNYDEC"].ToString().Trim()): 0);
                            dRow["COMAPNYDEC"] = compDeem;
                            dRow["STORE_NM"] = dtrow["STORE_NM"].ToString().Trim();
                            dRow["SQTY"] = dtrow["SQTY"];
                            dRow["RQ"] = dtrow["RQ"];
                            dRow["RTQ"] = dtrow["RTQ"];
                            dRow["SIQ"] = dtrow["SIQ"];
                            dRow["TOTAL_RECP_QTY"] = dtrow["TOTAL_RECP_QTY"];
                            dRow["IQ"] = dtrow["IQ"];
                            dRow["ITQ"] = dtrow["ITQ"];
                            dRow["SOQ"] = dtrow["SOQ"];
                            dRow["TOTALISSUED"] = dtrow["TOTALISSUED"];
                            dRow["C_QTY"] = dtrow["C_QTY"];

                            dRow["RV"] = dtrow["RV"].ToString().Trim();
                            dRow["RTV"] = dtrow["RTV"];
                            dRow["SIV"] = dtrow["SIV"];
                            dRow["TOTALRECEIPTS"] = dtrow["TOTALRECEIPTS"];
                            dRow["IV"] = dtrow["IV"];
                            dRow["ITV"] = dtrow["ITV"];
                            dRow["SOV"] = dtrow["SOV"];
                            dRow["TOTAL"] = dtrow["TOTAL"];
                            dRow["C_VAL"] = dtrow["C_VAL"];
                            dRow["VAL_DECIM_LIMIT"] = dtrow["VAL_DECIM_LIMIT"];

                            dRow["SVAL"] = dtrow["SVAL"];

                            // Values are parsed exactly as in the product-group pass, with empty
                            // cells counting as 0.
                            double openAmt1 = dtrow["SVAL"] == null ? 0 :
                                (dtrow["SVAL"].ToString().Trim() != "" ? Convert.ToDouble(dtrow["SVAL"].ToString().Trim()) : 0);
                            double RV1 = dtrow["RV"] == null ? 0 :
                          (dtrow["RV"].ToString().Trim() != "" ? Convert.ToDouble(dtrow["RV"].ToString().Trim()) : 0);
                            double RTV1 = dtrow["RTV"] == null ? 0 :
                           (dtrow["RTV"].ToString().Trim() != "" ? Convert.ToDouble(dtrow["RTV"].ToString().Trim()) : 0);
                            double SIV1 = dtrow["SIV"] == null ? 0 :
                           (dtrow["SIV"].ToString().Trim() != "" ? Convert.ToDouble(dtrow["SIV"].ToString().Trim()) : 0);
                            double IV1 = dtrow["IV"] == null ? 0 :
                               (dtrow["IV"].ToString().Trim() != "" ? Convert.ToDouble(dtrow["IV"].ToString().Trim()) : 0);
                            double SOV1 = dtrow["SOV"] == null ? 0 :
                           (dtrow["SOV"].ToString().Trim() != "" ? Convert.ToDouble(dtrow["SOV"].ToString().Trim()) : 0);
                            double ITV1 = dtrow["ITV"] == null ? 0 :
                           (dtrow["ITV"].ToString().Trim() != "" ? Convert.ToDouble(dtrow["ITV"].ToString().Trim()) : 0);
                            double RecVal1 = dtrow["TOTALRECEIPTS"] == null ? 0 :
                           (dtrow["TOTALRECEIPTS"].ToString().Trim() != "" ? Convert.ToDouble(dtrow["TOTALRECEIPTS"].ToString().Trim()) : 0);
                            double ocloseAmt1 = dtrow["C_VAL"] == null ? 0 :
                           (dtrow["C_VAL"].ToString().Trim() != "" ? Convert.ToDouble(dtrow["C_VAL"].ToString().Trim()) : 0);
                            double IssuedVal1 = dtrow["TOTAL"] == null ? 0 :
                           (dtrow["TOTAL"].ToString().Trim() != "" ? Convert.ToDouble(dtrow["TOTAL"].ToString().Trim()) : 0);

                            openAmtGr = openAmtGr + openAmt1;
                            openAmtCn = openAmtCn + openAmt1;

                            RecValGr = RecValGr + RecVal1;
                            RecValCn = RecValCn + RecVal1;

                            IssuedValGr = IssuedValGr + IssuedVal1;
                            IssuedVaITOT = IssuedVaITOT + IssuedVal1;

                            ocloseAmtGr = ocloseAmtGr + ocloseAmt1;
                            ocloseAmtCn = ocloseAmtCn + ocloseAmt1;

                            RV = RV + RV1;
                            RVITOT = RVITOT + RV1;

                            RTV = RTV + RTV1;
                            RTVITOT = RTVITOT + RTV1;

                            SIV = SIV + SIV1;
                            SIVITOT = SIVITOT + SIV1;

                            IV = IV + IV1;
                            IVITOT = IVITOT + IV1;

                            ITV = ITV + ITV1;
                            ITVITOT = ITVITOT + ITV1;

                            SOV = SOV + SOV1;
                            SOVITOT = SOVITOT + SOV1;  dtChk.Rows.Add(dRow);
                        }

                        // With no subtotals, only the grand total is appended, using the same
                        // unconditional and conditional writes and the same recomputed closing
                        // value.
                        if (dtChk.Rows.Count > 0)
                        {
                            dRow = dtChk.NewRow();

                            dRow["TOTALRECEIPTS"] = RecValCn;
                            dRow["C_VAL"] = openAmtCn + RecValCn - IssuedVaITOT;
                            dRow["TOTAL"] = IssuedVaITOT;
                            dRow["SVAL"] = openAmtCn;

                            if (RVITOT != 0) dRow["RV"] = RVITOT;
                            if (RTVITOT != 0) dRow["RTV"] = RTVITOT;
                            if (SIVITOT != 0) dRow["SIV"] = SIVITOT;
                            if (IVITOT != 0) dRow["IV"] = IVITOT;
                            if (ITVITOT != 0) dRow["ITV"] = ITVITOT;
                            if (SOVITOT != 0) dRow["SOV"] = SOVITOT;
                            if (IncludeZero == "2") dRow["CPRODNM"] = "Total";
                            if (IncludeZero == "2") dRow["CPRODNM"] = "Gr.Total";
                            dRow["COMAPNYDEC"] = compDeem;
                            dtChk.Rows.Add(dRow);
                        }

                    }

                    // The sub-group pass follows the product-group pass but keys group changes on
                    // PROD_SUB_GR_NM. Because the matching ORDER BY sorts by group before
                    // sub-group, one sub-group name under two product groups forms two separate
                    // runs and gets two subtotals.
                    if (GroupBy1 == "4")
                    {
                        foreach (DataRow dtrow in dtCon.Rows)
                        {
                           
                            prod_group = dtrow["PROD_SUB_GR_NM"].ToString().Trim();
                            dRow = dtChk.NewRow();

                            // The subtotal logic is the same as in the product-group pass,
                            // including the C_VAL recomputation and the reset of the group
                            // accumulators.
                            if (prod_GRP != prod_group && prod_GRP != "")
                            {
                                if (openAmtGr != 0) dRow["SVAL"] = openAmtGr;
                                if (ocloseAmtGr != 0) dRow["C_VAL"] = openAmtGr + RecValGr - IssuedValGr;
                                if (IssuedValGr != 0) dRow["TOTAL"] = IssuedValGr;
                                if (RecValGr != 0) dRow["TOTALRECEIPTS"] = RecValGr;

                                if (RV != 0) dRow["RV"] = RV;
                                if (RTV != 0) dRow["RTV"] = RTV;
                                if (SIV != 0) dRow["SIV"] = SIV;
                                if (IV != 0) dRow["IV"] = IV;
                                if (ITV != 0) dRow["ITV"] = ITV;
                                if (SOV != 0) dRow["SOV"] = SOV;
                                dRow["COMAPNYDEC"] = compDeem;
                                if (IncludeZero == "2") dRow["CPRODNM"] = "Total";
                                dtChk.Rows.Add(dRow);

                                dRow = dtChk.NewRow();
                                openAmtGr = 0; IssuedValGr = 0; RecValGr = 0; ocloseAmtGr = 0; SOV = 0; ITV = 0; RTV = 0; RV = 0; SIV = 0; IV = 0;
                            }

                            // Detail rows here do not copy BUOM and stamp the shared compDeem
                            // instead of the row's own COMAPNYDEC.
                            dRow["MAJ_GRP_NM"] = dtrow["MAJ_GRP_NM"].ToString().Trim();
                            dRow["PROD_GR_NM"] = dtrow["PROD_GR_NM"].ToString().Trim();
                            dRow["PROD_SUB_GR_NM"] = dtrow["PROD_SUB_GR_NM"].ToString().Trim();
                            dRow["PROD_ID"] = dtrow["PROD_ID"].ToString().Trim();
                            dRow["CPRODNM"] = dtrow["CPRODNM"].ToString().Trim();
                            dRow["CUOM"] = dtrow["CUOM"].ToString().Trim();
                            dRow["CPRODNM"] = dtrow["CPRODNM"].ToString().Trim();
                            dRow["COMAPNYDEC"] = compDeem;
                            dRow["STORE_NM"] = dtrow["STORE_NM"].ToString().Trim();
                            dRow["SQTY"] = dtrow["SQTY"];
                            dRow["RQ"] = dtrow["RQ"];
                            dRow["RTQ"] = dtrow["RTQ"];
                            dRow["SIQ"] = dtrow["SIQ"];
                            dRow["TOTAL_RECP_QTY"] = dtrow["TOTAL_RECP_QTY"];
                            dRow["IQ"] = dtrow["IQ"];
                            dRow["ITQ"] = dtrow["ITQ"];
                            dRow["SOQ"] = dtrow["SOQ"];
                            dRow["TOTALISSUED"] = dtrow["TOTALISSUED"];
                            dRow["C_QTY"] = dtrow["C_QTY"];

                            dRow["RV"] = dtrow["RV"].ToString().Trim();
                            dRow["RTV"] = dtrow["RTV"];
                            dRow["SIV"] = dtrow["SIV"];
                            dRow["TOTALRECEIPTS"] = dtrow["TOTALRECEIPTS"];
                            dRow["IV"] = dtrow["IV"];
                            dRow["ITV"] = dtrow["ITV"];
                            dRow["SOV"] = dtrow["SOV"];
                            dRow["TOTAL"] = dtrow["TOTAL"];
                            dRow["C_VAL"] = dtrow["C_VAL"];
                            dRow["VAL_DECIM_LIMIT"] = dtrow["VAL_DECIM_LIMIT"];

                            dRow["SVAL"] = dtrow["SVAL"];

                            // Values are parsed and accumulated into both group and grand totals,
                            // as in the other passes.
                            double openAmt1 = dtrow["SVAL"] == null ? 0 :
                                (dtrow["SVAL"].ToString().Trim() != "" ? Convert.ToDouble(dtrow["SVAL"].ToString().Trim()) : 0);
                            double RV1 = dtrow["RV"] == null ? 0 :
                          (dtrow["RV"].ToString().Trim() != "" ? Convert.ToDouble(dtrow["RV"].ToString().Trim()) : 0);
                            double RTV1 = dtrow["RTV"] == null ? 0 :
                           (dtrow["RTV"].ToString().Trim() != "" ? Convert.ToDouble(dtrow["RTV"].ToString().Trim()) : 0);
                            double SIV1 = dtrow["SIV"] == null ? 0 :
                           (dtrow["SIV"].ToString().Trim() != "" ? Convert.ToDouble(dtrow["SIV"].ToString().Trim()) : 0);
                            double IV1 = dtrow["IV"] == null ? 0 :
                               (dtrow["IV"].ToString().Trim() != "" ? Convert.ToDouble(dtrow["IV"].ToString().Trim()) : 0);
                            double SOV1 = dtrow["SOV"] == null ? 0 :
                           (dtrow["SOV"].ToString().Trim() != "" ? Convert.ToDouble(dtrow["SOV"].ToString().Trim()) : 0);
                            double ITV1 = dtrow["ITV"] == null ? 0 :
                           (dtrow["ITV"].ToString().Trim() != "" ? Convert.ToDouble(dtrow["ITV"].ToString().Trim()) : 0);
                            double RecVal1 = dtrow["TOTALRECEIPTS"] == null ? 0 :
                           (dtrow["TOTALRECEIPTS"].ToString().Trim() != "" ? Convert.ToDouble(dtrow["TOTALRECEIPTS"].ToString().Trim()) : 0);
                            double ocloseAmt1 = dtrow["C_VAL"] == null ? 0 :
                           (dtrow["C_VAL"].ToString().Trim() != "" ? Convert.ToDouble(dtrow["C_VAL"].ToString().Trim()) : 0);
                            double IssuedVal1 = dtrow["TOTAL"] == null ? 0 :
                           (dtrow["TOTAL"].ToString().Trim() != "" ? Convert.ToDouble(dtrow["TOTAL"].ToString().Trim()) : 0);

                            openAmtGr = openAmtGr + openAmt1;
                            openAmtCn = openAmtCn + openAmt1;

                            RecValGr = RecValGr + RecVal1;
                            RecValCn = RecValCn + RecVal1;

                            IssuedValGr = IssuedValGr + IssuedVal1;
                            IssuedVaITOT = IssuedVaITOT + IssuedVal1;

                            ocloseAmtGr = ocloseAmtGr + ocloseAmt1;
                            ocloseAmtCn = ocloseAmtCn + ocloseAmt1;

                            RV = RV + RV1;
                            RVITOT = RVITOT + RV1;

                            RTV = RTV + RTV1;
                            RTVITOT = RTVITOT + RTV1;

                            SIV = SIV + SIV1;
                            SIVITOT = SIVITOT + SIV1;

                            IV = IV + IV1;
                            IVITOT = IVITOT + IV1;

                            ITV = ITV + ITV1;
                            ITVITOT = ITVITOT + ITV1;

                            SOV = SOV + SOV1;
                            SOVITOT = SOVITOT + SOV1;  dtChk.Rows.Add(dRow);

                            // The sub-group name is remembered in the same prod_GRP variable the
                            // product-group pass uses. Only one pass runs per call, so the two do
                            // not interfere.
                            prod_GRP = prod_group.Trim();
                        }

                        // The final sub-group subtotal is appended, followed by the grand total,
                        // built exactly as in the product-group pass.
                        if (dtChk.Rows.Count > 0)
                        {
                            dRow = dtChk.NewRow();
                            if (openAmtGr != 0) dRow["SVAL"] = openAmtGr;

                            if (IssuedValGr != 0) dRow["TOTAL"] = IssuedValGr;
                            if (RecValGr != 0) dRow["TOTALRECEIPTS"] = RecValGr;
                            if (ocloseAmtGr != 0) dRow["C_VAL"] = openAmtGr + RecValGr - IssuedValGr;

                            if (RV != 0) dRow["RV"] = RV;
                            if (RTV != 0) dRow["RTV"] = RTV;
                            if (SIV != 0) dRow["SIV"] = SIV;
                            if (IV != 0) dRow["IV"] = IV;
                            if (ITV != 0) dRow["ITV"] = ITV;
                            if (SOV != 0) dRow["SOV"] = SOV;
                            if (IncludeZero == "2") dRow["CPRODNM"] = "Total";
                            dRow["COMAPNYDEC"] = compDeem;
                            dtChk.Rows.Add(dRow);

                            dRow = dtChk.NewRow();

                            dRow["TOTALRECEIPTS"] = RecValCn;
                            dRow["C_VAL"] = openAmtCn + RecValCn - IssuedVaITOT;
                            dRow["TOTAL"] = IssuedVaITOT;
                            dRow["SVAL"] = openAmtCn;

                            if (RVITOT != 0) dRow["RV"] = RVITOT;
                            if (RTVITOT != 0) dRow["RTV"] = RTVITOT;
                            if (SIVITOT != 0) dRow["SIV"] = SIVITOT;
                            if (IVITOT != 0) dRow["IV"] = IVITOT;
                            if (ITVITOT != 0) dRow["ITV"] = ITVITOT;
                            if (SOVITOT != 0) dRow["SOV"] = SOVITOT;
                            if (IncludeZero == "2") dRow["CPRODNM"] = "Total";
                            if (IncludeZero == "2") dRow["CPRODNM"] = "Gr.Total";
                            dRow["COMAPNYDEC"] = compDeem;
                            dtChk.Rows.Add(dRow);
                        }

                    }

                    // The major-group pass keys group changes on MAJ_GRP_NM and keeps the previous
                    // name in prod_GRP. It relies on the major-group ORDER BY to keep each major
                    // group's rows together.
                    if (GroupBy1 == "2")
                    {
                        foreach (DataRow dtrow in dtCon.Rows)
                        {
                           
                            Maj_Grp_NM = dtrow["MAJ_GRP_NM"].ToString().Trim();
                            dRow = dtChk.NewRow();

                            // The subtotal is written when the major group changes and contains
                            // the same value columns as the other grouping passes.
                            if (prod_GRP != Maj_Grp_NM && prod_GRP != "")
                            {
                                if (openAmtGr != 0) dRow["SVAL"] = openAmtGr;
                                if (IssuedValGr != 0) dRow["TOTAL"] = IssuedValGr;
                                if (RecValGr != 0) dRow["TOTALRECEIPTS"] = RecValGr;
                                if (ocloseAmtGr != 0) dRow["C_VAL"] = openAmtGr + RecValGr - IssuedValGr;

                                if (RV != 0) dRow["RV"] = RV;
                                if (RTV != 0) dRow["RTV"] = RTV;
                                if (SIV != 0) dRow["SIV"] = SIV;
                                if (IV != 0) dRow["IV"] = IV;
                                if (ITV != 0) dRow["ITV"] = ITV;
                                if (SOV != 0) dRow["SOV"] = SOV;
                                dRow["COMAPNYDEC"] = compDeem;
                                if (IncludeZero == "2") dRow["CPRODNM"] = "Total";
                                dtChk.Rows.Add(dRow);

                                dRow = dtChk.NewRow();
                                openAmtGr = 0; IssuedValGr = 0; RecValGr = 0; ocloseAmtGr = 0; SOV = 0; ITV = 0; RTV = 0; RV = 0; SIV = 0; IV = 0;
                            }

                            // Detail rows are copied the same way as in the sub-group pass.
                            dRow["MAJ_GRP_NM"] = dtrow["MAJ_GRP_NM"].ToString().Trim();
                            dRow["PROD_GR_NM"] = dtrow["PROD_GR_NM"].ToString().Trim();
                            dRow["PROD_SUB_GR_NM"] = dtrow["PROD_SUB_GR_NM"].ToString().Trim();
                            dRow["PROD_ID"] = dtrow["PROD_ID"].ToString().Trim();
                            dRow["CPRODNM"] = dtrow["CPRODNM"].ToString().Trim();
                            dRow["CUOM"] = dtrow["CUOM"].ToString().Trim();
                            dRow["CPRODNM"] = dtrow["CPRODNM"].ToString().Trim();
                            dRow["COMAPNYDEC"] = compDeem;
                            dRow["STORE_NM"] = dtrow["STORE_NM"].ToString().Trim();
                            dRow["SQTY"] = dtrow["SQTY"];
                            dRow["RQ"] = dtrow["RQ"];
                            dRow["RTQ"] = dtrow["RTQ"];
                            dRow["SIQ"] = dtrow["SIQ"];
                            dRow["TOTAL_RECP_QTY"] = dtrow["TOTAL_RECP_QTY"];
                            dRow["IQ"] = dtrow["IQ"];
                            dRow["ITQ"] = dtrow["ITQ"];
                            dRow["SOQ"] = dtrow["SOQ"];
                            dRow["TOTALISSUED"] = dtrow["TOTALISSUED"];
                            dRow["C_QTY"] = dtrow["C_QTY"];

                            dRow["RV"] = dtrow["RV"].ToString().Trim();
                            dRow["RTV"] = dtrow["RTV"];
                            dRow["SIV"] = dtrow["SIV"];
                            dRow["TOTALRECEIPTS"] = dtrow["TOTALRECEIPTS"];
                            dRow["IV"] = dtrow["IV"];
                            dRow["ITV"] = dtrow["ITV"];
                            dRow["SOV"] = dtrow["SOV"];
                            dRow["TOTAL"] = dtrow["TOTAL"];
                            dRow["C_VAL"] = dtrow["C_VAL"];
                            dRow["VAL_DECIM_LIMIT"] = dtrow["VAL_DECIM_LIMIT"];

                            dRow["SVAL"] = dtrow["SVAL"];

                            // Empty cells again count as 0 when figures are read back for summing.
                            double openAmt1 = dtrow["SVAL"] == null ? 0 :
                                (dtrow["SVAL"].ToString().Trim() != "" ? Convert.ToDouble(dtrow["SVAL"].ToString().Trim()) : 0);
                            double RV1 = dtrow["RV"] == null ? 0 :
                          (dtrow["RV"].ToString().Trim() != "" ? Convert.ToDouble(dtrow["RV"].ToString().Trim()) : 0);
                            double RTV1 = dtrow["RTV"] == null ? 0 :
                           (dtrow["RTV"].ToString().Trim() != "" ? Convert.ToDouble(dtrow["RTV"].ToString().Trim()) : 0);
                            double SIV1 = dtrow["SIV"] == null ? 0 :
                           (dtrow["SIV"].ToString().Trim() != "" ? Convert.ToDouble(dtrow["SIV"].ToString().Trim()) : 0);
                            double IV1 = dtrow["IV"] == null ? 0 :
                               (dtrow["IV"].ToString().Trim() != "" ? Convert.ToDouble(dtrow["IV"].ToString().Trim()) : 0);
                            double SOV1 = dtrow["SOV"] == null ? 0 :
                           (dtrow["SOV"].ToString().Trim() != "" ? Convert.ToDouble(dtrow["SOV"].ToString().Trim()) : 0);
                            double ITV1 = dtrow["ITV"] == null ? 0 :
                           (dtrow["ITV"].ToString().Trim() != "" ? Convert.ToDouble(dtrow["ITV"].ToString().Trim()) : 0);
                            double RecVal1 = dtrow["TOTALRECEIPTS"] == null ? 0 :
                           (dtrow["TOTALRECEIPTS"].ToString().Trim() != "" ? Convert.ToDouble(dtrow["TOTALRECEIPTS"].ToString().Trim()) : 0);
                            double ocloseAmt1 = dtrow["C_VAL"] == null ? 0 :
                           (dtrow["C_VAL"].ToString().Trim() != "" ? Convert.ToDouble(dtrow["C_VAL"].ToString().Trim()) : 0);
                            double IssuedVal1 = dtrow["TOTAL"] == null ? 0 :
                           (dtrow["TOTAL"].ToString().Trim() != "" ? Convert.ToDouble(dtrow["TOTAL"].ToString().Trim()) : 0);

                            // Each figure is accumulated into both the major-group and grand-total
                            // sums.
                            openAmtGr = openAmtGr + openAmt1;
                            openAmtCn = openAmtCn + openAmt1;

                            RecValGr = RecValGr + RecVal1;
                            RecValCn = RecValCn + RecVal1;

                            IssuedValGr = IssuedValGr + IssuedVal1;
                            IssuedVaITOT = IssuedVaITOT + IssuedVal1;

                            ocloseAmtGr = ocloseAmtGr + ocloseAmt1;
                            ocloseAmtCn = ocloseAmtCn + ocloseAmt1;

                            RV = RV + RV1;
                            RVITOT = RVITOT + RV1;

                            RTV = RTV + RTV1;
                            RTVITOT = RTVITOT + RTV1;

                            SIV = SIV + SIV1;
                            SIVITOT = SIVITOT + SIV1;

                            IV = IV + IV1;
                            IVITOT = IVITOT + IV1;

                            ITV = ITV + ITV1;
                            ITVITOT = ITVITOT + ITV1;

                            SOV = SOV + SOV1;
                            SOVITOT = SOVITOT + SOV1;  dtChk.Rows.Add(dRow);

                            // The major-group name is remembered for the change test on the next
                            // row.
                            prod_GRP = Maj_Grp_NM.Trim();
                        }

                        // The last major group's subtotal is appended, then the grand total. As in
                        // the other passes, the Gr.Total label appears only when IncludeZero is
                        // "2".
                        if (dtChk.Rows.Count > 0)
                        {
                            dRow = dtChk.NewRow();
                            if (openAmtGr != 0) dRow["SVAL"] = openAmtGr;

                            if (IssuedValGr != 0) dRow["TOTAL"] = IssuedValGr;
                            if (RecValGr != 0) dRow["TOTALRECEIPTS"] = RecValGr;
                            if (ocloseAmtGr != 0) dRow["C_VAL"] = openAmtGr + RecValGr - IssuedValGr;

                            if (RV != 0) dRow["RV"] = RV;
                            if (RTV != 0) dRow["RTV"] = RTV;
                            if (SIV != 0) dRow["SIV"] = SIV;
                            if (IV != 0) dRow["IV"] = IV;
                            if (ITV != 0) dRow["ITV"] = ITV;
                            if (SOV != 0) dRow["SOV"] = SOV;
                            if (IncludeZero == "2") dRow["CPRODNM"] = "Total";
                            dRow["COMAPNYDEC"] = compDeem;
                            dtChk.Rows.Add(dRow);

                            dRow = dtChk.NewRow();

                            dRow["TOTALRECEIPTS"] = RecValCn;
                            dRow["C_VAL"] = openAmtCn + RecValCn - IssuedVaITOT;
                            dRow["TOTAL"] = IssuedVaITOT;
                            dRow["SVAL"] = openAmtCn;

                            if (RVITOT != 0) dRow["RV"] = RVITOT;
                            if (RTVITOT != 0) dRow["RTV"] = RTVITOT;
                            if (SIVITOT != 0) dRow["SIV"] = SIVITOT;
                            if (IVITOT != 0) dRow["IV"] = IVITOT;
                            if (ITVITOT != 0) dRow["ITV"] = ITVITOT;
                            if (SOVITOT != 0) dRow["SOV"] = SOVITOT;
                            if (IncludeZero == "2") dRow["CPRODNM"] = "Total";
                            if (IncludeZero == "2") dRow["CPRODNM"] = "Gr.Total";
                            dRow["COMAPNYDEC"] = compDeem;
                            dtChk.Rows.Add(dRow);
                        }

                    }

                }
                // Newtonsoft writes a DataTable as a JSON array with one object per row. With no
                // grouping pass matched, dtChk has columns but no rows.
                returnjson = JsonConvert.SerializeObject(dtChk);

            }
            catch (Exception e)
            {
                // The failure is logged with the company, user, connection string and a fixed
                // module code. Control then falls through to the return, and returnjson has not
                // been set by this call.
                clsDbLog.fnCreateLogtoDB(e.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnStockLedgerSummarProductGroup", null, null, null, null, null);
            }

            // The same exit serves both success and failure, so callers cannot tell the two apart
            // from the return value alone.
            return returnjson;
        }

    }
}
