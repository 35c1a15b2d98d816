using System.Collections.Generic;
using SyleLioClassLib.Database;

namespace SyleLioClassLib.Services.Notification.Models
{
    /// <summary>The values a template's {Name} placeholders are filled with.</summary>
    public class PlaceholderBuilder
    {
        public TablePartnerUser User { get; set; }
        public TablePartner Tenant { get; set; }
        public string CurrentDate { get; set; }
        public string CurrentTime { get; set; }
        public string SupportEmail { get; set; }
        public string SupportPhone { get; set; }
        public string ServerUrl { get; set; }

        public Dictionary<string, string> ToDictionary() => new Dictionary<string, string>
        {
            { "FirstName", User?.FirstName ?? string.Empty },
            { "LastName", User?.LastName ?? string.Empty },
            { "Username", User?.LoginName ?? string.Empty },
            { "TenantName", Tenant?.PartnerName ?? string.Empty },
            { "CurrentDate", CurrentDate ?? string.Empty },
            { "CurrentTime", CurrentTime ?? string.Empty },
            { "SupportEmail", SupportEmail ?? string.Empty },
            { "SupportPhone", SupportPhone ?? string.Empty },
            { "ServerUrl", ServerUrl ?? string.Empty }
        };
    }
}
