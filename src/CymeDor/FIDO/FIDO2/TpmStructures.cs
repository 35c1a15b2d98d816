using System.Collections.Generic;

namespace CymeDor.FIDO.FIDO2
{
    /// <summary>The parts of a TPMS_ATTEST (certInfo) that TPM attestation checks.</summary>
    public class TpmCertInfo
    {
        public uint Magic { get; set; }
        public int Type { get; set; }
        public byte[] ExtraData { get; set; }
        public byte[] FirmwareVersion { get; set; }
        public byte[] AttestedName { get; set; }
        public byte[] AlgorithmBytes { get; set; }
        public ushort AttestedNameAlgorithm { get; set; }
    }

    /// <summary>The parts of a TPMT_PUBLIC (pubArea) that TPM attestation checks.</summary>
    public class TpmPubArea
    {
        public int Type { get; set; }
        public ushort NameAlgorithm { get; set; }
        public Dictionary<string, bool> ObjectAttributes { get; } = new Dictionary<string, bool>();
        public Dictionary<string, long> Parameters { get; } = new Dictionary<string, long>();
        public byte[] Unique { get; set; }
    }
}
