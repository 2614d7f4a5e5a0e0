/*
 * Builds a supplier receipt report as JSON for one or more companies: it runs a grouped SQL query
 * over receipt transactions, then walks the sorted rows and inserts subtotal and grand total rows.
 * Break detection uses a previous-key and current-key pair, keyed by company or by supplier code
 * depending on the grouping flag, and running sums are reset after each subtotal. A separate pair
 * of sums feeds the final grand total. The result is serialized with Newtonsoft.Json, and any
 * exception is written to a database log instead of being thrown.
 */
using CommonFunction;
using MP_RPT_API.DAL;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Data;
using System.Web.Http;

namespace MP_RPT_API.Controllers
{
    public partial class MaterialAnalysisController : ApiController
    {
        GreenwichMeanTime clsGMT = new GreenwichMeanTime();
        /// <summary>
        /// Logger used by the catch block together with the compId, UserId and connString fields
        /// below.
        /// </summary>
        ClsDataBaseLog clsDbLog = new ClsDataBaseLog();

        DBConTrn objTrn = new DBConTrn();

        string ReqType = string.Empty;
        string compId = string.Empty;
        string UserId = string.Empty;
        string connString = string.Empty;
        /// <summary>
        /// Result holder kept as a field, so after a logged exception the method returns whatever
        /// it last held, which is empty on a fresh controller instance.
        /// </summary>
        string returnjson = string.Empty;
        string PuSql = string.Empty;
        string strResJson = string.Empty;
        string glbalTm = string.Empty;
        string Error = "";

        /// <summary>
        /// SQL text is rebuilt from scratch on each report call, starting with a plain assignment
        /// rather than an append.
        /// </summary>
        string mSql = "";
        string MPSql = "";

        private string StrQuery = "",
               GMTCurDt = "", GMTCurDt1 = "",
               GMTCurTmHHMM = "", GMTCurTmHHMMSS = "",
               GMTCurDtTm = "", GMTCurDateTime = "",
               GMTCurDtTm1 = "",
               CurDts = "",
               CurDts1 = "",
               GmtCurrentDT = "";

