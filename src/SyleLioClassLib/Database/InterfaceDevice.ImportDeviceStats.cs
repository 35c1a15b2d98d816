namespace SyleLioClassLib.Database
{
    public partial class InterfaceDevice
    {
        /// <summary>The counts of an import of tokens (ImportDevicesFromCsv) or users (InterfacePartnerUser.ImportPartnerUsers).</summary>
        public class ImportDeviceStats
        {
            public int DeviceAddSuccessCount { get; set; }
            public int DeviceAddErrorCount { get; set; }
            /// <summary>The import stopped on an error that no record caused (GetLastError tells it).</summary>
            public bool UnexpectedException { get; set; }
            /// <summary>The tokens that were read right were kept although others failed.</summary>
            public bool OptionCommitWithErrors { get; set; }

            /// <summary>Users added, users that failed, and users that existed and were updated (user import).</summary>
            public int UserAddSuccessCount { get; set; }

            public int UserAddErrorCount { get; set; }

            public int UserAddDuplicateCount { get; set; }

            /// <summary>Notification e-mails sent, failed, and users without an address (user import).</summary>
            public int EmailSuccessCount { get; set; }

            public int EmailErrorCount { get; set; }

            public int EmailMissingCount { get; set; }

            /// <summary>The import's own e-mail option (the user pages pass false).</summary>
            public bool OptionSendEmail { get; set; }
        }
    }
}
