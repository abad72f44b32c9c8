/*
 * Declares the WCF service contract, under a fixed XML namespace, that clients call to check
 * connectivity and to report package events. Each of the four notification operations is a void
 * POST that takes an authToken and a sipGuid plus its own event data: a sipStatusLog, a user name,
 * a byte array, or an array of file names.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace NotificationWS
{
    [ServiceContract(
    Namespace = "https://archivanotification.example/NotificationWS")]
    public interface INotificationWS
    {
        #region connectivityCheck

        [OperationContract]
        bool connectivityCheck();
        #endregion

        #region notifySiPRejected
        [OperationContract]
        [WebInvoke(Method="POST")]
        void notifySiPRejected(String authToken, String sipGuid, sipStatusLog sipStatusLog);
        #endregion

        #region notifySiPForcedRejected
        [OperationContract]
        [WebInvoke(Method = "POST")]
        void notifySiPForcedRejected(String authToken, String sipGuid, string userName);
        #endregion

        #region notifySiPPublished

        [OperationContract]
        [WebInvoke(Method = "POST")]
        void notifySiPPublished(String authToken, String sipGuid, Byte[] sipPayout);
        #endregion


        #region notifySiPSubmitted

        [OperationContract]
        [WebInvoke(Method = "POST")]
        void notifySiPSubmitted(String authToken, String sipGuid, String[] filesInsideSip);
        #endregion
    }

}
