/*
 * Builds a stock-value report that puts each stocked product of the selected companies into class
 * X, Y or Z, and returns it as JSON. Request filters are read from the Hashtable, and each list
 * filter is turned into quoted SQL lists. One grouped query returns a subtotal row per company
 * followed by that company's products, largest stock value first. A running sum of stock value
 * against percentage cut-offs of the company total sets each product's class. Two later passes
 * copy the classified rows into output tables and insert class, company and grand total rows; the
 * second pass keeps only one class, for the CLASSTOTAL option. Currency settings and the JSON
 * result are kept in class-level members that this method sets.
 */
using System;
using System.Collections;
using System.Data;
using System.Web.Http;
using Newtonsoft.Json;
using CommonFunction;

namespace MP_RPT_API.Controllers
{
    public partial class MaterialAnalysisController : ApiController
    {
        /// <summary>
        /// Reads filters from Param, runs the stock query through objCon and returns the serialized
        /// table, or the current returnjson when the query yields no rows or an exception is
        /// logged.
        /// </summary>
        private string fnXYZConsumptionAnalysis(Hashtable Param)
        {
            // A missing key becomes an empty string, and an empty string means the filter adds no
            // SQL condition below.
            string BASIS = Param["BASIS"] == null ? "" : Param["BASIS"].ToString().Trim();
            string COMP_ID = Param["COMP_ID"] == null ? "" : Param["COMP_ID"].ToString().Trim();
            string FROM_DT = Param["FROM_DT"] == null ? "" : Param["FROM_DT"].ToString().Trim();
            string TO_DT = Param["TO_DT"] == null ? "" : Param["TO_DT"].ToString().Trim();
            string GROUP = Param["GROUP"] == null ? "" : Param["GROUP"].ToString().Trim();
            string PARENT = Param["PARENT"] == null ? "" : Param["PARENT"].ToString().Trim();
            string STORE = Param["STORE"] == null ? "" : Param["STORE"].ToString().Trim();
            string PROD_MAJ_GROUP = Param["PROD_MAJ_GROUP"] == null ? "" : Param["PROD_MAJ_GROUP"].ToString().Trim();
            string PROD_GROUP = Param["PROD_GROUP"] == null ? "" : Param["PROD_GROUP"].ToString().Trim();
            string PROD_SUB_GROUP = Param["PROD_SUB_GROUP"] == null ? "" : Param["PROD_SUB_GROUP"].ToString().Trim();
            string DEPARTMENT = Param["DEPARTMENT"] == null ? "" : Param["DEPARTMENT"].ToString().Trim();
            string GROUPBY = Param["GROUPBY"] == null ? "" : Param["GROUPBY"].ToString().Trim();

            // CLASS_ITEM_A and CLASS_ITEM_B are percentages of a company's total stock value; A
            // sets the X cut-off and A plus B sets the Y cut-off.
            double CLASS_ITEM_A = Param["CLASS_ITEM_A"] == "" ? 0 : Convert.ToDouble(Param["CLASS_ITEM_A"]);
            double CLASS_ITEM_B = Param["CLASS_ITEM_B"] != "" ? Convert.ToDouble((Param["CLASS_ITEM_B"])) : 0;
            double CLASS_ITEM_C = Param["CLASS_ITEM_C"] != "" ? Convert.ToDouble((Param["CLASS_ITEM_C"])) : 0;
            // CLASSTOTAL picks the output: empty returns every class with totals, while X, Y or Z
            // returns only that class.
            string CLASSTOTAL = Param["CLASSTOTAL"] == null ? "" : Param["CLASSTOTAL"].ToString().Trim();

            // Each comma list becomes a quoted SQL IN list with embedded quotes doubled, so
            // "S1,O'K" becomes 'S1','O''K'; an empty part such as "a,,b" keeps an empty item ''.
            string[] str;
            if (COMP_ID != "")
            {
                str = COMP_ID.Split(',');
                COMP_ID = "";
                if (str.Length > 0)
                {
                    for (int fo = 0; fo < str.Length; fo++)
                    {
                        if (COMP_ID == "") COMP_ID = "'" + str[fo].Replace("'", "''") + "'";
                        else COMP_ID = COMP_ID + "," + "'" + str[fo].Replace("'", "''") + "'";
                    }
                }
            }
            // GROUP holds store group IDs, quoted the same way as COMP_ID.
            if (GROUP != "")
            {
                str = GROUP.Split(',');
                GROUP = "";
                if (str.Length > 0)
                {
                    for (int fo = 0; fo < str.Length; fo++)
                    {
                        if (GROUP == "") GROUP = "'" + str[fo].Replace("'", "''") + "'";
                        else GROUP = GROUP + "," + "'" + str[fo].Replace("'", "''") + "'";
                    }
                }
            }
            // STORE is quoted here and then matched against the store ID of each stock row.
            if (STORE != "")
            {
                str = STORE.Split(',');
                STORE = "";
                if (str.Length > 0)
                {
                    for (int fo = 0; fo < str.Length; fo++)
                    {
                        if (STORE == "") STORE = "'" + str[fo].Replace("'", "''") + "'";
                        else STORE = STORE + "," + "'" + str[fo].Replace("'", "''") + "'";
                    }
                }
            }
            // PROD_GROUP is quoted here and matched against the product's group ID.
            if (PROD_GROUP != "")
            {
                str = PROD_GROUP.Split(',');
                PROD_GROUP = "";
                if (str.Length > 0)
                {
                    for (int fo = 0; fo < str.Length; fo++)
                    {
                        if (PROD_GROUP == "") PROD_GROUP = "'" + str[fo].Replace("'", "''") + "'";
                        else PROD_GROUP = PROD_GROUP + "," + "'" + str[fo].Replace("'", "''") + "'";
                    }
                }
            }
            // PROD_SUB_GROUP items must already be written as sub-group and group joined by a
            // hyphen, because the query matches them against that joined value.
            if (PROD_SUB_GROUP != "")
            {
                str = PROD_SUB_GROUP.Split(',');
                PROD_SUB_GROUP = "";
                if (str.Length > 0)
                {
                    for (int fo = 0; fo < str.Length; fo++)
                    {
                        if (PROD_SUB_GROUP == "") PROD_SUB_GROUP = "'" + str[fo].Replace("'", "''") + "'";
                        else PROD_SUB_GROUP = PROD_SUB_GROUP + "," + "'" + str[fo].Replace("'", "''") + "'";
                    }
                }
            }
            // DEPARTMENT is quoted here and matched through the stores that belong to those
            // departments.
            if (DEPARTMENT != "")
            {
                str = DEPARTMENT.Split(',');
                DEPARTMENT = "";
                if (str.Length > 0)
                {
                    for (int fo = 0; fo < str.Length; fo++)
                    {
                        if (DEPARTMENT == "") DEPARTMENT = "'" + str[fo].Replace("'", "''") + "'";
                        else DEPARTMENT = DEPARTMENT + "," + "'" + str[fo].Replace("'", "''") + "'";
                    }
                }
            }
            // PARENT holds cost-group IDs and is used to pick stores by cost group.
            if (PARENT != "")
            {
                str = PARENT.Split(',');
                PARENT = "";
                if (str.Length > 0)
                {
                    for (int fo = 0; fo < str.Length; fo++)
                    {
                        if (PARENT == "") PARENT = "'" + str[fo].Replace("'", "''") + "'";
                        else PARENT = PARENT + "," + "'" + str[fo].Replace("'", "''") + "'";
                    }
                }
            }
            DataRow newRow = null;
            // consumptionTable holds one row per product, in query order, with the class letter in
            // CLSSVAL; the later passes read from it.
            DataTable consumptionTable = new DataTable();

            #region Declare New Column
            consumptionTable.Columns.Add("COMPANY_ID");
            consumptionTable.Columns.Add("COMPANY_NM");
            consumptionTable.Columns.Add("INPITEMMCAT");
            consumptionTable.Columns.Add("ITEMNAME");
            consumptionTable.Columns.Add("STOCK_VAL");
            consumptionTable.Columns.Add("QTY");
            consumptionTable.Columns.Add("PROD_ID");
            consumptionTable.Columns.Add("UOM");
            consumptionTable.Columns.Add("QTYDEC");
            consumptionTable.Columns.Add("COMPVALDEC");
            consumptionTable.Columns.Add("RATE");
            consumptionTable.Columns.Add("CLSSVAL");
            consumptionTable.Columns.Add("PRODCAT");
            #endregion
            // COMPANY_ID holds the company of the previous row, so a change shows that the current
            // row is a new company's subtotal.
            string COMPANY_ID = "";
            double totalItemCost = 0;
            double itemCost = 0;
            // classACost is the company's total stock value, classBCost the X cut-off and classC
            // the Y cut-off, all reset for each company.
            double classACost = 0;
            double classBCost = 0;
            double itemROL = 0;

            double standardCost = 0;

            // Three running sums feed the inserted total rows: PropertyidentifyTotalValue per
            // company, groupTotalValue2 across all companies and propertyTotalValue per run of one
            // class.
            double PropertyidentifyTotalValue = 0;
            double groupTotalValue2 = 0;
            double classC = 0;
            string className = "";
            // parentClasss holds the previous row's company and parentClass its class; a change in
            // either triggers the total rows.
            string CommanyIDPre = "", parentClass = "", parentClasss = "", currentparentClass = "";
            // lastIndentCost is the running sum of stock value within the current company, in
            // descending value order.
            double lastIndentCost = 0;

            double propertyTotalValue = 0;
            DataRow newResultRow3 = null;


            #region Store Consumption

            #region

            // Reads currency and decimal settings; only the first returned row is used, so with
            // several companies the settings come from whichever row the database returns first.
            mSql = "SELECT CURRENCY_FORMAT,VAL_DECIM_LIMIT,CURRENCY_DELIMIT,"
                 + "CURRENCY_FORMAT FROM MST_COMPANY WHERE  COMPANY_ID IN("+COMP_ID+")";
            // This query runs before the try block, so an exception here is not logged by the
            // handler below.
            DataTable COMPANYTABLE = new DataTable();
            COMPANYTABLE = objCon.GetDatatable(mSql);
            if (COMPANYTABLE != null)
            {
                if (COMPANYTABLE.Rows.Count > 0)
                {
                    CURRENCY_FORMAT = COMPANYTABLE.Rows[0]["CURRENCY_FORMAT"].ToString().Trim();
                    CURRENCY_DELIMIT = COMPANYTABLE.Rows[0]["CURRENCY_DELIMIT"].ToString().Trim();
                    // VAL_DECIM_LIMIT keeps its earlier value when the column is empty.
                    if (!string.IsNullOrEmpty(COMPANYTABLE.Rows[0]["VAL_DECIM_LIMIT"].ToString().Trim()))
                        VAL_DECIM_LIMIT = Convert.ToInt32(COMPANYTABLE.Rows[0]["VAL_DECIM_LIMIT"].ToString().Trim());
                    CurrFmt = COMPANYTABLE.Rows[0]["CURRENCY_FORMAT"].ToString().Trim();
                }
            }
            #endregion
            try
            {
                // Sums stock value and quantity per company and product for rows with non-zero
                // STOCK_QTY. QTY divides by the alternative-unit factor only when the product's
                // unit differs from ZB; when no conversion row matches, the division yields NULL
                // and ISNULL turns it into 0.
                MPSql = "SELECT A.COMPANY_ID, " +
                    "MAX(C1.COMPANY_NM) AS COMPANY_NM," +
                    "A.PROD_ID," +
                    "MAX(ISNULL(E.PROD_NM1,'')+' '+ISNULL(E.PROD_NM2,'')) AS ITEMNAME," +
                    "MAX(A.AVG_RATE) AS AVG_RATE , " +
                    "SUM(STOCK_VAL) STOCK_VAL," +
                    "ISNULL(SUM(STOCK_QTY)/ " +
                    "MAX(IIF(E.PROD_UOM<>E.ZB,AU.CONV_FACTOR,1)),0) AS QTY," +
                    "MAX(E.PROD_UOM) AS UOM_ID," +
                    "MAX(U.VAL_DECIM_LIMIT) AS QTYDEC , " +
                    "MAX(CASE LEN(ISNULL(U.SHRT_NM,'')) WHEN 0 THEN E.PROD_UOM ELSE U.SHRT_NM END) UOM " +
                    "FROM STR_PROD_STOCK A  " +
                    "INNER JOIN STR_STORE C ON C.COMPANY_ID=A.COMPANY_ID " +
                    "AND C.STORE_ID=A.STORE_ID " +
                    "LEFT  JOIN STR_COST_CENTER_GROUP D ON D.COMPANY_ID=C.COMPANY_ID " +
                    "AND D.COST_GR_ID=C.COST_GR_ID " +
                    "LEFT OUTER  JOIN MST_PROD E " +
                    "ON E.COMPANY_ID=A.COMPANY_ID " +
                    "AND E.PROD_ID=A.PROD_ID " +
                    "LEFT OUTER JOIN MST_UOM  U ON U.UOM_ID=E.PROD_UOM " +
                    "LEFT OUTER JOIN MST_UOM_ALTERNATIVE  AU ON AU.COMPANY_ID=A.COMPANY_ID " +
                    "AND AU.PROD_ID=A.PROD_ID " +
                    "AND AU.FROM_UOM_ID=E.PROD_UOM " +
                    "AND AU.TO_UOM_ID=E.ZB " +
                    "LEFT OUTER JOIN MST_DEPART DP ON DP.COMPANY_ID=C.COMPANY_ID " +
                    "AND DP.DEPART_ID=C.DEPART_ID " +
                    "INNER JOIN MST_COMPANY C1 ON C1.COMPANY_ID=A.COMPANY_ID " +
                    "LEFT JOIN MST_PROD_GROUP PG ON PG.COMPANY_ID=a.COMPANY_ID " +
                    "AND PG.PROD_GR_ID=E.PROD_GR_ID " +
                    "LEFT JOIN MST_PROD_SUBGROUP SG ON SG.COMPANY_ID=a.COMPANY_ID " +
                    "AND  SG.PROD_GR_ID=PG.PROD_GR_ID " +
                    "AND SG.PROD_SUB_GR_ID=e.PROD_SUB_GR_ID " +
                    "LEFT JOIN AAMSTM0061 MG ON MG.COMPANY_ID=a.COMPANY_ID " +
                    "AND MG.MAJ_GRP_ID=PG.MAJ_GRP_ID  " +
                    "WHERE   A.COMPANY_ID IN(" + COMP_ID.Trim() + ") " +
                    "AND   STOCK_QTY<>0  ";


                // BASIS G or S restricts stores by APPL_GS_CAT and All allows both; any other
                // value adds no store category condition.
                if (BASIS.Trim() == "G")
                    MPSql += " AND C.APPL_GS_CAT IN('G')  ";
                if (BASIS.Trim() == "S")
                    MPSql += " AND C.APPL_GS_CAT IN('S')";
                if (BASIS.Trim() == "All")
                    MPSql += " AND C.APPL_GS_CAT IN('G','S') ";
                // Keeps only stock held in stores whose cost group is in PARENT.
                if (PARENT != "")
                    MPSql += " AND A.STORE_ID IN (SELECT STORE_ID FROM STR_STORE WHERE COMPANY_ID IN(" + COMP_ID + ")" +
                        " AND COST_GR_ID  in(" + PARENT + ") )";
                // Matches the stock row's COST_ID against store IDs taken from AASTRM0042 for the
                // chosen store groups.
                if (GROUP != "")
                    MPSql += " \tAND A.COST_ID IN (SELECT STORE_ID FROM AASTRM0042 WHERE COMPANY_ID IN (" + COMP_ID + ") AND STR_GR_ID in ( " + GROUP + ") )";
                if (STORE.Trim() != "")
                    MPSql += " AND C.STORE_ID IN (" + STORE.Trim() + ")";
                if (PROD_GROUP != "")
                    MPSql += "  AND  E.PROD_GR_ID IN(" + PROD_GROUP.Trim() + ")";
                // PROD_MAJ_GROUP is quoted inline by doubling quotes and turning each comma into a
                // quoted separator, so "M1,M2" becomes 'M1','M2'.
                if (PROD_MAJ_GROUP != "")
                    MPSql += "  AND  PG.MAJ_GRP_ID IN('" + PROD_MAJ_GROUP.Replace("'", "''").Replace(",", "','") + "')";
                // Keeps only stock in stores whose department is in DEPARTMENT.
                if (DEPARTMENT != "")
                    MPSql += "AND A.STORE_ID IN " +
                        " (SELECT STORE_ID FROM STR_STORE WHERE COMPANY_ID IN( " + COMP_ID + ")" +
                        " AND DEPART_ID IN (" + DEPARTMENT + "))";
                // Joins the product's sub-group and group IDs with a hyphen, so a list item
                // "S1-G1" matches sub-group S1 in group G1.
                if (PROD_SUB_GROUP != "")
                    MPSql += "  AND  E.PROD_SUB_GR_ID +'-'+ E.PROD_GR_ID IN(" + PROD_SUB_GROUP.Trim() + ")";

                // The grouping sets return a product row per company and product plus a subtotal
                // row per company with a null PROD_ID. Ordering by GROUPING(A.PROD_ID) descending
                // puts each company's subtotal first, then its products by stock value, largest
                // first; the loop below relies on this order.
                MPSql += "  GROUP BY GROUPING SETS ((A.COMPANY_ID,A.PROD_ID),(A.COMPANY_ID)) " +
                    " ORDER BY A.COMPANY_ID DESC, GROUPING(A.PROD_ID) DESC, STOCK_VAL DESC";

                DataTable dataTable = objCon.GetDatatable(MPSql);
                // With no rows, nothing is built and returnjson is not assigned.
                if (dataTable.Rows.Count > 0)
                {
                    // The loop index also moves forward inside the new-company branch, which is
                    // how each subtotal row is skipped.
                    for (int i = 0; i < dataTable.Rows.Count; i++)
                    {
                        newRow = consumptionTable.NewRow();
                        CommanyIDPre = dataTable.Rows[i]["COMPANY_ID"].ToString().Trim();
                        // The company changes only on a subtotal row, so this branch reads the
                        // company total and then moves on to the first product row.
                        if (COMPANY_ID != CommanyIDPre)
                        {

                            classACost = 0;
                            classBCost = 0;
                            classC = 0;
                            lastIndentCost = 0;
                            // The subtotal's STOCK_VAL is the sum of that company's product
                            // STOCK_VAL values, so it is the base for both cut-offs.
                            classACost = Convert.ToDouble(dataTable.Rows[i]["STOCK_VAL"].ToString().Trim());
                            // With a total of 1000, A of 70 and B of 20, the X cut-off is 700 and
                            // the Y cut-off is 900.
                            classBCost = classACost * CLASS_ITEM_A / 100;
                            classC = classBCost + ((classACost * CLASS_ITEM_B) / 100);

                            // Moves to the first product row, which always exists: the subtotal
                            // comes from grouping at least one product row of the same company.
                            i++;

                            newRow["COMPANY_ID"] = dataTable.Rows[i]["COMPANY_ID"].ToString().Trim();
                            newRow["COMPANY_NM"] = dataTable.Rows[i]["COMPANY_NM"].ToString().Trim();
                            newRow["PROD_ID"] = dataTable.Rows[i]["PROD_ID"].ToString().Trim();
                            newRow["ITEMNAME"] = dataTable.Rows[i]["ITEMNAME"].ToString().Trim();
                            // QTY is first written from the parsed value and then written again
                            // only when it is non-zero, so the column always ends as the parsed
                            // quantity.
                            itemROL = Convert.ToDouble(dataTable.Rows[i]["QTY"].ToString().Trim());
                            newRow["QTY"] = Convert.ToDouble(dataTable.Rows[i]["QTY"].ToString().Trim());
                            if (itemROL != 0)
                                newRow["QTY"] = itemROL;
                            totalItemCost = Convert.ToDouble(dataTable.Rows[i]["STOCK_VAL"].ToString().Trim());
                            // lastIndentCost was reset to zero above, so here it equals this first
                            // product's stock value.
                            lastIndentCost = totalItemCost + lastIndentCost;
                            // A product is X while the running sum stays within the X cut-off, Y
                            // while it stays within the Y cut-off, and Z after that. With cut-offs
                            // of 700 and 900, values 500, 150, 100 and 250 give sums 500 X, 650 X,
                            // 750 Y and 1000 Z.
                            if (lastIndentCost <= classBCost)
                            {
                                newRow["CLSSVAL"] = "X";
                                newRow["STOCK_VAL"] = lastIndentCost;
                            }
                            else if (lastIndentCost + totalItemCost > classBCost && lastIndentCost <= classC)
                            {
                                newRow["CLSSVAL"] = "Y";
                                newRow["STOCK_VAL"] = lastIndentCost;
                            }
                            else
                            {
                                newRow["CLSSVAL"] = "Z";
                                newRow["STOCK_VAL"] = lastIndentCost;
                            }

                            // RATE is set from standardCost here but then replaced by the row's
                            // AVG_RATE, which is what the row keeps.
                            standardCost = lastIndentCost / itemROL;
                            if (standardCost != 0)
                                newRow["RATE"] = standardCost;
                            newRow["RATE"] = dataTable.Rows[i]["AVG_RATE"].ToString().Trim();

                            newRow["ITEMNAME"] = dataTable.Rows[i]["ITEMNAME"].ToString().Trim();
                            newRow["UOM"] = dataTable.Rows[i]["UOM"].ToString().Trim();
                            // This first-product row leaves COMPVALDEC unset, while the other
                            // product rows get VAL_DECIM_LIMIT.
                            newRow["QTYDEC"] = dataTable.Rows[i]["QTYDEC"].ToString().Trim();



                            consumptionTable.Rows.Add(newRow);
                            standardCost = 0;
                            itemROL = 0;


                        }
                        else
                        {
                            // Handles every product after a company's first one; the running sum
                            // carries on from the earlier products of the same company.
                            newRow["COMPANY_ID"] = dataTable.Rows[i]["COMPANY_ID"].ToString().Trim();
                            newRow["COMPANY_NM"] = dataTable.Rows[i]["COMPANY_NM"].ToString().Trim();
                            newRow["PROD_ID"] = dataTable.Rows[i]["PROD_ID"].ToString().Trim();
                            newRow["ITEMNAME"] = dataTable.Rows[i]["ITEMNAME"].ToString().Trim();
                            // QTY is stored first as the trimmed text and replaced by the number
                            // when the parsed quantity is not zero.
                            newRow["QTY"] = dataTable.Rows[i]["QTY"].ToString().Trim();
                            itemROL = Convert.ToDouble((dataTable.Rows[i]["QTY"] == "" ? 0 : Convert.ToDouble(dataTable.Rows[i]["QTY"])));
                            if (itemROL != 0)
                                newRow["QTY"] = itemROL;
                            newRow["COMPVALDEC"] = VAL_DECIM_LIMIT;
                            totalItemCost = Convert.ToDouble(dataTable.Rows[i]["STOCK_VAL"].ToString().Trim());
                            // Same class rule as above, but STOCK_VAL stores this product's own
                            // value, not the running sum.
                            lastIndentCost = totalItemCost + lastIndentCost;
                            if (lastIndentCost <= classBCost)
                            {
                                newRow["CLSSVAL"] = "X";
                                newRow["STOCK_VAL"] = totalItemCost;
                            }
                            else if (lastIndentCost + totalItemCost > classBCost && lastIndentCost <= classC)
                            {
                                newRow["CLSSVAL"] = "Y";
                                newRow["STOCK_VAL"] = totalItemCost;
                            }
                            else
                            {
                                newRow["CLSSVAL"] = "Z";
                                newRow["STOCK_VAL"] = totalItemCost;
                            }


                            if (itemROL != 0)
                                standardCost = totalItemCost / itemROL;

                            // RATE comes from the largest AVG_RATE among the grouped stock rows,
                            // as returned by the query.
                            newRow["RATE"] = dataTable.Rows[i]["AVG_RATE"].ToString().Trim();
                            newRow["ITEMNAME"] = dataTable.Rows[i]["ITEMNAME"].ToString().Trim();
                            newRow["UOM"] = dataTable.Rows[i]["UOM"].ToString().Trim();
                            newRow["QTYDEC"] = dataTable.Rows[i]["QTYDEC"].ToString().Trim();


                            consumptionTable.Rows.Add(newRow);
                            standardCost = 0;
                            itemROL = 0;


                        }
                        // Remembers the company just handled so the next subtotal row, for another
                        // company, is seen as a change.
                        COMPANY_ID = CommanyIDPre.Trim();


                    }

                    #region Property Identify

                    // propertyTable is the full report: every product row plus inserted total
                    // rows, whose label is written in the UOM column.
                    DataTable propertyTable = new DataTable();
                    propertyTable.Columns.Add("COMPANY_ID");
                    propertyTable.Columns.Add("COMPANY_NM");
                    propertyTable.Columns.Add("ITEMNAME");
                    propertyTable.Columns.Add("STOCK_VAL");
                    propertyTable.Columns.Add("QTY");
                    propertyTable.Columns.Add("PROD_ID");
                    propertyTable.Columns.Add("UOM");
                    propertyTable.Columns.Add("QTYDEC");
                    propertyTable.Columns.Add("COMPVALDEC");
                    propertyTable.Columns.Add("RATE");
                    propertyTable.Columns.Add("CLSSVAL");



                    // Rows come in company order and, within a company, in descending value, so
                    // each class forms one run when stock values are not negative.
                    foreach (DataRow fourthRow in consumptionTable.Rows)
                    {
                        currentparentClass = fourthRow["COMPANY_ID"].ToString().Trim();
                        className = fourthRow["CLSSVAL"].ToString().Trim();
                        newResultRow3 = propertyTable.NewRow();
                        // On a new company, adds the total row for the last class of the previous
                        // company, then its company total row, and resets both sums; clearing
                        // parentClass keeps the class-change check below from adding a second
                        // total for the same run.
                        if (currentparentClass != parentClasss && parentClasss != "")
                        {
                            if (parentClass == "X")
                                newResultRow3["UOM"] = ("Total.X");
                            if (parentClass == "Y")
                                newResultRow3["UOM"] = ("Total.Y");
                            if (parentClass == "Z")
                                newResultRow3["UOM"] = ("Total.Z");


                            newResultRow3["STOCK_VAL"] = propertyTotalValue;
                            newResultRow3["COMPVALDEC"] = VAL_DECIM_LIMIT;

                            propertyTable.Rows.Add(newResultRow3);
                            newResultRow3 = propertyTable.NewRow();
                            propertyTotalValue = 0;
                            // The Property.Total row holds the previous company's full stock
                            // value, the sum of its class totals.
                            newResultRow3["UOM"] = ("Property.Total");

                            newResultRow3["STOCK_VAL"] = PropertyidentifyTotalValue;
                            newResultRow3["COMPVALDEC"] = VAL_DECIM_LIMIT;
                            propertyTable.Rows.Add(newResultRow3);
                            newResultRow3 = propertyTable.NewRow();
                            PropertyidentifyTotalValue = 0;
                            parentClass = "";
                        }
                        // Within one company, a class change adds the total row for the run that
                        // just ended before the current product is added.
                        if (parentClass != className && className != "" && parentClass != "")
                        {
                            if (parentClass == "X")
                                newResultRow3["UOM"] = ("Total.X");
                            if (parentClass == "Y")
                                newResultRow3["UOM"] = ("Total.Y");
                            if (parentClass == "Z")
                                newResultRow3["UOM"] = ("Total.Z");

                            newResultRow3["STOCK_VAL"] = propertyTotalValue;
                            newResultRow3["COMPVALDEC"] = VAL_DECIM_LIMIT;

                            propertyTable.Rows.Add(newResultRow3);
                            newResultRow3 = propertyTable.NewRow();
                            propertyTotalValue = 0;
                        }


                        // Copies the product row; the inserted total rows leave these columns
                        // empty, which is how the later class filter leaves them out.
                        newResultRow3["COMPANY_ID"] = fourthRow["COMPANY_ID"].ToString().Trim();
                        newResultRow3["COMPANY_NM"] = fourthRow["COMPANY_NM"].ToString().Trim();
                        newResultRow3["ITEMNAME"] = fourthRow["ITEMNAME"].ToString().Trim();
                        newResultRow3["STOCK_VAL"] = fourthRow["STOCK_VAL"].ToString().Trim();
                        newResultRow3["QTY"] = fourthRow["QTY"].ToString().Trim();
                        newResultRow3["PROD_ID"] = fourthRow["PROD_ID"].ToString().Trim();
                        newResultRow3["UOM"] = fourthRow["UOM"].ToString().Trim();
                        newResultRow3["QTYDEC"] = fourthRow["QTYDEC"].ToString().Trim();
                        newResultRow3["RATE"] = fourthRow["RATE"].ToString().Trim();
                        newResultRow3["CLSSVAL"] = fourthRow["CLSSVAL"].ToString().Trim();
                        newResultRow3["COMPVALDEC"] = VAL_DECIM_LIMIT;

                        // An empty STOCK_VAL counts as 0 so the sums do not fail on blank values.
                        itemCost = fourthRow["STOCK_VAL"] != null && fourthRow["STOCK_VAL"].ToString().Trim() != "" ?
                            Convert.ToDouble(fourthRow["STOCK_VAL"].ToString().Trim()) : 0;

                        // The same value goes into all three sums; each is cleared at a different
                        // point, so they give grand, company and class totals.
                        groupTotalValue2 = groupTotalValue2 + itemCost;
                        propertyTotalValue = propertyTotalValue + itemCost;
                        PropertyidentifyTotalValue = PropertyidentifyTotalValue + itemCost;

                        propertyTable.Rows.Add(newResultRow3);
                        // The current company and class become the previous ones for the next
                        // row's checks.
                        parentClasss = currentparentClass.Trim();
                        parentClass = className.Trim();
                    }


                    // Closes the last run: a class total row always, a company total only when
                    // several companies were requested, and the grand total last.
                    if (propertyTable.Rows.Count > 0)
                    {
                        newResultRow3 = propertyTable.NewRow();
                        if (parentClass == "X")
                            newResultRow3["UOM"] = ("Total.X");
                        if (parentClass == "Y")
                            newResultRow3["UOM"] = ("Total.Y");
                        if (parentClass == "Z")
                            newResultRow3["UOM"] =("Total.Z");

                        newResultRow3["STOCK_VAL"] = propertyTotalValue;
                        newResultRow3["COMPVALDEC"] = VAL_DECIM_LIMIT;

                        propertyTable.Rows.Add(newResultRow3);

                        // Counts the requested company IDs, not the companies that returned rows;
                        // a single company skips its Property.Total because it would equal the
                        // grand total.
                        string[] PCNT = COMP_ID.Split(',');
                        if (PCNT.Length > 1)
                        {
                            newResultRow3 = propertyTable.NewRow();
                            newResultRow3["UOM"] = ("Property.Total");

                            newResultRow3["STOCK_VAL"] = PropertyidentifyTotalValue;

                            newResultRow3["COMPVALDEC"] = VAL_DECIM_LIMIT;
                            propertyTable.Rows.Add(newResultRow3);
                        }

                            // Gr.Total holds the sum of every product row across all companies.
                            newResultRow3 = propertyTable.NewRow();
                            newResultRow3["UOM"] = ("Gr.Total");
                            newResultRow3["STOCK_VAL"] = groupTotalValue2;
                            newResultRow3["COMPVALDEC"] = VAL_DECIM_LIMIT;


                        propertyTable.Rows.Add(newResultRow3);
                    }
                    #endregion

                    #region Class Filter

                    // classTable is the single-class report, built by the same total logic over
                    // the rows of one class only.
                    DataTable filteredTable = new DataTable();
                    DataRow classRow = null;
                    DataTable classTable = new DataTable();
                    classTable.Columns.Add("COMPANY_ID");
                    classTable.Columns.Add("COMPANY_NM");
                    classTable.Columns.Add("ITEMNAME");
                    classTable.Columns.Add("STOCK_VAL");
                    classTable.Columns.Add("QTY");
                    classTable.Columns.Add("PROD_ID");
                    classTable.Columns.Add("UOM");
                    classTable.Columns.Add("QTYDEC");
                    classTable.Columns.Add("COMPVALDEC");
                    classTable.Columns.Add("RATE");
                    classTable.Columns.Add("CLSSVAL");
                    string prevCompany = "", currentCompany = "", prevClass = "", currentClass = "";
                    // The shared sums are cleared so this pass counts only the rows of the chosen
                    // class.
                    groupTotalValue2 = 0;
                    PropertyidentifyTotalValue = 0;
                    propertyTotalValue = 0;

                    // Any other non-empty CLASSTOTAL leaves classTable empty, and that empty table
                    // is what gets serialized below.
                    if (CLASSTOTAL == "X" || CLASSTOTAL == "Y" || CLASSTOTAL == "Z")
                    {
                        string classFilter = CLASSTOTAL;
                        DataView filterView = new DataView(propertyTable);
                        // The row filter keeps only product rows of the chosen class; the inserted
                        // total rows have no CLSSVAL and drop out.
                        filterView.RowFilter = "CLSSVAL='" + classFilter.Trim() + "'";
                        filteredTable = filterView.ToTable();

                        foreach (DataRow classSourceRow in filteredTable.Rows)
                        {
                            currentCompany = classSourceRow["COMPANY_ID"].ToString().Trim();
                            currentClass = classSourceRow["CLSSVAL"].ToString().Trim();
                            classRow = classTable.NewRow();
                            // On a company change, adds the previous company's class total and
                            // company total; with one class only, the two hold the same value.
                            if (currentCompany != prevCompany && prevCompany != "")
                            {
                                if (prevClass == classFilter)
                                    classRow["UOM"] = ("Total." + classFilter);
                                classRow["STOCK_VAL"] = propertyTotalValue;
                                classRow["COMPVALDEC"] = VAL_DECIM_LIMIT;
                                classTable.Rows.Add(classRow);
                                classRow = classTable.NewRow();
                                propertyTotalValue = 0;
                                classRow["UOM"] = ("Property.Total");
                                classRow["STOCK_VAL"] = PropertyidentifyTotalValue;
                                classRow["COMPVALDEC"] = VAL_DECIM_LIMIT;
                                classTable.Rows.Add(classRow);
                                classRow = classTable.NewRow();
                                PropertyidentifyTotalValue = 0;
                                prevClass = "";
                            }
                            // All filtered rows share one class, so this check does not add rows
                            // in this pass; it mirrors the full-report logic.
                            if (prevClass != currentClass && currentClass != "" && prevClass != "")
                            {
                                if (prevClass == classFilter)
                                    classRow["UOM"] = ("Total." + classFilter);
                                classRow["STOCK_VAL"] = propertyTotalValue;
                                classRow["COMPVALDEC"] = VAL_DECIM_LIMIT;
                                classTable.Rows.Add(classRow);
                                classRow = classTable.NewRow();
                                propertyTotalValue = 0;
                            }

                            classRow["COMPANY_ID"] = classSourceRow["COMPANY_ID"].ToString().Trim();
                            classRow["COMPANY_NM"] = classSourceRow["COMPANY_NM"].ToString().Trim();
                            classRow["ITEMNAME"] = classSourceRow["ITEMNAME"].ToString().Trim();
                            classRow["STOCK_VAL"] = classSourceRow["STOCK_VAL"].ToString().Trim();
                            classRow["QTY"] = classSourceRow["QTY"].ToString().Trim();
                            classRow["PROD_ID"] = classSourceRow["PROD_ID"].ToString().Trim();
                            classRow["UOM"] = classSourceRow["UOM"].ToString().Trim();
                            classRow["QTYDEC"] = classSourceRow["QTYDEC"].ToString().Trim();
                            classRow["RATE"] = classSourceRow["RATE"].ToString().Trim();
                            classRow["CLSSVAL"] = classSourceRow["CLSSVAL"].ToString().Trim();
                            classRow["COMPVALDEC"] = VAL_DECIM_LIMIT;

                            itemCost = classSourceRow["STOCK_VAL"] != null && classSourceRow["STOCK_VAL"].ToString().Trim() != "" ?
                                Convert.ToDouble(classSourceRow["STOCK_VAL"].ToString().Trim()) : 0;

                            groupTotalValue2 = groupTotalValue2 + itemCost;
                            propertyTotalValue = propertyTotalValue + itemCost;
                            PropertyidentifyTotalValue = PropertyidentifyTotalValue + itemCost;

                            classTable.Rows.Add(classRow);
                            prevCompany = currentCompany.Trim();
                            prevClass = currentClass.Trim();
                        }

                        // Closing rows follow the same rule as the full report: class total,
                        // company total only for several requested companies, then the grand
                        // total.
                        if (classTable.Rows.Count > 0)
                        {
                            classRow = classTable.NewRow();
                            if (prevClass == classFilter)
                                classRow["UOM"] = ("Total." + classFilter);
                            classRow["STOCK_VAL"] = propertyTotalValue;
                            classRow["COMPVALDEC"] = VAL_DECIM_LIMIT;
                            classTable.Rows.Add(classRow);

                            // Splits the quoted COMP_ID list, so the count is still the number of
                            // requested companies.
                            if (COMP_ID.Split(',').Length > 1)
                            {
                                classRow = classTable.NewRow();
                                classRow["UOM"] = ("Property.Total");
                                classRow["STOCK_VAL"] = PropertyidentifyTotalValue;
                                classRow["COMPVALDEC"] = VAL_DECIM_LIMIT;
                                classTable.Rows.Add(classRow);
                            }

                            classRow = classTable.NewRow();
                            classRow["UOM"] = ("Gr.Total");
                            classRow["STOCK_VAL"] = groupTotalValue2;
                            classRow["COMPVALDEC"] = VAL_DECIM_LIMIT;
                            classTable.Rows.Add(classRow);
                        }
                    }
                    #endregion

                    // An empty CLASSTOTAL returns the full report; any other value returns
                    // classTable.
                    if (CLASSTOTAL == "")
                    {
                        returnjson = JsonConvert.SerializeObject(propertyTable);
                    }
                    else
                    {
                        returnjson = JsonConvert.SerializeObject(classTable);
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception message is written to the database log with the class's company,
                // user and connection members, and returnjson keeps its earlier value.
                clsDbLog.fnCreateLogtoDB(ex.Message.ToString(), compId, UserId, connString, "INV2", "MP_RPT_API.MaterialAnalysisController.fnABConsumptionAnalysis", null, null, null, null, null);
            }

            #endregion
            // Returns the JSON built above, or the value returnjson already held when nothing was
            // built.
            return returnjson;
        }

    }
}
