/*
 * Builds a consumption summary for a cost-center item report by running one aggregated SQL query
 * over issued stock transactions and returning the rows as a JSON array. Comma-separated filter
 * values from the Param hashtable are quoted into SQL IN lists, and company display settings are
 * read from MST_COMPANY into fields shared with the rest of the controller. Each result row is
 * copied into a string-column DataTable. While copying, the code keeps running totals and inserts
 * per-company "Property.Total" rows and a final "Gr.Total" row. Errors are written to the database
 * log instead of being thrown.
 */
using System;
using System.Collections;
using System.Web.Http;
using Newtonsoft.Json;
using System.Data;
using MP_RPT_API.DAL;
using CommonFunction;

namespace MP_RPT_API.Controllers
{
    public partial class MaterialReportController : ApiController
    {
        #region CC ITEM PARENT CCGRP  SUMMARY-INV 310
        /// <summary>
        /// Reads filters from Param, queries the data, and returns a JSON string. On success the
        /// result is also stored in the shared returnjson field.
        /// </summary>
        private string fnGetCcItemComsumptionParentCCGROUP(Hashtable Param)
        {
            // Each missing key becomes "", and an empty filter adds no condition to the query. The
            // company list is the exception, because it is always placed in an IN clause.
            string strCompID = ((Param["COMP_ID"] == null) ? "" : Param["COMP_ID"].ToString().Trim());
            string FromDate = ((Param["FROM_DT"] == null) ? "" : Param["FROM_DT"].ToString().Trim());
            string ToDate = ((Param["TO_TM"] == null) ? "" : Param["TO_TM"].ToString().Trim());
            string itemname = ((Param["ITEM_NM"] == null) ? "" : Param["ITEM_NM"].ToString().Trim());
            string getparentGroup = ((Param["ddlCCParent"] == null) ? "" : Param["ddlCCParent"].ToString().Trim());
            string getCCGroup = ((Param["ddlCCGroup"] == null) ? "" : Param["ddlCCGroup"].ToString().Trim());
            string getProdGRPID = ((Param["ddlProdGroup"] == null) ? "" : Param["ddlProdGroup"].ToString().Trim());
            string getSubProdGRPID = ((Param["ddlProdSubGroup"] == null) ? "" : Param["ddlProdSubGroup"].ToString().Trim());
            string getDeparment = ((Param["ddlDepartment"] == null) ? "" : Param["ddlDepartment"].ToString().Trim());
            string getProdMajorGroup = ((Param["ddlProdMajGroup"] == null) ? "" : Param["ddlProdMajGroup"].ToString().Trim());
            // Turns a comma list into a quoted SQL list and doubles any embedded quote. For
            // example, "C01,O'N" becomes "'C01','O''N'". The same pattern is repeated below for
            // each multi-select filter.
            if (strCompID != "")
            {
                string[] arrcompID = strCompID.Split(',');
                strCompID = "";
                if (arrcompID.Length > 0)
                {
                    for (int icount = 0; icount < arrcompID.Length; icount++)
                    {
                        if (strCompID == "")
                            strCompID = "'" + arrcompID[icount].Replace("'", "''") + "'";
                        else
                            strCompID += ",'" + arrcompID[icount].Replace("'", "''") + "'";
                    }
                }
            }
            if (getparentGroup != "")
            {
                string[] arrgetparentGroup = getparentGroup.Split(',');
                getparentGroup = "";
                if (arrgetparentGroup.Length > 0)
                {
                    for (int icount = 0; icount < arrgetparentGroup.Length; icount++)
                    {
                        if (getparentGroup == "")
                            getparentGroup = "'" + arrgetparentGroup[icount].Replace("'", "''") + "'";
                        else
                            getparentGroup += ",'" + arrgetparentGroup[icount].Replace("'", "''") + "'";
                    }
                }
            }
            if (getCCGroup != "")
            {
                string[] arrgetCCGroup = getCCGroup.Split(',');
                getCCGroup = "";
                if (arrgetCCGroup.Length > 0)
                {
                    for (int icount = 0; icount < arrgetCCGroup.Length; icount++)
                    {
                        if (getCCGroup == "")
                            getCCGroup = "'" + arrgetCCGroup[icount].Replace("'", "''") + "'";
                        else
                            getCCGroup += ",'" + arrgetCCGroup[icount].Replace("'", "''") + "'";
                    }
                }
            }
            if (getProdGRPID != "")
            {
                string[] arrgetProdGRPID = getProdGRPID.Split(',');
                getProdGRPID = "";
                if (arrgetProdGRPID.Length > 0)
                {
                    for (int icount = 0; icount < arrgetProdGRPID.Length; icount++)
                    {
                        if (getProdGRPID == "")
                            getProdGRPID = "'" + arrgetProdGRPID[icount].Replace("'", "''") + "'";
                        else
                            getProdGRPID += ",'" + arrgetProdGRPID[icount].Replace("'", "''") + "'";
                    }
                }
            }

            if (getSubProdGRPID != "")
            {
                string[] arrgetSubProdGRPID = getSubProdGRPID.Split(',');
                getSubProdGRPID = "";
                if (arrgetSubProdGRPID.Length > 0)
                {
                    for (int icount = 0; icount < arrgetSubProdGRPID.Length; icount++)
                    {
                        if (getSubProdGRPID == "")
                            getSubProdGRPID = "'" + arrgetSubProdGRPID[icount].Replace("'", "''") + "'";
                        else
                            getSubProdGRPID += ",'" + arrgetSubProdGRPID[icount].Replace("'", "''") + "'";
                    }
                }
            }
            if (getDeparment != "")
            {
                string[] arrgetDeparment = getDeparment.Split(',');
                getDeparment = "";
                if (arrgetDeparment.Length > 0)
                {
                    for (int icount = 0; icount < arrgetDeparment.Length; icount++)
                    {
                        if (getDeparment == "")
                            getDeparment = "'" + arrgetDeparment[icount].Replace("'", "''") + "'";
                        else
                            getDeparment += ",'" + arrgetDeparment[icount].Replace("'", "''") + "'";
                    }
                }
            }
            // Major-group values are quoted here like the others. They then go through
            // fnSqlParamList rather than being concatenated straight into the query.
            if (getProdMajorGroup != "")
            {
                string[] arrgetProdMajorGroup = getProdMajorGroup.Split(',');
                getProdMajorGroup = "";
                if (arrgetProdMajorGroup.Length > 0)
                {
                    for (int icount = 0; icount < arrgetProdMajorGroup.Length; icount++)
                    {
                        if (getProdMajorGroup == "")
                            getProdMajorGroup = "'" + arrgetProdMajorGroup[icount].Replace("'", "''") + "'";
                        else
                            getProdMajorGroup += ",'" + arrgetProdMajorGroup[icount].Replace("'", "''") + "'";
                    }
                }
            }
            DataRow dr = null;
            DataTable dtcomp;
            // Columns are added without a type, so they hold strings. Numeric totals added later
            // are stored as their string text. COMPVALDEC is set only on total rows.
            DataTable dt = new DataTable();
            dt.Columns.Add("COMPANY_NM");
            dt.Columns.Add("COMPANY_ID");
            dt.Columns.Add("CCSTORE");
            dt.Columns.Add("ITEMNAME");
            dt.Columns.Add("QTY");
            dt.Columns.Add("RATE");
            dt.Columns.Add("VALUE");
            dt.Columns.Add("UOM");
            dt.Columns.Add("PRODID");
            dt.Columns.Add("COSTGRID");
            dt.Columns.Add("QTYDEC");
            dt.Columns.Add("COMPVALDEC");
            // Stays 0 when the company row is missing or the column is blank.
            int VAL_DECIM_LIMIT = 0;
            double valueSumSum = 0.00D;
            double QTYSumSum = 0.00D;
            // Starts empty so the first data row never triggers a company subtotal.
            string FPTCompareVal = "";
            string FPTCurrVal = "";
            // Only the first returned company row is used. When several companies are selected,
            // their formats and decimal limits are not compared.
            mSql = "SELECT CURRENCY_FORMAT,VAL_DECIM_LIMIT,CURRENCY_DELIMIT,CURRENCY_FORMAT FROM MST_COMPANY WHERE  COMPANY_ID IN(" + strCompID + ")";
            dtcomp = objCon.GetDatatable(mSql);
            if (dtcomp != null)
            {
                if (dtcomp.Rows.Count > 0)
                {
                    // These assignments set controller-level fields, so they persist after this
                    // method returns.
                    CURRENCY_FORMAT = dtcomp.Rows[0]["CURRENCY_FORMAT"].ToString().Trim();
                    CURRENCY_DELIMIT = dtcomp.Rows[0]["CURRENCY_DELIMIT"].ToString().Trim();
                    if (!string.IsNullOrEmpty(dtcomp.Rows[0]["VAL_DECIM_LIMIT"].ToString().Trim()))
                        VAL_DECIM_LIMIT = Convert.ToInt32(dtcomp.Rows[0]["VAL_DECIM_LIMIT"].ToString().Trim());
                    CurrFmt = dtcomp.Rows[0]["CURRENCY_FORMAT"].ToString().Trim();
                }
            }

            // The company settings lookup above runs outside this try block. The catch below
            // covers only the main query and the building of the rows.
            try
            {
                // COSTGRID groups rows by cost group when the store has one, otherwise by store.
                // It prefixes '1' or '0' so the two kinds cannot collide: store S1 with no group
                // gives "0S1", and a store in group G5 gives "1G5". ITEMNAME comes from product
                // names when INP_ITEM_CAT is 0 and from the category name when it is 2. QTY is the
                // base-unit sum divided by the alternative conversion factor when PROD_UOM differs
                // from ZB; otherwise it is divided by 1.
                MPSql = "SELECT  MAX(C1.COMPANY_ID) AS COMPANY_ID, MAX(C1.COMPANY_NM) AS COMPANY_NM,ISNULL(A.INP_ITEM_CAT,0) AS INPITEMMCAT, CASE ISNULL(D.COST_GR_ID,'') WHEN '' THEN '0'+C.STORE_ID ELSE '1'+D.COST_GR_ID END AS COSTGRID,    MAX(CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN ISNULL(E.PROD_NM1,'')+' '+ISNULL(E.PROD_NM2,'')WHEN 2 THEN O.PROD_CAT_NM END) as ITEMNAME ,   MAX(CASE ISNULL(D.COST_GR_ID,'') WHEN '' THEN C.STORE_NM ELSE D.COST_GR_NM  END)  AS CCSTORE ,   MAX(C.CA8) AS CCSTRSHRT,SUM(LAND_VAL_BASE) VALUE,  SUM(RECPT_ISSUE_QTY*UOM_CONV_FACTOR_BASE)/ MAX(IIF(E.PROD_UOM<>E.ZB,AU.CONV_FACTOR,1)) AS QTY,  CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN A.PROD_ID WHEN 2 THEN A.PROD_CAT_ID  END as PRODID  ,  MAX(A.UOM_ID) AS UOM_ID, MAX(U.VAL_DECIM_LIMIT) AS QTYDEC ,  MAX(CASE LEN(ISNULL(U.SHRT_NM,'')) WHEN 0 THEN A.UOM_ID ELSE U.SHRT_NM END) UOM,  SUM(LAND_VAL_BASE) as LAND_VAL_BASE,  (SUM(LAND_RATE_BASE/IIF(ISNULL(UOM_CONV_FACTOR_BASE,0)<>0,UOM_CONV_FACTOR_BASE,1))* MAX(IIF(E.PROD_UOM<>E.ZB,AU.CONV_FACTOR,1))) AS RATE FROM STR_TRN_PROD A  INNER JOIN STR_TRN B ON A.COMPANY_ID=B.COMPANY_ID AND   A.STORE_ID=B.STORE_ID AND A.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND AND A.STR_TRN_SNO=B.STR_TRN_SNO  INNER JOIN STR_STORE C ON C.COMPANY_ID=A.COMPANY_ID AND C.STORE_ID=A.COST_ID  LEFT  JOIN STR_COST_CENTER_GROUP D ON D.COMPANY_ID=C.COMPANY_ID AND D.COST_GR_ID=C.COST_GR_ID  LEFT OUTER  JOIN MST_PROD E  ON E.COMPANY_ID=A.COMPANY_ID AND E.PROD_ID=A.PROD_ID  LEFT OUTER JOIN MST_UOM  U ON U.UOM_ID=A.UOM_ID  LEFT OUTER JOIN MST_UOM_ALTERNATIVE  AU ON AU.COMPANY_ID=A.COMPANY_ID AND AU.PROD_ID=A.PROD_ID AND AU.FROM_UOM_ID=E.PROD_UOM AND AU.TO_UOM_ID=E.ZB  LEFT OUTER  JOIN MST_PROD_category O ON O.COMPANY_ID=A.COMPANY_ID AND O.PROD_CAT_ID=A.PROD_CAT_ID INNER JOIN MST_COMPANY C1 ON C1.COMPANY_ID=A.COMPANY_ID"
                + "\t  WHERE   A.COMPANY_ID IN(" + strCompID.Trim() +
                      ") and B.STATUS=5 AND b.RECPT_ISSUE_IND in ('I','J')  AND b.STOCK_POST_DT BETWEEN '" + FromDate.Replace("'", "''") +
                      "' AND '" + ToDate.Replace("'", "''") + "'  AND C.APPL_GS_CAT IN('G','S')   AND ISNULL(A.BASE_STR_TRN_TY_ID,'')<>'I2'  ";
                // Matches the full name exactly, built as PROD_NM1, a space, then PROD_NM2.
                if (itemname != "")
                {
                    MPSql = MPSql + " AND e.PROD_NM1+' ' +ISNULL(e.PROD_NM2,'')='" + itemname.Trim().Replace("'", "''") + "'";
                }
                // Restricts to stores whose COST_GR_ID is in the selected parent list, within the
                // selected companies.
                if (getparentGroup != "")
                {
                    MPSql = MPSql + " AND A.COST_ID IN (SELECT STORE_ID FROM STR_STORE WHERE COMPANY_ID IN (" + strCompID +
                            ") AND COST_GR_ID IN (" + getparentGroup + ")) ";
                }
                // Uses store-group membership from AASTRM0042, separate from the cost-group filter
                // above. Both filters apply when both are given.
                if (getCCGroup != "")
                {
                    MPSql = MPSql + " AND A.COST_ID IN (SELECT STORE_ID FROM AASTRM0042 WHERE COMPANY_ID IN (" + strCompID + ") AND STR_GR_ID IN (" + getCCGroup + ")) ";
                }
                if (getProdGRPID != "")
                {
                    MPSql = MPSql + " AND E.PROD_GR_ID IN (" + getProdGRPID + ") ";
                }
                if (getSubProdGRPID != "")
                {
                    // Compares against "subgroup-group" pairs, so callers must send each value as
                    // "S1-G1" rather than the sub-group id alone.
                    MPSql = MPSql + " AND E.PROD_SUB_GR_ID +'-'+E.PROD_GR_ID IN (" + getSubProdGRPID + ") ";
                }
                // Selects stores by department within the selected companies.
                if (getDeparment != "")
                {
                    MPSql = MPSql + "AND A.COST_ID IN (SELECT STORE_ID FROM STR_STORE WHERE COMPANY_ID IN (" + strCompID +
                            ") AND DEPART_ID IN (" + getDeparment + "))";
                }
                // The same list handed to fnSqlParamList is passed to fnGetParamDatatable with
                // MPSql, so anything it adds travels with the query text.
                var MajGrpParams = new System.Collections.Generic.List<System.Data.SqlClient.SqlParameter>();
                if (getProdMajorGroup != "")
                {
                    MPSql = MPSql + " AND E.PROD_GR_ID IN (SELECT PROD_GR_ID FROM MST_PROD_GROUP WHERE COMPANY_ID = E.COMPANY_ID" +
                            " AND MAJ_GRP_ID IN (" + fnSqlParamList(getProdMajorGroup, MajGrpParams) + ")) ";
                }
                // Ordering by COMPANY_NM first keeps each company's rows contiguous. The subtotal
                // logic in the loop depends on that, because it detects a new company only when
                // the name changes from the previous row.
                MPSql += "  GROUP BY A.COMPANY_ID, INP_ITEM_CAT, CASE ISNULL(D.COST_GR_ID,'') WHEN '' THEN '0'+C.STORE_ID ELSE '1'+D.COST_GR_ID END , CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN A.PROD_ID WHEN 2 THEN A.PROD_CAT_ID END  ORDER BY COMPANY_NM,INPITEMMCAT,ITEMNAME,PRODID,CCSTORE ";
                DataTable DT = fnGetParamDatatable(MPSql, MajGrpParams);
                double COMP_TOT_VALUE = 0;
                double COMP_TOT_QTY = 0;
                // Worked case: company A has rows with values 10 and 20, and company B has one row
                // with value 5. The output is A1, A2, a subtotal of 30, B1, a subtotal of 5 (added
                // after the loop), and a Gr.Total of 35.
                foreach (DataRow dr1 in DT.Rows)
                {
                    FPTCurrVal = dr1["COMPANY_NM"].ToString().Trim();
                    dr = dt.NewRow();
                    // On a company change, the finished company's subtotal row is added first. The
                    // counters are then reset, and a fresh row is started for the current record.
                    if (FPTCurrVal != FPTCompareVal && FPTCompareVal != "")
                    {
                        dr["UOM"] = "Property.Total";
                        dr["VALUE"] = COMP_TOT_VALUE;
                        dr["QTY"] = COMP_TOT_QTY;
                        dr["COMPVALDEC"] = VAL_DECIM_LIMIT;
                        dt.Rows.Add(dr);
                        dr = dt.NewRow();
                        COMP_TOT_VALUE = 0;
                        COMP_TOT_QTY = 0;
                    }
                    dr["COMPANY_NM"] = dr1["COMPANY_NM"].ToString().Trim();
                    dr["COMPANY_ID"] = dr1["COMPANY_ID"].ToString().Trim();
                    dr["CCSTORE"] = dr1["CCSTORE"].ToString().Trim();
                    dr["ITEMNAME"] = dr1["ITEMNAME"].ToString().Trim();
                    dr["QTY"] = dr1["QTY"].ToString().Trim();
                    dr["RATE"] = dr1["RATE"].ToString().Trim();
                    dr["VALUE"] = dr1["VALUE"].ToString().Trim();
                    dr["UOM"] = dr1["UOM"].ToString().Trim();
                    dr["PRODID"] = dr1["PRODID"].ToString().Trim();
                    dr["QTYDEC"] = dr1["QTYDEC"].ToString().Trim();
                    // A null or blank VALUE (DBNull gives "") counts as 0 in the totals. A
                    // non-numeric text value would throw and end in the catch.
                    double valtot = ((dr1["VALUE"] != null) && (dr1["VALUE"].ToString().Trim() != ""))
                        ? Convert.ToDouble(dr1["VALUE"].ToString().Trim())
                        : 0.0D;
                    double reqcount = ((dr1["QTY"] != null) && (dr1["QTY"].ToString().Trim() != ""))
                        ? Convert.ToDouble(dr1["QTY"].ToString().Trim())
                        : 0.0D;
                    // The grand totals and the per-company totals grow together. Only the company
                    // counters are reset on a company change.
                    valueSumSum += valtot;
                    COMP_TOT_VALUE += valtot;
                    QTYSumSum += reqcount;
                    COMP_TOT_QTY += reqcount;
                    dt.Rows.Add(dr);
                    FPTCompareVal = FPTCurrVal.Trim();
                }
                // No total rows are added when the query returns nothing, so the JSON is then an
                // empty array.
                if (dt.Rows.Count > 0)
                {
                    // The last company's subtotal is added only when more than one company id was
                    // requested. A single-company report therefore has only the grand total.
                    if (strCompID.Split(',').Length > 1)
                    {
                        dr = dt.NewRow();
                        dr["UOM"] = "Property.Total";
                        dr["VALUE"] = COMP_TOT_VALUE;
                        dr["QTY"] = COMP_TOT_QTY;
                        dr["COMPVALDEC"] = VAL_DECIM_LIMIT;
                        dt.Rows.Add(dr);
                    }
                    // The grand total sums every data row across all companies.
                    dr = dt.NewRow();
                    dr["UOM"] = "Gr.Total";
                    dr["VALUE"] = valueSumSum;
                    dr["QTY"] = QTYSumSum;
                    dr["COMPVALDEC"] = VAL_DECIM_LIMIT;
                    dt.Rows.Add(dr);
                }
                

                // Serializes the DataTable as a JSON array of row objects keyed by column name.
                returnjson = JsonConvert.SerializeObject(dt);
            }
            catch (Exception ex)
            {
                // The message is logged with the controller's compId, UserId and connString
                // fields. returnjson is not assigned on this path, so the method returns whatever
                // that field already holds.
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2",
                    "MP_RPT_API.MaterialReportController.fnGetCcItemComsumptionParentCCGROUP", null, null, null, null,
                    null);
            }
            return returnjson;

        }
        #endregion
    }
}
