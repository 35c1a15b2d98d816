namespace SyleLioClassLib.Database
{
    /// <summary>A row of [PartnerGroups]: a group of a tenant's users (optionally tied to a directory group).</summary>
    public class TablePartnerGroups
    {
        public int Id { get; set; }

        public int PartnerId { get; set; }

        public string GroupName { get; set; }

        public int? GroupParentId { get; set; }

        public string Description { get; set; }

        public string ADGroupName { get; set; }

        public string ADGroupFilter { get; set; }

        public string Privileges { get; set; }
    }
}
