/*
 * Builds a high-value stock report from a Hashtable of request filters and returns it as a JSON
 * string. The comma lists become quoted SQL IN lists. Those lists, the optional single values and
 * a sort order chosen by GROUPBY or GROUPLVL2 and PROPERTYGROUP are concatenated into one stock
 * query, which runs through objCon. The rows that come back, sorted so that each break key is
 * contiguous, are copied into a string-typed DataTable, with subtotal rows inserted whenever the
 * company or group key changes. The method relies on class members it does not declare (compId,
 * UserId, connString, objCon, mSql, MPSql, returnjson), so its result also depends on the state
 * they hold.
 */
using System;
using System.Collections;
using System.Net.Http;
using System.Web.Http;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using System.Transactions;
using System.Data.SqlClient;
using System.Data;
using MP_RPT_API.DAL;
using Newtonsoft.Json.Linq;
using CommonFunction;

namespace MP_RPT_API.Controllers
{
    public partial class MaterialReportController : ApiController
    {
        #region HightValueStockItems
        /// <summary>
        /// Builds the high-value stock report as a JSON array of rows. Query rows come first, then
        /// label rows whose CUOM holds "Prod.Grp.Total", "Major.Grp.Total", "CC Store.Total",
        /// "Property.Total" or "Gr.Total" and whose SVAL holds the running sum. When nothing
        /// matches, the array is empty and carries no total rows.
        /// </summary>
        private string fnHighValueStockItems(Hashtable Param)
        {
            // Every parameter is read the same way. A missing key or a null value becomes "",
            // otherwise its string form is trimmed, so later checks only ever compare against the
            // empty string.
            string company = (Param["COMP_ID"] == null ? "" : Param["COMP_ID"].ToString().Trim());
            string FromDate = (Param["FROM_DT"] == null ? "" : Param["FROM_DT"].ToString().Trim());
            string Group = (Param["GROUP"] == null ? "" : Param["GROUP"].ToString().Trim());
            string CostGroup = (Param["PARENT"] == null ? "" : Param["PARENT"].ToString().Trim());
            // HIGH_VALUE is kept as raw text and is not parsed here; it is only quoted and placed
            // in the SQL, so any validation happens on the database side.
            string TpvValue = (Param["HIGH_VALUE"] == null ? "" : Param["HIGH_VALUE"].ToString().Trim());
            string Store = (Param["STORE"] == null ? "" : Param["STORE"].ToString().Trim());
            string Prod_Group1 = (Param["PROD_MAJ_GROUP"] == null ? "" : Param["PROD_MAJ_GROUP"].ToString().Trim());
            string Prod_Group2 = (Param["PROD_GROUP"] == null ? "" : Param["PROD_GROUP"].ToString().Trim());
            string Prod_Group3 = (Param["PROD_SUB_GROUP"] == null ? "" : Param["PROD_SUB_GROUP"].ToString().Trim());
            // PRODUCT is a single ID and is never split, so "P1,P2" would be matched as one
            // literal product ID.
            string Prod_Id = (Param["PRODUCT"] == null ? "" : Param["PRODUCT"].ToString().Trim());
            string GroupBy = (Param["GROUPBY"] == null ? "" : Param["GROUPBY"].ToString().Trim());
            string GroupLvl2 = (Param["GROUPLVL2"] == null ? "" : Param["GROUPLVL2"].ToString().Trim());
            // Only the value "1" is tested anywhere below. Every other value, including "", gives
            // the ordering where group or store sorts first and company breaks are not tracked.
            string propertygroup = (Param["PROPERTYGROUP"] == null ? "" : Param["PROPERTYGROUP"].ToString().Trim());
            // This stays "" unless the company list holds at least two values.
            string fromcompany = "";
            // GROUPLVL2 takes precedence over GROUPBY when it is "1", "2" or "3". Any other value
            // leaves GROUPBY as sent. A GROUPBY outside "0" to "3" adds no ORDER BY, runs no loop
            // and returns an empty array.
            if (GroupLvl2 == "1")
                GroupBy = GroupLvl2;
            if (GroupLvl2 == "2")
                GroupBy = GroupLvl2;
            if (GroupLvl2 == "3")
                GroupBy = GroupLvl2;
            // Each list parameter is split into values, and every value is wrapped in quotes with
            // its inner quotes doubled, so it can go straight into an IN (...) list. For example,
            // "A,B'C" becomes 'A','B''C'. Values are not trimmed after the split, so "A, B" keeps
            // the space before B.
            if (Group != "")
            {
                // Split keeps empty entries, so "A,,B" becomes 'A','','B' and a trailing comma
                // adds a final ''.
                string[] Groupvalues = Group.Split(',');
                Group = "";
                if (Groupvalues.Length > 0)
                {

                    // The first value starts the list and each later one is prefixed with a comma.
                    // For example, ["S1","S2"] builds 'S1' and then 'S1','S2'.
                    for (int ln = 0; ln < Groupvalues.Length; ln++)
                    {
                        if (Group == "")
                            Group = "'" + Groupvalues[ln].Replace("'", "''") + "'";
                        else
                            Group = Group + ",'" + Groupvalues[ln].Replace("'", "''") + "'";

                    }
                }
            }
            // A non-empty COMP_ID is needed. The company list goes into several IN (...) lists
            // with no guard, and an empty IN () is not valid T-SQL, so the query would fail inside
            // the try block and only be logged.
            if (company != "")
            {
                string[] Compvalues = company.Split(',');
                company = "";
                if (Compvalues.Length > 0)
                {

                    for (int ln = 0; ln < Compvalues.Length; ln++)
                    {
                        // A company list with more than one value sets fromcompany. In group modes
                        // 1 to 3, that flag decides whether a "Property.Total" row is written each
                        // time the company changes.
                        if (Compvalues.Length > 1)

                        {
                            // The flag is set on every pass once the list has two or more values.
                            // "C1,C2" sets it, and "C1" leaves it "".
                            fromcompany = "1";

                        }
                        if (company == "")
                            company = "'" + Compvalues[ln].Replace("'", "''") + "'";
                        else
                            company = company + ",'" + Compvalues[ln].Replace("'", "''") + "'";

                    }
                }
            }
            // PARENT values become CostGroup. They restrict the result to stores of the selected
            // companies whose COST_GR_ID is in this list.
            if (CostGroup != "")
            {
                string[] Retvalues = CostGroup.Split(',');
                CostGroup = "";
                if (Retvalues.Length > 0)
                {

                    for (int ln = 0; ln < Retvalues.Length; ln++)
                    {
                        if (CostGroup == "")
                            CostGroup = "'" + Retvalues[ln].Replace("'", "''") + "'";
                        else
                            CostGroup = CostGroup + ",'" + Retvalues[ln].Replace("'", "''") + "'";

                    }
                }
            }
            // STORE values are matched directly against CTE1.STORE_ID, with no company qualifier.
            if (Store != "")
            {
                string[] Retvalues = Store.Split(',');
                Store = "";
                if (Retvalues.Length > 0)
                {

                    for (int ln = 0; ln < Retvalues.Length; ln++)
                    {
                        if (Store == "")
                            Store = "'" + Retvalues[ln].Replace("'", "''") + "'";
                        else
                            Store = Store + ",'" + Retvalues[ln].Replace("'", "''") + "'";

                    }
                }
            }
            // PROD_MAJ_GROUP values are matched against MAJ_GRP_ID through MST_PROD_GROUP, not
            // against the product row itself.
            if (Prod_Group1 != "")
            {
                string[] Retvalues = Prod_Group1.Split(',');
                Prod_Group1 = "";
                if (Retvalues.Length > 0)
                {

                    for (int ln = 0; ln < Retvalues.Length; ln++)
                    {
                        if (Prod_Group1 == "")
                            Prod_Group1 = "'" + Retvalues[ln].Replace("'", "''") + "'";
                        else
                            Prod_Group1 = Prod_Group1 + ",'" + Retvalues[ln].Replace("'", "''") + "'";

                    }
                }
            }
            // PROD_GROUP values are compared directly with the product group ID from the joined
            // MST_PROD_GROUP row.
            if (Prod_Group2 != "")
            {
                string[] Retvalues = Prod_Group2.Split(',');
                Prod_Group2 = "";
                if (Retvalues.Length > 0)
                {

                    for (int ln = 0; ln < Retvalues.Length; ln++)
                    {
                        if (Prod_Group2 == "")
                            Prod_Group2 = "'" + Retvalues[ln].Replace("'", "''") + "'";
                        else
                            Prod_Group2 = Prod_Group2 + ",'" + Retvalues[ln].Replace("'", "''") + "'";

                    }
                }
            }
            // The sub-group list is split on '-' rather than ','. A caller must send sub-groups as
            // "X-Y"; a comma-separated value would be quoted as one single item.
            if (Prod_Group3 != "")
            {
                // For example, "G1-G2" becomes 'G1','G2', while "G1,G2" stays as the single value
                // 'G1,G2'.
                string[] Retvalues = Prod_Group3.Split('-');
                Prod_Group3 = "";
                if (Retvalues.Length > 0)
                {

                    for (int ln = 0; ln < Retvalues.Length; ln++)
                    {
                        if (Prod_Group3 == "")
                            Prod_Group3 = "'" + Retvalues[ln].Replace("'", "''") + "'";
                        else
                            Prod_Group3 = Prod_Group3 + ",'" + Retvalues[ln].Replace("'", "''") + "'";

                    }
                }
            }

            // Columns are added without a type, so they default to string. Numeric values from the
            // query are stored as text and serialized as JSON strings.
            DataTable dtt;
            // This one variable is reused for every output row. NewRow only creates a detached
            // row, so a row appears in din only after Rows.Add, and the variable is then pointed
            // at a fresh row before it is filled again.
            DataRow inrow;
            // din is the output table. Its column order here is the property order of every object
            // in the JSON array, whether it is a data row or a total row.
            DataTable din = new DataTable();
            din.Columns.Add("STORE_NM");
            din.Columns.Add("PROD_ID");
            din.Columns.Add("MAJ_GRP_NM");
            din.Columns.Add("PROD_SUB_GR_NM");
            din.Columns.Add("PROD_GR_NM");
            din.Columns.Add("CPRODNM");
            din.Columns.Add("CUOM");
            din.Columns.Add("SRATE");
            din.Columns.Add("SQTY");
            din.Columns.Add("SVAL");
            din.Columns.Add("CRATE");
            din.Columns.Add("CQTY");
            din.Columns.Add("CVAL");
            din.Columns.Add("DISP_SRNO");
            din.Columns.Add("TRN_QTY");
            din.Columns.Add("STR_TRN_DT");
            din.Columns.Add("PARTY_SHRT_NM");
            din.Columns.Add("VAL_DECIM_LIMIT");
            din.Columns.Add("TPV");
            din.Columns.Add("COMPANY_NM");
            din.Columns.Add("COMPANY_ID");
            din.Columns.Add("COMPANYDEC");
            din.Columns.Add("UOMDEC");
            din.Columns.Add("PROPERTYGROUGBY");
            // totsval is the grand total and is never reset. totsvalgrp is the open group subtotal
            // and is reset at each group total row. totsvalcom is the open company subtotal and is
            // reset only when a Property.Total row is written partway through the loop.
            double totsval = 0;
            double totsvalgrp = 0;
            double totsvalcom = 0;
            // comprev is the current row's company name and progrpprev its group key. productprev
            // keeps the previous row's group key so that a change can be detected on the next row.
            string storenmprev = "";
            string productprev = "";
            string progrpprev = "";
            string comprev = "";
            mSql = "";
            // The date format flag is read for the session company, compId, and not for the
            // requested company list. A flag of "1" passes FROM_DT through fnDATEFORMATHIGHVALUE;
            // any other value uses FROM_DT as typed.
            mSql = "SELECT DEF_DT_FORMAT FROM MST_COMPANY WHERE COMPANY_ID='" + compId.Trim().Replace("'", "''") + "'";
            // The lookup and the date conversion run before the try block, so an exception here
            // reaches the caller instead of being logged.
            string deformat = objCon.Getstringvalue(mSql);
            string backdt;

            if (deformat.Trim() == "1")
            {
                // Only the converted string from the call is used as the stock date. The original
                // FROM_DT text is not used on this path.
                backdt = fnDATEFORMATHIGHVALUE(FromDate);
            }
            else
            {
                backdt = FromDate;
            }
            // Only the code from here down to the serialization is covered by the logging catch.
            // The query scales quantities and rates but not values: when PROD_UOM differs from ZB,
            // SQTY and CQTY are divided by CONV_FACTOR and the rates are multiplied by it. For
            // example, a factor of 12 turns quantity 24 into 2 and rate 5 into 60, while SVAL
            // stays 120. Rows with zero quantity and zero value are excluded, and the CROSS APPLY
            // keeps only rows for which the function returns a result.
            try
            {
                // CTE1 holds stock per store and product on the chosen date for every store of the
                // selected companies. KH.TPV is the sum of SVAL per PROD_ID across all those rows,
                // grouped by PROD_ID only. A product held in two stores with values 300 and 500
                // therefore has TPV 800 on both rows. The HIGH_VALUE filter and the sort use this
                // total, not the row value.
                MPSql = @"   WITH CTE1   
                    AS(SELECT
                    A.COMPANY_ID,A.STORE_ID,A.STORE_NM,K1.PROD_ID,K1.SQTY,K1.SVAL,K1.SAVGRATE,K1.CQTY,K1.CVAL,K1.CAVGRATE
                    FROM
                    STR_STORE A   
                    CROSS APPLY STR_FN_DTSTOCKINFO_B( A.COMPANY_ID,'" + (backdt ?? "").Replace("'", "''") + @"','999999','',A.STORE_ID,NULL,NULL)
                    K1
                    WHERE A.COMPANY_ID IN("+ company +"))"+@"
                    SELECT MC.COMPANY_ID, MC.COMPANY_NM
                    ,CTE1.STORE_NM,CTE1.PROD_ID, MG.MAJ_GRP_NM,
                    PG.PROD_GR_NM, SG.PROD_SUB_GR_NM, PR.PROD_ID,                    
                    ISNULL(PR.PROD_NM1 ,'')+' ' + ISNULL(PR.PROD_NM2,'') AS CPRODNM,MC.COMPANY_NM  AS PROPERTYGROUGBY,
                    UM.VAL_DECIM_LIMIT AS UOMDEC,MC.VAL_DECIM_LIMIT AS COMPANYDEC,
						IIF(ISNULL(UM.SHRT_NM,'')='',UM.UOM_ID,UM.SHRT_NM) AS CUOM,

                    CTE1.SAVGRATE*IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR) SRATE,

                    CTE1.SQTY/IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR) SQTY,
                   
                    CTE1.SVAL, 

                    CTE1.CAVGRATE*IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR) CRATE,

