/*
 * Entity holding FIDO UAF extension data keyed by AAID, app id and extension id. It can be scoped
 * to a partner and a manufacturer and carries a Fail_If_Unknown flag stored as a short.
 */
namespace MfaDbEf6
{
    using System;
    
    public partial class FIDOUAFExtension
    {
        public int Id { get; set; }
        public Nullable<int> Partner_Id { get; set; }
        public Nullable<int> Manufacturer_Id { get; set; }
        public string AAID { get; set; }
        public string AppId { get; set; }
        public string ExtensionData { get; set; }
        public short Fail_If_Unknown { get; set; }
        public string Extension_Id { get; set; }
    }
}
