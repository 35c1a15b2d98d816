/*
 * Holds a dashboard row's own id and its admin user's id.
 */
namespace SolvoVex.Entity
{
    public partial class PartnerUserDashboard
    {
        public int Id { get; set; }
        public int PartnerUserId { get; set; }
    }
}
