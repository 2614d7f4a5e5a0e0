/*
 * Builds two JSON responses for a purchase-order consolidation report: the report rows, and the
 * lookup lists that feed its filters. fnGetConsolidatePo builds one SQL statement from keys in the
 * request Hashtable and runs it through objCon.GetDatatable. It then copies each PO line into a
 * DataTable of untyped columns, blanking repeated PO header fields and computing a balance
 * quantity, and serializes the table with Json.NET. fnGetConsolidationFilter runs three lookup
 * queries and serializes them together as one object. Both methods build SQL in the shared mSql
 * field; on an exception they log the message to the database and return their result field as it
 * stands.
 */
using MP_RPT_API.DAL;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http;

namespace MP_RPT_API.Controllers
{
    public partial class MaterialReportController : ApiController
    {
        CommonFunction.GreenwichMeanTime clsGMT = new CommonFunction.GreenwichMeanTime();
        /// <summary>
        /// Database logger that both catch blocks use to record the exception message together with
        /// compId, UserId and connString.
        /// </summary>
        CommonFunction.ClsDataBaseLog clsDbLog = new CommonFunction.ClsDataBaseLog();

        DBConTrn objTrn = new DBConTrn();
        string ReqType = string.Empty;
        string compId = string.Empty;
        string UserId = string.Empty;
        string connString = string.Empty;
        /// <summary>
        /// Result of fnGetConsolidatePo, held on the instance, so a call that throws before
        /// assigning it returns the earlier content.
        /// </summary>
        string returnjson = string.Empty;
        /// <summary>
        /// SQL for the PO type lookup in fnGetConsolidationFilter.
        /// </summary>
        string PuSql = string.Empty;
        /// <summary>
        /// Result of fnGetConsolidationFilter, held on the instance like returnjson.
        /// </summary>
        string strResJson = string.Empty;
        string glbalTm = string.Empty;
        string MPSql = string.Empty;
        string Error = "";
        /// <summary>
        /// Scratch SQL text; each method starts it with a plain assignment before appending, so
        /// text from an earlier call is replaced.
        /// </summary>
        string mSql = "";
        string StrQuery = "";
        string GMTCurDt = "";
        string GMTCurDt1 = "";
        string GMTCurTmHHMM = "";
        string GMTCurTmHHMMSS = "";
        string GMTCurDtTm = "";
        string GMTCurDateTime = "";
        string GMTCurDtTm1 = "";
        string CurDts = "";
        string CurDts1 = "";
        string GmtCurrentDT = "";
        string CurDtTMM = "";

        string Type = "";
        string CURRENCY_FORMAT = "";
        string CURRENCY_DELIMIT = "";
        int VAL_DECIM_LIMIT = 0;
        string CurrFmt = "";

