/*
 * Serves the receiving-note summary report over store transactions whose RECPT_ISSUE_IND is 'L',
 * using controller fields it shares with the rest of the class: objCon runs each query, MPSql,
 * PuSql and mSql hold the SQL text, strResJson and returnjson carry the JSON result, and compId,
 * UserId and connString feed the error log. fnRecevingNoteSummaryPopup returns the lookup lists a
 * caller needs to build the report filters. fnReceiveNoteSummaryReceive then runs the report: it
 * queries one summary row per transaction, and queries per-transaction tax and bill amounts with
 * the same filters. It calls fnReciptNoteDynamic to learn which tax columns exist, pivots the
 * amounts into those columns and appends a grand-total row. Every value reaches SQL by string
 * concatenation, so text parameters go through SqlText or SqlTextList first.
 */
using CommonFunction;
using MP_RPT_API.DAL;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Data;
using System.Linq;
using System.Web.Http;

namespace MP_RPT_API.Controllers
{
    public partial class MaterialReportController : ApiController
    {
        /// <summary>
        /// Prepares a value for use inside a single-quoted SQL literal by doubling each single
        /// quote, so O'Neil becomes O''Neil; null becomes the empty string.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        /// <summary>
        /// Turns a comma-separated list into the inner part of an IN ('...') list; the caller
        /// supplies the outer quotes.
        /// </summary>
        private static string SqlTextList(string value)
        {
            if (value == null) return "";
            // Each item is trimmed of spaces and single quotes before escaping, so input A, 'B'
            // becomes A','B and the query then reads IN('A','B').
            return string.Join("','", value.Split(',').Select(v => SqlText(v.Trim(' ', '\''))));
        }

