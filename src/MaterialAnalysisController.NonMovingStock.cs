/*
 * Builds a non-moving stock report. Request values from a Hashtable are turned into quoted SQL
 * lists and filters, and one SQL statement is assembled and run through objCon. The resulting rows
 * are copied into a DataTable, with subtotal rows inserted between them. The query gives stock per
 * store and product as of a date, converted to each product's alternate unit, plus the days since
 * the latest posting. The group-by choice picks both the ORDER BY and the column the copy loop
 * breaks on, so the two must agree. The table is returned as JSON, and any exception is logged
 * instead.
 */
using System;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections;

namespace MP_RPT_API.Controllers
{
    public partial class MaterialAnalysisController : ApiController
    {
        /// <summary>
        /// Returns the report as JSON built from Param keys such as COMPID, FromDt, ddlReportType,
        /// ddlGroupBy and ddlSortBy. Every key is optional: a missing key becomes an empty string,
        /// and an empty filter adds no SQL condition. ddlReportType has to be "1" or "2" for the
        /// table-function arguments and the outer SELECT to be appended.
        /// </summary>
        private string fnStockNonMovingList(Hashtable Param)
        {
            // Company ids arrive comma separated and are only trimmed here; they are wrapped in
            // quotes for IN lists further down.
            string companyIds = Param["COMPID"] != null ? Param["COMPID"].ToString().Trim() : "";
            // Each value that is later placed between SQL quotes goes through EscapeSqlLiteral,
            // which doubles any quote in it: a'b becomes a''b.
            string frmt = Param["FromDt"] != null ? EscapeSqlLiteral(Param["FromDt"].ToString().Trim()) : "";
            string storeGrp = Param["ddlGroupCCStore"] != null ? EscapeSqlLiteral(Param["ddlGroupCCStore"].ToString().Trim()) : "";
            // A comma-separated list of store ids; when present it takes precedence over the
            // single store in ddlStoreCC1.
            string ParentStr = Param["ddlStoreCC"] != null ? EscapeSqlLiteral(Param["ddlStoreCC"].ToString().Trim()) : "";
            // A single store id, or "All" or empty for no single-store restriction; it is used
            // only when ddlStoreCC is empty.
            string frmstoreid2 = Param["ddlStoreCC1"] != null ? EscapeSqlLiteral(Param["ddlStoreCC1"].ToString().Trim()) : "";
            // Selects between the two query variants below; only "1" and "2" are recognised.
            string pindex = Param["ddlReportType"] != null ? Param["ddlReportType"].ToString().Trim() : "";
            string MajorGroup = Param["ddlMajoreGroup"] != null ? EscapeSqlLiteral(Param["ddlMajoreGroup"].ToString().Trim()) : "";
            string productgroup = Param["ddlproductGroup"] != null ? EscapeSqlLiteral(Param["ddlproductGroup"].ToString().Trim()) : "";
            string productsubgroup = Param["ddlProductSubGroup"] != null ? EscapeSqlLiteral(Param["ddlProductSubGroup"].ToString().Trim()) : "";
            // A single product id; it filters both the stock CTE and the outer query.
            string chkprod = Param["chkprod"] != null ? EscapeSqlLiteral(Param["chkprod"].ToString().Trim()) : "";
            // groupby later selects both the ORDER BY clause and the subtotal loop; values "1" to
            // "4" are handled.
            string groupby = Param["ddlGroupBy"] != null ? Param["ddlGroupBy"].ToString().Trim() : "";
            // A single cost group value; it is quoted as one item and never split on commas.
            string parentcost = Param["ddlParentCostCenter"] != null ? EscapeSqlLiteral(Param["ddlParentCostCenter"].ToString().Trim()) : "";
            string mgroupby = Param["ddlGroupBy"] != null ? Param["ddlGroupBy"].ToString().Trim() : "";
            // Sort choice "1", "2" or "3"; any other value adds no ORDER BY.
            string sortby = Param["ddlSortBy"] != null ? Param["ddlSortBy"].ToString().Trim() : "";
            // Only "0" changes the query, adding a non-zero SQTY condition; any other value keeps
            // zero rows.
            string Zerostock = Param["ddlIncludeZeroStock"] != null ? Param["ddlIncludeZeroStock"].ToString().Trim() : "";
            string negativestock = Param["ddlnegativeStock"] != null ? Param["ddlnegativeStock"].ToString().Trim() : "";
            // Day threshold for the non-moving filter, compared in SQL as a quoted literal.
            string nonmvngdays = Param["txtNovMovingdays"] != null ? EscapeSqlLiteral(Param["txtNovMovingdays"].ToString().Trim()) : "";
            string gby = Param["ddlGroupByMajore"] != null ? Param["ddlGroupByMajore"].ToString().Trim() : "";
            string companyname = "";
            // When "1", rows are ordered by company first and a Property.Total row is written at
            // each company change.
            string chkPropertyGroup = Param["chkPropertyGroup"] != null ? Param["chkPropertyGroup"].ToString().Trim() : "";

            // ddlGroupByMajore overrides ddlGroupBy when it holds 1 to 4. For example, ddlGroupBy
            // "2" with ddlGroupByMajore "3" gives groupby "3", while an empty or other value
            // leaves ddlGroupBy in effect. The copy has to happen before gby is rewritten into a
            // quoted list below; otherwise groupby would hold '3' with quotes and match no branch.
            if (gby == "1") groupby = gby;
            if (gby == "2") groupby = gby;
            if (gby == "3") groupby = gby;
            if (gby == "4") groupby = gby;

            // devmode is reused as scratch storage for each comma split below.
            string[] devmode;
            // Each selected store id is wrapped in quotes for an IN list, so input S1,S2 becomes
            // 'S1','S2'. The input was escaped above, so any quote inside an id is already
            // doubled.
            if (ParentStr != "")
            {
                devmode = ParentStr.Split(',');
                // The variable is cleared before rebuilding so the first item can be detected by
                // the empty check in the loop.
                ParentStr = "";
                if (devmode.Length > 0)
                {
                    for (int i = 0; i < devmode.Length; i++)
                    {
                        // The first item starts the list and later items are appended with a
                        // leading comma, so no trailing comma is left.
                        if (ParentStr == "") ParentStr = "'" + devmode[i] + "'"; else ParentStr = ParentStr + ",'" + devmode[i] + "'";
                    }
                }
            }

            // Product groups get the same quoting as stores and feed the PG.PROD_GR_ID IN filter.
            if (productgroup != "")
            {
                devmode = productgroup.Split(',');
                productgroup = "";
                if (devmode.Length > 0)
                {
                    for (int i = 0; i < devmode.Length; i++)
                    {
                        if (productgroup == "") productgroup = "'" + devmode[i] + "'"; else productgroup = productgroup + ",'" + devmode[i] + "'";
                    }
                }
            }

            // The COMPID parameter only decides whether this block runs. The list itself comes
            // from escaping and splitting the compId member, and it replaces the parameter value
            // in companyIds.
            if (companyIds != "")
            {
                devmode = EscapeSqlLiteral(compId).Split(',');
                companyIds = "";
                if (devmode.Length > 0)
                {
                    for (int i = 0; i < devmode.Length; i++)
                    {
                        // Two or more entries set companyname to "1"; the assignment repeats on
                        // each pass with the same value.
                        if (devmode.Length > 1)
                        {
                            companyname = "1";
                        }
                        if (companyIds == "") companyIds = "'" + devmode[i] + "'"; else companyIds = companyIds + ",'" + devmode[i] + "'";
                    }
                }
            }

            if (productsubgroup != "")
            {
                // Sub-group input is split on both commas and hyphens, so A-B,C yields
                // 'A','B','C', each a separate id in the SG.PROD_SUB_GR_ID IN list.
                devmode = productsubgroup.Split(new[] { ',', '-' });
                productsubgroup = "";
                if (devmode.Length > 0)
                {
                    for (int i = 0; i < devmode.Length; i++)
                    {
                        if (productsubgroup == "") productsubgroup = "'" + devmode[i] + "'"; else productsubgroup = productsubgroup + ",'" + devmode[i] + "'";
                    }
                }
            }
            // Major groups are quoted the same way for the MG.MAJ_GRP_ID IN filter.
            if (MajorGroup != "")
            {
                devmode = MajorGroup.Split(',');
                MajorGroup = "";
                if (devmode.Length > 0)
                {
                    for (int i = 0; i < devmode.Length; i++)
                    {
                        if (MajorGroup == "") MajorGroup = "'" + devmode[i] + "'"; else MajorGroup = MajorGroup + ",'" + devmode[i] + "'";
                    }
                }
            }
            // gby is turned into a quoted list too; groupby already holds the bare value copied
            // earlier, which is what the later comparisons need.
            if (gby != "")
            {
                devmode = gby.Split(',');
                gby = "";
                if (devmode.Length > 0)
                {
                    for (int i = 0; i < devmode.Length; i++)
                    {
                        if (gby == "") gby = "'" + devmode[i] + "'"; else gby = gby + ",'" + devmode[i] + "'";
                    }
                }
            }

            // dt1 is the output table. Its columns are added by name only, so every column holds
            // strings and totals are stored as text.
            DataTable dt1 = new DataTable();
            // These are running sums of SVAL. groupTotal resets at each group break, storeTotal
            // resets at each company break when chkPropertyGroup is "1", and Total never resets.
            double groupTotal = 0;
            double Total = 0;
            double storeTotal = 0;
            // proGrp and proNm hold the group and company of the current source row, while prevGrp
            // and schk hold those of the previous row. An empty previous value means no row has
            // been seen yet, so the first row never triggers a subtotal.
            string proGrp = "";
            string proNm = "";
            string schk = "";
            string prevGrp = "";
            DataRow dr1;
            dt1.Columns.Add("STORE_NM");
            dt1.Columns.Add("PROD_ID");
            dt1.Columns.Add("MAJ_GRP_NM");
            dt1.Columns.Add("PROD_SUB_GR_NM");
            dt1.Columns.Add("PROD_GR_NM");
            dt1.Columns.Add("CPRODNM");
            dt1.Columns.Add("CUOM");
            dt1.Columns.Add("SRATE");
            dt1.Columns.Add("SQTY");
            dt1.Columns.Add("SVAL");
            dt1.Columns.Add("CRATE");
            dt1.Columns.Add("CQTY");
            dt1.Columns.Add("CVAL");
            dt1.Columns.Add("DISP_SRNO");
            dt1.Columns.Add("TRN_QTY");
            dt1.Columns.Add("STR_TRN_DT");
            dt1.Columns.Add("PARTY_SHRT_NM");
            dt1.Columns.Add("VAL_DECIM_LIMIT");
            dt1.Columns.Add("NONMOVINGDAYS");
            dt1.Columns.Add("SQTYSTR");
            dt1.Columns.Add("COMPANY_ID");
            dt1.Columns.Add("COMPANY_NM");
            dt1.Columns.Add("STOCK_POST_DT");
            dt1.Columns.Add("COMPANYNM");
            mSql = "";
            // mSql holds this small lookup; the main statement is built separately in MPSql.
            mSql = "SELECT DEF_DT_FORMAT FROM MST_COMPANY WHERE COMPANY_ID in (" + companyIds.Trim() + ")";
            string dtf = objCon.Getstringvalue(mSql);
            // A flag of "1" passes FromDt through fnDATEFORMAT; any other result uses FromDt as
            // given. dtfrmt is the date literal for every date argument and DATEDIFF in the query.
            string dtfrmt = dtf.Trim() == "1" ? fnDATEFORMAT(frmt) : frmt;
            string itcat = "";
            string itsubcat = "";
            int iProp = 2;
            try
            {
                // CTE1 pairs every store of the selected companies with the rows
                // STR_FN_DTSTOCKINFO_B returns for that store and date: S and C quantity, value
                // and average rate per product. The CTE's opening parenthesis is closed by
                // whichever store-filter branch runs below, so each branch must end with exactly
                // one closing parenthesis.
                MPSql = " WITH CTE1   AS(SELECT A.COMPANY_ID,A.STORE_ID,A.STORE_NM,K1.PROD_ID,K1.SQTY,K1.SVAL,K1.SAVGRATE,K1.CQTY,K1.CVAL,K1.CAVGRATE" +
                    "  FROM  STR_STORE A CROSS APPLY STR_FN_DTSTOCKINFO_B";

                // Report type 1 passes NULL as the third argument and type 2 passes '999999'; the
                // other arguments are the same.
                if (pindex == "1")
                {
                    MPSql = MPSql + "( A.COMPANY_ID,'" + dtfrmt + "',NULL,'',A.STORE_ID,NULL,NULL) K1 ";
                }
                else if (pindex == "2")
                {
                    MPSql = MPSql + "( A.COMPANY_ID,'" + dtfrmt + "','999999','',A.STORE_ID,NULL,NULL)  K1 ";
                }
                // Company filter inside the CTE, using the quoted list built above.
                MPSql = MPSql + " WHERE A.COMPANY_ID in(" + companyIds.Trim() + ") ";

                // A single product narrows CTE1 here, and the same value is applied again to the
                // outer query further down.
                if (chkprod != "")
                {
                    MPSql = MPSql + " AND K1.PROD_ID='" + chkprod.Trim() + "'";
                }

                // With a store list, "))" closes both the IN list and the CTE. Otherwise
                // ddlStoreCC1 applies: empty or All closes the CTE with no store filter, and any
                // other value restricts it to that one store.
                if (ParentStr != "")
                {
                    MPSql = MPSql + " AND A.STORE_ID IN ( " + ParentStr.Trim() + "))";
                }
                else
                {
                    if (frmstoreid2 == "All" || frmstoreid2 == "")
                    {
                        MPSql = MPSql + " )";
                    }
                    else if (frmstoreid2 != "All" && frmstoreid2 != "")
                    {
                        MPSql = MPSql + " AND A.STORE_ID = '" + frmstoreid2.Trim() + "')";
                    }
                }
                // NONMOVINGDAYS counts days from a chosen posting date up to dtfrmt. The CASE
                // takes the later STOCK_POST_DT of the 'I' call (KI) and the 'R' call (K2), or
                // whichever is present when one is NULL, and falls back to the 'O' call (KO) when
                // both are NULL. An 'I' posting 40 days before dtfrmt and an 'R' posting 10 days
                // before give 10. Because of CROSS APPLY, a row is kept only if all three calls
                // return a row.
                if (pindex == "1")
                {
                    // Quantities are divided and rates multiplied by a unit factor, which is 1
                    // when PROD_UOM equals ZB and otherwise AU.CONV_FACTOR; values are unchanged.
                    // For example, SQTY 120 with factor 12 becomes 10 and rate 5 becomes 60, so 10
                    // × 60 still matches SVAL 600. CUOM is the unit short name, or the unit id
                    // when that is empty. STOCK_POST_DT is KI's date as dd/mm/yyyy text (style
                    // 103).
                    MPSql = MPSql + "  SELECT CTE1.COMPANY_ID,CMP.COMPANY_NM,CTE1.STORE_NM,CTE1.PROD_ID, MG.MAJ_GRP_NM, PG.PROD_GR_NM, SG.PROD_SUB_GR_NM," +
                        " PR.PROD_ID,     ISNULL(PR.PROD_NM1 ,'')+' ' + ISNULL(PR.PROD_NM2,'') AS CPRODNM,CMP.COMPANY_NM as COMPANYNM," +
                        " CTE1.SQTY/IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR) SQTY,CTE1.SVAL,   CTE1.CAVGRATE*IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR) CRATE, UM.VAL_DECIM_LIMIT," +
                        " IIF(ISNULL(UM.SHRT_NM,'')='',UM.UOM_ID,UM.SHRT_NM) AS CUOM,  CTE1.SAVGRATE*IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR) SRATE," +
                        " CTE1.SQTY/IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR) SQTY,CTE1.SVAL,   CTE1.CAVGRATE*IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR) CRATE," +
                        "   dbo.STR_FN_DECIMALSTR(CTE1.SQTY/IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR),ISNULL(UM.VAL_DECIM_LIMIT,0),4) SQTYSTR," +
                        "   CTE1.CQTY/IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR) CQTY,CTE1.CVAL,K2.DISP_SRNO,K2.TRN_QTY,K2.STR_TRN_DT, K2.PARTY_SHRT_NM ," +
                        "   DATEDIFF(DAY,CASE WHEN KI.STOCK_POST_DT IS NOT NULL and  K2.STOCK_POST_DT IS NULL  THEN KI.STOCK_POST_DT " +
                        " WHEN KI.STOCK_POST_DT IS NOT NULL and  K2.STOCK_POST_DT IS NOT NULL " + " AND KI.STOCK_POST_DT>=K2.STOCK_POST_DT THEN KI.STOCK_POST_DT " +
                        " WHEN KI.STOCK_POST_DT IS NOT NULL and  K2.STOCK_POST_DT>KI.STOCK_POST_DT " + " THEN K2.STOCK_POST_DT WHEN KI.STOCK_POST_DT IS NULL AND " +
                        "K2.STOCK_POST_DT IS NOT NULL THEN K2.STOCK_POST_DT " +
                        "  WHEN KI.STOCK_POST_DT IS NULL AND K2.STOCK_POST_DT IS  NULL THEN KO.STOCK_POST_DT END,'" + dtfrmt + "')AS NONMOVINGDAYS,convert(varchar,KI.STOCK_POST_DT , 103) as STOCK_POST_DT" +
                       " FROM CTE1   INNER JOIN MST_COMPANY CMP   ON CMP.COMPANY_ID=CTE1.COMPANY_ID" +
                       " LEFT JOIN MST_PROD PR ON PR.COMPANY_ID=CTE1.COMPANY_ID AND PR.PROD_ID=CTE1.PROD_ID   LEFT JOIN MST_PROD_GROUP PG ON PG.COMPANY_ID=PR.COMPANY_ID AND PG.PROD_GR_ID=PR.PROD_GR_ID" +
                       "  LEFT JOIN MST_PROD_SUBGROUP SG ON SG.COMPANY_ID=PG.COMPANY_ID AND " +
                       " SG.PROD_GR_ID=PG.PROD_GR_ID AND SG.PROD_SUB_GR_ID=PR.PROD_SUB_GR_ID  LEFT JOIN AAMSTM0061 MG ON MG.COMPANY_ID=PG.COMPANY_ID AND MG.MAJ_GRP_ID=PG.MAJ_GRP_ID" +
                       "  LEFT OUTER JOIN MST_UOM_ALTERNATIVE AU ON AU.COMPANY_ID=PR.COMPANY_ID AND AU.PROD_ID=PR.PROD_ID AND AU.FROM_UOM_ID=PR.PROD_UOM AND AU.TO_UOM_ID=PR.ZB" +
                       "  LEFT JOIN MST_UOM UM ON UM.UOM_ID=PR.PROD_UOM  LEFT JOIN STR_STORE C ON C.COMPANY_ID=CTE1.COMPANY_ID AND C.STORE_ID=CTE1.STORE_ID" +
                       " CROSS APPLY DBO.STR_FN_LASTTRNINFO_A(CTE1.COMPANY_ID,CTE1.STORE_ID,CTE1.PROD_ID,'R','" + dtfrmt + "',NULL,NULL) k2" +
                       "	CROSS APPLY DBO.STR_FN_LASTTRNINFO_A(CTE1.COMPANY_ID,CTE1.STORE_ID,CTE1.PROD_ID,'I','" + dtfrmt + "',NULL,NULL) ki" +
                       " CROSS APPLY DBO.STR_FN_LASTTRNINFO_A(CTE1.COMPANY_ID,CTE1.STORE_ID,CTE1.PROD_ID,'O','" + dtfrmt + "',NULL,NULL) ko" +
                       " WHERE  CTE1.COMPANY_ID IN(" + companyIds.Trim() + ")";
                }
                else if (pindex == "2")
                {
                    // Variant 2 matches variant 1 except that it does not select COMPANYNM.
                    // Changes to columns, joins or the NONMOVINGDAYS expression have to be made in
                    // both.
                    MPSql = MPSql + "  SELECT CTE1.COMPANY_ID,CMP.COMPANY_NM,CTE1.STORE_NM,CTE1.PROD_ID, MG.MAJ_GRP_NM, PG.PROD_GR_NM, SG.PROD_SUB_GR_NM," +
                        " PR.PROD_ID,     ISNULL(PR.PROD_NM1 ,'')+' ' + ISNULL(PR.PROD_NM2,'') AS CPRODNM," +
                        " CTE1.SQTY/IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR) SQTY,CTE1.SVAL,   CTE1.CAVGRATE*IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR) CRATE, UM.VAL_DECIM_LIMIT," +
                        " IIF(ISNULL(UM.SHRT_NM,'')='',UM.UOM_ID,UM.SHRT_NM) AS CUOM,  CTE1.SAVGRATE*IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR) SRATE," +
                        " CTE1.SQTY/IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR) SQTY,CTE1.SVAL,   CTE1.CAVGRATE*IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR) CRATE," +
                        "   dbo.STR_FN_DECIMALSTR(CTE1.SQTY/IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR),ISNULL(UM.VAL_DECIM_LIMIT,0),4) SQTYSTR," +
                        "   CTE1.CQTY/IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR) CQTY,CTE1.CVAL,K2.DISP_SRNO,K2.TRN_QTY,K2.STR_TRN_DT, K2.PARTY_SHRT_NM ," +
                        "   DATEDIFF(DAY,CASE WHEN KI.STOCK_POST_DT IS NOT NULL and  K2.STOCK_POST_DT IS NULL  THEN KI.STOCK_POST_DT  " +
                        "WHEN KI.STOCK_POST_DT IS NOT NULL and  K2.STOCK_POST_DT IS NOT NULL " +
                        " AND KI.STOCK_POST_DT>=K2.STOCK_POST_DT THEN KI.STOCK_POST_DT " +
                        " WHEN KI.STOCK_POST_DT IS NOT NULL and  K2.STOCK_POST_DT>KI.STOCK_POST_DT " +
                        " THEN K2.STOCK_POST_DT WHEN KI.STOCK_POST_DT IS NULL AND K2.STOCK_POST_DT IS NOT NULL THEN K2.STOCK_POST_DT " +
                        "  WHEN KI.STOCK_POST_DT IS NULL AND K2.STOCK_POST_DT IS  NULL THEN KO.STOCK_POST_DT END,'" + dtfrmt + "')AS NONMOVINGDAYS,convert(varchar,KI.STOCK_POST_DT , 103) as STOCK_POST_DT" +
                       " FROM CTE1   INNER JOIN MST_COMPANY CMP   ON CMP.COMPANY_ID=CTE1.COMPANY_ID" +
                       " LEFT JOIN MST_PROD PR ON PR.COMPANY_ID=CTE1.COMPANY_ID AND PR.PROD_ID=CTE1.PROD_ID" +
                       "   LEFT JOIN MST_PROD_GROUP PG ON PG.COMPANY_ID=PR.COMPANY_ID AND PG.PROD_GR_ID=PR.PROD_GR_ID" +
                       "  LEFT JOIN MST_PROD_SUBGROUP SG ON SG.COMPANY_ID=PG.COMPANY_ID AND " +
                       " SG.PROD_GR_ID=PG.PROD_GR_ID AND SG.PROD_SUB_GR_ID=PR.PROD_SUB_GR_ID  LEFT JOIN AAMSTM0061 MG ON MG.COMPANY_ID=PG.COMPANY_ID AND MG.MAJ_GRP_ID=PG.MAJ_GRP_ID" +
                       "  LEFT OUTER JOIN MST_UOM_ALTERNATIVE AU ON AU.COMPANY_ID=PR.COMPANY_ID AND AU.PROD_ID=PR.PROD_ID AND AU.FROM_UOM_ID=PR.PROD_UOM AND AU.TO_UOM_ID=PR.ZB" +
                       "  LEFT JOIN MST_UOM UM ON UM.UOM_ID=PR.PROD_UOM  LEFT JOIN STR_STORE C ON C.COMPANY_ID=CTE1.COMPANY_ID AND C.STORE_ID=CTE1.STORE_ID" +
                       " CROSS APPLY DBO.STR_FN_LASTTRNINFO_A(CTE1.COMPANY_ID,CTE1.STORE_ID,CTE1.PROD_ID,'R','" + dtfrmt + "',NULL,NULL) k2" +
                       "	CROSS APPLY DBO.STR_FN_LASTTRNINFO_A(CTE1.COMPANY_ID,CTE1.STORE_ID,CTE1.PROD_ID,'I','" + dtfrmt + "',NULL,NULL) ki" +
                       " CROSS APPLY DBO.STR_FN_LASTTRNINFO_A(CTE1.COMPANY_ID,CTE1.STORE_ID,CTE1.PROD_ID,'O','" + dtfrmt + "',NULL,NULL) ko" +
                       " WHERE  CTE1.COMPANY_ID IN(" + companyIds.Trim() + ")";
                }
                // The filter repeats the NONMOVINGDAYS CASE because a column alias cannot be used
                // in WHERE. It keeps only rows whose day count is strictly greater than the input,
                // so with 90 a row idle exactly 90 days is dropped. The quoted threshold is
                // converted by SQL Server to a number for the comparison.
                if (nonmvngdays != "")
                { MPSql = MPSql + "AND   DATEDIFF(DAY, CASE WHEN KI.STOCK_POST_DT IS NOT NULL and  K2.STOCK_POST_DT IS NULL  " +
                "THEN KI.STOCK_POST_DT  WHEN KI.STOCK_POST_DT IS NOT NULL and" +
                "  K2.STOCK_POST_DT IS NOT NULL  " +
                "AND KI.STOCK_POST_DT>=K2.STOCK_POST_DT THEN KI.STOCK_POST_DT" +
                " WHEN KI.STOCK_POST_DT IS NOT NULL and  K2.STOCK_POST_DT>KI.STOCK_POST_DT " +
                " THEN K2.STOCK_POST_DT " +
                " WHEN KI.STOCK_POST_DT IS NULL AND K2.STOCK_POST_DT IS NOT NULL " +
                "THEN K2.STOCK_POST_DT " +
                "\t  WHEN KI.STOCK_POST_DT IS NULL AND K2.STOCK_POST_DT IS " +
                " NULL THEN KO.STOCK_POST_DT END ,'" + dtfrmt + "')>'" + nonmvngdays + "'"; }


                // ddlIncludeZeroStock "0" drops rows whose SQTY is zero; every filter here is
                // joined with AND to the company condition.
                if (Zerostock == "0")
                {
                    MPSql = MPSql + "AND (SQTY<>0)";
                }

                // Repeats the product filter, this time on the joined product row.
                if (chkprod != "")
                {
                    MPSql = MPSql + " AND PR.PROD_ID='" + chkprod.Trim() + "'";
                }
                // Product group ids from the quoted list built earlier.
                if (productgroup != "")
                {
                    MPSql = MPSql + " AND  PG.PROD_GR_ID IN (" + productgroup.Trim() + ")";
                }
                if (productsubgroup != "")
                {
                    MPSql = MPSql + " AND  SG.PROD_SUB_GR_ID IN (" + productsubgroup.Trim() + ")";
                }
                // Keeps only stores of the selected companies whose COST_GR_ID equals the single
                // cost group value.
                if (parentcost != "")
                {
                    MPSql = MPSql + " AND CTE1.STORE_ID in (SELECT STORE_ID FROM STR_STORE WHERE COMPANY_ID IN (" + companyIds + ") AND COST_GR_ID IN ('" + parentcost + "'))";
                }
                // Keeps only stores listed in AASTRM0042 under the given STR_GR_ID for the
                // selected companies.
                if (storeGrp != "")
                {
                    MPSql = MPSql + " and CTE1.STORE_ID in (SELECT STORE_ID FROM AASTRM0042 WHERE COMPANY_ID IN(" + companyIds + ") AND STR_GR_ID= '" + storeGrp + "') ";
                }
                // Major group ids from the quoted list built earlier.
                if (MajorGroup != "")
                {
                    MPSql = MPSql + " AND  MG.MAJ_GRP_ID IN (" + MajorGroup.Trim() + ")";
                }

                // The ORDER BY must put the column the copy loop breaks on directly after the
                // company name, because subtotals are written whenever that column changes between
                // consecutive rows. With chkPropertyGroup "1", company name leads so each company
                // forms one block for Property.Total. When sortby is not 1, 2 or 3, no ORDER BY is
                // added and totals break wherever consecutive rows happen to differ.
                if (groupby == "3")
                {
                    if (chkPropertyGroup == "1")
                    {
                        if (sortby == "3")
                        {
                            MPSql = MPSql + " ORDER BY COMPANY_NM,PG.PROD_GR_NM ,PG.PROD_GR_ID,NONMOVINGDAYS DESC";
                        }
                        else if (sortby == "2")
                        {
                            MPSql = MPSql + " ORDER BY  COMPANY_NM,PG.PROD_GR_NM,STORE_NM,CPRODNM,NONMOVINGDAYS DESC";
                        }
                        else if (sortby == "1")
                        {
                            MPSql = MPSql + "ORDER BY COMPANY_NM,PG.PROD_GR_NM,STORE_NM,PR.PROD_ID,NONMOVINGDAYS DESC";
                        }
                    }
                    if (chkPropertyGroup != "1")
                    {
                        if (sortby == "3")
                        {
                            MPSql = MPSql + " ORDER BY PG.PROD_GR_NM ,PG.PROD_GR_ID,NONMOVINGDAYS DESC";
                        }
                        else if (sortby == "2")
                        {
                            MPSql = MPSql + " ORDER BY  PG.PROD_GR_NM,STORE_NM,CPRODNM,NONMOVINGDAYS DESC";
                        }
                        else if (sortby == "1")
                        {
                            MPSql = MPSql + "ORDER BY PG.PROD_GR_NM,STORE_NM,PR.PROD_ID,NONMOVINGDAYS DESC";
                        }
                    }
                }

                // Group-by 4 orders by product group and then sub-group; the loop below breaks on
                // PROD_SUB_GR_NM.
                if (groupby == "4")
                {
                    if (chkPropertyGroup == "1")
                    {
                        if (sortby == "1")
                        {
                            MPSql = MPSql + " ORDER BY COMPANY_NM,PG.PROD_GR_NM,SG.PROD_SUB_GR_NM,PR.PROD_ID";
                        }
                        else if (sortby == "2")
                        {
                            MPSql = MPSql + " ORDER BY COMPANY_NM,PG.PROD_GR_NM,SG.PROD_SUB_GR_NM, CPRODNM,STORE_NM";
                        }
                        else if (sortby == "3")
                        {
                            MPSql = MPSql + " ORDER BY COMPANY_NM,PG.PROD_GR_NM,SG.PROD_SUB_GR_NM,NONMOVINGDAYS DESC";
                        }
                    }
                    if (chkPropertyGroup != "1")
                    {
                        if (sortby == "1")
                        {
                            MPSql = MPSql + " ORDER BY PG.PROD_GR_NM,SG.PROD_SUB_GR_NM,PR.PROD_ID";
                        }
                        else if (sortby == "2")
                        {
                            MPSql = MPSql + " ORDER BY PG.PROD_GR_NM,SG.PROD_SUB_GR_NM, CPRODNM,STORE_NM";
                        }
                        else if (sortby == "3")
                        {
                            MPSql = MPSql + " ORDER BY PG.PROD_GR_NM,SG.PROD_SUB_GR_NM,NONMOVINGDAYS DESC";
                        }
                    }
                }
                // Group-by 1 has no product grouping, so only the company (when chkPropertyGroup
                // is "1") and the chosen sort column order the rows.
                if (groupby == "1")
                {
                    if (chkPropertyGroup == "1")
                    {
                        if (sortby == "1")
                        {
                            MPSql = MPSql + " ORDER BY COMPANY_NM,PR.PROD_ID";
                        }
                        else if (sortby == "2")
                        {
                            MPSql = MPSql + " ORDER BY COMPANY_NM,CPRODNM,STORE_NM";
                        }
                        else if (sortby == "3")
                        {
                            MPSql = MPSql + " ORDER BY COMPANY_NM,NONMOVINGDAYS DESC";
                        }
                    }
                    if (chkPropertyGroup != "1")
                    {
                        if (sortby == "1")
                        {
                            MPSql = MPSql + " ORDER BY PR.PROD_ID";
                        }
                        else if (sortby == "2")
                        {
                            MPSql = MPSql + " ORDER BY CPRODNM,STORE_NM";
                        }
                        else if (sortby == "3")
                        {
                            MPSql = MPSql + " ORDER BY NONMOVINGDAYS DESC";
                        }
                    }

                }
                // Group-by 2 leads with MAJ_GRP_NM, the column the loop uses for Majore.Grp.Total
                // breaks. Sortby 3 orders by day count within a major group, then by product and
                // store.
                if (groupby == "2")
                {
                    if (chkPropertyGroup != "1")
                    {
                        if (sortby == "2")
                        {
                            MPSql = MPSql + " ORDER BY MG.MAJ_GRP_NM,CPRODNM ,STORE_NM";
                        }
                        else if (sortby == "3")
                        {
                            MPSql = MPSql + "ORDER BY  MG.MAJ_GRP_NM,NONMOVINGDAYS DESC,PR.PROD_ID ,STORE_NM";
                        }
                        else if (sortby == "1")
                        {
                            MPSql = MPSql + "ORDER BY MG.MAJ_GRP_NM,PR.PROD_ID ,STORE_NM";
                        }
                    }
                    if (chkPropertyGroup == "1")
                    {
                        if (sortby == "2")
                        {
                            MPSql = MPSql + " ORDER BY COMPANY_NM,MG.MAJ_GRP_NM,CPRODNM ,STORE_NM";
                        }
                        else if (sortby == "3")
                        {
                            MPSql = MPSql + "ORDER BY COMPANY_NM,MG.MAJ_GRP_NM, NONMOVINGDAYS DESC,PR.PROD_ID ,STORE_NM";
                        }
                        else if (sortby == "1")
                        {
                            MPSql = MPSql + "ORDER BY COMPANY_NM,MG.MAJ_GRP_NM,PR.PROD_ID ,STORE_NM";
                        }
                    }
                }
                // The query runs once here; everything after this only reshapes dt into dt1.
                DataTable dt = objCon.GetDatatable(MPSql);
                // Group-by 3 writes product group subtotals. With chkPropertyGroup "1" and source
                // rows (C1, G1, 100), (C1, G2, 50), (C2, G1, 30), the output is: row 1;
                // Prod.Grp.Total 100; row 2; Prod.Grp.Total 50; Property.Total 150; row 3; then at
                // the end Prod.Grp.Total 30, Property.Total 30 and Gr.Total 180.
                if (groupby == "3")
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        // A fresh row is made before the break checks. Each subtotal is written
                        // into the current row, and a new row is made for whatever follows.
                        dr1 = dt1.NewRow();

                        proGrp = dr["PROD_GR_NM"].ToString().Trim();
                        proNm = dr["COMPANY_NM"].ToString().Trim();

                        // A company change closes the open group first and then the company.
                        // Clearing prevGrp stops the group check below from writing a second group
                        // total for the same break. When chkPropertyGroup is not "1", nothing
                        // happens here and group totals run across company boundaries.
                        if (proNm != schk && schk != "")
                        {
                            if (chkPropertyGroup == "1")
                            {
                                dr1["CUOM"] = "Prod.Grp.Total";
                                dr1["SVAL"] = groupTotal;
                                dt1.Rows.Add(dr1);
                                dr1 = dt1.NewRow();

                                groupTotal = 0;
                                prevGrp = "";
                                iProp = 1;

                            }
                            if (chkPropertyGroup == "1")
                            {
                                dr1["CUOM"] = "Property.Total";
                                dr1["SVAL"] = storeTotal;
                                dt1.Rows.Add(dr1);
                                dr1 = dt1.NewRow();
                                storeTotal = 0;

                            }
                        }
                        // A group change without a company change writes the subtotal of the group
                        // just finished. Subtotal rows set only CUOM, used as the label, and SVAL.
                        if (proGrp != prevGrp && prevGrp != "")
                        {
                            dr1["CUOM"] = "Prod.Grp.Total";
                            dr1["SVAL"] = groupTotal;
                            dt1.Rows.Add(dr1);
                            dr1 = dt1.NewRow();
                            groupTotal = 0;

                        }
                        // Source values are copied as trimmed text; a database NULL becomes an
                        // empty string.
                        dr1["COMPANY_NM"] = dr["COMPANY_NM"].ToString().Trim();
                        dr1["STORE_NM"] = dr["STORE_NM"].ToString().Trim();
                        dr1["PROD_ID"] = dr["PROD_ID"].ToString().Trim();
                        dr1["MAJ_GRP_NM"] = dr["MAJ_GRP_NM"].ToString().Trim();
                        dr1["PROD_SUB_GR_NM"] = dr["PROD_SUB_GR_NM"].ToString().Trim();
                        dr1["PROD_GR_NM"] = dr["PROD_GR_NM"].ToString().Trim();
                        dr1["CPRODNM"] = dr["CPRODNM"].ToString().Trim();
                        dr1["CUOM"] = dr["CUOM"].ToString().Trim();
                        dr1["SRATE"] = dr["SRATE"].ToString().Trim();
                        dr1["SQTY"] = dr["SQTY"].ToString().Trim();
                        dr1["SVAL"] = dr["SVAL"].ToString().Trim();
                        dr1["CRATE"] = dr["CRATE"].ToString().Trim();
                        dr1["CQTY"] = dr["CQTY"].ToString().Trim();
                        dr1["CVAL"] = dr["CVAL"].ToString().Trim();
                        dr1["DISP_SRNO"] = dr["DISP_SRNO"].ToString().Trim();
                        dr1["TRN_QTY"] = dr["TRN_QTY"].ToString().Trim();
                        dr1["STR_TRN_DT"] = dr["STR_TRN_DT"].ToString().Trim();
                        dr1["PARTY_SHRT_NM"] = dr["PARTY_SHRT_NM"].ToString().Trim();
                        dr1["VAL_DECIM_LIMIT"] = dr["VAL_DECIM_LIMIT"].ToString().Trim();
                        dr1["NONMOVINGDAYS"] = dr["NONMOVINGDAYS"].ToString().Trim();
                        dr1["COMPANY_NM"] = dr["COMPANY_NM"].ToString().Trim();
                        dr1["COMPANY_ID"] = dr["COMPANY_ID"].ToString().Trim();
                        dr1["SQTYSTR"] = dr["SQTYSTR"].ToString().Trim();
                        dr1["STOCK_POST_DT"] = dr["STOCK_POST_DT"].ToString().Trim();

                        double aa = dr["SVAL"] != null && dr["SVAL"].ToString().Trim() != "" ? Convert.ToDouble(dr["SVAL"].ToString().Trim()) : 0;

                        // The amount is added only after any subtotal for the previous group was
                        // written, so the current row counts toward the new group.
                        storeTotal = storeTotal + aa;
                        Total = Total + aa;
                        groupTotal = groupTotal + aa;

                        dt1.Rows.Add(dr1);
                        // Storing this row's keys lets the next iteration detect a break.
                        prevGrp = proGrp;
                        schk = proNm;

                    }
                    // dt1 is still empty only when the query returned no rows, and then no total
                    // rows are added. Otherwise the last group, the last company when
                    // chkPropertyGroup is "1", and the grand total are closed here, in that order.
                    if (dt1.Rows.Count > 0)
                    {
                        dr1 = dt1.NewRow();
                        dr1["CUOM"] = "Prod.Grp.Total";
                        dr1["SVAL"] = groupTotal;
                        dt1.Rows.Add(dr1);
                        int GrpType = 1;
                        if (GrpType == 1)
                        {
                            if (chkPropertyGroup == "1")
                            {
                                dr1 = dt1.NewRow();
                                dr1["CUOM"] = "Property.Total";
                                dr1["SVAL"] = storeTotal;
                                dt1.Rows.Add(dr1);
                            }
                        }
                        dr1 = dt1.NewRow();
                        dr1["CUOM"] = "Gr.Total";
                        dr1["SVAL"] = Total;
                        dt1.Rows.Add(dr1);
                    }
                }

