/*
 * Builds SQL text from Hashtable request parameters, runs it through objCon.GetDatatable or
 * fnGetParamDatatable, and returns the resulting tables as JSON via Newtonsoft. The main report
 * adds up issue transactions by company, department and item, then appends per-company and grand
 * total rows. The other methods return the current date and time from SQL Server, company
 * settings, and store and lookup lists, and reorder the parts of date strings. The methods share
 * class-level members such as mSql, returnjson, strResJson, compId, UserId and glbalTm. Because of
 * this, one method's output can depend on what an earlier call left there.
 */
using System;
using System.Collections;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Web.Http;
using System.Data;
using System.Web.Configuration;
using Newtonsoft.Json;
using MP_RPT_API.DAL;
using CommonFunction;

namespace MP_RPT_API.Controllers
{
    public partial class MaterialReportController : ApiController
    {
      /// <summary>
      /// Turns each comma-separated filter into a quoted SQL IN list and reads the company's
      /// currency and decimal settings. It then runs one grouped query and walks its rows in
      /// company order. Each time the company name changes it inserts a "Property.Total" row, and
      /// it ends with a "Gr.Total" row. It returns dtResults as JSON. If the query fails, it logs
      /// the exception and returns whatever returnjson already held.
      /// </summary>
      private string fnGetCcItemComsumptionDepartment(Hashtable Param)
        {
            // For every parameter, a missing key gives "". Any other value is trimmed and has its
            // single quotes doubled, so it can sit inside a SQL string literal. The end date is
            // read from the TO_TM key.
            string CompId = Param["COMP_ID"] == null ? "" : Param["COMP_ID"].ToString().Trim().Replace("'", "''");
            string FromDt = Param["FROM_DT"] == null ? "" : Param["FROM_DT"].ToString().Trim().Replace("'", "''");
            string ToDt = Param["TO_TM"] == null ? "" : Param["TO_TM"].ToString().Trim().Replace("'", "''");
            string ItemNm = Param["ITEM_NM"] == null ? "" : Param["ITEM_NM"].ToString().Trim().Replace("'", "''");
            string sCCParent = Param["ddlCCParent"] == null ? "" : Param["ddlCCParent"].ToString().Trim().Replace("'", "''");
            string scCGrp = Param["ddlCCGroup"] == null ? "" : Param["ddlCCGroup"].ToString().Trim().Replace("'", "''");
            string sProdGrp = Param["ddlProdGroup"] == null ? "" : Param["ddlProdGroup"].ToString().Trim().Replace("'", "''");
            string sProdSubGrp = Param["ddlProdSubGroup"] == null ? "" : Param["ddlProdSubGroup"].ToString().Trim().Replace("'", "''");
            string sDepart = Param["ddlDepartment"] == null ? "" : Param["ddlDepartment"].ToString().Trim().Replace("'", "''");
            string sDepartGrpLevel1 = Param["ddlGroupLvl1"] == null ? "" : Param["ddlGroupLvl1"].ToString().Trim();
            string sDepartGrpLevel2 = Param["ddlGroupLvl2"] == null ? "" : Param["ddlGroupLvl2"].ToString().Trim();
            string sProdMajGroup = Param["ddlProdMajGroup"] == null ? "" : Param["ddlProdMajGroup"].ToString().Trim().Replace("'", "''");
            string sparamTot = Param["PropertyTotal"] == null ? "" : Param["PropertyTotal"].ToString().Trim();

            string[] CompIdArr;

            // Wraps each comma-separated id in quotes for the IN clauses below. For example, "A,B"
            // becomes "'A','B'" and "A" becomes "'A'". Parts are not trimmed, so "A, B" gives
            // "'A',' B'".
            if (CompId != "")
            {
                CompIdArr = CompId.Split(',');
                CompId = "";
                if (CompIdArr.Length > 0)
                {
                    if (CompIdArr.Length > 1)
                    {
                        sparamTot = "1";
                    }
                    for (int i = 0; i < CompIdArr.Length; i++)
                    {
                        if (CompId == "")
                            CompId = "'" + CompIdArr[i] + "'";
                        else
                            CompId = CompId + ",'" + CompIdArr[i] + "'";
                    }
                }
            }
            // Uses the same quoting as the company list, and CompIdArr is reused as scratch space
            // for every list. For example, a parent list "P1,P2" becomes "'P1','P2'".
            if (sCCParent != "")
            {
                CompIdArr = sCCParent.Split(',');
                sCCParent = "";
                if (CompIdArr.Length > 0)
                {
                    for (int i = 0; i < CompIdArr.Length; i++)
                    {
                        if (sCCParent == "")
                            sCCParent = "'" + CompIdArr[i] + "'";
                        else
                            sCCParent = sCCParent + ",'" + CompIdArr[i] + "'";
                    }
                }
            }
            if (scCGrp != "")
            {
                CompIdArr = scCGrp.Split(',');
                scCGrp = "";
                if (CompIdArr.Length > 0)
                {
                    for (int i = 0; i < CompIdArr.Length; i++)
                    {
                        if (scCGrp == "")
                            scCGrp = "'" + CompIdArr[i] + "'";
                        else
                            scCGrp = scCGrp + ",'" + CompIdArr[i] + "'";
                    }
                }
            }
            if (sProdGrp != "")
            {
                CompIdArr = sProdGrp.Split(',');
                sProdGrp = "";
                if (CompIdArr.Length > 0)
                {
                    for (int i = 0; i < CompIdArr.Length; i++)
                    {
                        if (sProdGrp == "")
                            sProdGrp = "'" + CompIdArr[i] + "'";
                        else
                            sProdGrp = sProdGrp + ",'" + CompIdArr[i] + "'";
                    }
                }
            }
            if (sProdSubGrp != "")
            {
                CompIdArr = sProdSubGrp.Split(',');
                sProdSubGrp = "";
                if (CompIdArr.Length > 0)
                {
                    for (int i = 0; i < CompIdArr.Length; i++)
                    {
                        if (sProdSubGrp == "")
                            sProdSubGrp = "'" + CompIdArr[i] + "'";
                        else
                            sProdSubGrp = sProdSubGrp + ",'" + CompIdArr[i] + "'";
                    }
                }
            }
            if (sDepart != "")
            {
                CompIdArr = sDepart.Split(',');
                sDepart = "";
                if (CompIdArr.Length > 0)
                {
                    for (int i = 0; i < CompIdArr.Length; i++)
                    {
                        if (sDepart == "")
                            sDepart = "'" + CompIdArr[i] + "'";
                        else
                            sDepart = sDepart + ",'" + CompIdArr[i] + "'";
                    }
                }
            }
            if (sProdMajGroup != "")
            {
                CompIdArr = sProdMajGroup.Split(',');
                sProdMajGroup = "";
                if (CompIdArr.Length > 0)
                {
                    for (int i = 0; i < CompIdArr.Length; i++)
                    {
                        if (sProdMajGroup == "")
                            sProdMajGroup = "'" + CompIdArr[i] + "'";
                        else
                            sProdMajGroup = sProdMajGroup + ",'" + CompIdArr[i] + "'";
                    }
                }
            }
            // Columns added by name alone are string typed. Numeric totals assigned later are
            // therefore stored as text. COMPVALDEC is filled only on total rows.
            DataTable dtResults = new DataTable();
            dtResults.Columns.Add("COMPANY_NM");
            dtResults.Columns.Add("COMPANY_ID");
            dtResults.Columns.Add("CCSTORE");
            dtResults.Columns.Add("ITEMNAME");
            dtResults.Columns.Add("QTY");
            dtResults.Columns.Add("RATE");
            dtResults.Columns.Add("VALUE");
            dtResults.Columns.Add("UOM");
            dtResults.Columns.Add("PRODID");
            dtResults.Columns.Add("DEPART_ID");
            dtResults.Columns.Add("DEPARTNM");
            dtResults.Columns.Add("QTYDEC");
            dtResults.Columns.Add("COMPVALDEC");
            // nGrDec stays 0 decimal places unless the company row supplies VAL_DECIM_LIMIT. chk
            // holds the previous row's company name and is "" before the first row, which
            // suppresses a subtotal ahead of the first company.
            int nGrDec = 0;
            double nTo = 0;
            double nGrNet = 0;
            double nTotQty = 0;
            string chk = "";
            string Compchk = "";
            double nPropTotValue = 0;
            double nPropTotQty = 0;
            double nPropTotQty2 = 0;


            // Only the first returned row is used. With several companies, the currency settings
            // and decimal limit come from whichever company SQL Server returns first. This lookup
            // runs before the try block, so its errors are not logged by the catch below.
            mSql = "SELECT CURRENCY_FORMAT,VAL_DECIM_LIMIT,CURRENCY_DELIMIT,CURRENCY_FORMAT FROM MST_COMPANY WHERE  COMPANY_ID IN(" + CompId + ")";
            DataTable chck = objCon.GetDatatable(mSql);
            if (chck != null)
            {
                if (chck.Rows.Count > 0)
                {
                    CURRENCY_FORMAT = chck.Rows[0]["CURRENCY_FORMAT"].ToString().Trim();
                    CURRENCY_DELIMIT = chck.Rows[0]["CURRENCY_DELIMIT"].ToString().Trim();
                    // An empty VAL_DECIM_LIMIT leaves nGrDec at 0. A non-numeric value makes
                    // Convert.ToInt32 throw.
                    if (!string.IsNullOrEmpty(chck.Rows[0]["VAL_DECIM_LIMIT"].ToString().Trim()))
                        nGrDec = Convert.ToInt32(chck.Rows[0]["VAL_DECIM_LIMIT"].ToString().Trim());
                    CurrFmt = chck.Rows[0]["CURRENCY_FORMAT"].ToString().Trim();
                }
            }

            try
            {
                MPSql = "SELECT MAX(C1.COMPANY_ID) AS COMPANY_ID,MAX(C1.COMPANY_NM) AS COMPANY_NM,ISNULL(A.INP_ITEM_CAT,0) AS INPITEMMCAT,"
                        + " IIF ( ISNULL(C.DEPART_ID,'')='', 'No Department',DP.DEPART_ID) AS DEPART_ID,   MAX(CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN " +
                        "  ISNULL(E.PROD_NM1,'')+' '+ISNULL(E.PROD_NM2,'')" + "  WHEN 2 THEN O.PROD_CAT_NM" + "  END) as ITEMNAME ,   " +
                        " MAX(IIF (ISNULL(C.DEPART_ID,'')='', 'No Department',DP.DEPART_NM)) AS DEPARTNM, MAX(C.CA8) AS CCSTRSHRT," +
                        " SUM(LAND_VAL_BASE) VALUE,   SUM(RECPT_ISSUE_QTY*UOM_CONV_FACTOR_BASE)/ MAX(IIF" +
                        "(E.PROD_UOM<>E.ZB,AU.CONV_FACTOR,1)) AS QTY,  CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN A.PROD_ID" +
                        " WHEN 2 THEN A.PROD_CAT_ID" +"  END as PRODID  ," +
                        "  MAX(A.UOM_ID) AS UOM_ID, MAX(U.VAL_DECIM_LIMIT) AS QTYDEC ,  MAX(CASE LEN(ISNULL(U.SHRT_NM,'')) WHEN 0 THEN " +
                        "A.UOM_ID ELSE U.SHRT_NM" +"  END) UOM,  SUM(LAND_VAL_BASE) as LAND_VAL_BASE," +
                        "  (SUM(LAND_RATE_BASE/IIF(ISNULL(UOM_CONV_FACTOR_BASE,0)<>0,UOM_CONV_FACTOR_BASE,1))* MAX(IIF(E.PROD_UOM<>E.ZB," +
                        "AU.CONV_FACTOR,1))) AS RATE " + "" +
                        "  FROM STR_TRN_PROD A  " +
                        "INNER JOIN STR_TRN B ON A.COMPANY_ID=B.COMPANY_ID AND " +
                        "  A.STORE_ID=B.STORE_ID AND A.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND AND A.STR_TRN_SNO=B.STR_TRN_SNO " +
                        " INNER JOIN STR_STORE C ON C.COMPANY_ID=A.COMPANY_ID AND C.STORE_ID=A.COST_ID  " +
                        "LEFT OUTER JOIN MST_DEPART DP ON DP.COMPANY_ID=C.COMPANY_ID AND DP.DEPART_ID=C.DEPART_ID  " +
                        "LEFT OUTER " + " JOIN MST_PROD E  ON E.COMPANY_ID=A.COMPANY_ID AND E.PROD_ID=A.PROD_ID  " +
                        "LEFT OUTER JOIN MST_UOM  U ON U.UOM_ID=A.UOM_ID " +
                        "LEFT OUTER JOIN MST_UOM_ALTERNATIVE  AU ON AU.COMPANY_ID=A.COMPANY_ID AND AU.PROD_ID=A.PROD_ID AND " +
                        "AU.FROM_UOM_ID=E.PROD_UOM AND AU.TO_UOM_ID=E.ZB " +
                        " LEFT OUTER  JOIN MST_PROD_category O ON O.COMPANY_ID=A.COMPANY_ID AND O.PROD_CAT_ID=A.PROD_CAT_ID" +
                        "  INNER JOIN MST_COMPANY C1 ON C1.COMPANY_ID=A.COMPANY_ID" +
                        "	WHERE   A.COMPANY_ID IN(" + CompId.Trim() + ") and B.STATUS=5 AND b.RECPT_ISSUE_IND in ('I','J') " +
                        " AND b.STOCK_POST_DT BETWEEN '" + FromDt + "' AND '" + ToDt + "'" + "  AND C.APPL_GS_CAT IN('G','S') " +
                        "  AND ISNULL(A.BASE_STR_TRN_TY_ID,'')<>'I2'  ";

                // Matches the full name exactly, as PROD_NM1, a space, and PROD_NM2 (empty when
                // null). ItemNm has already had its quotes doubled.
                if (ItemNm != "") { MPSql = MPSql + " AND e.PROD_NM1+' ' +ISNULL(e.PROD_NM2,'')='" + ItemNm.Trim() + "'"; }

               
                // Limits the cost store to stores whose COST_GR_ID is in the selected parent list,
                // within the same companies.
                if (sCCParent != "") { MPSql = MPSql + " AND A.COST_ID IN (SELECT STORE_ID FROM STR_STORE WHERE COMPANY_ID IN (" + CompId + ") AND COST_GR_ID IN (" + sCCParent + ")) "; }
                // Limits the cost store to stores listed in AASTRM0042 under the selected
                // STR_GR_ID values.
                if (scCGrp != "") { MPSql = MPSql + " AND A.COST_ID IN (SELECT STORE_ID FROM AASTRM0042 WHERE COMPANY_ID IN (" + CompId + ") AND STR_GR_ID IN (" + scCGrp + ")) "; }
                if (sProdGrp != "") { MPSql = MPSql + " AND E.PROD_GR_ID IN (" + sProdGrp + ") "; }
                // Each sub-group value must take the form "SUB-GROUP", because it is compared with
                // PROD_SUB_GR_ID, a dash and PROD_GR_ID joined together. For example, "S1-G1"
                // matches sub-group S1 in group G1.
                if (sProdSubGrp != "") { MPSql = MPSql + " AND E.PROD_SUB_GR_ID +'-'+E.PROD_GR_ID IN (" + sProdSubGrp + ") "; }
                // Limits the cost store to stores that belong to the selected departments.
                if (sDepart != "") { MPSql = MPSql + "AND A.COST_ID IN (SELECT STORE_ID FROM STR_STORE WHERE COMPANY_ID IN (" + CompId + ") AND DEPART_ID IN (" + sDepart + "))"; }
                var MajGrpParams = new System.Collections.Generic.List<System.Data.SqlClient.SqlParameter>();
                // The placeholder text returned by fnSqlParamList and the MajGrpParams list passed
                // to fnGetParamDatatable below must stay paired. When no major group is chosen,
                // the list stays empty.
                if (sProdMajGroup != "") { MPSql = MPSql + " AND E.PROD_GR_ID IN (SELECT PROD_GR_ID FROM MST_PROD_GROUP WHERE COMPANY_ID = E.COMPANY_ID AND MAJ_GRP_ID IN (" + fnSqlParamList(sProdMajGroup, MajGrpParams) + ")) "; }

                // Orders by COMPANY_NM first so that each company's rows are contiguous. The
                // subtotal logic in the loop depends on this order.
                MPSql = MPSql + " GROUP BY A.COMPANY_ID, INP_ITEM_CAT, IIF ( ISNULL(C.DEPART_ID,'')='', 'No Department',DP.DEPART_ID) , " +
                        "CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN A.PROD_ID WHEN 2 THEN A.PROD_CAT_ID " +
                        "END  ORDER BY COMPANY_NM,INPITEMMCAT,ITEMNAME,PRODID";

                DataTable DT = fnGetParamDatatable(MPSql, MajGrpParams);
                DataRow dr = null;

                foreach (DataRow DTR in DT.Rows)
                {

                    Compchk = DTR["COMPANY_NM"].ToString().Trim();
                    dr = dtResults.NewRow();

                    // This is a control break. When the company name differs from the previous
                    // non-empty one, the previous company's sums are written as a total row, a
                    // fresh row is started for the current data, and the per-company sums are
                    // reset. For example, rows A=10, A=5, B=7 produce A, A, a total of 15, then B,
                    // with the sums restarting at 7.
                    if (Compchk != chk && chk != "")
                    {

                        // Total rows are recognised only by the text in UOM. Their name and id
                        // columns stay empty, and COMPVALDEC carries the company decimal limit.
                        dr["UOM"] = "Property.Total";
                        dr["VALUE"] = nPropTotValue;
                        dr["QTY"] = nPropTotQty;
                        dr["COMPVALDEC"] = nGrDec;
                        dtResults.Rows.Add(dr);

                        dr = dtResults.NewRow();
                        nPropTotValue = 0;
                        nPropTotQty = 0;
                        nPropTotQty2 = 0;
                    }
                    dr["COMPANY_NM"] = DTR["COMPANY_NM"].ToString().Trim();
                    dr["COMPANY_ID"] = DTR["COMPANY_ID"].ToString().Trim();
                    dr["DEPARTNM"] = DTR["DEPARTNM"].ToString().Trim();
                    dr["ITEMNAME"] = DTR["ITEMNAME"].ToString().Trim();
                    // Values are copied as text and left unformatted. Consumers can format them
                    // using QTYDEC for quantities and COMPVALDEC for total values.
                    dr["QTY"] = (DTR["QTY"].ToString().Trim());
                    dr["RATE"] = (DTR["RATE"].ToString().Trim());
                    dr["VALUE"] = DTR["VALUE"].ToString().Trim();
                    dr["UOM"] = DTR["UOM"].ToString().Trim();
                    dr["PRODID"] = (DTR["PRODID"].ToString().Trim());
                    dr["QTYDEC"] = (DTR["QTYDEC"].ToString().Trim());

                    double value = (DTR["VALUE"] != null && DTR["VALUE"].ToString().Trim() != "") ? Convert.ToDouble(DTR["VALUE"].ToString().Trim()) : 0;
                    double qty = (DTR["QTY"] != null && DTR["QTY"].ToString().Trim() != "") ? Convert.ToDouble(DTR["QTY"].ToString().Trim()) : 0;
                    // nGrNet and nTotQty keep running across all companies for the grand total.
                    // The nPropTot sums are cleared at each company change.
                    nGrNet += value;

                    nTo += value;
                    nPropTotValue += value;
                    nTotQty += qty;
                    nPropTotQty2 += qty;
                    nPropTotQty += qty;

                    dtResults.Rows.Add(dr);
                    // chk is updated only after the row is added, so the next iteration compares
                    // against this row's company.
                    chk = Compchk.Trim();
                }
                // With no data rows, no totals are added and the JSON is an empty array.
                if (dtResults.Rows.Count > 0)
                {
                    string gchk = CompId;
                    // The last company's subtotal is added only when more than one company was
                    // requested, for example "'A','B'" splits into 2. A single-company report gets
                    // only the Gr.Total row.
                    if (gchk.Split(',').Length > 1)
                    {
                        dr = dtResults.NewRow();

                        dr["UOM"] = "Property.Total";
                        dr["VALUE"] = nPropTotValue;
                        dr["QTY"] = nPropTotQty;
                        dr["COMPVALDEC"] = nGrDec;
                        dtResults.Rows.Add(dr);
                    }
                    dr = dtResults.NewRow();
                    dr["UOM"] = "Gr.Total";
                    dr["VALUE"] = nGrNet;
                    dr["QTY"] = nTotQty;
                    dr["COMPVALDEC"] = nGrDec;
                    dtResults.Rows.Add(dr);
                }
                returnjson = JsonConvert.SerializeObject(dtResults);
            }
            catch (Exception ex)
            {
                // Logs through clsDbLog using the class-level compId and UserId.
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnGetCcItemComsumptionDepartment", null, null, null, null, null);
            }
            return returnjson;
        }

