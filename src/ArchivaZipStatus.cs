/*
 * Package states backed by int and numbered explicitly from 0 to 5.
 */
namespace NotificationWS
{
    public enum ArchivaZipStatus : int
    {
        Sent = 0,
        Submitted = 1,
        Published = 2,
        ForceRejected = 3,
        Rejected = 4,
        Error = 5,
    }
}