        private string fnGetConsolidatePo(Hashtable Param)
        {
            // Doubling single quotes lets the value sit inside a quoted SQL literal. Absent keys
            // become empty strings and still go into the mandatory join conditions.
            string mCompId = Param["COMPID"] == null ? "" : Param["COMPID"].ToString().Trim().Replace("'", "''");
            string FromDt = Param["FROM_DT"] == null ? "" : Param["FROM_DT"].ToString().Trim().Replace("'", "''");
            string ToDt = Param["TO_DT"] == null ? "" : Param["TO_DT"].ToString().Trim().Replace("'", "''");
            string Basis = Param["BASIS"] == null ? "" : Param["BASIS"].ToString().Trim().Replace("'", "''");
            string PoType = Param["PO_TY_ID"] == null ? "" : Param["PO_TY_ID"].ToString().Trim().Replace("'", "''");
            // The three group filters go through fnSqlInListBody instead of quote doubling, and
            // its result is later wrapped as IN('...').
            string PrdGr = Param["PROD_GR_ID"] == null ? "" : fnSqlInListBody(Param["PROD_GR_ID"].ToString().Trim());
            string PrdSubGr = Param["PROD_SUB_GR_ID"] == null ? "" : fnSqlInListBody(Param["PROD_SUB_GR_ID"].ToString().Trim());
            string Supp = Param["SUPPLIER"] == null ? "" : Param["SUPPLIER"].ToString().Trim().Replace("'", "''");
            string PoStatus = Param["PO_STATUS"] == null ? "" : Param["PO_STATUS"].ToString().Trim().Replace("'", "''");
            string PrdMaj = Param["MAJ_GR_ID"] == null ? "" : fnSqlInListBody(Param["MAJ_GR_ID"].ToString().Trim());
            // PR_NO, GR_NO and ORD_BY act as switches: only the exact value "1" turns on the PR
            // number column, the GRN number column, or supplier-first ordering.
            string PrNo = Param["PR_NO"] == null ? "" : Param["PR_NO"].ToString().Trim();
            string GRNNo = Param["GR_NO"] == null ? "" : Param["GR_NO"].ToString().Trim();
            string ordBy = Param["ORD_BY"] == null ? "" : Param["ORD_BY"].ToString().Trim();
            // lastCompNm actually holds the previous row's po_trn_uid and lastComp its R_COMP_ID;
            // the loop compares against both to decide which header fields to fill.
            string lastPONo = "";
            string lastCompNm = "";
            string mCompId1 = "";
            string lastComp = "";
            
            try
            {
              
                // prod_cat_nm is the category name when inp_item_cat is 2, and otherwise the
                // PROD_ID itself.
                mSql = @"SELECT  a.disp_sr_no,convert(varchar ,a.po_dt,103) as po_dt,a.currency_id,a.po_trn_uid,  (select prod_nm1 +' ' +isnull(prod_nm2,'') from mst_prod where company_id=b.company_id and prod_id=b.prod_id and sale_ind=2) as prod_nm,  (select PROD_DETAILS from mst_prod where company_id=b.company_id and prod_id=b.prod_id and sale_ind=2) as PROD_DETAILS,  iif(b.inp_item_cat=2,(select prod_cat_nm from mst_prod_category where company_id=b.company_id and prod_cat_id=b.prod_cat_id),  b.PROD_ID) as prod_cat_nm,  b.PROD_ID,b.INP_ITEM_CAT,b.s_item_nm,b.prod_cat_id,  b.uom_id,b2.po_units,b.uom_conv_factor_base,  d2.TOT_PO_RECPT_UNIT,isnull(b.value_basis,'Q') as valueBasis,  b.status_ind,b.rate,  (select party_nm from mst_party where COMPANY_ID=a.COMPANY_ID AND PARTY_ID=a.vend_id  AND  PARTY_TY_ID='S')PARTY_NM,  (select CURRENCY_NM from mst_currency where  CURRENCY_ID=a.CURRENCY_ID)  CURRENCY_NM, ";
              
                // Optional columns go in before the status columns, and each ends in a comma, so
                // the SELECT list stays valid whichever flags are set.
                if (GRNNo == "1")
                    mSql += @" dbo.PO_FN_GET_POITEMGRNOS_A (b2.r_po_prod_uid) as grnnos, ";

                if (PrNo == "1")
                    mSql += @" dbo.PO_FN_GET_POITEMprNOS_A (b2.r_po_prod_uid) as prnnos, ";

                
                // POLineStatus uses the status, hold and return flags of the referenced line D2
                // when it exists, and the PO header's otherwise. A line with status_ind 1 and
                // apr_lvl 1 gets "(2)" appended. POLineStsClr is the last ten characters of the
                // same function result. Only POs with PO_TRN_IND 4, a matching TRN_GS_CAT and
                // PO_DT in range are joined. D2 is a left join, so lines with no reference still
                // appear.
                this.mSql = this.mSql + @"LEFT(dbo.PO_FN_ITEMSTATUS_TXT(iif(d2.po_prod_uid is null,a.status_ind,d2.status_ind),'PO',iif(d2.po_prod_uid is null,a.HLD_ind,d2.hld_ind),  iif(d2.po_prod_uid is null,a.RET_IND,d2.ret_ind)),20) +iif(b.status_ind=1 and isnull(b.apr_lvl,0)>=1,  '('+cast(isnull(b.apr_lvl,0)+1 as varchar(2))+')','') as POLineStatus ,  RIGHT(dbo.PO_FN_ITEMSTATUS_TXT(iif(d2.po_prod_uid is null,a.status_ind,d2.status_ind),'PO',iif(d2.po_prod_uid is null,a.HLD_ind,d2.hld_ind),  iif(d2.po_prod_uid is null,a.RET_IND,d2.ret_ind)),10) as POLineStsClr, (SELECT TOP 1 TAX_AMT FROM PO_PO_DET_H3 WHERE PO_TRN_UID=A.PO_TRN_UID AND TAX_ID='AMT' AND company_id=B2.R_COMP_ID) AS POVALUE ,  B2.R_COMP_ID,  (SELECT SHRT_NM FROM MST_COMPANY WHERE COMPANY_ID=B2.R_COMP_ID) AS COMP_SHRT_NM  from po_po a  inner join  " +
        " PO_PO_PROD B ON a.company_id =b.company_id and a.unit_id=b.unit_id and a.po_ty_id=b.po_ty_id  and a.po_no=b.po_no and ISNULL(a.PO_TRN_IND,0)=4 and a.TRN_GS_CAT='" + Basis + "' AND a.PO_DT BETWEEN '" + FromDt + "' AND '" + ToDt +
        "'  inner join  PO_PO_PROD_H2 B2 ON a.po_trn_uid=b2.po_trn_uid and b.po_prod_uid=b2.po_prod_uid  and B.COMPANY_ID = '" + mCompId + "'" +
        "  left outer join PO_PO_PROD D2 ON D2.po_prod_uid=b2.r_po_prod_uid ";

                // The product join is added only when a group filter is given. Its conditions sit
                // in the ON clause of an INNER JOIN, so non-matching lines are dropped just as a
                // WHERE would drop them.
                if (PrdGr != "" || PrdSubGr != "" || PrdMaj != "")
                {
                    mSql += " INNER JOIN MST_PROD PR ON PR.COMPANY_ID = B.COMPANY_ID AND PR.PROD_ID = B.PROD_ID";
                    if (PrdGr != "")
                        mSql = mSql + " AND PR.PROD_GR_ID IN('" + PrdGr + "')";
                    if (PrdSubGr != "")
                        mSql = mSql + " AND PR.PROD_SUB_GR_ID +'-'+ PR.PROD_GR_ID IN('" + PrdSubGr + "')";
                    if (PrdMaj != "")
                        this.mSql = this.mSql + " AND PROD_GR_ID IN (SELECT PROD_GR_ID FROM MST_PROD_GROUP WHERE COMPANY_ID='" + mCompId + "' and MAJ_GRP_ID in ('" + PrdMaj + "'))";
                }
                // WHERE must follow every join and precede the optional filters and ORDER BY,
                // which fixes the order of these appends.
                mSql = mSql + " WHERE A.COMPANY_ID ='" + mCompId + "'";

                if (!string.IsNullOrEmpty(PoType))
                    mSql = mSql + " AND a.po_ty_id='" + PoType + "' ";

                if (PoStatus != "")
                    mSql = mSql + " AND B.STATUS_IND='" + PoStatus + "'";
                // The supplier is compared with = as one vendor id, despite the parentheses.
                if (Supp != "")
                    mSql = mSql + " AND A.VEND_ID = ('" + Supp + "')";
                // Both orderings keep lines sorted by disp_sr_no and then r_comp_id. The loop's
                // comparison with the previous row depends on this order.
                if (ordBy == "1")
                    mSql += " order by A.VEND_ID,a.disp_sr_no,b2.r_comp_id,b.sr_no";
                else
                    mSql += " order by a.disp_sr_no,b2.r_comp_id,b.sr_no ";
                
                DataTable po = objCon.GetDatatable(mSql);
                // Columns are added without a type, so each is a string column and the numbers
                // assigned later are stored as text. Columns never set stay DBNull.
                DataTable dtOutput = new DataTable();
                dtOutput.Columns.Add("disp_sr_no");
                dtOutput.Columns.Add("po_dt");
                dtOutput.Columns.Add("PARTY_NM");
                dtOutput.Columns.Add("COMP_SHRT_NM");
                dtOutput.Columns.Add("prod_cat_nm");
                dtOutput.Columns.Add("POLineStatus");
                dtOutput.Columns.Add("rate");
                dtOutput.Columns.Add("CURRENCY_NM");
                dtOutput.Columns.Add("uom_id");
                dtOutput.Columns.Add("prod_nm");
                dtOutput.Columns.Add("Remarks");
                dtOutput.Columns.Add("grnnos");
                dtOutput.Columns.Add("prnnos");
                dtOutput.Columns.Add("Balunit");
                dtOutput.Columns.Add("TOT_PO_RECPT_UNIT");
                dtOutput.Columns.Add("po_units");
                dtOutput.Columns.Add("POLineStsClr");
                dtOutput.Columns.Add("PROD_ID");
                dtOutput.Columns.Add("POVALUE");
                dtOutput.Columns.Add("PROD_DETAILS");
                
                // With no rows the empty table is still serialized, giving an empty JSON array.
                if (po.Rows.Count > 0)
                {
                    foreach (DataRow dr in po.Rows)
                    {
                        
                        DataRow PoPrint = dtOutput.NewRow();
                        // A database null comes back as DBNull, not null, and its ToString() is an
                        // empty string, so such fields end up as "".
                        string PONo = dr["disp_sr_no"] == null ? "" : dr["disp_sr_no"].ToString().Trim();
                        string PODate = dr["po_dt"] == null ? "" : dr["po_dt"].ToString().Trim();
                        string trnId = dr["po_trn_uid"] == null ? "" : dr["po_trn_uid"].ToString().Trim();
                        string prodId = dr["PROD_ID"] == null ? "" : dr["PROD_ID"].ToString().Trim();
                        string rComp = dr["R_COMP_ID"] == null ? "" : dr["R_COMP_ID"].ToString().Trim();
                        string prodcatnm = dr["prod_cat_nm"] == null ? "" : dr["prod_cat_nm"].ToString().Trim();

                        mCompId1 = dr["R_COMP_ID"].ToString().Trim();

                        // Header fields are filled only when po_trn_uid differs from the previous
                        // row's. Rows T1/C1, T1/C1, T1/C2, T2/C1 give a full header, a blank
                        // header, the company name only, and a full header again.
                        lastPONo = trnId;
                        if (lastPONo != lastCompNm)
                        {
                            PoPrint["disp_sr_no"] = PONo;
                            PoPrint["po_dt"] = PODate;
                            PoPrint["PARTY_NM"] = dr["PARTY_NM"].ToString().Trim();
                            PoPrint["POVALUE"] = dr["POVALUE"].ToString().Trim();
                            PoPrint["COMP_SHRT_NM"] = dr["COMP_SHRT_NM"].ToString().Trim();
                        }
                        else if(mCompId1 != lastComp)
                        {
                            PoPrint["COMP_SHRT_NM"] = dr["COMP_SHRT_NM"].ToString().Trim();
                        }

                        PoPrint["prod_cat_nm"] = prodcatnm;
                        PoPrint["PROD_ID"] = dr["PROD_ID"].ToString().Trim();
                        PoPrint["prod_nm"] = dr["prod_nm"].ToString().Trim();
                        PoPrint["uom_id"] = dr["uom_id"].ToString().Trim();
                        PoPrint["CURRENCY_NM"] = dr["CURRENCY_NM"].ToString().Trim();
                        PoPrint["rate"] = dr["rate"].ToString().Trim();
                        PoPrint["POLineStatus"] = dr["POLineStatus"].ToString().Trim();
                        double balUnits = 0;
                        double OrdUnits = 0;
                        double prodUnits = (dr["po_units"] != null && dr["po_units"].ToString().Trim() != "") ? Convert.ToDouble(dr["po_units"].ToString().Trim()) : 0;
                        double QtyUnits = (dr["TOT_PO_RECPT_UNIT"] != null && dr["TOT_PO_RECPT_UNIT"].ToString().Trim() != "") ? Convert.ToDouble(dr["TOT_PO_RECPT_UNIT"].ToString().Trim()) : 0;
                        double ProdConFct = (dr["uom_conv_factor_base"] != null && dr["uom_conv_factor_base"].ToString().Trim() != "") ? Convert.ToDouble(dr["uom_conv_factor_base"].ToString().Trim()) : 0;

                        // The balance is the ordered units less the received units, divided by the
                        // conversion factor. For 100 ordered, 40 received and factor 2, Balunit is
                        // 60 / 2 = 30. A factor of 0 leaves it at 0.
                        OrdUnits = prodUnits - QtyUnits;
                        if (ProdConFct != 0)
                            balUnits = OrdUnits / ProdConFct;
                        PoPrint["po_units"] = prodUnits;
                        PoPrint["TOT_PO_RECPT_UNIT"] = QtyUnits;
                        PoPrint["Balunit"] = balUnits;
                        // These columns exist in the result only when their flag added them to the
                        // SELECT, so reading them without the flag would throw.
                        if (PrNo == "1")
                            PoPrint["prnnos"] = dr["prnnos"].ToString().Trim();
                        if (GRNNo == "1")
                            PoPrint["grnnos"] = dr["grnnos"].ToString().Trim();
                        PoPrint["Remarks"] = dr["PROD_DETAILS"].ToString().Trim();

                        PoPrint["POLineStsClr"] = dr["POLineStsClr"].ToString().Trim();
                        
                        dtOutput.Rows.Add(PoPrint);
                        // This row's PO and company are stored only after the row is built, so the
                        // next row compares against them.
                        lastCompNm = lastPONo;
                        lastComp = mCompId1;
                    }
                }
                // Json.NET writes a DataTable as an array of objects, one per row, keyed by column
                // name.
                returnjson = JsonConvert.SerializeObject(dtOutput);

            }
            catch (Exception Ex)
            {
                this.clsDbLog.fnCreateLogtoDB(Ex.Message.ToString(), this.compId, this.UserId, this.connString, "INV2", "fnGetConsolidatePo", null, null, null, null, null);
            }
            return returnjson;
        }