        /// <summary>
        /// Swaps the first two slash-separated parts: "a/b/c" becomes "b/a/c". Input with fewer
        /// than three parts throws IndexOutOfRangeException, and any parts after the third are
        /// dropped.
        /// </summary>
        public string DateConvertion(string dat)
        {
            string D = string.Empty;
            string[] txtfrom_docdate1 = dat.Split('/');
            D = txtfrom_docdate1[1] + "/"
           + txtfrom_docdate1[0] + "/"
           + txtfrom_docdate1[2];

            return D;
        }


        /// <summary>
        /// Rewrites the class-level compId into a quoted list, so later methods that read compId
        /// see the quoted form. It returns one row per matching FO_CONTROL row, holding the current
        /// date, weekday and HH:MM time as computed by SQL Server.
        /// </summary>
        private string fnCurrentDate(Hashtable Param)
        {
            compId = Param["COMPID"] != null ? Param["COMPID"].ToString().Trim().Replace("'", "''") : "";

            if (compId != "")
            {
                string[] CompIdArr = compId.Split(',');

                compId = "";
                if (CompIdArr.Length > 0)
                {
                    for (int i = 0; i < CompIdArr.Length; i++)
                    {
                        if (compId == "")
                            compId = "'" + CompIdArr[i] + "'";
                        else
                            compId = compId + ",'" + CompIdArr[i] + "'";
                    }
                }
            }

            try
            {
                // With no glbalTm, the dates come from the server clock via GETDATE. The time is
                // recomputed with a fixed +05:30 offset, because the second assignment to CurDtTMM
                // replaces the first. Style 111 gives yyyy/mm/dd and style 103 gives dd/mm/yyyy.
                if (glbalTm.Trim() == "")
                {
                    CurDts = "CONVERT(VARCHAR,GETDATE(),111)";
                    CurDts1 = "CONVERT(VARCHAR,GETDATE(),103)";
                    CurDtTMM = "CONVERT(VARCHAR,GETDATE(),108)";
                    CurDtTMM = "LEFT(CONVERT(VARCHAR,(SWITCHOFFSET (SYSDATETIMEOFFSET(),  '+05:30')) ,108),5)";
                }
                else
                {
                    // glbalTm is placed into SWITCHOFFSET as an offset string, so it must be in a
                    // form such as "+05:30". LEFT(..., 5) keeps only HH:MM from style 108.
                    CurDts = "(CONVERT(VARCHAR,(SWITCHOFFSET(SYSDATETIMEOFFSET(),  '" + glbalTm.Trim() + "')) ,111))";
                    CurDts1 = "(CONVERT(VARCHAR,(SWITCHOFFSET(SYSDATETIMEOFFSET(),  '" + glbalTm.Trim() + "')) ,103))";
                    CurDtTMM = "LEFT(CONVERT(VARCHAR,(SWITCHOFFSET (SYSDATETIMEOFFSET(),  '" + glbalTm.Trim() + "')) ,108),5)";
                }

                PuSql = "SELECT " + CurDts + " AS CURDT,"
                             + CurDts1 + "AS  CURDT1,DATENAME(WEEKDAY, " + CurDts + ")," + CurDtTMM + " as CurDtTMM " +
                               "  FROM FO_CONTROL WHERE COMPANY_ID IN ( " + compId + ")";
                DataTable DT = objCon.GetDatatable(PuSql);
                returnjson = JsonConvert.SerializeObject(DT);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnCurrentDate", null, null, null, null, null);
            }
            return returnjson;
        }

