/*
 * Builds a stock ledger summary for a date range, with one row per store and product, a subtotal
 * row after each major group and a grand total at the end, and returns it as JSON. The request
 * values are turned into three SQL statements: opening stock at the from date with product, group
 * and unit data; movement sums for the period; and closing stock at the to date. All three run
 * through objCon. The opening rows are then walked in query order, and each is matched to its
 * movement and closing rows by STORE_ID and PROD_ID. Quantities are divided by each row's
 * conversion factor CF, and subtotal rows carry a CLR marker so that the grand total sums only
 * them.
 */
using System;
using System.Collections;
using System.Data;
using System.Linq;
using System.Web.Http;
using CommonFunction;
using Newtonsoft.Json;

namespace MP_RPT_API.Controllers
{
    public partial class MaterialReportController : ApiController
    {
        /// <summary>
        /// Takes the form values in Param and returns the report rows serialized by JsonConvert. A
        /// missing key reads as an empty string, and an empty filter adds no SQL condition. mSql,
        /// MPSql and returnjson are written here but are not declared as locals, so their values
        /// outlive the call.
        /// </summary>
        private string fnStockLedgerSummaryMajoreGroup(System.Collections.Hashtable Param)
        {
            // Every key is read the same way: an absent or null entry gives "", and any other
            // value is converted with ToString and trimmed. FrmDate feeds the opening stock call,
            // ToDate the closing stock call, and both feed the movement call.
            string frmDt = Param["FrmDate"] != null ? Param["FrmDate"].ToString().Trim() : "";
            string toDt = Param["ToDate"] != null ? Param["ToDate"].ToString().Trim() : "";
            // ddlStoreCC is a comma-separated store list that becomes an IN list below.
            // ddlStoreCC1 is a single store; when it is set, all three queries are rebuilt for
            // that store alone.
            string location = Param["ddlStoreCC"] != null ? Param["ddlStoreCC"].ToString().Trim() : "";
            string location1 = Param["ddlStoreCC1"] != null ? Param["ddlStoreCC1"].ToString().Trim() : "";
            // ddlGroupCCStore is matched against STR_GR_ID in AASTRM0042 to pick stores.
            string subGrp = Param["ddlGroupCCStore"] != null ? Param["ddlGroupCCStore"].ToString().Trim() : "";
            // ddlMajoreGroup, ddlproductGroup and ddlProductSubGroup are lists that become IN
            // filters on the joined master tables.
            string prodMnGrp = Param["ddlMajoreGroup"] != null ? Param["ddlMajoreGroup"].ToString().Trim() : "";
            string prodGrp = Param["ddlproductGroup"] != null ? Param["ddlproductGroup"].ToString().Trim() : "";
            string prodSubGrp = Param["ddlProductSubGroup"] != null ? Param["ddlProductSubGroup"].ToString().Trim() : "";
            // hddlchkprod_1 is compared with PROD_ID using =, so at most one product is selected.
            string prod = Param["hddlchkprod_1"] != null ? Param["hddlchkprod_1"].ToString().Trim() : "";
            // ddlGroupBy and ddlSortBy together pick the ORDER BY of the opening query. A
            // ddlGroupBy outside "1" to "4" leaves the query without ordering.
            string stockType = Param["ddlGroupBy"] != null ? Param["ddlGroupBy"].ToString().Trim() : "";
            string sortBy = Param["ddlSortBy"] != null ? Param["ddlSortBy"].ToString().Trim() : "";
            string costCentre = Param["ddlParentCostCenter"] != null ? Param["ddlParentCostCenter"].ToString().Trim() : "";
            // TotalAmount only decides whether total rows also get a label in CUOM.
            string unit = Param["TotalAmount"] != null ? Param["TotalAmount"].ToString().Trim() : "";
            // "2", "2,1" and "1,2" all collapse to "2". Any other value, such as "1", is left as
            // it is, and CUOM then stays empty on the total rows.
            if(unit=="2" || unit == "2,1" || unit == "1,2")
            {
                unit = "2";
            }
            // These four values each go into the SQL as one quoted literal, so they are escaped
            // whole. The list parameters below are escaped per item instead.
            prod = EscapeSqlLiteral(prod);
            location1 = EscapeSqlLiteral(location1);
            costCentre = EscapeSqlLiteral(costCentre);
            subGrp = EscapeSqlLiteral(subGrp);
            // Turns "S1,S2" into 'S1','S2' for use inside IN (...), escaping and quoting every
            // item. Each item brings its own quotes, so an empty item still adds a quoted entry to
            // the list.
            if (location != "")
            {
                string[] dep = location.Split(',');
                location = "";
                if (dep.Length > 0)
                {
                    for (int i1 = 0; i1 < dep.Length; i1++)
                    {
                        // The first item starts the list and later items get a leading comma.
                        // Because every item is wrapped in quotes, location is no longer empty
                        // after the first pass.
                        if (location == "")
                            location = "'" + EscapeSqlLiteral(dep[i1]) + "'";
                        else
                            location = location + ",'" + EscapeSqlLiteral(dep[i1]) + "'";
                    }
                }
            }
            // Same conversion for product groups, split on commas.
            if (prodGrp != "")
            {
                string[] dep = prodGrp.Split(',');
                prodGrp = "";
                if (dep.Length > 0)
                {
                    for (int i1 = 0; i1 < dep.Length; i1++)
                    {
                        if (prodGrp == "")
                            prodGrp = "'" + EscapeSqlLiteral(dep[i1]) + "'";
                        else
                            prodGrp = prodGrp + ",'" + EscapeSqlLiteral(dep[i1]) + "'";
                    }
                }
            }
            // Product subgroups are split on '-' rather than ',', so "A-B" becomes 'A','B'. A
            // value containing a comma stays a single item.
            if (prodSubGrp != "")
            {
                string[] dep = prodSubGrp.Split('-');
                prodSubGrp = "";
                if (dep.Length > 0)
                {
                    for (int i1 = 0; i1 < dep.Length; i1++)
                    {
                        if (prodSubGrp == "")
                            prodSubGrp = "'" + EscapeSqlLiteral(dep[i1]) + "'";
                        else
                            prodSubGrp = prodSubGrp + ",'" + EscapeSqlLiteral(dep[i1]) + "'";
                    }
                }
            }
            // Same conversion for major groups, split on commas.
            if (prodMnGrp != "")
            {
                string[] dep = prodMnGrp.Split(',');
                prodMnGrp = "";
                if (dep.Length > 0)
                {
                    for (int i1 = 0; i1 < dep.Length; i1++)
                    {
                        if (prodMnGrp == "")
                            prodMnGrp = "'" + EscapeSqlLiteral(dep[i1]) + "'";
                        else
                            prodMnGrp = prodMnGrp + ",'" + EscapeSqlLiteral(dep[i1]) + "'";
                    }
                }
            }
            // Holds the detail row being built. It is replaced for each opening row and is still
            // used by the subtotal branch in the same iteration.
            DataRow dr1 = null;
            // These hold the closing stock and movement queries. Both are built inside the try and
            // are rebuilt when ddlStoreCC1 is set.
            string strClosingSql = "";
            string strTransSql = "";
            // The company id is escaped once and reused in every query string.
            string compIdSql = EscapeSqlLiteral(compId);
            // DEF_DT_FORMAT of the company decides how the two dates are passed to the stock
            // functions.
            mSql = "SELECT DEF_DT_FORMAT FROM MST_COMPANY WHERE COMPANY_ID='" + compIdSql.Trim() + "'";
            string dateFormat = objCon.Getstringvalue(mSql);
            // When the format is "1", both dates pass through fnDATEFORMAT first; otherwise they
            // are used as received. Escaping comes after any reformatting, so the SQL receives the
            // escaped result.
            string strFromDt = EscapeSqlLiteral(dateFormat.Trim() == "1" ? fnDATEFORMAT(frmDt) : frmDt);
            string strToDt = EscapeSqlLiteral(dateFormat.Trim() == "1" ? fnDATEFORMAT(toDt) : toDt);
            // Everything from query building to serialization sits in the try. The opening query
            // calls STR_FN_DTSTOCKINFO_B for each store of the company at the from date, then
            // joins product, group, subgroup, major group and unit data. CF is 1 when PROD_UOM
            // equals ZB; otherwise it is the MST_UOM_ALTERNATIVE factor, or 1 when no factor
            // exists. SAVGRATE is multiplied by the factor, while CQTY, CVAL and CAVGRATE are
            // divided by it. Example: a factor of 12 and CQTY 120 give 10. Only the CF column
            // applies the ISNULL fallback to 1.
            try
            {
                //'--RQ: RECEIPT QTY,RTQ:RECEIPT RETURN QTY,SIQ:SURPLUS ISSUEQTY,IQ:ISSUE QTY,ITQ:ISSUE RETURN QTY,SOQ:STK OUT QTY
                //'--RV: RECEIPT VAL,RTV:RECEIPT RETURN VAL,SIV:SURPLUS ISSUE VAL,IV:ISSUE VAL,ITV:ISSUE RETURN VAL,SOV:STK OUT VALUE

                MPSql = " WITH CTE1  AS(SELECT K1.COMPANY_ID,K1.STORE_ID,A.STORE_NM,K1.PROD_ID,K1.SQTY,K1.SVAL,K1.SAVGRATE,K1.CQTY,K1.CVAL,K1.CAVGRATE" +
                       "  FROM  STR_STORE A CROSS APPLY STR_FN_DTSTOCKINFO_B('" + compIdSql.Trim() + "','" + strFromDt + "','0','1',A.STORE_ID,NULL,NULL)  K1 WHERE A.COMPANY_ID='" + compIdSql.Trim() + "'" +
                       " )SELECT CTE1.STORE_ID,  CMP.VAL_DECIM_LIMIT AS COMAPNYDEC,MG.MAJ_GRP_NM, PG.PROD_GR_NM, SG.PROD_SUB_GR_NM, PR.PROD_ID, isnull(PR.PROD_NM1,'')+' ' +isnull(PR.PROD_NM2,'') AS CPRODNM, CTE1.STORE_NM, CTE1.SQTY,  CTE1.SVAL, " +
                       " IIF(ISNULL(UM.SHRT_NM,'')='',UM.UOM_ID,UM.SHRT_NM) AS CUOM,IIF(PR.PROD_UOM=PR.ZB , 1 , (isnull(AU.CONV_FACTOR,1))) CF,  CONVERT(NUMERIC(17,6), CTE1.SAVGRATE * IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR))  SAVGRATE," +
                       "CONVERT(NUMERIC(17,6),CTE1.CQTY\t/IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR)) CQTY,\t CONVERT(NUMERIC(17,6),CTE1.CVAL /IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR)) CVAL\t,\tCONVERT(NUMERIC(17,6),CTE1.CAVGRATE /IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR)) CAVGRATE\t" +
                       ",UM.VAL_DECIM_LIMIT" +
                       "  FROM CTE1 LEFT OUTER JOIN  MST_PROD PR ON PR.COMPANY_ID=CTE1.COMPANY_ID AND PR.PROD_ID=CTE1.PROD_ID " +
                       " LEFT JOIN MST_PROD_GROUP PG ON PG.COMPANY_ID=PR.COMPANY_ID AND PG.PROD_GR_ID=PR.PROD_GR_ID " +
                       " LEFT JOIN MST_PROD_SUBGROUP SG ON SG.COMPANY_ID=PG.COMPANY_ID AND  SG.PROD_GR_ID=PG.PROD_GR_ID AND SG.PROD_SUB_GR_ID=PR.PROD_SUB_GR_ID " +
                       " LEFT JOIN AAMSTM0061 MG ON MG.COMPANY_ID=PG.COMPANY_ID AND MG.MAJ_GRP_ID=PG.MAJ_GRP_ID " +
                       " LEFT OUTER JOIN MST_UOM_ALTERNATIVE AU ON AU.COMPANY_ID=PR.COMPANY_ID AND AU.PROD_ID=PR.PROD_ID AND AU.FROM_UOM_ID=PR.PROD_UOM AND AU.TO_UOM_ID=PR.ZB" +
                       "  LEFT JOIN MST_UOM UM ON UM.UOM_ID=PR.PROD_UOM LEFT JOIN MST_COMPANY CMP on CTE1.COMPANY_ID =CMP.COMPANY_ID " +
                       "left JOIN STR_STORE C ON C.COMPANY_ID=CTE1.COMPANY_ID AND C.STORE_ID=CTE1.STORE_ID  WHERE  CTE1.COMPANY_ID='" + compIdSql.Trim() + "'";

                // Filters are appended to the WHERE of the opening query, and an empty filter is
                // skipped. The product and list filters test joined master columns, so once one of
                // them is set, a stock row with no matching master row is dropped.
                if (prod != "")
                {
                    MPSql = MPSql + " AND PR.PROD_ID='" + prod.Trim() + "'";
                }
                if (prodGrp != "")
                {
                    // prodGrp is already a quoted, comma-joined list, so it drops straight into IN
                    // (...).
                    MPSql = MPSql + " AND  PG.PROD_GR_ID IN (" + prodGrp.Trim() + ")";
                }
                if (prodSubGrp != "")
                {
                    // The subgroup list, split on '-' above, is used the same way.
                    MPSql = MPSql + " AND  SG.PROD_SUB_GR_ID IN (" + prodSubGrp.Trim() + ")";
                }
                if (prodMnGrp != "")
                {
                    MPSql = MPSql + " AND  MG.MAJ_GRP_ID IN (" + prodMnGrp.Trim() + ")";
                }
                // Keeps stores whose COST_GR_ID matches. The value sits inside IN ('...') as one
                // literal, so "A,B" is compared as a single string.
                if (costCentre != "")
                {
                    MPSql = MPSql + " AND CTE1.STORE_ID in (SELECT STORE_ID FROM STR_STORE WHERE COMPANY_ID='" + compIdSql + "' AND COST_GR_ID IN ('" + costCentre + "'))";
                }
                // Keeps stores listed in AASTRM0042 under the given STR_GR_ID.
                if (subGrp != "")
                {
                    MPSql = MPSql + " and CTE1.STORE_ID in (SELECT STORE_ID FROM AASTRM0042 WHERE COMPANY_ID='" + compIdSql + "' AND STR_GR_ID= '" + subGrp + "') ";
                }
                // Restricts opening rows to the quoted ddlStoreCC list built above.
                if (location.Trim() != "")
                {
                    MPSql = MPSql + "AND CTE1.STORE_ID IN (" + location.Trim() + ")";
                }

                // The closing query calls the same stock function at the to date, with different
                // fixed arguments. It is filtered only by store list and product, not by groups or
                // cost centre.
                strClosingSql = "  WITH CTE3  AS(SELECT K1.COMPANY_ID,K1.STORE_ID,A.STORE_NM,K1.PROD_ID,K1.SQTY,K1.SVAL,K1.SAVGRATE,K1.CQTY,K1.CVAL,K1.CAVGRATE" +
                          "  FROM  STR_STORE A CROSS APPLY STR_FN_DTSTOCKINFO_B('" + compIdSql.Trim() + "','" + strToDt + "','999999',1,A.STORE_ID,NULL,NULL)  K1" +
                          "  WHERE \tA.COMPANY_ID='" + compIdSql.Trim() + "'";

                if (location.Trim() != "")
                {
                    strClosingSql = strClosingSql + " AND A.STORE_ID IN (" + location.Trim() + ")";
                }
                if (prod != "")
                {
                    strClosingSql = strClosingSql + " AND K1.PROD_ID='" + prod.Trim() + "'";
                }

                // Closes the CTE and selects every column. These rows are later looked up only by
                // STORE_ID and PROD_ID.
                strClosingSql = strClosingSql + ") SELECT * FROM CTE3";

                // The movement query sums transactions per store and product between the two dates
                // with STR_FN_STRTRNSUM_B. The row loop reads its RQ to SOV columns by name, so
                // renaming them breaks that lookup.
                strTransSql = " WITH CTE2   AS(SELECT K1.COMPANY_ID,K1.STORE_ID,K1.PROD_ID ,K1.RQ,K1.RTQ,K1.SIQ,K1.IQ,K1.ITQ,K1.SOQ," +
                    "  K1.RV\t,K1.RTV\t,K1.SIV\t,K1.IV\t,K1.ITV\t,K1.SOV\tFROM STR_STORE A CROSS APPLY  DBO.STR_FN_STRTRNSUM_B(A.COMPANY_ID,'" + strFromDt + "','" + strToDt + "',A.STORE_ID,NULL,NULL)  K1" +
                    "  WHERE A.COMPANY_ID='" + compIdSql.Trim() + "'";
                // Only the store list narrows the movement query. Product and group filters take
                // effect through the opening rows, because a movement row is used only when an
                // opening row matches it.
                if (location.Trim() != "")
                {
                    strTransSql = strTransSql + " AND A.STORE_ID IN (" + location.Trim() + ")";
                }
                strTransSql = strTransSql + ")SELECT * FROM CTE2 ";
                /////////////////// Clostock for CC2
                if (location1.Trim() != "")
                {

                    // With ddlStoreCC1 set, the opening query is rebuilt for that single store,
                    // and the ddlStoreCC list no longer filters it. The group, cost centre and
                    // product filters are appended again further down. STORE_ID comes second in
                    // this select list, which does not matter because columns are read by name.
                    MPSql = " WITH CTE1  AS(SELECT K1.COMPANY_ID,K1.STORE_ID,A.STORE_NM,K1.PROD_ID,K1.SQTY,K1.SVAL,K1.SAVGRATE" +
                      ",K1.CQTY,K1.CVAL,K1.CAVGRATE" +
                       "  FROM  STR_STORE A CROSS APPLY STR_FN_DTSTOCKINFO_B('" + compIdSql.Trim() + "','" +
                       strFromDt + "','0','1',A.STORE_ID,NULL,NULL)  K1 WHERE A.COMPANY_ID='" + compIdSql.Trim() + "'" +
                       "   AND A.STORE_ID IN ('" + location1.Trim() + "'))" +
                       "  SELECT CMP.VAL_DECIM_LIMIT AS COMAPNYDEC,CTE1.STORE_ID, MG.MAJ_GRP_NM, PG.PROD_GR_NM, SG.PROD_SUB_GR_NM," +
                       " PR.PROD_ID, isnull(PR.PROD_NM1,'')+' ' +isnull(PR.PROD_NM2,'') AS CPRODNM," +
                       " CTE1.STORE_NM,CTE1. SQTY,  CTE1.SVAL, " +
                       " IIF(ISNULL(UM.SHRT_NM,'')='',UM.UOM_ID,UM.SHRT_NM) AS CUOM,IIF(PR.PROD_UOM=PR.ZB , 1 ,(isnull(AU.CONV_FACTOR,1))) CF, CONVERT(NUMERIC(17,6), CTE1.SAVGRATE * IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR))  SAVGRATE," +
                       "CONVERT(NUMERIC(17,6),CTE1.CQTY\t/IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR)) CQTY,\t CONVERT(NUMERIC(17,6),CTE1.CVAL /IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR)) CVAL\t,\t CONVERT(NUMERIC(17,6),CTE1.CAVGRATE /IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR)) CAVGRATE" +
                       ",UM.VAL_DECIM_LIMIT\t" +
                       "  FROM CTE1 LEFT OUTER JOIN  MST_PROD PR ON PR.COMPANY_ID=CTE1.COMPANY_ID AND PR.PROD_ID=CTE1.PROD_ID " +
                       " LEFT JOIN MST_PROD_GROUP PG ON PG.COMPANY_ID=PR.COMPANY_ID AND PG.PROD_GR_ID=PR.PROD_GR_ID " +
                       " LEFT JOIN MST_PROD_SUBGROUP SG ON SG.COMPANY_ID=PG.COMPANY_ID AND  SG.PROD_GR_ID=PG.PROD_GR_ID AND SG.PROD_SUB_GR_ID=PR.PROD_SUB_GR_ID " +
                       " LEFT JOIN AAMSTM0061 MG ON MG.COMPANY_ID=PG.COMPANY_ID AND MG.MAJ_GRP_ID=PG.MAJ_GRP_ID " +
                        " LEFT OUTER JOIN MST_UOM_ALTERNATIVE AU ON AU.COMPANY_ID=PR.COMPANY_ID AND AU.PROD_ID=PR.PROD_ID AND AU.FROM_UOM_ID=PR.PROD_UOM AND AU.TO_UOM_ID=PR.ZB" +
                       "  LEFT JOIN MST_UOM UM ON UM.UOM_ID=PR.PROD_UOM LEFT JOIN MST_COMPANY CMP on CTE1.COMPANY_ID =CMP.COMPANY_ID " +
                       " left JOIN STR_STORE C ON C.COMPANY_ID=CTE1.COMPANY_ID AND C.STORE_ID=CTE1.STORE_ID WHERE  CTE1.COMPANY_ID='" + compIdSql.Trim() + "' ";
                    // Closing query for the single store. The product filter is appended below,
                    // before the CTE is closed.
                    strClosingSql = " WITH CTE3  AS(SELECT K1.COMPANY_ID,K1.STORE_ID,A.STORE_NM,K1.PROD_ID,K1.SQTY,K1.SVAL,K1.SAVGRATE,K1.CQTY,K1.CVAL,K1.CAVGRATE" +
                     "  FROM  STR_STORE A CROSS APPLY STR_FN_DTSTOCKINFO_B('" + compIdSql.Trim() + "','" + strToDt + "','999999',1,A.STORE_ID,NULL,NULL)  K1" +
                     "  WHERE \tA.COMPANY_ID='" + compIdSql.Trim() + "'";

                    if (location1.Trim() != "")
                    {
                        strClosingSql = strClosingSql + " AND A.STORE_ID IN ('" + location1.Trim() + "')";
                    }

                    // Movement query for the single store. Its CTE is closed only at the end of
                    // this block, after the opening-query filters.
                    strTransSql = " WITH CTE2   AS(SELECT K1.COMPANY_ID,K1.STORE_ID,K1.PROD_ID ,K1.RQ,K1.RTQ,K1.SIQ,K1.IQ,K1.ITQ,K1.SOQ," +
                        "  K1.RV\t,K1.RTV\t,K1.SIV\t,K1.IV\t,K1.ITV\t,K1.SOV\tFROM STR_STORE A CROSS APPLY  DBO.STR_FN_STRTRNSUM_B(A.COMPANY_ID,'" + strFromDt + "','" + strToDt + "',A.STORE_ID,NULL,NULL)  K1" +
                        "  WHERE \tA.COMPANY_ID='" + compIdSql.Trim() + "' ";

                    if (location1.Trim() != "")
                    {
                        strTransSql = strTransSql + " AND A.STORE_ID IN ('" + location1.Trim() + "')";
                    }
                    // The product condition must be added before ") SELECT * FROM CTE3" is
                    // appended, since text after that would fall outside the CTE.
                    if (prod != "")
                    {
                        strClosingSql = strClosingSql + " AND K1.PROD_ID='" + prod.Trim() + "'";
                    }


                    strClosingSql = strClosingSql + " )SELECT * FROM CTE3";

                    // The same list filters as the ddlStoreCC query, now applied to the
                    // single-store opening query.
                    if (prodGrp != "")
                    {
                        MPSql = MPSql + " AND  PG.PROD_GR_ID IN (" + prodGrp.Trim() + ")";
                    }
                    if (prodSubGrp != "")
                    {
                        MPSql = MPSql + " AND  SG.PROD_SUB_GR_ID IN (" + prodSubGrp.Trim() + ")";
                    }
                    if (prodMnGrp != "")
                    {
                        MPSql = MPSql + " AND  MG.MAJ_GRP_ID IN (" + prodMnGrp.Trim() + ")";
                    }
                    if (costCentre != "")
                    {
                        MPSql = MPSql + " AND CTE1.STORE_ID in (SELECT STORE_ID FROM STR_STORE WHERE COMPANY_ID='" + compIdSql + "' AND COST_GR_ID IN ('" + costCentre + "'))";
                    }
                    if (subGrp != "")
                    {
                        MPSql = MPSql + " and CTE1.STORE_ID in (SELECT STORE_ID FROM AASTRM0042 WHERE COMPANY_ID='" + compIdSql + "' AND STR_GR_ID= '" + subGrp + "') ";
                    }
                    // Here the product filter comes after the group filters. The WHERE means the
                    // same because all terms are joined with AND.
                    if (prod != "")
                    {
                        MPSql = MPSql + " and pr.PROD_ID='" + prod.Trim() + "'";
                    }
                    // Closes the single-store movement CTE, the same way the ddlStoreCC movement
                    // query ends.
                    strTransSql = strTransSql + " )SELECT * FROM CTE2";
                }
                ///////////////////
                if (stockType == "3")
                {
                    // Group by "3": with a store list, rows are ordered by product name, group and
                    // store; without one, by group name and then product id. The test reads
                    // ddlStoreCC even when ddlStoreCC1 rebuilt the query.
                    if (location.Trim() != "")
                    {
                        MPSql += " ORDER BY CPRODNM,PG.PROD_GR_NM,CTE1.STORE_NM,PR.PROD_ID";
                    }
                    else
                    {
                        MPSql = MPSql + " order by PG.PROD_GR_NM,PR.PROD_ID";
                    }
                }
                // Group by "4" orders by group and subgroup first, then by name when ddlSortBy is
                // "2" or by id when it is "1". Any other sort value orders by store and name.
                if (stockType == "4")
                {
                    if (sortBy == "2")
                    {
                        MPSql += " ORDER BY PG.PROD_GR_NM,SG.PROD_SUB_GR_NM,CPRODNM,CTE1.STORE_NM";
                    }
                    else if (sortBy == "1")
                    {
                        MPSql += " ORDER BY PG.PROD_GR_NM,SG.PROD_SUB_GR_NM, PR.PROD_ID,CTE1.STORE_NM";
                    }
                    else
                    {
                        MPSql += " ORDER BY  CTE1.STORE_NM,CPRODNM";

                    }

                }
                // Group by "1" orders by store, then by product name for sort "2" or by id
                // otherwise.
                if (stockType == "1")
                {
                    if (sortBy == "2")
                    {
                        MPSql += " ORDER BY CTE1.STORE_NM,CPRODNM";
                    }
                    else
                    {
                        MPSql += "ORDER BY CTE1.STORE_NM,PR.PROD_ID";
                    }

                }
                // Group by "2" is the only ordering here that starts with MAJ_GRP_NM. The loop
                // below emits a subtotal whenever MAJ_GRP_NM differs from the previous row, so
                // this is the only ordering that guarantees one subtotal per major group.
                if (stockType == "2")
                {
                    if (sortBy == "2")
                    {
                        MPSql += " ORDER BY MG.MAJ_GRP_NM,CPRODNM,CTE1.STORE_NM";
                    }
                    else
                    {
                        MPSql += " ORDER BY MG.MAJ_GRP_NM,PR.PROD_ID,CTE1.STORE_NM";

                    }
                }

                // The three result sets are loaded into memory before any output row is built.
                DataTable dtLedger = objCon.GetDatatable(MPSql);
                DataTable dtDtl = objCon.GetDatatable(strTransSql);
                // Closing rows are used only to test whether a store and product have closing
                // stock.
                DataTable dtPrvDtl = objCon.GetDatatable(strClosingSql);
                // Clone copies the opening query's columns without its rows, so output rows accept
                // the same column names. The extra columns are added only when there is at least
                // one opening row.
                DataTable dt = dtLedger.Clone();
                // Holds the major group name of the previous row. Because it starts at "", a first
                // row with an empty major group name does not count as a group change.
                string prvSubGroup = "";
                // Keeps the company decimal limit from the latest row so that total rows can carry
                // it.
                int CurrDec = 0;

                // Per-row movement figures. They are reset before each row is read, so a row
                // without movement data contributes zeros.
                double receivedQty = 0.0;
                double receivedRetQty = 0.0;
                double surpPlusIssQty = 0.0;
                double issueQty = 0.0;
                double issueRetQty = 0.0;
                double stockOutQty = 0.0;
                double recpVal = 0.0;
                double recpRetVal = 0.0;
                double surpIssueVal = 0.0;
                double issueVal = 0.0;
                double issueRetVal = 0.0;
                double stockOutVal = 0.0;
                // Net receipt and net issue values of the current row. Both also feed C_VAL.
                double tempRcptVal = 0.0;
                double tempIssVal = 0.0;
                // Closing value of the current row. It also feeds the keep-or-drop sum for rows
                // within a group.
                double C_Val = 0.0;

                // tempValue is set to zero after each addition, so a blank cell adds 0 instead of
                // the previous cell's value.
                double tempValue = 0.0;
                // Accumulators shared by the group subtotal, the last-group subtotal and the grand
                // total. Each pass resets them before summing.
                double sumSval = 0.0;
                double sumCVal = 0.0;
                double sumRv = 0.0;
                double sumRtv = 0.0;
                double sumSiv = 0.0;
                double sumIv = 0.0;
                double sumSov = 0.0;
                double sumItv = 0.0;
                double sumTotRecp = 0.0;
                double sumTotal = 0.0;

                // With no opening rows nothing below runs, and dt, still without rows, serializes
                // to an empty JSON array.
                if (dtLedger.Rows.Count > 0)
                {
                    // CLR marks total rows. The other added columns are given no type, so
                    // DataTable makes them strings, and doubles stored in them are kept as text.
                    dt.Columns.Add("CLR", typeof(string));
                    dt.Columns.Add("RQ"); dt.Columns.Add("RTQ"); dt.Columns.Add("SIQ"); dt.Columns.Add("IQ");
                    dt.Columns.Add("ITQ"); dt.Columns.Add("SOQ"); dt.Columns.Add("RV"); dt.Columns.Add("RTV"); dt.Columns.Add("SIV");
                    dt.Columns.Add("IV"); dt.Columns.Add("ITV"); dt.Columns.Add("SOV"); dt.Columns.Add("C_QTY"); dt.Columns.Add("C_VAL");
                    dt.Columns.Add("TOTAL_RECP_QTY"); dt.Columns.Add("TOTALISSUED"); dt.Columns.Add("TOTALRECEIPTS"); dt.Columns.Add("TOTAL");
                    // Walks the opening rows in query order. Each becomes the detail row dr1, and
                    // a change of MAJ_GRP_NM first emits a subtotal for the previous group.
                    for (int i = 0; i <= dtLedger.Rows.Count - 1; i++)
                    {
                        string magrp = dtLedger.Rows[i]["MAJ_GRP_NM"].ToString().Trim();
                        dr1 = dt.NewRow();
                        dr1["MAJ_GRP_NM"] = dtLedger.Rows[i]["MAJ_GRP_NM"].ToString().Trim();
                        dr1["PROD_GR_NM"] = dtLedger.Rows[i]["PROD_GR_NM"].ToString().Trim();
                        dr1["PROD_SUB_GR_NM"] = dtLedger.Rows[i]["PROD_SUB_GR_NM"].ToString().Trim();
                        dr1["PROD_ID"] = dtLedger.Rows[i]["PROD_ID"].ToString().Trim();
                        dr1["CPRODNM"] = dtLedger.Rows[i]["CPRODNM"].ToString().Trim();
                        // A blank SQTY becomes 0. SVAL has no such fallback and is converted
                        // directly from its string form.
                        double dOpnQty = Convert.ToDouble(dtLedger.Rows[i]["SQTY"].ToString().Trim() != "" ? dtLedger.Rows[i]["SQTY"] : 0);
                        double dOpnVal = Convert.ToDouble(dtLedger.Rows[i]["SVAL"].ToString());
                        dr1["CF"] = dtLedger.Rows[i]["CF"];
                        dr1["STORE_ID"] = dtLedger.Rows[i]["STORE_ID"].ToString().Trim();
                        dr1["STORE_NM"] = dtLedger.Rows[i]["STORE_NM"].ToString().Trim();
                        dr1["CUOM"] = dtLedger.Rows[i]["CUOM"].ToString().Trim();
                        dr1["SAVGRATE"] = dtLedger.Rows[i]["SAVGRATE"];
                        dr1["VAL_DECIM_LIMIT"] = dtLedger.Rows[i]["VAL_DECIM_LIMIT"];
                        // COMAPNYDEC comes from the single company every row is filtered to, so it
                        // is the same on all rows.
                        CurrDec = Convert.ToInt32(dtLedger.Rows[i]["COMAPNYDEC"]);
                        dr1["COMAPNYDEC"] = CurrDec;
                        // dCF is the CF column: 1 when the product unit equals ZB, otherwise the
                        // alternative unit factor.
                        double dCF = Convert.ToDouble(dtLedger.Rows[i]["CF"].ToString());

                        // The SQL does not convert SQTY, so it is divided here: with CF 12, an
                        // opening 120 becomes 10. SVAL is kept as it is, because values do not
                        // change with the unit.
                        dOpnQty = dOpnQty / dCF;
                        dr1["SQTY"] = dOpnQty;
                        dr1["SVAL"] = dOpnVal;
                        // Finds the movement row for the same store and product through a
                        // DataTable filter expression. The IDs are quoted, so they are compared as
                        // strings.
                        DataRow[] drOpData = dtDtl.Select(" STORE_ID = '" + dtLedger.Rows[i]["STORE_ID"].ToString().Trim() + "' and PROD_ID ='" + dtLedger.Rows[i]["PROD_ID"].ToString().Trim() + "'");
                        // The closing row is only tested for presence below; none of its columns
                        // are read.
                        DataRow[] drProdValue = dtPrvDtl.Select(" STORE_ID = '" + dtLedger.Rows[i]["STORE_ID"].ToString().Trim() + "' and PROD_ID ='" + dtLedger.Rows[i]["PROD_ID"].ToString().Trim() + "'");


                        receivedQty = 0; receivedRetQty = 0; surpPlusIssQty = 0; recpVal = 0;
                        issueQty = 0; issueRetQty = 0; stockOutQty = 0; issueVal = 0; issueRetVal = 0; stockOutVal = 0; recpRetVal = 0;
                        surpIssueVal = 0; tempRcptVal = 0; tempIssVal = 0; C_Val = 0;
                        // rCnt stays 0, so only the first matching movement row is used if several
                        // exist.
                        int rCnt = 0;
                        if (drOpData.Count() > 0)
                        {
                            // Each field treats a blank cell as 0. Quantities are divided by dCF
                            // like the opening quantity; values are not.
                            receivedQty = Convert.ToDouble(drOpData[rCnt]["RQ"].ToString().Trim() != "" ? drOpData[rCnt]["RQ"] : 0) / dCF;
                            receivedRetQty = Convert.ToDouble(drOpData[rCnt]["RTQ"].ToString().Trim() != "" ? drOpData[rCnt]["RTQ"] : 0) / dCF;
                            surpPlusIssQty = Convert.ToDouble(drOpData[rCnt]["SIQ"].ToString().Trim() != "" ? drOpData[rCnt]["SIQ"] : 0) / dCF;
                            issueQty = Convert.ToDouble(drOpData[rCnt]["IQ"].ToString().Trim() != "" ? drOpData[rCnt]["IQ"] : 0) / dCF;
                            issueRetQty = Convert.ToDouble(drOpData[rCnt]["ITQ"].ToString().Trim() != "" ? drOpData[rCnt]["ITQ"] : 0) / dCF;
                            recpVal = Convert.ToDouble(drOpData[rCnt]["RV"].ToString().Trim() != "" ? drOpData[rCnt]["RV"] : 0);
                            recpRetVal = Convert.ToDouble(drOpData[rCnt]["RTV"].ToString().Trim() != "" ? drOpData[rCnt]["RTV"] : 0);
                            surpIssueVal = Convert.ToDouble(drOpData[rCnt]["SIV"].ToString().Trim() != "" ? drOpData[rCnt]["SIV"] : 0);
                            issueVal = Convert.ToDouble(drOpData[rCnt]["IV"].ToString().Trim() != "" ? drOpData[rCnt]["IV"] : 0);
                            issueRetVal = Convert.ToDouble(drOpData[rCnt]["ITV"].ToString().Trim() != "" ? drOpData[rCnt]["ITV"] : 0);
                            stockOutVal = Convert.ToDouble(drOpData[rCnt]["SOV"].ToString().Trim() != "" ? drOpData[rCnt]["SOV"] : 0);
                            stockOutQty = Convert.ToDouble(drOpData[rCnt]["SOQ"].ToString().Trim() != "" ? drOpData[rCnt]["SOQ"] : 0) / dCF;

                            // A figure is written only when it is nonzero, so zero movement shows
                            // as a blank cell rather than 0.
                            if (receivedQty != 0) { dr1["RQ"] = receivedQty; }
                            if (receivedRetQty != 0) { dr1["RTQ"] = receivedRetQty; }
                            if (surpPlusIssQty != 0) { dr1["SIQ"] = surpPlusIssQty; }
                            // Net receipt quantity is received minus returned plus surplus issue:
                            // 10 - 2 + 1 = 9.
                            double tempRcptQty = receivedQty - receivedRetQty + surpPlusIssQty;
                            dr1["TOTAL_RECP_QTY"] = tempRcptQty;
                            if (issueQty != 0) { dr1["IQ"] = issueQty; }
                            if (issueRetQty != 0) { dr1["ITQ"] = issueRetQty; }
                            if (stockOutQty != 0) { dr1["SOQ"] = stockOutQty; }
                            // Net issue quantity is issued minus issue returns plus stock out: 6 -
                            // 1 + 0 = 5.
                            double tempIssQty = issueQty - issueRetQty + stockOutQty;
                            dr1["TOTALISSUED"] = tempIssQty;
                            if (recpVal != 0) { dr1["RV"] = recpVal; }
                            if (recpRetVal != 0) { dr1["RTV"] = recpRetVal; }
                            if (surpIssueVal != 0) { dr1["SIV"] = surpIssueVal; }
                            // The same nets on values: RV 500, RTV 50 and SIV 20 give
                            // TOTALRECEIPTS 470.
                            tempRcptVal = recpVal - recpRetVal + surpIssueVal;
                            dr1["TOTALRECEIPTS"] = tempRcptVal;
                            if (issueVal != 0) { dr1["IV"] = issueVal; }
                            if (issueRetVal != 0) { dr1["ITV"] = issueRetVal; }
                            if (stockOutVal != 0) { dr1["SOV"] = stockOutVal; }
                            // TOTAL holds the net issue value, which the subtotal and grand total
                            // later sum as issues.
                            tempIssVal = issueVal - issueRetVal + stockOutVal;
                            dr1["TOTAL"] = tempIssVal;
                        }
                        // When a closing row exists, C_VAL is opening value plus net receipts
                        // minus net issues: 1000 + 470 - 300 = 1170. Without movement data it
                        // equals the opening value. Without a closing row it stays blank.
                        if (drProdValue.Count() > 0)
                        {
                            C_Val = dOpnVal + tempRcptVal - tempIssVal;
                            dr1["C_VAL"] = C_Val;
                        }
                        // A differing major group name starts a new group. The first row always
                        // does so unless its major group name is empty.
                        if (prvSubGroup != magrp)
                        {
                            // The first row has no previous group to total. It is added here only
                            // with nonzero opening quantity and value, but the detached check
                            // below adds it in any case.
                            if (i == 0)
                            {
                                if (dOpnQty != 0 && dOpnVal != 0)
                                {
                                    dt.Rows.Add(dr1);
                                }
                            }
                            else
                            {
                                // Collects the rows already added for the previous group. Total
                                // rows leave MAJ_GRP_NM unset, so they never match this filter.
                                DataView dv = new DataView(dt);
                                dv.RowFilter = "MAJ_GRP_NM='" + prvSubGroup.Trim() + "'";
                                DataTable dtGroupRows = dv.ToTable();

                                // Resets the accumulators. Each loop below sums one value column
                                // over the previous group's rows.
                                sumSval = 0.00;
                                sumCVal = 0.00;
                                sumRv = 0.00;
                                sumRtv = 0.00;
                                sumSiv = 0.00;
                                sumIv = 0.00;
                                sumSov = 0.00;
                                sumItv = 0.00;
                                sumTotRecp = 0.00;
                                sumTotal = 0.00;

                                for (int i1 = 0; i1 < dtGroupRows.Rows.Count; i1++)
                                {
                                    // Unset cells are DBNull, whose ToString is empty, so they add
                                    // 0. Filled cells are converted back from the stored string.
                                    if (!string.IsNullOrEmpty(dtGroupRows.Rows[i1]["C_VAL"].ToString()))
                                        tempValue = Convert.ToDouble(dtGroupRows.Rows[i1]["C_VAL"].ToString());
                                    sumCVal = sumCVal + tempValue;
                                    tempValue = 0.00;
                                }

                                for (int i1 = 0; i1 < dtGroupRows.Rows.Count; i1++)
                                {
                                    if (!string.IsNullOrEmpty(dtGroupRows.Rows[i1]["SVAL"].ToString()))
                                        tempValue = Convert.ToDouble(dtGroupRows.Rows[i1]["SVAL"].ToString());
                                    sumSval = sumSval + tempValue;
                                    tempValue = 0.00;
                                }

                                for (int i1 = 0; i1 < dtGroupRows.Rows.Count; i1++)
                                {
                                    if (!string.IsNullOrEmpty(dtGroupRows.Rows[i1]["RV"].ToString()))
                                        tempValue = Convert.ToDouble(dtGroupRows.Rows[i1]["RV"].ToString());
                                    sumRv = sumRv + tempValue;
                                    tempValue = 0.00;
                                }

                                for (int i1 = 0; i1 < dtGroupRows.Rows.Count; i1++)
                                {
                                    if (!string.IsNullOrEmpty(dtGroupRows.Rows[i1]["RTV"].ToString()))
                                        tempValue = Convert.ToDouble(dtGroupRows.Rows[i1]["RTV"].ToString());
                                    sumRtv = sumRtv + tempValue;
                                    tempValue = 0.00;
                                }

                                for (int i1 = 0; i1 < dtGroupRows.Rows.Count; i1++)
                                {
                                    if (!string.IsNullOrEmpty(dtGroupRows.Rows[i1]["SIV"].ToString()))
                                        tempValue = Convert.ToDouble(dtGroupRows.Rows[i1]["SIV"].ToString());
                                    sumSiv = sumSiv + tempValue;
                                    tempValue = 0.00;
                                }

                                for (int i1 = 0; i1 < dtGroupRows.Rows.Count; i1++)
                                {
                                    if (!string.IsNullOrEmpty(dtGroupRows.Rows[i1]["IV"].ToString()))
                                        tempValue = Convert.ToDouble(dtGroupRows.Rows[i1]["IV"].ToString());
                                    sumIv = sumIv + tempValue;
                                    tempValue = 0.00;
                                }

                                for (int i1 = 0; i1 < dtGroupRows.Rows.Count; i1++)
                                {
                                    if (!string.IsNullOrEmpty(dtGroupRows.Rows[i1]["SOV"].ToString()))
                                        tempValue = Convert.ToDouble(dtGroupRows.Rows[i1]["SOV"].ToString());
                                    sumSov = sumSov + tempValue;
                                    tempValue = 0.00;
                                }

                                for (int i1 = 0; i1 < dtGroupRows.Rows.Count; i1++)
                                {
                                    if (!string.IsNullOrEmpty(dtGroupRows.Rows[i1]["ITV"].ToString()))
                                        tempValue = Convert.ToDouble(dtGroupRows.Rows[i1]["ITV"].ToString());
                                    sumItv = sumItv + tempValue;
                                    tempValue = 0.00;
                                }

                                for (int i1 = 0; i1 < dtGroupRows.Rows.Count; i1++)
                                {
                                    if (!string.IsNullOrEmpty(dtGroupRows.Rows[i1]["TOTALRECEIPTS"].ToString()))
                                        tempValue = Convert.ToDouble(dtGroupRows.Rows[i1]["TOTALRECEIPTS"].ToString());
                                    sumTotRecp = sumTotRecp + tempValue;
                                    tempValue = 0.00;
                                }

                                for (int i1 = 0; i1 < dtGroupRows.Rows.Count; i1++)
                                {
                                    if (!string.IsNullOrEmpty(dtGroupRows.Rows[i1]["TOTAL"].ToString()))
                                        tempValue = Convert.ToDouble(dtGroupRows.Rows[i1]["TOTAL"].ToString());
                                    sumTotal = sumTotal + tempValue;
                                    tempValue = 0.00;
                                }

                                // The subtotal row: CPRODNM and C_QTY read "Total", CLR carries
                                // the marker the grand total filters on, and the summed value
                                // columns are filled. Quantities are not totalled.
                                DataRow drCls = dt.NewRow();
                                drCls["CPRODNM"] = "Total";
                                drCls["CLR"] = "0000000000001";
                                drCls["C_QTY"] = "Total";
                                drCls["COMAPNYDEC"] = CurrDec;
                                drCls["C_VAL"] = sumCVal;
                                drCls["SVAL"] = sumSval;
                                drCls["TOTAL"] = sumTotal;
                                drCls["TOTALRECEIPTS"] = sumTotRecp;
                                drCls["RV"] = sumRv;
                                drCls["RTV"] = sumRtv;
                                drCls["SIV"] = sumSiv;
                                drCls["IV"] = sumIv;
                                drCls["SOV"] = sumSov;
                                drCls["ITV"] = sumItv;

                                // Only when TotalAmount resolved to "2" does CUOM carry the label
                                // as well.
                                if (unit == "2")
                                    drCls["CUOM"] = "Total";
                                // The subtotal is added before dr1, so it follows the last row of
                                // its group and comes before the first row of the next group.
                                dt.Rows.Add(drCls);

                                // Writes dr1's movement columns again from the same counters. For
                                // a row without movement data, this sets the four net totals to 0
                                // where they would otherwise stay blank.
                                if (receivedQty != 0) { dr1["RQ"] = receivedQty; }
                                if (receivedRetQty != 0) { dr1["RTQ"] = receivedRetQty; }
                                if (surpPlusIssQty != 0) { dr1["SIQ"] = surpPlusIssQty; }
                                dr1["TOTAL_RECP_QTY"] = receivedQty - receivedRetQty + surpPlusIssQty;
                                if (issueQty != 0) { dr1["IQ"] = issueQty; }
                                if (issueRetQty != 0) { dr1["ITQ"] = issueRetQty; }
                                if (stockOutQty != 0) { dr1["SOQ"] = stockOutQty; }
                                dr1["TOTALISSUED"] = issueQty - issueRetQty + stockOutQty;
                                if (recpVal != 0) { dr1["RV"] = recpVal; }
                                if (recpRetVal != 0) { dr1["RTV"] = recpRetVal; }
                                if (surpIssueVal != 0) { dr1["SIV"] = surpIssueVal; }
                                tempRcptVal = recpVal - recpRetVal + surpIssueVal;
                                dr1["TOTALRECEIPTS"] = tempRcptVal;
                                if (issueVal != 0) { dr1["IV"] = issueVal; }
                                if (issueRetVal != 0) { dr1["ITV"] = issueRetVal; }
                                if (stockOutVal != 0) { dr1["SOV"] = stockOutVal; }
                                tempIssVal = issueVal - issueRetVal + stockOutVal;
                                dr1["TOTAL"] = tempIssVal;

                            }

                            // Counters are also cleared here at a group change, as at the start
                            // of each row.
                            receivedQty = 0; receivedRetQty = 0; surpPlusIssQty = 0; recpVal = 0;
                            issueQty = 0; issueRetQty = 0; stockOutQty = 0; issueVal = 0; issueRetVal = 0; stockOutVal = 0; recpRetVal = 0;
                            surpIssueVal = 0; tempRcptVal = 0; tempIssVal = 0; C_Val = 0;
                            // The detached check adds dr1 exactly once, whether or not an earlier
                            // branch already added it. A row that starts a group is kept even when
                            // all its figures are zero.
                            if (dr1.RowState == DataRowState.Detached)
                                dt.Rows.Add(dr1);
                        }
                        else
                        {
                            // Within a group, a row is kept only when the sum of its opening,
                            // movement and closing figures is nonzero, so terms that cancel
                            // exactly also drop the row. At this point the counters still hold
                            // this row's movement figures.
                            double rowTotal = dOpnVal + dOpnQty + receivedRetQty + surpPlusIssQty + issueQty + issueRetQty + stockOutQty + recpVal + recpRetVal + surpIssueVal + tempRcptVal + issueVal + issueRetVal + stockOutVal + tempIssVal + receivedQty + C_Val;
                            if (rowTotal != 0)
                                dt.Rows.Add(dr1);
                        }
                        // Stored for the comparison on the next row; magrp is already trimmed.
                        prvSubGroup = magrp.Trim();
                    }

                    // After the loop the last group still needs its subtotal, built the same way
                    // as the subtotal inside the loop.
                    DataRow dr = dt.NewRow();
                    DataView dv1 = new DataView(dt);

                    // Selects the detail rows of the last major group. Total rows have no
                    // MAJ_GRP_NM and are excluded.
                    dv1.RowFilter = "MAJ_GRP_NM='" + prvSubGroup.Trim() + "'";
                    DataTable dtLastGroupRows = dv1.ToTable();

                    // Accumulators are reset before summing the last group.
                    sumSval = 0.00;
                    sumCVal = 0.00;
                    sumRv = 0.00;
                    sumRtv = 0.00;
                    sumSiv = 0.00;
                    sumIv = 0.00;
                    sumSov = 0.00;
                    sumItv = 0.00;
                    sumTotRecp = 0.00;
                    sumTotal = 0.00;

                    // Same column sums as inside the loop, in a different order; the order does
                    // not affect the results.
                    for (int i1 = 0; i1 < dtLastGroupRows.Rows.Count; i1++)
                    {
                        if (!string.IsNullOrEmpty(dtLastGroupRows.Rows[i1]["SVAL"].ToString()))
                            tempValue = Convert.ToDouble(dtLastGroupRows.Rows[i1]["SVAL"].ToString());
                        sumSval = sumSval + tempValue;
                        tempValue = 0.00;
                    }

                    for (int i1 = 0; i1 < dtLastGroupRows.Rows.Count; i1++)
                    {
                        if (!string.IsNullOrEmpty(dtLastGroupRows.Rows[i1]["C_VAL"].ToString()))
                            tempValue = Convert.ToDouble(dtLastGroupRows.Rows[i1]["C_VAL"].ToString());
                        sumCVal = sumCVal + tempValue;
                        tempValue = 0.00;
                    }

                    for (int i1 = 0; i1 < dtLastGroupRows.Rows.Count; i1++)
                    {
                        if (!string.IsNullOrEmpty(dtLastGroupRows.Rows[i1]["RTV"].ToString()))
                            tempValue = Convert.ToDouble(dtLastGroupRows.Rows[i1]["RTV"].ToString());
                        sumRtv = sumRtv + tempValue;
                        tempValue = 0.00;
                    }

                    for (int i1 = 0; i1 < dtLastGroupRows.Rows.Count; i1++)
                    {
                        if (!string.IsNullOrEmpty(dtLastGroupRows.Rows[i1]["RV"].ToString()))
                            tempValue = Convert.ToDouble(dtLastGroupRows.Rows[i1]["RV"].ToString());
                        sumRv = sumRv + tempValue;
                        tempValue = 0.00;
                    }

                    for (int i1 = 0; i1 < dtLastGroupRows.Rows.Count; i1++)
                    {
                        if (!string.IsNullOrEmpty(dtLastGroupRows.Rows[i1]["SIV"].ToString()))
                            tempValue = Convert.ToDouble(dtLastGroupRows.Rows[i1]["SIV"].ToString());
                        sumSiv = sumSiv + tempValue;
                        tempValue = 0.00;
                    }

                    for (int i1 = 0; i1 < dtLastGroupRows.Rows.Count; i1++)
                    {
                        if (!string.IsNullOrEmpty(dtLastGroupRows.Rows[i1]["TOTALRECEIPTS"].ToString()))
                            tempValue = Convert.ToDouble(dtLastGroupRows.Rows[i1]["TOTALRECEIPTS"].ToString());
                        sumTotRecp = sumTotRecp + tempValue;
                        tempValue = 0.00;
                    }

                    for (int i1 = 0; i1 < dtLastGroupRows.Rows.Count; i1++)
                    {
                        if (!string.IsNullOrEmpty(dtLastGroupRows.Rows[i1]["IV"].ToString()))
                            tempValue = Convert.ToDouble(dtLastGroupRows.Rows[i1]["IV"].ToString());
                        sumIv = sumIv + tempValue;
                        tempValue = 0.00;
                    }

                    for (int i1 = 0; i1 < dtLastGroupRows.Rows.Count; i1++)
                    {
                        if (!string.IsNullOrEmpty(dtLastGroupRows.Rows[i1]["SOV"].ToString()))
                            tempValue = Convert.ToDouble(dtLastGroupRows.Rows[i1]["SOV"].ToString());
                        sumSov = sumSov + tempValue;
                        tempValue = 0.00;
                    }

                    for (int i1 = 0; i1 < dtLastGroupRows.Rows.Count; i1++)
                    {
                        if (!string.IsNullOrEmpty(dtLastGroupRows.Rows[i1]["TOTAL"].ToString()))
                            tempValue = Convert.ToDouble(dtLastGroupRows.Rows[i1]["TOTAL"].ToString());
                        sumTotal = sumTotal + tempValue;
                        tempValue = 0.00;
                    }

                    for (int i1 = 0; i1 < dtLastGroupRows.Rows.Count; i1++)
                    {
                        if (!string.IsNullOrEmpty(dtLastGroupRows.Rows[i1]["ITV"].ToString()))
                            tempValue = Convert.ToDouble(dtLastGroupRows.Rows[i1]["ITV"].ToString());
                        sumItv = sumItv + tempValue;
                        tempValue = 0.00;
                    }

                    // Unlike the subtotal inside the loop, this row leaves C_QTY blank.
                    dr["CPRODNM"] = "Total";
                    dr["SVAL"] = sumSval;
                    dr["TOTAL"] = sumTotal;
                    dr["COMAPNYDEC"] = CurrDec;
                    dr["SOV"] = sumSov;
                    dr["IV"] = sumIv;
                    dr["SIV"] = sumSiv;
                    dr["ITV"] = sumItv;
                    dr["RV"] = sumRv;
                    dr["RTV"] = sumRtv;
                    dr["TOTALRECEIPTS"] = sumTotRecp;
                    dr["C_VAL"] = sumCVal;
                    // The marker makes this row part of the grand total below.
                    dr["CLR"] = "0000000000001";
                    if (unit == "2")
                        dr["CUOM"] = "Total";
                    dt.Rows.Add(dr);

                    // The grand total sums only rows carrying the CLR marker, that is, every
                    // subtotal row including the one just added. Detail rows are therefore counted
                    // once, through their subtotals.
                    DataRow dr2 = dt.NewRow();
                    string str2 = "0000000000001";
                    DataView dv2 = new DataView(dt);
                    dv2.RowFilter = "CLR='" + str2.Trim() + "'";
                    DataTable dtLastOpnBalTbl = dv2.ToTable();

                    // sumCVal is not reset here, because the grand total's C_VAL is derived rather
                    // than summed.
                    sumSval = 0.00;
                    sumRv = 0.00;
                    sumRtv = 0.00;
                    sumSiv = 0.00;
                    sumIv = 0.00;
                    sumSov = 0.00;
                    sumItv = 0.00;
                    sumTotRecp = 0.00;
                    sumTotal = 0.00;

                    // Sums the opening value over the subtotal rows only.
                    for (int i1 = 0; i1 < dtLastOpnBalTbl.Rows.Count; i1++)
                    {
                        if (!string.IsNullOrEmpty(dtLastOpnBalTbl.Rows[i1]["SVAL"].ToString()))
                            tempValue = Convert.ToDouble(dtLastOpnBalTbl.Rows[i1]["SVAL"].ToString());
                        sumSval = sumSval + tempValue;
                        tempValue = 0.00;
                    }

                    for (int i1 = 0; i1 < dtLastOpnBalTbl.Rows.Count; i1++)
                    {
                        if (!string.IsNullOrEmpty(dtLastOpnBalTbl.Rows[i1]["RTV"].ToString()))
                            tempValue = Convert.ToDouble(dtLastOpnBalTbl.Rows[i1]["RTV"].ToString());
                        sumRtv = sumRtv + tempValue;
                        tempValue = 0.00;
                    }

                    for (int i1 = 0; i1 < dtLastOpnBalTbl.Rows.Count; i1++)
                    {
                        if (!string.IsNullOrEmpty(dtLastOpnBalTbl.Rows[i1]["RV"].ToString()))
                            tempValue = Convert.ToDouble(dtLastOpnBalTbl.Rows[i1]["RV"].ToString());
                        sumRv = sumRv + tempValue;
                        tempValue = 0.00;
                    }

                    for (int i1 = 0; i1 < dtLastOpnBalTbl.Rows.Count; i1++)
                    {
                        if (!string.IsNullOrEmpty(dtLastOpnBalTbl.Rows[i1]["SIV"].ToString()))
                            tempValue = Convert.ToDouble(dtLastOpnBalTbl.Rows[i1]["SIV"].ToString());
                        sumSiv = sumSiv + tempValue;
                        tempValue = 0.00;
                    }

                    for (int i1 = 0; i1 < dtLastOpnBalTbl.Rows.Count; i1++)
                    {
                        if (!string.IsNullOrEmpty(dtLastOpnBalTbl.Rows[i1]["TOTALRECEIPTS"].ToString()))
                            tempValue = Convert.ToDouble(dtLastOpnBalTbl.Rows[i1]["TOTALRECEIPTS"].ToString());
                        sumTotRecp = sumTotRecp + tempValue;
                        tempValue = 0.00;
                    }

                    for (int i1 = 0; i1 < dtLastOpnBalTbl.Rows.Count; i1++)
                    {
                        if (!string.IsNullOrEmpty(dtLastOpnBalTbl.Rows[i1]["IV"].ToString()))
                            tempValue = Convert.ToDouble(dtLastOpnBalTbl.Rows[i1]["IV"].ToString());
                        sumIv = sumIv + tempValue;
                        tempValue = 0.00;
                    }

                    for (int i1 = 0; i1 < dtLastOpnBalTbl.Rows.Count; i1++)
                    {
                        if (!string.IsNullOrEmpty(dtLastOpnBalTbl.Rows[i1]["SOV"].ToString()))
                            tempValue = Convert.ToDouble(dtLastOpnBalTbl.Rows[i1]["SOV"].ToString());
                        sumSov = sumSov + tempValue;
                        tempValue = 0.00;
                    }

                    for (int i1 = 0; i1 < dtLastOpnBalTbl.Rows.Count; i1++)
                    {
                        if (!string.IsNullOrEmpty(dtLastOpnBalTbl.Rows[i1]["TOTAL"].ToString()))
                            tempValue = Convert.ToDouble(dtLastOpnBalTbl.Rows[i1]["TOTAL"].ToString());
                        sumTotal = sumTotal + tempValue;
                        tempValue = 0.00;
                    }

                    for (int i1 = 0; i1 < dtLastOpnBalTbl.Rows.Count; i1++)
                    {
                        if (!string.IsNullOrEmpty(dtLastOpnBalTbl.Rows[i1]["ITV"].ToString()))
                            tempValue = Convert.ToDouble(dtLastOpnBalTbl.Rows[i1]["ITV"].ToString());
                        sumItv = sumItv + tempValue;
                        tempValue = 0.00;
                    }

                    // TOTAL, IV, RV, ITV and TOTALRECEIPTS are always written. SOV, RTV and SIV
                    // are written only when nonzero, so they may show blank.
                    dr2["TOTAL"] = sumTotal;
                    if (sumSov != 0)
                        dr2["SOV"] = sumSov;
                    dr2["IV"] = sumIv;
                    dr2["RV"] = sumRv;
                    if (sumRtv != 0)
                        dr2["RTV"] = sumRtv;
                    dr2["ITV"] = sumItv;
                    if (sumSiv != 0)
                        dr2["SIV"] = sumSiv;
                    dr2["TOTALRECEIPTS"] = sumTotRecp;
                    // The grand closing value is derived from the totals as opening plus net
                    // receipts minus net issues: 5000 + 1200 - 900 = 5300.
                    double temp = sumSval + sumTotRecp - sumTotal;
                    dr2["SVAL"] = sumSval;
                    dr2["C_VAL"] = temp;
                    // CPRODNM is empty on the grand total row. Its CUOM reads "Grand.Total" only
                    // when TotalAmount resolved to "2".
                    dr2["CPRODNM"] = "";
                    dr2["COMAPNYDEC"] = CurrDec;
                    if (unit == "2")
                    {
                        dr2["CUOM"] = "Grand.Total";
                    }
                    dt.Rows.Add(dr2);
                }
                // JsonConvert writes the DataTable as an array of row objects keyed by column
                // name, in the order the rows were added.
                returnjson = JsonConvert.SerializeObject(dt);
            }
            catch (Exception ex)
            {
                // Logs the message with the company, the user, a module code and the method name.
                // Nothing is rethrown, so returnjson keeps whatever it held before this call.
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnStockLedgerSummaryMajoreGroup", null, null, null, null, null);
            }
            // On success this is the JSON built above.
            return returnjson;
        }
    }
}
