namespace SyleLioClassLib.Database
{
    public partial class InterfaceDevice
    {
        /// <summary>The counts of an import of tokens (ImportDevicesFromCsv).</summary>
        public class ImportDeviceStats
        {
            public int DeviceAddSuccessCount { get; set; }
            public int DeviceAddErrorCount { get; set; }
            /// <summary>The import stopped on an error that no record caused (GetLastError tells it).</summary>
            public bool UnexpectedException { get; set; }
            /// <summary>The tokens that were read right were kept although others failed.</summary>
            public bool OptionCommitWithErrors { get; set; }
        }
    }
}
