/*
 * Serves material-report lookups and an issue-list report. Each private method reads filter values
 * from a Hashtable, builds SQL text by concatenation, runs it through objCon and returns the rows,
 * or a count, as a JSON string. Comma-separated multi-select filters become quoted SQL IN lists
 * through the same split-and-wrap loop, repeated in several methods. The methods share class-level
 * state: compId, UserId, the SQL buffers mSql, MPSql and PuSql, and the result fields strResJson
 * and returnjson. Apart from fnCleareFiled, a failure is logged through clsDbLog and the method
 * returns whatever its result field holds at that moment. fnIssueListMainGrid also reshapes its
 * rows into per-transaction subtotals and a grand total.
 */
#region USING DIRECTIVES
using CommonFunction;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;
using MP_RPT_API.DAL;
#endregion
namespace MP_RPT_API.Controllers
{
    public partial class MaterialReportController : ApiController
    {
        #region Group Prod
        /// <summary>
        /// Returns product groups as id/value pairs, optionally narrowed by store, major group and
        /// cost group lists taken from STORE_ID, MAJ_GRP_ID and COST_GR_ID.
        /// </summary>
        private string fnProductGrpLoad(Hashtable Param)
        {
            // Each embedded single quote is doubled, so a value such as AB'C stays inside one SQL
            // literal once it is wrapped in quotes below. A missing key gives an empty string,
            // which means no filter.
            string Store_Name = Param["STORE_ID"] == null ? "" : Param["STORE_ID"].ToString().Trim().Replace("'", "''");
            string Mear_Name = Param["MAJ_GRP_ID"] == null ? "" : Param["MAJ_GRP_ID"].ToString().Trim().Replace("'", "''");
            string Cost_Name = Param["COST_GR_ID"] == null ? "" : Param["COST_GR_ID"].ToString().Trim().Replace("'", "''");
            try
            {
                // Turns a comma-separated list into a quoted IN list. For example, S1,S2 becomes
                // 'S1','S2'. Items are not trimmed, so S1, S2 yields 'S1',' S2' with the leading
                // space kept.
                if (Store_Name != "")
                {
                    string[] str1 = Store_Name.Split(',');
                    if (str1.Length > 0)
                    {
                        Store_Name = "";
                        for (int i = 0; i < str1.Length; i++)
                        {
                            if (Store_Name == "")
                                Store_Name = "'" + str1[i] + "'";
                            else
                                Store_Name = Store_Name + ",'" + str1[i] + "'";
                        }
                    }
                }
                if (Mear_Name != "")
                {
                    string[] str2 = Mear_Name.Split(',');
                    if (str2.Length > 0)
                    {
                        Mear_Name = "";
                        for (int i = 0; i < str2.Length; i++)
                        {
                            if (Mear_Name == "")
                                Mear_Name = "'" + str2[i] + "'";
                            else
                                Mear_Name = Mear_Name + ",'" + str2[i] + "'";
                        }
                    }
                }
                if (Cost_Name != "")
                {
                    string[] str3 = Cost_Name.Split(',');
                    if (str3.Length > 0)
                    {
                        Cost_Name = "";
                        for (int i = 0; i < str3.Length; i++)
                        {
                            if (Cost_Name == "")
                                Cost_Name = "'" + str3[i] + "'";
                            else
                                Cost_Name = Cost_Name + ",'" + str3[i] + "'";
                        }
                    }
                }

                // DISTINCT is needed because one group mapped to several stores in
                // STR_STORE_PROD_GROUP would otherwise appear once per store. compId is placed
                // inside a single pair of quotes, so it is matched as one value.
                mSql = "SELECT DISTINCT PROD_GR_ID as id,PROD_GR_NM as value FROM MST_PROD_GROUP PG " +
                       " INNER JOIN STR_STORE_PROD_GROUP B ON PG.COMPANY_ID=B.COMPANY_ID AND PG.PROD_GR_ID=B.APPL_PROD_GR_ID " +
                       " LEFT JOIN STR_STORE C ON C.COMPANY_ID=B.COMPANY_ID AND C.STORE_ID=B.STORE_ID " +
                       " WHERE PG.COMPANY_ID IN ('" + compId + "')";
                if (Store_Name != "")
                    mSql = mSql + " AND B.STORE_ID IN (" + Store_Name + ") ";
                if (Mear_Name != "")
                    mSql = mSql + " AND PG.MAJ_GRP_ID IN (" + Mear_Name + ") ";
                // C comes from a LEFT JOIN, but a condition on C.COST_GR_ID in WHERE drops rows
                // that have no matching store. With this filter the join therefore behaves like an
                // inner join.
                if (Cost_Name != "")
                    mSql = mSql + " AND C.COST_GR_ID IN (" + Cost_Name + ") ";
                // Order by 2 sorts on the second selected column, the group name returned as
                // value.
                mSql += " order by 2 ";
                DataTable dt = objCon.GetDatatable(mSql);
                strResJson = JsonConvert.SerializeObject(dt);
            }
            catch (Exception e)
            {
                // The exception is logged and not rethrown, so the caller gets the current content
                // of strResJson.
                clsDbLog.fnCreateLogtoDB(e.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnProductGrpLoad");
            }
            return strResJson;
        }

        /// <summary>
        /// Counts companies in a list whose MAT_MUL_IND is not 1, and returns that count serialized
        /// as JSON.
        /// </summary>
        private string fnCleareFiled(Hashtable Param)
        {
            string CompID = Param["COMPID"] == null ? "" : Param["COMPID"].ToString().Trim();
            if (CompID != "")
            {
                // The COMPID parameter only decides whether the list is built. The values
                // themselves come from splitting the class field compId on commas, with quotes
                // doubled per item.
                string[] str2 = compId.Split(',');
                CompID = "";
                if (str2.Length > 0)
                {
                    for (int i = 0; i < str2.Length; i++)
                    {
                        if (CompID == "")
                            CompID = "'" + str2[i].Replace("'", "''") + "'";
                        else
                            CompID = CompID + ",'" + str2[i].Replace("'", "''") + "'";
                    }
                }
            }
            try
            {
                string Count = "";
                // The result is a single scalar. Getstringvalue's text is passed straight to the
                // serializer, so the JSON is a quoted string rather than a number.
                mSql = "SELECT  COUNT(*)  FROM MST_COMPANY " +
                    " WHERE MAT_MUL_IND < >1 AND COMPANY_ID in (" + CompID.Trim() + ")";
                Count = objCon.Getstringvalue(mSql);
                returnjson = JsonConvert.SerializeObject(Count);
            }
            catch (Exception e) { }
            return returnjson;
        }
        #endregion

        #region Sub Group Prod
        /// <summary>
        /// Lists product subgroups that belong to the comma-separated group ids in PrdGrpID, sorted
        /// by subgroup name.
        /// </summary>
        private string fnProductSubGrpLoad(Hashtable Param)
        {
            string Product_Grp_Name = Param["PrdGrpID"] != null ? Param["PrdGrpID"].ToString().Trim().Replace("'", "''") : "";
            if (Product_Grp_Name != "")
            {
                string[] str2 = Product_Grp_Name.Split(',');
                Product_Grp_Name = "";
                if (str2.Length > 0)
                {
                    for (int i = 0; i < str2.Length; i++)
                    {
                        if (Product_Grp_Name == "")
                            Product_Grp_Name = "'" + str2[i] + "'";
                        else
                            Product_Grp_Name = Product_Grp_Name + ",'" + str2[i] + "'";
                    }
                }
            }
            try
            {
                // The id column joins the subgroup id and the group id with a hyphen. A subgroup
                // id that occurs under two selected groups therefore still gives two distinct ids.
                MPSql = " select prod_SUB_GR_ID , prod_SUB_GR_NM AS value ,prod_SUB_GR_ID+'-'+PROD_GR_ID as id from MST_PROD_SUBGROUP "
                + " where  COMPANY_ID IN ('" + compId + "') and PROD_GR_ID IN(" + Product_Grp_Name + ")";
                MPSql += " ORDER BY PROD_SUB_GR_NM ASC";
                DataTable dt = objCon.GetDatatable(MPSql);
                strResJson = JsonConvert.SerializeObject(dt);
            }

            catch (Exception e)
            {
                clsDbLog.fnCreateLogtoDB(e.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnProductSubGrpLoad");
            }
            return strResJson;
        }
        #endregion

        #region Product
        /// <summary>
        /// Finds products with SALE_IND 2 whose trimmed first and second names, joined by a space,
        /// contain the text in ProdNM.
        /// </summary>
        private string fnProduct(Hashtable Param)
        {
            string ProdNM = Param["ProdNM"] != null ? Param["ProdNM"].ToString().Trim().Replace("'", "''") : "";
            try
            {
                PuSql = " SELECT PROD_ID AS id ,CONCAT(LTRIM(RTRIM(PROD_NM1)),' ',LTRIM(RTRIM(PROD_NM2))) AS value,"
                      + "CONCAT(LTRIM(RTRIM(PROD_NM1)),' ',LTRIM(RTRIM(PROD_NM2))) AS PROD_NM2 from MST_PROD  where company_id='"
                      + compId.Trim() + "'";
                // ProdNM sits between two % wildcards, so it matches anywhere in the joined name.
                // An empty ProdNM matches every product that passes the other conditions.
                PuSql += " AND SALE_IND = 2 " +
                    " AND CONCAT(LTRIM(RTRIM(PROD_NM1)),' ',LTRIM(RTRIM(PROD_NM2))) LIKE '%" + ProdNM + "%' " +
                    " ORDER BY PROD_NM1 ASC ";
                DataTable dt = objCon.GetDatatable(PuSql);
                strResJson = JsonConvert.SerializeObject(dt);
            }
            catch (Exception e)
            {
                clsDbLog.fnCreateLogtoDB(e.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnProduct");
            }
            return strResJson;
        }
        #endregion

        #region Supplier
        /// <summary>
        /// Lists suppliers (PARTY_TY_ID 'S') of the current company whose BLACK_LIST_IND is 'A',
        /// sorted by name.
        /// </summary>
        private string fnSupplierLoad(Hashtable Param)
        {
            string Ref_Type = Param["APPROVE_VEND_IND"] != null ? Param["APPROVE_VEND_IND"].ToString().Trim() : "";
            try
            {
                PuSql = "SELECT A.PARTY_NM AS value, RTRIM(LTRIM(A.PARTY_ID)) AS id "
                    + " FROM MST_PARTY A WHERE A.PARTY_TY_ID = 'S' AND COMPANY_ID='" + compId + "'";
                // When APPROVE_VEND_IND is 1, only parties that appear in PO_VEND_PROD for this
                // company are kept. Any other value, including empty, applies no such restriction.
                if (Ref_Type == "1")
                {
                    PuSql = PuSql + "AND A.PARTY_ID IN "
                           + "(SELECT DISTINCT PARTY_ID FROM PO_VEND_PROD B WHERE B.COMPANY_ID = '" + compId + "')";
                }

                PuSql += "AND A.BLACK_LIST_IND='A' ";
                PuSql += "ORDER BY A.PARTY_NM ASC ";
                DataTable dt = objCon.GetDatatable(PuSql.Trim());
                strResJson = JsonConvert.SerializeObject(dt);
            }
            catch (Exception e)
            {
                clsDbLog.fnCreateLogtoDB(e.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnSupplierLoad");
            }
            return strResJson;
        }
        #endregion

        #region stock transfer Store
        /// <summary>
        /// Lists the stores the current user may pick as a transfer store. These are goods or
        /// service stores with STOCK_IND 1 or 3 and no INACTIVE_IND.
        /// </summary>
        private string fnccTransferstore(Hashtable Param)
        {
            try
            {
                // The LEFT JOIN to STR_PRIVLD brings in a privilege row only for this UserId. The
                // WHERE clause then keeps a store when the company's STR_CONTROL has
                // USER_PRIVLD_IND 0 or null, or when such a row exists.
                MPSql = "   SELECT   A.STORE_ID AS id, A.STORE_NM AS value "
                    + " From STR_STORE A INNER JOIN "
                    + " STR_CONTROL T ON T.COMPANY_ID=A.COMPANY_ID "

                    + "  LEFT OUTER JOIN STR_PRIVLD D ON D.COMPANY_ID=A.COMPANY_ID AND D.APPL_STORE_ID=A.STORE_ID AND D.USER_ID='" + UserId + "'"
                    + "  WHERE (A.COMPANY_ID) = '" + compId.Trim() + "'  AND A.APPL_GS_CAT IN('S','G') and  "
                    + "\tA.STOCK_IND in \t";
                // This continues the same statement begun above, and the tab characters there are
                // only whitespace. STORE_NM is the sort key.
                MPSql += "(1,3) AND "
                + "  A.INACTIVE_IND IS NULL AND (ISNULL(T.USER_PRIVLD_IND,0)=0 OR D.USER_ID='" + UserId + "')ORDER BY A.STORE_NM  ASC";
                DataTable dt = objCon.GetDatatable(MPSql);
                returnjson = JsonConvert.SerializeObject(dt);
            }
            catch (Exception e)
            {
                clsDbLog.fnCreateLogtoDB(e.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnccTransferstore");
            }
            return returnjson;
        }
        #endregion

        #region Transcation Type
        /// <summary>
        /// Returns the transaction types with RECPT_ISSUE_IND 'I' or 'J'. The selected columns are
        /// id and value plus every column of STR_TRN_TYPE_V2.
        /// </summary>
        private string fnTranscationType(Hashtable Param)
        {
            try
            {
                MPSql = " SELECT STR_TRN_TY_ID AS id ,STR_TRN_TY_NM AS value ,* "
                     + " FROM STR_TRN_TYPE_V2 WHERE COMPANY_ID='" + compId.Trim() + "' AND RECPT_ISSUE_IND IN ('I','J')";
                DataTable dt = objCon.GetDatatable(MPSql);
                returnjson = JsonConvert.SerializeObject(dt);
            }
            catch (Exception e)
            {
                clsDbLog.fnCreateLogtoDB(e.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnTranscationType");
            }
            return returnjson;
        }
        #endregion

        #region Issue List
        /// <summary>
        /// Builds the issue-list grid. Posted (STATUS 5) issue lines in a stock-post date range are
        /// read, filtered by the optional parameters, and copied into MainAppDt with subtotal and
        /// grand-total rows added.
        /// </summary>
        private string fnIssueListMainGrid(Hashtable Param)
        {
            string Frdate = Param["FrmDate"] != null ? Param["FrmDate"].ToString().Trim() : "";
            string Todate = Param["Todate"] != null ? Param["Todate"].ToString().Trim() : "";
            string Basics = Param["Basics"] != null ? Param["Basics"].ToString().Trim() : "";
            string Cat = Param["Category"] != null ? Param["Category"].ToString().Trim() : "";
            // These multi-select and id values have quotes doubled because they are later placed
            // inside SQL literals. Basics, Category, Type and the two ordering and transfer flags
            // are only compared against fixed codes.
            string GRPID = Param["ddlGroup"] != null ? Param["ddlGroup"].ToString().Trim().Replace("'", "''") : "";
            string StoreID = Param["ddlStoreCC"] != null ? Param["ddlStoreCC"].ToString().Trim().Replace("'", "''") : "";
            // ddlStoreCC1 is a single store id compared with equality. ddlStoreCC is a comma list
            // turned into an IN list below.
            string StoreID1 = Param["ddlStoreCC1"] != null ? Param["ddlStoreCC1"].ToString().Trim().Replace("'", "''") : "";
            string Type = Param["Type"] != null ? Param["Type"].ToString().Trim() : "";
            string GRP_PROD = Param["ddlproductGroup"] != null ? Param["ddlproductGroup"].ToString().Trim().Replace("'", "''") : "";
            string SGRP_PROD = Param["ddlProductSubGroup"] != null ? Param["ddlProductSubGroup"].ToString().Trim().Replace("'", "''") : "";
            string PROD = Param["hddlchkprod_1"] != null ? Param["hddlchkprod_1"].ToString().Trim().Replace("'", "''") : "";
            string DEPARTMENT = Param["ddlDepartment"] != null ? Param["ddlDepartment"].ToString().Trim().Replace("'", "''") : "";
            string TRN_TYPE_ID = Param["ddlTranscationtype"] != null ? Param["ddlTranscationtype"].ToString().Trim().Replace("'", "''") : "";
            string ISSUE_TRNTYPE_ID = Param["ddlIssueTRNType"] != null ? Param["ddlIssueTRNType"].ToString().Trim() : "";
            string ddlStockTransfer = Param["ddlStockTransfer"] != null ? Param["ddlStockTransfer"].ToString().Trim() : "";
            // The five blocks below apply the same rewrite to store, product group, subgroup,
            // department and transaction type. For example, D1,D2 becomes 'D1','D2'.
            if (StoreID != "")
            {
                string[] str1 = StoreID.Split(',');
                StoreID = "";
                if (str1.Length > 0)
                {
                    for (int i = 0; i < str1.Length; i++)
                    {
                        if (StoreID == "")
                            StoreID = "'" + str1[i] + "'";
                        else
                            StoreID = StoreID + ",'" + str1[i] + "'";
                    }
                }
            }
            if (GRP_PROD != "")
            {
                string[] str1 = GRP_PROD.Split(',');
                GRP_PROD = "";
                if (str1.Length > 0)
                {
                    for (int i = 0; i < str1.Length; i++)
                    {
                        if (GRP_PROD == "")
                            GRP_PROD = "'" + str1[i] + "'";
                        else
                            GRP_PROD = GRP_PROD + ",'" + str1[i] + "'";
                    }
                }
            }
            if (SGRP_PROD != "")
            {
                string[] str1 = SGRP_PROD.Split(',');
                SGRP_PROD = "";
                if (str1.Length > 0)
                {
                    for (int i = 0; i < str1.Length; i++)
                    {
                        if (SGRP_PROD == "")
                            SGRP_PROD = "'" + str1[i] + "'";
                        else
                            SGRP_PROD = SGRP_PROD + ",'" + str1[i] + "'";
                    }
                }
            }
            if (DEPARTMENT != "")
            {
                string[] str1 = DEPARTMENT.Split(',');
                DEPARTMENT = "";
                if (str1.Length > 0)
                {
                    for (int i = 0; i < str1.Length; i++)
                    {
                        if (DEPARTMENT == "")
                            DEPARTMENT = "'" + str1[i] + "'";
                        else
                            DEPARTMENT = DEPARTMENT + ",'" + str1[i] + "'";
                    }
                }
            }
            if (TRN_TYPE_ID != "")
            {
                string[] str1 = TRN_TYPE_ID.Split(',');
                TRN_TYPE_ID = "";
                if (str1.Length > 0)
                {
                    for (int i = 0; i < str1.Length; i++)
                    {
                        if (TRN_TYPE_ID == "")
                            TRN_TYPE_ID = "'" + str1[i] + "'";
                        else
                            TRN_TYPE_ID = TRN_TYPE_ID + ",'" + str1[i] + "'";
                    }
                }
            }
            // The output table holds every column as an untyped string column. Column lookups on a
            // DataTable ignore case, so the later write to TRANSFER_STR_TRN_SNO lands in
            // transfer_str_trn_sno.
            DataTable MainAppDt = new DataTable();
            MainAppDt.Columns.Add("C_C");
            MainAppDt.Columns.Add("G_S");
            MainAppDt.Columns.Add("TRANSCATION");
            MainAppDt.Columns.Add("STOCK_POST_DT");
            MainAppDt.Columns.Add("STORE_NM");
            MainAppDt.Columns.Add("DISP_SRNO");
            MainAppDt.Columns.Add("STR_TRN_DT");
            MainAppDt.Columns.Add("STR_TRN_TY_NM");
            MainAppDt.Columns.Add("SHRT_NM");
            MainAppDt.Columns.Add("Total");
            MainAppDt.Columns.Add("PROD_ID");
            MainAppDt.Columns.Add("INP_ITEM_CAT");
            MainAppDt.Columns.Add("PROD_NM");
            MainAppDt.Columns.Add("UM");
            MainAppDt.Columns.Add("LAND_RATE_BASE");
            MainAppDt.Columns.Add("LAND_VAL_BASE");
            MainAppDt.Columns.Add("UPDATE_BY");
            MainAppDt.Columns.Add("STR_TRN_UID");
            MainAppDt.Columns.Add("UPDATE_DT");
            MainAppDt.Columns.Add("VAL_DECIM_LIMIT");
            MainAppDt.Columns.Add("CREATE_TM");
            MainAppDt.Columns.Add("RECPT_ISSUE_QTY");
            MainAppDt.Columns.Add("ITEM_NARRATION");
            MainAppDt.Columns.Add("ISSUE_NARRATION");
            MainAppDt.Columns.Add("sub_ac_nm");
            MainAppDt.Columns.Add("transfer_str_trn_sno");
            MainAppDt.Columns.Add("REF_NO");
            MainAppDt.Columns.Add("PRODIDPRODCATNM");
            MainAppDt.Columns.Add("MRDISPNO");
            MainAppDt.Columns.Add("BASIS");
            MainAppDt.Columns.Add("UOMDECMIAL");
            MainAppDt.Columns.Add("FROMSTORE");
            // GRTOTAL accumulates LAND_VAL_BASE over every returned line for the final Gr.Total
            // row.
            double GRTOTAL = 0;
            double TOTAL = 0;
            try
            {
                // IIF shows the product id for ordinary lines and the category name when
                // INP_ITEM_CAT is set. PROD_NM likewise takes the product's two names for category
                // 0 and S_ITEM_NM for category 2. The TI and TIS joins bring in the linked
                // transfer document number and its store as REF_NO and FROMSTORE.
                MPSql = " SELECT CASE B.TRN_GS_CAT WHEN 'G'  THEN 'Goods' When 'S' Then 'Services' end as BASIS,"
                +" TI.DISP_SRNO AS REF_NO,IIF(ISNULL(A.INP_ITEM_CAT,0)=0,A.PROD_ID,PC.PROD_CAT_NM) AS PRODIDPRODCATNM,F.DISP_NO as MRDISPNO, "
                      + " C.STORE_NM,B.DISP_SRNO, CONVERT (VARCHAR,B.STR_TRN_DT,103) AS STR_TRN_DT, "
                      + " CONVERT (VARCHAR,B.STOCK_POST_DT,103) AS STOCK_POST_DT,F.DISP_NO,H.STR_TRN_TY_NM, " 
            + " TIS.STORE_NM AS FROMSTORE, "
            + " SUM(LAND_VAL_BASE )  OVER (PARTITION BY A.STR_TRN_UID) AS TOTAL, "
                      + " E.PROD_ID,A.INP_ITEM_CAT,CASE ISNULL(A.INP_ITEM_CAT,0) " +
                      " WHEN 0 THEN isnull(E.PROD_NM1,'')+' '+isnull (E.PROD_NM2,'') WHEN 2 THEN S_ITEM_NM END AS PROD_NM " +
                      " ,  A.UOM_ID,A.LAND_RATE_BASE,A.LAND_VAL_BASE, B.UPDATE_BY, CONVERT (VARCHAR,B.UPDATE_DT,103) " +
                      "  AS UPDATE_DT, B.SUB_AC_NM,B.TRANSFER_STR_TRN_SNO, " +
                      " B.STR_TRN_UID ,U.VAL_DECIM_LIMIT, " +
                      " CASE LEN(ISNULL(U.SHRT_NM,'')) " +
                      " WHEN 0 THEN A.UOM_ID ELSE U.SHRT_NM END UM ,H.SHRT_NM ,A.RECPT_ISSUE_QTY,E.PROD_CAT_ID,A.PROD_DESC AS ITEM_NARRATION," +
                      " B.NARRATION AS ISSUE_NARRATION,CONVERT (VARCHAR(5),B.UPDATE_DT,108) AS CREATE_TM,U.VAL_DECIM_LIMIT AS UOMDECMIAL" +                      
                      " FROM STR_TRN_PROD A " +
                      " INNER JOIN STR_TRN B ON A.COMPANY_ID=B.COMPANY_ID AND " +
                      " A.STORE_ID=B.STORE_ID AND A.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND AND A.STR_TRN_SNO=B.STR_TRN_SNO " +
                      " INNER JOIN STR_STORE C ON C.COMPANY_ID=A.COMPANY_ID AND C.STORE_ID=A.STORE_ID " +
                      " INNER JOIN STR_TRN_TYPE_V2 H ON H.COMPANY_ID=B.COMPANY_ID AND H.RECPT_ISSUE_IND=B.RECPT_ISSUE_IND " +
                      " AND H.STR_TRN_TY_ID=B.STR_TRN_TY_ID" +
                      " LEFT OUTER JOIN MST_UOM  U ON U.UOM_ID=A.UOM_ID " +
                      " LEFT OUTER  JOIN MST_PROD E " +
                      " ON E.COMPANY_ID=A.COMPANY_ID AND E.PROD_ID=A.PROD_ID " +
            " LEFT OUTER  JOIN STR_TRN TI " +
            " ON TI.COMPANY_ID=A.COMPANY_ID AND TI.STR_TRN_UID=A.TRANSFER_STR_TRN_UID " +
            " LEFT OUTER JOIN STR_STORE TIS ON TIS.COMPANY_ID=TI.COMPANY_ID AND TIS.STORE_ID=TI.STORE_ID"+
                       " LEFT OUTER JOIN STR_MR_PROD  F ON  "+
                      "  F.MR_PROD_UID=A.MR_PROD_UID " +
                      " LEFT OUTER JOIN MST_PROD_CATEGORY  PC ON  PC.COMPANY_ID=A.COMPANY_ID AND PC.PROD_CAT_ID=A.PROD_CAT_ID" +
                      " WHERE A.COMPANY_ID='" + compId.Trim() + "' " +
                      " AND B.STATUS=5 AND B.RECPT_ISSUE_IND IN ('I','J') " +
                      "     AND b.STOCK_POST_DT BETWEEN '" + DateConvertion(Frdate).Replace("'", "''") + "' AND '" + DateConvertion(Todate).Replace("'", "''") + "' ";
                // Category 1 keeps stores whose STR_CC_IND is 0 or null, and 2 keeps those with 2.
                // Any other value adds no condition.
                if (Cat.Trim() == "1")
                {
                    MPSql += " AND ISNULL(C.STR_CC_IND,0) =0";
                }
                if (Cat.Trim() == "2")
                {
                    MPSql += " AND ISNULL(C.STR_CC_IND,0) =2";
                }

                // G and S restrict the store's APPL_GS_CAT. Any other Basics value leaves both
                // kinds in.
                if (Basics.Trim() == "G")
                {
                    MPSql += " AND C.APPL_GS_CAT IN('G')    ";
                }
                if (Basics.Trim() == "S")
                {
                    MPSql += " and c.APPL_GS_CAT IN('S')";
                }
                if (StoreID.Trim() != "")
                {
                    MPSql = MPSql + " AND C.STORE_ID IN (" + StoreID.Trim() + ")";
                }
                if (StoreID1.Trim() != "")
                {
                    MPSql = MPSql + " AND C.STORE_ID='" + StoreID1.Trim() + "'";
                }
                // A department filter matches a line whose COST_ID is the id of a store belonging
                // to one of the listed departments.
                if (DEPARTMENT != "")
                {
                    MPSql = MPSql + " AND A.COST_ID IN (SELECT STORE_ID FROM STR_STORE WHERE COMPANY_ID = '" + compId.Trim() + "' AND DEPART_ID IN (" + DEPARTMENT.Trim() + "))";
                }
                if (GRP_PROD != "")
                {
                    MPSql = MPSql + "  AND  E.PROD_GR_ID IN(" + GRP_PROD.Trim() + ")";
                }
                if (SGRP_PROD != "")
                {
                    MPSql = MPSql + "  and  E.PROD_SUB_GR_ID IN(" + SGRP_PROD.Trim() + ")";
                }
                // Only a single product id is applied, compared with equality.
                if (PROD != "")
                {
                    MPSql = MPSql + " AND e.PROD_ID='" + PROD.Trim() + "'";
                }
                if (TRN_TYPE_ID != "")
                {
                    MPSql = MPSql + " AND H.STR_TRN_TY_ID IN(" + TRN_TYPE_ID.Trim() + ")";
                }
                // ddlStockTransfer 2 excludes type I2, 3 keeps only I2, and other values show
                // both.
                if (ddlStockTransfer == "2") MPSql += " AND H.STR_TRN_TY_ID <>'I2' ";
                if (ddlStockTransfer == "3") MPSql += " AND H.STR_TRN_TY_ID ='I2' ";
                // A store group id limits lines to stores listed under that group in AASTRM0042.
                if (GRPID != "")
                {
                    MPSql = MPSql + " AND A.STORE_ID in (SELECT STORE_ID FROM AASTRM0042 WHERE COMPANY_ID='" + compId + "' AND STR_GR_ID= '" + GRPID + "') ";
                }
                // The first sort key depends on ddlIssueTRNType: 1 sorts by stock-post date, 2 by
                // transaction date, and anything else starts with the store name. Store name and
                // STR_TRN_UID always come last, which keeps each transaction's lines adjacent, as
                // the subtotal loop below requires.
                MPSql += " ORDER BY";
                if (ISSUE_TRNTYPE_ID == "1")
                {
                    MPSql += " B.STOCK_POST_DT,";
                }
                if (ISSUE_TRNTYPE_ID == "2")
                {
                    MPSql += " B.STR_TRN_DT,";
                }
                MPSql +="   C.STORE_NM,B.STR_TRN_UID ";
                DataTable dt = objCon.GetDatatable(MPSql);
                // CHK holds the current line's transaction uid and CHKEnd the previous one.
                // LANDVALTORT is the running subtotal of the current transaction.
                string CHK = "";
                string CHKEnd = "";
                double LANDVALTORT = 0;
                double LANDVALTORTGr = 0;
                DataRow dr = null;
                foreach (DataRow dr1 in dt.Rows)
                {
                    dr = MainAppDt.NewRow();
                    CHK = dr1["STR_TRN_UID"].ToString().Trim();

                    // A change of uid closes the previous transaction. Its Total row is added
                    // first, then a fresh row is started for the current line. For uids 7, 7, 9
                    // the output is 7, 7, Total, 9, Total, Gr.Total.
                    if (CHK != CHKEnd && CHKEnd != "")
                    {
                        dr["LAND_VAL_BASE"] = LANDVALTORT;
                        dr["UM"] = "Total";
                        MainAppDt.Rows.Add(dr);
                        dr = MainAppDt.NewRow();
                        LANDVALTORT = 0;
                    }

                    // Document-level fields are filled only on the first line of each transaction,
                    // so the grid shows them once per group.
                    if (CHKEnd != CHK)
                    {
                        dr["DISP_SRNO"] = dr1["DISP_SRNO"].ToString().Trim();
                        dr["STR_TRN_DT"] = dr1["STR_TRN_DT"].ToString().Trim();
                        dr["STOCK_POST_DT"] = dr1["STOCK_POST_DT"].ToString().Trim();
                        dr["SHRT_NM"] = dr1["SHRT_NM"];
                        dr["BASIS"] = dr1["BASIS"].ToString().Trim();
                        dr["STORE_NM"] = dr1["STORE_NM"].ToString().Trim();
                        dr["STR_TRN_TY_NM"] = dr1["STR_TRN_TY_NM"].ToString().Trim();
                    }
                    // Line-level fields are copied for every row, with text values trimmed.
                    dr["PROD_ID"] = dr1["PROD_ID"].ToString().Trim();
                    dr["FROMSTORE"] = dr1["FROMSTORE"].ToString().Trim();
                    dr["PROD_NM"] = dr1["PROD_NM"].ToString().Trim();
                    dr["CREATE_TM"] = dr1["CREATE_TM"].ToString().Trim();
                    dr["UM"] = dr1["UM"].ToString().Trim();
                    dr["UPDATE_BY"] = dr1["UPDATE_BY"].ToString().Trim();
                    dr["UPDATE_DT"] = dr1["UPDATE_DT"].ToString().Trim();
                    dr["STR_TRN_UID"] = dr1["STR_TRN_UID"];
                    dr["VAL_DECIM_LIMIT"] = dr1["VAL_DECIM_LIMIT"];
                    dr["LAND_VAL_BASE"] = dr1["LAND_VAL_BASE"];
                    dr["LAND_RATE_BASE"] = dr1["LAND_RATE_BASE"];
                    dr["ITEM_NARRATION"] = dr1["ITEM_NARRATION"].ToString().Trim();
                    dr["RECPT_ISSUE_QTY"] = dr1["RECPT_ISSUE_QTY"];
                    dr["ISSUE_NARRATION"] = dr1["ISSUE_NARRATION"];
                    dr["TRANSFER_STR_TRN_SNO"] = dr1["TRANSFER_STR_TRN_SNO"].ToString().Trim();
                    dr["UOMDECMIAL"] = dr1["UOMDECMIAL"].ToString().Trim();
                    dr["PRODIDPRODCATNM"] = dr1["PRODIDPRODCATNM"].ToString().Trim();
                    dr["MRDISPNO"] = dr1["MRDISPNO"].ToString().Trim();
                    dr["REF_NO"] = dr1["REF_NO"].ToString().Trim();
                    double LANDVALTOT = dr1["LAND_VAL_BASE"] != null && dr1["LAND_VAL_BASE"].ToString().Trim() != ""
                    ? Convert.ToDouble(dr1["LAND_VAL_BASE"].ToString().Trim()) : 0;
                    {
                        GRTOTAL = GRTOTAL + LANDVALTOT;
                        LANDVALTORT = LANDVALTORT + LANDVALTOT;
                    }
                    // The line is added after the subtotal row for the previous transaction. That
                    // order puts each Total directly after its own lines.
                    MainAppDt.Rows.Add(dr);
                    // The uid is remembered so the next row can detect the start of a new
                    // transaction.
                    CHKEnd = CHK.Trim();
                }

                // The last transaction never meets a uid change inside the loop, so its Total is
                // added here, followed by Gr.Total. With no rows, neither total is added and an
                // empty table is returned.
                if (MainAppDt.Rows.Count > 0)
                {
                    dr = MainAppDt.NewRow();
                    dr["LAND_VAL_BASE"] = LANDVALTORT;
                    dr["UM"] = "Total";
                    MainAppDt.Rows.Add(dr);
                    dr = MainAppDt.NewRow();
                    dr["LAND_VAL_BASE"] = GRTOTAL;
                    dr["UM"] = "Gr.Total";
                    MainAppDt.Rows.Add(dr);
                }

                strResJson = JsonConvert.SerializeObject(MainAppDt);
            }
            catch (Exception e)
            {
                // On failure the partly built MainAppDt is discarded, and the method returns
                // whatever strResJson already held.
                clsDbLog.fnCreateLogtoDB(e.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnIssueListMainGrid");
            }

            return strResJson;
        }
        #endregion

    }

}
