using System;
using System.Data.SqlClient;
using System.Globalization;

namespace CommonFunction
{
    /// <summary>
    /// The company's local time: its offset from GMT (MST_COMPANY.GMT_OFFSET, such as +05:30) and
    /// the current date/time at that offset, written as T-SQL literals that the callers splice
    /// into their queries.
    /// </summary>
    public class GreenwichMeanTime
    {
        public enum GmtFormat { CurDt, TodayDtTimeMin, CurrentDateTime, TimeHHMM, TIME, DATETIME, GMT_DD_MM_YYYY, GMT_DD_MM_YYYY_HH_MM, WGD, WDMY }

        /// <summary>
        /// Offset of the first company of compId (a list such as A,B or a','b is accepted), or ""
        /// when it has none or the database cannot be read.
        /// </summary>
        public string fnGetGMTTime(string compId, string connString, string format)
        {
            try
            {
                using (SqlConnection cn = new SqlConnection(connString))
                using (SqlCommand cmd = new SqlCommand("SELECT GMT_OFFSET FROM MST_COMPANY WHERE COMPANY_ID = @COMPID", cn))
                {
                    cmd.Parameters.AddWithValue("@COMPID", compId.Split(',')[0].Trim('\'', ' '));
                    cn.Open();
                    return Convert.ToString(cmd.ExecuteScalar()).Trim();
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// The current date/time at the offset glbalTm (server time when it is blank or not an
        /// offset, with Error set in the latter case) as a T-SQL scalar in the form format names.
        /// </summary>
        public string fnGetGMT(GmtFormat format, string glbalTm, ref string Error)
        {
            DateTime now = DateTime.Now;
            TimeSpan offset;
            if (TimeSpan.TryParseExact(glbalTm.TrimStart('+', '-'), @"hh\:mm", CultureInfo.InvariantCulture, out offset))
                now = DateTime.UtcNow + (glbalTm.StartsWith("-") ? offset.Negate() : offset);
            else if (glbalTm != "")
                Error = "Invalid GMT offset: " + glbalTm;
            switch (format)
            {
                case GmtFormat.CurDt:
                case GmtFormat.WGD:
                    return Literal(now, "yyyy-MM-dd");
                case GmtFormat.GMT_DD_MM_YYYY:
                    return "CONVERT(DATETIME," + Literal(now, "dd/MM/yyyy") + ",103)";
                case GmtFormat.WDMY:
                    return Literal(now, "dd/MM/yyyy");
                case GmtFormat.TodayDtTimeMin:
                case GmtFormat.GMT_DD_MM_YYYY_HH_MM:
                    return Literal(now, "dd/MM/yyyy HH:mm");
                case GmtFormat.TimeHHMM:
                    return Literal(now, "HH:mm");
                case GmtFormat.TIME:
                    return Literal(now, "HH:mm:ss");
                default:
                    return Literal(now, "yyyy-MM-ddTHH:mm:ss");
            }
        }

        private static string Literal(DateTime value, string format)
        {
            return "'" + value.ToString(format, CultureInfo.InvariantCulture) + "'";
        }
    }
}
