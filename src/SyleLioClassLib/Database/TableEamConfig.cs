using System;

namespace SyleLioClassLib.Database
{
    /// <summary>A row of [EamConfig]: a tenant's Microsoft Entra external authentication method settings.</summary>
    public class TableEamConfig
    {
        public int Id { get; set; }
        public int PartnerId { get; set; }
        public bool Enabled { get; set; }
        public string ClientId { get; set; }
        public string EntraOpenIdConfigurationUrl { get; set; }
        public string RedirectUris { get; set; }
        public string Acr { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
    }
}
