/*
 * Entity for a partner's job: purchase order, units, planned and actual delivery dates, name,
 * description and options, with creation and last-update audit fields.
 */
namespace MfaDbEf6
{
    using System;
    
    public partial class Job
    {
        public int Id { get; set; }
        public int Partner_Id { get; set; }
        public string Purchase_Order { get; set; }
        public Nullable<int> Units { get; set; }
        public Nullable<System.DateTime> Delivery_Date { get; set; }
        public Nullable<System.DateTime> Actual_Delivery_Date { get; set; }
        public Nullable<System.DateTime> Actual_Units_Shipped { get; set; }
        public string Job_Name { get; set; }
        public string Description { get; set; }
        public string Options { get; set; }
        public System.DateTime Created_On { get; set; }
        public System.DateTime Last_Updated { get; set; }
        public string Last_Updated_By_First_Name { get; set; }
        public string Last_Updated_By_Last_Name { get; set; }
        /// <summary>
        /// Status and Type are plain nullable integers with no enum in this class, so their meaning
        /// lies in the code that sets them.
        /// </summary>
        public Nullable<int> Status { get; set; }
        public Nullable<int> Type { get; set; }
    }
}
