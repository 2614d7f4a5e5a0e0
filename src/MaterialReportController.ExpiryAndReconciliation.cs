/*
 * Builds JSON strings for inventory report screens: an expiry listing per store with product-group
 * totals (optionally regrouped into sub-group totals), a physical stock reconciliation listing,
 * and lookup lists of stores and active users. Each entry method reads its filters from a
 * Hashtable. It queries SQL Server either through a stored procedure or through parameterised text
 * run by fnGetParamDatatable, then serialises the resulting DataTable with Json.NET. Results go
 * into the class member returnjson, and the SQL text into MPSql; all methods here share both
 * members. On an exception the string-returning methods log the message through clsDbLog and
 * return returnjson as it already stood.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Data;
using System.Data.SqlClient;
using Newtonsoft.Json;      //need the JSON library for json 'serialize' during 'return'
using CommonFunction;
using MP_RPT_API.DAL;
using System.Text;

namespace MP_RPT_API.Controllers
{
    public partial class MaterialReportController : ApiController
    {
        /// <summary>
        /// Runs PRC_M_EXPITEMLIST for one company and store and copies its rows into dt1. Each time
        /// PRODGR_NM changes it inserts a "ProductGroup Total" row. After the loop it adds one for
        /// the last group, then a "Grand Total" row. When groupwice is "2" the finished table is
        /// passed through subgroup, which adds sub-group totals as well; otherwise dt1 is
        /// serialised as is.
        /// </summary>
        private string fnCCStoreData(Hashtable Param)
        {
            DataView dv = new DataView();
            DataTable dt1 = new DataTable();
            try
            {


                object objValue;
                string exp_itm = string.Empty;

                // Missing keys become empty strings. SORT_ON alone defaults to "0", and does so
                // for an empty value too, because Convert.ToString of null yields an empty string.
                string asOn_dt = Param["C_DATE"] == null ? "" : Param["C_DATE"].ToString().Trim();
                string CC_STORE = Param["CC_STORE"] == null ? "" : Param["CC_STORE"].ToString().Trim();
                string ProductID = Param["ProductID"] == null ? "" : Param["ProductID"].ToString().Trim();
                string SORT_ON = string.IsNullOrEmpty(Convert.ToString(Param["SORT_ON"])) ? "0" : Param["SORT_ON"].ToString().Trim();
                string ProductGroup = Param["ProductGroup"] == null ? "" : Param["ProductGroup"].ToString().Trim();
                string groupwice = Param["groupwice"] == null ? "" : Param["groupwice"].ToString().Trim();
                string SortBy = Param["SortBy"] == null ? "" : Param["SortBy"].ToString().Trim();
                string chkprod = Param["chkprod"] == null ? "" : Param["chkprod"].ToString().Trim();

                // A chkprod of "0" discards any product list, so the procedure receives an empty
                // @PRODIDS.
                if (chkprod == "0")
                { ProductID = ""; }


                string fromdt = fnDateConvertion(asOn_dt);
                DataSet ds = new DataSet();
                string lasttype = "";
                string types = "";
                double GrandTotal = 0.0, exis2 = 0;
                string ty2 = string.Empty;
                string gcflag = string.Empty;

                // The connection is opened explicitly for the stored procedure and closed once the
                // DataSet is filled; everything after that works in memory.
                using (SqlConnection ConnecDB = new SqlConnection(connString))
                {
                    using (SqlCommand Dbcommand = new SqlCommand("PRC_M_EXPITEMLIST", ConnecDB))
                    {

                        ConnecDB.Open();
                        Dbcommand.CommandType = CommandType.StoredProcedure;
                        Dbcommand.Parameters.AddWithValue("@COMPANYID", compId);
                        Dbcommand.Parameters.AddWithValue("@STOREID", CC_STORE);
                        Dbcommand.Parameters.AddWithValue("@PRODGRID", ProductGroup);
                        Dbcommand.Parameters.AddWithValue("@PRODIDS", ProductID);
                        Dbcommand.Parameters.AddWithValue("@SORTON", SORT_ON);
                        // @SCFORDT gets the as-on date through DateConvertion, while @EXPITEM is
                        // always sent as an empty string.
                        Dbcommand.Parameters.AddWithValue("@SCFORDT", DateConvertion(asOn_dt));
                        Dbcommand.Parameters.AddWithValue("@EXPITEM", exp_itm);
                        Dbcommand.Parameters.AddWithValue("@SORTID", SortBy);

                        SqlDataAdapter sda = new SqlDataAdapter(Dbcommand);
                        ds.Clear();
                        sda.Fill(ds);
                        ConnecDB.Close();

                        // Every column is added by name only, so each holds strings; numeric
                        // values, totals included, are stored as text.
                        dt1.Columns.Add("PRODGR_NM");
                        dt1.Columns.Add("PRODID");
                        dt1.Columns.Add("PRODNM1");
                        dt1.Columns.Add("PRODUOM");
                        dt1.Columns.Add("RECPTISSUE_QTY");
                        dt1.Columns.Add("EXPIRYDT");
                        dt1.Columns.Add("AVGRATE");
                        dt1.Columns.Add("STRTRN_SNO");
                        dt1.Columns.Add("STRTRN_DT");
                        dt1.Columns.Add("SUBAC_NM");
                        dt1.Columns.Add("STCKQTY");
                        dt1.Columns.Add("PRODGR_ID");
                        dt1.Columns.Add("PRODSUB_GR_ID");
                        dt1.Columns.Add("PRODSGR_NM");
                        dt1.Columns.Add("REFNO");
                        dt1.Columns.Add("PRODSNO");
                        dt1.Columns.Add("DAYDIF");
                        dt1.Columns.Add("VAL");

                        dv = new DataView(ds.Tables[0]);
                        dv.Sort = "PRODID";
                        foreach (DataRow dr in dv.Table.Rows)
                        {
                            DataRow newRow;
                            newRow = dt1.NewRow();
                            // types holds the current row's product group and lasttype the
                            // previous one; a change between them is what triggers a subtotal.
                            types = dr["PRODGR_NM"].ToString().Trim();
                            newRow["PRODGR_NM"] = dr["PRODGR_NM"].ToString().Trim();
                            newRow["PRODID"] = dr["PRODID"].ToString().Trim();
                            newRow["PRODNM1"] = dr["PRODNM1"].ToString().Trim();
                            newRow["PRODUOM"] = dr["PRODUOM"].ToString().Trim();
                            newRow["RECPTISSUE_QTY"] = dr["RECPTISSUE_QTY"].ToString().Trim();
                            newRow["EXPIRYDT"] = dr["EXPIRYDT"].ToString().Trim();
                            newRow["AVGRATE"] = dr["AVGRATE"].ToString().Trim();
                            newRow["STRTRN_SNO"] = dr["STRTRN_SNO"].ToString().Trim();
                            newRow["STRTRN_DT"] = dr["STRTRN_DT"].ToString().Trim();
                            newRow["SUBAC_NM"] = dr["SUBAC_NM"].ToString().Trim();
                            newRow["STCKQTY"] = dr["STCKQTY"].ToString().Trim();
                            newRow["PRODGR_ID"] = dr["PRODGR_ID"].ToString().Trim();
                            newRow["PRODSUB_GR_ID"] = dr["PRODSUB_GR_ID"].ToString().Trim();
                            newRow["PRODSGR_NM"] = dr["PRODSGR_NM"].ToString().Trim();
                            newRow["REFNO"] = dr["REFNO"].ToString().Trim();
                            newRow["PRODSNO"] = dr["PRODSNO"].ToString().Trim();
                            newRow["DAYDIF"] = dr["DAYDIF"].ToString().Trim();
                            newRow["VAL"] = dr["VAL"].ToString().Trim();

                            // The first row sees an empty lasttype, so no total is written before
                            // it; each later change closes off the previous group. Example: groups
                            // A, A, B give rows A, A, total(A), B.
                            if (lasttype != types)
                            {
                                if (lasttype != "")
                                {
                                    DataRow newRow1 = dt1.NewRow();
                                    // The subtotal sums every row already in dt1 with the previous
                                    // group name, not only the latest run, so rows of one group
                                    // must arrive together for the figure to cover just that
                                    // block. Total rows have no PRODGR_NM, so the filter never
                                    // counts them. Doubling single quotes keeps a name such as
                                    // O'Neil a valid filter literal.
                                    DataTable dty = new DataView(dt1) { RowFilter = "PRODGR_NM='" + lasttype.Trim().Replace("'", "''") + "'" }.ToTable();
                                    GrandTotal = 0;
                                    for (int j = 0; j < dty.Rows.Count; j++)
                                    {
                                        // When VAL is empty, the row adds nothing to the total.
                                        exis2 = 0;
                                        // Example: VAL values "12.5", "" and "7.5" give a subtotal
                                        // of 20.
                                        if (!string.IsNullOrEmpty(dty.Rows[j]["VAL"].ToString()))
                                            exis2 = Convert.ToDouble(dty.Rows[j]["VAL"].ToString());
                                        GrandTotal = GrandTotal + exis2;
                                    }

                                    // Total rows carry only a label in EXPIRYDT and the sum in
                                    // VAL; every other column stays null.
                                    newRow1["EXPIRYDT"] = "ProductGroup Total";
                                    newRow1["VAL"] = GrandTotal;
                                    dt1.Select("", "PRODID ASC");
                                    dt1.Rows.Add(newRow1);

                                }
                                // The current row is added right after any total, so each total
                                // sits directly under the group it closes.
                                dt1.Rows.Add(newRow);
                            }
                            else
                            {
                                dt1.Rows.Add(newRow);
                            }
                            lasttype = types.Trim();
                        }
                        // After the loop the last group still needs its total, computed the same
                        // way. With no rows at all, lasttype is empty, the filter matches nothing
                        // and a zero total is added; the grand total's Sum over an empty table
                        // then yields DBNull, so its VAL is an empty string.
                        DataTable dty1 = new DataView(dt1) { RowFilter = "PRODGR_NM='" + lasttype.Trim().Replace("'", "''") + "'" }.ToTable();
                        GrandTotal = 0;
                        for (int i = 0; i < dty1.Rows.Count; i++)
                        {
                            exis2 = 0;
                            if (!string.IsNullOrEmpty(dty1.Rows[i]["VAL"].ToString()))
                                exis2 = Convert.ToDouble(dty1.Rows[i]["VAL"].ToString());
                            GrandTotal = GrandTotal + exis2;
                        }

                        DataRow newRow4 = dt1.NewRow();
                        newRow4["EXPIRYDT"] = "ProductGroup Total";
                        newRow4["VAL"] = GrandTotal;
                        dt1.Rows.Add(newRow4);

                        // The grand total is computed on the procedure's own table, so the
                        // subtotal rows added to dt1 are not counted again.
                        objValue = dv.Table.Compute("Sum(VAL)", string.Empty);
                        DataRow newRow1GT = dt1.NewRow();
                        newRow1GT["EXPIRYDT"] = "Grand Total";
                        newRow1GT["VAL"] = objValue.ToString();
                        dt1.Rows.Add(newRow1GT);
                        if (groupwice == "2")
                        {
                            // subgroup receives dt1 with its group and grand total rows already in
                            // place.
                            returnjson = JsonConvert.SerializeObject(subgroup(dt1));
                        }
                        else
                        {
                            returnjson = JsonConvert.SerializeObject(dt1);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a database error, is logged, and the method falls through
                // to return returnjson with whatever value it held before.
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnCCStoreData");
            }

            return returnjson;
        }

        /// <summary>
        /// Builds and runs a parameterised query listing physical stock reconciliation lines posted
        /// between F_DATE and T_DATE. Optional filters cover stores, product groups, sub-groups and
        /// one product. Returns the rows as JSON.
        /// </summary>
        private string fnStockReconReport(Hashtable Param)
        {
            try
            {
                string query = string.Empty;
                string query1 = string.Empty;
                string query2 = string.Empty;
                string query3 = string.Empty;
                string sStore = Param["Product_Group"] == null ? "" : Param["Product_Group"].ToString().Trim();
                string pgrpid = Param["ProductSubGroup"] == null ? "" : Param["ProductSubGroup"].ToString().Trim();
                string sON = Param["Sort_On"] == null ? "" : Param["Sort_On"].ToString().Trim();
                string SCFORDT = Param["F_DATE"] == null ? "" : Param["F_DATE"].ToString().Trim();
                string CCSTORE = Param["CC_STORE"] == null ? "" : Param["CC_STORE"].ToString().Trim();
                string as_of_dt = Param["T_DATE"] == null ? "" : Param["T_DATE"].ToString().Trim();
                string prodid = Param["P_ID"] == null ? "" : Param["P_ID"].ToString().Trim();
                List<SqlParameter> sqlParams = new List<SqlParameter>();
                int pIndex = 0;

                // prodid is reused to hold the SQL fragment once its value has been bound to
                // @PRODID.
                if (prodid != "")
                {
                    sqlParams.Add(new SqlParameter("@PRODID", prodid));
                    prodid = "And A.PROD_ID=@PRODID";
                }

                // sON ends up concatenated into ORDER BY, so it is reduced to one of two fixed
                // column expressions. "2" sorts by product name; "1", empty or any other value
                // sorts by product id.
                if (sON != "")
                {
                    if (sON == "1") sON = " SP.PROD_ID";
                    if (sON == "2") sON = "MP.PROD_NM1";
                }
                if (sON != " SP.PROD_ID" && sON != "MP.PROD_NM1") sON = " SP.PROD_ID";

                // Each list value gets its own parameter named from pIndex. All three lists share
                // that counter, so names never repeat. Example: CC_STORE "S1,S2" and Product_Group
                // "G1" give AND SP.STORE_ID IN (@P0,@P1) and AND MP.PROD_GR_ID IN (@P2).
                if (CCSTORE != "")
                {
                    var a = CCSTORE;
                    var aa = a.Split(',');
                    var build = new StringBuilder();
                    foreach (var aIndex in aa)
                    {
                        string pName = "@P" + pIndex++;
                        sqlParams.Add(new SqlParameter(pName, aIndex));
                        build.Append(pName + ",");
                    }
                    // A non-empty string always splits into at least one part, so there is always
                    // a trailing comma to drop. Parts are not trimmed, so "S1, S2" binds " S2".
                    build.Length = build.Length - 1;
                    query = "AND SP.STORE_ID IN (" + build + ")";
                }

                if (sStore != "")
                {
                    var b = sStore;
                    var bb = b.Split(',');
                    var build = new StringBuilder();
                    foreach (var bIndex in bb)
                    {
                        string pName = "@P" + pIndex++;
                        sqlParams.Add(new SqlParameter(pName, bIndex));
                        build.Append(pName + ",");
                    }
                    build.Length = build.Length - 1;
                    query1 = "AND MP.PROD_GR_ID IN (" + build + ")";
                }

                if (pgrpid != "")
                {
                    var c = pgrpid;
                    // Sub-group ids are separated by hyphens, unlike the comma-separated stores
                    // and groups.
                    var cc = c.Split('-');
                    var build = new StringBuilder();
                    foreach (var cIndex in cc)
                    {
                        string pName = "@P" + pIndex++;
                        sqlParams.Add(new SqlParameter(pName, cIndex));
                        build.Append(pName + ",");
                    }
                    build.Length = build.Length - 1;
                    query2 = "AND MP.PROD_SUB_GR_ID IN (" + build + ")";
                }

                // compId falls back to an empty string when null. Both dates go through
                // DateConvertion before binding, and the BETWEEN filter on the posting date
                // includes both ends.
                sqlParams.Add(new SqlParameter("@COMPID", compId ?? ""));
                sqlParams.Add(new SqlParameter("@FDATE", DateConvertion(SCFORDT)));
                sqlParams.Add(new SqlParameter("@TDATE", DateConvertion(as_of_dt)));
                // VAR_QTY is computed stock minus physical stock, and VAL prices that difference
                // at PHY_RATE. Example: computed 10, physical 7 and rate 5 give VAR_QTY 3 and VAL
                // 15. TRN_DT is formatted with SQL Server style 103, day/month/year.
                MPSql = " Select SP.COMPANY_ID,SP.STORE_ID,SP.PROD_ID,SP.STOCK_QTY ,UM.VAL_DECIM_LIMIT,MP.PROD_UOM,SP.STOCK_VAL,SP.AVG_RATE,MP.PROD_NM1 ,SS.STORE_NM ,A.*,(A.COMP_STOCK-A.PHY_STOCK) AS VAR_QTY ,CONVERT(VARCHAR,C.TRN_DT,103) AS TRN_DT ,MP.PROD_GR_ID,MP.PROD_SUB_GR_ID,((A.COMP_STOCK-A.PHY_STOCK)*A.PHY_RATE) As VAL from  STR_PHY_RECON C  INNER JOIN STR_PHY_RECON_DET A on C.COMPANY_ID=A.COMPANY_ID  AND C.STORE_ID=A.STORE_ID AND C.TRN_SNO=A.TRN_SNO INNER Join STR_PROD_STOCK  as SP (NOLOCK) on  A.COMPANY_ID=SP.COMPANY_ID AND A.STORE_ID= SP.STORE_ID AND SP.PROD_ID=A.PROD_ID inner join STR_STORE as SS  (NOLOCK)  on ss.COMPANY_ID =sp.COMPANY_ID and ss.STORE_ID=sp.STORE_ID INNER JOIN  MST_PROD AS MP (NOLOCK)ON SP.COMPANY_ID=MP.COMPANY_ID AND SP.PROD_ID=MP.PROD_ID LEFT JOIN MST_UOM UM ON UM.UOM_ID=MP.PROD_UOM  where a.company_id=@COMPID and c.PHY_STOCK_POST_DT between @FDATE and @TDATE " + query + query2 + prodid + query1 + " ORDER BY SS.STORE_ID," + sON;
                DataTable dt = fnGetParamDatatable(MPSql, sqlParams);
                returnjson = JsonConvert.SerializeObject(dt);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnStockReconReport");
            }
            return returnjson;
        }

        /// <summary>
        /// Lists the company's stores as id/value pairs sorted by name, limited to stores the
        /// current user may see whose STOCK_IND is 1 or 3.
        /// </summary>
        private string fnStoredGet(Hashtable Param)
        {
            try
            {
                // When USER_PRIVLD_IND in STR_CONTROL is 0 or null, every store of the company
                // qualifies. Otherwise only stores with a matching STR_PRIVLD row for this user
                // survive the left join, because the user condition sits in its ON clause.
                MPSql = @" SELECT   A.STORE_ID AS id, A.STORE_NM AS value From STR_STORE A INNER JOIN STR_CONTROL T ON T.COMPANY_ID=A.COMPANY_ID " +
       " LEFT OUTER JOIN STR_PRIVLD D ON D.COMPANY_ID=A.COMPANY_ID " +
       " AND D.APPL_STORE_ID=A.STORE_ID AND D.USER_ID=@USERID " +
        " WHERE (A.COMPANY_ID) IN (@COMPID) " +
        " AND\tA.STOCK_IND in \t(1,3) AND " +
       " (ISNULL(T.USER_PRIVLD_IND,0)=0 OR D.USER_ID=@USERID) ORDER BY A.STORE_NM ASC";
                List<SqlParameter> sqlParams = new List<SqlParameter>();
                // UserId and compId are trimmed, which throws if either is null; the catch below
                // logs that like any other error.
                sqlParams.Add(new SqlParameter("@USERID", UserId.Trim()));
                sqlParams.Add(new SqlParameter("@COMPID", compId.Trim()));
                DataTable dt = fnGetParamDatatable(MPSql, sqlParams);
                returnjson = JsonConvert.SerializeObject(dt);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnStoredGet");
            }
            return returnjson;

        }

        /// <summary>
        /// Copies a table shaped like the dt1 built in fnCCStoreData into a new table with the same
        /// columns. Whenever PRODSGR_NM changes it inserts a "Product Sub-Group Total" row, and it
        /// ends with a "Grand Total" row. On an error it logs and returns the rows built so far.
        /// </summary>
        private DataTable subgroup(DataTable subgrp)
        {
            string exp_P_NM = string.Empty;
            string exp_GR_NM = string.Empty;
            DataTable GroupIssue = new DataTable();
            double GrandTotal = 0, exis2 = 0;
            try
            {
                GroupIssue.Columns.Add("PRODGR_NM");
                GroupIssue.Columns.Add("PRODID");
                GroupIssue.Columns.Add("PRODNM1");
                GroupIssue.Columns.Add("PRODUOM");
                GroupIssue.Columns.Add("RECPTISSUE_QTY");
                GroupIssue.Columns.Add("EXPIRYDT");
                GroupIssue.Columns.Add("AVGRATE");
                GroupIssue.Columns.Add("STRTRN_SNO");
                GroupIssue.Columns.Add("STRTRN_DT");
                GroupIssue.Columns.Add("SUBAC_NM");
                GroupIssue.Columns.Add("STCKQTY");
                GroupIssue.Columns.Add("PRODGR_ID");
                GroupIssue.Columns.Add("PRODSUB_GR_ID");
                GroupIssue.Columns.Add("PRODSGR_NM");
                GroupIssue.Columns.Add("REFNO");
                GroupIssue.Columns.Add("PRODSNO");
                GroupIssue.Columns.Add("DAYDIF");
                GroupIssue.Columns.Add("VAL");

                // Rows are processed in input order, and sub-group changes are detected only
                // between neighbouring rows.
                foreach (DataRow dr in subgrp.Rows)
                {
                    DataRow newRow;
                    newRow = GroupIssue.NewRow();
                    // Total rows coming from fnCCStoreData have no sub-group name, so they read as
                    // an empty name here. That change closes the sub-group before them and resets
                    // exp_P_NM, so no total is written for the blank ones. Example: rows X, X,
                    // ProductGroup Total, Y yield X, X, Sub-Group Total(X), ProductGroup Total, Y.
                    exp_GR_NM = dr["PRODSGR_NM"].ToString().Trim();
                    newRow["PRODGR_NM"] = dr["PRODGR_NM"].ToString().Trim();
                    newRow["PRODID"] = dr["PRODID"].ToString().Trim();
                    newRow["PRODNM1"] = dr["PRODNM1"].ToString().Trim();
                    newRow["PRODUOM"] = dr["PRODUOM"].ToString().Trim();
                    newRow["RECPTISSUE_QTY"] = dr["RECPTISSUE_QTY"].ToString().Trim();
                    newRow["EXPIRYDT"] = dr["EXPIRYDT"].ToString().Trim();
                    newRow["AVGRATE"] = dr["AVGRATE"].ToString().Trim();
                    newRow["STRTRN_SNO"] = dr["STRTRN_SNO"].ToString().Trim();
                    newRow["STRTRN_DT"] = dr["STRTRN_DT"].ToString().Trim();
                    newRow["SUBAC_NM"] = dr["SUBAC_NM"].ToString().Trim();
                    newRow["STCKQTY"] = dr["STCKQTY"].ToString().Trim();
                    newRow["PRODGR_ID"] = dr["PRODGR_ID"].ToString().Trim();
                    newRow["PRODSUB_GR_ID"] = dr["PRODSUB_GR_ID"].ToString().Trim();
                    newRow["PRODSGR_NM"] = dr["PRODSGR_NM"].ToString().Trim();
                    newRow["REFNO"] = dr["REFNO"].ToString().Trim();
                    newRow["PRODSNO"] = dr["PRODSNO"].ToString().Trim();
                    newRow["DAYDIF"] = dr["DAYDIF"].ToString().Trim();
                    newRow["VAL"] = dr["VAL"].ToString().Trim();
                    if (exp_P_NM != exp_GR_NM)
                    {
                        if (exp_P_NM != "")
                        {
                            DataRow newRow1 = GroupIssue.NewRow();
                            // As in fnCCStoreData, the sum covers every row already in GroupIssue
                            // with that sub-group name. Subtotal rows leave PRODSGR_NM null and
                            // copied total rows hold an empty string, so neither matches.
                            DataTable dty1 = new DataView(GroupIssue) { RowFilter = "PRODSGR_NM='" + exp_P_NM.Trim().Replace("'", "''") + "'" }.ToTable();
                            GrandTotal = 0;
                            for (int i = 0; i < dty1.Rows.Count; i++)
                            {
                                exis2 = 0;
                                if (!string.IsNullOrEmpty(dty1.Rows[i]["VAL"].ToString()))
                                    exis2 = Convert.ToDouble(dty1.Rows[i]["VAL"].ToString());
                                GrandTotal = GrandTotal + exis2;
                            }
                            newRow1["EXPIRYDT"] = "Product Sub-Group Total";
                            newRow1["VAL"] = GrandTotal;
                            GroupIssue.Rows.Add(newRow1);
                        }
                        GroupIssue.Rows.Add(newRow);
                    }
                    else
                    {
                        GroupIssue.Rows.Add(newRow);
                    }
                    exp_P_NM = exp_GR_NM.Trim();
                }
                object objValue = subgrp.Compute("Sum(VAL)", string.Empty);
                DataRow newRow1GT = GroupIssue.NewRow();
                newRow1GT["EXPIRYDT"] = "Grand Total";
                newRow1GT["VAL"] = objValue.ToString();
                GroupIssue.Rows.Add(newRow1GT);
            }
            catch (Exception ex)
            {
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.subgroup");
            }
            return GroupIssue;
        }

        /// <summary>
        /// Returns the company's users with Active_id 1 as UserId/UserNm pairs in JSON; Param is
        /// not read.
        /// </summary>
        private string fnLoadUser(Hashtable Param)
        {
            {
                try
                {
                    MPSql = " SELECT USER_ID as UserId , E1 as UserNm  FROM mst_User WHERE COMPANY_ID = @COMPID And Active_id =1";
                    List<SqlParameter> sqlParams = new List<SqlParameter>();
                    sqlParams.Add(new SqlParameter("@COMPID", compId.Trim()));
                    DataTable dt = fnGetParamDatatable(MPSql, sqlParams);
                    returnjson = JsonConvert.SerializeObject(dt);
                }
                catch (Exception ex)
                {
                    clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnLoadUser");
                }
                return returnjson;
            }
        }

        /// <summary>
        /// Returns the same privilege-filtered store list as fnStoredGet but without the STOCK_IND
        /// condition, so every store the user may see is included whatever its stock indicator.
        /// </summary>
        private string fnstore(Hashtable Param)           //to display store name in frontend
        {
            {
                try
                {

                    MPSql = " SELECT   A.STORE_ID AS id, A.STORE_NM AS value From STR_STORE A INNER JOIN STR_CONTROL T ON T.COMPANY_ID=A.COMPANY_ID " +
                            " LEFT OUTER JOIN STR_PRIVLD D ON D.COMPANY_ID=A.COMPANY_ID " +
                            " AND D.APPL_STORE_ID=A.STORE_ID AND D.USER_ID=@USERID " +
                            " WHERE (A.COMPANY_ID) = @COMPID " +
                            " AND (ISNULL(T.USER_PRIVLD_IND,0)=0 OR D.USER_ID=@USERID) ORDER BY A.STORE_NM ";
                    List<SqlParameter> sqlParams = new List<SqlParameter>();
                    sqlParams.Add(new SqlParameter("@USERID", UserId.Trim()));
                    sqlParams.Add(new SqlParameter("@COMPID", compId.Trim()));
                    DataTable dt = fnGetParamDatatable(MPSql, sqlParams);
                    returnjson = JsonConvert.SerializeObject(dt);
                }
                catch (Exception ex)
                {
                    clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fntypestore");
                }
                return returnjson;
            }
        }

        /// <summary>
        /// Runs sql with the given parameters and returns the filled table. The adapter opens and
        /// closes the connection itself. Nothing is caught here, so errors surface in the caller's
        /// catch block.
        /// </summary>
        private DataTable fnGetParamDatatable(string sql, List<SqlParameter> sqlParams)
        {
            DataTable dt = new DataTable();
            using (SqlConnection ConnecDB = new SqlConnection(connString))
            {
                using (SqlCommand Dbcommand = new SqlCommand(sql, ConnecDB))
                {
                    // A SqlParameter can belong to only one command's collection at a time, so
                    // each caller builds a fresh list for every call.
                    Dbcommand.Parameters.AddRange(sqlParams.ToArray());
                    SqlDataAdapter sda = new SqlDataAdapter(Dbcommand);
                    sda.Fill(dt);
                }
            }
            return dt;
        }

    }
}
