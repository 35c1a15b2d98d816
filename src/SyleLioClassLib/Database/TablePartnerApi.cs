using System;

namespace SyleLioClassLib.Database
{
    /// <summary>
    /// A row of [PartnerApi]: an API key of a tenant. A partner system signs its calls with
    /// [Access Login] and [Access Key]; [Access Rights] lists the granted ApiPermissionsEnum values
    /// separated by ';'.
    /// </summary>
    public class TablePartnerApi
    {
        public int Id { get; set; }

        public int PartnerId { get; set; }

        public DateTime CreatedDate { get; set; }

        public int CreatedByPartnerUserId { get; set; }

        public DateTime? LastAccessedDate { get; set; }

        public string LastAccessedIP { get; set; }

        public string Description { get; set; }

        public string AccessLogin { get; set; }

        public string AccessKey { get; set; }

        public string AccessRights { get; set; }
    }
}
