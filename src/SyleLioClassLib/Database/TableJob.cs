using System;

namespace SyleLioClassLib.Database
{
    /// <summary>A row of [Job]: a job of a tenant, such as printing matrix cards.</summary>
    public class TableJob
    {
        public int Id { get; set; }
        public int PartnerId { get; set; }
        public string Description { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime LastUpdated { get; set; }
        public string LastUpdatedByFirstName { get; set; }
        public string LastUpdatedByLastName { get; set; }
        /// <summary>0 new (WebUtil.GetJobStatusString names them).</summary>
        public int? Status { get; set; }
        /// <summary>0 print matrix cards (WebUtil.GetJobTypeString names them).</summary>
        public int? Type { get; set; }
    }
}