        /// <summary>
        /// Works like DateConvertion, but returns "" for an empty string instead of throwing. Null
        /// input still throws on Split.
        /// </summary>
        public string fnDateConvertion(string dat)
        {
            string D = string.Empty;

            if (dat != "")
            {
                string[] txtfrom_docdate1 = dat.Split('/');
                D = txtfrom_docdate1[1] + "/"
                + txtfrom_docdate1[0] + "/"
                + txtfrom_docdate1[2];
            }
            else D = "";
            return D.Trim();
        }

        /// <summary>
        /// Ignores Param and matches the class-level compId as one literal, so it expects a single
        /// id rather than a quoted list. Exceptions are swallowed, and the method then returns
        /// whatever strResJson already held.
        /// </summary>
        private string fnMstCompany(Hashtable Param)
        {
            try
            {

                mSql = "SELECT DEF_DT_FORMAT FROM MST_COMPANY WHERE COMPANY_ID='" + (compId ?? "").Replace("'", "''") + "'";
                DataTable DT = objCon.GetDatatable(mSql);
                strResJson = JsonConvert.SerializeObject(DT);

            }
            catch (Exception)
            {
            }
            return strResJson;
        }

        /// <summary>
        /// Reverses slash-separated parts and joins them with no separators: "dd/mm/yyyy" becomes
        /// "yyyymmdd". It needs at least three parts.
        /// </summary>
        public string fnDATEFORMAT(string dat)
        {
            string D = string.Empty;
            string[] txtfrom_docdate1 = dat.Split('/');
            D =
           txtfrom_docdate1[2] +
             txtfrom_docdate1[1]
           + txtfrom_docdate1[0];

            return D;
        }
        /// <summary>
        /// Removes the dashes by joining the first three dash-separated parts: "yyyy-mm-dd" becomes
        /// "yyyymmdd". Any extra parts are dropped, and fewer than three throws.
        /// </summary>
        public string fnDATEFORMATHIGHVALUE(string dat)
        {
            string D = string.Empty;
            string[] txtfrom_docdate1 = dat.Split('-');
            D = txtfrom_docdate1[0] + txtfrom_docdate1[1] + txtfrom_docdate1[2];
            return D;
        }