        private string CURRENCY_FORMAT = "", CURRENCY_DELIMIT = "";
        private int VAL_DECIM_LIMIT=0;
        private string CurrFmt = "";
        /// <summary>
        /// Reads the filters from the hashtable. A missing key becomes an empty string, and every
        /// value is trimmed before use.
        /// </summary>
        private string fnGetSupplierReceipt(Hashtable parm)
        {
            string comp = parm["COMPID"] == null ? "" : parm["COMPID"].ToString().Trim();
            string reptTyp = parm["REPT_TY"] == null ? "" : parm["REPT_TY"].ToString().Trim();
            string supp = parm["SUPPLIER"] == null ? "" : parm["SUPPLIER"].ToString().Trim();
            string item = parm["ITEM"] == null ? "" : parm["ITEM"].ToString().Trim();
            string grpBy = parm["PROP_GRP_BY"] == null ? "" : parm["PROP_GRP_BY"].ToString().Trim();
            string fromDt = parm["FROM_DT"] == null ? "" : parm["FROM_DT"].ToString().Trim();
            string toDt = parm["TO_DT"] == null ? "" : parm["TO_DT"].ToString().Trim();
            string typFlag = parm["DATE_TY"] == null ? "" : parm["DATE_TY"].ToString().Trim();
            // The prev/new pairs detect group breaks. Prop sums are reset at each break, while grp
            // sums run across the whole report.
            string newProp = "";
            string prevProp = "";
            string newSupp = "";
            string prevSupp = "";
            double propamt = 0;
            double propTaxamt = 0;

            double grpamt = 0;
            double grpTaxamt = 0;
            try
            {

                // BILLAMT is the sum of the tax line whose id is 'AMT'. TAXAMT comes from the K1
                // subquery, which totals the tax lines whose ids have T_IND between 1 and 16, for
                // each transaction.
                mSql = "SELECT T1.COMPANY_ID ,MAX(CO.SHRT_NM) AS COMPANY_NM,SUB_AC_TY_IND,SUB_AC_CD,MAX(P.PARTY_NM) AS PARTY_NM,  SUM(T2.TAX_AMT) AS BILLAMT,SUM(K1.TAXAMT) AS TAXAMT ";
                mSql += " FROM STR_TRN T1  ";
                mSql += " INNER JOIN MST_COMPANY CO ON CO.COMPANY_ID=T1.COMPANY_ID  ";
                mSql += " LEFT JOIN MST_PARTY P ON T1.COMPANY_ID=P.COMPANY_ID AND T1.SUB_AC_TY_IND=P.PARTY_TY_ID AND T1.SUB_AC_CD=P.PARTY_ID  ";
                mSql += " LEFT JOIN  AASTRT0045 T2 ON T2.TAX_ID='AMT' AND T2.STR_TRN_UID=T1.STR_TRN_UID  ";
                mSql += " LEFT JOIN (SELECT STR_TRN_UID,SUM(TAX_AMT) AS TAXAMT FROM AASTRT0045 B WHERE TAX_ID IN (SELECT TAX_ID FROM PO_TAX WHERE T_IND BETWEEN 1 AND 16) GROUP BY STR_TRN_UID ) K1  ON K1.STR_TRN_UID=T1.STR_TRN_UID ";
                // Turns a comma list into quoted SQL values, for example "A, 'B'" becomes A','B,
                // which the next line wraps as IN ('A','B'). Embedded quotes are doubled.
                string compList = string.Join("','", Array.ConvertAll(comp.Split(','), c => c.Trim().Trim('\'').Replace("'", "''")));
                // Only rows with receipt indicator 'L' and status 5 are included.
                mSql += " WHERE T1.COMPANY_ID IN ('" + compList + "') AND T1.RECPT_ISSUE_IND='L' AND T1.STATUS=5 ";
                // When DATE_TY is "1" the range applies to the stock posting date; any other value
                // uses the transaction date.
                if (typFlag == "1")
                {
                    mSql += " AND STOCK_POST_DT BETWEEN '" + fromDt.Replace("'", "''") + "' AND '" + toDt.Replace("'", "''") + "'";
                }
                else
                {
                    mSql += " AND STR_TRN_DT BETWEEN '" + fromDt.Replace("'", "''") + "' AND '" + toDt.Replace("'", "''") + "'";
                }
                if (supp != "")
                    mSql += " AND P.PARTY_ID ='" + supp.Replace("'", "''") + "' ";
                // The ORDER BY must match the break key used in the loop. Company first for "1"
                // keeps each company's rows together, while the other order keeps each supplier's
                // rows together across companies.
                if (grpBy == "1")
                    mSql += " GROUP BY SUB_AC_TY_IND,SUB_AC_CD,T1.COMPANY_ID ORDER BY T1.COMPANY_ID,PARTY_NM,SUB_AC_CD";
                else
                    mSql += " GROUP BY SUB_AC_TY_IND,SUB_AC_CD,T1.COMPANY_ID ORDER BY PARTY_NM,SUB_AC_CD,T1.COMPANY_ID";

                DataTable dtProp = objCon.GetDatatable(mSql);
                DataTable dtFinal = new DataTable();
                DataRow drNew;


                // With no rows, dtFinal has no columns and no rows, and it serializes as an empty
                // JSON array.
                if (dtProp.Rows.Count > 0)
                {
                    dtFinal.Columns.Add("PARTY_NM");
                    dtFinal.Columns.Add("COMPANY_ID");
                    dtFinal.Columns.Add("COMPANY_NM");
                    dtFinal.Columns.Add("BILLAMT");
                    dtFinal.Columns.Add("TAXAMT");
                    // Holds an anonymous object that serializes as a nested object, such as
                    // {"PARTY_NM":"bgcolor"}, naming which cell of a total row gets highlighted.
                    dtFinal.Columns.Add("$cellCss", typeof(object));

                    foreach (DataRow dr in dtProp.Rows)
                    {
                        newProp = dr["COMPANY_ID"].ToString().Trim();
                        newSupp = dr["SUB_AC_CD"].ToString().Trim();
                        // A subtotal is emitted before the first row of a new group, never before
                        // the very first row, because prev is still empty then. Example with grpBy
                        // "1" and rows C1/S1 100, C1/S2 50, C2/S1 30: the output is S1 100, S2 50,
                        // Prop.Total 150, S1 30, Prop.Total 30, Gr.Total 180.
                        if (grpBy == "1")
                        {
                            if (newProp != prevProp && prevProp != "")
                            {
                                drNew = dtFinal.NewRow();
                                // With several companies the total label goes in the company-name
                                // column, and with one company it goes in the party-name column.
                                if (comp.Split(',').Length > 1)
                                {
                                    drNew["COMPANY_NM"] = "Prop.Total";
                                    drNew["$cellCss"] = new { COMPANY_NM = "bgcolor" };
                                }
                                else
                                {
                                    drNew["PARTY_NM"] = "Prop.Total";
                                    drNew["$cellCss"] = new { PARTY_NM = "bgcolor" };
                                }

                                drNew["BILLAMT"] = propamt;
                                drNew["TAXAMT"] = propTaxamt;
                                dtFinal.Rows.Add(drNew);
                                propamt = 0;
                                propTaxamt = 0;
                            }
                        }
                        else
                        {
                            // The supplier break compares SUB_AC_CD only, reusing the same propamt
                            // and propTaxamt sums as the company grouping.
                            if (newSupp != prevSupp && prevSupp != "")
                            {
                                drNew = dtFinal.NewRow();
                                if (comp.Split(',').Length > 1)
                                {
                                    drNew["COMPANY_NM"] = "Supplier.Total";
                                    drNew["$cellCss"] = new { COMPANY_NM = "bgcolor" };
                                }
                                else
                                {
                                    drNew["PARTY_NM"] = "Supplier.Total";
                                    drNew["$cellCss"] = new { PARTY_NM = "bgcolor" };
                                }

                                drNew["BILLAMT"] = propamt;
                                drNew["TAXAMT"] = propTaxamt;
                                dtFinal.Rows.Add(drNew);
                                propamt = 0;
                                propTaxamt = 0;
                            }
                        }
                        // Detail rows copy the amounts as trimmed strings, while the total rows
                        // store doubles.
                        drNew = dtFinal.NewRow();
                        drNew["PARTY_NM"] = dr["PARTY_NM"].ToString().Trim();
                        drNew["COMPANY_NM"] = dr["COMPANY_NM"].ToString().Trim();
                        drNew["BILLAMT"] = dr["BILLAMT"].ToString().Trim();
                        drNew["TAXAMT"] = dr["TAXAMT"].ToString().Trim();
                        drNew["COMPANY_ID"] = dr["COMPANY_ID"].ToString().Trim();
                        dtFinal.Rows.Add(drNew);
                        // The previous keys are updated before this row's amounts are added, so
                        // the sums at the next break include this row.
                        prevProp = newProp;
                        prevSupp = newSupp;
                        propamt = propamt + (dr["BILLAMT"] == null || dr["BILLAMT"].ToString().Trim() == "" ? 0 : Convert.ToDouble(dr["BILLAMT"]));
                        propTaxamt = propTaxamt + (dr["TAXAMT"] == null || dr["TAXAMT"].ToString().Trim() == "" ? 0 : Convert.ToDouble(dr["TAXAMT"]));

                        grpamt = grpamt + (dr["BILLAMT"] == null || dr["BILLAMT"].ToString().Trim() == "" ? 0 : Convert.ToDouble(dr["BILLAMT"]));
                        grpTaxamt = grpTaxamt + (dr["TAXAMT"] == null || dr["TAXAMT"].ToString().Trim() == "" ? 0 : Convert.ToDouble(dr["TAXAMT"]));
                    }
                    // After the loop, the still-open last group gets its subtotal, followed by one
                    // grand total row.
                    if (dtFinal.Rows.Count > 0)
                    {
                        if (grpBy == "1")
                        {
                            drNew = dtFinal.NewRow();
                            if (comp.Split(',').Length > 1)
                            {
                                drNew["COMPANY_NM"] = "Prop.Total";
                                drNew["$cellCss"] = new { COMPANY_NM = "bgcolor" };
                            }
                            else
                            {
                                drNew["PARTY_NM"] = "Prop.Total";
                                drNew["$cellCss"] = new { PARTY_NM = "bgcolor" };
                            }
                            drNew["BILLAMT"] = propamt;
                            drNew["TAXAMT"] = propTaxamt;
                            dtFinal.Rows.Add(drNew);

                        }
                        else
                        {
                            drNew = dtFinal.NewRow();
                            if (comp.Split(',').Length > 1)
                            {
                                drNew["COMPANY_NM"] = "Supplier.Total";
                                drNew["$cellCss"] = new { COMPANY_NM = "bgcolor" };
                            }
                            else
                            {
                                drNew["PARTY_NM"] = "Supplier.Total";
                                drNew["$cellCss"] = new { PARTY_NM = "bgcolor" };
                            }
                            drNew["BILLAMT"] = propamt;
                            drNew["TAXAMT"] = propTaxamt;
                            dtFinal.Rows.Add(drNew);
                        }
                        drNew = dtFinal.NewRow();
                        if (comp.Split(',').Length > 1)
                        {
                            drNew["COMPANY_NM"] = "Gr.Total";
                            drNew["$cellCss"] = new { COMPANY_NM = "bgcolor" };
                        }
                        else
                        {
                            drNew["PARTY_NM"] = "Gr.Total";
                            drNew["$cellCss"] = new { PARTY_NM = "bgcolor" };
                        }
                        drNew["BILLAMT"] = grpamt;
                        drNew["TAXAMT"] = grpTaxamt;
                        dtFinal.Rows.Add(drNew);

                    }
                }
                returnjson = JsonConvert.SerializeObject(dtFinal);
            }
            catch (Exception ex)
            {
                // The exception message is logged with the controller's company, user and
                // connection fields rather than the COMPID parameter.
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnGetSupplierReceipt", null, null, null, null, null);
            }

            return returnjson;
        }
    }
}