        /// <summary>
        /// Returns JSON with Prod, Pty and MajGr, each an array of id/value rows for filter
        /// dropdowns.
        /// </summary>
        private string fnGetConsolidationFilter(Hashtable Param)
        {
            string mStoreId = Param["STORE_ID"] == null ? "" : fnSqlInListBody(Param["STORE_ID"].ToString().Trim());
            string mMGrp = Param["MAJ_GRP_ID"] == null ? "" : fnSqlInListBody(Param["MAJ_GRP_ID"].ToString().Trim());
            string mCGr = Param["COST_GR_ID"] == null ? "" : fnSqlInListBody(Param["COST_GR_ID"].ToString().Trim());
            // COMPID may carry several ids. The group queries wrap it in IN('...'), but the PO
            // type query compares it with =.
            string mCompId = Param["COMPID"] == null ? "" : fnSqlInListBody(Param["COMPID"].ToString().Trim());
            // This method reads "Basis", while fnGetConsolidatePo reads "BASIS". A default
            // Hashtable compares keys case-sensitively.
            string mBasis = Param["Basis"] == null ? "" : Param["Basis"].ToString().Trim();
            string mPermit = Param["NFIND"] == null ? "" : Param["NFIND"].ToString().Trim();
            string mprocesstyp = Param["vCaseId"] == null ? "" : Param["vCaseId"].ToString().Trim();
            string mloginunit = Param["UnitId"] == null ? "" : Param["UnitId"].ToString().Trim();
            
            try
            {
                // Lists product groups that are mapped to a store. The LEFT JOIN to STR_STORE
                // supplies COST_GR_ID for the optional cost-group filter.
                mSql = @"SELECT DISTINCT PROD_GR_ID as id,PROD_GR_NM as value FROM MST_PROD_GROUP PG 
                           INNER JOIN STR_STORE_PROD_GROUP B ON PG.COMPANY_ID=B.COMPANY_ID AND PG.PROD_GR_ID=B.APPL_PROD_GR_ID 
                           LEFT JOIN STR_STORE C ON C.COMPANY_ID=B.COMPANY_ID AND C.STORE_ID=B.STORE_ID 
                           WHERE PG.COMPANY_ID IN ('" + mCompId + "')";
                if (mStoreId != "")
                    mSql = mSql + " AND B.STORE_ID IN ('" + mStoreId + "') ";
                if (mMGrp != "")
                    mSql = mSql + " AND PG.MAJ_GRP_ID IN ('" + mMGrp + "') ";
                if (mCGr != "")
                    mSql = mSql + " AND C.COST_GR_ID IN ('" + mCGr + "') ";
                // Ordering by column 2 sorts by the group name.
                mSql += " order by 2 ";

                DataTable dtProd = objCon.GetDatatable(mSql);
                // When NFIND is "1", PO types are limited to those listed in AAPO0M0004 for the
                // compId and UserId fields.
                if (mPermit == "1")
                {
                    PuSql = "Select "
                            + " PO_TY_ID   as id,PO_TY_NM as value FROM PO_TYPE "
                            + " WHERE (INDENT_APPL_IND = 2 or INDENT_APPL_IND = 1) and "
                            + "PO_TY_ID IN (SELECT PO_TY_ID FROM AAPO0M0004 WHERE COMPANY_ID = '" + compId.Trim().Replace("'", "''") + "' AND "
                            + " upper(USER_ID) = '" + UserId + "') and"
                            + " UPPER(COMPANY_ID) = '" + mCompId + "'";
                    // "G" keeps types whose gs_ind is null. Any other value, including an absent
                    // key, keeps types where it is set.
                    if (mBasis == "G")
                        PuSql += @" And gs_ind is null ";
                    else
                        PuSql += @"And gs_ind is not null ";
                }
                else
                {
                    PuSql = "Select "
                            + "PO_TY_ID  as id,PO_TY_NM as value FROM PO_TYPE "
                            + " WHERE (INDENT_APPL_IND = 2 or INDENT_APPL_IND = 1) "
                            + " and "
                            + " UPPER(COMPANY_ID) = '" + mCompId + "'";
                    if (mBasis == "G")
                        PuSql += @" And gs_ind is null ";
                    else
                        PuSql += @"And gs_ind is not null ";
                }

                DataTable dtip = objCon.GetDatatable(PuSql);

                // Major groups take only the company filter, not the store or cost-group filters
                // used for product groups.
                mSql = @"SELECT DISTINCT MG.MAJ_GRP_ID as id,MG.MAJ_GRP_NM as value FROM MST_PROD_GROUP PG 
                           INNER JOIN STR_STORE_PROD_GROUP b ON PG.COMPANY_ID=B.COMPANY_ID AND PG.PROD_GR_ID=B.APPL_PROD_GR_ID 
                            INNER JOIN AAMSTM0061 MG ON PG.COMPANY_ID=MG.COMPANY_ID AND PG.MAJ_GRP_ID=MG.MAJ_GRP_ID 
                           LEFT JOIN STR_STORE C ON C.COMPANY_ID=B.COMPANY_ID AND C.STORE_ID=B.STORE_ID 
                           WHERE PG.COMPANY_ID IN ('" + mCompId + "') ";
                DataTable dtMajGr = objCon.GetDatatable(mSql);

                // The property names become the JSON keys the caller reads.
                var allitems = new
                {
                    Prod = dtProd,
                    Pty = dtip,
                    MajGr = dtMajGr
                };
                strResJson = JsonConvert.SerializeObject(allitems);
            }
            catch (Exception Ex)
            {
                this.clsDbLog.fnCreateLogtoDB(Ex.Message.ToString(), this.compId, this.UserId, this.connString, "INV2", "MP_RPT_API.MaterialReportController.fnProductGrpLoad", null, null, null, null, null);
            }
            return strResJson;
        }
    }
}