                    CTE1.CQTY/IIF(PR.PROD_UOM=PR.ZB , 1 , AU.CONV_FACTOR) CQTY,



                    CTE1.CVAL,K2.DISP_SRNO,K2.TRN_QTY,convert (VARCHAR,k2.STR_TRN_DT,103) as STR_TRN_DT, K2.PARTY_SHRT_NM ,KH.TPV 

                    FROM CTE1
                    INNER JOIN
                    (SELECT SUM(CTE1.SVAL) AS TPV,PROD_ID FROM CTE1 GROUP BY PROD_ID) KH ON KH.PROD_ID=CTE1.PROD_ID
 
                    LEFT JOIN MST_PROD PR ON PR.COMPANY_ID=CTE1.COMPANY_ID AND PR.PROD_ID=CTE1.PROD_ID  

                    LEFT JOIN MST_PROD_GROUP PG ON PG.COMPANY_ID=PR.COMPANY_ID AND PG.PROD_GR_ID=PR.PROD_GR_ID

                    LEFT JOIN MST_PROD_SUBGROUP SG ON SG.COMPANY_ID=PG.COMPANY_ID AND  SG.PROD_GR_ID=PG.PROD_GR_ID AND SG.PROD_SUB_GR_ID=PR.PROD_SUB_GR_ID

