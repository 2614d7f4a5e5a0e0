/*
 * Builds two report feeds for a controller and returns each as a JSON string. fnGetPoItemQuery
 * reads filter values from a Hashtable and builds a SQL query over purchase-order lines. It runs
 * the query through objCon and walks the sorted rows, inserting subtotal rows whenever the company
 * or item changes and a grand total at the end. fnGetMonthBwDate uses fnConvertDt to turn
 * day/month/year input into year/month/day, then asks the database for one row per calendar month
 * in the range. Both methods assign the shared mSql field and return their shared result field,
 * which on an exception keeps whatever value it already held.
 */
using System;
using System.Collections;
using System.Data;
using System.Web.Http;
using MP_RPT_API.DAL;
using CommonFunction;
using Microsoft.VisualBasic;
 

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace MP_RPT_API.Controllers
{
    public partial class MaterialAnalysisController : ApiController
    {
        #region Views

        #region GetSupplier
        /// <summary>
        /// Returns one detail row per PO line, with subtotal rows inserted between groups,
        /// serialized as JSON in strResJson.
        /// </summary>
        private string fnGetPoItemQuery(Hashtable Param)
        {
            // A missing key becomes an empty string, so the optional party and product filters
            // below treat an absent key and a blank value the same way.
            string mCompanyId = Param["COMPID"] == null ? "" : Param["COMPID"].ToString().Trim();
            string mProdId = Param["PROD_ID"] == null ? "" : Param["PROD_ID"].ToString().Trim();
            string mPartyId = Param["PARTY_ID"] == null ? "" : Param["PARTY_ID"].ToString().Trim();
            string mFromdt = Param["FROM_DT"] == null ? "" : Param["FROM_DT"].ToString().Trim();
            string mTodt = Param["TO_DT"] == null ? "" : Param["TO_DT"].ToString().Trim();
            string mBasis = Param["BASIS"] == null ? "" : Param["BASIS"].ToString().Trim();

            // The mCur* values hold the previous row's keys and decimal limit, so a change in item
            // or company can be detected when the next row arrives.
            string mCompCd = "";
            string mCurCompCd = "";
            string mIsNewItemCd = "";
            string mCurIsNewItemCd = "";
            string mPartyCd = "";
            string mCurPartyCd = "";
            string mDecim = "";
            string mCurDecim = "";

            // X_TOT_* accumulate per item, X_TOT_*_PRO per company within the current item, and
            // X_GR_* across the whole result; the *_COM pair holds the current row's parsed value.
            double X_TOT_VAL = 0;
            double X_TOT_VAL_PRO = 0;
            double X_TOT_VAL_COM = 0;
            double X_GR_TOT_VAL = 0;
            double X_GR_TOT_VAL_PRO = 0;

            double X_TOT_QTY = 0;
            double X_TOT_QTY_PRO = 0;
            double X_TOT_QTY_COM = 0;
            double X_GR_TOT_QTY = 0;
            double X_GR_TOT_QTY_PRO = 0;
            try
            {

                // When INP_ITEM_CAT is 0, PRODID and PROD_NM come from the product master; when it
                // is 2, they come from the category name and the line's own item name; for any
                // other value both are NULL. PO_UNIT is divided by UOM_CONV_FACTOR_BASE only for
                // quantity-basis lines with a nonzero factor. BALUNIT is ordered minus received
                // units only for status '2'; otherwise it is the full ordered units.
                mSql = " SELECT ISNULL(UM.VAL_DECIM_LIMIT,0) AS VAL_DECIM_LIMIT," +
                    "CASE WHEN ISNULL(B.INP_ITEM_CAT,0) = 0 THEN G.PROD_ID WHEN ISNULL(B.INP_ITEM_CAT,0) = 2 THEN D.PROD_CAT_NM END PRODID, " +
                    " CASE WHEN ISNULL(B.INP_ITEM_CAT,0) = 0 THEN C.PROD_NM1+' '+ISNULL(C.PROD_NM2,'') WHEN ISNULL(B.INP_ITEM_CAT,0) = 2 THEN B.S_ITEM_NM END PROD_NM, " +
                    " COM.SHRT_NM,F.PARTY_NM,A.DISP_SR_NO," +
                    " CASE WHEN COM.DEF_DT_FORMAT = '2' THEN CONVERT(VARCHAR,A.PO_DT,1) ELSE CONVERT(VARCHAR,A.PO_DT,103) END PO_DT, " +
                    " CASE ISNULL(B.VALUE_BASIS,'Q')  " +
                    " WHEN 'Q' THEN 'QTY' WHEN 'F' THEN 'FIXED AMOUNT' END AS VALUEBASIS, " +
                    " B.RATE,IIF (ISNULL(UM.SHRT_NM,'')='',UM.UOM_ID,UM.SHRT_NM) AS UOMNM, " +
                    " CASE WHEN ISNULL(UOM_CONV_FACTOR_BASE,0) != 0 AND ISNULL(VALUE_BASIS,'Q') = 'Q' THEN ISNULL(TOT_PO_UNIT,0) / UOM_CONV_FACTOR_BASE " +
                    " ELSE ISNULL(B.TOT_PO_UNIT,0) END PO_UNIT, " +
                    " B.PROD_VAL, " +
                    " CASE WHEN B.STATUS_IND = '2' AND ISNULL(VALUE_BASIS,'Q')='Q' AND ISNULL(UOM_CONV_FACTOR_BASE,0) != 0 THEN (ISNULL(B.TOT_PO_UNIT,0) - ISNULL(B.TOT_PO_RECPT_UNIT,0)) / UOM_CONV_FACTOR_BASE" +
                    " ELSE ISNULL(B.TOT_PO_UNIT,0) END BALUNIT, " +
                    " B.STATUS_IND,F.PARTY_ID,CASE WHEN B.INP_ITEM_CAT='2'THEN D.PROD_CAT_NM ELSE '' END  AS X_PROD_CAT_NM, " +
                    " C.PROD_ID,F.PARTY_ID,COM.COMPANY_ID " +
                    " FROM PO_PO A ";
                mSql += " INNER JOIN  PO_PO_PROD B ON A.COMPANY_ID =B.COMPANY_ID AND A.UNIT_ID=B.UNIT_ID AND A.PO_TY_ID=B.PO_TY_ID AND A.PO_NO=B.PO_NO ";
                mSql += " LEFT OUTER JOIN MST_PROD C ON B.COMPANY_ID=C.COMPANY_ID AND B.PROD_ID=C.PROD_ID ";
                mSql += " LEFT OUTER JOIN  MST_PROD_CATEGORY D ON D.COMPANY_ID=B.COMPANY_ID AND D.PROD_CAT_ID = B.PROD_CAT_ID";
                mSql += " LEFT OUTER JOIN MST_UOM UM ON UM.UOM_ID=B.UOM_ID";
                mSql += " INNER JOIN MST_COMPANY COM ON COM.COMPANY_ID = A.COMPANY_ID ";
                mSql += " LEFT OUTER JOIN MST_PARTY F ON A.COMPANY_ID=F.COMPANY_ID AND A.VEND_ID=F.PARTY_ID ";
                // The supplier-type test sits in the join condition rather than in WHERE, so a PO
                // whose vendor is not type 'S' is kept with NULL supplier columns instead of being
                // dropped.
                mSql += " AND  F.PARTY_TY_ID='S' ";
                mSql += " LEFT OUTER JOIN MST_PROD G ON G.COMPANY_ID=B.COMPANY_ID AND G.PROD_ID=B.PROD_ID ";
                // COMPID may carry several ids already joined by "','". For example, "C1','C2"
                // splits into C1 and C2, each has its apostrophes doubled, and they are rejoined
                // inside IN ('C1','C2').
                string[] mCompanyIds = mCompanyId.Split(new string[] { "','" }, StringSplitOptions.None);
                for (int ci = 0; ci < mCompanyIds.Length; ci++)
                    mCompanyIds[ci] = mCompanyIds[ci].Replace("'", "''");
                mSql += " WHERE A.COMPANY_ID IN ('" + string.Join("','", mCompanyIds) + "') AND A.TRN_GS_CAT='" + mBasis.Replace("'", "''") + "' ";
                // Both date strings go into BETWEEN as text, so the database's date parsing
                // decides how they are read.
                mSql += " AND A.PO_DT  BETWEEN '" + mFromdt.Replace("'", "''") + "' AND '" + mTodt.Replace("'", "''") + "' ";

                // A party filter compares against F.PARTY_ID, so it also excludes rows whose
                // supplier join produced NULL.
                if (mPartyId != "")
                    mSql += " AND F.PARTY_ID = '" + mPartyId.Replace("'", "''") + "' ";
                if (mProdId != "")
                    mSql += " AND C.PROD_ID = '" + mProdId.Replace("'", "''") + "' ";

                // The subtotal loop depends on this ordering: rows for one item must be
                // consecutive, and within an item rows are ordered by company name.
                mSql += " ORDER BY B.INP_ITEM_CAT,C.PROD_NM1,C.PROD_ID,X_PROD_CAT_NM,D.PROD_CAT_ID,COM.COMPANY_NM";

                DataTable dtmatval = objCon.GetDatatable(mSql);

                // Every column is untyped text; CLR is set to "bgcolor" only on total rows, which
                // lets a caller tell them apart from detail rows.
                DataTable dtFinal = new DataTable();
                dtFinal.Columns.Add("PRODID");
                dtFinal.Columns.Add("PROD_NM");
                dtFinal.Columns.Add("SHRT_NM");
                dtFinal.Columns.Add("PARTY_NM");
                dtFinal.Columns.Add("DISP_SR_NO");
                dtFinal.Columns.Add("PO_DT");
                dtFinal.Columns.Add("VALUEBASIS");
                dtFinal.Columns.Add("RATE");
                dtFinal.Columns.Add("UOMNM");
                dtFinal.Columns.Add("PO_UNIT");
                dtFinal.Columns.Add("PROD_VAL");
                dtFinal.Columns.Add("BALUNIT");
                dtFinal.Columns.Add("CLR");
                dtFinal.Columns.Add("VAL_DECIM_LIMIT");

                DataRow dr_data = null;
                for (int ll = 0; ll < dtmatval.Rows.Count; ll++)
                {

                    mCompCd = dtmatval.Rows[ll]["COMPANY_ID"].ToString().Trim();
                    // Database NULLs arrive as DBNull, whose ToString is empty, so a NULL PRODID
                    // or PARTY_ID becomes "".
                    mIsNewItemCd = dtmatval.Rows[ll]["PRODID"] == null ? "" : dtmatval.Rows[ll]["PRODID"].ToString().Trim();
                    mPartyCd = dtmatval.Rows[ll]["PARTY_ID"] == null ? "" : dtmatval.Rows[ll]["PARTY_ID"].ToString().Trim();
                    // An empty decimal limit falls back to "0". The previous row's limit is what
                    // total rows receive.
                    mDecim = (dtmatval.Rows[ll]["VAL_DECIM_LIMIT"] == null) ? "0" : (dtmatval.Rows[ll]["VAL_DECIM_LIMIT"].ToString().Trim() != "" ? dtmatval.Rows[ll]["VAL_DECIM_LIMIT"].ToString().Trim() : "0");


                    // An item break is detected only after the first row. It closes the previous
                    // item with a Property Total and an Item Total, then resets both total sets.
                    // Clearing mCurCompCd stops the company check below from writing a second
                    // Property Total for the same break.
                    if ((mIsNewItemCd != mCurIsNewItemCd) && mCurIsNewItemCd != "")
                    {
                        dr_data = dtFinal.NewRow();
                        dr_data["PARTY_NM"] = "Property Total";
                        dr_data["PROD_VAL"] = X_TOT_VAL_PRO;
                        dr_data["PO_UNIT"] = X_TOT_QTY_PRO;
                        dr_data["VAL_DECIM_LIMIT"] = mCurDecim;
                        dr_data["CLR"] = "bgcolor";
                        dtFinal.Rows.Add(dr_data);

                        dr_data = dtFinal.NewRow();
                        dr_data["PARTY_NM"] = "Item Total";

                        dr_data["PROD_VAL"] = X_TOT_VAL;
                        dr_data["PO_UNIT"] = X_TOT_QTY;
                        dr_data["VAL_DECIM_LIMIT"] = mCurDecim;
                        dr_data["CLR"] = "bgcolor";
                        dtFinal.Rows.Add(dr_data);

                        X_TOT_VAL = 0;
                        X_TOT_QTY = 0;
                        X_TOT_QTY_PRO = 0;
                        X_TOT_VAL_PRO = 0;
                        mCurCompCd = "";
                    }
                    // A company change within the same item closes only the company subtotal.
                    // Example: with A/company1 value 10, then A/company2 value 5, then B/company1
                    // value 7, the output is A1, Property Total 10, A2, Property Total 5, Item
                    // Total 15, B1, Property Total 7, Item Total 7, and Gr.Total 22.
                    if ((mCompCd != mCurCompCd) && mCurCompCd != "")
                    {
                        dr_data = dtFinal.NewRow();
                        dr_data["PARTY_NM"] = "Property Total";
                        dr_data["PROD_VAL"] = X_TOT_VAL_PRO;
                        dr_data["PO_UNIT"] = X_TOT_QTY_PRO;
                        dr_data["VAL_DECIM_LIMIT"] = mCurDecim;
                        dr_data["CLR"] = "bgcolor";
                        dtFinal.Rows.Add(dr_data);

                        X_TOT_VAL_PRO = 0;
                        X_TOT_QTY_PRO = 0;
                    }

                    // The detail row is copied as trimmed text. Its values are added to the totals
                    // only after the row is added, so a break is always written before the new
                    // group's first row.
                    dr_data = dtFinal.NewRow();
                    dr_data["PRODID"] = dtmatval.Rows[ll]["PRODID"].ToString().Trim();
                    dr_data["PROD_NM"] = dtmatval.Rows[ll]["PROD_NM"].ToString().Trim();
                    dr_data["SHRT_NM"] = dtmatval.Rows[ll]["SHRT_NM"].ToString().Trim();
                    dr_data["PARTY_NM"] = dtmatval.Rows[ll]["PARTY_NM"].ToString().Trim();
                    dr_data["DISP_SR_NO"] = dtmatval.Rows[ll]["DISP_SR_NO"].ToString().Trim();
                    dr_data["PO_DT"] = dtmatval.Rows[ll]["PO_DT"].ToString().Trim();
                    dr_data["VALUEBASIS"] = dtmatval.Rows[ll]["VALUEBASIS"].ToString().Trim();
                    dr_data["RATE"] = dtmatval.Rows[ll]["RATE"].ToString().Trim();
                    dr_data["UOMNM"] = dtmatval.Rows[ll]["UOMNM"].ToString().Trim();
                    dr_data["PO_UNIT"] = dtmatval.Rows[ll]["PO_UNIT"].ToString().Trim();
                    dr_data["PROD_VAL"] = dtmatval.Rows[ll]["PROD_VAL"].ToString().Trim();
                    dr_data["BALUNIT"] = dtmatval.Rows[ll]["BALUNIT"].ToString().Trim();
                    dr_data["VAL_DECIM_LIMIT"] = dtmatval.Rows[ll]["VAL_DECIM_LIMIT"].ToString().Trim();
                    dtFinal.Rows.Add(dr_data);
                    X_TOT_VAL_COM = (dtmatval.Rows[ll]["PROD_VAL"] == null || dtmatval.Rows[ll]["PROD_VAL"].ToString().Trim() == "") ? 0 : Convert.ToDouble(dtmatval.Rows[ll]["PROD_VAL"].ToString().Trim());
                    X_TOT_VAL += X_TOT_VAL_COM;
                    X_GR_TOT_VAL += X_TOT_VAL_COM;
                    X_TOT_VAL_PRO += X_TOT_VAL_COM;
                    X_GR_TOT_VAL_PRO += X_TOT_VAL_COM;
                    X_TOT_QTY_COM = (dtmatval.Rows[ll]["PO_UNIT"] == null || dtmatval.Rows[ll]["PO_UNIT"].ToString().Trim() == "") ? 0 : Convert.ToDouble(dtmatval.Rows[ll]["PO_UNIT"].ToString().Trim());
                    X_GR_TOT_QTY += X_TOT_QTY_COM;
                    X_TOT_QTY += X_TOT_QTY_COM;
                    X_TOT_QTY_PRO += X_TOT_QTY_COM;
                    X_GR_TOT_QTY_PRO += X_TOT_QTY_COM;
                    // The current row's keys are remembered for the break test on the next
                    // iteration.
                    mCurPartyCd = mPartyCd;
                    mCurIsNewItemCd = mIsNewItemCd;
                    mCurCompCd = mCompCd;
                    mCurDecim = mDecim;
                }


                // Closes the last company and item groups and adds the grand total. This happens
                // only when at least one detail row exists; otherwise the result is an empty
                // table.
                if (dtFinal.Rows.Count > 0)
                {
                    dr_data = dtFinal.NewRow();
                    dr_data["PARTY_NM"] = "Property Total";
                    dr_data["PROD_VAL"] = X_TOT_VAL_PRO;
                    dr_data["PO_UNIT"] = X_TOT_QTY_PRO;
                    dr_data["VAL_DECIM_LIMIT"] = mCurDecim;
                    dr_data["CLR"] = "bgcolor";
                    dtFinal.Rows.Add(dr_data);

                    dr_data = dtFinal.NewRow();
                    dr_data["PARTY_NM"] = "Item Total";
                    dr_data["PROD_VAL"] = X_TOT_VAL;
                    dr_data["PO_UNIT"] = X_TOT_QTY;
                    dr_data["VAL_DECIM_LIMIT"] = mCurDecim;
                    dr_data["CLR"] = "bgcolor";
                    dtFinal.Rows.Add(dr_data);

                    dr_data = dtFinal.NewRow();
                    // The grand total row carries only a value; its quantity and decimal limit are
                    // left blank.
                    dr_data["PARTY_NM"] = "Gr.Total";
                    dr_data["PROD_VAL"] = X_GR_TOT_VAL;
                    dr_data["CLR"] = "bgcolor";
                    dtFinal.Rows.Add(dr_data);
                }


                strResJson = JsonConvert.SerializeObject(dtFinal);
            }
            catch (Exception e)
            {
                // When the query or parsing fails, the error is logged and strResJson is returned
                // unchanged from whatever it held before.
                clsDbLog.fnCreateLogtoDB(e.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialAnalysisController.fnGetSupplier");
            }
            return strResJson;
        }
        #endregion

        #region GetMonthBwDate
        /// <summary>
        /// Returns JSON rows with a display name, a yyyymm id and a yyyymm id followed by "AMT",
        /// one row for each month between the two dates.
        /// </summary>
        private string fnGetMonthBwDate(Hashtable parm)
        {
            string mFromDt = parm["FROMDT"] == null ? "" : parm["FROMDT"].ToString().Trim();
            string mToDt = parm["TODT"] == null ? "" : parm["TODT"].ToString().Trim();
            try
            {
                // Input dates are expected as day/month/year and are reordered to year/month/day
                // before being placed in the SQL text.
                mFromDt = fnConvertDt(mFromDt).Replace("'", "''");
                mToDt = fnConvertDt(mToDt).Replace("'", "''");


                // spt_values rows of type 'P' supply consecutive integers starting at 0, used here
                // as month offsets. If the range crosses two month boundaries, DATEDIFF returns 2
                // and offsets 0, 1 and 2 give three rows. Style 113 starts with "dd mon yyyy", so
                // SUBSTRING from position 4 with length 8 keeps "mon yyyy". Style 112 truncated to
                // six characters gives yyyymm.
                mSql = " SELECT  " +
                "SUBSTRING(CONVERT(VARCHAR, DATEADD(MONTH,x.number,'" + mFromDt + "'),113),4,8) AS MNTH_NM, " +
                " CONVERT(VARCHAR(6), DATEADD(MONTH,x.number,'" + mFromDt + "'),112) AS MNTH_ID, " +
                " CONVERT(VARCHAR(6), DATEADD(MONTH,x.number,'" + mFromDt + "'),112)+''+'AMT' AS AMT" +
                " FROM  master.dbo.spt_values x " +
                " WHERE  " +
                " x.type = 'P' AND " +
                " x.number <= DATEDIFF(MONTH,  '" + mFromDt + "', '" + mToDt + "') ";

                DataTable dt = objCon.GetDatatable(mSql);

                returnjson = JsonConvert.SerializeObject(dt);
            }
            catch (Exception e)
            {
                // On failure the error is logged and returnjson is returned with whatever value it
                // already held.
                clsDbLog.fnCreateLogtoDB(e.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnGetHideGrdColumn");
            }
            return returnjson;
        }
        #endregion

        #region Convert Dt
        /// <summary>
        /// Splits on '/' and reverses the three parts, so "dd/mm/yyyy" becomes "yyyy/mm/dd". Empty
        /// input returns empty. Input with fewer than two slashes throws an index error. Extra
        /// parts are dropped.
        /// </summary>
        private string fnConvertDt(string dt)
        {
            string ls_con_dt = string.Empty;
            if (dt != "")
            {
                string[] Dmy = dt.Split('/');
                ls_con_dt = Dmy[2] + '/' + Dmy[1] + '/' + Dmy[0];
            }
            else
                ls_con_dt = "";

            return ls_con_dt.Trim();
        }
        #endregion

        #region convert todate
        /// <summary>
        /// Applies the same day/month/year to year/month/day reordering as fnConvertDt, with the
        /// same empty-input and short-input behaviour.
        /// </summary>
        private string fnConvertTOdt(string dts)
        {
            string ls_con_todt = string.Empty;
            if (dts != "")
            {
                string[] Dmy1 = dts.Split('/');
                ls_con_todt = Dmy1[2] + '/' + Dmy1[1] + '/' + Dmy1[0];
            }
            else
                ls_con_todt = "";

            return ls_con_todt.Trim();
        }
        #endregion

        #endregion


    }
}
