using System;

namespace SyleLioClassLib.Database
{
    /// <summary>A row of [PartnerSSORoles]: a named role of a tenant's SSO users.</summary>
    public class TablePartnerSSORoles
    {
        public int Id { get; set; }
        public int PartnerId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
