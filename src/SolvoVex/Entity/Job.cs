/*
 * Holds a tenant's order job: a purchase order, a unit count, planned and actual delivery, a name,
 * a description and options, creation and update times, who updated it last, and optional status
 * and type codes.
 */
using System;

namespace SolvoVex.Entity
{
    public partial class Job
    {
        public int Id { get; set; }
        public int PartnerId { get; set; }
        public string PurchaseOrder { get; set; }
        public int? Units { get; set; }
        public DateTime? DeliveryDate { get; set; }
        public DateTime? ActualDeliveryDate { get; set; }
        public DateTime? ActualUnitsShipped { get; set; }
        public string JobName { get; set; }
        public string Description { get; set; }
        public string Options { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime LastUpdated { get; set; }
        public string LastUpdatedByFirstName { get; set; }
        public string LastUpdatedByLastName { get; set; }
        /// <summary>
        /// Null when no status code is set.
        /// </summary>
        public int? Status { get; set; }
        public int? Type { get; set; }
    }
}
