/*
 * Builds SQL statement text by string concatenation and reads typed values out of DataRow cells.
 * Insert_Data and Update_Data walk a Hashtable of column names to values: a key starting with #
 * marks a value written as-is, any other key has its value wrapped in single quotes, and a null
 * value becomes NULL. DBCon.UpdateValue sends the Update_Data result straight to the database. The
 * remaining helpers assemble SELECT and DELETE text, double single quotes, return an HTML marker,
 * and turn DBNull cells into an empty string, zero or DateTime.MinValue.
 */
using System;
using System.Text;
using System.Collections;
using System.Web;


namespace MP_RPT_API.DAL
{
    public class Util
    {

        public static string Insert_Data(string strTableName, Hashtable hTable)
        {
            //******************************************************************************
            //PURPOSE	    :	Insert_Data() Method takes the Table Name and HashTable as Input and  
            //			    and Generate INSERT Query Statement 

            //*******************************************************************************

            string strKey = "";
            string strVal = "";
            string strRef = "";
            string strValues = "";
            string strFields = "";
            StringBuilder str = new StringBuilder();

            // Hashtable enumeration order is not defined, so column order can differ from
            // insertion order; fields and values are appended in the same pass, which keeps them
            // aligned.
            foreach (DictionaryEntry strColVal in hTable)
            {
                // The first character of the key decides quoting below, so an empty key makes
                // Substring(0, 1) throw ArgumentOutOfRangeException.
                strKey = strColVal.Key.ToString();

                if (strColVal.Value != null)
                { strVal = strColVal.Value.ToString(); }
                else
                { strVal = null; }

                // To Remove the # char from the string Key Value
                strRef = strKey.Substring(0, 1);
                // Replace removes every #, not only the leading one, e.g. #AGE becomes AGE.
                strKey = strKey.Replace("#", "");
                //------------------------

                if (strFields.Trim() == "")
                {
                    // Taken while strFields is still empty, so nothing is prefixed with a comma.
                    if (strRef.Trim() == "#")
                    {
                        if (strVal != null)
                        {
                            strFields = strKey;
                            if (strVal == "")
                                strVal = "";
                            strValues = strVal;
                        }
                        else
                        {
                            strValues = "NULL";
                        }
                    }
                    else
                    {
                        if (strVal != null)
                        {
                            strFields = strKey;

                            if (strVal == "")
                                strVal = "";
                            // The value is enclosed as given, e.g. Ann becomes 'Ann'; ReplaceQuote
                            // is not applied here, so a value holding a single quote must already
                            // have it doubled.
                            strValues = "'" + strVal + "'";
                        }
                        else
                        {
                            strValues = "NULL";
                        }
                    }
                }
                else
                {
                    if (strRef.Trim() == "#")
                    {
                        if (strVal != null)
                        {
                            strFields = strFields + "," + strKey;
                            if (strVal == "")
                                strVal = "";
                            strValues = strValues + "," + (strVal);
                        }
                        else
                        {
                            strFields = strFields + "," + strKey;
                            if (strVal == "")
                                strVal = "";
                            strValues += ",NULL";
                        }
                    }
                    else
                    {
                        if (strVal != null)
                        {
                            strFields = strFields + "," + strKey;
                            if (strVal == "")
                                strVal = "";
                            strValues = strValues + ",'" + strVal + "'";
                        }
                        else
                        {
                            strFields = strFields + "," + strKey;
                            if (strVal == "")
                                strVal = "";
                            strValues += ",NULL";
                        }
                    }
                }
            }

            // Example: {#AGE: 30, NAME: Ann} for table T gives INSERT INTO T(AGE,NAME) VALUES
            // (30,'Ann'), with the columns in whatever order the Hashtable yields.
            str.Append("INSERT INTO ");
            str.Append(strTableName);
            str.Append("(");
            str.Append(strFields);
            str.Append(")");
            str.Append(" VALUES ");
            str.Append("(");
            str.Append(strValues);
            str.Append(")");

            string strQuery = str.ToString();
            return strQuery;
        }

        /// <summary>
        /// Doubles each single quote so the text can sit inside a quoted SQL literal, e.g. O'Neil
        /// becomes O''Neil; a null argument throws.
        /// </summary>
        public static string ReplaceQuote(string strData)
        {
            return strData.Replace("'", "''");
        }


