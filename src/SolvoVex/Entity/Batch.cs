/*
 * Holds a batch record: its tenant, an optional job, a total, start and finish times, creation and
 * update times, who updated it last, and free text.
 */
using System;

namespace SolvoVex.Entity
{
    public partial class Batch
    {
        public int Id { get; set; }
        public int PartnerId { get; set; }
        public int? JobId { get; set; }
        /// <summary>
        /// A short, so a total above 32767 cannot be held.
        /// </summary>
        public short? BatchTotal { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? FinishDate { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime LastUpdated { get; set; }
        public string LastUpdatedByFirstName { get; set; }
        public string LastUpdatedLastName { get; set; }
        public string Description { get; set; }
        public string Comments { get; set; }
    }
}
