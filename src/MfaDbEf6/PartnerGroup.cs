/*
 * Entity for a partner's user group with privileges and a matching AD group name and filter.
 * Group_Parent_Id is nullable and refers to a parent group when set.
 */
namespace MfaDbEf6
{
    using System;
    
    public partial class PartnerGroup
    {
        public int Id { get; set; }
        public int Partner_Id { get; set; }
        public string Group_Name { get; set; }
        public Nullable<int> Group_Parent_Id { get; set; }
        public string Description { get; set; }
        public string AD_Group_Name { get; set; }
        public string AD_Group_Filter { get; set; }
        public string Privileges { get; set; }
    }
}