                    LEFT JOIN AAMSTM0061 MG ON MG.COMPANY_ID=PG.COMPANY_ID AND MG.MAJ_GRP_ID=PG.MAJ_GRP_ID

                    LEFT OUTER JOIN MST_UOM_ALTERNATIVE AU ON AU.COMPANY_ID=PR.COMPANY_ID AND AU.PROD_ID=PR.PROD_ID
                    AND AU.FROM_UOM_ID=PR.PROD_UOM AND AU.TO_UOM_ID=PR.ZB

                    LEFT JOIN MST_UOM UM ON UM.UOM_ID=PR.PROD_UOM

                    LEFT JOIN STR_STORE C ON C.COMPANY_ID=CTE1.COMPANY_ID AND C.STORE_ID=CTE1.STORE_ID

                    LEFT JOIN MST_COMPANY MC ON MC.COMPANY_ID=CTE1.COMPANY_ID 

                      
                    CROSS APPLY DBO.STR_FN_LASTTRNINFO_A(CTE1.COMPANY_ID,CTE1.STORE_ID,CTE1.PROD_ID,'R',NULL,NULL,NULL) K2
                   
                    WHERE  CTE1.COMPANY_ID  IN ("+ company.Trim() +") AND ( SQTY<>0 OR SVAL<>0 ) ";
               
