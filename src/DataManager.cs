using System;
using System.Data;
using System.Data.SqlClient;

namespace NotificationWS
{
    /// <summary>
    /// Runs free query text against the database of Utilities.GetConnectionString(). Unlike the
    /// Utilities helpers it does not catch: any error from the query reaches the caller.
    /// </summary>
    public class DataManager
    {
        /// <summary>
        /// ParameterNames and ParameterValues are bound pairwise when given; null values are sent
        /// as DBNull. CommandTimeout is in seconds, 0 for no limit.
        /// </summary>
        public DataSet QryExecute(string Query, string[] ParameterNames, object[] ParameterValues, int CommandTimeout)
        {
            DataSet ds = new DataSet();

            using (SqlConnection conn = new SqlConnection(Utilities.GetConnectionString()))
            {
                SqlCommand cmd = new SqlCommand(Query, conn);
                cmd.CommandType = CommandType.Text;
                cmd.CommandTimeout = CommandTimeout;

                if (ParameterNames != null)
                {
                    for (int i = 0; i < ParameterNames.Length; i++)
                    {
                        cmd.Parameters.AddWithValue(ParameterNames[i], ParameterValues[i] ?? DBNull.Value);
                    }
                }

                SqlDataAdapter da = new SqlDataAdapter(cmd);
                da.Fill(ds);
            }

            return ds;
        }
    }
}
