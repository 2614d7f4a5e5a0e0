/*
 * Builds a stock ledger summary for one company and returns it as JSON. It reads filter values
 * from a Hashtable and builds three SQL queries, each applying a table-valued function to every
 * store: a stock snapshot, transaction sums over the date range, and a second stock snapshot. Rows
 * from the main query drive a loop that looks up the matching issue/receipt row and the second
 * snapshot row by STORE_ID and PROD_ID, scales quantities by the unit conversion factor and
 * derives totals and closing figures. Rows with nonzero figures go into dtbop, with value totals
 * and a grand-total row at the end. It uses the members compId, objCon, mSql, MPSql and
 * returnjson.
 */
using System;
using System.Linq;
using System.Web.Http;
using Newtonsoft.Json;
using CommonFunction;
using System.Data;
using System.Net.Http;
using MP_RPT_API.Controllers;

namespace MP_RPT_API.Controllers
{
    public partial class MaterialReportController : ApiController
    {

        /// <summary>
        /// Param keys that are missing become empty strings, and an empty string turns off the
        /// related filter. The result is dtbop serialized to JSON. If an exception occurs, the
        /// method logs it and returns returnjson without setting it.
        /// </summary>
        private string fnStockLedgerSummaryNONE(System.Collections.Hashtable Param)
        {
            // Both dates are trimmed and passed through EscapeSqlLiteral here, and may be
            // reformatted later by fnDATEFORMAT depending on the company's date-format flag.
            string FrmDate = Param["FrmDate"] != null ? EscapeSqlLiteral(Param["FrmDate"].ToString().Trim()) : "";
            string ToDate = Param["ToDate"] != null ? EscapeSqlLiteral(Param["ToDate"].ToString().Trim()) : "";

            string LedgerValue = Param["ddlLedgerValue"] != null ? Param["ddlLedgerValue"].ToString().Trim() : "";
            string cboStoreCC = Param["ddlStoreCC"] != null ? EscapeSqlLiteral(Param["ddlStoreCC"].ToString().Trim()) : "";
            // When ddlStoreCC1 is non-empty, the block further down rebuilds all three queries
            // around this single store, replacing the ones built from the other store filters.
            string ddlStoreCC1 = Param["ddlStoreCC1"] != null ? EscapeSqlLiteral(Param["ddlStoreCC1"].ToString().Trim()) : "";
            string cboReportType = Param["ddlReportType"] != null ? Param["ddlReportType"].ToString().Trim() : "";
            string ddlGroupCCStore = Param["ddlGroupCCStore"] != null ? EscapeSqlLiteral(Param["ddlGroupCCStore"].ToString().Trim()) : "";
            string ddlMajoreGroup = Param["ddlMajoreGroup"] != null ? EscapeSqlLiteral(Param["ddlMajoreGroup"].ToString().Trim()) : "";
            string ddlproductGroup = Param["ddlproductGroup"] != null ? EscapeSqlLiteral(Param["ddlproductGroup"].ToString().Trim()) : "";
            string ddlProductSubGroup = Param["ddlProductSubGroup"] != null ? EscapeSqlLiteral(Param["ddlProductSubGroup"].ToString().Trim()) : "";
            string hddlchkprod_1 = Param["hddlchkprod_1"] != null ? EscapeSqlLiteral(Param["hddlchkprod_1"].ToString().Trim()) : "";
            string ddlGroupBy = Param["ddlGroupBy"] != null ? Param["ddlGroupBy"].ToString().Trim() : "";
            // ddlGroupBy1 reads the same ddlGroupBy key as the line above. It is the value that
            // picks the ORDER BY clause appended to the main query.
            string ddlGroupBy1 = Param["ddlGroupBy"] != null ? Param["ddlGroupBy"].ToString().Trim() : "";
            string ddlSortBy = Param["ddlSortBy"] != null ? Param["ddlSortBy"].ToString().Trim() : "";
            string ddlParentCostCenter = Param["ddlParentCostCenter"] != null ? EscapeSqlLiteral(Param["ddlParentCostCenter"].ToString().Trim()) : "";
            string TotalAmount = Param["TotalAmount"] != null ? Param["TotalAmount"].ToString().Trim() : "";

            // Either order of "1" and "2", or "2" alone, becomes "2". For example, "1,2" becomes
            // "2" and "1" stays "1". Only the value "2" is checked later, where it labels the
            // grand-total row.
            if (TotalAmount == "2" || TotalAmount == "2,1" || TotalAmount == "1,2")
            {
                TotalAmount = "2";
            }

            // Turns a comma-separated store list into a quoted SQL IN list. For example, "S1,S2"
            // becomes "'S1','S2'". The list is cut at commas, so the store ids themselves must not
            // contain commas.
            if (cboStoreCC != "")
            {
                string[] str1 = cboStoreCC.Split(',');
                cboStoreCC = "";
                if (str1.Length > 0)
                {
                    for (int i1 = 0; i1 < str1.Length; i1++)
                    {
                        if (cboStoreCC == "")
                            cboStoreCC = "'" + str1[i1] + "'";
                        else
                            cboStoreCC = cboStoreCC + ",'" + str1[i1] + "'";
                    }
                }
            }

            // Same quoting as the store list: "G1,G2" becomes "'G1','G2'". The result is used in
            // the PROD_GR_ID IN filter.
            if (ddlproductGroup != "")
            {
                string[] str1 = ddlproductGroup.Split(',');
                ddlproductGroup = "";
                if (str1.Length > 0)
                {
                    for (int i1 = 0; i1 < str1.Length; i1++)
                    {
                        if (ddlproductGroup == "")
                            ddlproductGroup = "'" + str1[i1] + "'";
                        else
                            ddlproductGroup = ddlproductGroup + ",'" + str1[i1] + "'";
                    }
                }
            }
            // Sub-groups are split on '-' rather than ','. For example, "A-B" becomes "'A','B'",
            // while "A,B" stays one quoted item, "'A,B'".
            if (ddlProductSubGroup != "")
            {
                string[] str1 = ddlProductSubGroup.Split('-');
                ddlProductSubGroup = "";
                if (str1.Length > 0)
                {
                    for (int i1 = 0; i1 < str1.Length; i1++)
                    {
                        if (ddlProductSubGroup == "")
                            ddlProductSubGroup = "'" + str1[i1] + "'";
                        else
                            ddlProductSubGroup = ddlProductSubGroup + ",'" + str1[i1] + "'";
                    }
                }
            }
            // Major groups use the same comma-to-quoted-list conversion. The result is used in the
            // MAJ_GRP_ID IN filter.
            if (ddlMajoreGroup != "")
            {
                string[] str1 = ddlMajoreGroup.Split(',');
                ddlMajoreGroup = "";
                if (str1.Length > 0)
                {
                    for (int i1 = 0; i1 < str1.Length; i1++)
                    {
                        if (ddlMajoreGroup == "")
                            ddlMajoreGroup = "'" + str1[i1] + "'";
                        else
                            ddlMajoreGroup = ddlMajoreGroup + ",'" + str1[i1] + "'";
                    }
                }
            }
            // row is reused: each pass of the merge loop points it at a fresh dt1 row.
            DataRow row = null;
            string bopsql = "";
            string issrctsql = "";
            double decbopval = 0.0;
            int deccompdec = 0;
            DataTable dtbop = new DataTable();
            DataTable dt1 = new DataTable();
            dt1.Columns.Add("STORE_NM");
            dt1.Columns.Add("PROD_ID");
            dt1.Columns.Add("MAJ_GRP_NM");
            dt1.Columns.Add("PROD_SUB_GR_NM");
            dt1.Columns.Add("PROD_GR_NM");
            dt1.Columns.Add("CPRODNM");
            dt1.Columns.Add("CUOM");
            dt1.Columns.Add("SRATE");
            dt1.Columns.Add("SQTY");
            dt1.Columns.Add("CF");
            dt1.Columns.Add("STORE_ID");
            dt1.Columns.Add("SAVGRATE");
            dt1.Columns.Add("SVAL");
            dt1.Columns.Add("CRATE");
            dt1.Columns.Add("CQTY");
            dt1.Columns.Add("CVAL");
            dt1.Columns.Add("CLR");
            dt1.Columns.Add("DISP_SRNO");
            dt1.Columns.Add("TRN_QTY");
            dt1.Columns.Add("STR_TRN_DT");
            dt1.Columns.Add("PARTY_SHRT_NM");
            dt1.Columns.Add("TOTAL_RECP_QTY");
            dt1.Columns.Add("VAL_DECIM_LIMIT", typeof(long));
            dt1.Columns.Add("COMAPNYDEC");
            mSql = "";
            // Reads the company's DEF_DT_FORMAT flag through the shared mSql field. The flag
            // decides how the dates are passed to the SQL functions.
            mSql = "SELECT DEF_DT_FORMAT FROM MST_COMPANY WHERE COMPANY_ID='" + compId.Trim() + "'";
            string st = objCon.Getstringvalue(mSql);
            // Only when the flag is "1" do both dates go through fnDATEFORMAT; any other value
            // sends them on exactly as received.
            string strfromdata = st.Trim() == "1" ? fnDATEFORMAT(FrmDate) : FrmDate;
            string strfromdata1 = st.Trim() == "1" ? fnDATEFORMAT(ToDate) : ToDate;


            #region

            try
            {
                #region main table
                // CTE1 calls STR_FN_DTSTOCKINFO_B once per store of the company, with the from
                // date and the literal arguments '0' and '1'. This yields, per store and product,
                // the columns SQTY, SVAL, SAVGRATE, CQTY, CVAL and CAVGRATE.
                MPSql = " WITH CTE1  AS" +
                     "(SELECT K1.COMPANY_ID,K1.STORE_ID,A.STORE_NM,K1.PROD_ID,K1.SQTY,K1.SVAL,K1.SAVGRATE,K1.CQTY,K1.CVAL,K1.CAVGRATE " +
                                   " FROM  STR_STORE A CROSS APPLY STR_FN_DTSTOCKINFO_B('" + compId.Trim() + "','" + strfromdata + "','0','1',A.STORE_ID,NULL,NULL)  K1 WHERE A.COMPANY_ID='" + compId.Trim() + "'";
                // CF is 1 when PROD_UOM equals ZB, otherwise AU.CONV_FACTOR, defaulting to 1 when
                // no alternate-unit row joins. SAVGRATE is multiplied by the factor; CQTY, CVAL
                // and CAVGRATE are divided by it. These four use AU.CONV_FACTOR without ISNULL, so
                // in SQL they come out NULL when no alternate-unit row exists and the units
                // differ.
                MPSql = MPSql + " )SELECT CTE1.STORE_ID, MG.MAJ_GRP_NM, PG.PROD_GR_NM, SG.PROD_SUB_GR_NM, PR.PROD_ID, isnull(PR.PROD_NM1,'')+' ' +isnull(PR.PROD_NM2,'') AS CPRODNM, CTE1.STORE_NM, CTE1.SQTY,  CTE1.SVAL,  CMP.VAL_DECIM_LIMIT AS COMAPNYDEC,IIF(ISNULL(UM.SHRT_NM,'')='',UM.UOM_ID,UM.SHRT_NM) AS CUOM,IIF(PR.PROD_UOM=PR.ZB , 1 , (isnull(AU.CONV_FACTOR,1))) CF, " +
             " CONVERT(NUMERIC(17,6), CTE1.SAVGRATE * IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR)) " +
                              " SAVGRATE, CONVERT(NUMERIC(17,6),CTE1.CQTY\t/IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR)) CQTY," +
                              "\t CONVERT(NUMERIC(17,6),CTE1.CVAL /IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR)) CVAL\t," +
                              "\tCONVERT(NUMERIC(17,6),CTE1.CAVGRATE /IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR)) CAVGRATE\t," +
                              "UM.VAL_DECIM_LIMIT " +
                              " FROM CTE1 LEFT OUTER JOIN " +
                              " MST_PROD PR ON PR.COMPANY_ID=CTE1.COMPANY_ID AND PR.PROD_ID=CTE1.PROD_ID " +
                              " LEFT JOIN MST_PROD_GROUP PG ON PG.COMPANY_ID=PR.COMPANY_ID AND PG.PROD_GR_ID=PR.PROD_GR_ID " +
                              " LEFT JOIN MST_PROD_SUBGROUP SG ON SG.COMPANY_ID=PG.COMPANY_ID AND " +
                              " SG.PROD_GR_ID=PG.PROD_GR_ID AND SG.PROD_SUB_GR_ID=PR.PROD_SUB_GR_ID " +
                              " LEFT JOIN AAMSTM0061 MG ON MG.COMPANY_ID=PG.COMPANY_ID AND MG.MAJ_GRP_ID=PG.MAJ_GRP_ID " +
                              " LEFT OUTER JOIN MST_UOM_ALTERNATIVE AU ON AU.COMPANY_ID=PR.COMPANY_ID AND AU.PROD_ID=PR.PROD_ID AND AU.FROM_UOM_ID=PR.PROD_UOM " +
                              "AND AU.TO_UOM_ID=PR.ZB  LEFT JOIN MST_UOM UM ON UM.UOM_ID=PR.PROD_UOM " +
                              " LEFT JOIN MST_COMPANY CMP ON CTE1.COMPANY_ID =CMP.COMPANY_ID " +
                              "left JOIN STR_STORE C ON C.COMPANY_ID=CTE1.COMPANY_ID AND C.STORE_ID=CTE1.STORE_ID " +
                              " WHERE  CTE1.COMPANY_ID='" + compId.Trim() + "'";

                // Each filter below is added only when its value is non-empty. A value of "" means
                // no restriction.
                if (hddlchkprod_1 != "")
                {
                    MPSql = MPSql + " AND PR.PROD_ID='" + hddlchkprod_1.Trim() + "'";
                }
                if (ddlproductGroup != "")
                {
                    MPSql = MPSql + " AND  PG.PROD_GR_ID IN (" + ddlproductGroup.Trim() + ")";
                }
                if (ddlProductSubGroup != "")
                {
                    MPSql = MPSql + " AND  SG.PROD_SUB_GR_ID IN (" + ddlProductSubGroup.Trim() + ")";
                }

                if (ddlMajoreGroup != "")
                {
                    MPSql = MPSql + " AND  MG.MAJ_GRP_ID IN (" + ddlMajoreGroup.Trim() + ")";
                }

                if (ddlParentCostCenter != "")
                {
                    // ddlParentCostCenter is placed inside a single pair of quotes, so the IN list
                    // holds exactly one literal, however many commas the value contains.
                    MPSql = MPSql + " AND CTE1.STORE_ID in (SELECT STORE_ID FROM STR_STORE WHERE COMPANY_ID='" + compId + "' AND COST_GR_ID IN ('" + ddlParentCostCenter + "'))";
                }

                if (ddlGroupCCStore != "")
                {
                    MPSql = MPSql + " and CTE1.STORE_ID in (SELECT STORE_ID FROM AASTRM0042 WHERE COMPANY_ID='" + compId + "' AND STR_GR_ID= '" + ddlGroupCCStore + "') ";
                }

                // This store filter uses the quoted list built earlier and restricts the main
                // query only by CTE1.STORE_ID.
                if (cboStoreCC.Trim() != "")
                {
                    MPSql = MPSql + "AND CTE1.STORE_ID IN (" + cboStoreCC.Trim() + ")";
                }
                #endregion

                #region BOP Table
                // CTE3 calls the same stock function with '999999' and an unquoted 1 in place of
                // '0','1'. Its rows are matched later by STORE_ID and PROD_ID, and only the
                // presence of a match is used to decide whether C_VAL is computed.
                bopsql = "  WITH CTE3  AS(SELECT K1.COMPANY_ID,K1.STORE_ID,A.STORE_NM,K1.PROD_ID,K1.SQTY,K1.SVAL,K1.SAVGRATE,K1.CQTY,K1.CVAL,K1.CAVGRATE " +
                         " FROM  STR_STORE A CROSS APPLY STR_FN_DTSTOCKINFO_B('" + compId.Trim() + "','" + strfromdata + "','999999',1,A.STORE_ID,NULL,NULL)  K1  WHERE \tA.COMPANY_ID='" + compId.Trim() + "'";

                // The store and product filters must be appended before the closing ") SELECT" on
                // the next lines, because they belong inside CTE3's WHERE clause.
                if (cboStoreCC.Trim() != "")
                {
                    bopsql = bopsql + " AND A.STORE_ID IN (" + cboStoreCC.Trim() + ")";
                }

                if (hddlchkprod_1 != "")
                {
                    bopsql = bopsql + " AND K1.PROD_ID='" + hddlchkprod_1.Trim() + "'";
                }

                bopsql += ") SELECT * FROM CTE3";
                #endregion

                #region Issue Receipts

                // CTE2 sums transactions between the two dates per store and product. It returns
                // quantity columns RQ, RTQ, SIQ, IQ, ITQ and SOQ, and value columns RV, RTV, SIV,
                // IV, ITV and SOV. Only the store list filters it; product narrowing happens
                // through the per-row lookup.
                issrctsql = " WITH CTE2   AS(SELECT K1.COMPANY_ID,K1.STORE_ID,K1.PROD_ID ,K1.RQ,K1.RTQ,K1.SIQ,K1.IQ,K1.ITQ,K1.SOQ,  K1.RV\t,K1.RTV\t,K1.SIV\t,K1.IV\t,K1.ITV\t,K1.SOV\t" +
                        "FROM STR_STORE A CROSS APPLY  DBO.STR_FN_STRTRNSUM_B(A.COMPANY_ID,'" + strfromdata + "','" + strfromdata1 + "',A.STORE_ID,NULL,NULL)  K1  WHERE A.COMPANY_ID='" + compId.Trim() + "'";

                if (cboStoreCC.Trim() != "")
                {
                    issrctsql = issrctsql + " AND A.STORE_ID IN (" + cboStoreCC.Trim() + ")";
                }
                issrctsql += ")SELECT * FROM CTE2 ";
                #endregion


                // Single-store mode rebuilds all three queries with STORE_ID restricted to
                // ddlStoreCC1. The cboStoreCC list is not applied to the rebuilt main query. The
                // grouping, cost-center and product filters are re-added below. The ORDER BY logic
                // after this block then applies to whichever main query is current.
                if (ddlStoreCC1.Trim() != "")
                {
                    #region Main Cost Center
                    // The CTE is closed inside this string, so the WHERE clause after the joins
                    // can still be extended by the filters that follow.
                    MPSql = " WITH CTE1  AS" +
                         "(SELECT K1.COMPANY_ID,K1.STORE_ID,A.STORE_NM,K1.PROD_ID,K1.SQTY,K1.SVAL,K1.SAVGRATE,K1.CQTY,K1.CVAL,K1.CAVGRATE " +
                                       " FROM  STR_STORE A CROSS APPLY STR_FN_DTSTOCKINFO_B('" + compId.Trim() + "','" + strfromdata + "','0','1',A.STORE_ID,NULL,NULL)  K1 " +
                                       "WHERE A.COMPANY_ID='" + compId.Trim() + "'   AND A.STORE_ID IN ('" + ddlStoreCC1.Trim() + "'))";

                    MPSql = MPSql + "" +

                              "  SELECT CMP.VAL_DECIM_LIMIT AS COMAPNYDEC," +
                              "CTE1.STORE_ID, MG.MAJ_GRP_NM, PG.PROD_GR_NM, SG.PROD_SUB_GR_NM, PR.PROD_ID, isnull(PR.PROD_NM1,'')+' ' +isnull(PR.PROD_NM2,'') AS CPRODNM, CTE1.STORE_NM," +
                              "CTE1. SQTY,  CTE1.SVAL,  IIF(ISNULL(UM.SHRT_NM,'')='',UM.UOM_ID,UM.SHRT_NM) AS CUOM,IIF(PR.PROD_UOM=PR.ZB , 1 ,(isnull(AU.CONV_FACTOR,1))) CF," +

                              " CONVERT(NUMERIC(17,6), CTE1.SAVGRATE * IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR)) " +
                              " SAVGRATE, CONVERT(NUMERIC(17,6),CTE1.CQTY\t/IIF(PR.PROD_UOM=PR.ZB , 1 ," +
                              " AU.CONV_FACTOR)) CQTY,\t CONVERT(NUMERIC(17,6),CTE1.CVAL /IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR)) CVAL," +
                              "\tCONVERT(NUMERIC(17,6),CTE1.CAVGRATE /IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR)) CAVGRATE,UM.VAL_DECIM_LIMIT\t " +

                              " FROM CTE1 LEFT OUTER JOIN " +
                              " MST_PROD PR ON PR.COMPANY_ID=CTE1.COMPANY_ID AND PR.PROD_ID=CTE1.PROD_ID " +
                              " LEFT JOIN MST_PROD_GROUP PG ON PG.COMPANY_ID=PR.COMPANY_ID AND PG.PROD_GR_ID=PR.PROD_GR_ID " +
                              " LEFT JOIN MST_PROD_SUBGROUP SG ON SG.COMPANY_ID=PG.COMPANY_ID AND " +
                              " SG.PROD_GR_ID=PG.PROD_GR_ID AND SG.PROD_SUB_GR_ID=PR.PROD_SUB_GR_ID " +
                              " LEFT JOIN AAMSTM0061 MG ON MG.COMPANY_ID=PG.COMPANY_ID AND MG.MAJ_GRP_ID=PG.MAJ_GRP_ID " +
                              " LEFT OUTER JOIN MST_UOM_ALTERNATIVE AU ON AU.COMPANY_ID=PR.COMPANY_ID AND AU.PROD_ID=PR.PROD_ID AND AU.FROM_UOM_ID=PR.PROD_UOM " +
                              "AND AU.TO_UOM_ID=PR.ZB  LEFT JOIN MST_UOM UM ON UM.UOM_ID=PR.PROD_UOM " +
                              "  left JOIN STR_STORE C ON C.COMPANY_ID=CTE1.COMPANY_ID AND C.STORE_ID=CTE1.STORE_ID " +
                              "LEFT JOIN MST_COMPANY CMP on CTE1.COMPANY_ID =CMP.COMPANY_ID " +
                              "WHERE  CTE1.COMPANY_ID='" + compId.Trim() + "' ";

                    #endregion

                    #region  BOP Table

                    // As in the general case, bopsql is left open so the product filter at the
                    // product check below can land inside CTE3 before the closing text is
                    // appended.
                    bopsql = " WITH CTE3  AS(SELECT K1.COMPANY_ID,K1.STORE_ID,A.STORE_NM,K1.PROD_ID,K1.SQTY,K1.SVAL,K1.SAVGRATE,K1.CQTY,K1.CVAL,K1.CAVGRATE " +
                             " FROM  STR_STORE A CROSS APPLY STR_FN_DTSTOCKINFO_B('" + compId.Trim() + "','" + strfromdata + "','999999',1,A.STORE_ID,NULL,NULL)  K1  WHERE \tA.COMPANY_ID='" + compId.Trim() + "'";

                    if (ddlStoreCC1 != "")
                    {
                        bopsql = bopsql + " AND A.STORE_ID IN ('" + ddlStoreCC1.Trim() + "')";
                    }

                    #endregion

                    #region Main Issue Receipts

                    issrctsql = " WITH CTE2   AS(SELECT K1.COMPANY_ID,K1.STORE_ID,K1.PROD_ID ,K1.RQ,K1.RTQ,K1.SIQ,K1.IQ,K1.ITQ,K1.SOQ,  K1.RV\t,K1.RTV\t,K1.SIV\t,K1.IV\t,K1.ITV\t,K1.SOV\t" +
                            "FROM STR_STORE A CROSS APPLY  DBO.STR_FN_STRTRNSUM_B(A.COMPANY_ID,'" + strfromdata + "','" + strfromdata1 + "',A.STORE_ID,NULL,NULL)  K1  WHERE \tA.COMPANY_ID='" + compId.Trim() + "' ";

                    if (ddlStoreCC1 != "")
                    {
                        issrctsql = issrctsql + " AND A.STORE_ID IN ('" + ddlStoreCC1.Trim() + "')";
                    }

                    // This appends to bopsql, not issrctsql, and must run before the closing
                    // ")SELECT * FROM CTE3" is added on the next line.
                    if (hddlchkprod_1 != "")
                    {
                        bopsql = bopsql + " AND K1.PROD_ID='" + hddlchkprod_1.Trim() + "'";
                    }

                    bopsql += " )SELECT * FROM CTE3";

                    if (ddlproductGroup != "")
                    {
                        MPSql = MPSql + " AND  PG.PROD_GR_ID IN (" + ddlproductGroup.Trim() + ")";
                    }

                    if (ddlProductSubGroup != "")
                    {
                        MPSql = MPSql + " AND  SG.PROD_SUB_GR_ID IN (" + ddlProductSubGroup.Trim() + ")";
                    }

                    if (ddlMajoreGroup != "")
                    {
                        MPSql = MPSql + " AND  MG.MAJ_GRP_ID IN (" + ddlMajoreGroup.Trim() + ")";
                    }

                    if (ddlParentCostCenter != "")
                    {
                        MPSql = MPSql + " AND CTE1.STORE_ID in (SELECT STORE_ID FROM STR_STORE WHERE COMPANY_ID='" + compId + "' AND COST_GR_ID IN ('" + ddlParentCostCenter + "'))";
                    }

                    if (ddlGroupCCStore != "")
                    {
                        MPSql = MPSql + " and CTE1.STORE_ID in (SELECT STORE_ID FROM AASTRM0042 WHERE COMPANY_ID='" + compId + "' AND STR_GR_ID= '" + ddlGroupCCStore + "') ";
                    }

                    // The product filter for the main query is added last in this mode, after the
                    // group and store-group conditions.
                    if (hddlchkprod_1 != "")
                    {
                        MPSql = MPSql + " and pr.PROD_ID='" + hddlchkprod_1.Trim() + "'";
                    }

                    // Closing CTE2 here means the issue/receipt query in single-store mode is
                    // filtered by store only.
                    issrctsql += " )SELECT * FROM CTE2";


                    #endregion
                }


                // The ORDER BY choice depends on ddlGroupBy1, with ddlSortBy choosing within
                // groups. Any value other than "1" to "4" leaves the main query unsorted. With
                // group "3" and no store list, rows are ordered by group name and product id. With
                // a store list, they are ordered by product name first.
                if (ddlGroupBy1 == "3") ////Cost Center
                {
                    if (cboStoreCC == "") MPSql += " order by PG.PROD_GR_NM,PR.PROD_ID";
                    if (cboStoreCC != "")
                    {
                        MPSql += " ORDER BY CPRODNM,PG.PROD_GR_NM,CTE1.STORE_NM,PR.PROD_ID";
                    }

                }
                // Group "4" with sort "2" orders by names, and sort "1" orders by product id
                // within group and sub-group. Any other sort value orders by store name and then
                // product name.
                if (ddlGroupBy1 == "4") ////Product Group
                {

                    if (ddlSortBy == "2")
                    {
                        MPSql += " ORDER BY PG.PROD_GR_NM,SG.PROD_SUB_GR_NM,CPRODNM,CTE1.STORE_NM";
                    }
                    else if (ddlSortBy == "1")
                    {
                        MPSql += " ORDER BY PG.PROD_GR_NM,SG.PROD_SUB_GR_NM, PR.PROD_ID,CTE1.STORE_NM";
                    }
                    else
                    {
                        MPSql += " ORDER BY  CTE1.STORE_NM,CPRODNM";
                    }
                }
                // Group "1" orders by product name when ddlSortBy is "2", and by product id
                // otherwise, with store name second in both cases.
                if (ddlGroupBy1 == "1")
                {
                    if (ddlSortBy == "2")
                    {
                        MPSql += " ORDER BY CPRODNM ,CTE1.STORE_NM";
                    }
                    else
                    {
                        MPSql += "ORDER BY PR.PROD_ID,CTE1.STORE_NM";
                    }
                }

                // Group "2" puts major group name first, then product name or product id depending
                // on ddlSortBy, then store name.
                if (ddlGroupBy1 == "2")
                {
                    if (ddlSortBy == "2")
                    {
                        MPSql += " ORDER BY MG.MAJ_GRP_NM,CPRODNM,CTE1.STORE_NM";
                    }
                    else
                    {
                        MPSql += " ORDER BY MG.MAJ_GRP_NM,PR.PROD_ID,CTE1.STORE_NM";
                    }
                }
                // The three queries run separately, and the merge happens in memory in the loop
                // below.
                DataTable dtmain = objCon.GetDatatable(MPSql);
                DataTable dtissrct = objCon.GetDatatable(issrctsql);
                DataTable dtbp = objCon.GetDatatable(bopsql);
                // dt1 becomes an empty table with dtmain's columns, so the schema built at the top
                // is replaced. The columns added next extend it with the transaction and total
                // columns, all typed as string.
                dt1 = dtmain.Clone();

                // When the main query returns no rows, this whole block is skipped. dtbop then
                // stays with no columns or rows and is serialized that way.
                if (dtmain.Rows.Count > 0)
                {
                    dt1.Columns.Add("CLR", typeof(string));
                    dt1.Columns.Add("RQ", typeof(string));
                    dt1.Columns.Add("RTQ", typeof(string));
                    dt1.Columns.Add("SIQ", typeof(string));
                    dt1.Columns.Add("IQ", typeof(string));
                    dt1.Columns.Add("ITQ", typeof(string));
                    dt1.Columns.Add("SOQ", typeof(string));
                    dt1.Columns.Add("RV", typeof(string));
                    dt1.Columns.Add("RTV", typeof(string));
                    dt1.Columns.Add("SIV", typeof(string));
                    dt1.Columns.Add("IV", typeof(string));
                    dt1.Columns.Add("ITV", typeof(string));
                    dt1.Columns.Add("SOV", typeof(string));
                    dt1.Columns.Add("C_QTY", typeof(string));
                    dt1.Columns.Add("C_VAL", typeof(string));
                    dt1.Columns.Add("TOTAL_RECP_QTY", typeof(string));
                    dt1.Columns.Add("TOTALISSUED", typeof(string));
                    dt1.Columns.Add("TOTALRECEIPTS", typeof(string));
                    dt1.Columns.Add("TOTAL", typeof(string));
                    #region GetdataTable Concept
                    // Each dtmain row is one store-and-product pair. It is merged with at most one
                    // transaction row and one snapshot row and kept only if its combined figures
                    // are nonzero.
                    for (int i = 0; i <= dtmain.Rows.Count - 1; i++)
                    {
                        double decissval = 0.0;
                        double totalissued = 0.0, clqty = 0.0;
                        double clval = 0;
                        double retsales = 0;
                        double retrejection = 0;
                        double retisu = 0;
                        double retreceipt = 0;
                        double retother = 0;
                        double retopn = 0;
                        double decclval = 0;
                        double decclrate = 0;
                        double totalreceipts = 0;
                        double scrap = 0;
                        double isTotalrece = 0;
                        double openval = 0;
                        double isssqty = 0;
                        double issRec = 0;
                        double retso = 0;
                        double retcl = 0;
                        double nettotalreceipt = 0;
                        row = dt1.NewRow();
                        row["MAJ_GRP_NM"] = dtmain.Rows[i]["MAJ_GRP_NM"].ToString().Trim();
                        row["PROD_GR_NM"] = dtmain.Rows[i]["PROD_GR_NM"].ToString().Trim();
                        row["PROD_SUB_GR_NM"] = dtmain.Rows[i]["PROD_SUB_GR_NM"].ToString().Trim();
                        row["PROD_ID"] = dtmain.Rows[i]["PROD_ID"].ToString().Trim();
                        row["CPRODNM"] = dtmain.Rows[i]["CPRODNM"].ToString().Trim();

                        // openval takes SQTY, with blank treated as 0. isssqty takes SVAL with no
                        // blank check, so an empty SVAL throws a FormatException that ends in the
                        // catch block.
                        openval = Convert.ToDouble(dtmain.Rows[i]["SQTY"].ToString().Trim() != "" ? dtmain.Rows[i]["SQTY"] : 0);
                        isssqty = Convert.ToDouble(dtmain.Rows[i]["SVAL"].ToString());
                        row["CF"] = dtmain.Rows[i]["CF"];
                        row["STORE_ID"] = dtmain.Rows[i]["STORE_ID"].ToString().Trim();
                        row["STORE_NM"] = dtmain.Rows[i]["STORE_NM"].ToString().Trim();
                        row["CUOM"] = dtmain.Rows[i]["CUOM"].ToString().Trim();
                        row["SAVGRATE"] = dtmain.Rows[i]["SAVGRATE"];
                        row["VAL_DECIM_LIMIT"] = dtmain.Rows[i]["VAL_DECIM_LIMIT"];
                        // deccompdec is overwritten on every row. The value left from the last row
                        // processed is what the grand-total row receives.
                        deccompdec = Convert.ToInt32(dtmain.Rows[i]["COMAPNYDEC"].ToString().Trim());

                        row["COMAPNYDEC"] = deccompdec;
                        double decfactor = Convert.ToDouble(dtmain.Rows[i]["CF"].ToString());

                        // Opening quantity is divided by CF. For example, SQTY 120 with CF 12
                        // gives 10. A CF of 0 yields Infinity rather than an exception, because
                        // these are doubles.
                        openval /= decfactor;
                        // Zero results are not written, so those cells stay DBNull and show as
                        // empty. The same pattern is used for every figure below.
                        if (openval != 0) row["SQTY"] = openval;
                        if (isssqty != 0) row["SVAL"] = isssqty;

                        // The lookup builds a DataTable.Select filter from the row's store and
                        // product ids. Only the first matching row, index 0, is read.
                        DataRow[] dr = dtissrct.Select(" STORE_ID = '" + dtmain.Rows[i]["STORE_ID"].ToString().Trim() + "' and PROD_ID ='" + dtmain.Rows[i]["PROD_ID"].ToString().Trim() + "'");
                        int cnt3 = 0;
                        if (dr.Count() > 0)
                        {
                            // Quantity columns RQ, RTQ, SIQ, IQ, ITQ and SOQ are divided by CF.
                            // Value columns RV to SOV are used unscaled. Blank cells count as 0.
                            retsales = Convert.ToDouble(dr[cnt3]["RQ"].ToString().Trim() != "" ? dr[cnt3]["RQ"] : 0) / decfactor;
                            retrejection = Convert.ToDouble(dr[cnt3]["RTQ"].ToString().Trim() != "" ? dr[cnt3]["RTQ"] : 0) / decfactor;
                            retisu = Convert.ToDouble(dr[cnt3]["SIQ"].ToString().Trim() != "" ? dr[cnt3]["SIQ"] : 0) / decfactor;

                            retreceipt = Convert.ToDouble(dr[cnt3]["IQ"].ToString().Trim() != "" ? dr[cnt3]["IQ"] : 0) / decfactor;
                            retother = Convert.ToDouble(dr[cnt3]["ITQ"].ToString().Trim() != "" ? dr[cnt3]["ITQ"] : 0) / decfactor;
                            retopn = Convert.ToDouble(dr[cnt3]["RV"].ToString().Trim() != "" ? dr[cnt3]["RV"] : 0);
                            decclval = Convert.ToDouble(dr[cnt3]["RTV"].ToString().Trim() != "" ? dr[cnt3]["RTV"] : 0);

                            decclrate = Convert.ToDouble(dr[cnt3]["SIV"].ToString().Trim() != "" ? dr[cnt3]["SIV"] : 0);

                            decissval = Convert.ToDouble(dr[cnt3]["IV"].ToString().Trim() != "" ? dr[cnt3]["IV"] : 0);
                            scrap = Convert.ToDouble(dr[cnt3]["ITV"].ToString().Trim() != "" ? dr[cnt3]["ITV"] : 0);
                            retcl = Convert.ToDouble(dr[cnt3]["SOV"].ToString().Trim() != "" ? dr[cnt3]["SOV"] : 0);

                            retso = Convert.ToDouble(dr[cnt3]["SOQ"].ToString().Trim() != "" ? dr[cnt3]["SOQ"] : 0) / decfactor;
                            if (retsales != 0) row["RQ"] = retsales;
                            if (retrejection != 0) row["RTQ"] = retrejection;
                            if (retisu != 0) row["SIQ"] = retisu;


                            // Receipt quantity equals RQ minus RTQ plus SIQ. For example, 50 - 5 +
                            // 10 gives 55.
                            isTotalrece = retsales - retrejection + retisu;
                            if (isTotalrece != 0) row["TOTAL_RECP_QTY"] = isTotalrece;

                            if (retreceipt != 0) row["IQ"] = retreceipt;
                            if (retother != 0) row["ITQ"] = retother;
                            if (retso != 0) row["SOQ"] = retso;
                            // Issued quantity equals IQ minus ITQ plus SOQ. For example, 30 - 2 +
                            // 0 gives 28.
                            totalissued = retreceipt - retother + retso;
                            if (totalissued != 0) row["TOTALISSUED"] = totalissued;
                            if (retopn != 0) row["RV"] = retopn;

                            if (decclval != 0) row["RTV"] = decclval;
                            if (decclrate != 0) row["SIV"] = decclrate;
                            // TOTALRECEIPTS is the value counterpart of receipts: RV minus RTV
                            // plus SIV.
                            totalreceipts = retopn - decclval + decclrate;
                            if (totalreceipts != 0) row["TOTALRECEIPTS"] = totalreceipts;
                            if (decissval != 0) row["IV"] = decissval;
                            if (scrap != 0) row["ITV"] = scrap;
                            if (retcl != 0) row["SOV"] = retcl;
                            // TOTAL is the value counterpart of issues: IV minus ITV plus SOV.
                            nettotalreceipt = decissval - scrap + retcl;
                            if (nettotalreceipt != 0) row["TOTAL"] = nettotalreceipt;


                            cnt3 += 1;
                        }

                        // Closing quantity equals opening plus receipts minus issued. For example,
                        // 10 + 55 - 28 gives 37. Without a transaction row, both totals stay 0 and
                        // the closing quantity equals the opening quantity.
                        clqty = openval + isTotalrece - totalissued;
                        if (clqty != 0) row["C_QTY"] = clqty;

                        // C_VAL is set only when a matching row exists in the second snapshot
                        // query. Otherwise the cell stays empty, and issRec stays 0 for the sum
                        // check below.
                        DataRow[] drbp = dtbp.Select(" STORE_ID = '" + dtmain.Rows[i]["STORE_ID"].ToString().Trim() + "' and PROD_ID ='" + dtmain.Rows[i]["PROD_ID"].ToString().Trim() + "'");
                        int cnt5 = 0;
                        if (drbp.Count() > 0)
                        {
                            clval = Convert.ToDouble(drbp[cnt5]["CVAL"].ToString().Trim() != "" ? drbp[cnt5]["CVAL"] : 0);
                            decbopval = Convert.ToDouble(drbp[cnt5]["SVAL"].ToString().Trim() != "" ? drbp[cnt5]["SVAL"] : 0);

                            // Closing value equals SVAL plus TOTALRECEIPTS minus TOTAL. For
                            // example, 1000 + 400 - 250 gives 1150.
                            issRec = isssqty + totalreceipts - nettotalreceipt;
                            if (issRec != 0) row["C_VAL"] = issRec;
                            cnt5 += 1;
                        }

                        // All opening, movement, total and closing figures are added together, and
                        // the row is kept only when the sum is nonzero. Figures that cancel out,
                        // such as 5 and -5 with everything else zero, also drop the row.
                        double sumtot = openval + isssqty + retsales + retrejection + retisu + isTotalrece + retreceipt + retother + retso + totalissued + retopn + decclval + decclrate + totalreceipts + decissval + scrap
       + retcl + nettotalreceipt + issRec;
                        if (sumtot != 0) dt1.Rows.Add(row);
                    }




                    DataRow rw = null;

                    #region stock ledger summary amount
                    DataRow rws = null;
                    double stor_1 = 0;
                    double rv_1 = 0; double rtv_1 = 0; double siv_1 = 0; double iv_1 = 0; double itv_1 = 0; double sov_1 = 0;
                    double allrcpt_1 = 0;

                    double totval_1 = 0; double totval2_1 = 0;
                    // dtbop's columns are untyped, so copied numbers are stored as strings. They
                    // are parsed again when summed.
                    dtbop.Columns.Add("SVAL");
                    dtbop.Columns.Add("RQ");
                    dtbop.Columns.Add("RTQ");
                    dtbop.Columns.Add("SIQ");
                    dtbop.Columns.Add("IQ");
                    dtbop.Columns.Add("ITQ");
                    dtbop.Columns.Add("SOQ");
                    dtbop.Columns.Add("RV");
                    dtbop.Columns.Add("RTV");
                    dtbop.Columns.Add("SIV");
                    dtbop.Columns.Add("IV");
                    dtbop.Columns.Add("ITV");
                    dtbop.Columns.Add("SOV");
                    dtbop.Columns.Add("C_QTY");
                    dtbop.Columns.Add("C_VAL");
                    dtbop.Columns.Add("TOTAL_RECP_QTY");
                    dtbop.Columns.Add("TOTALISSUED");
                    dtbop.Columns.Add("TOTALRECEIPTS");
                    dtbop.Columns.Add("TOTAL");
                    dtbop.Columns.Add("STORE_NM");
                    dtbop.Columns.Add("PROD_ID");
                    dtbop.Columns.Add("MAJ_GRP_NM");
                    dtbop.Columns.Add("PROD_SUB_GR_NM");
                    dtbop.Columns.Add("PROD_GR_NM");
                    dtbop.Columns.Add("CPRODNM");
                    dtbop.Columns.Add("CUOM");
                    dtbop.Columns.Add("SRATE");
                    dtbop.Columns.Add("SQTY");
                    dtbop.Columns.Add("CF");
                    dtbop.Columns.Add("STORE_ID");
                    dtbop.Columns.Add("SAVGRATE");
                    dtbop.Columns.Add("COMAPNYDEC");
                    dtbop.Columns.Add("VAL_DECIM_LIMIT");
                    dtbop.Columns.Add("BUOM");
                    // Each kept row is copied into dtbop while its value columns are summed for
                    // the grand total. Quantity columns are copied but not summed.
                    foreach (DataRow dtrow in dt1.Rows)
                    {
                        rw = dtbop.NewRow();

                        rw["MAJ_GRP_NM"] = dtrow["MAJ_GRP_NM"].ToString().Trim();
                        rw["PROD_GR_NM"] = dtrow["PROD_GR_NM"].ToString().Trim();
                        rw["PROD_SUB_GR_NM"] = dtrow["PROD_SUB_GR_NM"].ToString().Trim();
                        rw["PROD_ID"] = dtrow["PROD_ID"].ToString().Trim();
                        rw["CPRODNM"] = dtrow["CPRODNM"].ToString().Trim();
                        rw["CUOM"] = dtrow["CUOM"].ToString().Trim();
                        rw["CPRODNM"] = dtrow["CPRODNM"].ToString().Trim();
                        // deccompdec is overwritten again here, so the total row takes the
                        // COMAPNYDEC of the last kept row.
                        deccompdec = Convert.ToInt32(dtrow["COMAPNYDEC"].ToString().Trim());

                        rw["COMAPNYDEC"] = deccompdec;

                        rw["STORE_NM"] = dtrow["STORE_NM"].ToString().Trim();
                        rw["SQTY"] = dtrow["SQTY"];
                        rw["RQ"] = dtrow["RQ"];
                        rw["RTQ"] = dtrow["RTQ"];
                        rw["TOTAL_RECP_QTY"] = dtrow["TOTAL_RECP_QTY"];
                        rw["IQ"] = dtrow["IQ"];
                        rw["ITQ"] = dtrow["ITQ"];
                        rw["SOQ"] = dtrow["SOQ"];
                        rw["TOTALISSUED"] = dtrow["TOTALISSUED"];
                        rw["C_QTY"] = dtrow["C_QTY"];
                        rw["RV"] = dtrow["RV"].ToString().Trim();
                        rw["RTV"] = dtrow["RTV"];
                        rw["SIV"] = dtrow["SIV"];
                        rw["TOTALRECEIPTS"] = dtrow["TOTALRECEIPTS"];

                        rw["IV"] = dtrow["IV"];
                        rw["ITV"] = dtrow["ITV"];
                        rw["SOV"] = dtrow["SOV"];
                        rw["TOTAL"] = dtrow["TOTAL"];
                        rw["C_VAL"] = dtrow["C_VAL"];
                        rw["VAL_DECIM_LIMIT"] = dtrow["VAL_DECIM_LIMIT"];
                        rw["SVAL"] = dtrow["SVAL"];

                        // A DBNull cell gives "" from ToString, so empty and DBNull cells both
                        // count as 0 in these sums.
                        stor_1 += (dtrow["SVAL"] == null) || (dtrow["SVAL"].ToString().Trim() == "") ?
                            0 : Convert.ToDouble(dtrow["SVAL"].ToString().Trim());
                        rv_1 += (dtrow["RV"] == null) || (dtrow["RV"].ToString().Trim() == "") ?
                            0 : Convert.ToDouble(dtrow["RV"].ToString().Trim());
                        rtv_1 += (dtrow["RTV"] == null) || (dtrow["RTV"].ToString().Trim() == "") ?
                            0 : Convert.ToDouble(dtrow["RTV"].ToString().Trim());
                        siv_1 += (dtrow["SIV"] == null) || (dtrow["SIV"].ToString().Trim() == "") ?
                            0 : Convert.ToDouble(dtrow["SIV"].ToString().Trim());
                        iv_1 += (dtrow["IV"] == null) || (dtrow["IV"].ToString().Trim() == "") ?
                            0 : Convert.ToDouble(dtrow["IV"].ToString().Trim());
                        sov_1 += (dtrow["SOV"] == null) || (dtrow["SOV"].ToString().Trim() == "") ?
                            0 : Convert.ToDouble(dtrow["SOV"].ToString().Trim());
                        itv_1 += (dtrow["ITV"] == null) || (dtrow["ITV"].ToString().Trim() == "") ?
                            0 : Convert.ToDouble(dtrow["ITV"].ToString().Trim());

                        // Receipts, closing value and issue totals are summed from the derived
                        // columns rather than recomputed from the parts.
                        allrcpt_1 += (dtrow["TOTALRECEIPTS"] == null) || (dtrow["TOTALRECEIPTS"].ToString().Trim() == "") ?
                           0 : Convert.ToDouble(dtrow["TOTALRECEIPTS"].ToString().Trim());

                        totval_1 += (dtrow["C_VAL"] == null) || (dtrow["C_VAL"].ToString().Trim() == "") ?
                        0 : Convert.ToDouble(dtrow["C_VAL"].ToString().Trim());

                        totval2_1 += (dtrow["TOTAL"] == null) || (dtrow["TOTAL"].ToString().Trim() == "") ?
                        0 : Convert.ToDouble(dtrow["TOTAL"].ToString().Trim());

                        dtbop.Rows.Add(rw);
                    }
                    #endregion

                    // The total row is appended only when at least one detail row exists. SVAL,
                    // TOTALRECEIPTS, C_VAL and TOTAL are always written, even when zero. The six
                    // value columns are written only when nonzero.
                    if (dtbop.Rows.Count > 0)
                    {
                        rws = dtbop.NewRow();
                        rws["TOTALRECEIPTS"] = allrcpt_1;
                        rws["C_VAL"] = totval_1;
                        rws["TOTAL"] = totval2_1;
                        rws["SVAL"] = stor_1;
                        if (rv_1 != 0) rws["RV"] = rv_1;
                        if (rtv_1 != 0) rws["RTV"] = rtv_1;
                        if (siv_1 != 0) rws["SIV"] = siv_1;

                        if (iv_1 != 0) rws["IV"] = iv_1;
                        if (itv_1 != 0) rws["ITV"] = itv_1;
                        if (sov_1 != 0) rws["SOV"] = sov_1;

                        // When TotalAmount is "2", the second assignment overwrites the first,
                        // leaving CPRODNM as "Gr.Total". For any other value, the label stays
                        // empty.
                        if (TotalAmount == "2") rws["CPRODNM"] = "Total";
                        if (TotalAmount == "2") rws["CPRODNM"] = "Gr.Total";

                        rws["COMAPNYDEC"] = deccompdec;
                        dtbop.Rows.Add(rws);
                    }
                }
                #endregion

                // dtbop, including the total row when present, becomes the JSON result stored in
                // returnjson.
                returnjson = JsonConvert.SerializeObject(dtbop);
            }
            catch (Exception e)
            {
                // The exception message is logged with compId, UserId and connString under the
                // "INV2" module and this method's full name. returnjson is not set here.
                clsDbLog.fnCreateLogtoDB(e.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnStockLedgerSummaryNONE", null, null, null, null, null);
            }

            // Returns the returnjson field: the serialized report on success, or its prior value
            // after an exception.
            return returnjson;

        }
        #endregion


    }
}
