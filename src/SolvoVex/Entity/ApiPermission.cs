/*
 * Holds the integer key of an API permission, the value ApiEndpoint.ApiPermissionId carries.
 */
namespace SolvoVex.Entity
{
    public partial class ApiPermission
    {
        public int Id { get; set; }
    }
}