                // Group-by 2 follows the same steps as group-by 3, breaking on MAJ_GRP_NM and
                // labelling its subtotals Majore.Grp.Total.
                if (groupby == "2")
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        dr1 = dt1.NewRow();

                        proGrp = dr["MAJ_GRP_NM"].ToString().Trim();
                        proNm = dr["COMPANY_NM"].ToString().Trim();

                        // Closing the open major group before the company total keeps each
                        // subtotal inside its company block.
                        if (proNm != schk && schk != "")
                        {
                            if (chkPropertyGroup == "1")
                            {
                                dr1["CUOM"] = "Majore.Grp.Total"; dr1["SVAL"] = groupTotal; dt1.Rows.Add(dr1);
                                dr1 = dt1.NewRow(); groupTotal = 0; prevGrp = ""; iProp = 1;
                            }
                            if (chkPropertyGroup == "1")
                            {
                                dr1["CUOM"] = "Property.Total"; dr1["SVAL"] = storeTotal; dt1.Rows.Add(dr1);
                                dr1 = dt1.NewRow(); storeTotal = 0;
                            }
                        }
                        if (proGrp != prevGrp && prevGrp != "")
                        {
                            dr1["CUOM"] = "Majore.Grp.Total";
                            dr1["SVAL"] = groupTotal;
                            dt1.Rows.Add(dr1);
                            dr1 = dt1.NewRow();
                            groupTotal = 0;

                        }
                        dr1["COMPANY_NM"] = dr["COMPANY_NM"].ToString().Trim();
                        dr1["STORE_NM"] = dr["STORE_NM"].ToString().Trim();
                        dr1["PROD_ID"] = dr["PROD_ID"].ToString().Trim();
                        dr1["MAJ_GRP_NM"] = dr["MAJ_GRP_NM"].ToString().Trim();
                        dr1["PROD_SUB_GR_NM"] = dr["PROD_SUB_GR_NM"].ToString().Trim();
                        dr1["PROD_GR_NM"] = dr["PROD_GR_NM"].ToString().Trim();
                        dr1["CPRODNM"] = dr["CPRODNM"].ToString().Trim();
                        dr1["CUOM"] = dr["CUOM"].ToString().Trim();
                        dr1["SRATE"] = dr["SRATE"].ToString().Trim();
                        dr1["SQTY"] = dr["SQTY"].ToString().Trim();
                        dr1["SVAL"] = dr["SVAL"].ToString().Trim();
                        dr1["CRATE"] = dr["CRATE"].ToString().Trim();
                        dr1["CQTY"] = dr["CQTY"].ToString().Trim();
                        dr1["CVAL"] = dr["CVAL"].ToString().Trim();
                        dr1["DISP_SRNO"] = dr["DISP_SRNO"].ToString().Trim();
                        dr1["TRN_QTY"] = dr["TRN_QTY"].ToString().Trim();
                        dr1["STR_TRN_DT"] = dr["STR_TRN_DT"].ToString().Trim();
                        dr1["PARTY_SHRT_NM"] = dr["PARTY_SHRT_NM"].ToString().Trim();
                        dr1["VAL_DECIM_LIMIT"] = dr["VAL_DECIM_LIMIT"].ToString().Trim();
                        dr1["NONMOVINGDAYS"] = dr["NONMOVINGDAYS"].ToString().Trim();
                        dr1["COMPANY_NM"] = dr["COMPANY_NM"].ToString().Trim();
                        dr1["COMPANY_ID"] = dr["COMPANY_ID"].ToString().Trim();
                        dr1["SQTYSTR"] = dr["SQTYSTR"].ToString().Trim();
                        dr1["STOCK_POST_DT"] = dr["STOCK_POST_DT"].ToString().Trim();