        /// <summary>
        /// Builds the six lookup lists for the report's filter screen, all scoped to the COMPID
        /// parameter, and returns them as one JSON object.
        /// </summary>
        private string fnRecevingNoteSummaryPopup(Hashtable Param)
        {
            // A missing COMPID yields an empty company id, which makes every query below return no
            // rows rather than fail.
            string COMPID = Param["COMPID"] == null ? "" : SqlText(Param["COMPID"].ToString().Trim());
            string USERID = SqlText(UserId);
            try
            {
                // Store groups, with both id and name stripped of surrounding spaces.
                MPSql = "SELECT  RTRIM(LTRIM(STR_GR_ID))AS id,  LTRIM(RTRIM(STR_GR_NM)) AS value  FROM AASTRM0041 WHERE COMPANY_ID in ('" + COMPID + "') ORDER BY STR_GR_NM ASC ";
                DataTable dt = objCon.GetDatatable(MPSql);
                // Only cost-centre groups with a null INACTIVE_IND are listed.
                MPSql = " SELECT COST_GR_ID AS id ,COST_GR_NM AS value  FROM STR_COST_CENTER_GROUP WHERE COMPANY_ID = '" + COMPID + "' and INACTIVE_IND is null ORDER BY COST_GR_NM ASC ";
                DataTable dt1 = objCon.GetDatatable(MPSql);
                // Lists active stores of category S or G with STOCK_IND 1 or 3. When the company's
                // STR_CONTROL.USER_PRIVLD_IND is null or 0, every such store is listed. Otherwise
                // only stores with an STR_PRIVLD row for the current user are listed.
                MPSql = "   SELECT   A.STORE_ID AS id, A.STORE_NM AS value From STR_STORE A INNER JOIN STR_CONTROL T ON T.COMPANY_ID=A.COMPANY_ID    LEFT OUTER JOIN STR_PRIVLD D ON D.COMPANY_ID=A.COMPANY_ID AND D.APPL_STORE_ID=A.STORE_ID AND D.USER_ID='" + USERID + "'" +
                       "  WHERE (A.COMPANY_ID) = '" + COMPID + "'  AND A.APPL_GS_CAT IN('S','G') and  \tA.STOCK_IND in \t(1,3) AND" +
                       "  A.INACTIVE_IND IS NULL AND (ISNULL(T.USER_PRIVLD_IND,0)=0 OR D.USER_ID='" + USERID + "')ORDER BY A.STORE_NM  ASC";
                DataTable dt2 = objCon.GetDatatable(MPSql);
                // Suppliers are parties of type 'S' whose BLACK_LIST_IND is 'A'.
                PuSql = "SELECT A.PARTY_NM AS value, RTRIM(LTRIM(A.PARTY_ID)) AS id FROM MST_PARTY A WHERE A.PARTY_TY_ID = 'S' AND COMPANY_ID='" + COMPID + "' AND A.BLACK_LIST_IND='A' ORDER BY A.PARTY_NM ASC";
                DataTable dt4 = objCon.GetDatatable(PuSql.Trim());
                MPSql = "SELECT DEPART_ID as id, DEPART_NM as value from MST_DEPART WHERE COMPANY_ID = '" + COMPID + "' ORDER BY DEPART_NM";
                DataTable dt6 = objCon.GetDatatable(MPSql);
                // Transaction types are limited to RECPT_ISSUE_IND 'L', the same indicator the
                // summary queries filter on, so every type offered here can match report rows.
                MPSql = " SELECT STR_TRN_TY_ID AS id ,STR_TRN_TY_NM AS value , * FROM STR_TRN_TYPE_V2 WHERE COMPANY_ID='" + COMPID + "' AND RECPT_ISSUE_IND IN ('L')";
                DataTable dt7 = objCon.GetDatatable(MPSql);
                // The client reads the lists by these property names (dtGrp, dtRtg, dtStore,
                // dtSupp, dtDept, dtTrnType), so renaming one changes the JSON contract.
                var result = new { dtGrp = dt, dtRtg = dt1, dtStore = dt2, dtSupp = dt4, dtDept = dt6, dtTrnType = dt7 };
                strResJson = JsonConvert.SerializeObject(result);
            }
            catch (Exception exp)
            {
                // Errors are logged with the controller's company and user fields, and the method
                // still returns whatever strResJson holds.
                clsDbLog.fnCreateLogtoDB(exp.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialAnalysisController.fnGroupStore", null, null, null, null, null);
            }
            return strResJson;
        }
        /// <summary>
        /// Returns the company's tax columns and a BASIS flag as JSON; fnReceiveNoteSummaryReceive
        /// parses its dtDynClm part to decide which tax columns the report gets.
        /// </summary>
        private string fnReciptNoteDynamic(Hashtable Param)
        {

            string gBASIS = "0"; string COMPID = Param["COMPID"] == null ? "" : SqlText(Param["COMPID"].ToString().Trim());
            try
            {
                // Taxes that are active and not reserved, ordered by T_IND ascending, then B_IND
                // descending, then COMPUTE_SEQ_NO. This order becomes the column order of the
                // report.
                MPSql = "SELECT TAX_ID,TAX_NM FROM PO_TAX WHERE COMPANY_ID='" + COMPID + "' AND ACT_IND IS NULL AND RESERVE_IND IS NULL ORDER BY ISNULL(T_IND,0), ISNULL(B_IND,0) DESC, COMPUTE_SEQ_NO ASC";
                DataTable dt = objCon.GetDatatable(MPSql);
                // Checks only whether any active tax has T_IND between 1 and 16; the row content
                // is not used.
                MPSql = " SELECT TOP 1 TAX_ID FROM PO_TAX WHERE COMPANY_ID='" + COMPID + "' AND T_IND BETWEEN 1 AND 16 AND ACT_IND  IS NULL ";
                DataTable dt7 = objCon.GetDatatable(MPSql);
                // BASIS stays "0" when no such tax exists and becomes "1" when at least one does.
                if (dt7.Rows.Count > 0)
                    gBASIS = "1";
                var result = new { dtDynClm = dt, BASIS = gBASIS };
                returnjson = JsonConvert.SerializeObject(result);
            }
            catch (Exception exp)
            {
                clsDbLog.fnCreateLogtoDB(exp.Message.ToString(), compId, UserId, connString, "INV2", "fnDynTax", null, null, null, null, null);
            }
            return returnjson;
        }

        /// <summary>
        /// Produces the receiving-note summary as a JSON array of rows, one per matching
        /// transaction plus a final grand-total row. It returns the JSON string "" when any step
        /// throws.
        /// </summary>
        private string fnReceiveNoteSummaryReceive(Hashtable Param)
        {
            string COMPID = Param["COMPID"] == null ? "" : SqlText(Param["COMPID"].ToString().Trim());
            string FROM_DT = Param["FROM_DT"] == null ? "" : SqlText(Param["FROM_DT"].ToString().Trim());
            string TO_DT = Param["TO_DT"] == null ? "" : SqlText(Param["TO_DT"].ToString().Trim());
            // RPT_TYPE and the other parameters that skip SqlText are only compared with fixed
            // values below, or are never put into SQL.
            string RPT_TYPE = Param["RPT_TYPE"] == null ? "" : Param["RPT_TYPE"].ToString().Trim();
            string BASIS = Param["BASIS"] == null ? "" : SqlText(Param["BASIS"].ToString().Trim());
            string STORE_ID = Param["STORE_ID"] == null ? "" : Param["STORE_ID"].ToString().Trim();
            string PROD_ID = Param["PROD_ID"] == null ? "" : Param["PROD_ID"].ToString().Trim();
            string DEPARTMENT = Param["DEPARTMENT"] == null ? "" : Param["DEPARTMENT"].ToString().Trim();
            string RPT_CC_GRP = Param["RPT_CC_GRP"] == null ? "" : Param["RPT_CC_GRP"].ToString().Trim();
            string PAR_CC_GRP = Param["PAR_CC_GRP"] == null ? "" : Param["PAR_CC_GRP"].ToString().Trim();
            string SUPPLIER = Param["SUPPLIER"] == null ? "" : SqlText(Param["SUPPLIER"].ToString().Trim());
            string PURCHASE = Param["PURCHASE"] == null ? "" : SqlText(Param["PURCHASE"].ToString().Trim());
            // TRN_TYPE may hold several comma-separated type ids and is shaped for the IN clause.
            string TRN_TYPE = Param["TRN_TYPE"] == null ? "" : SqlTextList(Param["TRN_TYPE"].ToString().Trim());
            string RPT_DT = Param["RPT_DT"] == null ? "" : Param["RPT_DT"].ToString().Trim();
            string GRP_BY = Param["GRP_BY"] == null ? "" : Param["GRP_BY"].ToString().Trim();
            string STR_TRN_DT = Param["STR_TRN_DT"] == null ? "" : Param["STR_TRN_DT"].ToString().Trim();
            string STATUS = Param["STATUS"] == null ? "" : Param["STATUS"].ToString().Trim();
            string SRT_BY = Param["SRT_BY"] == null ? "" : Param["SRT_BY"].ToString().Trim();
            DataTable dt;//Detail 
            DataTable dtBill;//Billamt
            string json;
            Hashtable ht;
            DataTable dtDynClm;//Tax Amt DataTable
            DataTable dtHead;//Dynamic DataTable
            try
            {
                // One row per transaction. The OUTER APPLY sums the product lines of STR_TRN_PROD
                // into basic, discount, other-charge, tax and landed-value totals, and the query
                // scales each by CONV_RATE. Dates use SQL Server style 101 (mm/dd/yyyy) when the
                // company's DEF_DT_FORMAT is '2', and style 103 (dd/mm/yyyy) otherwise. FROM holds
                // the supplier name for SUB_AC_TY_IND 'S' and the source store name for 'I'.
                // Status 5 reads Final when PUR_POST_IND is null or 0, and Bill Passed when it is
                // 1.
                mSql = "SELECT A.STORE_ID ,C.STORE_NM as STORENM,A.STR_TRN_SNO , A.STR_TRN_UID,A.DISP_SRNO  AS TRNNO,  CASE A.TRN_GS_CAT WHEN 'G'  THEN 'Goods' When 'S' Then 'Services' end as GS," +
                   "  H.STR_TRN_TY_NM AS TRNTYPENM,A.TRN_GS_CAT,  H.SHRT_NM AS TRNTYPE,	A.BILL_NO AS BILLNO,  CASE A.SUB_AC_TY_IND WHEN 'S'	THEN R1.PARTY_NM WHEN 'I' THEN  R2.STORE_NM END AS [FROM],SUB_AC_TY_IND,SUB_AC_NM,A.C_BY AS CREATE_BY," +
                   "  CASE WHEN COMP.DEF_DT_FORMAT = '2' THEN CONVERT (VARCHAR, A.STR_TRN_DT,101) ELSE CONVERT (VARCHAR, A.STR_TRN_DT,103) END TRNDT," +
                   "  CASE WHEN COMP.DEF_DT_FORMAT = '2' THEN CONVERT (VARCHAR,A.STR_TRN_DT,101) ELSE CONVERT (VARCHAR,A.STR_TRN_DT,103) END STOCKDT," +
                   "  CASE WHEN COMP.DEF_DT_FORMAT = '2' THEN CONVERT (VARCHAR, A.BILL_DT,101) ELSE CONVERT (VARCHAR, A.BILL_DT,103) END BILLDT," +
                   "  CASE WHEN COMP.DEF_DT_FORMAT = '2' THEN CONVERT (VARCHAR,A.C_DT,101) ELSE CONVERT (VARCHAR,A.C_DT,103) END CREATE_DT ," +
                   "  CASE WHEN COMP.DEF_DT_FORMAT = '2' THEN CONVERT (VARCHAR,A.UPDATE_DT,101) ELSE CONVERT (VARCHAR,A.UPDATE_DT,103) END UPDATE_DT ," +
                   "  CONVERT (VARCHAR(5),A.UPDATE_DT,108) AS CREATE_TM ,CASE ISNULL(A.PUR_TYPE,0) WHEN 1 THEN 'CREDIT'  WHEN 2 THEN 'CASH'  END AS PUR_TYPE," +
                   "  K.LANDVALBASE,K.BASICAMTF*CONV_RATE AS BASICAMT,K.DISCAMTF*CONV_RATE AS DISCAMT,K.OCHGSF*CONV_RATE AS OTHERCHGS,K.TAXF*CONV_RATE AS TAXAMT" +
                   "  ,A.NARRATION ,CASE WHEN STATUS=1 THEN 'Draft' WHEN STATUS=5 AND ISNULL(PUR_POST_IND,0)=0 THEN 'Final'" +
                   " WHEN STATUS=5 AND ISNULL(PUR_POST_IND,1)=1 THEN 'Bill Passed' WHEN STATUS=8  THEN 'Deleted'  END AS TRN_STATUS" +
                   " FROM STR_TRN A  " +
                   "  OUTER APPLY (SELECT SUM(LAND_VAL_BASE) AS LANDVALBASE ,SUM(b.A_T) AS BASICAMTF,SUM(OX_T) AS DISCAMTF,SUM(ISNULL(B_T,0)+ISNULL(B1_T,0)) AS OCHGSF,  SUM(ISNULL(TC1_AMT,0)+ISNULL(TC2_AMT,0)+ISNULL(TC3_AMT,0)+ISNULL(TC4_AMT,0)) AS TAXF FROM STR_TRN_PROD B " +
                   " WHERE B.STR_TRN_UID=A.STR_TRN_UID) K" +
                   " INNER JOIN STR_STORE C ON C.COMPANY_ID=A.COMPANY_ID AND C.STORE_ID=A.STORE_ID" +
                   " INNER JOIN STR_TRN_TYPE_V2 H ON H.COMPANY_ID=A.COMPANY_ID AND H.RECPT_ISSUE_IND=A.RECPT_ISSUE_IND AND H.STR_TRN_TY_ID=A.STR_TRN_TY_ID" +
                   "  LEFT OUTER JOIN MST_PARTY R1 ON R1.COMPANY_ID=A.COMPANY_ID AND R1.PARTY_TY_ID=A.SUB_AC_TY_IND  AND R1.PARTY_ID=A.SUB_AC_CD  LEFT JOIN MST_COMPANY COMP ON A.COMPANY_ID = COMP.COMPANY_ID" +
                   "  LEFT OUTER JOIN STR_STORE R2 ON R2.COMPANY_ID=A.COMPANY_ID AND A.SUB_AC_TY_IND='I'  AND R2.STORE_ID=A.SUB_AC_CD  WHERE A.COMPANY_ID='" + COMPID + "' ";


                // RPT_DT "1" filters on the stock posting date; any other value filters on the
                // transaction date. Both bounds are inclusive.
                if (RPT_DT == "1") mSql = mSql + " AND (A.STOCK_POST_DT >='" + FROM_DT + "' AND A.STOCK_POST_DT<='" + TO_DT + "') ";
                else mSql = mSql + " AND (A.STR_TRN_DT >='" + FROM_DT + "' AND A.STR_TRN_DT<='" + TO_DT + "') ";

                // A BASIS of "0" or empty means both goods and services; otherwise it must match
                // TRN_GS_CAT.
                if (BASIS != "0" && BASIS.ToString().Trim() != "" && BASIS != null) mSql = mSql + " AND A.TRN_GS_CAT='" + BASIS + "' ";
                if (TRN_TYPE != null && TRN_TYPE.ToString().Trim() != "") mSql = mSql + " AND  H.STR_TRN_TY_ID IN('" + TRN_TYPE + "') ";
                if (SUPPLIER != null && SUPPLIER.ToString().Trim() != "") mSql = mSql + " AND R1.PARTY_ID='" + SUPPLIER + "'";
                if (PURCHASE != null && PURCHASE.ToString().Trim() != "") mSql = mSql + " AND A.PUR_TYPE ='" + PURCHASE + "'";
                // STATUS "1" selects drafts; every other value, including empty, selects status 5.
                if (STATUS == "1") mSql = mSql + " AND A.STATUS=1 ";
                else mSql = mSql + " AND A.STATUS=5 ";
                // The sort clause is assembled in pieces. For example, GRP_BY "2" with SRT_BY "1"
                // gives ORDER BY R1.PARTY_ID,TRNNO,A.STR_TRN_UID, which keeps a supplier's notes
                // together.
                mSql = mSql + " AND A.RECPT_ISSUE_IND IN('L') ORDER BY ";
                if (GRP_BY == "2") mSql = mSql + "R1.PARTY_ID,";
                if (SRT_BY == "1") mSql = mSql + "TRNNO";
                else mSql = mSql + "STOCK_POST_DT";
                mSql = mSql + ",A.STR_TRN_UID ";

                // After this line mSql is reused for the bill-amount query, which reads AASTRT0045
                // rows per transaction.
                dt = objCon.GetDatatable(mSql);
                /////Dynamic////
                mSql = " SELECT CASE WHEN B.TAX_ID = 'AMT' THEN 'BILLAMT' ELSE B.TAX_ID END TAX_ID,B.TAX_AMT,A.STR_TRN_UID " +
                    " FROM STR_TRN A INNER JOIN AASTRT0045 B ON B.STR_TRN_UID=A.STR_TRN_UID" +
                    " INNER JOIN STR_TRN_TYPE_V2 H ON H.COMPANY_ID=A.COMPANY_ID AND H.RECPT_ISSUE_IND=A.RECPT_ISSUE_IND AND H.STR_TRN_TY_ID=A.STR_TRN_TY_ID" +
                   "  LEFT OUTER JOIN MST_PARTY R1 ON R1.COMPANY_ID=A.COMPANY_ID AND R1.PARTY_TY_ID=A.SUB_AC_TY_IND  AND R1.PARTY_ID=A.SUB_AC_CD" +
                   "  WHERE A.COMPANY_ID='" + COMPID + "' ";
                // These filters repeat the detail query's filters so that the amounts cover the
                // same transactions. A change to one filter set must be made in both.
                if (RPT_DT == "1") mSql = mSql + " AND (A.STOCK_POST_DT >='" + FROM_DT + "' AND A.STOCK_POST_DT<='" + TO_DT + "') ";
                else mSql = mSql + " AND (A.STR_TRN_DT >='" + FROM_DT + "' AND A.STR_TRN_DT<='" + TO_DT + "') ";
                if (BASIS != "0" && BASIS.ToString().Trim() != "" && BASIS != null) mSql = mSql + " AND A.TRN_GS_CAT='" + BASIS + "' ";
                if (TRN_TYPE != null && TRN_TYPE.ToString().Trim() != "") mSql = mSql + " AND  H.STR_TRN_TY_ID IN('" + TRN_TYPE + "') ";
                if (SUPPLIER != null && SUPPLIER.ToString().Trim() != "") mSql = mSql + " AND R1.PARTY_ID='" + SUPPLIER + "'";
                if (PURCHASE != null && PURCHASE.ToString().Trim() != "") mSql = mSql + " AND A.PUR_TYPE ='" + PURCHASE + "'";
                if (STATUS == "1") mSql = mSql + " AND A.STATUS=1 ";
                else mSql = mSql + " AND A.STATUS=5 ";
                // The AMT tax id comes back renamed as BILLAMT, so those amounts fill the fixed
                // BILLAMT column.
                mSql = mSql + " AND A.RECPT_ISSUE_IND IN('L') ORDER BY A.STR_TRN_UID ";
                dtBill = objCon.GetDatatable(mSql);//Billamt Bind
                // The tax column list comes from fnReciptNoteDynamic with the same Param, so it
                // uses the same COMPID.
                json = fnReciptNoteDynamic(Param);//Dynamic Dt -> DtDynClm
                ht = (Hashtable)JsonConvert.DeserializeObject(json, (typeof(Hashtable)));
                // The nested dtDynClm value is turned back into JSON text and read as a DataTable
                // of TAX_ID and TAX_NM rows.
                dtDynClm = (DataTable)JsonConvert.DeserializeObject(ht["dtDynClm"].ToString().Trim(), (typeof(DataTable)));
                // Every column holds strings. Amounts are stored as text and parsed again when the
                // totals are summed.
                dtHead = new DataTable();
                //Detail 
                dtHead.Columns.Add("TRNNO"); dtHead.Columns.Add("TRNDT"); dtHead.Columns.Add("STOCKDT"); dtHead.Columns.Add("TRNTYPE"); dtHead.Columns.Add("TRNTYPENM");
                dtHead.Columns.Add("PUR_TYPE"); dtHead.Columns.Add("BILLNO"); dtHead.Columns.Add("BILLDT"); dtHead.Columns.Add("FROM"); dtHead.Columns.Add("BASICAMT");
                dtHead.Columns.Add("DISCAMT"); dtHead.Columns.Add("TAXAMT"); dtHead.Columns.Add("OTHERCHGS"); dtHead.Columns.Add("LANDVALBASE"); dtHead.Columns.Add("GS");
                dtHead.Columns.Add("CREATE_BY"); dtHead.Columns.Add("CREATE_DT"); dtHead.Columns.Add("CREATE_TM"); dtHead.Columns.Add("NARRATION"); dtHead.Columns.Add("TRN_STATUS"); 

                dtHead.Columns.Add("BILLAMT");
                //Dynamic clm add in  HeaderDt
                dtHead.Columns.Add("CLR");    
                // Adds one column per tax id. A tax id equal to an existing column name, such as
                // BILLAMT, would make Columns.Add throw and send the method to its catch.
                foreach (DataRow dr2 in dtDynClm.Rows)
                {
                    dtHead.Columns.Add(dr2["TAX_ID"].ToString().Trim());
                }
                //Set column (Dt->HeaderDt)
                foreach(DataRow dr in dt.Rows)
                {
                    DataRow dr1 = dtHead.NewRow();
                    dr1["TRNNO"] = dr["TRNNO"].ToString().Trim(); dr1["TRNDT"] = dr["TRNDT"].ToString().Trim(); dr1["STOCKDT"] = dr["STOCKDT"].ToString().Trim();
                    dr1["TRNTYPE"] = dr["TRNTYPE"].ToString().Trim(); dr1["TRNTYPENM"] = dr["TRNTYPENM"].ToString().Trim(); dr1["PUR_TYPE"] = dr["PUR_TYPE"].ToString().Trim();
                    dr1["BILLNO"] = dr["BILLNO"].ToString().Trim(); dr1["BILLDT"] = dr["BILLDT"].ToString().Trim(); dr1["FROM"] = dr["FROM"].ToString().Trim();
                    double BASICAMT = dr["BASICAMT"] == null || dr["BASICAMT"].ToString().Trim() == "" ? 0 : Convert.ToDouble(dr["BASICAMT"].ToString().Trim());
                    // A zero amount is stored as null rather than 0, so the cell stays blank and
                    // the totals skip it through IsNull.
                    dr1["BASICAMT"] = BASICAMT == 0 ? null : BASICAMT.ToString().Trim();
                    double DISCAMT = dr["DISCAMT"] == null || dr["DISCAMT"].ToString().Trim() == "" ? 0 : Convert.ToDouble(dr["DISCAMT"].ToString().Trim());
                    dr1["DISCAMT"] = DISCAMT == 0 ? null : DISCAMT.ToString().Trim();
                    double TAXAMT = dr["TAXAMT"] == null || dr["TAXAMT"].ToString().Trim() == "" ? 0 : Convert.ToDouble(dr["TAXAMT"].ToString().Trim());
                    dr1["TAXAMT"] = TAXAMT == 0 ? null : TAXAMT.ToString().Trim();
                    double OTHERCHGS = dr["OTHERCHGS"] == null || dr["OTHERCHGS"].ToString().Trim() == "" ? 0 : Convert.ToDouble(dr["OTHERCHGS"].ToString().Trim());
                    dr1["OTHERCHGS"] = OTHERCHGS == 0 ? null : OTHERCHGS.ToString().Trim();                    
                    double LANDVALBASE = dr["LANDVALBASE"] == null || dr["LANDVALBASE"].ToString().Trim() == "" ? 0 : Convert.ToDouble(dr["LANDVALBASE"].ToString().Trim());
                    dr1["LANDVALBASE"] = LANDVALBASE == 0 ? null : LANDVALBASE.ToString().Trim();                    
                    dr1["GS"] = dr["GS"].ToString().Trim(); dr1["CREATE_BY"] = dr["CREATE_BY"].ToString().Trim();
                    dr1["CREATE_DT"] = dr["CREATE_DT"].ToString().Trim(); dr1["CREATE_TM"] = dr["CREATE_TM"].ToString().Trim(); dr1["NARRATION"] = dr["NARRATION"].ToString().Trim();
                    dr1["TRN_STATUS"] = dr["TRN_STATUS"].ToString().Trim();  

                    
                    // Collects this transaction's rows from the bill-amount table by matching
                    // STR_TRN_UID.
                    DataRow[] dtTrnTy1 = dtBill.AsEnumerable().Where(r => r.Field<string>("STR_TRN_UID") == dr["STR_TRN_UID"].ToString().Trim()).ToArray();
                    foreach (DataRow dr3 in dtTrnTy1)
                    {
                        // Only tax ids that are report columns are written; other ids are ignored.
                        // If one transaction has two rows with the same tax id, the later row
                        // overwrites the earlier one.
                        if (dtHead.Columns.Contains(dr3["TAX_ID"].ToString().Trim()))
                        {
                            double Colasl = dr3["TAX_AMT"] == null || dr3["TAX_AMT"].ToString().Trim() == "" ? 0 : Convert.ToDouble(dr3["TAX_AMT"].ToString().Trim());
                            dr1[dr3["TAX_ID"].ToString().Trim()] = Colasl == 0 ? null : Colasl.ToString().Trim();
                        }
                    }              
                dtHead.Rows.Add(dr1);
                }
                // The total row is added only when there is at least one detail row, so an empty
                // result serializes as an empty array.
                if (dtHead.Rows.Count > 0)
                {

                    // CLR carries the marker "bgcolor" only on this row, so the client can style
                    // the total differently.
                    DataRow dr1 = dtHead.NewRow();
                    dr1["FROM"] = "Grand.Total";
                    dr1["CLR"] = "bgcolor";
                    // Each sum runs before the total row is added, so the total does not count
                    // itself. For example, TAXAMT cells of "10.5", null and "4" give 14.5.
                    double TAXAMT = dtHead.AsEnumerable().Sum(r => r.IsNull("TAXAMT") ? 0 : Convert.ToDouble(r["TAXAMT"]));
                    dr1["TAXAMT"] = TAXAMT == 0 ? null : TAXAMT.ToString().Trim();
                    double BASICAMT = dtHead.AsEnumerable().Sum(r => r.IsNull("BASICAMT") ? 0 : Convert.ToDouble(r["BASICAMT"]));
                    dr1["BASICAMT"] = BASICAMT == 0 ? null : BASICAMT.ToString().Trim();
                    double DISCAMT = dtHead.AsEnumerable().Sum(r => r.IsNull("DISCAMT") ? 0 : Convert.ToDouble(r["DISCAMT"]));
                    dr1["DISCAMT"] = DISCAMT == 0 ? null : DISCAMT.ToString().Trim();
                    double OTHERCHGS = dtHead.AsEnumerable().Sum(r => r.IsNull("OTHERCHGS") ? 0 : Convert.ToDouble(r["OTHERCHGS"]));
                    dr1["OTHERCHGS"] = OTHERCHGS == 0 ? null : OTHERCHGS.ToString().Trim();
                    double BILLAMT = dtHead.AsEnumerable().Sum(r => r.IsNull("BILLAMT") ? 0 : Convert.ToDouble(r["BILLAMT"]));
                    dr1["BILLAMT"] = BILLAMT == 0 ? null : BILLAMT.ToString().Trim();
                    double LANDVALBASE = dtHead.AsEnumerable().Sum(r => r.IsNull("LANDVALBASE") ? 0 : Convert.ToDouble(r["LANDVALBASE"]));
                    dr1["LANDVALBASE"] = LANDVALBASE == 0 ? null : LANDVALBASE.ToString().Trim();
                    // Each tax column is totalled the same way, and a zero total is left blank.
                    foreach (DataRow dr2 in dtDynClm.Rows)
                    {
                        if (dtHead.Columns.Contains(dr2["TAX_ID"].ToString().Trim()))
                        {
                            double DynClm = dtHead.AsEnumerable().Sum(r => r.IsNull(dr2["TAX_ID"].ToString().Trim()) ? 0 : Convert.ToDouble(r[dr2["TAX_ID"].ToString().Trim()]));
                            dr1[dr2["TAX_ID"].ToString().Trim()] = DynClm == 0 ? null : DynClm.ToString().Trim();
                        }
                    }
                    dtHead.Rows.Add(dr1);

                }
                // The table serializes as an array of objects keyed by column name. Blank cells
                // come out as null.
                returnjson = JsonConvert.SerializeObject(dtHead);
            }
            catch (Exception exp)
            {
                // On failure the result is the JSON string "" instead of an array, so callers must
                // handle both shapes.
                returnjson = JsonConvert.SerializeObject("");
                clsDbLog.fnCreateLogtoDB(exp.Message.ToString(), compId, UserId, connString, "INV2", "fnDynTax", null, null, null, null, null);
            }
            return returnjson;
        }
        
    }
}
