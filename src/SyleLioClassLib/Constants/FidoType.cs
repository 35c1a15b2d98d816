namespace SyleLioClassLib.Constants
{
    /// <summary>FIDO protocol of a tenant's facet list and policy rows ([FIDOFacetList].[Fido Type]; 003's U2f/Uaf numbers).</summary>
    public enum FidoType : short
    {
        U2F = 8,
        UAF = 9
    }
}
