/*
 * Builds three stock reports as JSON for one or more companies: an item-by-store listing with
 * company subtotals and a grand total, a store-level value summary with the same kind of totals,
 * and the product-group or major-group headers of a dynamic stock summary. Each method reads its
 * filters from a Hashtable, builds SQL text in the shared mSql or MPSql field, and runs it through
 * objCon.GetDatatable. It then reshapes the rows into a new DataTable and serializes that into the
 * shared returnjson field, which it returns. The item listing first loads the company's currency
 * settings into class fields. Errors are logged to the database under the method's name.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Data;

using System.Linq;
using System.Web.Http;
using MP_RPT_API.DAL;

namespace MP_RPT_API.Controllers
{
    public partial class MaterialReportController : ApiController
    {
        /// <summary>
        /// Returns item rows ordered by company name and store name. A "Property.Total" row after
        /// each company carries its value and quantity sums, and a closing "Gr.Total" row carries
        /// both grand sums; both labels sit in the CUOM column. COMP_ID is a comma-separated id
        /// list. STORE narrows to one store id unless it is empty or "All", and ITEM_NM narrows to
        /// one exact product name.
        /// </summary>
        private string fnGetItemStoreQueries(Hashtable Param)
        {

            /********** Declare Variable Name Part Start Here  **************/
            string COMP_ID = Param["COMP_ID"] == null ? "" : Param["COMP_ID"].ToString().Trim();
            string FROM_DT = Param["FROM_DT"] == null ? "" : Param["FROM_DT"].ToString().Trim();
            string TO_TM = Param["TO_TM"] == null ? "" : Param["TO_TM"].ToString().Trim();
            string STORE = Param["STORE"] == null ? "" : Param["STORE"].ToString().Trim();
            string ITEM_NM = Param["ITEM_NM"] == null ? "" : Param["ITEM_NM"].ToString().Trim();
            string mCompId = "";
            string[] splitval;
            string mconlyone = "";
            /********** Declare Variable Name Part End Here  **************/
            if (COMP_ID != "")
            {
                // Each comma-separated id is wrapped in single quotes, with embedded quotes
                // doubled, so the list fits inside IN(...): "C1,C2" becomes "'C1','C2'" and "O'K"
                // becomes "'O''K'".
                string[] arrSplit = COMP_ID.Split(new Char[] { ',' });
                COMP_ID = "";
                if (arrSplit.Length > 0)
                {
                    for (int i = 0; i < arrSplit.Length; i++)
                    {
                        if (arrSplit.Length > 1)
                        {
                            mconlyone = "1";
                        }
                        if (COMP_ID == "")
                        {
                            COMP_ID = "'" + arrSplit[i].Replace("'", "''") + "'";
                        }
                        else
                        {
                            COMP_ID = COMP_ID + "," + "'" + arrSplit[i].Replace("'", "''") + "'";
                        }
                    }
                }
            }
            int VAL_DECIM_LIMIT = 0;
            // Currency format, delimiter and decimal limit come from the first company row
            // returned, with no ordering. An empty VAL_DECIM_LIMIT leaves the limit at 0, and that
            // limit is stamped on every total row as COMPVALDEC.
            mSql = "SELECT CURRENCY_FORMAT,VAL_DECIM_LIMIT,CURRENCY_DELIMIT,CURRENCY_FORMAT FROM MST_COMPANY WHERE  COMPANY_ID IN(" + COMP_ID + ")";
            DataTable dt = objCon.GetDatatable(mSql);
            if (dt != null)
            {
                if (dt.Rows.Count > 0)
                {
                    CURRENCY_FORMAT = dt.Rows[0]["CURRENCY_FORMAT"].ToString().Trim();
                    CURRENCY_DELIMIT = dt.Rows[0]["CURRENCY_DELIMIT"].ToString().Trim();
                    if (!string.IsNullOrEmpty(dt.Rows[0]["VAL_DECIM_LIMIT"].ToString().Trim()))
                        VAL_DECIM_LIMIT = Convert.ToInt32(dt.Rows[0]["VAL_DECIM_LIMIT"].ToString().Trim());

                    CurrFmt = dt.Rows[0]["CURRENCY_FORMAT"].ToString().Trim();
                }

            }
            try
            {
                /**********Main Coding Start Here  **************/
                MPSql = " SELECT A.COMPANY_ID,C1.COMPANY_NM,C.STORE_NM,C.STORE_ID,A.PROD_ID,MG.MAJ_GRP_NM,PG.PROD_GR_NM,SG.PROD_SUB_GR_NM,PR.PROD_ID,PR.PROD_NM1+' ' +ISNULL(PR.PROD_NM2,'') AS CPRODNM, ";
                MPSql = MPSql + " MG.MAJ_GRP_NM, PG.PROD_GR_NM,SG.PROD_SUB_GR_NM,PR.PROD_ID,PR.PROD_NM1+' ' +ISNULL(PR.PROD_NM2,'') AS CPRODNM, ";
                MPSql = MPSql + " IIF(ISNULL(UM.SHRT_NM,'')='',UM.UOM_ID,UM.SHRT_NM) AS CUOM,";
                // When PROD_UOM differs from ZB, the rate is multiplied and the quantity divided
                // by CONV_FACTOR: stock 120 with factor 12 reports SQTY 10, and rate 5 becomes 60.
                // STOCK_VAL is not converted. With no matching MST_UOM_ALTERNATIVE row the factor
                // is NULL, so SRATE and SQTY come back NULL and count as zero below.
                MPSql = MPSql + " A.AVG_RATE*IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR) SRATE,A.STOCK_QTY/IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR) SQTY,A.STOCK_VAL ,UM.VAL_DECIM_LIMIT as QTYDEC ";
                MPSql = MPSql + " FROM STR_PROD_STOCK A  ";
                MPSql = MPSql + " INNER JOIN STR_STORE C ON C.COMPANY_ID=A.COMPANY_ID AND C.STORE_ID=A.STORE_ID  ";
                MPSql = MPSql + " INNER JOIN MST_COMPANY C1 ON C1.COMPANY_ID=A.COMPANY_ID  ";
                MPSql = MPSql + " LEFT JOIN MST_PROD PR ON PR.COMPANY_ID=A.COMPANY_ID AND PR.PROD_ID=A.PROD_ID  ";
                MPSql = MPSql + " LEFT JOIN MST_PROD_GROUP PG ON PG.COMPANY_ID=PR.COMPANY_ID AND PG.PROD_GR_ID=PR.PROD_GR_ID";
                MPSql = MPSql + " LEFT JOIN MST_PROD_SUBGROUP SG ON SG.COMPANY_ID=PG.COMPANY_ID AND  SG.PROD_GR_ID=PG.PROD_GR_ID AND SG.PROD_SUB_GR_ID=PR.PROD_SUB_GR_ID";
                MPSql = MPSql + " LEFT JOIN AAMSTM0061 MG ON MG.COMPANY_ID=PG.COMPANY_ID AND MG.MAJ_GRP_ID=PG.MAJ_GRP_ID ";
                MPSql = MPSql + "  LEFT OUTER JOIN MST_UOM_ALTERNATIVE AU ON AU.COMPANY_ID=PR.COMPANY_ID AND AU.PROD_ID=PR.PROD_ID AND AU.FROM_UOM_ID=PR.PROD_UOM AND AU.TO_UOM_ID=PR.ZB ";
                MPSql = MPSql + " LEFT JOIN MST_UOM UM ON UM.UOM_ID=PR.PROD_UOM";
                // Only stock rows with a nonzero quantity are listed.
                MPSql = MPSql + " WHERE  A.COMPANY_ID in(" + COMP_ID.Trim() + ")  and A.STOCK_QTY<>0";
                if ((STORE != "") && (STORE != "All"))
                {
                    MPSql = MPSql + " AND C.STORE_ID='" + STORE.Trim().Replace("'", "''") + "'";
                }
                if (ITEM_NM != "")
                {
                    // ITEM_NM must equal the full display name, PROD_NM1, a space and PROD_NM2
                    // (empty when NULL), so a partial name matches nothing.
                    MPSql = MPSql + " AND PR.PROD_NM1+' ' +ISNULL(PR.PROD_NM2,'')='" + ITEM_NM.Trim().Replace("'", "''") + "'";
                }
                // Sorting by company name is what lets the loop detect a company change by
                // comparing each row's name with the previous one.
                MPSql = MPSql + "ORDER BY COMPANY_NM,STORE_NM";
                DataTable dt2 = objCon.GetDatatable(MPSql);
                DataTable dt3 = new DataTable();
                // Columns added by name alone are string-typed, so the numeric sums written into
                // them are stored and serialized as text.
                dt3.Columns.Add("CPRODNM");
                dt3.Columns.Add("CUOM");
                dt3.Columns.Add("COMPANY_NM");
                dt3.Columns.Add("STORE_NM");
                dt3.Columns.Add("SQTY");
                dt3.Columns.Add("STOCK_VAL");
                dt3.Columns.Add("SRATE");
                dt3.Columns.Add("STORE_ID");
                dt3.Columns.Add("COMPANY_ID");
                dt3.Columns.Add("PROD_ID");
                dt3.Columns.Add("QTYDEC");
                dt3.Columns.Add("COMPVALDEC");
                DataRow dr4 = null;
                string PROD_NM = "", STOCK_VAL = ""; double SQTY = 0;
                // Despite their names, ValTaxIncl holds each row's stock value and ValTaxExcl its
                // converted quantity. STVALP and SGTVAL are the per-company value and quantity
                // sums, and GrSVal and GSRTVAL are the grand sums.
                double ValTaxIncl = 0, ValTaxExcl = 0; double SrTAXVAL = 0; double GrTVal = 0; double TVal = 0; double TSRVAL = 0; double GSRTVAL = 0; double STVAL = 0; double TValD = 0; double STVALD = 0; double GrSVal = 0;
                string STORE_NM = "";
                string COMPANY_NM = "", STORE_ID = "", COMPANY_ID = "", PROD_ID = "", CPRODNM = ""; double TTVAL = 0; double GTVAL = 0; string TCOMP = ""; string PCOMP = "";
                double SGTVAL = 0; double STVALP = 0;
                foreach (DataRow dr5 in dt2.Rows)
                {
                    COMPANY_NM = dr5["COMPANY_NM"].ToString().Trim();
                    dr4 = dt3.NewRow();
                    // A change from a non-empty previous name closes the previous company: its
                    // subtotal row goes in before the current item row, then the per-company sums
                    // reset. Example: values 10 and 20 for company A, then 5 for B, give A, A,
                    // subtotal 30, B.
                    if ((COMPANY_NM != PCOMP) && PCOMP != "")
                    {
                        dr4["CUOM"] = "Property.Total";
                        dr4["STOCK_VAL"] = STVALP;
                        dr4["SQTY"] = SGTVAL;
                        dr4["COMPVALDEC"] = VAL_DECIM_LIMIT;
                        dt3.Rows.Add(dr4);
                        dr4 = dt3.NewRow();
                        STVALP = 0;
                        SGTVAL = 0;
                        SQTY = 0;
                    }

                    dr4["COMPANY_NM"] = dr5["COMPANY_NM"].ToString().Trim();
                    dr4["CPRODNM"] = dr5["CPRODNM"].ToString().Trim();
                    dr4["COMPANY_ID"] = dr5["COMPANY_ID"].ToString().Trim();
                    dr4["CUOM"] = dr5["CUOM"].ToString().Trim();
                    dr4["STORE_NM"] = dr5["STORE_NM"].ToString().Trim();
                    dr4["SQTY"] = dr5["SQTY"].ToString().Trim();
                    dr4["STOCK_VAL"] = dr5["STOCK_VAL"].ToString().Trim();
                    dr4["SRATE"] = dr5["SRATE"].ToString().Trim();
                    dr4["STORE_ID"] = dr5["STORE_ID"].ToString().Trim();
                    dr4["PROD_ID"] = dr5["PROD_ID"].ToString().Trim();
                    dr4["QTYDEC"] = dr5["QTYDEC"];
                    // A database NULL comes back as DBNull, whose text is empty, so it adds 0 to
                    // the sums.
                    ValTaxIncl = (dr5["STOCK_VAL"] != null) ? (dr5["STOCK_VAL"].ToString().Trim() != "" ? Convert.ToDouble(dr5["STOCK_VAL"].ToString().Trim()) : 0) : 0;
                    ValTaxExcl = (dr5["SQTY"] != null) ? (dr5["SQTY"].ToString().Trim() != "" ? Convert.ToDouble(dr5["SQTY"].ToString().Trim()) : 0) : 0;
                    GTVAL = GTVAL + ValTaxIncl;
                    GrSVal = GrSVal + ValTaxIncl;
                    STVALP = STVALP + ValTaxIncl;
                    GSRTVAL = GSRTVAL + ValTaxExcl;
                    SGTVAL = SGTVAL + ValTaxExcl;

                    SQTY = SQTY + ValTaxExcl;
                    dt3.Rows.Add(dr4);
                    PCOMP = COMPANY_NM.Trim();
                }
                /**********Total Part Show Here**************/
                if (dt3.Rows.Count > 0)
                {
                    bool arrSplit;
                    int intSplit;
                    // COMP_ID now holds the quoted list, which has one comma per separator, so
                    // this counts the requested ids. The last company's subtotal is written only
                    // when more than one id was requested; with one id, only Gr.Total follows the
                    // items. Continuing the example with two ids: subtotal 5 for B, then Gr.Total
                    // 35.
                    string[] strSplitArr = COMP_ID.Split(new Char[] { ',' });
                    intSplit = strSplitArr.Length;
                    arrSplit = intSplit > 1;
                    if (intSplit > 1)
                    {
                        dr4 = dt3.NewRow();
                        dr4["CUOM"] = "Property.Total";
                        dr4["STOCK_VAL"] = STVALP;
                        dr4["SQTY"] = SGTVAL;
                        dr4["COMPVALDEC"] = VAL_DECIM_LIMIT;
                        dt3.Rows.Add(dr4);
                    }
                    dr4 = dt3.NewRow();
                    dr4["CUOM"] = "Gr.Total";
                    dr4["STOCK_VAL"] = GrSVal;
                    dr4["SQTY"] = GSRTVAL;
                    dr4["COMPVALDEC"] = VAL_DECIM_LIMIT;
                    dt3.Rows.Add(dr4);
                }
                /**********Total Part Show End Here**************/
                returnjson = JsonConvert.SerializeObject(dt3);
            }
            catch (Exception ex)
            {
                // The log entry carries the exception message, the compId and UserId fields, and
                // this method's name.
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnGetItemStoreQueries");
            }
            return returnjson;
        }

        /// <summary>
        /// Returns one row per company and store with its summed stock value, then a
        /// "Property.Total" row after each company and a final "Grand.Total" row. Here the labels
        /// sit in the STORE_NM column. Total rows set only STORE_NM and STOCK_VAL, so they have no
        /// company or store id.
        /// </summary>
        private string fnGetStoreSummaryQueries(Hashtable Param)
        {

            /********** Declare Variable Name Part Start Here  **************/
            string COMP_ID = Param["COMP_ID"] == null ? "" : Param["COMP_ID"].ToString().Trim();
            string FROM_DT = Param["FROM_DT"] == null ? "" : Param["FROM_DT"].ToString().Trim();
            string TO_TM = Param["TO_TM"] == null ? "" : Param["TO_TM"].ToString().Trim();
            string STORE_ID = Param["STORE_ID"] == null ? "" : Param["STORE_ID"].ToString().Trim();
            string mCompId = "";
            string[] splitval;
            string mconlyone = "";
            /********** Declare Variable Name Part End Here  **************/
            if (COMP_ID != "")
            {
                // The ids are quoted the same way as in the item listing. mconlyone becomes "1"
                // whenever more than one id was sent, and it gates the last subtotal below.
                string[] arrSplit = COMP_ID.Split(new Char[] { ',' });
                COMP_ID = "";
                if (arrSplit.Length > 0)
                {
                    for (int i = 0; i < arrSplit.Length; i++)
                    {
                        if (arrSplit.Length > 1)
                        {
                            mconlyone = "1";
                        }
                        if (COMP_ID == "")
                        {
                            COMP_ID = "'" + arrSplit[i].Replace("'", "''") + "'";
                        }
                        else
                        {
                            COMP_ID = COMP_ID + "," + "'" + arrSplit[i].Replace("'", "''") + "'";
                        }
                    }
                }
            }
            try
            {
                /**********Main Coding Start Here  **************/
                MPSql = " SELECT MAX(C1.COMPANY_NM) AS COMPANY_NM ,C1.COMPANY_ID,C.STORE_ID, MAX(C.STORE_NM) AS STORE_NM,SUM(A.STOCK_VAL) AS STOCK_VAL  FROM STR_PROD_STOCK A ";
                MPSql = MPSql + " INNER JOIN STR_STORE C ON C.COMPANY_ID=A.COMPANY_ID AND C.STORE_ID=A.STORE_ID   ";
                MPSql = MPSql + " INNER JOIN MST_COMPANY C1 ON C1.COMPANY_ID=A.COMPANY_ID ";
                // STORE_ID is matched against the str_gr_id column of AASTRM0042 rows joined by
                // company and store, not against C.STORE_ID. The join is added only together with
                // that filter, and stores without a matching row drop out.
                if (STORE_ID != "") MPSql = MPSql + " left outer JOIN  AASTRM0042 SG ON SG.COMPANY_ID=A.COMPANY_ID AND SG.STORE_ID=C.STORE_ID  ";
                MPSql = MPSql + " WHERE  A.COMPANY_ID in(" + COMP_ID.Trim() + ")";
                if (STORE_ID != "")
                {
                    MPSql = MPSql + "AND sg.str_gr_id = '" + STORE_ID.Trim().Replace("'", "''") + "'";
                }
                MPSql = MPSql + " GROUP BY C1.COMPANY_ID, C.STORE_ID";
                MPSql = MPSql + " ORDER BY  MAX(C1.COMPANY_NM), MAX(C.STORE_NM)";
                DataTable dt1 = objCon.GetDatatable(MPSql);
                DataTable dt = new DataTable();
                dt.Columns.Add("COMPANY_NM");
                dt.Columns.Add("STORE_NM");
                dt.Columns.Add("STOCK_VAL");
                dt.Columns.Add("STORE_ID");
                dt.Columns.Add("COMPANY_ID");
                string STOCK_VAL = "";
                double TVal = 0; double TTVAL = 0;
                DataRow dr1;
                double GTVAL = 0; double STVALP = 0; double SGTVAL = 0;
                string STORE_NM = "";
                string COMPANY_NM = ""; string PSTORE_NM = ""; string TSTORE_NM = ""; string PCOMPANY_NM = "";
                double ValTaxIncl = 0;

                foreach (DataRow dr in dt1.Rows)
                {
                    dr1 = dt.NewRow();
                    STORE_NM = dr["STORE_NM"].ToString().Trim();
                    COMPANY_NM = dr["COMPANY_NM"].ToString().Trim();
                    // When the company name changes, the previous company's value sum is written
                    // as a subtotal row before the current store row, and that sum restarts.
                    if ((COMPANY_NM != PCOMPANY_NM) && PCOMPANY_NM != "")
                    {
                        dr1["STORE_NM"] = "Property.Total";
                        dr1["STOCK_VAL"] = STVALP;
                        dt.Rows.Add(dr1);
                        dr1 = dt.NewRow();
                        STVALP = 0;
                    }
                    dr1 = dt.NewRow();
                    dr1["COMPANY_ID"] = dr["COMPANY_ID"].ToString().Trim();
                    dr1["COMPANY_NM"] = dr["COMPANY_NM"].ToString().Trim();
                    dr1["STORE_NM"] = dr["STORE_NM"].ToString().Trim();
                    dr1["STOCK_VAL"] = dr["STOCK_VAL"].ToString().Trim();
                    dr1["STORE_ID"] = dr["STORE_ID"].ToString().Trim();
                    // A NULL sum reads as empty text and counts as 0. SGTVAL and GTVAL collect the
                    // same running value, and the grand row uses SGTVAL.
                    ValTaxIncl = (dr["STOCK_VAL"] != null) ? (dr["STOCK_VAL"].ToString().Trim() != "" ? Convert.ToDouble(dr["STOCK_VAL"].ToString().Trim()) : 0) : 0;
                    STVALP = STVALP + ValTaxIncl;
                    SGTVAL = SGTVAL + ValTaxIncl;
                    GTVAL = GTVAL + ValTaxIncl;
                    dt.Rows.Add(dr1);
                    TSTORE_NM = STORE_NM;
                    PCOMPANY_NM = COMPANY_NM;
                }
                /**********Total Part Show Here**************/
                if (dt.Rows.Count > 0)
                {
                    // Both tests reduce to "more than one requested id", because mconlyone was set
                    // under the same condition. Example with two ids: stores worth 100 and 50 in A
                    // and 30 in B give A, A, Property.Total 150, B, Property.Total 30, Grand.Total
                    // 180.
                    var splitcountlength = COMP_ID.Split(new Char[] { ',' }).Length;
                    bool isValid = splitcountlength > 1 ? true : false;
                    if (splitcountlength > 1)
                    {
                        if (mconlyone == "1")
                        {
                            dr1 = dt.NewRow();
                            dr1["STORE_NM"] = "Property.Total";
                            dr1["STOCK_VAL"] = STVALP;
                            dt.Rows.Add(dr1);
                        }
                    }
                    dr1 = dt.NewRow();
                    dr1["STORE_NM"] = "Grand.Total";
                    dr1["STOCK_VAL"] = SGTVAL;
                    dt.Rows.Add(dr1);

                }
                /**********Total Part Show End Here**************/
                returnjson = JsonConvert.SerializeObject(dt);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnGetStoreSummaryQueries");
            }
            return returnjson;
        }
        /// <summary>
        /// Returns the column headers for a dynamic stock summary as HEADER_ID/HEADER_NM pairs: one
        /// per product group, or per major group when GROUP_BY is "3", whose value summed over the
        /// requested companies is nonzero. DIND "1" takes values as of SDATE from
        /// STR_FN_DTSTOCKINFO_B; any other DIND uses the stored STOCK_VAL.
        /// </summary>
        private string fnLoadDynamicStockSummary(Hashtable Param)
        {
            /********** Declare Variable Name Part Start Here  **************/
            string COMPID = Param["COMPID"] == null ? "" : Param["COMPID"].ToString().Trim();
            string DIND = Param["DIND"] == null ? "" : Param["DIND"].ToString().Trim();
            string SDATE = Param["SDATE"] == null ? "" : Param["SDATE"].ToString().Trim();
            string GROUP_BY = Param["GROUP_BY"] == null ? "" : Param["GROUP_BY"].ToString().Trim();

            /********** Declare Variable  Name Part End Here  **************/
            try
            {
                // COMPID is one id or a list sent as C1','C2, as GET_STOCKVALUE takes it.
                if (DIND == "1") // general
                {
                    // Per-row values come from STR_FN_DTSTOCKINFO_B, called with each stock row's
                    // company, store and product and the SDATE text with its quotes doubled.
                    mSql = "SELECT MAX(C1.COMPANY_NM) AS COMPANY_NM ,C1.COMPANY_ID,C.STORE_ID, MAX(C.STORE_NM) AS STORE_NM,SUM(K1.SVAL) AS STOCK_VAL,SUM(K1.SVAL) ";
                    // With GROUP_BY "3", major groups from AAMSTM0061 replace product groups.
                    // MAJ_GRP_ID is aliased as PROD_GR_ID, so the reading code below needs no
                    // branch.
                    if (GROUP_BY == "3")
                        mSql += " ,MAX(MAJ_GRP_NM) AS COL_NM,MG.MAJ_GRP_ID AS PROD_GR_ID,MG.COMPANY_ID AS PG_COMP_ID ";
                    else
                        mSql += " ,MAX(PROD_GR_NM) AS COL_NM,PG.PROD_GR_ID,PG.COMPANY_ID AS PG_COMP_ID ";
                    mSql = mSql + " FROM STR_PROD_STOCK A ";
                    mSql = mSql + " INNER JOIN STR_STORE C ON C.COMPANY_ID=A.COMPANY_ID AND C.STORE_ID=A.STORE_ID  ";
                    mSql = mSql + " INNER JOIN MST_COMPANY C1 ON C1.COMPANY_ID=A.COMPANY_ID  ";
                    mSql = mSql + " INNER JOIN MST_PROD PR ON PR.COMPANY_ID=A.COMPANY_ID AND PR.PROD_ID=A.PROD_ID  ";
                    // The inner join keeps only products whose group is listed for that store in
                    // STR_STORE_PROD_GROUP; others add nothing to any total.
                    mSql = mSql + " INNER JOIN STR_STORE_PROD_GROUP APG ON APG.COMPANY_ID=C.COMPANY_ID AND APG.STORE_ID=C.STORE_ID AND APG.APPL_PROD_GR_ID=PR.PROD_GR_ID ";
                    mSql = mSql + " INNER JOIN MST_PROD_GROUP PG ON PG.COMPANY_ID=APG.COMPANY_ID AND PG.PROD_GR_ID=APG.APPL_PROD_GR_ID ";
                    if (GROUP_BY == "3")
                        mSql += " INNER JOIN AAMSTM0061 MG ON MG.COMPANY_ID=PG.COMPANY_ID AND MG.MAJ_GRP_ID=PG.MAJ_GRP_ID";
                    mSql = mSql + " CROSS APPLY STR_FN_DTSTOCKINFO_B (A.COMPANY_ID,'" + SDATE.Replace("'", "''") + "','999999',NULL,A.STORE_ID,NULL,A.PROD_ID) K1 ";
                    // Among the grouping sets, the set holding only the group id yields one row
                    // per group with COMPANY_ID, STORE_ID and PG_COMP_ID all NULL. Those rows are
                    // the headers picked out below. HAVING filters on the dated value.
                    if (GROUP_BY == "3")
                        mSql = mSql + " WHERE  A.COMPANY_ID in('" + fnSqlInListBody(COMPID) + "')  GROUP BY grouping  SETS((C1.COMPANY_ID, C.STORE_ID ,MG.MAJ_GRP_ID),(MG.MAJ_GRP_ID),(MG.company_id,MG.MAJ_GRP_ID), (C1.COMPANY_ID,C.STORE_ID))  HAVING SUM(K1.SVAL)<>0  ORDER BY  MAX(C1.COMPANY_NM), C1.COMPANY_ID,MAX(C.STORE_NM), C.STORE_ID , MAX(MAJ_GRP_NM),MG.MAJ_GRP_ID";
                    else
                        mSql = mSql + " WHERE  A.COMPANY_ID in('" + fnSqlInListBody(COMPID) + "')   GROUP BY grouping  SETS((C1.COMPANY_ID, C.STORE_ID ,PG.PROD_GR_ID),(PG.PROD_GR_ID),(pg.company_id,PG.PROD_GR_ID), (C1.COMPANY_ID,C.STORE_ID))  HAVING SUM(K1.SVAL)<>0  ORDER BY  MAX(C1.COMPANY_NM), C1.COMPANY_ID,MAX(C.STORE_NM), C.STORE_ID , MAX(PROD_GR_NM),PG.PROD_GR_ID";

                }
                else //STORE WISE
                {
                    // The store-wise branch builds the same columns and grouping sets but sums the
                    // stored STOCK_VAL, with no date applied.
                    mSql = "SELECT MAX(C1.COMPANY_NM) AS COMPANY_NM ,C1.COMPANY_ID,C.STORE_ID, MAX(C.STORE_NM) AS STORE_NM,SUM(A.STOCK_VAL) AS STOCK_VAL ";
                    if (GROUP_BY == "3")
                        mSql += " ,MAX(MAJ_GRP_NM) AS COL_NM,MG.MAJ_GRP_ID AS PROD_GR_ID,MG.COMPANY_ID AS PG_COMP_ID ";
                    else
                        mSql += " ,MAX(PROD_GR_NM) AS COL_NM,PG.PROD_GR_ID,PG.COMPANY_ID AS PG_COMP_ID ";
                    mSql = mSql + " FROM STR_PROD_STOCK A ";
                    mSql = mSql + " INNER JOIN STR_STORE C ON C.COMPANY_ID=A.COMPANY_ID AND C.STORE_ID=A.STORE_ID  ";
                    mSql = mSql + " INNER JOIN MST_COMPANY C1 ON C1.COMPANY_ID=A.COMPANY_ID  ";
                    mSql = mSql + " INNER JOIN MST_PROD PR ON PR.COMPANY_ID=A.COMPANY_ID AND PR.PROD_ID=A.PROD_ID  ";
                    mSql = mSql + " INNER JOIN STR_STORE_PROD_GROUP APG ON APG.COMPANY_ID=C.COMPANY_ID AND APG.STORE_ID=C.STORE_ID AND APG.APPL_PROD_GR_ID=PR.PROD_GR_ID ";
                    mSql = mSql + " INNER JOIN MST_PROD_GROUP PG ON PG.COMPANY_ID=APG.COMPANY_ID AND PG.PROD_GR_ID=APG.APPL_PROD_GR_ID ";
                    if (GROUP_BY == "3")
                        mSql += " INNER JOIN AAMSTM0061 MG ON MG.COMPANY_ID=PG.COMPANY_ID AND MG.MAJ_GRP_ID=PG.MAJ_GRP_ID";
                    if (GROUP_BY == "3")
                        mSql = mSql + " WHERE  A.COMPANY_ID in('" + fnSqlInListBody(COMPID) + "')  GROUP BY grouping  SETS((C1.COMPANY_ID, C.STORE_ID ,MG.MAJ_GRP_ID),(MG.MAJ_GRP_ID),(MG.company_id,MG.MAJ_GRP_ID), (C1.COMPANY_ID,C.STORE_ID))  HAVING SUM(A.STOCK_VAL)<>0  ORDER BY  MAX(C1.COMPANY_NM), C1.COMPANY_ID,MAX(C.STORE_NM), C.STORE_ID , MAX(MAJ_GRP_NM),MG.MAJ_GRP_ID";
                    else
                        mSql = mSql + " WHERE  A.COMPANY_ID in('" + fnSqlInListBody(COMPID) + "')   GROUP BY grouping  SETS((C1.COMPANY_ID, C.STORE_ID ,PG.PROD_GR_ID),(PG.PROD_GR_ID),(pg.company_id,PG.PROD_GR_ID), (C1.COMPANY_ID,C.STORE_ID))  HAVING SUM(A.STOCK_VAL)<>0  ORDER BY  MAX(C1.COMPANY_NM), C1.COMPANY_ID,MAX(C.STORE_NM), C.STORE_ID , MAX(PROD_GR_NM),PG.PROD_GR_ID";
                }
                // The query returns rows for all four grouping sets. Only the group-only rows
                // reach the output, in the query's order of group name and id.
                DataTable DT = objCon.GetDatatable(mSql);
                DataTable GridData = new DataTable();
                // With no rows at all, GridData keeps no columns and serializes as an empty array.
                if (DT.Rows.Count > 0)
                {
                    var valFiles = from r in DT.AsEnumerable()
                                   where r["COMPANY_ID"].ToString().Trim() == "" && r["STORE_ID"].ToString().Trim() == "" && r["PG_COMP_ID"].ToString().Trim() == ""
                                   select r;
                    // CopyToDataTable throws InvalidOperationException when no row matches, which
                    // sends control to the catch below.
                    DataTable headerdt = valFiles.CopyToDataTable();
                    if (headerdt.Rows.Count > 0)
                    {
                        GridData.Columns.Add("HEADER_NM");
                        GridData.Columns.Add("HEADER_ID");

                        foreach (DataRow dr in headerdt.Rows)
                        {
                            var driGridRow = GridData.NewRow();

                            // HEADER_ID takes PROD_GR_ID, which holds the major group id when
                            // GROUP_BY is "3", and HEADER_NM takes that group's name.
                            driGridRow["HEADER_ID"] = dr["PROD_GR_ID"].ToString().Trim();
                            driGridRow["HEADER_NM"] = dr["COL_NM"].ToString().Trim();
                            GridData.Rows.Add(driGridRow);
                        }
                    }
                }

                returnjson = JsonConvert.SerializeObject(GridData);
            }
            catch (Exception ex)
            {
                // Unlike the other two methods, a failure here replaces returnjson with the JSON
                // string "Failed" before logging.
                returnjson = JsonConvert.SerializeObject("Failed");
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnLoadDynamicStockSummary");
            }
            return returnjson;
        }
    }
}
