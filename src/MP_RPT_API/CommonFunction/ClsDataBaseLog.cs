using System;
using System.Data.SqlClient;

namespace CommonFunction
{
    /// <summary>
    /// Writes an error of a report handler to the ERROR_LOG table. It runs inside catch blocks,
    /// so it never throws; a log that cannot be written is dropped.
    /// </summary>
    public class ClsDataBaseLog
    {
        public void fnCreateLogtoDB(string message, string compId, string userId, string connString, string module, string source, params string[] details)
        {
            try
            {
                using (SqlConnection cn = new SqlConnection(connString))
                using (SqlCommand cmd = new SqlCommand("INSERT INTO ERROR_LOG (LOG_MSG, COMPANY_ID, USER_ID, MODULE_ID, LOG_SOURCE, LOG_DT) VALUES (@MSG, @COMPID, @USERID, @MODULE, @SOURCE, GETDATE())", cn))
                {
                    cmd.Parameters.AddWithValue("@MSG", message ?? "");
                    cmd.Parameters.AddWithValue("@COMPID", compId ?? "");
                    cmd.Parameters.AddWithValue("@USERID", userId ?? "");
                    cmd.Parameters.AddWithValue("@MODULE", module ?? "");
                    cmd.Parameters.AddWithValue("@SOURCE", source ?? "");
                    cn.Open();
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
