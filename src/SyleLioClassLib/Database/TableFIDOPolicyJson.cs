namespace SyleLioClassLib.Database
{
    /// <summary>A row of [FIDOPolicyJson]: a tenant's FIDO UAF policy (JSON).</summary>
    public class TableFIDOPolicyJson
    {
        public int Id { get; set; }
        public int PartnerId { get; set; }
        public string Json { get; set; }
    }
}