                // Each filter below appends one more AND condition to the WHERE clause, so all
                // filters that are sent must hold at once.
                if (CostGroup != "" && CostGroup != null)
                {
                    MPSql = MPSql + @" AND CTE1.STORE_ID IN (SELECT STORE_ID FROM STR_STORE WHERE COMPANY_ID in ("+ company + @" ) AND COST_GR_ID IN (" + CostGroup + ")) ";
                }
                // Store groups are resolved through AASTRM0042 for the selected companies, so a
                // store outside any listed STR_GR_ID is dropped.
                if (Group != "" && Group != null)
                {
                    MPSql = MPSql + @" AND CTE1.STORE_ID IN (SELECT STORE_ID FROM AASTRM0042 WHERE COMPANY_ID in ("+ company + @") AND STR_GR_ID in( "+ Group +") )";
                }

                // PG comes from a LEFT JOIN, but a product with no matching product group has a
                // NULL PROD_GR_ID, which fails this IN test. Setting this filter therefore also
                // removes unmatched products.
                if (Prod_Group1 != "" && Prod_Group1 != null)
                {
                    MPSql = MPSql + @" AND PG.PROD_GR_ID IN (SELECT PROD_GR_ID FROM MST_PROD_GROUP WHERE COMPANY_ID  in (" + company + @") AND MAJ_GRP_ID IN (" + Prod_Group1 + @") ) ";
                }
                // The same NULL rule applies here: only products joined to a listed product group
                // remain.
                if (Prod_Group2 != "" && Prod_Group2 != null)
                    MPSql = MPSql + " AND PG.PROD_GR_ID IN (" + Prod_Group2 + ") ";
                // Sub-group IDs come from the LEFT JOINed SG row, so products without a matching
                // sub-group are dropped when this filter is used.
                if (Prod_Group3 != "" && Prod_Group3 != null)
                    MPSql = MPSql + " AND SG.PROD_SUB_GR_ID IN (" + Prod_Group3 + ") ";
                // The product ID is compared exactly, after trimming and doubling any quotes.
                if (Prod_Id != "" && Prod_Id != null)
                    MPSql = MPSql + "AND PR.PROD_ID='" + Prod_Id.Trim().Replace("'", "''") + "' ";
                
                // The threshold is compared as a quoted literal, so SQL Server converts it to the
                // type of TPV. A value that cannot be converted makes the query fail; the error is
                // caught and logged below.
                if (TpvValue != "")
                {
                    MPSql = MPSql + " AND KH.TPV >'" + TpvValue.Trim().Replace("'", "''") + "'";

                }

                if (Store != "")
                {
                    // Store is already quoted and comma-joined above, so Trim only removes edges
                    // that the quoting cannot produce anyway.
                    MPSql = MPSql + " AND CTE1.STORE_ID in(" + Store.Trim() + ") ";

                }
                // The ORDER BY must keep the same break key adjacent that the loops below test.
                // When PROPERTYGROUP is "1", company name sorts first, so each company's rows are
                // contiguous and the per-company subtotals are correct. Otherwise, group or store
                // sorts first, and company breaks can repeat within a group.
                if (GroupBy == "0")
                {
                    if (propertygroup == "1")
                    {
                        MPSql += " ORDER BY MC.COMPANY_NM,KH.TPV DESC";
                    }
                    else
                    {
                        MPSql += " ORDER BY KH.TPV DESC ,MC.COMPANY_NM ";
                    }


                }
                // Mode 1 groups by product group name. Its loop tests PROD_GR_NM, so that column
                // must stay in this ORDER BY for the subtotals to hold.
                if (GroupBy == "1")
                {
                    if(propertygroup == "1")
                    { 
                    // This fragment and the one at 350 have no leading space. They rely on the
                    // previous clause ending with a space, which only holds when the last filter
                    // appended ends with one.
                    MPSql += "ORDER BY MC.COMPANY_NM,PG.PROD_GR_NM,KH.TPV DESC";
                    }
                    else
                    {
                        MPSql += " ORDER BY PG.PROD_GR_NM,MC.COMPANY_NM,KH.TPV DESC";

                    }

                }
                // Mode 2 groups by major group name, which its loop reads from MAJ_GRP_NM.
                if (GroupBy == "2")
                {
                    if (propertygroup == "1")
                    {
                        MPSql += " ORDER BY MC.COMPANY_NM, MG.MAJ_GRP_NM, KH.TPV DESC";
                    }
                    else
                    {
                        MPSql += " ORDER BY  MG.MAJ_GRP_NM,MC.COMPANY_NM, KH.TPV DESC";

                    }
                }

