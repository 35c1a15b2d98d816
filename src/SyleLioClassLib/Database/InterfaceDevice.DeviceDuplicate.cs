namespace SyleLioClassLib.Database
{
    public partial class InterfaceDevice
    {
        /// <summary>The copy DuplicateDevices made of a token.</summary>
        public class DeviceDuplicate
        {
            public int DeviceId { get; set; }
            public string PrintedSerialNumber { get; set; }
            /// <summary>The user the copy is assigned to; -1 none.</summary>
            public int AssignedId { get; set; }
        }
    }
}