        /// <summary>
        /// Behaves the same as fnDATEFORMATHIGHVALUE: it joins the first three dash-separated
        /// parts.
        /// </summary>
        public string fndataconvertVALUE(string dat)
        {
            string D = string.Empty;

            string[] txtfrom_docdate1 = dat.Split('-');
            D = txtfrom_docdate1[0] + txtfrom_docdate1[1] + txtfrom_docdate1[2];
            return D;
        }


        /// <summary>
        /// Refreshes the GMT date and time fields from glbalTm through clsGMT, with errors reported
        /// through Error. It then turns compId into a quoted list and returns company settings
        /// together with current-date values.
        /// </summary>
        private string fnGetDateFormat(Hashtable parm)
        {
            GMTCurDtTm = clsGMT.fnGetGMT(GreenwichMeanTime.GmtFormat.CurrentDateTime, glbalTm.Trim(), ref Error);
            GMTCurTmHHMM = clsGMT.fnGetGMT(GreenwichMeanTime.GmtFormat.TimeHHMM, glbalTm.Trim(), ref Error);



            // Doubles quotes inside each element before wrapping it. For example, "A,B" becomes
            // "'A','B'".
            if (compId != "")
            {
                string[] CompIdArr = compId.Split(',');

                compId = "";
                if (CompIdArr.Length > 0)
                {
                    for (int i = 0; i < CompIdArr.Length; i++)
                    {
                        if (compId == "")
                            compId = "'" + CompIdArr[i].Replace("'", "''") + "'";
                        else
                            compId = compId + ",'" + CompIdArr[i].Replace("'", "''") + "'";
                    }
                }
            }
            try
            {
                // The date expressions GMTCurDt1 and GMTCurDt are class-level SQL fragments
                // inserted as is. STARTDT uses DATEADD with DATEDIFF from day 0 to get the first
                // day of the current month in style 23 (yyyy-mm-dd). MNTHYEAR drops the leading
                // day digits of style 13, leaving the month name and year.
                mSql = "SELECT ISNULL(GL_VAT_IND,0) GL_VAT_IND,DEF_DT_FORMAT,BASE_CURRENCY_ID,VAL_DECIM_LIMIT,CURRENCY_FORMAT,CURRENCY_DELIMIT,"
              + "" + GMTCurDt1 + " CURDT,"
              + "  CONVERT(VARCHAR,CAST(" + GMTCurDt + " AS DATE),23) CURDT1,"
              + "CONVERT(VARCHAR,DATEADD(mm, DATEDIFF(m,0," + GMTCurDt + "),0),23) AS STARTDT,"
              + "SUBSTRING(CONVERT(VARCHAR,CAST(" + GMTCurDt + " AS DATE),13),3,10) MNTHYEAR "
              + "FROM MST_COMPANY WHERE COMPANY_ID in(" + compId + ")";
                DataTable DT = objCon.GetDatatable(mSql);
                returnjson = JsonConvert.SerializeObject(DT);


            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnGetDateFormat", null, null, null, null, null);

            }
            return returnjson;
        }

