using System;
using System.Runtime.Serialization;

namespace NotificationWS
{
    /// <summary>
    /// The rejection log that the archive sends with notifySiPRejected.
    /// </summary>
    [DataContract]
    public class sipStatusLog
    {
        [DataMember]
        public String[] messages;
    }
}