                        double aa = dr["SVAL"] != null && dr["SVAL"].ToString().Trim() != "" ? Convert.ToDouble(dr["SVAL"].ToString().Trim()) : 0;

                        storeTotal = storeTotal + aa;
                        Total = Total + aa;
                        groupTotal = groupTotal + aa;

                        dt1.Rows.Add(dr1);
                        prevGrp = proGrp;
                        schk = proNm;

                    }
                    // End totals mirror group-by 3 but use the Majore.Grp.Total label.
                    if (dt1.Rows.Count > 0)
                    {
                        dr1 = dt1.NewRow();
                        dr1["CUOM"] = "Majore.Grp.Total";
                        dr1["SVAL"] = groupTotal;
                        dt1.Rows.Add(dr1);
                        int GrpType = 1;
                        if (GrpType == 1)
                        {
                            if (chkPropertyGroup == "1")
                            {
                                dr1 = dt1.NewRow();
                                dr1["CUOM"] = "Property.Total";
                                dr1["SVAL"] = storeTotal;
                                dt1.Rows.Add(dr1);
                            }
                        }
                        dr1 = dt1.NewRow();
                        dr1["CUOM"] = "Gr.Total";
                        dr1["SVAL"] = Total;
                        dt1.Rows.Add(dr1);
                    }
                }
                // Group-by 1 writes no group subtotal rows: only a Property.Total at each company
                // change when chkPropertyGroup is "1", and the grand total at the end.
                if (groupby == "1")
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        dr1 = dt1.NewRow();

                        proNm = dr["COMPANY_NM"].ToString().Trim();
                        if (proNm != schk && schk != "")
                        {
                            if (chkPropertyGroup == "1")
                            {
                                dr1["CUOM"] = "Property.Total";
                                dr1["SVAL"] = storeTotal;
                                dt1.Rows.Add(dr1);
                                dr1 = dt1.NewRow();
                                storeTotal = 0;
                            }
                        }
                        dr1["COMPANY_NM"] = dr["COMPANY_NM"].ToString().Trim();
                        dr1["STOCK_POST_DT"] = dr["STOCK_POST_DT"].ToString().Trim();


                        dr1["STORE_NM"] = dr["STORE_NM"].ToString().Trim();
                        dr1["PROD_ID"] = dr["PROD_ID"].ToString().Trim();
                        dr1["MAJ_GRP_NM"] = dr["MAJ_GRP_NM"].ToString().Trim();
                        dr1["PROD_SUB_GR_NM"] = dr["PROD_SUB_GR_NM"].ToString().Trim();
                        dr1["PROD_GR_NM"] = dr["PROD_GR_NM"].ToString().Trim();
                        dr1["CPRODNM"] = dr["CPRODNM"].ToString().Trim();
                        dr1["CUOM"] = dr["CUOM"].ToString().Trim();
                        dr1["SRATE"] = dr["SRATE"].ToString().Trim();
                        dr1["SQTY"] = dr["SQTY"].ToString().Trim();
                        dr1["SVAL"] = dr["SVAL"].ToString().Trim();
                        dr1["CRATE"] = dr["CRATE"].ToString().Trim();
                        dr1["CQTY"] = dr["CQTY"].ToString().Trim();
                        dr1["CVAL"] = dr["CVAL"].ToString().Trim();
                        dr1["DISP_SRNO"] = dr["DISP_SRNO"].ToString().Trim();
                        dr1["TRN_QTY"] = dr["TRN_QTY"].ToString().Trim();
                        dr1["STR_TRN_DT"] = dr["STR_TRN_DT"].ToString().Trim();
                        dr1["PARTY_SHRT_NM"] = dr["PARTY_SHRT_NM"].ToString().Trim();
                        dr1["VAL_DECIM_LIMIT"] = dr["VAL_DECIM_LIMIT"].ToString().Trim();
                        dr1["NONMOVINGDAYS"] = dr["NONMOVINGDAYS"].ToString().Trim();
                        dr1["COMPANY_NM"] = dr["COMPANY_NM"].ToString().Trim();
                        dr1["COMPANY_ID"] = dr["COMPANY_ID"].ToString().Trim();
                        dr1["SQTYSTR"] = dr["SQTYSTR"].ToString().Trim();

                        double aa = dr["SVAL"] != null && dr["SVAL"].ToString().Trim() != "" ? Convert.ToDouble(dr["SVAL"].ToString().Trim()) : 0;

                        storeTotal = storeTotal + aa;
                        Total = Total + aa;
                        groupTotal = groupTotal + aa;

                        dt1.Rows.Add(dr1);
                        prevGrp = proGrp;
                        schk = proNm;

                    }
                    // Without chkPropertyGroup "1", the output is the detail rows followed by one
                    // Gr.Total row.
                    if (dt1.Rows.Count > 0)
                    {
                        if (chkPropertyGroup == "1")
                        {
                            int GrpType = 1;
                            if (GrpType == 1)
                            {
                                dr1 = dt1.NewRow();
                                dr1["CUOM"] = "Property.Total";
                                dr1["SVAL"] = storeTotal;
                                dt1.Rows.Add(dr1);
                            }
                        }
                        dr1 = dt1.NewRow();
                        dr1["CUOM"] = "Gr.Total";
                        dr1["SVAL"] = Total;
                        dt1.Rows.Add(dr1);
                    }
                }

                // Group-by 4 repeats the steps of group-by 3, with PROD_SUB_GR_NM as the break
                // column and Prod.Sub.Grp.Total as the label.
                if (groupby == "4")
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        dr1 = dt1.NewRow();

                        proGrp = dr["PROD_SUB_GR_NM"].ToString().Trim();
                        proNm = dr["COMPANY_NM"].ToString().Trim();

                        // Same company-change handling as group-by 3: the open sub-group is closed
                        // before the company total.
                        if (proNm != schk && schk != "")
                        {
                            if (chkPropertyGroup == "1")
                            {
                                dr1["CUOM"] = "Prod.Sub.Grp.Total";
                                dr1["SVAL"] = groupTotal;
                                dt1.Rows.Add(dr1);
                                dr1 = dt1.NewRow();
                                groupTotal = 0;
                                prevGrp = "";
                                iProp = 1;
                            }
                            if (chkPropertyGroup == "1")
                            {
                                dr1["CUOM"] = "Property.Total";
                                dr1["SVAL"] = storeTotal;
                                dt1.Rows.Add(dr1);
                                dr1 = dt1.NewRow();
                                storeTotal = 0;
                            }
                        }
                        if (proGrp != prevGrp && prevGrp != "")
                        {
                            dr1["CUOM"] = "Prod.Sub.Grp.Total";
                            dr1["SVAL"] = groupTotal;
                            dt1.Rows.Add(dr1);
                            dr1 = dt1.NewRow();
                            groupTotal = 0;
                        }
                        dr1["COMPANY_NM"] = dr["COMPANY_NM"].ToString().Trim();
                        dr1["STOCK_POST_DT"] = dr["STOCK_POST_DT"].ToString().Trim();

                        dr1["STORE_NM"] = dr["STORE_NM"].ToString().Trim();
                        dr1["PROD_ID"] = dr["PROD_ID"].ToString().Trim();
                        dr1["MAJ_GRP_NM"] = dr["MAJ_GRP_NM"].ToString().Trim();
                        dr1["PROD_SUB_GR_NM"] = dr["PROD_SUB_GR_NM"].ToString().Trim();
                        dr1["PROD_GR_NM"] = dr["PROD_GR_NM"].ToString().Trim();
                        dr1["CPRODNM"] = dr["CPRODNM"].ToString().Trim();
                        dr1["CUOM"] = dr["CUOM"].ToString().Trim();
                        dr1["SRATE"] = dr["SRATE"].ToString().Trim();
                        dr1["SQTY"] = dr["SQTY"].ToString().Trim();
                        dr1["SVAL"] = dr["SVAL"].ToString().Trim();
                        dr1["CRATE"] = dr["CRATE"].ToString().Trim();
                        dr1["CQTY"] = dr["CQTY"].ToString().Trim();
                        dr1["CVAL"] = dr["CVAL"].ToString().Trim();
                        dr1["DISP_SRNO"] = dr["DISP_SRNO"].ToString().Trim();
                        dr1["TRN_QTY"] = dr["TRN_QTY"].ToString().Trim();
                        dr1["STR_TRN_DT"] = dr["STR_TRN_DT"].ToString().Trim();
                        dr1["PARTY_SHRT_NM"] = dr["PARTY_SHRT_NM"].ToString().Trim();
                        dr1["VAL_DECIM_LIMIT"] = dr["VAL_DECIM_LIMIT"].ToString().Trim();
                        dr1["NONMOVINGDAYS"] = dr["NONMOVINGDAYS"].ToString().Trim();
                        dr1["COMPANY_NM"] = dr["COMPANY_NM"].ToString().Trim();
                        dr1["COMPANY_ID"] = dr["COMPANY_ID"].ToString().Trim();
                        dr1["SQTYSTR"] = dr["SQTYSTR"].ToString().Trim();

                        double aa = dr["SVAL"] != null && dr["SVAL"].ToString().Trim() != "" ? Convert.ToDouble(dr["SVAL"].ToString().Trim()) : 0;

                        storeTotal = storeTotal + aa;
                        Total = Total + aa;
                        groupTotal = groupTotal + aa;

                        dt1.Rows.Add(dr1);
                        prevGrp = proGrp;
                        schk = proNm;
                    }
                    // Closes the last sub-group, then the last company when chkPropertyGroup is
                    // "1", then writes the grand total.
                    if (dt1.Rows.Count > 0)
                    {
                        dr1 = dt1.NewRow();
                        dr1["CUOM"] = "Prod.Sub.Grp.Total";
                        dr1["SVAL"] = groupTotal;
                        dt1.Rows.Add(dr1);
                        int GrpType = 1;
                        if (GrpType == 1)
                        {
                            if (chkPropertyGroup == "1")
                            {
                                dr1 = dt1.NewRow();
                                dr1["CUOM"] = "Property.Total";
                                dr1["SVAL"] = storeTotal;
                                dt1.Rows.Add(dr1);
                            }
                        }
                        dr1 = dt1.NewRow();
                        dr1["CUOM"] = "Gr.Total";
                        dr1["SVAL"] = Total;
                        dt1.Rows.Add(dr1);
                    }
                }
                // Newtonsoft writes the DataTable as a JSON array with one object per row, keyed
                // by column name, in the order the rows were added.
                returnjson = JsonConvert.SerializeObject(dt1);
            }
            catch (Exception ex)
            {
                // The exception message is logged with compId, UserId, connString and the fixed
                // "INV2" value. The method then returns returnjson, which this path does not
                // assign.
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnStockSummaryMainGrid", null, null, null, null, null);
            }

            return returnjson;
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a T-SQL string literal: a'b
        /// becomes a''b. A null input returns null. The surrounding quotes are not added here;
        /// callers add them when building the SQL.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

    }
}