        /// <summary>
        /// Runs six lookups and returns them as one JSON object with the properties Store,
        /// StoreResp, CCGroup, Department, Brand and Category. Each property is an array of
        /// id/value rows. CompId is placed inside one pair of quotes, so each lookup covers a
        /// single company.
        /// </summary>
        private string fnGetStoreMeterialreqRes(Hashtable parm)
        {
            string CompId = parm["COMPID"] == null ? "" : parm["COMPID"].ToString().Trim().Replace("'", "''");
            string UserIdSql = UserId == null ? "" : UserId.Replace("'", "''");

            try
            {
                // Lists active stores (INACTIVE_IND null) in unit 1 with stock indicator 1 or 3,
                // MR validation 1 or 2, and category G or GS, sorted by name.
                mSql = " SELECT A.STORE_NM as value,RTRIM(A.STORE_ID ) as id, A.UNIT_ID,A.STOCK_IND "
                           + "FROM STR_STORE A  "
                           + "INNER JOIN STR_CONTROL B ON A.COMPANY_ID=B.COMPANY_ID  "
                           + "WHERE (A.COMPANY_ID) IN ('" + CompId + "') "
                           + "And  A.UNIT_ID=1 AND A.stock_ind in (1,3) AND  (A.MR_VALIDATION_IND = 1 OR A.MR_VALIDATION_IND = 2) "
                           + " AND  A.APPL_GS_CAT IN('G','GS') " +
                           "  AND A.INACTIVE_IND IS NULL  " +
                           "ORDER BY A.STORE_NM ";
                DataTable DT_Return = objCon.GetDatatable(mSql);

                
                // Also allows stock indicator 9. When STR_CONTROL.USER_PRIVLD_IND is 0 or null,
                // every matching store is listed. Otherwise only stores with an STR_PRIVLD_MR row
                // for this user appear.
                mSql = " SELECT  DISTINCT RTRIM(A.STORE_ID) as id, A.STORE_NM as value "
                        + "From STR_STORE A  "
                        + "INNER JOIN STR_CONTROL T ON T.COMPANY_ID=A.COMPANY_ID "
                        + " LEFT OUTER JOIN STR_PRIVLD_MR D ON D.COMPANY_ID=A.COMPANY_ID AND " +
                        "		D.STORE_ID=A.STORE_ID AND D.USER_ID='" + UserIdSql + "' "
                        + " WHERE (A.COMPANY_ID) IN ('" + CompId + "') "
                        + "And  A.UNIT_ID=1 AND 	A.stock_ind in 	(1,3,9) AND A.APPL_GS_CAT IN('G','GS')  AND 	A.INACTIVE_IND IS NULL "
                        + " AND (ISNULL(T.USER_PRIVLD_IND,0)=0 OR D.USER_ID='" + UserIdSql + "')  ORDER BY A.STORE_NM";
                DataTable DT_Store = objCon.GetDatatable(mSql);

                mSql = " select cost_gr_id as id ,cost_gr_nm as value "
                    + " from STR_COST_CENTER_GROUP WHERE COMPANY_ID IN ('" + CompId + "') and INACTIVE_IND is null ";
                DataTable DT_CCGroup = objCon.GetDatatable(mSql);

                mSql = " select DEPART_ID as id, DEPART_NM as value "
                    + " from MST_DEPART WHERE COMPANY_ID IN ('" + CompId + "')";
                DataTable DT_Department = objCon.GetDatatable(mSql);

                mSql = "SELECT STR_GR_ID AS id,  STR_GR_NM  AS value "
                       + " FROM AASTRM0041 WHERE COMPANY_ID IN ('" + CompId + "')";
                DataTable DT_Brand = objCon.GetDatatable(mSql);

                // Reads the class-level compId rather than the local CompId used by the other
                // lookups.
                mSql = " select PROD_CAT_ID as  id,PROD_CAT_NM  as value "
                     + " from MST_PROD_category WHERE COMPANY_ID IN ('" + (compId ?? "").Replace("'", "''") + "')";
                DataTable DT_Category = objCon.GetDatatable(mSql);

                var result = new { Store = DT_Return, StoreResp = DT_Store,CCGroup = DT_CCGroup, Department = DT_Department, Brand = DT_Brand, Category = DT_Category };

                returnjson = JsonConvert.SerializeObject(result);

            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnGetStoreMeterialreqRes", null, null, null, null, null);
            }
            return returnjson;
        }


