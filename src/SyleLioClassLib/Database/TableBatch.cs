using System;

namespace SyleLioClassLib.Database
{
    /// <summary>A row of [Batch]: a group of tokens of a tenant (an import, or one made by hand).</summary>
    public class TableBatch
    {
        public int Id { get; set; }
        public int PartnerId { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? FinishDate { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime LastUpdated { get; set; }
        public string LastUpdatedByFirstName { get; set; }
        /// <summary>The column is [Last Updated Last Name].</summary>
        public string LastUpdatedByLastName { get; set; }
        public string Description { get; set; }
        public string Comments { get; set; }
    }
}
