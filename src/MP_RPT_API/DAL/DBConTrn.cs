/*
 * Keeps one connection, one ReadCommitted transaction and one command as public state so that a
 * series of statements commit or roll back together. Callers call OpenConnection first, which
 * opens the connection, starts the transaction and binds the shared command to both; every query
 * method then reuses that command and so runs inside the transaction. CloseConnection(true)
 * commits and CloseConnection(false) rolls back, then closes the connection. Each method only
 * swaps the command text, so calls must not overlap, and failures are rethrown as a plain
 * Exception carrying the original message.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using MP_RPT_API.DAL;
using Newtonsoft.Json.Linq;

namespace MP_RPT_API.DAL
{
    public class DBConTrn
    {
        public SqlConnection con;
        public SqlTransaction SqlTrans;
        /// <summary>
        /// Created once per instance and reused by every method; its CommandText, Parameters and
        /// Transaction carry over from call to call.
        /// </summary>
        public SqlCommand cmd = new SqlCommand();
        public string Constr = "";

        /// <summary>
        /// With this constructor Constr stays empty, so it must be assigned before OpenConnection
        /// is called.
        /// </summary>
        public DBConTrn() { }
        public DBConTrn(string ConnString)
        {
            Constr = ConnString;
        }
        /// <summary>
        /// A new connection and transaction are made only when none is open; calling it again while
        /// the connection is open returns the same connection and keeps the current transaction.
        /// </summary>
        public SqlConnection OpenConnection()
        {
            if (con == null || con.State == ConnectionState.Closed || con.State == ConnectionState.Broken)
            {
                try
                {
                    con = new SqlConnection(Constr);
                    con.Open();
                    SqlTrans = con.BeginTransaction(IsolationLevel.ReadCommitted);
                    cmd.Connection = con;
                    cmd.Transaction = SqlTrans;
                }
                catch (Exception Ex)
                {
                    throw new Exception(Ex.Message);
                }
            }
            return con;
        }

        /// <summary>
        /// Does nothing if OpenConnection was never called. After this the connection is closed, so
        /// the next OpenConnection starts a new connection and transaction.
        /// </summary>
        public void CloseConnection(bool flag)
        {
            if (con != null)
            {
                if (flag)
                    SqlTrans.Commit();
                else
                    SqlTrans.Rollback();
                SqlTrans.Dispose();
                cmd.Dispose();
                con.Close();
            }
        }
        public string ExecProcedurebyte(string Query, string strSiteId, string v_student_id, string MaxId, byte[] studImg)
        {
            string result = "";

            try
            {
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = Query;
                // Clearing first drops parameters left on the shared command by an earlier call.
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@SITE_ID", strSiteId);
                cmd.Parameters.AddWithValue("@STUDENT_ID", v_student_id);
                cmd.Parameters.AddWithValue("@IMG_SNO", MaxId);
                cmd.Parameters.AddWithValue("@STUDENT_IMG", studImg != null ? studImg :
                  (object)DBNull.Value).SqlDbType = SqlDbType.Image;
                result = Convert.ToString(cmd.ExecuteNonQuery());
            }
            catch (Exception Ex)
            {
                throw new Exception(Ex.Message);
            }
            finally
            {
                cmd.CommandType = CommandType.Text;
            }
            return result;
        }

        public string UpdateProcedurebyte(string Query, string Compid, string GuestID, byte[] studImg, int id)
        {
            string result = "";
            try
            {
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = Query;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@COMPANY_ID", Compid);
                cmd.Parameters.AddWithValue("@GUEST_ID", GuestID);
                if (id == 1)
                { cmd.Parameters.AddWithValue("@DD_IND", studImg != null ? studImg :
                         (object)DBNull.Value).SqlDbType = SqlDbType.Image; }
                else if (id == 2)
                {
                    cmd.Parameters.AddWithValue("@EE_IND", studImg != null ? studImg :
                         (object)DBNull.Value).SqlDbType = SqlDbType.Image;
                }
                result = Convert.ToString(cmd.ExecuteNonQuery());
            }
            catch (Exception Ex)
            {
                throw new Exception(Ex.Message);
            }
            finally
            {
                cmd.CommandType = CommandType.Text;
            }
            return result;
        }

        /// <summary>
        /// Parameters are not cleared, so any left by ExecProcedurebyte or UpdateProcedurebyte are
        /// still attached. The query executes twice, once for the DBNull test and once for the
        /// value; DBNull gives 0, and no row gives null, which Convert.ToDecimal also turns into 0.
        /// </summary>
        public decimal GetDecVal(string query)
        {
            try
            {
                decimal val = 0;
                cmd.CommandText = query;
                if (cmd.ExecuteScalar() != DBNull.Value)
                    val = Convert.ToDecimal(cmd.ExecuteScalar());
                return val;
            }
            catch (Exception Ex)
            {
                throw new Exception(Ex.Message);
            }
            finally
            {
            }
        }
        /// <summary>
        /// Same rules as GetDecVal but with Convert.ToInt32, so a decimal cell is rounded to the
        /// nearest integer with halves going to even (2.5 gives 2).
        /// </summary>
        public int GetIntVal(string query)
        {
            try
            {
                int val = 0;
                cmd.CommandText = query;
                if (cmd.ExecuteScalar() != DBNull.Value)
                    val = Convert.ToInt32(cmd.ExecuteScalar());
                return val;
            }
            catch (Exception Ex)
            {
                throw new Exception(Ex.Message);
            }
            finally
            {
            }
        }

        /// <summary>
        /// Fill uses the shared command, already open inside the transaction, and puts each result
        /// set into its own table of the DataSet.
        /// </summary>
        public DataSet GetDataSet(string query)
        {
            try
            {
                cmd.CommandText = query;
                SqlDataAdapter da = new SqlDataAdapter(cmd);
                DataSet ds = new DataSet();
                da.Fill(ds);
                return ds;
            }
            catch (Exception Ex)
            {
                throw new Exception(Ex.Message);
            }
            finally
            {
            }
        }
        /// <summary>
        /// Returns the first row of the result, or null when the result is empty.
        /// </summary>
        public DataRow GetDataRow(string query)
        {
            try
            {
                cmd.CommandText = query;
                SqlDataReader reader = cmd.ExecuteReader();
                DataTable ds = new DataTable();
                ds.Load(reader);
                // The reader is disposed before the next command runs, since a connection allows
                // only one open reader unless multiple active result sets are enabled.
                reader.Dispose();
                if (ds.Rows.Count != 0)
                {
                    return ds.Rows[0];
                }
                return null;
            }
            catch (Exception Ex)
            {
                throw new Exception(Ex.Message);
            }
            finally
            {
            }
        }
        public DataTable GetDataTable(string query)
        {
            try
            {
                cmd.CommandText = query;
                SqlDataReader rd = cmd.ExecuteReader();
                DataTable table = new DataTable();
                table.Load(rd);
                rd.Dispose();
                return table;
            }
            catch (Exception Ex)
            {
                throw new Exception(Ex.Message);
            }
            finally
            {
            }
        }

        /// <summary>
        /// Returns the affected-row count as text; on failure the query text is appended directly
        /// to the message, with no separator.
        /// </summary>
        public string ExecuteQry(string query)
        {
            try
            {
                cmd.CommandText = query;
                return Convert.ToString(cmd.ExecuteNonQuery());
            }
            catch (Exception Ex)
            {
                throw new Exception(Ex.Message + query);
            }
            finally
            {
            }
        }

        /// <summary>
        /// Both DBNull and no row give an empty string.
        /// </summary>
        public string GetStringVal(string query)
        {
            try
            {
                string val = "";
                cmd.CommandText = query;
                if (cmd.ExecuteScalar() != DBNull.Value)
                    val = Convert.ToString(cmd.ExecuteScalar());
                return val;
            }
            catch (Exception Ex)
            {
                throw new Exception(Ex.Message);
            }
            finally
            {
            }
        }
        /// <summary>
        /// Reads the scalar as text and converts it: "42" gives 42, DBNull or no row gives "" and
        /// so 0, and text that is not a whole number such as "4.5" makes Convert.ToInt32 throw,
        /// rethrown as a plain Exception.
        /// </summary>
        public int ExecuteScalar(string query)
        {
            try
            {
                cmd.CommandText = query;
                string val = Convert.ToString(cmd.ExecuteScalar());
                int value = val != "" ? Convert.ToInt32(val) : 0;
                return value;
            }
            catch (Exception Ex)
            {
                throw new Exception(Ex.Message);
            }
            finally
            {
            }
        }
    }
}
