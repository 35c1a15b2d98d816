/*
 * Holds the integer key of a dashboard item.
 */
namespace SolvoVex.Entity
{
    public partial class DashboardItem
    {
        public int Id { get; set; }
    }
}
