/*
 * Runs caller-supplied SQL text against SQL Server, opening a fresh connection for each call from
 * the connection string given to the constructor and closing it before returning, so that string
 * is the only state kept between calls. Reads return a scalar as bytes, string or decimal, or a
 * whole DataTable, and each write runs inside a transaction of its own. InsertValue and
 * DeleteValue report failure by returning the exception text, while both UpdateValue overloads
 * roll back and rethrow. The table-and-Hashtable UpdateValue gets its SQL from Util.Update_Data.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using Newtonsoft.Json.Linq;


namespace MP_RPT_API.DAL
{
    public class DBCon        
    {
        private string Connstr=string.Empty;
        public DBCon(string Connstring)
        
        {
            Connstr = Connstring;
        }

        /// <summary>
        /// Returns the first column of the first row as a byte array; the as-cast yields null when
        /// that cell is DBNull, when no row comes back, or when the value is of another type.
        /// </summary>
        public byte[] GetBytevalue(string Query)
        {
            byte[] bytArr;
            using (SqlConnection cn = new SqlConnection(Connstr))
            {
                using (SqlCommand cmd = new SqlCommand())
                {
                    cn.Open();
                    cmd.Connection = cn;
                    cmd.CommandText = Query;
                    bytArr = cmd.ExecuteScalar() as byte[];
                    cmd.Dispose();
                    cn.Close();
                }
            }
            return bytArr;
        }

        /// <summary>
        /// Convert.ToString turns both a missing row (null) and a DBNull cell into an empty string,
        /// so callers cannot tell either apart from a stored empty string.
        /// </summary>
        public string Getstringvalue(string Query)
        {
            string strValue = "";
            using (SqlConnection cn = new SqlConnection(Connstr))
            {
                using (SqlCommand cmd = new SqlCommand())
                {
                    cn.Open();
                    cmd.Connection = cn;
                    cmd.CommandText = Query;
                    strValue = Convert.ToString(cmd.ExecuteScalar());
                    cmd.Dispose();
                    cn.Close();
                }
            }
            return strValue;
        }
        /// <summary>
        /// DataTable.Load reads the result while the connection is still open, and the filled table
        /// stays usable after the using blocks close the connection.
        /// </summary>
        public DataTable GetDatatable(string Query)
        {
            DataTable dt = new DataTable();
            using (SqlConnection cn = new SqlConnection(Connstr))
            {
                using (SqlCommand cmd = new SqlCommand())
                {
                    cn.Open();
                    cmd.Connection = cn;
                    cmd.CommandText = Query;
                    SqlDataReader reader = cmd.ExecuteReader();
                    dt.Load(reader);
                    cmd.Dispose();
                    cn.Close();
                }
            }
            return dt;
        }
        
       
        /// <summary>
        /// Returns 0 when the cell is DBNull; with no rows ExecuteScalar gives null, which passes
        /// the DBNull test and which Convert.ToDecimal also turns into 0.
        /// </summary>
        public decimal GetDecVal(string query)
        {
            try
            {
                decimal val = 0;
                using (SqlConnection cn = new SqlConnection(Connstr))
                {
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cn.Open();
                        cmd.Connection = cn;
                        cmd.CommandText = query;
                        // The query runs twice, once here to test for DBNull and once more to read
                        // the value.
                        if (cmd.ExecuteScalar() != DBNull.Value)
                            val = Convert.ToDecimal(cmd.ExecuteScalar());
                        cmd.Dispose();
                        cn.Close();
                        return val;

                    }
                }
            }
            catch (Exception err)
            {
                // Only the message is kept; the original exception type and stack trace are not
                // passed on.
                throw new Exception(err.Message);
            }
        }

        /// <summary>
        /// Runs the statement in its own transaction and returns the affected-row count as text,
        /// e.g. "1" for one row; on failure it rolls back and returns the full exception text, so
        /// callers must check whether the result parses as a number. A failure while opening the
        /// connection or starting the transaction happens before the try and is thrown.
        /// </summary>
        public string InsertValue(string Query)
        {
            int result = 0;
            using (var con = new SqlConnection(Connstr))
            {
                using (var cmd = new SqlCommand())
                {
                    con.Open();
                    cmd.Connection = con;
                    SqlTransaction trn = con.BeginTransaction();
                    cmd.Transaction = trn;
                    try
                    {
                        cmd.CommandText = Query;
                        // ExecuteNonQuery gives -1 for statements other than INSERT, UPDATE or
                        // DELETE, which comes back as "-1".
                        result = cmd.ExecuteNonQuery();
                        trn.Commit();
                        cmd.Dispose(); 
                        con.Close();
                    }
                    catch (Exception ex)
                    {
                        trn.Rollback();
                        cmd.Dispose();
                        con.Close();
                        return ex.ToString();
                    }

                }
            }
            return Convert.ToString(result);
        }

        /// <summary>
        /// Same transaction and result contract as InsertValue: row count as text on success,
        /// exception text after rollback on failure.
        /// </summary>
        public string DeleteValue(string Query)
        {
            int result = 0;
            using (var con = new SqlConnection(Connstr))
            {
                using (var cmd = new SqlCommand())
                {
                    con.Open();
                    cmd.Connection = con;
                    SqlTransaction trn = con.BeginTransaction();
                    cmd.Transaction = trn;
                    try
                    {
                        cmd.CommandText = Query;
                        result = cmd.ExecuteNonQuery();
                        trn.Commit();
                        cmd.Dispose(); 
                        con.Close();
                    }
                    catch (Exception ex)
                    {
                        trn.Rollback();
                        cmd.Dispose();
                        con.Close();
                        return ex.ToString();
                    }
                }
            }
            return Convert.ToString(result);
        }

        /// <summary>
        /// The UPDATE text is built inside the try, so an error while building it also rolls back;
        /// unlike InsertValue, failures are rethrown instead of returned.
        /// </summary>
        public string UpdateValue(string tableNm, Hashtable hstable, string where)
        {
            int result = 0;
            string updateQry = "";
            using (var cn = new SqlConnection(Connstr))
            {
                using (var cmd = new SqlCommand())
                {
                    cn.Open();
                    cmd.Connection = cn;
                    SqlTransaction trn = cn.BeginTransaction();
                    cmd.Transaction = trn;
                    try
                    {
                        updateQry = Util.Update_Data(tableNm, hstable, where);
                        cmd.CommandText = updateQry;
                        result = cmd.ExecuteNonQuery();
                        trn.Commit();
                        cmd.Dispose();
                        cn.Close();

                    }
                    catch (Exception Ex)
                    {
                        trn.Rollback();
                        cmd.Dispose();
                        cn.Close();
                        throw Ex;
                    }
                }
            }
            return Convert.ToString(result);
        }
        /// <summary>
        /// Runs the given text in its own transaction and returns the row count as text; failures
        /// roll back and are rethrown.
        /// </summary>
        public string UpdateValue(string sqlQry)
        {
            int result = 0;
            using (var cn = new SqlConnection(Connstr))
            {
                using (var cmd = new SqlCommand())
                {
                    cn.Open();
                    cmd.Connection = cn;
                    SqlTransaction trn = cn.BeginTransaction();
                    cmd.Transaction = trn;
                    try
                    {
                        cmd.CommandText = sqlQry;
                        result = cmd.ExecuteNonQuery();
                        trn.Commit();
                        cmd.Dispose();
                        cn.Close();

                    }
                    catch (Exception Ex)
                    {
                        trn.Rollback();
                        cmd.Dispose();
                        cn.Close();
                        throw Ex;
                    }
                }
            }
            return Convert.ToString(result);
        }
       
    }
}