                // Mode 3 groups by store name, which its loop reads from STORE_NM.
                if (GroupBy == "3")
                {
                    if(propertygroup == "1")
                    { 
                    MPSql +=  "ORDER BY MC.COMPANY_NM,CTE1.STORE_NM, KH.TPV DESC";
                     }
                    else
                    {
                        MPSql += " ORDER BY CTE1.STORE_NM,MC.COMPANY_NM, KH.TPV DESC";

                    }
                }
                // The loops read result columns by name (COMPANY_NM, PROPERTYGROUGBY, SVAL, TPV
                // and so on), so renaming an alias in the SELECT requires the matching change
                // below.
                dtt = objCon.GetDatatable(MPSql);
               
                // Mode 0 writes "Property.Total" rows, on each company change and a closing one,
                // only when PROPERTYGROUP is "1", as the rows are then sorted by company first.
                if (GroupBy == "0")
                {
                    // Mode 0 has no group key. Rows come out in TPV order, optionally nested
                    // within company, and only company breaks produce total rows.
                    foreach (DataRow lk in dtt.Rows)
                    {
                        // A fresh row is started each pass. If a total row is written first, the
                        // variable is reassigned so that the data row does not overwrite the
                        // total.
                        inrow = din.NewRow();
                        comprev = lk["COMPANY_NM"].ToString().Trim();
                        // storenmprev holds the previous row's company name, despite its name. The
                        // empty check keeps a total row from being emitted before the first data
                        // row.
                        if (comprev != storenmprev && storenmprev != "" && propertygroup == "1")
                        {
                            inrow["CUOM"] = "Property.Total";
                            inrow["SVAL"] = totsvalcom;
                            din.Rows.Add(inrow);
                            inrow = din.NewRow();
                            totsvalcom = 0;
                        }
                        // Text fields are trimmed. Numeric fields are assigned as objects and
                        // stored through the string-typed columns, and DBNull values stay null.
                        inrow["COMPANY_NM"] = lk["COMPANY_NM"].ToString().Trim();
                        inrow["PROPERTYGROUGBY"] = lk["PROPERTYGROUGBY"].ToString().Trim();
                        inrow["COMPANY_ID"] = lk["COMPANY_ID"].ToString().Trim();
                        inrow["STORE_NM"] = lk["STORE_NM"].ToString().Trim();
                        inrow["PROD_ID"] = lk["PROD_ID"].ToString().Trim();
                        inrow["MAJ_GRP_NM"] = lk["MAJ_GRP_NM"].ToString().Trim();
                        inrow["PROD_SUB_GR_NM"] = lk["PROD_SUB_GR_NM"].ToString().Trim();
                        inrow["PROD_GR_NM"] = lk["PROD_GR_NM"].ToString().Trim();
                        inrow["CPRODNM"] = lk["CPRODNM"].ToString().Trim();
                        inrow["CUOM"] = lk["CUOM"].ToString().Trim();
                        inrow["SRATE"] = lk["SRATE"];
                        inrow["SQTY"] = lk["SQTY"];
                        inrow["SVAL"] = lk["SVAL"];
                        inrow["CRATE"] = lk["CRATE"];
                        inrow["CQTY"] = lk["CQTY"];
                        inrow["CVAL"] = lk["CVAL"];
                        inrow["DISP_SRNO"] = lk["DISP_SRNO"];
                        inrow["TRN_QTY"] = lk["TRN_QTY"];
                        inrow["STR_TRN_DT"] = lk["STR_TRN_DT"];
                        inrow["PARTY_SHRT_NM"] = lk["PARTY_SHRT_NM"].ToString().Trim();
                        inrow["UOMDEC"] = lk["UOMDEC"];
                        inrow["COMPANYDEC"] = (lk["COMPANYDEC"]);
                        inrow["TPV"] = lk["TPV"];
                        double sval = (lk["SVAL"] != null && lk["SVAL"].ToString().Trim() != "") ? Convert.ToDouble(lk["SVAL"].ToString().Trim()) : 0;
                        totsvalcom += sval;
                        totsvalgrp += sval;
                        totsval += sval;
                        din.Rows.Add(inrow);
                        storenmprev = comprev;
                        productprev = progrpprev;
                    }
                    // Each query row adds one row to din, so this test is true exactly when the
                    // query returned at least one row.
                    if (din.Rows.Count > 0)
                    {
                        if (propertygroup == "1")
                        {
                            // This closing row covers the last company, because no later row
                            // exists to trigger the break inside the loop.
                            inrow = din.NewRow();
                            inrow["CUOM"] = "Property.Total";
                            inrow["SVAL"] = totsvalcom;
                            din.Rows.Add(inrow);
                        }

                        // In mode 0, totsvalgrp is never reset, so "Gr.Total" equals the sum of
                        // every row's SVAL.
                        inrow = din.NewRow();
                        inrow["CUOM"] = "Gr.Total";
                        inrow["SVAL"] = totsvalgrp;
                        din.Rows.Add(inrow);
                    }
                }
                if (GroupBy == "1")
                {
                    // Trace with PROPERTYGROUP "1" and companies A,B, where the rows are A/G1 100,
                    // A/G2 50 and B/G1 70. At A/G2, the group change writes Prod.Grp.Total 100. At
                    // B/G1, the company change writes Prod.Grp.Total 50 and Property.Total 150.
                    // The closing rows are Prod.Grp.Total 70, Property.Total 70 and Gr.Total 220.
                    foreach (DataRow lk in dtt.Rows)
                    {
                        inrow = din.NewRow();
                        // The group key is the trimmed product group name. A NULL name becomes "",
                        // which is treated as no previous key on the following row.
                        progrpprev = lk["PROD_GR_NM"].ToString().Trim();
                        comprev = lk["COMPANY_NM"].ToString().Trim();
                        // On a company change, the open group subtotal is closed first and then
                        // the company subtotal, so a group total never spans two companies. In
                        // modes 1 to 3, this happens only when PROPERTYGROUP is "1", which sorts
                        // the rows by company first. Clearing productprev stops the group-change
                        // check below from writing a second subtotal for the same break.
                        if (comprev != storenmprev && storenmprev != "")
                        {
                            if (propertygroup == "1")
                                 {
                            inrow["CUOM"] = "Prod.Grp.Total";
                            inrow["SVAL"] = totsvalgrp;
                            din.Rows.Add(inrow);
                            inrow = din.NewRow();
                            totsvalgrp = 0;
                            productprev = "";
                                // Mid-loop Property.Total rows need a multi-value company list,
                                // while the closing Property.Total below depends only on
                                // PROPERTYGROUP. With one company, totsvalcom is never reset and
                                // the closing row equals Gr.Total.
                                if (fromcompany == "1")
                                {
                                    inrow["CUOM"] = "Property.Total";
                                    inrow["SVAL"] = totsvalcom;
                                    din.Rows.Add(inrow);
                                    inrow = din.NewRow();
                                    totsvalcom = 0;
                                }

                            }
                        }
                        // productprev holds the previous row's group key (the product group, major
                        // group or store name, depending on mode). A change closes the running
                        // group subtotal before the new row is added.
                        if (progrpprev != productprev && productprev != "")
                        {
                            // Without PROPERTYGROUP "1", rows sort by product group first, so this
                            // subtotal sums one group across all companies.
                            inrow["CUOM"] = "Prod.Grp.Total";
                            inrow["SVAL"] = totsvalgrp;
                            din.Rows.Add(inrow);
                            inrow = din.NewRow();
                            totsvalgrp = 0;
                        }
                        // In this mode, the text fields other than PROPERTYGROUGBY are copied
                        // untrimmed, so any padding from the database reaches the JSON.
                        inrow["COMPANY_NM"] = lk["COMPANY_NM"].ToString();
                        inrow["PROPERTYGROUGBY"] = lk["PROPERTYGROUGBY"].ToString().Trim();
                        inrow["COMPANY_ID"] = lk["COMPANY_ID"].ToString();
                        inrow["STORE_NM"] = lk["STORE_NM"].ToString();
                        inrow["PROD_ID"] = lk["PROD_ID"].ToString();
                        inrow["MAJ_GRP_NM"] = lk["MAJ_GRP_NM"].ToString();
                        inrow["PROD_SUB_GR_NM"] = lk["PROD_SUB_GR_NM"].ToString();
                        inrow["PROD_GR_NM"] = lk["PROD_GR_NM"].ToString();
                        inrow["CPRODNM"] = lk["CPRODNM"].ToString();
                        inrow["CUOM"] = lk["CUOM"].ToString();
                        inrow["SRATE"] = lk["SRATE"];
                        inrow["SQTY"] = lk["SQTY"];
                        inrow["SVAL"] = lk["SVAL"];
                        inrow["CRATE"] = lk["CRATE"];
                        inrow["CQTY"] = lk["CQTY"];
                        inrow["CVAL"] = lk["CVAL"];
                        inrow["DISP_SRNO"] = lk["DISP_SRNO"];
                        inrow["TRN_QTY"] = lk["TRN_QTY"];
                        inrow["STR_TRN_DT"] = lk["STR_TRN_DT"];
                        inrow["PARTY_SHRT_NM"] = lk["PARTY_SHRT_NM"].ToString();
                        inrow["UOMDEC"] = lk["UOMDEC"];
                        inrow["COMPANYDEC"] = (lk["COMPANYDEC"]);
                        inrow["TPV"] = lk["TPV"];
                        double sval = (lk["SVAL"] != null && lk["SVAL"].ToString().Trim() != "") ? Convert.ToDouble(lk["SVAL"].ToString().Trim()) : 0;
                        totsvalcom += sval;
                        totsvalgrp += sval;
                        totsval += sval;
                        din.Rows.Add(inrow);
                        storenmprev = comprev;
                        productprev = progrpprev;

                    }
                    // The closing order is the open group subtotal first, then the optional
                    // company subtotal, then the grand total, matching the nesting used inside the
                    // loop.
                    if (din.Rows.Count > 0)
                    {
                        inrow = din.NewRow();
                        inrow["CUOM"] = "Prod.Grp.Total";
                        inrow["SVAL"] = totsvalgrp;
                        din.Rows.Add(inrow);
                        if (propertygroup == "1")
                        {
                            inrow = din.NewRow();
                            inrow["CUOM"] = "Property.Total";
                            inrow["SVAL"] = totsvalcom;
                            din.Rows.Add(inrow);
                        }

                        inrow = din.NewRow();
                        inrow["CUOM"] = "Gr.Total";
                        // This mode takes the grand total from totsval, which is never reset, so
                        // it is the sum of every data row's SVAL.
                        inrow["SVAL"] = totsval;
                        din.Rows.Add(inrow);
                    }
                }
                // Mode 2 follows mode 1 with MAJ_GRP_NM as the group key and "Major.Grp.Total" as
                // the label. Here the company-break test and the PROPERTYGROUP check are combined
                // into a single condition.
                if (GroupBy == "2")
                {
                    foreach (DataRow lk in dtt.Rows)
                    {
                        inrow = din.NewRow();
                        progrpprev = lk["MAJ_GRP_NM"].ToString().Trim();
                        comprev = lk["COMPANY_NM"].ToString().Trim();
                        // A company change closes the open major-group subtotal before the company
                        // subtotal, so neither total spans two companies.
                        if (comprev != storenmprev && storenmprev != "" && propertygroup == "1")
                        {
                            inrow["CUOM"] = "Major.Grp.Total";
                            inrow["SVAL"] = totsvalgrp;
                            din.Rows.Add(inrow);
                            inrow = din.NewRow();
                            totsvalgrp = 0;
                            // Clearing the previous key makes the group-change test below skip
                            // this row, so the same break does not produce a second
                            // Major.Grp.Total.
                            productprev = "";
                            if (fromcompany == "1")
                            {
                                inrow["CUOM"] = "Property.Total";
                                inrow["SVAL"] = totsvalcom;
                                din.Rows.Add(inrow);
                                inrow = din.NewRow();
                                totsvalcom = 0;
                            }
                        }
                        // Rows sort by major group name first unless PROPERTYGROUP is "1". In that
                        // case, a name that appears under two companies gives a separate subtotal
                        // in each.
                        if (progrpprev != productprev && productprev != "")
                        {
                            inrow["CUOM"] = "Major.Grp.Total";
                            inrow["SVAL"] = totsvalgrp;
                            din.Rows.Add(inrow);
                            inrow = din.NewRow();
                            totsvalgrp = 0;
                        }
                        // Unlike mode 1, the text fields are trimmed here.
                        inrow["COMPANY_NM"] = lk["COMPANY_NM"].ToString().Trim();
                        inrow["COMPANY_ID"] = lk["COMPANY_ID"].ToString().Trim();
                        inrow["PROPERTYGROUGBY"] = lk["PROPERTYGROUGBY"].ToString().Trim();
                        inrow["STORE_NM"] = lk["STORE_NM"].ToString().Trim();
                        inrow["PROD_ID"] = lk["PROD_ID"].ToString().Trim();
                        inrow["MAJ_GRP_NM"] = lk["MAJ_GRP_NM"].ToString().Trim();
                        inrow["PROD_SUB_GR_NM"] = lk["PROD_SUB_GR_NM"].ToString().Trim();
                        inrow["PROD_GR_NM"] = lk["PROD_GR_NM"].ToString().Trim();
                        inrow["CPRODNM"] = lk["CPRODNM"].ToString().Trim();
                        inrow["CUOM"] = lk["CUOM"].ToString().Trim();
                        inrow["SRATE"] = lk["SRATE"];
                        inrow["SQTY"] = lk["SQTY"];
                        inrow["SVAL"] = lk["SVAL"];
                        inrow["CRATE"] = lk["CRATE"];
                        inrow["CQTY"] = lk["CQTY"];
                        inrow["CVAL"] = lk["CVAL"];
                        inrow["DISP_SRNO"] = lk["DISP_SRNO"];
                        inrow["TRN_QTY"] = lk["TRN_QTY"];
                        inrow["STR_TRN_DT"] = lk["STR_TRN_DT"];
                        inrow["PARTY_SHRT_NM"] = lk["PARTY_SHRT_NM"].ToString().Trim();
                        inrow["UOMDEC"] = lk["UOMDEC"];
                        inrow["COMPANYDEC"] = (lk["COMPANYDEC"]);
                        inrow["TPV"] = lk["TPV"];

                        // The same parsing rule applies: a null SVAL adds 0, and other values are
                        // parsed as doubles before being added to the company, group and grand
                        // totals.
                        double sval = (lk["SVAL"] != null && lk["SVAL"].ToString().Trim() != "") ? Convert.ToDouble(lk["SVAL"].ToString().Trim()) : 0;
                        totsvalcom += sval;
                        totsvalgrp += sval;
                        totsval += sval;
                        din.Rows.Add(inrow);
                        storenmprev = comprev;
                        productprev = progrpprev;

                    }
                    // This block is reached only when the query returned rows, so an empty result
                    // adds no total rows.
                    if (din.Rows.Count > 0)
                    {
                        inrow = din.NewRow();
                        inrow["CUOM"] = "Major.Grp.Total";
                        inrow["SVAL"] = totsvalgrp;
                        din.Rows.Add(inrow);
                        if (propertygroup == "1")
                        {
                            inrow = din.NewRow();
                            inrow["CUOM"] = "Property.Total";
                            inrow["SVAL"] = totsvalcom;
                            din.Rows.Add(inrow);
                        }

                        inrow = din.NewRow();
                        inrow["CUOM"] = "Gr.Total";
                        inrow["SVAL"] = totsval;
                        din.Rows.Add(inrow);
                    }
                }
                // Mode 3 uses STORE_NM as the group key and writes "CC Store.Total" rows. The
                // store subtotal is closed before the company subtotal on a company change.
                if (GroupBy == "3")
                {
                    foreach (DataRow lk in dtt.Rows)
                    {
                        inrow = din.NewRow();
                        progrpprev = lk["STORE_NM"].ToString().Trim();
                        comprev = lk["COMPANY_NM"].ToString().Trim();
                        if (comprev != storenmprev && storenmprev != "" && propertygroup == "1")
                        {
                            inrow["CUOM"] = "CC Store.Total";
                            inrow["SVAL"] = totsvalgrp;
                            din.Rows.Add(inrow);
                            inrow = din.NewRow();
                            totsvalgrp = 0;
                            // The previous store key is cleared so that the store-change test
                            // below does not write a second store total for this row.
                            productprev = "";
                            if (fromcompany == "1")
                            {
                                inrow["CUOM"] = "Property.Total";
                                inrow["SVAL"] = totsvalcom;
                                din.Rows.Add(inrow);
                                inrow = din.NewRow();
                                totsvalcom = 0;
                            }

                        }
                        // Store names are compared after trimming, so two stores whose names
                        // differ only in padding count as one group here.
                        if (progrpprev != productprev && productprev != "")
                        {
                            inrow["CUOM"] = "CC Store.Total";
                            inrow["SVAL"] = totsvalgrp;
                            din.Rows.Add(inrow);
                            inrow = din.NewRow();
                            totsvalgrp = 0;
                        }
                        inrow["COMPANY_NM"] = lk["COMPANY_NM"].ToString().Trim();
                        inrow["COMPANY_ID"] = lk["COMPANY_ID"].ToString().Trim();
                        inrow["PROPERTYGROUGBY"] = lk["PROPERTYGROUGBY"].ToString().Trim();
                        inrow["STORE_NM"] = lk["STORE_NM"].ToString().Trim();
                        inrow["PROD_ID"] = lk["PROD_ID"].ToString().Trim();
                        inrow["MAJ_GRP_NM"] = lk["MAJ_GRP_NM"].ToString().Trim();
                        inrow["PROD_SUB_GR_NM"] = lk["PROD_SUB_GR_NM"].ToString().Trim();
                        // In this mode, the product group name is copied without trimming, while
                        // the other text fields are trimmed.
                        inrow["PROD_GR_NM"] = lk["PROD_GR_NM"].ToString();
                        inrow["CPRODNM"] = lk["CPRODNM"].ToString().Trim();
                        inrow["CUOM"] = lk["CUOM"].ToString().Trim();
                        inrow["SRATE"] = lk["SRATE"];
                        inrow["SQTY"] = lk["SQTY"];
                        inrow["SVAL"] = lk["SVAL"];
                        inrow["CRATE"] = lk["CRATE"];
                        inrow["CQTY"] = lk["CQTY"];
                        inrow["CVAL"] = lk["CVAL"];
                        inrow["DISP_SRNO"] = lk["DISP_SRNO"];
                        inrow["TRN_QTY"] = lk["TRN_QTY"];
                        inrow["STR_TRN_DT"] = lk["STR_TRN_DT"];
                        inrow["PARTY_SHRT_NM"] = lk["PARTY_SHRT_NM"].ToString().Trim();
                        inrow["UOMDEC"] = lk["UOMDEC"];
                        inrow["COMPANYDEC"] = (lk["COMPANYDEC"]);
                        inrow["TPV"] = lk["TPV"];

                        // The value is parsed the same way as in the other modes, so the totals in
                        // every mode follow the same numeric rules.
                        double sval = (lk["SVAL"] != null && lk["SVAL"].ToString().Trim() != "") ? Convert.ToDouble(lk["SVAL"].ToString().Trim()) : 0;
                        totsvalcom += sval;
                        totsvalgrp += sval;
                        totsval += sval;
                        din.Rows.Add(inrow);
                        storenmprev = comprev;
                        productprev = progrpprev;

                    }
                    // The closing rows repeat the mode's nesting: the last store subtotal, then
                    // the optional company subtotal, then the grand total from the never-reset
                    // totsval.
                    if (din.Rows.Count > 0)
                    {
                        inrow = din.NewRow();
                        inrow["CUOM"] = "CC Store.Total";
                        inrow["SVAL"] = totsvalgrp;
                        din.Rows.Add(inrow);
                        if (propertygroup == "1")
                        {
                            inrow = din.NewRow();
                            inrow["CUOM"] = "Property.Total";
                            inrow["SVAL"] = totsvalcom;
                            din.Rows.Add(inrow);
                        }
                        inrow = din.NewRow();
                        inrow["CUOM"] = "Gr.Total";
                        inrow["SVAL"] = totsval;
                        din.Rows.Add(inrow);
                    }
                }
                // Total rows leave every column except CUOM and SVAL null, and these appear as
                // nulls in the JSON.
                returnjson = JsonConvert.SerializeObject(din);
            }
            catch (Exception ex)
            {
                // On any failure, the message is logged against the session company and user. The
                // method then returns whatever returnjson already held, because nothing is
                // assigned to it here.
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialReportController.fnHighValueStockItems");
            }

            // On success, this is the serialized din, with one JSON object per row and each column
            // as a string or null property.
            return returnjson;
        }

        #endregion

    }
}