        /// <summary>
        /// Uses the same # and NULL rules as Insert_Data; the where text is appended unchanged, so
        /// it must be a complete condition given without the WHERE keyword.
        /// </summary>
        public static string Update_Data(string strTableName, Hashtable hTable, string strWhereCond)
        {
            //******************************************************************************
            //PURPOSE	    :	Update_Data() Method takes the Table Name, HashTable and Where Condition as Input
            //			    and Generate UPDATE Query Statement 

            //*******************************************************************************

            string strKey = "";
            string strVal = "";
            string strRef = "";
            string strValues = "";
            string strFields = "";
            StringBuilder str = new StringBuilder();

            foreach (DictionaryEntry strColVal in hTable)
            {
                strKey = strColVal.Key.ToString();

                if (strColVal.Value != null)
                    strVal = strColVal.Value.ToString();
                else
                    strVal = null;

                // To Remove the # char from the string Key Value
                strRef = strKey.Substring(0, 1);

                strKey = strKey.Replace("#", "");

                // strValues is empty only for the first entry, since every branch writes into it;
                // later entries are prefixed with a comma.
                if (strValues.Trim() == "")
                {
                    if (strRef.Trim() == "#")  // Case for Integer & Decimals
                    {
                        if (strVal != null)
                        {
                            strValues = strKey + "=" + strVal;
                        }
                        else
                        {
                            strValues = strKey + "=NULL";
                        }
                    }
                    else
                    {
                        if (strVal != null)
                        {
                            // Quoted values come out with a space after the equals sign, e.g.
                            // NAME= 'Ann', which SQL Server ignores.
                            strValues = strKey + "= '" + strVal + "'";
                        }
                        else
                        {
                            strValues = strKey + "= NULL";
                        }
                    }
                }
                else
                {
                    if (strRef.Trim() == "#")
                    {
                        strFields = strFields + "," + strKey;

                        if (strVal != null)
                        {
                            strValues = strValues + "," + strKey + "=" +
                            (strVal);
                        }
                        else
                        {
                            strValues = strValues + "," + strKey + "=NULL";
                        }
                    }
                    else
                    {
                        strFields = strFields + "," + strKey;

                        if (strVal != null)
                        {
                            strValues = strValues + "," + strKey + "= '" + strVal +
                            "'";
                        }
                        else
                        {
                            strValues = strValues + "," + strKey + "= NULL";
                        }

                    }
                }
            }

            // Example: {#QTY: 5, NAME: null} for table T and condition ID=7 gives UPDATE T SET
            // QTY=5,NAME= NULL WHERE ID=7, with pairs in Hashtable order.
            str.Append("UPDATE ");
            str.Append(strTableName);
            str.Append(" SET ");
            str.Append(strValues);
            str.Append(" WHERE ");
            str.Append(strWhereCond);

            string strQuery = str.ToString();

            return strQuery;
        }

        /// <summary>
        /// Returns HTML markup for a red asterisk as plain text.
        /// </summary>
        public static string Ast()
        {
            return "<span><font color=red>*</font></span>";
        }

        /// <summary>
        /// Table name and condition are inserted unchanged, e.g. (T, ID=7) gives Select * from T
        /// Where ID=7.
        /// </summary>
        public static string selectQuery(string tblNM, string strWhere)
        {
            string strQuery = "Select * from " + tblNM + " Where " + strWhere;
            return strQuery;
        }
        /// <summary>
        /// Example: (T, ID=7) gives DELETE FROM T WHERE ID=7.
        /// </summary>
        public static string deleteQuery(string tblNM, string strWhere)
        {
            string strQuery = "DELETE FROM " + tblNM + " WHERE " + strWhere;
            return strQuery;
        }
        /// <summary>
        /// DBNull gives an empty string; any other value is cast to string, so a column of another
        /// type throws InvalidCastException, and an unknown field name throws from the row indexer.
        /// </summary>
        public static string GetValue(System.Data.DataRow row, string fieldName)
        {
            if (!System.DBNull.Value.Equals(row[fieldName]))
                return (string)row[fieldName];
            else return "";
        }

        /// <summary>
        /// Returns an int: Convert.ToInt32 rounds a decimal cell to the nearest integer with halves
        /// going to even (3.5 gives 4, 2.5 gives 2), and DBNull gives 0.
        /// </summary>
        public static int GetDecValue(System.Data.DataRow row, string fieldName)
        {
            if (!System.DBNull.Value.Equals(row[fieldName]))
                return Convert.ToInt32(row[fieldName]);
            else return 0;
        }
        /// <summary>
        /// DBNull gives DateTime.MinValue, which callers can test for to detect a missing date.
        /// </summary>
        public static DateTime GetDateValue(System.Data.DataRow row, string fieldName)
        {
            if (!System.DBNull.Value.Equals(row[fieldName]))
                return Convert.ToDateTime(row[fieldName]);
            else return DateTime.MinValue;
        }
        /// <summary>
        /// Parses with the current culture and writes month/day/year, where / becomes the culture's
        /// date separator; text that does not parse throws FormatException, and null parses to
        /// DateTime.MinValue.
        /// </summary>
        public static string getformatteddate(string str)
        {
            string st;
            DateTime ss;
            ss = new DateTime();
            ss = Convert.ToDateTime(str);
            st = ss.ToString("MM/dd/yyyy");
            return st;
        }
        
    }
}
