/*
 * Builds an ABC consumption report as JSON from issue transactions. Filters are read from the
 * Param hashtable and each comma list is turned into a quoted SQL IN list. The company currency
 * settings are loaded into fields of the partial class, then one grouped query returns a total row
 * for each company followed by its items, largest landed value first. A first pass classes each
 * item A, B or C by where the company's running total of landed value falls against the
 * CLASS_ITEM_A and CLASS_ITEM_B percentages. A second pass inserts class, company and grand total
 * rows. If CLASSTOTAL names a class, a third pass keeps only that class and rebuilds its totals
 * before serializing.
 */
using System;
using System.Collections;
using System.Data;
using System.Web.Http;
using CommonFunction;
using Newtonsoft.Json;

namespace MP_RPT_API.Controllers
{
    public partial class MaterialAnalysisController : ApiController
    {
        /// <summary>
        /// Works on fields of the partial class (mSql, MPSql, objCon, returnjson, VAL_DECIM_LIMIT
        /// and others) rather than locals, so the order of the steps below matters. FROM_DT and
        /// TO_DT must be present and parseable, because Convert.ToDateTime runs before the try
        /// block and a blank or bad value throws to the caller.
        /// </summary>
        private string fnABConsumptionAnalysis(Hashtable Param)
        {
            #region A_B_Consuption_Analysis

            // Each text parameter becomes "" when its key is absent and is trimmed. Later code
            // tests for that empty string to decide whether a filter is added, so a missing key
            // means no filter on that column.
            string BASIS = (Param["BASIS"] == null ? "" : Param["BASIS"].ToString().Trim());
            string COMP_ID = (Param["COMP_ID"] == null ? "" : Param["COMP_ID"].ToString().Trim());
            string FROM_DT = (Param["FROM_DT"] == null ? "" : Param["FROM_DT"].ToString().Trim());
            string TO_DT = (Param["TO_DT"] == null ? "" : Param["TO_DT"].ToString().Trim().Trim());
            string GROUP = (Param["GROUP"] == null ? "" : Param["GROUP"].ToString().Trim());
            string PARENT = (Param["PARENT"] == null ? "" : Param["PARENT"].ToString().Trim());
            string STORE = (Param["STORE"] == null ? "" : Param["STORE"].ToString().Trim());

            // PROD_MAJ_GROUP is not rebuilt by the quoting loops below; it is quoted inline where
            // its filter is appended to MPSql.
            string PROD_MAJ_GROUP = (Param["PROD_MAJ_GROUP"] == null ? "" : Param["PROD_MAJ_GROUP"].ToString().Trim());
            string PROD_GROUP = (Param["PROD_GROUP"] == null ? "" : Param["PROD_GROUP"].ToString().Trim());
            string PROD_SUB_GROUP = (Param["PROD_SUB_GROUP"] == null ? "" : Param["PROD_SUB_GROUP"].ToString().Trim());
            string DEPARTMENT = (Param["DEPARTMENT"] == null ? "" : Param["DEPARTMENT"].ToString().Trim());

            string GROUPBY = (Param["GROUPBY"] == null ? "" : Param["GROUPBY"].ToString().Trim());
            // CLASS_ITEM_A and CLASS_ITEM_B are percentages of each company's total landed value.
            // The classing loop sets the class A limit from CLASS_ITEM_A and the class B limit
            // from CLASS_ITEM_A plus CLASS_ITEM_B.
            double CLASS_ITEM_A = (Param["CLASS_ITEM_A"] == "" ? 0 : Convert.ToDouble(Param["CLASS_ITEM_A"]));
            // CLASS_ITEM_B and CLASS_ITEM_C are read the same way. A value that is not a number
            // throws outside the try block.
            double CLASS_ITEM_B = (Param["CLASS_ITEM_B"] != "" ? Convert.ToDouble(Param["CLASS_ITEM_B"]) : 0);
            double CLASS_ITEM_C = (Param["CLASS_ITEM_C"] != "" ? Convert.ToDouble(Param["CLASS_ITEM_C"]) : 0);
            // Chooses the output. When it is "", the full report with all classes and their totals
            // is serialized. When it is "A", "B" or "C", only that class is kept and its totals
            // are rebuilt.
            string CLASSTOTAL = (Param["CLASSTOTAL"] == null ? "" : Param["CLASSTOTAL"].ToString().Trim());

            DateTime FROM_DT1 = Convert.ToDateTime(FROM_DT);
            DateTime TO_DT1 = Convert.ToDateTime(TO_DT);
            // The end date is moved one month forward and then one day back, so a TO_DT on the
            // first of a month becomes the last day of that month.
            DateTime dtPlusOne = TO_DT1.AddMonths(1);
            DateTime FRMT_TO_DT = dtPlusOne.AddDays(-1);
            string FormattedTO_DT = FRMT_TO_DT.ToString();

            DateTime ddt = Convert.ToDateTime(FROM_DT1);
            // Keeps the first ten characters of the current-culture text of each date. What those
            // characters hold depends on the server's date format.
            string frmQry = Convert.ToString(ddt).Substring(0, 10);
            string toQry = Convert.ToString(FormattedTO_DT).Substring(0, 10);


            // fnConvertDt and fnConvertTOdt produce the strings placed inside quotes in the
            // BETWEEN condition on A.DN_STOCK_POST_DT.
            string FROM_DT_ST = fnConvertDt(Convert.ToString(frmQry));
            string TO_DT_ST = fnConvertTOdt(Convert.ToString(toQry));

            // Turns a comma list into a SQL IN list. Each entry is wrapped in single quotes, with
            // any quote inside it doubled. For example "X1,X2" becomes "'X1','X2'".
            if(COMP_ID != ""){
            
                // Entries are not trimmed one by one, so "X1, X2" yields "'X1',' X2'", and an
                // empty entry such as the middle of "X1,,X2" yields ''.
                string[] val = COMP_ID.Split(',');
                COMP_ID = "";
                if(val.Length > 0){

                    for (int i = 0; i < val.Length; i++)
                    {
                        if (COMP_ID == "")
                        {
                            COMP_ID = "'" + val[i].Replace("'", "''") + "'";
                        }
                        else
                        {
                            COMP_ID = COMP_ID + "," + "'" + val[i].Replace("'", "''") + "'";
                        }
                    }
                }
            
            }

            // Same quoting as COMP_ID. The result is matched against STR_GR_ID in AASTRM0042 to
            // pick the stores in A.COST_ID.
            if(GROUP != ""){
            
                string[] val = GROUP.Split(',');
                GROUP = "";

                if(val.Length > 0){

                    for (int i = 0; i < val.Length; i++)
                    {
                        if (GROUP == "")
                        {
                            GROUP = "'" + val[i].Replace("'", "''") + "'";
                        }
                        else
                        {
                            GROUP = GROUP + "," + "'" + val[i].Replace("'", "''") + "'";
                        }
                    }
                }
            }
            
            // Same quoting. Stores are matched directly against C.STORE_ID.
            if(STORE != ""){
                string[] val = STORE.Split(',');
                STORE = "";
                if(val.Length > 0){

                    for (int i = 0; i < val.Length; i++)
                    {
                        if (STORE == "")
                        {
                            STORE = "'" + val[i].Replace("'", "''") + "'";
                        }
                        else
                        {
                            STORE = STORE + "," + "'" + val[i].Replace("'", "''") + "'";
                        }
                    }
                }
            
            }

            // Same quoting. Matched against E.PROD_GR_ID of the product master.
            if (PROD_GROUP != "")
            {
                string[] val = PROD_GROUP.Split(',');
                PROD_GROUP = "";
                if (val.Length > 0)
                {
                    for (int i = 0; i < val.Length; i++)
                    {
                        if (PROD_GROUP == "")
                        {
                            PROD_GROUP = "'" + val[i].Replace("'", "''") + "'";
                        }
                        else
                        {
                            PROD_GROUP = PROD_GROUP + "," + "'" + val[i].Replace("'", "''") + "'";
                        }
                    }
                }

            }

            // Same quoting. The filter compares each entry with E.PROD_SUB_GR_ID + '-' +
            // E.PROD_GR_ID, so each entry must be a sub-group id, a hyphen and a group id.
            if (PROD_SUB_GROUP != "")
            {
                string[] val = PROD_SUB_GROUP.Split(',');
                PROD_SUB_GROUP = "";
                if (val.Length > 0)
                {
                    for (int i = 0; i < val.Length; i++)
                    {
                        if (PROD_SUB_GROUP == "")
                        {
                            PROD_SUB_GROUP = "'" + val[i].Replace("'", "''") + "'";
                        }
                        else
                        {
                            PROD_SUB_GROUP = PROD_SUB_GROUP + "," + "'" + val[i].Replace("'", "''") + "'";
                        }
                    }
                }

            }

            // Same quoting. Matched against DEPART_ID of STR_STORE to choose A.STORE_ID values.
            if (DEPARTMENT != "")
            {
                string[] val = DEPARTMENT.Split(',');
                DEPARTMENT = "";
                if (val.Length > 0)
                {
                    for (int i = 0; i < val.Length; i++)
                    {
                        if (DEPARTMENT == "")
                        {
                            DEPARTMENT = "'" + val[i].Replace("'", "''") + "'";
                        }
                        else
                        {
                            DEPARTMENT = DEPARTMENT + "," + "'" + val[i].Replace("'", "''") + "'";
                        }
                    }
                }

            }

            // Same quoting. Matched against COST_GR_ID of STR_STORE to choose A.STORE_ID values.
            if (PARENT != "")
            {
                string[] val = PARENT.Split(',');
                PARENT = "";
                if (val.Length > 0)
                {
                    for (int i = 0; i < val.Length; i++)
                    {
                        if (PARENT == "")
                        {
                            PARENT = "'" + val[i].Replace("'", "''") + "'";
                        }
                        else
                        {
                            PARENT = PARENT + "," + "'" + val[i].Replace("'", "''") + "'";
                        }
                    }
                }

            }

            DataRow dr = null;

            // DT receives one row per item after classing. dtPF and DT2 later use the same
            // thirteen column names, so values are copied across by name.
            DataTable DT = new DataTable();
            DataTable DT1 = new DataTable();
            DataRow dr1 = null;
            DataRow dr2 = null;

            DataTable DTDIS = new DataTable();

            DT.Columns.Add("COMPANY_ID");
            DT.Columns.Add("COMPANY_NM");
            DT.Columns.Add("INPITEMMCAT");
            DT.Columns.Add("ITEMNAME");
            DT.Columns.Add("LANDVALUE");
            DT.Columns.Add("QTY");
            DT.Columns.Add("PRODID");
            DT.Columns.Add("UOM");
            DT.Columns.Add("QTYDEC");
            DT.Columns.Add("COMPVALDEC");
            DT.Columns.Add("RATE");
            DT.Columns.Add("CLSSVAL");
            DT.Columns.Add("PRODCAT");


            // ItemCat holds the COMPANY_ID of the previous query row. When a row's company differs
            // from it, a new company block has started.
            String ItemCat = "";
            int COMPVALDEC = 0;
            double tot = 0;
            String Class = "";
            double ClassVal = 0;
            // A_Value holds the company total, B_Value the running-total limit for class A, and
            // C_Value the limit for class B. GRP_Land_Val is the running total of item values
            // within the company.
            double A_Value = 0;
            double B_Value = 0;
            double C_Value = 0;
            double GRP_Land_Val = 0;
            double New_Val = 0;
            String Classval = "";
            String CLASSA = "";
            // PrevComp, Class, ClassVal, Classval_tot and Class_tot carry the subtotal pass's
            // state: the previous company, the previous class, the current class sum, the current
            // company sum and the grand sum.
            String PrevComp = "";
            double Classval_tot = 0;
            double Class_tot = 0;

            // Reads the currency and decimal settings of the requested companies before the main
            // query. The values found here go into every output row's COMPVALDEC.
            mSql = "SELECT CURRENCY_FORMAT,VAL_DECIM_LIMIT,CURRENCY_DELIMIT,CURRENCY_FORMAT FROM MST_COMPANY WHERE "
                         + " COMPANY_ID IN(" + COMP_ID + ")";

            DataTable dtCurrency = objCon.GetDatatable(mSql);
            if (dtCurrency != null)
            {
                if (dtCurrency.Rows.Count > 0)
                {
                    // Only the first returned row is used. With several companies, that row's
                    // settings apply to the whole report, and there is no ORDER BY to fix which
                    // company comes first.
                    CURRENCY_FORMAT = dtCurrency.Rows[0]["CURRENCY_FORMAT"].ToString().Trim();
                    CURRENCY_DELIMIT = dtCurrency.Rows[0]["CURRENCY_DELIMIT"].ToString().Trim();
                    // When the column is blank, VAL_DECIM_LIMIT keeps whatever value the field
                    // already held.
                    if (!string.IsNullOrEmpty(dtCurrency.Rows[0]["VAL_DECIM_LIMIT"].ToString().Trim()))
                        VAL_DECIM_LIMIT = Convert.ToInt32(dtCurrency.Rows[0]["VAL_DECIM_LIMIT"].ToString().Trim());
                    CurrFmt = dtCurrency.Rows[0]["CURRENCY_FORMAT"].ToString().Trim();
                }
            }

            MPSql = "SELECT A.COMPANY_ID, MAX(C1.COMPANY_NM) AS COMPANY_NM,ISNULL(A.INP_ITEM_CAT,0) AS INPITEMMCAT,"
                   + "CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN A.PROD_ID WHEN 2 THEN A.PROD_CAT_ID END as PRODCAT,"
                   + "  MAX(CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN ISNULL(E.PROD_NM1,'')+' '+ISNULL(E.PROD_NM2,'') WHEN 2 THEN O.PROD_CAT_NM END) AS ITEMNAME ,"
                   +"  SUM(LAND_VAL_BASE) LANDVALUE, "
                   + " SUM(RECPT_ISSUE_QTY*UOM_CONV_FACTOR_BASE)/ MAX(IIF(E.PROD_UOM<>E.ZB,AU.CONV_FACTOR,1)) AS QTY, "
                   + " CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN A.PROD_ID WHEN 2 THEN A.PROD_CAT_ID "
                   + " END AS PRODID"
                   + "  ,  MAX(A.UOM_ID) AS UOM_ID, MAX(U.VAL_DECIM_LIMIT) AS QTYDEC ,MAX(C1.VAL_DECIM_LIMIT) AS COMPVALDEC,"
                   + "   MAX(CASE LEN(ISNULL(U.SHRT_NM,'')) WHEN 0 THEN A.UOM_ID ELSE U.SHRT_NM END) UOM,"
                   + "  SUM(LAND_VAL_BASE) AS LAND_VAL_BASE, (SUM(LAND_RATE_BASE*UOM_CONV_FACTOR_BASE)/ MAX(IIF(E.PROD_UOM<>E.ZB,AU.CONV_FACTOR,1))) AS RATE  "
                   + " FROM STR_TRN_PROD A "
                   +" INNER JOIN STR_STORE C ON C.COMPANY_ID=A.COMPANY_ID AND C.STORE_ID=A.COST_ID "
                   + " LEFT  JOIN STR_COST_CENTER_GROUP D ON D.COMPANY_ID=C.COMPANY_ID AND D.COST_GR_ID=C.COST_GR_ID "
                   +" LEFT OUTER "
                   + " JOIN MST_PROD E "
                   +" ON E.COMPANY_ID=A.COMPANY_ID AND E.PROD_ID=A.PROD_ID "
                   + " LEFT OUTER JOIN MST_UOM "
                   + " U ON U.UOM_ID=A.UOM_ID "
                   +" LEFT OUTER JOIN MST_UOM_ALTERNATIVE "
                   + " AU ON AU.COMPANY_ID=A.COMPANY_ID AND AU.PROD_ID=A.PROD_ID AND AU.FROM_UOM_ID=E.PROD_UOM AND AU.TO_UOM_ID=E.ZB "
                   +" LEFT OUTER "
                   + " JOIN MST_PROD_CATEGORY O ON O.COMPANY_ID=A.COMPANY_ID AND O.PROD_CAT_ID=A.PROD_CAT_ID "
                   +" LEFT OUTER JOIN MST_DEPART DP ON DP.COMPANY_ID=C.COMPANY_ID AND DP.DEPART_ID=C.DEPART_ID "
                   + " INNER JOIN MST_COMPANY C1 ON C1.COMPANY_ID=A.COMPANY_ID\t"
                     + "   LEFT JOIN MST_PROD_GROUP PG ON PG.COMPANY_ID=a.COMPANY_ID AND PG.PROD_GR_ID=E.PROD_GR_ID  "
                    + "  LEFT JOIN MST_PROD_SUBGROUP SG ON SG.COMPANY_ID=a.COMPANY_ID AND  SG.PROD_GR_ID=PG.PROD_GR_ID AND SG.PROD_SUB_GR_ID=e.PROD_SUB_GR_ID  "
                    + " LEFT JOIN AAMSTM0061 MG ON MG.COMPANY_ID=a.COMPANY_ID AND MG.MAJ_GRP_ID=PG.MAJ_GRP_ID "

                   + " WHERE   "
               + "A.COMPANY_ID IN("+COMP_ID.Trim()+") AND A.STATUS_IND=5  AND A.RECPT_ISSUE_IND IN ('I','J')  "
               + "AND A.DN_STOCK_POST_DT BETWEEN '"+ FROM_DT_ST +"' AND  '" + TO_DT_ST.Trim()+ "'"
               + "  AND ISNULL(A.BASE_STR_TRN_TY_ID,'')<>'I2' ";



            // BASIS limits stores by APPL_GS_CAT. "G" and "S" select one category and "All"
            // selects both; any other value adds no condition.
            if (BASIS.Trim() == "G")
                MPSql += " AND C.APPL_GS_CAT IN('G')  ";
            if (BASIS.Trim() == "S")
                MPSql += " AND C.APPL_GS_CAT IN('S')";
            if (BASIS.Trim() == "All")
                MPSql += " AND C.APPL_GS_CAT IN('G','S') ";
            // PARENT, GROUP and DEPARTMENT each narrow the stores through a subquery on the same
            // requested companies. Each is added only when non-empty, and they combine with AND.
            if (PARENT != "")
                MPSql = MPSql + " AND A.STORE_ID IN (SELECT STORE_ID FROM STR_STORE WHERE COMPANY_ID IN("+COMP_ID+") AND COST_GR_ID  in("+PARENT+") )";

            if (GROUP != "")
                MPSql = MPSql + " \tAND A.COST_ID IN (SELECT STORE_ID FROM AASTRM0042 WHERE COMPANY_ID IN (" + COMP_ID + ") AND STR_GR_ID in ( " + GROUP + ") )";
            if (STORE != "")
                MPSql = MPSql + " AND C.STORE_ID IN (" + STORE.Trim() + ")";
            if (PROD_GROUP != "")
                MPSql = MPSql + "  AND  E.PROD_GR_ID IN(" + PROD_GROUP.Trim() + ")";
            // Quotes the major-group list inline, so "M1,M2" becomes IN('M1','M2'), which is the
            // same form the loops build for the other lists.
            if (PROD_MAJ_GROUP != "")
                MPSql = MPSql + "  AND  PG.MAJ_GRP_ID IN('" + PROD_MAJ_GROUP.Replace("'", "''").Replace(",", "','") + "')";
            if (DEPARTMENT != "")
                MPSql = MPSql + "AND A.STORE_ID IN  " 
                       +"(SELECT STORE_ID FROM STR_STORE WHERE COMPANY_ID IN( "+COMP_ID+") AND DEPART_ID IN ("+DEPARTMENT+"))";
            // The concatenated sub-group and group id is compared with entries such as "S1-G1".
            if (PROD_SUB_GROUP != "")
                MPSql = MPSql + "  AND  E.PROD_SUB_GR_ID +'-'+ E.PROD_GR_ID IN(" + PROD_SUB_GROUP.Trim() + ")";

            // The second grouping set, (A.COMPANY_ID) alone, adds one total row per company whose
            // item columns come back null. Ordering by GROUPING(INP_ITEM_CAT) DESC puts that total
            // first inside each company, whatever the item values, and the loop below depends on
            // that; the items follow by LANDVALUE DESC.
            MPSql += " GROUP BY GROUPING SETS ((A.COMPANY_ID,INP_ITEM_CAT,CASE ISNULL(A.INP_ITEM_CAT,0) WHEN 0 THEN A.PROD_ID WHEN 2 THEN A.PROD_CAT_ID END),(A.COMPANY_ID)) "
                         + " ORDER BY A.COMPANY_ID DESC, GROUPING(INP_ITEM_CAT) DESC, LANDVALUE DESC";

            // Every failure from here on, including a bad LANDVALUE conversion or a short result
            // set, is logged and swallowed. The method then returns returnjson without reaching
            // either assignment.
            try
            {
                // The same text is logged before and after the call, so the log shows whether
                // GetDatatable returned.
                fnLogFile("step11" + MPSql);
                DataTable Dt = objCon.GetDatatable(MPSql);
                fnLogFile("step11" + MPSql);
                // A null result would throw here and end in the catch block. When there are no
                // rows, neither serialization runs and returnjson is returned as it already stood.
                if (Dt.Rows.Count > 0)
                {
                    // j is also advanced inside the loop body when a company block starts, so the
                    // loop does not visit every index once.
                    for (int j = 0; j < Dt.Rows.Count; j++)
                    {
                        dr = DT.NewRow();

                        string New_COMP_ID = Dt.Rows[j]["COMPANY_ID"].ToString().Trim();

                        // ItemCat starts as "", so the first row always opens a block. That row
                        // must be the company total, which the GROUPING-based ORDER BY puts ahead
                        // of the company's items.
                        if (ItemCat != New_COMP_ID)
                        {
                            A_Value = 0;
                            B_Value = 0;
                            C_Value = 0;
                            GRP_Land_Val = 0;

                            A_Value = Convert.ToDouble(Dt.Rows[j]["LANDVALUE"].ToString().Trim());
                            B_Value = ((A_Value * CLASS_ITEM_A) / 100);
                            C_Value = (((A_Value * CLASS_ITEM_B) / 100) + B_Value);
                            // Steps past the total row so that dr is filled from the company's
                            // first item. The total row itself never enters DT.
                            j = j + 1;




                            dr["COMPANY_ID"] = Dt.Rows[j]["COMPANY_ID"].ToString().Trim();

                            if (Dt.Rows[j]["COMPVALDEC"] != DBNull.Value) COMPVALDEC = Convert.ToInt32(Dt.Rows[j]["COMPVALDEC"]);

                            dr["COMPANY_NM"] = Dt.Rows[j]["COMPANY_NM"].ToString().Trim();
                            dr["INPITEMMCAT"] = Dt.Rows[j]["INPITEMMCAT"].ToString().Trim();
                            dr["PRODID"] = Dt.Rows[j]["PRODID"].ToString().Trim();
                            dr["ITEMNAME"] = Dt.Rows[j]["ITEMNAME"].ToString().Trim();
                            dr["QTY"] = Dt.Rows[j]["QTY"].ToString().Trim();
                            dr["RATE"] = Dt.Rows[j]["RATE"].ToString().Trim();
                            dr["PRODCAT"] = Dt.Rows[j]["PRODCAT"].ToString().Trim();

                            // Adds the item to the running total and classes it by where the total
                            // falls. Items of 500, 250, 150 and 100 against the limits 700 and 900
                            // give running totals of 500 (A), 750 (B), 900 (B) and 1000 (C).
                            New_Val = Convert.ToDouble(Dt.Rows[j]["LANDVALUE"].ToString().Trim());
                            GRP_Land_Val += New_Val;
                            if (GRP_Land_Val <= B_Value)
                            {
                                dr["CLSSVAL"] = "A";
                                // GRP_Land_Val was reset to zero for the new company, so for this
                                // first item it equals the item's own value.
                                dr["LANDVALUE"] = GRP_Land_Val;
                            }
                            else if (GRP_Land_Val + New_Val > B_Value && GRP_Land_Val <= C_Value)
                            {
                                dr["CLSSVAL"] = "B";
                                dr["LANDVALUE"] = GRP_Land_Val;

                            }
                            else
                            {
                                dr["CLSSVAL"] = "C";
                                dr["LANDVALUE"] = GRP_Land_Val;
                            }
                            dr["ITEMNAME"] = Dt.Rows[j]["ITEMNAME"].ToString().Trim();
                            dr["UOM"] = Dt.Rows[j]["UOM"].ToString().Trim();
                            dr["QTYDEC"] = Dt.Rows[j]["QTYDEC"].ToString().Trim();

                            DT.Rows.Add(dr);


                        }
                        else
                        {
                            // Rows after the first in a company use the same classing but store
                            // only the item's own value in LANDVALUE.
                            dr["COMPANY_ID"] = Dt.Rows[j]["COMPANY_ID"].ToString().Trim();
                            dr["COMPANY_NM"] = Dt.Rows[j]["COMPANY_NM"].ToString().Trim();
                            dr["INPITEMMCAT"] = Dt.Rows[j]["INPITEMMCAT"].ToString().Trim();
                            dr["PRODID"] = Dt.Rows[j]["PRODID"].ToString().Trim();
                            dr["ITEMNAME"] = Dt.Rows[j]["ITEMNAME"].ToString().Trim();
                            dr["QTY"] = Dt.Rows[j]["QTY"].ToString().Trim();
                            dr["RATE"] = Dt.Rows[j]["RATE"].ToString().Trim();
                            dr["PRODCAT"] = Dt.Rows[j]["PRODCAT"].ToString().Trim();
                            // Only these rows set COMPVALDEC in DT. This gap does not reach the
                            // output, because the subtotal pass writes VAL_DECIM_LIMIT into every
                            // row it copies.
                            dr["COMPVALDEC"] = VAL_DECIM_LIMIT;

                            New_Val = Convert.ToDouble(Dt.Rows[j]["LANDVALUE"].ToString().Trim());
                            GRP_Land_Val += New_Val;
                            if (GRP_Land_Val <= B_Value)
                            {
                                dr["CLSSVAL"] = "A";
                                dr["LANDVALUE"] = New_Val;
                            }
                            else if (GRP_Land_Val + New_Val > B_Value && GRP_Land_Val <= C_Value)
                            {
                                dr["CLSSVAL"] = "B";
                                dr["LANDVALUE"] = New_Val;

                            }
                            else
                            {
                                dr["CLSSVAL"] = "C";
                                dr["LANDVALUE"] = New_Val;
                            }
                            dr["ITEMNAME"] = Dt.Rows[j]["ITEMNAME"].ToString().Trim();
                            dr["UOM"] = Dt.Rows[j]["UOM"].ToString().Trim();
                            dr["QTYDEC"] = Dt.Rows[j]["QTYDEC"].ToString().Trim();



                            DT.Rows.Add(dr);

                        }
                        // Records the company for the next row's comparison. In the first branch
                        // this is the total row's company, which is also the company of the item
                        // just added.
                        ItemCat = New_COMP_ID.Trim();

                    }

                    // dtPF is the full report. It holds the item rows of DT with label rows
                    // inserted. A label row carries its label in UOM and its amount in LANDVALUE,
                    // and leaves the item columns empty.
                    DataTable dtPF = new DataTable();
                    dtPF.Columns.Add("COMPANY_ID");
                    dtPF.Columns.Add("COMPANY_NM");
                    dtPF.Columns.Add("INPITEMMCAT");
                    dtPF.Columns.Add("ITEMNAME");
                    dtPF.Columns.Add("LANDVALUE");
                    dtPF.Columns.Add("QTY");
                    dtPF.Columns.Add("PRODID");
                    dtPF.Columns.Add("UOM");
                    dtPF.Columns.Add("QTYDEC");
                    dtPF.Columns.Add("COMPVALDEC");
                    dtPF.Columns.Add("RATE");
                    dtPF.Columns.Add("CLSSVAL");
                    dtPF.Columns.Add("PRODCAT");
                
                    // DT rows arrive grouped by company, with the largest values first. When land
                    // values are not negative, the running total only grows, so each company's
                    // items run A, then B, then C, and one subtotal row closes each class.
                    foreach (DataRow drGrp in DT.Rows)
                    {
                        CLASSA = drGrp["COMPANY_ID"].ToString().Trim();
                        Classval = drGrp["CLSSVAL"].ToString().Trim();
                        dr1 = dtPF.NewRow();
                        // On a change of company, the last class of the previous company is closed
                        // first, then that company's Property.Total. Class is cleared so that the
                        // class check below does not add a second subtotal for the same break.
                        if (CLASSA != PrevComp && PrevComp != "")
                        {
                            if (Class == "A")
                                dr1["UOM"] = "Total.A";
                            if (Class == "B")
                                dr1["UOM"] = "Total.B";
                            if (Class == "C")
                                dr1["UOM"] = "Total.C";
                            dr1["LANDVALUE"] = ClassVal;
                            dr1["COMPVALDEC"] = VAL_DECIM_LIMIT;
                            dtPF.Rows.Add(dr1);
                            dr1 = dtPF.NewRow();
                            ClassVal = 0;

                            // Property.Total is the sum of every item of the company just
                            // finished, across all its classes.
                            dr1["UOM"] = "Property.Total";
                            dr1["LANDVALUE"] = Classval_tot;
                            dr1["COMPVALDEC"] = VAL_DECIM_LIMIT;
                            dtPF.Rows.Add(dr1);
                            dr1 = dtPF.NewRow();
                            Classval_tot = 0;
                            Class = "";
                        }
                        // Within a company, a change of class closes the previous class with its
                        // Total row before the new class's first item is written.
                        if (Class != Classval && Classval != "" && Class != "")
                        {

                            if (Class == "A")
                                dr1["UOM"] = "Total.A";
                            if (Class == "B")
                                dr1["UOM"] = "Total.B";
                            if (Class == "C")
                                dr1["UOM"] = "Total.C";
                            dr1["LANDVALUE"] = ClassVal;
                            dr1["COMPVALDEC"] = VAL_DECIM_LIMIT;
                            dtPF.Rows.Add(dr1);
                            dr1 = dtPF.NewRow();
                            ClassVal = 0;
                        }

                        // The item row is copied after any label rows, so each subtotal appears
                        // directly below the items it sums.
                        dr1["COMPANY_ID"] = drGrp["COMPANY_ID"].ToString().Trim();
                        dr1["COMPANY_NM"] = drGrp["COMPANY_NM"].ToString().Trim();
                        dr1["INPITEMMCAT"] = drGrp["INPITEMMCAT"].ToString().Trim();
                        dr1["ITEMNAME"] = drGrp["ITEMNAME"].ToString().Trim();
                        dr1["LANDVALUE"] = drGrp["LANDVALUE"].ToString().Trim();
                        dr1["QTY"] = drGrp["QTY"].ToString().Trim();
                        dr1["PRODID"] = drGrp["PRODID"].ToString().Trim();
                        dr1["UOM"] = drGrp["UOM"].ToString().Trim();
                        dr1["QTYDEC"] = drGrp["QTYDEC"].ToString().Trim();
                        dr1["RATE"] = drGrp["RATE"].ToString().Trim();
                        dr1["CLSSVAL"] = drGrp["CLSSVAL"].ToString().Trim();
                        dr1["PRODCAT"] = drGrp["PRODCAT"].ToString().Trim();
                        dr1["COMPVALDEC"] = VAL_DECIM_LIMIT;
                        // A blank LANDVALUE counts as 0. The value then feeds three sums: the
                        // company sum, the class sum and the grand sum.
                        tot = ((drGrp["LANDVALUE"] != null && drGrp["LANDVALUE"].ToString().Trim() != "") ? Convert.ToDouble(drGrp["LANDVALUE"].ToString().Trim()) : 0);
                        Classval_tot = Classval_tot + tot;
                        ClassVal = ClassVal + tot;
                        // Class_tot is never reset in this pass, so after the loop it holds the
                        // landed value of every item in the report.
                        Class_tot = Class_tot + tot;


                        dtPF.Rows.Add(dr1);




                        // Both markers are set after the row is added, because the next row's
                        // break checks compare against this row.
                        PrevComp = CLASSA.Trim();
                        Class = Classval.Trim();


                    }


                    // Closes the report after the last item. Classval still holds the last item's
                    // class, so that class gets its Total row.
                    if (dtPF.Rows.Count > 0)
                    {
                        dr1 = dtPF.NewRow();

                        if (Classval == "A")
                            dr1["UOM"] = "Total.A";
                        if (Classval == "B")
                            dr1["UOM"] = "Total.B";
                        if (Classval == "C")
                            dr1["UOM"] = "Total.C";
                        dr1["LANDVALUE"] = ClassVal;
                        dr1["COMPVALDEC"] = VAL_DECIM_LIMIT;
                        dtPF.Rows.Add(dr1);
                        // The last company's Property.Total is written only when more than one
                        // company was requested. Earlier companies always get theirs at the
                        // company break, so a single-company report has no Property.Total row.
                        if (COMP_ID.Split(',').Length > 1)
                        {
                            dr1 = dtPF.NewRow();
                            dr1["UOM"] = "Property.Total";
                            dr1["LANDVALUE"] = Classval_tot;
                            dr1["COMPVALDEC"] = VAL_DECIM_LIMIT;
                            dtPF.Rows.Add(dr1);
                        }
                        dr1 = dtPF.NewRow();

                        // Gr.Total ends the report with the sum of all items. For example, with
                        // two companies totalling 1000 and 400, it shows 1400.
                        dr1["UOM"] = "Gr.Total";
                        dr1["LANDVALUE"] = Class_tot;
                        dr1["COMPVALDEC"] = VAL_DECIM_LIMIT;
                        dtPF.Rows.Add(dr1);
                       

                    }

                    // dtPF1 receives the rows of dtPF filtered to one class. DT2 receives those
                    // rows plus that class's rebuilt totals.
                    DataTable dtPF1 = new DataTable();
                    dr2 = null;

                    DataTable DT2 = new DataTable();
                    DT2.Columns.Add("COMPANY_ID");
                    DT2.Columns.Add("COMPANY_NM");
                    DT2.Columns.Add("INPITEMMCAT");
                    DT2.Columns.Add("ITEMNAME");
                    DT2.Columns.Add("LANDVALUE");
                    DT2.Columns.Add("QTY");
                    DT2.Columns.Add("PRODID");
                    DT2.Columns.Add("UOM");
                    DT2.Columns.Add("QTYDEC");
                    DT2.Columns.Add("COMPVALDEC");
                    DT2.Columns.Add("RATE");
                    DT2.Columns.Add("CLSSVAL");
                    DT2.Columns.Add("PRODCAT");


                    String Compid = "";
                    String old_Comp_id = "";
                    String Class1 = "";
                    String Class2 = "";
                    // The sums are reset so that DT2's Total, Property.Total and Gr.Total cover
                    // only the chosen class.
                    Class_tot = 0;
                    Classval_tot = 0;
                    ClassVal = 0;

                    //			        ==============================================ABC analysis
                    if (CLASSTOTAL == "A")
                    {
                        String Classname = "A";
                        DataView dv = new DataView(dtPF);
                        // Label rows have no CLSSVAL, so the filter drops every total row from
                        // dtPF and keeps the chosen class's items in their existing order.
                        dv.RowFilter = "CLSSVAL='" + Classname.Trim() + "'";
                        dtPF1 = dv.ToTable();

                        foreach (DataRow drGrp1 in dtPF1.Rows)
                        {
                            old_Comp_id = drGrp1["COMPANY_ID"].ToString().Trim();
                            Class2 = drGrp1["CLSSVAL"].ToString().Trim();

                            dr2 = DT2.NewRow();
                            // On a change of company, this writes the finished company's class
                            // total and then its Property.Total. Since only one class remains,
                            // both amounts equal that company's sum for the class.
                            if (old_Comp_id != Compid && Compid != "")
                            {
                                if (Class1 == "A")
                                    dr2["UOM"] = "Total.A";
                                dr2["LANDVALUE"] = ClassVal;
                                dr2["COMPVALDEC"] = VAL_DECIM_LIMIT;
                                DT2.Rows.Add(dr2);
                                dr2 = DT2.NewRow();
                                ClassVal = 0;

                                dr2["UOM"] = "Property.Total";
                                dr2["LANDVALUE"] = Classval_tot;
                                dr2["COMPVALDEC"] = VAL_DECIM_LIMIT;
                                DT2.Rows.Add(dr2);
                                dr2 = DT2.NewRow();
                                Classval_tot = 0;
                                Class1 = "";
                            }
                            if (Class1 != Class2 && Class2 != "" && Class1 != "")
                            {




                                if (Compid == "A")
                                    dr2["UOM"] = "Total.A";
                                dr2["LANDVALUE"] = ClassVal;
                                dr2["COMPVALDEC"] = VAL_DECIM_LIMIT;
                                DT2.Rows.Add(dr2);
                                dr2 = DT2.NewRow();
                                ClassVal = 0;
                            }

                            // Copies the item row in the same way as the full-report pass.
                            dr2["COMPANY_ID"] = drGrp1["COMPANY_ID"].ToString().Trim();
                            dr2["COMPANY_NM"] = drGrp1["COMPANY_NM"].ToString().Trim();
                            dr2["INPITEMMCAT"] = drGrp1["INPITEMMCAT"].ToString().Trim();
                            dr2["ITEMNAME"] = drGrp1["ITEMNAME"].ToString().Trim();
                            dr2["LANDVALUE"] = drGrp1["LANDVALUE"].ToString().Trim();
                            dr2["QTY"] = drGrp1["QTY"].ToString().Trim();
                            dr2["PRODID"] = drGrp1["PRODID"].ToString().Trim();
                            dr2["UOM"] = drGrp1["UOM"].ToString().Trim();
                            dr2["QTYDEC"] = drGrp1["QTYDEC"].ToString().Trim();
                            dr2["RATE"] = drGrp1["RATE"].ToString().Trim();
                            dr2["CLSSVAL"] = drGrp1["CLSSVAL"].ToString().Trim();
                            dr2["PRODCAT"] = drGrp1["PRODCAT"].ToString().Trim();
                            dr2["COMPVALDEC"] = VAL_DECIM_LIMIT;

                            // The running sums work as in the full pass. For example, class A
                            // items of 500 in one company and 300 in another give company totals
                            // of 500 and 300 and a Gr.Total of 800.
                            tot = ((drGrp1["LANDVALUE"] != null && drGrp1["LANDVALUE"].ToString().Trim() != "") ? Convert.ToDouble(drGrp1["LANDVALUE"].ToString().Trim()) : 0);
                            Classval_tot = Classval_tot + tot;
                            ClassVal = ClassVal + tot;
                            Class_tot = Class_tot + tot;


                            DT2.Rows.Add(dr2);




                            Compid = old_Comp_id.Trim();
                            Class1 = Class2.Trim();

                        }


                        // Adds closing rows only when at least one item of the chosen class
                        // exists. If none exists, DT2 keeps its columns but has no rows.
                        if (DT2.Rows.Count > 0)
                        {


                            dr2 = DT2.NewRow();

                            if (Class1 == "A")
                                dr2["UOM"] = "Total.A";
                            dr2["LANDVALUE"] = ClassVal;
                            dr2["COMPVALDEC"] = VAL_DECIM_LIMIT;
                            DT2.Rows.Add(dr2);
                            // As in the full report, the last company's Property.Total appears
                            // only when several companies were requested.
                            if (COMP_ID.Split(',').Length > 1)
                            {
                                dr2 = DT2.NewRow();

                                dr2["UOM"] = "Property.Total";
                                dr2["LANDVALUE"] = Classval_tot;
                                dr2["COMPVALDEC"] = VAL_DECIM_LIMIT;
                                DT2.Rows.Add(dr2);
                            }
                            dr2 = DT2.NewRow();

                            // Gr.Total here is the chosen class's sum over all companies, not the
                            // whole report's total.
                            dr2["UOM"] = "Gr.Total";
                            dr2["LANDVALUE"] = Class_tot;
                            dr2["COMPVALDEC"] = VAL_DECIM_LIMIT;
                            DT2.Rows.Add(dr2);

                        }





                    }
                    //			        ==============================================ABC analysis
                    if (CLASSTOTAL == "B")
                    {
                        // Same steps as the class A block, applied to items classed B.
                        String Classname = "B";
                        DataView dv = new DataView(dtPF);
                        dv.RowFilter = "CLSSVAL='" + Classname.Trim() + "'";
                        dtPF1 = dv.ToTable();

                        foreach (DataRow drGrp1 in dtPF1.Rows)
                        {
                            old_Comp_id = drGrp1["COMPANY_ID"].ToString().Trim();
                            Class2 = drGrp1["CLSSVAL"].ToString().Trim();

                            dr2 = DT2.NewRow();
                            if (old_Comp_id != Compid && Compid != "")
                            {
                                if (Class1 == "B")
                                    dr2["UOM"] = "Total.B";
                                dr2["LANDVALUE"] = ClassVal;
                                dr2["COMPVALDEC"] = VAL_DECIM_LIMIT;
                                DT2.Rows.Add(dr2);
                                dr2 = DT2.NewRow();
                                ClassVal = 0;

                                dr2["UOM"] = "Property.Total";
                                dr2["LANDVALUE"] = Classval_tot;
                                dr2["COMPVALDEC"] = VAL_DECIM_LIMIT;
                                DT2.Rows.Add(dr2);
                                dr2 = DT2.NewRow();
                                Classval_tot = 0;
                                Class1 = "";
                            }
                            if (Class1 != Class2 && Class2 != "" && Class1 != "")
                            {




                                if (Class1 == "B")
                                    dr2["UOM"] = "Total.B";
                                dr2["LANDVALUE"] = ClassVal;
                                dr2["COMPVALDEC"] = VAL_DECIM_LIMIT;
                                DT2.Rows.Add(dr2);
                                dr2 = DT2.NewRow();
                                ClassVal = 0;
                            }

                            dr2["COMPANY_ID"] = drGrp1["COMPANY_ID"].ToString().Trim();
                            dr2["COMPANY_NM"] = drGrp1["COMPANY_NM"].ToString().Trim();
                            dr2["INPITEMMCAT"] = drGrp1["INPITEMMCAT"].ToString().Trim();
                            dr2["ITEMNAME"] = drGrp1["ITEMNAME"].ToString().Trim();
                            dr2["LANDVALUE"] = drGrp1["LANDVALUE"].ToString().Trim();
                            dr2["QTY"] = drGrp1["QTY"].ToString().Trim();
                            dr2["PRODID"] = drGrp1["PRODID"].ToString().Trim();
                            dr2["UOM"] = drGrp1["UOM"].ToString().Trim();
                            dr2["QTYDEC"] = drGrp1["QTYDEC"].ToString().Trim();
                            dr2["RATE"] = drGrp1["RATE"].ToString().Trim();
                            dr2["CLSSVAL"] = drGrp1["CLSSVAL"].ToString().Trim();
                            dr2["PRODCAT"] = drGrp1["PRODCAT"].ToString().Trim();
                            dr2["COMPVALDEC"] = VAL_DECIM_LIMIT;

                            tot = ((drGrp1["LANDVALUE"] != null && drGrp1["LANDVALUE"].ToString().Trim() != "") ? Convert.ToDouble(drGrp1["LANDVALUE"].ToString().Trim()) : 0);
                            Classval_tot = Classval_tot + tot;
                            ClassVal = ClassVal + tot;
                            Class_tot = Class_tot + tot;


                            DT2.Rows.Add(dr2);




                            Compid = old_Comp_id.Trim();
                            Class1 = Class2.Trim();

                        }


                        // Closing rows for class B: its last Total, Property.Total only when
                        // several companies were requested, then Gr.Total for class B.
                        if (DT2.Rows.Count > 0)
                        {


                            dr2 = DT2.NewRow();

                            if (Class1 == "B")
                                dr2["UOM"] = "Total.B";
                            dr2["LANDVALUE"] = ClassVal;
                            dr2["COMPVALDEC"] = VAL_DECIM_LIMIT;
                            DT2.Rows.Add(dr2);
                            if (COMP_ID.Split(',').Length > 1)
                            {
                                dr2 = DT2.NewRow();

                                dr2["UOM"] = "Property.Total";
                                dr2["LANDVALUE"] = Classval_tot;
                                dr2["COMPVALDEC"] = VAL_DECIM_LIMIT;
                                DT2.Rows.Add(dr2);
                            }
                            dr2 = DT2.NewRow();

                            dr2["UOM"] = "Gr.Total";
                            dr2["LANDVALUE"] = Class_tot;
                            dr2["COMPVALDEC"] = VAL_DECIM_LIMIT;
                            DT2.Rows.Add(dr2);

                        }





                    }
                    //			        ==============================================ABC analysis
                    if (CLASSTOTAL == "C")
                    {
                        // Same steps as the class A block, applied to items classed C.
                        String Classname = "C";
                        DataView dv = new DataView(dtPF);
                        dv.RowFilter = "CLSSVAL='" + Classname.Trim() + "'";
                        dtPF1 = dv.ToTable();

                        foreach (DataRow drGrp1 in dtPF1.Rows)
                        {
                            old_Comp_id = drGrp1["COMPANY_ID"].ToString().Trim();
                            Class2 = drGrp1["CLSSVAL"].ToString().Trim();

                            dr2 = DT2.NewRow();
                            if (old_Comp_id != Compid && Compid != "")
                            {
                                if (Class1 == "C")
                                    dr2["UOM"] = "Total.C";
                                dr2["LANDVALUE"] = ClassVal;
                                dr2["COMPVALDEC"] = VAL_DECIM_LIMIT;
                                DT2.Rows.Add(dr2);
                                dr2 = DT2.NewRow();
                                ClassVal = 0;

                                dr2["UOM"] = "Property.Total";
                                dr2["LANDVALUE"] = Classval_tot;
                                dr2["COMPVALDEC"] = VAL_DECIM_LIMIT;
                                DT2.Rows.Add(dr2);
                                dr2 = DT2.NewRow();
                                Classval_tot = 0;
                                Class1 = "";
                            }
                            if (Class1 != Class2 && Class2 != "" && Class1 != "")
                            {




                                if (Class1 == "C")
                                    dr2["UOM"] = "Total.C";
                                dr2["LANDVALUE"] = ClassVal;
                                dr2["COMPVALDEC"] = VAL_DECIM_LIMIT;
                                DT2.Rows.Add(dr2);
                                dr2 = DT2.NewRow();
                                ClassVal = 0;
                            }

                            dr2["COMPANY_ID"] = drGrp1["COMPANY_ID"].ToString().Trim();
                            dr2["COMPANY_NM"] = drGrp1["COMPANY_NM"].ToString().Trim();
                            dr2["INPITEMMCAT"] = drGrp1["INPITEMMCAT"].ToString().Trim();
                            dr2["ITEMNAME"] = drGrp1["ITEMNAME"].ToString().Trim();
                            dr2["LANDVALUE"] = drGrp1["LANDVALUE"].ToString().Trim();
                            dr2["QTY"] = drGrp1["QTY"].ToString().Trim();
                            dr2["PRODID"] = drGrp1["PRODID"].ToString().Trim();
                            dr2["UOM"] = drGrp1["UOM"].ToString().Trim();
                            dr2["QTYDEC"] = drGrp1["QTYDEC"].ToString().Trim();
                            dr2["RATE"] = drGrp1["RATE"].ToString().Trim();
                            dr2["CLSSVAL"] = drGrp1["CLSSVAL"].ToString().Trim();
                            dr2["PRODCAT"] = drGrp1["PRODCAT"].ToString().Trim();
                            dr2["COMPVALDEC"] = VAL_DECIM_LIMIT;

                            tot = ((drGrp1["LANDVALUE"] != null && drGrp1["LANDVALUE"].ToString().Trim() != "") ? Convert.ToDouble(drGrp1["LANDVALUE"].ToString().Trim()) : 0);
                            Classval_tot = Classval_tot + tot;
                            ClassVal = ClassVal + tot;
                            Class_tot = Class_tot + tot;


                            DT2.Rows.Add(dr2);




                            Compid = old_Comp_id.Trim();
                            Class1 = Class2.Trim();

                        }


                        // Closing rows for class C: its last Total, Property.Total only when
                        // several companies were requested, then Gr.Total for class C.
                        if (DT2.Rows.Count > 0)
                        {


                            dr2 = DT2.NewRow();

                            if (Class1 == "C")
                                dr2["UOM"] = "Total.C";
                            dr2["LANDVALUE"] = ClassVal;
                            dr2["COMPVALDEC"] = VAL_DECIM_LIMIT;
                            DT2.Rows.Add(dr2);
                            if (COMP_ID.Split(',').Length > 1)
                            {
                                dr2 = DT2.NewRow();

                                dr2["UOM"] = "Property.Total";
                                dr2["LANDVALUE"] = Classval_tot;
                                dr2["COMPVALDEC"] = VAL_DECIM_LIMIT;
                                DT2.Rows.Add(dr2);
                            }
                            dr2 = DT2.NewRow();

                            dr2["UOM"] = "Gr.Total";
                            dr2["LANDVALUE"] = Class_tot;
                            dr2["COMPVALDEC"] = VAL_DECIM_LIMIT;
                            DT2.Rows.Add(dr2);

                        }





                    }

                    //			        ==============================================all class
                    if (CLASSTOTAL == "")
                    {
                        // With no class chosen, the full report serializes as a JSON array of row
                        // objects keyed by column name.
                        returnjson = JsonConvert.SerializeObject(dtPF);
                    }
                    else
                    {

                        // Any CLASSTOTAL other than "", "A", "B" or "C" runs none of the class
                        // blocks, so the empty DT2 serializes as an empty array.
                        returnjson = JsonConvert.SerializeObject(DT2);
                    }
             


                }
            }
            catch (Exception Ex)
            {
                // The exception goes to the file log and, with its message, to the database log
                // under this method's name. It is not rethrown.
                fnLogFile(""+Ex);
                clsDbLog.fnCreateLogtoDB(Ex.Message.ToString(), compId, UserId,
                    connString, "INV2",
                  "MP_RPT_API.MaterialAnalysisController.fnABConsumptionAnalysis", null, null, null, null, null);

            }

            #endregion
            // Returns returnjson, which is a field of the class rather than a local, so on the
            // paths that do not assign it the caller gets whatever value it already held.
            return returnjson;
        }

    }
}
