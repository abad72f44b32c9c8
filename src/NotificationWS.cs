/*
 * Receives the archive's package notices over WCF and writes each one through the stored procedure
 * tb_archiva_zip_integrate. The four notice methods only pick a status and shape their payload (a
 * log text joined by newlines, the raw payout bytes or a user name) and pass it to Notify. Notify
 * checks the token against AppSettings, resolves the user and sends one parameterized call per
 * notice. connectivityCheck touches neither configuration nor the database. Any failure after the
 * token check is logged through Utilities.SetLogError under the calling method's name and reaches
 * the client as a FaultException naming the package.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.ServiceModel;

namespace NotificationWS
{
    /// <summary>
    /// Records each notice of the archive as the status of its package in tb_archiva_zip_integrate.
    /// A notice with a wrong authToken, or one that could not be recorded, is answered with a
    /// FaultException.
    /// </summary>
    public class NotificationWS : INotificationWS
    {
        /// <summary>
        /// Answers true without reading configuration or opening a connection, so a client can
        /// check reachability on its own.
        /// </summary>
        public bool connectivityCheck()
        {
            return true;
        }

        public void notifySiPRejected(String authToken, String sipGuid, sipStatusLog sipStatusLog)
        {
            // The log lines are joined with Environment.NewLine into one text: "bad checksum" and
            // "no index" become a two-line StatusLog, while payout and user stay null.
            Notify("notifySiPRejected", authToken, sipGuid, ArchivaZipStatus.Rejected, string.Join(Environment.NewLine, sipStatusLog.messages), null, null);
        }

        public void notifySiPForcedRejected(String authToken, String sipGuid, string userName)
        {
            // Only this notice names a user, so only it makes Notify look up a SystemUserId.
            Notify("notifySiPForcedRejected", authToken, sipGuid, ArchivaZipStatus.ForceRejected, null, null, userName);
        }

        public void notifySiPPublished(String authToken, String sipGuid, Byte[] sipPayout)
        {
            // The payout bytes go to @SipPayout unchanged; StatusLog is null and is stored as
            // DBNull.
            Notify("notifySiPPublished", authToken, sipGuid, ArchivaZipStatus.Published, null, sipPayout, null);
        }

        public void notifySiPSubmitted(String authToken, String sipGuid, String[] filesInsideSip)
        {
            // The file names are joined like the rejection log, so StatusLog holds one name per
            // line.
            Notify("notifySiPSubmitted", authToken, sipGuid, ArchivaZipStatus.Submitted, string.Join(Environment.NewLine, filesInsideSip), null, null);
        }

        /// <summary>
        /// The user, when one is named, is looked up by Utilities.GetSystemUser; otherwise
        /// Guid.Empty is sent as the acting user id, as in every write helper of Utilities.
        /// </summary>
        private void Notify(string Operation, string AuthToken, string SipGuid, ArchivaZipStatus Status, string StatusLog, byte[] SipPayout, string UserName)
        {
            // The check runs before the try block, so a refused token is neither logged nor
            // wrapped in the package message.
            if (AuthToken != ConfigurationManager.AppSettings["AuthToken"])
            {
                throw new FaultException("Invalid authToken.");
            }

            Utilities utilities = new Utilities();

            try
            {
                // Resolved inside the try, so the ArgumentException that GetSystemUser throws for
                // an unknown name is logged and turned into the same FaultException as a database
                // error.
                Guid SystemUserId = UserName == null ? Guid.Empty : Utilities.GetSystemUser(UserName).SystemUserId;

                using (SqlConnection conn = new SqlConnection(Utilities.GetConnectionString()))
                {
                    SqlCommand cmd = new SqlCommand();
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = "tb_archiva_zip_integrate";
                    cmd.Connection = conn;

                    SqlParameter param = new SqlParameter();
                    param.ParameterName = "@SipGuid";
                    param.SqlDbType = SqlDbType.UniqueIdentifier;
                    // new Guid throws FormatException for text that is not a GUID, such as
                    // "not-a-guid"; this happens before the connection opens and is caught below.
                    param.Value = new Guid(SipGuid);
                    cmd.Parameters.Add(param);

                    param = new SqlParameter();
                    param.ParameterName = "@Status";
                    param.SqlDbType = SqlDbType.Int;
                    // Status travels as the integer value of its ArchivaZipStatus member; readers
                    // cast it back the same way.
                    param.Value = (int)Status;
                    cmd.Parameters.Add(param);

                    param = new SqlParameter();
                    param.ParameterName = "@StatusLog";
                    param.SqlDbType = SqlDbType.NVarChar;
                    // Size -1 declares nvarchar(max), so a long joined log is not cut at a fixed
                    // length.
                    param.Size = -1;
                    param.Value = (object)StatusLog ?? DBNull.Value;
                    cmd.Parameters.Add(param);

                    param = new SqlParameter();
                    param.ParameterName = "@SipPayout";
                    param.SqlDbType = SqlDbType.VarBinary;
                    // Size -1 declares varbinary(max), so the whole payout is sent.
                    param.Size = -1;
                    param.Value = (object)SipPayout ?? DBNull.Value;
                    cmd.Parameters.Add(param);

                    param = new SqlParameter();
                    param.ParameterName = "@SystemUserId";
                    param.SqlDbType = SqlDbType.UniqueIdentifier;
                    param.Value = SystemUserId;
                    cmd.Parameters.Add(param);

                    // The connection opens only after every parameter is set, and the using block
                    // closes it even when ExecuteNonQuery throws.
                    conn.Open();
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                // Message and stack trace go to the error log under the notice's method name, such
                // as "notifySiPPublished"; the client sees only the fault text with the package
                // id.
                utilities.SetLogError(Operation, ex.Message + " - " + ex.StackTrace);
                throw new FaultException(string.Format("The notice for package '{0}' was not recorded.", SipGuid));
            }
        }
    }
}
