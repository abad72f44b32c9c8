using System;

namespace NotificationWS
{
    /// <summary>
    /// A user of the system, as Utilities.GetSystemUser maps it from tb_systemuser_list_g.
    /// </summary>
    public class SystemUser
    {
        public Guid SystemUserId { get; set; }
        public string DomainName { get; set; }
        public string Matricola { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string FullName { get; set; }
        public string Email { get; set; }
    }
}
