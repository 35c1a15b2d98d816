/*
 * Entity that links a partner's FIDO app id to a facet entry, tagged with a short FIDO type.
 */
namespace MfaDbEf6
{
    public partial class FIDOFacetList
    {
        public int Id { get; set; }
        public string AppId { get; set; }
        public string Facet_App { get; set; }
        public short Fido_Type { get; set; }
        public int Partner_Id { get; set; }
    }
}
