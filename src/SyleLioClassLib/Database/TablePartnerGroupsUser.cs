namespace SyleLioClassLib.Database
{
    /// <summary>A row of [PartnerGroupsUser]: one user's membership of one group.</summary>
    public class TablePartnerGroupsUser
    {
        public int Id { get; set; }

        public int PartnerId { get; set; }

        public int GroupId { get; set; }

        public int PartnerUserId { get; set; }
    }
}
