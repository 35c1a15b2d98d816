namespace SolvoVex.Entity
{
    /// <summary>
    /// An API route and the permission a key needs for it.
    /// </summary>
    public partial class ApiEndpoint
    {
        public int Id { get; set; }
        public string Endpoint { get; set; }
        public int ApiPermissionId { get; set; }
    }
}
