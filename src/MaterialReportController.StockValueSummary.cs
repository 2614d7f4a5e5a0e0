/*
 * Builds a stock-value report with one row per company store and one column per product group or
 * major group, and routes consumption-summary requests by grouping level. fnGetStockValSummary
 * composes a SQL query into the shared mSql field and runs it through objCon. It takes the report
 * columns from fnLoadDynamicStockSummary, then fills a table in query order, adding a "Prop Total"
 * row after each company and a "Gr Total" row at the end, and serializes it into the shared
 * returnjson field. fnSqlInListBody escapes the company list before it goes into the IN clause.
 * fnGetCcItemComsumptionGroupingCall only picks which summary method handles the request.
 */
using System;
using System.Collections;
using System.Data;
using System.Linq;
using System.Web.Http;
using MP_RPT_API.DAL;
using Newtonsoft.Json;

namespace MP_RPT_API.Controllers
{
  
    public partial class MaterialReportController : ApiController
    {
        /// <summary>
        /// Returns the pivot as JSON, or the JSON string "Failed" when any step throws; the same
        /// text is left in returnjson.
        /// </summary>
        private string fnGetStockValSummary(Hashtable Param)
        {
            // COMPID may carry several ids joined by the separator ','; once wrapped in in('...')
            // below, each id becomes its own quoted literal.
            string COMPANY_ID = fnSqlInListBody(Param["COMPID"] == null ? "" : Param["COMPID"].ToString().Trim());
            // DIND "1" values stock as of SDATE through the STR_FN_DTSTOCKINFO_B table function;
            // any other value, including a missing one, uses the stored STR_PROD_STOCK.STOCK_VAL.
            string DIND = Param["DIND"] == null ? "" : Param["DIND"].ToString().Trim();
            string SDATE = Param["SDATE"] == null ? "" : Param["SDATE"].ToString().Trim();
            // GROUP_BY "3" pivots on major group (MG); any other value pivots on product group
            // (PG). Both branches alias the id as PROD_GR_ID, so the code after the query is
            // shared.
            string GROUPBY = Param["GROUP_BY"] == null ? "" : Param["GROUP_BY"].ToString().Trim();
            // prevComp holds the company of the last store row written; it stays empty until the
            // first one, so no company subtotal is written before the first company.
            string prevComp = "";
            string prevStore = "";
            DataRow drow;
            string prevHead = "";
            string strItemCode = "";
            double total = 0;
            try
            {
                if (DIND == "1")
                {
                    mSql = "SELECT MAX(C1.COMPANY_NM) AS COMPANY_NM ,C1.COMPANY_ID,C.STORE_ID, MAX(C.STORE_NM) AS STORE_NM,SUM(K1.SVAL) AS STOCK_VAL,SUM(K1.SVAL) ";
                    if (GROUPBY == "3") mSql = mSql + " ,MAX(MAJ_GRP_NM) AS COL_NM,MG.MAJ_GRP_ID AS PROD_GR_ID,MG.COMPANY_ID AS PG_COMP_ID "; else mSql = mSql + " ,MAX(PROD_GR_NM) AS COL_NM,PG.PROD_GR_ID,PG.COMPANY_ID AS PG_COMP_ID ";
                    mSql = mSql + " FROM STR_PROD_STOCK A INNER JOIN STR_STORE C ON C.COMPANY_ID=A.COMPANY_ID AND C.STORE_ID=A.STORE_ID " +
                        " INNER JOIN MST_COMPANY C1 ON C1.COMPANY_ID=A.COMPANY_ID " +
                        " INNER JOIN MST_PROD PR ON PR.COMPANY_ID=A.COMPANY_ID AND PR.PROD_ID=A.PROD_ID "+
                        " INNER JOIN STR_STORE_PROD_GROUP APG ON APG.COMPANY_ID=C.COMPANY_ID AND APG.STORE_ID=C.STORE_ID AND APG.APPL_PROD_GR_ID=PR.PROD_GR_ID "+
                        " INNER JOIN MST_PROD_GROUP PG ON PG.COMPANY_ID=APG.COMPANY_ID AND PG.PROD_GR_ID=APG.APPL_PROD_GR_ID ";
                    if (GROUPBY == "3") mSql = mSql + " INNER JOIN AAMSTM0061 MG ON MG.COMPANY_ID=PG.COMPANY_ID AND MG.MAJ_GRP_ID=PG.MAJ_GRP_ID";
                    // SDATE goes in as a quoted literal with its quotes doubled, so a value such
                    // as O'X is sent as 'O''X'.
                    mSql = mSql + " CROSS APPLY STR_FN_DTSTOCKINFO_B (A.COMPANY_ID,'" + SDATE.Replace("'", "''") + "','999999',NULL,A.STORE_ID,NULL,A.PROD_ID) K1 ";
                    // GROUPING SETS return detail rows per company, store and group, plus three
                    // kinds of subtotal rows whose other keys are NULL. HAVING drops every
                    // combination whose value sums to zero, so that cell stays empty. The ORDER BY
                    // keeps each company's stores together, which the company-subtotal logic
                    // relies on.
                    if (GROUPBY == "3") mSql = mSql + " WHERE  A.COMPANY_ID in('" + COMPANY_ID + "')  GROUP BY grouping " +
                        " SETS((C1.COMPANY_ID, C.STORE_ID ,MG.MAJ_GRP_ID),(MG.MAJ_GRP_ID),(MG.company_id,MG.MAJ_GRP_ID), (C1.COMPANY_ID,C.STORE_ID)) " +
                        " HAVING SUM(K1.SVAL)<>0 " +
                        " ORDER BY  MAX(C1.COMPANY_NM), C1.COMPANY_ID,MAX(C.STORE_NM), C.STORE_ID , MAX(MAJ_GRP_NM),MG.MAJ_GRP_ID";
                    else
                        mSql = mSql + " WHERE  A.COMPANY_ID in('" + COMPANY_ID + "')   GROUP BY grouping " +
                        " SETS((C1.COMPANY_ID, C.STORE_ID ,PG.PROD_GR_ID),(PG.PROD_GR_ID),(pg.company_id,PG.PROD_GR_ID), (C1.COMPANY_ID,C.STORE_ID)) " +
                        " HAVING SUM(K1.SVAL)<>0 " +
                        " ORDER BY  MAX(C1.COMPANY_NM), C1.COMPANY_ID,MAX(C.STORE_NM), C.STORE_ID , MAX(PROD_GR_NM),PG.PROD_GR_ID";

                }
                else
                {
                    mSql = "SELECT MAX(C1.COMPANY_NM) AS COMPANY_NM ,C1.COMPANY_ID,C.STORE_ID, MAX(C.STORE_NM) AS STORE_NM,SUM(A.STOCK_VAL) AS STOCK_VAL ";
                    if (GROUPBY == "3") mSql = mSql + " ,MAX(MAJ_GRP_NM) AS COL_NM,MG.MAJ_GRP_ID AS PROD_GR_ID,MG.COMPANY_ID AS PG_COMP_ID "; else mSql = mSql + " ,MAX(PROD_GR_NM) AS COL_NM,PG.PROD_GR_ID,PG.COMPANY_ID AS PG_COMP_ID ";
                    mSql = mSql + " FROM STR_PROD_STOCK A INNER JOIN STR_STORE C ON C.COMPANY_ID=A.COMPANY_ID AND C.STORE_ID=A.STORE_ID  " +
                        " INNER JOIN MST_COMPANY C1 ON C1.COMPANY_ID=A.COMPANY_ID  " +
                        " INNER JOIN MST_PROD PR ON PR.COMPANY_ID=A.COMPANY_ID AND PR.PROD_ID=A.PROD_ID "+
                        " INNER JOIN STR_STORE_PROD_GROUP APG ON APG.COMPANY_ID=C.COMPANY_ID AND APG.STORE_ID=C.STORE_ID AND APG.APPL_PROD_GR_ID=PR.PROD_GR_ID "+
                        " INNER JOIN MST_PROD_GROUP PG ON PG.COMPANY_ID=APG.COMPANY_ID AND PG.PROD_GR_ID=APG.APPL_PROD_GR_ID ";
                    if (GROUPBY == "3") mSql = mSql + " INNER JOIN AAMSTM0061 MG ON MG.COMPANY_ID=PG.COMPANY_ID AND MG.MAJ_GRP_ID=PG.MAJ_GRP_ID";
                    if (GROUPBY == "3") mSql = mSql + " WHERE  A.COMPANY_ID in('" + COMPANY_ID + "')  GROUP BY grouping " +
                        " SETS((C1.COMPANY_ID, C.STORE_ID ,MG.MAJ_GRP_ID),(MG.MAJ_GRP_ID),(MG.company_id,MG.MAJ_GRP_ID), (C1.COMPANY_ID,C.STORE_ID)) " +
                        " HAVING SUM(A.STOCK_VAL)<>0 " +
                        " ORDER BY  MAX(C1.COMPANY_NM), C1.COMPANY_ID,MAX(C.STORE_NM), C.STORE_ID , MAX(MAJ_GRP_NM),MG.MAJ_GRP_ID";
                    else
                        mSql = mSql + " WHERE  A.COMPANY_ID in('" + COMPANY_ID + "')   GROUP BY grouping " +
                        " SETS((C1.COMPANY_ID, C.STORE_ID ,PG.PROD_GR_ID),(PG.PROD_GR_ID),(pg.company_id,PG.PROD_GR_ID), (C1.COMPANY_ID,C.STORE_ID)) " +
                        " HAVING SUM(A.STOCK_VAL)<>0 " +
                        " ORDER BY  MAX(C1.COMPANY_NM), C1.COMPANY_ID,MAX(C.STORE_NM), C.STORE_ID , MAX(PROD_GR_NM),PG.PROD_GR_ID";
                }
                DataTable dtloadsupplier = objCon.GetDatatable(mSql);                

                // Each HEADER_ID from this list becomes a report column. Every PROD_GR_ID the
                // query returns must be one of them, because the store row indexes columns by that
                // id and an unknown id throws, ending in "Failed".
                string strResult = fnLoadDynamicStockSummary(Param);
                DataTable dtcols = JsonConvert.DeserializeObject<DataTable>(strResult.ToString());
                DataTable dtReturn = new DataTable();
                DataTable dtMonthEnd = new DataTable();
                dtMonthEnd.Columns.Add("COMPANY_NM");
                dtMonthEnd.Columns.Add("COMPANY_ID");
                dtMonthEnd.Columns.Add("STORE_ID");
                dtMonthEnd.Columns.Add("STORE_NM");
                dtMonthEnd.Columns.Add("TOTAL");
                // CLR stays empty on store rows and is "bgcolor" on subtotal rows; the grand total
                // uses this to count only store rows.
                dtMonthEnd.Columns.Add("CLR");
                foreach (DataRow dr in dtcols.Rows)
                {
                    dtMonthEnd.Columns.Add(dr["HEADER_ID"].ToString().Trim());
                }

                if (dtloadsupplier.Rows.Count > 0)
                {
                    
                    // The grouping-set subtotal rows have NULL in at least one of these keys,
                    // which reads as "" through ToString, so only detail rows survive. If none
                    // survive, CopyToDataTable throws and the method returns "Failed".
                    dtReturn = dtloadsupplier.AsEnumerable().Where(r => r["COMPANY_ID"].ToString().Trim() != "" &&
                                        r["STORE_ID"].ToString().Trim() != "" &&
                                        r["PROD_GR_ID"].ToString().Trim() != "")
                              .CopyToDataTable();

                    // Distinct on the anonymous type compares both fields by value and keeps first
                    // occurrences in query order, so a company's stores stay consecutive.
                    var dtStr = dtReturn.AsEnumerable().Select(r => new
                    {
                        STORE_ID = r["STORE_ID"].ToString().Trim(),
                        COMPANY_ID = r["COMPANY_ID"].ToString().Trim()
                    }).Distinct();

                    DataTable distinctItem1;
                    // dtStr is a deferred query; each ToArray call reruns it over the unchanged
                    // dtReturn, so index i names the same pair every time.
                    for (int i = 0; i < dtStr.ToArray().Length; i++)
                    {

                        distinctItem1 = dtReturn.AsEnumerable()
                                        .Where(r => r.Field<string>("COMPANY_ID") == dtStr.ToArray()[i].COMPANY_ID.ToString().Trim() &&
                                        r.Field<string>("STORE_ID") == dtStr.ToArray()[i].STORE_ID.ToString().Trim())
                                      .CopyToDataTable();
                        strItemCode = dtStr.ToArray()[i].COMPANY_ID.ToString().Trim();
                        prevStore = dtStr.ToArray()[i].STORE_ID.ToString().Trim();

                        // A change of company means the previous company is complete, so its
                        // subtotal row is written before the new company's first store row.
                        if (strItemCode != prevComp && prevComp != "")
                        {
                            drow = dtMonthEnd.NewRow();
                            foreach (DataRow dr in dtcols.Rows)
                            {
                                string colId = dr["HEADER_ID"].ToString().Trim();
                                drow["STORE_NM"] = "Prop Total";
                                drow["CLR"] = "bgcolor";
                                double dSum = 0;
                                // Sums the column over the store rows of prevComp only; subtotal
                                // rows leave COMPANY_ID unset, so they never match. Empty cells
                                // count as zero.
                                dSum = dtMonthEnd.AsEnumerable().Where(r => r.Field<string>("COMPANY_ID") == prevComp).Sum(r => Convert.ToDouble(r[colId] == DBNull.Value ? 0 : r[colId]));
                                // A zero sum leaves the cell empty rather than showing 0.
                                if (Convert.ToDouble(dSum) != 0)
                                    drow[colId] = dSum.ToString().Trim();
                                else
                                    drow[colId] = null;
                            }
                            // total
                            total = 0;
                            // The subtotal's TOTAL is the sum of its own header cells, with empty
                            // cells counted as zero.
                            foreach (DataRow dr in dtcols.Rows)
                            {
                                prevHead = dr["HEADER_ID"].ToString().Trim();
                                total = total + (drow[prevHead] == null || drow[prevHead].ToString() == "" ? 0 : Convert.ToDouble(drow[prevHead].ToString().Trim()));
                            }
                            drow["TOTAL"] = total;
                            dtMonthEnd.Rows.Add(drow);
                        }

                        // One row per store; each detail row fills the column named by its group
                        // id.
                        drow = dtMonthEnd.NewRow();
                        total = 0;
                        foreach (DataRow ddrowq in distinctItem1.Rows)
                        {
                            prevHead = ddrowq["PROD_GR_ID"].ToString().Trim();
                            drow["STORE_NM"] = ddrowq["STORE_NM"].ToString().Trim();
                            drow[prevHead] = ddrowq["STOCK_VAL"].ToString().Trim();
                            drow["COMPANY_ID"] = ddrowq["COMPANY_ID"].ToString().Trim();
                            drow["COMPANY_NM"] = ddrowq["COMPANY_NM"].ToString().Trim();
                            // For example, a store S1 with G1=100 and G2=50 gets cells "100" and
                            // "50" and TOTAL 150.
                            total = total + (ddrowq["STOCK_VAL"] == null || ddrowq["STOCK_VAL"].ToString() =="" ? 0 : Convert.ToDouble(ddrowq["STOCK_VAL"].ToString().Trim()));
                        }

                        drow["TOTAL"] = total;
                        dtMonthEnd.Rows.Add(drow);
                        // prevComp is updated only after the store row is added, so the check
                        // above compares the next store's company against this one.
                        prevComp = strItemCode;
                    }

                }

                // The last company is never followed by a change, so its subtotal is written here,
                // followed by the grand total; both are skipped when no store row exists.
                if (dtMonthEnd.Rows.Count > 0)
                {

                    drow = dtMonthEnd.NewRow();
                    foreach (DataRow dr in dtcols.Rows)
                    {
                        string colId = dr["HEADER_ID"].ToString().Trim();
                        drow["STORE_NM"] = "Prop Total";
                        drow["CLR"] = "bgcolor";
                        double dSum = 0;
                        // prevComp now holds the last company processed, so this is that company's
                        // subtotal.
                        dSum = dtMonthEnd.AsEnumerable().Where(r => r.Field<string>("COMPANY_ID") == prevComp).Sum(r => Convert.ToDouble(r[colId] == DBNull.Value ? 0 : r[colId]));
                        if (Convert.ToDouble(dSum) != 0)
                            drow[colId] = dSum.ToString().Trim();
                        else
                            drow[colId] = null;
                    }
                    // total
                    total = 0;
                    foreach (DataRow dr in dtcols.Rows)
                    {
                        prevHead = dr["HEADER_ID"].ToString().Trim();
                        total = total + (drow[prevHead] == null || drow[prevHead].ToString() == "" ? 0 : Convert.ToDouble(drow[prevHead].ToString().Trim()));
                    }
                    drow["TOTAL"] = total;
                    dtMonthEnd.Rows.Add(drow);


                    drow = dtMonthEnd.NewRow();
                    foreach (DataRow dr in dtcols.Rows)
                    {
                        string colId = dr["HEADER_ID"].ToString().Trim();
                        drow["STORE_NM"] = "Gr Total";
                        drow["CLR"] = "bgcolor";
                        double dSum = 0;
                        // Counting only rows with an empty CLR leaves out the Prop Total rows, so
                        // each value is added once. Example: company A with S1 (G1=100, G2=50) and
                        // S2 (G1=20), and company B with S3 (G1=5), give Prop Total A G1 120, G2
                        // 50, TOTAL 170; Prop Total B G1 5, TOTAL 5; and Gr Total G1 125, G2 50,
                        // TOTAL 175.
                        dSum = dtMonthEnd.AsEnumerable().Where(r => r["CLR"].ToString().Trim() == "").Sum(r => Convert.ToDouble(r[colId] == DBNull.Value ? 0 : r[colId]));
                        if (Convert.ToDouble(dSum) != 0)
                            drow[colId] = dSum.ToString().Trim();
                        else
                            drow[colId] = null;
                    }
                    // total
                    total = 0;
                    foreach (DataRow dr in dtcols.Rows)
                    {
                        prevHead = dr["HEADER_ID"].ToString().Trim();
                        total = total + (drow[prevHead] == null || drow[prevHead].ToString() == "" ? 0 : Convert.ToDouble(drow[prevHead].ToString().Trim()));
                    }
                    drow["TOTAL"] = total;
                    dtMonthEnd.Rows.Add(drow);

                }
                // Every row added above sets STORE_NM. An empty table (no stock) is returned as
                // it is, an empty array, since CopyToDataTable throws on no rows.
                DataTable dt1 = dtMonthEnd.Rows.Count > 0 ? dtMonthEnd.AsEnumerable().Where(r => r["STORE_NM"].ToString().Trim() != "").CopyToDataTable() : dtMonthEnd;
                // Serializes the table as a JSON array of row objects keyed by column name.
                returnjson = JsonConvert.SerializeObject(dt1);

            }
            catch (Exception Excep)
            {
                // Any exception yields the JSON string "Failed", and the message is logged with
                // compId, UserId and connString.
                returnjson = JsonConvert.SerializeObject("Failed");
                clsDbLog.fnCreateLogtoDB(Excep.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnLoadDynamicStockSummary", null, null, null, null, null);
            }
            return returnjson;
        }

        /// <summary>
        /// Splits on the separator ',', doubles the quotes inside each piece and rejoins the
        /// pieces. For example, 01','O'K becomes 01','O''K, which inside in('...') reads as the two
        /// literals '01' and 'O''K'.
        /// </summary>
        private static string fnSqlInListBody(string value)
        {
            return string.Join("','", value.Split(new[] { "','" }, StringSplitOptions.None).Select(s => s.Replace("'", "''")));
        }

        /// <summary>
        /// Routes on GROUPLEVEL_1: "0" goes to the no-grouping summary, "1" to the CCSTORE summary,
        /// "2" to the parent CC group and "3" to the department variant.
        /// </summary>
        private string fnGetCcItemComsumptionGroupingCall(Hashtable Param)
        {
            string retJson = "";
            string GROUPLEVEL_1 = Param["GROUPLEVEL_1"] == null ? "" : Param["GROUPLEVEL_1"].ToString().Trim();
            string GROUPLEVEL_2 = Param["GROUPLEVEL_2"] == null ? "" : Param["GROUPLEVEL_2"].ToString().Trim();

            if (GROUPLEVEL_1 == "1")
                retJson = fnGetItemConsumptionSummaryCCSTORE(Param);
            else if (GROUPLEVEL_1 == "0")
                retJson = fnGetItemConsumptionSummaryNone(Param);
            else if (GROUPLEVEL_1 == "2")
                retJson = fnGetCcItemComsumptionParentCCGROUP(Param);
            else if (GROUPLEVEL_1 == "3")
                retJson = fnGetCcItemComsumptionDepartment(Param);

            // A missing GROUPLEVEL_1, or any value other than "0" to "3", returns the empty
            // string.
            return retJson;
        }
    }
}