        /// <summary>
        /// Lists stores that share an active (A_IND 0 or null) applicable product group with any of
        /// the requested stores, excluding the requested stores themselves. It applies the same
        /// user-privilege rule as the store list in fnGetStoreMeterialreqRes.
        /// </summary>
        private string fnGetReqCCStoreMetReqStatus(Hashtable parm)
        {
            string CompId = parm["COMPID"] == null ? "" : parm["COMPID"].ToString().Trim().Replace("'", "''");
            string reqStore = parm["reqStore"] == null ? "" : parm["reqStore"].ToString().Trim();
            string UserIdSql = UserId == null ? "" : UserId.Replace("'", "''");
            // reqStore may arrive quoted or unquoted. fnSqlInList normalises it into a quoted IN
            // list.
            if (reqStore != "")
                reqStore = fnSqlInList(reqStore);
            try
            {
                mSql = "SELECT  DISTINCT RTRIM(A.STORE_ID) as id , A.STORE_NM as value "
                            + "From STR_STORE A  "
                            + "INNER JOIN STR_CONTROL T ON T.COMPANY_ID=A.COMPANY_ID "
                            + "INNER JOIN STR_STORE_PROD_GROUP B ON B.COMPANY_ID=A.COMPANY_ID AND B.STORE_ID=A.STORE_ID AND ISNULL(B.A_IND,0)=0 "
                            + "INNER JOIN STR_STORE_PROD_GROUP C ON C.COMPANY_ID=A.COMPANY_ID AND C.STORE_ID in (" + reqStore + ") AND C.APPL_PROD_GR_ID=B.APPL_PROD_GR_ID "
                            + " LEFT OUTER JOIN STR_PRIVLD_MR D ON D.COMPANY_ID=A.COMPANY_ID AND D.STORE_ID=A.STORE_ID AND D.USER_ID = '" + UserIdSql + "' "
                            + " WHERE (A.COMPANY_ID) = '" + CompId + "' And A.UNIT_ID=1 AND A.STORE_ID not in (" + reqStore + ")"
                            + " AND 	A.stock_ind in 	(1,3,9) AND A.APPL_GS_CAT IN('G','GS')  AND 	A.INACTIVE_IND IS NULL  "
                            + "AND (ISNULL(T.USER_PRIVLD_IND,0)=0 OR D.USER_ID='" + UserIdSql + "')  ORDER BY A.STORE_NM";
                DataTable DT_Store = objCon.GetDatatable(mSql);
                returnjson = JsonConvert.SerializeObject(DT_Store);

            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnGetReqCCStoreMetReqStatus", null, null, null, null, null);
            }
            return returnjson;
        }

        /// <summary>
        /// Trims each comma-separated item and strips one surrounding pair of quotes, undoubling
        /// inner quotes. It then re-quotes the item with its quotes doubled. "A, 'B'" becomes
        /// "'A','B'", and "O'K" and "'O''K'" both become "'O''K'", so running the method twice
        /// gives the same result. An empty item becomes "''".
        /// </summary>
        private static string fnSqlInList(string list)
        {
            string result = "";
            foreach (string part in list.Split(','))
            {
                string item = part.Trim();
                if (item.Length >= 2 && item.StartsWith("'") && item.EndsWith("'"))
                    item = item.Substring(1, item.Length - 2).Replace("''", "'");
                item = "'" + item.Replace("'", "''") + "'";
                result = result == "" ? item : result + "," + item;
            }
            return result;
        }
    }
}
