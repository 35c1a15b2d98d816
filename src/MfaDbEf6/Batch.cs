/*
 * Entity for a batch under a partner and optionally a job, with a unit total, start and finish
 * times, and audit fields for creation, last update and who made the update.
 */
namespace MfaDbEf6
{
    using System;
    
    public partial class Batch
    {
        public int Id { get; set; }
        public int Partner_Id { get; set; }
        public Nullable<int> Job_Id { get; set; }
        public Nullable<short> Batch_Total { get; set; }
        public Nullable<System.DateTime> Start_Date { get; set; }
        public Nullable<System.DateTime> Finish_Date { get; set; }
        public System.DateTime Created_On { get; set; }
        public System.DateTime Last_Updated { get; set; }
        public string Last_Updated_By_First_Name { get; set; }
        public string Last_Updated_Last_Name { get; set; }
        public string Description { get; set; }
        public string Comments { get; set; }
    }
}
